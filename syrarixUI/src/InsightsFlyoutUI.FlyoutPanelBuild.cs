/*
 * Builds the climate insights flyout: a root panel whose five grouped sections (Start, Sunlight,
 * Wind, Microclimate, Stormwater) are switched by a numeric group binding and filled with metrics,
 * narrative text, heatmaps, degree-day and wind-rose charts and a world map of climate analogs.
 * Local functions share captured state: the current site insights, the cached microclimate weather
 * frame, the latest UTCI values and cold/hot indices, and the degree-day unit flags. RefreshUI
 * recomputes almost every label and chart from the global settings. Handlers on settings, unit,
 * UTCI, comfort-window and setpoint bindings and on the AI service call back into these
 * refreshers, and each subscription is paired with an unsubscribe registered on the root through
 * TrackDispose. The method ends by running one full refresh, applying the current site insights
 * and completing the deferred build.
 */
using System;
using System.ComponentModel;
using syrarix.UI.Core;
using syrarix.Core;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Controls;
using SkiaSharp;
using syrarix.UI.Core.Controls;

namespace syrarix.UI
{
    public static partial class InsightsFlyoutUI
    {
        /// <summary>
        /// Returns the root produced by CreateFlyoutRoot with all sections attached.
        /// includeDocumentationIds is passed on to the root and to the control builders, and
        /// groupBinding chooses which of the five sections is shown. The global settings, the
        /// bindings and the AI service hold references to the handlers subscribed here until the
        /// root runs its TrackDispose actions, so a discarded flyout must be disposed to detach
        /// them.
        /// </summary>
        public static StackPanel Build(
            IGlobalSettings globalSettings,
            IAIService aiService,
            BooleanBinding imperialUnits,
            NumericalBinding groupBinding,
            Action? closeAction = null,
            bool includeDocumentationIds = true)
        {
            // The collections returned with the root fill up as the Create* calls below add to
            // them. RefreshUI later walks heatmapCharts, degreeDaysCharts and windRoseCharts to
            // push the unit system onto every chart registered in them.
            var (root, themedPanels, mutedLabels, weatherCharts, heatmapCharts, degreeDaysCharts, windRoseCharts, worldMaps) =
                CreateFlyoutRoot("InsightsFlyout", closeAction, false, includeDocumentationIds);
            var loadingDetailsCard = CreateLoadingDetailsCard(
                "Loading climate and site data",
                "Preparing summary, weather charts, analogs, and design prompts...");
            loadingDetailsCard.Visible = false;

            // currentInsights is captured by the local functions and replaced in
            // ApplySiteInsights, so every reader sees the latest snapshot merged with the
            // settings.
            var currentInsights = CreateEffectiveSiteInsights(globalSettings, aiService.SiteInsights);

            // CreateMetric returns the card and passes out its value label; UpdateMetrics rewrites
            // these four value labels on every refresh.
            var tempMetric = CreateMetric("Temperature", out var tempValue, themedPanels, mutedLabels, DocumentationId("insights.metric.temperature"));
            var windMetric = CreateMetric("Wind", out var windValue, themedPanels, mutedLabels, DocumentationId("insights.metric.wind"));
            var rainMetric = CreateMetric("Annual precipitation", out var rainValue, themedPanels, mutedLabels, DocumentationId("insights.metric.precipitation"));
            var humidityMetric = CreateMetric("Avg humidity", out var humidityValue, themedPanels, mutedLabels, DocumentationId("insights.metric.humidity"));
            // Both arrays are indexed by child position, so the AddChild order below (temperature,
            // wind, precipitation, humidity) has to match them, and another metric would need an
            // entry in each array.
            var metrics = new WeightedMetricsPanel(new float[] { 1.35f, 1.35f, 0.85f, 0.75f }, new float[] { 240f, 240f, 150f, 120f })
            {
                Spacing = 8f,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            metrics.AddChild(tempMetric);
            metrics.AddChild(windMetric);
            metrics.AddChild(rainMetric);
            metrics.AddChild(humidityMetric);

            // These bodies start empty and are filled by RefreshUI. Only the analog explanation
            // gets its text now, from the insights captured above.
            var summaryText = CreateBodyText(string.Empty, 1.35f);
            var sunlightNarrative = CreateBodyText(string.Empty, 1.35f);
            var sunlightInterventions = CreateBodyText(string.Empty, 1.35f);
            var windNarrative = CreateBodyText(string.Empty, 1.35f);
            var windInterventions = CreateBodyText(string.Empty, 1.35f);
            var microclimateNarrative = CreateBodyText(string.Empty, 1.35f);
            var microclimateInterventions = CreateBodyText(string.Empty, 1.35f);
            var precipitationNarrative = CreateBodyText(string.Empty, 1.35f);
            var precipitationInterventions = CreateBodyText(string.Empty, 1.35f);
            var climateAnalogExplanation = CreateBodyText(BuildClimateAnalogExplanationText(globalSettings, currentInsights), 1.35f);

            // The radial chart is listed in weatherCharts, but RefreshUI sets its unit flag
            // directly rather than through that list.
            var temperaturePrecipitationChart = new WeatherRadial
            {
                Padding = new Padding(12f, 0f, 12f, 0f),
                GridColor = ChartLabelColor()
            };
            weatherCharts.Add(temperaturePrecipitationChart);

            // -- Sunlight: heat hourly sunlight
            var sunlightHeatmap = CreateHeatmap(YearlyHeatmapMode.Sun, heatmapCharts);

            // -- Wind: velocity, directional variance, and wind roses
            var windVelocityHeatmap = CreateHeatmap(YearlyHeatmapMode.Wind, heatmapCharts);
            var windDirectionHeatmap = CreateHeatmap(YearlyHeatmapMode.WindDirection, heatmapCharts);

            // The two UTCI heatmaps receive data from UpdateUtciHeatmapData in RefreshUI. Every
            // heatmap made by CreateHeatmap goes into heatmapCharts and so follows unit changes.
            var utciTemperatureHeatmap = CreateHeatmap(YearlyHeatmapMode.UtciTemperature, heatmapCharts);
            var utciStressHeatmap = CreateHeatmap(YearlyHeatmapMode.UtciStress, heatmapCharts);
            var precipitationHeatmap = CreateHeatmap(YearlyHeatmapMode.Precipitation, heatmapCharts);
            var humidityHeatmap = CreateHeatmap(YearlyHeatmapMode.Humidity, heatmapCharts);

            // -- Microclimate: UTCI scenario, comfort window and projection settings
            var utciSunBlocked = globalSettings.UtciSunBlocked;
            // Both toggles are bindings held by the global settings. The scenario controls edit
            // them, and their PropertyChanged events trigger a full refresh below.
            var utciWindBlocked = globalSettings.UtciWindBlocked;
            var utciScenarioControls = CreateUtciScenarioControls(utciSunBlocked, utciWindBlocked);
            // The comfort window defaults to 9 through 18, in whole hours from 0 to 24. These
            // bindings exist only inside this flyout and are not stored in the settings.
            var utciComfortStartHour = new NumericalBinding
            {
                CurrentValue = 9,
                MinValue = 0,
                MaxValue = 24,
                Increment = 1,
                Unit = Unit.Time
            };
            var utciComfortEndHour = new NumericalBinding
            {
                CurrentValue = 18,
                MinValue = 0,
                MaxValue = 24,
                Increment = 1,
                Unit = Unit.Time
            };
            // The out label is where UpdateUtciComfortSummary writes the comfort result for the
            // chosen window and scenario.
            var utciComfortControls = CreateUtciComfortWindowControls(utciComfortStartHour, utciComfortEndHour, out var utciComfortValue, includeDocumentationIds);
            var projectionControls = CreateMicroclimateProjectionControls(
                globalSettings.ProjectionYear,
                globalSettings.ProjectionScenario,
                includeDocumentationIds,
                out var projectionScenarioDropDown);
            var projectionScenarioStatus = CreateProjectionScenarioStatusText();
            // The coldest and hottest summary labels are written by UpdateUtciExtremaSummary from
            // the UTCI values and indices kept by RefreshUI.
            var utciExtremaSummary = CreateUtciExtremaSummary(out var utciColdestSummary, out var utciHottestSummary);
            // Eight timestamp labels, one per cold and heat stress category from moderate to
            // extreme, later passed in the same order to UpdateUtciStressRepresentativeTable.
            var utciStressRepresentativeTable = CreateUtciStressRepresentativeTable(
                mutedLabels,
                out var extremeColdStressTimestamp,
                out var veryStrongColdStressTimestamp,
                out var strongColdStressTimestamp,
                out var moderateColdStressTimestamp,
                out var extremeHeatStressTimestamp,
                out var veryStrongHeatStressTimestamp,
                out var strongHeatStressTimestamp,
                out var moderateHeatStressTimestamp);
            // The map is added to worldMaps and themed at once. Its pins come from
            // ApplySiteInsights and from the climate analog change handler.
            var worldMap = new WorldMap
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FixedHeight = 240f,
                Padding = new Padding(8f, 5f)
            };
            worldMaps.Add(worldMap);
            ApplyWorldMapTheme(worldMap);

            // -- Degree Days (Comfort & Design Targets)
            var heatingSetpoint = new NumericalBinding { CurrentValue = 10, MinValue = 0, MaxValue = 25, Increment = 1, Unit = Unit.Temperature };
            // Both setpoints start in Celsius: heating 10 within 0 to 25 and cooling 18 within 10
            // to 35. The flag below records that starting unit system.
            var coolingSetpoint = new NumericalBinding { CurrentValue = 18, MinValue = 10, MaxValue = 35, Increment = 1, Unit = Unit.Temperature };
            var degreeDaysChart = CreateDegreeDaysChart(degreeDaysCharts);
            var degreeDaysControls = CreateDegreeDaysControls(heatingSetpoint, coolingSetpoint, includeDocumentationIds);
            // degreeDayThresholdsUseImperial tracks which unit system the setpoint bindings
            // currently hold. updatingDegreeDayThresholdUnits silences the setpoint handler while
            // both bindings are being reconfigured.
            var degreeDayThresholdsUseImperial = false;
            var updatingDegreeDayThresholdUnits = false;

            // --- Wind RoseS Card ---
            var yearlyWindRose = CreateWindRoseChart(windRoseCharts, 1, 360f);
            var seasonalWindRoses = CreateWindRoseChart(windRoseCharts, 2, 310f);
            var dailyWindRoses = CreateWindRoseChart(windRoseCharts, 2, 310f);
            // All three wind rose charts are registered in windRoseCharts, so RefreshUI switches
            // their units together with the other charts.
            var windRosesCard = CreateWindRoseCard(themedPanels, yearlyWindRose, seasonalWindRoses, dailyWindRoses, includeDocumentationIds);
            // Titles are kept as label objects because their text depends on the unit system, and
            // RefreshUI rewrites them when it changes.
            var windVelocityCardTitle = CreateCardTitleLabel(GetWindVelocityTitle(imperialUnits.Active));
            var utciTemperatureCardTitle = CreateCardTitleLabel(GetUtciTemperatureTitle(imperialUnits.Active));
            var precipitationCardTitle = CreateCardTitleLabel(GetPrecipitationTitle(imperialUnits.Active));

            // These are declared without values so the local functions can capture them. They are
            // assigned after the local functions and before anything calls them, which C# definite
            // assignment requires before the first call of a function that reads them.
            InsightWeatherFrame currentMicroclimateWeather;
            MicroclimateWeatherFrameCache microclimateWeatherCache;
            float[]? currentUtciValues;
            int[] currentColdUtciIndices;
            int[] currentHotUtciIndices;

            void RefreshAnalogExplanation()
            {
                climateAnalogExplanation.Text = BuildClimateAnalogExplanationText(globalSettings, currentInsights);
            }

            // Treats a missing loading binding as not loading and a blank status as the default
            // preparing message. Visibility changes only when it differs from the loading state,
            // and NeedsLayout is invoked only then, because showing or hiding the label changes
            // the layout.
            void RefreshProjectionScenarioStatus()
            {
                var loading = globalSettings.ProjectionScenarioLoading?.Active ?? false;
                var text = globalSettings.ProjectionScenarioStatus?.Text;
                if (string.IsNullOrWhiteSpace(text))
                {
                    text = "Preparing climate projection data...";
                }

                projectionScenarioStatus.Text = text;
                if (projectionScenarioStatus.Visible != loading)
                {
                    projectionScenarioStatus.Visible = loading;
                    projectionScenarioStatus.NeedsLayout?.Invoke();
                }
            }

            // Uses CreateMicroclimateWeatherFrame, so each redraw also updates
            // currentMicroclimateWeather from the cache.
            void RefreshDegreeDayChart()
            {
                UpdateDegreeDaysChart(
                    CreateMicroclimateWeatherFrame(),
                    degreeDaysChart,
                    heatingSetpoint,
                    coolingSetpoint,
                    degreeDayThresholdsUseImperial);
            }

            void SwitchDegreeDayThresholdUnits(bool useImperial)
            {
                // RefreshUI calls this on every refresh, so an unchanged unit system must leave
                // the setpoints untouched and only redraw the chart with the current weather.
                if (degreeDayThresholdsUseImperial == useImperial)
                {
                    RefreshDegreeDayChart();
                    return;
                }

                // Both values are converted to Celsius with the old flag before it is overwritten.
                // For example, when the bindings still hold Celsius (flag false), the current
                // values are read as Celsius. The bindings are then rebuilt from those Celsius
                // values and the Celsius ranges 0 to 25 and 10 to 35 in the new unit system.
                var heatingCelsius = ConvertDegreeDayThresholdToCelsius(heatingSetpoint.CurrentValue, degreeDayThresholdsUseImperial);
                var coolingCelsius = ConvertDegreeDayThresholdToCelsius(coolingSetpoint.CurrentValue, degreeDayThresholdsUseImperial);
                degreeDayThresholdsUseImperial = useImperial;

                // Holding this flag across both reconfigurations, and clearing it in finally even
                // if one throws, keeps the setpoint handler from redrawing the chart against
                // half-converted thresholds. One redraw follows once both are set.
                updatingDegreeDayThresholdUnits = true;
                try
                {
                    ConfigureDegreeDayThresholdBinding(heatingSetpoint, heatingCelsius, 0d, 25d, useImperial);
                    ConfigureDegreeDayThresholdBinding(coolingSetpoint, coolingCelsius, 10d, 35d, useImperial);
                }
                finally
                {
                    updatingDegreeDayThresholdUnits = false;
                }

                RefreshDegreeDayChart();
            }

            // Helper to refresh all text labels when units switch or data changes
            void RefreshUI()
            {
                // Units go to every chart and to the degree-day thresholds before any text is
                // built, so narratives and chart labels agree on the unit system.
                var useImperial = imperialUnits.Active;
                // The UTCI narrative, heatmaps and comfort summary receive the negation of the
                // toggle states, so a toggle that is active passes false here. Keep this inversion
                // in step with how the scenario controls present those toggles.
                bool sunBlocked = !utciSunBlocked.Active;
                bool windBlocked = !utciWindBlocked.Active;

                // Ensure all charts track the unit system
                temperaturePrecipitationChart.UseImperialUnits = useImperial;
                foreach (var chart in heatmapCharts)
                {
                    chart.UseImperialUnits = useImperial;
                }
                foreach (var chart in degreeDaysCharts)
                {
                    chart.UseImperialUnits = useImperial;
                }
                foreach (var chart in windRoseCharts)
                {
                    chart.UseImperialUnits = useImperial;
                }
                // Runs on every refresh, so the degree-day chart is redrawn with the latest
                // weather even when the unit system is unchanged.
                SwitchDegreeDayThresholdUnits(useImperial);

                // Update card titles
                windVelocityCardTitle.Text = GetWindVelocityTitle(useImperial);
                utciTemperatureCardTitle.Text = GetUtciTemperatureTitle(useImperial);
                precipitationCardTitle.Text = GetPrecipitationTitle(useImperial);

                // Recompute insights
                sunlightNarrative.Text = BuildSunlightNarrative(globalSettings);
                sunlightInterventions.Text = BuildSunlightInterventions(globalSettings);
                windNarrative.Text = BuildWindNarrative(globalSettings, useImperial);
                windInterventions.Text = BuildWindInterventions(globalSettings, useImperial);
                // One frame is fetched and shared by the narrative, the interventions, the UTCI
                // heatmaps and the comfort summary, so all of them describe the same weather.
                var microclimateWeather = CreateMicroclimateWeatherFrame();
                microclimateNarrative.Text = BuildMicroclimateNarrative(
                    microclimateWeather.Hourly,
                    sunBlocked,
                    windBlocked,
                    useImperial);
                microclimateInterventions.Text = BuildMicroclimateInterventions(
                    microclimateWeather.Hourly,
                    sunBlocked,
                    windBlocked,
                    useImperial);
                precipitationNarrative.Text = BuildPrecipitationNarrative(globalSettings, useImperial);
                precipitationInterventions.Text = BuildPrecipitationInterventions(globalSettings, useImperial);

                // The UTCI values and the cold and hot index arrays from the next call are stored
                // in the captured variables that the extrema summary and representative table
                // read, so those two updates must stay after it.
                UpdateMetrics(globalSettings, tempValue, windValue, rainValue, humidityValue, useImperial);
                (currentUtciValues, currentColdUtciIndices, currentHotUtciIndices) = UpdateUtciHeatmapData(
                    microclimateWeather.Hourly, utciTemperatureHeatmap, utciStressHeatmap, sunBlocked, windBlocked);
                UpdateUtciComfortSummary(microclimateWeather.Hourly, utciComfortValue, utciComfortStartHour, utciComfortEndHour, sunBlocked, windBlocked);
                UpdateUtciExtremaSummary(
                    utciColdestSummary,
                    utciHottestSummary,
                    currentUtciValues,
                    currentColdUtciIndices,
                    currentHotUtciIndices,
                    useImperial);
                UpdateUtciStressRepresentativeTable(
                    extremeColdStressTimestamp,
                    veryStrongColdStressTimestamp,
                    strongColdStressTimestamp,
                    moderateColdStressTimestamp,
                    extremeHeatStressTimestamp,
                    veryStrongHeatStressTimestamp,
                    strongHeatStressTimestamp,
                    moderateHeatStressTimestamp,
                    currentUtciValues,
                    useImperial);
                // The summary runs last. Its unit formatting reads imperialUnits directly rather
                // than the local useImperial.
                RefreshSummaryText();
            }

            // Daily data is checked first and hourly data second; null and zero-length arrays both
            // count as no data.
            bool HasWeatherData()
            {
                var dailyWeather = globalSettings.WeatherData;
                if (dailyWeather != null && dailyWeather.Length > 0)
                {
                    return true;
                }

                var hourlyWeather = globalSettings.HourlyWeatherData;
                return hourlyWeather != null && hourlyWeather.Length > 0;
            }

            // A missing ClimateDataRequested binding counts as requested.
            bool ClimateDataRequested()
            {
                return globalSettings.ClimateDataRequested?.Active ?? true;
            }

            // A location of exactly 0 latitude and 0 longitude counts as unset. In that case this
            // returns false even when there is no weather, so the map does not show loading for a
            // site without coordinates.
            bool WaitingForWeatherData()
                => ClimateDataRequested() &&
                   (globalSettings.Latitude != 0 || globalSettings.Longitude != 0) &&
                   !HasWeatherData();

            // Every caller goes through the cache and records the frame it got in
            // currentMicroclimateWeather.
            InsightWeatherFrame CreateMicroclimateWeatherFrame()
            {
                currentMicroclimateWeather = microclimateWeatherCache.Get(globalSettings);
                return currentMicroclimateWeather;
            }

            // Picks the summary in priority order: a non-empty AI summary formatted for the
            // current units, then a generic message when weather data exists, then a skipped
            // message when climate data was not requested, then a waiting message.
            void RefreshSummaryText()
            {
                if (!string.IsNullOrEmpty(currentInsights?.Summary))
                {
                    summaryText.Text = FormatSiteSummary(currentInsights.Summary, imperialUnits.Active);
                }
                else if (HasWeatherData())
                {
                    summaryText.Text = "Climate data is available for this site. The charts below combine annual temperature, rain, wind, humidity, and analog-city signals so early design decisions can respond to the actual weather file rather than a generic climate label.";
                }
                else if (!ClimateDataRequested())
                {
                    summaryText.Text = "Climate data was skipped during setup. The detailed insight view is ready, but weather-driven charts and AI climate analogs are unavailable for this project.";
                }
                else if (!HasWeatherData())
                {
                    summaryText.Text = "Waiting for weather data. Once the climate package is available, this flyout can combine the summary, annual patterns, analog cities, and design prompts in one larger workspace.";
                }
                else
                {
                    summaryText.Text = "Analyzing site conditions. This wide surface is prepared for richer explanations, comparisons, and chart-linked interaction as the insights pipeline expands.";
                }
            }

            // Replaces the captured insights and refreshes both text blocks before rebuilding the
            // pins. The map stops loading when the insights are complete or no projection climate
            // data exists, and zooms only if a displayable analog is present. Otherwise its
            // loading state follows WaitingForWeatherData.
            void ApplySiteInsights(SiteInsightsSnapshot snapshot)
            {
                currentInsights = CreateEffectiveSiteInsights(globalSettings, snapshot);
                RefreshSummaryText();
                RefreshAnalogExplanation();
                var pins = BuildClimateAnalogPins(globalSettings, currentInsights, false);
                worldMap.SetPins(pins);
                if (currentInsights?.IsComplete == true || !HasProjectionClimateData(globalSettings))
                {
                    worldMap.IsLoading = false;

                    if (HasDisplayableClimateAnalog(currentInsights))
                    {
                        worldMap.ZoomToFitPins(ClimateAnalogMapZoomOutFactor);
                    }
                }
                else
                {
                    worldMap.IsLoading = WaitingForWeatherData();
                }
            }

            // Assigns the captured state before any handler can fire or any local function is
            // called. UTCI values start null and the index arrays empty until the first RefreshUI.
            microclimateWeatherCache = new MicroclimateWeatherFrameCache();
            currentMicroclimateWeather = microclimateWeatherCache.Get(globalSettings);
            currentUtciValues = null;
            currentColdUtciIndices = Array.Empty<int>();
            currentHotUtciIndices = Array.Empty<int>();

            // Each handler is kept in a variable so TrackDispose can remove the same delegate
            // instance. This one is also called directly at the end of Build for the first full
            // refresh.
            Action weatherChangedHandler = () =>
            {
                RefreshUI();
            };
            globalSettings.WeatherDataChanged += weatherChangedHandler;
            root.TrackDispose(() => globalSettings.WeatherDataChanged -= weatherChangedHandler);

            // Projection year and scenario changes run a full refresh, so the microclimate frame
            // is read again from the cache and every dependent view is rebuilt.
            PropertyChangedEventHandler projectionYearChangedHandler = (_, __) =>
            {
                RefreshUI();
            };
            globalSettings.ProjectionYear.PropertyChanged += projectionYearChangedHandler;
            root.TrackDispose(() => globalSettings.ProjectionYear.PropertyChanged -= projectionYearChangedHandler);

            PropertyChangedEventHandler projectionScenarioChangedHandler = (_, __) =>
            {
                RefreshUI();
            };
            globalSettings.ProjectionScenario.PropertyChanged += projectionScenarioChangedHandler;
            root.TrackDispose(() => globalSettings.ProjectionScenario.PropertyChanged -= projectionScenarioChangedHandler);

            // One handler serves both the loading flag and the status text and touches only the
            // status label, not the rest of the flyout.
            PropertyChangedEventHandler projectionScenarioStatusChangedHandler = (_, __) =>
            {
                RefreshProjectionScenarioStatus();
            };
            globalSettings.ProjectionScenarioLoading.PropertyChanged += projectionScenarioStatusChangedHandler;
            globalSettings.ProjectionScenarioStatus.PropertyChanged += projectionScenarioStatusChangedHandler;
            root.TrackDispose(() =>
            {
                globalSettings.ProjectionScenarioLoading.PropertyChanged -= projectionScenarioStatusChangedHandler;
                globalSettings.ProjectionScenarioStatus.PropertyChanged -= projectionScenarioStatusChangedHandler;
            });

            PropertyChangedEventHandler climateDataRequestedChangedHandler = (_, __) =>
            {
                RefreshUI();
            };
            globalSettings.ClimateDataRequested.PropertyChanged += climateDataRequestedChangedHandler;
            root.TrackDispose(() => globalSettings.ClimateDataRequested.PropertyChanged -= climateDataRequestedChangedHandler);

            // Sun and wind toggles share one handler, and either change refreshes everything,
            // including the inverted scenario flags in RefreshUI.
            PropertyChangedEventHandler utciScenarioChangedHandler = (_, __) =>
            {
                RefreshUI();
            };
            utciSunBlocked.PropertyChanged += utciScenarioChangedHandler;
            utciWindBlocked.PropertyChanged += utciScenarioChangedHandler;
            root.TrackDispose(() =>
            {
                utciSunBlocked.PropertyChanged -= utciScenarioChangedHandler;
                utciWindBlocked.PropertyChanged -= utciScenarioChangedHandler;
            });

            PropertyChangedEventHandler utciComfortWindowChangedHandler = (_, __) =>
            {
                RefreshUI();
            };
            utciComfortStartHour.PropertyChanged += utciComfortWindowChangedHandler;
            utciComfortEndHour.PropertyChanged += utciComfortWindowChangedHandler;
            root.TrackDispose(() =>
            {
                utciComfortStartHour.PropertyChanged -= utciComfortWindowChangedHandler;
                utciComfortEndHour.PropertyChanged -= utciComfortWindowChangedHandler;
            });

            PropertyChangedEventHandler unitChangedHandler = (_, __) => RefreshUI();
            imperialUnits.PropertyChanged += unitChangedHandler;
            root.TrackDispose(() => imperialUnits.PropertyChanged -= unitChangedHandler);

            // Skips redraws made while SwitchDegreeDayThresholdUnits is rebuilding the bindings;
            // user edits to either setpoint redraw only the degree-day chart.
            PropertyChangedEventHandler degreeDaySetpointChangedHandler = (_, __) =>
            {
                if (!updatingDegreeDayThresholdUnits)
                {
                    RefreshDegreeDayChart();
                }
            };
            heatingSetpoint.PropertyChanged += degreeDaySetpointChangedHandler;
            coolingSetpoint.PropertyChanged += degreeDaySetpointChangedHandler;
            root.TrackDispose(() =>
            {
                heatingSetpoint.PropertyChanged -= degreeDaySetpointChangedHandler;
                coolingSetpoint.PropertyChanged -= degreeDaySetpointChangedHandler;
            });

            // New AI snapshots go through ApplySiteInsights, which updates the summary, the
            // explanation, the pins and the map loading state.
            Action<SiteInsightsSnapshot> siteInsightsChangedHandler = snapshot =>
            {
                ApplySiteInsights(snapshot);
            };
            aiService.SiteInsightsChanged += siteInsightsChangedHandler;
            root.TrackDispose(() => aiService.SiteInsightsChanged -= siteInsightsChangedHandler);

            // Rebuilds the explanation and pins from the captured insights but leaves the map
            // loading state and zoom unchanged.
            Action climateAnalogsChangedHandler = () =>
            {
                RefreshAnalogExplanation();
                var pins = BuildClimateAnalogPins(globalSettings, currentInsights);
                worldMap.SetPins(pins);
            };
            globalSettings.ClimateAnalogsChanged += climateAnalogsChangedHandler;
            root.TrackDispose(() => globalSettings.ClimateAnalogsChanged -= climateAnalogsChangedHandler);

            // -- Context Group Cards --

            var startGroup = CreateInsightGroup("Start");
            startGroup.AddChild(CreateSiteAnalysisCard(
                themedPanels,
                DocumentationId("insights.card.site-analysis"),
                CreateStackedContent(summaryText, CreateBodyText(BuildStartNotesText(), 1.35f)),
                "Temperature & Precipitation",
                temperaturePrecipitationChart));
            startGroup.AddChild(metrics);
            startGroup.AddChild(CreateThemedCard(
                themedPanels,
                DocumentationId("insights.card.climate-analog"),
                "Climate analog",
                CreateStackedContent(worldMap, climateAnalogExplanation)));
            startGroup.AddChild(CreateThemedCard(
                themedPanels,
                DocumentationId("insights.card.relative-humidity"),
                "Relative humidity (%)",
                humidityHeatmap));

            var sunlightGroup = CreateInsightGroup("Sunlight");
            sunlightGroup.AddChild(CreateTwoColumnNotesCard(
                themedPanels,
                DocumentationId("insights.card.sunlight-summary"),
                "Summary",
                sunlightNarrative,
                sunlightInterventions));
            sunlightGroup.AddChild(CreateThemedCard(
                themedPanels,
                DocumentationId("insights.card.sun-hours"),
                "Sun hours heat map",
                sunlightHeatmap));

            var windGroup = CreateInsightGroup("Wind");
            windGroup.AddChild(CreateTwoColumnNotesCard(
                themedPanels,
                DocumentationId("insights.card.wind-summary"),
                "Summary",
                windNarrative,
                windInterventions));
            windGroup.AddChild(windRosesCard);
            windGroup.AddChild(CreateThemedCard(
                themedPanels,
                DocumentationId("insights.card.wind-velocity"),
                windVelocityCardTitle,
                windVelocityHeatmap));
            windGroup.AddChild(CreateThemedCard(
                themedPanels,
                DocumentationId("insights.card.wind-direction"),
                "Wind direction (°)",
                windDirectionHeatmap));

            var microclimateGroup = CreateInsightGroup("Microclimate");
            microclimateGroup.AddChild(CreateTwoColumnNotesCard(
                themedPanels,
                DocumentationId("insights.card.microclimate-summary"),
                "Summary",
                microclimateNarrative,
                microclimateInterventions));
            // The settings card stacks projection controls, the projection status label, the UTCI
            // scenario toggles, the comfort window and the extrema summary, so the controls sit
            // beside the text they change.
            microclimateGroup.AddChild(CreateThemedCard(
                themedPanels,
                DocumentationId("insights.card.microclimate-settings"),
                "Settings",
                CreateStackedContent(projectionControls, projectionScenarioStatus, utciScenarioControls, utciComfortControls, utciExtremaSummary)));
            microclimateGroup.AddChild(CreateThemedCard(
                themedPanels,
                DocumentationId("insights.card.utci-temperature"),
                utciTemperatureCardTitle,
                utciTemperatureHeatmap));
            microclimateGroup.AddChild(CreateThemedCard(
                themedPanels,
                DocumentationId("insights.card.utci-stress"),
                "UTCI (thermal stress)",
                CreateStackedContent(utciStressHeatmap, utciStressRepresentativeTable)));
            microclimateGroup.AddChild(CreateThemedCard(
                themedPanels,
                DocumentationId("insights.card.degree-days"),
                "Heating and cooling degree days",
                CreateStackedContent(degreeDaysControls, degreeDaysChart)));

            // -- Stormwater
            var precipitationGroup = CreateInsightGroup("Stormwater");
            precipitationGroup.AddChild(CreateTwoColumnNotesCard(
                themedPanels,
                DocumentationId("insights.card.stormwater-summary"),
                "Summary",
                precipitationNarrative,
                precipitationInterventions));
            precipitationGroup.AddChild(CreateThemedCard(
                themedPanels,
                DocumentationId("insights.card.precipitation"),
                precipitationCardTitle,
                precipitationHeatmap));

            // Groups are registered at indices 0 to 4 in the order Start, Sunlight, Wind,
            // Microclimate, Stormwater, so groupBinding values select sections in that order.
            var groupedSections = new SwapPanel(groupBinding, 0f, 5)
            {
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            groupedSections.AddPanelContent(0, startGroup);
            groupedSections.AddPanelContent(1, sunlightGroup);
            groupedSections.AddPanelContent(2, windGroup);
            groupedSections.AddPanelContent(3, microclimateGroup);
            groupedSections.AddPanelContent(4, precipitationGroup);

            // The sections are attached before the first refresh, so every label and chart already
            // sits in the tree when it is filled.
            root.AddChild(groupedSections);
            // The first refresh fills all text and charts, and applying the current snapshot then
            // sets the pins and the map loading state. CompleteDeferredBuild runs only after all
            // content exists.
            weatherChangedHandler();
            ApplySiteInsights(aiService.SiteInsights);
            CompleteDeferredBuild();
            return root;
        }
    }
}
