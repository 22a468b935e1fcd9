/*
 * Exposes the plugin's live Rhino-side state to an assistant in three shapes: a plain-text block
 * for prompts, full and compact key/value snapshots, and a small set of named tools that take JSON
 * arguments. Every snapshot is read from the shared global settings and the analysis manager
 * collection at call time, so nothing is cached between calls except the version string and the
 * settings reference. Tool calls enter through TryExecuteTool, which dispatches by name to
 * builders that parse their own arguments and return dictionaries carrying a success flag. Changes
 * to weather data, projection year or place name are forwarded to the StateChanged event.
 */
using System.Globalization;
using System.Text.Json;
using Rhino;
using syrarix.Core.AI;
using syrarix.Core.Weather;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Data.Statistics;
using syrarix.UI;

namespace syrarix.AI
{
    internal sealed class RhinoAssistantStateProvider : syrarix.Data.Interfaces.IAssistantStateProvider
    {
        /// <summary>
        /// Set once by the constructor and reported verbatim in the prompt text, the full settings
        /// dictionary and the app-info tool.
        /// </summary>
        private readonly string _appVersion;
        /// <summary>
        /// Captured once in the constructor, so the event subscriptions and most reads go to this
        /// same settings object even if SyrarixData.GlobalSettings is later reassigned.
        /// </summary>
        private readonly syrarix.Data.GlobalSettings _globalSettings;
        /// <summary>
        /// A single instance serves every call, describing a manager's bindings as text under a
        /// section label or as dictionary entries under a key prefix.
        /// </summary>
        private readonly BindingToolReflector _reflector = new();
        /// <summary>
        /// Raised with no arguments when weather data, projection year or place name changes, or
        /// when NotifyExternalStateChanged is called; subscribers must query again to learn what
        /// changed.
        /// </summary>
        public event Action? StateChanged;

        /// <summary>
        /// SyrarixData.GlobalSettings must already be available, because the constructor reads it
        /// and subscribes to it immediately.
        /// </summary>
        public RhinoAssistantStateProvider(string appVersion)
        {
            _appVersion = appVersion;
            _globalSettings = syrarix.Data.SyrarixData.GlobalSettings;
            // All three subscriptions funnel into HandleStateChanged. No other settings are
            // watched, so edits to the analysis managers raise StateChanged only through
            // NotifyExternalStateChanged.
            _globalSettings.WeatherDataChanged += HandleStateChanged;
            _globalSettings.ProjectionYear.PropertyChanged += HandleBindingChanged;
            _globalSettings.LocationPlaceName.PropertyChanged += HandleBindingChanged;
        }

        /// <summary>
        /// Builds the site snapshot used by GetSiteInputs and the project context tool. A blank or
        /// whitespace-only place name becomes null rather than an empty string, and the int cast
        /// truncates the projection year, so 2050.9 is reported as 2050.
        /// </summary>
        public syrarix.Data.ProjectContextSnapshot GetProjectContext()
        {
            return new syrarix.Data.ProjectContextSnapshot(
                _globalSettings.Latitude,
                _globalSettings.Longitude,
                string.IsNullOrWhiteSpace(_globalSettings.LocationPlaceName.Text) ? null : _globalSettings.LocationPlaceName.Text,
                _globalSettings.IsSouthernHemisphere,
                (int)_globalSettings.ProjectionYear.CurrentValue);
        }

        /// <summary>
        /// Combines a fresh project context with the four weather collections read from settings at
        /// this moment; nulls held in settings are not replaced here.
        /// </summary>
        public syrarix.Data.SiteInputSnapshot GetSiteInputs()
        {
            return new syrarix.Data.SiteInputSnapshot(
                GetProjectContext(),
                _globalSettings.WeatherData,
                _globalSettings.HourlyWeatherData,
                _globalSettings.Projection2050Data,
                _globalSettings.Projection2075Data);
        }

        /// <summary>
        /// Produces the plain-text prompt block in a fixed order: app header, one reflector section
        /// per manager with the sunlight mode lines right after the sunlight section, then
        /// location, then result statistics. Views has a settings section but no statistics
        /// section, and a statistics section adds nothing for a module that has no results yet.
        /// </summary>
        public string GetStateDescription()
        {
            var analysis = syrarix.Data.SyrarixData.AnalysisManagerCollection;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("[SYRARIX]");
            sb.AppendLine($"- Version: {_appVersion}");

            sb.AppendLine(_reflector.GetCurrentStateDescription(analysis.SunlightManager, "SUNLIGHT"));
            // Append rather than AppendLine, because FormatSunlightMode already ends each of its
            // lines with a newline.
            sb.Append(FormatSunlightMode(analysis.SunlightManager));
            sb.AppendLine(_reflector.GetCurrentStateDescription(analysis.DaylightManager, "DAYLIGHT"));
            sb.AppendLine(_reflector.GetCurrentStateDescription(analysis.WindManager, "WIND"));
            sb.AppendLine(_reflector.GetCurrentStateDescription(analysis.MicroclimateManager, "MICROCLIMATE"));
            sb.AppendLine(_reflector.GetCurrentStateDescription(analysis.StormwaterManager, "STORMWATER"));
            sb.AppendLine(_reflector.GetCurrentStateDescription(analysis.EarthworksManager, "EARTHWORKS"));
            sb.AppendLine(_reflector.GetCurrentStateDescription(analysis.ViewsManager, "VIEWS"));
            // Wraps the global settings in a new adapter on each call and passes it to the
            // reflector exactly like an analysis manager, under the DISPLAY label.
            sb.AppendLine(_reflector.GetCurrentStateDescription(new DisplaySettingsAdapter(_globalSettings), "DISPLAY"));

            sb.AppendLine("[LOCATION]");
            sb.AppendLine($"- Latitude: {_globalSettings.Latitude}");
            sb.AppendLine($"- Longitude: {_globalSettings.Longitude}");
            // The place line is omitted rather than printed empty when no name is set.
            if (!string.IsNullOrWhiteSpace(_globalSettings.LocationPlaceName.Text))
                sb.AppendLine($"- Place: {_globalSettings.LocationPlaceName.Text}");
            sb.AppendLine($"- Active design year: {(int)_globalSettings.ProjectionYear.CurrentValue}");

            // Each call returns an empty string when its module has no statistics, so only modules
            // with results add a results block.
            sb.Append(FormatAnalysisStatistics(analysis.SunlightManager, "SUNLIGHT"));
            sb.Append(FormatAnalysisStatistics(analysis.DaylightManager, "DAYLIGHT"));
            sb.Append(FormatAnalysisStatistics(analysis.WindManager, "WIND"));
            sb.Append(FormatAnalysisStatistics(analysis.MicroclimateManager, "MICROCLIMATE"));
            sb.Append(FormatAnalysisStatistics(analysis.StormwaterManager, "STORMWATER"));
            sb.Append(FormatAnalysisStatistics(analysis.EarthworksManager, "EARTHWORKS"));

            return sb.ToString();
        }

        /// <summary>
        /// Builds the exhaustive snapshot. Base keys are written first, then the reflector adds
        /// each module's binding values under its prefix, then the sunlight mode keys and the
        /// per-module result lists. Every write goes into one dictionary, so a later writer
        /// replaces an earlier value that has the same key.
        /// </summary>
        public Dictionary<string, object> GetCurrentSettings()
        {
            var analysis = syrarix.Data.SyrarixData.AnalysisManagerCollection;
            var state = new Dictionary<string, object>
            {
                ["success"] = true,
                ["syrarix_version"] = _appVersion,
                ["location_name"] = _globalSettings.LocationPlaceName.Text ?? string.Empty,
                ["active_tab"] = _globalSettings.ActiveTabName.Text ?? string.Empty,
                ["latitude"] = _globalSettings.Latitude,
                ["longitude"] = _globalSettings.Longitude,
                ["projection_year"] = (int)_globalSettings.ProjectionYear.CurrentValue,
                ["is_southern_hemisphere"] = _globalSettings.IsSouthernHemisphere
            };

            _reflector.PopulateStateDict(analysis.SunlightManager, "sunlight", state);
            _reflector.PopulateStateDict(analysis.DaylightManager, "daylight", state);
            _reflector.PopulateStateDict(analysis.WindManager, "wind", state);
            _reflector.PopulateStateDict(analysis.MicroclimateManager, "microclimate", state);
            _reflector.PopulateStateDict(analysis.StormwaterManager, "stormwater", state);
            _reflector.PopulateStateDict(analysis.EarthworksManager, "earthworks", state);
            _reflector.PopulateStateDict(analysis.ViewsManager, "views", state);
            _reflector.PopulateStateDict(new DisplaySettingsAdapter(_globalSettings), "display", state);
            PopulateSunlightModeState(analysis.SunlightManager, state);
            PopulateStatisticsDict(analysis.SunlightManager, "sunlight", state);
            PopulateStatisticsDict(analysis.DaylightManager, "daylight", state);
            PopulateStatisticsDict(analysis.WindManager, "wind", state);
            PopulateStatisticsDict(analysis.MicroclimateManager, "microclimate", state);
            PopulateStatisticsDict(analysis.StormwaterManager, "stormwater", state);
            PopulateStatisticsDict(analysis.EarthworksManager, "earthworks", state);

            return state;
        }

