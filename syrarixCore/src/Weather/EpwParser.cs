/*
 * Reads hourly weather records from comma-separated EPW text and turns them into per-day
 * summaries: minimum, maximum and mean temperature, total precipitation, wind speed statistics and
 * a speed-weighted circular mean wind direction. Parse builds the hourly list that AggregateDaily
 * consumes, and AggregateDaily passes each day's hours to CalculatePredominantWindDirection.
 * Numeric weather fields go through ParseDouble, which turns any unreadable field into 0 instead
 * of rejecting the line. Only a failing integer date or time field causes a line to be dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using syrarix.Data;

namespace syrarix.Core.Weather
{
    public static class EpwParser
    {
        /// <summary>
        /// Parses an EPW file and returns a list of hourly weather data.
        /// </summary>
        /// <param name="filePath">Path to the .epw file.</param>
        /// <returns>List of HourlyWeatherData records.</returns>
        public static List<HourlyWeatherData> Parse(string filePath)
        {
            var data = new List<HourlyWeatherData>();
            
            // A missing file gives an empty list rather than an exception, so callers cannot tell
            // it apart from a file with no data lines.
            if (!File.Exists(filePath)) return data;

            using (var reader = new StreamReader(filePath))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Header lines are skipped: only lines with enough fields and a
                    // numeric year in the first field are data (e.g., "2014,1,1,1,...")
                    
                    var parts = line.Split(',');
                    // The length check guarantees that every index read below, up to 33, exists,
                    // so the try block can only fail on the int.Parse calls for month, day, hour
                    // and minute.
                    if (parts.Length >= 35 && int.TryParse(parts[0], out int year))
                    {
                        try
                        {
                            var hourly = new HourlyWeatherData
                            {
                                Year = year,
                                Month = int.Parse(parts[1]),
                                Day = int.Parse(parts[2]),
                                Hour = int.Parse(parts[3]), // 1-24
                                Minute = int.Parse(parts[4]),
                                
                                // Indices match EPW Data schema
                                // 0: Year, 1: Month, 2: Day, 3: Hour, 4: Minute
                                // 5: Data Source
                                DryBulbTemperature = ParseDouble(parts[6]),
                                DewPointTemperature = ParseDouble(parts[7]),
                                RelativeHumidity = ParseDouble(parts[8]),
                                AtmosphericStationPressure = ParseDouble(parts[9]),
                                
                                ExtraterrestrialHorizontalRadiation = ParseDouble(parts[10]),
                                ExtraterrestrialDirectNormalRadiation = ParseDouble(parts[11]),
                                HorizontalInfraredRadiationIntensity = ParseDouble(parts[12]),
                                GlobalHorizontalRadiation = ParseDouble(parts[13]),
                                DirectNormalRadiation = ParseDouble(parts[14]),
                                DiffuseHorizontalRadiation = ParseDouble(parts[15]),
                                
                                GlobalHorizontalIlluminance = ParseDouble(parts[16]),
                                DirectNormalIlluminance = ParseDouble(parts[17]),
                                DiffuseHorizontalIlluminance = ParseDouble(parts[18]),
                                ZenithLuminance = ParseDouble(parts[19]),
                                
                                WindDirection = ParseDouble(parts[20]),
                                WindSpeed = ParseDouble(parts[21]),
                                TotalSkyCover = ParseDouble(parts[22]),
                                OpaqueSkyCover = ParseDouble(parts[23]),
                                Visibility = ParseDouble(parts[24]),
                                CeilingHeight = ParseDouble(parts[25]),
                                LiquidPrecipitationDepth = ParsePrecipitation(parts[33])
                            };

                            data.Add(hourly);
                        }
                        catch
                        {
                            // Skip malformed lines
                            continue;
                        }
                    }
                }
            }

            return data;
        }

        private static double ParsePrecipitation(string input)
        {
            double val = ParseDouble(input);
            // Precipitation values of 999 or more and negative values are stored as 0. For
            // example, "999" becomes 0 and "2.5" stays 2.5, so such hours add nothing to the daily
            // sum.
            return val >= 999.0 || val < 0 ? 0 : val;
        }

        private static double ParseDouble(string input)
        {
            // The invariant culture makes '.' the decimal separator regardless of machine locale.
            // A blank or non-numeric field returns 0, which cannot be told apart from a measured
            // zero.
            if (double.TryParse(input, NumberStyles.Any, CultureInfo.InvariantCulture, out double result))
            {
                return result;
            }
            return 0;
        }

        /// <summary>
        /// Aggregates hourly data into daily summaries.
        /// </summary>
        public static List<DailyWeather> AggregateDaily(List<HourlyWeatherData> hourlyData)
        {
            var daily = new List<DailyWeather>();
            // A null or empty input gives an empty list. Every group formed below therefore has at
            // least one hour, so Min, Max and Average cannot fail on an empty sequence.
            if (hourlyData == null || !hourlyData.Any()) return daily;

            // The year is part of the key, so the same calendar day in two different source years
            // produces two separate daily entries.
            var groups = hourlyData.GroupBy(h => new { h.Year, h.Month, h.Day });

            foreach (var group in groups)
            {
                DateTime date;
                // Dates that cannot be constructed, for example 29 February in a non-leap source
                // year, fall back to the current year (for 29 February, the latest leap year up to
                // it); the result then depends on when the code runs.
                try { date = new DateTime(group.Key.Year, group.Key.Month, group.Key.Day); }
                catch
                {
                    int fallbackYear = DateTime.Now.Year;
                    while (group.Key.Month == 2 && group.Key.Day == 29 && !DateTime.IsLeapYear(fallbackYear)) fallbackYear--;
                    date = new DateTime(fallbackYear, group.Key.Month, group.Key.Day); // Fallback
                }

                // The temperatures are materialised once so that the three statistics read a list
                // instead of re-enumerating the group.
                var temps = group.Select(x => x.DryBulbTemperature).ToList();

                daily.Add(new DailyWeather
                {
                    Date = date,
                    MinTemp = temps.Min(),
                    MaxTemp = temps.Max(),
                    AvgTemp = temps.Average(),
                    Precipitation = group.Sum(x => x.LiquidPrecipitationDepth),
                    
                    MinWindSpeed = group.Min(x => x.WindSpeed),
                    MaxWindSpeed = group.Max(x => x.WindSpeed),
                    AvgWindSpeed = group.Average(x => x.WindSpeed),
                    
                    PredominantWindDirection = CalculatePredominantWindDirection(group.ToList())
                });
            }
            
            // Sorting ignores the year, so a multi-year file interleaves entries by month and day.
            // The stable ordering keeps same-day entries in the order their groups first appeared.
            return daily.OrderBy(d => d.Date.Month).ThenBy(d => d.Date.Day).ToList();
        }

        /// <summary>
        /// Calculates the speed-weighted circular mean of wind directions.
        /// </summary>
        private static double CalculatePredominantWindDirection(List<HourlyWeatherData> hours)
        {
            // Calm-free input is not required. An empty or null list simply reports 0 degrees.
            if (hours == null || hours.Count == 0) return 0;

            double sumSin = 0;
            double sumCos = 0;

            foreach (var h in hours)
            {
                double radians = h.WindDirection * Math.PI / 180.0;
                // Weighting by speed means calm hours add nothing. If every hour has speed 0, both
                // sums stay 0, Atan2(0, 0) returns 0 and the result is 0 degrees.
                double weight = h.WindSpeed;
                
                sumSin += weight * Math.Sin(radians);
                sumCos += weight * Math.Cos(radians);
            }

            // Averaging vectors handles wrap-around. For example, 350° and 10° at 2 m/s each give
            // sumSin 0 and sumCos about 3.94, so Atan2 gives 0°, whereas a plain arithmetic mean
            // would give 180°.
            double avgRadians = Math.Atan2(sumSin, sumCos);
            double avgDegrees = avgRadians * 180.0 / Math.PI;
            
            // Atan2 returns a value between -180 and 180 degrees. Adding 360 to negatives maps the
            // result into the range 0 to 360, so -90 becomes 270.
            if (avgDegrees < 0) avgDegrees += 360;

            return avgDegrees;
        }
    }
}
