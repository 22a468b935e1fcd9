/*
 * Sunlight documentation keys under the sunlight prefix, sorted by the section in their second
 * segment: mode, geometry, datetime, appearance, advanced and statistics. Keys nest by appending a
 * dotted segment, as the date, season and statistics children do. Only the string values act as
 * keys; renaming a constant is harmless, but editing a value changes which entry it points to.
 */
namespace syrarix.Data;

public static partial class DocumentationIds
{
    public static class Sunlight
    {
        /// <summary>
        /// The four mode keys sit side by side under sunlight.mode.
        /// </summary>
        public const string AnalysisMode = "sunlight.mode.analysis";
        public const string DaySeasonMode = "sunlight.mode.day-season";
        public const string EnergyMode = "sunlight.mode.energy";
        public const string ShadowColorsMode = "sunlight.mode.shadow-colors";
        public const string AnalysisMeshes = "sunlight.geometry.analysis-meshes";
        public const string ContextMeshes = "sunlight.geometry.context-meshes";
        public const string SelectedObjects = "sunlight.geometry.selected-objects";
        /// <summary>
        /// Parent of the equinox, summer and winter date presets below, each adding one segment.
        /// </summary>
        public const string DatePresets = "sunlight.datetime.date-presets";
        public const string DatePresetEquinox = "sunlight.datetime.date-presets.equinox";
        public const string DatePresetSummer = "sunlight.datetime.date-presets.summer";
        public const string DatePresetWinter = "sunlight.datetime.date-presets.winter";
        /// <summary>
        /// Parent of the four season presets. Their values reuse summer and winter, but the
        /// season-presets section keeps them apart from the date presets.
        /// </summary>
        public const string SeasonPresets = "sunlight.datetime.season-presets";
        public const string SeasonPresetSpring = "sunlight.datetime.season-presets.spring";
        public const string SeasonPresetSummer = "sunlight.datetime.season-presets.summer";
        public const string SeasonPresetAutumn = "sunlight.datetime.season-presets.autumn";
        public const string SeasonPresetWinter = "sunlight.datetime.season-presets.winter";
        public const string Month = "sunlight.datetime.month";
        public const string Day = "sunlight.datetime.day";
        public const string Hour = "sunlight.datetime.hour";
        /// <summary>
        /// Hours differs from Hour only by the trailing s, in both the name and the key.
        /// </summary>
        public const string Hours = "sunlight.datetime.hours";
        /// <summary>
        /// Start and end month and day are four separate keys.
        /// </summary>
        public const string StartMonth = "sunlight.datetime.start-month";
        public const string StartDay = "sunlight.datetime.start-day";
        public const string EndMonth = "sunlight.datetime.end-month";
        public const string EndDay = "sunlight.datetime.end-day";
        public const string SunlightGradient = "sunlight.appearance.sunlight-gradient";
        public const string EnergyGradient = "sunlight.appearance.energy-gradient";
        /// <summary>
        /// The five planting color keys share the planting- prefix inside appearance; they are
        /// siblings, not children of one parent.
        /// </summary>
        public const string PlantingSunnyColor = "sunlight.appearance.planting-sunny-color";
        public const string PlantingPartialShadeColor = "sunlight.appearance.planting-partial-shade-color";
        public const string PlantingShadeColor = "sunlight.appearance.planting-shade-color";
        public const string PlantingOpenShadeColor = "sunlight.appearance.planting-open-shade-color";
        public const string PlantingMixedColor = "sunlight.appearance.planting-mixed-color";
        public const string SkyCondition = "sunlight.appearance.sky-condition";
        public const string ShadowColor = "sunlight.appearance.shadow-color";
        public const string SelectedShadowColor = "sunlight.appearance.selected-shadow-color";
        public const string NeutralColor = "sunlight.appearance.neutral-color";
        public const string MorningColor = "sunlight.appearance.morning-color";
        public const string AfternoonColor = "sunlight.appearance.afternoon-color";
        /// <summary>
        /// The sun path keys are hyphenated siblings of sun-path rather than dotted children of it.
        /// </summary>
        public const string SunPath = "sunlight.appearance.sun-path";
        public const string SunPathColor = "sunlight.appearance.sun-path-color";
        public const string SunPathChartColor = "sunlight.appearance.sun-path-chart-color";
        public const string SunPathRadius = "sunlight.appearance.sun-path-radius";
        /// <summary>
        /// The key ends in sun-path-arrow, without the word length.
        /// </summary>
        public const string SunPathArrowLength = "sunlight.appearance.sun-path-arrow";
        public const string Resolution = "sunlight.advanced.resolution";
        public const string TemporalResolution = "sunlight.advanced.temporal-resolution";
        public const string FocusShadowMode = "sunlight.advanced.focus-shadow-mode";
        public const string Sides = "sunlight.advanced.sides";
        /// <summary>
        /// Sunlight keeps this key under advanced with its full name, while Daylight's constant of
        /// the same name maps to settings.max-gap.
        /// </summary>
        public const string ReceiverCoverDistance = "sunlight.advanced.receiver-cover-distance";
        public const string Range = "sunlight.advanced.range";
        /// <summary>
        /// Parent of the select-area, clear-selection and copy keys below.
        /// </summary>
        public const string Statistics = "sunlight.statistics";
        public const string StatisticsSelectArea = "sunlight.statistics.select-area";
        public const string StatisticsClearSelection = "sunlight.statistics.clear-selection";
        public const string StatisticsCopy = "sunlight.statistics.copy";
    }
}
