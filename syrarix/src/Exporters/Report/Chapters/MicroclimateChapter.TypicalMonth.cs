using syrarix.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using syrarix.Core.Weather;

namespace syrarix.Exporters.Report.Chapters
{
    /// <summary>
    /// Typical-month analysis semantics for the Microclimate chapter: which calendar day stands in
    /// for a month, where the diurnal points come from, how the median is taken, and how
    /// the single representative wind is picked.
    ///
    /// Kept separate from <see cref="MicroclimateMath"/>: that class is environmental
    /// physics, this is time-series representativeness. Pure and static so the selection rules
    /// are testable on their own.
    /// </summary>
    internal static class MicroclimateTypicalMonth
    {
        internal const int AnalysisHour = 12;
        private const int firstHour = 7, lastHour = 21;
        private const double epwMissing = 999.0;

        /// <summary>
        /// Day of month used for a calendar month (jan 17, feb 16 …). Analysis itself runs at
        /// <see cref="AnalysisHour"/>; this is just which calendar day that hour is taken from.
        /// </summary>
        internal static int TypicalDay(int month) => typicalDays[Math.Clamp(month, 1, 12) - 1];

        /// <summary>
        /// The months that get a comparison page: exactly those with at least one date, in the order
        /// they first appear. Months without one get no page, so the count is 1..12, never a fixed 12.
        /// </summary>
        internal static List<int> PageMonths(IEnumerable<System.DateTime> dates) =>
            dates.Select(date => date.Month).Distinct().ToList();

        /// <summary>The noon readout comes from the month's hours at <see cref="AnalysisHour"/>.</summary>
        internal static IEnumerable<HourlyWeatherData> NoonHours(HourlyWeatherData[] hourly, int month) =>
            hourly.Where(h => h.Month == month && ReportWeatherFormat.NormalizeEpwHour(h.Hour) == AnalysisHour);

        /// <summary>
        /// Daytime of the month (hours 07..21), for the UTCI median and the representative wind.
        /// </summary>
        internal static IEnumerable<HourlyWeatherData> DaytimeHours(HourlyWeatherData[] hourly, int month) =>
            hourly.Where(h => h.Month == month && IsDaytime(h));

        /// <summary>
        /// Daytime of one day of a month — the <b>diurnal strip's</b> basis.
        ///
        /// Unlike <see cref="DaytimeHours(HourlyWeatherData[],int)"/> this is not taken across the
        /// whole month. A profile needs its own day's values to run 07 → 21, so the chosen day is
        /// carried whole: 15 hours, every value a real reading of that day.
        /// </summary>
        internal static IEnumerable<HourlyWeatherData> DaytimeHours(HourlyWeatherData[] hourly, int month, int day) =>
            hourly.Where(h => h.Month == month && h.Day == day && IsDaytime(h));

        private static bool IsDaytime(HourlyWeatherData h)
        {
            int hour = ReportWeatherFormat.NormalizeEpwHour(h.Hour);
            // Both ends are inclusive, so 07..21 gives 15 hours per day.
            return hour >= firstHour && hour <= lastHour;
        }

        /// <summary>
        /// The median of the given values. An odd count lands exactly on a value; an even count
        /// takes the midpoint of the two middle values.
        ///
        /// Missing (EPW 999) and non-finite readings are discounted *before* the median — never
        /// counted as real values. Returns false when nothing usable remains.
        /// </summary>
        internal static bool TryMedian(IEnumerable<double> values, out double median)
        {
            // Values are filtered before sorting so the middle index counts only usable readings.
            double[] usable = values.Where(IsUsable).OrderBy(v => v).ToArray();
            median = usable.Length == 0 ? double.NaN : MedianOfSorted(usable);
            return usable.Length != 0;
        }

