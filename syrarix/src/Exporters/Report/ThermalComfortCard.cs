/*
 * Immutable report entry for one thermal comfort event, holding date, time and caption labels, top
 * and perspective bitmap paths, and statistics.
 */
using syrarix.Data.Statistics;

namespace syrarix.Exporters.Report;

/// <summary>
/// Air temperature, humidity and wind arrive already formatted as strings, so all number formatting
/// happens before construction.
/// </summary>
internal readonly record struct ThermalComfortCard(
    string DateLabel,
    string EventSuffix,
    string TimeLabel,
    string EventCaption,
    string TopBitmapPath,
    string PerspectiveBitmapPath,
    string AirTemperature,
    string PerceivedTemperatureRange,
    string RelativeHumidity,
    string DominantWind,
    IReadOnlyList<AnalysisStatistic> Statistics);
