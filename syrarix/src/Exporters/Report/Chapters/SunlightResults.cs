/*
 * Groups sunlight analysis page results into one record; CA1416 platform warnings are silenced
 * file-wide.
 */
#pragma warning disable CA1416 // Validate platform compatibility

using System.Collections.Generic;

namespace syrarix.Exporters.Report.Chapters;

/// <summary>
/// Generated equality compares the List members by reference, not by their contents.
/// </summary>
internal sealed record SunlightResults(
    List<AnalysisPageResult> Access,
    List<AnalysisPageResult> Energy,
    List<AnalysisPageResult> Shadows,
    List<List<AnalysisPageResult>> ShadowAnalysisRows,
    AnalysisPageResult DrEnergySummer,
    AnalysisPageResult DrEnergyEquinox,
    AnalysisPageResult DrShadowsEquinox,
    AnalysisPageResult DrShadowsSummer,
    AnalysisPageResult DrSunlightWinter,
    AnalysisPageResult DrSunlightSummer);
