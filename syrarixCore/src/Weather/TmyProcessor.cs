/*
 * Builds a typical meteorological year from hourly CSV files and writes it as an EPW weather file.
 * LoadAndMergeData reads every CSV in a folder, merges rows by local hour into one WeatherRecord
 * per hour, and fills temperature gaps. SelectTypicalMonths then picks, for each calendar month,
 * the year whose hourly distributions lie closest to all years together. CalculateSolarComponents,
 * CalculateIlluminance and CalculateDerivedObservations fill derived fields on those same record
 * objects in place, and each stage reads fields set by the one before, so they must run in that
 * order. WriteEpwFile computes design temperatures and writes the header plus one row per record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;

namespace syrarix.Core.Weather
{
    public class TmyProcessor
    {
        private const double KelvinToCelsiusOffset = 273.15;
        private const double JoulesToWattHoursDivisor = 3600.0;
        private const double RadiansToDegrees = 180.0 / Math.PI;
        private const double DegreesToRadians = Math.PI / 180.0;
        private const double DefaultPressurePa = 101325.0;
        private const double StefanBoltzmann = 5.67e-8;
        /// <summary>
        /// The four weights sum to 1, so a month's score is a weighted mean of four distribution
        /// distances.
        /// </summary>
        private const double WeightTemperature = 1.0 / 3.0;
        private const double WeightDewPoint = 1.0 / 6.0;
        private const double WeightWind = 1.0 / 6.0;
        private const double WeightRadiation = 1.0 / 3.0;
        private const int HoursInDay = 24;
        /// <summary>
        /// 28 × 24 = 672 hours; a year whose month has fewer rows than this is left out of scoring
        /// for that month.
        /// </summary>
        private const int MinHoursForValidMonth = 28 * HoursInDay;
        /// <summary>
        /// Written unchanged into the source-flag field of every EPW data row.
        /// </summary>
        private const string GeneratedEra5DataSourceFlags = "E9E9E9E9H9H9D9D9I9I9I9I9E9E9E9E9E9E9F9F9E9E9";
        
        private const double SolarConstant = 1367.0; // W/m²
        private const double EarthTilt = 23.45;      // degrees
        private const double EarthOrbitEccentricity = 0.033;
        private const double DaysInYear = 365.0;
        private const double DayOneOffset = 284.0;
        private const double DegreesPerCircle = 360.0;
        private const double EarthRotationPerFormatHour = 15.0; // degrees
        /// <summary>
        /// At or below this cosine, DNI is set to zero instead of being divided out.
        /// </summary>
        private const double ZenithLimitForDni = 0.087; // cos(85°)
        private const double ErbsKtLowThreshold = 0.22;
        private const double ErbsKtHighThreshold = 0.8;
        private const double ErbsLowSlope = 0.09;
        private const double ErbsPolyC0 = 0.9511;
        private const double ErbsPolyC1 = 0.1604;
        private const double ErbsPolyC2 = 4.388;
        private const double ErbsPolyC3 = 16.638;
        private const double ErbsPolyC4 = 12.336;
        private const double ErbsHighKd = 0.165;
        
        private const double MagnusA = 6.11;
        private const double MagnusB = 7.5;
        private const double MagnusC = 237.3;

        /// <summary>
        /// Row index is the clarity bin 0–7 chosen in CalculateIlluminance; the four columns are
        /// the a, b, c, d terms of its diffuse luminous efficacy formula.
        /// </summary>
        private static readonly double[,] PerezLumCoeffs = new double[,] {
            { 96.63, -0.47, 11.50, -3.91 },
            { 107.42, 0.79, 1.79, -1.19 },
            { 104.97, 0.43, -5.19, 2.46 },
            { 102.39, 0.42, -12.17, 6.40 },
            { 100.71, 0.27, -19.11, 11.05 },
            { 100.63, 0.13, -25.86, 16.08 },
            { 99.30, 0.06, -32.66, 21.36 },
            { 96.12, 0.01, -43.19, 28.91 }
        };

        /// <summary>
        /// One local hour of weather. The raw ERA5 fields come from CSV parsing, and the solar,
        /// illuminance and observation fields are filled later by the processing stages.
        /// </summary>
        public class WeatherRecord
        {
            public DateTime Time { get; set; }
            public double TempKelvin { get; set; }
            public double DewKelvin { get; set; }
            /// <summary>
            /// Hourly accumulated energy in J/m²; dividing by 3600 in GhiWh gives Wh/m² for the
            /// hour.
            /// </summary>
            public double GlobalSolarJoules { get; set; }
            public double InfraredJoules { get; set; }
            public double WindU { get; set; }
            public double WindV { get; set; }
            public double PrecipMeters { get; set; }

            public double TempC => TempKelvin - KelvinToCelsiusOffset;
            public double DewC => DewKelvin - KelvinToCelsiusOffset;
            public double GhiWh => GlobalSolarJoules / JoulesToWattHoursDivisor;
            public double InfraredWh => InfraredJoules / JoulesToWattHoursDivisor;
            
            public double DniWh { get; set; }
            public double DhiWh { get; set; }
            public double CosZenith { get; set; }
            public double ExtraTerrestrialWh { get; set; }
            public double ExtraTerrestrialDirectWh { get; set; }

            public double GlobalIllumLux { get; set; }
            public double DirectNormalIllumLux { get; set; }
            public double DiffuseHorizIllumLux { get; set; }
            public double ZenithLuminanceCdM2 { get; set; }

            public int SkyCoverTenths { get; set; }
            public double PrecipitableWaterMm { get; set; }
            public double AerosolOpticalDepth { get; set; }
            public double SnowDepthCm { get; set; }
            
            /// <summary>
            /// Vector magnitude of the two components, e.g. U = 3, V = 4 gives 5.
            /// </summary>
            public double WindSpeed => Math.Sqrt(Math.Pow(WindU, 2) + Math.Pow(WindV, 2));
            public double WindDirection
            {
                get
                {
                    // Negating both components gives the direction the wind comes from: U = 5, V =
                    // 0 yields atan2(-5, 0) = -90°, shifted to 270°, i.e. from the west.
                    double dir = Math.Atan2(-WindU, -WindV) * RadiansToDegrees;
                    return dir < 0 ? dir + DegreesPerCircle : dir;
                }
            }

            public double RelativeHumidity
            {
                get
                {
                    // Magnus vapour pressure at air temperature; the next line gives the same
                    // formula at dew point, and their ratio (dew-point value over air value) is
                    // the relative humidity.
                    double actVap = MagnusA * Math.Pow(10.0, MagnusB * TempC / (MagnusC + TempC));
                    double satVap = MagnusA * Math.Pow(10.0, MagnusB * DewC / (MagnusC + DewC));
                    // Guards the division; the result is then clamped to 0–100 so a dew point
                    // above air temperature still yields 100.
                    if (actVap == 0) return 0.0;
                    double rh = (satVap / actVap) * 100.0;
                    return Math.Max(0.0, Math.Min(100.0, rh));
                }
            }

            /// <summary>
            /// Kept when no pressure row exists for this hour; the visibility, ceiling, snow and
            /// albedo defaults below are overwritten by CalculateDerivedObservations.
            /// </summary>
            public double PressurePa { get; set; } = DefaultPressurePa;
            public double VisibilityKm { get; set; } = 9999.0;
            public double CeilingHeightM { get; set; } = 99999.0;
            public double DaysSinceSnow { get; set; } = 88.0;
            public double Albedo { get; set; } = 0.20;
        }

        /// <summary>
        /// Header text for the EPW LOCATION and COMMENTS lines. WriteEpw uses a fresh instance with
        /// these defaults when none is passed.
        /// </summary>
        public class EpwMetadata
        {
            public string City { get; set; } = "Project Location";
            public string StateProvinceRegion { get; set; } = "-";
            public string Country { get; set; } = "-";
            public string DataSource { get; set; } = "syrarix Copernicus ERA5-Land TMY";
            public string Wmo { get; set; } = "000000";
            public double ElevationMeters { get; set; } = 0.0;
            public string Comments1 { get; set; } = "Generated by syrarix from Copernicus ERA5-Land data (2000-2024)";
            public string Comments2 { get; set; } = "TMY selection via Sandia method (temperature/dew point/wind/radiation)";
            public string DataPeriodName { get; set; } = "TMY full year";
        }

        /// <summary>
        /// Runs the full pipeline on records that are modified in place. Solar components must come
        /// before illuminance and derived observations because both read CosZenith, DNI, DHI and
        /// the extraterrestrial values. It throws when no CSV row could be merged.
        /// </summary>
        public List<WeatherRecord> LoadAndProcessTmy(
            string sourceDirectory,
            double lat,
            double lon,
            int timeZoneOffset)
        {
            Console.WriteLine($"[Process] Reading CSVs and converting UTC -> Local (Offset {timeZoneOffset})...");
            var fullHistory = LoadAndMergeData(sourceDirectory, timeZoneOffset);

            if (fullHistory.Count == 0) throw new Exception("No weather data found or merged.");

            Console.WriteLine("[Process] Calculating TMY (Improved Sandia Method)...");
            // Returns the chosen months' record objects themselves, not copies, so the later
            // stages write into records that also sit in the merged history.
            var tmySequence = SelectTypicalMonths(fullHistory);

            Console.WriteLine("[Process] Calculating Solar Geometry (Erbs)...");
            CalculateSolarComponents(tmySequence, lat, lon, timeZoneOffset);
                
            Console.WriteLine("[Process] Calculating Illuminance (Perez)...");
            CalculateIlluminance(tmySequence);

            Console.WriteLine("[Process] Calculating Physics (Clouds/Vis/Snow)...");
            CalculateDerivedObservations(tmySequence);

            Console.WriteLine("[Process] Computing Design Conditions...");
            var designConditions = CalculateDesignConditions(tmySequence);
            
            return tmySequence;
        }

        /// <summary>
        /// Reuses the same merge as the TMY path but keeps every hour of every year, e.g. 0.0012 m
        /// in an hour becomes 1.2 mm.
        /// </summary>
        public List<(DateTime Time, double PrecipMm)> LoadHourlyPrecipitationMm(
            string sourceDirectory,
            int timeZoneOffset)
        {
            var merged = LoadAndMergeData(sourceDirectory, timeZoneOffset);
            var points = new List<(DateTime Time, double PrecipMm)>(merged.Count);

            foreach (var record in merged)
            {
                // ERA5 hourly total precipitation (m/hr) -> mm/hr.
                double mm = record.PrecipMeters * 1000.0;
                // Any non-finite or negative value is reported as zero rainfall.
                if (double.IsNaN(mm) || double.IsInfinity(mm) || mm < 0)
                {
                    mm = 0.0;
                }

                points.Add((record.Time, mm));
            }

            return points;
        }

        /// <summary>
        /// Same as the full overload with default header metadata.
        /// </summary>
        public void WriteEpwFile(
            List<WeatherRecord> tmySequence,
            string outputFilePath,
            double lat,
            double lon,
            int timeZoneOffset)
        {
            WriteEpwFile(tmySequence, outputFilePath, lat, lon, timeZoneOffset, null);
        }

        public void WriteEpwFile(
            List<WeatherRecord> tmySequence,
            string outputFilePath,
            double lat,
            double lon,
            int timeZoneOffset,
            EpwMetadata? metadata)
        {
            Console.WriteLine($"[Process] Writing EPW to {outputFilePath}...");

            // Design conditions are recomputed from the sequence being written, so they match the
            // rows in the file.
            DesignConditions designConditions = CalculateDesignConditions(tmySequence);
            
            WriteEpw(tmySequence, designConditions, outputFilePath, lat, lon, timeZoneOffset, metadata);
        }

        private List<WeatherRecord> LoadAndMergeData(string directory, int offsetHours)
        {
            // Keyed by local timestamp so the rows for one hour from the pressure, temperature,
            // radiation and wind files all land on one record.
            var allRecords = new Dictionary<DateTime, WeatherRecord>();
            var files = Directory.GetFiles(directory, "*.csv");
            
            foreach (var file in files)
            {
                // Lower-casing makes the keyword match case-insensitive; the first matching branch
                // wins, and files matching none are skipped.
                string fileName = Path.GetFileName(file).ToLower();
                Action<WeatherRecord, string[]>? parser = null;
                
                if (fileName.Contains("pressure") && fileName.Contains("precipitation"))
                    parser = (r, cols) => { r.PressurePa = ParseDouble(cols[1]); r.PrecipMeters = ParseDouble(cols[2]); };
                else if (fileName.Contains("temperature"))
                    parser = (r, cols) => { r.DewKelvin = ParseKelvin(cols[1]); r.TempKelvin = ParseKelvin(cols[2]); };
                else if (fileName.Contains("radiation"))
                    parser = (r, cols) => { r.GlobalSolarJoules = ParseDouble(cols[1]); r.InfraredJoules = ParseDouble(cols[2]); };
                else if (fileName.Contains("wind"))
                    parser = (r, cols) => { r.WindU = ParseDouble(cols[1]); r.WindV = ParseDouble(cols[2]); };

                if (parser != null)
                {
                    using (var reader = new StreamReader(file))
                    {
                        reader.ReadLine(); // Skip header
                        while (!reader.EndOfStream)
                        {
                            var line = reader.ReadLine();
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            var cols = line.Split(',');
                            
                            // Rows whose first column is not exactly this format are skipped. The
                            // UTC time is shifted by the whole-hour offset, e.g. 23:00 with offset
                            // +2 becomes 01:00 on the next day.
                            if (DateTime.TryParseExact(cols[0], "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime timestamp))
                            {
                                DateTime localTime = timestamp.AddHours(offsetHours);
                                // A record created here by one file keeps default values for
                                // fields that come only from files without a row at that hour.
                                if (!allRecords.ContainsKey(localTime))
                                    allRecords[localTime] = new WeatherRecord { Time = localTime };
                                
                                // A row with too few columns throws inside the parser and is
                                // ignored; any field assigned before the failing column keeps its
                                // value.
                                try { parser(allRecords[localTime], cols); } catch { }
                            }
                        }
                    }
                }
            }
            // Chronological order is needed by FillMissingTemperatures and keeps each selected
            // month in time order.
            var ordered = allRecords.Values.OrderBy(x => x.Time).ToList();
            FillMissingTemperatures(ordered);
            return ordered;
        }

        private List<WeatherRecord> SelectTypicalMonths(List<WeatherRecord> fullHistory)
        {
            var tmyData = new List<WeatherRecord>();

            for (int month = 1; month <= 12; month++)
            {
                // Pools this calendar month across every year to form the long-term reference
                // distributions.
                var monthData = fullHistory.Where(x => x.Time.Month == month).ToList();
                if (!monthData.Any()) continue;

                // 1. Compute Long-Term CDFs
                double[] ltCdf_T = ComputeCdf(monthData.Select(x => x.TempC).ToArray());
                double[] ltCdf_Dp = ComputeCdf(monthData.Select(x => x.DewC).ToArray());
                double[] ltCdf_W = ComputeCdf(monthData.Select(x => x.WindSpeed).ToArray());
                double[] ltCdf_Rad = ComputeCdf(monthData.Select(x => x.GhiWh).ToArray());

                // Input is time-ordered, so years appear in ascending order; if no year reaches
                // 672 hours, the first year is kept as the fallback.
                List<int> years = monthData.Select(x => x.Time.Year).Distinct().ToList();
                int bestYear = years[0]; 
                double bestScore = double.MaxValue;

                // 2. Score each year's Finkelstein-Schafer statistic
                foreach (int year in years)
                {
                    var yearData = monthData.Where(x => x.Time.Year == year).ToList();
                    if (yearData.Count < MinHoursForValidMonth) continue; 

                    double[] yrCdf_T = ComputeCdf(yearData.Select(x => x.TempC).ToArray());
                    double[] yrCdf_Dp = ComputeCdf(yearData.Select(x => x.DewC).ToArray());
                    double[] yrCdf_W = ComputeCdf(yearData.Select(x => x.WindSpeed).ToArray());
                    double[] yrCdf_Rad = ComputeCdf(yearData.Select(x => x.GhiWh).ToArray());

                    double score =
                        CalculateFsDistance(ltCdf_T, yrCdf_T) * WeightTemperature +
                        CalculateFsDistance(ltCdf_Dp, yrCdf_Dp) * WeightDewPoint +
                        CalculateFsDistance(ltCdf_W, yrCdf_W) * WeightWind +
                        CalculateFsDistance(ltCdf_Rad, yrCdf_Rad) * WeightRadiation;

                    // Strict comparison means that on a tied score the earlier year is kept.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestYear = year;
                    }
                }

                // February 29 is dropped, so a leap-year February contributes 28 days and matches
                // the 2/28 end date in the EPW header.
                var tmyMonth = fullHistory.Where(x => x.Time.Month == month && x.Time.Year == bestYear && !(x.Time.Month == 2 && x.Time.Day == 29))
                                          .OrderBy(x => x.Time)
                                          .ToList();
                
                tmyData.AddRange(tmyMonth);
            }
            return tmyData;
        }

        private void CalculateSolarComponents(List<WeatherRecord> records, double lat, double lon, int tzOffset)
        {
            double latRad = lat * DegreesToRadians;
            // Each time-zone hour is 15° of longitude, e.g. offset +1 gives a standard meridian of
            // 15°.
            double standardMeridian = tzOffset * EarthRotationPerFormatHour; 

            foreach (var record in records)
            {
                int dayOfYear = record.Time.DayOfYear;
                
                // Angle in radians for the equation of time, which gives minutes of clock
                // correction.
                double b = (DegreesPerCircle / DaysInYear) * (dayOfYear - 81) * DegreesToRadians;
                double eot = 9.87 * Math.Sin(2 * b) - 7.53 * Math.Cos(b) - 1.5 * Math.Sin(b);
                // Four minutes of time per degree between site and standard meridian, e.g. lon 10
                // with meridian 15 gives -20 minutes before adding the equation of time.
                double tc = 4 * (lon - standardMeridian) + eot;
                
                // The sun is placed half an hour before the timestamp: hour 12, minute 0, tc 0
                // gives (720 - 30) / 60 - 12 = -0.5 h, i.e. -7.5°.
                double hourAngle = ((record.Time.Hour * 60 + record.Time.Minute - 30 + tc) / 60.0 - 12) * EarthRotationPerFormatHour * DegreesToRadians;
                // Declination in radians, swinging ±23.45° over the year.
                double decl = EarthTilt * Math.Sin(DegreesPerCircle / DaysInYear * (DayOneOffset + dayOfYear) * DegreesToRadians) * DegreesToRadians;
                
                double cosZ = Math.Sin(latRad) * Math.Sin(decl) + Math.Cos(latRad) * Math.Cos(decl) * Math.Cos(hourAngle);
                // Negative values mean the sun is below the horizon; clamping to 0 makes every
                // later step treat those hours as night.
                record.CosZenith = Math.Max(0, cosZ);

                // Earth–sun distance factor, about 1.033 at day 0 and 0.967 half a year later,
                // scaling the solar constant.
                double eccentricity = 1.0 + EarthOrbitEccentricity * Math.Cos(DegreesPerCircle * dayOfYear / DaysInYear * DegreesToRadians);
                double Eon = SolarConstant * eccentricity;
                double Eon_h = Eon * record.CosZenith;

                // Normal-incidence extraterrestrial value only while the sun is up; downstream
                // code uses it as a daytime test.
                record.ExtraTerrestrialDirectWh = record.CosZenith > 0 ? Eon : 0;
                record.ExtraTerrestrialWh = Eon_h;

                // Clearness index, clamped to 0–1 so that cloud-free overshoot cannot push the
                // diffuse split out of range.
                double kt = (Eon_h > 0) ? (record.GhiWh / Eon_h) : 0;
                kt = Math.Max(0, Math.Min(1.0, kt));

                double diffuseFraction;
                // Erbs diffuse-fraction split in three ranges. Worked case kt = 0.5: 0.9511 -
                // 0.0802 + 1.097 - 2.0798 + 0.771 ≈ 0.659, so GHI 400 gives DHI ≈ 264.
                if (kt <= ErbsKtLowThreshold)
                    diffuseFraction = 1.0 - ErbsLowSlope * kt;
                else if (kt <= ErbsKtHighThreshold)
                    diffuseFraction = ErbsPolyC0 - ErbsPolyC1 * kt + ErbsPolyC2 * Math.Pow(kt, 2) - ErbsPolyC3 * Math.Pow(kt, 3) + ErbsPolyC4 * Math.Pow(kt, 4);
                else
                    diffuseFraction = ErbsHighKd;

                // Keeps the diffuse part between 0 and GHI, so the beam part left over is never
                // negative.
                record.DhiWh = Math.Max(0, Math.Min(record.GhiWh, record.GhiWh * diffuseFraction));

                if (record.CosZenith > ZenithLimitForDni)
                {
                    // Beam on the horizontal divided by cos zenith; with GHI 400, DHI 264 and cosZ
                    // 0.5, DNI ≈ 272.
                    double dni = (record.GhiWh - record.DhiWh) / record.CosZenith;
                    record.DniWh = dni;
                }
                else
                {
                    record.DniWh = 0;
                }
                record.DniWh = Math.Max(0, record.DniWh);
            }
        }

        private void CalculateIlluminance(List<WeatherRecord> records)
        {
            foreach (var r in records)
            {
                // Night, no sun or no global radiation: all four illuminance fields are zeroed and
                // the sky model is skipped.
                if (r.GhiWh <= 0 || r.ExtraTerrestrialDirectWh <= 0 || r.CosZenith <= 0)
                {
                    r.GlobalIllumLux = 0;
                    r.DirectNormalIllumLux = 0;
                    r.DiffuseHorizIllumLux = 0;
                    r.ZenithLuminanceCdM2 = 0;
                    continue;
                }

                double zenithRad = Math.Acos(r.CosZenith);
                double airMass = 1.0 / r.CosZenith;

                // A floor of 1 keeps the clarity ratio finite when DHI is zero.
                double diffuseWm2 = Math.Max(1.0, r.DhiWh);
                double epsilon = 1.041;
                
                double dniEffective = r.DniWh; 
                double term1 = ((diffuseWm2 + dniEffective) / diffuseWm2) + epsilon * Math.Pow(zenithRad, 3);
                double term2 = 1.0 + epsilon * Math.Pow(zenithRad, 3);
                // Sky clarity. Worked case DHI 100, DNI 500, zenith 60° (1.047 rad, cubed ≈ 1.148,
                // × 1.041 ≈ 1.195): (6 + 1.195) / 2.195 ≈ 3.28, which falls in bin 5.
                double clarity = term1 / term2;

                // Sky brightness from diffuse × air mass over extraterrestrial normal; e.g. 100 ×
                // 2 / 1367 ≈ 0.146.
                double brightnessRaw = (diffuseWm2 * airMass) / r.ExtraTerrestrialDirectWh; 
                
                int bin = 0;
                // Clarity thresholds map onto the eight rows of PerezLumCoeffs, from overcast (bin
                // 0) to clear (bin 7).
                if (clarity < 1.065) bin = 0;
                else if (clarity < 1.23) bin = 1;
                else if (clarity < 1.5) bin = 2;
                else if (clarity < 1.95) bin = 3;
                else if (clarity < 2.8) bin = 4;
                else if (clarity < 4.5) bin = 5;
                else if (clarity < 6.2) bin = 6;
                else bin = 7; 

                var coeffs = PerezLumCoeffs;
                double a = coeffs[bin, 0];
                double b = coeffs[bin, 1];
                double c = coeffs[bin, 2];
                double d = coeffs[bin, 3];

                double lumEfficacy = a + b * zenithRad + c * brightnessRaw + d * zenithRad * brightnessRaw;
                // Efficacy is clamped to 30–180 lm/W, so extreme brightness values cannot produce
                // unbounded lux.
                lumEfficacy = Math.Max(30.0, Math.Min(180.0, lumEfficacy));

                // Beam efficacy is a fixed step by bin: 75 for bins 0–3, 95 for 4–5 and 105 for
                // 6–7.
                double dirLumEfficacy = bin >= 6 ? 105.0 : (bin >= 4 ? 95.0 : 75.0);
                
                r.DiffuseHorizIllumLux = r.DhiWh * lumEfficacy;
                r.DirectNormalIllumLux = r.DniWh * dirLumEfficacy;
                // Global illuminance is diffuse plus direct normal projected onto the horizontal.
                r.GlobalIllumLux = r.DiffuseHorizIllumLux + (r.DirectNormalIllumLux * r.CosZenith);

                // Actual sky-dome average luminance = DHI(Lux) / π -> cd/m²
                const double inversePi = 1.0 / Math.PI;
                // Scaled up by 5% per clarity bin, so bin 7 gives 1.35 × DHI lux / π.
                r.ZenithLuminanceCdM2 = r.DiffuseHorizIllumLux * inversePi * (1 + bin * 0.05);
            }
        }

        private void CalculateDerivedObservations(List<WeatherRecord> records)
        {
            // Snow depth and days since snow carry from hour to hour in sequence order, including
            // across the joins between months taken from different years.
            double currentSnowCm = 0;
            int daysSinceSnow = 88; 

            foreach (var r in records)
            {
                double dewDepression = Math.Max(0, r.TempC - r.DewC);
                // 125 m per degree of dew-point depression, e.g. a 4 °C spread gives 500 m;
                // replaced later when the sky is under half covered.
                r.CeilingHeightM = 125.0 * dewDepression;

                // Grows exponentially with dew point, e.g. DewC 10 gives about 19.9 mm.
                r.PrecipitableWaterMm = 10.0 * Math.Exp(0.0686 * r.DewC);

                double baseVis = 80; 
                // Near saturation, visibility shrinks in proportion to the spread, e.g. 1 °C gives
                // 40 km, with a floor of 1% of the base.
                if (dewDepression < 2) 
                {
                    double fogFactor = dewDepression / 2.0; 
                    baseVis *= Math.Max(0.01, fogFactor);
                }
                if (r.PrecipMeters > 0)
                {
                    double mmHr = r.PrecipMeters * 1000;
                    // Rain lowers visibility with rate^0.7, e.g. 1 mm/h gives 2 km; the 0.1 floor
                    // caps drizzle at 20 km.
                    double precipVis = 2.0 / Math.Max(0.1, Math.Pow(mmHr, 0.7)); 
                    baseVis = Math.Min(baseVis, precipVis);
                }
                r.VisibilityKm = Math.Max(0.1, baseVis);

                double clearSkyIndex = 0;
                if (r.ExtraTerrestrialDirectWh > 0)
                {
                     // By day, cover comes from the clearness ratio mapped linearly, so 0.2 gives
                     // 1.0 (overcast), 0.7 gives 0 and 0.45 gives 0.5.
                     clearSkyIndex = r.ExtraTerrestrialWh > 0 ? (r.GhiWh / r.ExtraTerrestrialWh) : 0;
                     clearSkyIndex = 1.0 - ((clearSkyIndex - 0.2) / 0.5); 
                }
                else
                {
                    // By night, cover comes from downwelling infrared: the effective sky
                    // emissivity is compared with a clear-sky estimate built from Magnus vapour
                    // pressure and air temperature.
                    double e_sat = MagnusA * Math.Pow(10, MagnusB * r.DewC / (MagnusC + r.DewC));
                    double emissivity_clear = 0.7 + 5.95e-5 * e_sat * Math.Exp(1500.0 / r.TempKelvin);
                    double cloudEmissionMax = StefanBoltzmann * Math.Pow(r.TempKelvin, 4);
                    clearSkyIndex = ((r.InfraredWh / cloudEmissionMax) - emissivity_clear) / (1.0 - emissivity_clear);
                }

                clearSkyIndex = Math.Max(0, Math.Min(1.0, clearSkyIndex));
                // Rounded to whole tenths after clamping, e.g. 0.45 becomes 5 (rounding half to
                // even); total and opaque cover in the EPW row both use this value.
                r.SkyCoverTenths = (int)Math.Round(clearSkyIndex * 10);
                
                if (r.SkyCoverTenths < 5) r.CeilingHeightM = 99999;

                bool isPrecip = r.PrecipMeters > 0;
                bool isSnow = isPrecip && r.TempC <= 0;
                bool isRain = isPrecip && r.TempC > 0;

                if (isSnow)
                {
                    // Liquid precipitation in mm divided by 10 gives the cm added per hour, e.g.
                    // 0.002 m adds 0.2 cm.
                    double snowDepthFromRain = (r.PrecipMeters * 1000) / 10.0; 
                    currentSnowCm += snowDepthFromRain;
                    daysSinceSnow = 0;
                    r.Albedo = 0.60; 
                }
                else
                {
                    if (r.TempC > 0 && currentSnowCm > 0)
                    {
                        // Above freezing the pack melts by 0.5 cm per °C per hour, e.g. 4 °C
                        // removes 2 cm, never going below zero.
                        double meltRate = r.TempC * 0.5;
                        currentSnowCm = Math.Max(0, currentSnowCm - meltRate);
                    }
                    // A rain hour resets the counter to the 88 cap; dry hours count up by one per
                    // hour, and the value is capped at 88 when stored.
                    if (isRain) daysSinceSnow = 88; else daysSinceSnow++;
                    
                    // The albedo steps to 0.50 only while more than 1 cm of snow remains.
                    if (currentSnowCm <= 1.0) r.Albedo = 0.20; else r.Albedo = 0.50;
                }

                r.SnowDepthCm = currentSnowCm;
                r.DaysSinceSnow = daysSinceSnow > 88 ? 88 : daysSinceSnow;
            }
        }

        private DesignConditions CalculateDesignConditions(List<WeatherRecord> tmy)
        {
            // Sorted ascending so percentiles are direct index lookups; an empty sequence makes
            // First throw.
            var temps = tmy.Select(x => x.TempC).OrderBy(t => t).ToList();
            // With 8760 hours, indices 87 and 8672 give the 1% and 99% temperatures used as the
            // heating and cooling design values.
            int idx1 = (int)(temps.Count * 0.01);
            int idx99 = (int)(temps.Count * 0.99);

            return new DesignConditions
            {
                ExtremeMin = temps.First(),
                ExtremeMax = temps.Last(),
                Heating99 = temps[idx1],
                Cooling01 = temps[idx99],
                CoolingDB_MeanWB = 0.0 
            };
        }

        private void WriteEpw(
            List<WeatherRecord> records,
            DesignConditions dc,
            string path,
            double lat,
            double lon,
            int tzOffset,
            EpwMetadata? epwMetadata)
        {
            // Invariant culture keeps the decimal separator a dot, since commas separate the
            // fields.
            var inv = CultureInfo.InvariantCulture;
            var metadata = epwMetadata ?? new EpwMetadata();
            using (var writer = new StreamWriter(path))
            {
                // Every free-text header field goes through CleanHeaderField so it cannot add
                // extra columns.
                writer.WriteLine(
                    $"LOCATION,{CleanHeaderField(metadata.City)},{CleanHeaderField(metadata.StateProvinceRegion)},{CleanHeaderField(metadata.Country)},{CleanHeaderField(metadata.DataSource)},{CleanHeaderField(metadata.Wmo)},{lat.ToString("F6", inv)},{lon.ToString("F6", inv)},{tzOffset.ToString("F1", inv)},{metadata.ElevationMeters.ToString("F1", inv)}");
                writer.WriteLine(
                    $"DESIGN CONDITIONS,1,syrarix TMY derived,Heating,99%,{dc.Heating99.ToString("F1", inv)},Cooling,1%,{dc.Cooling01.ToString("F1", inv)},Extremes,{dc.ExtremeMin.ToString("F1", inv)},{dc.ExtremeMax.ToString("F1", inv)},0,0,0,0,0,0");
                writer.WriteLine(BuildTypicalPeriodsLine());
                writer.WriteLine("GROUND TEMPERATURES,0");
                writer.WriteLine("HOLIDAYS/DAYLIGHT SAVINGS,No,0,0,0");
                writer.WriteLine($"COMMENTS 1,{CleanHeaderField(metadata.Comments1)}");
                writer.WriteLine($"COMMENTS 2,{CleanHeaderField(metadata.Comments2)}");
                // The data period is fixed to a full year starting on a Sunday, regardless of the
                // source years in the rows.
                writer.WriteLine($"DATA PERIODS,1,1,{CleanHeaderField(metadata.DataPeriodName)},Sunday,1/1,12/31");

                foreach (var r in records)
                {
                    // EPW: Must be 1-24, where HR 1 = 00:00 - 00:59.
                    int hour = r.Time.Hour + 1; 
                    if (hour > 24) hour = 24;

                    string dataSource = GeneratedEra5DataSourceFlags;

                    var sb = new StringBuilder();
                    // The record's own year is written, so months in one file may carry different
                    // years; the minute field is always 0.
                    sb.Append($"{r.Time.Year},{r.Time.Month},{r.Time.Day},{hour},0,");
                    sb.Append($"{dataSource},");
                    
                    sb.Append($"{r.TempC.ToString("F1", inv)},");
                    sb.Append($"{r.DewC.ToString("F1", inv)},");
                    // Computed on the fly from temperature and dew point, rounded to whole
                    // percent.
                    sb.Append($"{r.RelativeHumidity.ToString("F0", inv)},");
                    sb.Append($"{r.PressurePa.ToString("F0", inv)},"); 
                    sb.Append($"{r.ExtraTerrestrialWh.ToString("F0", inv)},"); 
                    sb.Append($"{r.ExtraTerrestrialDirectWh.ToString("F0", inv)},"); 
                    sb.Append($"{r.InfraredWh.ToString("F0", inv)}," ); 
                    sb.Append($"{r.GhiWh.ToString("F0", inv)}," ); 
                    sb.Append($"{r.DniWh.ToString("F0", inv)}," ); 
                    sb.Append($"{r.DhiWh.ToString("F0", inv)}," ); 

                    sb.Append($"{r.GlobalIllumLux.ToString("F0", inv)},"); 
                    sb.Append($"{r.DirectNormalIllumLux.ToString("F0", inv)}," ); 
                    sb.Append($"{r.DiffuseHorizIllumLux.ToString("F0", inv)}," ); 
                    sb.Append($"{r.ZenithLuminanceCdM2.ToString("F0", inv)}," ); 
                    
                    sb.Append($"{r.WindDirection.ToString("F0", inv)},");
                    sb.Append($"{r.WindSpeed.ToString("F1", inv)},");

                    sb.Append($"{r.SkyCoverTenths},{r.SkyCoverTenths}," ); 
                    sb.Append($"{r.VisibilityKm.ToString("F1", inv)},");
                    sb.Append($"{r.CeilingHeightM.ToString("F0", inv)},");
                    sb.Append("9,"); 
                    sb.Append("9,"); 
                    sb.Append($"{r.PrecipitableWaterMm.ToString("F0", inv)},"); 
                    sb.Append($"{r.AerosolOpticalDepth.ToString("F3", inv)},"); 
                    sb.Append($"{r.SnowDepthCm.ToString("F0", inv)},"); 
                    sb.Append($"{r.DaysSinceSnow.ToString("F0", inv)}," ); 

                    double finalAlbedo = Math.Max(0.0, r.Albedo);
                    sb.Append($"{finalAlbedo.ToString("F2", inv)},"); 
                    
                    double liquidPrecip = r.PrecipMeters * 1000;
                    // Values within ±0.0001 mm are snapped to exactly zero so they do not print as
                    // -0.0.
                    if (liquidPrecip < 0.0001 && liquidPrecip > -0.0001) liquidPrecip = 0.0;
                    
                    sb.Append($"{liquidPrecip.ToString("F1", inv)},"); 
                    sb.Append("99"); 

                    writer.WriteLine(sb.ToString());
                }
            }
        }

        /// <summary>
        /// Declares all twelve months as typical periods; the February end of 2/28 matches the
        /// leap-day removal in SelectTypicalMonths.
        /// </summary>
        private static string BuildTypicalPeriodsLine()
        {
            var periods = new[]
            {
                ("January", "1/1", "1/31"),
                ("February", "2/1", "2/28"),
                ("March", "3/1", "3/31"),
                ("April", "4/1", "4/30"),
                ("May", "5/1", "5/31"),
                ("June", "6/1", "6/30"),
                ("July", "7/1", "7/31"),
                ("August", "8/1", "8/31"),
                ("September", "9/1", "9/30"),
                ("October", "10/1", "10/31"),
                ("November", "11/1", "11/30"),
                ("December", "12/1", "12/31")
            };

            var sb = new StringBuilder("TYPICAL/EXTREME PERIODS,12");
            foreach (var (name, start, end) in periods)
            {
                sb.Append($",{name},Typical,{start},{end}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Blank or null values become "-"; commas become semicolons and line breaks become spaces,
        /// so the header line keeps its field count.
        /// </summary>
        private static string CleanHeaderField(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "-";
            }

            return value.Replace(',', ';').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        public class DesignConditions
        {
            public double Heating99 { get; set; }
            public double Cooling01 { get; set; }
            public double CoolingDB_MeanWB { get; set; }
            public double ExtremeMin { get; set; }
            public double ExtremeMax { get; set; }
        }

        /// <summary>
        /// Sorts the caller's array in place and returns it; callers pass fresh arrays from
        /// ToArray, so no shared data is reordered.
        /// </summary>
        private double[] ComputeCdf(double[] values)
        {
            Array.Sort(values);
            return values;
        }

        /// <summary>
        /// Finkelstein–Schafer style distance: sums absolute gaps between the two sorted samples at
        /// 101 evenly spaced percentiles, in the variable's own units, so temperature and wind
        /// scores are not on a common scale before weighting.
        /// </summary>
        private double CalculateFsDistance(double[] longTermSorted, double[] yearSorted)
        {
            double totalDiff = 0;
            int points = 100;
            for (int i = 0; i <= points; i++)
            {
                double p = (double)i / points;
                double valLT = GetPercentile(longTermSorted, p);
                double valYr = GetPercentile(yearSorted, p);
                totalDiff += Math.Abs(valLT - valYr);
            }
            return totalDiff;
        }

        private double GetPercentile(double[] sortedData, double p)
        {
            if (sortedData.Length == 0) return 0;
            // Truncating nearest-rank lookup without interpolation, e.g. 744 values at p = 0.5
            // give index (int)(371.5) = 371.
            int idx = (int)(p * (sortedData.Length - 1));
            return sortedData[idx];
        }

        private double ParseDouble(string val)
        {
            if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
                return result;
            // Unreadable cells become 0, unlike ParseKelvin, so a missing radiation or wind value
            // reads as zero.
            return 0;
        }

        private double ParseKelvin(string val)
        {
            // NaN marks an unreadable temperature so FillMissingTemperatures can find and fill it.
            return double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) ? result : double.NaN;
        }

        // Unreadable temperature cells take the nearest earlier readable value, or the nearest
        // later one at the start of the record.
        private static void FillMissingTemperatures(List<WeatherRecord> records)
        {
            double lastTemp = double.NaN, lastDew = double.NaN;
            foreach (var r in records)
            {
                if (double.IsNaN(r.TempKelvin)) r.TempKelvin = lastTemp; else lastTemp = r.TempKelvin;
                if (double.IsNaN(r.DewKelvin)) r.DewKelvin = lastDew; else lastDew = r.DewKelvin;
            }
            // After the forward pass, only gaps at the very start remain NaN; resetting lets the
            // backward pass copy the first later value into them. If every value is NaN, all stay
            // NaN.
            lastTemp = double.NaN; lastDew = double.NaN;
            for (int i = records.Count - 1; i >= 0; i--)
            {
                var r = records[i];
                if (double.IsNaN(r.TempKelvin)) r.TempKelvin = lastTemp; else lastTemp = r.TempKelvin;
                if (double.IsNaN(r.DewKelvin)) r.DewKelvin = lastDew; else lastDew = r.DewKelvin;
            }
        }
    }
}
