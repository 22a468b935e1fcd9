/*
 * Implements hidden, script-oriented commands that read each argument as a typed string from the
 * command line, validate it and forward it to the analysis managers held in SyrarixData.
 * ApiArguments turns raw text into enums, numbers, points, GUID lists, dates and hours, and throws
 * ArgumentException on bad input. SyrarixApiCommand wraps each concrete command's Execute: an
 * ArgumentException becomes a printed message plus Failure, a declined prompt becomes Cancel, and
 * a success redraws the views. Shared helpers map an analysis name to its manager and carry out
 * the add, remove and clear flows that the thin geometry command classes delegate to.
 */
using syrarix.Core;
using syrarix.Data;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace syrarix.Commands;

/// <summary>Parsing rules for command-line arguments. Values use the invariant culture.</summary>
internal static class ApiArguments
{
    /// <summary>Parses one supported analysis module.</summary>
    internal static ApiAnalysis Analysis(string text, params ApiAnalysis[] allowed)
    {
        // Matching is done against enum names only, case-insensitively, so numeric text such as
        // "1" is rejected even though Enum.Parse alone would accept it.
        string name = Enum.GetNames<ApiAnalysis>().FirstOrDefault(name =>
            name.Equals(text, StringComparison.OrdinalIgnoreCase));
        if (name is null) throw new ArgumentException($"Unknown analysis '{text}'. Expected {string.Join(", ", Enum.GetNames<ApiAnalysis>())}.");
        ApiAnalysis analysis = Enum.Parse<ApiAnalysis>(name);
        // An empty allowed list accepts any analysis; otherwise, for example, text "wind" with
        // only Sunlight allowed parses as Wind and then throws.
        if (allowed.Length > 0 && !allowed.Contains(analysis)) throw new ArgumentException("Expected analysis: " + string.Join(", ", allowed) + ".");
        return analysis;
    }

    /// <summary>Parses a finite invariant-culture real value.</summary>
    internal static double Number(string text)
    {
        // TryParse accepts "NaN" and "Infinity", so the IsFinite test is what keeps those values
        // out and lets callers compare the result with ranges directly.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value))
            throw new ArgumentException($"'{text}' is not a finite number. Use '.' for decimals.");
        return value;
    }

    /// <summary>Parses a comma-separated x,y,z triple without spaces.</summary>
    internal static double[] Point(string text)
    {
        string[] parts = text.Split(',');
        // Exactly three comma-separated parts are required, so "1,2" or "1,2,3,4" throws before
        // any part is parsed as a number.
        if (parts.Length != 3) throw new ArgumentException("Expected a world coordinate x,y,z (without spaces).");
        return parts.Select(Number).ToArray();
    }

    /// <summary>Parses comma-separated GUIDs.</summary>
    internal static Guid[] ObjectIds(string text) => text.Split(',').Select(value =>
        Guid.TryParse(value, out Guid id) && id != Guid.Empty
            ? id
            : throw new ArgumentException($"Invalid object ID '{value}'. Expected comma-separated GUIDs.")).Distinct().ToArray();

    /// <summary>Parses the Append/Replace toggle.</summary>
    internal static bool Append(string text)
    {
        if (text.Equals("Append", StringComparison.OrdinalIgnoreCase)) return true;
        if (text.Equals("Replace", StringComparison.OrdinalIgnoreCase)) return false;
        throw new ArgumentException("Expected Append or Replace.");
    }

    /// <summary>Parses month/day: Summer, Winter, Equinox, or MM-DD.</summary>
    internal static (int month, int day) Date(string text, bool southernHemisphere)
    {
        // The solstice keywords swap month by hemisphere: with southernHemisphere true, Summer
        // gives (12, 21) and Winter gives (6, 21), while Equinox gives (3, 20) either way.
        if (text.Equals("Summer", StringComparison.OrdinalIgnoreCase)) return (southernHemisphere ? 12 : 6, 21);
        if (text.Equals("Winter", StringComparison.OrdinalIgnoreCase)) return (southernHemisphere ? 6 : 12, 21);
        if (text.Equals("Equinox", StringComparison.OrdinalIgnoreCase)) return (3, 20);
        // Prefixing the fixed non-leap year 2001 makes the parser check the day against that
        // month, so "02-29" and "04-31" fail while "02-28" returns (2, 28).
        if (DateTime.TryParseExact("2001-" + text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime date)) return (date.Month, date.Day);
        throw new ArgumentException("Expected Summer, Winter, Equinox or a valid MM-DD date (non-leap year).");
    }

