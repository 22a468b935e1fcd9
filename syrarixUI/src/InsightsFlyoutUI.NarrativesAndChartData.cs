/*
 * Turns a location's weather records into the text, heatmaps and wind-rose data shown in the
 * insights flyout. Hourly records, capped at the first 8760, feed the UTCI comfort narratives, the
 * per-hour heatmap arrays and the seasonal and time-of-day wind roses. Daily records feed the
 * rainfall narratives. The UTCI array returned by UpdateHeatmapData, together with its coldest and
 * hottest hour indices, is what the extrema summary and the stress-band table format as calendar
 * dates. Hour indices are turned into dates on a fixed 365-day calendar: index / 24 is the day of
 * the year and index % 24 is the hour.
 */
using Syrarix.Core.Bioclimate;
using syrarix.Core;
using syrarix.Core.Weather;
using syrarix.UI.Controls;
using syrarix.UI.Core.Controls;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Data;
using Syrarix.Core.Enclosure;
using Syrarix.Core.Spatial;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace syrarix.UI
{

    public static partial class InsightsFlyoutUI
    {
        /// <summary>
        /// Needs a full year of hourly data (8760 hours) and uses only the first 8760 records. The
        /// UTCI bands used here meet at 9 and 26, the same edges GetUtciStressLabel uses. The cold
        /// count therefore also includes the slight-cold band, and a value of exactly 9.0 counts as
        /// cold while 9.1 counts as no stress.
        /// </summary>
        private static string BuildMicroclimateNarrative(HourlyWeatherData[] hourly, bool includeSun, bool includeWind, bool useImperial)
        {
            // Even 8759 hours falls back to the waiting text. A partial year never produces
            // statistics.
            if (hourly == null || hourly.Length < 8760)
            {
                return "Waiting for hourly weather data. This section will separate air-temperature patterns from outdoor thermal stress once UTCI can be calculated across the year.";
            }

            // NaN and infinite results are dropped, so the three band counts below add up to
            // utci.Length, which can be less than 8760.
            var utci = hourly.Take(8760).Select(h => UtciWeatherEvaluator.Calculate(h, includeSun, includeWind)).Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();
            // Reached only when every hour gave a non-finite UTCI.
            if (utci.Length == 0)
            {
                return "The hourly climate file is present, but UTCI values could not be calculated yet.";
            }

            int noStressHours = utci.Count(v => v > 9.0 && v <= 26.0);
            int heatHours = utci.Count(v => v > 26.0);
            int coldHours = utci.Count(v => v <= 9.0);
            double max = utci.Max();
            double min = utci.Min();
            string scenario = BuildUtciScenarioDescription(includeSun, includeWind);

            return $"For {scenario}, UTCI ranges from {FormatTemperature(min, useImperial)} to {FormatTemperature(max, useImperial)}. About {noStressHours} hours sit in the no-stress band, while {heatHours} hours create heat stress and {coldHours} hours create cold stress.\n\n" +
                   "This is the architectural comfort layer: it shows when air temperature alone is misleading because radiation and wind either intensify exposure or make a space usable.";
        }

        /// <summary>
        /// Repeats the same length check and UTCI pass as BuildMicroclimateNarrative on its own, so
        /// both texts always describe the same filtered values for the same toggles.
        /// </summary>
        private static string BuildMicroclimateInterventions(HourlyWeatherData[] hourly, bool includeSun, bool includeWind, bool useImperial)
        {
            if (hourly == null || hourly.Length < 8760)
            {
                return "Once hourly weather is available, this column will translate UTCI patterns into shade, wind-shelter, material, and program-timing moves.";
            }

            var utci = hourly.Take(8760).Select(h => UtciWeatherEvaluator.Calculate(h, includeSun, includeWind)).Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();
            if (utci.Length == 0)
            {
                return "UTCI values could not be calculated from the current file yet.";
            }

            int heatHours = utci.Count(v => v > 26.0);
            int coldHours = utci.Count(v => v <= 9.0);
            string scenario = BuildUtciScenarioDescription(includeSun, includeWind);

            // A tie goes to the heat advice. For example, 0 heat hours and 0 cold hours still give
            // the heat text.
            if (heatHours >= coldHours)
            {
                return "Under " + scenario + ", heat stress is the stronger signal. Prioritize shade where occupancy overlaps with warm afternoons, use lighter surface materials, and avoid enclosing courtyards so stored heat can flush out after peak sun.\n\n" +
                       "Use the toggles to test whether shade or wind relief has more leverage before committing to fixed canopies, screens, or planting density.";
            }

            return "Under " + scenario + ", cold stress dominates more hours than heat stress. Protect sitting areas and entries from uncomfortable wind while preserving pockets of sun, especially for shoulder-season use.\n\n" +
                   "Use the toggles to check whether shelter improves comfort without sacrificing too much summer air movement.";
        }

        /// <summary>
        /// Uses the daily WeatherData and accepts any non-empty length. The thresholds (1.0 for a
        /// wet day, 20.0 for a heavy day) are in the stored unit, and useImperial changes only how
        /// amounts are displayed.
        /// </summary>
        private static string BuildPrecipitationNarrative(IGlobalSettings globalSettings, bool useImperial)
        {
            var daily = globalSettings.WeatherData;
            if (daily == null || daily.Length == 0)
            {
                return "Waiting for daily weather data. This section will summarize annual rainfall, concentrated storm periods, dry spells, and storage or infiltration opportunities.";
            }

            double totalPrecipitation = daily.Sum(d => d.Precipitation);
            // Strictly greater than 1.0, so a day with exactly 1.0 is not counted as wet. Heavy
            // days include exactly 20.0.
            int rainyDays = daily.Count(d => d.Precipitation > 1.0);
            int heavyRainDays = daily.Count(d => d.Precipitation >= 20.0);
            double averageTemp = daily.Average(d => d.AvgTemp);
            int hotDays = daily.Count(d => d.MaxTemp >= 30.0);
            int freezingDays = daily.Count(d => d.MinTemp <= 0.0);
            var wettestMonth = GetWettestMonth(daily);
            int longestDrySpell = GetLongestDrySpell(daily);

            return $"Annual precipitation totals about {FormatPrecipitation(totalPrecipitation, useImperial)} across {rainyDays} wet days. {wettestMonth.MonthName} is the wettest month at roughly {FormatPrecipitation(wettestMonth.Total, useImperial)}, and the file includes {heavyRainDays} heavy-rain days above {FormatPrecipitation(20.0, useImperial)}.\n\n" +
                   "The longest dry spell is " + longestDrySpell + " days, so stormwater design needs to handle both concentrated runoff and dry-season planting resilience instead of only annual volume.";
        }

        /// <summary>
        /// Recomputes the wettest month, the heavy-day count and the longest dry spell
        /// independently of the narrative, using the same thresholds.
        /// </summary>
        private static string BuildPrecipitationInterventions(IGlobalSettings globalSettings, bool useImperial)
        {
            var daily = globalSettings.WeatherData;
            if (daily == null || daily.Length == 0)
            {
                return "Once daily rainfall is available, this column will connect wettest months, dry spells, and peak events to storage, infiltration, planting, and overflow decisions.";
            }

            var wettestMonth = GetWettestMonth(daily);
            int heavyRainDays = daily.Count(d => d.Precipitation >= 20.0);
            int longestDrySpell = GetLongestDrySpell(daily);

            return $"Size visible retention, overflow routes, and first-flush treatment around the {wettestMonth.MonthName} rainfall concentration, then verify the system against the {heavyRainDays} heavy-rain days above {FormatPrecipitation(20.0, useImperial)}.\n\n" +
                   "Because the longest dry spell reaches " + longestDrySpell + " days, pair drainage with soil volume, drought-tolerant planting, and reuse strategies rather than treating stormwater as a disposal problem only.";
        }



        /// <summary>
        /// Each element is built by a separate call, so the daily data is scanned once for each
        /// text.
        /// </summary>
        public static (string Narrative, string Interventions) GetPrecipitationReportText(IGlobalSettings globalSettings, bool useImperial = false)
        {
            return (BuildPrecipitationNarrative(globalSettings, useImperial), BuildPrecipitationInterventions(globalSettings, useImperial));
        }

        /// <summary>
        /// Copies the first 8760 hours into one float array per heatmap, replacing non-finite
        /// inputs with 0. When updateUtci is false, UTCI is not calculated and the two UTCI
        /// heatmaps keep whatever they showed before. The returned UTCI values and extreme-hour
        /// indices are what UpdateUtciExtremaSummary expects.
        /// </summary>
        private static (float[] UtciValues, int[] UtciColdIndices, int[] UtciHotIndices) UpdateHeatmapData(IGlobalSettings globalSettings, YearlyHeatmap sunlightHeatmap, YearlyHeatmap windVelocityHeatmap, YearlyHeatmap windDirectionHeatmap, YearlyHeatmap utciTemperatureHeatmap, YearlyHeatmap utciStressHeatmap, YearlyHeatmap precipitationHeatmap, YearlyHeatmap humidityHeatmap, bool includeSun, bool includeWind, bool updateUtci = true)
        {
            var hourly = globalSettings.HourlyWeatherData;
            if (hourly != null && hourly.Length >= 8760)
            {
                var sunlight = new float[8760];
                var windSpeed = new float[8760];
                var windDirection = new float[8760];
                var utci = updateUtci ? new float[8760] : null;
                var precipitation = new float[8760];
                var humidity = new float[8760];

                for (int i = 0; i < 8760 && i < hourly.Length; i++)
                {
                    var h = hourly[i];
                    // Radiation, wind speed and precipitation are clamped at 0. Wind direction is
                    // only made finite, and humidity is also capped at 100, so a NaN humidity
                    // becomes 0.
                    sunlight[i] = ToNonNegativeFloat(h.GlobalHorizontalRadiation);
                    windSpeed[i] = ToNonNegativeFloat(h.WindSpeed);
                    windDirection[i] = ToFiniteFloat(h.WindDirection);
                    precipitation[i] = ToNonNegativeFloat(h.LiquidPrecipitationDepth);
                    humidity[i] = Math.Clamp(ToFiniteFloat(h.RelativeHumidity), 0f, 100f);
                    if (utci != null)
                    {
                        utci[i] = UtciWeatherEvaluator.CalculateValue(h, includeSun, includeWind);
                    }
                }

                sunlightHeatmap.SetData(sunlight);
                windVelocityHeatmap.SetData(windSpeed);
                windDirectionHeatmap.SetData(windDirection);
                precipitationHeatmap.SetData(precipitation);
                humidityHeatmap.SetData(humidity);

                // Returns null values with empty index arrays so callers can tell that no UTCI was
                // produced on this pass.
                if (utci == null)
                {
                    return (null, Array.Empty<int>(), Array.Empty<int>());
                }

                utciTemperatureHeatmap.SetData(utci);
                // The same array instance is handed to both the temperature heatmap and the stress
                // heatmap.
                utciStressHeatmap.SetData(utci);

                var utciExtremeHours = GetExtremaMarkerIndices(utci);
                utciTemperatureHeatmap.SetExtremaMarkers(utciExtremeHours.MinIndices, utciExtremeHours.MaxIndices);
                utciStressHeatmap.SetExtremaMarkers(utciExtremeHours.MinIndices, utciExtremeHours.MaxIndices);

                return (utci, utciExtremeHours.MinIndices, utciExtremeHours.MaxIndices);
            }
            else
            {
                // Without a full year, every heatmap is cleared. The UTCI heatmaps and their
                // markers are cleared only when updateUtci is set.
                sunlightHeatmap.SetData(null);
                windVelocityHeatmap.SetData(null);
                windDirectionHeatmap.SetData(null);
                if (updateUtci)
                {
                    utciTemperatureHeatmap.SetData(null);
                    utciStressHeatmap.SetData(null);

                    utciTemperatureHeatmap.SetExtremaMarkers(null, null);
                    utciStressHeatmap.SetExtremaMarkers(null, null);
                }
                precipitationHeatmap.SetData(null);
                humidityHeatmap.SetData(null);
                return (null, Array.Empty<int>(), Array.Empty<int>());
            }
        }

        /// <summary>
        /// Makes two passes. The first finds the finite minimum and maximum; the second collects
        /// every index within 0.0005 of either. For example, values [3.0, 3.0004, 5.0] give min
        /// indices {0, 1} and max indices {2}. A constant series puts every index in both lists.
        /// </summary>
        private static (int[] MinIndices, int[] MaxIndices) GetExtremaMarkerIndices(float[] values)
        {
            int count = Math.Min(values.Length, 8760);
            float min = float.PositiveInfinity;
            float max = float.NegativeInfinity;

            for (int i = 0; i < count; i++)
            {
                float value = values[i];
                if (float.IsNaN(value) || float.IsInfinity(value)) continue;
                min = Math.Min(min, value);
                max = Math.Max(max, value);
            }

            // Both stay at their infinite starting values only when no value in the range was
            // finite.
            if (float.IsPositiveInfinity(min) || float.IsNegativeInfinity(max))
            {
                return (Array.Empty<int>(), Array.Empty<int>());
            }

            var minIndices = new List<int>();
            var maxIndices = new List<int>();
            // The tolerance lets near-equal readings count as ties for the extreme value.
            const float epsilon = 0.0005f;

            for (int i = 0; i < count; i++)
            {
                float value = values[i];
                if (float.IsNaN(value) || float.IsInfinity(value)) continue;

                if (Math.Abs(value - min) <= epsilon)
                {
                    minIndices.Add(i);
                }

                if (Math.Abs(value - max) <= epsilon)
                {
                    maxIndices.Add(i);
                }
            }

            return (minIndices.ToArray(), maxIndices.ToArray());
        }

        /// <summary>
        /// The ** markers wrap the occurrence text in bold markup for the TextBlock. Each line
        /// falls back to "--" when there are no indices.
        /// </summary>
        private static void UpdateUtciExtremaSummary(TextBlock coldestTarget, TextBlock hottestTarget, float[] values, int[] coldIndices, int[] hotIndices, bool useImperial)
        {
            coldestTarget.Text = "Coldest: **" + FormatExtremaOccurrence(values, coldIndices, useImperial) + "**";
            hottestTarget.Text = "Hottest: **" + FormatExtremaOccurrence(values, hotIndices, useImperial) + "**";
        }

        /// <summary>
        /// Each row covers a half-open band (low, high]. Slight cold and no stress have no row. The
        /// band edges match GetUtciStressLabel, so -40.0 lands in extreme cold and 32.0 in moderate
        /// heat.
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
            float[] values,
            bool useImperial)
        {
            extremeColdTarget.Text = FormatUtciStressRepresentativeOccurrence(values, double.NegativeInfinity, -40.0, useImperial);
            veryStrongColdTarget.Text = FormatUtciStressRepresentativeOccurrence(values, -40.0, -27.0, useImperial);
            strongColdTarget.Text = FormatUtciStressRepresentativeOccurrence(values, -27.0, -13.0, useImperial);
            moderateColdTarget.Text = FormatUtciStressRepresentativeOccurrence(values, -13.0, 0.0, useImperial);
            extremeHeatTarget.Text = FormatUtciStressRepresentativeOccurrence(values, 46.0, double.PositiveInfinity, useImperial);
            veryStrongHeatTarget.Text = FormatUtciStressRepresentativeOccurrence(values, 38.0, 46.0, useImperial);
            strongHeatTarget.Text = FormatUtciStressRepresentativeOccurrence(values, 32.0, 38.0, useImperial);
            moderateHeatTarget.Text = FormatUtciStressRepresentativeOccurrence(values, 26.0, 32.0, useImperial);
        }

        /// <summary>
        /// Index 4000 gives day 166 and hour 16, which is June 16th 16:00 on the fixed 2001
        /// calendar. The day is clamped to 364 so that hours past 8759 never roll into the next
        /// year.
        /// </summary>
        private static string FormatUtciStressRepresentativeOccurrence(float[] values, double minExclusive, double maxInclusive, bool useImperial)
        {
            int? index = FindRepresentativeUtciStressIndex(values, minExclusive, maxInclusive);
            // The null check on values comes after the search, which already returns null for a
            // null or empty array.
            if (index is not int i || values == null) return "--";

            int safeIndex = Math.Clamp(i, 0, values.Length - 1);
            int dayOfYear = safeIndex / 24;
            DateTime date = new DateTime(2001, 1, 1).AddDays(Math.Clamp(dayOfYear, 0, 364));
            float value = values[safeIndex];
            return $"**{date.ToString("MMMM", CultureInfo.InvariantCulture)} {FormatOrdinalDay(date.Day)} {safeIndex % 24:00}:00** ({FormatCompactTemperature(value, useImperial)})";
        }

        /// <summary>
        /// In a closed band, picks the hour nearest the band's midpoint. For example, in (-27, -13]
        /// the midpoint is -20, so -19 beats -14. In the open extreme bands, picks the most extreme
        /// hour instead: the lowest when there is no lower edge, the highest when there is no upper
        /// edge. Strict comparisons mean the earliest hour wins a tie.
        /// </summary>
        private static int? FindRepresentativeUtciStressIndex(float[] values, double minExclusive, double maxInclusive)
        {
            if (values == null || values.Length == 0) return null;

            int? bestIndex = null;
            double bestDistance = double.PositiveInfinity;
            double representative = 0.0;
            int count = Math.Min(values.Length, 8760);

            if (!double.IsInfinity(minExclusive) && !double.IsInfinity(maxInclusive))
            {
                // Stays at 0 for the open bands, where it is overwritten by the first matching
                // value before any comparison matters.
                representative = (minExclusive + maxInclusive) * 0.5;
            }

            for (int i = 0; i < count; i++)
            {
                float value = values[i];
                if (float.IsNaN(value) || float.IsInfinity(value)) continue;
                // Keeps only values in (minExclusive, maxInclusive], the same inclusive upper edge
                // the stress labels use.
                if (value <= minExclusive || value > maxInclusive) continue;

                // Here representative is reused as the running minimum rather than as a midpoint.
                if (double.IsNegativeInfinity(minExclusive))
                {
                    if (!bestIndex.HasValue || value < representative)
                    {
                        representative = value;
                        bestIndex = i;
                    }
                    continue;
                }

                if (double.IsPositiveInfinity(maxInclusive))
                {
                    if (!bestIndex.HasValue || value > representative)
                    {
                        representative = value;
                        bestIndex = i;
                    }
                    continue;
                }

                double distance = Math.Abs(value - representative);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        /// <summary>
        /// Reports the first index in the list and then summarises the rest. Indices [10, 12, 40]
        /// span days 0 and 1, giving "(1 more day)". Indices [10, 12] fall on one day, so the
        /// extras are counted as hours, giving "(1 more hour)".
        /// </summary>
        private static string FormatExtremaOccurrence(float[] values, int[] indices, bool useImperial)
        {
            if (values == null || indices.Length == 0) return "--";

            int first = indices[0];
            int dayOfYear = first / 24;
            DateTime date = new DateTime(2001, 1, 1).AddDays(Math.Clamp(dayOfYear, 0, 364));
            float value = values[Math.Clamp(first, 0, values.Length - 1)];
            string primary = $"{date.ToString("MMMM", CultureInfo.InvariantCulture)} {FormatOrdinalDay(date.Day)} {first % 24:00}:00, {FormatCompactTemperature(value, useImperial)} ({GetUtciStressLabel(value)})";

            if (indices.Length == 1) return primary;

            // The day of the first index is included in the distinct count, hence the minus one.
            int moreDayCount = indices.Select(index => index / 24).Distinct().Count() - 1;
            if (moreDayCount > 0) return $"{primary} ({moreDayCount} more {FormatNoun(moreDayCount, "day", "days")})";
            int moreHourCount = indices.Length - 1;
            return $"{primary} ({moreHourCount} more {FormatNoun(moreHourCount, "hour", "hours")})";
        }

        /// <summary>
        /// Each threshold is an exclusive lower edge, so a boundary value belongs to the milder
        /// band. For example, 26.0 is "no stress" and 26.01 is "moderate heat".
        /// </summary>
        private static string GetUtciStressLabel(double utci)
        {
            if (utci > 46.0) return "extreme heat";
            if (utci > 38.0) return "very strong heat";
            if (utci > 32.0) return "strong heat";
            if (utci > 26.0) return "moderate heat";
            if (utci > 9.0) return "no stress";
            if (utci > 0.0) return "slight cold";
            if (utci > -13.0) return "moderate cold";
            if (utci > -27.0) return "strong cold";
            if (utci > -40.0) return "very strong cold";
            return "extreme cold";
        }

        /// <summary>
        /// The teens override the last-digit rule: 11, 12 and 13 take "th", while 21 takes "st" and
        /// 112 takes "th". The suffix is chosen from the absolute value but the sign is kept, so -1
        /// becomes "-1st".
        /// </summary>
        private static string FormatOrdinalDay(int day)
        {
            int value = Math.Abs(day);
            int mod100 = value % 100;
            string suffix;
            if (mod100 >= 11 && mod100 <= 13)
            {
                suffix = "th";
            }
            else
            {
                suffix = (value % 10) switch
                {
                    1 => "st",
                    2 => "nd",
                    3 => "rd",
                    _ => "th"
                };
            }

            return $"{day}{suffix}";
        }

        private static string FormatNoun(int count, string singular, string plural)
        {
            return count == 1 ? singular : plural;
        }

        /// <summary>
        /// Unlike the heatmaps, this accepts any non-empty hourly array and uses up to its first
        /// 8760 records. Hours whose Month lies outside 1–12 appear in the yearly rose but in no
        /// seasonal rose.
        /// </summary>
        private static void UpdateWindRoseData(IGlobalSettings globalSettings, WindRoseChart yearlyWindRose, WindRoseChart seasonalWindRoses, WindRoseChart dailyWindRoses)
        {
            var hourly = globalSettings.HourlyWeatherData;
            if (hourly == null || hourly.Length == 0)
            {
                yearlyWindRose.SetData(null);
                seasonalWindRoses.SetData(null);
                dailyWindRoses.SetData(null);
                return;
            }

            var annual = hourly.Take(8760).ToArray();
            yearlyWindRose.SetData(new[] { BuildWindRosePlot("Year", annual) });

            seasonalWindRoses.SetData(new[]
            {
                BuildWindRosePlot("Winter", annual.Where(h => h.Month is 1 or 2 or 12)),
                BuildWindRosePlot("Spring", annual.Where(h => h.Month is >= 3 and <= 5)),
                BuildWindRosePlot("Summer", annual.Where(h => h.Month is >= 6 and <= 8)),
                BuildWindRosePlot("Autumn", annual.Where(h => h.Month is >= 9 and <= 11))
            });

            // After normalisation, the three windows 6–13, 14–21 and 22–5 cover all 24 hours with
            // no overlap, so each record falls in exactly one daily rose.
            dailyWindRoses.SetData(new[]
            {
                BuildWindRosePlot("Morning (6AM-1PM)", annual.Where(h => IsHourInWindow(NormalizeHour(h.Hour), 6, 13))),
                BuildWindRosePlot("Afternoon (2PM-9PM)", annual.Where(h => IsHourInWindow(NormalizeHour(h.Hour), 14, 21))),
                BuildWindRosePlot("Night (10PM-5AM)", annual.Where(h => { int hour = NormalizeHour(h.Hour); return hour >= 22 || hour <= 5; }))
            });
        }

        /// <summary>
        /// Builds 8 sectors centred at 0, 45, … 315 degrees. Frequencies are divided by the total
        /// hour count including calm hours, so all sector bins plus CalmFrequency sum to 1. For
        /// example, 100 hours with 20 calm and 30 in one bin give 0.3 for that bin and 0.2 for
        /// calm. An empty source leaves every frequency at 0.
        /// </summary>
        private static WindRosePlot BuildWindRosePlot(string title, IEnumerable<HourlyWeatherData> source)
        {
            var hours = source.ToArray();
            var binned = new float[8][];
            var sectors = new WindRosePlotSector[8];
            for (int i = 0; i < 8; i++)
            {
                // Each sector's BinFrequencies is the same array object as binned[i], so the
                // counting and division below fill the sectors directly.
                binned[i] = new float[WindRoseSpeedBinUpperBounds.Length];
                sectors[i] = new WindRosePlotSector
                {
                    DirectionCenter = (360f * i) / 8f,
                    BinFrequencies = binned[i]
                };
            }

            int calmCount = 0;
            int total = hours.Length;
            if (total > 0)
            {
                foreach (var h in hours)
                {
                    float speed = ToNonNegativeFloat(h.WindSpeed);
                    // Hours below 0.5 are counted only as calm and are never placed in a direction
                    // sector.
                    if (speed < 0.5f)
                    {
                        calmCount++;
                        continue;
                    }

                    int sector = syrarix.Core.Weather.WindRoseAnalyzer.NearestSector(ToFiniteFloat(h.WindDirection), 8);
                    int bin = GetWindRoseSpeedBin(speed);
                    binned[sector][bin] += 1f;
                }

                for (int s = 0; s < 8; s++)
                {
                    for (int b = 0; b < binned[s].Length; b++)
                    {
                        binned[s][b] /= total;
                    }
                }
            }

            return new WindRosePlot
            {
                Title = title,
                Sectors = sectors,
                CalmFrequency = total > 0 ? (float)calmCount / total : 0f,
                TotalHours = total
            };
        }

        /// <summary>
        /// Returns the first bin whose upper bound is above the speed. A speed at or above the last
        /// bound is still put in the last bin rather than dropped.
        /// </summary>
        private static int GetWindRoseSpeedBin(float speed)
        {
            for (int i = 0; i < WindRoseSpeedBinUpperBounds.Length; i++)
            {
                if (speed < WindRoseSpeedBinUpperBounds[i]) return i;
            }
            return WindRoseSpeedBinUpperBounds.Length - 1;
        }

        private static bool IsHourInWindow(int hour, int startInclusive, int endInclusive)
        {
            return hour >= startInclusive && hour <= endInclusive;
        }

        /// <summary>
        /// Maps a 1–24 or out-of-range hour onto 0–23. For example, 24 becomes 0, 25 becomes 1 and
        /// -1 becomes 23.
        /// </summary>
        private static int NormalizeHour(int hour)
        {
            if (hour == 24) return 0;
            int wrapped = hour % 24;
            return wrapped < 0 ? wrapped + 24 : wrapped;
        }



        /// <summary>
        /// NaN and both infinities become 0, so one bad reading adds nothing to a sum instead of
        /// poisoning it.
        /// </summary>
        private static float ToFiniteFloat(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value) ? 0f : (float)value;
        }

        /// <summary>
        /// Negative finite inputs are raised to 0, and non-finite inputs become 0 first.
        /// </summary>
        private static float ToNonNegativeFloat(double value)
        {
            return Math.Max(0f, ToFiniteFloat(value));
        }

        private static double ToFiniteDouble(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value) ? 0.0 : value;
        }

        private static double ToNonNegativeDouble(double value)
        {
            return Math.Max(0.0, ToFiniteDouble(value));
        }

        private static string BuildStartNotesText()
        {
            return "Use the baseline to compare current weather, projected climate analogs, and annual thermal rhythm before moving into topic-specific analysis.";
        }

        /// <summary>
        /// Three outcomes are possible. If any analog is displayable, the text lists the 2050 and
        /// 2075 resemblances. If there is no projection data, it says the analogs are still being
        /// calculated. Otherwise it lists the entries flagged NoAnalogExists that carry a city
        /// name, or falls back to the calculating text. The fixed explanatory sentence is always
        /// appended.
        /// </summary>
        private static string BuildClimateAnalogExplanationText(IGlobalSettings globalSettings, SiteInsightsSnapshot? snapshot)
        {
            var componentParts = new System.Collections.Generic.List<string>();

            if (IsDisplayableClimateAnalog(snapshot?.ClimateAnalog2050))
            {
                // The null-forgiving operators rest on IsDisplayableClimateAnalog having just
                // accepted this value.
                var analog = snapshot!.ClimateAnalog2050!;
                componentParts.Add("2050 conditions resemble " + analog.CityName);
            }

            if (IsDisplayableClimateAnalog(snapshot?.ClimateAnalog2075))
            {
                var analog = snapshot!.ClimateAnalog2075!;
                componentParts.Add("2075 conditions resemble " + analog.CityName);
            }

            string analogLine;
            if (componentParts.Count > 0)
            {
                analogLine = string.Join(", ", componentParts) + ".";
            }
            else if (!HasProjectionClimateData(globalSettings))
            {
                analogLine = "Projected analog cities are being calculated from the future weather package for this location.";
            }
            else
            {
                var noAnalogParts = new System.Collections.Generic.List<string>();
                var mostRecent2050 = snapshot?.ClimateAnalog2050;
                if (mostRecent2050 != null && mostRecent2050.NoAnalogExists && !string.IsNullOrWhiteSpace(mostRecent2050.CityName))
                {
                    noAnalogParts.Add("2050: " + mostRecent2050.CityName);
                }

                var mostRecent2075 = snapshot?.ClimateAnalog2075;
                if (mostRecent2075 != null && mostRecent2075.NoAnalogExists && !string.IsNullOrWhiteSpace(mostRecent2075.CityName))
                {
                    noAnalogParts.Add("2075: " + mostRecent2075.CityName);
                }

                // These entries are joined with a space, not a comma, so each CityName supplies
                // its own wording.
                analogLine = noAnalogParts.Count > 0
                    ? string.Join(" ", noAnalogParts)
                    : "Projected analog cities are being calculated from the available projection data.";
            }

            return analogLine + " Climate analogs translate projected weather into familiar places, helping the team ask what construction, planting, shading, and public-space strategies already work under a similar thermal and rainfall regime.";
        }
        /// <summary>
        /// Maps the two toggles onto four scenario phrases, which are inserted mid-sentence by both
        /// UTCI texts.
        /// </summary>
        private static string BuildUtciScenarioDescription(bool includeSun, bool includeWind)
        {
            return includeSun
                ? (includeWind ? "sun and wind exposure" : "sun exposure with sheltered wind")
                : (includeWind ? "shade with wind exposure" : "shade with sheltered wind");
        }

        /// <summary>
        /// Groups hours by month, with out-of-range months folded into January, and sums the
        /// selector for each month. It returns the English name of the month with the highest
        /// total. On a tie the month that appeared first in the input wins, because
        /// OrderByDescending is a stable sort.
        /// </summary>
        private static string GetPeakMonth(IEnumerable<HourlyWeatherData> hours, Func<HourlyWeatherData, double> selector)
        {
            var monthly = hours
                .GroupBy(h => h.Month is >= 1 and <= 12 ? h.Month : 1)
                .Select(g => (Month: g.Key, Total: g.Sum(selector)))
                .OrderByDescending(g => g.Total)
                .FirstOrDefault();

            // An empty input gives a default tuple with Month 0, which is mapped to January here.
            return CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(monthly.Month == 0 ? 1 : monthly.Month);
        }
    }
}
