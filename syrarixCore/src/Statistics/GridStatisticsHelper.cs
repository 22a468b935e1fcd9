using System;

namespace syrarix.Core.Statistics
{
    /// <summary>
    /// Buckets values from a grid into an evenly spaced histogram over [minVal, maxVal].
    /// </summary>
    public static class GridStatisticsHelper
    {
        /// <summary>
        /// Computes a histogram bucket distribution for sparse grid samples.
        /// </summary>
        /// <param name="valueLookup">Lookup function returning cell value for index, or NaN/negative for no-data.</param>
        /// <param name="gridCount">Total number of grid cells.</param>
        /// <param name="minVal">Minimum value.</param>
        /// <param name="maxVal">Maximum value.</param>
        /// <param name="bucketCount">Histogram bucket count.</param>
        /// <returns>A tuple containing valid sample count and bucket distribution counts.</returns>
        public static (int ValidCount, int[] Histogram) ComputeValueHistogram(
            Func<int, float> valueLookup,
            int gridCount,
            float minVal,
            float maxVal,
            int bucketCount)
        {
            if (valueLookup == null || gridCount <= 0 || bucketCount <= 0 || maxVal <= minVal)
            {
                // Invalid input still returns an array of bucketCount zeros, which is empty when
                // the count is not positive.
                return (0, new int[Math.Max(bucketCount, 0)]);
            }

            var histogram = new int[bucketCount];
            int validCount = 0;
            float range = maxVal - minVal;

            for (int i = 0; i < gridCount; i++)
            {
                float val = valueLookup(i);
                // Negative values are treated as no-data, so a range with minVal below zero never
                // fills its lower buckets.
                if (float.IsNaN(val) || val < 0.0f)
                {
                    continue;
                }

                // Bucket indices run from minVal to maxVal across bucketCount - 1 steps, and
                // truncation means only maxVal itself reaches the top bucket. With min 0, max 10
                // and 11 buckets, the value 9.9 goes to bucket 9.
                int bucketIdx = (int)((val - minVal) / range * (bucketCount - 1));
                // Values outside the range are clamped into the end buckets rather than dropped.
                bucketIdx = Math.Clamp(bucketIdx, 0, bucketCount - 1);
                histogram[bucketIdx]++;
                validCount++;
            }

            return (validCount, histogram);
        }
    }
}