    /// <summary>Parses a whole local hour from 0 through 23.</summary>
    internal static int Hour(string text)
    {
        double value = Number(text);
        // Number already rejects non-finite text; this check rejects fractions, so 7.5 throws
        // while 7.0 returns 7.
        if (value < 0 || value > 23 || value != Math.Truncate(value)) throw new ArgumentException("Hours must be whole numbers from 0 to 23.");
        return (int)value;
    }
}

/// <summary>Shared execution boundary for typed script commands. Standard Rhino cancellation
/// returns Cancel and invalid user input returns Failure.</summary>
public abstract class SyrarixApiCommand : Command
{
    /// <summary>
    /// Carries a declined prompt from Read up to RunCommand, where it becomes Result.Cancel.
    /// </summary>
    private sealed class ApiInputCancelledException : Exception;

    /// <summary>
    /// Concrete commands read their own arguments and throw ArgumentException for bad values; the
    /// base class turns that into a result.
    /// </summary>
    protected abstract Result Execute(RhinoDoc doc);

    protected sealed override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (doc is null) return Result.Failure;
        try
        {
            Result result = Execute(doc);
            // Redraw the viewports after a successful command.
            if (result == Result.Success) doc.Views.Redraw();
            return result;
        }
        catch (ApiInputCancelledException)
        {
            return Result.Cancel;
        }
        catch (ArgumentException ex)
        {
            // Validation failures are printed with the command name in front and reported as
            // Failure; exceptions of other types are not caught here.
            RhinoApp.WriteLine(EnglishName + ": " + ex.Message);
            return Result.Failure;
        }
    }

    protected static string Read(string prompt)
    {
        using var input = new GetString();
        input.SetCommandPrompt(prompt);
        // Empty input is refused, so each argument must be typed. Any result other than a string,
        // such as a cancelled prompt, aborts the whole command as Cancel.
        input.AcceptNothing(false);
        if (input.Get() != GetResult.String) throw new ApiInputCancelledException();
        return input.StringResult();
    }

    /// <summary>Returns the manager whose settings the command changes.</summary>
    internal static AnalysisManager Manager(ApiAnalysis analysis) => SyrarixData.AnalysisManagerCollection switch
    {
        var collection when analysis is ApiAnalysis.Sunlight or ApiAnalysis.Shadows => collection.SunlightManager,
        var collection when analysis == ApiAnalysis.Daylight => collection.DaylightManager,
        var collection when analysis is ApiAnalysis.Wind or ApiAnalysis.Microclimate => collection.WindManager,
        var collection when analysis == ApiAnalysis.Stormwater => collection.StormwaterManager,
        var collection when analysis == ApiAnalysis.Earthworks => collection.EarthworksManager,
        var collection when analysis == ApiAnalysis.Views => collection.ViewsManager,
        _ => throw new ArgumentException("None does not have analysis geometry or settings.")
    };

    internal static void ValidateBinding(NumericalBinding binding, double value)
    {
        // The accepted range is the intersection of the binding's current and allowed limits. For
        // example, MinValue 0, MinAllowedValue 10, MaxValue 360 and MaxAllowedValue 300 accept 10
        // through 300, and NonNegative also rejects anything below zero.
        double min = Math.Max(binding.MinValue, binding.MinAllowedValue), max = Math.Min(binding.MaxValue, binding.MaxAllowedValue);
        if (!double.IsFinite(value) || value < min || value > max || (binding.NonNegative && value < 0))
            throw new ArgumentException($"{binding.Name} must be between {min} and {max}.");
    }

    internal static Point3d WorldPoint(string value)
    {
        double[] p = ApiArguments.Point(value);
        Point3d point = new(p[0], p[1], p[2]);
        // ApiArguments.Point has already rejected non-finite parts, so this catches what Rhino
        // itself treats as an invalid point, such as a coordinate equal to RhinoMath.UnsetValue.
        if (!point.IsValid) throw new ArgumentException("Invalid world coordinate.");
        return point;
    }

    internal static (int first, int last) DaylightHours(int month, int day)
    {
        (double lat, double lon) = SyrarixData.GlobalSettings.LocTime.Location;
        // Each whole hour from 0 to 23 is tested at the location stored in global settings, and
        // the hours whose sun vector has a positive Z are kept.
        int[] hours = Enumerable.Range(0, 24).Where(hour =>
            Helpers.GenerateSunVectorAtTime(lat, lon, month, day, hour).Z > 0).ToArray();
        // The first and last kept hours form the range, and gaps between them are not checked. If
        // a date has no kept hour, the range falls back to the full day, 0 to 23.
        return hours.Length == 0 ? (0, 23) : (hours.First(), hours.Last());
    }

    internal static Result AddGeometry(RhinoDoc doc, bool analysisGeometry)
    {
        // Prompts come in a fixed order (module, then Append/Replace, then the GUID list), so
        // scripts must supply arguments in that sequence.
        ApiAnalysis analysis = ApiArguments.Analysis(Read("Analysis module"));
        AnalysisManager manager = Manager(analysis);
        bool append = ApiArguments.Append(Read("Append or Replace"));
        // Re-resolve by GUID so stale object references cannot be used through scripting.
        RhinoObject[] objects = [.. ApiArguments.ObjectIds(Read("Object IDs (comma-separated GUIDs)")).Select(id =>
            doc.Objects.FindId(id) is { } obj && ((int)obj.ObjectType & 1074008120) != 0 &&
            (!analysisGeometry || manager.CanUseAsAnalysisMesh(obj))
                ? obj
                : throw new ArgumentException($"Object {id:D} is missing or unsupported for this analysis."))];
        // All IDs were resolved and checked before this point. A missing ID, a type outside the
        // mask, or an object the manager refuses as an analysis mesh aborts the command with
        // nothing added. Context geometry reports Success unconditionally, while analysis geometry
        // returns whatever AddObjects reports.
        if (analysisGeometry) return SyrarixAddAnalysisGeometry.AddObjects(manager, objects, append, true);
        SyrarixAddContextGeometry.AddObjects(manager, objects, append);
        return Result.Success;
    }

    internal static Result RemoveGeometry(bool analysisGeometry)
    {
        AnalysisManager manager = Manager(ApiArguments.Analysis(Read("Analysis module")));
        // ObjectIds drops duplicate GUIDs, so each ID reaches the remove helper once.
        IEnumerable<Guid> ids = ApiArguments.ObjectIds(Read("Object IDs (comma-separated GUIDs)"));
        Result result = analysisGeometry
            ? SyrarixRemoveGeometry.RemoveAnalysis(manager, ids)
            : SyrarixRemoveGeometry.RemoveContext(manager, ids);
        // Result.Nothing from the remove helpers is reported as Success; any other result passes
        // through unchanged.
        return result == Result.Nothing ? Result.Success : result;
    }

    internal static Result ClearGeometry(bool analysisGeometry)
    {
        AnalysisManager manager = Manager(ApiArguments.Analysis(Read("Analysis module")));
        if (analysisGeometry)
        {
            // Managers with their own ClearAnalysisObjects use it. Any other manager type first
            // has the display override turned off on each of its analysis meshes, and then its
            // analysis meshes are cleared.
            switch (manager)
            {
                case SunlightManager sunlight: sunlight.ClearAnalysisObjects(); break;
                case DaylightManager daylight: daylight.ClearAnalysisObjects(); break;
                case WindManager wind: wind.ClearAnalysisObjects(); break;
                case EarthworksManager earthworks: earthworks.ClearAnalysisObjects(); break;
                case ViewsManager view: view.ClearAnalysisObjects(); break;
                default:
                    foreach (AnalysisMesh mesh in manager.AnalysisMeshes) mesh.OverrideDisplayAttributes(false);
                    manager.ClearAnalysisMeshes(true);
                    break;
            }
        }
        else switch (manager)
        {
            // Managers without a dedicated ClearContextObjects case fall to the default, which
            // clears their base meshes directly.
            case SunlightManager sunlight: sunlight.ClearContextObjects(); break;
            case DaylightManager daylight: daylight.ClearContextObjects(); break;
            case EarthworksManager earthworks: earthworks.ClearContextObjects(); break;
            case ViewsManager view: view.ClearContextObjects(); break;
            default: manager.ClearBaseMeshes(true); break;
        }
        return Result.Success;
    }
}

