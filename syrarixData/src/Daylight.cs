/*
 * Daylight documentation keys, built as module.section.item strings under the daylight prefix that
 * DocumentationModules.Daylight also holds. Only the string values act as keys. The constant names
 * are compile-time handles, so renaming a constant is harmless, while editing a value changes
 * which entry it points to.
 */
namespace syrarix.Data;

public static partial class DocumentationIds
{
    public static class Daylight
    {
        public const string InteriorSamples = "daylight.slider.interior-samples";
        public const string Scope = "daylight.scope";
        public const string InteriorMetric = "daylight.interior.metric";
        public const string FacadeAnalysisMeshes = "daylight.selection.facade-analysis";
        public const string InteriorAnalysisMeshes = "daylight.selection.interior-analysis";
        public const string ContextMeshes = "daylight.selection.context";
        /// <summary>
        /// The value reads gradient.vsc, not a bare gradient item.
        /// </summary>
        public const string Gradient = "daylight.gradient.vsc";
        public const string Resolution = "daylight.advanced.resolution";
        public const string Sides = "daylight.advanced.sides";
        public const string NormalAngleRange = "daylight.advanced.normal-angle-range";
        /// <summary>
        /// The value reads settings.max-gap, unlike both the constant name and Sunlight's
        /// advanced.receiver-cover-distance.
        /// </summary>
        public const string ReceiverCoverDistance = "daylight.settings.max-gap";
        public const string VscDirectionCount = "daylight.advanced.vsc-direction-count";
        public const string Bounces = "daylight.settings.bounces";
        public const string Albedo = "daylight.settings.albedo";
        public const string SdaTargetIlluminance = "daylight.settings.sda-target-illuminance";
        public const string SdaTargetTime = "daylight.settings.sda-target-time";
        public const string SdaPassFailMode = "daylight.appearance.sda-pass-fail";
        /// <summary>
        /// A separate key ending in -gradient, not a dotted child of SdaPassFailMode's value.
        /// </summary>
        public const string SdaPassFailGradient = "daylight.appearance.sda-pass-fail-gradient";
        public const string SdaHours = "daylight.settings.sda-hours";
        public const string TemporalResolution = "daylight.advanced.temporal-resolution";
        /// <summary>
        /// Parent of the three statistics keys below, each of which adds one segment.
        /// </summary>
        public const string Statistics = "daylight.statistics";
        public const string StatisticsSelectArea = "daylight.statistics.select-area";
        public const string StatisticsClearSelection = "daylight.statistics.clear-selection";
        public const string StatisticsCopy = "daylight.statistics.copy";
    }
}
