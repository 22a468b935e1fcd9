/*
 * Documentation keys for the insights module, sorted by the section in their second segment:
 * group, mode, metric, card, settings and stormwater. Only the string values act as keys, so
 * renaming a constant is harmless, but editing a value changes the entry it points to.
 */
namespace syrarix.Data;

public static partial class DocumentationIds
{
    public static class Insights
    {
        /// <summary>
        /// The five group keys end in other modules' prefixes: start, sunlight, wind, microclimate
        /// and stormwater.
        /// </summary>
        public const string GroupStart = "insights.group.start";
        public const string GroupSunlight = "insights.group.sunlight";
        public const string GroupWind = "insights.group.wind";
        public const string GroupMicroclimate = "insights.group.microclimate";
        public const string GroupStormwater = "insights.group.stormwater";
        /// <summary>
        /// Each of these keys names its own chart or comfort section before the final item, such as
        /// weather-chart or utci.
        /// </summary>
        public const string WeatherChartMode = "insights.weather-chart.mode";
        public const string WindRoseMode = "insights.wind-rose.mode";
        public const string UtciComfortWindow = "insights.utci.comfort-window";
        public const string UtciSunMode = "insights.utci.sun-mode";
        public const string UtciWindMode = "insights.utci.wind-mode";
        /// <summary>
        /// The heating and cooling thresholds share the degree-days section, as CardDegreeDays does
        /// below.
        /// </summary>
        public const string DegreeDaysHeatingThreshold = "insights.degree-days.heating-threshold";
        public const string DegreeDaysCoolingThreshold = "insights.degree-days.cooling-threshold";
        /// <summary>
        /// Four metric keys, one per weather quantity: temperature, wind, precipitation and
        /// humidity.
        /// </summary>
        public const string MetricTemperature = "insights.metric.temperature";
        public const string MetricWind = "insights.metric.wind";
        public const string MetricPrecipitation = "insights.metric.precipitation";
        public const string MetricHumidity = "insights.metric.humidity";
        /// <summary>
        /// All card keys share insights.card, so each card name must be unique within it.
        /// </summary>
        public const string CardSiteAnalysis = "insights.card.site-analysis";
        public const string CardClimateAnalog = "insights.card.climate-analog";
        public const string CardRelativeHumidity = "insights.card.relative-humidity";
        public const string CardSunlightSummary = "insights.card.sunlight-summary";
        public const string CardSunHours = "insights.card.sun-hours";
        public const string CardWindSummary = "insights.card.wind-summary";
        public const string CardWindRose = "insights.card.wind-rose";
        public const string CardWindVelocity = "insights.card.wind-velocity";
        public const string CardWindDirection = "insights.card.wind-direction";
        public const string CardMicroclimateSummary = "insights.card.microclimate-summary";
        public const string CardMicroclimateSettings = "insights.card.microclimate-settings";
        public const string CardUtciTemperature = "insights.card.utci-temperature";
        public const string CardUtciStress = "insights.card.utci-stress";
        public const string CardDegreeDays = "insights.card.degree-days";
        public const string CardStormwaterSummary = "insights.card.stormwater-summary";
        public const string CardStormwaterSettings = "insights.card.stormwater-settings";
        public const string CardPrecipitation = "insights.card.precipitation";
        public const string CardPrecipitationChange = "insights.card.precipitation-change";
        public const string CardDesignRainfall = "insights.card.design-rainfall";
        /// <summary>
        /// Design year and scenario sit in settings; ProjectionScenario's key ends in scenario, not
        /// projection-scenario.
        /// </summary>
        public const string DesignYear = "insights.settings.design-year";
        public const string ProjectionScenario = "insights.settings.scenario";
        /// <summary>
        /// The design rainfall duration and return period keys use the stormwater section, while
        /// their card is CardDesignRainfall.
        /// </summary>
        public const string DesignRainfallDuration = "insights.stormwater.design-duration";
        public const string DesignRainfallReturnPeriod = "insights.stormwater.design-return-period";
    }
}