/// <summary>Activates a module (Shadows uses Sunlight's internal shadow sub-mode).</summary>
[CommandStyle(Style.Hidden)]
public sealed class SyrarixApiSetAnalysis : SyrarixApiCommand
{
    public override string EnglishName => "syrarixApiSetAnalysis";

    protected override Result Execute(RhinoDoc doc)
    {
        ApiAnalysis analysis = ApiArguments.Analysis(Read("Analysis module or None"));
        AnalysisManagerCollection m = SyrarixData.AnalysisManagerCollection;
        // Every module toggle is listed so the chosen one can be switched on and all others off;
        // Microclimate uses the wind manager's MicroclimateToggle rather than a manager of its
        // own.
        var toggles = new[]
        {
            (ApiAnalysis.Sunlight, m.SunlightManager.Toggle),
            (ApiAnalysis.Daylight, m.DaylightManager.Toggle),
            (ApiAnalysis.Wind, m.WindManager.Toggle),
            (ApiAnalysis.Microclimate, m.WindManager.MicroclimateToggle),
            (ApiAnalysis.Stormwater, m.StormwaterManager.Toggle),
            (ApiAnalysis.Earthworks, m.EarthworksManager.Toggle),
            (ApiAnalysis.Views, m.ViewsManager.Toggle)
        };
        // The shadow sub-mode changes only when Sunlight or Shadows is chosen: Shadows turns it
        // on, Sunlight turns it off, and other modules leave it as it was.
        if (analysis is ApiAnalysis.Sunlight or ApiAnalysis.Shadows) m.SunlightManager.ShadowMode.Active = analysis == ApiAnalysis.Shadows;
        // Shadows maps to the Sunlight tab, so Sunlight's toggle is the one switched on. For None
        // no toggle matches, so all of them are switched off.
        ApiAnalysis tab = analysis == ApiAnalysis.Shadows ? ApiAnalysis.Sunlight : analysis;
        foreach (var item in toggles.Where(item => item.Item1 == tab)) item.Item2.Active = true;
        foreach (var item in toggles.Where(item => item.Item1 != tab)) item.Item2.Active = false;
        // For None the tab name text keeps its previous value; for example, choosing None after
        // Wind leaves it as "Wind".
        if (tab != ApiAnalysis.None) SyrarixData.GlobalSettings.ActiveTabName.Text = tab.ToString();
        return Result.Success;
    }
}

