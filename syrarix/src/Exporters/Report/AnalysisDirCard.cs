/*
 * Immutable report entry pairing a direction label and bitmap path with statistics.
 */
using syrarix.Data.Statistics;

namespace syrarix.Exporters.Report;

internal readonly record struct AnalysisDirCard(
    string DirectionLabel,
    string BitmapPath,
    IReadOnlyList<AnalysisStatistic> Statistics);
