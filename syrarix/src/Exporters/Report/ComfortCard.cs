/*
 * Immutable report entry holding a standard label, bitmap path, gradient stops with their value
 * range and decimal count, and statistics.
 */
using syrarix.Data;
using syrarix.Data.Statistics;

namespace syrarix.Exporters.Report;

/// <summary>
/// PerspectiveBitmapPath is optional and stays null when callers omit it.
/// </summary>
internal readonly record struct ComfortCard(
    string StandardLabel,
    string BitmapPath,
    IReadOnlyList<GradientStop> Stops,
    bool Stepped,
    double MinValue,
    double MaxValue,
    int Decimals,
    IReadOnlyList<AnalysisStatistic> Statistics,
    string? PerspectiveBitmapPath = null);
