/*
 * Microclimate documentation keys, split by control type in the second segment: selection,
 * settings, button-row, slider, dropdown, toggle, gradient, color and expander. Only the string
 * values act as keys.
 */
namespace syrarix.Data;

public static partial class DocumentationIds
{
    public static class Microclimate
    {
        public const string AnalysisMeshes = "microclimate.selection.analysis";
        public const string Domain = "microclimate.selection.domain";
        public const string DesignYear = "microclimate.settings.design-year";
        /// <summary>
        /// Parent key of the coldest and hottest presets, which add one segment each.
        /// </summary>
        public const string DatePresets = "microclimate.button-row.date";
        public const string DatePresetColdest = "microclimate.button-row.date.coldest";
        public const string DatePresetHottest = "microclimate.button-row.date.hottest";
        public const string Month = "microclimate.slider.month";
        public const string Day = "microclimate.slider.day";
        public const string Hour = "microclimate.slider.hour";
        public const string SkyCondition = "microclimate.dropdown.sky";
        public const string AirTemperature = "microclimate.slider.air-temp";
        public const string Humidity = "microclimate.slider.humidity";
        public const string Direction = "microclimate.slider.direction";
        /// <summary>
        /// These three toggle keys differ only in their last segment.
        /// </summary>
        public const string AverageResults = "microclimate.toggle.average";
        public const string WindComfortMode = "microclimate.toggle.wind-comfort";
        public const string LiveRecordingMode = "microclimate.toggle.live-recording";
        /// <summary>
        /// ShadowOverlay sits under button-row with a key ending in shadows, beside the date
        /// presets but not under them.
        /// </summary>
        public const string ShadowOverlay = "microclimate.button-row.shadows";
        public const string UtciGradient = "microclimate.gradient.utci";
        public const string ShadowColor = "microclimate.color.shadow";
        public const string Resolution = "microclimate.slider.resolution";
        public const string Dni = "microclimate.slider.dni";
        public const string Dhi = "microclimate.slider.dhi";
        /// <summary>
        /// Only the copy key extends this statistics parent; unlike Sunlight and Daylight, there
        /// are no select-area or clear-selection keys.
        /// </summary>
        public const string Statistics = "microclimate.expander.statistics";
        public const string StatisticsCopy = "microclimate.expander.statistics.copy";
    }
}