        /// <summary>
        /// Returns the state of one module only. ResolveCompactStateModule yields only the keys in
        /// this switch or "display", which the discard arm handles. For example, a hint of "shadow
        /// colour" resolves to sunlight, and a null hint with no matching tab and no enabled toggle
        /// falls through to the display state.
        /// </summary>
        public Dictionary<string, object> GetCompactState(string? focusHint)
        {
            var analysis = syrarix.Data.SyrarixData.AnalysisManagerCollection;
            var module = ResolveCompactStateModule(focusHint);

            return module switch
            {
                "sunlight" => BuildSunlightCompactState(analysis.SunlightManager),
                "daylight" => BuildDaylightCompactState(analysis.DaylightManager),
                "wind" => BuildWindCompactState(analysis.WindManager),
                "microclimate" => BuildGenericCompactState(analysis.MicroclimateManager, "microclimate"),
                "stormwater" => BuildGenericCompactState(analysis.StormwaterManager, "stormwater"),
                "earthworks" => BuildGenericCompactState(analysis.EarthworksManager, "earthworks"),
                "views" => BuildGenericCompactState(analysis.ViewsManager, "views"),
                _ => BuildDisplayCompactState()
            };
        }

        /// <summary>
        /// Resolution order is the explicit hint, then the active tab name, then the first enabled
        /// toggle in the fixed order sunlight, daylight, wind, microclimate, stormwater,
        /// earthworks, views, and finally display. Example: with no hint, a tab titled "Settings",
        /// and wind and views both toggled on, the result is wind.
        /// </summary>
        private string ResolveCompactStateModule(string? focusHint)
        {
            var resolved = TryResolveModuleName(focusHint);
            if (!string.IsNullOrWhiteSpace(resolved))
                return resolved!;

            resolved = TryResolveModuleName(_globalSettings.ActiveTabName.Text);
            if (!string.IsNullOrWhiteSpace(resolved))
                return resolved!;

            var analysis = syrarix.Data.SyrarixData.AnalysisManagerCollection;
            if (analysis.SunlightManager.Toggle.Active) return "sunlight";
            if (analysis.DaylightManager.Toggle.Active) return "daylight";
            if (analysis.WindManager.Toggle.Active) return "wind";
            if (analysis.MicroclimateManager.Toggle.Active) return "microclimate";
            if (analysis.StormwaterManager.Toggle.Active) return "stormwater";
            if (analysis.EarthworksManager.Toggle.Active) return "earthworks";
            if (analysis.ViewsManager.Toggle.Active) return "views";

            return "display";
        }

        /// <summary>
        /// Matches substrings in the trimmed, lower-cased text, and the first rule that hits wins,
        /// so the order matters. "wind comfort" resolves to wind because wind is tested before
        /// comfort, and "solar shadow" resolves to sunlight. Blank text or text with no keyword
        /// returns null, which lets the caller fall back.
        /// </summary>
        private static string? TryResolveModuleName(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var text = value.Trim().ToLowerInvariant();
            // The "sun " keyword needs a trailing space and the text is already trimmed, so a bare
            // "sun" does not match while "sun hours" does; the "view " keyword below behaves the
            // same way.
            if (text.Contains("sunlight") || text.Contains("sun ") || text.Contains("solar") || text.Contains("shadow"))
                return "sunlight";
            if (text.Contains("daylight") || text.Contains("vsc") || text.Contains("illuminance"))
                return "daylight";
            if (text.Contains("wind"))
                return "wind";
            if (text.Contains("microclimate") || text.Contains("utci") || text.Contains("comfort"))
                return "microclimate";
            if (text.Contains("stormwater") || text.Contains("runoff") || text.Contains("drainage"))
                return "stormwater";
            // "cut" and "fill" are plain substrings, so any text containing them, such as "fill
            // colour", resolves to earthworks unless an earlier rule matched first.
            if (text.Contains("earthworks") || text.Contains("cut") || text.Contains("fill"))
                return "earthworks";
            if (text.Contains("views") || text.Contains("view "))
                return "views";

            return null;
        }

        /// <summary>
        /// Shadow mode is checked first and returns early, so season and energy settings are not
        /// reported while shadows are on, which matches the precedence in GetSunlightModeSummary.
        /// Outside shadow mode, the energy toggle picks the gradient and its preset family, and
        /// season mode chooses between a date range and a single day with an hour window.
        /// </summary>
        private Dictionary<string, object> BuildSunlightCompactState(SunlightManager manager)
        {
            var summary = GetSunlightModeSummary(manager);
            var state = CreateBaseCompactState("sunlight");
            state["enabled"] = manager.Toggle.Active;
            // Receives the palette label from the mode summary: a shadow colour set label in the
            // shadow modes, otherwise the property name of the gradient in use.
            state["mode"] = summary.Mode;
            state["target"] = summary.ActivePalette;
            state["analysis_objects"] = Round(manager.AnalysisObjectCount.CurrentValue);
            state["context_objects"] = Round(manager.ContextObjectCount.CurrentValue);
            state["resolution"] = Round(manager.Resolution.CurrentValue);
            // Fixed explanatory text for the assistant; it is not read from any setting.
            state["object_roles"] = "analysis=primary result surfaces; context=secondary shadow/obstruction casters with no results; focus=single-shadow highlight subset";
            // Added in every sunlight mode, including shadow mode, because it runs before the
            // early return.
            AddSunlightAdvancedCompactState(state, manager);

            if (manager.ShadowMode.Active)
            {
                // Shadow modes report a single day; FormatDate turns month 6 and day 21 into
                // "6/21".
                state["date"] = FormatDate(manager.StartMonth.CurrentValue, manager.StartDay.CurrentValue);
                // A colour is shown with the name of a shadow preset that has the exact same ARGB,
                // and as bare hex otherwise; the neutral colour is always bare hex.
                state["shadow_color"] = FormatShadowPresetColor(manager.ShadowColor.Color);
                state["selected_shadow_color"] = FormatShadowPresetColor(manager.SelectedShadowColor.Color);
                state["neutral_color"] = FormatColor(manager.NeutralColor.Color);
                // Range mode reports the start/end hour pair and the morning/afternoon colours.
                // Single-hour mode reports ShadowHour and the count of focus objects instead, so
                // the two key sets differ.
                if (manager.MultipleColorsMode.Active)
                {
                    state["hours"] = new[] { Round(manager.StartHour.CurrentValue), Round(manager.EndHour.CurrentValue) };
                    state["morning_color"] = FormatShadowPresetColor(manager.MorningColor.Color);
                    state["afternoon_color"] = FormatShadowPresetColor(manager.AfternoonColor.Color);
                }
                else
                {
                    state["hour"] = Round(manager.ShadowHour.CurrentValue);
                    state["focus_objects"] = Round(manager.SelectedObjectCount.CurrentValue);
                }
                return state;
            }

            // The same gradient instance feeds the preset name, the HUD legend keys and the filter
            // check below, so all three describe the palette actually in use.
            var gradient = manager.EnergyMode.Active ? manager.EnergyGradient : manager.Gradient;
            state["gradient"] = FormatGradientPreset(
                gradient,
                manager.EnergyMode.Active ? GradientPresets.GetEnergyPresets() : GradientPresets.GetSunlightPresets());

            AddHudLegendGradientState(state, gradient);

            if (manager.SeasonMode.Active)
            {
                // Season dates pair SeasonStartMonth/SeasonStartDay with EndMonth/EndDay.
                state["start_date"] = FormatDate(manager.SeasonStartMonth.CurrentValue, manager.SeasonStartDay.CurrentValue);
                state["end_date"] = FormatDate(manager.EndMonth.CurrentValue, manager.EndDay.CurrentValue);
            }
            else
            {
                state["date"] = FormatDate(manager.StartMonth.CurrentValue, manager.StartDay.CurrentValue);
                state["hours"] = new[] { Round(manager.StartHour.CurrentValue), Round(manager.EndHour.CurrentValue) };
            }

            // The normalized filter pair is emitted only while the filter is active; the HUD
            // legend keys written above carry the filter whether or not it is active.
            if (gradient.IsFilterActive)
            {
                state["filter"] = new[] { Round(gradient.FilterStart.CurrentValue), Round(gradient.FilterEnd.CurrentValue) };
            }

            return state;
        }

