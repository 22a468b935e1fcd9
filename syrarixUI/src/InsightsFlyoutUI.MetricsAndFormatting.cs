/*
 * Builds the insights flyout's metric cards and fills them with weather figures and prose. Each
 * card constructor appends its panel to a caller-owned themedPanels list, and CreateMetric also
 * appends its caption to mutedLabels, so the caller can recolour them later. Formatting helpers
 * take values in °C, m/s and mm and convert them to imperial on request; a regex pass rewrites the
 * same units inside free-text site summaries. The update and narrative methods read daily and
 * hourly weather from IGlobalSettings and write placeholder text when data is missing. The UTCI
 * comfort count, sunlight text and hourly wind directions use only the first 8760 hourly rows,
 * read as 24-hour blocks.
 */
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using syrarix.UI.Core.Controls;
using SkiaSharp;

namespace syrarix.UI;

public static partial class InsightsFlyoutUI
{
    /// <summary>
    /// Three of the four overloads set DocumentationId only for a non-blank id, so a blank id
    /// leaves the card as CreateCard built it. Every overload appends the card to themedPanels
    /// before returning it.
    /// </summary>
    static StackPanel CreateThemedCard(List<Panel> themedPanels, string documentationId, string title, params Control[] children)
    {
        var card = CreateCard(title, children);
        if (!string.IsNullOrWhiteSpace(documentationId))
            card.DocumentationId = documentationId;
        themedPanels.Add(card);
        return card;
    }

    /// <summary>
    /// This overload never sets DocumentationId.
    /// </summary>
    static StackPanel CreateThemedCard(List<Panel> themedPanels, string title, params Control[] children)
    {
        var card = CreateCard(title, children);
        themedPanels.Add(card);
        return card;
    }

    static StackPanel CreateThemedCard(List<Panel> themedPanels, string documentationId, Label titleLabel, params Control[] children)
    {
        var card = CreateCard(titleLabel, children);
        if (!string.IsNullOrWhiteSpace(documentationId))
            card.DocumentationId = documentationId;
        themedPanels.Add(card);
        return card;
    }

    static StackPanel CreateThemedCard(List<Panel> themedPanels, string documentationId, string title, LabelFont titleFont, TextAlignment titleAlignment, params Control[] children)
    {
        var card = CreateCard(title, titleFont, titleAlignment, children);
        if (!string.IsNullOrWhiteSpace(documentationId))
            card.DocumentationId = documentationId;
        themedPanels.Add(card);
        return card;
    }

