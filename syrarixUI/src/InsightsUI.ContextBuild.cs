/*
 * Builds the tabbed insight view of a site's climate and keeps it up to date while it is shown.
 * BuildInsightDetails creates the metrics, charts, heatmaps, wind roses, world map and input
 * bindings, and sorts them into five tab groups inside a SwapPanel under root. It then subscribes
 * local handlers to settings, binding and AI-service events, and pairs each subscription with a
 * root.TrackDispose call that removes it. The handlers share captured locals: the weather frame,
 * the UTCI grid and its scenario, and the insight snapshot. They all funnel into
 * UpdateUtciWindows, UpdateDesignRainfall, UpdateDegreeDaysHeatmap and SetDetails.
 * ApplyInsightTheme recolors every registered control, and it runs again when a matching style
 * color changes.
 */
using System;
using System.ComponentModel;
using syrarix.Core.Weather;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using syrarix.UI.Core.Controls;
using SkiaSharp;

namespace syrarix.UI
{
	public static partial class InsightsUI
	{
		private sealed partial class InsightsContext
		{
		    /// <summary>
		    /// Returns the id unchanged only while includeDocumentationIds is set, and null
		    /// otherwise. Every card and metric in BuildInsightDetails gets its id through this
		    /// method, so the one flag governs all of them.
		    /// </summary>
		    internal string DocumentationId(string documentationId)
		    {
		        if (!includeDocumentationIds)
		            return null;
		        return documentationId;
		    }

		    /// <summary>
		    /// Recolors root and every control held in the theme lists (themedPanels, mutedLabels,
		    /// mutedTextBlocks, themedIcons and the chart and map lists). A control is reached only
		    /// if it was added to one of these lists when it was created. Controls kept outside the
		    /// lists keep the colors they started with.
		    /// </summary>
		    internal void ApplyInsightTheme()
		    {
		        root.BackgroundColor = StyleManager.GetColor(ColorKey.SoftBase);
		        // The color is read once and shared by every card, so all cards change together.
		        SKColor cardColor = CardColor();
		        foreach (Panel panel in themedPanels)
		            panel.BackgroundColor = cardColor;

		        SKColor textColor = MutedText();
		        foreach (Label label in mutedLabels)
		            label.OverrideTextColor = textColor;
		        foreach (TextBlock textBlock in mutedTextBlocks)
		            textBlock.OverrideTextColor = textColor;

		        SKColor iconTint = StyleManager.GetColor(ColorKey.SoftAccent);
		        foreach (Icon icon in themedIcons)
		            icon.TintColor = iconTint;

		        // The weather radial uses ChartLabelColor for its grid. Changing a color property
		        // alone is not enough, so each chart is marked dirty to redraw.
		        SKColor chartColor = ChartLabelColor();
		        foreach (WeatherRadial chart in weatherCharts)
		        {
		            chart.GridColor = chartColor;
		            chart.MarkDirty();
		        }

		        // Heatmaps, degree-day charts and wind roses all share the single
		        // HeatmapLabelColor value.
		        SKColor heatmapColor = HeatmapLabelColor();
		        foreach (YearlyHeatmap heatmap in heatmapCharts)
		        {
		            heatmap.LabelColor = heatmapColor;
		            heatmap.MarkDirty();
		        }
		        foreach (DegreeDaysChart chart in degreeDaysCharts)
		        {
		            chart.LabelColor = heatmapColor;
		            chart.MarkDirty();
		        }
		        foreach (WindRoseChart chart in windRoseCharts)
		        {
		            chart.LabelColor = heatmapColor;
		            chart.MarkDirty();
		        }

		        // Maps go through the same ApplyWorldMapTheme helper that BuildInsightDetails
		        // calls right after creating its map.
		        foreach (WorldMap map in worldMaps)
		            ApplyWorldMapTheme(map);

		        // Root is marked dirty last, so one redraw covers all the color changes above.
		        root.MarkDirty();
		    }

		    internal void OnStyleColorChanged(ColorKey changedKey)
		    {
		        // Only keys that IsInsightsThemeColor accepts trigger a full retheme; any other
		        // color change is ignored.
		        if (IsInsightsThemeColor(changedKey))
		            ApplyInsightTheme();
		    }

		    internal void DetachStyleChangedHandler()
		    {
		        // Removes OnStyleColorChanged from StyleManager.ColorChanged. While the handler
		        // stays attached, style color changes keep calling ApplyInsightTheme on this
		        // context.
		        StyleManager.ColorChanged -= OnStyleColorChanged;
		    }

