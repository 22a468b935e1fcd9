/*
 * Builds a simplified terrain mesh for a query circle in Germany from 1 m state elevation grids,
 * and falls back to the ESRI provider when no state box contains the point or, on some paths, when
 * nothing usable comes back. FetchTerrainAsync picks the source whose lat/lon box contains the
 * point and has the smallest area, then hands off to one of three fetch paths: WCS GetCoverage
 * requests, direct GeoTIFF or zipped tile downloads, or XYZ text tiles. Each path turns the radius
 * into a UTM zone 32N rectangle, splits it into snapped tiles, downloads them at most eight at a
 * time through a shared HttpClient and a file cache in cacheDir, then crops and stitches the
 * decoded grids into one elevation array. The array's corners are projected to WGS84 and then into
 * the caller's CRS. CoreMesh.SimplifyTerrainGrid turns the array into a single mesh, which carries
 * the corner coordinates and the grid size in its metadata.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Core.Geometry;
using syrarix.Core.Geolocation;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace syrarix.Core.GIS.Providers
{
    /// <summary>
    /// German terrain elevation data (DGM1 1m resolution) from state WCS and tile download endpoints.
    /// Automatically selects the source for the query location (smallest covering state area wins).
    /// Falls back to ESRI terrain if no German state covers the area.
    /// </summary>
    public class GermanyTerrainProvider : ITerrainProvider
    {
        /// <summary>
        /// Default tile edge for GenerateTileGrid and the only tile size used on the WCS paths;
        /// with TilePixels 500 and PixelResolution 1.0, each WCS request asks for a 500 × 500
        /// raster covering 500 m × 500 m, so one pixel is one metre.
        /// </summary>
        private const double TileSizeMeters = 500.0;
        private const double PixelResolution = 1.0;
        /// <summary>
        /// Raster width and height requested per WCS tile, also passed to MergeAndSimplify as the
        /// upper clamp for crop indices; the crop math maps one pixel to PixelResolution metres, so
        /// this must stay equal to TileSizeMeters / PixelResolution for the mapping to hold.
        /// </summary>
        private const int TilePixels = 500;

        /// <summary>State-specific WCS source configuration.</summary>
        private class StateWcsSource
        {
            /// <summary>
            /// Short key used in log prefixes and in cache file names of the form de_{StateId}_....
            /// </summary>
            public string StateId { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public string WcsBaseUrl { get; set; } = "";
            public string CoverageId { get; set; } = "";
            public string? GetCoverageFormat { get; set; }  // NULL = use "GTiff", set "image/tiff" if required
            /// <summary>
            /// Geographic box tested by FindBestSource; when several boxes contain the point, the
            /// one with the smallest latitude span × longitude span is chosen.
            /// </summary>
            public BoundingBoxGeo BoundingBox { get; set; } = new BoundingBoxGeo(0, 0, 0, 0);
        }

        /// <summary>Decoded WCS tile elevation data.</summary>
        private class DecodedWcsTile
        {
            /// <summary>
            /// Tile is the full, uncropped tile extent; Elevations hold only the cropped window,
            /// row-major with Width values per row, beginning CropColStart columns east of the
            /// tile's west edge and CropRowStart rows south of its north edge.
            /// </summary>
            public WcsTile Tile { get; set; } = null!;
            public float[] Elevations { get; set; } = null!;
            public int Width { get; set; }
            public int Height { get; set; }
            public int CropColStart { get; set; }
            public int CropRowStart { get; set; }
            /// <summary>
            /// The tile's extent clipped to the query rectangle, in UTM32N metres; the merged
            /// grid's outer bounds are the minimum and maximum of these over all decoded tiles.
            /// </summary>
            public double EastMin { get; set; }
            public double EastMax { get; set; }
            public double NorthMin { get; set; }
            public double NorthMax { get; set; }
        }

        /// <summary>Tile-based download source configuration for states without WCS but with downloadable tiles.</summary>
        private class StateTileSource
        {
            /// <summary>
            /// Describes a state serving fixed-size GeoTIFF tiles named by tile index;
            /// FetchViaTileDownload derives that index by dividing a tile's minimum easting and
            /// northing by TileSizeMeters.
            /// </summary>
            public string StateId { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public string UrlTemplate { get; set; } = "";   // {0} = tileE, {1} = tileN
            public double TileSizeMeters { get; set; }      // 1000 for Bavaria/Thuringia
            public double PixelResolution { get; set; }     // 1.0 for Bavaria/Thuringia
            public int TilePixels { get; set; }             // 1000 for Bavaria/Thuringia
            public BoundingBoxGeo BoundingBox { get; set; } = new BoundingBoxGeo(0, 0, 0, 0);
            public string[]? YearRangesToTry { get; set; }  // For Thuringia: retry different year folders
            public bool IsZipped { get; set; }              // For Thuringia: download ZIP and extract TIF
        }

        /// <summary>XYZ tile source for states that serve DGM1 as X/Y/Z ASCII grid files.</summary>
        private class StateXyzSource
        {
            /// <summary>
            /// Each XYZ tile is probed year by year in YearsToTry order until a response longer
            /// than 100 bytes arrives; an entry that leaves out TileSizeMeters or PixelResolution
            /// gets 1000 m and 1.0 m.
            /// </summary>
            public string StateId { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public string UrlTemplate { get; set; } = "";     // {0}=tileE, {1}=tileN, {2}=year, {3}=tileE/10, {4}=tileN/10
            public int[] YearsToTry { get; set; } = Array.Empty<int>();  // years to retry (newest first)
            public double TileSizeMeters { get; set; } = 1000.0;
            public double PixelResolution { get; set; } = 1.0;
            public BoundingBoxGeo BoundingBox { get; set; } = new BoundingBoxGeo(0, 0, 0, 0);
        }

        /// <summary>WCS source definitions for all German states that provide DGM1 via WCS.</summary>
        private static readonly StateWcsSource[] WcsSources = new[]
        {
            new StateWcsSource
            {
                // These entries take the WCS 1.0.0 path through BuildWcsUrl, where a null
                // GetCoverageFormat sends FORMAT=GTiff and Brandenburg sends image/tiff instead.
                // Boxes overlap, for example Saxony-Anhalt with both Brandenburg and Thuringia,
                // and FindBestSource settles such overlaps by area.
                StateId = "nrw",
                DisplayName = "NRW (DGM1)",
                WcsBaseUrl = "https://www.wcs.nrw.de/geobasis/wcs_nw_dgm",
                CoverageId = "nw_dgm",
                GetCoverageFormat = null,
                BoundingBox = new BoundingBoxGeo(50.15, 5.72, 52.6, 9.53),  // North Rhine-Westphalia
            },
            new StateWcsSource
            {
                StateId = "bb",
                DisplayName = "Brandenburg/Berlin (DGM1)",
                WcsBaseUrl = "https://inspire.brandenburg.de/services/el_dgm1_wcs",
                CoverageId = "el_elevationgridcoverage",
                GetCoverageFormat = "image/tiff",
                BoundingBox = new BoundingBoxGeo(51.30, 11.20, 53.60, 14.90),  // Brandenburg + Berlin
            },
            new StateWcsSource
            {
                StateId = "st",
                DisplayName = "Saxony-Anhalt (DGM1)",
                WcsBaseUrl = "https://www.geodatenportal.sachsen-anhalt.de/wss/service/ST_LVermGeo_DGM1_WCS_OpenData/guest",
                CoverageId = "1",
                GetCoverageFormat = null,
                BoundingBox = new BoundingBoxGeo(50.89, 10.51, 53.08, 13.32),  // Saxony-Anhalt
            },
            new StateWcsSource
            {
                StateId = "mv",
                DisplayName = "Mecklenburg-Vorpommern (DGM1)",
                WcsBaseUrl = "https://www.geodaten-mv.de/dienste/dgm_wcs",
                CoverageId = "mv_dgm",
                GetCoverageFormat = null,
                BoundingBox = new BoundingBoxGeo(53.10, 10.55, 54.70, 14.45),  // Mecklenburg-Vorpommern
            },
            new StateWcsSource
            {
                StateId = "sl",
                DisplayName = "Saarland (DGM1)",
                WcsBaseUrl = "https://geoportal.saarland.de/gdi-sl/inspireraster/inspirewcsel",
                CoverageId = "sl_inspire_el_dgm1",
                GetCoverageFormat = null,
                BoundingBox = new BoundingBoxGeo(49.10, 6.35, 49.65, 7.41),  // Saarland
            },
        };

        /// <summary>WCS 2.0.1 source definitions for states that expose DGM1 via a WCS 2.0 service.</summary>
        private static readonly StateWcsSource[] Wcs2Sources = new[]
        {
            new StateWcsSource
            {
                // The single WCS 2.0.1 entry; FetchTerrainAsync hands it to FetchViaWcs together
                // with BuildWcs2Url, which always requests image/tiff, so GetCoverageFormat is
                // left unset here.
                StateId = "he",
                DisplayName = "Hesse (DGM1)",
                WcsBaseUrl = "https://inspire-hessen.de/raster/dgm1/ows",
                CoverageId = "he_dgm1",
                BoundingBox = new BoundingBoxGeo(49.39, 7.77, 51.66, 10.25),  // Hesse
            },
        };

        /// <summary>Tile-based download source definitions for states without WCS but with downloadable DGM1 tiles.</summary>
        private static readonly StateTileSource[] TileSources = new[]
        {
            new StateTileSource
            {
                // Fetched by FetchViaTileDownload with tile index = easting or northing divided by
                // 1000, so the tile with minimum corner 651000 / 5650000 becomes 651_5650.tif.
                // Without YearRangesToTry it takes the single-download branch, where the helper
                // writes straight to de_by_{E}_{N}.tif.
                StateId = "by",
                DisplayName = "Bavaria (DGM1)",
                // Bavaria uses 1000x1000 tiles at 1m resolution
                // URL: https://download1.bayernwolke.de/a/dgm/dgm1/{tileE}_{tileN}.tif
                UrlTemplate = "https://download1.bayernwolke.de/a/dgm/dgm1/{0}_{1}.tif",
                TileSizeMeters = 1000.0,
                PixelResolution = 1.0,
                TilePixels = 1000,
                BoundingBox = new BoundingBoxGeo(47.25, 8.95, 50.60, 13.90),  // Bavaria
            },
            new StateTileSource
            {
                StateId = "th",
                DisplayName = "Thuringia (DGM1)",
                // Thuringia uses 1000x1000 tiles packed as ZIP; the TIF inside holds the elevation data
                // URL: https://geoportal.geoportal-th.de/hoehendaten/DGM/dgm_{year}/dgm1_32_{tileE}_{tileN}_1_th_{year}.zip
                UrlTemplate = "https://geoportal.geoportal-th.de/hoehendaten/DGM/dgm_{2}/dgm1_32_{0}_{1}_1_th_{2}.zip",
                TileSizeMeters = 1000.0,
                PixelResolution = 1.0,
                TilePixels = 1000,
                BoundingBox = new BoundingBoxGeo(50.20, 9.86, 51.65, 12.66),  // Thuringia
                YearRangesToTry = new[] { "2020-2025" },
                IsZipped = true,
            },
        };

        /// <summary>XYZ tile download sources for states that serve DGM1 as X/Y/Z ASCII grid files.</summary>
        private static readonly StateXyzSource[] XyzSources = new[]
        {
            new StateXyzSource
            {
                // Placeholder {2} is filled from YearsToTry, newest year first, and placeholders
                // {3} and {4} receive tileE10 and tileN10, which is the tile index rounded down to
                // a multiple of ten (651 → 650).
                StateId = "sh",
                DisplayName = "Schleswig-Holstein (DGM1)",
                // URL template: {0}=tileE, {1}=tileN, {2}=year, {3}=tileE/10, {4}=tileN/10
                // Tiles are 1000m x 1000m in folders of 10km x 10km: e.g., 333_58.xyz in folder 330/580
                UrlTemplate = "https://geodaten.schleswig-holstein.de/gaialight-sh/_apps/dladownload/massen.php?file=dgm1_32_{0}_{1}_1_sh_{2}.xyz&id=2&live={2}&km=32{3}_{4}",
                YearsToTry = new[] { 2025, 2024, 2023, 2022, 2021, 2020, 2015, 2010, 2007, 2005 },
                TileSizeMeters = 1000.0,
                PixelResolution = 1.0,
                BoundingBox = new BoundingBoxGeo(53.35, 7.85, 55.10, 11.40),  // Schleswig-Holstein
            },
        };

        /// <summary>ESRI fallback — delegates to existing EsriTerrainProvider.</summary>
        private static readonly EsriTerrainProvider _esriFallback = new EsriTerrainProvider();

        /// <summary>
        /// Provider coverage metadata.
        /// German terrain DGM1 at 1m resolution from state endpoints.
        /// High priority for all of Germany — uses high-resolution state DEM.
        /// </summary>
        public ProviderCoverage Coverage { get; } = new ProviderCoverage
        {
            ProviderId = "de-dgm1-terrain",
            DisplayName = "German Terrain (DGM1 1m)",
            Categories = GisDataCategory.Terrain,
            Priority = 100,
            CountryCodes = new[] { "DE" },
        };

        /// <summary>
        /// UTM Zone 32N → WGS84 coordinate transformation.
        /// EPSG:25832 (ETRS89/UTM32N) to EPSG:4326 (WGS84).
        /// </summary>
        private static readonly Lazy<ICoordinateTransformation> _utm32nToWgs84 = new Lazy<ICoordinateTransformation>(() =>
        {
            // Runs once on first use through Lazy<T>, whose default mode runs the factory under a
            // lock, so concurrent first calls share one transformation; both conversion directions
            // are derived from it.
            var csFactory = new CoordinateSystemFactory();
            var transformFactory = new CoordinateTransformationFactory();

            // Define ETRS89/UTM Zone 32N (EPSG:25832) source CRS
            string wktUtm32n = "PROJCS[\"ETRS89 / UTM zone 32N\",GEOGCS[\"ETRS89\",DATUM[\"European_Terrestrial_Reference_System_1989\",SPHEROID[\"GRS 1980\",6378137,298.257222101],TOWGS84[0,0,0,0,0,0,0]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"latitude_of_origin\",0],PARAMETER[\"central_meridian\",9],PARAMETER[\"scale_factor\",0.9996],PARAMETER[\"false_easting\",500000],PARAMETER[\"false_northing\",0],UNIT[\"metre\",1]]";
            string wkt4326 = "GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]";

            // Both systems are built from WKT, so no EPSG lookup is involved; the source datum
            // carries a zero TOWGS84 shift, so going to WGS84 only undoes the Transverse Mercator
            // projection around central meridian 9°.
            ProjNet.CoordinateSystems.CoordinateSystem cs32n = csFactory.CreateFromWkt(wktUtm32n);
            ProjNet.CoordinateSystems.CoordinateSystem cs4326 = csFactory.CreateFromWkt(wkt4326);

            // The resulting transform maps (easting, northing) to (longitude, latitude);
            // Wgs84ToUtm32n uses its inverse instead of building a second transformation.
            return transformFactory.CreateFromCoordinateSystems(cs32n, cs4326);
        });

        /// <summary>HTTP client with 60s timeout, reused for all requests.</summary>
        private const int MaxConcurrentDownloads = 8;
        /// <summary>
        /// One static client shared by every instance and every download; the
        /// MaxConcurrentDownloads constant above caps how many requests each fetch runs at once
        /// through a SemaphoreSlim.
        /// </summary>
        private static readonly HttpClient _httpClient = CreateClient();
        private static HttpClient CreateClient()
        {
            // The timeout applies to each request sent through this client, and the User-Agent
            // header goes out on every request.
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60), };
            client.DefaultRequestHeaders.Add("User-Agent", "syrarix/1.0");
            return client;
        }

        /// <summary>
        /// Fetches terrain elevation data from German state endpoints.
        /// Automatically finds the DGM1 source covering the query location (smallest covering area).
        /// Falls back to ESRI if no German state covers the area.
        /// </summary>
        public async Task<List<CoreMesh>> FetchTerrainAsync(
            double lat, double lon, double radiusMeters,
            CoordinateTransformer transformer, double metersToDoc,
            string cacheDir, Action<string>? logger = null,
            Action<int, int>? onProgress = null, CancellationToken ct = default)
        {
            // Find the state source that covers this location (smallest covering area wins)
            (SourceKind Type, object? Source) best = FindBestSource(lat, lon);

            // Both WCS kinds share FetchViaWcs and differ only in the URL builder passed in. The
            // null-forgiving casts hold because FindBestSource sets Source together with every
            // Type other than None.
            switch (best.Type)
            {
                case SourceKind.Wcs:
                    var wcsSource = (StateWcsSource)best.Source!;
                    logger?.Invoke($"German terrain: using {wcsSource.DisplayName}");
                    return await FetchViaWcs(wcsSource, lat, lon, radiusMeters, transformer, metersToDoc, cacheDir, logger, onProgress, ct);

                case SourceKind.Wcs2:
                    var wcs2Source = (StateWcsSource)best.Source!;
                    logger?.Invoke($"German terrain: using {wcs2Source.DisplayName}");
                    return await FetchViaWcs(wcs2Source, lat, lon, radiusMeters, transformer, metersToDoc, cacheDir, logger, onProgress, ct, BuildWcs2Url);

                case SourceKind.Tile:
                    var tileSource = (StateTileSource)best.Source!;
                    logger?.Invoke($"German terrain: using {tileSource.DisplayName}");
                    return await FetchViaTileDownload(tileSource, lat, lon, radiusMeters, transformer, metersToDoc, cacheDir, logger, onProgress, ct);

                case SourceKind.Xyz:
                    var xyzSource = (StateXyzSource)best.Source!;
                    logger?.Invoke($"German terrain: using {xyzSource.DisplayName}");
                    return await FetchViaXyzDownload(xyzSource, lat, lon, radiusMeters, transformer, metersToDoc, cacheDir, logger, onProgress, ct);

                // Reached for SourceKind.None, when no state box contains the point; the whole
                // request, including progress reporting and cancellation, goes to the ESRI
                // provider.
                default:
                    logger?.Invoke("German terrain: no state coverage, falling back to ESRI");
                    return await _esriFallback.FetchTerrainAsync(lat, lon, radiusMeters, transformer, metersToDoc, cacheDir, logger, onProgress, ct);
            }
        }

        /// <summary>
        /// None marks that no state box contains the query point, which FetchTerrainAsync maps to
        /// the ESRI fallback.
        /// </summary>
        private enum SourceKind { None, Wcs, Wcs2, Tile, Xyz }

        private static (SourceKind Type, object? Source) FindBestSource(double lat, double lon)
        {
            // Starts at MaxValue so the first box that contains the point always wins its
            // comparison.
            double bestArea = double.MaxValue;
            SourceKind bestType = SourceKind.None;
            object? bestSource = null;

            // Local function closing over lat, lon and the three best* variables. A box replaces
            // the current choice only with a strictly smaller area, so on a tie the source seen
            // first keeps it: WCS, then WCS 2.0, then tile, then XYZ, each in array order.
            void Consider(BoundingBoxGeo bbox, SourceKind kind, object src)
            {
                if (!bbox.Contains(lat, lon)) return;
                // Area in square degrees. Example: lat 51.0, lon 11.0 lies only in the Thuringia
                // box (1.45° × 2.80° ≈ 4.06) and the Saxony-Anhalt box (2.19° × 2.81° ≈ 6.15), so
                // Thuringia and the Tile path win.
                double area = (bbox.MaxLat - bbox.MinLat) * (bbox.MaxLon - bbox.MinLon);
                if (area < bestArea)
                {
                    bestArea = area;
                    bestType = kind;
                    bestSource = src;
                }
            }

            foreach (var src in WcsSources)
                Consider(src.BoundingBox, SourceKind.Wcs, src);
            foreach (var src in Wcs2Sources)
                Consider(src.BoundingBox, SourceKind.Wcs2, src);
            foreach (var src in TileSources)
                Consider(src.BoundingBox, SourceKind.Tile, src);
            foreach (var src in XyzSources)
                Consider(src.BoundingBox, SourceKind.Xyz, src);

            return (bestType, bestSource);
        }

        /// <summary>
        /// Fetches terrain via OGC WCS from the specified state endpoint.
        /// Generates tile grid, downloads concurrently, merges into CoreMesh.
        /// </summary>
        private async Task<List<CoreMesh>> FetchViaWcs(
            StateWcsSource source, double lat, double lon, double radiusMeters,
            CoordinateTransformer transformer, double metersToDoc,
            string cacheDir, Action<string>? logger,
            Action<int, int>? onProgress, CancellationToken ct,
            Func<StateWcsSource, WcsTile, string>? buildUrl = null)
        {
            // Compute query rectangle in EPSG:25832 (UTM32N)
            double latDelta = radiusMeters / 111319.0;
            // Converts the radius to degrees at about 111,319 m per degree, with longitude degrees
            // shrinking by cos(lat). For 1000 m at lat 51°: latDelta ≈ 0.00898° and lonDelta ≈
            // 1000 / (111319 × 0.629) ≈ 0.01428°, both about 1 km on the ground.
            double lonDelta = radiusMeters / (111319.0 * Math.Cos(lat * Math.PI / 180.0));

            double qMinLon = lon - lonDelta;
            double qMaxLon = lon + lonDelta;
            double qMinLat = lat - latDelta;
            double qMaxLat = lat + latDelta;

            // Only the south-west and north-east geographic corners are projected, so the UTM
            // rectangle spans those two points, and the other two geographic corners may fall
            // slightly outside it.
            Wgs84ToUtm32n(qMinLon, qMinLat, out var clipEMin, out var clipNMin);
            Wgs84ToUtm32n(qMaxLon, qMaxLat, out var clipEMax, out var clipNMax);

            // Normalize: min <= max
            var clipEMinActual = Math.Min(clipEMin, clipEMax);
            var clipEMaxActual = Math.Max(clipEMin, clipEMax);
            var clipNMinActual = Math.Min(clipNMin, clipNMax);
            var clipNMaxActual = Math.Max(clipNMin, clipNMax);

            // Generate tile grid
            var tiles = GenerateTileGrid(clipEMinActual, clipNMinActual, clipEMaxActual, clipNMaxActual);
            // An empty grid arises only when the snapped range has zero width, for example a zero
            // radius at a point exactly on a 500 m boundary; this path then returns no mesh
            // without falling back.
            if (tiles.Count == 0)
            {
                logger?.Invoke($"German terrain ({source.StateId}): no tiles for this area");
                return new List<CoreMesh>();
            }

            logger?.Invoke($"German terrain ({source.StateId}): fetching {tiles.Count} WCS tiles");

            // Download tiles concurrently with bounded concurrency
            using var semaphore = new SemaphoreSlim(MaxConcurrentDownloads);
            int downloadedCount = 0;
            // Select is lazy, so Task.WhenAll enumerates it once and starts every tile's task at
            // once, and the semaphore lets eight of them past WaitAsync at a time. WaitAsync sits
            // outside the try, so a cancelled wait never releases a slot it did not take.
            var downloadTasks = tiles.Select(async tile =>
            {
                await semaphore.WaitAsync(ct);
                try
                {
                    ct.ThrowIfCancellationRequested();
                    // Uses the WCS 2.0.1 builder when one was passed in and the 1.0.0 builder
                    // otherwise.
                    string url = (buildUrl ?? BuildWcsUrl)(source, tile);
                    // A null or empty result marks a failed tile; it still counts toward progress
                    // and is filtered out after all tasks finish.
                    byte[]? data = await FetchTileData(_httpClient, url, source.StateId, cacheDir, logger);

                    // Interlocked because tasks complete on different threads, so onProgress can
                    // run concurrently and a higher count may be reported before a lower one.
                    int completed = Interlocked.Increment(ref downloadedCount);
                    onProgress?.Invoke(completed, tiles.Count);

                    return (tile, data);
                }
                finally
                {
                    semaphore.Release();
                }
            });

            // WhenAll keeps results in tile order and rethrows if any task throws, including
            // OperationCanceledException from ct.
            var results = await Task.WhenAll(downloadTasks);
            var validDownloads = results.Where(d => d.data != null && d.data.Length > 0).ToList();

            // Here a WCS fetch with every download failed returns an empty list without calling
            // ESRI; only the undecodable-data case further down falls back.
            if (validDownloads.Count == 0)
            {
                logger?.Invoke($"German terrain ({source.StateId}): all tile downloads failed");
                return new List<CoreMesh>();
            }

            // WCS rasters always use the class constants of 1 m pixels and 500 pixels per tile,
            // matching what both URL builders request.
            var resultMesh = MergeAndSimplify(validDownloads, clipEMinActual, clipEMaxActual, clipNMinActual, clipNMaxActual,
                PixelResolution, TilePixels, source.StateId, transformer, metersToDoc, logger, ct);
            if (resultMesh.Count > 0)
                return resultMesh;

            // No decodable elevation tiles (blank downloads) — fall back to ESRI
            logger?.Invoke($"German terrain ({source.StateId}): no decodable elevation tiles, falling back to ESRI");
            // Reached when downloads returned bytes but no tile decoded to at least a 2 × 2 crop,
            // or when the merged grid came out narrower than 2 cells.
            return await _esriFallback.FetchTerrainAsync(lat, lon, radiusMeters, transformer, metersToDoc, cacheDir, logger, onProgress, ct);
        }

        /// <summary>
        /// Fetches terrain by downloading tile files directly (non-WCS sources).
        /// Supports Bavaria (1000m x 1000m tiles, 1m resolution) and Thuringia.
        /// Same merge + simplify pipeline as FetchViaWcs, but downloads tiles directly.
        /// </summary>
        private async Task<List<CoreMesh>> FetchViaTileDownload(
            StateTileSource source, double lat, double lon, double radiusMeters,
            CoordinateTransformer transformer, double metersToDoc,
            string cacheDir, Action<string>? logger,
            Action<int, int>? onProgress, CancellationToken ct)
        {
            // Compute query rectangle in EPSG:25832 (UTM32N)
            double latDelta = radiusMeters / 111319.0;
            // Same geographic-to-UTM rectangle as in FetchViaWcs.
            double lonDelta = radiusMeters / (111319.0 * Math.Cos(lat * Math.PI / 180.0));

            double qMinLon = lon - lonDelta;
            double qMaxLon = lon + lonDelta;
            double qMinLat = lat - latDelta;
            double qMaxLat = lat + latDelta;

            Wgs84ToUtm32n(qMinLon, qMinLat, out var clipEMin, out var clipNMin);
            Wgs84ToUtm32n(qMaxLon, qMaxLat, out var clipEMax, out var clipNMax);

            // Normalize: min <= max
            var clipEMinActual = Math.Min(clipEMin, clipEMax);
            var clipEMaxActual = Math.Max(clipEMin, clipEMax);
            var clipNMinActual = Math.Min(clipNMin, clipNMax);
            var clipNMaxActual = Math.Max(clipNMin, clipNMax);

            // Generate tile grid using the source tile size
            var tiles = GenerateTileGrid(clipEMinActual, clipNMinActual, clipEMaxActual, clipNMaxActual, source.TileSizeMeters);
            // With 1000 m tiles, a box of about 2 km usually snaps to 3 × 3 tiles: eMin 650230 →
            // 650000 and eMax 652230 → 653000 give columns 650, 651 and 652.
            if (tiles.Count == 0)
            {
                return new List<CoreMesh>();
            }

            logger?.Invoke($"German terrain ({source.StateId}): fetching {tiles.Count} tiles");

            // Download tiles concurrently with bounded concurrency
            using var semaphore = new SemaphoreSlim(MaxConcurrentDownloads);
            int downloadedCount = 0;
            var downloadTasks = tiles.Select(async tile =>
            {
                await semaphore.WaitAsync(ct);
                try
                {
                    ct.ThrowIfCancellationRequested();

                    // The tile index is the tile's lower-left corner in units of the tile size;
                    // the cast truncates, which equals flooring for the positive coordinates of
                    // this zone. Example: MinEasting 651000 / 1000 = 651.
                    int tileE = (int)(tile.MinEasting / source.TileSizeMeters);
                    int tileN = (int)(tile.MinNorthing / source.TileSizeMeters);

                    // Check persistent cache first (avoid re-downloading same tile)
                    string cachePath = Path.Combine(cacheDir,
                        $"de_{source.StateId}_{tileE}_{tileN}.tif");

                    // The final cache file is keyed by state and tile index, not by URL or year,
                    // so it is reused whichever year range produced it.
                    byte[]? data;
                    // Sources with YearRangesToTry take the probing branch; the others make one
                    // download, and the helper writes straight to the final cache path.
                    if (source.YearRangesToTry != null)
                    {
                        // Thuringia: try multiple year folders
                        data = null;
                        // Check cache first
                        if (File.Exists(cachePath))
                        {
                            data = await File.ReadAllBytesAsync(cachePath, ct);
                        }
                        else
                        {
                            // Thuringia: tile download directly (or ZIP containing tile)
                            foreach (var yearRange in source.YearRangesToTry)
                            {
                                // The year range fills {2} and the tile indices fill {0} and {1}.
                                // For the Thuringia entry, tile 651/5650 becomes
                                // dgm_2020-2025/dgm1_32_651_5650_1_th_2020-2025.zip.
                                string url = string.Format(source.UrlTemplate, tileE, tileN, yearRange);
                                // The download lands in a per-year temporary path that serves as
                                // the helper's cache file, separate from the final .tif, because
                                // for zipped sources it holds the archive and not the raster.
                                string tempPath = Path.Combine(cacheDir,
                                    $"de_{source.StateId}_{tileE}_{tileN}_{yearRange}.tmp");

                                var tileData = await TileDownloadHelper.FetchWithCacheAsync(
                                    _httpClient, url, tempPath, logger,
                                    label: $"German terrain ({source.StateId})");

                                if (tileData != null && tileData.Length > 0)
                                {
                                    if (source.IsZipped)
                                    {
                                        // Download is ZIP file — extract TIF from ZIP
                                        data = ExtractTifFromZip(tileData);
                                    }
                                    else
                                    {
                                        // Direct TIF download
                                        data = tileData;
                                    }

                                    // A ZIP that could not be read or had no .tif entry leaves
                                    // data null, so the loop deletes the temporary download and
                                    // moves on to the next year range.
                                    if (data != null && data.Length > 0)
                                    {
                                        // Persist to cache for future use
                                        try
                                        {
                                            // Written to a temporary file and moved into place, so a cut-off write leaves no truncated tile.
                                            await File.WriteAllBytesAsync(cachePath + ".tmp", data, ct);
                                            // The overwrite flag lets Move replace an existing
                                            // file at cachePath instead of throwing.
                                            File.Move(cachePath + ".tmp", cachePath, true);
                                            break; // Success — stop trying other years
                                        }
                                        catch
                                        {
                                            break; // Cache write failure OK — data is still usable
                                        }
                                    }
                                }
                                // Clean up temp file on failure
                                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                            }
                        }
                    }
                    else
                    {
                        // Standard tile download (Bavaria) - write directly to cache
                        string url = string.Format(source.UrlTemplate, tileE, tileN);
                        // Sources without year ranges get exactly one attempt; a failure leaves
                        // data null, and the tile is dropped after WhenAll.
                        data = await TileDownloadHelper.FetchWithCacheAsync(
                            _httpClient, url, cachePath, logger,
                            label: $"German terrain ({source.StateId})");
                    }

                    int completed = Interlocked.Increment(ref downloadedCount);
                    onProgress?.Invoke(completed, tiles.Count);

                    return (tile, data);
                }
                finally
                {
                    semaphore.Release();
                }
            });

            var results = await Task.WhenAll(downloadTasks);
            // One tile with bytes is enough to continue on this path; ESRI takes over only when
            // every tile failed.
            var validDownloads = results.Where(d => d.data != null && d.data.Length > 0).ToList();

            if (validDownloads.Count == 0)
            {
                logger?.Invoke($"German terrain ({source.StateId}): all tile downloads failed, falling back to ESRI");
                return await _esriFallback.FetchTerrainAsync(lat, lon, radiusMeters, transformer, metersToDoc, cacheDir, logger, onProgress, ct);
            }

            // Crop math uses the source's own pixel size and pixel count, 1 m and 1000 for both
            // tile states, and not the WCS constants.
            return MergeAndSimplify(validDownloads, clipEMinActual, clipEMaxActual, clipNMinActual, clipNMaxActual,
                source.PixelResolution, source.TilePixels, source.StateId, transformer, metersToDoc, logger, ct);
        }

        /// <summary>
        /// Fetches terrain from XYZ tile sources (e.g., Schleswig-Holstein).
        /// XYZ format: "X Y Z\n" per line, X=easting, Y=northing, Z=elevation in meters.
        /// Tiles: 1000m x 1000m in folders of 10km x 10km, served as text.
        /// </summary>
        private async Task<List<CoreMesh>> FetchViaXyzDownload(
            StateXyzSource source, double lat, double lon, double radiusMeters,
            CoordinateTransformer transformer, double metersToDoc,
            string cacheDir, Action<string>? logger,
            Action<int, int>? onProgress, CancellationToken ct)
        {
            // Compute query rectangle in EPSG:25832 (UTM32N)
            double latDelta = radiusMeters / 111319.0;
            double lonDelta = radiusMeters / (111319.0 * Math.Cos(lat * Math.PI / 180.0));

            double qMinLon = lon - lonDelta;
            double qMaxLon = lon + lonDelta;
            double qMinLat = lat - latDelta;
            double qMaxLat = lat + latDelta;

            Wgs84ToUtm32n(qMinLon, qMinLat, out var clipEMin, out var clipNMin);
            Wgs84ToUtm32n(qMaxLon, qMaxLat, out var clipEMax, out var clipNMax);

            // Normalize: min <= max
            var clipEMinActual = Math.Min(clipEMin, clipEMax);
            var clipEMaxActual = Math.Max(clipEMin, clipEMax);
            var clipNMinActual = Math.Min(clipNMin, clipNMax);
            var clipNMaxActual = Math.Max(clipNMin, clipNMax);

            // Generate tile grid using the source tile size
            var tiles = GenerateTileGrid(clipEMinActual, clipNMinActual, clipEMaxActual, clipNMaxActual, source.TileSizeMeters);
            if (tiles.Count == 0)
            {
                return new List<CoreMesh>();
            }

            logger?.Invoke($"German terrain ({source.StateId}): fetching {tiles.Count} XYZ tiles");

            // Download tiles concurrently with bounded concurrency
            using var semaphore = new SemaphoreSlim(MaxConcurrentDownloads);
            int downloadedCount = 0;
            var downloadTasks = tiles.Select(async tile =>
            {
                await semaphore.WaitAsync(ct);
                try
                {
                    ct.ThrowIfCancellationRequested();

                    // Same tile-index rule as the GeoTIFF tile path: the minimum corner divided by
                    // the tile size, truncated.
                    int tileE = (int)(tile.MinEasting / source.TileSizeMeters);
                    int tileN = (int)(tile.MinNorthing / source.TileSizeMeters);

                    // Folder naming: tile index rounded down to a multiple of 10 (10 km folders)
                    int tileE10 = (tileE / 10) * 10;
                    // Example: tileE 651 and tileN 5650 give 650 and 5650, since integer division
                    // drops the last digit before multiplying back.
                    int tileN10 = (tileN / 10) * 10;

                    // Check persistent cache first
                    string cachedPath = Path.Combine(cacheDir,
                        $"de_{source.StateId}_{tileE}_{tileN}.xyz");

                    // The final .xyz cache file is keyed by tile index only, so a later run reuses
                    // whichever year succeeded without probing again.
                    byte[]? data = null;
                    if (File.Exists(cachedPath))
                    {
                        data = await File.ReadAllBytesAsync(cachedPath, ct);
                    }
                    else
                    {
                        // Years are tried in array order, and the first whose download passes the
                        // content check and is longer than 100 bytes wins.
                        foreach (int year in source.YearsToTry)
                        {
                            // Try to download this tile for this year
                            string url = string.Format(source.UrlTemplate,
                                tileE, tileN, year, tileE10, tileN10);

                            string tempPath = Path.Combine(cacheDir,
                                $"de_{source.StateId}_{tileE}_{tileN}_{year}.tmp");

                            // XyzContentCheck is passed so that responses whose media type
                            // contains html are not accepted as tile data.
                            var tileData = await TileDownloadHelper.FetchWithCacheAsync(
                                _httpClient, url, tempPath, logger,
                                validateResponse: XyzContentCheck,
                                label: $"German terrain ({source.StateId})");

                            // Responses of 100 bytes or fewer count as no tile for this year; the
                            // same threshold filters the results after WhenAll, so a cached file
                            // that small is dropped as well.
                            if (tileData != null && tileData.Length > 100)
                            {
                                // Persist to cache for future use
                                try
                                {
                                    // The final cache copy is taken from the helper's temporary
                                    // file for the winning year.
                                    File.Copy(tempPath, cachedPath, overwrite: true);
                                }
                                catch { /* Cache write failure OK */ }

                                data = tileData;
                                break; // Success — stop trying other years
                            }

                            // Clean up temp file from failed probe
                            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                        }
                    }

                    int completed = Interlocked.Increment(ref downloadedCount);
                    onProgress?.Invoke(completed, tiles.Count);

                    return (tile, data);
                }
                finally
                {
                    semaphore.Release();
                }
            });

            var results = await Task.WhenAll(downloadTasks);
            var validDownloads = results.Where(d => d.data != null && d.data.Length > 100).ToList();

            if (validDownloads.Count == 0)
            {
                logger?.Invoke($"German terrain ({source.StateId}): all tile downloads failed, falling back to ESRI");
                return await _esriFallback.FetchTerrainAsync(lat, lon, radiusMeters, transformer, metersToDoc, cacheDir, logger, onProgress, ct);
            }

            // Decode all XYZ tiles and merge into single grid
            var decodedTiles = new List<(WcsTile tile, float[] elevations, int width, int height, double southwestEasting, double southwestNorthing)>();
            // Each XYZ tile is decoded at its full extent, with its own south-west origin taken
            // from the file's coordinates; unlike the GeoTIFF path, no crop is applied at decode
            // time, and cropping happens during the merge.
            foreach (var (tile, data) in validDownloads)
            {
                var elevations = CoreMesh.DecodeXyzElevations(data!, source.PixelResolution,
                    out int width, out int height, out double swEasting, out double swNorthing);

                // Tiles with fewer than 2 samples in either direction are dropped.
                if (elevations != null && width >= 2 && height >= 2)
                {
                    decodedTiles.Add((tile, elevations, width, height, swEasting, swNorthing));
                }
            }

            // Returns an empty list without the ESRI fallback when no tile decoded.
            if (decodedTiles.Count == 0)
            {
                return new List<CoreMesh>();
            }

            // Compute combined extent from all decoded tiles (clipped to query)
            double combinedETMin = double.MaxValue, combinedETMax = double.MinValue;
            double combinedNTMinUtm32 = double.MaxValue, combinedNTMaxUtm32 = double.MinValue;

            foreach (var dt in decodedTiles)
            {
                double tileETMin = dt.southwestEasting;
                // The tile's extent is taken from the decoded south-west origin plus
                // width×resolution and height×resolution.
                double tileETMax = dt.southwestEasting + dt.width * source.PixelResolution;
                double tileNTMin = dt.southwestNorthing;
                double tileNTMax = dt.southwestNorthing + dt.height * source.PixelResolution;

                // Clip to query rectangle
                double clippedETMin = Math.Max(tileETMin, clipEMinActual);
                double clippedETMax = Math.Min(tileETMax, clipEMaxActual);
                double clippedNTMin = Math.Max(tileNTMin, clipNMinActual);
                double clippedNTMax = Math.Min(tileNTMax, clipNMaxActual);

                // A tile that does not overlap the query rectangle adds nothing to the combined
                // extent, but it still counts below when the grid origin is chosen.
                if (clippedETMin < clippedETMax && clippedNTMin < clippedNTMax)
                {
                    combinedETMin = Math.Min(combinedETMin, clippedETMin);
                    combinedETMax = Math.Max(combinedETMax, clippedETMax);
                    combinedNTMinUtm32 = Math.Min(combinedNTMinUtm32, clippedNTMin);
                    combinedNTMaxUtm32 = Math.Max(combinedNTMaxUtm32, clippedNTMax);
                }
            }

            if (combinedETMin >= combinedETMax || combinedNTMinUtm32 >= combinedNTMaxUtm32)
            {
                return new List<CoreMesh>();
            }

            // Compute combined grid dimensions (crop relative to combined extent)
            double pixelRes = source.PixelResolution;

            // Find the overall extent from all tiles (origin = min x, max y)
            double overallOriginX = double.MaxValue;
            // The origin is the westernmost easting and the highest north edge among all decoded
            // tiles, and grid rows run south from overallExtentMaxY.
            double overallExtentMaxY = double.MinValue;
            foreach (var dt in decodedTiles)
            {
                overallOriginX = Math.Min(overallOriginX, dt.southwestEasting);
                overallExtentMaxY = Math.Max(overallExtentMaxY, dt.southwestNorthing + dt.height * pixelRes);
            }

            // Combined grid cell counts
            int combinedCropColStart = (int)Math.Floor((combinedETMin - overallOriginX) / pixelRes);
            int combinedCropColEnd = (int)Math.Ceiling((combinedETMax - overallOriginX) / pixelRes);
            int combinedCropRowStart = (int)Math.Floor((overallExtentMaxY - combinedNTMaxUtm32) / pixelRes);
            int combinedCropRowEnd = (int)Math.Ceiling((overallExtentMaxY - combinedNTMinUtm32) / pixelRes);

            int combinedCropWidth = combinedCropColEnd - combinedCropColStart;
            int combinedCropHeight = combinedCropRowEnd - combinedCropRowStart;

            if (combinedCropWidth < 2 || combinedCropHeight < 2)
            {
                return new List<CoreMesh>();
            }

            logger?.Invoke($"German terrain ({source.StateId}): merging {decodedTiles.Count} tiles into {combinedCropWidth}x{combinedCropHeight} grid");

            // Merge all decoded tiles into combined elevation array
            var combinedElevations = new float[combinedCropWidth * combinedCropHeight];
            foreach (var dt in decodedTiles)
            {
                ct.ThrowIfCancellationRequested();

                double tNWEast = dt.southwestEasting;
                double tNWNorth = dt.southwestNorthing + dt.height * pixelRes;
                // Position of the tile's north-west sample in the combined grid; rounding absorbs
                // floating-point error in origins that lie on whole pixels. A tile that begins
                // west or north of the crop gets a negative offset here.
                int groupCol = (int)Math.Round((tNWEast - overallOriginX) / pixelRes) - combinedCropColStart;
                int groupRow = (int)Math.Round((overallExtentMaxY - tNWNorth) / pixelRes) - combinedCropRowStart;

                int cropColStart = 0;
                int cropRowStart = 0;
                // A negative offset becomes a skip into the tile's own data, so only the part of
                // the tile inside the grid is copied.
                if (groupCol < 0) { cropColStart = -groupCol; groupCol = 0; }
                if (groupRow < 0) { cropRowStart = -groupRow; groupRow = 0; }

                // The copied width is limited both by what remains of the tile after the skip and
                // by the room left to the grid's east edge; it can reach zero or below for a tile
                // east of the grid, and the loop then copies nothing.
                int cropW = Math.Min(dt.width - cropColStart, combinedCropWidth - groupCol);
                int cropH = Math.Min(dt.height - cropRowStart, combinedCropHeight - groupRow);

                for (int row = 0; row < cropH; row++)
                {
                    int groupRowIdx = groupRow + row;
                    if (groupRowIdx >= combinedCropHeight || cropW <= 0) break;
                    // Source rows start past the skipped rows and columns, and each row is copied
                    // as one contiguous block because both arrays are row-major.
                    int srcOffset = (cropRowStart + row) * dt.width + cropColStart;
                    int dstOffset = groupRowIdx * combinedCropWidth + groupCol;
                    Array.Copy(dt.elevations, srcOffset, combinedElevations, dstOffset, cropW);
                }
            }

            // Compute group extent in UTM32N
            double gEasting = overallOriginX + combinedCropColStart * pixelRes;
            double gEn = overallOriginX + combinedCropColEnd * pixelRes;
            double gNorth = overallExtentMaxY - combinedCropRowStart * pixelRes;
            double gS = overallExtentMaxY - combinedCropRowEnd * pixelRes;

            // Convert corner coordinates to WGS84 → then to target CRS
            Utm32nToWgs84(gEasting, gNorth, out double nwLon, out double nwLat);
            Utm32nToWgs84(gEn, gNorth, out double neLon, out double neLat);
            Utm32nToWgs84(gEasting, gS, out double swLon, out double swLat);
            Utm32nToWgs84(gEn, gS, out double seLon, out double seLat);

            var nwDoc = CoordinateTransformer.GeographicToUtm(nwLon, nwLat, transformer);
            var neDoc = CoordinateTransformer.GeographicToUtm(neLon, neLat, transformer);
            var swDoc = CoordinateTransformer.GeographicToUtm(swLon, swLat, transformer);
            var seDoc = CoordinateTransformer.GeographicToUtm(seLon, seLat, transformer);

            // Corner order is NW, NE, SW, SE as x, y pairs, the same order MergeAndSimplify
            // passes.
            double[] combinedCorners = new double[]
            {
                nwDoc.X, nwDoc.Y,
                neDoc.X, neDoc.Y,
                swDoc.X, swDoc.Y,
                seDoc.X, seDoc.Y
            };

            // Simplify the elevation grid into a mesh
            float terrainMaxError = TerrainSimplifySettings.MaxError;
            // A setting of zero or below is replaced by 0.05, so simplification always gets a
            // positive tolerance.
            if (terrainMaxError <= 0f) terrainMaxError = 0.05f;

            var mesh = CoreMesh.SimplifyTerrainGrid(
                elevations: combinedElevations,
                width: combinedCropWidth,
                height: combinedCropHeight,
                cornersXY: combinedCorners,
                metersToDoc: metersToDoc,
                maxError: terrainMaxError,
                preserveBoundary: true);

            if (mesh == null)
            {
                return new List<CoreMesh>();
            }

            // Store rectified polygon metadata (same as FetchViaWcs)
            var culture = CultureInfo.InvariantCulture;
            // Values are written in the invariant culture so the decimal separator is always a
            // dot, whatever the host locale.
            mesh.Metadata["TerrainNwLon"] = nwLon.ToString(culture);
            mesh.Metadata["TerrainNwLat"] = nwLat.ToString(culture);
            mesh.Metadata["TerrainNeLon"] = neLon.ToString(culture);
            mesh.Metadata["TerrainNeLat"] = neLat.ToString(culture);
            mesh.Metadata["TerrainSwLon"] = swLon.ToString(culture);
            mesh.Metadata["TerrainSwLat"] = swLat.ToString(culture);
            mesh.Metadata["TerrainSeLon"] = seLon.ToString(culture);
            mesh.Metadata["TerrainSeLat"] = seLat.ToString(culture);
            mesh.Metadata["GridWidth"] = combinedCropWidth.ToString(culture);
            mesh.Metadata["GridHeight"] = combinedCropHeight.ToString(culture);

            return new List<CoreMesh> { mesh };
        }

        /// <summary>
        /// Merges decoded tiles into a single elevation grid and simplifies it into one CoreMesh.
        /// Downloaded tiles overlap at boundaries (tile edges are shared between adjacent tiles);
        /// without merging, the overlapping pixels create near-duplicate T-junction vertices which
        /// produce sliver triangles at the seams that display as a grid of faint lines.
        /// </summary>
        private List<CoreMesh> MergeAndSimplify(
            List<(WcsTile tile, byte[]? data)> validDownloads,
            double clipEMin, double clipEMax, double clipNMin, double clipNMax,
            double pixelRes, int tilePixels, string stateId,
            CoordinateTransformer transformer, double metersToDoc,
            Action<string>? logger, CancellationToken ct)
        {
            var decodedTiles = new List<DecodedWcsTile>();
            foreach (var (tile, data) in validDownloads)
            {
                // The crop window is the tile clipped to the query rectangle; a tile that only
                // touches the rectangle along an edge, or misses it, is skipped.
                var tileMinEasting = Math.Max(tile.MinEasting, clipEMin);
                var tileMaxEasting = Math.Min(tile.MaxEasting, clipEMax);
                var tileMinNorthing = Math.Max(tile.MinNorthing, clipNMin);
                var tileMaxNorthing = Math.Min(tile.MaxNorthing, clipNMax);

                if (tileMinEasting >= tileMaxEasting || tileMinNorthing >= tileMaxNorthing)
                {
                    continue;
                }

                // Column indices count east from the tile's west edge and row indices count south
                // from its north edge, with the start floored and the end ceilinged. Example: tile
                // 650000–650500 × 5650000–5650500, clipped at east 650230.4 and north 5650300.7,
                // gives columns 230–500 and rows 199–500.
                int cropColStart = (int)Math.Floor((tileMinEasting - tile.MinEasting) / pixelRes);
                int cropColEnd = (int)Math.Ceiling((tileMaxEasting - tile.MinEasting) / pixelRes);
                int cropRowStart = (int)Math.Floor((tile.MaxNorthing - tileMaxNorthing) / pixelRes);
                int cropRowEnd = (int)Math.Ceiling((tile.MaxNorthing - tileMinNorthing) / pixelRes);

                // Clamping keeps the indices inside a raster of tilePixels × tilePixels even where
                // rounding would step past its edge.
                cropColStart = Math.Clamp(cropColStart, 0, tilePixels);
                cropColEnd = Math.Clamp(cropColEnd, 0, tilePixels);
                cropRowStart = Math.Clamp(cropRowStart, 0, tilePixels);
                cropRowEnd = Math.Clamp(cropRowEnd, 0, tilePixels);

                // The decoder reports the window it returned through cropWidth and cropHeight, and
                // those values, not end minus start, set the tile's size in the merge.
                var elevations = CoreMesh.DecodeGeoTiffElevationsCropped(data!, cropRowStart, cropRowEnd, cropColStart, cropColEnd,
                    out int cropWidth, out int cropHeight);
                if (elevations != null && cropWidth >= 2 && cropHeight >= 2)
                {
                    decodedTiles.Add(new DecodedWcsTile
                    {
                        Tile = tile,
                        Elevations = elevations,
                        Width = cropWidth,
                        Height = cropHeight,
                        CropColStart = cropColStart,
                        CropRowStart = cropRowStart,
                        EastMin = tileMinEasting,
                        EastMax = tileMaxEasting,
                        NorthMin = tileMinNorthing,
                        NorthMax = tileMaxNorthing,
                    });
                }
            }

            if (decodedTiles.Count == 0)
                return new List<CoreMesh>();

            // Compute merged extent of the decoded tiles.
            double groupETMin = decodedTiles.Min(t => t.EastMin);
            double groupETMax = decodedTiles.Max(t => t.EastMax);
            double groupNTMin = decodedTiles.Min(t => t.NorthMin);
            double groupNTMax = decodedTiles.Max(t => t.NorthMax);

            if (groupETMin >= groupETMax || groupNTMin >= groupNTMax)
                return new List<CoreMesh>();

            // Anchor of the shared pixel grid: the westernmost tile edge and the northernmost tile
            // top, both whole tile boundaries from GenerateTileGrid.
            double overallOriginX = decodedTiles.Min(t => t.Tile.MinEasting);
            double extentMaxY = decodedTiles.Max(t => t.Tile.MaxNorthing);

            // With the single tile clipped as in the example above, combinedCropColStart is 230
            // and combinedCropRowStart is 199, so that tile's crop lands at groupCol 0 and
            // groupRow 0.
            int combinedCropColStart = (int)Math.Floor((groupETMin - overallOriginX) / pixelRes);
            int combinedCropColEnd = (int)Math.Ceiling((groupETMax - overallOriginX) / pixelRes);
            int combinedCropRowStart = (int)Math.Floor((extentMaxY - groupNTMax) / pixelRes);
            int combinedCropRowEnd = (int)Math.Ceiling((extentMaxY - groupNTMin) / pixelRes);

            int combinedCropWidth = combinedCropColEnd - combinedCropColStart;
            int combinedCropHeight = combinedCropRowEnd - combinedCropRowStart;

            if (combinedCropWidth < 2 || combinedCropHeight < 2)
                return new List<CoreMesh>();

            logger?.Invoke($"German terrain ({stateId}): merging {decodedTiles.Count} tiles into {combinedCropWidth}x{combinedCropHeight} grid");

            // Merge tiles into one elevation array; overlapping pixels simply overwrite with
            // the same elevation (tile edges share a pixel row/col).
            var combinedElevations = new float[combinedCropWidth * combinedCropHeight];
            foreach (var dt in decodedTiles)
            {
                ct.ThrowIfCancellationRequested();

                // North-west corner of the decoded crop in metres, rebuilt from the tile corner
                // plus the crop offsets.
                double tNWEast = dt.Tile.MinEasting + dt.CropColStart * pixelRes;
                double tNWNorth = dt.Tile.MaxNorthing - dt.CropRowStart * pixelRes;
                // For two tiles side by side starting at 650000 and 650500, with the first cropped
                // from column 230, the crops land at groupCol 0 and 270, so the second starts
                // right after the first one's 270 columns.
                int groupCol = (int)Math.Round((tNWEast - overallOriginX) / pixelRes) - combinedCropColStart;
                int groupRow = (int)Math.Round((extentMaxY - tNWNorth) / pixelRes) - combinedCropRowStart;

                int cropW = Math.Min(dt.Width, combinedCropWidth - groupCol);
                int cropH = Math.Min(dt.Height, combinedCropHeight - groupRow);

                for (int row = 0; row < cropH; row++)
                {
                    int srcOffset = row * dt.Width;
                    int dstOffset = (groupRow + row) * combinedCropWidth + groupCol;
                    // Rows outside the grid are skipped, and so is every row of a tile whose
                    // column offset is negative; cells left unwritten stay 0.
                    if (groupRow + row < 0 || groupRow + row >= combinedCropHeight || groupCol < 0) continue;
                    int dstWidth = Math.Min(cropW, combinedCropWidth - Math.Max(0, groupCol));
                    if (dstWidth <= 0) continue;
                    Array.Copy(dt.Elevations, srcOffset, combinedElevations, dstOffset, dstWidth);
                }
            }

            // Compute the merged extent in UTM32N, convert corners to WGS84 -> target CRS.
            double mergedMinEasting = overallOriginX + combinedCropColStart * pixelRes;
            double mergedMaxEasting = overallOriginX + combinedCropColEnd * pixelRes;
            double mergedMaxNorthing = extentMaxY - combinedCropRowStart * pixelRes;
            double mergedMinNorthing = extentMaxY - combinedCropRowEnd * pixelRes;

            // Corners are projected in the order NW, NE, SW, SE, the order in which
            // SimplifyTerrainGrid receives them through cornersXY.
            Utm32nToWgs84(mergedMinEasting, mergedMaxNorthing, out double nwLon, out double nwLat);
            Utm32nToWgs84(mergedMaxEasting, mergedMaxNorthing, out double neLon, out double neLat);
            Utm32nToWgs84(mergedMinEasting, mergedMinNorthing, out double swLon, out double swLat);
            Utm32nToWgs84(mergedMaxEasting, mergedMinNorthing, out double seLon, out double seLat);

            var nwDoc = CoordinateTransformer.GeographicToUtm(nwLon, nwLat, transformer);
            var neDoc = CoordinateTransformer.GeographicToUtm(neLon, neLat, transformer);
            var swDoc = CoordinateTransformer.GeographicToUtm(swLon, swLat, transformer);
            var seDoc = CoordinateTransformer.GeographicToUtm(seLon, seLat, transformer);

            double[] combinedCorners = new double[]
            {
                nwDoc.X, nwDoc.Y,
                neDoc.X, neDoc.Y,
                swDoc.X, swDoc.Y,
                seDoc.X, seDoc.Y,
            };

            // Simplify the elevation grid into a mesh.
            float terrainMaxError = TerrainSimplifySettings.MaxError;
            if (terrainMaxError <= 0) terrainMaxError = 0.05f;

            var terrainMesh = CoreMesh.SimplifyTerrainGrid(
                elevations: combinedElevations,
                width: combinedCropWidth,
                height: combinedCropHeight,
                cornersXY: combinedCorners,
                metersToDoc: metersToDoc,
                maxError: terrainMaxError,
                preserveBoundary: true);

            if (terrainMesh == null)
                return new List<CoreMesh>();

            // Stores the four WGS84 corners and the grid size in samples as invariant-culture
            // strings, the same keys the XYZ path writes.
            var cultureInvariant = CultureInfo.InvariantCulture;
            terrainMesh.Metadata["TerrainNwLon"] = nwLon.ToString(cultureInvariant);
            terrainMesh.Metadata["TerrainNwLat"] = nwLat.ToString(cultureInvariant);
            terrainMesh.Metadata["TerrainNeLon"] = neLon.ToString(cultureInvariant);
            terrainMesh.Metadata["TerrainNeLat"] = neLat.ToString(cultureInvariant);
            terrainMesh.Metadata["TerrainSwLon"] = swLon.ToString(cultureInvariant);
            terrainMesh.Metadata["TerrainSwLat"] = swLat.ToString(cultureInvariant);
            terrainMesh.Metadata["TerrainSeLon"] = seLon.ToString(cultureInvariant);
            terrainMesh.Metadata["TerrainSeLat"] = seLat.ToString(cultureInvariant);
            terrainMesh.Metadata["GridWidth"] = combinedCropWidth.ToString(cultureInvariant);
            terrainMesh.Metadata["GridHeight"] = combinedCropHeight.ToString(cultureInvariant);

            return new List<CoreMesh> { terrainMesh };
        }

        /// <summary>
        /// Generates tile grid for the query rectangle.
        /// Snaps to tile-size boundaries (500m by default) to ensure consistent request sizes.
        /// </summary>
        private static List<WcsTile> GenerateTileGrid(
            double eMin, double nMin, double eMax, double nMax, double tileSizeMeters = 0)
        {
            // A tileSizeMeters of 0 or less selects the 500 m default, which the WCS path gets by
            // not passing a size.
            if (tileSizeMeters <= 0) tileSizeMeters = TileSizeMeters;

            // Snaps outward by flooring the minimums and ceiling the maximums to tile multiples.
            // Example at 500 m: eMin 650230 → 650000 and eMax 652100 → 652500, giving five columns
            // starting at 650000, 650500, 651000, 651500 and 652000.
            double eMinSnap = Math.Floor(eMin / tileSizeMeters) * tileSizeMeters;
            double nMinSnap = Math.Floor(nMin / tileSizeMeters) * tileSizeMeters;
            double eMaxSnap = Math.Ceiling(eMax / tileSizeMeters) * tileSizeMeters;
            double nMaxSnap = Math.Ceiling(nMax / tileSizeMeters) * tileSizeMeters;

            var tiles = new List<WcsTile>();

            // The exclusive upper bound stops at the last tile whose edge lies below the snapped
            // maximum; easting is the outer loop, so tiles are listed column by column, south to
            // north within each column.
            for (double e = eMinSnap; e < eMaxSnap; e += tileSizeMeters)
            {
                for (double n = nMinSnap; n < nMaxSnap; n += tileSizeMeters)
                {
                    tiles.Add(new WcsTile
                    {
                        MinEasting = e,
                        MinNorthing = n,
                        MaxEasting = e + tileSizeMeters,
                        MaxNorthing = n + tileSizeMeters,
                    });
                }
            }

            return tiles;
        }

        /// <summary>
        /// Builds WCS 1.0.0 GetCoverage URL for a tile.
        /// Constructs URL from source's WCS base URL, coverage ID, and tile bbox in EPSG:25832.
        /// </summary>
        private static string BuildWcsUrl(StateWcsSource source, WcsTile tile)
        {
            // Build GetCoverage URL (WCS 1.0.0)
            string url = string.Format(CultureInfo.InvariantCulture,
                "{0}?SERVICE=WCS&VERSION=1.0.0&REQUEST=GetCoverage&COVERAGE={1}&CRS=EPSG:25832&BBOX={2:F1},{3:F1},{4:F1},{5:F1}&WIDTH={6}&HEIGHT={7}&FORMAT={8}",
                source.WcsBaseUrl,
                source.CoverageId,
                tile.MinEasting, tile.MinNorthing, tile.MaxEasting, tile.MaxNorthing,
                TilePixels, TilePixels,
                source.GetCoverageFormat ?? "GTiff");  // default to "GTiff"

            // The tile goes into BBOX as minE,minN,maxE,maxN with one decimal in the invariant
            // culture, for example BBOX=650000.0,5650000.0,650500.0,5650500.0, with WIDTH and
            // HEIGHT of 500 each.
            return url;
        }

        /// <summary>
        /// Builds a WCS 2.0.1 GetCoverage URL for a tile.
        /// Uses SUBSET parameters for extent and SCALESIZE for resolution.
        /// </summary>
        private static string BuildWcs2Url(StateWcsSource source, WcsTile tile)
        {
            // WCS 2.0.1 takes the extent as one SUBSET per axis, minimum then maximum, easting
            // before northing, in EPSG:25832, and SCALESIZE fixes the output at 500 × 500 pixels;
            // GetCoverageFormat is ignored and image/tiff is always requested.
            return string.Format(CultureInfo.InvariantCulture,
                "{0}?SERVICE=WCS&VERSION=2.0.1&REQUEST=GetCoverage&CoverageId={1}&SUBSET=E({2:F1},{3:F1})&SUBSET=N({4:F1},{5:F1})&SUBSETTINGCRS=http://www.opengis.net/def/crs/EPSG/0/25832&SCALESIZE=E({6}),N({7})&FORMAT=image/tiff",
                source.WcsBaseUrl,
                source.CoverageId,
                tile.MinEasting, tile.MaxEasting, tile.MinNorthing, tile.MaxNorthing,
                TilePixels, TilePixels);
        }

        /// <summary>
        /// Downloads a single WCS tile. Uses persistent file cache to avoid re-downloading.
        /// Returns NULL on failure.
        /// </summary>
        private static async Task<byte[]?> FetchTileData(
            HttpClient client, string url, string stateId, string cacheDir, Action<string>? logger)
        {
            // Cache key from URL hash
            byte[] hashBytes = MD5.HashData(Encoding.UTF8.GetBytes(url));
            // The MD5 of the full URL, as 32 lowercase hex characters, names the cache file, so
            // any change to extent, coverage or format gives a new file name, while an identical
            // URL maps to the same one.
            string urlHash = Convert.ToHexString(hashBytes).ToLowerInvariant();
            string cachedPath = Path.Combine(cacheDir, $"de_{stateId}_{urlHash}.tif");

            // WcsXmlErrorCheck is handed to the helper as its response check.
            return await TileDownloadHelper.FetchWithCacheAsync(client, url, cachedPath, logger,
                validateResponse: WcsXmlErrorCheck, label: $"German terrain ({stateId})");
        }

        /// <summary>
        /// Content check for WCS tiles: detects XML exception responses.
        /// WCS servers often return HTTP 200 with XML exception report instead of GeoTIFF data.
        /// </summary>
        private static Task<bool> WcsXmlErrorCheck(HttpResponseMessage response)
        {
            // A missing Content-Type becomes an empty string and passes; any media type containing
            // xml, such as text/xml or application/xml, yields false.
            var mediaType = response.Content.Headers.ContentType?.MediaType ?? "";
            // If response is text/xml = exception report, not actual data
            return Task.FromResult(!mediaType.Contains("xml", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Content check for XYZ tiles: detects HTML error responses.</summary>
        private static Task<bool> XyzContentCheck(HttpResponseMessage response)
        {
            // A missing Content-Type becomes an empty string and passes; any media type containing
            // html yields false.
            var mediaType = response.Content.Headers.ContentType?.MediaType ?? "";
            // If response is text/html = error page, not XYZ data
            return Task.FromResult(!mediaType.Contains("html", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Extracts the first TIF file from a ZIP archive.
        /// Returns NULL if the archive holds no TIF or cannot be read.
        /// </summary>
        private static byte[]? ExtractTifFromZip(byte[] zipData)
        {
            // Any read or format error is swallowed and becomes null, the same result as an
            // archive with no .tif entry.
            try
            {
                using var ms = new MemoryStream(zipData);
                using var archive = new ZipArchive(ms, ZipArchiveMode.Read);
                // Entries are scanned in archive order, and the first whose name ends in .tif,
                // compared case-insensitively, is returned whole; a name ending in .tiff does not
                // match.
                foreach (var entry in archive.Entries)
                {
                    if (entry.FullName.EndsWith(".tif", StringComparison.OrdinalIgnoreCase))
                    {
                        using var entryStream = entry.Open();
                        using var resultMs = new MemoryStream();
                        entryStream.CopyTo(resultMs);
                        return resultMs.ToArray();
                    }
                }
            }
            catch
            {
                // ZIP extraction failure
            }
            return null;
        }

        /// <summary>
        /// Converts EPSG:25832 (UTM32N) coordinates to WGS84 lat/lon.
        /// </summary>
        private static void Utm32nToWgs84(double easting, double northing, out double lon, out double lat)
        {
            // ProjNet takes and returns coordinates as arrays in (x, y) order: easting and
            // northing in, longitude and latitude out.
            var result = _utm32nToWgs84.Value.MathTransform.Transform(new[] { easting, northing });
            lon = result[0];
            lat = result[1];
        }

        /// <summary>
        /// Converts WGS84 lat/lon to EPSG:25832 (UTM32N) coordinates.
        /// </summary>
        private static void Wgs84ToUtm32n(double lon, double lat, out double easting, out double northing)
        {
            // Uses the inverse of the cached forward transform, which takes longitude before
            // latitude and returns easting before northing.
            var wgs84ToUtm = _utm32nToWgs84.Value.MathTransform.Inverse();
            var result = wgs84ToUtm.Transform(new[] { lon, lat });
            easting = result[0];
            northing = result[1];
        }

        /// <summary>WCS tile definition in UTM32N coordinates.</summary>
        private class WcsTile
        {
            /// <summary>
            /// Tile bounds in UTM32N metres; GenerateTileGrid sets each maximum to the minimum plus
            /// the tile size, and the tile-index math divides the minimum easting and northing by
            /// that size.
            /// </summary>
            public double MinEasting { get; set; }
            public double MinNorthing { get; set; }
            public double MaxEasting { get; set; }
            public double MaxNorthing { get; set; }
        }
    }
}