/// <summary>Adds analysis geometry by GUIDs.</summary> 
[CommandStyle(Style.Hidden)]
public sealed class SyrarixApiAddAnalysisGeometry : SyrarixApiCommand
{
    public override string EnglishName => "syrarixApiAddAnalysisGeometry";
    protected override Result Execute(RhinoDoc doc) => AddGeometry(doc, true);
}
/// <summary>Adds obstruction geometry with the corresponding Add context command logic.</summary>
[CommandStyle(Style.Hidden)]
public sealed class SyrarixApiAddContextGeometry : SyrarixApiCommand
{
    public override string EnglishName => "syrarixApiAddContextGeometry";
    protected override Result Execute(RhinoDoc doc) => AddGeometry(doc, false);
}
/// <summary>Removes analysis objects by GUIDs.</summary>
[CommandStyle(Style.Hidden)]
public sealed class SyrarixApiRemoveAnalysisGeometry : SyrarixApiCommand
{
    public override string EnglishName => "syrarixApiRemoveAnalysisGeometry";
    protected override Result Execute(RhinoDoc doc) => RemoveGeometry(true);
}
/// <summary>Removes obstruction inputs by GUIDs.</summary>
[CommandStyle(Style.Hidden)]
public sealed class SyrarixApiRemoveContextGeometry : SyrarixApiCommand
{
    public override string EnglishName => "syrarixApiRemoveContextGeometry";
    protected override Result Execute(RhinoDoc doc) => RemoveGeometry(false);
}
/// <summary>Clears only the analysis geometry for the selected module.</summary>
[CommandStyle(Style.Hidden)]
public sealed class SyrarixApiClearAnalysisGeometry : SyrarixApiCommand
{
    public override string EnglishName => "syrarixApiClearAnalysisGeometry";
    protected override Result Execute(RhinoDoc doc) => ClearGeometry(true);
}
/// <summary>Clears only the obstruction inputs for the selected module.</summary>
[CommandStyle(Style.Hidden)]
public sealed class SyrarixApiClearContextGeometry : SyrarixApiCommand
{
    public override string EnglishName => "syrarixApiClearContextGeometry";
    protected override Result Execute(RhinoDoc doc) => ClearGeometry(false);
}
/// <summary>Creates a bounded Wind/Microclimate domain.</summary>
[CommandStyle(Style.Hidden)]
public sealed class SyrarixApiSetDomain : SyrarixApiCommand
{
    public override string EnglishName => "syrarixApiSetDomain";
    protected override Result Execute(RhinoDoc doc)
    {
        // The analysis name is only validated; Wind and Microclimate both set the same wind
        // manager domain.
        ApiArguments.Analysis(Read("Wind or Microclimate"), ApiAnalysis.Wind, ApiAnalysis.Microclimate);
        Point3d center = WorldPoint(Read("Domain bottom center in world coordinates (x,y,z)"));
        double radius = ApiArguments.Number(Read("Domain radius in document units"));
        double height = ApiArguments.Number(Read("Domain height in document units"));
        if (radius <= 0 || height <= 0) throw new ArgumentException("Domain radius and height must be positive.");
        // The box is centred on the point in X and Y and has its base at the point's Z. For
        // example, centre (0,0,5), radius 10 and height 20 give corners (-10,-10,5) and
        // (10,10,25).
        var box = new BoundingBox(center.X - radius, center.Y - radius, center.Z, center.X + radius, center.Y + radius, center.Z + height);
        // IsDegenerate returns a non-zero count when the box has collapsed in one or more
        // directions within ZeroTolerance, so extremely small positive sizes still fail.
        if (!box.IsValid || box.IsDegenerate(Rhino.RhinoMath.ZeroTolerance) != 0) throw new ArgumentException("Domain dimensions must produce a finite, non-degenerate box.");
        return SyrarixAddSimulationDomain.SetDomain(doc, SyrarixData.AnalysisManagerCollection.WindManager, box);
    }
}
/// <summary>Updates only the wind rotation NumericalBinding.</summary>
[CommandStyle(Style.Hidden)]
public sealed class SyrarixApiSetWindDirection : SyrarixApiCommand
{
    public override string EnglishName => "syrarixApiSetWindDirection";
    protected override Result Execute(RhinoDoc doc)
    {
        double v = ApiArguments.Number(Read("Wind direction in degrees (0 to 360)"));
        // The angle is checked against the binding's limits before it is stored, so an
        // out-of-range value leaves the current rotation unchanged.
        ValidateBinding(SyrarixData.AnalysisManagerCollection.WindManager.AnalysisMeshRotation, v);
        SyrarixData.AnalysisManagerCollection.WindManager.AnalysisMeshRotation.CurrentValue = v;
        return Result.Success;
    }
}
/// <summary>Updates only the Stormwater RainIntensity NumericalBinding.</summary>
[CommandStyle(Style.Hidden)]
public sealed class SyrarixApiSetRainIntensity : SyrarixApiCommand
{
    public override string EnglishName => "syrarixApiSetRainIntensity";
    protected override Result Execute(RhinoDoc doc)
    {
        double v = ApiArguments.Number(Read("Rain intensity in mm/hr"));
        // This follows the same check-then-assign order as the wind direction, and the value is
        // stored exactly as typed.
        ValidateBinding(SyrarixData.AnalysisManagerCollection.StormwaterManager.RainIntensity, v);
        SyrarixData.AnalysisManagerCollection.StormwaterManager.RainIntensity.CurrentValue = v;
        return Result.Success;
    }
}

