/*
 * Filters hourly weather records to a set of months and summarizes their wind: mean, minimum and
 * maximum speed, calm hours, optional threshold exceedance, and the most frequent compass
 * direction among non-calm hours. CalculateWindStats drives the flow. NormalizeMonths turns
 * explicit months or a period word into month numbers, parsing free text through ReadMonth and the
 * MonthNames lookup. ResolveDominantWind buckets directions with DirectionLabel and breaks ties
 * with DirectionOrder. The same 0.5 m/s calm cutoff is used by both the calm count and the
 * direction filter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using syrarix.Data;

namespace syrarix.Core.Weather;

/// <summary>
/// Computes compact wind statistics from hourly weather records.
/// </summary>
public static class WeatherStatsCalculator
{
    /// <summary>
    /// Maps lowercase invariant full and abbreviated month names to 1–12. GroupBy removes the
    /// repeated "may" key, which is both the full and the abbreviated name, because ToDictionary
    /// would throw on a duplicate.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> MonthNames = Enumerable.Range(1, 12)
        .SelectMany(month => new[]
        {
            KeyValuePair.Create(
                CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(month).ToLowerInvariant(),
                month),
            KeyValuePair.Create(
                CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(month).ToLowerInvariant(),
                month)
        })
        .GroupBy(static pair => pair.Key, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(static group => group.Key, static group => group.First().Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Calculates wind speed statistics and dominant wind direction for a requested period.
    /// </summary>
    public static WindWeatherStats CalculateWindStats(
        IEnumerable<HourlyWeatherData> hourlyData,
        bool isSouthernHemisphere,
        string? period = null,
        IReadOnlyList<int>? months = null,
        double? thresholdMps = null,
        bool inclusiveThreshold = false)
    {
        ArgumentNullException.ThrowIfNull(hourlyData);

        var monthRange = NormalizeMonths(period, months, isSouthernHemisphere);
        var monthSet = monthRange.ToHashSet();
        // Records whose Month is not in the normalized set are dropped before any statistic is
        // taken.
        var selectedHours = hourlyData.Where(hour => monthSet.Contains(hour.Month)).ToArray();

        // This guard also protects Average, Min and Max below, which throw on an empty sequence.
        if (selectedHours.Length == 0)
        {
            throw new ArgumentException("No hourly weather records matched the requested period.", nameof(hourlyData));
        }

        int? exceedanceCount = null;
        double? exceedancePercentage = null;
        if (thresholdMps.HasValue)
        {
            // With a threshold of 5, an hour at exactly 5.0 counts only when inclusiveThreshold is
            // true.
            exceedanceCount = selectedHours.Count(hour => inclusiveThreshold
                ? hour.WindSpeed >= thresholdMps.Value
                : hour.WindSpeed > thresholdMps.Value);
            // Leading with 100.0 forces floating division, so 3 of 8 hours gives 37.5.
            exceedancePercentage = 100.0 * exceedanceCount.Value / selectedHours.Length;
        }

        var calmHours = CountCalmHours(selectedHours);

        return new WindWeatherStats(
            ResolvePeriodLabel(period, monthRange),
            monthRange,
            selectedHours.Length,
            selectedHours.Average(hour => hour.WindSpeed),
            selectedHours.Min(hour => hour.WindSpeed),
            selectedHours.Max(hour => hour.WindSpeed),
            ResolveDominantWind(selectedHours),
            calmHours,
            100.0 * calmHours / selectedHours.Length,
            thresholdMps,
            inclusiveThreshold,
            exceedanceCount,
            exceedancePercentage);
    }

    /// <summary>
    /// Normalizes a period name or explicit months to month numbers from 1 through 12.
    /// </summary>
    public static IReadOnlyList<int> NormalizeMonths(string? period, IReadOnlyList<int>? months, bool isSouthernHemisphere)
    {
        if (months != null && months.Count > 0)
        {
            // A non-empty month list overrides period. Values are clamped rather than rejected, so
            // [15, 12] becomes [12].
            return months
                .Select(static month => Math.Clamp(month, 1, 12))
                .Distinct()
                .OrderBy(static month => month)
                .ToArray();
        }

        // A null period defaults to the whole year.
        var normalizedPeriod = (period ?? "annual").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalizedPeriod) || normalizedPeriod is "all" or "annual" or "year" or "year-round" or "year round")
        {
            return Enumerable.Range(1, 12).ToArray();
        }

        switch (normalizedPeriod)
        {
            case "spring":
                // Southern seasons are shifted by six months. Summer and winter keep their
                // wrap-around order rather than being sorted, and that order is returned as
                // Months.
                return isSouthernHemisphere ? [9, 10, 11] : [3, 4, 5];
            case "summer":
                return isSouthernHemisphere ? [12, 1, 2] : [6, 7, 8];
            case "autumn" or "fall":
                return isSouthernHemisphere ? [3, 4, 5] : [9, 10, 11];
            case "winter":
                return isSouthernHemisphere ? [6, 7, 8] : [12, 1, 2];
        }

        // Free text such as "jan, feb+mar" becomes [1, 2, 3]. Unrecognized tokens are silently
        // skipped, and the method throws only when no token is recognized.
        var explicitMonths = normalizedPeriod
            .Split([',', ';', ' ', '/', '+'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ReadMonth)
            .Where(static month => month.HasValue)
            .Select(static month => month!.Value)
            .Distinct()
            .OrderBy(static month => month)
            .ToArray();

        if (explicitMonths.Length > 0)
        {
            return explicitMonths;
        }

        throw new ArgumentException($"Unknown weather period '{period}'.", nameof(period));
    }

    private static int? ReadMonth(string value)
    {
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numericMonth))
        {
            // Out-of-range numbers here yield null and are skipped, unlike the explicit list,
            // which clamps them.
            return numericMonth is >= 1 and <= 12 ? numericMonth : null;
        }

        return MonthNames.TryGetValue(value.ToLowerInvariant(), out var namedMonth)
            ? namedMonth
            : null;
    }

    /// <summary>
    /// Any non-blank period text is used as the label, even when the months came from an explicit
    /// list. Otherwise the label is "annual" for 12 months, or abbreviated names such as "Jan,
    /// Feb".
    /// </summary>
    private static string ResolvePeriodLabel(string? period, IReadOnlyList<int> months)
    {
        if (!string.IsNullOrWhiteSpace(period))
        {
            return period.Trim();
        }

        return months.Count == 12
            ? "annual"
            : string.Join(", ", months.Select(static month =>
                CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(month)));
    }

    /// <summary>
    /// Returns the dominant wind direction in meteorological degrees for a compass label.
    /// </summary>
    public static double? DominantWindDegrees(IReadOnlyList<HourlyWeatherData> hours)
    {
        if (hours == null || hours.Count == 0)
        {
            return null;
        }

        // Each label maps to its sector's centre angle. "Calm" falls through to null.
        return ResolveDominantWind(hours) switch
        {
            "N" => 0,
            "NE" => 45,
            "E" => 90,
            "SE" => 135,
            "S" => 180,
            "SW" => 225,
            "W" => 270,
            "NW" => 315,
            _ => null
        };
    }

    private static string ResolveDominantWind(IReadOnlyList<HourlyWeatherData> hours)
    {
        // Calm hours are excluded. Equal counts are broken by compass order, so 10 N and 10 S
        // hours give "N". When every hour is calm, FirstOrDefault returns null and the result
        // becomes "Calm".
        return hours
            .Where(static hour => hour.WindSpeed >= 0.5)
            .Select(static hour => DirectionLabel(hour.WindDirection))
            .GroupBy(static value => value)
            .OrderByDescending(static group => group.Count())
            .ThenBy(static group => DirectionOrder(group.Key))
            .Select(static group => group.Key)
            .FirstOrDefault() ?? "Calm";
    }

    private static int CountCalmHours(IReadOnlyList<HourlyWeatherData> hours)
    {
        return hours.Count(static hour => hour.WindSpeed < 0.5);
    }

    private static string DirectionLabel(double direction)
    {
        // C# % keeps the sign, so -30 stays -30 and is shifted to 330 below, which is "N". An
        // input of 725 reduces to 5, which is also "N".
        var normalized = direction % 360;
        if (normalized < 0)
        {
            normalized += 360;
        }

        // Each sector is 45° wide and centred on its compass point, with lower bounds inclusive.
        // For example, 22.5 is "NE".
        return normalized switch
        {
            >= 337.5 or < 22.5 => "N",
            < 67.5 => "NE",
            < 112.5 => "E",
            < 157.5 => "SE",
            < 202.5 => "S",
            < 247.5 => "SW",
            < 292.5 => "W",
            _ => "NW"
        };
    }

    /// <summary>
    /// DirectionLabel produces only these eight labels, so the fallback value 8 only orders unknown
    /// strings last.
    /// </summary>
    private static int DirectionOrder(string direction) => direction switch
    {
        "N" => 0,
        "NE" => 1,
        "E" => 2,
        "SE" => 3,
        "S" => 4,
        "SW" => 5,
        "W" => 6,
        "NW" => 7,
        _ => 8
    };
}
