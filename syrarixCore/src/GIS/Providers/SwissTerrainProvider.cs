/*
 * Builds one simplified terrain mesh for the area around a WGS84 point from swisstopo swissALTI3D
 * elevation tiles. FetchTerrainAsync turns the radius into a lat/lon box, DiscoverTilesAsync pages
 * through the STAC item search for matching GeoTIFFs, and FetchTileData downloads them through a
 * disk cache, with at most eight running at once. Each tile is cropped to the query box in LV95
 * metres and copied into one merged 0.5 m grid anchored on the first valid tile. The grid's four
 * corners go back through WGS84 into the caller's UTM transformer before simplification. Both
 * conversion helpers share one lazily built LV95-to-WGS84 transform.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using syrarix.Core.Geometry;
using syrarix.Core.Geolocation;

namespace syrarix.Core.GIS.Providers
{
    public class SwissTerrainProvider : ITerrainProvider
    {
        /// <summary>
        /// One static client serves every call and every concurrent tile download, with a 60 second
        /// timeout and a fixed User-Agent header.
        /// </summary>
        private static readonly HttpClient _httpClient = CreateClient();

        /// <summary>
        /// Lazy defers WKT parsing until the first conversion. Its default thread-safe mode builds
        /// the transform once even when first used from several threads.
        /// </summary>
        private static readonly Lazy<ICoordinateTransformation> _lv95ToWgs84 = new Lazy<ICoordinateTransformation>(() =>
        {
            const string lv95Wkt =
                "PROJCS[\"CH1903+ / LV95\",GEOGCS[\"CH1903+\",DATUM[\"CH1903+\",SPHEROID[\"Bessel 1841\",6377397.155,299.1528128],TOWGS84[674.374,15.056,405.346,0,0,0,0]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],PROJECTION[\"Hotine_Oblique_Mercator_Azimuth_Center\"],PARAMETER[\"latitude_of_center\",46.9524055555556],PARAMETER[\"longitude_of_center\",7.43958333333333],PARAMETER[\"azimuth\",90],PARAMETER[\"rectified_grid_angle\",90],PARAMETER[\"scale_factor\",1],PARAMETER[\"false_easting\",2600000],PARAMETER[\"false_northing\",1200000],UNIT[\"metre\",1]]";
            const string wgs84Wkt =
                "GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]";
            var factory = new CoordinateSystemFactory();
            var transFactory = new CoordinateTransformationFactory();
            var lv95 = factory.CreateFromWkt(lv95Wkt);
            var wgs84 = factory.CreateFromWkt(wgs84Wkt);
            return transFactory.CreateFromCoordinateSystems(lv95, wgs84);
        });

        /// <summary>
        /// Item search endpoint: it is queried with a bbox, then followed through each page's
        /// "next" link.
        /// </summary>
        private const string StacBaseUrl = "https://data.geo.admin.ch/api/stac/v1/collections/ch.swisstopo.swissalti3d/items";
        /// <summary>
        /// Upper bound on tile downloads in flight, enforced by the semaphore in FetchTerrainAsync.
        /// </summary>
        private const int MaxConcurrentDownloads = 8;

        private static HttpClient CreateClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            client.DefaultRequestHeaders.Add("User-Agent", "syrarix/1.0");
            return client;
        }

        public ProviderCoverage Coverage { get; } = new ProviderCoverage
        {
            ProviderId = "ch-swisstopo-terrain",
            DisplayName = "Swiss Terrain (swissALTI3D)",
            Categories = GisDataCategory.Terrain,
            Priority = 100,
            CountryCodes = new[] { "CH" }
        };

        public async Task<List<CoreMesh>> FetchTerrainAsync(double lat, double lon, double radiusMeters, CoordinateTransformer transformer, double metersToDoc, string cacheDir, Action<string>? logger = null, Action<int, int>? onProgress = null, CancellationToken ct = default)
        {
            // Treats one degree of latitude as 111319 m and shrinks longitude degrees by cos(lat).
            // For radius 1000 m at lat 46.9: radLat ≈ 0.00898°, and radLon ≈ 0.00898 / 0.683 ≈
            // 0.01315°.
            double radLat = radiusMeters / 111319.0;
            double radLon = radiusMeters / (111319.0 * Math.Cos(lat * Math.PI / 180.0));
            double minLon = lon - radLon, maxLon = lon + radLon;
            double minLat = lat - radLat, maxLat = lat + radLat;

            var client = _httpClient;
            // Discovery swallows HTTP failures, so a failed query shows up here as an empty or
            // partial tile list.
            var tiles = await DiscoverTilesAsync(client, minLat, minLon, maxLat, maxLon, logger, ct);

            if (tiles.Count == 0)
            {
                logger?.Invoke("Swiss terrain: no tiles found for this area");
                return new List<CoreMesh>();
            }

            logger?.Invoke($"Swiss terrain: found {tiles.Count} swissALTI3D tiles");

            int totalTileCount = tiles.Count;
            int downloadedCount = 0;

            using var semaphore = new SemaphoreSlim(MaxConcurrentDownloads);
            // Select is lazy, so these tasks start when Task.WhenAll enumerates them. Each one
            // holds a semaphore slot only while downloading, and releases it in finally even if
            // the fetch throws.
            var tasks = tiles.Select(async tile =>
            {
                await semaphore.WaitAsync(ct);
                try
                {
                    ct.ThrowIfCancellationRequested();
                    byte[] data = await FetchTileData(client, tile.DownloadUrl, cacheDir);
                    // Downloads finish concurrently, so the counter is bumped atomically.
                    // onProgress receives the count of completed tiles, not a tile index.
                    int completed = Interlocked.Increment(ref downloadedCount);
                    onProgress?.Invoke(completed, totalTileCount);
                    return (tile, data);
                }
                finally
                {
                    semaphore.Release();
                }
            });

            // WhenAll returns results in the same order as the tiles list, so the first valid tile
            // below is the first discovered one.
            var tileData = await Task.WhenAll(tasks);

            // Only the two opposite box corners are projected. Min/Max then orders them into LV95
            // bounds.
            Wgs84ToLv95(minLon, minLat, out double queryMinE, out double queryMinN);
            Wgs84ToLv95(maxLon, maxLat, out double queryMaxE, out double queryMaxN);
            double queryMinEast = Math.Min(queryMinE, queryMaxE);
            double queryMaxEast = Math.Max(queryMinE, queryMaxE);
            double queryMinNorth = Math.Min(queryMinN, queryMaxN);
            double queryMaxNorth = Math.Max(queryMinN, queryMaxN);

            double outMinEast = double.MaxValue, outMaxEast = double.MinValue;
            double outMinNorth = double.MaxValue, outMaxNorth = double.MinValue;

            // Failed downloads come back null or empty and are dropped before any sizing or
            // merging.
            var validTiles = tileData.Where(entry => entry.Item2 != null && entry.Item2.Length != 0).ToList();

            // First pass: only sizes the merged grid, as the union of each tile's overlap with the
            // query box.
            foreach (var (tile, _) in validTiles)
            {
                double tileE = tile.Lv95East, tileN = tile.Lv95North;
                // Tiles are 1000 m squares whose south-west corner is (Lv95East, Lv95North).
                double tileMaxE = tileE + 1000, tileMaxN = tileN + 1000;

                double ixMin = Math.Max(tileE, queryMinEast);
                double ixMax = Math.Min(tileMaxE, queryMaxEast);
                double iyMin = Math.Max(tileN, queryMinNorth);
                double iyMax = Math.Min(tileMaxN, queryMaxNorth);
                if (ixMin >= ixMax || iyMin >= iyMax) continue;

                outMinEast = Math.Min(outMinEast, ixMin);
                outMaxEast = Math.Max(outMaxEast, ixMax);
                outMinNorth = Math.Min(outMinNorth, iyMin);
                outMaxNorth = Math.Max(outMaxNorth, iyMax);
            }

            // Empty when no downloaded tile overlaps the query box.
            if (outMinEast >= outMaxEast || outMinNorth >= outMaxNorth)
            {
                return new List<CoreMesh>();
            }

            // The grid origin is the north-west corner of the first valid tile. Grid X grows east
            // and grid Y grows south, both in 0.5 m steps. Example: outMinEast 2600250.3 with
            // originEast 2600000 gives outMinGridX = floor(500.6) = 500.
            double originEast = validTiles[0].Item1.Lv95East;
            double originNorth = validTiles[0].Item1.Lv95North + 1000;

            int outMinGridX = (int)Math.Floor((outMinEast - originEast) / 0.5);
            int outMaxGridX = (int)Math.Ceiling((outMaxEast - originEast) / 0.5);
            // Y is measured down from the origin's northing, so the northern bound sets the
            // minimum row.
            int outMinGridY = (int)Math.Floor((originNorth - outMaxNorth) / 0.5);
            int outMaxGridY = (int)Math.Ceiling((originNorth - outMinNorth) / 0.5);
            int outGridWidth = outMaxGridX - outMinGridX;
            int outGridHeight = outMaxGridY - outMinGridY;

            if (outGridWidth < 2 || outGridHeight < 2)
            {
                return new List<CoreMesh>();
            }

            logger?.Invoke($"Swiss terrain: merging {validTiles.Count} tiles into {outGridWidth}×{outGridHeight} grid");

            // Cells that no tile covers, or whose tile fails to decode, keep elevation 0.
            var mergedElevations = new float[outGridWidth * outGridHeight];

            // Second pass repeats the same overlap test, then copies each tile's cropped pixels
            // into the merged grid.
            foreach (var (tile, data) in validTiles)
            {
                ct.ThrowIfCancellationRequested();

                double tileE = tile.Lv95East, tileN = tile.Lv95North;
                double tileMaxE = tileE + 1000, tileMaxN = tileN + 1000;

                double ixMin = Math.Max(tileE, queryMinEast);
                double ixMax = Math.Min(tileMaxE, queryMaxEast);
                double iyMin = Math.Max(tileN, queryMinNorth);
                double iyMax = Math.Min(tileMaxN, queryMaxNorth);
                if (ixMin >= ixMax || iyMin >= iyMax) continue;

                // Pixel bounds inside the tile, with row 0 at the tile's north edge. Floor and
                // ceiling widen the crop to whole pixels. Example: an overlap from 250.3 m to 1000
                // m east of the tile edge gives columns 500 to 2000.
                int tilePxMinX = (int)Math.Floor((ixMin - tileE) / 0.5);
                int tilePxMaxX = (int)Math.Ceiling((ixMax - tileE) / 0.5);
                int tilePxMinY = (int)Math.Floor((tileMaxN - iyMax) / 0.5);
                int tilePxMaxY = (int)Math.Ceiling((tileMaxN - iyMin) / 0.5);

                // 2000 is the pixel count across one tile (1000 m / 0.5 m), so crop bounds never
                // leave the raster.
                tilePxMinX = Math.Clamp(tilePxMinX, 0, 2000);
                tilePxMaxX = Math.Clamp(tilePxMaxX, 0, 2000);
                tilePxMinY = Math.Clamp(tilePxMinY, 0, 2000);
                tilePxMaxY = Math.Clamp(tilePxMaxY, 0, 2000);

                float[]? elevs = CoreMesh.DecodeGeoTiffElevationsCropped(
                    data, tilePxMinY, tilePxMaxY, tilePxMinX, tilePxMaxX, out int cropWidth, out int cropHeight);

                // A tile that cannot be decoded is skipped, leaving its area at zero.
                if (elevs == null) continue;

                // LV95 position of the crop's top-left pixel, used to place it in the merged grid.
                double cropEast = tileE + tilePxMinX * 0.5;
                double cropNorth = tileMaxN - tilePxMinY * 0.5;

                // Rounding snaps the crop onto the merged grid's 0.5 m lattice. Subtracting the
                // minimum grid index makes the offset relative to the merged array.
                int mergeBaseX = (int)Math.Round((cropEast - originEast) / 0.5) - outMinGridX;
                int mergeBaseY = (int)Math.Round((originNorth - cropNorth) / 0.5) - outMinGridY;

                // Copy extents are trimmed to the merged grid. Where tiles overlap, a later tile
                // overwrites an earlier one.
                int rowsToCopy = Math.Min(cropHeight, outGridHeight - mergeBaseY);
                int colsToCopy = Math.Min(cropWidth, outGridWidth - mergeBaseX);

                for (int r = 0; r < rowsToCopy; r++)
                {
                    int srcOff = r * cropWidth;
                    int dstOff = (mergeBaseY + r) * outGridWidth + mergeBaseX;
                    // Rows that fall outside the grid are skipped, and so is any crop with a
                    // negative column offset.
                    if (mergeBaseY + r >= 0 && mergeBaseY + r < outGridHeight && mergeBaseX >= 0)
                    {
                        int copy = Math.Min(colsToCopy, outGridWidth - Math.Max(0, mergeBaseX));
                        if (copy > 0)
                        {
                            Array.Copy(elevs, srcOff, mergedElevations, dstOff, copy);
                        }
                    }
                }
            }

            // LV95 edges of the merged grid. NwN is its top edge and SeN its bottom edge.
            double outputNwE = originEast + outMinGridX * 0.5;
            double outputSeE = originEast + outMaxGridX * 0.5;
            double outputNwN = originNorth - outMinGridY * 0.5;
            double outputSeN = originNorth - outMaxGridY * 0.5;

            // All four corners are converted separately because an LV95 rectangle is not
            // axis-aligned in WGS84 or UTM.
            Lv95ToWgs84(outputNwE, outputNwN, out double nwLon, out double nwLat);
            Lv95ToWgs84(outputSeE, outputNwN, out double neLon, out double neLat);
            Lv95ToWgs84(outputNwE, outputSeN, out double swLon, out double swLat);
            Lv95ToWgs84(outputSeE, outputSeN, out double seLon, out double seLat);

            var nw = CoordinateTransformer.GeographicToUtm(nwLon, nwLat, transformer);
            var ne = CoordinateTransformer.GeographicToUtm(neLon, neLat, transformer);
            var sw = CoordinateTransformer.GeographicToUtm(swLon, swLat, transformer);
            var se = CoordinateTransformer.GeographicToUtm(seLon, seLat, transformer);

            // Corner pairs run in the order NW, NE, SW, SE as (x, y), matching the grid's
            // row-major layout from north-west.
            var gridCorners = new[] { nw.X, nw.Y, ne.X, ne.Y, sw.X, sw.Y, se.X, se.Y };

            float maxError = TerrainSimplifySettings.MaxError;
            // A non-positive configured tolerance falls back to 0.05.
            if (maxError <= 0) maxError = 0.05f;

            var mesh = CoreMesh.SimplifyTerrainGrid(mergedElevations, outGridWidth, outGridHeight, gridCorners, metersToDoc, maxError, true);
            if (mesh == null)
            {
                return new List<CoreMesh>();
            }

            // Invariant culture keeps '.' as the decimal separator whatever the machine locale.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            mesh.Metadata["TerrainNwLon"] = nwLon.ToString(inv);
            mesh.Metadata["TerrainNwLat"] = nwLat.ToString(inv);
            mesh.Metadata["TerrainNeLon"] = neLon.ToString(inv);
            mesh.Metadata["TerrainNeLat"] = neLat.ToString(inv);
            mesh.Metadata["TerrainSwLon"] = swLon.ToString(inv);
            mesh.Metadata["TerrainSwLat"] = swLat.ToString(inv);
            mesh.Metadata["TerrainSeLon"] = seLon.ToString(inv);
            mesh.Metadata["TerrainSeLat"] = seLat.ToString(inv);
            mesh.Metadata["GridWidth"] = outGridWidth.ToString(inv);
            mesh.Metadata["GridHeight"] = outGridHeight.ToString(inv);

            return new List<CoreMesh> { mesh };
        }

        private async Task<List<StacTile>> DiscoverTilesAsync(HttpClient client, double minLat, double minLon, double maxLat, double maxLon, Action<string>? logger, CancellationToken ct)
        {
            var tiles = new List<StacTile>();
            // The bbox is written as minLon,minLat,maxLon,maxLat with six decimals, and each page
            // asks for up to 200 items.
            string url = string.Format(CultureInfo.InvariantCulture,
                "{0}?bbox={1:F6},{2:F6},{3:F6},{4:F6}&limit=200",
                StacBaseUrl, minLon, minLat, maxLon, maxLat);

            // Paging stops on a failed request, an empty page, or a page with no "next" link.
            while (!string.IsNullOrEmpty(url))
            {
                ct.ThrowIfCancellationRequested();

                string json;
                try
                {
                    json = await client.GetStringAsync(url);
                }
                catch (Exception ex)
                {
                    // A failed page ends paging but keeps the tiles already collected.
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

                // Cleared so the loop ends unless this page links to a next one.
                url = null;
                var links = root["links"] as JArray;
                if (links != null)
                {
                    foreach (var link in links)
                    {
                        string rel = link["rel"]?.Value<string>();
                        if (rel == "next")
                        {
                            url = link["href"]?.Value<string>();
                            break;
                        }
                    }
                }
            }

            return tiles;
        }

        /// <summary>
        /// Picks the first asset whose href contains "_0.5_" and ends in .tif, and reads the tile
        /// position from that filename. Returns null when no such asset exists or the name does not
        /// parse.
        /// </summary>
        private StacTile ParseStacFeature(JToken feature)
        {
            var assets = feature["assets"] as JObject;
            if (assets == null) return null;

            string href = null;
            foreach (var asset in assets.Properties())
            {
                string assetHref = asset.Value["href"]?.Value<string>();
                if (assetHref != null && assetHref.Contains("_0.5_") && assetHref.EndsWith(".tif", StringComparison.OrdinalIgnoreCase))
                {
                    href = assetHref;
                    break;
                }
            }

            if (href == null) return null;

            // The third underscore-separated field of the filename holds "east-north" in
            // kilometres. For example, a field "2600-1200" yields a south-west corner at 2600000,
            // 1200000 m.
            string filename = href.Split('/').Last();
            var parts = filename.Split('_');

            if (parts.Length < 3) return null;

            var coords = parts[2].Split('-');
            if (coords.Length != 2) return null;
            if (!int.TryParse(coords[0], out int east) || !int.TryParse(coords[1], out int north)) return null;

            return new StacTile
            {
                DownloadUrl = href,
                Lv95East = east * 1000.0,
                Lv95North = north * 1000.0
            };
        }

        private static async Task<byte[]> FetchTileData(HttpClient client, string url, string cacheDir)
        {
            // The cache filename is the lowercase hex MD5 of the URL, so the same URL always maps
            // to the same cached file.
            string hash = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
            string cachePath = Path.Combine(cacheDir, $"swiss_alti3d_{hash}.tif");

            return await TileDownloadHelper.FetchWithCacheAsync(client, url, cachePath, logger: null, label: "Swiss terrain");
        }

        private static void Lv95ToWgs84(double easting, double northing, out double lon, out double lat)
        {
            // Input is (easting, northing); the output array is ordered (lon, lat).
            var result = _lv95ToWgs84.Value.MathTransform.Transform(new double[] { easting, northing });
            lon = result[0];
            lat = result[1];
        }

        // Inverse of Lv95ToWgs84: convert WGS84 lon/lat to Swiss LV95 easting/northing
        private static void Wgs84ToLv95(double lon, double lat, out double easting, out double northing)
        {
            // The inverse transform is derived again on every call and takes (lon, lat) order.
            var result = _lv95ToWgs84.Value.MathTransform.Inverse().Transform(new double[] { lon, lat });
            easting = result[0];
            northing = result[1];
        }

        /// <summary>
        /// One discovered tile: its GeoTIFF URL and its south-west corner in LV95 metres.
        /// </summary>
        private class StacTile
        {
            public string DownloadUrl { get; set; }
            public double Lv95East { get; set; }
            public double Lv95North { get; set; }
        }
    }
}
