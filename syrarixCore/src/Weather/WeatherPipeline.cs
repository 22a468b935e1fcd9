/*
 * Builds weather scenarios for a site: it downloads multi-year ERA5-Land data for the nearest 0.1°
 * cell, reduces it to a typical year and writes that as a baseline EPW. It then morphs the
 * baseline with monthly temperature and precipitation deltas into 2050 and 2075 EPW files and
 * parses all three back into hourly and daily arrays. RunAsync runs these stages in a fixed order,
 * raising ProgressChanged and BaselineReady, and packs everything into a WeatherScenarioSet.
 * InterpolateYear reuses that set to produce in-between years without downloading. A static
 * dictionary lets concurrent runs share one download task per key.
 */
using System.Collections.Concurrent;
using syrarix.Data;

namespace syrarix.Core.Weather
{
    /// <summary>
    /// Orchestrates the full weather pipeline:
    /// ERA5-Land → TMY → EPW → CMIP6 deltas → morphing → projected EPW → HourlyWeatherData
    /// </summary>
    public class WeatherPipeline
    {
        /// <summary>
        /// Variables sent with every ERA5-Land request; the main cell and every fallback cell use
        /// this same array, so all downloads carry identical variable sets.
        /// </summary>
        private static readonly string[] Era5Variables =
        {
            "2m_temperature",
            "2m_dewpoint_temperature",
            "surface_solar_radiation_downwards",
            "surface_thermal_radiation_downwards",
            "10m_u_component_of_wind",
            "10m_v_component_of_wind",
            "surface_pressure",
            "total_precipitation"
        };

        // In-flight download deduplication: key = location hash, value = running task
        private static readonly ConcurrentDictionary<string, Lazy<Task<string>>> _inflightDownloads = new();

        /// <summary>
        /// Returns the task for key, starting factory only if no task is stored under that key. The
        /// Lazy wrapper matters because GetOrAdd may call its value factory more than once under a
        /// race; only the stored Lazy is read, and its Value runs factory once. A task that
        /// succeeds stays in the dictionary for the life of the process, so later calls with the
        /// same key get the finished result with no new download. A faulted or canceled task is
        /// removed so the next call retries.
        /// </summary>
        private static Task<string> DeduplicatedDownloadAsync(string key, Func<Task<string>> factory)
        {
            var lazy = _inflightDownloads.GetOrAdd(key, _ => new Lazy<Task<string>>(factory));
            var task = lazy.Value;
            // A continuation is attached on every call, including repeat calls for an already
            // stored task; it removes the entry only on failure or cancellation, and TryRemove
            // tolerates the key already being gone.
            task.ContinueWith(t => { if (t.IsFaulted || t.IsCanceled) _inflightDownloads.TryRemove(key, out _); },
                TaskContinuationOptions.ExecuteSynchronously);
            return task;
        }

        /// <summary>
        /// Baseline-only payload raised before any projection work, so a listener receives
        /// current-climate data while the rest of RunAsync is still running.
        /// </summary>
        public sealed class BaselineWeather
        {
            public HourlyWeatherData[] Hourly { get; set; }
            public DailyWeather[] Daily { get; set; }
            public string EpwPath { get; set; }
        }

        /// <summary>
        /// Passed to every ERA5-Land, CMIP6 and projection client this class creates.
        /// </summary>
        private readonly string _cdsApiKey;
        /// <summary>
        /// Directory for ERA5 downloads and for every EPW file written here, whether baseline,
        /// projected or interpolated.
        /// </summary>
        private readonly string _weatherDataCache;
        /// <summary>
        /// Used only by the CMIP6 Atlas fallback download.
        /// </summary>
        private readonly string _cmip6DataCache;

        /// <summary>
        /// Raised synchronously on whichever thread is running that stage; after an await this need
        /// not be the caller's thread, so UI handlers must marshal themselves.
        /// </summary>
        public event Action<string> ProgressChanged;
        public event Action<BaselineWeather> BaselineReady;

