/*
 * Keeps the Report tab's parameters in one Rhino archivable dictionary so they can be saved with
 * the document and restored later. Capture reads an ExportAnalysisState and stores only the text
 * fields and chapter flags that differ from a freshly constructed state, together with any custom
 * dates, top framing and perspective it is given. ApplyTo copies whatever was stored back onto a
 * state and leaves every other field as it was. Write and Read move the dictionary through a Rhino
 * archive, and SameAs compares two captures by their contents.
 */
using System.Collections;
using Rhino;
using Rhino.Collections;
using Rhino.FileIO;
using Rhino.Geometry;

namespace syrarix.Exporters.Report;

/// <summary>
/// The Report window's tab-owned parameters. They are document settings rather than UI state so the indexed sheet can render
/// and export the same way after Rhino reloads. The view framing is part of that document state: each sheet carries its own.
/// </summary>
internal sealed class ReportTabSettings
{
    /// <summary>
    /// These key strings are what gets saved in documents, so renaming one makes previously saved
    /// values for it unreadable.
    /// </summary>
    private const string CompanyKey = "company";
    private const string ProjectKey = "project";
    private const string LogoKey = "logo";
    private const string ChaptersKey = "chapters";
    private const string DateMonthsKey = "dates.months";
    private const string DateDaysKey = "dates.days";
    private const string TopFramingKey = "view.top";
    private const string PerspectiveCameraKey = "view.perspective.camera";
    private const string PerspectiveModeKey = "view.perspective.mode";

    /// <summary>
    /// Capture and ApplyTo both walk this one table, so a chapter flag is saved and restored
    /// through a single entry: its nested key, a getter and a setter.
    /// </summary>
    private static readonly (string Key, Func<ExportAnalysisState, bool> Get, Action<ExportAnalysisState, bool> Set)[] Chapters =
    [
        ("integratedDesignApproach", state => state.IncludeIntegratedDesignApproach, (state, value) => state.IncludeIntegratedDesignApproach = value),
        ("executiveSummary", state => state.IncludeExecutiveSummary, (state, value) => state.IncludeExecutiveSummary = value),
        ("futureClimateProjections", state => state.IncludeFutureClimateProjections, (state, value) => state.IncludeFutureClimateProjections = value),
        ("sunlight", state => state.IncludeSunlight, (state, value) => state.IncludeSunlight = value),
        ("wind", state => state.IncludeWind, (state, value) => state.IncludeWind = value),
        ("microclimate", state => state.IncludeMicroclimate, (state, value) => state.IncludeMicroclimate = value),
        ("stormwater", state => state.IncludeStormwater, (state, value) => state.IncludeStormwater = value),
        ("methodology", state => state.IncludeMethodology, (state, value) => state.IncludeMethodology = value),
        ("glossary", state => state.IncludeGlossary, (state, value) => state.IncludeGlossary = value),
    ];

    /// <summary>
    /// A missing key means the state's own value applies, so an empty dictionary stands for all
    /// defaults.
    /// </summary>
    private readonly ArchivableDictionary _values;

    private ReportTabSettings(ArchivableDictionary values) => _values = values;

    /// <summary>
    /// Each call builds a new dictionary, so two callers never share one instance.
    /// </summary>
    internal static ReportTabSettings Empty => new(new ArchivableDictionary());
    internal bool IsEmpty => _values.Count == 0;

    /// <summary>
    /// Returns null when the key is missing, when the stored value is not a BoundingBox, or when
    /// the box is invalid.
    /// </summary>
    internal BoundingBox? TopFraming =>
        _values.TryGetValue(TopFramingKey, out object? value) && value is BoundingBox r && r.IsValid ? r : null;

    internal ReportPerspectiveSnapshot? Perspective
    {
        get
        {
            // Only the camera JSON is required; if it is missing or empty, no snapshot is
            // returned.
            if (!_values.TryGetString(PerspectiveCameraKey, out string? json) || string.IsNullOrEmpty(json)) return null;
            // The result of this lookup is not checked, so a missing mode does not stop the
            // snapshot from being built.
            _values.TryGetGuid(PerspectiveModeKey, out Guid mode);
            return new ReportPerspectiveSnapshot(json, mode);
        }
    }

