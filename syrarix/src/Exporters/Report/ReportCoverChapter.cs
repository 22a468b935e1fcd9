/*
 * Same four analyses as AnalysisKind, but Wind and Sunlight swap positions, so integer casts
 * between them mismatch.
 */
namespace syrarix.Exporters.Report;

internal enum ReportCoverChapter
{
    Wind,
    Sunlight,
    Microclimate,
    Stormwater
}
