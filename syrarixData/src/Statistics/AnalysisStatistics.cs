/*
 * Holds the results of an analysis as display objects. AnalysisStatistic is one legend row: a
 * label, area in square metres, percentage, bar fraction, ARGB colour, and a flag marking the
 * total row. AnalysisStatisticsResult bundles those rows with a histogram, the valid-pixel and
 * bucket counts, an optional note and variant key, and optional raw and trimmed value ranges. Both
 * constructors store their arguments unchanged.
 */
using System.Collections.Generic;

namespace syrarix.Data.Statistics
{
    public class AnalysisStatistic
    {
        public string Label { get; }
        public double AreaSqM { get; }
        public double Percentage { get; }
        public double BarFraction { get; }
        public int ColorArgb { get; }
        public bool IsTotalRow { get; }
        
        public AnalysisStatistic(string label, double areaSqM, double percentage, double barFraction, int colorArgb, bool isTotalRow = false)
        {
            Label = label;
            AreaSqM = areaSqM;
            Percentage = percentage;
            BarFraction = barFraction;
            ColorArgb = colorArgb;
            IsTotalRow = isTotalRow;
        }
    }

    public class AnalysisStatisticsResult
    {
        /// <summary>
        /// This note tells users that percentages are unaffected by a legend filter.
        /// </summary>
        public const string LegendFilterActiveNote =
            "Legend filter active. Percentages still refer to the full model.";

        public IReadOnlyList<AnalysisStatistic> Items { get; }
        public int[] Histogram { get; }
        public int ValidPixelCount { get; }
        public int BucketCount { get; }
        public string Note { get; }
        public string VariantKey { get; }
        /// <summary>
        /// A null range value means none was supplied; each of the four defaults to null.
        /// </summary>
        public double? MinValue { get; }
        public double? MaxValue { get; }
        public double? TrimmedMinValue { get; }
        public double? TrimmedMaxValue { get; }

        public AnalysisStatisticsResult(
            IReadOnlyList<AnalysisStatistic> items,
            int[] histogram,
            int validPixelCount,
            int bucketCount,
            string note = null,
            string variantKey = null,
            double? minValue = null,
            double? maxValue = null,
            double? trimmedMinValue = null,
            double? trimmedMaxValue = null)
        {
            Items = items;
            // The array reference is stored as given, and its length is not checked against
            // BucketCount.
            Histogram = histogram;
            ValidPixelCount = validPixelCount;
            BucketCount = bucketCount;
            Note = note;
            VariantKey = variantKey;
            MinValue = minValue;
            MaxValue = maxValue;
            TrimmedMinValue = trimmedMinValue;
            TrimmedMaxValue = trimmedMaxValue;
        }
    }
}