        public WeatherPipeline(string cdsApiKey, string weatherDataCache, string cmip6DataCache)
        {
            _cdsApiKey = cdsApiKey;
            _weatherDataCache = weatherDataCache;
            _cmip6DataCache = cmip6DataCache;
        }

        private void ReportProgress(string message)
        {
            ProgressChanged?.Invoke(message);
        }

        /// <summary>
        /// Run the full pipeline for a given location and return weather scenario data.
        /// </summary>
        /// <param name="lat">Site latitude</param>
        /// <param name="lon">Site longitude</param>
        /// <param name="ct">Cancellation token</param>
        /// <returns>WeatherScenarioSet containing all scenario hourly/daily data</returns>
        public async Task<WeatherScenarioSet> RunAsync(double lat, double lon, CancellationToken ct)
        {
            // Uses the scenario id returned by GetId(1), which is also the default id of
            // WeatherScenarioSet.
            return await RunAsync(lat, lon, ClimateProjectionScenarios.GetId(1), ct);
        }

        public async Task<WeatherScenarioSet> RunAsync(double lat, double lon, string projectionScenarioId, CancellationToken ct)
        {
            // Round-trips the id through its index, so the cache token, the label and the id
            // stored in the result all come from the value GetId returns for that index, whatever
            // form the caller passed.
            projectionScenarioId = ClimateProjectionScenarios.GetId(ClimateProjectionScenarios.GetIndex(projectionScenarioId));
            string scenarioToken = ClimateProjectionScenarios.GetCacheToken(projectionScenarioId);
            string scenarioLabel = ClimateProjectionScenarios.GetLabel(projectionScenarioId);

            // ── 1. Compute timezone ──
            ReportProgress("Computing timezone...");
            // A single offset taken at local-standard-time noon on 15 June is applied to the whole
            // year, to TMY processing and design rainfall alike.
            int tzOffset = Geolocation.Helpers.FindTimeDifferenceToUTCTime(
                lat, lon, month: 6, day: 15, hour: 12, SolarTimeMode.LocalStandardTime);

            // ── 2. Download ERA5-Land historical data ──
            ReportProgress("Downloading ERA5-Land reanalysis data...");
            ct.ThrowIfCancellationRequested();

            var era5Client = new Era5LandClient(_cdsApiKey);
            // The record period is not part of Era5Key, so within the process a stored download
            // for a cell is reused whatever these dates are.
            var start = new DateTime(2000, 1, 1);
            var end = new DateTime(2024, 12, 31);

            // Snapping makes nearby sites share a cell: 51.25 becomes 51.3 and 13.34 becomes 13.3,
            // so the dedup key and cache file names refer to the cell rather than the raw
            // coordinates.
            double snapLat = SnapToEra5Grid(lat);
            double snapLon = SnapToEra5Grid(lon);
            double usedLat = snapLat;
            double usedLon = snapLon;

            // Concurrent runs for the same cell await one download. No token is passed, so
            // cancelling this run does not cancel a download another run may share; cancellation
            // is checked only after it finishes.
            string era5DataDir = await DeduplicatedDownloadAsync(Era5Key(usedLat, usedLon), () =>
                era5Client.DownloadAsync(usedLat, usedLon, start, end, Era5Variables, _weatherDataCache));

            ct.ThrowIfCancellationRequested();

            // ── 4. Generate baseline TMY ──
            ReportProgress("Generating baseline TMY...");
            var tmyProcessor = new TmyProcessor();
            var baselineRecords = tmyProcessor.LoadAndProcessTmy(era5DataDir, usedLat, usedLon, tzOffset);

            // Verify we have land data (not water/no data at this grid point)
            if (!baselineRecords.Any(r => r.TempKelvin > 100))
            {
                // A cell counts as valid if any record exceeds 100 K; when none does, the cell is
                // treated as having no data and neighbouring cells are tried.
                ReportProgress("No valid data at nearest grid point (likely water). Searching nearby land cells...");

                // Search in expanding rings of 0.1° (~11km) up to 0.5° (~55km)
                // Top 4 are cardinal directions (most likely to find land near coast)
                var found = false;
                // Rings 1 to 5 each step 0.1° further out and check at most 8 points, 40 in total;
                // the loop stops after the first ring that yields a valid cell.
                for (int ring = 1; ring <= 5 && !found; ring++)
                {
                    ct.ThrowIfCancellationRequested();

                    // Materialised once so the same list drives both the downloads and the
                    // index-based check below.
                    var offsets = GetGridOffsets(ring).ToList();
                    ReportProgress($"Downloading ring {ring} ({offsets.Count} grid points at ±{ring*0.1:F1}°)...");

                    // All eight downloads of a ring start together; each goes through the dedup
                    // map, so a cell already fetched in this process returns at once.
                    var tasks = offsets.Select(o =>
                    {
                        var tryLat = usedLat + o.dLat;
                        var tryLon = usedLon + o.dLon;
                        // Sums such as usedLat + 0.1 can carry binary rounding noise; Era5Key's
                        // two-decimal formatting absorbs it, so the same cell always maps to the
                        // same key.
                        var jobKey = Era5Key(tryLat, tryLon);
                        return DeduplicatedDownloadAsync(jobKey, () =>
                            era5Client.DownloadAsync(tryLat, tryLon, start, end, Era5Variables, _weatherDataCache));
                    }).ToArray();
                    // WhenAll returns directory paths in task order, so results[i] matches
                    // offsets[i]. If any one download in the ring fails, WhenAll rethrows and
                    // RunAsync ends here without inspecting the others.
                    var results = await Task.WhenAll(tasks);

                    // Candidates are checked in GetGridOffsets order, so at ring 2 the cardinal
                    // points (±0.2, 0) and (0, ±0.2) win over any diagonal (±0.2, ±0.2) even when
                    // both are valid.
                    for (int i = 0; i < offsets.Count && !found; i++)
                    {
                        var tryLat = usedLat + offsets[i].dLat;
                        var tryLon = usedLon + offsets[i].dLon;
                        var tryDir = results[i];
                        var tryProc = new TmyProcessor();
                        var tryRecs = tryProc.LoadAndProcessTmy(tryDir, tryLat, tryLon, tzOffset);
                        if (tryRecs.Any(r => r.TempKelvin > 100))
                        {
                            ReportProgress($"Found valid land data at ({tryLat:F1}, {tryLon:F1}).");
                            // From here on the replacement cell stands in for the site: EPW names,
                            // the delta-grid lookup and design rainfall all use it.
                            usedLat = tryLat;
                            usedLon = tryLon;
                            era5DataDir = tryDir;
                            baselineRecords = tryRecs;
                            found = true;
                            break;
                        }
                    }
                }

                // Reached only after all five rings fail; the message quotes the requested
                // coordinates, not the snapped cell.
                if (!found)
                    throw new Exception($"No valid ERA5-Land data within 0.5° of ({lat:F2}, {lon:F2}). Location may be too far from land.");
            }

            // Write baseline EPW
            string baselineEpwPath = Path.Combine(_weatherDataCache,
                FormattableString.Invariant($"TMY_baseline_{usedLat:F2}_{usedLon:F2}.epw"));
            // The file name holds only the cell, not the scenario, so every scenario run at a cell
            // rewrites the same baseline file.
            tmyProcessor.WriteEpwFile(
                baselineRecords,
                baselineEpwPath,
                usedLat,
                usedLon,
                tzOffset,
                CreateEpwMetadata(
                    "Baseline TMY full year",
                    "syrarix Copernicus ERA5-Land TMY",
                    "Generated by syrarix from Copernicus ERA5-Land data (2000-2024)",
                    "Baseline typical meteorological year selected with Sandia method"));

            // Parsed back from the file just written, so baseline hourly data takes the same
            // EpwParser path as the projections.
            var baselineHourly = EpwParser.Parse(baselineEpwPath);
            // Invoked before any delta work starts, so a listener may receive baseline data from a
            // run that later fails or is cancelled.
            BaselineReady?.Invoke(new BaselineWeather
            {
                Hourly = baselineHourly.ToArray(),
                Daily = EpwParser.AggregateDaily(baselineHourly).ToArray(),
                EpwPath = baselineEpwPath
            });

            ct.ThrowIfCancellationRequested();

            // ── 5. Download CMIP6 data and compute deltas; calculate morphed projections ──
            ReportProgress("Fetching climate projection deltas...");

            // Acquire per-month deltas for the chosen projection, two periods each.
            // Delta grid service first, Copernicus CMIP6 Atlas as fallback.
            double[] deltas2050Temp, deltas2050Precip, deltas2075Temp, deltas2075Precip;
            // Only one source supplies the deltas: the grid service's values are used as returned,
            // and the Atlas path runs only when that call throws something other than
            // cancellation.
            try
            {
                var deltaClient = new Cmip6DeltaGridClient(_weatherDataCache, "https://climate-deltas.example/api/climate/cmip6-deltas");
                var gridDeltas = await deltaClient.GetDeltasAsync(usedLat, usedLon, projectionScenarioId, ct);
                deltas2050Temp = gridDeltas.Dt2050;
                deltas2050Precip = gridDeltas.Dpr2050;
                deltas2075Temp = gridDeltas.Dt2075;
                deltas2075Precip = gridDeltas.Dpr2075;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Cancellation is rethrown above rather than falling through to the Atlas
                // download; any other error's message is passed on in the progress text.
                ReportProgress("Delta grid unavailable (" + ex.Message + "); falling back to CDS Atlas...");

                var cmip6Client = new Cmip6Client(_cdsApiKey);
                // The key includes the scenario token, so different projections at the same site
                // get separate downloads; the key and the download both use the requested lat and
                // lon.
                var cmip6JobKey = FormattableString.Invariant($"CMIP6_{scenarioToken}_{lat:F2}_{lon:F2}");
                // Runs with CancellationToken.None, so the download completes even if this run is
                // cancelled; the check after the catch block then picks up the cancellation.
                var cmip6Zip = await DeduplicatedDownloadAsync(cmip6JobKey, () =>
                    cmip6Client.DownloadAsync(lat, lon, projectionScenarioId, _cmip6DataCache, CancellationToken.None));
                var projClient = new CopernicusProjectionClient(_cdsApiKey);
                (deltas2050Temp, deltas2050Precip) = projClient.CalculateDeltas(cmip6Zip, baselineYear: 2020, targetYear: 2050, smoothingWindowYears: 10);
                (deltas2075Temp, deltas2075Precip) = projClient.CalculateDeltas(cmip6Zip, baselineYear: 2020, targetYear: 2075, smoothingWindowYears: 10);
            }

            ct.ThrowIfCancellationRequested();

            // ── 6. Morph baseline records ──
            ReportProgress("Morphing weather data for 2050...");
            var morpher = new ClimateMorpher();

            // Both projections morph the same baseline records; the radiation arrays hold twelve
            // zeros, so only temperature and precipitation carry non-zero deltas.
            var records_2050 = morpher.Morph(baselineRecords, new ClimateMorpher.MonthDeltas
            {
                DeltaTempC = deltas2050Temp,
                DeltaPrecipPct = deltas2050Precip,
                DeltaRadiationPct = new double[12]
            });

            ReportProgress("Morphing weather data for 2075...");
            var records_2075 = morpher.Morph(baselineRecords, new ClimateMorpher.MonthDeltas
            {
                DeltaTempC = deltas2075Temp,
                DeltaPrecipPct = deltas2075Precip,
                DeltaRadiationPct = new double[12]
            });

            ct.ThrowIfCancellationRequested();

            // ── 7. Write projected EPW files ──
            ReportProgress("Writing projected EPW files...");

            // Names combine year, scenario token and cell, so different scenarios at one cell
            // coexist while a rerun of the same scenario overwrites its files.
            string epw2050Path = Path.Combine(_weatherDataCache,
                FormattableString.Invariant($"TMY_2050_{scenarioToken}_{usedLat:F2}_{usedLon:F2}.epw"));
            string epw2075Path = Path.Combine(_weatherDataCache,
                FormattableString.Invariant($"TMY_2075_{scenarioToken}_{usedLat:F2}_{usedLon:F2}.epw"));

            tmyProcessor.WriteEpwFile(
                records_2050,
                epw2050Path,
                usedLat,
                usedLon,
                tzOffset,
                CreateEpwMetadata(
                    $"2050 {scenarioLabel} TMY full year",
                    $"syrarix ERA5-Land TMY + CMIP6 {scenarioLabel}",
                    $"Generated by syrarix from Copernicus ERA5-Land baseline morphed with CMIP6 {scenarioLabel} climate deltas",
                    "2050 projection; baseline TMY selected with Sandia method"));

            tmyProcessor.WriteEpwFile(
                records_2075,
                epw2075Path,
                usedLat,
                usedLon,
                tzOffset,
                CreateEpwMetadata(
                    $"2075 {scenarioLabel} TMY full year",
                    $"syrarix ERA5-Land TMY + CMIP6 {scenarioLabel}",
                    $"Generated by syrarix from Copernicus ERA5-Land baseline morphed with CMIP6 {scenarioLabel} climate deltas",
                    "2075 projection; baseline TMY selected with Sandia method"));

            // ── 8. Parse EPW files into hourly data ──
            ReportProgress("Parsing weather scenarios...");
            // Parsed back from the files just written, giving the projections the same
            // representation as the baseline.
            var hourly2050 = EpwParser.Parse(epw2050Path);
            var hourly2075 = EpwParser.Parse(epw2075Path);

            // ── 9. Compute design rainfall statistics from ERA5 data ──
            ReportProgress("Computing design rainfall statistics...");
            // Uses era5DataDir, which points at the replacement cell if the land search moved, so
            // rainfall statistics come from the same cell as the baseline.
            var designRainfall = DesignRainfallAnalyzer.LoadOrCompute(era5DataDir, tzOffset);

            // ── 10. Build and return result set ──
            var result = new WeatherScenarioSet
            {
                ProjectionScenarioId = projectionScenarioId,
                BaselineHourly = baselineHourly.ToArray(),
                BaselineDaily = EpwParser.AggregateDaily(baselineHourly).ToArray(),
                BaselineEpwPath = baselineEpwPath,
                Projection2050Hourly = hourly2050.ToArray(),
                Projection2050Daily = EpwParser.AggregateDaily(hourly2050).ToArray(),
                Projection2050EpwPath = epw2050Path,
                Projection2075Hourly = hourly2075.ToArray(),
                Projection2075Daily = EpwParser.AggregateDaily(hourly2075).ToArray(),
                Projection2075EpwPath = epw2075Path,
                Deltas2050Temp = deltas2050Temp,
                Deltas2075Temp = deltas2075Temp,
                Deltas2050Precip = deltas2050Precip,
                Deltas2075Precip = deltas2075Precip,
                BaselineRecords = baselineRecords,
                DesignRainfallBaseline = designRainfall
            };

            ReportProgress("Weather pipeline complete.");
            return result;
        }

