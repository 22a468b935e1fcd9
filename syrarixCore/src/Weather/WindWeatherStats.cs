using System.Collections.Generic;

namespace syrarix.Core.Weather;

/// <summary>
/// Wind statistics for a weather dataset.
/// </summary>
/// <param name="Period">Friendly period label.</param>
/// <param name="Months">Month numbers included in the calculation.</param>
/// <param name="HourCount">Number of hourly records included.</param>
/// <param name="AverageWindMps">Average wind speed in meters per second.</param>
/// <param name="MinWindMps">Minimum wind speed in meters per second.</param>
/// <param name="MaxWindMps">Maximum wind speed in meters per second.</param>
/// <param name="DominantWind">Most common meaningful wind direction compass label.</param>
/// <param name="CalmHourCount">Hours below the 0.5 m/s calm threshold.</param>
/// <param name="CalmPercentage">Percentage of included hours below the 0.5 m/s calm threshold.</param>
/// <param name="ThresholdMps">Optional wind threshold used for percentage calculations.</param>
/// <param name="InclusiveThreshold">True when percentages include the threshold value.</param>
/// <param name="ExceedanceHourCount">Optional number of included hours above the threshold.</param>
/// <param name="ExceedancePercentage">Optional percentage of included hours above the threshold.</param>
public sealed record WindWeatherStats(
    string Period,
    IReadOnlyList<int> Months,
    int HourCount,
    double AverageWindMps,
    double MinWindMps,
    double MaxWindMps,
    string DominantWind,
    int CalmHourCount,
    double CalmPercentage,
    double? ThresholdMps,
    bool InclusiveThreshold,
    int? ExceedanceHourCount,
    double? ExceedancePercentage);
