/*
 * Wind documentation keys under the wind prefix, sorted by the section in the second segment:
 * toggle, selection, button-row, datetime, slider, gradient, flowlines, advanced and expander.
 * Preset parents have children that each add one dotted segment. Only the string values act as
 * keys; renaming a constant is harmless, but editing a value changes which entry it points to.
 */
namespace syrarix.Data;

public static partial class DocumentationIds
{
    public static class Wind
    {
        public const string SurfaceFlowlinesMode = "wind.toggle.surface-flowlines";
        public const string AnalysisMeshes = "wind.selection.analysis";
        public const string Emitters = "wind.selection.emitters";
        public const string Domain = "wind.selection.domain";
        /// <summary>
        /// Parent of eight compass direction presets, each adding one segment, from north round to
        /// north-west.
        /// </summary>
        public const string DirectionPresets = "wind.button-row.cardinal-directions";
        public const string DirectionPresetNorth = "wind.button-row.cardinal-directions.north";
        public const string DirectionPresetNorthEast = "wind.button-row.cardinal-directions.north-east";
        public const string DirectionPresetEast = "wind.button-row.cardinal-directions.east";
        public const string DirectionPresetSouthEast = "wind.button-row.cardinal-directions.south-east";
        public const string DirectionPresetSouth = "wind.button-row.cardinal-directions.south";
        public const string DirectionPresetSouthWest = "wind.button-row.cardinal-directions.south-west";
        public const string DirectionPresetWest = "wind.button-row.cardinal-directions.west";
        public const string DirectionPresetNorthWest = "wind.button-row.cardinal-directions.north-west";
        /// <summary>
        /// Parent of the equinox, summer and winter date presets.
        /// </summary>
        public const string DatePresets = "wind.datetime.date-presets";
        public const string DatePresetEquinox = "wind.datetime.date-presets.equinox";
        public const string DatePresetSummer = "wind.datetime.date-presets.summer";
        public const string DatePresetWinter = "wind.datetime.date-presets.winter";
        public const string Month = "wind.datetime.month";
        public const string Day = "wind.datetime.day";
        public const string Direction = "wind.slider.direction";
        public const string Velocity = "wind.slider.velocity";
        public const string AverageResults = "wind.toggle.average";
        /// <summary>
        /// The surface flowline visibility, speed, length and count keys use hyphenated flowlines-
        /// items in the toggle and slider sections, separate from the flowlines section below.
        /// </summary>
        public const string SurfaceFlowlinesVisibility = "wind.toggle.flowlines-visibility";
        public const string SurfaceFlowlineSpeed = "wind.slider.flowlines-speed";
        public const string SurfaceFlowlineLength = "wind.slider.flowlines-length";
        public const string SurfaceFlowlineCount = "wind.slider.flowlines-count";
        public const string DirectionComfortMode = "wind.toggle.direction-comfort";
        public const string ComfortPeriodMode = "wind.toggle.comfort-period";
        public const string VelocitySpeedupMode = "wind.toggle.velocity-speedup";
        public const string ComfortStandard = "wind.toggle.comfort-standard";
        /// <summary>
        /// NenSafetyMode and NenSafetyGradient are separate keys, in the toggle and gradient
        /// sections.
        /// </summary>
        public const string NenSafetyMode = "wind.toggle.nen-safety";
        public const string NenSafetyGradient = "wind.gradient.nen-safety";
        public const string VelocityGradient = "wind.gradient.velocity";
        public const string SpeedupGradient = "wind.gradient.speedup";
        public const string ComfortGradient = "wind.gradient.comfort";
        /// <summary>
        /// These four keys sit in their own flowlines section and differ from the slider-based
        /// surface flowline keys above.
        /// </summary>
        public const string FlowlineThickness = "wind.flowlines.thickness";
        public const string FlowlineCount = "wind.flowlines.count";
        public const string FlowlineLength = "wind.flowlines.length";
        public const string EmitterGridSpacing = "wind.flowlines.emitter-spacing";
        public const string Resolution = "wind.slider.resolution";
        /// <summary>
        /// AMRMode maps to toggle.uniform-adaptive and AMRLevelCount to slider.amr-steps, so
        /// neither key repeats its constant name.
        /// </summary>
        public const string AMRMode = "wind.toggle.uniform-adaptive";
        public const string AMRLevelCount = "wind.slider.amr-steps";
        public const string VelocityRange = "wind.advanced.velocity-range";
        public const string SpeedupRange = "wind.advanced.speedup-range";
        public const string Smoothing = "wind.slider.smoothing";
        public const string Directions = "wind.slider.directions";
        /// <summary>
        /// Parent of the four season presets, each adding one segment.
        /// </summary>
        public const string SeasonPresets = "wind.datetime.season-presets";
        public const string SeasonPresetSpring = "wind.datetime.season-presets.spring";
        public const string SeasonPresetSummer = "wind.datetime.season-presets.summer";
        public const string SeasonPresetAutumn = "wind.datetime.season-presets.autumn";
        public const string SeasonPresetWinter = "wind.datetime.season-presets.winter";
        public const string StartMonth = "wind.datetime.start-month";
        public const string StartDay = "wind.datetime.start-day";
        /// <summary>
        /// Hour is declared between the start and end keys; declaration order does not affect any
        /// value.
        /// </summary>
        public const string Hour = "wind.datetime.hour";
        public const string EndMonth = "wind.datetime.end-month";
        public const string EndDay = "wind.datetime.end-day";
        public const string Warmup = "wind.slider.warmup";
        public const string Averaging = "wind.advanced.averaging";
        /// <summary>
        /// Only the copy key extends this statistics parent.
        /// </summary>
        public const string Statistics = "wind.expander.statistics";
        public const string StatisticsCopy = "wind.expander.statistics.copy";
        /// <summary>
        /// Wind, Microclimate and Stormwater each have a live-recording toggle key.
        /// </summary>
        public const string LiveRecordingMode = "wind.toggle.live-recording";
    }
}
