using syrarix.Data;

namespace syrarix.Core.Weather;

/// <summary>
/// Lays hourly weather onto the 365 × 24 calendar grid the yearly charts draw, one value per
/// day and hour.
/// </summary>
public static class AnnualWeatherSeries
{
    private const int HoursPerYear = 365 * 24;
    private static readonly int[] DaysBeforeMonth = [0, 31, 59, 90, 120, 151, 181, 212, 243, 273, 304, 334];

    /// <summary>
    /// Each record lands at its month, day and hour (EPW hours 1–24 end at that hour, so hour 1
    /// fills slot 0). 29 February and records without a valid date are skipped, a later record
    /// for the same slot wins, and hours the data lacks stay NaN. Null when no record lands.
    /// </summary>
    public static float[]? CreateValues(HourlyWeatherData[]? hourlyData, Func<HourlyWeatherData, double> selector)
    {
        if (hourlyData is not { Length: > 0 })
            return null;

        var values = new float[HoursPerYear];
        Array.Fill(values, float.NaN);
        bool any = false;
        foreach (var hour in hourlyData)
        {
            if (hour.Month is < 1 or > 12 || hour.Day < 1 || hour.Day > DateTime.DaysInMonth(2001, hour.Month) || hour.Hour is < 0 or > 24)
                continue;

            int slot = (DaysBeforeMonth[hour.Month - 1] + hour.Day - 1) * 24 + Math.Max(0, hour.Hour - 1);
            double value = selector(hour);
            values[slot] = double.IsFinite(value) ? (float)value : float.NaN;
            any = true;
        }

        return any ? values : null;
    }
}