        /// <summary>
        /// Fast regeneration when only the year slider moves — no HTTP, no CMIP6.
        /// </summary>
        public (HourlyWeatherData[] hourly, DailyWeather[] daily, string epwPath) InterpolateYear(
            WeatherScenarioSet scenarioSet, int targetYear, double lat, double lon, int tzOffset)
        {
            // Clamp year
            if (targetYear < 2025) targetYear = 2025;
            // Years outside 2025–2075 are clamped rather than rejected, so 2100 returns the 2075
            // scenario and 2000 returns the baseline.
            if (targetYear > 2075) targetYear = 2075;

            // The three anchor years return the set's own arrays and paths without writing
            // anything, with 2025 treated as the baseline at zero delta. Arrays are reference
            // types, so changing the returned ones changes the set.
            if (targetYear == 2025)
                return (scenarioSet.BaselineHourly, scenarioSet.BaselineDaily, scenarioSet.BaselineEpwPath);
            if (targetYear == 2050)
                return (scenarioSet.Projection2050Hourly, scenarioSet.Projection2050Daily, scenarioSet.Projection2050EpwPath);
            if (targetYear == 2075)
                return (scenarioSet.Projection2075Hourly, scenarioSet.Projection2075Daily, scenarioSet.Projection2075EpwPath);

            // Interpolate deltas between anchor points
            double[] interpolatedTemp = new double[12];
            double[] interpolatedPrecip = new double[12];

            // Deltas are indexed by month 0–11, so each of the four delta arrays in the set must
            // hold at least 12 entries.
            for (int m = 0; m < 12; m++)
            {
                if (targetYear <= 2050)
                {
                    // Before 2050 the delta grows linearly from zero at 2025: 2035 gives t = 10/25
                    // = 0.4, so a 2050 temperature delta of 1.5 °C becomes 0.6 °C.
                    double t = (targetYear - 2025.0) / (2050.0 - 2025.0);
                    interpolatedTemp[m] = scenarioSet.Deltas2050Temp[m] * t;
                    interpolatedPrecip[m] = scenarioSet.Deltas2050Precip[m] * t;
                }
                else
                {
                    // After 2050 the delta moves linearly from the 2050 value to the 2075 value:
                    // 2060 gives t = 0.4, so deltas of 1.5 and 2.5 °C give 1.5 + 1.0 × 0.4 = 1.9
                    // °C. Precipitation follows the same rule.
                    double t = (targetYear - 2050.0) / (2075.0 - 2050.0);
                    interpolatedTemp[m] = scenarioSet.Deltas2050Temp[m] + (scenarioSet.Deltas2075Temp[m] - scenarioSet.Deltas2050Temp[m]) * t;
                    interpolatedPrecip[m] = scenarioSet.Deltas2050Precip[m] + (scenarioSet.Deltas2075Precip[m] - scenarioSet.Deltas2050Precip[m]) * t;
                }
            }

            // Morph baseline records
            var morpher = new ClimateMorpher();
            // Requires BaselineRecords, which RunAsync fills; a set built any other way must
            // supply them before a non-anchor year is requested.
            var projectedRecords = morpher.Morph(scenarioSet.BaselineRecords, new ClimateMorpher.MonthDeltas
            {
                DeltaTempC = interpolatedTemp,
                DeltaPrecipPct = interpolatedPrecip,
                DeltaRadiationPct = new double[12]
            });

            // Write to a temp EPW file
            string scenarioId = ClimateProjectionScenarios.GetId(ClimateProjectionScenarios.GetIndex(scenarioSet.ProjectionScenarioId));
            // The id is normalised the same way RunAsync does, so token and label match those in
            // the anchor-year file names.
            string scenarioToken = ClimateProjectionScenarios.GetCacheToken(scenarioId);
            string scenarioLabel = ClimateProjectionScenarios.GetLabel(scenarioId);
            // Named by year, scenario token and the lat and lon passed in, which may differ from
            // the cell RunAsync used; returning to the same year and scenario rewrites the same
            // file.
            string tmpPath = Path.Combine(_weatherDataCache,
                FormattableString.Invariant($"TMY_{targetYear}_{scenarioToken}_{lat:F2}_{lon:F2}.epw"));
            var tmyProcessor = new TmyProcessor();
            tmyProcessor.WriteEpwFile(
                projectedRecords,
                tmpPath,
                lat,
                lon,
                tzOffset,
                CreateEpwMetadata(
                    $"{targetYear} {scenarioLabel} TMY full year",
                    $"syrarix ERA5-Land TMY + CMIP6 {scenarioLabel}",
                    $"Generated by syrarix from Copernicus ERA5-Land baseline morphed with CMIP6 {scenarioLabel} climate deltas",
                    $"{targetYear} interpolated projection; baseline TMY selected with Sandia method"));

            // Parse
            var hourly = EpwParser.Parse(tmpPath);
            var daily = EpwParser.AggregateDaily(hourly);

            // Unlike the anchor cases, these arrays are built fresh on each call.
            return (hourly.ToArray(), daily.ToArray(), tmpPath);
        }