    /// <summary>
    /// The value TextBlock is handed back through the out parameter so a later UpdateMetrics call
    /// can write into it; it shows "--" until then. The caption is added before the value, so it
    /// sits above the value in the vertical stack.
    /// </summary>
    static StackPanel CreateMetric(string label, out TextBlock valueLabel, List<Panel> themedPanels, List<Label> mutedLabels, string documentationId)
    {
        valueLabel = new TextBlock("--")
        {
            Font = LabelFont.ParagraphHeader,
            TextAlignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            LineHeightMultiplier = 1.15f,
        };
        var metric = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 2f,
            Padding = new Padding(9f),
            CornerRadius = 6f,
            BackgroundColor = CardColor(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        if (!string.IsNullOrWhiteSpace(documentationId))
            metric.DocumentationId = documentationId;
        themedPanels.Add(metric);

        var metricLabel = new Label(label)
        {
            Font = LabelFont.Label,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            OverrideTextColor = MutedText(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // The caption goes into mutedLabels because its colour comes from MutedText() at build
        // time and has to be reapplied on a theme change.
        mutedLabels.Add(metricLabel);
        metric.AddChild(metricLabel);
        metric.AddChild(valueLabel);
        return metric;
    }

    /// <summary>
    /// These titles only switch the unit in parentheses, so they must get the same useImperial flag
    /// as the formatter that fills the value, or the title and the number will disagree.
    /// </summary>
    static string GetWindVelocityTitle(bool useImperial) => "Wind velocity (" + (useImperial ? "mph" : "m/s") + ")";
    static string GetUtciTemperatureTitle(bool useImperial) => "UTCI (" + (useImperial ? "°F" : "°C") + ")";
    static string GetPrecipitationTitle(bool useImperial) => "Precipitation (" + (useImperial ? "in" : "mm") + ")";

    /// <summary>
    /// Interpolation uses the current culture, so the decimal separator follows the thread culture.
    /// Example: FormatTemperature(21, true) gives 21 * 9 / 5 + 32 = 69.8, shown as "69.8 °F".
    /// </summary>
    static string FormatTemperature(double celsius, bool useImperial)
        => useImperial ? $"{CelsiusToFahrenheit(celsius):0.0} °F" : $"{celsius:0.0} °C";

    static string FormatWindSpeed(double metersPerSecond, bool useImperial)
        => useImperial ? $"{metersPerSecond * MetersPerSecondToMilesPerHour:0.0} mph" : $"{metersPerSecond:0.0} m/s";

    /// <summary>
    /// Metric rainfall is rounded to whole millimetres, but imperial keeps two decimals, because
    /// inch totals are much smaller numbers.
    /// </summary>
    static string FormatPrecipitation(double millimeters, bool useImperial)
        => useImperial ? $"{millimeters * MillimetersToInches:0.00} in" : $"{millimeters:0} mm";

    /// <summary>
    /// FahrenheitToCelsius below is the exact inverse: 100 °C maps to 212 °F and back, and -40 is
    /// the same on both scales.
    /// </summary>
    static double CelsiusToFahrenheit(double celsius)
        => celsius * 9.0 / 5.0 + 32.0;

    static double FahrenheitToCelsius(double fahrenheit)
        => (fahrenheit - 32.0) * 5.0 / 9.0;

    /// <summary>
    /// The "0.#" format drops a trailing zero: 20.0 gives "20°C" and 20.46 gives "20.5°C". Unlike
    /// FormatTemperature, no space comes before the unit.
    /// </summary>
    static string FormatCompactTemperature(double celsius, bool useImperial)
        => useImperial ? $"{CelsiusToFahrenheit(celsius):0.#}°F" : $"{celsius:0.#}°C";

    /// <summary>
    /// The en dash is flanked by thin spaces and the unit is written once, at the end. Example: 10
    /// and 25 °C in imperial become 50 and 77, giving "50 – 77°F".
    /// </summary>
    static string FormatCompactTemperatureRange(double minCelsius, double maxCelsius, bool useImperial)
    {
        const string separator = "\u2009–\u2009";
        var unit = useImperial ? "°F" : "°C";
        var min = useImperial ? CelsiusToFahrenheit(minCelsius) : minCelsius;
        var max = useImperial ? CelsiusToFahrenheit(maxCelsius) : maxCelsius;
        return $"{min:0.#}{separator}{max:0.#}{unit}";
    }

    static string FormatCompactWindSpeed(double metersPerSecond, bool useImperial)
        => useImperial ? $"{metersPerSecond * MetersPerSecondToMilesPerHour:0.#} mph" : $"{metersPerSecond:0.#} m/s";

    /// <summary>
    /// Unlike the temperature range, a normal space comes before the unit. Example: 1.5 and 12 m/s
    /// in metric give "1.5 – 12 m/s".
    /// </summary>
    static string FormatCompactWindSpeedRange(double minMetersPerSecond, double maxMetersPerSecond, bool useImperial)
    {
        const string separator = "\u2009–\u2009";
        var unit = useImperial ? "mph" : "m/s";
        var min = useImperial ? minMetersPerSecond * MetersPerSecondToMilesPerHour : minMetersPerSecond;
        var max = useImperial ? maxMetersPerSecond * MetersPerSecondToMilesPerHour : maxMetersPerSecond;
        return $"{min:0.#}{separator}{max:0.#} {unit}";
    }

    /// <summary>
    /// The label is stripped first, so the unit regexes only ever see the body text.
    /// </summary>
    static string FormatSiteSummary(string summary, bool useImperial)
    {
        var text = StripLeadingSummaryLabel(summary);
        return useImperial ? ConvertSummaryUnitsToImperial(text) : text;
    }

    /// <summary>
    /// Null or blank input gives an empty string. The ^ anchor removes only a leading label,
    /// case-insensitively, optionally wrapped in markdown bold: "**Summary**: Mild nights" becomes
    /// "Mild nights".
    /// </summary>
    static string StripLeadingSummaryLabel(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        return System.Text.RegularExpressions.Regex.Replace(
            text.Trim(),
            @"^\s*(?:\*\*)?\s*Summary\s*(?:\*\*)?\s*:\s*",
            string.Empty,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Three replacement passes run in order, each on the previous result; the units they write
    /// (°F, mph, in) are not matched by any later pattern. Example: "Highs of 30 °C" becomes "Highs
    /// of 86 °F".
    /// </summary>
    static string ConvertSummaryUnitsToImperial(string text)
    {
        // A comma decimal such as "12,5 °C" is accepted and read as 12.5, and a thousands comma
        // such as "1,200.5 mm" as 1200.5; the \b keeps "mm" or "m/s" from matching inside longer
        // words.
        var converted = System.Text.RegularExpressions.Regex.Replace(
            text,
            @"(?<value>-?\d+(?:[.,]\d+)?)\s*°\s*C\b",
            match => FormatConvertedNumber(match, value => CelsiusToFahrenheit(value), " °F", "0.#"),
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        converted = System.Text.RegularExpressions.Regex.Replace(
            converted,
            @"(?<value>-?\d+(?:[.,]\d+)?)\s*m/s\b",
            match => FormatConvertedNumber(match, value => value * MetersPerSecondToMilesPerHour, " mph", "0.#"),
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        // The grouped-thousands alternative is tried first so "1,200.5 mm" is captured whole; with
        // only the second alternative, the match would fail at "1,200" and then succeed on "200.5"
        // alone.
        return System.Text.RegularExpressions.Regex.Replace(
            converted,
            @"(?<value>-?\d{1,3}(?:,\d{3})+(?:\.\d+)?|-?\d+(?:[.,]\d+)?)\s*mm\b",
            match => FormatConvertedNumber(match, value => value * MillimetersToInches, " in", "0.##"),
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// A value counts as grouped thousands only if its first group is one to three digits without a
    /// leading zero and every later group is exactly three digits. In that case the commas are
    /// removed ("1,200" gives 1200); otherwise a comma becomes a decimal point ("12,5" gives 12.5,
    /// "0,200" gives 0.2).
    /// </summary>
    static string FormatConvertedNumber(
        System.Text.RegularExpressions.Match match,
        Func<double, double> convert,
        string unit,
        string format)
    {
        var raw = match.Groups["value"].Value;
        raw = System.Text.RegularExpressions.Regex.IsMatch(raw, @"^-?[1-9]\d{0,2}(?:,\d{3})+(?:\.\d+)?$") ? raw.Replace(",", string.Empty) : raw.Replace(',', '.');
        // If parsing fails, the whole matched text is returned unchanged, so bad input passes
        // through rather than being lost.
        if (!double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
            return match.Value;

        // The output uses the invariant culture, and the original spacing is replaced by the unit
        // string: "12,5°C" becomes "54.5 °F".
        return $"{convert(value).ToString(format, System.Globalization.CultureInfo.InvariantCulture)}{unit}";
    }


    /// <summary>
    /// Temperature shows the lowest daily minimum, the highest daily maximum and an unweighted mean
    /// of the daily averages. Precipitation is the sum over all days. Example: days with minima 3
    /// and 5 and maxima 20 and 24 give the range 3 to 24.
    /// </summary>
    static void UpdateMetrics(IGlobalSettings globalSettings, TextBlock tempValue, TextBlock windValue, TextBlock rainValue, TextBlock humidityValue, bool useImperial)
    {
        var weather = globalSettings.WeatherData;
        // The guard is required because LINQ Min, Max and Average throw InvalidOperationException
        // on an empty sequence.
        if (weather == null || weather.Length == 0)
        {
            tempValue.Text = "--";
            windValue.Text = "--";
            rainValue.Text = "--";
            humidityValue.Text = "--";
            return;
        }

        var minTemp = weather.Min(d => d.MinTemp);
        var maxTemp = weather.Max(d => d.MaxTemp);
        var avgTemp = weather.Average(d => d.AvgTemp);
        tempValue.Text = "Avg: " + FormatCompactTemperature(avgTemp, useImperial) + " | Range: " + FormatCompactTemperatureRange(minTemp, maxTemp, useImperial);

        var minWind = weather.Min(d => d.MinWindSpeed);
        var maxWind = weather.Max(d => d.MaxWindSpeed);
        var avgWind = weather.Average(d => d.AvgWindSpeed);
        windValue.Text = "Avg: " + FormatCompactWindSpeed(avgWind, useImperial) + " | Range: " + FormatCompactWindSpeedRange(minWind, maxWind, useImperial);
        // The rainfall total uses the full formatter, not a compact one, so its precision follows
        // FormatPrecipitation.
        rainValue.Text = FormatPrecipitation(weather.Sum(d => d.Precipitation), useImperial);

        // Humidity comes from the hourly array on its own, so it can show "--" while the daily
        // figures are filled.
        var hourly = globalSettings.HourlyWeatherData;
        // Each hourly value goes through ToFiniteDouble and is clamped to 0..100 before averaging;
        // the mean is printed as a whole percent.
        humidityValue.Text = hourly == null || hourly.Length == 0
            ? "--"
            : $"{hourly.Average(h => Math.Clamp(ToFiniteDouble(h.RelativeHumidity), 0, 100)):0}%";
    }

    /// <summary>
    /// This overload wraps the settings' daily and hourly arrays in an InsightWeatherFrame and
    /// delegates to the overload below.
    /// </summary>
    static void UpdateDegreeDaysChart(IGlobalSettings globalSettings, DegreeDaysChart chart, NumericalBinding heatingSetpoint, NumericalBinding coolingSetpoint, bool setpointsUseImperial)
        => UpdateDegreeDaysChart(new InsightWeatherFrame(globalSettings.WeatherData, globalSettings.HourlyWeatherData), chart, heatingSetpoint, coolingSetpoint, setpointsUseImperial);

    /// <summary>
    /// When setpointsUseImperial is set, the binding values are in °F and are converted here,
    /// because the chart properties take Celsius. Example: 65 °F becomes about 18.3 °C. Both
    /// setpoints are assigned before SetData is called.
    /// </summary>
    static void UpdateDegreeDaysChart(InsightWeatherFrame weather, DegreeDaysChart chart, NumericalBinding heatingSetpoint, NumericalBinding coolingSetpoint, bool setpointsUseImperial)
    {
        chart.HeatingSetpointCelsius = ConvertDegreeDayThresholdToCelsius(heatingSetpoint.CurrentValue, setpointsUseImperial);
        chart.CoolingSetpointCelsius = ConvertDegreeDayThresholdToCelsius(coolingSetpoint.CurrentValue, setpointsUseImperial);
        chart.SetData(weather.Daily, weather.Hourly);
    }


    /// <summary>
    /// Less than a full 8760-hour year gives the "--" placeholder. The day count runs twice: once
    /// with the chosen sun and wind flags, and once with both set as the baseline. When both flags
    /// are already set, the result is labelled Baseline and not compared.
    /// </summary>
    static void UpdateUtciComfortSummary(HourlyWeatherData[] hourly, TextBlock target, NumericalBinding startHour, NumericalBinding endHour, bool includeSun, bool includeWind)
    {
        if (hourly == null || hourly.Length < 8760)
        {
            target.Text = "Comfortable: **--**";
            return;
        }

        // Slider values are rounded and clamped to 0..24. An end of 24 therefore covers hours up
        // to and including 23:00.
        var startInclusive = Math.Clamp((int)Math.Round(startHour.CurrentValue), 0, 24);
        var endExclusive = Math.Clamp((int)Math.Round(endHour.CurrentValue), 0, 24);
        var selectedHours = GetSelectedComfortHours(startInclusive, endExclusive);
        if (selectedHours.Length == 0)
        {
            target.Text = "Comfortable: **0 days | No hours selected**";
            return;
        }

        var days = CountComfortableDays(hourly, selectedHours, includeSun, includeWind);
        var baselineDays = CountComfortableDays(hourly, selectedHours, true, true);
        target.Text = "Comfortable: **" + FormatComfortableDaysSummary(days, baselineDays, includeSun && includeWind) + "**";
    }

    /// <summary>
    /// Examples: (9, 17) gives hours 9 to 16; (22, 6) wraps to 22, 23 and 0 to 5; (0, 24) gives all
    /// 24 hours; equal values give none. (24, 0) also gives none, because no hour is at least 24 or
    /// below 0.
    /// </summary>
    static int[] GetSelectedComfortHours(int startInclusive, int endExclusive)
    {
        if (startInclusive < endExclusive)
            return Enumerable.Range(startInclusive, endExclusive - startInclusive).Where(h => h >= 0 && h < 24).ToArray();
        if (startInclusive > endExclusive)
            return Enumerable.Range(0, 24).Where(h => h >= startInclusive || h < endExclusive).ToArray();
        return Array.Empty<int>();
    }

    /// <summary>
    /// A day counts only if every selected hour is in the no-stress band. The scan is capped at 365
    /// days, so the extra day of an 8784-hour leap year is ignored. Wrapped hours are indexed in
    /// the same calendar day: 22–6 tests that day's early morning and evening, not one continuous
    /// night.
    /// </summary>
    static int CountComfortableDays(HourlyWeatherData[] hourly, IReadOnlyList<int> selectedHours, bool includeSun, bool includeWind)
    {
        if (selectedHours.Count == 0)
            return 0;

        var days = Math.Min(365, hourly.Length / 24);
        var count = 0;
        for (var dayOfYear = 0; dayOfYear < days; dayOfYear++)
        {
            var dayIsComfortable = true;
            foreach (var hour in selectedHours)
            {
                var index = dayOfYear * 24 + hour;
                // An index past the end of the array marks the day as not comfortable rather than
                // throwing.
                if (index < 0 || index >= hourly.Length)
                {
                    dayIsComfortable = false;
                    break;
                }

                // The sun and wind flags are passed to UtciWeatherEvaluator, so the baseline run
                // and the user run differ only in those inputs.
                var utci = UtciWeatherEvaluator.Calculate(hourly[index], includeSun, includeWind);
                if (!IsNoStressUtci(utci))
                {
                    dayIsComfortable = false;
                    break;
                }
            }

            if (dayIsComfortable)
                count++;
        }

        return count;
    }

    /// <summary>
    /// The band is open below and closed above: 9.0 fails and 26.0 passes. A NaN or infinite UTCI
    /// never counts as comfortable.
    /// </summary>
    static bool IsNoStressUtci(double utci)
        => !double.IsNaN(utci) && !double.IsInfinity(utci) && utci > 9 && utci <= 26;

    /// <summary>
    /// The delta is the user count minus the baseline. Example: 120 against a baseline of 150
    /// reports 30 fewer comfortable days. FormatNoun chooses the noun from the count.
    /// </summary>
    static string FormatComfortableDaysSummary(int days, int baselineDays, bool isBaseline)
    {
        var dayText = FormatDayCount(days);
        if (isBaseline)
            return dayText + " | Baseline";

        var delta = days - baselineDays;
        if (delta > 0)
            return $"{dayText} | {delta} more comfortable {FormatNoun(delta, "day", "days")}";
        if (delta < 0)
            return $"{dayText} | {Math.Abs(delta)} fewer comfortable {FormatNoun(Math.Abs(delta), "day", "days")}";
        return dayText + " | 0 change vs baseline";
    }

    static string FormatDayCount(int days)
        => $"{days} {FormatNoun(days, "day", "days")}";

    static double ConvertDegreeDayThresholdToCelsius(double value, bool valueIsImperial)
        => valueIsImperial ? FahrenheitToCelsius(value) : value;

    /// <summary>
    /// The limits and the current value are converted to the display unit and rounded to whole
    /// degrees; in metric, only the current value is rounded. Example: 18 °C becomes 64.4 °F, shown
    /// as 64.
    /// </summary>
    static void ConfigureDegreeDayThresholdBinding(
        NumericalBinding binding,
        double currentCelsius,
        double minCelsius,
        double maxCelsius,
        bool useImperial)
    {
        var min = useImperial ? Math.Round(CelsiusToFahrenheit(minCelsius)) : minCelsius;
        var max = useImperial ? Math.Round(CelsiusToFahrenheit(maxCelsius)) : maxCelsius;
        var current = useImperial ? Math.Round(CelsiusToFahrenheit(currentCelsius)) : Math.Round(currentCelsius);

        // When the new minimum lies above the old maximum, the maximum is raised first; otherwise
        // the minimum goes first. Either way MinValue never exceeds MaxValue between the two
        // assignments.
        if (min > binding.MaxValue)
        {
            binding.MaxValue = max;
            binding.MinValue = min;
        }
        else
        {
            binding.MinValue = min;
            binding.MaxValue = max;
        }

        binding.Increment = 1;
        // The current value is set last, after the new limits and the one-degree step are in
        // place.
        binding.CurrentValue = current;
    }

    /// <summary>
    /// Only the first 8760 hours are used. The totals read GlobalHorizontalRadiation through
    /// ToNonNegativeDouble, with 500 and 50 W/m2 as the high and low thresholds. Summer is months
    /// 6–8 and winter is months 12, 1 and 2.
    /// </summary>
    static string BuildSunlightNarrative(IGlobalSettings globalSettings)
    {
        var hourly = globalSettings.HourlyWeatherData;
        if (hourly == null || hourly.Length < 8760)
            return "Waiting for hourly solar data. This space is reserved for seasonal exposure, high-radiation periods, and shade priorities once the annual file is available.";

        var annual = hourly.Take(8760).ToArray();
        var globalRadiation = annual.Select(h => ToNonNegativeDouble(h.GlobalHorizontalRadiation)).ToArray();
        var totalRadiation = globalRadiation.Sum();
        var highRadiationHours = globalRadiation.Count(v => v >= 500d);
        var lowRadiationHours = globalRadiation.Count(v => v <= 50d);
        var peakMonth = GetPeakMonth(annual, h => ToNonNegativeDouble(h.GlobalHorizontalRadiation));
        var summerRadiation = SumMonths(annual, h => ToNonNegativeDouble(h.GlobalHorizontalRadiation), 6, 7, 8);
        var winterRadiation = SumMonths(annual, h => ToNonNegativeDouble(h.GlobalHorizontalRadiation), 12, 1, 2);
        // A winter total of 1 or less gives a ratio of 0, which avoids a division by zero or near
        // zero; a zero ratio prints "many" instead of a number.
        var ratio = winterRadiation > 1d ? summerRadiation / winterRadiation : 0d;

        return $"The solar year is concentrated around {peakMonth}, with {highRadiationHours} hours above 500 W/m2 and {lowRadiationHours} low-radiation hours below 50 W/m2. That contrast matters because the same facade or courtyard can be an overheating liability in the bright season and a useful heat source in the darker season.\n\nThe annual hourly radiation index is {totalRadiation:0}; summer receives about {(ratio > 0 ? ratio.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "many")} times the winter radiation. Treat shade as a seasonal control rather than a permanent blackout.";
    }

    static string BuildSunlightInterventions(IGlobalSettings globalSettings)
    {
        var hourly = globalSettings.HourlyWeatherData;
        if (hourly == null || hourly.Length < 8760)
            return "Once the solar file is available, this column will translate the annual exposure pattern into facade, canopy, planting, and outdoor-room priorities.";

        var annual = hourly.Take(8760).ToArray();
        var peakMonth = GetPeakMonth(annual, h => ToNonNegativeDouble(h.GlobalHorizontalRadiation));
        // Afternoon is 12–17 inclusive (six hours) and morning is 7–11 (five hours). A tie selects
        // the western advice.
        var afternoonHighSolar = annual.Count(h =>
        {
            var hour = NormalizeHour(h.Hour);
            return hour >= 12 && hour <= 17 && ToNonNegativeDouble(h.GlobalHorizontalRadiation) >= 500d;
        });
        var morningHighSolar = annual.Count(h =>
        {
            var hour = NormalizeHour(h.Hour);
            return hour >= 7 && hour <= 11 && ToNonNegativeDouble(h.GlobalHorizontalRadiation) >= 500d;
        });
        var directionHint = afternoonHighSolar >= morningHighSolar
            ? "Prioritize western and south-western shade, where late-day radiation most often collides with peak outdoor use."
            : "Morning exposure is a stronger signal here, so tune eastern edges carefully instead of assuming all heat risk is late-day.";

        return $"{directionHint} Use adjustable canopies, deciduous planting, or seasonal screens so useful winter sun can still reach occupied edges.\n\nAround {peakMonth}, place high-exposure paving, seating, and glazing behind shade layers; reserve more exposed pockets for cooler months or activities that benefit from direct sun.";
    }

    /// <summary>
    /// The average and peak wind speeds come from the daily rows. The prevailing direction uses
    /// hourly data when it exists and otherwise the circular mean of the daily directions. Calm
    /// days average below 2 m/s and gusty days peak at 8 m/s or more; both thresholds are printed
    /// in the display unit.
    /// </summary>
    static string BuildWindNarrative(IGlobalSettings globalSettings, bool useImperial)
    {
        var daily = globalSettings.WeatherData;
        if (daily == null || daily.Length == 0)
            return "Waiting for wind data. This section will explain prevailing direction, calmer periods, exposed seasons, and where detailed wind simulation should take over.";

        var avgWind = daily.Average(d => d.AvgWindSpeed);
        var maxWind = daily.Max(d => d.MaxWindSpeed);
        // The null-conditional makes annual null when there is no hourly data, and that selects
        // the daily fallbacks below.
        var annual = globalSettings.HourlyWeatherData?.Take(8760).ToArray();
        var prevailing = annual != null && annual.Length > 0 ? DominantDirection(annual) : DirectionLabel(CircularMeanDegrees(daily.Select(d => d.PredominantWindDirection)));
        var calmDays = daily.Count(d => d.AvgWindSpeed < 2d);
        var gustyDays = daily.Count(d => d.MaxWindSpeed >= 8d);
        var winter = annual != null && annual.Length > 0 ? DominantDirection(annual.Where(h => h.Month is 12 or 1 or 2)) : prevailing;
        var summer = annual != null && annual.Length > 0 ? DominantDirection(annual.Where(h => h.Month is >= 6 and <= 8)) : prevailing;

        return $"The annual wind field is led by {prevailing} winds, averaging {FormatWindSpeed(avgWind, useImperial)} and reaching {FormatWindSpeed(maxWind, useImperial)} on gustier days. There are {calmDays} calmer days below {FormatWindSpeed(2d, useImperial)} and {gustyDays} days with peaks above {FormatWindSpeed(8d, useImperial)}, so comfort depends more on edge control than on a single worst-case event.\n\nSeasonally, winter reads as {winter} while summer reads as {summer}. If those directions diverge, the site can shelter cold-season winds while still preserving useful summer ventilation.";
    }

    /// <summary>
    /// Directions are averaged as unit vectors, so 350° and 10° give 0° instead of 180°. A negative
    /// atan2 result is shifted into 0..360. Empty input gives 0.
    /// </summary>
    static double CircularMeanDegrees(IEnumerable<double> degrees)
    {
        double sin = 0, cos = 0;
        foreach (var deg in degrees)
        {
            sin += Math.Sin(deg * Math.PI / 180.0);
            cos += Math.Cos(deg * Math.PI / 180.0);
        }

        var mean = Math.Atan2(sin, cos) * 180.0 / Math.PI;
        return mean < 0 ? mean + 360.0 : mean;
    }

    /// <summary>
    /// The method continues if either hourly or daily data exists. Without hourly data, winter and
    /// summer both equal the prevailing direction, so the porous-windbreak hint is always chosen.
    /// </summary>
    static string BuildWindInterventions(IGlobalSettings globalSettings, bool useImperial)
    {
        var annual = globalSettings.HourlyWeatherData?.Take(8760).ToArray();
        var daily = globalSettings.WeatherData;
        if ((annual == null || annual.Length == 0) && (daily == null || daily.Length == 0))
            return "Once the wind file is available, this column will turn seasonal wind roses into shelter, entrance, planting, and ventilation priorities.";

        var prevailing = annual != null && annual.Length > 0 ? DominantDirection(annual) : DirectionLabel(CircularMeanDegrees(daily.Select(d => d.PredominantWindDirection)));
        var winter = annual != null && annual.Length > 0 ? DominantDirection(annual.Where(h => h.Month is 12 or 1 or 2)) : prevailing;
        var summer = annual != null && annual.Length > 0 ? DominantDirection(annual.Where(h => h.Month is >= 6 and <= 8)) : prevailing;
        const double highWindThreshold = 8d;
        // With hourly data this counts hours with WindSpeed at or above 8 m/s; otherwise it counts
        // days whose maximum reaches 8 m/s. That is why the text says "hours/days".
        var highWindCount = annual != null && annual.Length > 0
            ? annual.Count(h => ToNonNegativeDouble(h.WindSpeed) >= highWindThreshold)
            : daily.Count(d => d.MaxWindSpeed >= highWindThreshold);
        var shelteringHint = winter == summer
            ? $"Because {prevailing} remains important across the year, create porous rather than solid windbreaks: slow the flow without making stagnant leeward pockets."
            : $"Block or diffuse the {winter} winter component at entrances and sitting edges, while leaving controlled {summer} paths for cooling breezes.";

        return $"{shelteringHint}\n\nUse massing corners, tree belts, screens, and low walls to break up the {FormatWindSpeed(highWindThreshold, useImperial)} events ({highWindCount} annual hours/days in the file) before they hit doors, terraces, and narrow passages.";
    }

}
