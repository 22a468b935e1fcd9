/*
 * Builds the assistant's tool list for the Rhino plugin by combining tool definitions reflected
 * from each analysis manager with hand-written tools whose JSON arguments are parsed here.
 * BuildToolDefinitions reflects each manager under a name prefix. It then strips reflected tools
 * that custom ones replace or that are not exposed: toggles, per-field sunlight date setters,
 * object-count setters and older focus-object tools. Finally it appends the custom project,
 * toggle, sunlight and result-filter tools. Each custom callback reads its JSON when invoked and
 * writes into the shared SyrarixData state, so its effect depends on the mode flags active at that
 * moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using syrarix.Data;
using syrarix.Core.AI;

namespace syrarix.AI;

/// <summary>
/// Holds no state besides the reflector, so BuildToolDefinitions can be called again to produce a
/// fresh list; custom callbacks read SyrarixData when they run, not when they are registered.
/// </summary>
internal sealed class RhinoAssistantToolRegistrar
{
    /// <summary>
    /// Tool names the model calls; a rename changes the public tool contract seen by the assistant.
    /// </summary>
    private const string SetLocationToolName = "set_location";
    private const string SetDesignYearToolName = "set_design_year";

    /// <summary>
    /// Source of both reflected tools (Reflect) and custom tools (RegisterCustomTool); every
    /// ToolDefinition here except the focus-object tools is produced through it.
    /// </summary>
    private readonly BindingToolReflector _reflector;

    public RhinoAssistantToolRegistrar(BindingToolReflector reflector)
    {
        _reflector = reflector;
    }

    /// <summary>
    /// Order is fixed: reflected tools per manager, then the display adapter, then custom tools.
    /// Every reflected name removed below that matches a custom name added later (for example
    /// "sunlight_set_date" or any "*_set_toggle") leaves the list with only the custom version of
    /// that tool.
    /// </summary>
    public IReadOnlyList<ToolDefinition> BuildToolDefinitions()
    {
        var tools = new List<ToolDefinition>();

        // Managers are passed as lambdas; the second argument is the prefix that starts each
        // reflected name, so a toggle on the sunlight manager arrives as "sunlight_set_toggle".
        var sunlightTools = _reflector.Reflect(() => SyrarixData.AnalysisManagerCollection.SunlightManager, "sunlight");
        // Sunlight loses its per-field date and hour setters (replaced by sunlight_set_date), its
        // reflected toggle (replaced in RegisterAnalysisToggleTools), count setters, and the
        // selected-object tools replaced by the three focus-object tools.
        sunlightTools.RemoveAll(tool =>
            IsSunlightTemporalTool(tool.function.name) ||
            tool.function.name.Equals("sunlight_set_toggle", StringComparison.OrdinalIgnoreCase) ||
            IsDerivedObjectCountSetter(tool.function.name) ||
            IsLegacySunlightFocusTool(tool.function.name));
        tools.AddRange(sunlightTools);

        var daylightTools = _reflector.Reflect(() => SyrarixData.AnalysisManagerCollection.DaylightManager, "daylight");
        daylightTools.RemoveAll(tool => tool.function.name.Equals("daylight_set_toggle", StringComparison.OrdinalIgnoreCase));
        // Each analysis filters count setters by a contains test on the compacted name, so
        // snake_case and run-together spellings of the same setter are both caught.
        daylightTools.RemoveAll(tool => IsDerivedObjectCountSetter(tool.function.name));
        tools.AddRange(daylightTools);

        var windTools = _reflector.Reflect(() => SyrarixData.AnalysisManagerCollection.WindManager, "wind");
        windTools.RemoveAll(tool => tool.function.name.Equals("wind_set_toggle", StringComparison.OrdinalIgnoreCase));
        // Wind also drops its microclimate toggle; microclimate mode is switched only through
        // microclimate_set_toggle.
        windTools.RemoveAll(tool => tool.function.name.Equals("wind_set_microclimatetoggle", StringComparison.OrdinalIgnoreCase));
        windTools.RemoveAll(tool => IsDerivedObjectCountSetter(tool.function.name));
        tools.AddRange(windTools);

        var microclimateTools = _reflector.Reflect(() => SyrarixData.AnalysisManagerCollection.MicroclimateManager, "microclimate");
        microclimateTools.RemoveAll(tool => tool.function.name.Equals("microclimate_set_toggle", StringComparison.OrdinalIgnoreCase));
        microclimateTools.RemoveAll(tool => IsDerivedObjectCountSetter(tool.function.name));
        tools.AddRange(microclimateTools);

        var stormwaterTools = _reflector.Reflect(() => SyrarixData.AnalysisManagerCollection.StormwaterManager, "stormwater");
        stormwaterTools.RemoveAll(tool => tool.function.name.Equals("stormwater_set_toggle", StringComparison.OrdinalIgnoreCase));
        stormwaterTools.RemoveAll(tool => IsDerivedObjectCountSetter(tool.function.name));
        tools.AddRange(stormwaterTools);

        var earthworksTools = _reflector.Reflect(() => SyrarixData.AnalysisManagerCollection.EarthworksManager, "earthworks");
        earthworksTools.RemoveAll(tool => tool.function.name.Equals("earthworks_set_toggle", StringComparison.OrdinalIgnoreCase));
        earthworksTools.RemoveAll(tool => IsDerivedObjectCountSetter(tool.function.name));
        tools.AddRange(earthworksTools);

        var viewsTools = _reflector.Reflect(() => SyrarixData.AnalysisManagerCollection.ViewsManager, "views");
        viewsTools.RemoveAll(tool => tool.function.name.Equals("views_set_toggle", StringComparison.OrdinalIgnoreCase));
        viewsTools.RemoveAll(tool => IsDerivedObjectCountSetter(tool.function.name));
        tools.AddRange(viewsTools);

        // Display settings are wrapped in a new adapter over GlobalSettings and exposed with the
        // "display" prefix, with no tools filtered out.
        tools.AddRange(_reflector.Reflect(() => new DisplaySettingsAdapter(SyrarixData.GlobalSettings), "display"));

        // The four registration steps only append, so their relative order decides only the order
        // of tools in the returned list.
        RegisterProjectTools(tools);
        RegisterAnalysisToggleTools(tools);
        RegisterSunlightTools(tools);
        RegisterFilterTools(tools);

        return tools;
    }

    /// <summary>
    /// Registers set_location and set_design_year, both of which write GlobalSettings directly.
    /// </summary>
    private void RegisterProjectTools(List<ToolDefinition> tools)
    {
        tools.Add(_reflector.RegisterCustomTool(
            SetLocationToolName,
            "Sets the project location by geographic coordinates. This updates the project latitude and longitude, downloads matching weather data, and refreshes the viewport map.",
            new
            {
                type = "object",
                properties = new
                {
                    latitude = new { type = "number", description = "Latitude in decimal degrees." },
                    longitude = new { type = "number", description = "Longitude in decimal degrees." }
                },
                required = new[] { "latitude", "longitude" }
            },
            jsonArgs =>
            {
                // GetProperty throws KeyNotFoundException when latitude or longitude is absent,
                // and GetDouble throws when the value is not a JSON number, so a partial request
                // changes nothing.
                using var document = JsonDocument.Parse(jsonArgs);
                var latitude = document.RootElement.GetProperty("latitude").GetDouble();
                var longitude = document.RootElement.GetProperty("longitude").GetDouble();
                // Both coordinates are written together as one tuple, so latitude and longitude
                // cannot be left half updated.
                SyrarixData.GlobalSettings.LocTime.Location = (latitude, longitude);
            }));

        tools.Add(_reflector.RegisterCustomTool(
            SetDesignYearToolName,
            "Sets the active design year used by the Insights tab, climate projections, and site-specific recommendations.",
            new
            {
                type = "object",
                properties = new
                {
                    year = new { type = "number", description = "Design year to use for projections and insights. Must be between 2025 and 2075." }
                },
                required = new[] { "year" }
            },
            jsonArgs =>
            {
                using var document = JsonDocument.Parse(jsonArgs);
                // GetInt32 throws for a number that is not a whole Int32, so 2030.5 fails rather
                // than being rounded.
                var year = document.RootElement.GetProperty("year").GetInt32();
                var binding = SyrarixData.GlobalSettings.ProjectionYear;
                // The clamp uses the binding's own bounds, truncated to int, rather than the years
                // named in the schema text; a year above MaxValue is stored as MaxValue.
                year = Math.Clamp(year, (int)binding.MinValue, (int)binding.MaxValue);
                binding.CurrentValue = year;
            }));
    }

    /// <summary>
    /// Sunlight gets its own registration only because its description and state wording differ;
    /// all seven toggles end in the same RhinoAnalysisModeController.SetActive call with their mode
    /// and the requested state.
    /// </summary>
    private void RegisterAnalysisToggleTools(List<ToolDefinition> tools)
    {
        tools.Add(_reflector.RegisterCustomTool(
            "sunlight_set_toggle",
            "Enables or disables sunlight analysis, turning it on/off or activating/deactivating it. Use this when the user asks to start, run, show, turn on, activate, analyze, calculate, or compute sunlight, sun hours, or solar exposure. Enabling it makes sunlight results visible without forcing a tab switch, so chat can stay open on Start while the sunlight conduit remains active.",
            ToggleParameters("True to turn on/activate sunlight analysis, false to turn it off/deactivate it."),
            jsonArgs =>
            {
                // Reads "state" as a JSON boolean; a string such as "true" throws rather than
                // being coerced.
                var state = ReadRequiredBoolean(jsonArgs, "state");
                RhinoAnalysisModeController.SetActive(SyrarixData.AnalysisManagerCollection, RhinoAssistantAnalysisMode.Sunlight, state);
            }));

        RegisterAnalysisToggleTool(tools, "daylight_set_toggle", "Enables or disables daylight analysis, turning it on/off or activating/deactivating it. Enabling it disables other analysis modes so only daylight VSC results remain visible.", RhinoAssistantAnalysisMode.Daylight);
        RegisterAnalysisToggleTool(tools, "wind_set_toggle", "Enables or disables wind analysis, turning it on/off or activating/deactivating it. Enabling it disables other analysis modes so wind results and legends stay in sync.", RhinoAssistantAnalysisMode.Wind);
        RegisterAnalysisToggleTool(tools, "microclimate_set_toggle", "Enables or disables microclimate analysis, turning it on/off or activating/deactivating it. Enabling it disables other analysis modes so the shared wind conduit only shows microclimate results.", RhinoAssistantAnalysisMode.Microclimate);
        RegisterAnalysisToggleTool(tools, "stormwater_set_toggle", "Enables or disables stormwater analysis, turning it on/off or activating/deactivating it. Enabling it disables other analysis modes so only stormwater results remain visible.", RhinoAssistantAnalysisMode.Stormwater);
        RegisterAnalysisToggleTool(tools, "earthworks_set_toggle", "Enables or disables earthworks analysis, turning it on/off or activating/deactivating it. Enabling it disables other analysis modes so only earthworks results remain visible.", RhinoAssistantAnalysisMode.Earthworks);
        RegisterAnalysisToggleTool(tools, "views_set_toggle", "Enables or disables views analysis, turning it on/off or activating/deactivating it. Enabling it disables other analysis modes so only views results remain visible.", RhinoAssistantAnalysisMode.Views);
    }

    /// <summary>
    /// The sunlight-specific tools replace the reflected sunlight tools removed in
    /// BuildToolDefinitions.
    /// </summary>
    private void RegisterSunlightTools(List<ToolDefinition> tools)
    {
        RegisterSunlightModeTool(tools);
        RegisterSunlightDateTool(tools);
        RegisterSunlightColorSchemeTool(tools);
        RegisterSunlightFocusObjectTools(tools);
    }

    /// <summary>
    /// The gradient is chosen by a lambda run at call time, so the filter follows whichever palette
    /// is visible when the tool is used. Sunlight uses the energy gradient while EnergyMode is
    /// active, and wind uses the speed-up gradient while SpeedupMode is active.
    /// </summary>
    private void RegisterFilterTools(List<ToolDefinition> tools)
    {
        RegisterFilterTool(tools, "sunlight", () =>
        {
            var manager = SyrarixData.AnalysisManagerCollection.SunlightManager;
            return manager.EnergyMode.Active ? manager.EnergyGradient : manager.Gradient;
        });
        RegisterFilterTool(tools, "daylight", () => SyrarixData.AnalysisManagerCollection.DaylightManager.Gradient);
        RegisterFilterTool(tools, "wind", () => SyrarixData.AnalysisManagerCollection.WindManager.SpeedupMode.Active
            ? SyrarixData.AnalysisManagerCollection.WindManager.SpeedupGradient
            : SyrarixData.AnalysisManagerCollection.WindManager.Gradient);
        RegisterFilterTool(tools, "microclimate", () => SyrarixData.AnalysisManagerCollection.MicroclimateManager.Gradient);
        RegisterFilterTool(tools, "earthworks", () => SyrarixData.AnalysisManagerCollection.EarthworksManager.Gradient);
        RegisterFilterTool(tools, "views", () => SyrarixData.AnalysisManagerCollection.ViewsManager.Gradient);
    }

    /// <summary>
    /// Each mode is a fixed combination of four sunlight bindings; sunlight analysis is turned on
    /// first so the mode change applies to an active analysis.
    /// </summary>
    private void RegisterSunlightModeTool(List<ToolDefinition> tools)
    {
        tools.Add(_reflector.RegisterCustomTool(
            "sunlight_set_mode",
            "Switches the sunlight analysis display mode. Use sun_hours when the user asks for sun hours, sunlight hours, solar hours, or to leave shadow mode. Use single_shadow for one shadow hour, shadow_range for morning/afternoon or range shadows, and energy for facade exposure or PV-style energy mode.",
            new
            {
                type = "object",
                properties = new
                {
                    mode = new
                    {
                        type = "string",
                        @enum = new[] { "sun_hours", "seasonal_sun_hours", "single_shadow", "shadow_range", "energy" },
                        description = "Target sunlight mode."
                    }
                },
                required = new[] { "mode" }
            },
            jsonArgs =>
            {
                using var document = JsonDocument.Parse(jsonArgs);
                // The mode is trimmed and lower-cased, so " Energy " matches "energy"; a null
                // string becomes empty and falls to the default branch.
                var requestedMode = document.RootElement.GetProperty("mode").GetString()?.Trim().ToLowerInvariant() ?? string.Empty;
                var analysisManagers = SyrarixData.AnalysisManagerCollection;
                var sunlightManager = analysisManagers.SunlightManager;

                // This runs before the mode is validated, so an unknown mode still leaves sunlight
                // analysis enabled before the exception is thrown.
                RhinoAnalysisModeController.SetActive(analysisManagers, RhinoAssistantAnalysisMode.Sunlight, true);

                switch (requestedMode)
                {
                    case "sun_hours":
                        RhinoAnalysisModeController.SetBindingState(sunlightManager.ShadowMode, false);
                        RhinoAnalysisModeController.SetBindingState(sunlightManager.MultipleColorsMode, false);
                        RhinoAnalysisModeController.SetBindingState(sunlightManager.EnergyMode, false);
                        RhinoAnalysisModeController.SetBindingState(sunlightManager.SeasonMode, false);
                        break;
                    // Seasonal sun hours is plain sun hours with SeasonMode set; only the two
                    // sun-hours cases write SeasonMode, so the shadow and energy cases leave it as
                    // it was.
                    case "seasonal_sun_hours":
                        RhinoAnalysisModeController.SetBindingState(sunlightManager.ShadowMode, false);
                        RhinoAnalysisModeController.SetBindingState(sunlightManager.MultipleColorsMode, false);
                        RhinoAnalysisModeController.SetBindingState(sunlightManager.EnergyMode, false);
                        RhinoAnalysisModeController.SetBindingState(sunlightManager.SeasonMode, true);
                        break;
                    case "single_shadow":
                        RhinoAnalysisModeController.SetBindingState(sunlightManager.ShadowMode, true);
                        RhinoAnalysisModeController.SetBindingState(sunlightManager.MultipleColorsMode, false);
                        RhinoAnalysisModeController.SetBindingState(sunlightManager.EnergyMode, false);
                        break;
                    // Shadow range differs from single shadow only by MultipleColorsMode;
                    // ApplySunlightDateChange uses that same flag to choose hour fields.
                    case "shadow_range":
                        RhinoAnalysisModeController.SetBindingState(sunlightManager.ShadowMode, true);
                        RhinoAnalysisModeController.SetBindingState(sunlightManager.MultipleColorsMode, true);
                        RhinoAnalysisModeController.SetBindingState(sunlightManager.EnergyMode, false);
                        break;
                    case "energy":
                        RhinoAnalysisModeController.SetBindingState(sunlightManager.ShadowMode, false);
                        RhinoAnalysisModeController.SetBindingState(sunlightManager.MultipleColorsMode, false);
                        RhinoAnalysisModeController.SetBindingState(sunlightManager.EnergyMode, true);
                        break;
                    default:
                        throw new ArgumentException("mode must be sun_hours, seasonal_sun_hours, single_shadow, shadow_range, or energy.");
                }
            }));
    }

    /// <summary>
    /// The schema requires nothing because ApplySunlightDateChange decides from the current
    /// sunlight mode which fields apply, and throws if none were usable.
    /// </summary>
    private void RegisterSunlightDateTool(List<ToolDefinition> tools)
    {
        tools.Add(_reflector.RegisterCustomTool(
            "sunlight_set_date",
            "Sets the active sunlight date and time controls in a mode-aware way. Use this instead of start/end hour or month/day setters. For key-date requests like equinox, summer, autumn, or winter, pass the preset argument. Sun hours day mode uses month, day, start_hour, end_hour. Sun hours season mode uses start_month, start_day, end_month, end_day. Single-hour shadow mode uses month, day, hour. Shadow range mode uses month, day, start_hour, end_hour. It only changes fields that matter for the current sunlight mode.",
            new
            {
                type = "object",
                properties = new
                {
                    preset = new
                    {
                        type = "string",
                        @enum = new[] { "equinox", "summer", "autumn", "winter" },
                        description = "Optional key-date preset. equinox = Mar 20, 6-18; autumn = Sep 22 in the northern hemisphere or Mar 20 in the southern hemisphere; summer and winter follow the project hemisphere; winter uses the shorter 9-15 hour range."
                    },
                    month = new { type = "number", description = "Day-based sunlight month (1-12)." },
                    day = new { type = "number", description = "Day-based sunlight day of month." },
                    hour = new { type = "number", description = "Single shadow hour (0-23)." },
                    start_hour = new { type = "number", description = "Start hour for day or range modes (0-23)." },
                    end_hour = new { type = "number", description = "End hour for day or range modes (0-23)." },
                    start_month = new { type = "number", description = "Seasonal start month (1-12)." },
                    start_day = new { type = "number", description = "Seasonal start day of month." },
                    end_month = new { type = "number", description = "Seasonal end month (1-12)." },
                    end_day = new { type = "number", description = "Seasonal end day of month." }
                },
                required = Array.Empty<string>()
            },
            jsonArgs => ApplySunlightDateChange(SyrarixData.AnalysisManagerCollection.SunlightManager, jsonArgs)));
    }

    /// <summary>
    /// The shadow preset names and the readable list are computed once, at registration, from the
    /// same entry list, so the enum and the description name the same presets.
    /// </summary>
    private void RegisterSunlightColorSchemeTool(List<ToolDefinition> tools)
    {
        var shadowPresetList = FormatShadowColorPresetList();
        var shadowPresetNames = GetShadowColorPresetNames();

        tools.Add(_reflector.RegisterCustomTool(
            "sunlight_set_color_scheme",
            "Applies a mode-aware sunlight appearance color scheme. Use this when the user asks to change sunlight colors, palettes, gradients, or color scheme without naming the exact active control. It targets the currently visible sunlight palette: sun-hours gradient, energy gradient, or shadow colors. In shadow color mode, prefer shadow_preset so the chosen color matches one of the actual UI presets.",
            new
            {
                type = "object",
                properties = new
                {
                    preset = new
                    {
                        type = "string",
                        description = "Optional named preset. For sun-hours, examples include Mr. Blue Sky, Blue Monday, Storm Front, Soft Jade, Lavender, Peaches, and Fade to Grey."
                    },
                    shadow_preset = new
                    {
                        type = "string",
                        @enum = shadowPresetNames,
                        description = $"Exact shadow color preset to apply in shadow color mode. Presets: {shadowPresetList}."
                    },
                    color_family = new
                    {
                        type = "string",
                        @enum = new[] { "blue", "cool", "green", "purple", "warm", "orange", "yellow", "red", "pink", "neutral" },
                        description = "Optional broad color family to choose a suitable preset. Prefer shadow_preset in shadow color mode, especially for qualitative requests such as muted, less saturated, or calm colors."
                    }
                },
                required = Array.Empty<string>()
            },
            jsonArgs => ApplySunlightColorScheme(SyrarixData.AnalysisManagerCollection.SunlightManager, jsonArgs)));
    }

    /// <summary>
    /// Built with CreateTool rather than the reflector, so these three carry only a name, a
    /// description and an empty parameter schema.
    /// </summary>
    private static void RegisterSunlightFocusObjectTools(List<ToolDefinition> tools)
    {
        tools.Add(CreateTool(
            "sunlight_setfocusobjects",
            "Prompts the user to replace the sunlight shadow focus objects in the Rhino viewport. Focus objects are used in single-shadow mode to highlight shadows from specific objects. They do not replace analysis objects, and they do not define context/shadow-casting-only objects."));

        tools.Add(CreateTool(
            "sunlight_addfocusobjects",
            "Prompts the user to add sunlight shadow focus objects in the Rhino viewport. Use this when the user asks to add focus objects, highlight shadows from a specific object, isolate one object's shadows, or focus the shadow study. Focus objects are a highlight subset; analysis objects remain the primary result surfaces."));

        tools.Add(CreateTool(
            "sunlight_removefocusobjects",
            "Prompts the user to remove selected sunlight shadow focus objects in the Rhino viewport. Focus objects only control highlighted shadows in single-shadow mode."));
    }

    /// <summary>
    /// Maps absolute result values onto the gradient's 0–1 filter handles. With MinValue 0 and
    /// MaxValue 12, min=8 gives FilterStart = 8/12 ≈ 0.667 and FilterEnd stays 1; omitting both
    /// arguments writes 0 and 1, which resets the filter.
    /// </summary>
    private void RegisterFilterTool(List<ToolDefinition> tools, string prefix, Func<GradientBinding?> getGradient)
    {
        tools.Add(_reflector.RegisterCustomTool(
            $"{prefix}_set_result_filter",
            $"Filters the {prefix} analysis results shown in the viewport and HUD legend to a value range. This controls the HUD legend Range slider / filter handles, not the analysis calculation. Use this for threshold requests such as show only values above a number, at least a value, more than a value, below a value, less than a value, or isolate a result band. For sunlight sun-hours, min=8 means show only areas with 8 or more hours of sun. Omit both parameters to reset the filter.",
            new
            {
                type = "object",
                properties = new
                {
                    min = new
                    {
                        type = "number",
                        description = "Optional minimum result value to keep visible. Use this for above, at least, more than, or lower-threshold requests."
                    },
                    max = new
                    {
                        type = "number",
                        description = "Optional maximum result value to keep visible. Use this for below, at most, less than, or upper-threshold requests."
                    }
                },
                required = Array.Empty<string>()
            },
            jsonArgs =>
            {
                var gradient = getGradient();
                // With no gradient available the call does nothing and reports no error.
                if (gradient == null)
                    return;

                var min = gradient.MinValue.CurrentValue;
                var max = gradient.MaxValue.CurrentValue;
                var range = max - min;
                // A zero or inverted range would make the division below meaningless, so the
                // filter is left untouched.
                if (range <= 0) return;

                using var document = JsonDocument.Parse(jsonArgs);

                // Defaults to the full range, so a request naming only min or only max resets the
                // other handle.
                double filterStart = 0;
                double filterEnd = 1;

                if (document.RootElement.TryGetProperty("min", out var minProperty) &&
                    minProperty.ValueKind == JsonValueKind.Number)
                {
                    // Values outside the gradient's range are clamped; min=-5 on a 0–12 gradient
                    // becomes 0, and max=20 becomes 1.
                    filterStart = Math.Clamp((minProperty.GetDouble() - min) / range, 0, 1);
                }

                if (document.RootElement.TryGetProperty("max", out var maxProperty) &&
                    maxProperty.ValueKind == JsonValueKind.Number)
                {
                    // Nothing stops max from landing below min here; min=10 and max=4 on 0–12
                    // write FilterStart 0.833 and FilterEnd 0.333 as given.
                    filterEnd = Math.Clamp((maxProperty.GetDouble() - min) / range, 0, 1);
                }

                // Both handles are written on every successful call, whether or not the caller
                // supplied both arguments.
                gradient.FilterStart.CurrentValue = filterStart;
                gradient.FilterEnd.CurrentValue = filterEnd;
            }));
    }

    /// <summary>
    /// Shared builder for the non-sunlight toggles; the mode argument is captured by the callback,
    /// so each tool switches only its own analysis.
    /// </summary>
    private void RegisterAnalysisToggleTool(
        List<ToolDefinition> tools,
        string toolName,
        string description,
        RhinoAssistantAnalysisMode mode)
    {
        tools.Add(_reflector.RegisterCustomTool(
            toolName,
            description,
            ToggleParameters("True to turn on/activate this analysis mode, false to turn it off/deactivate it."),
            jsonArgs =>
            {
                var state = ReadRequiredBoolean(jsonArgs, "state");
                RhinoAnalysisModeController.SetActive(SyrarixData.AnalysisManagerCollection, mode, state);
            }));
    }

    /// <summary>
    /// Schema for a single required boolean "state", matching what ReadRequiredBoolean reads.
    /// </summary>
    private static object ToggleParameters(string stateDescription) => new
    {
        type = "object",
        properties = new
        {
            state = new { type = "boolean", description = stateDescription }
        },
        required = new[] { "state" }
    };

    private static object EmptyParameters() => new
    {
        type = "object",
        properties = new { },
        required = Array.Empty<string>()
    };

    /// <summary>
    /// Builds a ToolDefinition by hand without going through the reflector, using EmptyParameters
    /// as its schema.
    /// </summary>
    private static ToolDefinition CreateTool(string name, string description)
    {
        return new ToolDefinition
        {
            function = new FunctionDefinition
            {
                name = name,
                description = description,
                parameters = EmptyParameters()
            }
        };
    }

    /// <summary>
    /// Compaction turns "views_set_analysis_object_count" and "views_set_AnalysisObjectCount" both
    /// into text containing "setanalysisobjectcount", so either spelling is removed. Matching is by
    /// substring, so any longer name containing one of these fragments is removed too.
    /// </summary>
    private static bool IsDerivedObjectCountSetter(string toolName)
    {
        var compactName = CompactToolName(toolName);
        return compactName.Contains("setanalysisobjectcount", StringComparison.Ordinal) ||
               compactName.Contains("setfacadeanalysisobjectcount", StringComparison.Ordinal) ||
               compactName.Contains("setinterioranalysisobjectcount", StringComparison.Ordinal) ||
               compactName.Contains("setcontextobjectcount", StringComparison.Ordinal) ||
               compactName.Contains("setselectedobjectcount", StringComparison.Ordinal) ||
               compactName.Contains("setemitterobjectcount", StringComparison.Ordinal) ||
               compactName.Contains("setdomainobjectcount", StringComparison.Ordinal);
    }

    /// <summary>
    /// Matches reflected sunlight names such as "sunlight_set_selected_objects", which compacts to
    /// "sunlightsetselectedobjects"; "setselectedobjectcount" does not contain
    /// "setselectedobjects", so the count setter is caught by IsDerivedObjectCountSetter instead.
    /// </summary>
    private static bool IsLegacySunlightFocusTool(string toolName)
    {
        var compactName = CompactToolName(toolName);
        return compactName.Contains("setselectedobjects", StringComparison.Ordinal) ||
               compactName.Contains("addselectedobjects", StringComparison.Ordinal) ||
               compactName.Contains("removeselectedobjects", StringComparison.Ordinal);
    }

    /// <summary>
    /// Keeps only letters and digits, lower-cased with the invariant culture; null becomes an empty
    /// string, which matches none of the fragments.
    /// </summary>
    private static string CompactToolName(string toolName)
    {
        return new string((toolName ?? string.Empty)
            .Where(char.IsLetterOrDigit)
            .Select(char.ToLowerInvariant)
            .ToArray());
    }

    /// <summary>
    /// Missing property throws KeyNotFoundException and a non-boolean value throws
    /// InvalidOperationException; either aborts the toggle before SetActive is called.
    /// </summary>
    private static bool ReadRequiredBoolean(string jsonArgs, string propertyName)
    {
        using var document = JsonDocument.Parse(jsonArgs);
        return document.RootElement.GetProperty(propertyName).GetBoolean();
    }

    /// <summary>
    /// Shadow mode takes priority over energy mode, so a shadow request never touches either
    /// gradient. Empty or whitespace arguments are parsed as "{}", so a bare call picks the default
    /// family.
    /// </summary>
    private static string? ApplySunlightColorScheme(SunlightManager sunlightManager, string jsonArgs)
    {
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(jsonArgs) ? "{}" : jsonArgs);
        var root = document.RootElement;
        // Each option accepts alternate keys checked in order, so "preset" wins over "name" and
        // "scheme" when several are present as strings.
        var requestedPreset = GetOptionalString(root, "preset", "name", "scheme");
        var requestedShadowPreset = GetOptionalString(root, "shadow_preset", "shadowPreset", "shadow_color_preset");
        var requestedColorFamily = GetOptionalString(root, "color_family", "family", "color");

        if (sunlightManager.ShadowMode.Active)
        {
            // In shadow mode a plain "preset" argument stands in for "shadow_preset" when the
            // latter is absent.
            return ApplySunlightShadowColorScheme(
                sunlightManager,
                requestedShadowPreset ?? requestedPreset,
                requestedColorFamily);
        }

        var energyMode = sunlightManager.EnergyMode.Active;
        // An explicit preset name always wins over a color family; with neither, the family
        // defaults to blue, giving "Mr. Blue Sky" for sun hours and "Blue to Red" for energy.
        var preset = !string.IsNullOrWhiteSpace(requestedPreset)
            ? requestedPreset
            : GetSunlightPresetForColorFamily(requestedColorFamily, energyMode);
        var source = energyMode
            ? GradientPresets.GetEnergyPresets()
            : GradientPresets.GetSunlightPresets();
        // The null-forgiving operator holds because GetSunlightPresetForColorFamily ends both of
        // its switches in a default arm that returns a name.
        var selected = FindGradientPreset(preset!, source);
        if (selected == null)
            throw new ArgumentException($"Unknown sunlight color scheme preset '{preset}'.");

        ApplyGradientPreset(energyMode ? sunlightManager.EnergyGradient : sunlightManager.Gradient, selected);
        return $"Applied sunlight color scheme preset {selected.Name}.";
    }

    /// <summary>
    /// Tries an exact shadow preset first and, if that fails, falls back to a color family. A
    /// matched preset changes only ShadowColor, while a family rewrites all five shadow-related
    /// colors.
    /// </summary>
    private static string? ApplySunlightShadowColorScheme(
        SunlightManager sunlightManager,
        string? explicitPreset,
        string? colorFamily)
    {
        if (!string.IsNullOrWhiteSpace(explicitPreset))
        {
            var selectedPreset = FindShadowColorPreset(explicitPreset);
            if (selectedPreset != null)
            {
                sunlightManager.ShadowColor.Color = selectedPreset.Value.Color;
                return $"Applied sunlight shadow color preset {selectedPreset.Value.Name} = {FormatColor(selectedPreset.Value.Color)}.";
            }
        }

        // An unmatched explicit preset is reused as a family name, so shadow_preset "green" with
        // no color_family selects the green family. With nothing given, the family is blue.
        var family = NormalizePreset(colorFamily ?? explicitPreset ?? "blue");
        switch (family)
        {
            case "green":
                // Four-argument FromArgb sets alpha first; the shadow colors use alpha 185 and
                // 210, and the three-argument colors are fully opaque. FormatColor prints
                // (185,55,105,75) as #B937694B.
                sunlightManager.ShadowColor.Color = System.Drawing.Color.FromArgb(185, 55, 105, 75);
                sunlightManager.SelectedShadowColor.Color = System.Drawing.Color.FromArgb(210, 105, 170, 120);
                sunlightManager.NeutralColor.Color = System.Drawing.Color.FromArgb(210, 225, 230, 220);
                sunlightManager.MorningColor.Color = System.Drawing.Color.FromArgb(95, 145, 105);
                sunlightManager.AfternoonColor.Color = System.Drawing.Color.FromArgb(150, 195, 145);
                return BuildSunlightShadowColorResult("green", sunlightManager);
            case "purple":
                sunlightManager.ShadowColor.Color = System.Drawing.Color.FromArgb(185, 85, 65, 120);
                sunlightManager.SelectedShadowColor.Color = System.Drawing.Color.FromArgb(210, 150, 110, 190);
                sunlightManager.NeutralColor.Color = System.Drawing.Color.FromArgb(220, 215, 225);
                sunlightManager.MorningColor.Color = System.Drawing.Color.FromArgb(120, 100, 175);
                sunlightManager.AfternoonColor.Color = System.Drawing.Color.FromArgb(190, 130, 180);
                return BuildSunlightShadowColorResult("purple", sunlightManager);
            case "orange":
            case "yellow":
            case "warm":
            case "pink":
            case "red":
                sunlightManager.ShadowColor.Color = System.Drawing.Color.FromArgb(185, 125, 80, 55);
                sunlightManager.SelectedShadowColor.Color = System.Drawing.Color.FromArgb(210, 225, 145, 95);
                sunlightManager.NeutralColor.Color = System.Drawing.Color.FromArgb(230, 222, 212);
                sunlightManager.MorningColor.Color = System.Drawing.Color.FromArgb(220, 150, 100);
                sunlightManager.AfternoonColor.Color = System.Drawing.Color.FromArgb(190, 95, 95);
                // This family group reports the normalized family as given, so "pink" and "red"
                // show their own names although they share one palette.
                return BuildSunlightShadowColorResult(family, sunlightManager);
            case "grey":
            case "gray":
            case "neutral":
                sunlightManager.ShadowColor.Color = System.Drawing.Color.FromArgb(185, 75, 82, 90);
                sunlightManager.SelectedShadowColor.Color = System.Drawing.Color.FromArgb(210, 150, 160, 170);
                sunlightManager.NeutralColor.Color = System.Drawing.Color.FromArgb(220, 220, 220);
                sunlightManager.MorningColor.Color = System.Drawing.Color.FromArgb(115, 125, 135);
                sunlightManager.AfternoonColor.Color = System.Drawing.Color.FromArgb(165, 175, 185);
                return BuildSunlightShadowColorResult("neutral", sunlightManager);
            case "blue":
            case "cool":
                sunlightManager.ShadowColor.Color = System.Drawing.Color.FromArgb(185, 55, 90, 135);
                sunlightManager.SelectedShadowColor.Color = System.Drawing.Color.FromArgb(210, 90, 150, 220);
                sunlightManager.NeutralColor.Color = System.Drawing.Color.FromArgb(220, 225, 232);
                sunlightManager.MorningColor.Color = System.Drawing.Color.FromArgb(75, 120, 175);
                sunlightManager.AfternoonColor.Color = System.Drawing.Color.FromArgb(125, 180, 215);
                return BuildSunlightShadowColorResult("blue", sunlightManager);
            default:
                // Families here are normalized with NormalizePreset, so "light blue" becomes
                // "light_blue" and lands here rather than in the blue case.
                throw new ArgumentException(
                    $"Unknown sunlight shadow color preset or family '{colorFamily ?? explicitPreset}'. Available shadow presets: {FormatShadowColorPresetList()}.");
        }
    }

    /// <summary>
    /// Reads the colors back from the manager, so the message shows what is stored after assignment
    /// in #RRGGBB or #AARRGGBB form.
    /// </summary>
    private static string BuildSunlightShadowColorResult(string family, SunlightManager sunlightManager)
    {
        return $"Applied sunlight shadow color family {family}: " +
               $"shadow_color={FormatColor(sunlightManager.ShadowColor.Color)}, " +
               $"selected_shadow_color={FormatColor(sunlightManager.SelectedShadowColor.Color)}, " +
               $"neutral_color={FormatColor(sunlightManager.NeutralColor.Color)}, " +
               $"morning_color={FormatColor(sunlightManager.MorningColor.Color)}, " +
               $"afternoon_color={FormatColor(sunlightManager.AfternoonColor.Color)}.";
    }

    /// <summary>
    /// Used as the JSON schema enum for shadow_preset; names are already de-duplicated
    /// case-insensitively, so the enum has no repeats.
    /// </summary>
    private static IReadOnlyList<string> GetShadowColorPresetNames()
    {
        return GetShadowColorPresetEntries()
            .Select(preset => preset.Name)
            .ToArray();
    }

    /// <summary>
    /// Produces "Category: Name (description), Name (description); Category: …". The entries are
    /// already sorted by category, so groups appear in that order.
    /// </summary>
    private static string FormatShadowColorPresetList()
    {
        return string.Join("; ", GetShadowColorPresetEntries()
            .GroupBy(preset => preset.Category, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
                $"{group.Key}: {string.Join(", ", group.Select(preset => $"{preset.Name} ({DescribeColor(preset.Color)})"))}"));
    }

    /// <summary>
    /// Matching ignores case, spacing and punctuation, so a name typed with different spaces or
    /// hyphens still finds its preset; the stored spelling is returned for the result message.
    /// </summary>
    private static (string Name, System.Drawing.Color Color)? FindShadowColorPreset(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        var normalized = NormalizePresetName(name);
        foreach (var preset in GetShadowColorPresetEntries())
        {
            if (NormalizePresetName(preset.Name).Equals(normalized, StringComparison.OrdinalIgnoreCase))
                return (preset.Name, preset.Color);
        }

        return null;
    }

    /// <summary>
    /// Flattens every category's shadow presets into one list. Where the same name appears in
    /// several categories, only the first seen is kept, so its color and category win. The result
    /// is ordered by category and then name.
    /// </summary>
    private static IReadOnlyList<(string Name, System.Drawing.Color Color, string Category)> GetShadowColorPresetEntries()
    {
        var (categories, getPresets) = ColorPresets.GetShadowPresets();
        var entries = new List<(string Name, System.Drawing.Color Color, string Category)>();

        foreach (var category in categories)
        {
            var categoryName = ColorPresets.GetCategoryName(category);
            foreach (var (presetName, presetColor) in getPresets(category))
            {
                entries.Add((presetName, presetColor, categoryName));
            }
        }

        return entries
            .GroupBy(preset => preset.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(preset => preset.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(preset => preset.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Opaque colors print as six hex digits and translucent ones as eight with alpha first:
    /// (95,145,105) is #5F9169.
    /// </summary>
    private static string FormatColor(System.Drawing.Color color)
    {
        return color.A == 255
            ? $"#{color.R:X2}{color.G:X2}{color.B:X2}"
            : $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    /// <summary>
    /// Checks run in order, so a low-saturation color is called muted even if it is also dark or
    /// light. (55,90,135) has saturation 80/190 ≈ 0.42, brightness 95/255 ≈ 0.37 and hue ≈ 214, so
    /// it is described as plain "blue".
    /// </summary>
    private static string DescribeColor(System.Drawing.Color color)
    {
        var family = DescribeColorFamily(color);
        if (family is "black" or "white" or "gray")
            return family;

        var saturation = color.GetSaturation();
        var brightness = color.GetBrightness();

        if (saturation < 0.35f)
            return $"muted {family}";
        if (brightness < 0.32f)
            return $"dark {family}";
        if (brightness > 0.82f)
            return $"light {family}";

        return family;
    }

    /// <summary>
    /// Near-black (brightness below 0.12) wins before saturation is checked; low saturation then
    /// gives white above 0.9 brightness and gray otherwise. Only colored values reach the hue
    /// bands.
    /// </summary>
    private static string DescribeColorFamily(System.Drawing.Color color)
    {
        var saturation = color.GetSaturation();
        var brightness = color.GetBrightness();
        if (brightness < 0.12f)
            return "black";
        if (saturation < 0.12f)
            return brightness > 0.9f ? "white" : "gray";

        var hue = color.GetHue();
        // Red wraps around 0°, covering 345° up to 360° and 0° up to 15°.
        if (hue >= 345f || hue < 15f)
            return "red";
        // Hues 15°–45° split on brightness: darker ones are named brown, the rest orange.
        if (hue < 45f)
            return brightness < 0.55f ? "brown" : "orange";
        if (hue < 70f)
            return "yellow";
        if (hue < 155f)
            return "green";
        if (hue < 185f)
            return "teal";
        if (hue < 200f)
            return "cyan";
        if (hue < 250f)
            return "blue";
        if (hue < 290f)
            return "purple";
        if (hue < 330f)
            return "magenta";
        return "pink";
    }

    /// <summary>
    /// Strips every non-alphanumeric character; unlike NormalizePreset, which keeps words joined by
    /// underscores, this collapses "A-B c" to "abc".
    /// </summary>
    private static string NormalizePresetName(string value)
    {
        return new string(value.Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// Maps a color family to a gradient preset name from the energy or sun-hours list. Families
    /// absent from a switch fall to its default, so "yellow" in energy mode gives "Blue to Red".
    /// </summary>
    private static string? GetSunlightPresetForColorFamily(string? colorFamily, bool energyMode)
    {
        var family = NormalizePreset(colorFamily ?? "blue");
        return energyMode
            ? family switch
            {
                "warm" or "orange" or "red" => "Furnace",
                "purple" => "Plasma",
                "green" => "Honey",
                "grey" or "gray" or "neutral" => "Warm Sand",
                _ => "Blue to Red"
            }
            : family switch
            {
                "green" => "Soft Jade",
                "purple" => "Lavender",
                "orange" or "warm" => "Peaches",
                "yellow" => "Mellow Yellow",
                "pink" or "red" => "Pink Floyd",
                "grey" or "gray" or "neutral" => "Fade to Grey",
                _ => "Mr. Blue Sky"
            };
    }

    /// <summary>
    /// Returns the first preset across all categories whose name equals the trimmed request,
    /// ignoring case; no fuzzy matching is done here, so an unmatched name returns null.
    /// </summary>
    private static GradientPresetSelection? FindGradientPreset(
        string name,
        (IEnumerable<PresetCategory> Categories, Func<PresetCategory, List<(string Name, System.Collections.Generic.List<GradientStop> Stops, bool Stepped, float Min, float Max)>> GetPresets) source)
    {
        foreach (var category in source.Categories)
        {
            foreach (var preset in source.GetPresets(category))
            {
                if (!preset.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;

                return new GradientPresetSelection(preset.Name, preset.Stops, preset.Stepped, preset.Min, preset.Max);
            }
        }

        return null;
    }

    /// <summary>
    /// Builds a temporary binding from the preset's stops, stepping flag and value range, then
    /// passes it to CopyFrom on the live gradient binding.
    /// </summary>
    private static void ApplyGradientPreset(GradientBinding binding, GradientPresetSelection preset)
    {
        var presetBinding = new GradientBinding(preset.Stops, preset.Name, preset.Stepped);
        presetBinding.MinValue.CurrentValue = preset.Min;
        presetBinding.MaxValue.CurrentValue = preset.Max;
        binding.CopyFrom(presetBinding);
    }

    /// <summary>
    /// Chooses fields by the current sunlight mode: shadow range, single shadow, seasonal, or
    /// day-based sun hours and energy. A preset only supplies fallbacks, so any explicit numeric
    /// key overrides the matching preset value; winter with hour=10 in single-shadow mode uses Dec
    /// 21 (north) at 10.
    /// </summary>
    private static string ApplySunlightDateChange(SunlightManager sunlightManager, string jsonArgs)
    {
        using var document = JsonDocument.Parse(jsonArgs);
        var root = document.RootElement;
        var hasPreset = TryGetSunlightDatePreset(root, SyrarixData.GlobalSettings.IsSouthernHemisphere, out var preset);

        var appliedAny = false;
        if (sunlightManager.ShadowMode.Active)
        {
            // Shadow modes accept start_month and start_day as aliases when month and day are
            // missing.
            var shadowMonth = GetOptionalNumber(root, hasPreset ? preset.Month : null, "month", "start_month");
            var shadowDay = GetOptionalNumber(root, hasPreset ? preset.Day : null, "day", "start_day");
            // The date is applied before any hour, matching the adjustment message that ties the
            // valid hour range to the selected date.
            appliedAny |= ApplyOptionalDateRange(sunlightManager, shadowMonth, shadowDay);

            if (sunlightManager.MultipleColorsMode.Active)
            {
                var rangeStartHour = GetOptionalNumber(root, hasPreset ? preset.StartHour : null, "start_hour");
                var rangeEndHour = GetOptionalNumber(root, hasPreset ? preset.EndHour : null, "end_hour");
                appliedAny |= ApplyOptional(rangeStartHour, sunlightManager.StartHour);
                appliedAny |= ApplyOptional(rangeEndHour, sunlightManager.EndHour);
                EnsureSunlightDateChangeApplied(appliedAny);
                return BuildSunlightDateChangeResult(sunlightManager, "shadow_range", RequestedFields(
                    ("month", shadowMonth),
                    ("day", shadowDay),
                    ("start_hour", rangeStartHour),
                    ("end_hour", rangeEndHour)));
            }

            // Single shadow takes the preset's start hour as its one hour, so the winter preset
            // sets hour 9.
            var hour = GetOptionalNumber(root, hasPreset ? preset.StartHour : null, "hour", "start_hour");
            appliedAny |= ApplyOptional(hour, sunlightManager.ShadowHour);
            EnsureSunlightDateChangeApplied(appliedAny);
            return BuildSunlightDateChangeResult(sunlightManager, "single_shadow", RequestedFields(
                ("month", shadowMonth),
                ("day", shadowDay),
                ("hour", hour)));
        }

        if (sunlightManager.SeasonMode.Active)
        {
            // In seasonal mode a preset supplies the same month and day for both ends, so summer
            // (north) sets Jun 21 to Jun 21; explicit end_month and end_day override that.
            var startMonth = GetOptionalNumber(root, hasPreset ? preset.Month : null, "start_month", "month");
            var startDay = GetOptionalNumber(root, hasPreset ? preset.Day : null, "start_day", "day");
            var endMonth = GetOptionalNumber(root, hasPreset ? preset.Month : null, "end_month");
            var endDay = GetOptionalNumber(root, hasPreset ? preset.Day : null, "end_day");
            appliedAny |= ApplyOptionalDateRange(sunlightManager, startMonth, startDay, endMonth, endDay);
            EnsureSunlightDateChangeApplied(appliedAny);
            return BuildSunlightDateChangeResult(sunlightManager, "seasonal_sun_hours", RequestedFields(
                ("start_month", startMonth),
                ("start_day", startDay),
                ("end_month", endMonth),
                ("end_day", endDay)));
        }

        // Day-based sun hours and energy share this branch and differ only in the mode label
        // reported back.
        var month = GetOptionalNumber(root, hasPreset ? preset.Month : null, "month", "start_month");
        var day = GetOptionalNumber(root, hasPreset ? preset.Day : null, "day", "start_day");
        var startHour = GetOptionalNumber(root, hasPreset ? preset.StartHour : null, "start_hour");
        var endHour = GetOptionalNumber(root, hasPreset ? preset.EndHour : null, "end_hour");
        appliedAny |= ApplyOptionalDateRange(sunlightManager, month, day);
        appliedAny |= ApplyOptional(startHour, sunlightManager.StartHour);
        appliedAny |= ApplyOptional(endHour, sunlightManager.EndHour);
        EnsureSunlightDateChangeApplied(appliedAny);
        return BuildSunlightDateChangeResult(
            sunlightManager,
            sunlightManager.EnergyMode.Active ? "energy" : "sun_hours_day",
            RequestedFields(("month", month),
                ("day", day),
                ("start_hour", startHour),
                ("end_hour", endHour)));
    }

    /// <summary>
    /// Drops fields that were not requested, so only values the caller or preset supplied are
    /// compared against what was applied.
    /// </summary>
    private static Dictionary<string, double> RequestedFields(params (string Name, double? Value)[] fields)
    {
        var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in fields)
        {
            if (value.HasValue)
                result[name] = value.Value;
        }

        return result;
    }

    /// <summary>
    /// Reads the stored values back after assignment and reports any that differ from the request.
    /// Requesting month 13 gives "requested month=13 was applied as 12 because the value was
    /// limited by the active control range".
    /// </summary>
    private static string BuildSunlightDateChangeResult(
        SunlightManager sunlightManager,
        string mode,
        IReadOnlyDictionary<string, double> requested)
    {
        var applied = GetAppliedSunlightDateFields(sunlightManager, mode);
        var lines = new List<string>
        {
            $"Applied sunlight date/time: mode={mode}; applied {FormatFields(applied)}."
        };

        var adjusted = new List<string>();
        foreach (var field in requested)
        {
            // Requested fields not reported for this mode are skipped rather than flagged as
            // adjusted.
            if (!applied.TryGetValue(field.Key, out var actualValue))
                continue;

            if (!NearlyEqual(field.Value, actualValue))
            {
                adjusted.Add($"requested {field.Key}={FormatNumber(field.Value)} was applied as {FormatNumber(actualValue)}{GetAdjustmentReason(sunlightManager, field.Key)}");
            }
        }

        if (adjusted.Count > 0)
            lines.Add("Adjustments: " + string.Join("; ", adjusted) + ".");

        return string.Join(" ", lines);
    }

    /// <summary>
    /// Field names must match the keys used in RequestedFields for the same mode, or adjustments
    /// will not be detected. An unknown mode returns an empty dictionary.
    /// </summary>
    private static Dictionary<string, double> GetAppliedSunlightDateFields(SunlightManager sunlightManager, string mode)
    {
        var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        switch (mode)
        {
            case "single_shadow":
                result["month"] = sunlightManager.StartMonth.CurrentValue;
                result["day"] = sunlightManager.StartDay.CurrentValue;
                result["hour"] = sunlightManager.ShadowHour.CurrentValue;
                break;
            case "shadow_range":
            case "sun_hours_day":
            case "energy":
                result["month"] = sunlightManager.StartMonth.CurrentValue;
                result["day"] = sunlightManager.StartDay.CurrentValue;
                result["start_hour"] = sunlightManager.StartHour.CurrentValue;
                result["end_hour"] = sunlightManager.EndHour.CurrentValue;
                break;
            case "seasonal_sun_hours":
                result["start_month"] = sunlightManager.StartMonth.CurrentValue;
                result["start_day"] = sunlightManager.StartDay.CurrentValue;
                result["end_month"] = sunlightManager.EndMonth.CurrentValue;
                result["end_day"] = sunlightManager.EndDay.CurrentValue;
                break;
        }

        return result;
    }

    /// <summary>
    /// Only the single-shadow hour gets the date/location reason, quoting ShadowHour's current
    /// bounds; every other field gets the generic control-range reason.
    /// </summary>
    private static string GetAdjustmentReason(SunlightManager sunlightManager, string fieldName)
    {
        if (fieldName.Equals("hour", StringComparison.OrdinalIgnoreCase))
        {
            return $" because the valid sunlit hour range for the selected date/location is {FormatNumber(sunlightManager.ShadowHour.MinValue)} to {FormatNumber(sunlightManager.ShadowHour.MaxValue)}";
        }

        return " because the value was limited by the active control range";
    }

    private static string FormatFields(IReadOnlyDictionary<string, double> fields)
    {
        return string.Join(", ", fields.Select(field => $"{field.Key}={FormatNumber(field.Value)}"));
    }

    /// <summary>
    /// Uses an absolute tolerance of 1e-9, so stored values that differ only by floating-point
    /// noise are not reported as adjustments.
    /// </summary>
    private static bool NearlyEqual(double left, double right)
    {
        return Math.Abs(left - right) <= 0.000000001;
    }

    /// <summary>
    /// Up to three decimals, with trailing zeros dropped and an invariant culture: 12 prints "12",
    /// 8.5 prints "8.5" and 1/3 prints "0.333".
    /// </summary>
    private static string FormatNumber(double value)
    {
        return value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The first listed key holding a JSON number wins; a numeric string such as "3" is ignored. If
    /// no key matches, the fallback (a preset value or null) is returned.
    /// </summary>
    private static double? GetOptionalNumber(JsonElement root, double? fallback, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (root.TryGetProperty(key, out var property) && property.ValueKind == JsonValueKind.Number)
                return property.GetDouble();
        }

        return fallback;
    }

    /// <summary>
    /// Returns false without touching the manager when all four parts are null. Missing start parts
    /// are filled from the manager's current start date, while missing end parts are passed as
    /// null.
    /// </summary>
    private static bool ApplyOptionalDateRange(
        SunlightManager sunlightManager,
        double? startMonth,
        double? startDay,
        double? endMonth = null,
        double? endDay = null)
    {
        if (!startMonth.HasValue && !startDay.HasValue && !endMonth.HasValue && !endDay.HasValue)
            return false;

        var normalizedStartMonth = NormalizeMonth(startMonth ?? sunlightManager.StartMonth.CurrentValue);
        var normalizedStartDay = NormalizeDay(startDay ?? sunlightManager.StartDay.CurrentValue, normalizedStartMonth);
        int? normalizedEndMonth = endMonth.HasValue ? NormalizeMonth(endMonth.Value) : null;
        // The end day is limited by the requested end month, or by the current EndMonth when no
        // end month was given.
        int? normalizedEndDay = endDay.HasValue
            ? NormalizeDay(endDay.Value, normalizedEndMonth ?? (int)sunlightManager.EndMonth.CurrentValue)
            : null;

        sunlightManager.SetDateRange(
            normalizedStartMonth,
            normalizedStartDay,
            normalizedEndMonth,
            normalizedEndDay);

        return true;
    }

    /// <summary>
    /// Rounds half away from zero, then clamps: 6.5 becomes 7, 0 becomes 1 and 13 becomes 12. NaN
    /// and infinities become January.
    /// </summary>
    private static int NormalizeMonth(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return 1;

        return Math.Clamp((int)Math.Round(value, MidpointRounding.AwayFromZero), 1, 12);
    }

    /// <summary>
    /// Day limits come from leap year 2020, so February accepts 29; day 31 in April becomes 30 and
    /// day 0 becomes 1.
    /// </summary>
    private static int NormalizeDay(double value, int month)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return 1;

        // Re-normalizes the month so an out-of-range month cannot reach DaysInMonth, which would
        // throw.
        month = NormalizeMonth(month);
        return Math.Clamp((int)Math.Round(value, MidpointRounding.AwayFromZero), 1, DateTime.DaysInMonth(2020, month));
    }

    /// <summary>
    /// Returns true whenever a value was written, even if the binding holds something else
    /// afterward; the read-back in BuildSunlightDateChangeResult reports that difference.
    /// </summary>
    private static bool ApplyOptional(double? value, syrarix.Data.NumericalBinding binding)
    {
        if (!value.HasValue)
            return false;

        binding.CurrentValue = value.Value;
        return true;
    }

    /// <summary>
    /// Runs after the apply step, so it throws only when nothing was written. An empty request, or
    /// one with only fields the current mode ignores (such as "hour" in seasonal mode), fails here.
    /// </summary>
    private static void EnsureSunlightDateChangeApplied(bool appliedAny)
    {
        if (!appliedAny)
        {
            throw new ArgumentException(
                "sunlight_set_date requires a preset or at least one date/time value: month, day, hour, start_hour, end_hour, start_month, start_day, end_month, or end_day.");
        }
    }

    /// <summary>
    /// Also reads the preset from "season" or "date" as strings. A name that is present but unknown
    /// throws instead of being ignored, so the whole date change is rejected.
    /// </summary>
    private static bool TryGetSunlightDatePreset(
        JsonElement root,
        bool isSouthernHemisphere,
        out SunlightDatePreset preset)
    {
        preset = default;
        var presetName = GetOptionalString(root, "preset", "season", "date");
        if (string.IsNullOrWhiteSpace(presetName))
            return false;

        switch (NormalizePreset(presetName))
        {
            case "equinox":
            case "vernal_equinox":
            case "spring_equinox":
            case "spring":
                preset = new SunlightDatePreset(3, 20, 6, 18);
                return true;
            case "autumn_equinox":
            case "autumn":
            case "fall":
            case "autumnal_equinox":
                // In the southern hemisphere autumn uses the same Mar 20, 6–18 values as the
                // equinox preset.
                preset = isSouthernHemisphere
                    ? new SunlightDatePreset(3, 20, 6, 18)
                    : new SunlightDatePreset(9, 22, 6, 18);
                return true;
            case "summer":
            case "summer_solstice":
                preset = isSouthernHemisphere
                    ? new SunlightDatePreset(12, 21, 5, 21)
                    : new SunlightDatePreset(6, 21, 5, 21);
                return true;
            case "winter":
            case "winter_solstice":
                preset = isSouthernHemisphere
                    ? new SunlightDatePreset(6, 21, 9, 15)
                    : new SunlightDatePreset(12, 21, 9, 15);
                return true;
            default:
                throw new ArgumentException("sunlight_set_date preset must be equinox, summer, autumn, or winter.");
        }
    }

    /// <summary>
    /// Fields are doubles so they can be passed straight in as GetOptionalNumber fallbacks.
    /// </summary>
    private readonly record struct SunlightDatePreset(double Month, double Day, double StartHour, double EndHour);

    /// <summary>
    /// Returns the first key holding a JSON string, in the order given; numbers or other kinds
    /// under the same key are skipped.
    /// </summary>
    private static string? GetOptionalString(JsonElement root, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (root.TryGetProperty(key, out var property) && property.ValueKind == JsonValueKind.String)
                return property.GetString();
        }

        return null;
    }

    /// <summary>
    /// Lower-cases and turns hyphens and spaces into underscores, so "Winter Solstice" and
    /// "winter-solstice" both become "winter_solstice".
    /// </summary>
    private static string NormalizePreset(string value)
    {
        return value.Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
    }

    /// <summary>
    /// Exact names, ignoring case, of the reflected sunlight date and hour setters that
    /// sunlight_set_date replaces; "sunlight_set_date" is listed so the reflected version is
    /// dropped before the custom one is added.
    /// </summary>
    private static bool IsSunlightTemporalTool(string toolName)
    {
        return toolName.Equals("sunlight_set_date", StringComparison.OrdinalIgnoreCase) ||
               toolName.Equals("sunlight_set_startmonth", StringComparison.OrdinalIgnoreCase) ||
               toolName.Equals("sunlight_set_startday", StringComparison.OrdinalIgnoreCase) ||
               toolName.Equals("sunlight_set_endmonth", StringComparison.OrdinalIgnoreCase) ||
               toolName.Equals("sunlight_set_endday", StringComparison.OrdinalIgnoreCase) ||
               toolName.Equals("sunlight_set_starthour", StringComparison.OrdinalIgnoreCase) ||
               toolName.Equals("sunlight_set_endhour", StringComparison.OrdinalIgnoreCase) ||
               toolName.Equals("sunlight_set_shadowhour", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Carries one gradient preset from FindGradientPreset to ApplyGradientPreset; Min and Max
    /// become the new binding's value range.
    /// </summary>
    private sealed record GradientPresetSelection(
        string Name,
        System.Collections.Generic.List<GradientStop> Stops,
        bool Stepped,
        float Min,
        float Max);
}
