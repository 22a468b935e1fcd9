using System;
using System.Collections.Generic;
using syrarix.Data.Statistics;

namespace syrarix.Data.Interfaces;

/// <summary>
/// Source of statistics for the analysis modules.
/// </summary>
public interface IAnalysisStatisticsProvider
{
    /// <summary>
    /// Gets the binding indicating whether the statistics expander is expanded.
    /// </summary>
    BooleanBinding StatisticsExpanded { get; }

    /// <summary>
    /// Gets the latest statistics result.
    /// </summary>
    AnalysisStatisticsResult? LatestStatistics { get; }

    /// <summary>
    /// Gets the mesh ids which are being analyzed in the statistics.
    /// </summary> 
    HashSet<Guid> StatisticsSelection { get; }

    /// <summary>
    /// Is raised when the statistics are updated.
    /// </summary>
    event EventHandler<AnalysisStatisticsResult>? StatisticsUpdated;

    /// <summary>
    /// Selects an area for the statistics.
    /// </summary>
    void SelectStatisticsArea();

    /// <summary>
    /// Clears the statistics selection.
    /// </summary>
    void ClearStatisticsSelection();

}