        /// <summary>
        /// Writes the advanced sunlight controls in every mode; each value goes through Round, so
        /// limits are reported to at most three decimals.
        /// </summary>
        private static void AddSunlightAdvancedCompactState(Dictionary<string, object> state, SunlightManager manager)
        {
            state["sides"] = manager.DoubleSidedAnalysis.Active ? "double" : "single";
            state["max_gap"] = Round(manager.ReceiverCoverDistance.CurrentValue);
            state["temporal_resolution"] = Round(manager.TemporalResolution.CurrentValue);
            state["max_sun_hours"] = Round(manager.MaxSunHours.CurrentValue);
            state["max_day_energy"] = Round(manager.MaxDayEnergy.CurrentValue);
            state["max_seasonal_hours"] = Round(manager.MaxSeasonalHours.CurrentValue);
            state["max_seasonal_energy"] = Round(manager.MaxSeasonalEnergy.CurrentValue);
        }

        /// <summary>
        /// SdaPassFailMode switches the mode, the target and the gradient used for both the preset
        /// name and the legend keys, while the preset lookup always searches the daylight family.
        /// The remaining controls are written in both modes, so SDA-specific values appear even
        /// while VSC is active.
        /// </summary>
        private Dictionary<string, object> BuildDaylightCompactState(IDaylightManager manager)
        {
            var state = CreateBaseCompactState("daylight");
            state["enabled"] = manager.Toggle.Active;
            state["mode"] = manager.SdaPassFailMode.Active ? "sda_pass_fail" : "vsc";
            state["target"] = manager.SdaPassFailMode.Active ? "sda_pass_fail_gradient" : "gradient";
            state["gradient"] = FormatGradientPreset(
                manager.SdaPassFailMode.Active ? manager.SdaPassFailGradient : manager.Gradient,
                GradientPresets.GetDaylightPresets());
            AddHudLegendGradientState(state,
                manager.SdaPassFailMode.Active ? manager.SdaPassFailGradient : manager.Gradient);
            state["analysis_objects"] = Round(manager.AnalysisObjectCount.CurrentValue);
            state["context_objects"] = Round(manager.ContextObjectCount.CurrentValue);
            state["resolution"] = Round(manager.Resolution.CurrentValue);
            state["sides"] = manager.DoubleSidedAnalysis.Active ? "double" : "single";
            // Ranges are emitted as two-element arrays in [min, max] order.
            state["normal_angle_range"] = new[] { Round(manager.MinNormalAngle.CurrentValue), Round(manager.MaxNormalAngle.CurrentValue) };
            state["max_gap"] = Round(manager.ReceiverCoverDistance.CurrentValue);
            state["bounces"] = Round(manager.Bounces.CurrentValue);
            state["sda_target_illuminance"] = Round(manager.SdaTargetIlluminance.CurrentValue);
            state["sda_target_time"] = Round(manager.SdaTargetTime.CurrentValue);
            state["sda_hours"] = new[] { Round(manager.SdaStartHour.CurrentValue), Round(manager.SdaEndHour.CurrentValue) };
            state["temporal_resolution"] = Round(manager.TemporalResolution.CurrentValue);
            return state;
        }

        /// <summary>
        /// Modes are tested in the priority order comfort, speedup, streamlines, velocity, so when
        /// several toggles are on, the first one wins. Streamlines has no gradient of its own and
        /// reports the base gradient, as velocity does.
        /// </summary>
        private Dictionary<string, object> BuildWindCompactState(IWindManager manager)
        {
            var state = CreateBaseCompactState("wind");
            state["enabled"] = manager.Toggle.Active;
            state["mode"] = manager.WindComfortMode.Active ? "comfort" : manager.SpeedupMode.Active ? "speedup" : manager.StreamlinesMode.Active ? "streamlines" : "velocity";
            state["target"] = manager.WindComfortMode.Active ? "comfort_gradient" : manager.SpeedupMode.Active ? "speedup_gradient" : "gradient";
            // The comfort preset family is fetched with the current comfort standard toggle passed
            // in, unlike the speedup and wind families, which take no arguments.
            state["gradient"] = manager.WindComfortMode.Active
                ? FormatGradientPreset(manager.ComfortGradient, GradientPresets.GetComfortPresets(manager.ComfortStandardToggle, null))
                : manager.SpeedupMode.Active
                    ? FormatGradientPreset(manager.SpeedupGradient, GradientPresets.GetSpeedupPresets())
                    : FormatGradientPreset(manager.Gradient, GradientPresets.GetWindPresets());
            AddHudLegendGradientState(state,
                manager.WindComfortMode.Active ? manager.ComfortGradient
                : manager.SpeedupMode.Active ? manager.SpeedupGradient
                : manager.Gradient);
            state["analysis_objects"] = Round(manager.AnalysisObjectCount.CurrentValue);
            state["emitters"] = Round(manager.EmitterObjectCount.CurrentValue);
            state["domain_objects"] = Round(manager.DomainObjectCount.CurrentValue);
            state["resolution"] = Round(manager.Resolution.CurrentValue);
            state["inlet_velocity"] = Round(manager.InletVelocity.CurrentValue);
            state["smoothing"] = Round(manager.Smoothing.CurrentValue);
            state["velocity_range"] = new[] { Round(manager.MinVelocity.CurrentValue), Round(manager.MaxVelocity.CurrentValue) };
            state["speedup_range"] = new[] { Round(manager.MinSpeedup.CurrentValue), Round(manager.MaxSpeedup.CurrentValue) };
            state["directions"] = Round(manager.WindComfortDirections.CurrentValue);
            state["warmup"] = Round(manager.WindComfortWarmup.CurrentValue);
            state["averaging"] = Round(manager.WindComfortAveraging.CurrentValue);
            return state;
        }

        /// <summary>
        /// Fallback for modules without a dedicated builder. It scans public instance properties by
        /// reflection and keeps only bindings whose names pass the IsCompact filters. Keys are the
        /// snake_case property names, so the on/off state appears as "toggle" rather than "enabled"
        /// as it does in the dedicated builders.
        /// </summary>
        private Dictionary<string, object> BuildGenericCompactState(object manager, string module)
        {
            var state = CreateBaseCompactState(module);
            // GetProperties does not return properties in a particular order, so the insertion
            // order of keys here should not be relied on.
            var properties = manager.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

            foreach (var property in properties)
            {
                // Each property is checked against the binding kinds in turn. The continue
                // statements stop a matched boolean or number from being examined further, and
                // properties of any other type add nothing.
                if (typeof(BooleanBinding).IsAssignableFrom(property.PropertyType))
                {
                    var binding = property.GetValue(manager) as BooleanBinding;
                    if (binding is not null && IsCompactBoolean(property.Name))
                    {
                        // ToSnakeCase("SdaPassFailMode") gives "sda_pass_fail_mode"; if two
                        // properties map to the same key, the one visited later keeps its value.
                        state[ToSnakeCase(property.Name)] = binding.Active;
                        continue;
                    }
                }

                if (typeof(NumericalBinding).IsAssignableFrom(property.PropertyType))
                {
                    var binding = property.GetValue(manager) as NumericalBinding;
                    if (binding is not null && IsCompactNumber(property.Name))
                    {
                        state[ToSnakeCase(property.Name)] = Round(binding.CurrentValue);
                        continue;
                    }
                }

                if (typeof(GradientBinding).IsAssignableFrom(property.PropertyType))
                {
                    var gradient = property.GetValue(manager) as GradientBinding;
                    if (gradient is null || !IsCompactGradient(property.Name))
                        continue;
                    // Unlike the dedicated builders, this searches every preset category, so the
                    // first exact match in category order names the gradient.
                    state[ToSnakeCase(property.Name)] = FormatGradientPreset(gradient, GradientPresets.AllCategories(), GradientPresets.GetByCategory);
                    // Only the property named exactly Gradient feeds the HUD legend keys, so a
                    // module with several gradients gets legend data for that one alone.
                    if (property.Name.Equals("Gradient", StringComparison.OrdinalIgnoreCase))
                        AddHudLegendGradientState(state, gradient);
                }
            }

            return state;
        }

        /// <summary>
        /// Used when no analysis module is resolved. It writes several settings under short keys,
        /// and AddGlobalUiCompactState then adds the sidebar and HUD keys, so expert mode, for
        /// example, appears as both "expert_mode" and "sidebar_expert_mode".
        /// </summary>
        private Dictionary<string, object> BuildDisplayCompactState()
        {
            var state = new Dictionary<string, object>
            {
                ["tab"] = _globalSettings.ActiveTabName.Text ?? string.Empty,
                ["analysis"] = "display",
                ["statistics"] = _globalSettings.DisplayStatistics.Active,
                ["expert_mode"] = _globalSettings.ExpertMode.Active,
                ["inspect_results"] = _globalSettings.DisplayValueLabel.Active,
                ["inspect_geometry"] = _globalSettings.InspectGeometry.Active
            };

            AddGlobalUiCompactState(state);

            return state;
        }

