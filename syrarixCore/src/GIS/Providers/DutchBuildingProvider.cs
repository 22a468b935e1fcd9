/*
 * Streams building meshes for a circular area by turning the centre and radius into a bounding box
 * in the Dutch RD New grid and listing the finest-level tiles that cover it. It then downloads up
 * to eight tiles at a time through a disk cache, falling back to coarser tiles when one is
 * missing. Each gzipped CityJSON tile is parsed into meshes, with BuildingParts merged into their
 * parent building. Two sets are shared across the concurrent tile tasks under locks: one stops a
 * fallback tile from being parsed twice, the other stops a building ID from being emitted twice.
 * Surfaces are triangulated and meshes are built by native code, and each tile's meshes are handed
 * to the caller as one batch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using syrarix.Core.Geometry;
using syrarix.Core.Geolocation;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace syrarix.Core.GIS.Providers
{
    /// <summary>
    /// Fetches 3D building footprints from the Dutch 3D BAG (3dbag.nl) using tiled CityJSON downloads.
    ///
    /// Data source: https://data.3dbag.nl/v20250903/tiles/{z}/{x}/{y}/{z}-{x}-{y}.city.json.gz
    ///
    /// Vertex positions are stored in Dutch Rijksdriehoekstelsel New (RD/EPSG:28992) as integers
    /// with the per-tile CityJSON scale/translate transform.
    ///
    /// When a tile at the finest grid level is missing the provider automatically retries with coarser
    /// grid levels (10 → 9 → 8) so rural areas are also covered.
    /// </summary>
    public class DutchBuildingProvider : IBuildingProvider
    {
        // Grid addressing: tile indices are 250 m cell indices counted from the grid origin
        // (13593, 306890), snapped to a multiple of the cells-per-tile of the zoom level.
        //
        // Retry order when a tile is missing: try each coarser level in turn until data is found.
        private static readonly int[] ZoomLevels = { 10, 9, 8 };
        /// <summary>
        /// Parallel to ZoomLevels: entry i is the tile width in 250 m cells at ZoomLevels[i], so a
        /// level-10 tile spans 500 m, level 9 spans 1000 m and level 8 spans 2000 m.
        /// </summary>
        private static readonly int[] CellsPerTile = { 2, 4, 8 };
        private const double GridOriginX = 13593.0;
        private const double GridOriginY = 306890.0;
        private const double BaseCellSize = 250.0;
        private const string TileBaseUrl = "https://data.3dbag.nl/v20250903/tiles";
        /// <summary>
        /// Upper bound on tiles being downloaded and parsed at once; enforced by the semaphore in
        /// StreamBuildingsAsync.
        /// </summary>
        private const int MaxConcurrentDownloads = 8;

        // Precomputed RD New ↔ WGS84 transform (avoids CRS parsing on every tile invocation)
        private static readonly Lazy<ICoordinateTransformation> _rdNewToWgs84 = new(() =>
        {
            const string rdNewWkt = """PROJCS["Amersfoort / RD New",GEOGCS["Amersfoort",DATUM["Amersfoort",SPHEROID["Bessel 1841",6377397.155,299.1528128],TOWGS84[565.2369,50.0087,465.658,-0.406857,0.350733,-1.87035,4.0812]],PRIMEM["Greenwich",0],UNIT["degree",0.0174532925199433]],PROJECTION["Oblique_Stereographic"],PARAMETER["latitude_of_origin",52.1561605555556],PARAMETER["central_meridian",5.38763888888889],PARAMETER["scale_factor",0.9999079],PARAMETER["false_easting",155000],PARAMETER["false_northing",463000],UNIT["metre",1]]""";
            const string wgs84Wkt = """GEOGCS["WGS 84",DATUM["WGS_1984",SPHEROID["WGS 84",6378137,298.257223563]],PRIMEM["Greenwich",0],UNIT["degree",0.0174532925199433]]""";

            // Built on first use only; Lazy<T> in its default mode runs this factory once even
            // when several tile tasks ask for the transform concurrently, and both conversion
            // helpers share the result.
            var csFactory = new CoordinateSystemFactory();
            var ctFactory = new CoordinateTransformationFactory();
            var rdNew = csFactory.CreateFromWkt(rdNewWkt);
            var wgs84 = csFactory.CreateFromWkt(wgs84Wkt);
            return ctFactory.CreateFromCoordinateSystems(rdNew, wgs84);
        });

        /// <summary>
        /// Describes the country, region and data category this provider serves; the values are
        /// read by code outside this class.
        /// </summary>
        public ProviderCoverage Coverage { get; } = new ProviderCoverage
        {
            ProviderId = "nl-3dbag",
            DisplayName = "Netherlands 3D BAG",
            Categories = GisDataCategory.Buildings,
            Priority = 100,
            CountryCodes = new[] { "NL" },
            BoundingBox = new BoundingBoxGeo(50.73, 3.20, 53.56, 7.27),
        };

        /// <summary>
        /// Every covering tile is started at once, and the semaphore lets at most
        /// MaxConcurrentDownloads run. onBatchReady receives one non-empty list per parsed tile and
        /// may be called from several tasks without being serialized here. onProgress receives
        /// (done, total) once per finished tile, whether it succeeded or failed.
        /// </summary>
        public async Task StreamBuildingsAsync(
            double lat, double lon, double radiusMeters,
            CoordinateTransformer transformer, double metersToDoc,
            string cacheDir,
            Action<List<CoreMesh>> onBatchReady,
            Action<string>? logger = null,
            Action<int, int>? onProgress = null,
            CancellationToken ct = default)
        {
            // Compute the RD bounding box from lat/lon and radius
            double latDeg = radiusMeters / 111111.0;
            // Longitude degrees shrink with latitude, so the same radius needs more degrees of
            // longitude; at lat 52 the cosine is about 0.616, so 1000 m gives roughly 0.0090 deg
            // of latitude and 0.0146 deg of longitude.
            double lonDeg = radiusMeters / (111111.0 * Math.Cos(lat * Math.PI / 180.0));

            // The two opposite corners of the lat/lon box are projected separately; the resulting
            // RD box only approximates the circle and may be slightly larger than it.
            Wgs84ToRdNew(lon - lonDeg, lat - latDeg, out double rdMinX, out double rdMinY);
            Wgs84ToRdNew(lon + lonDeg, lat + latDeg, out double rdMaxX, out double rdMaxY);
            // Reorders the projected corners so the min <= max that ComputeTileUrls relies on
            // holds whatever the projection does to axis direction.
            if (rdMinX > rdMaxX) (rdMinX, rdMaxX) = (rdMaxX, rdMinX);
            if (rdMinY > rdMaxY) (rdMinY, rdMaxY) = (rdMaxY, rdMinY);

            // Enumerate tile IDs that cover the bounding box
            var tileUrls = ComputeTileUrls(rdMinX, rdMinY, rdMaxX, rdMaxY);
            logger?.Invoke($"Dutch buildings: downloading {tileUrls.Count} CityJSON tiles");

            // One client serves every tile in this call and is disposed when the method returns. A
            // request that exceeds the 30 s timeout surfaces as an OperationCanceledException that
            // FetchTileData retries.
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            httpClient.DefaultRequestHeaders.Add("User-Agent", "syrarix/1.0");

            int processed = 0;
            int total = tileUrls.Count;
            // If ct is cancelled while a task waits here, WaitAsync throws before the try block,
            // so that task releases nothing, reports no progress, and the cancellation surfaces
            // from Task.WhenAll.
            using var semaphore = new SemaphoreSlim(MaxConcurrentDownloads);
            // Track which tile IDs have already been parsed (avoids parsing the same coarser-grid
            // fallback tile again for multiple sibling fine-grid tiles)
            var processedTileIds = new HashSet<string>();
            // Keyed by CityObject ID across all tiles of this call, so a building that appears in
            // two neighbouring tiles is emitted once; access is locked inside ParseCityJson.
            var processedBuildingIds = new HashSet<string>(); // Prevent cross-tile duplicates

            // Select is lazy; the tasks actually start when Task.WhenAll enumerates the sequence.
            var tasks = tileUrls.Select(async item =>
            {
                await semaphore.WaitAsync(ct);
                try
                {
                    ct.ThrowIfCancellationRequested();
                    // Returns an empty list for tiles that are missing, already parsed through a
                    // shared fallback tile, or contain only duplicates.
                    var buildings = await DownloadAndParseTile(httpClient, item.Url, item.TileId, cacheDir, transformer, metersToDoc, processedTileIds, processedBuildingIds, ct);
                    // Empty results are not forwarded, so the callback never receives an empty
                    // batch.
                    if (buildings is { Count: > 0 })
                        onBatchReady?.Invoke(buildings);
                }
                catch (OperationCanceledException)
                {
                    // Normal cancellation — don't log
                }
                catch (Exception ex)
                {
                    logger?.Invoke($"Dutch tile {item.TileId}: {ex.Message}");
                }
                finally
                {
                    // Interlocked keeps the counter correct when tasks finish concurrently.
                    // Releasing in finally frees the slot even after a logged failure.
                    var done = Interlocked.Increment(ref processed);
                    onProgress?.Invoke(done, total);
                    semaphore.Release();
                }
            });

            // Per-tile errors are caught inside each task, so normally only cancellation while
            // waiting for a slot surfaces here.
            await Task.WhenAll(tasks);
            logger?.Invoke($"Dutch buildings complete. Processed {total} tiles.");
        }

        /// <summary>
        /// Returns one (id, url) pair per level-10 tile whose origin lies in the snapped range,
        /// listed x-major. The id has the form "zoom/x/y", where x and y are 250 m cell indices
        /// from the grid origin.
        /// </summary>
        private static List<(string TileId, string Url)> ComputeTileUrls(double rdMinX, double rdMinY, double rdMaxX, double rdMaxY)
        {
            var list = new List<(string, string)>();
            // Use the finest zoom level; coarser fallback tiles are derived from these tile IDs later.
            int cellsPerTile = CellsPerTile[0];
            // Snapping example: rdMinX 150000 gives (150000 - 13593) / 250 = 545.6, floored to
            // 545, then 545 / 2 * 2 = 544; rdMinY 460000 gives 612.4, floored to 612, which stays
            // 612, so the first tile is 10/544/612.
            int zoom = ZoomLevels[0];

            // Snap tile grid to the tile boundary
            int firstX = (int)Math.Floor((rdMinX - GridOriginX) / BaseCellSize) / cellsPerTile * cellsPerTile;
            int lastX = (int)Math.Floor((rdMaxX - GridOriginX) / BaseCellSize) / cellsPerTile * cellsPerTile;
            int firstY = (int)Math.Floor((rdMinY - GridOriginY) / BaseCellSize) / cellsPerTile * cellsPerTile;
            int lastY = (int)Math.Floor((rdMaxY - GridOriginY) / BaseCellSize) / cellsPerTile * cellsPerTile;

            // Both bounds are inclusive and step by the tile width, so a box that fits inside one
            // tile still yields one tile, and a box crossing one boundary in each axis yields
            // four.
            for (int x = firstX; x <= lastX; x += cellsPerTile)
            {
                for (int y = firstY; y <= lastY; y += cellsPerTile)
                {
                    string tileId = $"{zoom}/{x}/{y}";
                    string filename = $"{zoom}-{x}-{y}.city.json.gz";
                    list.Add((tileId, $"{TileBaseUrl}/{tileId}/{filename}"));
                }
            }
            return list;
        }

        /// <summary>
        /// Resolves one fine tile to bytes, trying coarser ancestors when needed, and claims the
        /// resolved tile ID in processedTileIds before parsing. Only the first task to claim a
        /// fallback tile parses it; the others return an empty list. Exceptions from decompression
        /// or JSON parsing propagate to the caller, which logs them.
        /// </summary>
        private async Task<List<CoreMesh>?> DownloadAndParseTile(HttpClient client, string url, string tileId, string cacheDir, CoordinateTransformer transformer, double metersToDoc, HashSet<string> processedTileIds, HashSet<string> processedBuildingIds, CancellationToken ct)
        {
            // Try the requested grid level first; if the tile is missing, retry with coarser
            // grid levels along the zoom chain so rural/sparse areas still get covered.
            var lastTileId = tileId;
            // A null here means a 404 or a download that failed after all retries; both trigger
            // the coarser fallback.
            byte[]? rawBytes = await FetchTileData(client, url, cacheDir, ct);

            if (rawBytes == null)
            {
                // Tile missing at the finest level — try coarser zoom ancestors
                for (int lvl = 1; lvl < ZoomLevels.Length; lvl++)
                {
                    // Index 0 is the level already tried, so the loop walks levels 9 and then 8 in
                    // order and stops at the first that yields data.
                    int zoom = ZoomLevels[lvl];
                    int cellsPerTile = CellsPerTile[lvl];
                    var parts = tileId.Split('/'); // zoom/x/y
                    // The ancestor index is the fine index rounded down to the coarser tile width;
                    // for example 10/546/612 becomes 9/544/612 at 4 cells and 8/544/608 at 8
                    // cells, so neighbouring fine tiles share an ancestor.
                    int x = (int.Parse(parts[1]) / cellsPerTile) * cellsPerTile;
                    int y = (int.Parse(parts[2]) / cellsPerTile) * cellsPerTile;
                    string fallbackId = $"{zoom}/{x}/{y}";
                    string fallbackFilename = $"{zoom}-{x}-{y}.city.json.gz";
                    string fallbackUrl = $"{TileBaseUrl}/{fallbackId}/{fallbackFilename}";

                    // Fallback URLs go through the same cache, keyed by their own URL.
                    rawBytes = await FetchTileData(client, fallbackUrl, cacheDir, ct);
                    if (rawBytes != null)
                    {
                        // Mark as processed at the fallback grid level so sibling fine-grid tiles
                        // that resolve to the same fallback tile don't parse it again.
                        lastTileId = fallbackId;
                        break;
                    }
                }
            }

            // No level had data: an empty result, not an error.
            if (rawBytes == null) return new List<CoreMesh>();

            // Check if we've already processed this tile (from coarser/fallback grid level)
            lock (processedTileIds)
            {
                // HashSet.Add returns false if the ID is already present, so the check and the
                // claim happen atomically under the lock; fine-level IDs are recorded too but
                // never repeat within one call.
                if (!processedTileIds.Add(lastTileId))
                    return new List<CoreMesh>(); // Already processed, skip
            }

            // Decompress gzip
            using var ms = new MemoryStream(rawBytes);
            using var gz = new GZipStream(ms, CompressionMode.Decompress);
            using var outMs = new MemoryStream();
            // The whole tile is decompressed into memory before being decoded as UTF-8 text.
            await gz.CopyToAsync(outMs, ct);
            var json = Encoding.UTF8.GetString(outMs.ToArray());

            // Building-level deduplication across tiles happens inside the parser through the
            // shared set.
            return ParseCityJson(JObject.Parse(json), transformer, metersToDoc, processedBuildingIds);
        }

        /// <summary>
        /// Returns raw gzip bytes for url from the cache directory or the network, or null for a
        /// 404 or a failure after three attempts. Only successful downloads are cached, so missing
        /// tiles are requested again on every call.
        /// </summary>
        private async Task<byte[]?> FetchTileData(HttpClient client, string url, string cacheDir, CancellationToken ct)
        {
            // Check cache first
            var urlHashBytes = System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(url));
            // The lower-case hex MD5 of the URL gives each URL a fixed, filesystem-safe cache
            // name, so fallback tiles and fine tiles never collide.
            var urlHash = Convert.ToHexString(urlHashBytes).ToLowerInvariant();
            var cachePath = Path.Combine(cacheDir, $"dutch_3dbag_{urlHash}.json.gz");

            // A cached file is returned as is, without any check of its content or age.
            if (File.Exists(cachePath))
            {
                return await File.ReadAllBytesAsync(cachePath, ct);
            }

            // Three attempts, numbered 0 to 2; every failure on attempt 2 returns null instead of
            // waiting again.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // The response is buffered in full before it is returned; network errors fall
                    // to the catch clauses below.
                    var response = await client.GetAsync(url, ct);
                    // A 404 returns at once without retrying, so the caller can move straight to a
                    // coarser tile.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                        return null; // Empty tile — not an error
                    // Any other non-success status waits 500 ms after attempt 0 and 1000 ms after
                    // attempt 1, then gives up.
                    if (!response.IsSuccessStatusCode)
                    {
                        if (attempt < 2)
                        {
                            await Task.Delay(500 * (attempt + 1), ct);
                            continue;
                        }
                        return null;
                    }

                    var data = await response.Content.ReadAsByteArrayAsync(ct);
                    // Created lazily, so the directory exists only once something has been
                    // downloaded.
                    Directory.CreateDirectory(cacheDir);
                    // Written to a unique temporary file first, then moved into place, so other
                    // tasks only ever see a complete cache file.
                    var tempPath = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    await File.WriteAllBytesAsync(tempPath, data, ct);
                    // With overwrite set, a concurrent task that wrote the same file first is
                    // simply replaced; if the move fails, the temp file is removed and the
                    // downloaded bytes are still returned.
                    try { File.Move(tempPath, cachePath, true); }
                    catch { File.Delete(tempPath); }
                    return data;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation requested through ct is rethrown instead of being counted as a
                    // failed attempt.
                    throw; // Let cancellation propagate
                }
                catch (OperationCanceledException)
                {
                    // Timeout from HttpClient — treat as transient error and retry
                    if (attempt < 2)
                    {
                        // An OperationCanceledException while ct is not cancelled comes from the
                        // client timeout; it waits 1 s and then 2 s before the next tries.
                        await Task.Delay(1000 * (attempt + 1), ct);
                    }
                    else
                    {
                        return null;
                    }
                }
                catch
                {
                    // Any other exception, including I/O errors while writing the cache, waits a
                    // fixed 500 ms before the next attempt.
                    if (attempt < 2)
                    {
                        await Task.Delay(500, ct);
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Turns one decoded tile into meshes. It first projects every vertex once, then maps
        /// BuildingParts to parents, then emits one mesh per top-level building not yet seen in the
        /// shared processedBuildingIds set. Meshes whose footprint box mostly overlaps an earlier
        /// mesh's box are disposed; that check applies only to buildings flagged by the overlap
        /// attribute, and only within this tile.
        /// </summary>
        private static List<CoreMesh> ParseCityJson(JObject root, CoordinateTransformer transformer, double metersToDoc, HashSet<string> processedBuildingIds)
        {
            var buildings = new List<CoreMesh>();
            var vertices = root["vertices"] as JArray;
            var cityObjects = root["CityObjects"] as JObject;
            var xform = root["transform"];

            // A tile without a vertex list or a CityObjects map yields no meshes.
            if (vertices == null || cityObjects == null) return buildings;

            // Without a transform, vertices are read as plain coordinates (scale 1, translate 0).
            double scaleX = xform?["scale"]?[0]?.Value<double>() ?? 1.0;
            double scaleY = xform?["scale"]?[1]?.Value<double>() ?? 1.0;
            double scaleZ = xform?["scale"]?[2]?.Value<double>() ?? 1.0;
            double transX = xform?["translate"]?[0]?.Value<double>() ?? 0.0;
            double transY = xform?["translate"]?[1]?.Value<double>() ?? 0.0;
            double transZ = xform?["translate"]?[2]?.Value<double>() ?? 0.0;

            // Pre-compute WGS84 position for each vertex in this tile
            var worldVerts = new double[vertices.Count][];
            for (int i = 0; i < vertices.Count; i++)
            {
                var v = vertices[i];
                // CityJSON stores integer vertices: for example 123456 * 0.001 + 150000 =
                // 150123.456 m easting.
                double ex = v[0].Value<double>() * scaleX + transX;
                double ny = v[1].Value<double>() * scaleY + transY;
                double hz = v[2].Value<double>() * scaleZ + transZ;
                // worldVerts is indexed like the tile's vertex array and holds (lon, lat, height),
                // with height kept in metres; geometry boundaries refer to it by these indices.
                RdNewToWgs84(ex, ny, out double lon, out double lat);
                worldVerts[i] = new[] { lon, lat, hz };
            }

            // Build parent→children map for BuildingPart merging
            var invariantCulture = CultureInfo.InvariantCulture;

            // Only BuildingParts whose first listed parent exists in this same tile are mapped; a
            // part whose parent is absent is treated as a standalone building further down.
            var childMap = new Dictionary<string, string>();         // childId → parentId
            var parentChildren = new Dictionary<string, List<string>>(); // parentId → [childIds]
            foreach (var kvp in cityObjects)
            {
                var obj = kvp.Value;
                // An object without a "type" casts to null, which fails this comparison and is
                // skipped.
                if ((string)obj["type"]! != "BuildingPart") continue;
                var parents = obj["parents"] as JArray;
                if (parents != null && parents.Count > 0)
                {
                    var parentId = parents[0].ToString();
                    if (!cityObjects.ContainsKey(parentId)) continue;

                    childMap[kvp.Key] = parentId;
                    if (!parentChildren.TryGetValue(parentId, out var childList))
                    {
                        childList = new List<string>();
                        parentChildren[parentId] = childList;
                    }
                    childList.Add(kvp.Key);
                }
            }

            // Footprint AABBs of accepted meshes, used to drop overlapping duplicates.
            var buildingAabbs = new List<(float MinX, float MinY, float MaxX, float MaxY, int VertCount)>();

            // Object IDs already merged into a mesh (children into their parent, and the objects themselves)
            var mergedInto = new HashSet<string>();

            // Iterate all top-level Building objects
            foreach (var kvp in cityObjects)
            {
                // Objects already folded into a parent's mesh, or emitted earlier in this loop,
                // are not visited again.
                if (mergedInto.Contains(kvp.Key)) continue;

                var obj = kvp.Value;
                string type = (string)obj["type"]!;
                // Only Building and BuildingPart objects produce meshes; all other CityObject
                // types are ignored.
                if (type != "Building" && type != "BuildingPart") continue;

                // Skip children that will be merged into their parent
                if (childMap.ContainsKey(kvp.Key)) continue;

                // Cross-tile deduplication: skip if this building was already processed in a previous tile
                lock (processedBuildingIds)
                {
                    // The ID is claimed before its geometry is built, so two tiles cannot both
                    // emit it even when parsed concurrently.
                    if (!processedBuildingIds.Add(kvp.Key))
                        continue; // Already processed this building in another tile
                }

                // Collect geometry tokens: start with this object's own geometry
                var geomTokens = new List<JToken>();

                // A parent's mesh is built from its children's best geometry; its own geometry is
                // used only when no child has any.
                if (parentChildren.TryGetValue(kvp.Key, out var children))
                {
                    // This is a parent — gather the best LoD geometry from its children
                    foreach (var childId in children)
                    {
                        if (!cityObjects.TryGetValue(childId, out var childObj)) continue;
                        // Each child contributes a single geometry token, the one with the highest
                        // LoD.
                        var childGeomToken = SelectBestLod(childObj, invariantCulture);
                        if (childGeomToken != null)
                            geomTokens.Add(childGeomToken);
                        // Children are marked even when they have no geometry, so they are not
                        // revisited.
                        mergedInto.Add(childId);
                    }
                    // Fall back to the parent's own geometry when no child had any
                    if (geomTokens.Count == 0)
                    {
                        var parentGeomToken = SelectBestLod(obj, invariantCulture);
                        if (parentGeomToken != null)
                            geomTokens.Add(parentGeomToken);
                    }
                }
                else
                {
                    // Standalone building — use its own geometry
                    var ownGeomToken = SelectBestLod(obj, invariantCulture);
                    if (ownGeomToken != null)
                        geomTokens.Add(ownGeomToken);
                }

                mergedInto.Add(kvp.Key);   // mark self as processed

                // Buildings with no usable geometry are dropped, but stay recorded as processed.
                if (geomTokens.Count == 0) continue;

                // Triangulate all LoD tokens
                CoreMesh? mesh;
                // A single token is triangulated directly; several tokens from merged children go
                // through the group path, which drops repeated surfaces between parts.
                if (geomTokens.Count == 1)
                {
                    mesh = TriangulateGeometry(geomTokens[0], worldVerts, transformer, metersToDoc);
                }
                else
                {
                    mesh = TriangulateGeometryGroup(geomTokens, worldVerts, transformer, metersToDoc);
                }

                if (mesh == null) continue;

                // Read the BAG overlap attribute
                float bagOverlap = 0f;
                // Only a JSON float value is read; a missing attribute or an integer value leaves
                // bagOverlap at 0.
                var attributes = obj["attributes"];
                if (attributes != null)
                {
                    var overlap = attributes["b3_bag_bag_overlap"];
                    // With bagOverlap at 0, the building takes the else branch and is always kept,
                    // while its box is still recorded for later comparisons.
                    if (overlap != null && overlap.Type == JTokenType.Float)
                        bagOverlap = (float)overlap;
                }

                // Buildings above this overlap value are checked against the footprints already
                // accepted in this tile and dropped when mostly covered.
                if (bagOverlap > 100f)
                {
                    int vertCount = mesh.VertexCount;
                    if (vertCount > 0)
                    {
                        // Reads the mesh's vertex buffer as packed float triples in document units
                        // and takes only x and y for a 2D footprint box.
                        nint vPtr = mesh.VertexPointer;
                        float minX = float.MaxValue, minY = float.MaxValue;
                        float maxX = float.MinValue, maxY = float.MinValue;
                        unsafe
                        {
                            float* pv = (float*)vPtr;
                            for (int i = 0; i < vertCount; i++)
                            {
                                float vx = pv[i * 3];
                                float vy = pv[i * 3 + 1];
                                if (vx < minX) minX = vx;
                                if (vx > maxX) maxX = vx;
                                if (vy < minY) minY = vy;
                                if (vy > maxY) maxY = vy;
                            }
                        }

                        // Overlap is measured against the smaller of the two box areas, so a small
                        // box inside a large one counts as a full overlap.
                        float currentArea = (maxX - minX) * (maxY - minY);
                        bool isDuplicate = false;
                        foreach (var buf in buildingAabbs)
                        {
                            // Clamping at zero makes boxes that do not overlap contribute no
                            // intersection area.
                            float interWidth = Math.Max(0, Math.Min(maxX, buf.MaxX) - Math.Max(minX, buf.MinX));
                            float interHeight = Math.Max(0, Math.Min(maxY, buf.MaxY) - Math.Max(minY, buf.MinY));
                            float intersectionArea = interWidth * interHeight;

                            float minArea = Math.Min(currentArea, (buf.MaxX - buf.MinX) * (buf.MaxY - buf.MinY));
                            // Example: an accepted box 0..10 by 0..10 with 200 vertices and a
                            // current box 2..12 by 0..10 with 150 vertices give 80 / 100 = 0.8 >
                            // 0.5 and 150 <= 200, so the current mesh is disposed. With 250
                            // vertices it would be kept. Boxes with zero area never match.
                            if (minArea > 0 && intersectionArea / minArea > 0.5f && vertCount <= buf.VertCount)
                            {
                                // Significant AABB overlap with an equally or more detailed mesh
                                isDuplicate = true;
                                break;
                            }
                        }

                        if (isDuplicate)
                        {
                            mesh.Dispose();
                            continue;
                        }

                        // The accepted box becomes a candidate for later comparisons in this tile.
                        buildingAabbs.Add((minX, minY, maxX, maxY, vertCount));
                    }
                }
                else
                {
                    // Same footprint box computation as above, but without the duplicate test.
                    if (mesh.VertexCount > 0)
                    {
                        nint vPtr = mesh.VertexPointer;
                        float cMinX = float.MaxValue, cMinY = float.MaxValue;
                        float cMaxX = float.MinValue, cMaxY = float.MinValue;
                        unsafe
                        {
                            float* pv = (float*)vPtr;
                            for (int i = 0; i < mesh.VertexCount; i++)
                            {
                                float vx = pv[i * 3];
                                float vy = pv[i * 3 + 1];
                                if (vx < cMinX) cMinX = vx;
                                if (vx > cMaxX) cMaxX = vx;
                                if (vy < cMinY) cMinY = vy;
                                if (vy > cMaxY) cMaxY = vy;
                            }
                        }
                        buildingAabbs.Add((cMinX, cMinY, cMaxX, cMaxY, mesh.VertexCount));
                    }
                }

                // The caller owns every returned mesh; disposed duplicates never reach the list.
                buildings.Add(mesh);
            }

            return buildings;
        }

        /// <summary>
        /// Selects the highest available LoD geometry token from a CityObject.
        /// </summary>
        private static JToken? SelectBestLod(JToken obj, IFormatProvider ic)
        {
            // Returns null when the object has no geometry array; a null return makes the caller
            // skip that object or child.
            var geomArray = obj["geometry"] as JArray;
            if (geomArray == null) return null;

            JToken? best = null;
            double bestLod = -1;
            foreach (var g in geomArray)
            {
                // A missing "lod" counts as 0. A numeric lod is cast to its string form and parsed
                // with the supplied culture.
                var lodStr = (string)g["lod"] ?? "0";
                // Strictly greater keeps the first of equal LoDs; values that do not parse are
                // skipped. For example, lods "1.2", "1.3" and "2.2" select the "2.2" geometry.
                if (double.TryParse(lodStr, NumberStyles.Float, ic, out var lod) && lod > bestLod)
                {
                    bestLod = lod;
                    best = g;
                }
            }
            return best;
        }

        /// <summary>
        /// Merges multiple LoD geometry groups into a single mesh for child BuildingParts.
        /// Uses a shared vertex buffer and skips surfaces that occur more than once.
        /// </summary>
        private static CoreMesh? TriangulateGeometryGroup(List<JToken> geomTokens, double[][] worldVerts, CoordinateTransformer transformer, double metersToDoc)
        {
            // Maps a tile vertex index to this mesh's local index, so each tile vertex is
            // converted and stored once per mesh even when several parts share it.
            var usedVerts = new Dictionary<int, int>();
            var flatVerts = new List<float>();
            var indices = new List<int>();
            var seenSurfaces = new HashSet<long>();

            // Both triangulation paths reach vertices only through this local function, so indices
            // always refer to entries already in flatVerts.
            int GetOrAddVertex(int origIdx)
            {
                if (usedVerts.TryGetValue(origIdx, out int local)) return local;
                // The new local index is the current vertex count; the first call returns 0 and
                // grows flatVerts to 3 floats.
                int nextIdx = flatVerts.Count / 3;
                usedVerts[origIdx] = nextIdx;
                var wv = worldVerts[origIdx];
                // Lon/lat goes to planar UTM metres through the caller's transformer. Height is
                // already in metres, so all three axes are then scaled by metersToDoc.
                var utm = CoordinateTransformer.GeographicToUtm(wv[0], wv[1], transformer);
                flatVerts.Add((float)(utm.X * metersToDoc));
                flatVerts.Add((float)(utm.Y * metersToDoc));
                flatVerts.Add((float)(wv[2] * metersToDoc));
                return nextIdx;
            }

            // seenSurfaces is shared by every token, so a surface repeated in several children is
            // triangulated only once in the merged mesh.
            foreach (var geom in geomTokens)
            {
                string geomType = (string)geom["type"]!;
                var boundaries = geom["boundaries"];
                if (boundaries == null) continue;

                // The three supported geometry types differ only in nesting depth: MultiSurface
                // holds surfaces directly, Solid uses its first shell, and CompositeSolid uses
                // each solid's first shell. Other types add nothing.
                if (geomType == "MultiSurface")
                {
                    foreach (var surface in boundaries)
                        TriangulateSurfaceDedup(surface, worldVerts, GetOrAddVertex, indices, seenSurfaces);
                }
                else if (geomType == "Solid")
                {
                    // Only the first shell, the exterior, is used; interior shells of a Solid are
                    // not triangulated.
                    var shell = boundaries[0];
                    if (shell != null)
                        foreach (var surface in shell)
                            TriangulateSurfaceDedup(surface, worldVerts, GetOrAddVertex, indices, seenSurfaces);
                }
                else if (geomType == "CompositeSolid")
                {
                    foreach (var solid in boundaries)
                    {
                        var shell = solid[0];
                        if (shell != null)
                            foreach (var surface in shell)
                                TriangulateSurfaceDedup(surface, worldVerts, GetOrAddVertex, indices, seenSurfaces);
                    }
                }
            }

            // Fewer than three vertices (9 floats) or no complete triangle gives no mesh.
            if (flatVerts.Count < 9 || indices.Count < 3) return null;

            var vertArray = flatVerts.ToArray();
            var idxArray = indices.ToArray();
            var bbox = ComputeBBox(vertArray);

            // Pinning fixes the array's address while native code reads it; freeing in finally
            // releases the pin even if the native call throws.
            var pinnedArray = GCHandle.Alloc(vertArray, GCHandleType.Pinned);
            IntPtr meshPtr;
            try
            {
                // Vertex and triangle counts are given as element counts divided by 3.
                meshPtr = NativeMethods.CreateMeshFromRhinoFormat(pinnedArray.AddrOfPinnedObject(), vertArray.Length / 3, idxArray, idxArray.Length / 3, bbox);
            }
            finally
            {
                pinnedArray.Free();
            }

            // A zero handle from native creation means no mesh; otherwise CoreMesh takes ownership
            // of the handle.
            if (meshPtr == IntPtr.Zero) return null;
            return new CoreMesh(meshPtr);
        }

        /// <summary>
        /// Triangulates a CityJSON geometry object to a CoreMesh.
        /// </summary>
        private static CoreMesh? TriangulateGeometry(JToken geom, double[][] worldVerts, CoordinateTransformer transformer, double metersToDoc)
        {
            // Same pipeline as TriangulateGeometryGroup for one token, without the surface
            // deduplication.
            var usedVerts = new Dictionary<int, int>();
            var flatVerts = new List<float>();
            var indices = new List<int>();

            // The type is read before the boundaries check; a geometry without boundaries yields
            // null.
            string geomType = (string)geom["type"]!;
            var boundaries = geom["boundaries"];
            if (boundaries == null) return null;

            // Local index mapping identical to the group version: each tile vertex is converted to
            // UTM, scaled and stored once per mesh.
            int GetOrAddVertex(int origIdx)
            {
                if (usedVerts.TryGetValue(origIdx, out int local)) return local;
                int next = flatVerts.Count / 3;
                usedVerts[origIdx] = next;
                var wv = worldVerts[origIdx];
                var utm = CoordinateTransformer.GeographicToUtm(wv[0], wv[1], transformer);
                flatVerts.Add((float)(utm.X * metersToDoc));
                flatVerts.Add((float)(utm.Y * metersToDoc));
                flatVerts.Add((float)(wv[2] * metersToDoc));
                return next;
            }

            if (geomType == "MultiSurface")
            {
                foreach (var surface in boundaries)
                    TriangulateSurface(surface, worldVerts, GetOrAddVertex, indices);
            }
            else if (geomType == "Solid")
            {
                var shell = boundaries[0];
                if (shell != null)
                    foreach (var surface in shell)
                        TriangulateSurface(surface, worldVerts, GetOrAddVertex, indices);
            }
            else if (geomType == "CompositeSolid")
            {
                foreach (var solid in boundaries)
                {
                    var shell = solid[0];
                    if (shell != null)
                        foreach (var surface in shell)
                            TriangulateSurface(surface, worldVerts, GetOrAddVertex, indices);
                }
            }

            // Mesh creation below mirrors the group path: the array is pinned, the native mesh is
            // created, and a zero handle gives null.
            if (flatVerts.Count < 9 || indices.Count < 3) return null;

            var vertArray = flatVerts.ToArray();
            var idxArray = indices.ToArray();
            var bbox = ComputeBBox(vertArray);

            var pinnedArray = GCHandle.Alloc(vertArray, GCHandleType.Pinned);
            IntPtr meshPtr;
            try
            {
                meshPtr = NativeMethods.CreateMeshFromRhinoFormat(
                    pinnedArray.AddrOfPinnedObject(), vertArray.Length / 3,
                    idxArray, idxArray.Length / 3, bbox);
            }
            finally
            {
                pinnedArray.Free();
            }

            if (meshPtr == IntPtr.Zero) return null;
            return new CoreMesh(meshPtr);
        }

        /// <summary>
        /// Triangulates a CityJSON surface unless a surface with the same set of outer ring vertices
        /// has already been seen.
        /// </summary>
        private static void TriangulateSurfaceDedup(JToken surface, double[][] worldVerts, Func<int, int> getOrAddVertex, List<int> indices, HashSet<long> seenSurfaces)
        {
            // Empty or degenerate surfaces are skipped before hashing, so they never take an entry
            // in seenSurfaces.
            if (surface == null || !surface.HasValues) return;
            var outer = surface[0];
            if (outer == null) return;

            var outerOrig = new List<int>();
            foreach (var token in outer) outerOrig.Add(token.Value<int>());
            if (outerOrig.Count < 3) return;

            // Sorting makes the key independent of ring start and winding, so two opposite-facing
            // copies of a wall shared by adjacent parts produce the same key.
            var sortedVerts = new List<int>(outerOrig);
            sortedVerts.Sort();
            // Example: ring [5, 2, 9] sorts to [2, 5, 9]; starting from the count 3 this gives
            // 3*31+2 = 95, 95*31+5 = 2950, 2950*31+9 = 91459.
            long hash = sortedVerts.Count;
            foreach (var v in sortedVerts) hash = hash * 31 + v;

            // Only the outer ring enters the key, so surfaces with the same outer vertices but
            // different holes also count as repeats.
            if (!seenSurfaces.Add(hash)) return;

            // Delegate to the existing logic for surface processing
            TriangulateSurface(surface, worldVerts, getOrAddVertex, indices);
        }

        /// <summary>
        /// Triangulates a CityJSON surface (outer ring plus holes) with the native triangulator.
        /// Vertices are added through the getOrAddVertex delegate supplied by the caller.
        /// </summary>
        private static void TriangulateSurface(JToken surface, double[][] worldVerts, Func<int, int> getOrAddVertex, List<int> indices)
        {
            // Surfaces are arrays of rings: index 0 is the outer ring, later entries are holes;
            // all values are indices into worldVerts.
            if (surface == null || !surface.HasValues) return;
            var outer = surface[0];
            if (outer == null) return;

            var outerOrig = new List<int>();
            foreach (var token in outer) outerOrig.Add(token.Value<int>());

            // Rings with fewer than three vertices cannot form a triangle and are ignored.
            if (outerOrig.Count < 3) return;

            // Gather hole data
            var holeOrig = new List<int>();
            var holeCounts = new List<int>();
            // Holes with fewer than three vertices are appended and then removed again, so
            // holeOrig and holeCounts always describe the same hole rings in order.
            for (int h = 1; h < surface.Count(); h++)
            {
                var hole = surface[h];
                if (hole == null || !hole.HasValues) continue;
                int count = 0;
                foreach (var token in hole) { holeOrig.Add(token.Value<int>()); count++; }
                if (count >= 3) holeCounts.Add(count);
                else holeOrig.RemoveRange(holeOrig.Count - count, count);
            }

            // holeOrig holds every valid hole vertex back to back; holeCounts gives each hole's
            // length so they can be told apart.
            int n = outerOrig.Count;
            int totalHoles = holeCounts.Count;

            // Simple case: triangle with no holes
            if (n == 3 && totalHoles == 0)
            {
                // A plain triangle is added in its stored order without calling the native
                // triangulator.
                int s0 = getOrAddVertex(outerOrig[0]);
                int s1 = getOrAddVertex(outerOrig[1]);
                int s2 = getOrAddVertex(outerOrig[2]);
                indices.Add(s0); indices.Add(s1); indices.Add(s2);
                return;
            }

            // Recenter vertices around outer boundary centroid for better float precision
            double cx = 0, cy = 0, cz = 0;
            // The centroid is taken over lon, lat and height, and only from the outer ring; hole
            // vertices are shifted by the same offset.
            for (int i = 0; i < n; i++)
            {
                var wv = worldVerts[outerOrig[i]];
                cx += wv[0]; cy += wv[1]; cz += wv[2];
            }
            cx /= n; cy /= n; cz /= n;

            // Packed x, y, z per vertex as floats after subtracting the centroid, since full
            // coordinates lose precision when cast to float.
            var outerCoords = new float[n * 3];
            for (int i = 0; i < n; i++)
            {
                var wv = worldVerts[outerOrig[i]];
                outerCoords[i * 3 + 0] = (float)(wv[0] - cx);
                outerCoords[i * 3 + 1] = (float)(wv[1] - cy);
                outerCoords[i * 3 + 2] = (float)(wv[2] - cz);
            }

            float[]? holeCoords = null;
            int[]? hCounts = null;
            // With no holes, null arrays and a hole count of 0 are passed to the native call.
            if (totalHoles > 0)
            {
                holeCoords = new float[holeOrig.Count * 3];
                for (int i = 0; i < holeOrig.Count; i++)
                {
                    var wv = worldVerts[holeOrig[i]];
                    holeCoords[i * 3 + 0] = (float)(wv[0] - cx);
                    holeCoords[i * 3 + 1] = (float)(wv[1] - cy);
                    holeCoords[i * 3 + 2] = (float)(wv[2] - cz);
                }
                hCounts = holeCounts.ToArray();
            }

            // A ring of V vertices with H holes triangulates into V + 2H - 2 triangles, so this
            // bound leaves two spare; for a quad with no holes it allows 4 triangles in a 12-int
            // buffer, and two are used.
            int maxOutTris = n + holeOrig.Count + 2 * totalHoles;
            int[] triOut = new int[maxOutTris * 3];

            // The buffer length is passed in ints, so the native code knows how much it may write.
            int outTrisCount = NativeMethods.TriangulateSurface3D(
                outerCoords, n,
                holeCoords, hCounts, totalHoles,
                triOut, maxOutTris * 3);

            // Zero or a negative value from the native call means the surface adds nothing.
            if (outTrisCount <= 0) return;

            // Combined local vertex buffer: [outer..., holes...]
            var localVerts = new List<int>(outerOrig);
            // Native output indices refer to the outer ring first and then the holes in order,
            // matching the layout passed in, so this list maps them back to tile vertex indices.
            localVerts.AddRange(holeOrig);

            // Each of the first outTrisCount entries of triOut is one index appended to indices,
            // after mapping through localVerts and then getOrAddVertex.
            for (int i = 0; i < outTrisCount; i++)
            {
                indices.Add(getOrAddVertex(localVerts[triOut[i]]));
            }
        }

        /// <summary>Computes a tight axis-aligned bounding box from a flat vertex array.</summary>
        private static BoundingBox ComputeBBox(float[] verts)
        {
            // Starts inverted so the first vertex sets both corners; an empty array would return
            // this inverted box, but both callers only call it with at least three vertices.
            var box = new BoundingBox
            {
                Min = new Vector3f { X = float.MaxValue, Y = float.MaxValue, Z = float.MaxValue },
                Max = new Vector3f { X = float.MinValue, Y = float.MinValue, Z = float.MinValue }
            };
            // Trailing floats beyond a full triple are ignored by the integer division.
            int count = verts.Length / 3;
            for (int i = 0; i < count; i++)
            {
                float x = verts[i * 3], y = verts[i * 3 + 1], z = verts[i * 3 + 2];
                // Each update rebuilds the corner vector with one axis changed and the other two
                // copied unchanged.
                if (x < box.Min.X) box.Min = new Vector3f { X = x, Y = box.Min.Y, Z = box.Min.Z };
                if (y < box.Min.Y) box.Min = new Vector3f { X = box.Min.X, Y = y, Z = box.Min.Z };
                if (z < box.Min.Z) box.Min = new Vector3f { X = box.Min.X, Y = box.Min.Y, Z = z };
                if (x > box.Max.X) box.Max = new Vector3f { X = x, Y = box.Max.Y, Z = box.Max.Z };
                if (y > box.Max.Y) box.Max = new Vector3f { X = box.Max.X, Y = y, Z = box.Max.Z };
                if (z > box.Max.Z) box.Max = new Vector3f { X = box.Max.X, Y = box.Max.Y, Z = z };
            }
            return box;
        }

        /// <summary>Converts RD New (EPSG:28992) to WGS84 using a pre-built cached transform.</summary>
        private static void RdNewToWgs84(double easting, double northing, out double lon, out double lat)
        {
            // ProjNet takes and returns arrays ordered (x, y): easting and northing in, longitude
            // and latitude out.
            var result = _rdNewToWgs84.Value.MathTransform.Transform(new[] { easting, northing });
            lon = result[0];
            lat = result[1];
        }

        /// <summary>Converts WGS84 to RD New (EPSG:28992) using a pre-built cached transform.</summary>
        private static void Wgs84ToRdNew(double lon, double lat, out double easting, out double northing)
        {
            // The inverse of the shared transform is obtained again on each call; only the forward
            // transform is cached.
            var inverse = _rdNewToWgs84.Value.MathTransform.Inverse();
            var result = inverse.Transform(new[] { lon, lat });
            easting = result[0];
            northing = result[1];
        }
    }
}
