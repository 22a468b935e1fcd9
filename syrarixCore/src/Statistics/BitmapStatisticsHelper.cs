using System;
using System.Collections.Generic;
using System.Drawing;

namespace syrarix.Core.Statistics
{
    /// <summary>
    /// Turns color-mapped renders, where each palette entry stands for one value bucket, into hit
    /// counts per bucket and derived statistics.
    /// </summary>
    public static class BitmapStatisticsHelper
    {
        /// <summary>
        /// Compacts a BGRA byte array into a continuous array of valid color hits.
        /// Uses a fast hash map to associate hit colors to their respective bucket indices.
        /// </summary>
        /// <param name="pixels">BGRA byte array.</param>
        /// <param name="width">Bitmap width in pixels.</param>
        /// <param name="height">Bitmap height in pixels.</param>
        /// <param name="colors">The baked continuous color sequence array.</param>
        /// <param name="mutedColor">Optional color to ignore (e.g. disabled color in gradient image baking).</param>
        /// <returns>A tuple containing valid pixel count and a histogram counting hits per color bucket.</returns>
        public static (int ValidCount, int[] Histogram) ComputeHitCountHistogram(
            byte[] pixels,
            int width,
            int height,
            Color[] colors,
            Color? mutedColor = null)
        {
            // With missing input or an empty palette the histogram is empty, so callers must not
            // index into it.
            if (pixels == null || colors == null || colors.Length == 0 || width <= 0 || height <= 0)
            {
                return (0, Array.Empty<int>());
            }

            // Nearest Color Lookup Map (for palettes baked with color snapping/quantization, e.g. in DivergingPalette)
            var closestMap = new Dictionary<int, int>(colors.Length);
            for (int i = 0; i < colors.Length; i++)
            {
                int packedRgb = PackRgb(colors[i].R, colors[i].G, colors[i].B);
                // Only the first occurrence of a color builds its run. A color that reappears
                // later, apart from that run, keeps the earlier bucket.
                if (!closestMap.ContainsKey(packedRgb))
                {
                    // A run of identical neighbouring palette entries maps to its middle index, so
                    // a snapped color lands in the centre of its run. For entries 4 to 7 sharing
                    // one color, the bucket is (4 + 7) / 2 = 5.
                    int start = i;
                    int end = i;
                    for (int j = i + 1; j < colors.Length; j++)
                    {
                        if (colors[j].R != colors[i].R ||
                            colors[j].G != colors[i].G ||
                            colors[j].B != colors[i].B)
                        {
                            break;
                        }
                        end = j;
                    }
                    closestMap[packedRgb] = (start + end) / 2;
                }
            }

            var histogram = new int[colors.Length];
            int validCount = 0;

            // The muted color is compared with alpha included, so a pixel with the same RGB but a
            // different alpha still counts.
            int preciseMuted = mutedColor.HasValue 
                ? PackArgb(mutedColor.Value.A, mutedColor.Value.R, mutedColor.Value.G, mutedColor.Value.B) 
                : 0;
            bool hasMuted = mutedColor.HasValue;

            // Assumes four bytes per pixel in B, G, R, A order and at least width * height * 4
            // bytes in the buffer.
            int totalPixels = width * height;
            for (int p = 0; p < totalPixels; p++)
            {
                int offset = p * 4;
                byte b = pixels[offset];
                byte g = pixels[offset + 1];
                byte r = pixels[offset + 2];
                byte a = pixels[offset + 3];

                // Filter out background (pixels not rendered on model)
                if ((b | g | r) == 0)
                {
                    continue;
                }

                // Filter out disabled/muted pixels
                if (hasMuted && PackArgb(a, r, g, b) == preciseMuted)
                {
                    continue;
                }

                int packedRgb = PackRgb(r, g, b);
                // Colors that match no palette entry exactly are dropped and do not count toward
                // validCount.
                if (closestMap.TryGetValue(packedRgb, out int bucket))
                {
                    histogram[bucket]++;
                    validCount++;
                }
            }

            return (validCount, histogram);
        }

        /// <summary>
        /// Finds the bucket index encompassing the target percentile.
        /// </summary>
        /// <param name="histogram">Histogram counts.</param>
        /// <param name="validCount">Total valid samples.</param>
        /// <param name="percentile">Percentile (0.0 to 1.0).</param>
        /// <returns>The bucket index.</returns>
        public static int ComputePercentile(int[] histogram, int validCount, double percentile)
        {
            if (histogram == null || histogram.Length == 0 || validCount <= 0)
            {
                return 0;
            }

            percentile = Math.Clamp(percentile, 0.0, 1.0);
            // Ceiling makes the target the smallest sample count that reaches the percentile. For
            // 10 samples at 0.25 the target is 3, so the bucket holding the third sample is
            // returned.
            int sampleTarget = (int)Math.Ceiling(validCount * percentile);
            // A percentile of 0 gives a target of 0 and returns the first bucket, even when that
            // bucket is empty.
            if (sampleTarget <= 0)
            {
                return 0;
            }

            int cumulative = 0;
            for (int i = 0; i < histogram.Length; i++)
            {
                cumulative += histogram[i];
                if (cumulative >= sampleTarget)
                {
                    return i;
                }
            }
            // Reached only when validCount exceeds the histogram total.
            return histogram.Length - 1;
        }

        /// <summary>
        /// Computes the weighted average value of the histogram distribution.
        /// </summary>
        /// <param name="histogram">Histogram counts.</param>
        /// <param name="validCount">Total valid samples.</param>
        /// <returns>Weighted average bucket index.</returns>
        public static double ComputeWeightedAverage(int[] histogram, int validCount)
        {
            if (histogram == null || histogram.Length == 0 || validCount <= 0)
            {
                return 0.0;
            }

            double sum = 0;
            for (int i = 0; i < histogram.Length; i++)
            {
                sum += (double)i * histogram[i];
            }
            // The result is in bucket-index units, not in value units. Callers map it back through
            // the palette or value range.
            return sum / validCount;
        }

        /// <summary>
        /// Computes the percentage of valid color pixels above a specified threshold bucket index.
        /// </summary>
        /// <param name="histogram">Histogram counts.</param>
        /// <param name="validCount">Total valid samples.</param>
        /// <param name="thresholdBucket">Threshold bucket.</param>
        /// <returns>Percent above threshold (0.0 to 100.0).</returns>
        public static double ComputePercentAboveThreshold(int[] histogram, int validCount, int thresholdBucket)
        {
            if (histogram == null || histogram.Length == 0 || validCount <= 0)
            {
                return 0.0;
            }

            int count = 0;
            // The threshold bucket itself is included. A negative threshold would throw on the
            // first read.
            for (int i = thresholdBucket; i < histogram.Length; i++)
            {
                count += histogram[i];
            }
            return 100.0 * count / validCount;
        }

        private static int PackRgb(byte r, byte g, byte b)
        {
            return (r << 16) | (g << 8) | b;
        }

        private static int PackArgb(byte a, byte r, byte g, byte b)
        {
            return (a << 24) | (r << 16) | (g << 8) | b;
        }
    }
}