    internal void ApplyTo(ExportAnalysisState state)
    {
        if (_values.TryGetString(CompanyKey, out string? company)) state.CompanyName = company;
        if (_values.TryGetString(ProjectKey, out string? project)) state.ProjectName = project;
        if (_values.TryGetString(LogoKey, out string? logo)) state.LogoPath = logo;
        if (_values.TryGetDictionary(ChaptersKey, out ArchivableDictionary? chapters))
        {
            foreach (var (key, _, set) in Chapters)
            {
                if (chapters.TryGetBool(key, out bool value)) set(state, value);
            }
        }

        // Dates are restored only when both parallel arrays are present and have the same length.
        // Pairs whose month is outside 1–12 or whose day is outside 1–31 are then dropped. For
        // example, months [2, 13] with days [30, 5] give [(2, 30)], because only the ranges are
        // checked.
        if (_values.TryGetValue(DateMonthsKey, out object? monthValue) && monthValue is IEnumerable<int> months &&
            _values.TryGetValue(DateDaysKey, out object? dayValue) && dayValue is IEnumerable<int> days &&
            months.Count() == days.Count())
        {
            state.CustomDates = months.Zip(days, (month, day) => (month, day))
                .Where(date => date.month is >= 1 and <= 12 && date.day is >= 1 and <= 31)
                .ToList();
        }
    }

    internal static ReportTabSettings Capture(ExportAnalysisState state, BoundingBox? topFraming,
        ReportPerspectiveSnapshot? perspective)
    {
        // This is the baseline that decides which values are worth storing.
        ExportAnalysisState defaults = new();
        var values = new ArchivableDictionary();
        // Null and "" compare as equal, so a null company name against a null default stores
        // nothing.
        if (!string.Equals(state.CompanyName ?? "", defaults.CompanyName ?? "", StringComparison.Ordinal))
            values.Set(CompanyKey, state.CompanyName ?? "");
        if (!string.Equals(state.ProjectName ?? "", defaults.ProjectName ?? "", StringComparison.Ordinal))
            values.Set(ProjectKey, state.ProjectName ?? "");
        // A logo is stored only when a path is set and it differs from the default path.
        if (!string.IsNullOrEmpty(state.LogoPath) && !string.Equals(state.LogoPath, defaults.LogoPath, StringComparison.Ordinal))
            values.Set(LogoKey, state.LogoPath);

        ArchivableDictionary chapters = new();
        foreach (var (key, get, _) in Chapters)
        {
            // Only flags that differ from the default are stored. The nested dictionary is added
            // only when it is non-empty, so a state with all default flags still leaves IsEmpty
            // true.
            if (get(state) != get(defaults)) chapters.Set(key, get(state));
        }
        if (chapters.Count > 0) values.Set(ChaptersKey, chapters);

        List<(int Month, int Day)>? dates = state.CustomDates;
        // A null or empty list stores nothing, so ApplyTo then leaves CustomDates unchanged.
        // Months and days are written as two parallel int arrays.
        if (dates is { Count: > 0 })
        {
            values.Set(DateMonthsKey, dates.Select(d => d.Month).ToArray());
            values.Set(DateDaysKey, dates.Select(d => d.Day).ToArray());
        }

        // An invalid box is dropped here, which matches the validity check in TopFraming.
        if (topFraming is { IsValid: true }) values.Set(TopFramingKey, topFraming.Value);
        if (perspective is not null)
        {
            values.Set(PerspectiveCameraKey, perspective.CameraJson);
            values.Set(PerspectiveModeKey, perspective.DisplayModeId);
        }

        return new ReportTabSettings(values);
    }

    internal bool SameAs(ReportTabSettings other)
    {
        // Equal counts plus every key of this side being found in the other means both sides hold
        // the same key set.
        if (_values.Count != other._values.Count) return false;
        foreach (string key in _values.Keys)
        {
            if (!other._values.ContainsKey(key)) return false;
            if (!ValuesEqual(_values[key], other._values[key])) return false;
        }
        return true;
    }

    /// <summary>
    /// Nested chapter dictionaries are compared recursively and int arrays element by element,
    /// because Equals on two arrays compares references.
    /// </summary>
    private static bool ValuesEqual(object? a, object? b) => (a, b) switch
    {
        (ArchivableDictionary da, ArchivableDictionary db) => new ReportTabSettings(da).SameAs(new ReportTabSettings(db)),
        (IEnumerable<int> ia, IEnumerable<int> ib) => ia.SequenceEqual(ib),
        _ => Equals(a, b),
    };

    internal void Write(BinaryArchiveWriter archive) => archive.WriteDictionary(_values);

    internal static ReportTabSettings Read(BinaryArchiveReader archive)
    {
        // A null dictionary becomes an empty one, and any exception while reading yields Empty, so
        // unreadable data loads as default settings.
        try { return new ReportTabSettings(archive.ReadDictionary() ?? new ArchivableDictionary()); }
        catch { return Empty; }
    }
}
