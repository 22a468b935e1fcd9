using System;
using System.Collections.Generic;
using System.Linq;
using syrarix.Core.Weather;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using syrarix.UI.Core.Controls;
using SkiaSharp;

namespace syrarix.UI;

/// <summary>
/// The details section of the insights screen: the state it is built from and the builders and
/// climate lookups it shares with the export.
/// </summary>
public static partial class InsightsUI
{
    /// <summary>The groups of the insights menu, in menu order.</summary>
    private enum InsightsTab
    {
        Start,
        Sunlight,
        Wind,
        Microclimate,
        Stormwater
    }

    /// <summary>What the details of one insights panel are built from.</summary>
    private sealed partial class InsightsContext
    {
        internal IGlobalSettings globalSettings;
        internal IAIService aiService;
        internal NumericalBinding groupBinding;
        internal bool includeDocumentationIds;
        internal List<Panel> themedPanels;
        internal List<Label> mutedLabels;
        internal List<TextBlock> mutedTextBlocks;
        internal List<Icon> themedIcons;
        internal List<WeatherRadial> weatherCharts;
        internal List<YearlyHeatmap> heatmapCharts;
        internal List<DegreeDaysChart> degreeDaysCharts;
        internal List<WindRoseChart> windRoseCharts;
        internal List<WorldMap> worldMaps;
        internal InsightsContentPanel root;
        internal StackPanel loadingDetailsCard;
    }

    /// <summary>
    /// Builds the details into the panel once its data is loaded; the context follows theme
    /// changes until the panel is disposed.
    /// </summary>
    private static void PopulateDetailsContent(
        IGlobalSettings globalSettings,
        IAIService aiService,
        NumericalBinding groupBinding,
        bool includeDocumentationIds,
        List<Panel> themedPanels,
        List<Label> mutedLabels,
        List<TextBlock> mutedTextBlocks,
        List<Icon> themedIcons,
        List<WeatherRadial> weatherCharts,
        List<YearlyHeatmap> heatmapCharts,
        List<DegreeDaysChart> degreeDaysCharts,
        List<WindRoseChart> windRoseCharts,
        List<WorldMap> worldMaps,
        InsightsContentPanel root,
        StackPanel loadingDetailsCard)
    {
        var context = new InsightsContext
        {
            globalSettings = globalSettings,
            aiService = aiService,
            groupBinding = groupBinding,
            includeDocumentationIds = includeDocumentationIds,
            themedPanels = themedPanels,
            mutedLabels = mutedLabels,
            mutedTextBlocks = mutedTextBlocks,
            themedIcons = themedIcons,
            weatherCharts = weatherCharts,
            heatmapCharts = heatmapCharts,
            degreeDaysCharts = degreeDaysCharts,
            windRoseCharts = windRoseCharts,
            worldMaps = worldMaps,
            root = root,
            loadingDetailsCard = loadingDetailsCard
        };
        StyleManager.ColorChanged += context.OnStyleColorChanged;
        root.TrackDispose(context.DetachStyleChangedHandler);
        context.BuildInsightDetails();
    }

    /// <summary>Imperial when the document's length unit is an imperial one.</summary>
    private static bool UseImperialUnits(IGlobalSettings globalSettings) =>
        Units.IsImperialLength(globalSettings.UnitSystem.Unit);

    /// <summary>
    /// Meteorological seasons: winter is December to February in the north and June to August in
    /// the south, listed in calendar order from the season's first month.
    /// </summary>
    private static int[] GetSeasonMonths(string season, bool isSouthernHemisphere)
    {
        int first = season switch
        {
            "Spring" => 3,
            "Summer" => 6,
            "Autumn" => 9,
            _ => 12
        };
        if (isSouthernHemisphere)
            first = (first + 5) % 12 + 1;
        return [first, first % 12 + 1, (first + 1) % 12 + 1];
    }

