/*
 * Builds one terrain mesh for a circular query area from 1 m elevation GeoTIFF tiles that a STAC
 * catalog lists in ETRS89/UTM zone 32N. FetchTerrainAsync turns the centre and radius into a
 * lat/lon box, and DiscoverTilesAsync pages through the catalog, with ParseStacFeature turning
 * each feature into a download URL and tile origin. FetchTileData then fetches each tile through a
 * disk cache, with at most eight downloads at a time. Each tile's part inside the query box is
 * decoded and copied into a shared 1 m grid, and that grid's UTM corners are projected to WGS84
 * and then to document coordinates. The grid is simplified into a mesh that carries the corners
 * and grid size as metadata.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using Newtonsoft.Json.Linq;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace syrarix.Core.GIS.Providers
{
    /// <summary>
    /// Terrain provider for Lower Saxony, Germany using open DGM1 (1m) data
    /// from the Landesamt für Geoinformation und Landentwicklung Niedersachsen (LGLN).
    /// Data is ETRS89/UTM Zone 32N in 1000m×1000m GeoTIFF tiles.
    /// API: STAC catalog at https://dgm.stac.lgln.niedersachsen.de
    /// </summary>
    public class LowerSaxonyTerrainProvider : ITerrainProvider
    {
        private const string StacBaseUrl = "https://dgm.stac.lgln.niedersachsen.de/collections/dgm1/items";

        // ETRS89/UTM Zone 32N (EPSG:25832) to WGS84 (EPSG:4326)
        private static readonly Lazy<ProjNet.CoordinateSystems.Transformations.ICoordinateTransformation> _utm32nToWgs84 =
            new Lazy<ProjNet.CoordinateSystems.Transformations.ICoordinateTransformation>(InitUtmToWgs84);

        /// <summary>
        /// Caps how many tile downloads FetchTerrainAsync runs at once through its semaphore.
        /// </summary>
        private const int MaxConcurrentDownloads = 8;
        /// <summary>
        /// TilePixels, PixelSize and TileSizeMeters must agree: 1000 pixels at 1 m each span
        /// exactly one 1000 m tile, and the pixel-region clamps in FetchTerrainAsync rely on that.
        /// </summary>
        private const int TilePixels = 1000;  // pixels per tile (1000×1000)
        private const double PixelSize = 1.0;  // 1m resolution
        private const double TileSizeMeters = 1000.0;  // 1000m×1000m tiles

        /// <summary>
        /// One static client is shared by every call and every concurrent tile download, with a 60
        /// second timeout per request.
        /// </summary>
        private static readonly HttpClient _httpClient = CreateClient();

        private static HttpClient CreateClient() => new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(60),
            DefaultRequestHeaders = { { "User-Agent", "syrarix/1.0" } }
        };

        public ProviderCoverage Coverage { get; } = new()
        {
            ProviderId = "de-ni-terrain",
            DisplayName = "Lower Saxony Terrain (DGM1 1m)",
            Categories = GisDataCategory.Terrain,
            Priority = 150,
            CountryCodes = new[] { "DE" },
            BoundingBox = new BoundingBoxGeo(51.25, 6.55, 53.60, 11.65)  // Niedersachsen bbox
        };

        /// <summary>
        /// Returns an empty list when no tiles are found, none overlap the query box, the merged
        /// grid is narrower than 2 samples in either direction, or simplification yields null;
        /// otherwise it returns a single-element list.
        /// </summary>
        public async Task<List<CoreMesh>> FetchTerrainAsync(
            double lat,
            double lon,
            double radiusMeters,
            CoordinateTransformer transformer,
            double metersToDoc,
            string cacheDir,
            Action<string>? logger = null,
            Action<int, int>? onProgress = null,
            CancellationToken ct = default)
        {
            // Bounding box for the query area
            double latDelta = radiusMeters / 111319.0;
            // Longitude degrees shrink with the cosine of latitude, so the east-west half-width is
            // wider in degrees than the north-south one: for 500 m at lat 52, latDelta ≈
            // 500/111319 ≈ 0.00449° and lonDelta ≈ 500/(111319·0.616) ≈ 0.00730°.
            double lonDelta = radiusMeters / (111319.0 * Math.Cos(lat * Math.PI / 180.0));
            double minLon = lon - lonDelta;
            double maxLon = lon + lonDelta;
            double minLat = lat - latDelta;
            double maxLat = lat + latDelta;

            var client = _httpClient;

            // Step 1: Discover tiles via STAC API
            var tiles = await DiscoverTilesAsync(client, minLat, minLon, maxLat, maxLon, logger, ct);
            if (tiles.Count == 0)
            {
                logger?.Invoke("Lower Saxony terrain: no tiles found for this area");
                return new List<CoreMesh>();
            }
            logger?.Invoke($"Lower Saxony terrain: found {tiles.Count} DGM1 tiles");

            int totalTileCount = tiles.Count;
            int downloadedCount = 0;

            // Step 2: Download tiles with bounded parallelism
            using var semaphore = new SemaphoreSlim(MaxConcurrentDownloads);
            // Each tile becomes a task that first waits on the semaphore, so only eight run the
            // download body at once; WaitAsync sits before the try so Release runs only after a
            // slot was actually taken.
            var downloadTasks = tiles.Select(async tile =>
            {
                await semaphore.WaitAsync(ct);
                try
                {
                    ct.ThrowIfCancellationRequested();
                    var data = await FetchTileData(client, tile.DownloadUrl, cacheDir);
                    // Downloads finish on different threads, so the counter is bumped atomically
                    // and onProgress may be called from any of them with a strictly increasing
                    // count.
                    int count = Interlocked.Increment(ref downloadedCount);
                    onProgress?.Invoke(count, totalTileCount);
                    return (Tile: tile, Data: data);
                }
                finally
                {
                    semaphore.Release();
                }
            }).ToArray();

            // WhenAll returns results in the same order as the tiles list, so intersecting[0]
            // below is the first discovered tile whose data is non-empty.
            var fetchedTiles = await Task.WhenAll(downloadTasks);

            // Step 3: Compute combined UTM 32N grid extent
            // Tiles are directly in UTM 32N, so the combined extent is simply
            // the union of all tile extents and we decode each tile's pixel region
            // directly from TIFF without a resample pipeline.

            // Convert query bbox to UTM 32N for spatial filtering
            Wgs84ToUtm32n(minLon, minLat, out double uW, out double uS);
            // Only the south-west and north-east corners are projected; min/max then gives an
            // axis-aligned UTM box, since the two corners need not keep their order after
            // projection.
            Wgs84ToUtm32n(maxLon, maxLat, out double uE, out double uN);
            double queryMinE = Math.Min(uW, uE);
            double queryMaxE = Math.Max(uW, uE);
            double queryMinN = Math.Min(uS, uN);
            double queryMaxN = Math.Max(uS, uN);

            // Find intersecting tiles
            double unionMinE = double.MaxValue, unionMaxE = double.MinValue;
            double unionMinN = double.MaxValue, unionMaxN = double.MinValue;
            // Tiles whose download returned null or zero bytes are dropped here and take no part
            // in the grid.
            var intersecting = fetchedTiles
                .Where(t => t.Data != null && t.Data.Length > 0)
                .ToList();

            foreach (var (info, data) in intersecting)
            {
                double tileMinE = info.Utm32nEast;
                double tileMinN = info.Utm32nNorth;           // south edge
                double tileMaxE = tileMinE + TileSizeMeters;
                double tileMaxN = tileMinN + TileSizeMeters;  // north edge

                // Clamp to query bounds
                double intMinE = Math.Max(tileMinE, queryMinE);
                double intMaxE = Math.Min(tileMaxE, queryMaxE);
                double intMinN = Math.Max(tileMinN, queryMinN);
                double intMaxN = Math.Min(tileMaxN, queryMaxN);
                // Strict >= means a tile that only touches the query box along an edge adds
                // nothing to the union.
                if (intMinE >= intMaxE || intMinN >= intMaxN) continue;

                unionMinE = Math.Min(unionMinE, intMinE);
                unionMaxE = Math.Max(unionMaxE, intMaxE);
                unionMinN = Math.Min(unionMinN, intMinN);
                unionMaxN = Math.Max(unionMaxN, intMaxN);
            }

            if (unionMinE >= unionMaxE || unionMinN >= unionMaxN)
            {
                return new List<CoreMesh>();
            }

            // Output grid = tile resolution (1m). No resampling.
            double originE = intersecting[0].Item1.Utm32nEast;
            // The grid origin is the north-west corner of the first usable tile; grid X grows east
            // and grid Y grows south, so gridMinX/gridMinY can be negative when other tiles lie
            // west or north of it.
            double originN = intersecting[0].Item1.Utm32nNorth + TileSizeMeters; // north edge

            // Example: origin easting 508000 and unionMinE 507600.3 give gridMinX = floor(-399.7)
            // = -400, and unionMaxE 508400.6 gives gridMaxX = ceil(400.6) = 401, so gridWidth is
            // 801 samples.
            int gridMinX = (int)Math.Floor((unionMinE - originE) / PixelSize);
            int gridMaxX = (int)Math.Ceiling((unionMaxE - originE) / PixelSize);
            int gridMinY = (int)Math.Floor((originN - unionMaxN) / PixelSize);
            int gridMaxY = (int)Math.Ceiling((originN - unionMinN) / PixelSize);

            int gridWidth = gridMaxX - gridMinX;
            int gridHeight = gridMaxY - gridMinY;
            // Fewer than two samples in either direction cannot form a single grid cell, so no
            // mesh is built.
            if (gridWidth < 2 || gridHeight < 2)
            {
                return new List<CoreMesh>();
            }

            logger?.Invoke($"Lower Saxony terrain: merging {intersecting.Count} tiles into {gridWidth}x{gridHeight} grid");

            // Step 4: Decode each tile's elevation pixels directly and stitch into merged grid
            float[] finalElevations = new float[gridWidth * gridHeight];

            foreach (var (info, data) in intersecting)
            {
                ct.ThrowIfCancellationRequested();

                double tileMinE = info.Utm32nEast;
                double tileMinN = info.Utm32nNorth;           // south edge
                double tileMaxN = tileMinN + TileSizeMeters;  // north edge
                double tileMaxE = tileMinE + TileSizeMeters;

                // Intersection in UTM 32N
                double intMinE = Math.Max(tileMinE, queryMinE);
                double intMaxE = Math.Min(tileMaxE, queryMaxE);
                double intMinN = Math.Max(tileMinN, queryMinN);
                double intMaxN = Math.Min(tileMaxN, queryMaxN);
                // Repeats the intersection test from the union pass so tiles outside the query box
                // are skipped before any decoding.
                if (intMinE >= intMaxE || intMinN >= intMaxN) continue;

                // Pixel region within the tile
                int coreLeftPx = (int)Math.Floor((intMinE - tileMinE) / PixelSize);
                int coreRightPx = (int)Math.Ceiling((intMaxE - tileMinE) / PixelSize);
                int coreTopPx = (int)Math.Floor((tileMaxN - intMaxN) / PixelSize);
                int coreBottomPx = (int)Math.Ceiling((tileMaxN - intMinN) / PixelSize);
                // Clamping keeps the requested window within the 0..1000 pixel range of one tile.
                coreLeftPx = Math.Clamp(coreLeftPx, 0, TilePixels);
                coreRightPx = Math.Clamp(coreRightPx, 0, TilePixels);
                coreTopPx = Math.Clamp(coreTopPx, 0, TilePixels);
                coreBottomPx = Math.Clamp(coreBottomPx, 0, TilePixels);

                // Decode only the needed pixel region directly from TIFF (no expansion)
                var croppedElevations = CoreMesh.DecodeGeoTiffElevationsCropped(
                    data, coreTopPx, coreBottomPx,
                    coreLeftPx, coreRightPx,
                    out int decodedWidth, out int decodedHeight);

                // A tile that cannot be decoded is skipped and its cells stay at zero.
                if (croppedElevations == null) continue;

                // Destination in merged grid
                double startE = tileMinE + coreLeftPx * PixelSize;
                double startNTop = tileMaxN - coreTopPx * PixelSize;
                int destX = (int)Math.Round((startE - originE) / PixelSize) - gridMinX;
                int destY = (int)Math.Round((originN - startNTop) / PixelSize) - gridMinY;
                // The copy extent is trimmed to the space left in the grid to the right of and
                // below the destination.
                int copyW = Math.Min(decodedWidth, gridWidth - destX);
                int copyH = Math.Min(decodedHeight, gridHeight - destY);

                for (int row = 0; row < copyH; row++)
                {
                    int srcOffset = row * decodedWidth;
                    int dstOffset = (destY + row) * gridWidth + destX;
                    // Each row is copied only if it falls inside the grid's rows and starts at a
                    // non-negative column, so a misplaced region cannot write outside
                    // finalElevations.
                    if (destY + row >= 0 && destY + row < gridHeight && destX >= 0)
                    {
                        int cw = Math.Min(copyW, gridWidth - Math.Max(0, destX));
                        if (cw > 0)
                            Array.Copy(croppedElevations, srcOffset, finalElevations, dstOffset, cw);
                    }
                }
            }

            // Step 5: Build world-space geotransform
            double worldMinE = originE + gridMinX * PixelSize;
            double worldMaxE = originE + gridMaxX * PixelSize;
            double worldMaxN = originN - gridMinY * PixelSize;
            double worldMinN = originN - gridMaxY * PixelSize;

            // Convert world UTM corners to WGS84 for metadata
            Utm32nToWgs84(worldMinE, worldMaxN, out double tlLon, out double tlLat);
            Utm32nToWgs84(worldMaxE, worldMaxN, out double trLon, out double trLat);
            Utm32nToWgs84(worldMinE, worldMinN, out double blLon, out double blLat);
            Utm32nToWgs84(worldMaxE, worldMinN, out double brLon, out double brLat);

            var nwDoc = CoordinateTransformer.GeographicToUtm(tlLon, tlLat, transformer);
            var neDoc = CoordinateTransformer.GeographicToUtm(trLon, trLat, transformer);
            var swDoc = CoordinateTransformer.GeographicToUtm(blLon, blLat, transformer);
            var seDoc = CoordinateTransformer.GeographicToUtm(brLon, brLat, transformer);

            // The mesh builder receives the four projected corners in the order NW, NE, SW, SE as
            // x/y pairs, not an affine origin-and-step transform.
            double[] geotransform =
            {
                nwDoc.X, nwDoc.Y,
                neDoc.X, neDoc.Y,
                swDoc.X, swDoc.Y,
                seDoc.X, seDoc.Y
            };

            // Step 6: Simplify the elevation grid and emit terrain mesh
            float simplifyMaxError = TerrainSimplifySettings.MaxError;
            // A zero or negative configured tolerance is replaced by 0.05 so simplification always
            // receives a positive error bound.
            if (simplifyMaxError <= 0f) simplifyMaxError = 0.05f;
            var groundMesh = CoreMesh.SimplifyTerrainGrid(
                finalElevations, gridWidth, gridHeight,
                geotransform, metersToDoc, simplifyMaxError, true);

            if (groundMesh == null)
            {
                return new List<CoreMesh>();
            }

            // Step 7: Store geographic corners of the merged grid extent
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            groundMesh.Metadata["TerrainNwLon"] = tlLon.ToString(inv);
            groundMesh.Metadata["TerrainNwLat"] = tlLat.ToString(inv);
            groundMesh.Metadata["TerrainNeLon"] = trLon.ToString(inv);
            groundMesh.Metadata["TerrainNeLat"] = trLat.ToString(inv);
            groundMesh.Metadata["TerrainSwLon"] = blLon.ToString(inv);
            groundMesh.Metadata["TerrainSwLat"] = blLat.ToString(inv);
            groundMesh.Metadata["TerrainSeLon"] = brLon.ToString(inv);
            groundMesh.Metadata["TerrainSeLat"] = brLat.ToString(inv);
            // Grid dimensions are stored as samples, i.e. the number of 1 m pixels across and down
            // the merged grid.
            groundMesh.Metadata["GridWidth"] = gridWidth.ToString(inv);
            groundMesh.Metadata["GridHeight"] = gridHeight.ToString(inv);

            return new List<CoreMesh> { groundMesh };
        }

        // ═══════════════════════════════════════════════════════════════════
        // STAC API
        // ═══════════════════════════════════════════════════════════════════

        private async Task<List<StacTile>> DiscoverTilesAsync(
            HttpClient client, double minLat, double minLon, double maxLat, double maxLon,
            Action<string>? logger, CancellationToken ct)
        {
            var tiles = new List<StacTile>();
            // The bbox is written in lon,lat,lon,lat order with six decimals, and each page asks
            // for up to 200 items.
            string? queryUrl = string.Format(CultureInfo.InvariantCulture,
                "{0}?bbox={1:F6},{2:F6},{3:F6},{4:F6}&limit=200",
                StacBaseUrl, minLon, minLat, maxLon, maxLat);

            // The loop follows "next" links until a page has no such link, returns no features, or
            // a request fails.
            while (!string.IsNullOrEmpty(queryUrl))
            {
                ct.ThrowIfCancellationRequested();

                string json;
                try
                {
                    json = await client.GetStringAsync(queryUrl, ct);
                }
                catch (Exception ex)
                {
                    // A failed request ends paging but keeps the tiles gathered from earlier
                    // pages, so the caller may get a partial list rather than an exception.
                    logger?.Invoke($"STAC query failed: {ex.Message}");
                    break;
                }

                var root = JObject.Parse(json);
                var features = root["features"] as JArray;
                if (features == null || features.Count == 0) break;

                foreach (var feature in features)
                {
                    var tile = ParseStacFeature(feature);
                    if (tile != null) tiles.Add(tile);
                }

                // Check for next page
                queryUrl = null;
                var links = root["links"] as JArray;
                if (links != null)
                {
                    foreach (var link in links)
                    {
                        if (link["rel"]?.Value<string>() == "next")
                        {
                            queryUrl = link["href"]?.Value<string>();
                            break;
                        }
                    }
                }
            }

            return tiles;
        }

        /// <summary>
        /// Returns null when the feature has no assets, no .tif asset, or an id that does not yield
        /// two integer tile coordinates.
        /// </summary>
        private StacTile? ParseStacFeature(JToken feature)
        {
            var assets = feature["assets"] as JObject;
            if (assets == null) return null;

            // Find the GeoTIFF asset
            string? downloadUrl = null;
            // First pass prefers a .tif asset whose type or name marks it as elevation data; the
            // first match in asset order wins.
            foreach (var asset in assets.Properties())
            {
                var assetObj = asset.Value;
                string? href = assetObj["href"]?.Value<string>();
                string contentType = assetObj["type"]?.Value<string>() ?? "";

                if (href != null && href.EndsWith(".tif", StringComparison.OrdinalIgnoreCase))
                {
                    if (contentType.Contains("tiff", StringComparison.OrdinalIgnoreCase) ||
                        contentType.Contains("geotiff", StringComparison.OrdinalIgnoreCase) ||
                        asset.Name.Equals("data", StringComparison.OrdinalIgnoreCase) ||
                        asset.Name.Contains("dgm", StringComparison.OrdinalIgnoreCase))
                    {
                        downloadUrl = href;
                        break;
                    }
                }
            }

            // Fallback: any .tif asset
            if (downloadUrl == null)
            {
                // Second pass accepts the first .tif asset of any kind when no asset matched the
                // stricter test.
                foreach (var asset in assets.Properties())
                {
                    string? href = asset.Value["href"]?.Value<string>();
                    if (href != null && href.EndsWith(".tif", StringComparison.OrdinalIgnoreCase))
                    {
                        downloadUrl = href;
                        break;
                    }
                }
            }

            if (downloadUrl == null) return null;

            // Extract tile coordinates from ID like de_ni_2017_32_508_5801_1
            string id = feature["id"]?.Value<string>() ?? "";
            // The id's fifth and sixth underscore-separated parts are read as kilometres: for the
            // id in the comment above, parts[4] = "508" and parts[5] = "5801" give a lower-left
            // corner at easting 508000 m and northing 5801000 m.
            var idParts = id.Split('_');
            if (idParts.Length >= 6 &&
                int.TryParse(idParts[4], out int tileEast) &&
                int.TryParse(idParts[5], out int tileNorth))
            {
                return new StacTile
                {
                    DownloadUrl = downloadUrl,
                    // Tile IDs are in km, convert to meters
                    Utm32nEast = tileEast * 1000.0,
                    Utm32nNorth = tileNorth * 1000.0
                };
            }

            return null;
        }

        // ═══════════════════════════════════════════════════════════════════
        // Tile download
        // ═══════════════════════════════════════════════════════════════════

        private static async Task<byte[]> FetchTileData(HttpClient client, string url, string cacheDir)
        {
            // The cache file name comes from the MD5 hash of the URL in lower-case hex, so the
            // same URL always maps to the same file and URL characters never reach the file
            // system.
            string hashKey = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
            string cachePath = Path.Combine(cacheDir, $"de_ni_{hashKey}.tif");
            // The actual fetch and cache handling are delegated to
            // TileDownloadHelper.FetchWithCacheAsync with the computed path; FetchTerrainAsync
            // treats a null or empty result as a missing tile.
            return await TileDownloadHelper.FetchWithCacheAsync(client, url, cachePath,
                null, null, null, "Lower Saxony terrain");
        }

        /// <summary>
        /// The origin fields hold the tile's south-west corner in metres; FetchTerrainAsync adds
        /// TileSizeMeters to reach the north and east edges.
        /// </summary>
        private class StacTile
        {
            public string DownloadUrl { get; set; } = "";
            public double Utm32nEast { get; set; }   // lower-left easting in UTM 32N
            public double Utm32nNorth { get; set; }  // lower-left northing in UTM 32N
        }

        // ═══════════════════════════════════════════════════════════════════
        // UTM 32N <-> WGS84 Coordinate Transforms
        // ═══════════════════════════════════════════════════════════════════

        private static ProjNet.CoordinateSystems.Transformations.ICoordinateTransformation InitUtmToWgs84()
        {
            // The two coordinate systems are built from WKT strings, and one transformation
            // between them serves both directions.
            var csFactory = new CoordinateSystemFactory();
            var factory = new CoordinateTransformationFactory();

            // ETRS89 / UTM Zone 32N (EPSG:25832) authoritative WKT1
            string utmWkt = "PROJCS[\"ETRS89 / UTM zone 32N\",GEOGCS[\"ETRS89\",DATUM[\"European_Terrestrial_Reference_System_1989\",SPHEROID[\"GRS 1980\",6378137,298.257222101],TOWGS84[0,0,0,0,0,0,0]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"latitude_of_origin\",0],PARAMETER[\"central_meridian\",9],PARAMETER[\"scale_factor\",0.9996],PARAMETER[\"false_easting\",500000],PARAMETER[\"false_northing\",0],UNIT[\"metre\",1]]";
            string wgs84Wkt = "GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]";

            var utm = csFactory.CreateFromWkt(utmWkt);
            var wgs84 = csFactory.CreateFromWkt(wgs84Wkt);
            return factory.CreateFromCoordinateSystems(utm, wgs84);
        }

        private static void Utm32nToWgs84(double easting, double northing, out double lon, out double lat)
        {
            // ProjNet takes and returns coordinates as x/y, so the output is ordered longitude
            // first, then latitude.
            var result = _utm32nToWgs84.Value.MathTransform.Transform(new double[] { easting, northing });
            lon = result[0];
            lat = result[1];
        }

        private static void Wgs84ToUtm32n(double lon, double lat, out double easting, out double northing)
        {
            // Builds the inverse of the shared transform on each call and expects longitude before
            // latitude, returning easting then northing.
            var result = _utm32nToWgs84.Value.MathTransform.Inverse().Transform(new double[] { lon, lat });
            easting = result[0];
            northing = result[1];
        }
    }
}
