/*
 * Builds the insights flyout panel, exports the site-info charts as PNG files, and resolves the
 * weather to analyse for a projection year. Build assembles a header and a placeholder card and
 * returns the panel at once. It keeps lists of the controls it themes and recolours them on theme
 * changes, and the panel later calls a loader that swaps the placeholder for live content.
 * ExportSiteInfoChartsCore creates fresh chart controls with fixed styling, fills them from the
 * global settings, and writes only the selected kinds to disk. The resolver picks current,
 * baseline, 2050 or 2075 weather, blending linearly between neighbouring frames.
 */
using System.Drawing;
using SkiaSharp;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using syrarix.UI.Core.Controls;

namespace syrarix.UI;

public static partial class InsightsFlyoutUI
{
    /// <summary>
    /// Returns a Flyout that displays aggregated weather insights alongside weather card data.
    /// </summary>
    /// <param name="globalSettings">Global settings containing weather data for analysis</param>
    /// <param name="aiService">AI service used to describe the selected insight group</param>
    /// <returns>A Panel flyout containing weather insights and details</returns>
    public static Panel Build(
        IGlobalSettings globalSettings,
        IAIService aiService,
        IUsageLogger? usageLogger = null,
        Action? onClose = null,
        int initialGroupIndex = 0,
        bool includeDocumentationIds = false)
    {
        // A null logger becomes the shared no-op instance, so later code never needs a null check.
        usageLogger ??= NullUsageLogger.Instance;
        // These lists collect every control whose colours depend on the theme; handleThemeChanged
        // walks them, so a themed control must be added here to be recoloured.
        var themedPanels = new List<Panel>();
        var mutedLabels = new List<Label>();
        var mutedTextBlocks = new List<TextBlock>();
        var themedIcons = new List<Icon>();
        var weatherCharts = new List<WeatherRadial>();
        var heatmapCharts = new List<YearlyHeatmap>();
        var degreeDaysCharts = new List<DegreeDaysChart>();
        var windRoseCharts = new List<WindRoseChart>();
        var worldMaps = new List<WorldMap>();

        // The root panel owns the flyout's lifetime: it ends the theme subscription on dispose and
        // decides when the deferred loader runs.
        var root = new DeferredInsightsFlyoutPanel
        {
            DocumentationModuleSlug = "insights",
            BackgroundColor = StyleManager.GetColor(ColorKey.Surface),
            Padding = new Padding(14),
            Spacing = 12,
            IsScrollable = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            EnableGradientDistortion = false,
        };

        void handleThemeChanged(ColorKey key)
        {
            // Theme events are static and reach every flyout, so a panel that is not under the
            // ThemeManager's control tree ignores them.
            if (!ThemeManager.Instance.IsControlDescendant(root))
                return;

            // Cached renders hold the old colours and are dropped before the controls are
            // recoloured.
            root.InvalidateOffscreenCache();
            root.InvalidateRenderTreeCache(deep: true);

            foreach (var panel in themedPanels)
            {
                panel.BackgroundColor = StyleManager.GetColor(ColorKey.Surface);
            }

            foreach (var label in mutedLabels)
                label.TextColor = SKColors.Gray;

            foreach (var block in mutedTextBlocks)
                block.TextColor = SKColors.Gray;

            foreach (var icon in themedIcons)
                icon.TintColor = SKColors.Gray;

            foreach (var chart in weatherCharts)
                chart.GridColor = new SKColor(226, 170, 0);

            foreach (var chart in heatmapCharts)
            {
                // Only the daily temperature heatmap recomputes its data on a theme change; every
                // other chart is only redrawn.
                if (chart.CurrentMode == YearlyHeatmapMode.DailyTemperature)
                {
                    chart.UpdateHeatmap();
                }
                chart.InvalidateVisual();
            }

            foreach (var chart in degreeDaysCharts)
            {
                chart.InvalidateVisual();
            }

            foreach (var chart in windRoseCharts)
            {
                chart.InvalidateVisual();
            }

            foreach (var chart in worldMaps)
            {
                chart.InvalidateVisual();
            }
        }

        StyleManager.ColorChanged += handleThemeChanged;
        // The handler is removed when the root is disposed; otherwise the static event would keep
        // this panel and its charts reachable.
        root.TrackDispose(() => StyleManager.ColorChanged -= handleThemeChanged);

        // The group index is clamped to the five groups 0–4, so an initialGroupIndex of 7 opens
        // group 4 and -1 opens group 0.
        var groupBinding = new NumericalBinding
        {
            CurrentValue = Math.Clamp(initialGroupIndex, 0, 4),
            MinValue = 0,
            MaxValue = 4,
        };
        // When the settings hold no unit binding, a local metric binding is used; its changes are
        // not stored back into globalSettings.
        var imperialUnits = globalSettings.InsightsUseImperialUnits ?? new BooleanBinding { Active = false };
        // The menu icons go into themedIcons, so they follow theme changes like the header's
        // icons.
        var groupMenu = CreateInsightGroupMenu(groupBinding, themedIcons, includeDocumentationIds);

        root.AddChild(BuildHeader(
            globalSettings,
            onClose,
            mutedLabels,
            themedIcons,
            groupMenu,
            imperialUnits,
            includeDocumentationIds));

        // This placeholder stays visible until LoadDeferredContentAsync hides it.
        var loadingDetailsCard = CreateThemedCard(
            themedPanels,
            "Preparing Details",
            new TextBlock("Detailed charts and climate analogs will load after the panel finishes opening.")
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                LineHeightMultiplier = 1.3f,
            });
        root.AddChild(loadingDetailsCard);