        /// <summary>
        /// Seeds each module builder's dictionary with the active tab, the module key and the
        /// shared UI keys, so those keys are present whichever module is reported.
        /// </summary>
        private Dictionary<string, object> CreateBaseCompactState(string module)
        {
            var state = new Dictionary<string, object>
            {
                ["tab"] = _globalSettings.ActiveTabName.Text ?? string.Empty,
                ["analysis"] = module
            };
            AddGlobalUiCompactState(state);
            return state;
        }

        /// <summary>
        /// Writes the same global UI fields into every compact state. "sidebar_advanced_options"
        /// and "sidebar_expert_mode" both read ExpertMode, and "hud_stats_visible" reads the same
        /// toggle as the statistics display.
        /// </summary>
        private void AddGlobalUiCompactState(Dictionary<string, object> state)
        {
            state["sidebar_advanced_options"] = _globalSettings.ExpertMode.Active;
            state["sidebar_expert_mode"] = _globalSettings.ExpertMode.Active;
            state["sidebar_inspect_results"] = _globalSettings.DisplayValueLabel.Active;
            state["sidebar_inspect_geometry"] = _globalSettings.InspectGeometry.Active;
            state["sidebar_sample_points"] = _globalSettings.DisplayPointCloud.Active;
            state["sidebar_syrarix_view"] = _globalSettings.DisplaySyrarixView.Active;
            state["sidebar_map"] = _globalSettings.DisplayViewportMap.Active;
            state["sidebar_map_pan"] = _globalSettings.MapPanEnabled.Active;
            state["sidebar_map_opacity"] = Round(_globalSettings.MapOpacity.CurrentValue);
            state["hud_legend_visible"] = GetHudLegendVisible();
            state["hud_stats_visible"] = _globalSettings.DisplayStatistics.Active;
        }

        /// <summary>
        /// Converts the gradient's normalized filter positions into value units over the legend
        /// range. Example: MinValue 0, MaxValue 10, FilterStart 0.2 and FilterEnd 0.8 give a span
        /// of 10 and filter values 2 and 8, while the normalized pair stays [0.2, 0.8]. With min 10
        /// and max 0, the span is -10 and FilterStart 0.2 maps to 8.
        /// </summary>
        private static void AddHudLegendGradientState(Dictionary<string, object> state, GradientBinding gradient)
        {
            var min = gradient.MinValue.CurrentValue;
            var max = gradient.MaxValue.CurrentValue;
            var span = max - min;
            var filterMin = min + (span * gradient.FilterStart.CurrentValue);
            var filterMax = min + (span * gradient.FilterEnd.CurrentValue);

            state["hud_legend_value_range"] = new[] { Round(min), Round(max) };
            state["hud_legend_filter_active"] = gradient.IsFilterActive;
            state["hud_legend_filter_values"] = new[] { Round(filterMin), Round(filterMax) };
            state["hud_legend_filter_normalized"] = new[] { Round(gradient.FilterStart.CurrentValue), Round(gradient.FilterEnd.CurrentValue) };
            state["hud_legend_unit"] = gradient.Unit.ToString();
        }