/// <summary>Selects sunlight, shadow-pattern, or microclimate time.</summary>
[CommandStyle(Style.Hidden)]
public sealed class SyrarixApiSetTime : SyrarixApiCommand
{
    public override string EnglishName => "syrarixApiSetTime";

    protected override Result Execute(RhinoDoc doc)
    {
        // Prompt order depends on the module: module, date and hour come first, and an end hour is
        // read only for Sunlight.
        ApiAnalysis analysis = ApiArguments.Analysis(Read("Sunlight, Shadows or Microclimate"),
            ApiAnalysis.Sunlight, ApiAnalysis.Shadows, ApiAnalysis.Microclimate);
        (int month, int day) = ApiArguments.Date(Read("Summer, Winter, Equinox or MM-DD"), SyrarixData.GlobalSettings.IsSouthernHemisphere);
        int hour = ApiArguments.Hour(Read("Hour (0 to 23)"));
        int? endHour = analysis == ApiAnalysis.Sunlight ? ApiArguments.Hour(Read("End hour (0 to 23)")) : null;
        (int first, int last) limits = analysis == ApiAnalysis.Sunlight ? (0, 23) : DaylightHours(month, day);
        if (analysis != ApiAnalysis.Sunlight && (hour < limits.first || hour > limits.last))
            throw new ArgumentException($"Hour must be between {limits.first} and {limits.last} for this date and location (UI daylight limits).");
        AnalysisManagerCollection m = SyrarixData.AnalysisManagerCollection;
        if (analysis == ApiAnalysis.Microclimate)
        {
            WindManager wind = m.WindManager;
            wind.UtciMonth.CurrentValue = month;
            // Each limit is updated before its value is assigned, so the new day and hour are set
            // against ranges that match the chosen date; month 2, for instance, gives a day
            // maximum of 28.
            wind.UtciDay.MaxValue = DateTime.DaysInMonth(2001, month);
            wind.UtciDay.CurrentValue = day;
            wind.UtciHour.MinValue = limits.first;
            wind.UtciHour.MaxValue = limits.last;
            wind.UtciHour.CurrentValue = hour;
        }
        else
        {
            SunlightManager sun = m.SunlightManager;
            // Season mode is switched off on both paths. Shadows then turns off multiple-colour
            // mode and sets only the shadow hour, while Sunlight turns off planting mode and sets
            // both a start and an end hour.
            sun.ShadowMode.Active = analysis == ApiAnalysis.Shadows;
            sun.SeasonMode.Active = false;
            sun.SetDateRange(month, day);
            // The else branch only runs for Sunlight, and endHour was read for Sunlight, so its
            // Value is present there.
            if (analysis == ApiAnalysis.Shadows) { sun.MultipleColorsMode.Active = false; sun.ShadowHour.CurrentValue = hour; }
            else { sun.PlantingMode.Active = false; sun.StartHour.CurrentValue = hour; sun.EndHour.CurrentValue = endHour!.Value; }
        }
        return Result.Success;
    }
}

/// <summary>Adds one tree at a world point.</summary>
[CommandStyle(Style.Hidden)]
public sealed class SyrarixApiAddTree : SyrarixApiCommand
{
    public override string EnglishName => "syrarixApiAddTree";

    protected override Result Execute(RhinoDoc doc)
    {
        // WorldPoint parses and checks the point; placing the tree and the returned result are
        // left to AddAtPoint.
        Point3d point = WorldPoint(Read("Tree base point in world coordinates (x,y,z)"));
        return SyrarixAddVegetation.AddAtPoint(doc, point);
    }
}
