/*
 * Turns a year of hourly weather into text and chart data for the insights view. Hour indices are
 * treated as hour-of-year positions (24 per day, capped at 8760), and each is mapped onto a fixed
 * non-leap calendar to print a date. UTCI values are grouped into stress bands, and one
 * representative hour is reported per band. Hourly wind is counted into direction sectors and
 * speed bins to build yearly, seasonal, time-of-day and custom-range wind roses. Smaller helpers
 * summarise the data (peak month, wettest month, dry spells, dominant direction), and others pick
 * theme-dependent colours, re-tinting icons when style colours change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using syrarix.Core.Weather;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using syrarix.UI.Core.Controls;
using SkiaSharp;

namespace syrarix.UI;

public static partial class InsightsUI {
    readonly partial record struct InsightWeatherFrame(DailyWeather[] Daily, HourlyWeatherData[] Hourly);

    /// <summary>
    /// Exclusive upper bounds, one per speed bin; a speed of 5 lands in bin 2 because 4 ≤ 5 &lt; 6,
    /// and the infinite last bound catches every speed of 8 or more.
    /// </summary>
    private static readonly float[] WindRoseSpeedBinUpperBounds = [2f, 4f, 6f, 8f, float.PositiveInfinity];
    /// <summary>
    /// Static, so these remembered choices are shared process-wide and persist across every use of
    /// InsightsUI until reassigned.
    /// </summary>
    static double _rememberedUtciStartHour = 9;
    static double _rememberedUtciEndHour = 18;
    static double _rememberedHeatingCelsius = 10;
    static double _rememberedCoolingCelsius = 18;
    static WindRoseMonthRange[] _rememberedCustomWindRoseRanges = [new(startMonth: 1, endMonth: 12)];
    static int _rememberedDesignReturnPeriodIndex = 2;

    /// <summary>
    /// Each band is passed as (minExclusive, maxInclusive], with the same cut points
    /// GetUtciStressLabel uses, so a value of exactly -27 counts as strong cold rather than very
    /// strong cold. The open-ended extreme bands use infinities, which makes
    /// FindRepresentativeUtciStressIndex pick the coldest or hottest hour instead of the hour
    /// nearest the band centre. The slight cold and no stress bands are not filled here.
    /// </summary>
    private static void UpdateUtciStressRepresentativeTable(
        TextBlock extremeColdTarget,
        TextBlock veryStrongColdTarget,
        TextBlock strongColdTarget,
        TextBlock moderateColdTarget,
        TextBlock extremeHeatTarget,
        TextBlock veryStrongHeatTarget,
        TextBlock strongHeatTarget,
        TextBlock moderateHeatTarget,
        float[]? values,
        bool useImperial) {
        extremeColdTarget.Text = FormatUtciStressRepresentativeOccurrence(
            values,
            minExclusive: double.NegativeInfinity,
            maxInclusive: -40,
            useImperial: useImperial);
        veryStrongColdTarget.Text = FormatUtciStressRepresentativeOccurrence(
            values,
            minExclusive: -40,
            maxInclusive: -27,
            useImperial: useImperial);
        strongColdTarget.Text = FormatUtciStressRepresentativeOccurrence(
            values,
            minExclusive: -27,
            maxInclusive: -13,
            useImperial: useImperial);
        moderateColdTarget.Text = FormatUtciStressRepresentativeOccurrence(
            values,
            minExclusive: -13,
            maxInclusive: 0,
            useImperial: useImperial);
        extremeHeatTarget.Text = FormatUtciStressRepresentativeOccurrence(
            values,
            minExclusive: 46,
            maxInclusive: double.PositiveInfinity,
            useImperial: useImperial);
        veryStrongHeatTarget.Text = FormatUtciStressRepresentativeOccurrence(
            values,
            minExclusive: 38,
            maxInclusive: 46,
            useImperial: useImperial);
        strongHeatTarget.Text = FormatUtciStressRepresentativeOccurrence(
            values,
            minExclusive: 32,
            maxInclusive: 38,
            useImperial: useImperial);
        moderateHeatTarget.Text = FormatUtciStressRepresentativeOccurrence(
            values,
            minExclusive: 26,
            maxInclusive: 32,
            useImperial: useImperial);
    }

    /// <summary>
    /// Converts the chosen hour index into text on a non-leap calendar. Index 1000 gives day 41 and
    /// hour 16, which prints as "February 11th 16:00", followed by the temperature in parentheses.
    /// Returns "--" when no hour falls in the band.
    /// </summary>
    private static string FormatUtciStressRepresentativeOccurrence(
        float[]? values,
        double minExclusive,
        double maxInclusive,
        bool useImperial) {
        int? index = FindRepresentativeUtciStressIndex(values, minExclusive, maxInclusive);
        if (!index.HasValue || values == null)
            return "--";

        int safeIndex = Math.Clamp(index.Value, 0, values.Length - 1);
        int dayOfYear = safeIndex / 24;
        // The day is clamped to 364, so an index past the first 8760 hours still prints as a date
        // no later than December 31st.
        DateTime date = new DateTime(2001, 1, 1).AddDays(Math.Clamp(dayOfYear, 0, 364));
        float utci = values[safeIndex];
        return $"**{date.ToString("MMMM", CultureInfo.InvariantCulture)} {FormatOrdinalDay(date.Day)} {safeIndex % 24:00}:00** ({FormatCompactTemperature(utci, useImperial)})";
    }

    /// <summary>
    /// Scans only the first 8760 finite values and returns null for null or empty input, or when no
    /// value falls in the band.
    /// </summary>
    private static int? FindRepresentativeUtciStressIndex(
        float[]? values,
        double minExclusive,
        double maxInclusive) {
        if (values == null || values.Length == 0)
            return null;

        int? selected = null;
        double bestDistance = double.PositiveInfinity;
        double selectedTemperature = 0;
        // The centre matters only for finite bands; bands with an infinite bound leave the loop
        // through the branches below before any distance is computed.
        double center = double.IsInfinity(minExclusive) || double.IsInfinity(maxInclusive)
            ? 0
            : (minExclusive + maxInclusive) * 0.5;

        int hourCount = Math.Min(values.Length, 8760);
        for (int i = 0; i < hourCount; i++) {
            float value = values[i];
            if (float.IsNaN(value) || float.IsInfinity(value))
                continue;
            if (value <= minExclusive || value > maxInclusive)
                continue;

            // For the open cold band, the lowest value wins. The comparison is strict, so the
            // earliest of several equal minima is kept.
            if (double.IsNegativeInfinity(minExclusive)) {
                if (!selected.HasValue || value < selectedTemperature) {
                    selectedTemperature = value;
                    selected = i;
                }
                continue;
            }

            if (double.IsPositiveInfinity(maxInclusive)) {
                if (!selected.HasValue || value > selectedTemperature) {
                    selectedTemperature = value;
                    selected = i;
                }
                continue;
            }

            // For a finite band, the hour closest to the midpoint wins. In (-13, 0] the centre is
            // -6.5, so -6 and -7 tie at 0.5, and the earlier hour is kept because the comparison
            // is strict.
            double distance = Math.Abs(value - center);
            if (distance < bestDistance) {
                bestDistance = distance;
                selected = i;
            }
        }

        return selected;
    }

    /// <summary>
    /// Describes indices[0] as the representative hour. Any further indices are summarised as extra
    /// days, or as extra hours when they all share the first one's day. For indices [30, 31, 60],
    /// days 1, 1 and 2 give "(1 more day)"; for [30, 31], zero extra days falls through to "(1 more
    /// hour)".
    /// </summary>
    private static string FormatExtremaOccurrence(float[]? values, int[] indices, bool useImperial) {
        if (values == null || indices.Length == 0)
            return "--";

        int safeIndex = indices[0];
        int dayOfYear = safeIndex / 24;
        DateTime date = new DateTime(2001, 1, 1).AddDays(Math.Clamp(dayOfYear, 0, 364));
        // Only the array read is clamped. The date is computed from the raw index, with just the
        // day clamped to the calendar year.
        float utci = values[Math.Clamp(safeIndex, 0, values.Length - 1)];
        string representative = $"{date.ToString("MMMM", CultureInfo.InvariantCulture)} {FormatOrdinalDay(date.Day)} {safeIndex % 24:00}:00, {FormatCompactTemperature(utci, useImperial)} ({GetUtciStressLabel(utci)})";
        if (indices.Length == 1)
            return representative;

        int moreDays = indices
            .Select(index => index / 24)
            .Distinct()
            .Count() - 1;
        if (moreDays > 0)
            return $"{representative} ({moreDays} more {FormatNoun(moreDays, "day", "days")})";

        int moreHours = indices.Length - 1;
        return $"{representative} ({moreHours} more {FormatNoun(moreHours, "hour", "hours")})";
    }

    /// <summary>
    /// Each threshold is an exclusive lower bound. A UTCI of exactly 46 is "very strong heat" and
    /// exactly 9 is "slight cold".
    /// </summary>
    private static string GetUtciStressLabel(double utci) {
        if (utci > 46) return "extreme heat";
        if (utci > 38) return "very strong heat";
        if (utci > 32) return "strong heat";
        if (utci > 26) return "moderate heat";
        if (utci > 9) return "no stress";
        if (utci > 0) return "slight cold";
        if (utci > -13) return "moderate cold";
        if (utci > -27) return "strong cold";
        if (utci > -40) return "very strong cold";
        return "extreme cold";
    }

    /// <summary>
    /// Numbers ending in 11 to 13 take "th"; otherwise the last digit chooses the suffix, so 21
    /// gives "21st" and 112 gives "112th". The suffix is worked out from the absolute value, but
    /// the original signed number is printed.
    /// </summary>
    private static string FormatOrdinalDay(int day) {
        int dayValue = Math.Abs(day);
        int mod100 = dayValue % 100;
        string suffix;
        if (mod100 is >= 11 and <= 13)
            suffix = "th";
        else
            suffix = (dayValue % 10) switch {
                1 => "st",
                2 => "nd",
                3 => "rd",
                _ => "th"
            };
        return $"{day}{suffix}";
    }

    private static string FormatNoun(int count, string singular, string plural) =>
        count == 1 ? singular : plural;

    /// <summary>
    /// When there is no hourly data, all three charts are cleared with null so no stale roses
    /// remain. Otherwise only the first 8760 hours feed the charts.
    /// </summary>
    private static void UpdateWindRoseData(
        IGlobalSettings globalSettings,
        WindRoseChart yearlyWindRose,
        WindRoseChart seasonalWindRoses,
        WindRoseChart dailyWindRoses) {
        HourlyWeatherData[]? source = globalSettings.HourlyWeatherData;
        if (source == null || source.Length == 0) {
            yearlyWindRose.SetData(null);
            seasonalWindRoses.SetData(null);
            dailyWindRoses.SetData(null);
            return;
        }

        HourlyWeatherData[] data = source.Take(8760).ToArray();
        yearlyWindRose.SetData([BuildWindRosePlot("Year", data)]);

        bool isSouthern = globalSettings.IsSouthernHemisphere;
        // The subtitle is built from the first and last entry of each month array, so each season
        // must return at least one month.
        int[] winterMonths = GetSeasonMonths("Winter", isSouthern);
        int[] springMonths = GetSeasonMonths("Spring", isSouthern);
        int[] summerMonths = GetSeasonMonths("Summer", isSouthern);
        int[] autumnMonths = GetSeasonMonths("Autumn", isSouthern);
        seasonalWindRoses.SetData([
            BuildWindRosePlot(
                "Winter",
                data.Where(h => winterMonths.Contains(h.Month)),
                new WindRoseMonthRange(winterMonths[0], winterMonths[^1]).Label),
            BuildWindRosePlot(
                "Spring",
                data.Where(h => springMonths.Contains(h.Month)),
                new WindRoseMonthRange(springMonths[0], springMonths[^1]).Label),
            BuildWindRosePlot(
                "Summer",
                data.Where(h => summerMonths.Contains(h.Month)),
                new WindRoseMonthRange(summerMonths[0], summerMonths[^1]).Label),
            BuildWindRosePlot(
                "Autumn",
                data.Where(h => autumnMonths.Contains(h.Month)),
                new WindRoseMonthRange(autumnMonths[0], autumnMonths[^1]).Label)
        ]);

        // The three windows (6–13, 14–21, and 22–5 wrapping past midnight) together cover every
        // normalised hour exactly once. The labels use thin spaces around the en dash.
        dailyWindRoses.SetData([
            BuildWindRosePlot("Morning", data.Where(h => IsHourInWindow(NormalizeHour(h.Hour), 6, 13)), "6AM\u2009–\u20091PM"),
            BuildWindRosePlot("Afternoon", data.Where(h => IsHourInWindow(NormalizeHour(h.Hour), 14, 21)), "2PM\u2009–\u20099PM"),
            BuildWindRosePlot("Night", data.Where(h => {
                int hour = NormalizeHour(h.Hour);
                return hour >= 22 || hour <= 5;
            }), "10PM\u2009–\u20095AM")
        ]);
    }

    /// <summary>
    /// Each sector's BinFrequencies is the same array as its row in sectorHourBins, so normalising
    /// the rows in place also updates the sectors. Frequencies are divided by all hours, calm ones
    /// included, so sector bins plus CalmFrequency sum to 1. With 100 hours, 10 of them calm and 5
    /// north hours in bin 0, that bin becomes 0.05 and calm becomes 0.1. An empty source leaves
    /// every bin at 0 with a calm frequency of 0.
    /// </summary>
    private static WindRosePlot BuildWindRosePlot(string title, IEnumerable<HourlyWeatherData> source, string subtitle = "") {
        HourlyWeatherData[] hours = source.ToArray();
        float[][] sectorHourBins = new float[WindRoseSectorCount][];
        var sectors = new WindRosePlotSector[WindRoseSectorCount];
        for (int i = 0; i < WindRoseSectorCount; i++) {
            sectorHourBins[i] = new float[WindRoseSpeedBinUpperBounds.Length];
            sectors[i] = new WindRosePlotSector {
                DirectionCenter = i * 360f / WindRoseSectorCount,
                BinFrequencies = sectorHourBins[i]
            };
        }

        int calmHourCount = 0;
        int totalHours = hours.Length;
        if (totalHours > 0) {
            foreach (HourlyWeatherData hour in hours) {
                // Non-finite or negative speeds become 0 and are then compared with the calm
                // threshold like any other speed.
                float speed = ToNonNegativeFloat(hour.WindSpeed);
                if (speed < WindRoseCalmThreshold) {
                    calmHourCount++;
                    continue;
                }

                // A non-finite direction is treated as 0 degrees before the nearest sector is
                // chosen.
                int sectorIndex = WindRoseAnalyzer.NearestSector(ToFiniteFloat(hour.WindDirection), WindRoseSectorCount);
                int speedBin = GetWindRoseSpeedBin(speed);
                sectorHourBins[sectorIndex][speedBin]++;
            }

            for (int sectorIndex = 0; sectorIndex < WindRoseSectorCount; sectorIndex++) {
                for (int speedBin = 0; speedBin < sectorHourBins[sectorIndex].Length; speedBin++)
                    sectorHourBins[sectorIndex][speedBin] /= totalHours;
            }
        }

        return new WindRosePlot {
            Title = title,
            Subtitle = subtitle,
            Sectors = sectors,
            CalmFrequency = totalHours > 0 ? calmHourCount / (float)totalHours : 0,
            TotalHours = totalHours
        };
    }

    /// <summary>
    /// Returns the first bin whose bound exceeds the speed. The final fallback is reached only when
    /// no comparison succeeds, as with NaN.
    /// </summary>
    private static int GetWindRoseSpeedBin(float speed) {
        for (int i = 0; i < WindRoseSpeedBinUpperBounds.Length; i++) {
            if (speed < WindRoseSpeedBinUpperBounds[i])
                return i;
        }

        return WindRoseSpeedBinUpperBounds.Length - 1;
    }

    private static bool IsHourInWindow(int hour, int startInclusive, int endInclusive) =>
        hour >= startInclusive && hour <= endInclusive;

    /// <summary>
    /// Maps any integer hour into 0–23: 24 becomes 0, 25 becomes 1, and -1 becomes 23 after the
    /// negative remainder is shifted up.
    /// </summary>
    private static int NormalizeHour(int hour) {
        if (hour == 24)
            return 0;

        int normalized = hour % 24;
        return normalized < 0 ? normalized + 24 : normalized;
    }

    /// <summary>
    /// NaN and infinities become 0, so one bad reading can't turn a sum or a bin index non-finite.
    /// </summary>
    private static float ToFiniteFloat(double value) =>
        double.IsNaN(value) || double.IsInfinity(value) ? 0 : (float)value;

    private static float ToNonNegativeFloat(double value) =>
        MathF.Max(0, ToFiniteFloat(value));

    private static double ToFiniteDouble(double value) =>
        double.IsNaN(value) || double.IsInfinity(value) ? 0 : value;

    private static double ToNonNegativeDouble(double value) =>
        Math.Max(0, ToFiniteDouble(value));

    private static string BuildStartNotesText() =>
        "Use the baseline to compare current weather, projected climate analogs, and annual thermal rhythm before moving into topic-specific analysis.";

    /// <summary>
    /// Names displayable 2050 and 2075 analogs first. If there are none, it reports that analogs
    /// are still being computed when projection data is missing. Otherwise it lists any analog
    /// flagged NoAnalogExists that still carries a city name, and falls back to a pending message
    /// when there is none. The fixed explanatory sentence is always appended.
    /// </summary>
    private static string BuildClimateAnalogExplanationText(IGlobalSettings globalSettings, SiteInsightsSnapshot? snapshot) {
        List<string> analogMatches = [];

        if (IsDisplayableClimateAnalog(snapshot?.ClimateAnalog2050)) {
            var analog2050 = snapshot!.ClimateAnalog2050!;
            analogMatches.Add($"2050 conditions resemble {analog2050.CityName}");
        }

        if (IsDisplayableClimateAnalog(snapshot?.ClimateAnalog2075)) {
            var analog2075 = snapshot!.ClimateAnalog2075!;
            analogMatches.Add($"2075 conditions resemble {analog2075.CityName}");
        }

        string analogLead;
        if (analogMatches.Count > 0) {
            analogLead = string.Join(", ", analogMatches) + ".";
        } else if (!HasProjectionClimateData(globalSettings)) {
            analogLead = "Projected analog cities are being calculated from the future weather package for this location.";
        } else {
            List<string> availableProjectionMatches = [];
            var analog2050 = snapshot?.ClimateAnalog2050;
            if (analog2050 is { NoAnalogExists: true } && !string.IsNullOrWhiteSpace(analog2050.CityName))
                availableProjectionMatches.Add($"2050: {analog2050.CityName}");

            var analog2075 = snapshot?.ClimateAnalog2075;
            if (analog2075 is { NoAnalogExists: true } && !string.IsNullOrWhiteSpace(analog2075.CityName))
                availableProjectionMatches.Add($"2075: {analog2075.CityName}");

            analogLead = availableProjectionMatches.Count > 0
                ? string.Join(" ", availableProjectionMatches)
                : "Projected analog cities are being calculated from the available projection data.";
        }

        return analogLead + " Climate analogs translate projected weather into familiar places, helping the team ask what construction, planting, shading, and public-space strategies already work under a similar thermal and rainfall regime.";
    }

    /// <summary>
    /// Covers all four combinations of sun and wind exposure.
    /// </summary>
    private static string BuildUtciScenarioDescription(bool includeSun, bool includeWind) {
        if (includeSun && includeWind) return "sun and wind exposure";
        if (includeSun) return "sun exposure with sheltered wind";
        if (includeWind) return "shade with wind exposure";
        return "shade with sheltered wind";
    }

    /// <summary>
    /// Months outside 1–12 are folded into January. An empty sequence also yields January. Ties
    /// keep the group seen first, because OrderByDescending is a stable sort.
    /// </summary>
    private static string GetPeakMonth(IEnumerable<HourlyWeatherData> hours, Func<HourlyWeatherData, double> selector) {
        int peakMonth = hours
            .GroupBy(h => {
                int month = h.Month;
                return month is >= 1 and <= 12 ? h.Month : 1;
            })
            .Select(g => new { Month = g.Key, Total = g.Sum(selector) })
            .OrderByDescending(g => g.Total)
            .FirstOrDefault()?.Month ?? 1;
        return CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(peakMonth);
    }

    /// <summary>
    /// Hours whose month is not listed contribute nothing; an empty month list sums to 0.
    /// </summary>
    private static double SumMonths(IEnumerable<HourlyWeatherData> hours, Func<HourlyWeatherData, double> selector, params int[] months) {
        HashSet<int> monthSet = months.ToHashSet();
        return hours.Where(h => monthSet.Contains(h.Month)).Sum(selector);
    }

    /// <summary>
    /// Only hours with a finite speed of at least 0.5 are counted. Ties on count go to the earlier
    /// compass point (N before NE, and so on), and the result is "calm" when no hour qualifies.
    /// </summary>
    private static string DominantDirection(IEnumerable<HourlyWeatherData> hours) {
        return hours
            .Where(h => ToNonNegativeDouble(h.WindSpeed) >= 0.5)
            .Select(h => DirectionLabel(h.WindDirection))
            .GroupBy(label => label)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => DirectionOrder(group.Key))
            .Select(group => group.Key)
            .FirstOrDefault() ?? "calm";
    }

    /// <summary>
    /// Negative precipitation is clamped to 0 before monthly totals are taken, and out-of-range
    /// months count as January. Empty input returns January with 0.
    /// </summary>
    private static (string Label, double Amount) GetWettestMonth(IEnumerable<DailyWeather> daily) {
        var wettest = daily
            .GroupBy(d => {
                int month = d.Date.Month;
                return month is >= 1 and <= 12 ? d.Date.Month : 1;
            })
            .Select(g => new { Month = g.Key, Total = g.Sum(d => Math.Max(0, d.Precipitation)) })
            .OrderByDescending(g => g.Total)
            .FirstOrDefault();
        int month = wettest?.Month ?? 1;
        return (CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(month), wettest?.Total ?? 0);
    }

    /// <summary>
    /// A day with at most 1 of precipitation extends the current run, and any wetter day resets it.
    /// Runs follow sorted date order, so missing dates between entries do not break a run.
    /// </summary>
    private static int GetLongestDrySpell(IEnumerable<DailyWeather> daily) {
        int longest = 0;
        int current = 0;
        foreach (var day in daily.OrderBy(d => d.Date)) {
            if (day.Precipitation <= 1) {
                current++;
                longest = Math.Max(longest, current);
            } else current = 0;
        }
        return longest;
    }

    private static string DirectionLabel(double degrees) {
        string[] labels = ["N", "NE", "E", "SE", "S", "SW", "W", "NW"];
        // Folds any angle into [0, 360) before dividing by 45. For example, -10 becomes 350, then
        // 7.78, which rounds to 8 and wraps by modulo to N. Math.Round rounds midpoints to even,
        // so 22.5 maps to N while 67.5 (1.5 → 2) maps to E.
        int index = (int)Math.Round(((degrees % 360 + 360) % 360) / 45) % labels.Length;
        return labels[index];
    }

    /// <summary>
    /// Tie-break order for DominantDirection; any label outside the eight points sorts last.
    /// </summary>
    private static int DirectionOrder(string direction) => direction switch {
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

    /// <summary>
    /// Dark mode uses a semi-transparent container colour; light mode uses a slightly lightened
    /// pane background.
    /// </summary>
    private static SKColor CardColor() =>
        StyleManager.CurrentTheme.IsDarkMode
            ? StyleManager.GetColor(ColorKey.Container_Background).WithAlpha(210)
            : StyleManager.CurrentTheme.Lighten(StyleManager.GetColor(ColorKey.Pane_Background), 0.03f);

    private static SKColor MutedText() =>
        StyleManager.CurrentTheme.IsDarkMode
            ? new SKColor(180, 180, 180)
            : new SKColor(90, 90, 90);

    private static SKColor HeatmapLabelColor() =>
        StyleManager.CurrentTheme.IsDarkMode
            ? new SKColor(160, 160, 160)
            : SKColors.Gray;

    private static SKColor ChartLabelColor() =>
        StyleManager.CurrentTheme.IsDarkMode
            ? new SKColor(180, 180, 180)
            : SKColors.Black;

    /// <summary>
    /// Only changes to these keys trigger re-tinting in the colour-change handler below.
    /// </summary>
    static bool IsInsightsThemeColor(ColorKey key) =>
        key == ColorKey.Pane_Background ||
        key == ColorKey.Container_Background ||
        key == ColorKey.Text_Primary ||
        key == ColorKey.Text_Secondary ||
        key == ColorKey.Border_Default ||
        key == ColorKey.Border_Strong ||
        key == ColorKey.Accent_Primary;

    /// <summary>
    /// MarkDirty is needed so the map redraws with the new colours; the method must be called again
    /// after a theme switch.
    /// </summary>
    private static void ApplyWorldMapTheme(WorldMap worldMap) {
        bool isDarkMode = StyleManager.CurrentTheme.IsDarkMode;
        worldMap.LandFillColor = isDarkMode
            ? new SKColor(70, 70, 70)
            : new SKColor(220, 220, 220);
        worldMap.OutlineColor = isDarkMode
            ? new SKColor(100, 100, 100)
            : new SKColor(160, 160, 160);
        worldMap.PinLabelColor = isDarkMode
            ? new SKColor(220, 220, 220)
            : SKColors.Black;
        worldMap.MarkDirty();
    }

    /// <summary>
    /// Unnamed ranges are titled with a 1-based position, so index 0 becomes "Custom 1". Unlike
    /// UpdateWindRoseData, this uses all hourly data without the 8760-hour cap, and missing data
    /// yields an empty plot.
    /// </summary>
    private static WindRosePlot BuildCustomWindRosePlot(
        IGlobalSettings settings,
        WindRoseMonthRange range,
        int index) =>
        BuildWindRosePlot(
            string.IsNullOrWhiteSpace(range.Name)
                ? $"Custom {index + 1}"
                : range.Name,
            (settings.HourlyWeatherData ?? Array.Empty<HourlyWeatherData>())
                .Where(hour => range.ContainsMonth(hour.Month)),
            range.Label);

    /// <summary>
    /// Subscribes to the static ColorChanged event. The TrackDispose callback removes that
    /// subscription when the glyph is disposed; without it, the static event would keep calling
    /// into, and referencing, a disposed glyph.
    /// </summary>
    private static void ThemeWindRoseIcon(Icon glyph) {
        glyph.TintColor = StyleManager.GetColor(ColorKey.Text_Primary);

        void OnStyleColorChanged(ColorKey key) {
            if (!IsInsightsThemeColor(key))
                return;

            glyph.TintColor = StyleManager.GetColor(ColorKey.Text_Primary);
            glyph.MarkDirty();
        }

        StyleManager.ColorChanged += OnStyleColorChanged;
        glyph.TrackDispose(() => StyleManager.ColorChanged -= OnStyleColorChanged);
    }

}