		    /// <summary>
		    /// Builds the whole detail view, wires its events, and ends with a first data fill and
		    /// theming pass. The local functions declared inside read and write the captured
		    /// locals, so every handler shares one state.
		    /// </summary>
		    internal void BuildInsightDetails()
		    {
		        // Hides the loading card before building the real content.
		        loadingDetailsCard.Visible = false;
		        // This captured local is replaced later by the SiteInsightsChanged and
		        // ClimateAnalogsChanged handlers. Each local function reads the variable when it
		        // runs, so it always sees the newest snapshot.
		        SiteInsightsSnapshot currentInsights = CreateEffectiveSiteInsights(globalSettings, aiService.SiteInsights);
		        StackPanel tempMetric = CreateMetric("Temperature", out TextBlock tempValue, themedPanels, mutedLabels, DocumentationId("insights.metric.temperature"));
		        StackPanel windMetric = CreateMetric("Wind", out TextBlock windValue, themedPanels, mutedLabels, DocumentationId("insights.metric.wind"));
		        StackPanel rainMetric = CreateMetric("Annual precipitation", out TextBlock rainValue, themedPanels, mutedLabels, DocumentationId("insights.metric.precipitation"));
		        StackPanel humidityMetric = CreateMetric("Avg humidity", out TextBlock humidityValue, themedPanels, mutedLabels, DocumentationId("insights.metric.humidity"));
		        // Each array has four entries, matching the four metrics added below in the same
		        // order. Temperature and wind get 1.35 and 240, precipitation 0.85 and 150,
		        // humidity 0.75 and 120. Adding a metric needs one more entry in each array.
		        WeightedMetricsPanel metricPanel = new WeightedMetricsPanel(
		            new float[] { 1.35f, 1.35f, 0.85f, 0.75f },
		            new float[] { 240, 240, 150, 120 })
		        {
		            Spacing = 8,
		            HorizontalAlignment = HorizontalAlignment.Stretch
		        };
		        metricPanel.AddChild(tempMetric);
		        metricPanel.AddChild(windMetric);
		        metricPanel.AddChild(rainMetric);
		        metricPanel.AddChild(humidityMetric);
		        // These body texts start empty and are filled by SetDetails. The climate-analog
		        // explanation is the only one given text up front, and
		        // UpdateClimateAnalogExplanation rewrites it later.
		        TextBlock summaryText = CreateBodyText("");
		        TextBlock sunlightNarrative = CreateBodyText("");
		        TextBlock sunlightInterventions = CreateBodyText("");
		        TextBlock windNarrative = CreateBodyText("");
		        TextBlock windInterventions = CreateBodyText("");
		        TextBlock microclimateNarrative = CreateBodyText("");
		        TextBlock microclimateInterventions = CreateBodyText("");
		        TextBlock precipitationNarrative = CreateBodyText("");
		        TextBlock precipitationInterventions = CreateBodyText("");
		        TextBlock climateAnalogExplanation = CreateBodyText(BuildClimateAnalogExplanationText(globalSettings, currentInsights));
		        WeatherRadial temperaturePrecipitationChart = new WeatherRadial()
		        {
		            Padding = new Padding(12, 0, 12, 0),
		            GridColor = ChartLabelColor()
		        };
		        // Adding the chart to weatherCharts is how ApplyInsightTheme and SetDetails reach
		        // it. Each CreateHeatmap call is handed heatmapCharts for the same reason.
		        weatherCharts.Add(temperaturePrecipitationChart);
		        YearlyHeatmap sunlightHeatmap = CreateHeatmap(YearlyHeatmapMode.Sunlight, heatmapCharts);
		        YearlyHeatmap windVelocityHeatmap = CreateHeatmap(YearlyHeatmapMode.WindVelocity, heatmapCharts);
		        YearlyHeatmap windDirectionHeatmap = CreateHeatmap(YearlyHeatmapMode.WindDirection, heatmapCharts);
		        YearlyHeatmap utciTemperatureHeatmap = CreateHeatmap(YearlyHeatmapMode.UtciTemperature, heatmapCharts);
		        YearlyHeatmap utciStressHeatmap = CreateHeatmap(YearlyHeatmapMode.UtciThermalStress, heatmapCharts);
		        YearlyHeatmap precipitationHeatmap = CreateHeatmap(YearlyHeatmapMode.Rainfall, heatmapCharts);
		        YearlyHeatmap precipitationChangeHeatmap = CreateHeatmap(YearlyHeatmapMode.RainfallChange, heatmapCharts);
		        YearlyHeatmap humidityHeatmap = CreateHeatmap(YearlyHeatmapMode.Humidity, heatmapCharts);
		        // The sun and wind scenario flags come from globalSettings and are shared with it.
		        // The comfort hours below are local bindings whose values are kept in fields.
		        BooleanBinding utciSunBlocked = globalSettings.UtciSunBlocked;
		        BooleanBinding utciWindBlocked = globalSettings.UtciWindBlocked;
		        ResponsivePanel utciScenarioControls = CreateUtciScenarioControls(
		            utciSunBlocked,
		            utciWindBlocked);
		        // Comfort-window hours run from 0 to 24 in steps of 1. The start value comes from
		        // _rememberedUtciStartHour, and RememberDouble gets a setter that writes changes
		        // back to that field, along with root.
		        NumericalBinding utciComfortStartHour = new NumericalBinding()
		        {
		            CurrentValue = _rememberedUtciStartHour,
		            MinValue = 0,
		            MaxValue = 24,
		            Increment = 1,
		            Unit = Unit.None
		        };
		        NumericalBinding utciComfortEndHour = new NumericalBinding()
		        {
		            CurrentValue = _rememberedUtciEndHour,
		            MinValue = 0,
		            MaxValue = 24,
		            Increment = 1,
		            Unit = Unit.None
		        };
		        // Each binding gets its own setter, so the start and end hours are stored in
		        // separate fields.
		        RememberDouble(utciComfortStartHour, value => _rememberedUtciStartHour = value, root);
		        RememberDouble(utciComfortEndHour, value => _rememberedUtciEndHour = value, root);
		        ResponsivePanel utciComfortWindowControls = CreateUtciComfortWindowControls(
		            utciComfortStartHour,
		            utciComfortEndHour,
		            out TextBlock utciComfortValue,
		            includeDocumentationIds);
		        // There are two copies of the projection controls, bound to the same
		        // ProjectionYear and ProjectionScenario: one for the Microclimate settings card
		        // and one for the Stormwater settings card.
		        ResponsivePanel projectionControls = CreateClimateProjectionControls(globalSettings.ProjectionYear,
		            globalSettings.ProjectionScenario,
		            includeDocumentationIds,
		            out TextDropDown summaryProjectionScenarioDropDown);
		        ResponsivePanel precipitationProjectionControls = CreateClimateProjectionControls(globalSettings.ProjectionYear,
		            globalSettings.ProjectionScenario,
		            includeDocumentationIds,
		            out TextDropDown precipitationProjectionScenarioDropDown);
		        TextBlock projectionStatus = CreateProjectionScenarioStatusText();
		        TextBlock precipitationProjectionStatus = CreateProjectionScenarioStatusText();
		        // The two drop-downs and the two status texts are gathered into arrays so
		        // UpdateProjectionScenarioStatus can update both copies in one loop.
		        TextDropDown[] projectionScenarioDropDowns = new[]
		        {
		            summaryProjectionScenarioDropDown,
		            precipitationProjectionScenarioDropDown
		        };
		        TextBlock[] projectionScenarioStatusTexts = new[]
		        {
		            projectionStatus,
		            precipitationProjectionStatus
		        };
		        // These bindings hold indices into the DesignRainfallAnalyzer tables, not minutes
		        // or years. The remembered index is clamped to 0..Length-1; for example, a
		        // remembered 9 with a 6-entry table becomes 5.
		        NumericalBinding designDurationBinding = new NumericalBinding()
		        {
		            CurrentValue = Math.Clamp(_rememberedDesignDurationIndex, 0, DesignRainfallAnalyzer.DisplayDurationsMinutes.Length - 1),
		            MinValue = 0,
		            MaxValue = DesignRainfallAnalyzer.DisplayDurationsMinutes.Length - 1,
		            Increment = 1
		        };
		        NumericalBinding designReturnPeriodBinding = new NumericalBinding()
		        {
		            CurrentValue = Math.Clamp(_rememberedDesignReturnPeriodIndex, 0, DesignRainfallAnalyzer.ReturnPeriodsYears.Length - 1),
		            MinValue = 0,
		            MaxValue = DesignRainfallAnalyzer.ReturnPeriodsYears.Length - 1,
		            Increment = 1
		        };
		        // Index changes are written back to the remembered fields, so a rebuilt view
		        // starts on the same selection.
		        RememberInt(designDurationBinding, value => _rememberedDesignDurationIndex = value, root);
		        RememberInt(designReturnPeriodBinding, value => _rememberedDesignReturnPeriodIndex = value, root);
		        Label designRainfallTitle = CreateCardTitleLabel("Design rainfall");
		        DesignRainfallView designRainfallView = CreateDesignRainfallView(
		            designDurationBinding,
		            designReturnPeriodBinding,
		            designRainfallTitle,
		            includeDocumentationIds);
		        ResponsivePanel utciExtremaSummary = CreateUtciExtremaSummary(
		            out TextBlock utciColdestSummary,
		            out TextBlock utciHottestSummary);
		        // Eight timestamp texts are returned, four for cold-stress bands and four for
		        // heat-stress bands. UpdateUtciTemperatures fills them from currentUtciValues.
		        StackPanel utciStressRepresentative = CreateUtciStressRepresentativeTable(mutedLabels,
		            out TextBlock extremeColdStressTimestamp,
		            out TextBlock veryStrongColdStressTimestamp,
		            out TextBlock strongColdStressTimestamp,
		            out TextBlock moderateColdStressTimestamp,
		            out TextBlock extremeHeatStressTimestamp,
		            out TextBlock veryStrongHeatStressTimestamp,
		            out TextBlock strongHeatStressTimestamp,
		            out TextBlock moderateHeatStressTimestamp);
		        // The setpoints are built in Celsius: heating 0–25 and cooling 10–35, starting
		        // from the remembered Celsius values. MinAllowedValue -273.15 is absolute zero in
		        // Celsius.
		        NumericalBinding heatingSetpoint = new NumericalBinding()
		        {
		            MinAllowedValue = -273.15,
		            CurrentValue = _rememberedHeatingCelsius,
		            MinValue = 0,
		            MaxValue = 25,
		            Increment = 1,
		            Unit = Unit.Degree
		        };
		        NumericalBinding coolingSetpoint = new NumericalBinding()
		        {
		            MinAllowedValue = -273.15,
		            CurrentValue = _rememberedCoolingCelsius,
		            MinValue = 10,
		            MaxValue = 35,
		            Increment = 1,
		            Unit = Unit.Degree
		        };
		        DegreeDaysChart degreeDaysChart = CreateDegreeDaysChart(degreeDaysCharts);
		        ResponsivePanel degreeDaysControls = CreateDegreeDaysControls(
		            heatingSetpoint,
		            coolingSetpoint,
		            includeDocumentationIds);
		        // The false start matches the Celsius bindings above. The first
		        // UpdateDegreeDaysHeatmap call converts them if settings use imperial units. The
		        // second flag marks a conversion in progress.
		        bool degreeDayThresholdsUseImperial = false;
		        bool updatingDegreeDayThresholdUnits = false;
		        // The three rose charts and the custom panel all register in windRoseCharts, so
		        // theming and unit changes reach them.
		        WindRoseChart yearlyWindRose = CreateWindRoseChart(windRoseCharts, 1, 360f);
		        WindRoseChart seasonalWindRoses = CreateWindRoseChart(windRoseCharts, 2, 310f);
		        WindRoseChart dailyWindRoses = CreateWindRoseChart(windRoseCharts, 2, 310f);
		        CustomWindRosePanel customWindRoses = new CustomWindRosePanel(globalSettings, windRoseCharts);
		        StackPanel windRoseCard = CreateWindRoseCard(themedPanels,
		            yearlyWindRose,
		            seasonalWindRoses,
		            dailyWindRoses,
		            customWindRoses,
		            includeDocumentationIds,
		            _rememberedWindRoseMode,
		            mode =>
		            {
		                // Picking the mode that is already shown does nothing. Only a real change
		                // updates _rememberedWindRoseMode and raises WindRoseSettingsEdited.
		                if (_rememberedWindRoseMode == mode)
		                    return;
		                _rememberedWindRoseMode = mode;
		                WindRoseSettingsEdited?.Invoke();
		            });
		        // Titles are built in the current unit system. unitChangedHandler rewrites them
		        // through the Update…CardTitle functions.
		        Label windVelocityCardTitle = CreateCardTitleLabel(GetWindVelocityTitle(UseImperialUnits(globalSettings)));
		        Label utciTemperatureCardTitle = CreateCardTitleLabel(GetUtciTemperatureTitle(UseImperialUnits(globalSettings)));
		        Label precipitationCardTitle = CreateCardTitleLabel(GetPrecipitationTitle(UseImperialUnits(globalSettings)));
		        Label precipitationChangeCardTitle = CreateCardTitleLabel(GetPrecipitationChangeTitle(UseImperialUnits(globalSettings)));
		        WorldMap worldMap = new WorldMap()
		        {
		            HorizontalAlignment = HorizontalAlignment.Stretch,
		            FixedHeight = 240,
		            Padding = new Padding(8, 5)
		        };
		        // The map is registered and themed right away, because ApplyInsightTheme only runs
		        // at the end of this method.
		        worldMaps.Add(worldMap);
		        ApplyWorldMapTheme(worldMap);
		        // The SwapPanel is driven by groupBinding. Each group is added under its
		        // InsightsTab value cast to int, so the binding's value picks the visible tab.
		        SwapPanel siteTabs = new SwapPanel(groupBinding, 0f, 5)
		        {
		            HorizontalAlignment = HorizontalAlignment.Stretch
		        };

		        // Start
		        StackPanel startGroup = CreateInsightGroup("Start");
		        // The site-analysis card pairs the summary and start notes with the temperature
		        // and precipitation chart and its mode toggle.
		        startGroup.AddChild(CreateSiteAnalysisCard(themedPanels,
		            DocumentationId("insights.card.site-analysis"),
		            CreateStackedContent(
		                summaryText,
		                CreateBodyText(BuildStartNotesText())),
		            "Temperature & Precipitation",
		            CreateStackedContent(
		                CreateWeatherChartModeToggle(temperaturePrecipitationChart, DocumentationId("insights.weather-chart.mode")),
		                temperaturePrecipitationChart)));
		        startGroup.AddChild(metricPanel);
		        startGroup.AddChild(CreateThemedCard(themedPanels, DocumentationId("insights.card.climate-analog"),
		            "Climate analog",
		            CreateStackedContent(
		                worldMap,
		                climateAnalogExplanation)));
		        // The humidity heatmap sits on the Start tab, not in a tab of its own.
		        startGroup.AddChild(CreateThemedCard(themedPanels, DocumentationId("insights.card.relative-humidity"),
		            "Relative humidity (%)",
		            humidityHeatmap));

		        // Sunlight
		        StackPanel sunlightGroup = CreateInsightGroup("Sunlight");
		        sunlightGroup.AddChild(CreateTwoColumnNotesCard(themedPanels, DocumentationId("insights.card.sunlight-summary"), "Summary",
		            sunlightNarrative, sunlightInterventions));
		        sunlightGroup.AddChild(CreateThemedCard(themedPanels, DocumentationId("insights.card.sun-hours"),
		            "Sun hours heat map",
		            sunlightHeatmap));

		        // Wind
		        StackPanel windGroup = CreateInsightGroup("Wind");
		        windGroup.AddChild(CreateTwoColumnNotesCard(themedPanels, DocumentationId("insights.card.wind-summary"), "Summary",
		            windNarrative, windInterventions));
		        windGroup.AddChild(windRoseCard);
		        windGroup.AddChild(CreateThemedCard(themedPanels, DocumentationId("insights.card.wind-velocity"),
		            windVelocityCardTitle,
		            windVelocityHeatmap));
		        windGroup.AddChild(CreateThemedCard(themedPanels, DocumentationId("insights.card.wind-direction"),
		            "Wind direction (°)",
		            windDirectionHeatmap));

		        // Microclimate
		        StackPanel microclimateGroup = CreateInsightGroup("Microclimate");
		        microclimateGroup.AddChild(CreateTwoColumnNotesCard(themedPanels, DocumentationId("insights.card.microclimate-summary"), "Summary",
		            microclimateNarrative, microclimateInterventions));
		        microclimateGroup.AddChild(CreateThemedCard(themedPanels, DocumentationId("insights.card.microclimate-settings"), "Settings",
		            CreateStackedContent(
		                projectionControls,
		                projectionStatus,
		                utciScenarioControls,
		                utciComfortWindowControls,
		                utciExtremaSummary)));
		        microclimateGroup.AddChild(CreateThemedCard(themedPanels, DocumentationId("insights.card.utci-temperature"),
		            utciTemperatureCardTitle,
		            utciTemperatureHeatmap));
		        microclimateGroup.AddChild(CreateThemedCard(themedPanels, DocumentationId("insights.card.utci-stress"),
		            "UTCI (thermal stress)",
		            CreateStackedContent(
		                utciStressHeatmap,
		                utciStressRepresentative)));
		        microclimateGroup.AddChild(CreateThemedCard(themedPanels, DocumentationId("insights.card.degree-days"),
		            "Heating and cooling degree days",
		            CreateStackedContent(
		                degreeDaysControls,
		                degreeDaysChart)));

		        // Stormwater
		        StackPanel stormwaterGroup = CreateInsightGroup("Stormwater");
		        stormwaterGroup.AddChild(CreateTwoColumnNotesCard(themedPanels, DocumentationId("insights.card.stormwater-summary"), "Summary",
		            precipitationNarrative, precipitationInterventions));
		        stormwaterGroup.AddChild(CreateThemedCard(themedPanels, DocumentationId("insights.card.stormwater-settings"), "Settings",
		            CreateStackedContent(
		                precipitationProjectionControls,
		                precipitationProjectionStatus)));
		        stormwaterGroup.AddChild(CreateThemedCard(themedPanels, DocumentationId("insights.card.design-rainfall"),
		            designRainfallTitle,
		            designRainfallView.Root));
		        stormwaterGroup.AddChild(CreateThemedCard(themedPanels, DocumentationId("insights.card.precipitation"),
		            precipitationCardTitle,
		            precipitationHeatmap));
		        // The precipitation-change card starts hidden. UpdatePrecipitationHeatmap is
		        // handed the card and its title, and can change them.
		        StackPanel precipitationChangeCard = CreateThemedCard(themedPanels, DocumentationId("insights.card.precipitation-change"),
		            precipitationChangeCardTitle,
		            precipitationChangeHeatmap);
		        precipitationChangeCard.Visible = false;
		        stormwaterGroup.AddChild(precipitationChangeCard);

		        siteTabs.AddPanelContent((int)InsightsTab.Start, startGroup);
		        siteTabs.AddPanelContent((int)InsightsTab.Sunlight, sunlightGroup);
		        siteTabs.AddPanelContent((int)InsightsTab.Wind, windGroup);
		        siteTabs.AddPanelContent((int)InsightsTab.Microclimate, microclimateGroup);
		        siteTabs.AddPanelContent((int)InsightsTab.Stormwater, stormwaterGroup);
		        // The coverage note is added to root ahead of siteTabs. It stays hidden until
		        // UpdateUtciWindows finds a partial year.
		        TextBlock weatherCoverageNote = CreateBodyText("");
		        weatherCoverageNote.Visible = false;
		        root.AddChild(weatherCoverageNote);
		        root.AddChild(siteTabs);
		        // The frame is fetched once here so currentMicroclimateWeather is non-null before
		        // any handler or SetDetails reads its Hourly or Daily data.
		        MicroclimateWeatherFrameCache microclimateWeatherCache = new MicroclimateWeatherFrameCache();
		        InsightWeatherFrame currentMicroclimateWeather = microclimateWeatherCache.Get(globalSettings);
		        // A null grid and a null scenario mean no UTCI values have been computed yet. A
		        // null scenario never equals a (sun, wind) pair, so the first UpdateUtciWindows
		        // call always computes the grid.
		        float[]? currentUtciValues = null;
		        (bool IncludeSun, bool IncludeWind)? currentUtciScenario = null;
		        int[] currentColdUtciIndices = Array.Empty<int>();
		        int[] currentHotUtciIndices = Array.Empty<int>();
		        // Resets every derived result for new weather data. The UTCI values and index
		        // lists are cleared so extremes from the old data cannot linger. The steps then
		        // run in order: UTCI and charts (uncached), design rainfall, degree days, and
		        // finally SetDetails, which reads what the steps before it produced.
		        void RefreshWeatherDetails()
		        {
		            currentMicroclimateWeather = microclimateWeatherCache.Get(globalSettings);
		            currentUtciValues = null;
		            currentColdUtciIndices = Array.Empty<int>();
		            currentHotUtciIndices = Array.Empty<int>();
		            UpdateUtciWindows(cacheValues: false);
		            UpdateDesignRainfall();
		            UpdateDegreeDaysHeatmap();
		            SetDetails();
		        }
		        Action weatherChangedHandler = RefreshWeatherDetails;
		        // Each subscription is paired with a TrackDispose call that removes it. Disposing
		        // root therefore detaches every handler from globalSettings and the other event
		        // sources.
		        globalSettings.WeatherDataChanged += weatherChangedHandler;
		        root.TrackDispose(() => globalSettings.WeatherDataChanged -= weatherChangedHandler);
		        // A year change refetches the frame through cacheValues false. This also clears
		        // the UTCI scenario, so the grid is computed again for the new projection.
		        PropertyChangedEventHandler projectionYearChangedHandler = delegate
		        {
		            UpdateUtciWindows(cacheValues: false);
		            UpdateDesignRainfall();
		            SetDetails();
		        };
		        globalSettings.ProjectionYear.PropertyChanged += projectionYearChangedHandler;
		        root.TrackDispose(() => globalSettings.ProjectionYear.PropertyChanged -= projectionYearChangedHandler);

		        // A scenario change is handled the same way as a year change.
		        PropertyChangedEventHandler projectionScenarioChangedHandler = delegate
		        {
		            UpdateUtciWindows(cacheValues: false);
		            UpdateDesignRainfall();
		            SetDetails();
		        };
		        globalSettings.ProjectionScenario.PropertyChanged += projectionScenarioChangedHandler;
		        root.TrackDispose(() => globalSettings.ProjectionScenario.PropertyChanged -= projectionScenarioChangedHandler);

		        // Duration and return-period edits affect only the design-rainfall view, so
		        // nothing else is recomputed.
		        PropertyChangedEventHandler designRainfallSelectionChangedHandler = delegate
		        {
		            UpdateDesignRainfall();
		        };
		        designDurationBinding.PropertyChanged += designRainfallSelectionChangedHandler;
		        designReturnPeriodBinding.PropertyChanged += designRainfallSelectionChangedHandler;
		        root.TrackDispose(() =>
		        {
		            designDurationBinding.PropertyChanged -= designRainfallSelectionChangedHandler;
		            designReturnPeriodBinding.PropertyChanged -= designRainfallSelectionChangedHandler;
		        });

		        // Both the loading flag and the status message feed the same status refresh.
		        PropertyChangedEventHandler projectionScenarioStatusChangedHandler = delegate
		        {
		            UpdateProjectionScenarioStatus();
		        };
		        globalSettings.ProjectionScenarioLoading.PropertyChanged += projectionScenarioStatusChangedHandler;
		        globalSettings.ProjectionScenarioStatus.PropertyChanged += projectionScenarioStatusChangedHandler;
		        root.TrackDispose(() =>
		        {
		            globalSettings.ProjectionScenarioLoading.PropertyChanged -= projectionScenarioStatusChangedHandler;
		            globalSettings.ProjectionScenarioStatus.PropertyChanged -= projectionScenarioStatusChangedHandler;
		        });

		        PropertyChangedEventHandler climateDataRequestedChangedHandler = delegate
		        {
		            // A null ClimateDataRequested counts as requested.
		            // UpdateMicroclimateLoadVisibility then sets IsLoading again using its full
		            // rule.
		            worldMap.IsLoading = globalSettings.ClimateDataRequested?.Active ?? true;
		            UpdateMicroclimateLoadVisibility();
		        };
		        globalSettings.ClimateDataRequested.PropertyChanged += climateDataRequestedChangedHandler;
		        root.TrackDispose(() => globalSettings.ClimateDataRequested.PropertyChanged -= climateDataRequestedChangedHandler);

		        // Toggling sun or wind keeps the weather frame. The UTCI grid is recomputed only
		        // because the scenario tuple no longer matches.
		        PropertyChangedEventHandler utciScenarioChangedHandler = delegate
		        {
		            UpdateUtciWindows();
		            SetDetails();
		        };
		        utciSunBlocked.PropertyChanged += utciScenarioChangedHandler;
		        utciWindBlocked.PropertyChanged += utciScenarioChangedHandler;
		        root.TrackDispose(() =>
		        {
		            utciSunBlocked.PropertyChanged -= utciScenarioChangedHandler;
		            utciWindBlocked.PropertyChanged -= utciScenarioChangedHandler;
		        });

		        // Changing comfort hours leaves the scenario unchanged, so the cached grid is
		        // reused. Only the comfort summary and the extremes text refresh.
		        PropertyChangedEventHandler utciComfortWindowChangedHandler = delegate
		        {
		            UpdateUtciWindows();
		            SetDetails();
		        };
		        utciComfortStartHour.PropertyChanged += utciComfortWindowChangedHandler;
		        utciComfortEndHour.PropertyChanged += utciComfortWindowChangedHandler;
		        root.TrackDispose(() =>
		        {
		            utciComfortStartHour.PropertyChanged -= utciComfortWindowChangedHandler;
		            utciComfortEndHour.PropertyChanged -= utciComfortWindowChangedHandler;
		        });

		        // A unit change rewrites the titles and the UTCI temperature texts, then converts
		        // the degree-day thresholds before the design rainfall and SetDetails. SetDetails
		        // is what sets UseImperialUnits on every registered chart.
		        PropertyChangedEventHandler unitChangedHandler = delegate
		        {
		            UpdateWindVelocityCardTitle();
		            UpdateUtciTemperatureCardTitle();
		            UpdatePrecipitationCardTitle();
		            UpdatePrecipitationChangeCardTitle();
		            UpdateUtciTemperatures();
		            UpdateDegreeDayThresholdUnits();
		            UpdateDesignRainfall();
		            SetDetails();
		        };
		        globalSettings.UnitSystem.PropertyChanged += unitChangedHandler;
		        root.TrackDispose(() => globalSettings.UnitSystem.PropertyChanged -= unitChangedHandler);

		        PropertyChangedEventHandler degreeDaySetpointChangedHandler = delegate
		        {
		            // During a unit conversion, UpdateDegreeDaysHeatmap returns early, so the
		            // changes that Configure triggers are skipped.
		            UpdateDegreeDaysHeatmap();
		        };
		        heatingSetpoint.PropertyChanged += degreeDaySetpointChangedHandler;
		        coolingSetpoint.PropertyChanged += degreeDaySetpointChangedHandler;
		        root.TrackDispose(() =>
		        {
		            heatingSetpoint.PropertyChanged -= degreeDaySetpointChangedHandler;
		            coolingSetpoint.PropertyChanged -= degreeDaySetpointChangedHandler;
		        });

		        Action<SiteInsightsSnapshot> siteInsightsChangedHandler = delegate
		        {
		            // The handler posts to the main thread, so currentInsights is reassigned only
		            // there, the same place the other local functions read it.
		            root.PostToMainThread(() =>
		            {
		                currentInsights = CreateEffectiveSiteInsights(globalSettings, aiService.SiteInsights);
		                SetDetails();
		            });
		        };
		        aiService.SiteInsightsChanged += siteInsightsChangedHandler;
		        root.TrackDispose(() => aiService.SiteInsightsChanged -= siteInsightsChangedHandler);

		        Action climateAnalogsChangedHandler = delegate
		        {
		            root.PostToMainThread(delegate
		            {
		                // The snapshot is rebuilt from both settings and the AI service before the
		                // map pins and explanation are redrawn.
		                currentInsights = CreateEffectiveSiteInsights(globalSettings, aiService.SiteInsights);
		                UpdateClimateAnalogExplanation(globalSettings);
		                SetDetails();
		            });
		        };
		        globalSettings.ClimateAnalogsChanged += climateAnalogsChangedHandler;
		        root.TrackDispose(() => globalSettings.ClimateAnalogsChanged -= climateAnalogsChangedHandler);

		        // Refreshes the charts that draw the weather frame. A weather or projection change
		        // (cacheValues false) takes the frame again and recomputes the UTCI grid; sun, wind and
		        // comfort-window changes reuse the grid while its scenario still matches.
		        void UpdateUtciWindows(bool cacheValues = true)
		        {
		            // The bindings store "blocked", so the values are inverted; a blocked sun
		            // means sun is left out of the UTCI scenario.
		            bool includeSun = !utciSunBlocked.Active;
		            bool includeWind = !utciWindBlocked.Active;
		            if (!cacheValues)
		            {
		                currentMicroclimateWeather = microclimateWeatherCache.Get(globalSettings);
		                currentUtciScenario = null;
		                // A frame without daily data gives the chart an empty array.
		                temperaturePrecipitationChart.SetData(currentMicroclimateWeather.Daily ?? Array.Empty<DailyWeather>());
		                // updateUtci is false because the UTCI heatmaps are filled below, and only
		                // when the scenario has changed.
		                UpdateHeatmapData(globalSettings, sunlightHeatmap, windVelocityHeatmap, windDirectionHeatmap, utciTemperatureHeatmap,
		                    utciStressHeatmap, precipitationHeatmap, humidityHeatmap, includeSun, includeWind, updateUtci: false);
		                UpdatePrecipitationHeatmap(globalSettings, currentMicroclimateWeather.Hourly, precipitationHeatmap, precipitationChangeHeatmap,
		                    precipitationCardTitle, precipitationChangeCardTitle, precipitationChangeCard);
		                UpdateWindRoseData(globalSettings, yearlyWindRose, seasonalWindRoses, dailyWindRoses);
		                customWindRoses.RefreshData();
		                // A partial year shows a note; no hours and a full 8,760-hour year both hide it.
		                int usefulHourCount = Math.Min(CountCalendarHours(globalSettings.HourlyWeatherData), CountCalendarHours(currentMicroclimateWeather.Hourly));
		                // The hour count is the smaller of the settings' hourly data and the
		                // frame's hourly data. For example, 8,000 and 8,760 give 8,000, which
		                // shows the note reading 8,000 of 8,760 hours.
		                weatherCoverageNote.Visible = usefulHourCount > 0 && usefulHourCount < 8760;
		                weatherCoverageNote.Text = $"Partial weather year: {usefulHourCount:N0} of 8,760 hours available. Missing hours appear as gaps; summaries use available observations.";
		            }

		            // This compares a nullable tuple with a pair. If sun blocking is turned on,
		            // (false, true) differs from the stored (true, true), so the grid is
		            // recomputed. A comfort-hour change keeps the pair, so the grid is reused.
		            if (currentUtciScenario != (includeSun, includeWind))
		            {
		                (currentUtciValues, currentColdUtciIndices, currentHotUtciIndices) = UpdateUtciHeatmapData(
		                    currentMicroclimateWeather.Hourly, utciTemperatureHeatmap, utciStressHeatmap, includeSun, includeWind);
		                // The scenario is stored only after the grid and the cold and hot index
		                // lists are assigned together.
		                currentUtciScenario = (includeSun, includeWind);
		            }

		            // The comfort summary is recomputed on every call, because it depends on the
		            // start and end hours that the grid does not track.
		            UpdateUtciComfortSummary(currentMicroclimateWeather.Hourly, utciComfortValue, utciComfortStartHour, utciComfortEndHour, includeSun, includeWind);
		            UpdateUtciTemperatures();
		        }

		        void UpdateUtciTemperatures()
		        {
		            // The extremes and the representative table are formatted in the current unit
		            // from the cached UTCI values. A unit change calls this function alone,
		            // without recomputing the grid.
		            bool useImperial = UseImperialUnits(globalSettings);
		            UpdateUtciExtremaSummary(utciColdestSummary, utciHottestSummary, currentUtciValues, currentColdUtciIndices, currentHotUtciIndices, useImperial);
		            UpdateUtciStressRepresentativeTable(extremeColdStressTimestamp, veryStrongColdStressTimestamp, strongColdStressTimestamp,
		                moderateColdStressTimestamp, extremeHeatStressTimestamp, veryStrongHeatStressTimestamp, strongHeatStressTimestamp,
		                moderateHeatStressTimestamp, currentUtciValues, useImperial);
		        }

		        // The analyzer is rebuilt from the current settings on each call, so projection
		        // and weather changes reach the view.
		        void UpdateDesignRainfall() =>
		            designRainfallView.Update(DesignRainfallAnalyzer.ForSettings(globalSettings), UseImperialUnits(globalSettings));

		        // The thresholds are remembered in Celsius, so they survive unit flips; values the bindings
		        // report while their unit is being converted are ignored.
		        void UpdateDegreeDaysHeatmap()
		        {
		            // Skipping here stops the binding updates made inside
		            // UpdateDegreeDayThresholdUnits from re-entering and storing values converted
		            // halfway.
		            if (updatingDegreeDayThresholdUnits)
		                return;
		            // The bindings are brought into the current unit first, so the conversion
		            // below uses the matching flag.
		            UpdateDegreeDayThresholdUnits();
		            // The flag passes the unit the binding values are in, so the remembered fields
		            // are always stored in Celsius.
		            _rememberedHeatingCelsius = ConvertDegreeDayThresholdToCelsius(heatingSetpoint.CurrentValue, degreeDayThresholdsUseImperial);
		            _rememberedCoolingCelsius = ConvertDegreeDayThresholdToCelsius(coolingSetpoint.CurrentValue, degreeDayThresholdsUseImperial);
		            UpdateDegreeDaysChart(currentMicroclimateWeather, degreeDaysChart, heatingSetpoint, coolingSetpoint, degreeDayThresholdsUseImperial);
		        }

		        // Both setpoints are read in the old unit before the flag flips, then reconfigured in the new
		        // one: heating 0–25 °C, cooling 10–35 °C.
		        void UpdateDegreeDayThresholdUnits()
		        {
		            bool useImperial = UseImperialUnits(globalSettings);
		            // When the unit has not changed, nothing happens. That makes repeated calls,
		            // and the first call with metric settings, no-ops.
		            if (degreeDayThresholdsUseImperial == useImperial)
		                return;
		            // Both values are converted using the old flag before it flips, because the
		            // conversion treats the flag as the unit the values are in.
		            double heatingCelsius = ConvertDegreeDayThresholdToCelsius(heatingSetpoint.CurrentValue, degreeDayThresholdsUseImperial);
		            double coolingCelsius = ConvertDegreeDayThresholdToCelsius(coolingSetpoint.CurrentValue, degreeDayThresholdsUseImperial);
		            degreeDayThresholdsUseImperial = useImperial;
		            // The flag is raised while Configure runs, because changing the bindings
		            // raises PropertyChanged and calls UpdateDegreeDaysHeatmap. The finally block
		            // clears the flag even if configuring throws.
		            updatingDegreeDayThresholdUnits = true;
		            try
		            {
		                ConfigureDegreeDayThresholdBinding(heatingSetpoint, heatingCelsius, 0.0, 25.0, useImperial);
		                ConfigureDegreeDayThresholdBinding(coolingSetpoint, coolingCelsius, 10.0, 35.0, useImperial);
		            }
		            finally
		            {
		                updatingDegreeDayThresholdUnits = false;
		            }
		            // The chart is redrawn once, after both setpoints are in the new unit.
		            UpdateDegreeDaysChart(currentMicroclimateWeather, degreeDaysChart, heatingSetpoint, coolingSetpoint, degreeDayThresholdsUseImperial);
		        }

		        // Each title helper rebuilds its text from the current unit setting.
		        void UpdateWindVelocityCardTitle() => windVelocityCardTitle.Text = GetWindVelocityTitle(UseImperialUnits(globalSettings));
		        void UpdateUtciTemperatureCardTitle() => utciTemperatureCardTitle.Text = GetUtciTemperatureTitle(UseImperialUnits(globalSettings));
		        void UpdatePrecipitationCardTitle() => precipitationCardTitle.Text = GetPrecipitationTitle(UseImperialUnits(globalSettings));
		        void UpdatePrecipitationChangeCardTitle() => precipitationChangeCardTitle.Text = GetPrecipitationChangeTitle(UseImperialUnits(globalSettings));

		        // The status text shows only while the scenario data loads, and the drop-downs follow the
		        // selected scenario.
		        void UpdateProjectionScenarioStatus()
		        {
		            // A missing loading binding counts as not loading. A blank or missing status
		            // text falls back to a fixed message.
		            bool loading = globalSettings.ProjectionScenarioLoading?.Active == true;
		            string statusText = globalSettings.ProjectionScenarioStatus?.Text;
		            if (string.IsNullOrWhiteSpace(statusText))
		                statusText = "Preparing climate projection data...";
		            foreach (TextBlock textBlock in projectionScenarioStatusTexts)
		            {
		                textBlock.Text = statusText;
		                // Visibility and layout are only touched when visibility actually flips.
		                // The text itself is written every time.
		                if (textBlock.Visible != loading)
		                {
		                    textBlock.Visible = loading;
		                    textBlock.NeedsLayout?.Invoke();
		                }
		            }

		            // The scenario binding holds a double. It is rounded to the nearest index and
		            // clamped, so 2.6 becomes 3, and then both drop-downs are set to the result.
		            int selectedIndex = ClimateProjectionScenarios.ClampIndex((int)Math.Round(globalSettings.ProjectionScenario.CurrentValue));
		            foreach (TextDropDown dropDown in projectionScenarioDropDowns)
		                dropDown.SelectedIndex = selectedIndex;
		        }

		        void UpdateClimateAnalogExplanation(IGlobalSettings settings)
		        {
		            climateAnalogExplanation.Text = BuildClimateAnalogExplanationText(settings, currentInsights);
		            // Pins are built for all analogs (selectedOnly false). The map zooms to fit
		            // them only when the 2050 or 2075 analog can be displayed; otherwise it keeps
		            // its current view.
		            worldMap.SetPins(BuildClimateAnalogPins(settings, currentInsights, selectedOnly: false));
		            if (IsDisplayableClimateAnalog(currentInsights?.ClimateAnalog2050) || IsDisplayableClimateAnalog(currentInsights?.ClimateAnalog2075))
		                worldMap.ZoomToFitPins(ClimateAnalogMapZoomOutFactor);
		        }

		        // The map shows its loading state while weather or the analogs of requested projections are
		        // still on their way.
		        void UpdateMicroclimateLoadVisibility()
		        {
		            // A null or incomplete snapshot counts as still loading whenever climate data
		            // was requested and projection data exists.
		            worldMap.IsLoading = IsWaitingForWeatherData()
		                || (IsClimateDataRequested() && HasProjectionClimateData(globalSettings) && currentInsights?.IsComplete != true);
		        }

		        // Rewrites every text of the details in the current units.
		        void SetDetails()
		        {
		            // The unit flag is pushed onto every registered chart before any text is
		            // written, so charts and texts use the same units.
		            bool useImperial = UseImperialUnits(globalSettings);
		            bool includeSun = !utciSunBlocked.Active;
		            bool includeWind = !utciWindBlocked.Active;
		            foreach (WeatherRadial chart in weatherCharts) chart.UseImperialUnits = useImperial;
		            foreach (YearlyHeatmap heatmap in heatmapCharts) heatmap.UseImperialUnits = useImperial;
		            foreach (DegreeDaysChart chart in degreeDaysCharts) chart.UseImperialUnits = useImperial;
		            foreach (WindRoseChart chart in windRoseCharts) chart.UseImperialUnits = useImperial;

		            // The summary is picked in order: the AI summary if present, then a
		            // weather-available note, then a skipped-setup note, and otherwise a waiting
		            // note.
		            summaryText.Text = !string.IsNullOrEmpty(currentInsights?.Summary)
		                ? FormatSiteSummary(currentInsights.Summary, useImperial)
		                : HasWeatherData()
		                    ? "Climate data is available for this site. The charts below combine annual temperature, rain, wind, humidity, and analog-city signals so early design decisions can respond to the actual weather file rather than a generic climate label."
		                    : !IsClimateDataRequested()
		                        ? "Climate data was skipped during setup. The detailed insight view is ready, but weather-driven charts and AI climate analogs are unavailable for this project."
		                        : "Waiting for weather data. Once the climate package is available, this view can combine the summary, annual patterns, analog cities, and design prompts in one larger workspace.";
		            sunlightNarrative.Text = BuildSunlightNarrative(globalSettings);
		            sunlightInterventions.Text = BuildSunlightInterventions(globalSettings);
		            windNarrative.Text = BuildWindNarrative(globalSettings, useImperial);
		            windInterventions.Text = BuildWindInterventions(globalSettings, useImperial);
		            // The microclimate texts use the frame's hourly data, the same data behind the
		            // UTCI grid, not the raw settings data.
		            microclimateNarrative.Text = BuildMicroclimateNarrative(currentMicroclimateWeather.Hourly, includeSun, includeWind, useImperial);
		            microclimateInterventions.Text = BuildMicroclimateInterventions(currentMicroclimateWeather.Hourly, includeSun, includeWind, useImperial);
		            precipitationNarrative.Text = BuildPrecipitationNarrative(globalSettings, useImperial);
		            // The precipitation interventions read the frame's daily data, while the
		            // narrative reads globalSettings.
		            precipitationInterventions.Text = BuildPrecipitationInterventions(currentMicroclimateWeather.Daily, useImperial);
		            UpdateMetrics(globalSettings, tempValue, windValue, rainValue, humidityValue, useImperial);
		            UpdateClimateAnalogExplanation(globalSettings);
		            UpdateMicroclimateLoadVisibility();
		            UpdateProjectionScenarioStatus();
		            // The layout callback may be unset, so it is invoked only when present, and
		            // then root is marked dirty.
		            root.NeedsLayout?.Invoke();
		            root.MarkDirty();
		        }


		        // The first fill runs only after every handler and local is in place. Theming
		        // comes last so that all the controls created above get their colors.
		        RefreshWeatherDetails();
		        ApplyInsightTheme();
		    }

		    /// <summary>
		    /// Weather counts as present if either the daily or the hourly array is non-empty;
		    /// hourly data is checked only when daily data is missing or empty.
		    /// </summary>
		    internal bool HasWeatherData()
		    {
		        DailyWeather[] dailyWeather = globalSettings.WeatherData;
		        if (dailyWeather == null || dailyWeather.Length <= 0)
		        {
		            HourlyWeatherData[] hourlyWeather = globalSettings.HourlyWeatherData;
		            return hourlyWeather != null && hourlyWeather.Length > 0;
		        }
		        return true;
		    }

		    internal bool IsClimateDataRequested()
		    {
		        // A null ClimateDataRequested binding counts as requested, the same fallback used
		        // in the ClimateDataRequested handler.
		        return globalSettings.ClimateDataRequested?.Active ?? true;
		    }

		    internal bool IsWaitingForWeatherData()
		    {
		        // Waiting needs climate data to be requested and a location. Latitude and
		        // longitude both 0 count as no location, so a site at (0, 0) with no data returns
		        // false.
		        if (IsClimateDataRequested())
		        {
		            if (globalSettings.Latitude != 0d || globalSettings.Longitude != 0d)
		                return !HasWeatherData();
		        }
		        return false;
		    }
		}
	}
}
