/*
 * Turns the loaded weather data into paired narrative and intervention paragraphs for the
 * sunlight, wind, microclimate (UTCI) and precipitation report sections, and feeds the yearly
 * heatmaps and UTCI extreme-value labels. Each public Get…ReportText method returns a narrative
 * and an intervention text built by two separate builders, and each builder recomputes its own
 * statistics from the same source rather than sharing results. Sunlight and wind read
 * HourlyWeatherData and WeatherData straight from the settings, while precipitation and
 * microclimate first go through ResolveMicroclimateWeather. Hourly series are cut to their first
 * 8760 entries, one non-leap year, before anything is counted, and every builder returns a
 * placeholder sentence when its data is missing or empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using syrarix.Core.Weather;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Controls;
using syrarix.UI.Core.Controls;

namespace syrarix.UI;

public static partial class InsightsUI
{
    /// <summary>
    /// Sets a threshold slider's range and value from Celsius inputs, converting to rounded
    /// Fahrenheit when useImperial is true. In metric the bounds are kept as given and only the
    /// current value is rounded, so 18.4 °C shows as 18; in imperial 20 °C becomes 68 °F.
    /// </summary>
    private static void ConfigureDegreeDayThresholdBinding(NumericalBinding binding, double currentCelsius,
        double minCelsius, double maxCelsius, bool useImperial)
    {
        double min = useImperial ? Math.Round(CelsiusToFahrenheit(minCelsius)) : minCelsius;
        double max = useImperial ? Math.Round(CelsiusToFahrenheit(maxCelsius)) : maxCelsius;
        double current = useImperial ? Math.Round(CelsiusToFahrenheit(currentCelsius)) : Math.Round(currentCelsius);

        // The lowest permitted value is absolute zero in whichever unit is shown.
        binding.MinAllowedValue = useImperial ? -459.67 : -273.15;
        // The order of the two writes keeps MinValue from ever being set above the MaxValue still
        // in place. For a binding at 0..10 moving to 15..30, MaxValue is raised to 30 first and
        // MinValue to 15 second; the else branch handles ranges that move down.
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

        binding.Increment = 1.0;
        binding.CurrentValue = current;
    }

    /// <summary>
    /// Names the month with the highest global horizontal radiation and compares summer with winter
    /// solar totals, with seasons chosen by hemisphere. Radiation values are clamped at zero
    /// through ToNonNegativeDouble before summing.
    /// </summary>
    private static string BuildSunlightNarrative(IGlobalSettings globalSettings)
    {
        var hourly = globalSettings.HourlyWeatherData;
        if (hourly is null || hourly.Length == 0)
        {
            return "Waiting for hourly solar data. This space is reserved for seasonal exposure, high-radiation periods, and shade priorities once the annual file is available.";
        }

        // Only the first year of hourly rows (8760) is used, so any extra rows in the file do not
        // inflate the seasonal totals.
        var values = hourly.Take(8760).ToArray();
        var peak = GetPeakMonth(values, h => ToNonNegativeDouble(h.GlobalHorizontalRadiation));
        double summer = SumMonths(values, h => ToNonNegativeDouble(h.GlobalHorizontalRadiation), 
            GetSeasonMonths("Summer", globalSettings.IsSouthernHemisphere));
        double winter = SumMonths(values, h => ToNonNegativeDouble(h.GlobalHorizontalRadiation), 
            GetSeasonMonths("Winter", globalSettings.IsSouthernHemisphere));
        // A winter total of 1 or less gives ratio 0 instead of dividing by a near-zero sum; for
        // example summer 600000 and winter 200000 give 3.0, and 0 selects the generic comparison
        // sentence below.
        double seasonalRatio = winter > 1 ? summer / winter : 0;
        string seasonalComparison = seasonalRatio > 0
            ? $"Summer receives about {seasonalRatio.ToString("0.0", CultureInfo.CurrentCulture)} times as much solar energy as winter. "
            : "Compare summer and winter exposure when choosing where and when to provide shade. ";
        return $"In the loaded weather data, solar exposure peaks in {peak}. Sunny facades and outdoor spaces may need protection from overheating during this period, while winter sunshine can provide useful warmth.\n\n{seasonalComparison}Use adjustable shading or deciduous planting to reduce summer heat while preserving welcome winter sun.";
    }

    /// <summary>
    /// Chooses between a western and an eastern shading emphasis by counting high-radiation hours
    /// (at least 500 in the data's radiation units) in the morning and afternoon windows.
    /// </summary>
    private static string BuildSunlightInterventions(IGlobalSettings globalSettings)
    {
        var hourly = globalSettings.HourlyWeatherData;
        if (hourly is null || hourly.Length == 0)
        {
            return "Once the solar file is available, this column will translate the annual exposure pattern into facade, canopy, planting, and outdoor-room priorities.";
        }

        var values = hourly.Take(8760).ToArray();
        var peak = GetPeakMonth(values, h => ToNonNegativeDouble(h.GlobalHorizontalRadiation));
        // The afternoon window covers hours 12 to 17 inclusive (six hours) and the morning window
        // hours 7 to 11 (five hours); hour values pass through NormalizeHour before the check.
        int afternoonHighRadiationHours = values.Count(h =>
        {
            int hour = NormalizeHour(h.Hour);
            return hour >= 12 && hour <= 17 && ToNonNegativeDouble(h.GlobalHorizontalRadiation) >= 500;
        });
        int morningHighRadiationHours = values.Count(h =>
        {
            int hour = NormalizeHour(h.Hour);
            return hour >= 7 && hour <= 11 && ToNonNegativeDouble(h.GlobalHorizontalRadiation) >= 500;
        });

        // A tie between the two counts selects the afternoon (western) message.
        string orientationBias = afternoonHighRadiationHours >= morningHighRadiationHours
            ? "Prioritize western and south-western shade, where late-day radiation most often collides with peak outdoor use."
            : "Morning exposure is a stronger signal here, so tune eastern edges carefully instead of assuming all heat risk is late-day.";

        return $"{orientationBias} Use adjustable canopies, deciduous planting, or seasonal screens so useful winter sun can still reach occupied edges.\n\nAround {peak}, place high-exposure paving, seating, and glazing behind shade layers; reserve more exposed pockets for cooler months or activities that benefit from direct sun.";
    }

    /// <summary>
    /// Builds the wind summary from daily averages and maxima, plus a dominant direction for the
    /// year and for each season. Calm days have an average below 2 and gusty days a maximum of at
    /// least 8, both in the data's own speed units; FormatWindSpeed only converts those figures for
    /// display.
    /// </summary>
    private static string BuildWindNarrative(IGlobalSettings globalSettings, bool useImperial)
    {
        var daily = globalSettings.WeatherData;
        if (daily is null || daily.Length == 0)
        {
            return "Waiting for wind data. This section will explain prevailing direction, calmer periods, exposed seasons, and where detailed wind simulation should take over.";
        }

        // Average and Max are safe here because the empty and null cases returned above.
        double average = daily.Average(d => d.AvgWindSpeed);
        double maximum = daily.Max(d => d.MaxWindSpeed);
        // Hourly directions are preferred when they exist. The daily predominant directions are
        // only a fallback, averaged as unit vectors so directions around north combine correctly.
        var hourly = globalSettings.HourlyWeatherData?.Take(8760).ToArray();
        string dominant = hourly is { Length: > 0 }
            ? DominantDirection(hourly)
            : DirectionLabel(CircularMeanDegrees(daily.Select(d => d.PredominantWindDirection)));
        int calmDays = daily.Count(d => d.AvgWindSpeed < 2);
        int gustyDays = daily.Count(d => d.MaxWindSpeed >= 8);
        var winterMonths = GetSeasonMonths("Winter", globalSettings.IsSouthernHemisphere);
        var summerMonths = GetSeasonMonths("Summer", globalSettings.IsSouthernHemisphere);
        // Seasonal directions come only from hourly data; without it, winter and summer both
        // repeat the annual label, so the text reports no divergence.
        string winterDominant = hourly is { Length: > 0 }
            ? DominantDirection(hourly.Where(h => winterMonths.Contains(h.Month)))
            : dominant;
        string summerDominant = hourly is { Length: > 0 }
            ? DominantDirection(hourly.Where(h => summerMonths.Contains(h.Month)))
            : dominant;

        return $"The annual wind field is led by {dominant} winds, averaging {FormatWindSpeed(average, useImperial)} and reaching {FormatWindSpeed(maximum, useImperial)} on gustier days. There are {calmDays} calmer days below {FormatWindSpeed(2, useImperial)} and {gustyDays} days with winds at or above {FormatWindSpeed(8, useImperial)}. Use the local simulation to determine whether shelter is needed at occupied edges.\n\nSeasonally, winter reads as {winterDominant} while summer reads as {summerDominant}. If those directions diverge, the site can shelter cold-season winds while still preserving useful summer ventilation.";
    }

    /// <summary>
    /// Averages compass bearings as unit vectors so angles that wrap past north combine correctly.
    /// For 350° and 10° the sines cancel and the cosines add to about 1.97, giving Atan2(0, 1.97) =
    /// 0°, whereas a plain arithmetic mean would give 180°. An empty sequence gives Atan2(0, 0) =
    /// 0, which reads as north.
    /// </summary>
    private static double CircularMeanDegrees(IEnumerable<double> degrees)
    {
        double sin = 0, cos = 0;
        foreach (double deg in degrees)
        {
            double rad = deg * Math.PI / 180.0;
            sin += Math.Sin(rad);
            cos += Math.Cos(rad);
        }

        double mean = Math.Atan2(sin, cos) * 180.0 / Math.PI;
        // Atan2 returns -180..180, so negative results are shifted into 0..360; -90 becomes 270.
        return mean < 0 ? mean + 360.0 : mean;
    }

    /// <summary>
    /// Builds the shelter and ventilation advice from the count of gusty intervals, preferring
    /// hourly records and falling back to daily maxima. Records with NaN, infinite or negative
    /// speeds are dropped before counting, so a file made only of invalid readings takes the
    /// no-data message.
    /// </summary>
    private static string BuildWindInterventions(IGlobalSettings globalSettings, bool useImperial)
    {
        var hourly = globalSettings.HourlyWeatherData?.Take(8760)
            .Where(h => double.IsFinite(h.WindSpeed) && h.WindSpeed >= 0)
            .ToArray();
        var daily = globalSettings.WeatherData?
            .Where(d => double.IsFinite(d.MaxWindSpeed) && d.MaxWindSpeed >= 0)
            .ToArray();
        bool hasHourly = hourly is { Length: > 0 };

        if (!hasHourly && (daily is null || daily.Length == 0))
        {
            return "Once valid wind observations are available, this column will identify shelter and ventilation priorities.";
        }

        // The null-forgiving operators hold because hasHourly implies hourly is non-null, and the
        // early return guarantees daily is non-empty whenever hourly data is absent.
        int gustyIntervals = hasHourly
            ? hourly!.Count(h => h.WindSpeed >= 8)
            : daily!.Count(d => d.MaxWindSpeed >= 8);
        // The unit word follows both the data source and the count, so a single hourly exceedance
        // reads "1 recorded hour" and three daily ones "3 recorded days".
        string unit = hasHourly ? (gustyIntervals == 1 ? "hour" : "hours") : (gustyIntervals == 1 ? "day" : "days");
        string gustyThreshold = FormatWindSpeed(8, useImperial);
        // With no exceedances at all the advice switches to preserving breezes, and the seasonal
        // contrast is skipped.
        if (gustyIntervals == 0)
        {
            return $"The loaded weather data records no winds at or above {gustyThreshold}. Preserve useful breezes through entrances, terraces, and outdoor spaces rather than adding windbreaks for events absent from this file.\n\nCheck the local wind simulation for acceleration around building corners and narrow passages; add targeted shelter only where the results indicate a comfort problem.";
        }

        string sheltering =
            $"Winds reach or exceed {gustyThreshold} during {gustyIntervals} recorded {unit}. Test porous tree belts, screens, or changes to building corners where the local simulation shows uncomfortable conditions at doors, terraces, and narrow passages.";
        var winterMonths = GetSeasonMonths("Winter", globalSettings.IsSouthernHemisphere);
        var summerMonths = GetSeasonMonths("Summer", globalSettings.IsSouthernHemisphere);
        // When hourly is null both seasonal arrays are null, which selects the generic seasonal
        // sentence; the same happens if either season has no hourly rows.
        var winterHourly = hourly?.Where(h => winterMonths.Contains(h.Month)).ToArray();
        var summerHourly = hourly?.Where(h => summerMonths.Contains(h.Month)).ToArray();
        string seasonalContrast = winterHourly is { Length: > 0 } && summerHourly is { Length: > 0 }
            ? $"Compare the prevailing {DominantDirection(winterHourly)} winter winds with {DominantDirection(summerHourly)} summer winds when locating shelter, while preserving useful summer ventilation."
            : "Use the available seasonal wind data to position shelter without blocking useful summer ventilation.";
        return $"{sheltering}\n\n{seasonalContrast}";
    }

    /// <summary>
    /// Computes one UTCI value per hourly row for the chosen sun and wind scenario and reports its
    /// range and stress-band counts. Non-finite results are removed first, so the counts cover only
    /// hours that produced a number.
    /// </summary>
    private static string BuildMicroclimateNarrative(HourlyWeatherData[] hourly, bool includeSun, bool includeWind, bool useImperial)
    {
        if (hourly is null || hourly.Length == 0)
        {
            return "Waiting for hourly weather data. This section will separate air-temperature patterns from outdoor thermal stress once UTCI can be calculated across the year.";
        }

        var utci = hourly
            .Take(8760)
            .Select(h => UtciWeatherEvaluator.Calculate(h, includeSun, includeWind, 0.2))
            .Where(v => !double.IsNaN(v) && !double.IsInfinity(v))
            .ToArray();

        if (utci.Length == 0)
        {
            return "The hourly climate file is present, but UTCI values could not be calculated yet.";
        }

        // The three bands split every finite value exactly once: cold at 9 or below, no stress
        // above 9 up to 26, heat above 26, so noStress + heatStress + coldStress equals
        // utci.Length.
        int noStress = utci.Count(v => v is > 9 and <= 26);
        int heatStress = utci.Count(v => v > 26);
        int coldStress = utci.Count(v => v <= 9);
        double max = utci.Max();
        double min = utci.Min();
        string scenario = BuildUtciScenarioDescription(includeSun, includeWind);

        return $"For {scenario}, UTCI ranges from {FormatTemperature(min, useImperial)} to {FormatTemperature(max, useImperial)}. About {noStress} hours sit in the no-stress band, while {heatStress} hours create heat stress and {coldStress} hours create cold stress.\n\nThis is the architectural comfort layer: it shows when air temperature alone is misleading because radiation and wind either intensify exposure or make a space usable.";
    }

    /// <summary>
    /// Picks heat-led or cold-led advice by comparing the same UTCI band counts as the narrative,
    /// computed again here from the same hourly rows and scenario.
    /// </summary>
    private static string BuildMicroclimateInterventions(HourlyWeatherData[] hourly, bool includeSun, bool includeWind, bool useImperial)
    {
        if (hourly is null || hourly.Length == 0)
        {
            return "Once hourly weather is available, this column will translate UTCI patterns into shade, wind-shelter, material, and program-timing moves.";
        }

        var utci = hourly
            .Take(8760)
            .Select(h => UtciWeatherEvaluator.Calculate(h, includeSun, includeWind, 0.2))
            .Where(v => !double.IsNaN(v) && !double.IsInfinity(v))
            .ToArray();
        if (utci.Length == 0)
        {
            return "UTCI values could not be calculated from the current file yet.";
        }

        int heatStress = utci.Count(v => v > 26);
        int coldStress = utci.Count(v => v <= 9);
        string scenario = BuildUtciScenarioDescription(includeSun, includeWind);
        // A tie between heat and cold hours selects the heat-stress advice.
        if (heatStress >= coldStress)
        {
            return $"Under {scenario}, heat stress is the stronger signal. Prioritize shade where occupancy overlaps with warm afternoons, use lighter surface materials, and avoid enclosing courtyards so stored heat can flush out after peak sun.\n\nUse the toggles to test whether shade or wind relief has more leverage before committing to fixed canopies, screens, or planting density.";
        }

        return $"Under {scenario}, cold stress dominates more hours than heat stress. Protect sitting areas and entries from uncomfortable wind while preserving pockets of sun, especially for shoulder-season use.\n\nUse the toggles to check whether shelter improves comfort without sacrificing too much summer air movement.";
    }

    /// <summary>
    /// Appends a seasonal change paragraph to the rainfall summary when the resolved daily record
    /// differs from the projection baseline by enough to report.
    /// </summary>
    private static string BuildPrecipitationNarrative(IGlobalSettings globalSettings, bool useImperial)
    {
        var daily = ResolveMicroclimateWeather(globalSettings).Daily;
        string narrative = BuildPrecipitationNarrative(daily, useImperial);
        string shift = BuildSeasonalPrecipShift(daily, globalSettings.ProjectionBaselineData,
            globalSettings.IsSouthernHemisphere);
        if (!string.IsNullOrEmpty(shift))
        {
            narrative += "\n\n" + shift;
        }

        return narrative;
    }

    /// <summary>One-line seasonal precipitation comparison against the present-climate baseline, judged by
    /// the given hemisphere. Null when either record is missing, a baseline season is (almost) dry, or
    /// neither season shows a real change (under ±3%).</summary>
    private static string? BuildSeasonalPrecipShift(DailyWeather[]? current, DailyWeather[]? baseline,
        bool southernHemisphere)
    {
        if (current is null || current.Length == 0 || baseline is null || baseline.Length == 0)
        {
            return null;
        }

        // Seasons here are fixed three-month blocks, December–February and June–August, swapped
        // for the southern hemisphere.
        int[] summerMonths = southernHemisphere ? new[] { 12, 1, 2 } : new[] { 6, 7, 8 };
        int[] winterMonths = southernHemisphere ? new[] { 6, 7, 8 } : new[] { 12, 1, 2 };

        double baselineSummer = SeasonPrecipTotal(baseline, summerMonths);
        double currentSummer = SeasonPrecipTotal(current, summerMonths);
        double baselineWinter = SeasonPrecipTotal(baseline, winterMonths);
        double currentWinter = SeasonPrecipTotal(current, winterMonths);

        if (baselineSummer < 1 || baselineWinter < 1) // avoid a division blow-up on an (almost) dry season in the baseline
        {
            return null;
        }

        // Deltas are fractions of the baseline: a baseline summer of 200 and a current summer of
        // 230 give 0.15, shown as "15% higher".
        double summerDelta = (currentSummer - baselineSummer) / baselineSummer;
        double winterDelta = (currentWinter - baselineWinter) / baselineWinter;
        // The sentence is dropped only when both seasons stay within 3%; if one season changes,
        // both are still reported.
        if (Math.Abs(summerDelta) < 0.03 && Math.Abs(winterDelta) < 0.03)
        {
            return null;
        }

        return
            $"Compared with the present climate, summer rainfall is about {FormatSignedPercent(summerDelta)} and winter rainfall is about {FormatSignedPercent(winterDelta)}.";
    }

    /// <summary>
    /// Sums precipitation for days whose calendar month is in the set, clamping negative readings
    /// to zero; a multi-year record adds all its years together.
    /// </summary>
    private static double SeasonPrecipTotal(IEnumerable<DailyWeather> daily, int[] months)
    {
        var monthSet = months.ToHashSet();
        return daily.Where(day => monthSet.Contains(day.Date.Month))
            .Sum(day => Math.Max(0, day.Precipitation));
    }

    /// <summary>
    /// Converts a fraction to a whole-number percentage with a direction word. Math.Round uses
    /// banker's rounding, so 0.125 becomes 12, and exactly zero reads "0% higher".
    /// </summary>
    private static string FormatSignedPercent(double fraction)
    {
        int percent = (int)Math.Round(Math.Abs(fraction) * 100);
        return fraction >= 0 ? $"{percent}% higher" : $"{percent}% lower";
    }

    /// <summary>
    /// Summarises annual rainfall, wet and heavy-rain day counts, the wettest month and the longest
    /// dry spell. Wet days need more than 1, while heavy-rain days count from 20 inclusive, so a
    /// day of exactly 20 counts as heavy.
    /// </summary>
    private static string BuildPrecipitationNarrative(DailyWeather[]? daily, bool useImperial)
    {
        if (daily is null || daily.Length == 0)
        {
            return "Waiting for daily weather data. This section will summarize annual rainfall, concentrated storm periods, dry spells, and storage or infiltration opportunities.";
        }

        // Negative daily values are clamped to zero so they cannot reduce the annual total.
        double annual = daily.Sum(d => Math.Max(0, d.Precipitation));
        int wetDays = daily.Count(d => d.Precipitation > 1);
        int heavyRainDays = daily.Count(d => d.Precipitation >= 20);
        var wettestMonth = GetWettestMonth(daily);
        int longestDrySpell = GetLongestDrySpell(daily);
        return $"Annual precipitation totals about {FormatPrecipitation(annual, useImperial)} across {wetDays} wet days. {wettestMonth.Label} is the wettest month at roughly {FormatPrecipitation(wettestMonth.Amount, useImperial)}, and the file includes {heavyRainDays} heavy-rain days above {FormatPrecipitation(20, useImperial)}.\n\nThe longest dry spell is {longestDrySpell} days, so stormwater design needs to handle both concentrated runoff and dry-season planting resilience instead of only annual volume.";
    }

    private static string BuildPrecipitationInterventions(IGlobalSettings globalSettings, bool useImperial)
    {
        return BuildPrecipitationInterventions(ResolveMicroclimateWeather(globalSettings).Daily, useImperial);
    }

    /// <summary>
    /// Recomputes the wettest month, heavy-rain count and longest dry spell from the same daily
    /// array as the narrative, using the same 20 threshold, so both columns quote matching figures.
    /// </summary>
    private static string BuildPrecipitationInterventions(DailyWeather[]? daily, bool useImperial)
    {
        if (daily is null || daily.Length == 0)
        {
            return "Once daily rainfall is available, this column will connect wettest months, dry spells, and peak events to storage, infiltration, planting, and overflow decisions.";
        }

        var wettestMonth = GetWettestMonth(daily);
        int heavyRainDays = daily.Count(d => d.Precipitation >= 20);
        int longestDrySpell = GetLongestDrySpell(daily);
        return $"Size visible retention, overflow routes, and first-flush treatment around the {wettestMonth.Label} rainfall concentration, then verify the system against the {heavyRainDays} heavy-rain days above {FormatPrecipitation(20, useImperial)}.\n\nBecause the longest dry spell reaches {longestDrySpell} days, pair drainage with soil volume, drought-tolerant planting, and reuse strategies rather than treating stormwater as a disposal problem only.";
    }

    /// <summary>
    /// Each half resolves the microclimate weather separately, so the two texts reflect the
    /// settings as read at each call.
    /// </summary>
    public static (string Narrative, string Interventions) GetPrecipitationReportText(IGlobalSettings globalSettings,
        bool useImperial = false)
    {
        return (BuildPrecipitationNarrative(globalSettings, useImperial),
            BuildPrecipitationInterventions(globalSettings, useImperial));
    }

    public static (string Narrative, string Interventions) GetSunlightReportText(IGlobalSettings globalSettings)
    {
        return (BuildSunlightNarrative(globalSettings), BuildSunlightInterventions(globalSettings));
    }

    public static (string Narrative, string Interventions) GetWindReportText(IGlobalSettings globalSettings,
        bool useImperial = false)
    {
        return (BuildWindNarrative(globalSettings, useImperial), BuildWindInterventions(globalSettings, useImperial));
    }

    /// <summary>
    /// Hourly data is resolved once here and shared by both builders, so narrative and
    /// interventions evaluate UTCI over the same rows.
    /// </summary>
    public static (string Narrative, string Interventions) GetMicroclimateReportText(IGlobalSettings globalSettings,
        bool includeSun, bool includeWind, bool useImperial = false)
    {
        var hourly = ResolveMicroclimateWeather(globalSettings).Hourly;
        return (BuildMicroclimateNarrative(hourly, includeSun, includeWind, useImperial),
            BuildMicroclimateInterventions(hourly, includeSun, includeWind, useImperial));
    }

    /// <summary>
    /// Pushes each weather series into its heatmap: radiation and wind speed clamped at zero,
    /// humidity clamped to 0–100, direction passed unchanged and precipitation converted per hour.
    /// The UTCI heatmaps are refreshed only when updateUtci is true; otherwise they are left as
    /// they are and the returned Values is null with empty index arrays, so callers must not read
    /// Values in that case.
    /// </summary>
    private static (float[] Values, int[] ColdIndices, int[] HotIndices) UpdateHeatmapData(IGlobalSettings globalSettings, YearlyHeatmap sunlightHeatmap,
        YearlyHeatmap windVelocityHeatmap, YearlyHeatmap windDirectionHeatmap, YearlyHeatmap utciTemperatureHeatmap,
        YearlyHeatmap utciStressHeatmap, YearlyHeatmap precipitationHeatmap, YearlyHeatmap humidityHeatmap, bool includeSun, bool includeWind,
        bool updateUtci = true)
    {
        var hourly = globalSettings.HourlyWeatherData;
        sunlightHeatmap.SetData(AnnualWeatherSeries.CreateValues(hourly, h => Math.Max(0, h.GlobalHorizontalRadiation)));
        windVelocityHeatmap.SetData(AnnualWeatherSeries.CreateValues(hourly, h => Math.Max(0, h.WindSpeed)));
        windDirectionHeatmap.SetData(AnnualWeatherSeries.CreateValues(hourly, h => h.WindDirection));
        precipitationHeatmap.SetData(ToHourlyPrecipitation(hourly));
        humidityHeatmap.SetData(AnnualWeatherSeries.CreateValues(hourly, h => Math.Clamp(h.RelativeHumidity, 0, 100)));
        return updateUtci
            ? UpdateUtciHeatmapData(hourly, utciTemperatureHeatmap, utciStressHeatmap, includeSun, includeWind)
            : (null!, Array.Empty<int>(), Array.Empty<int>());
    }

    /// <summary>
    /// Finds the indices of the lowest and highest finite values within the first 8760 entries,
    /// using one pass for the extremes and a second to collect every index within 0.0005 of them.
    /// For values 3.0, -1.2, 5.0, -1.2 the cold indices are 1 and 3 and the hot index is 2; if all
    /// values are equal, every index lands in both lists.
    /// </summary>
    private static (int[] Cold, int[] Hot) GetExtremaMarkerIndices(float[] values)
    {
        int count = Math.Min(values.Length, 8760);
        float min = float.PositiveInfinity;
        float max = float.NegativeInfinity;
        for (int i = 0; i < count; i++)
        {
            float value = values[i];
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                continue;
            }

            min = Math.Min(min, value);
            max = Math.Max(max, value);
        }

        // Both bounds stay infinite only when no finite value was seen, including for an empty
        // array, and then no markers are returned.
        if (float.IsPositiveInfinity(min) || float.IsNegativeInfinity(max))
        {
            return (Array.Empty<int>(), Array.Empty<int>());
        }

        var cold = new List<int>();
        var hot = new List<int>();
        for (int i = 0; i < count; i++)
        {
            float value = values[i];
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                continue;
            }

            // The tolerance lets hours that tie at the extreme, up to float rounding, all receive
            // a marker.
            if (Math.Abs(value - min) <= 0.0005f)
            {
                cold.Add(i);
            }

            if (Math.Abs(value - max) <= 0.0005f)
            {
                hot.Add(i);
            }
        }

        return (cold.ToArray(), hot.ToArray());
    }

    /// <summary>
    /// Writes the coldest and hottest UTCI occurrences into the two text blocks, using the marker
    /// indices from GetExtremaMarkerIndices to pick the entries in values that are formatted.
    /// </summary>
    private static void UpdateUtciExtremaSummary(TextBlock coldestTarget, TextBlock hottestTarget, float[] values,
        int[] coldIndices, int[] hotIndices, bool useImperial)
    {
        coldestTarget.Text = $"Coldest: **{FormatExtremaOccurrence(values, coldIndices, useImperial)}**";
        hottestTarget.Text = $"Hottest: **{FormatExtremaOccurrence(values, hotIndices, useImperial)}**";
    }
}