        // Rebuilding only drops the root's cached renders, so the next frame redraws with the
        // current group and unit selection.
        void RebuildContent()
        {
            root.InvalidateOffscreenCache();
            root.InvalidateRenderTreeCache(deep: true);
        }

        async Task LoadDeferredContentAsync()
        {
            // Yielding first lets the caller finish opening the panel before the heavier content
            // work runs.
            await Task.Yield();
            AnimateDeferredLayoutChange();
            loadingDetailsCard.IsVisible = false;

            // The subscriptions start only after loading, so group or unit changes made earlier
            // cause no rebuild.
            groupBinding.Change.Subscribe(_ => RebuildContent());
            imperialUnits.Change.Subscribe(_ => RebuildContent());
            AnimateDeferredLayoutChange();
            RebuildContent();
        }

        // The root decides when to run the loader; the returned task is discarded, so nothing
        // waits for it.
        root.SetDetailsLoader(() => { _ = LoadDeferredContentAsync(); });

        return root;
    }

    /// <summary>
    /// Returns how many PNG files were written. Titles and numbered file names are on, and imperial
    /// units follow the settings flag, which counts as off when the binding is null.
    /// </summary>
    public static int ExportSiteInfoCharts(
        IGlobalSettings globalSettings,
        SiteInsightsSnapshot siteInsights,
        string outputDirectory,
        IEnumerable<SiteInfoChartKind>? selectedChartKinds = null,
        bool transparentBackground = false)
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
            useImperialUnits: globalSettings.InsightsUseImperialUnits?.Active == true).Count;
    }

    /// <summary>
    /// Report variant: no titles, plain file names, compact styling and always metric units. The
    /// result maps each exported kind to its file path.
    /// </summary>
    public static IReadOnlyDictionary<SiteInfoChartKind, string> ExportSiteInfoChartsForReport(
        IGlobalSettings globalSettings,
        SiteInsightsSnapshot siteInsights,
        string outputDirectory,
        IEnumerable<SiteInfoChartKind> selectedChartKinds,
        bool transparentBackground = false)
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
            useImperialUnits: false);
    }

    static Dictionary<SiteInfoChartKind, string> ExportSiteInfoChartsCore(
        IGlobalSettings globalSettings,
        SiteInsightsSnapshot siteInsights,
        string outputDirectory,
        IEnumerable<SiteInfoChartKind>? selectedChartKinds,
        bool transparentBackground,
        bool includeTitle,
        bool indexedFileNames,
        bool compactReportCharts,
        bool useImperialUnits)
    {
        // A blank or whitespace-only directory fails before any directory or file is created.
        if (string.IsNullOrWhiteSpace(outputDirectory))
            throw new ArgumentException("Output directory is required.", nameof(outputDirectory));

        // CreateDirectory also creates missing parent folders and does nothing if the folder
        // already exists.
        Directory.CreateDirectory(outputDirectory);
        // A null selection means every kind in SiteInfoChartKinds.All; an empty sequence exports
        // nothing.
        var selectedCharts = selectedChartKinds == null
            ? new HashSet<SiteInfoChartKind>(SiteInfoChartKinds.All)
            : new HashSet<SiteInfoChartKind>(selectedChartKinds);
        int index = 1;
        var exportedPaths = new Dictionary<SiteInfoChartKind, string>();
        // The counter only advances when a file name is requested, which happens after the
        // selection check, so numbers stay consecutive over exported files. With only the sun
        // heatmap and degree days selected, the files are 01-sun-hours-heatmap.png and
        // 02-heating-and-cooling-degree-days.png.
        string NextFileName(string name) => indexedFileNames
            ? $"{index++:00}-{name}.png"
            : $"{name}.png";

        // Every chart is built and filled whether or not it is selected; this guard only skips the
        // render and file write.
        void Export(SiteInfoChartKind kind, Control chart, string name, int width, int height)
        {
            if (!selectedCharts.Contains(kind))
                return;

            string outputPath = Path.Combine(outputDirectory, NextFileName(name));
            SaveChartAsPng(
                chart,
                outputPath,
                width: width,
                height: height,
                scale: 2f,
                transparentBackground: transparentBackground,
                title: includeTitle ? GetExportTitle(kind, useImperialUnits) : null);
            // The dictionary is keyed by kind, so a second export of the same kind would replace
            // the earlier path.
            exportedPaths[kind] = outputPath;
        }

        // The combined radial hides precipitation in compact report mode, where the separate
        // precipitation radial below covers it.
        var weatherRadial = new WeatherRadial
        {
            Padding = new Padding(20, 10, 20, 10),
            GridColor = SKColors.Black,
            VisualWeightScale = 3.0f,
            ShowPrecipitation = !compactReportCharts,
            UseImperialUnits = useImperialUnits,
        };
        // Missing daily weather becomes an empty array, so the chart is still rendered, just
        // without data.
        weatherRadial.SetData(globalSettings.WeatherData ?? Array.Empty<DailyWeather>());
        Export(SiteInfoChartKind.WeatherRadial, weatherRadial, "temperature-and-precipitation-radial-chart", 1440, 1180);

        var precipRadial = new WeatherRadial
        {
            Padding = new Padding(20, 10, 20, 10),
            GridColor = SKColors.Black,
            VisualizationMode = WeatherRadialMode.PrecipitationOnly,
            UseImperialUnits = useImperialUnits,
        };
        precipRadial.SetData(globalSettings.WeatherData ?? Array.Empty<DailyWeather>());
        Export(SiteInfoChartKind.PrecipitationRadial, precipRadial, "precipitation-radial-chart", 1440, 1180);

        // Each property picks report styling or default styling; the land fill is the same grey in
        // both modes.
        var worldMap = new WorldMap
        {
            Padding = compactReportCharts ? new Padding(0) : new Padding(24, 16),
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
            UseClimateAnalogReportStyle = compactReportCharts,
        };
        // Pins come from the effective insights, which may hold freshly calculated analogs instead
        // of the snapshot's.
        SiteInsightsSnapshot exportInsights = CreateEffectiveSiteInsights(globalSettings, siteInsights);
        worldMap.SetPins(BuildClimateAnalogPins(globalSettings, exportInsights, compactReportCharts));
        // Report maps keep the 297 to 210 aspect at 1440 px wide: 1440 × 210 = 302400, divided by
        // 297 gives 1018.18, rounded to 1018 px; other exports use 720 px.
        int climateMapExportHeight = compactReportCharts
            ? (int)Math.Round(1440 * 210 / 297d)
            : 720;
        if (compactReportCharts)
        {
            // One report unit is 1440 / 297 ≈ 4.848 px, so the callout limit is about 533 px and
            // the viewport spans about 664–1149 px horizontally and 291–727 px vertically.
            float reportUnitScale = 1440f / 297f;
            worldMap.ReportCalloutMinX = 110f * reportUnitScale;
            var reportMapViewport = new RectangleF(
                137f * reportUnitScale,
                60f * reportUnitScale,
                100f * reportUnitScale,
                90f * reportUnitScale);
            worldMap.ZoomToFitPinsInDrawRect(
                reportMapViewport,
                new SizeF(1440, climateMapExportHeight),
                1d);
        }
        else
        {
            // Outside report mode, the map fits all pins and then zooms out by
            // ClimateAnalogMapZoomOutFactor.
            worldMap.ZoomToFitPins(ClimateAnalogMapZoomOutFactor);
        }
        Export(SiteInfoChartKind.ClimateAnalogMap, worldMap, "climate-analog-map", 1440, climateMapExportHeight);

        var sunHeatmap = CreateExportHeatmap(YearlyHeatmapMode.DailySunHours, useImperialUnits);
        var windHeatmap = CreateExportHeatmap(YearlyHeatmapMode.DailyWindVelocity, useImperialUnits);
        var humidityHeatmap = CreateExportHeatmap(YearlyHeatmapMode.DailyHumidity, useImperialUnits);
        var temperatureHeatmap = CreateExportHeatmap(YearlyHeatmapMode.DailyTemperature, useImperialUnits);
        var utciHeatmap = CreateExportHeatmap(YearlyHeatmapMode.UTCI, useImperialUnits);
        var precipitationHeatmap = CreateExportHeatmap(YearlyHeatmapMode.DailyPrecipitation, useImperialUnits);
        var windDirectionHeatmap = CreateExportHeatmap(YearlyHeatmapMode.DailyWindDirection, useImperialUnits);
        // One call fills all seven shared heatmaps before any is exported; allNight, sun and wind
        // are all on for this set.
        UpdateHeatmapData(
            globalSettings,
            sunHeatmap,
            windHeatmap,
            windDirectionHeatmap,
            temperatureHeatmap,
            utciHeatmap,
            precipitationHeatmap,
            humidityHeatmap,
            allNight: true,
            includeSun: true,
            includeWind: true);
        Export(SiteInfoChartKind.HumidityHeatmap, humidityHeatmap, "relative-humidity-heatmap", 1440, SiteInfoExportHeatmapHeight);
        Export(SiteInfoChartKind.SunHeatmap, sunHeatmap, "sun-hours-heatmap", 1440, SiteInfoExportHeatmapHeight);

        // The yearly rose uses one column with taller cells; the seasonal and time-of-day roses
        // use two columns with 390 px cells.
        var yearWindRose = CreateExportWindRoseChart(1, 460, useImperialUnits);
        var seasonalWindRose = CreateExportWindRoseChart(2, 390, useImperialUnits);
        var dayNightWindRose = CreateExportWindRoseChart(2, 390, useImperialUnits);
        UpdateWindRoseData(globalSettings, yearWindRose, seasonalWindRose, dayNightWindRose);
        Export(SiteInfoChartKind.YearlyWindRose, yearWindRose, "wind-rose-year", 1440, 540);
        Export(SiteInfoChartKind.SeasonalWindRoses, seasonalWindRose, "wind-rose-seasons", 1440, 880);
        Export(SiteInfoChartKind.DayNightWindRoses, dayNightWindRose, "wind-rose-time-of-day", 1440, 880);
        Export(SiteInfoChartKind.WindHeatmap, windHeatmap, "wind-velocity-heatmap", 1440, SiteInfoExportHeatmapHeight);
        Export(SiteInfoChartKind.WindDirectionHeatmap, windDirectionHeatmap, "wind-direction-heatmap", 1440, SiteInfoExportHeatmapHeight);

        // Each of the four sun and wind combinations gets its own heatmap pair. The stress
        // heatmap's legend is hidden in report mode, where it also uses the shorter report height.
        foreach (var scenario in GetUtciExportScenarios())
        {
            var scenarioTemperatureHeatmap = CreateExportHeatmap(YearlyHeatmapMode.DailyTemperature, useImperialUnits);
            var scenarioUtciStressHeatmap = CreateExportHeatmap(
                YearlyHeatmapMode.UTCI,
                useImperialUnits,
                !compactReportCharts);
            SetUtciHeatmapData(globalSettings, scenarioTemperatureHeatmap, scenarioUtciStressHeatmap, scenario.IncludeSun, scenario.IncludeWind);
            Export(scenario.TemperatureKind, scenarioTemperatureHeatmap, $"utci-temperature-{scenario.FileNameSuffix}", 1440, SiteInfoExportHeatmapHeight);
            Export(
                scenario.StressKind,
                scenarioUtciStressHeatmap,
                $"utci-thermal-stress-{scenario.FileNameSuffix}",
                1440,
                compactReportCharts ? ReportUtciStressHeatmapHeight : SiteInfoExportHeatmapHeight);
        }

        // Degree days use fixed thresholds of 10 and 18 instead of the user's bindings, and no
        // animation, so the chart is final when it is rendered.
        var degreeDaysChart = CreateExportDegreeDaysChart(useImperialUnits);
        UpdateDegreeDaysChart(
            globalSettings,
            degreeDaysChart,
            new NumericalBinding { CurrentValue = 10 },
            new NumericalBinding { CurrentValue = 18 },
            animate: false);
        Export(SiteInfoChartKind.DegreeDays, degreeDaysChart, "heating-and-cooling-degree-days", 1440, 560);
        Export(SiteInfoChartKind.PrecipitationHeatmap, precipitationHeatmap, "precipitation-heatmap", 1440, SiteInfoExportHeatmapHeight);

        // Only kinds that passed the selection check appear in the result.
        return exportedPaths;
    }

    /// <summary>
    /// CreateHeatmap gets a throwaway list, so export heatmaps are never tracked by a flyout's
    /// theme handler; animation is off so the render shows final values.
    /// </summary>
    static YearlyHeatmap CreateExportHeatmap(YearlyHeatmapMode mode, bool useImperialUnits, bool showLegend = true)
    {
        var heatmap = CreateHeatmap(mode, new List<YearlyHeatmap>());
        heatmap.AnimateDataChanges = false;
        heatmap.LabelColor = new SKColor(80, 80, 80);
        heatmap.PreferredHeight = 600;
        heatmap.ShowLegend = showLegend;
        heatmap.UseImperialUnits = useImperialUnits;
        return heatmap;
    }

    /// <summary>
    /// The black text override keeps labels readable on the exported background whatever the active
    /// theme is.
    /// </summary>
    static WindRoseChart CreateExportWindRoseChart(int preferredColumns, float plotCellHeight, bool useImperialUnits)
    {
        var windRoseChart = CreateWindRoseChart(new List<WindRoseChart>(), preferredColumns, plotCellHeight);
        windRoseChart.LabelColor = new SKColor(80, 80, 80);
        windRoseChart.ThemeTextColorOverride = SKColors.Black;
        windRoseChart.UseImperialUnits = useImperialUnits;
        return windRoseChart;
    }

    static DegreeDaysChart CreateExportDegreeDaysChart(bool useImperialUnits)
    {
        var chart = CreateDegreeDaysChart(new List<DegreeDaysChart>());
        chart.LabelColor = new SKColor(80, 80, 80);
        chart.UseImperialUnits = useImperialUnits;
        return chart;
    }

    /// <summary>
    /// Uses the current hourly data, not a projection-year frame.
    /// </summary>
    static void SetUtciHeatmapData(
        IGlobalSettings globalSettings,
        YearlyHeatmap utciTemperatureHeatmap,
        YearlyHeatmap utciStressHeatmap,
        bool includeSun,
        bool includeWind)
    {
        var hourlyData = globalSettings.HourlyWeatherData;
        UpdateUtciHeatmapData(hourlyData, utciTemperatureHeatmap, utciStressHeatmap, includeSun, includeWind);
    }

    /// <summary>
    /// Returns the computed UTCI values together with the hour indices marked as minima and maxima,
    /// so callers can reuse them without recomputing.
    /// </summary>
    static (float[]? Values, int[] MinimumIndices, int[] MaximumIndices) UpdateUtciHeatmapData(
        HourlyWeatherData[]? hourlyData,
        YearlyHeatmap utciTemperatureHeatmap,
        YearlyHeatmap utciStressHeatmap,
        bool includeSun,
        bool includeWind)
    {
        // A full year needs 8760 hourly records (365 × 24). With fewer or none, both heatmaps and
        // their markers are cleared and the caller gets null values with empty index arrays.
        if (hourlyData == null || hourlyData.Length < 8760)
        {
            utciTemperatureHeatmap.SetData(null);
            utciStressHeatmap.SetData(null);
            utciTemperatureHeatmap.SetExtremaMarkers(null, null);
            utciStressHeatmap.SetExtremaMarkers(null, null);
            return (null, Array.Empty<int>(), Array.Empty<int>());
        }

        // Records past the first 8760 are ignored, so a 366-day year loses its last day.
        var values = new float[8760];
        for (int i = 0; i < 8760 && i < hourlyData.Length; i++)
            values[i] = UtciWeatherEvaluator.CalculateValue(hourlyData[i], includeSun, includeWind);

        // Both heatmaps receive the same array and markers, so the temperature and stress views
        // mark the same hours.
        var (minimumIndices, maximumIndices) = GetExtremaMarkerIndices(values);
        utciTemperatureHeatmap.SetData(values);
        utciStressHeatmap.SetData(values);
        utciTemperatureHeatmap.SetExtremaMarkers(minimumIndices, maximumIndices);
        utciStressHeatmap.SetExtremaMarkers(minimumIndices, maximumIndices);
        return (values, minimumIndices, maximumIndices);
    }

    /// <summary>
    /// Each scenario holds sun exposure, wind exposure, a file-name suffix, and the temperature and
    /// stress kinds it exports, in that order.
    /// </summary>
    static UtciExportScenario[] GetUtciExportScenarios()
    {
        return new[]
        {
            new UtciExportScenario(
                true,
                true,
                "sun-exposed-wind-exposed",
                SiteInfoChartKind.SunExposedWindExposedUtciTemperatureHeatmap,
                SiteInfoChartKind.SunExposedWindExposedUtciThermalStressHeatmap),
            new UtciExportScenario(
                false,
                true,
                "shaded-wind-exposed",
                SiteInfoChartKind.ShadedWindExposedUtciTemperatureHeatmap,
                SiteInfoChartKind.ShadedWindExposedUtciThermalStressHeatmap),
            new UtciExportScenario(
                true,
                false,
                "sun-exposed-wind-sheltered",
                SiteInfoChartKind.SunExposedWindShelteredUtciTemperatureHeatmap,
                SiteInfoChartKind.SunExposedWindShelteredUtciThermalStressHeatmap),
            new UtciExportScenario(
                false,
                false,
                "shaded-wind-sheltered",
                SiteInfoChartKind.ShadedWindShelteredUtciTemperatureHeatmap,
                SiteInfoChartKind.ShadedWindShelteredUtciThermalStressHeatmap),
        };
    }

    private const int WindRoseSectorCount = 8;
    private const float WindRoseCalmThreshold = 0.5f;
    /// <summary>
    /// Default pixel height for exported heatmaps; report UTCI stress heatmaps use the shorter
    /// height below.
    /// </summary>
    private const int SiteInfoExportHeatmapHeight = 600;
    private const int ReportUtciStressHeatmapHeight = 218;
    private const float SiteInfoExportTitleHeight = 46;
    /// <summary>
    /// Conversion factors for wind speed (m/s to mph) and precipitation (mm to inches).
    /// </summary>
    private const double MetersPerSecondToMilesPerHour = 2.2369362920544;
    private const double MillimetersToInches = 0.0393700787;
    private const double ClimateAnalogMapZoomOutFactor = 1.5;
    private const float UtciScenarioLabelWidth = 42;

    /// <summary>
    /// Starts from the snapshot's analogs. A successful fresh calculation replaces each year's
    /// analog only where it produced one; otherwise the settings' stored analog is used only when
    /// the snapshot's one is not meaningful.
    /// </summary>
    static SiteInsightsSnapshot CreateEffectiveSiteInsights(IGlobalSettings globalSettings, SiteInsightsSnapshot? siteInsights)
    {
        ClimateAnalogResult? climateAnalog2050 = siteInsights?.ClimateAnalog2050;
        ClimateAnalogResult? climateAnalog2075 = siteInsights?.ClimateAnalog2075;
        if (TryCalculateClimateAnalogs(globalSettings, out ClimateAnalogResult? calculated2050, out ClimateAnalogResult? calculated2075))
        {
            climateAnalog2050 = calculated2050 ?? climateAnalog2050;
            climateAnalog2075 = calculated2075 ?? climateAnalog2075;
        }
        else
        {
            if (!HasMeaningfulClimateAnalogState(climateAnalog2050))
                climateAnalog2050 = HasMeaningfulClimateAnalogState(globalSettings.ClimateAnalog2050) ? globalSettings.ClimateAnalog2050 : null;
            if (!HasMeaningfulClimateAnalogState(climateAnalog2075))
                climateAnalog2075 = HasMeaningfulClimateAnalogState(globalSettings.ClimateAnalog2075) ? globalSettings.ClimateAnalog2075 : null;
        }

        // With neither analog available, the original snapshot is returned unchanged.
        if (climateAnalog2050 == null && climateAnalog2075 == null)
            return siteInsights!;

        // Summary, timestamp and completeness carry over; without a snapshot they default to an
        // empty summary, the current UTC time and complete.
        return new SiteInsightsSnapshot(
            siteInsights?.Summary ?? string.Empty,
            climateAnalog2050,
            climateAnalog2075,
            siteInsights?.GeneratedAtUtc ?? DateTime.UtcNow,
            siteInsights?.IsComplete ?? true);
    }

    /// <summary>
    /// Only the daily projection arrays are checked; hourly projection data may still be absent.
    /// </summary>
    static bool HasProjectionClimateData(IGlobalSettings globalSettings)
    {
        return globalSettings.Projection2050Data is { Length: > 0 } &&
            globalSettings.Projection2075Data is { Length: > 0 };
    }

    /// <summary>
    /// A null projection year counts as 2025; otherwise it is rounded and clamped, so 2030.6
    /// becomes 2031 and 2100 becomes 2075.
    /// </summary>
    static InsightWeatherFrame ResolveMicroclimateWeather(IGlobalSettings globalSettings)
    {
        int year = Math.Clamp((int)Math.Round(globalSettings.ProjectionYear?.CurrentValue ?? 2025d), 2025, 2075);
        return ResolveMicroclimateWeather(globalSettings, year);
    }

    static InsightWeatherFrame ResolveMicroclimateWeather(IGlobalSettings globalSettings, int year)
    {
        var selectedFrame = new InsightWeatherFrame(globalSettings.WeatherData, globalSettings.HourlyWeatherData);

        // Projection data is used only when both years exist and were produced for the currently
        // selected scenario; otherwise the current weather is returned.
        if (!HasProjectionClimateData(globalSettings) || !ProjectionScenarioDataMatchesSelection(globalSettings))
        {
            return selectedFrame;
        }

        // Clamped again because the overload with a year can be called directly; 2025 or earlier
        // means current weather.
        year = Math.Clamp(year, 2025, 2075);
        if (year <= 2025)
        {
            return selectedFrame;
        }

        // The baseline uses dedicated baseline data where present and falls back to the current
        // weather.
        var baselineFrame = new InsightWeatherFrame(
            PreferWeather(globalSettings.ProjectionBaselineData, globalSettings.WeatherData),
            PreferWeather(globalSettings.ProjectionBaselineHourlyData, globalSettings.HourlyWeatherData));
        var projection2050Frame = new InsightWeatherFrame(globalSettings.Projection2050Data, globalSettings.Projection2050HourlyData);
        var projection2075Frame = new InsightWeatherFrame(globalSettings.Projection2075Data, globalSettings.Projection2075HourlyData);

        // 2026–2050 blends baseline toward 2050, so 2035 uses (2035 − 2025) / 25 = 0.4. Without a
        // 2050 frame the current weather is returned, and without a baseline the 2050 frame is
        // used as is.
        if (year <= 2050)
        {
            if (!HasWeatherFrame(projection2050Frame))
                return selectedFrame;

            if (year == 2050)
                return projection2050Frame;

            return HasWeatherFrame(baselineFrame)
                ? InterpolateWeatherFrame(baselineFrame, projection2050Frame, (year - 2025) / 25.0)
                : projection2050Frame;
        }

        // 2051–2074 blends 2050 toward 2075, so 2060 uses (2060 − 2050) / 25 = 0.4. A missing 2075
        // frame falls back to 2050, then to current weather.
        if (!HasWeatherFrame(projection2075Frame))
            return HasWeatherFrame(projection2050Frame) ? projection2050Frame : selectedFrame;

        if (year >= 2075)
            return projection2075Frame;

        return HasWeatherFrame(projection2050Frame)
            ? InterpolateWeatherFrame(projection2050Frame, projection2075Frame, (year - 2050) / 25.0)
            : projection2075Frame;
    }

    /// <summary>
    /// A null scenario binding counts as index 1; IDs are compared ignoring case after mapping both
    /// sides through ClimateProjectionScenarios.
    /// </summary>
    static bool ProjectionScenarioDataMatchesSelection(IGlobalSettings globalSettings)
    {
        var selectedScenario = ClimateProjectionScenarios.ClampIndex((int)Math.Round(globalSettings.ProjectionScenario?.CurrentValue ?? 1d));
        var sourceScenario = ClimateProjectionScenarios.GetIndex(globalSettings.ProjectionScenarioDataId);
        return string.Equals(
            ClimateProjectionScenarios.GetId(sourceScenario),
            ClimateProjectionScenarios.GetId(selectedScenario),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An empty preferred array counts as absent, so the fallback is returned.
    /// </summary>
    static T[]? PreferWeather<T>(T[]? preferred, T[]? fallback)
    {
        return preferred is { Length: > 0 } ? preferred : fallback;
    }

    /// <summary>
    /// A frame counts when either its daily or its hourly series has data.
    /// </summary>
    static bool HasWeatherFrame(InsightWeatherFrame frame)
    {
        return frame.Daily is { Length: > 0 } || frame.Hourly is { Length: > 0 };
    }

    /// <summary>
    /// Amount is clamped to 0–1, so no call can extrapolate past either frame.
    /// </summary>
    static InsightWeatherFrame InterpolateWeatherFrame(InsightWeatherFrame from, InsightWeatherFrame to, double amount)
    {
        amount = Math.Clamp(amount, 0d, 1d);
        return new InsightWeatherFrame(
            InterpolateDailyWeather(from.Daily, to.Daily, amount),
            InterpolateHourlyWeather(from.Hourly, to.Hourly, amount));
    }

    /// <summary>
    /// When one side is missing, the other array is returned as is, not copied. The result is as
    /// long as the shorter input, so 365 and 366 days give 365.
    /// </summary>
    static DailyWeather[]? InterpolateDailyWeather(DailyWeather[]? from, DailyWeather[]? to, double amount)
    {
        if (from == null || from.Length == 0)
            return to != null && to.Length > 0 ? to : null;
        if (to == null || to.Length == 0)
            return from;

        int count = Math.Min(from.Length, to.Length);
        var result = new DailyWeather[count];
        for (int i = 0; i < count; i++)
        {
            DailyWeather source = from[i];
            DailyWeather target = to[i];
            // The date comes from the source unless it is default. Numeric fields are blended with
            // Lerp, and wind direction goes through LerpAngleDegrees instead.
            result[i] = new DailyWeather
            {
                Date = source.Date != default ? source.Date : target.Date,
                MinTemp = Lerp(source.MinTemp, target.MinTemp, amount),
                MaxTemp = Lerp(source.MaxTemp, target.MaxTemp, amount),
                AvgTemp = Lerp(source.AvgTemp, target.AvgTemp, amount),
                Precipitation = Lerp(source.Precipitation, target.Precipitation, amount),
                MinWindSpeed = Lerp(source.MinWindSpeed, target.MinWindSpeed, amount),
                MaxWindSpeed = Lerp(source.MaxWindSpeed, target.MaxWindSpeed, amount),
                AvgWindSpeed = Lerp(source.AvgWindSpeed, target.AvgWindSpeed, amount),
                PredominantWindDirection = LerpAngleDegrees(source.PredominantWindDirection, target.PredominantWindDirection, amount)
            };
        }

        return result;
    }

    /// <summary>
    /// Same missing-side and shorter-length rules as the daily version, with each record blended by
    /// the per-record overload.
    /// </summary>
    static HourlyWeatherData[]? InterpolateHourlyWeather(HourlyWeatherData[]? from, HourlyWeatherData[]? to, double amount)
    {
        if (from == null || from.Length == 0)
            return to != null && to.Length > 0 ? to : null;
        if (to == null || to.Length == 0)
            return from;

        int count = Math.Min(from.Length, to.Length);
        var result = new HourlyWeatherData[count];
        for (int i = 0; i < count; i++)
            result[i] = InterpolateHourlyWeather(from[i], to[i], amount);

        return result;
    }
}