    private static TextBlock CreateBodyText(string text) =>
        new(text)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            LineHeightMultiplier = 1.3f
        };

    private static YearlyHeatmap CreateHeatmap(YearlyHeatmapMode mode, List<YearlyHeatmap> heatmapCharts)
    {
        var heatmap = new YearlyHeatmap
        {
            VisualizationMode = mode,
            LabelColor = HeatmapLabelColor(),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        heatmapCharts.Add(heatmap);
        return heatmap;
    }

    private static DegreeDaysChart CreateDegreeDaysChart(List<DegreeDaysChart> degreeDaysCharts)
    {
        var chart = new DegreeDaysChart
        {
            LabelColor = HeatmapLabelColor(),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        degreeDaysCharts.Add(chart);
        return chart;
    }

    private static ResponsivePanel CreateDegreeDaysControls(NumericalBinding heatingSetpoint, NumericalBinding coolingSetpoint, bool includeDocumentationIds)
    {
        var row = new EqualHeightResponsivePanel
        {
            MinChildWidth = 260,
            Spacing = 12f,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        row.AddChild(CreateDegreeDaySetpointSlider("Heating balance point", heatingSetpoint, includeDocumentationIds ? "insights.degree-days.heating" : null));
        row.AddChild(CreateDegreeDaySetpointSlider("Cooling balance point", coolingSetpoint, includeDocumentationIds ? "insights.degree-days.cooling" : null));
        return row;
    }

    /// <summary>The projection year slider beside the scenario drop-down.</summary>
    private static ResponsivePanel CreateClimateProjectionControls(NumericalBinding projectionYear, NumericalBinding projectionScenario,
        bool includeDocumentationIds, out TextDropDown scenarioDropDown)
    {
        var row = new EqualHeightResponsivePanel
        {
            MinChildWidth = 260,
            Spacing = 12f,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var yearRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4f,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DocumentationId = includeDocumentationIds ? "insights.settings.year" : null
        };
        yearRow.AddChild(new Label("Year")
        {
            FixedWidth = InsightsControlLabelWidth,
            Font = LabelFont.Small,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        });
        yearRow.AddChild(new Slider(projectionYear)
        {
            FixedHeight = Settings.SliderHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            AutoAdjustIncrement = false,
            Increment = 1,
            DecimalPlaces = 0
        });
        row.AddChild(yearRow);
        row.AddChild(CreateProjectionScenarioDropDown(projectionScenario, includeDocumentationIds, out scenarioDropDown));
        return row;
    }

    /// <summary>A real analog city; a no-analog result only names the closest city.</summary>
    private static bool IsDisplayableClimateAnalog(ClimateAnalogResult? analog) =>
        analog is { NoAnalogExists: false } && !string.IsNullOrWhiteSpace(analog.CityName);

    /// <summary>A result that says something: a city, or that no analog exists.</summary>
    private static bool HasMeaningfulClimateAnalogState(ClimateAnalogResult? analog) =>
        analog is not null && (analog.NoAnalogExists || !string.IsNullOrWhiteSpace(analog.CityName));

    /// <summary>
    /// Matches the 2050 and 2075 projections against the city climate normals, as the site
    /// insight service does; false when the projections are missing, belong to another scenario
    /// or the normals cannot be loaded.
    /// </summary>
    private static bool TryCalculateClimateAnalogs(IGlobalSettings globalSettings, out ClimateAnalogResult? analog2050, out ClimateAnalogResult? analog2075)
    {
        analog2050 = null;
        analog2075 = null;
        if (!HasProjectionClimateData(globalSettings) || !ProjectionScenarioDataMatchesSelection(globalSettings))
            return false;

        var matcher = ClimateAnalogMatcher.TryLoadEmbedded();
        if (matcher is null)
            return false;

        analog2050 = matcher.FindAnalog(globalSettings.Latitude, globalSettings.Longitude, globalSettings.Projection2050Data, excludeCityName: null);
        analog2075 = matcher.FindAnalog(globalSettings.Latitude, globalSettings.Longitude, globalSettings.Projection2075Data,
            excludeCityName: analog2050 is { NoAnalogExists: false } ? analog2050.CityName : null);
        return true;
    }

    /// <summary>
    /// The site first, then the 2050 and 2075 analogs, so the map's arrows run from the site
    /// through the years. With selectedOnly only real analogs get a pin; otherwise the closest
    /// city of a no-analog result is pinned too.
    /// </summary>
    private static MapPin[] BuildClimateAnalogPins(IGlobalSettings globalSettings, SiteInsightsSnapshot? snapshot, bool selectedOnly)
    {
        var pins = new List<MapPin>
        {
            new()
            {
                Latitude = globalSettings.Latitude,
                Longitude = globalSettings.Longitude,
                Shape = MapPinShape.Circle,
                Label = globalSettings.LocationPlaceName?.Text
            }
        };
        AddAnalog(snapshot?.ClimateAnalog2050, "2050");
        AddAnalog(snapshot?.ClimateAnalog2075, "2075");
        return pins.ToArray();

        void AddAnalog(ClimateAnalogResult? analog, string year)
        {
            if (!IsDisplayableClimateAnalog(analog) && (selectedOnly || string.IsNullOrWhiteSpace(analog?.CityName)))
                return;
            pins.Add(new MapPin
            {
                Latitude = analog!.Latitude,
                Longitude = analog.Longitude,
                Shape = MapPinShape.Diamond,
                Label = analog.CityName,
                BadgeText = year
            });
        }
    }

    /// <summary>
    /// The weather of a projection year: the selected weather up to 2025, then the baseline
    /// blended towards the 2050 projection, and 2050 towards 2075. Projections of another
    /// scenario than the selected one are not used.
    /// </summary>
    private static InsightWeatherFrame ResolveMicroclimateWeather(IGlobalSettings globalSettings, int year)
    {
        var selected = new InsightWeatherFrame(globalSettings.WeatherData, globalSettings.HourlyWeatherData);
        year = Math.Clamp(year, 2025, 2075);
        if (year == 2025 || !HasProjectionClimateData(globalSettings) || !ProjectionScenarioDataMatchesSelection(globalSettings))
            return selected;

        var baseline = new InsightWeatherFrame(
            globalSettings.ProjectionBaselineData is { Length: > 0 } ? globalSettings.ProjectionBaselineData : globalSettings.WeatherData,
            globalSettings.ProjectionBaselineHourlyData is { Length: > 0 } ? globalSettings.ProjectionBaselineHourlyData : globalSettings.HourlyWeatherData);
        var projection2050 = new InsightWeatherFrame(globalSettings.Projection2050Data, globalSettings.Projection2050HourlyData);
        var projection2075 = new InsightWeatherFrame(globalSettings.Projection2075Data, globalSettings.Projection2075HourlyData);
        return year <= 2050
            ? Interpolate(baseline, projection2050, (year - 2025) / 25.0)
            : Interpolate(projection2050, projection2075, (year - 2050) / 25.0);
    }

    private static bool ProjectionScenarioDataMatchesSelection(IGlobalSettings globalSettings)
    {
        int selected = ClimateProjectionScenarios.ClampIndex((int)Math.Round(globalSettings.ProjectionScenario?.CurrentValue ?? 1d));
        return ClimateProjectionScenarios.GetIndex(globalSettings.ProjectionScenarioDataId) == selected;
    }

    /// <summary>
    /// Blends two frames record by record over their common length; a missing side gives the
    /// other one.
    /// </summary>
    private static InsightWeatherFrame Interpolate(InsightWeatherFrame from, InsightWeatherFrame to, double amount)
    {
        return new(Blend(from.Daily, to.Daily, (a, b) => new DailyWeather
            {
                Date = a.Date,
                MinTemp = Lerp(a.MinTemp, b.MinTemp),
                MaxTemp = Lerp(a.MaxTemp, b.MaxTemp),
                AvgTemp = Lerp(a.AvgTemp, b.AvgTemp),
                Precipitation = Lerp(a.Precipitation, b.Precipitation),
                MinWindSpeed = Lerp(a.MinWindSpeed, b.MinWindSpeed),
                MaxWindSpeed = Lerp(a.MaxWindSpeed, b.MaxWindSpeed),
                AvgWindSpeed = Lerp(a.AvgWindSpeed, b.AvgWindSpeed),
                PredominantWindDirection = a.PredominantWindDirection
            }),
            Blend(from.Hourly, to.Hourly, (a, b) =>
            {
                a.DryBulbTemperature = Lerp(a.DryBulbTemperature, b.DryBulbTemperature);
                a.RelativeHumidity = Lerp(a.RelativeHumidity, b.RelativeHumidity);
                a.WindSpeed = Lerp(a.WindSpeed, b.WindSpeed);
                a.GlobalHorizontalRadiation = Lerp(a.GlobalHorizontalRadiation, b.GlobalHorizontalRadiation);
                a.DirectNormalRadiation = Lerp(a.DirectNormalRadiation, b.DirectNormalRadiation);
                a.DiffuseHorizontalRadiation = Lerp(a.DiffuseHorizontalRadiation, b.DiffuseHorizontalRadiation);
                a.LiquidPrecipitationDepth = Lerp(a.LiquidPrecipitationDepth, b.LiquidPrecipitationDepth);
                return a;
            }));

        double Lerp(double a, double b) => a + (b - a) * amount;
    }

    private static T[] Blend<T>(T[]? from, T[]? to, Func<T, T, T> blend)
    {
        if (from is not { Length: > 0 }) return to;
        if (to is not { Length: > 0 }) return from;
        var result = new T[Math.Min(from.Length, to.Length)];
        for (int i = 0; i < result.Length; i++)
            result[i] = blend(from[i], to[i]);
        return result;
    }
}
