/*
 * Bundles a list of thermal comfort cards with five analysis page results into one positional
 * record.
 */
using System.Collections.Generic;

namespace syrarix.Exporters.Report.Chapters
{
    /// <summary>
    /// Record equality compares ThermalCards by list reference, not by the cards it holds.
    /// </summary>
    internal sealed record MicroclimateResults(
        List<ThermalComfortCard> ThermalCards,
        AnalysisPageResult McDrEquinoxNormal,
        AnalysisPageResult McDrWinterRotated,
        AnalysisPageResult McDrSummerNormal,
        AnalysisPageResult McDrHottestTop,
        AnalysisPageResult McDrColdestTop);
}
