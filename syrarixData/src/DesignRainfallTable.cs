/*
 * Stores design rainfall depths in flat arrays and answers lookups by duration and return period
 * through Try-methods that return false instead of throwing. DepthsMm is read row by row, with one
 * row per entry of DurationsMinutes and one column per entry of ReturnPeriodsYears.
 * DurationEstimated and ObservedMaximaMm run parallel to DurationsMinutes. The intensity lookup
 * builds on the depth lookup, and all positions come from the private IndexOf.
 */
using System;

namespace syrarix.Data
{
    /// <summary>
    /// Versioned ERA5-Land rainfall statistics.
    /// </summary>
    public sealed class DesignRainfallTable
    {
        public const int CurrentSchemaVersion = 2;
        private const double MinutesPerHour = 60.0;
        public int SourceStartYear { get; set; }
        public int SourceEndYear { get; set; }
        public int SampleYears { get; set; }

        public int SchemaVersion { get; set; } = CurrentSchemaVersion;
        public string Source { get; set; } = "ERA5-Land";
        public int[] DurationsMinutes { get; set; } = Array.Empty<int>();
        public bool[] DurationEstimated { get; set; } = Array.Empty<bool>();
        public int[] ReturnPeriodsYears { get; set; } = Array.Empty<int>();
        public double[] DepthsMm { get; set; } = Array.Empty<double>();
        public double[] ObservedMaximaMm { get; set; } = Array.Empty<double>();
        /// <summary>
        /// True when either axis or the depth array is empty, or when SampleYears is zero or below;
        /// the estimate flags and observed maxima are not checked.
        /// </summary>
        public bool IsEmpty =>
            DurationsMinutes.Length == 0 ||
            ReturnPeriodsYears.Length == 0 ||
            DepthsMm.Length == 0 ||
            SampleYears <= 0;

        public bool TryGetDepthMm(int durationMinutes, int returnPeriodYears, out double depthMm)
        {
            depthMm = 0;
            int durationIndex = IndexOf(DurationsMinutes, durationMinutes);
            int returnIndex = IndexOf(ReturnPeriodsYears, returnPeriodYears);
            if (durationIndex < 0 || returnIndex < 0)
            {
                return false;
            }

            // Row-major position: with durations [60, 120] and return periods [2, 10, 100],
            // duration 120 and period 10 give 1 * 3 + 1 = 4.
            int valueIndex = durationIndex * ReturnPeriodsYears.Length + returnIndex;
            // Fails instead of throwing when DepthsMm holds fewer values than durations times
            // return periods.
            if (valueIndex < 0 || valueIndex >= DepthsMm.Length)
            {
                return false;
            }

            depthMm = DepthsMm[valueIndex];
            // A NaN, infinite or negative depth returns false, but depthMm still carries the
            // stored value.
            return double.IsFinite(depthMm) && depthMm >= 0;
        }

        public bool TryGetIntensityMmPerHour(int durationMinutes, int returnPeriodYears, out double mmPerHour)
        {
            mmPerHour = 0;
            // Keeps the division below from dividing by zero or giving a negative rate.
            if (durationMinutes <= 0)
            {
                return false;
            }

            if (!TryGetDepthMm(durationMinutes, returnPeriodYears, out double depthMm))
            {
                return false;
            }

            // Depth over hours: 30 mm over 90 minutes is 30 / 1.5 = 20 mm/h.
            mmPerHour = depthMm / (durationMinutes / MinutesPerHour);
            return true;
        }

        public bool IsDurationEstimated(int durationMinutes)
        {
            int durationIndex = IndexOf(DurationsMinutes, durationMinutes);
            // An unknown duration, or a flag array shorter than DurationsMinutes, reads as not
            // estimated.
            return durationIndex >= 0 && durationIndex < DurationEstimated.Length && DurationEstimated[durationIndex];
        }

        public bool TryGetObservedMaxMm(int durationMinutes, out double depthMm)
        {
            depthMm = 0;
            int durationIndex = IndexOf(DurationsMinutes, durationMinutes);
            if (durationIndex < 0 || durationIndex >= ObservedMaximaMm.Length)
            {
                return false;
            }

            depthMm = ObservedMaximaMm[durationIndex];
            return double.IsFinite(depthMm) && depthMm >= 0;
        }

        /// <summary>
        /// Linear scan for the first match, so a duplicate key resolves to its first position; a
        /// null array or a missing value gives -1.
        /// </summary>
        private static int IndexOf(int[] values, int value)
        {
            if (values == null)
            {
                return -1;
            }

            for (int index = 0; index < values.Length; index++)
            {
                if (values[index] == value)
                {
                    return index;
                }
            }

            return -1;
        }
    }
}