        /// <summary>
        /// Representative wind: reduces the given hours' (direction, speed) draws to a single
        /// direction + speed:
        ///
        /// 1. sum the speeds per 22.5° sector (16 sectors) and find the dominant sector — the one whose
        ///    3-sector window (itself and its two neighbours) carries the greatest total;
        /// 2. keep only the draws inside that 3-sector window;
        /// 3. the direction is the speed-weighted circular mean of those kept draws, and the speed is
        ///    their median, so a still hour cannot drag a brisk one down.
        ///
        /// Calm hours (speed 0) have no direction and are dropped; the EPW missing marker and
        /// non-finite readings are likewise discounted first.
        /// Returns false when nothing usable remains.
        /// </summary>
        internal static bool TryRepresentativeWind(IEnumerable<HourlyWeatherData> hours, out Wind wind)
        {
            wind = default;
            (double direction, double speed)[] usable = hours
                .Where(h => IsUsable(h.WindDirection) && IsUsable(h.WindSpeed) && h.WindSpeed > 0)
                .Select(h => ((h.WindDirection % 360 + 360) % 360, h.WindSpeed))
                .ToArray();
            if (usable.Length == 0)
                return false;

            // Total speed per 22.5° sector.
            var rose = new double[16];
            foreach ((double direction, double speed) in usable)
                rose[SectorIndex(direction)] += speed;

            SectorWindow p = new() { dominant = 0 };
            double best = double.MinValue;
            for (int sector = 0; sector < 16; sector++)
            {
                // The window wraps around north: for sector 0 it sums sectors 15, 0 and 1, so
                // winds either side of north count together.
                double windowTotal = rose[(sector + 15) % 16] + rose[sector] + rose[(sector + 1) % 16];
                // Strictly greater keeps the first sector on a tie, so equal windows resolve to
                // the lowest sector index.
                if (windowTotal > best)
                {
                    best = windowTotal;
                    p.dominant = sector;
                }
            }

            (double direction, double speed)[] daytime = usable.Where(h => p.Bins(h.direction)).ToArray();

            double sumSin = 0, sumCos = 0;
            foreach ((double direction, double speed) in daytime)
            {
                double toRad = direction * Math.PI / 180.0;
                sumSin += speed * Math.Sin(toRad);
                sumCos += speed * Math.Cos(toRad);
            }

            // Atan2 returns -180..180; adding 360 and taking the remainder maps it into 0..360, so
            // a mean of -10° is reported as 350°.
            double meanDirection = (Math.Atan2(sumSin, sumCos) * 180.0 / Math.PI + 360.0) % 360.0;
            double[] speeds = daytime.Select(h => h.speed).OrderBy(v => v).ToArray();

            wind = new Wind(meanDirection, MedianOfSorted(speeds));
            return true;
        }

        /// <summary>
        /// Values at or above 999 are treated as the EPW missing marker, not real readings.
        /// </summary>
        private static bool IsUsable(double value) => ReportWeatherFormat.IsFinite(value) && value < epwMissing;

        private static double MedianOfSorted(double[] sorted)
        {
            // Callers must pass a non-empty sorted array; for [2, 4, 6, 8] this gives (4 + 6) / 2
            // = 5.
            int middle = sorted.Length / 2;
            return sorted.Length % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2.0;
        }

        /// <summary>
        /// Day of month used for each month
        /// (jan 17, feb 16, mar 16, apr 15, may 15, jun 11, jul 17, aug 16, sep 15, oct 15, nov 14, dec 10).
        /// </summary>
        private static readonly int[] typicalDays = { 17, 16, 16, 15, 15, 11, 17, 16, 15, 15, 14, 10 };

        /// <summary>16-direction sector index: N=0, NNE=1, NE=2, ENE=3, E=4, … W=12, WNW=13, NW=14, NNW=15.</summary>
        internal static int SectorIndex(double direction) => (int)Math.Round(direction / 22.5) % 16;

        internal readonly record struct Wind(double DirectionDegrees, double SpeedMps);

        private sealed class SectorWindow
        {
            public int dominant;

            internal bool Bins(double direction)
            {
                // Adding 16 before the modulo keeps the offset non-negative when the draw's sector
                // is below the dominant one.
                int offset = (SectorIndex(direction) - dominant + 16) % 16;
                // Offsets 1 and 15 are the two neighbouring sectors, matching the three-sector
                // window used to pick the dominant sector.
                return offset == 0 || offset == 1 || offset == 15;
            }
        }
    }
}
