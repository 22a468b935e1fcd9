/*
 * Builds the insights panel and renders the site-information charts to PNG files. Build returns a
 * root panel that shows a header menu and a placeholder card. It registers LoadDetailsContent,
 * which loads any missing weather, hourly, projection and climate-analog data, logs whether each
 * was cached, and then hands the shared control lists to PopulateDetailsContent. Static fields
 * keep the selected group, wind-rose settings and chart mode across builds until ResetSessionState
 * restores the defaults. ExportSiteInfoChartsCore configures every chart off-screen and writes
 * each selected kind through its local ExportPng, which records the written paths by chart kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using syrarix.Core.Weather;
using syrarix.UI.Core;
using syrarix.UI.Core.Controls;
using syrarix.Data;
using syrarix.Data.Interfaces;
using SkiaSharp;
using UiPanel = syrarix.UI.Core.Panel;

namespace syrarix.UI;

public static partial class InsightsUI
{
    private const int WindRoseSectorCount = 8;
    private const float WindRoseCalmThreshold = 0.5f;
    private const float InsightsControlLabelWidth = 58f;
    /// <summary>
    /// Height in pixels for exported heatmaps. The linear temperature chart also uses it in place
    /// of the 1180-pixel radial height.
    /// </summary>
    private const int SiteInfoExportHeatmapHeight = 600;
    /// <summary>
    /// Used in place of the 600-pixel heatmap height for UTCI stress charts only when exporting
    /// compact report charts.
    /// </summary>
    private const int ReportUtciStressHeatmapHeight = 218;
    /// <summary>
    /// Upper bound of the title band in ExportPng, which clamps width × 0.04 to between 36 and this
    /// value. At the 1440-pixel export width, 57.6 clamps down to 46.
    /// </summary>
    private const float SiteInfoExportTitleHeight = 46f;
    /// <summary>
    /// Passed to ZoomToFitPins for the non-report climate analog map. The report map fits its pins
    /// to a fixed millimetre rectangle instead.
    /// </summary>
    private const double ClimateAnalogMapZoomOutFactor = 1.5;

    /// <summary>
    /// Static, so the value outlives any single panel and feeds the next Build that gets no
    /// explicit group. It is kept within 0..4, matching the group binding's range.
    /// </summary>
    private static int _rememberedGroupIndex;
    private static int _rememberedWindRoseMode;
    private static bool _rememberedWeatherChartIsLinear;
    private static int _rememberedDesignDurationIndex;

    public static bool WeatherChartIsLinear => _rememberedWeatherChartIsLinear;
    /// <summary>
    /// ToArray hands out a new array, so callers cannot change the remembered ranges through this
    /// property.
    /// </summary>
    public static IReadOnlyList<WindRoseMonthRange> CustomWindRoseRanges => _rememberedCustomWindRoseRanges.ToArray();
    public static int WindRoseMode => _rememberedWindRoseMode;

    /// <summary>
    /// Public notification about wind-rose settings. This class only declares it and never raises
    /// it.
    /// </summary>
    public static event Action? WindRoseSettingsEdited;
    /// <summary>
    /// Raised at the end of every RestoreWindRoseSettings call, including the one made by
    /// ResetSessionState.
    /// </summary>
    private static event Action? WindRoseSettingsRestored;

    /// <summary>
    /// A null sequence becomes a single full-year range (months 1 to 12), and null entries in a
    /// given sequence are dropped. An empty sequence stays empty and does not fall back to the full
    /// year. The mode is clamped to 0..3, so 7 becomes 3 and −1 becomes 0.
    /// </summary>
    public static void RestoreWindRoseSettings(IEnumerable<WindRoseMonthRange>? ranges, int mode = 0)
    {
        _rememberedCustomWindRoseRanges = ranges?.Where(range => range != null).ToArray()
            ??
        [
            new WindRoseMonthRange(1, 12)
        ];
        _rememberedWindRoseMode = Math.Clamp(mode, 0, 3);
        WindRoseSettingsRestored?.Invoke();
    }

    /// <summary>
    /// Returns every remembered setting to its default: group 0, UTCI hours 9 to 18, heating 10 °C,
    /// cooling 18 °C, a full-year wind rose in mode 0, the radial weather chart, duration index 0
    /// and return-period index 2.
    /// </summary>
    internal static void ResetSessionState()
    {
        _rememberedGroupIndex = 0;
        _rememberedUtciStartHour = 9d;
        _rememberedUtciEndHour = 18d;
        _rememberedHeatingCelsius = 10d;
        _rememberedCoolingCelsius = 18d;
        RestoreWindRoseSettings(null, 0);
        _rememberedWeatherChartIsLinear = false;
        _rememberedDesignDurationIndex = 0;
        _rememberedDesignReturnPeriodIndex = 2;
    }

    /// <summary>
    /// Returns quickly with a loading placeholder. The heavy data work runs in LoadDetailsContent,
    /// which the root panel receives through SetDetailsLoader.
    /// </summary>
    public static UiPanel Build(IGlobalSettings globalSettings, IAIService aiService, IUsageLogger? usageLogger = null, int? initialGroupIndex = null, bool includeDocumentationIds = false)
    {
        // A null logger is replaced so the telemetry calls below never need null checks.
        usageLogger ??= NullUsageLogger.Instance;
        // Only a build with no explicit group reads from and writes back to the remembered group,
        // so an explicit index never overwrites session state.
        bool restoreGroupFromSession = !initialGroupIndex.HasValue;
        // An index outside the menu's five groups is pulled into range. For example, 9 becomes 4
        // and −2 becomes 0.
        int resolvedInitialGroupIndex = Math.Clamp(initialGroupIndex ?? _rememberedGroupIndex, 0, 4);
        // These lists start empty and are passed to CreateInsightGroupMenu and
        // PopulateDetailsContent, which fill them with the controls they create.
        var themedPanels = new List<UiPanel>();
        var mutedLabels = new List<Label>();
        var mutedTextBlocks = new List<Controls.TextBlock>();
        var themedIcons = new List<Icon>();
        var weatherCharts = new List<WeatherRadial>();
        var heatmapCharts = new List<YearlyHeatmap>();
        var degreeDaysCharts = new List<DegreeDaysChart>();
        var windRoseCharts = new List<WindRoseChart>();
        var worldMaps = new List<WorldMap>();

        var root = new InsightsContentPanel
        {
            DocumentationModuleSlug = "insights",
            BackgroundColor = StyleManager.GetColor(ColorKey.BackgroundPanel),
            Padding = new Padding(10),
            Spacing = 12,
            IsScrollable = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            EnableGradientDistortion = false
        };

        // The handler is removed in two ways: through TrackDispose, and by the handler itself if
        // it fires after the root has been disposed.
        StyleManager.ColorChanged += OnColorsChanged;
        root.TrackDispose(() => StyleManager.ColorChanged -= OnColorsChanged);

        var groupBinding = new NumericalBinding
        {
            CurrentValue = resolvedInitialGroupIndex,
            MinValue = 0,
            MaxValue = 4
        };
        if (restoreGroupFromSession)
        {
            // Each change to the group binding is clamped and stored, so the next
            // session-restoring build reopens the same group.
            RememberInt(groupBinding, value => _rememberedGroupIndex = Math.Clamp(value, 0, 4), root);
        }

        var header = CreateInsightGroupMenu(groupBinding, themedIcons, includeDocumentationIds);
        header.VerticalAlignment = VerticalAlignment.Top;
        // The header is both the panel's chrome header and a normal child, so it is part of the
        // laid-out content.
        root.ChromeHeader = header;
        root.AddChild(header);

        // A placeholder card that stays in the tree while details are pending and is passed to
        // PopulateDetailsContent along with the other state.
        var loadingDetailsCard = CreateThemedCard(
            themedPanels,
            "Preparing Details",
            new Controls.TextBlock("Detailed charts and climate analogs will load after the panel finishes opening.")
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                LineHeightMultiplier = 1.3f
            });
        root.AddChild(loadingDetailsCard);
        PopulateLoadingState();
        root.SetDetailsLoader(LoadDetailsContent);
        return root;

        // The changed key is ignored. Any colour change marks the whole root dirty so it is
        // redrawn.
        void OnColorsChanged(ColorKey changedKey)
        {
            if (root.IsDisposed) StyleManager.ColorChanged -= OnColorsChanged;
            else root.MarkDirty();
        }

        // Puts the root back into its loading layout: 12-pixel spacing, scrolling enabled and the
        // placeholder visible.
        void PopulateLoadingState()
        {
            root.Spacing = 12f;
            root.IsScrollable = true;
            loadingDetailsCard.Visible = true;
        }

        // Checks each dataset in turn, logs a cache hit or miss, and calls the matching Ensure
        // method only on a miss. After that it builds the real content.
        void LoadDetailsContent()
        {
            // A dataset counts as cached only when it is non-null and non-empty. An empty array is
            // treated like a missing one.
            var weatherWasCached = globalSettings.WeatherData is { Length: > 0 };
            var hourlyWasCached = globalSettings.HourlyWeatherData is { Length: > 0 };
            if (!weatherWasCached)
            {
                usageLogger.LogDataCheck(UsageDataKeys.WeatherData,
                    new UsageTelemetryValue("cache_miss", true));
                globalSettings.EnsureWeatherDataLoaded();
            }
            else
            {
                usageLogger.LogDataCheck(UsageDataKeys.WeatherData,
                    new UsageTelemetryValue("cache_hit", true));
            }

            if (!hourlyWasCached)
            {
                // Only the hourly load is timed. Its telemetry also records the loader's result
                // and the resulting hour count, with 0 when the data is still null.
                var startedAt = DateTime.UtcNow;
                var loaded = globalSettings.EnsureHourlyWeatherDataLoaded();
                // Clamped at zero so that a backward step in the system clock cannot log a
                // negative duration.
                var durationMilliseconds = Math.Max(0d, (DateTime.UtcNow - startedAt).TotalMilliseconds);
                usageLogger.LogDataCheck(UsageDataKeys.HourlyWeatherData,
                    new UsageTelemetryValue("cache_miss", true),
                    new UsageTelemetryValue("loaded", loaded),
                    new UsageTelemetryValue("hour_count", globalSettings.HourlyWeatherData?.Length ?? 0),
                    new UsageTelemetryValue("duration_milliseconds", durationMilliseconds));
            }
            else
            {
                usageLogger.LogDataCheck(UsageDataKeys.HourlyWeatherData,
                    new UsageTelemetryValue("cache_hit", true),
                    new UsageTelemetryValue("hour_count", globalSettings.HourlyWeatherData?.Length ?? 0));
            }

            // The projection data counts as cached only when both horizons are loaded; missing
            // either one triggers a reload.
            var projectionWasCached = HasProjectionClimateData(globalSettings);
            if (!projectionWasCached)
            {
                usageLogger.LogDataCheck(UsageDataKeys.ProjectionPerformanceData,
                    new UsageTelemetryValue("cache_miss", true));
                globalSettings.EnsureProjection2050DataLoaded();
            }
            else
            {
                usageLogger.LogDataCheck(UsageDataKeys.ProjectionPerformanceData,
                    new UsageTelemetryValue("cache_hit", true));
            }

            // A miss on either horizon triggers a single call that loads the analogs.
            if (globalSettings.ClimateAnalog2050 == null || globalSettings.ClimateAnalog2075 == null)
            {
                usageLogger.LogDataCheck(UsageDataKeys.ClimateAnalogs, new UsageTelemetryValue("cache_miss", true));
                globalSettings.EnsureClimateAnalogsLoaded();
            }
            else
            {
                usageLogger.LogDataCheck(UsageDataKeys.ClimateAnalogs, new UsageTelemetryValue("cache_hit", true));
            }

            // Microclimate details are always logged as a cache hit, and nothing is loaded for
            // them here.
            usageLogger.LogDataCheck(UsageDataKeys.MicroclimateDetailsData, new UsageTelemetryValue("cache_hit", true));

            // The panel may have been disposed while the data loaded. In that case no content is
            // built into it.
            if (!root.IsDisposed)
            {
                PopulateDetailsContent(
                    globalSettings,
                    aiService,
                    groupBinding,
                    includeDocumentationIds,
                    themedPanels,
                    mutedLabels,
                    mutedTextBlocks,
                    themedIcons,
                    weatherCharts,
                    heatmapCharts,
                    degreeDaysCharts,
                    windRoseCharts,
                    worldMaps,
                    root,
                    loadingDetailsCard);
            }
        }
    }

    /// <summary>
    /// Writes titled files named with a two-digit sequence, such as "01 - sun-hours-heatmap.png".
    /// Units come from the settings. A null linear-mode flag or range list falls back to the
    /// remembered UI state. Returns the number of files written.
    /// </summary>
    public static int ExportSiteInfoCharts(
        IGlobalSettings globalSettings,
        SiteInsightsSnapshot siteInsights,
        string outputDirectory,
        IEnumerable<SiteInfoChartKind>? selectedChartKinds = null,
        bool transparentBackground = false,
        bool? weatherChartIsLinear = null,
        IReadOnlyList<WindRoseMonthRange>? customWindRoseRanges = null)
    {
        return ExportSiteInfoChartsCore(
            globalSettings,
            siteInsights,
            outputDirectory,
            selectedChartKinds,
            transparentBackground,
            includeTitle: true,
            indexedFileNames: true,
            compactReportCharts: false,
            useImperialUnits: UseImperialUnits(globalSettings),
            weatherChartIsLinear: weatherChartIsLinear ?? WeatherChartIsLinear,
            customWindRoseRanges: customWindRoseRanges ?? CustomWindRoseRanges).Count;
    }

    /// <summary>
    /// Writes untitled files named only by chart, with compact report styling, the optional
    /// typeface and metric units. The radial chart stays radial, and custom wind-rose ranges fall
    /// back to the remembered ones inside the core method. Returns the path written for each
    /// exported kind.
    /// </summary>
    public static IReadOnlyDictionary<SiteInfoChartKind, string> ExportSiteInfoChartsForReport(
        IGlobalSettings globalSettings,
        SiteInsightsSnapshot siteInsights,
        string outputDirectory,
        IEnumerable<SiteInfoChartKind> selectedChartKinds,
        bool transparentBackground = false,
        SKTypeface? reportTypeface = null)
    {
        return ExportSiteInfoChartsCore(
            globalSettings,
            siteInsights,
            outputDirectory,
            selectedChartKinds,
            transparentBackground,
            includeTitle: false,
            indexedFileNames: false,
            compactReportCharts: true,
            useImperialUnits: false,
            reportTypeface: reportTypeface);
    }

    /// <summary>
    /// Every chart except the custom wind rose is built and filled with data whatever the
    /// selection. ExportPng then skips kinds that were not selected. Export order fixes the
    /// sequence numbers in indexed file names.
    /// </summary>
    private static Dictionary<SiteInfoChartKind, string> ExportSiteInfoChartsCore(
        IGlobalSettings globalSettings,
        SiteInsightsSnapshot siteInsights,
        string outputDirectory,
        IEnumerable<SiteInfoChartKind>? selectedChartKinds,
        bool transparentBackground,
        bool includeTitle,
        bool indexedFileNames,
        bool compactReportCharts,
        bool useImperialUnits,
        SKTypeface? reportTypeface = null,
        bool weatherChartIsLinear = false,
        IReadOnlyList<WindRoseMonthRange>? customWindRoseRanges = null)
    {
        // A blank directory is rejected before anything is created. CreateDirectory creates
        // missing parent folders and does nothing if the folder exists.
        if (string.IsNullOrWhiteSpace(outputDirectory)) throw new ArgumentException("Output directory is required.", nameof(outputDirectory));
        Directory.CreateDirectory(outputDirectory);

        // Null outside report mode. ExportPng assigns this value to radial, wind-rose and heatmap
        // charts, so non-report exports clear any report style.
        var reportStyle = compactReportCharts ? new ReportChartStyle { Typeface = reportTypeface } : null;
        var weatherRadialLabelScale = compactReportCharts ? 3.6f : 1f;
        var utciStressLabelScale = compactReportCharts ? 1.45f : 1f;
        var utciChartLabelScale = compactReportCharts ? 1.30f : 1f;

        // A null selection means every kind in SiteInfoChartKinds.All. Duplicate kinds collapse in
        // the set.
        var selectedCharts = selectedChartKinds == null
            ? new HashSet<SiteInfoChartKind>(SiteInfoChartKinds.All)
            : new HashSet<SiteInfoChartKind>(selectedChartKinds);

        // Increases only when a file is actually written, so indexed names stay consecutive over
        // the selected charts. For example, selecting just two charts yields 01 and 02.
        var index = 1;
        var exportedPaths = new Dictionary<SiteInfoChartKind, string>();

        var weatherRadial = new WeatherRadial
        {
            Padding = new Padding(20, 10, 20, 10),
            GridColor = SKColors.Black,
            VisualWeightScale = 3f,
            ShowPrecipitation = !compactReportCharts,
            UseImperialUnits = useImperialUnits,
            LabelScale = weatherRadialLabelScale
        };
        weatherRadial.SetLinearMode(weatherChartIsLinear, false);
        // Missing weather data is drawn as an empty series rather than passed on as null.
        weatherRadial.SetData(globalSettings.WeatherData ?? Array.Empty<DailyWeather>());
        ExportPng(
            SiteInfoChartKind.TemperaturePrecipitation,
            weatherRadial,
            weatherChartIsLinear ? "temperature-and-precipitation-linear-chart" : "temperature-and-precipitation-radial-chart",
            width: 1440,
            height: weatherChartIsLinear ? SiteInfoExportHeatmapHeight : 1180);

        var precipitationRadial = new WeatherRadial
        {
            Padding = new Padding(20, 10, 20, 10),
            GridColor = SKColors.Black,
            VisualizationMode = WeatherRadialMode.AmountOnly,
            UseImperialUnits = useImperialUnits,
            LabelScale = weatherRadialLabelScale
        };
        precipitationRadial.SetData(globalSettings.WeatherData ?? Array.Empty<DailyWeather>());
        ExportPng(SiteInfoChartKind.PrecipitationRadial, precipitationRadial, "precipitation-radial-chart", width: 1440, height: 1180);

        // The report map uses a light-grey background, a red pin and arrow, thinner arrows and a
        // highlighted origin country. Otherwise it uses a transparent background, a black label
        // and grey arrows.
        var worldMap = new WorldMap
        {
            Padding = compactReportCharts ? new Padding(0f) : new Padding(24, 16),
            BackgroundColor = compactReportCharts ? new SKColor(246, 246, 246) : SKColors.Transparent,
            LandFillColor = compactReportCharts ? new SKColor(220, 220, 220) : new SKColor(220, 220, 220),
            OutlineColor = compactReportCharts ? new SKColor(198, 198, 198) : new SKColor(160, 160, 160),
            OutlineWidth = compactReportCharts ? 0.55f : 0.5f,
            PinLabelColor = compactReportCharts ? new SKColor(205, 0, 0) : SKColors.Black,
            DefaultPinColor = compactReportCharts ? new SKColor(205, 0, 0) : SKColors.Red,
            ArrowColor = compactReportCharts ? new SKColor(205, 0, 0) : new SKColor(90, 90, 90),
            ArrowWidth = compactReportCharts ? 1.4f : 2f,
            HighlightOriginCountry = compactReportCharts,
            OriginCountryFillColor = compactReportCharts ? new SKColor(196, 196, 196) : new SKColor(220, 220, 220),
            UseClimateAnalogReportStyle = compactReportCharts
        };
        // Analog pins come from the snapshot merged with freshly calculated or settings-held
        // analogs, as chosen by CreateEffectiveSiteInsights.
        var siteInfo = CreateEffectiveSiteInsights(globalSettings, siteInsights);
        worldMap.SetPins(BuildClimateAnalogPins(globalSettings, siteInfo, compactReportCharts));
        // The report map fills a 297 mm × 210 mm page area.
        var mapHeight = compactReportCharts
            ? (int)Math.Round(1440d * (210d / 297d))
            : 720;
        if (compactReportCharts)
        {
            // About 4.848 pixels per millimetre. Callouts start at 110 mm (≈533 px). Pins are
            // fitted into a 100 × 90 mm box at 137 mm, 60 mm (≈485 × 436 px at ≈664, 291) with no
            // extra zoom-out.
            var sizePxPerMm = 1440f / 297f;
            worldMap.ReportCalloutMinX = 110f * sizePxPerMm;
            worldMap.ZoomToFitPinsInDrawRect(
                new System.Drawing.RectangleF(137f * sizePxPerMm, 60f * sizePxPerMm, 100f * sizePxPerMm, 90f * sizePxPerMm),
                new System.Drawing.SizeF(1440f, mapHeight),
                1d);
        }
        else
        {
            worldMap.ZoomToFitPins(ClimateAnalogMapZoomOutFactor);
        }
        ExportPng(SiteInfoChartKind.ClimateAnalogMap, worldMap, "climate-analog-map", width: 1440, height: mapHeight);

        var heatmapLabelScale = utciChartLabelScale;
        var sunHeatmap = CreateExportHeatmap(YearlyHeatmapMode.Sun, useImperialUnits);
        var windSpeedHeatmap = CreateExportHeatmap(YearlyHeatmapMode.Wind, useImperialUnits);
        var windDirectionHeatmap = CreateExportHeatmap(YearlyHeatmapMode.WindDirection, useImperialUnits);
        var precipitationHeatmap = CreateExportHeatmap(YearlyHeatmapMode.Precipitation, useImperialUnits);
        var humidityHeatmap = CreateExportHeatmap(YearlyHeatmapMode.Humidity, useImperialUnits);
        var thermalTemperatureHeatmap = CreateExportHeatmap(YearlyHeatmapMode.ThermogeoTemperature, useImperialUnits);
        var thermalStressHeatmap = CreateExportHeatmap(YearlyHeatmapMode.ThermogeoStress, useImperialUnits);
        // Only these five heatmaps get the scaled labels. The two thermal heatmaps keep their
        // default scale.
        foreach (var heatmap in new[] { sunHeatmap, windSpeedHeatmap, windDirectionHeatmap, precipitationHeatmap, humidityHeatmap })
            heatmap.LabelScale = heatmapLabelScale;

        // A single call fills all seven heatmaps from the settings. After it, the humidity and sun
        // charts are written first.
        UpdateHeatmapData(globalSettings, sunHeatmap, windSpeedHeatmap, windDirectionHeatmap, thermalTemperatureHeatmap, thermalStressHeatmap, precipitationHeatmap, humidityHeatmap, true, true, true);
        ExportPng(SiteInfoChartKind.RelativeHumidityHeatmap, humidityHeatmap, "relative-humidity-heatmap", width: 1440, height: SiteInfoExportHeatmapHeight);
        ExportPng(SiteInfoChartKind.SunHoursHeatmap, sunHeatmap, "sun-hours-heatmap", width: 1440, height: SiteInfoExportHeatmapHeight);

        var continuousRose = CreateExportWindRoseChart(preferredColumns: 1, plotCellHeight: 460, useImperialUnits);
        var seasonalRoses = CreateExportWindRoseChart(preferredColumns: 2, plotCellHeight: 390, useImperialUnits);
        var timeOfDayRoses = CreateExportWindRoseChart(preferredColumns: 2, plotCellHeight: 390, useImperialUnits);
        UpdateWindRoseData(globalSettings, continuousRose, seasonalRoses, timeOfDayRoses);
        // In report mode the annual rose takes the radial chart's 1440 × 1180 canvas, larger
        // labels and white sector outlines. Otherwise it is a 540-pixel strip.
        if (compactReportCharts)
        {
            continuousRose.Padding = new Padding(20f, 10f, 20f, 10f);
            continuousRose.LabelScale = 3.6f;
            continuousRose.SectorOutlineColor = SKColors.White;
            continuousRose.SectorOutlineWidth = 2.5f;
            ExportPng(SiteInfoChartKind.WindRoseYear, continuousRose, "wind-rose-year", width: 1440, height: 1180);
        }
        else
        {
            ExportPng(SiteInfoChartKind.WindRoseYear, continuousRose, "wind-rose-year", width: 1440, height: 540);
        }
        ExportPng(SiteInfoChartKind.WindRoseSeasons, seasonalRoses, "wind-rose-seasons", width: 1440, height: 880);
        ExportPng(SiteInfoChartKind.WindRoseTimeOfDay, timeOfDayRoses, "wind-rose-time-of-day", width: 1440, height: 880);
        var customRanges = customWindRoseRanges ?? CustomWindRoseRanges;
        // The custom rose is built only when it is selected and at least one range exists. With an
        // empty list it is never built or written.
        if (selectedCharts.Contains(SiteInfoChartKind.WindRoseCustom) && customRanges.Count > 0)
        {
            using var customRoses = CreateExportWindRoseChart(preferredColumns: 2, plotCellHeight: 390, useImperialUnits);
            // Each range becomes one plot, numbered by its position in the list.
            customRoses.SetData(
                customRanges.Select((range, i) => BuildCustomWindRosePlot(globalSettings, range, i)).ToArray());
            // Measuring with unlimited height gives the grid's natural height. The export height
            // is the ceiling of that, so 1203.4 becomes 1204 pixels.
            customRoses.Measure(new System.Drawing.SizeF(1440f, float.PositiveInfinity));
            ExportPng(
                SiteInfoChartKind.WindRoseCustom,
                customRoses,
                "wind-rose-custom",
                width: 1440,
                height: (int)Math.Ceiling(customRoses.DesiredSize.Height));
        }
        ExportPng(SiteInfoChartKind.WindVelocityHeatmap, windSpeedHeatmap, "wind-velocity-heatmap", width: 1440, height: SiteInfoExportHeatmapHeight);
        ExportPng(SiteInfoChartKind.WindDirectionHeatmap, windDirectionHeatmap, "wind-direction-heatmap", width: 1440, height: SiteInfoExportHeatmapHeight);

        // Each of the four sun and wind scenarios gets new heatmaps. The stress chart hides its
        // legend and is 218 pixels tall in report mode.
        foreach (var scenario in GetUtciExportScenarios())
        {
            var utciTemperatureHeatmap = CreateExportHeatmap(YearlyHeatmapMode.ThermogeoTemperature, useImperialUnits);
            var utciStressHeatmap = CreateExportHeatmap(YearlyHeatmapMode.ThermogeoStress, useImperialUnits, showLegend: !compactReportCharts);
            utciTemperatureHeatmap.LabelScale = utciChartLabelScale;
            utciStressHeatmap.LabelScale = utciStressLabelScale;
            SetUtciHeatmapData(globalSettings, utciTemperatureHeatmap, utciStressHeatmap, scenario.IncludeSun, scenario.IncludeWind);
            ExportPng(scenario.TemperatureKind, utciTemperatureHeatmap, $"utci-temperature-{scenario.FileNameSuffix}", width: 1440, height: SiteInfoExportHeatmapHeight);
            ExportPng(scenario.StressKind, utciStressHeatmap, $"utci-thermal-stress-{scenario.FileNameSuffix}", width: 1440, height: compactReportCharts ? ReportUtciStressHeatmapHeight : SiteInfoExportHeatmapHeight);
        }

        // Degree days always use fixed 10 °C heating and 18 °C cooling setpoints here, independent
        // of the values remembered from the panel.
        var degreeDaysChart = CreateExportDegreeDaysChart(useImperialUnits);
        UpdateDegreeDaysChart(
            globalSettings,
            degreeDaysChart,
            new NumericalBinding { CurrentValue = 10d },
            new NumericalBinding { CurrentValue = 18d },
            setpointsUseImperial: false);
        ExportPng(SiteInfoChartKind.HeatingCoolingDegreeDays, degreeDaysChart, "heating-and-cooling-degree-days", width: 1440, height: 560);
        ExportPng(SiteInfoChartKind.PrecipitationHeatmap, precipitationHeatmap, "precipitation-heatmap", width: 1440, height: SiteInfoExportHeatmapHeight);

        return exportedPaths;

        // Composes a title band and the chart into one bitmap. The chart is drawn into its own
        // height-sized bitmap and pasted below the band, so it never overlaps the title.
        void ExportPng(SiteInfoChartKind chartKind, Control chart, string baseFileName, int width, int height)
        {
            if (!selectedCharts.Contains(chartKind)) return;

            var chartWidth = width;
            // With titles off the band is 0, so the file is exactly width × height.
            var titleHeight = includeTitle ? Math.Clamp(width * 0.04f, 36f, SiteInfoExportTitleHeight) : 0f;
            var outputHeight = (int)Math.Ceiling(height + titleHeight);
            using var bitmap = new SKBitmap(chartWidth, outputHeight);
            using var canvas = new SKCanvas(bitmap);
            canvas.Clear(transparentBackground ? SKColors.Transparent : SKColors.White);
            using var paint = new SKPaint
            {
                IsAntialias = true,
                FilterQuality = SKFilterQuality.High
            };
            var title = SiteInfoChartKinds.GetDisplayName(chartKind);
            if (includeTitle)
            {
                // The font is half the band height and the baseline sits at 68% of it. At 1440
                // pixels this gives a 46-pixel band, a 23-pixel font and a baseline at about 31.3.
                using var titleFont = new SKFont(reportStyle?.Typeface ?? StyleManager.GetTypeface(LabelFont.Bodybold, SKFontStyle.Bold), titleHeight * 0.5f);
                using var titlePaint = new SKPaint { IsAntialias = true, Color = SKColors.Black };
                canvas.DrawText(title, chartWidth / 2f, titleHeight * 0.68f, SKTextAlign.Center, titleFont, titlePaint);
            }

            using var chartImage = new SKBitmap(chartWidth, height);
            using var chartCanvas = new SKCanvas(chartImage);
            chartCanvas.Clear(transparentBackground ? SKColors.Transparent : SKColors.White);
            if (chart is WeatherRadial radialChart) radialChart.ReportStyle = reportStyle;
            if (chart is WindRoseChart roseChart) roseChart.ReportStyle = reportStyle;
            if (chart is YearlyHeatmap heatmapChart) heatmapChart.ReportStyle = reportStyle;
            // Measure and Arrange are given the exact target size before drawing, so the chart
            // lays itself out to fill the bitmap.
            chart.Measure(new System.Drawing.SizeF(chartWidth, height));
            chart.Arrange(new System.Drawing.RectangleF(0f, 0f, chartWidth, height));
            chart.Draw(chartCanvas);
            canvas.DrawBitmap(chartImage, new SKPoint(0f, titleHeight), paint);

            // The index is increased only after a file name has been formed. File.Create
            // overwrites an existing file of the same name.
            var filePath = Path.Combine(
                outputDirectory,
                indexedFileNames ? $"{index:00} - {baseFileName}.png" : $"{baseFileName}.png");
            index++;

            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            using var stream = System.IO.File.Create(filePath);
            data.SaveTo(stream);
            // A later write of the same kind replaces the earlier path in the map.
            exportedPaths[chartKind] = filePath;
        }
    }

    /// <summary>
    /// The heatmap is registered in a throwaway list rather than a panel list. Animation is turned
    /// off, so the draw after SetData shows the data as set rather than a transition.
    /// </summary>
    private static YearlyHeatmap CreateExportHeatmap(YearlyHeatmapMode mode, bool useImperialUnits, bool showLegend = true)
    {
        var heatmap = CreateHeatmap(mode, new List<YearlyHeatmap>());
        heatmap.AnimateDataChanges = false;
        heatmap.LabelColor = new SKColor(80, 80, 80);
        heatmap.PreferredHeight = 600f;
        heatmap.ShowLegend = showLegend;
        heatmap.UseImperialUnits = useImperialUnits;
        return heatmap;
    }

    private static WindRoseChart CreateExportWindRoseChart(int preferredColumns, float plotCellHeight, bool useImperialUnits)
    {
        var chart = CreateWindRoseChart(new List<WindRoseChart>(), preferredColumns, plotCellHeight);
        chart.LabelColor = new SKColor(80, 80, 80);
        chart.ThemeTextColorOverride = SKColors.Black;
        chart.UseImperialUnits = useImperialUnits;
        return chart;
    }

    private static DegreeDaysChart CreateExportDegreeDaysChart(bool useImperialUnits)
    {
        var chart = CreateDegreeDaysChart(new List<DegreeDaysChart>());
        chart.LabelColor = new SKColor(80, 80, 80);
        chart.UseImperialUnits = useImperialUnits;
        return chart;
    }

    /// <summary>
    /// Fills both UTCI heatmaps for one sun and wind scenario. The computed values and extrema are
    /// discarded.
    /// </summary>
    private static void SetUtciHeatmapData(
        IGlobalSettings globalSettings,
        YearlyHeatmap utciTemperatureHeatmap,
        YearlyHeatmap utciStressHeatmap,
        bool includeSun,
        bool includeWind)
    {
        _ = UpdateUtciHeatmapData(
            globalSettings.HourlyWeatherData,
            utciTemperatureHeatmap,
            utciStressHeatmap,
            includeSun,
            includeWind);
    }

    /// <summary>
    /// Computes UTCI per hour through AnnualWeatherSeries. Both heatmaps share the same values
    /// array and the same extrema indices.
    /// </summary>
    private static (float[]? Values, int[] TemperatureExtrema, int[] HumidityExtrema) UpdateUtciHeatmapData(
        HourlyWeatherData[]? hourlyData,
        YearlyHeatmap utciTemperatureHeatmap,
        YearlyHeatmap utciStressHeatmap,
        bool includeSun,
        bool includeWind)
    {
        var utciValues = AnnualWeatherSeries.CreateValues(hourlyData, h => UtciWeatherEvaluator.Calculate(h, includeSun, includeWind));
        // With no usable hourly data both heatmaps and their markers are cleared, and the result
        // carries null values and empty index arrays.
        if (utciValues is null)
        {
            utciTemperatureHeatmap.SetData(null);
            utciStressHeatmap.SetData(null);
            utciTemperatureHeatmap.SetExtremaMarkers(null, null);
            utciStressHeatmap.SetExtremaMarkers(null, null);
            return (null, Array.Empty<int>(), Array.Empty<int>());
        }
        var (temperatureExtrema, humidityExtrema) = GetExtremaMarkerIndices(utciValues);

        utciTemperatureHeatmap.SetData(utciValues);
        utciStressHeatmap.SetData(utciValues);
        utciTemperatureHeatmap.SetExtremaMarkers(temperatureExtrema, humidityExtrema);
        utciStressHeatmap.SetExtremaMarkers(temperatureExtrema, humidityExtrema);
        return (utciValues, temperatureExtrema, humidityExtrema);
    }

    /// <summary>
    /// Sets the present-day precipitation map. It also sets the change map and shows that card only
    /// when a baseline exists for a future year.
    /// </summary>
    private static void UpdatePrecipitationHeatmap(
        IGlobalSettings globalSettings,
        HourlyWeatherData[]? hourlyData,
        YearlyHeatmap precipitationHeatmap,
        YearlyHeatmap precipitationChangeHeatmap,
        Label precipitationCardTitle,
        Label precipitationChangeCardTitle,
        UiPanel precipitationChangeCard)
    {
        // The slider value is rounded and clamped. For example, 2049.6 becomes 2050, and a missing
        // slider means 2025, which never shows a change map.
        var projectionYear = Math.Clamp((int)Math.Round(globalSettings.ProjectionYear?.CurrentValue ?? 2025d), 2025, 2075);
        var usesImperialUnits = UseImperialUnits(globalSettings);
        var presentHourlyPrecipitation = ToHourlyPrecipitation(hourlyData);
        precipitationHeatmap.SetData(presentHourlyPrecipitation);
        precipitationCardTitle.Text = GetPrecipitationTitle(usesImperialUnits);

        // A change map is only shown for a future projection year whose scenario
        // data matches the selection and has a baseline to compare against.
        float[]? baselineHourlyPrecipitation = null;
        if (projectionYear > 2025 && ProjectionScenarioDataMatchesSelection(globalSettings))
        {
            var baselineHourlyData = globalSettings.ProjectionBaselineHourlyData;
            if (baselineHourlyData is { Length: > 0 })
            {
                baselineHourlyPrecipitation = ToHourlyPrecipitation(baselineHourlyData);
            }
        }

        // The change is the current series minus the baseline hour by hour. It is null, and so
        // hides the card, when either series is missing.
        var precipitationChange = SubtractHourly(presentHourlyPrecipitation, baselineHourlyPrecipitation);
        var hasPrecipitationChange = precipitationChange != null;
        precipitationChangeHeatmap.ComparisonPresentCaption = "Present";
        precipitationChangeHeatmap.ComparisonProjectedCaption = projectionYear.ToString();
        precipitationChangeHeatmap.SetHoverContext(baselineHourlyPrecipitation, presentHourlyPrecipitation);
        precipitationChangeHeatmap.SetData(precipitationChange);
        precipitationChangeCardTitle.Text = GetPrecipitationChangeTitle(usesImperialUnits);
        // Visibility and layout are touched only when the state actually flips, which avoids a
        // layout pass on every update.
        if (precipitationChangeCard.Visible != hasPrecipitationChange)
        {
            precipitationChangeCard.Visible = hasPrecipitationChange;
            precipitationChangeCard.NeedsLayout?.Invoke();
        }
    }

    /// <summary>
    /// Returns null when either series is missing. Otherwise each element is the first series minus
    /// the second.
    /// </summary>
    private static float[]? SubtractHourly(float[]? projected, float[]? present)
    {
        if (projected is null || present is null)
        {
            return null;
        }

        // Only the hours both series share, up to one year, are compared.
        var count = Math.Min(Math.Min(projected.Length, present.Length), 8760);
        var change = new float[count];
        for (var hour = 0; hour < count; hour++)
        {
            change[hour] = projected[hour] - present[hour];
        }

        return change;
    }

    /// <summary>
    /// Negative precipitation depths are clamped to 0 before they are placed in the annual series.
    /// </summary>
    private static float[]? ToHourlyPrecipitation(HourlyWeatherData[]? hourlyData) =>
        AnnualWeatherSeries.CreateValues(hourlyData, h => Math.Max(0d, h.LiquidPrecipitationDepth));

    /// <summary>The number of calendar hours in a source weather series.</summary>
    private static int CountCalendarHours(HourlyWeatherData[]? hourlyData)
    {
        // Every hour maps to 1 and the finite entries are counted, so any slot the series fills
        // with NaN or infinity is left out. Null data gives 0.
        var values = AnnualWeatherSeries.CreateValues(hourlyData, _ => 1d);
        return values is null
            ? 0
            : values.Count(float.IsFinite);
    }

    private sealed record UtciExportScenario(bool IncludeSun, bool IncludeWind, string FileNameSuffix, SiteInfoChartKind TemperatureKind, SiteInfoChartKind StressKind);

    /// <summary>
    /// Four combinations of sun exposure and wind exposure. Each maps to its temperature and stress
    /// chart kinds and to a file-name suffix.
    /// </summary>
    private static UtciExportScenario[] GetUtciExportScenarios() =>
    [
        new(IncludeSun: true, IncludeWind: true, "sun-exposed-wind-exposed", SiteInfoChartKind.UtciTemperatureSunWind, SiteInfoChartKind.UtciStressSunWind),
        new(IncludeSun: false, IncludeWind: true, "shaded-wind-exposed", SiteInfoChartKind.UtciTemperatureShadeWind, SiteInfoChartKind.UtciStressShadeWind),
        new(IncludeSun: true, IncludeWind: false, "sun-exposed-wind-sheltered", SiteInfoChartKind.UtciTemperatureSunSheltered, SiteInfoChartKind.UtciStressSunSheltered),
        new(IncludeSun: false, IncludeWind: false, "shaded-wind-sheltered", SiteInfoChartKind.UtciTemperatureShadeSheltered, SiteInfoChartKind.UtciStressShadeSheltered)
    ];

    /// <summary>
    /// A successful calculation wins, falling back per horizon to the snapshot when a calculated
    /// value is null. Otherwise a snapshot value that is not meaningful is replaced by the settings
    /// value when that one is, or by null.
    /// </summary>
    private static SiteInsightsSnapshot? CreateEffectiveSiteInsights(IGlobalSettings globalSettings, SiteInsightsSnapshot? siteInsights)
    {
        var analog2050 = siteInsights?.ClimateAnalog2050;
        var analog2075 = siteInsights?.ClimateAnalog2075;
        if (TryCalculateClimateAnalogs(globalSettings, out var calculated2050, out var calculated2075))
        {
            analog2050 = calculated2050 ?? analog2050;
            analog2075 = calculated2075 ?? analog2075;
        }
        else
        {
            if (!HasMeaningfulClimateAnalogState(analog2050))
                analog2050 = HasMeaningfulClimateAnalogState(globalSettings.ClimateAnalog2050) ? globalSettings.ClimateAnalog2050 : null;
            if (!HasMeaningfulClimateAnalogState(analog2075))
                analog2075 = HasMeaningfulClimateAnalogState(globalSettings.ClimateAnalog2075) ? globalSettings.ClimateAnalog2075 : null;
        }

        // When neither horizon has an analog, the original snapshot, possibly null, is returned.
        // Otherwise a new snapshot is built with defaults: an empty summary, the current time and
        // complete.
        return analog2050 is null && analog2075 is null
            ? siteInsights
            : new SiteInsightsSnapshot(
                siteInsights?.Summary ?? string.Empty,
                analog2050,
                analog2075,
                siteInsights?.GeneratedAtUtc ?? DateTime.UtcNow,
                siteInsights?.IsComplete ?? true);
    }

    private static bool HasProjectionClimateData(IGlobalSettings globalSettings)
    {
        // Both horizons must be non-null and non-empty. One loaded horizon alone counts as a miss.
        return globalSettings.Projection2050Data is { Length: > 0 }
            && globalSettings.Projection2075Data is { Length: > 0 };
    }

    private static InsightWeatherFrame ResolveMicroclimateWeather(IGlobalSettings globalSettings)
    {
        // Uses the same rounding and 2025 to 2075 clamp as the precipitation update, then defers
        // to the overload that takes an explicit year.
        var projectionYear = Math.Clamp((int)Math.Round(globalSettings.ProjectionYear?.CurrentValue ?? 2025d), 2025, 2075);
        return ResolveMicroclimateWeather(globalSettings, projectionYear);
    }
}
