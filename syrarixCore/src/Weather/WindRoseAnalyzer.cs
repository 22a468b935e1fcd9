/*
 * Builds wind-rose statistics from hourly observations and supplies the direction-to-sector
 * mapping used elsewhere, including by WindComfortAssessor. Analyze bins each non-calm hour into
 * its nearest sector and reports frequencies, mean speeds and the calm share.
 * GetDirectionalWeights turns a rose into per-sector weights that sum to 1. FilterByDateRange
 * selects hours by month and day, and can span the new year.
 */
using syrarix.Data;

namespace syrarix.Core.Weather;

public static class WindRoseAnalyzer
{
    private const float CalmThreshold = 0.5f;

    /// <summary>
    /// Build a wind rose from hourly observations.
    /// Each observation belongs to the sector centered on its direction.
    /// Measurements with wind speed &lt; 0.5 m/s are binned as calm (no sector).
    /// </summary>
    public static WindRoseData Analyze(HourlyWeatherData[] hourly, int numSectors)
    {
        if (hourly == null || hourly.Length == 0)
            throw new ArgumentException("Hourly data must not be null or empty.", nameof(hourly));
        if (numSectors <= 0)
            throw new ArgumentException("Number of sectors must be positive.", nameof(numSectors));

        // Sector i is centred on i * sectorWidth degrees, so sector 0 faces north. For example, 8
        // sectors give a width of 45° and a half-width of 22.5°.
        float sectorWidth = 360f / numSectors;
        float halfWidth = sectorWidth / 2f;

        // Initialize sectors
        var sectors = new WindRoseSector[numSectors];
        var sumSpeed = new double[numSectors]; // accumulate as double for precision
        var count = new int[numSectors];

        for (int i = 0; i < numSectors; i++)
        {
            sectors[i] = new WindRoseSector
            {
                DirectionCenter = sectorWidth * i,
                Frequency = 0f,
                MeanSpeed = 0f
            };
        }

        int calmCount = 0;
        int total = hourly.Length;

        for (int i = 0; i < total; i++)
        {
            float ws = (float)hourly[i].WindSpeed;
            // Calm hours stay in total but belong to no sector, so the sector frequencies plus
            // CalmFrequency add up to 1.
            if (ws < CalmThreshold)
            {
                calmCount++;
                continue;
            }

            int sectorIndex = NearestSector((float)hourly[i].WindDirection, numSectors, sectorWidth, halfWidth);
            count[sectorIndex]++;
            sumSpeed[sectorIndex] += ws;
        }

        // Compute frequencies and mean speeds
        for (int i = 0; i < numSectors; i++)
        {
            // Frequencies are divided by the full hour count, including calm hours, not by the
            // non-calm count.
            sectors[i].Frequency = (float)count[i] / total;
            // A sector that no hour reached reports a mean speed of 0 instead of dividing by zero.
            sectors[i].MeanSpeed = count[i] > 0 ? (float)(sumSpeed[i] / count[i]) : 0f;
        }

        return new WindRoseData
        {
            Sectors = sectors,
            NumSectors = numSectors,
            CalmFrequency = (float)calmCount / total
        };
    }

    /// <summary>
    /// Normalize frequency weights so they sum to 1.0 across all sectors (including calm).
    /// </summary>
    public static float[] GetDirectionalWeights(WindRoseData rose)
    {
        var weights = new float[rose.NumSectors];
        float sum = 0f;

        for (int i = 0; i < rose.NumSectors; i++)
        {
            weights[i] = rose.Sectors[i].Frequency;
            sum += weights[i];
        }

        // Distribute calm frequency equally across all sectors
        float calmPerSector = rose.CalmFrequency / rose.NumSectors;
        for (int i = 0; i < rose.NumSectors; i++)
            weights[i] += calmPerSector;

        // Re-normalize
        float newSum = 0f;
        for (int i = 0; i < rose.NumSectors; i++)
            newSum += weights[i];

        // If the sum is zero, the weights are returned unscaled, which avoids dividing by zero.
        if (newSum > 0f)
        {
            for (int i = 0; i < rose.NumSectors; i++)
                weights[i] /= newSum;
        }

        return weights;
    }

    /// <summary>
    /// Filter hourly data by date range. Handles year wrap (e.g. Dec 15 – Jan 15).
    /// </summary>
    public static HourlyWeatherData[] FilterByDateRange(
        HourlyWeatherData[] hourly,
        int startMonth, int startDay,
        int endMonth, int endDay)
    {
        if (hourly == null || hourly.Length == 0)
            return [];

        int start = ToDayOfYear(startMonth, startDay);
        int end = ToDayOfYear(endMonth, endDay);
        // Start after end means the range spans the new year. For example, Dec 15 to Jan 15 gives
        // start 350 and end 15, which keeps days ≥ 350 or ≤ 15.
        bool wrapsYear = start > end;

        return hourly.Where(h =>
        {
            int doy = ToDayOfYear(h.Month, h.Day);
            return wrapsYear ? (doy >= start || doy <= end) : (doy >= start && doy <= end);
        }).ToArray();
    }

    // ---------- helpers ----------

    public static int NearestSector(float directionDeg, int numSectors)
    {
        float sectorWidth = 360f / numSectors;
        float halfWidth = sectorWidth / 2f;
        return NearestSector(directionDeg, numSectors, sectorWidth, halfWidth);
    }

    private static int NearestSector(float directionDeg, int numSectors, float sectorWidth, float halfWidth)
    {
        // The C# remainder keeps the sign of the direction, so -30 % 360 is -30, and adding 360
        // gives 330.
        float dir = directionDeg % 360f;
        if (dir < 0) dir += 360f;
        // Shifting by half a width rounds to the nearest centre. With 8 sectors, 350° gives 372.5
        // / 45 = 8, and 8 % 8 = 0 (north). 30° gives 52.5 / 45 = 1.
        return (int)((dir + halfWidth) / sectorWidth) % numSectors;
    }

    private static int ToDayOfYear(int month, int day)
    {
        // Clamping keeps bad month or day values from throwing. The leap year 2020 makes Feb 29
        // valid, and every date, start, end and data alike, is mapped on the same calendar.
        month = Math.Clamp(month, 1, 12);
        day = Math.Clamp(day, 1, DateTime.DaysInMonth(2020, month)); // 2020=leap year for safety
        return new DateTime(2020, month, day).DayOfYear;
    }
}