        /// <summary>
        /// Any exception from reading HudLegend.IsVisible is swallowed and reported as not visible,
        /// so a compact state can still be built when reading the legend fails.
        /// </summary>
        private static bool GetHudLegendVisible()
        {
            try
            {
                return HudLegend.IsVisible;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Name filters for BuildGenericCompactState; comparisons ignore case, so "toggle" or
        /// "SeasonMODE" also pass.
        /// </summary>
        private static bool IsCompactBoolean(string propertyName) =>
            propertyName.Equals("Toggle", StringComparison.OrdinalIgnoreCase)
            || propertyName.EndsWith("Mode", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Any name ending in Count passes, which includes every ObjectCount property; a binding
        /// named BounceCount, for example, would be reported as bounce_count.
        /// </summary>
        private static bool IsCompactNumber(string propertyName) =>
            propertyName.Equals("Resolution", StringComparison.OrdinalIgnoreCase)
            || propertyName.EndsWith("ObjectCount", StringComparison.OrdinalIgnoreCase)
            || propertyName.EndsWith("Count", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A name passes when it ends in Gradient, which covers the bare name too; SpeedupGradient,
        /// for example, becomes speedup_gradient.
        /// </summary>
        private static bool IsCompactGradient(string propertyName) =>
            propertyName.Equals("Gradient", StringComparison.OrdinalIgnoreCase)
            || propertyName.EndsWith("Gradient", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Values are first rounded to three decimals and then formatted without decimals, so month
        /// 6.0 and day 21.0 give "6/21", month first and with no leading zeros.
        /// </summary>
        private static string FormatDate(double month, double day)
        {
            return $"{Round(month):0}/{Round(day):0}";
        }

        /// <summary>
        /// A shadow preset with the exact same ARGB gives "Name #RRGGBB"; with no match, only the
        /// hex text is returned.
        /// </summary>
        private static string FormatShadowPresetColor(System.Drawing.Color color)
        {
            var name = FindPresetName(color, syrarix.Data.ColorPresets.GetShadowPresets());
            return string.IsNullOrWhiteSpace(name)
                ? FormatColor(color)
                : $"{name} {FormatColor(color)}";
        }

        /// <summary>
        /// Unpacks the (categories, lookup) pair returned by the GradientPresets family getters and
        /// forwards it.
        /// </summary>
        private static string FormatGradientPreset(GradientBinding gradient, (IEnumerable<PresetCategory> categories, Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool Stepped, float FilterStart, float FilterEnd)>> source) source)
        {
            return FormatGradientPreset(gradient, source.categories, source.source);
        }

        /// <summary>
        /// Prefers the name of a preset whose stops exactly match the gradient. Otherwise it falls
        /// back to the gradient's own Name, or an empty string when that is null, so an edited
        /// gradient reports whatever name it carries.
        /// </summary>
        private static string FormatGradientPreset(
            GradientBinding gradient,
            IEnumerable<PresetCategory> categories,
            Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool Stepped, float FilterStart, float FilterEnd)>> getByCategory)
        {
            var exactName = FindGradientPresetName(gradient, categories, getByCategory);
            return !string.IsNullOrWhiteSpace(exactName)
                ? exactName!
                : gradient.Name ?? string.Empty;
        }

        /// <summary>
        /// Walks the categories in the given order and the presets in list order and returns the
        /// first match, so if two presets have identical stops, the earlier one names the gradient.
        /// </summary>
        private static string? FindGradientPresetName(
            GradientBinding gradient,
            IEnumerable<PresetCategory> categories,
            Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool Stepped, float FilterStart, float FilterEnd)>> getByCategory)
        {
            foreach (var category in categories)
            {
                foreach (var preset in getByCategory(category))
                {
                    if (GradientMatchesPreset(gradient, preset.Stops, preset.Stepped))
                        return preset.Name;
                }
            }

            return null;
        }

        /// <summary>
        /// Two gradients match when the stepped flag and the stop count agree and, after both are
        /// sorted by position, each pair of stops lies within 0.0005 in position and has identical
        /// ARGB. Example: a stop at 0.5 matches a preset stop at 0.5004 but not one at 0.501. The
        /// preset's filter start and end are not compared.
        /// </summary>
        private static bool GradientMatchesPreset(GradientBinding gradient, IReadOnlyList<GradientStop> presetStops, bool stepped)
        {
            if (gradient.Stepped != stepped || gradient.Stops.Count != presetStops.Count)
                return false;

            // Sorting first means the order of stops in the stored list does not affect the match.
            var actualStops = gradient.Stops.OrderBy(stop => stop.Position).ToArray();
            var expectedStops = presetStops.OrderBy(stop => stop.Position).ToArray();

            for (var i = 0; i < actualStops.Length; i++)
            {
                if (Math.Abs(actualStops[i].Position - expectedStops[i].Position) > 0.0005f)
                    return false;

                if (actualStops[i].Color.ToArgb() != expectedStops[i].Color.ToArgb())
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Searches every category's colour presets in order and returns the first one with the
        /// same ARGB, alpha included, or null.
        /// </summary>
        private static string? FindPresetName(System.Drawing.Color color, (IEnumerable<PresetCategory> categories, Func<PresetCategory, List<(string Name, System.Drawing.Color Color)>> source) source)
        {
            foreach (var category in source.categories)
            {
                foreach (var preset in source.source(category))
                {
                    if (preset.Color.ToArgb() == color.ToArgb())
                        return preset.Name;
                }
            }

            return null;
        }

        /// <summary>
        /// Opaque colours print as six hex digits, and translucent ones put alpha first: R 255, G
        /// 128, B 0 gives "#FF8000" at alpha 255 and "#80FF8000" at alpha 128.
        /// </summary>
        private static string FormatColor(System.Drawing.Color color)
        {
            return color.A == 255
                ? $"#{color.R:X2}{color.G:X2}{color.B:X2}"
                : $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        /// <summary>
        /// Math.Round with three digits uses its default midpoint rule, which rounds halves to the
        /// nearest even digit; 1.23456 becomes 1.235.
        /// </summary>
        private static double Round(double value) => Math.Round(value, 3);

        /// <summary>
        /// Inserts an underscore before an upper-case letter only when the previous character is
        /// not upper case, then lower-cases everything. "AnalysisObjectCount" becomes
        /// "analysis_object_count", while a run of capitals stays joined, so "UTCIMode" becomes
        /// "utcimode". Blank input returns an empty string.
        /// </summary>
        private static string ToSnakeCase(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var chars = new List<char>(value.Length + 4);
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(value[i - 1]))
                    chars.Add('_');
                chars.Add(char.ToLowerInvariant(c));
            }

            return new string(chars.ToArray());
        }

        /// <summary>
        /// Declares five tools, each with a JSON-schema-shaped parameter object built from
        /// anonymous types; no tool marks any parameter as required. Each name here must match a
        /// case in TryExecuteTool, which is where the calls are answered.
        /// </summary>
        public IReadOnlyList<syrarix.Data.ToolDefinition> GetToolDefinitions()
        {
            return new List<syrarix.Data.ToolDefinition>
            {
                new()
                {
                    // The argument names declared in these schemas are the ones the handlers read.
                    // The handlers also accept undeclared aliases: module, analysis or focus for
                    // get_current_settings, and threshold, wind_speed_mps or speed_mps for
                    // get_weather_stats.
                    function = new syrarix.Data.FunctionDefinition
                    {
                        name = "get_syrarix_app_info",
                        description = "Returns exact syrarix application facts, including the currently installed version and Rhino Package Manager update method. Use this when the user asks which syrarix version is installed or how syrarix updates.",
                        parameters = new
                        {
                            type = "object",
                            properties = new { },
                            required = Array.Empty<string>()
                        }
                    }
                },
                new()
                {
                    function = new syrarix.Data.FunctionDefinition
                    {
                        name = "get_project_context",
                        description = "Returns the project location, active design year, and a compact climate summary derived from the current site data. Use this for site-specific design recommendations and study timing questions.",
                        parameters = new
                        {
                            type = "object",
                            properties = new { },
                            required = Array.Empty<string>()
                        }
                    }
                },
                new()
                {
                    function = new syrarix.Data.FunctionDefinition
                    {
                        name = "get_current_settings",
                        description = "Returns a compact current syrarix state snapshot for the active or requested module only. Use this when the prompt context is stale or when the user asks about a different module than the active one. It intentionally avoids exhaustive all-module settings and large gradient stop dumps.",
                        parameters = new
                        {
                            type = "object",
                            properties = new
                            {
                                focus_hint = new
                                {
                                    type = "string",
                                    description = "Optional module or control hint such as sunlight, shadow color, wind, daylight, stormwater, earthworks, views, or display. Omit for the active module."
                                }
                            },
                            required = Array.Empty<string>()
                        }
                    }
                },
                new()
                {
                    function = new syrarix.Data.FunctionDefinition
                    {
                        name = "get_analysis_stats",
                        description = "Returns the latest computed analysis-result statistics for sunlight, daylight, wind, microclimate, stormwater, or earthworks. Use this for HUD stats, result summaries, area distributions, percentages, total analyzed area, or visible analysis values. This is not weather data.",
                        parameters = new
                        {
                            type = "object",
                            properties = new
                            {
                                module = new
                                {
                                    type = "string",
                                    description = "Optional analysis module: active, sunlight, daylight, wind, microclimate, stormwater, or earthworks. Defaults to the active analysis with available stats."
                                }
                            },
                            required = Array.Empty<string>()
                        }
                    }
                },
                new()
                {
                    function = new syrarix.Data.FunctionDefinition
                    {
                        name = "get_weather_stats",
                        description = "Computes exact statistics from the raw hourly weather data for the active project and design year. Use this for period-specific wind questions, percentages of time above a wind speed threshold, exceedance probability, average wind speed, maximum wind speed, calm fraction, and dominant wind direction.",
                        parameters = new
                        {
                            type = "object",
                            properties = new
                            {
                                period = new
                                {
                                    type = "string",
                                    description = "Optional period: annual, spring, summer, autumn/fall, winter, a month name, or a comma-separated list of month numbers/names."
                                },
                                months = new
                                {
                                    type = "array",
                                    items = new { type = "number" },
                                    description = "Optional explicit month numbers from 1 to 12. Overrides period when supplied."
                                },
                                threshold_mps = new
                                {
                                    type = "number",
                                    description = "Optional wind speed threshold in meters per second for exceedance percentage."
                                },
                                inclusive_threshold = new
                                {
                                    type = "boolean",
                                    description = "Optional. True counts speeds greater than or equal to threshold_mps; false counts speeds greater than threshold_mps."
                                }
                            },
                            required = Array.Empty<string>()
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Dispatches by exact, case-sensitive name. Known names always return true, even when the
        /// built response reports success as false, so the return value only says whether the name
        /// was recognized. Unknown names return false with a null response, so callers must check
        /// the return value before reading the response.
        /// </summary>
        public bool TryExecuteTool(string toolName, string jsonArgs, out Dictionary<string, object> response)
        {
            switch (toolName)
            {
                case "get_syrarix_app_info":
                    response = BuildAppInfoResponse();
                    return true;
                case "get_current_settings":
                    response = BuildCompactCurrentSettingsResponse(jsonArgs);
                    return true;
                case "get_project_context":
                    response = BuildProjectContextResponse();
                    return true;
                case "get_analysis_stats":
                    response = BuildAnalysisStatsResponse(jsonArgs);
                    return true;
                case "get_weather_stats":
                    response = BuildWeatherStatsResponse(jsonArgs);
                    return true;
                default:
                    response = null!;
                    return false;
            }
        }

        /// <summary>
        /// Lets code outside this class raise StateChanged for changes that the constructor's
        /// subscriptions do not observe.
        /// </summary>
        internal void NotifyExternalStateChanged()
        {
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Accepts the hint under four argument names, taken in the order focus_hint, module,
        /// analysis, focus, and each lookup parses the JSON again. The echoed focus_hint is the raw
        /// text supplied, not the resolved module, and is "" when none was given.
        /// </summary>
        private Dictionary<string, object> BuildCompactCurrentSettingsResponse(string jsonArgs)
        {
            var focusHint = ReadOptionalString(jsonArgs, "focus_hint")
                ?? ReadOptionalString(jsonArgs, "module")
                ?? ReadOptionalString(jsonArgs, "analysis")
                ?? ReadOptionalString(jsonArgs, "focus");
            var settings = GetCompactState(focusHint);

            return new Dictionary<string, object>
            {
                ["success"] = true,
                ["state_kind"] = "compact_relevant",
                ["focus_hint"] = focusHint ?? string.Empty,
                ["state"] = settings
            };
        }

        /// <summary>
        /// Fixed facts apart from the injected version string.
        /// </summary>
        private Dictionary<string, object> BuildAppInfoResponse()
        {
            return new Dictionary<string, object>
            {
                ["success"] = true,
                ["product"] = "syrarix",
                ["installed_version"] = _appVersion,
                ["update_method"] = "Rhino Package Manager",
                ["package_name"] = "syrarix"
            };
        }

        /// <summary>
        /// Derives a climate summary from daily weather. With no data, the seasonal list is empty,
        /// each of the four extremes is an empty dictionary and no study windows are produced,
        /// while weather_data_available reports false.
        /// </summary>
        private Dictionary<string, object> BuildProjectContextResponse()
        {
            var project = GetProjectContext();
            var weatherData = _globalSettings.WeatherData ?? Array.Empty<syrarix.Data.DailyWeather>();
            var seasonSummaries = BuildSeasonSummaries(weatherData, project.IsSouthernHemisphere);
            var monthlySummaries = BuildMonthSummaries(weatherData);
            // OrderBy and OrderByDescending are stable and the monthly summaries arrive sorted by
            // month, so on a tie the earliest month wins; FirstOrDefault gives null for an empty
            // list.
            var hottestMonth = monthlySummaries.OrderByDescending(item => item.AverageTempC).FirstOrDefault();
            var coldestMonth = monthlySummaries.OrderBy(item => item.AverageTempC).FirstOrDefault();
            var wettestMonth = monthlySummaries.OrderByDescending(item => item.PrecipitationMm).FirstOrDefault();
            var windiestMonth = monthlySummaries.OrderByDescending(item => item.AverageWindMps).FirstOrDefault();

            // Seasonal temperatures, wind and precipitation are rounded to one decimal, and
            // Cast<object>() turns the seasonal dictionaries into a List<object> for the
            // object-valued dictionary.
            return new Dictionary<string, object>
            {
                ["success"] = true,
                ["location_name"] = project.LocationName ?? string.Empty,
                ["latitude"] = project.Latitude,
                ["longitude"] = project.Longitude,
                ["projection_year"] = project.ProjectionYear,
                ["is_southern_hemisphere"] = project.IsSouthernHemisphere,
                ["weather_data_available"] = weatherData.Length > 0,
                ["seasonal_summary"] = seasonSummaries.Select(item => new Dictionary<string, object>
                {
                    ["season"] = item.Season,
                    ["min_temp_c"] = Math.Round(item.MinTempC, 1),
                    ["max_temp_c"] = Math.Round(item.MaxTempC, 1),
                    ["avg_temp_c"] = Math.Round(item.AverageTempC, 1),
                    ["avg_wind_mps"] = Math.Round(item.AverageWindMps, 1),
                    ["max_wind_mps"] = Math.Round(item.MaxWindMps, 1),
                    ["dominant_wind"] = item.DominantWind,
                    ["precipitation_mm"] = Math.Round(item.PrecipitationMm, 1)
                }).Cast<object>().ToList(),
                ["monthly_extremes"] = new Dictionary<string, object>
                {
                    ["hottest_month"] = BuildMonthResponse(hottestMonth),
                    ["coldest_month"] = BuildMonthResponse(coldestMonth),
                    ["wettest_month"] = BuildMonthResponse(wettestMonth),
                    ["windiest_month"] = BuildMonthResponse(windiestMonth)
                },
                ["recommended_study_windows"] = BuildStudyWindows(hottestMonth, coldestMonth, wettestMonth, windiestMonth)
            };
        }

        /// <summary>
        /// Missing or empty hourly data returns a failure before the arguments are parsed. Any
        /// exception from argument parsing or from the calculator, malformed JSON included, becomes
        /// success false with the exception message, while weather_data_available stays true.
        /// </summary>
        private Dictionary<string, object> BuildWeatherStatsResponse(string jsonArgs)
        {
            var hourly = _globalSettings.HourlyWeatherData ?? Array.Empty<HourlyWeatherData>();
            if (hourly.Length == 0)
            {
                return new Dictionary<string, object>
                {
                    ["success"] = false,
                    ["weather_data_available"] = false,
                    ["reason"] = "Hourly weather data is not available for the current project."
                };
            }

            try
            {
                // Parsing happens inside the try, so invalid JSON ends up in the failure response
                // rather than being thrown to the caller.
                ReadWeatherStatsArgs(jsonArgs, out var period, out var months, out var thresholdMps, out var inclusiveThreshold);
                var stats = WeatherStatsCalculator.CalculateWindStats(
                    hourly,
                    _globalSettings.IsSouthernHemisphere,
                    period: period,
                    months: months,
                    thresholdMps: thresholdMps,
                    inclusiveThreshold: inclusiveThreshold);

                // Wind values are rounded to two decimals here; period and months come from the
                // result object, not from the raw arguments.
                var response = new Dictionary<string, object>
                {
                    ["success"] = true,
                    ["weather_data_available"] = true,
                    ["source"] = "raw_hourly_weather_data",
                    ["location_name"] = _globalSettings.LocationPlaceName.Text ?? string.Empty,
                    ["projection_year"] = (int)_globalSettings.ProjectionYear.CurrentValue,
                    ["period"] = stats.Period,
                    ["months"] = stats.Months,
                    ["hour_count"] = stats.HourCount,
                    ["avg_wind_mps"] = Math.Round(stats.AverageWindMps, 2),
                    ["min_wind_mps"] = Math.Round(stats.MinWindMps, 2),
                    ["max_wind_mps"] = Math.Round(stats.MaxWindMps, 2),
                    ["dominant_wind"] = stats.DominantWind,
                    ["calm_hours"] = stats.CalmHourCount,
                    ["calm_percentage"] = Math.Round(stats.CalmPercentage, 2)
                };

                // Threshold fields appear only when the result carries a threshold, and a missing
                // count or percentage is written as 0 rather than null.
                if (stats.ThresholdMps.HasValue)
                {
                    response["threshold_mps"] = stats.ThresholdMps.Value;
                    response["comparison"] = stats.InclusiveThreshold ? ">=" : ">";
                    response["exceedance_hours"] = stats.ExceedanceHourCount ?? 0;
                    response["exceedance_percentage"] = Math.Round(stats.ExceedancePercentage ?? 0, 2);
                }

                return response;
            }
            catch (Exception ex)
            {
                return new Dictionary<string, object>
                {
                    ["success"] = false,
                    ["weather_data_available"] = true,
                    ["reason"] = ex.Message
                };
            }
        }

        /// <summary>
        /// The module argument is trimmed and lower-cased and defaults to "active", and the first
        /// candidate whose latest statistics hold at least one item wins. Example: "Wind " becomes
        /// "wind" and only the wind provider is tried, while an unrecognized name such as "views"
        /// yields no candidates and the failure response.
        /// </summary>
        private static Dictionary<string, object> BuildAnalysisStatsResponse(string jsonArgs)
        {
            var module = ReadOptionalString(jsonArgs, "module")?.Trim().ToLowerInvariant() ?? "active";

            var candidates = GetAnalysisStatsCandidates(module);
            foreach (var candidate in candidates)
            {
                var stats = candidate.Provider.LatestStatistics;
                // Providers with null or empty statistics are skipped, so in active mode the reply
                // can come from a module other than the one that is enabled.
                if (stats is null || stats.Items.Count == 0)
                    continue;

                return BuildAnalysisStatsResponse(candidate.Module, stats);
            }

            return new Dictionary<string, object>
            {
                ["success"] = false,
                ["module"] = module,
                ["message"] = "No analysis statistics are available yet. Run an analysis with assigned analysis geometry first."
            };
        }

        /// <summary>
        /// Every item, total rows included, goes into rows, with area and percentage to one decimal
        /// and the bar fraction to three. Total rows are also copied into a separate totals list,
        /// which is omitted when there are none. The note and variant keys appear only when they
        /// are non-blank.
        /// </summary>
        private static Dictionary<string, object> BuildAnalysisStatsResponse(string module, AnalysisStatisticsResult stats)
        {
            var rows = new List<Dictionary<string, object>>();
            foreach (var item in stats.Items)
            {
                rows.Add(new Dictionary<string, object>
                {
                    ["label"] = item.Label,
                    ["area_sqm"] = Math.Round(item.AreaSqM, 1),
                    ["percentage"] = Math.Round(item.Percentage, 1),
                    ["bar_fraction"] = Math.Round(item.BarFraction, 3),
                    ["is_total"] = item.IsTotalRow
                });
            }

            var totalRows = stats.Items.Where(item => item.IsTotalRow).ToList();
            var response = new Dictionary<string, object>
            {
                ["success"] = true,
                ["module"] = module,
                ["row_count"] = rows.Count,
                ["valid_sample_count"] = stats.ValidPixelCount,
                ["bucket_count"] = stats.BucketCount,
                ["rows"] = rows
            };

            if (totalRows.Count > 0)
            {
                response["totals"] = totalRows.Select(item => new Dictionary<string, object>
                {
                    ["label"] = item.Label,
                    ["area_sqm"] = Math.Round(item.AreaSqM, 1),
                    ["percentage"] = Math.Round(item.Percentage, 1)
                }).ToList();
            }

            if (!string.IsNullOrWhiteSpace(stats.Note))
                response["note"] = stats.Note;
            if (!string.IsNullOrWhiteSpace(stats.VariantKey))
                response["variant"] = stats.VariantKey;

            return response;
        }

        /// <summary>
        /// Returns the providers to try, in order. A named module yields only that entry, or
        /// nothing if the name is not one of the six. For "active", "current" or blank input,
        /// enabled modules come first in the fixed order, followed by the rest; with wind and
        /// earthworks enabled, the order is wind, earthworks, sunlight, daylight, microclimate,
        /// stormwater.
        /// </summary>
        private static IReadOnlyList<(string Module, IAnalysisStatisticsProvider Provider)> GetAnalysisStatsCandidates(string module)
        {
            var analysis = syrarix.Data.SyrarixData.AnalysisManagerCollection;
            var candidates = new List<(string Module, IAnalysisStatisticsProvider Provider)>
            {
                (Module: "sunlight", Provider: analysis.SunlightManager),
                (Module: "daylight", Provider: analysis.DaylightManager),
                (Module: "wind", Provider: analysis.WindManager),
                (Module: "microclimate", Provider: analysis.MicroclimateManager),
                (Module: "stormwater", Provider: analysis.StormwaterManager),
                (Module: "earthworks", Provider: analysis.EarthworksManager)
            };

            // Views is not in this list, so it never supplies statistics to the tool.
            if (!string.IsNullOrWhiteSpace(module) && module != "active" && module != "current")
            {
                return candidates.Where(candidate => candidate.Module.Equals(module, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            var active = new List<(string Module, IAnalysisStatisticsProvider Provider)>();
            if (analysis.SunlightManager.Toggle.Active) active.Add((Module: "sunlight", Provider: analysis.SunlightManager));
            if (analysis.DaylightManager.Toggle.Active) active.Add((Module: "daylight", Provider: analysis.DaylightManager));
            if (analysis.WindManager.Toggle.Active) active.Add((Module: "wind", Provider: analysis.WindManager));
            if (analysis.MicroclimateManager.Toggle.Active) active.Add((Module: "microclimate", Provider: analysis.MicroclimateManager));
            if (analysis.StormwaterManager.Toggle.Active) active.Add((Module: "stormwater", Provider: analysis.StormwaterManager));
            if (analysis.EarthworksManager.Toggle.Active) active.Add((Module: "earthworks", Provider: analysis.EarthworksManager));

            // Appends each module not already in the active list, keeping the fixed order and
            // adding no duplicates.
            active.AddRange(candidates.Where(candidate =>
                !active.Any(activeCandidate => activeCandidate.Module.Equals(candidate.Module, StringComparison.OrdinalIgnoreCase))));
            return active;
        }

        /// <summary>
        /// Returns the named property only when it is a JSON string; numbers, booleans and missing
        /// keys give null, and blank input is treated as an empty object. Only JsonException is
        /// caught, so malformed JSON yields null instead of an error.
        /// </summary>
        private static string? ReadOptionalString(string jsonArgs, string propertyName)
        {
            try
            {
                // GetString returns a new string, so the value stays usable after the using
                // declaration disposes the document.
                using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(jsonArgs) ? "{}" : jsonArgs);
                if (document.RootElement.TryGetProperty(propertyName, out var element) && element.ValueKind == JsonValueKind.String)
                    return element.GetString();
            }
            catch (JsonException)
            {
            }

            return null;
        }

        /// <summary>
        /// Defaults are no period, no months, no threshold and a strict "&gt;" comparison. Unlike
        /// ReadOptionalString, this does not catch parse errors, which propagate to
        /// BuildWeatherStatsResponse.
        /// </summary>
        private static void ReadWeatherStatsArgs(string jsonArgs, out string? period, out int[]? months, out double? thresholdMps, out bool inclusiveThreshold)
        {
            period = null;
            months = null;
            thresholdMps = null;
            inclusiveThreshold = false;

            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(jsonArgs) ? "{}" : jsonArgs);
            var root = document.RootElement;

            if (root.TryGetProperty("period", out var periodElement) && periodElement.ValueKind == JsonValueKind.String)
                period = periodElement.GetString();

            if (root.TryGetProperty("months", out var monthsElement) && monthsElement.ValueKind == JsonValueKind.Array)
            {
                // Keeps only array elements that are numbers fitting in an int, so [1, 2.5, "3",
                // 12] yields [1, 12]. The 1 to 12 range is not checked here.
                months = monthsElement.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out _))
                    .Select(item => item.GetInt32())
                    .ToArray();
            }

            // The threshold can arrive under four keys, and the first key that holds a number
            // takes precedence; a numeric string such as "5" is ignored.
            thresholdMps = GetOptionalNumber(root, "threshold_mps", "threshold", "wind_speed_mps", "speed_mps");

            // Only a JSON true or false sets the flag; the string "true" leaves the default of
            // false.
            if (root.TryGetProperty("inclusive_threshold", out var inclusiveElement) &&
                inclusiveElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                inclusiveThreshold = inclusiveElement.GetBoolean();
            }
        }

        /// <summary>
        /// Returns the value of the first key, in argument order, that holds a JSON number, read as
        /// a double; returns null when none does.
        /// </summary>
        private static double? GetOptionalNumber(JsonElement root, params string[] keys)
        {
            foreach (var key in keys)
            {
                if (root.TryGetProperty(key, out var element) && element.ValueKind == JsonValueKind.Number)
                    return element.GetDouble();
            }

            return null;
        }

        /// <summary>
        /// A missing month becomes an empty dictionary rather than null, so each extreme key is
        /// always present in the reply.
        /// </summary>
        private static object BuildMonthResponse(MonthSummary? summary)
        {
            if (summary is null)
                return new Dictionary<string, object>();

            return new Dictionary<string, object>
            {
                ["month"] = summary.MonthName,
                ["avg_temp_c"] = Math.Round(summary.AverageTempC, 1),
                ["avg_wind_mps"] = Math.Round(summary.AverageWindMps, 1),
                ["precipitation_mm"] = Math.Round(summary.PrecipitationMm, 1)
            };
        }

        /// <summary>
        /// Produces up to five study suggestions, in order: two from the hottest month (heat and
        /// sun exposure), then one each from the coldest, windiest and wettest months. The same
        /// month may appear in several windows, and null months are skipped.
        /// </summary>
        private static List<object> BuildStudyWindows(
            MonthSummary? hottestMonth,
            MonthSummary? coldestMonth,
            MonthSummary? wettestMonth,
            MonthSummary? windiestMonth)
        {
            var windows = new List<object>();

            if (hottestMonth is not null)
            {
                windows.Add(new Dictionary<string, object>
                {
                    ["study"] = "microclimate_hot_conditions",
                    ["window"] = hottestMonth.MonthName,
                    ["reason"] = "Best for observing peak heat stress and summer exposure conditions."
                });
                windows.Add(new Dictionary<string, object>
                {
                    ["study"] = "sunlight_peak_exposure",
                    ["window"] = hottestMonth.MonthName,
                    ["reason"] = "Best for understanding strongest solar loading and overheating risk."
                });
            }

            if (coldestMonth is not null)
            {
                windows.Add(new Dictionary<string, object>
                {
                    ["study"] = "microclimate_cold_conditions",
                    ["window"] = coldestMonth.MonthName,
                    ["reason"] = "Best for understanding cold stress, winter shelter, and exposure risk."
                });
            }

            if (windiestMonth is not null)
            {
                windows.Add(new Dictionary<string, object>
                {
                    ["study"] = "wind_exposure",
                    ["window"] = windiestMonth.MonthName,
                    ["reason"] = "Best for observing strongest prevailing wind conditions on site."
                });
            }

            if (wettestMonth is not null)
            {
                windows.Add(new Dictionary<string, object>
                {
                    ["study"] = "stormwater_and_drainage",
                    ["window"] = wettestMonth.MonthName,
                    ["reason"] = "Best for checking runoff risk, drainage performance, and water management priorities."
                });
            }

            return windows;
        }

        /// <summary>
        /// SeasonOrder sorts Winter, Spring, Summer, then anything else (which here is only
        /// Autumn), whatever the hemisphere.
        /// </summary>
        private sealed record SeasonSummary(
            string Season,
            double MinTempC,
            double MaxTempC,
            double AverageTempC,
            double AverageWindMps,
            double MaxWindMps,
            string DominantWind,
            double PrecipitationMm)
        {
            public int SeasonOrder => Season switch
            {
                "Winter" => 0,
                "Spring" => 1,
                "Summer" => 2,
                _ => 3
            };
        }

        /// <summary>
        /// Per-calendar-month aggregate; MonthName is the invariant-culture month name.
        /// </summary>
        private sealed record MonthSummary(
            int Month,
            string MonthName,
            double AverageTempC,
            double AverageWindMps,
            double PrecipitationMm);

        /// <summary>
        /// Describes the active sunlight mode: a mode key, a sentence for the assistant, the names
        /// of the controls that affect the result, and the palette label.
        /// </summary>
        private sealed record SunlightModeSummary(
            string Mode,
            string Summary,
            IReadOnlyList<string> RelevantControls,
            string ActivePalette);

        /// <summary>
        /// Groups days by season and aggregates each group: the lowest daily minimum, the highest
        /// daily maximum, the mean daily average temperature and wind speed, the highest daily
        /// maximum wind, summed precipitation and the most frequent wind sector. Seasons without
        /// days are absent, and no group is empty, so Min and Average cannot throw here.
        /// </summary>
        private static List<SeasonSummary> BuildSeasonSummaries(IEnumerable<syrarix.Data.DailyWeather> weatherData, bool isSouthernHemisphere)
        {
            return weatherData
                .GroupBy(day => ResolveSeason(day.Date.Month, isSouthernHemisphere))
                .Select(group =>
                {
                    var days = group.ToArray();
                    return new SeasonSummary(
                        group.Key,
                        MinTempC: days.Min(day => day.MinTemp),
                        MaxTempC: days.Max(day => day.MaxTemp),
                        AverageTempC: days.Average(day => day.AvgTemp),
                        AverageWindMps: days.Average(day => day.AvgWindSpeed),
                        MaxWindMps: days.Max(day => day.MaxWindSpeed),
                        DominantWind: ResolveDominantWind(days.Select(day => day.PredominantWindDirection)),
                        PrecipitationMm: days.Sum(day => day.Precipitation));
                })
                .OrderBy(summary => summary.SeasonOrder)
                .ToList();
        }

        /// <summary>
        /// Groups days by calendar month only, so data spanning several years merges each month
        /// across years and sums all of its precipitation. Month 7 is named "July".
        /// </summary>
        private static List<MonthSummary> BuildMonthSummaries(IEnumerable<syrarix.Data.DailyWeather> weatherData)
        {
            return weatherData
                .GroupBy(day => day.Date.Month)
                .Select(group => new MonthSummary(
                    group.Key,
                    CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(group.Key),
                    AverageTempC: group.Average(day => day.AvgTemp),
                    AverageWindMps: group.Average(day => day.AvgWindSpeed),
                    PrecipitationMm: group.Sum(day => day.Precipitation)))
                .OrderBy(summary => summary.Month)
                .ToList();
        }

        /// <summary>
        /// Three-month seasons, with names shifted by half a year in the southern hemisphere.
        /// Months 12, 1 and 2, and any value outside 3 to 11, fall to the final branch: Winter in
        /// the north, Summer in the south.
        /// </summary>
        private static string ResolveSeason(int month, bool isSouthernHemisphere)
        {
            if (isSouthernHemisphere)
            {
                if (month is >= 3 and <= 5) return "Autumn";
                if (month is >= 6 and <= 8) return "Winter";
                if (month is >= 9 and <= 11) return "Spring";
                return "Summer";
            }

            if (month is >= 3 and <= 5) return "Spring";
            if (month is >= 6 and <= 8) return "Summer";
            if (month is >= 9 and <= 11) return "Autumn";
            return "Winter";
        }

        /// <summary>
        /// Buckets each direction in degrees into eight 45-degree compass sectors centred on N, NE
        /// and so on, then picks the most frequent. Directions 10, 350 and 90 give N, N, E, so the
        /// result is N. On a tie, the sector seen first wins, because grouping keeps first-seen
        /// order and the sort is stable. Negative values fall in N through the &lt; 22.5 test, and
        /// an empty input returns "N".
        /// </summary>
        private static string ResolveDominantWind(IEnumerable<double> directions)
        {
            var dominant = directions
                .Select(direction => direction switch
                {
                    >= 337.5 or < 22.5 => "N",
                    >= 22.5 and < 67.5 => "NE",
                    >= 67.5 and < 112.5 => "E",
                    >= 112.5 and < 157.5 => "SE",
                    >= 157.5 and < 202.5 => "S",
                    >= 202.5 and < 247.5 => "SW",
                    >= 247.5 and < 292.5 => "W",
                    _ => "NW"
                })
                .GroupBy(value => value)
                .OrderByDescending(group => group.Count())
                .Select(group => group.Key)
                .FirstOrDefault();

            return dominant ?? "N";
        }

        /// <summary>
        /// Shared handler for weather and binding changes; the null-conditional call does nothing
        /// when there are no subscribers.
        /// </summary>
        private void HandleStateChanged()
        {
            StateChanged?.Invoke();
        }

        /// <summary>
        /// The event arguments are ignored, so a change to any property of the watched bindings
        /// raises StateChanged.
        /// </summary>
        private void HandleBindingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            HandleStateChanged();
        }

        /// <summary>
        /// Text form of GetSunlightModeSummary for the prompt block; each line ends with a newline,
        /// and control names are joined with commas.
        /// </summary>
        private static string FormatSunlightMode(SunlightManager manager)
        {
            var summary = GetSunlightModeSummary(manager);

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"- Active mode: {summary.Mode}");
            sb.AppendLine($"- Mode summary: {summary.Summary}");
            sb.AppendLine($"- Relevant date/time controls now: {string.Join(", ", summary.RelevantControls)}");
            sb.AppendLine($"- Active sunlight palette: {summary.ActivePalette}");
            return sb.ToString();
        }

        /// <summary>
        /// Returns an empty string for a provider without results. Otherwise it writes a heading
        /// and one line per item, with total rows shown as "Total area" and no percentage. Areas
        /// are AreaSqM printed to one decimal, followed by the area unit label of the current unit
        /// system.
        /// </summary>
        private static string FormatAnalysisStatistics(
            IAnalysisStatisticsProvider provider,
            string sectionLabel)
        {
            var stats = provider.LatestStatistics;
            if (stats is null || stats.Items.Count == 0)
                return string.Empty;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"[{sectionLabel} ANALYSIS RESULTS]");

            // The unit system is read through SyrarixData, not through the captured
            // _globalSettings field.
            var unitLabel = Units.GetAreaUnitLabel(syrarix.Data.SyrarixData.GlobalSettings.UnitSystem.Unit);
            foreach (var item in stats.Items)
            {
                if (item.IsTotalRow)
                    sb.AppendLine($"- Total area: {item.AreaSqM:F1} {unitLabel}");
                else
                    sb.AppendLine($"- {item.Label}: {item.AreaSqM:F1} {unitLabel} ({item.Percentage:F1}%)");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Dictionary counterpart of FormatAnalysisStatistics, used by GetCurrentSettings: all
        /// items go under "&lt;prefix&gt;_analysis_results", for example "wind_analysis_results",
        /// and the key is left absent when there are no results. Unlike the analysis stats tool, it
        /// omits bar fractions.
        /// </summary>
        private static void PopulateStatisticsDict(
            IAnalysisStatisticsProvider provider,
            string prefix,
            Dictionary<string, object> dict)
        {
            var stats = provider.LatestStatistics;
            if (stats is null || stats.Items.Count == 0) return;

            var items = new System.Collections.Generic.List<Dictionary<string, object>>();
            foreach (var item in stats.Items)
            {
                items.Add(new Dictionary<string, object>
                {
                    ["label"] = item.Label,
                    ["area_sqm"] = Math.Round(item.AreaSqM, 1),
                    ["percentage"] = Math.Round(item.Percentage, 1),
                    ["is_total"] = item.IsTotalRow
                });
            }

            dict[prefix + "_analysis_results"] = items;
        }

        /// <summary>
        /// Writes four sunlight_ keys from the mode summary; the relevant controls are stored as
        /// the list itself.
        /// </summary>
        private static void PopulateSunlightModeState(SunlightManager manager, Dictionary<string, object> dict)
        {
            var summary = GetSunlightModeSummary(manager);
            dict["sunlight_active_mode"] = summary.Mode;
            dict["sunlight_mode_summary"] = summary.Summary;
            dict["sunlight_relevant_temporal_controls"] = summary.RelevantControls;
            dict["sunlight_active_palette"] = summary.ActivePalette;
        }

        /// <summary>
        /// Chooses one of six mode keys. Shadow mode wins over everything and is split by
        /// MultipleColorsMode into hour range or single hour; otherwise SeasonMode chooses between
        /// seasonal and day-based analysis, and EnergyMode picks the energy variant. Example:
        /// shadows off, season on and energy on give "sun_hours_season_energy" with palette
        /// "EnergyGradient". Control lists use nameof, so renaming a property updates the text.
        /// </summary>
        private static SunlightModeSummary GetSunlightModeSummary(SunlightManager manager)
        {
            if (manager.ShadowMode.Active)
            {
                if (manager.MultipleColorsMode.Active)
                {
                    return new SunlightModeSummary(
                        "shadows_hour_range",
                        "Shadow analysis is active in range mode. Only the shared day and the start/end hour range affect the result.",
                        new[] { nameof(SunlightManager.StartMonth), nameof(SunlightManager.StartDay), nameof(SunlightManager.StartHour), nameof(SunlightManager.EndHour) },
                        "shadow_range_colors");
                }

                return new SunlightModeSummary(
                    "shadows_single_hour",
                    "Shadow analysis is active in single-hour mode. Only the shared day and ShadowHour affect the result.",
                    new[] { nameof(SunlightManager.StartMonth), nameof(SunlightManager.StartDay), nameof(SunlightManager.ShadowHour) },
                    "shadow_single_colors");
            }

            if (manager.SeasonMode.Active)
            {
                return new SunlightModeSummary(
                    manager.EnergyMode.Active ? "sun_hours_season_energy" : "sun_hours_season",
                    manager.EnergyMode.Active
                        ? "Seasonal sunlight energy analysis is active. Only the seasonal start/end dates affect the result."
                        : "Seasonal sun-hours analysis is active. Only the seasonal start/end dates affect the result.",
                    new[] { nameof(SunlightManager.StartMonth), nameof(SunlightManager.StartDay), nameof(SunlightManager.EndMonth), nameof(SunlightManager.EndDay) },
                    manager.EnergyMode.Active ? nameof(SunlightManager.EnergyGradient) : nameof(SunlightManager.Gradient));
            }

            return new SunlightModeSummary(
                manager.EnergyMode.Active ? "sun_hours_day_energy" : "sun_hours_day",
                manager.EnergyMode.Active
                    ? "Day-based sunlight energy analysis is active. The shared day and start/end hour range affect the result."
                    : "Day-based sun-hours analysis is active. The shared day and start/end hour range affect the result.",
                new[] { nameof(SunlightManager.StartMonth), nameof(SunlightManager.StartDay), nameof(SunlightManager.StartHour), nameof(SunlightManager.EndHour) },
                manager.EnergyMode.Active ? nameof(SunlightManager.EnergyGradient) : nameof(SunlightManager.Gradient));
        }
    }
}
