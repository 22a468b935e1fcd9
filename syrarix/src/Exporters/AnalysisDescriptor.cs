/*
 * Holds, read-only, the gradient, legend title, value header, statistic rows, legend variant and
 * optional fixed captions for one analysis. AnalysisDescriptorFactory creates it and
 * AnalysisBakeAnnotations reads it.
 */
using Rhino.Display;
using Rhino.Geometry;
using syrarix.Data;
using syrarix.Data.Statistics;
using syrarix.Utils;

namespace syrarix.Exporters;

/// <summary>Everything needed to draw one analysis's legend and statistics.</summary>
internal class AnalysisDescriptor
{
    public GradientBinding Gradient { get; }
    public string LegendTitle { get; }
    public string ValueHeader { get; }
    /// <summary>
    /// May be null; the annotation code then skips the statistics block and category captions.
    /// </summary>
    public IReadOnlyList<AnalysisStatistic> Stats { get; }
    public LegendVariant Variant { get; }
    /// <summary>
    /// Read only by the HardcodedSubLabels variant, where null counts as no captions.
    /// </summary>
    public string[] HardcodedSubLabels { get; }

    public AnalysisDescriptor(GradientBinding gradient, string legendTitle, string valueHeader,
        IReadOnlyList<AnalysisStatistic> stats, LegendVariant variant, string[] hardcodedSubLabels = null)
    {
        Gradient = gradient;
        LegendTitle = legendTitle;
        ValueHeader = valueHeader;
        Stats = stats;
        Variant = variant;
        HardcodedSubLabels = hardcodedSubLabels;
    }
}