        private static TmyProcessor.EpwMetadata CreateEpwMetadata(
            string dataPeriodName,
            string dataSource,
            string comments1,
            string comments2)
        {
            return new TmyProcessor.EpwMetadata
            {
                DataPeriodName = dataPeriodName,
                DataSource = dataSource,
                Comments1 = comments1,
                Comments2 = comments2
            };
        }

        /// <summary>
        /// Rounds to one decimal place with halves going away from zero: 51.25 → 512.5 → 513 →
        /// 51.3, and −51.25 → −51.3.
        /// </summary>
        private static double SnapToEra5Grid(double value)
        {
            return Math.Round(value * 10.0, MidpointRounding.AwayFromZero) / 10.0;
        }

        private static string Era5Key(double lat, double lon)
        {
            // Invariant formatting keeps the key independent of the current culture's decimal
            // separator.
            return FormattableString.Invariant($"ERA5_{lat:F2}_{lon:F2}");
        }

        /// <summary>
        /// Yields eight points at ring × 0.1° on each axis, four cardinal offsets first and then
        /// four diagonals; points between them, such as (0.2, 0.1), are never visited.
        /// </summary>
        private static IEnumerable<(double dLat, double dLon)> GetGridOffsets(int ring)
        {
            var step = ring * 0.1;
            yield return (step, 0);
            yield return (-step, 0);
            yield return (0, step);
            yield return (0, -step);
            yield return (step, step);
            yield return (step, -step);
            yield return (-step, step);
            yield return (-step, -step);
        }
    }

