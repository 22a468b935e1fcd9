using System.Collections.Generic;

namespace syrarix.Exporters.Report.Chapters;

/// <summary>
/// Gathered analysis results for the wind chapter writer.
/// </summary>
internal sealed record WindResults(
    List<AnalysisDirCard> SpeedupCards,
    List<AnalysisDirCard> VelocityCards,
    AnalysisPageResult SpeedupPerspectiveNorth,
    AnalysisPageResult SpeedupPerspectiveSouth,
    AnalysisPageResult SpeedupPerspectiveDominant,
    AnalysisPageResult VelocityPerspectiveNorth,
    AnalysisPageResult VelocityPerspectiveDominant,
    AnalysisPageResult WindSectionPerspective,
    List<(string RowLabel, List<ComfortCard> Cards)> ComfortPages,
    string DominantDirectionCaption);
