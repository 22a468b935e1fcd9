/*
 * Earthworks documentation keys under the earthworks prefix; the statistics keys extend the
 * expander.statistics parent by one segment each.
 */
namespace syrarix.Data;

public static partial class DocumentationIds
{
    public static class Earthworks
    {
        /// <summary>
        /// ProposedTerrain maps to selection.analysis and BaseTerrain to selection.context, so
        /// these keys do not echo their constant names.
        /// </summary>
        public const string ProposedTerrain = "earthworks.selection.analysis";
        public const string BaseTerrain = "earthworks.selection.context";
        public const string Gradient = "earthworks.gradient.earthworks";
        public const string Statistics = "earthworks.expander.statistics";
        public const string StatisticsSelectArea = "earthworks.expander.statistics.select-area";
        public const string StatisticsClearSelection = "earthworks.expander.statistics.clear-selection";
        public const string StatisticsCopy = "earthworks.expander.statistics.copy";
        /// <summary>
        /// The last three keys share the slider section.
        /// </summary>
        public const string Resolution = "earthworks.slider.resolution";
        public const string MaxDepth = "earthworks.slider.max-depth";
        public const string BinSize = "earthworks.slider.bin-size";
    }
}