    /// <summary>
    /// Container for all weather scenario data needed by the climate zone analyzer.
    /// </summary>
    public class WeatherScenarioSet
    {
        /// <summary>
        /// Anchor-year calls to InterpolateYear hand out these arrays themselves, not copies.
        /// </summary>
        public HourlyWeatherData[] BaselineHourly { get; set; }
        public DailyWeather[] BaselineDaily { get; set; }
        public string BaselineEpwPath { get; set; }

        public HourlyWeatherData[] Projection2050Hourly { get; set; }
        public DailyWeather[] Projection2050Daily { get; set; }
        public string Projection2050EpwPath { get; set; }

        public HourlyWeatherData[] Projection2075Hourly { get; set; }
        public DailyWeather[] Projection2075Daily { get; set; }
        public string Projection2075EpwPath { get; set; }

        /// <summary>
        /// Defaults to the same id the parameterless RunAsync uses.
        /// </summary>
        public string ProjectionScenarioId { get; set; } = ClimateProjectionScenarios.GetId(1);

        /// <summary>
        /// One entry per month, zero by default; InterpolateYear reads indices 0–11 from each of
        /// the four arrays.
        /// </summary>
        public double[] Deltas2050Temp { get; set; } = new double[12];
        public double[] Deltas2075Temp { get; set; } = new double[12];
        public double[] Deltas2050Precip { get; set; } = new double[12];
        public double[] Deltas2075Precip { get; set; } = new double[12];

        // Baseline TMY records — kept so InterpolateYear can regenerate EPW files without ERA5
        public List<TmyProcessor.WeatherRecord> BaselineRecords { get; set; }

        // 100-yr design rainfall from ERA5 baseline
        public DesignRainfallTable DesignRainfallBaseline { get; set; }
    }
}
