/*
 * Wires the insights panel's climate charts, heatmaps, UTCI summaries, advice panels and selectors
 * to the shared settings once the panel has been built. InitializeTrialControls looks up each
 * control by id, some with a first-of-type fallback, draws it once from the current weather frame,
 * and then subscribes handlers to settings bindings, settings events and the AI service. Two local
 * routines carry most updates: refreshMicroclimateWeather redraws everything for new weather data,
 * and refreshWeatherDependentUi reruns only the UTCI, degree-day, comfort and narrative work.
 * Mutable locals hold the current weather frame, the insights snapshot and the UTCI arrays, and
 * all the closures share them. Each subscription is paired with a removal that runs when the panel
 * is disposed.
 */
using System;
using System.Linq;
using System.Reactive;
using syrarix.Data;
using syrarix.Core;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using syrarix.UI.Core.Common;
using syrarix.UI.Core.Controls;
using SkiaSharp;

namespace syrarix.UI;

public static partial class InsightsFlyoutUI
{
    /// <summary>
    /// Returns without wiring anything when _builtInsightsPanel is null. The method returns once
    /// its subscriptions are in place, and all later updates happen inside the handlers.
    /// </summary>
    public static void InitializeTrialControls(GlobalSettings globalSettings, UIUserPreferences preferences)
    {
        var panel = _builtInsightsPanel;
        if (panel == null)
            return;

        var imperialUnits = globalSettings.PreferImperialUnits;
        var aiService = globalSettings.AIService;

        // Only the local refresh routines below reassign this variable, so the initial draws in
        // this method use the empty frame. The closures read this shared variable, so each one
        // sees whichever frame was fetched last.
        var currentMicroclimateWeather = EmptyInsightWeatherFrame;
        var microclimateWeatherCache = new MicroclimateWeatherFrameCache();
        RefreshMicroclimateWeather();

        // Falls back to the empty snapshot when there is no AI service. refreshInsights overwrites
        // it, so later label updates from any refresh report the newest insights.
        var currentInsights = globalSettings.AIService?.SiteInsights ?? EmptySiteInsightsSnapshot;
        // Read once and never reassigned below, so every UpdateDegreeDaysChart call in this method
        // passes the value read here.
        var degreeDayThresholdsUseImperial = globalSettings.PreferImperialUnits.Active;
        var heatingSetpoint = preferences.HeatingSetpoint;
        var coolingSetpoint = preferences.CoolingSetpoint;
        var updatingDegreeDayThresholdUnits = false;

        // Prefers the control with the expected id and falls back to the first DegreeDaysChart
        // anywhere under the panel. When neither exists, the initial draw is skipped.
        var degreeDaysChart = panel.FindDescendant<DegreeDaysChart>("InsightsDegreeDaysChart")
            ?? FindFirstDescendant<DegreeDaysChart>(panel);
        if (degreeDaysChart != null)
            UpdateDegreeDaysChart(currentMicroclimateWeather, degreeDaysChart, heatingSetpoint, coolingSetpoint,
                degreeDayThresholdsUseImperial);

        var utciSunBlocked = globalSettings.UtciSunBlocked;
        var utciWindBlocked = globalSettings.UtciWindBlocked;

        var temperaturePrecipitationChart = panel.FindDescendant<WeatherRadial>("InsightsTemperaturePrecipitationChart")
            ?? FindFirstDescendant<WeatherRadial>(panel);
        if (temperaturePrecipitationChart != null)
            temperaturePrecipitationChart.SetData(globalSettings.WeatherData);

        var microclimateNarrative = panel.FindDescendant<TextBlock>("InsightsMicroclimateNarrative");
        var microclimateInterventions = panel.FindDescendant<TextBlock>("InsightsMicroclimateInterventions");
        var utciColdestSummary = panel.FindDescendant<TextBlock>("InsightsUtciColdestSummary");
        var utciHottestSummary = panel.FindDescendant<TextBlock>("InsightsUtciHottestSummary");
        // These start empty and are replaced by the three arrays that UpdateUtciHeatmapData
        // returns. The extrema summary and the stress table read them later.
        var currentUtciValues = Array.Empty<float>();
        var currentColdUtciIndices = Array.Empty<int>();
        var currentHotUtciIndices = Array.Empty<int>();
        var extremeColdStressTimestamp = panel.FindDescendant<TextBlock>("InsightsUtciExtremeColdStressTimestamp");
        var veryStrongColdStressTimestamp = panel.FindDescendant<TextBlock>("InsightsUtciVeryStrongColdStressTimestamp");
        var strongColdStressTimestamp = panel.FindDescendant<TextBlock>("InsightsUtciStrongColdStressTimestamp");
        var moderateColdStressTimestamp = panel.FindDescendant<TextBlock>("InsightsUtciModerateColdStressTimestamp");
        var extremeHeatStressTimestamp = panel.FindDescendant<TextBlock>("InsightsUtciExtremeHeatStressTimestamp");
        var veryStrongHeatStressTimestamp = panel.FindDescendant<TextBlock>("InsightsUtciVeryStrongHeatStressTimestamp");
        var strongHeatStressTimestamp = panel.FindDescendant<TextBlock>("InsightsUtciStrongHeatStressTimestamp");
        var moderateHeatStressTimestamp = panel.FindDescendant<TextBlock>("InsightsUtciModerateHeatStressTimestamp");

        var sunlightHeatmap = panel.FindDescendant<YearlyHeatmap>("InsightsSunlightHeatmap");
        var windVelocityHeatmap = panel.FindDescendant<YearlyHeatmap>("InsightsWindVelocityHeatmap");
        var windDirectionHeatmap = panel.FindDescendant<YearlyHeatmap>("InsightsWindDirectionHeatmap");
        var utciTemperatureHeatmap = panel.FindDescendant<YearlyHeatmap>("InsightsUtciTemperatureHeatmap");
        var utciStressHeatmap = panel.FindDescendant<YearlyHeatmap>("InsightsUtciStressHeatmap");
        var precipitationHeatmap = panel.FindDescendant<YearlyHeatmap>("InsightsPrecipitationHeatmap");
        var humidityHeatmap = panel.FindDescendant<YearlyHeatmap>("InsightsHumidityHeatmap");
        var yearlyWindRose = panel.FindDescendant<WindRoseChart>("InsightsYearlyWindRose");
        var seasonalWindRoses = panel.FindDescendant<WindRoseChart>("InsightsSeasonalWindRoses");
        var dailyWindRoses = panel.FindDescendant<WindRoseChart>("InsightsDailyWindRoses");
        // Each flag is true only when its blocked binding exists and is inactive. With Active
        // false, !false == true gives true. With a null binding, the lifted ! gives null, and null
        // == true is false.
        UpdateHeatmapData(globalSettings, sunlightHeatmap, windVelocityHeatmap, windDirectionHeatmap,
            utciTemperatureHeatmap, utciStressHeatmap, precipitationHeatmap, humidityHeatmap,
            !utciSunBlocked?.Active == true, !utciWindBlocked?.Active == true);
        (currentUtciValues, currentColdUtciIndices, currentHotUtciIndices) = UpdateUtciHeatmapData(
            currentMicroclimateWeather.Hourly, utciTemperatureHeatmap, utciStressHeatmap,
            !utciSunBlocked?.Active == true, !utciWindBlocked?.Active == true);
        UpdateWindRoseData(globalSettings, yearlyWindRose, seasonalWindRoses, dailyWindRoses);

        var utciComfortValue = panel.FindDescendant<TextBlock>("InsightsUtciComfortValue");
        var utciComfortStartHour = globalSettings.UtciComfortStartHour;
        var utciComfortEndHour = globalSettings.UtciComfortEndHour;
        if (utciComfortValue != null)
            UpdateUtciComfortSummary(currentMicroclimateWeather.Hourly, utciComfortValue,
                utciComfortStartHour, utciComfortEndHour,
                !utciSunBlocked?.Active == true, !utciWindBlocked?.Active == true);

        // Each SelectionButton whose id starts with InsightsBoundaryOrientation gets an index
        // parsed from its id. The button that matches the current index starts on, and a click
        // writes its index back to globalSettings.BoundaryOrientation.
        foreach (var orientationButton in FindDescendants<SelectionButton>(panel, button =>
                     button.Id.StartsWith("InsightsBoundaryOrientation", StringComparison.Ordinal)))
        {
            var orientationIndex = parseBoundaryOrientationIndex(orientationButton.Id);
            orientationButton.IsOn = orientationIndex == globalSettings.BoundaryOrientation.Index;
            orientationButton.Clicked.Subscribe(_ =>
            {
                globalSettings.BoundaryOrientation.Index = orientationIndex;
            });
        }

        // The handlers live in variables declared before any lambda uses them. Each disposal
        // callback therefore reads the same delegate instance that was added, which is what lets
        // its -= remove it.
        Action? weatherChangedHandler = null;
        System.ComponentModel.PropertyChangedEventHandler? projectionYearChangedHandler = null;
        TextDropDown? projectionScenarioDropDown = null;
        System.ComponentModel.PropertyChangedEventHandler? projectionScenarioChangedHandler = null;
        System.ComponentModel.PropertyChangedEventHandler? projectionScenarioStatusChangedHandler = null;
        System.ComponentModel.PropertyChangedEventHandler? climateDataRequestedChangedHandler = null;
        System.ComponentModel.PropertyChangedEventHandler? utciScenarioChangedHandler = null;
        System.ComponentModel.PropertyChangedEventHandler? utciComfortWindowChangedHandler = null;
        System.ComponentModel.PropertyChangedEventHandler? unitChangedHandler = null;
        System.ComponentModel.PropertyChangedEventHandler? degreeDaySetpointChangedHandler = null;
        Action<SiteInsightsSnapshot>? siteInsightsChangedHandler = null;
        Action? climateAnalogsChangedHandler = null;

        // Full redraw for new weather data, run on WeatherDataChanged and whenever
        // ClimateDataRequested.Active changes. It fetches the frame from the cache first because
        // every later step reads it. It then refreshes the radial chart, all heatmaps, the wind
        // roses, degree days and the comfort summary, followed by the text, advice and data-source
        // labels.
        void refreshMicroclimateWeather()
        {
            var showSunBlocked = !utciSunBlocked.Active;
            var showWindBlocked = !utciWindBlocked.Active;
            currentMicroclimateWeather = microclimateWeatherCache.Get(globalSettings);

            temperaturePrecipitationChart?.SetData(globalSettings.WeatherData);

            UpdateHeatmapData(globalSettings, sunlightHeatmap, windVelocityHeatmap, windDirectionHeatmap,
                utciTemperatureHeatmap, utciStressHeatmap, precipitationHeatmap, humidityHeatmap,
                showSunBlocked, showWindBlocked, false);
            (currentUtciValues, currentColdUtciIndices, currentHotUtciIndices) = UpdateUtciHeatmapData(
                currentMicroclimateWeather.Hourly, utciTemperatureHeatmap, utciStressHeatmap,
                showSunBlocked, showWindBlocked);
            UpdateWindRoseData(globalSettings, yearlyWindRose, seasonalWindRoses, dailyWindRoses);
            UpdateDegreeDaysChart(currentMicroclimateWeather, degreeDaysChart, heatingSetpoint, coolingSetpoint,
                degreeDayThresholdsUseImperial);

            UpdateUtciComfortSummary(currentMicroclimateWeather.Hourly, utciComfortValue,
                utciComfortStartHour, utciComfortEndHour,
                showSunBlocked, showWindBlocked);

            // Runs after the frame and the UTCI arrays are updated, because the narrative, the
            // advice hour counts and the labels all read currentMicroclimateWeather.
            updateNarrativeAndInterventions();
            updateHeatmapAdvice(currentInsights);
            updateDataSourceLabels();
        }

        // Lighter refresh used for projection year and scenario changes and for the sun and wind
        // blocked toggles. It leaves the radial chart, the non-UTCI heatmaps, the wind roses and
        // the advice panels alone. Unlike refreshMicroclimateWeather, it also rebuilds the UTCI
        // extrema summary and the stress-level table.
        void refreshWeatherDependentUi()
        {
            var showSunBlocked = !utciSunBlocked.Active;
            var showWindBlocked = !utciWindBlocked.Active;
            // The unit choice is read fresh on each call, so all text built here follows the
            // current imperial setting.
            var imperial = imperialUnits.Active;

            currentMicroclimateWeather = microclimateWeatherCache.Get(globalSettings);
            (currentUtciValues, currentColdUtciIndices, currentHotUtciIndices) = UpdateUtciHeatmapData(
                currentMicroclimateWeather.Hourly, utciTemperatureHeatmap, utciStressHeatmap,
                showSunBlocked, showWindBlocked);
            UpdateDegreeDaysChart(currentMicroclimateWeather, degreeDaysChart, heatingSetpoint, coolingSetpoint,
                degreeDayThresholdsUseImperial);

            UpdateUtciComfortSummary(currentMicroclimateWeather.Hourly, utciComfortValue,
                utciComfortStartHour, utciComfortEndHour,
                showSunBlocked, showWindBlocked);

            if (microclimateNarrative != null)
                microclimateNarrative.Text = BuildMicroclimateNarrative(currentMicroclimateWeather.Hourly,
                    showSunBlocked, showWindBlocked, imperial);

            if (microclimateInterventions != null)
                microclimateInterventions.Text = BuildMicroclimateInterventions(currentMicroclimateWeather.Hourly,
                    showSunBlocked, showWindBlocked, imperial);

            // Must come after the UpdateUtciHeatmapData call above, because this call and the
            // stress table both consume the arrays it just returned.
            UpdateUtciExtremaSummary(utciColdestSummary, utciHottestSummary, currentUtciValues,
                currentColdUtciIndices, currentHotUtciIndices, imperial);
            UpdateUtciStressRepresentativeTable(extremeColdStressTimestamp, veryStrongColdStressTimestamp,
                strongColdStressTimestamp, moderateColdStressTimestamp, extremeHeatStressTimestamp,
                veryStrongHeatStressTimestamp, strongHeatStressTimestamp, moderateHeatStressTimestamp,
                currentUtciValues, imperial);
            updateDataSourceLabels();
        }

        globalSettings.WeatherDataChanged -= weatherChangedHandler;
        weatherChangedHandler = () => refreshMicroclimateWeather();
        globalSettings.WeatherDataChanged += weatherChangedHandler;
        // Removes the handler on disposal so the settings object stops calling into this panel's
        // controls.
        panel.OnDispose += () => globalSettings.WeatherDataChanged -= weatherChangedHandler;

        // Reacts only to CurrentValue notifications and ignores other properties of the binding.
        projectionYearChangedHandler = (_, e) =>
        {
            if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
                refreshWeatherDependentUi();
        };
        globalSettings.ProjectionYear.PropertyChanged -= projectionYearChangedHandler;
        globalSettings.ProjectionYear.PropertyChanged += projectionYearChangedHandler;
        panel.OnDispose += () => globalSettings.ProjectionYear.PropertyChanged -= projectionYearChangedHandler;

        projectionScenarioDropDown = panel.FindDescendant<TextDropDown>("InsightsProjectionScenarioDropDown")
            ?? FindFirstDescendant<TextDropDown>(panel);
        if (projectionScenarioDropDown != null)
        {
            // The binding holds a floating value, so it is rounded before ClampIndex is applied.
            // For example, 1.6 rounds to 2, and 2.5 also rounds to 2 under the default
            // round-half-to-even rule.
            projectionScenarioDropDown.SelectedIndex =
                ClimateProjectionScenarios.ClampIndex((int)Math.Round(globalSettings.ProjectionScenario.CurrentValue));
            // The chosen index goes back to the binding through ClampIndex. The drop-down and
            // views are updated by projectionScenarioChangedHandler when the binding reports the
            // change.
            projectionScenarioDropDown.ItemSelected.Subscribe(index =>
            {
                globalSettings.ProjectionScenario.CurrentValue = ClimateProjectionScenarios.ClampIndex(index);
            });

            // Keeps the drop-down in step with scenario changes made elsewhere before it refreshes
            // the dependent views.
            projectionScenarioChangedHandler = (_, e) =>
            {
                if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
                    return;

                projectionScenarioDropDown.SelectedIndex =
                    ClimateProjectionScenarios.ClampIndex((int)Math.Round(globalSettings.ProjectionScenario.CurrentValue));
                refreshWeatherDependentUi();
            };
            globalSettings.ProjectionScenario.PropertyChanged -= projectionScenarioChangedHandler;
            globalSettings.ProjectionScenario.PropertyChanged += projectionScenarioChangedHandler;
            panel.OnDispose += () => globalSettings.ProjectionScenario.PropertyChanged -= projectionScenarioChangedHandler;
        }

        // One handler serves both the loading flag and the status text. It accepts either an
        // Active or a Text notification and only relabels the data sources.
        projectionScenarioStatusChangedHandler = (_, e) =>
        {
            if (e.PropertyName is not (nameof(BooleanBinding.Active) or nameof(TextBinding.Text)))
                return;

            updateDataSourceLabels();
        };
        globalSettings.ProjectionScenarioLoading.PropertyChanged -= projectionScenarioStatusChangedHandler;
        globalSettings.ProjectionScenarioLoading.PropertyChanged += projectionScenarioStatusChangedHandler;
        globalSettings.ProjectionScenarioStatus.PropertyChanged -= projectionScenarioStatusChangedHandler;
        globalSettings.ProjectionScenarioStatus.PropertyChanged += projectionScenarioStatusChangedHandler;
        panel.OnDispose += () =>
        {
            globalSettings.ProjectionScenarioLoading.PropertyChanged -= projectionScenarioStatusChangedHandler;
            globalSettings.ProjectionScenarioStatus.PropertyChanged -= projectionScenarioStatusChangedHandler;
        };

        // A change of ClimateDataRequested.Active in either direction triggers the full weather
        // refresh.
        climateDataRequestedChangedHandler = (_, e) =>
        {
            if (e.PropertyName != nameof(BooleanBinding.Active))
                return;

            refreshMicroclimateWeather();
        };
        globalSettings.ClimateDataRequested.PropertyChanged -= climateDataRequestedChangedHandler;
        globalSettings.ClimateDataRequested.PropertyChanged += climateDataRequestedChangedHandler;
        panel.OnDispose += () => globalSettings.ClimateDataRequested.PropertyChanged -= climateDataRequestedChangedHandler;

        // Skipped entirely when neither text block exists. The sun and wind flags are
        // null-checked, and the unit preference is read from settings at call time.
        void updateNarrativeAndInterventions()
        {
            if (microclimateNarrative == null && microclimateInterventions == null)
                return;

            var showSunBlocked = !utciSunBlocked?.Active == true;
            var showWindBlocked = !utciWindBlocked?.Active == true;
            var imperial = globalSettings.PreferImperialUnits.Active;

            if (microclimateNarrative != null)
            {
                microclimateNarrative.Text = BuildMicroclimateNarrative(currentMicroclimateWeather.Hourly,
                    showSunBlocked, showWindBlocked, imperial);
            }

            if (microclimateInterventions != null)
            {
                microclimateInterventions.Text = BuildMicroclimateInterventions(currentMicroclimateWeather.Hourly,
                    showSunBlocked, showWindBlocked, imperial);
            }
        }

        void updateHeatmapAdvice(SiteInsightsSnapshot insights)
        {
            // Pairs each advice panel id with the topic name handed to ShowHeatmapAdviceAsync.
            var florenceStyleTargets = new[]
            {
                (Id: "InsightsEmbodiedCarbonAdvice", Topic: "EmbodiedCarbon"),
                (Id: "InsightsCoolingLoadAdvice", Topic: "CoolingLoad"),
                (Id: "InsightsThermalComfortAdvice", Topic: "ThermalComfort")
            };
            // Panels missing from the layout are dropped, so the array holds only the advice
            // panels that were found.
            var advicePanels = florenceStyleTargets
                .Select(target => panel.FindDescendant<StackPanel>(target.Id))
                .Where(advicePanel => advicePanel != null)
                .Cast<StackPanel>()
                .ToArray();

            if (advicePanels.Length > 0)
            {
                var hourly = currentMicroclimateWeather.Hourly;
                // Both counts use strict comparisons, so a record at exactly 50 or 85 counts
                // toward neither total. The total record count is passed alongside them.
                var annualHeatingHours = hourly.Records.Count(record => record.Temperature < 50f);
                var annualCoolingHours = hourly.Records.Count(record => record.Temperature > 85f);
                // The returned task is discarded, so this method does not wait for the advice to
                // be shown.
                _ = ShowHeatmapAdviceAsync(globalSettings, advicePanels, florenceStyleTargets.Select(target => target.Topic), insights,
                    hourly.Records.Count, annualHeatingHours, annualCoolingHours);
            }
        }

        void updateDataSourceLabels()
        {
            UpdateDataSourceLabels(panel, currentInsights, currentMicroclimateWeather.Hourly);
        }

        // Runs on SiteInsightsChanged. It stores the snapshot in currentInsights first, so later
        // label updates from other refreshes use it. It then sets every AI button's busy state
        // from IsLoading and updates the advice and labels with the new snapshot.
        void refreshInsights()
        {
            claimInsightButton(panel, globalSettings);

            var insights = globalSettings.AIService?.SiteInsights ?? EmptySiteInsightsSnapshot;
            currentInsights = insights;
            foreach (var button in FindDescendants<Button>(panel, button => isAiButton(button)))
                button.IsBusy = insights.IsLoading;

            updateHeatmapAdvice(insights);
            UpdateDataSourceLabels(panel, insights, currentMicroclimateWeather.Hourly);
        }

        // Rebuilds the demographic analogs section and then updates it for the current location.
        // The section's Expanded flag is handed over as getter and setter lambdas. Does nothing if
        // no DropDownSection with DemographicDropDownId exists.
        void refreshClimateAnalogs()
        {
            var section = panel.FindDescendant<DropDownSection>(DemographicDropDownId)
                ?? FindFirstDescendant<DropDownSection>(panel, dropDown => dropDown.Id == DemographicDropDownId);
            if (section == null)
                return;

            var container = initializeDemographicAnalogs(
                globalSettings,
                panel,
                section,
                () => section.Expanded,
                expanded => section.Expanded = expanded);
            updateDemographicAnalogsForLocation(container, globalSettings);
        }

        // A click on any UTCI scenario toggle calls RequestClimateData.
        foreach (var (_, toggle, _) in utciScenarioToggles(panel))
        {
            toggle.Clicked.Subscribe(_ =>
            {
                globalSettings.RequestClimateData();
            });
        }

        utciScenarioChangedHandler = (_, e) =>
        {
            if (e.PropertyName != nameof(BooleanBinding.Active))
                return;

            refreshWeatherDependentUi();
        };
        utciSunBlocked.PropertyChanged -= utciScenarioChangedHandler;
        utciWindBlocked.PropertyChanged -= utciScenarioChangedHandler;
        utciSunBlocked.PropertyChanged += utciScenarioChangedHandler;
        utciWindBlocked.PropertyChanged += utciScenarioChangedHandler;
        panel.OnDispose += () =>
        {
            utciSunBlocked.PropertyChanged -= utciScenarioChangedHandler;
            utciWindBlocked.PropertyChanged -= utciScenarioChangedHandler;
        };

        // Within this method, the start and end hours feed only UpdateUtciComfortSummary, so a
        // change to the window redraws just the comfort summary.
        utciComfortWindowChangedHandler = (_, e) =>
        {
            if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
                return;

            UpdateUtciComfortSummary(currentMicroclimateWeather.Hourly, utciComfortValue,
                utciComfortStartHour, utciComfortEndHour,
                !utciSunBlocked.Active, !utciWindBlocked.Active);
        };
        utciComfortStartHour.PropertyChanged -= utciComfortWindowChangedHandler;
        utciComfortEndHour.PropertyChanged -= utciComfortWindowChangedHandler;
        utciComfortStartHour.PropertyChanged += utciComfortWindowChangedHandler;
        utciComfortEndHour.PropertyChanged += utciComfortWindowChangedHandler;
        panel.OnDispose += () =>
        {
            utciComfortStartHour.PropertyChanged -= utciComfortWindowChangedHandler;
            utciComfortEndHour.PropertyChanged -= utciComfortWindowChangedHandler;
        };

        // A unit switch rebuilds only the narrative and interventions text here. The UTCI extrema
        // and the stress table pick up the new unit on the next refreshWeatherDependentUi.
        unitChangedHandler = (_, e) =>
        {
            if (e.PropertyName != nameof(BooleanBinding.Active))
                return;

            updateNarrativeAndInterventions();
        };
        imperialUnits.PropertyChanged -= unitChangedHandler;
        imperialUnits.PropertyChanged += unitChangedHandler;
        panel.OnDispose += () => imperialUnits.PropertyChanged -= unitChangedHandler;

        // A setpoint edit redraws the degree-days chart from the current frame, using the
        // heatingSetpoint and coolingSetpoint bindings.
        degreeDaySetpointChangedHandler = (_, e) =>
        {
            if (updatingDegreeDayThresholdUnits || e.PropertyName != nameof(NumericalBinding.CurrentValue))
                return;

            UpdateDegreeDaysChart(currentMicroclimateWeather, degreeDaysChart,
                heatingSetpoint, coolingSetpoint, degreeDayThresholdsUseImperial);
        };
        heatingSetpoint.PropertyChanged -= degreeDaySetpointChangedHandler;
        coolingSetpoint.PropertyChanged -= degreeDaySetpointChangedHandler;
        heatingSetpoint.PropertyChanged += degreeDaySetpointChangedHandler;
        coolingSetpoint.PropertyChanged += degreeDaySetpointChangedHandler;
        panel.OnDispose += () =>
        {
            heatingSetpoint.PropertyChanged -= degreeDaySetpointChangedHandler;
            coolingSetpoint.PropertyChanged -= degreeDaySetpointChangedHandler;
        };

        siteInsightsChangedHandler = _ =>
        {
            refreshInsights();
        };
        // aiService was read once at the start, so only that service instance is observed. When it
        // is null, insights are never refreshed by this method.
        if (aiService != null)
        {
            aiService.SiteInsightsChanged -= siteInsightsChangedHandler;
            aiService.SiteInsightsChanged += siteInsightsChangedHandler;
            panel.OnDispose += () => aiService.SiteInsightsChanged -= siteInsightsChangedHandler;
        }

        climateAnalogsChangedHandler = () =>
        {
            refreshClimateAnalogs();
        };
        globalSettings.ClimateAnalogsChanged -= climateAnalogsChangedHandler;
        globalSettings.ClimateAnalogsChanged += climateAnalogsChangedHandler;
        panel.OnDispose += () => globalSettings.ClimateAnalogsChanged -= climateAnalogsChangedHandler;
    }

    /// <summary>
    /// Applies both values to the given panel through SelectThermalSetpoint, heating first, under
    /// the keys "heating" and "cooling".
    /// </summary>
    public static void SetHeatingAndCoolingSetpoints(StackPanel panel, double heatingSetpoint, double coolingSetpoint)
    {
        SelectThermalSetpoint(panel, "heating", heatingSetpoint);
        SelectThermalSetpoint(panel, "cooling", coolingSetpoint);
    }
}
