/*
 * Immutable text for a future climate projection: a summary, key statistic lines and three
 * captions.
 */
namespace syrarix.Exporters.Report;

internal readonly record struct FutureClimateProjectionContent(
    string Summary,
    string[] KeyStatistics,
    string WindCaption,
    string TemperatureCaption,
    string PrecipitationCaption);
