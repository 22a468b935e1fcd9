/*
 * Holds the data for one analysis report page (date, hour span, image path, optional event name,
 * statistics and value range) and turns it into display labels. The label methods read only this
 * stored state, and NoSun is the only property settable after construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using syrarix.Data.Statistics;

namespace syrarix.Exporters.Report
{
    readonly record struct ComparativeMicroclimateContent(
        ComparativeMicroclimateRowContent[] Rows,
        int SelectedIndex
    );

    readonly record struct ComparativeMicroclimateRowContent(
        string Heading, string Body
    );

    class AnalysisPageResult
    {
        internal DateTime Date { get; }
        internal int Duration { get; }
        internal string BitmapPath { get; }
        internal string EventName { get; }
        internal IReadOnlyList<AnalysisStatistic> Statistics { get; }
        internal bool NoSun { get; set; }
        internal (double Min, double Max)? ValueRange { get; }

        internal AnalysisPageResult(System.DateTime date, int duration, string bitmapPath, string eventName = null, IReadOnlyList<AnalysisStatistic> statistics = null, (double Min, double Max)? valueRange = null)
        {
            Date = date;
            Duration = duration;
            BitmapPath = bitmapPath;
            EventName = eventName;
            Statistics = statistics;
            ValueRange = valueRange;
        }

        /// <summary>
        /// Invariant culture keeps month names in English, e.g. "21 June".
        /// </summary>
        internal string GetDateLabel()
            => Date.ToString("d MMMM", CultureInfo.InvariantCulture);

        /// <summary>
        /// Null, empty or whitespace names give null, so no stray separator appears; "  Summer  "
        /// gives " | Summer".
        /// </summary>
        internal static string EventSuffix(string name)
            => string.IsNullOrWhiteSpace(name) ? null : " | " + name.Trim();

        internal string GetEventSuffix()
            => EventSuffix(EventName);

        /// <summary>
        /// Drops " Solstice" first, so "Summer Solstice" becomes " | Summer".
        /// </summary>
        internal string GetShortEventSuffix()
            => EventSuffix(EventName?.Replace(" Solstice", ""));

        internal string GetShadowedPercentLabel()
        {
            if (Statistics == null) return null;
            // The first non-total row labelled "Shadowed", in any letter case, wins.
            foreach (AnalysisStatistic statistic in Statistics)
                if (!statistic.IsTotalRow && string.Equals(statistic.Label, "Shadowed", StringComparison.OrdinalIgnoreCase))
                    return ImageOverlayRenderer.FormatPercentage(statistic.Percentage) + "%";
            return null;
        }

        /// <summary>
        /// Hours are not wrapped at midnight, so hour 22 with Duration 4 prints "22–26 h".
        /// </summary>
        internal string GetHoursLabel()
            => $"{Date.Hour}\u2013{Date.Hour + Duration} h";
    }
}
