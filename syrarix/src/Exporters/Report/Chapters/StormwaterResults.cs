using Rhino.DocObjects;

namespace syrarix.Exporters.Report.Chapters
{
    /// <summary>
    /// The Stormwater chapter's page results: depth and velocity in top and perspective views,
    /// plus the roof and terrain flowline perspectives.
    /// </summary>
    internal sealed record StormwaterResults(
        AnalysisPageResult DepthTop,
        AnalysisPageResult DepthPerspective,
        AnalysisPageResult VelocityTop,
        AnalysisPageResult VelocityPerspective,
        AnalysisPageResult FlowlinesRoofPerspective,
        AnalysisPageResult FlowlinesTerrainPerspective);
}
