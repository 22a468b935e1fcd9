/*
 * Downloads the 3D building tiles around a point from a 3D Tiles tileset and places them in the
 * model. The bounding box around the point selects overlapping root children, and sub-tileset JSON
 * files are expanded one level into GLB leaf tiles. Lower-level tiles are dropped when
 * higher-level tiles fully cover their share of the box. Each GLB is fetched through a disk cache,
 * parsed, and mapped by a matrix from its centre into model coordinates. All tile meshes are
 * merged, welded and split into connected pieces, which go to the caller in a single batch.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using Newtonsoft.Json.Linq;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Downloads LOD2 3D building models from Germany's official basemap.de service.
/// </summary>
public class GermanyBuildingProvider : IBuildingProvider
{
    /// <summary>
    /// Root tileset of the service; the relative URIs of its children are resolved against this
    /// URL's directory.
    /// </summary>
    private const string RootTilesetUrl =
        "https://sgx.geodatenzentrum.de/gdz_basemapde_3d_gebaeude/lod2_4978_dgm5.json";

    /// <summary>
    /// Total number of HTTP attempts per request, counting the first one, not extra retries.
    /// </summary>
    private const int MaxRetries = 3;
    /// <summary>
    /// Both the sub-tileset phase and the GLB download phase use this limit, each through its own
    /// semaphore.
    /// </summary>
    private const int MaxConcurrentDownloads = 8;

    /// <summary>
    /// One downloadable GLB tile: its resolved URL, its centre (radians, plus the mean of the
    /// region's two heights in metres) and the level parsed from its file name, or -1. It also
    /// holds its bounds in degrees, which are NaN or collapse to a point when the tileset gives no
    /// region.
    /// </summary>
    internal readonly struct TileRef
    {
        public readonly string Url;
        public readonly double LatRad, LonRad, AltM;
        public readonly int Level;
        public readonly double MinLat, MinLon, MaxLat, MaxLon;

        public TileRef(string url, double latRad, double lonRad, double altM, int level,
            double minLat, double minLon, double maxLat, double maxLon)
        {
            Url = url; LatRad = latRad; LonRad = lonRad; AltM = altM; Level = level;
            MinLat = minLat; MinLon = minLon; MaxLat = maxLat; MaxLon = maxLon;
        }
    }

    /// <summary>
    /// Runs discovery, coverage culling, download and merging in that order. It awaits all tasks of
    /// each phase before starting the next, and it reports through `onBatchReady` at most once, and
    /// only if some tile parsed.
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
        // Treats a degree of latitude as about 111,111 m and scales longitude by cos(lat). At lat
        // 52 with a 500 m radius, that gives ±0.0045° latitude and ±0.0073° longitude.
        double radLat = radiusMeters / 111111.0;
        double radLonDeg = radiusMeters / (111111.0 * Math.Cos(lat * Math.PI / 180.0));
        double minLon = lon - radLonDeg, maxLon = lon + radLonDeg;
        double minLat = lat - radLat, maxLat = lat + radLat;

        // One client serves every request in all phases and is disposed when the method returns.
        using var client = CreateClient();

        // The root JSON is cached on disk like every other download, so repeat runs read it from
        // `cacheDir`.
        string? rootJson = await FetchTilesetJson(client, RootTilesetUrl, cacheDir, "de_root", ct);
        if (string.IsNullOrEmpty(rootJson)) { logger?.Invoke("Germany buildings: failed to fetch root tileset"); return; }

        var rootToken = JObject.Parse(rootJson)["root"];
        if (rootToken is null) return;

        // Parse the root tileset's own transform matrix (critical for accurate placement)
        double[]? rootTransform = null;
        // Only elements 12 to 14 of this array are read later, by `BuildTransformMatrix`.
        var rootTf = rootToken["transform"];
        if (rootTf is not null)
        {
            rootTransform = new double[16];
            int ti = 0;
            foreach (var v in rootTf) rootTransform[ti++] = (double)v;
        }

        var tileRefs = new List<TileRef>();
        var subTilesets = new List<(string url, double latRad, double lonRad, double altM)>();
        var children = rootToken["children"];
        if (children is null) return;

        // Each child's region is [west, south, east, north, minHeight, maxHeight], with angles in
        // radians.
        foreach (var child in children)
        {
            var region = child["boundingVolume"]?["region"];
            if (region is null) continue;

            double west = (double)region[0] * 180.0 / Math.PI;
            double south = (double)region[1] * 180.0 / Math.PI;
            double east = (double)region[2] * 180.0 / Math.PI;
            double north = (double)region[3] * 180.0 / Math.PI;

            // A child is skipped only if it lies entirely outside the box, so tiles that touch or
            // overlap the box's edge are kept.
            if (east < minLon || west > maxLon || north < minLat || south > maxLat) continue;

            var content = child["content"];
            if (content is null) continue;
            // Both `uri` and `url` are accepted as the content key, and `uri` takes precedence.
            string? uri = (string?)content["uri"] ?? (string?)content["url"];
            if (string.IsNullOrEmpty(uri)) continue;

            // The centre is the mean of the region's bounds, and it becomes the pivot of the
            // tile's placement matrix.
            double latRad = ((double)region[1] + (double)region[3]) / 2.0;
            double lonRad = ((double)region[0] + (double)region[2]) / 2.0;
            double altM = ((double)region[4] + (double)region[5]) / 2.0;

            string resolved = ResolveUrl(RootTilesetUrl, uri);

            // Children with content other than .glb or .json are dropped silently.
            if (uri.EndsWith(".glb", StringComparison.OrdinalIgnoreCase))
            {
                tileRefs.Add(new TileRef(resolved, latRad, lonRad, altM,
                    TryGetTileLevel(uri), south, west, north, east));
            }
            else if (uri.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                subTilesets.Add((resolved, latRad, lonRad, altM));
        }

        logger?.Invoke($"Germany: {tileRefs.Count} leaf tiles, {subTilesets.Count} sub-tilesets to expand");

        // Only the children listed in each sub-tileset are read, and they are added only if they
        // point to a .glb. Deeper .json references are not followed.
        if (subTilesets.Count > 0)
        {
            using var subSemaphore = new SemaphoreSlim(MaxConcurrentDownloads);
            await Task.WhenAll(subTilesets.Select(async sub =>
            {
                // The wait stays outside the try block, so `Release` in the finally block runs
                // only after the semaphore was acquired.
                await subSemaphore.WaitAsync(ct);
                try
                {
                    ct.ThrowIfCancellationRequested();
                    string? subJson = await FetchTilesetJson(client, sub.url, cacheDir, "de_sub", ct);
                    if (string.IsNullOrEmpty(subJson)) return;

                    var subRoot = JObject.Parse(subJson)["root"];
                    if (subRoot is null) return;

                    var children = subRoot["children"];
                    if (children is null) return;

                    foreach (var child in children)
                    {
                        var bv = child["boundingVolume"]?["region"];
                        // NaN marks a child without a region. Such a child is not culled, and
                        // `HasBounds` later rejects its point-sized bounds, so coverage culling
                        // always keeps it.
                        double subMinLat = double.NaN, subMinLon = double.NaN,
                               subMaxLat = double.NaN, subMaxLon = double.NaN;
                        if (bv is not null)
                        {
                            subMinLon = (double)bv[0] * 180.0 / Math.PI;
                            subMinLat = (double)bv[1] * 180.0 / Math.PI;
                            subMaxLon = (double)bv[2] * 180.0 / Math.PI;
                            subMaxLat = (double)bv[3] * 180.0 / Math.PI;
                            if (subMaxLon < minLon || subMinLon > maxLon ||
                                subMaxLat < minLat || subMinLat > maxLat) continue;
                        }

                        var content = child["content"];
                        if (content is null) continue;
                        string? uri = (string?)content["uri"] ?? (string?)content["url"];
                        if (string.IsNullOrEmpty(uri) || !uri.EndsWith(".glb", StringComparison.OrdinalIgnoreCase)) continue;

                        // A child without a region inherits the centre of its sub-tileset entry.
                        double childLatRad = bv is not null ?
                            ((double)bv[1] + (double)bv[3]) / 2.0 : sub.latRad;
                        double childLonRad = bv is not null ?
                            ((double)bv[0] + (double)bv[2]) / 2.0 : sub.lonRad;
                        double childAltM = bv is not null ?
                            ((double)bv[4] + (double)bv[5]) / 2.0 : sub.altM;
                        string resolved = ResolveUrl(sub.url, uri);
                        // `tileRefs` is a plain List shared by every sub-tileset task, so each add
                        // is guarded by a lock.
                        lock (tileRefs)
                            tileRefs.Add(new TileRef(resolved, childLatRad, childLonRad, childAltM,
                                TryGetTileLevel(uri),
                                bv is not null ? subMinLat : childLatRad * 180.0 / Math.PI,
                                bv is not null ? subMinLon : childLonRad * 180.0 / Math.PI,
                                bv is not null ? subMaxLat : childLatRad * 180.0 / Math.PI,
                                bv is not null ? subMaxLon : childLonRad * 180.0 / Math.PI));
                    }
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { logger?.Invoke($"Germany sub-tileset error: {ex.Message}"); }
                finally { subSemaphore.Release(); }
            }));
        }

        int beforeCoverageCull = tileRefs.Count;
        // This pass runs only after the sub-tileset tasks have finished, because coverage compares
        // levels across every collected tile.
        tileRefs = KeepHighestAvailableTilesForArea(tileRefs, minLat, minLon, maxLat, maxLon).ToList();
        int coveredTiles = beforeCoverageCull - tileRefs.Count;
        if (coveredTiles > 0)
            logger?.Invoke($"Germany: skipped {coveredTiles} covered lower-detail tiles");

        logger?.Invoke($"Germany: {tileRefs.Count} total GLB tiles to download");

        int processed = 0;
        int total = tileRefs.Count;
        var tileMeshes = new ConcurrentBag<CoreMesh>();

        // Each tile runs in its own task, and at most eight of them download or parse at once.
        using var semaphore = new SemaphoreSlim(MaxConcurrentDownloads);
        await Task.WhenAll(tileRefs.Select(async tile =>
        {
            await semaphore.WaitAsync(ct);
            try
            {
                ct.ThrowIfCancellationRequested();
                byte[]? glbData = await FetchGlbData(client, tile.Url, cacheDir, ct);
                // A GLB header alone is 12 bytes, so anything shorter cannot contain a mesh.
                if (glbData is null || glbData.Length < 12) return;

                var mesh = CoreMesh.ParseGlb(glbData);
                if (mesh is null || mesh.VertexCount == 0) return;

                // Each tile gets its own matrix, because the local frame depends on the tile's
                // centre.
                double[] transform = BuildTransformMatrix(rootTransform,
                    tile.LatRad, tile.LonRad, tile.AltM, transformer, metersToDoc);
                mesh.Transform(transform);
                tileMeshes.Add(mesh);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { logger?.Invoke($"Germany tile error: {ex.Message}"); }
            finally
            {
                // This runs for every tile, including failed or empty ones, so `processed` counts
                // attempts. Each value from 1 to total is reported once, possibly from several
                // threads.
                int p = Interlocked.Increment(ref processed);
                onProgress?.Invoke(p, total);
                semaphore.Release();
            }
        }));

        // Merge all tiles into one mesh, then split by connectivity
        var allMeshes = tileMeshes.ToList();
        // The order of a ConcurrentBag is not fixed, so any tile can become the base mesh that the
        // others are appended to.
        if (allMeshes.Count > 0)
        {
            var merged = allMeshes[0];
            for (int mi = 1; mi < allMeshes.Count; mi++)
            {
                merged.Append(allMeshes[mi]);
                // After its geometry has been appended, each tile mesh is disposed, and only
                // `merged` survives.
                allMeshes[mi].Dispose();
            }
            logger?.Invoke($"Germany: merged {allMeshes.Count} tiles ({merged.VertexCount} verts, {merged.TriangleCount} faces)");
            // Welding runs after the transform, so its 0.01 tolerance is in document units.
            // Vertices shared by tiles are joined before the split.
            merged.WeldVertices(0.01f);
            // Splitting by connectivity turns the merged soup into separate pieces, ideally one
            // per building. A minimum face count of 0 keeps even tiny pieces.
            var individual = merged.SplitByConnectedComponents(minFaceCount: 0);
            if (individual is not null && individual.Count > 0)
            {
                merged.Dispose();
                logger?.Invoke($"Germany: split into {individual.Count} buildings");
                onBatchReady?.Invoke(individual);
            }
            else
            {
                // If the split yields nothing, the whole merged mesh is delivered as one item and
                // is not disposed.
                onBatchReady?.Invoke(new List<CoreMesh> { merged });
            }
        }

        logger?.Invoke($"Germany Import Complete. Processed {processed}/{total} tiles.");
    }

    /// <summary>
    /// Keeps a tile if its level is unknown, if it has no usable bounds, or if tiles with a larger
    /// level number do not fully cover its part of the query box. Example: a level 1 tile over lon
    /// 10–11 with a query of lon 10.2–10.4 is dropped when level 2 tiles cover lon 10.0–10.3 and
    /// 10.3–10.5.
    /// </summary>
    internal static IReadOnlyList<TileRef> KeepHighestAvailableTilesForArea(
        IReadOnlyList<TileRef> tiles,
        double minLat, double minLon, double maxLat, double maxLon)
    {
        // Null becomes an empty array, and a single tile needs no comparison.
        if (tiles is null || tiles.Count <= 1)
            return tiles ?? Array.Empty<TileRef>();

        var query = new TileArea(minLat, minLon, maxLat, maxLon);
        var kept = new List<TileRef>(tiles.Count);
        foreach (var tile in tiles)
        {
            // The cheap checks come first, so the quadratic coverage test runs only for tiles that
            // have a level and bounds.
            if (tile.Level < 0 || !HasBounds(tile) || !IsCoveredByHigherDetail(tile, tiles, query))
                kept.Add(tile);
        }

        return kept;
    }

    /// <summary>
    /// Clips the tile to the query box, then removes each higher-level tile's clipped rectangle
    /// from what remains. The tile counts as covered once nothing is left.
    /// </summary>
    private static bool IsCoveredByHigherDetail(TileRef tile, IReadOnlyList<TileRef> tiles, TileArea query)
    {
        // A tile with no area inside the query box returns false, so the caller keeps it.
        if (!TileArea.FromTile(tile).TryIntersect(query, out var area))
            return false;

        var remaining = new List<TileArea> { area };
        foreach (var candidate in tiles)
        {
            // Only strictly larger levels can cover a tile. Unknown levels (-1) never qualify,
            // because any tile that reaches this test has a level of 0 or more.
            if (candidate.Level <= tile.Level || !HasBounds(candidate))
                continue;

            if (!TileArea.FromTile(candidate).TryIntersect(query, out var cover))
                continue;

            Subtract(remaining, cover);
            if (remaining.Count == 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Replaces each rectangle that `cover` overlaps with up to four pieces that lie outside it.
    /// Example: area lat 0–10, lon 0–10 and cover lat 2–5, lon 3–6 give lon 0–3 and lon 6–10 at
    /// full height, plus lat 0–2 and lat 5–10 between lon 3 and 6.
    /// </summary>
    private static void Subtract(List<TileArea> areas, TileArea cover)
    {
        // The loop runs backwards, so removing index i does not shift the entries still to visit.
        // Pieces appended at the end are never revisited against this cover.
        for (int i = areas.Count - 1; i >= 0; i--)
        {
            var area = areas[i];
            if (!area.TryIntersect(cover, out var intersection))
                continue;

            areas.RemoveAt(i);
            AddArea(areas, area.MinLat, area.MinLon, area.MaxLat, intersection.MinLon);
            AddArea(areas, area.MinLat, intersection.MaxLon, area.MaxLat, area.MaxLon);
            AddArea(areas, area.MinLat, intersection.MinLon, intersection.MinLat, intersection.MaxLon);
            AddArea(areas, intersection.MaxLat, intersection.MinLon, area.MaxLat, intersection.MaxLon);
        }
    }

    /// <summary>
    /// Drops empty or inverted pieces, for example the left strip when the cover reaches the area's
    /// west edge.
    /// </summary>
    private static void AddArea(List<TileArea> areas, double minLat, double minLon, double maxLat, double maxLon)
    {
        var area = new TileArea(minLat, minLon, maxLat, maxLon);
        if (area.HasArea)
            areas.Add(area);
    }

    /// <summary>
    /// Finite bounds with a positive span are required. The point bounds from a child without a
    /// region therefore fail this check.
    /// </summary>
    private static bool HasBounds(TileRef tile)
    {
        return double.IsFinite(tile.MinLat) && double.IsFinite(tile.MinLon) &&
               double.IsFinite(tile.MaxLat) && double.IsFinite(tile.MaxLon) &&
               tile.MaxLat > tile.MinLat && tile.MaxLon > tile.MinLon;
    }

    /// <summary>
    /// Takes the file-name prefix before the first underscore as the level, so "14_8723_5012.glb"
    /// gives 14. Returns -1 when there is no underscore, when it is the first character, or when
    /// the prefix is not an integer.
    /// </summary>
    private static int TryGetTileLevel(string uri)
    {
        string fileName = Path.GetFileNameWithoutExtension(uri);
        int end = fileName.IndexOf('_');
        return end > 0 && int.TryParse(fileName.AsSpan(0, end), NumberStyles.Integer, CultureInfo.InvariantCulture, out int level)
            ? level
            : -1;
    }

    /// <summary>
    /// Latitude/longitude rectangle in degrees, used only for the coverage arithmetic.
    /// </summary>
    private readonly struct TileArea
    {
        /// <summary>
        /// Spans at or below this size count as empty, so floating-point slivers left by the
        /// subtraction are discarded.
        /// </summary>
        private const double Epsilon = 0.000000000001;
        public readonly double MinLat;
        public readonly double MinLon;
        public readonly double MaxLat;
        public readonly double MaxLon;

        public TileArea(double minLat, double minLon, double maxLat, double maxLon)
        {
            MinLat = minLat;
            MinLon = minLon;
            MaxLat = maxLat;
            MaxLon = maxLon;
        }

        public bool HasArea => MaxLat - MinLat > Epsilon && MaxLon - MinLon > Epsilon;

        public static TileArea FromTile(TileRef tile) =>
            new(tile.MinLat, tile.MinLon, tile.MaxLat, tile.MaxLon);

        /// <summary>
        /// Disjoint or edge-touching rectangles produce a zero or negative span here, so the method
        /// reports false.
        /// </summary>
        public bool TryIntersect(TileArea other, out TileArea intersection)
        {
            intersection = new TileArea(
                Math.Max(MinLat, other.MinLat),
                Math.Max(MinLon, other.MinLon),
                Math.Min(MaxLat, other.MaxLat),
                Math.Min(MaxLon, other.MaxLon));
            return intersection.HasArea;
        }
    }

    // --- HTTP helpers ---

    private static HttpClient CreateClient()
    {
        // Requests that take longer than 60 seconds throw, and the retry loops treat that like any
        // other failure.
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        c.DefaultRequestHeaders.Add("User-Agent", "syrarix/1.0");
        return c;
    }

    /// <summary>
    /// Cache-first fetch of JSON text, with at most three network attempts.
    /// </summary>
    private static async Task<string?> FetchTilesetJson(
        HttpClient client, string url, string cacheDir, string cachePrefix, CancellationToken ct)
    {
        // The file name is the lowercase hex MD5 of the URL, so the same URL always maps to the
        // same cache file.
        string cacheKey = Convert.ToHexString(
            System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
        string cachePath = Path.Combine(cacheDir, $"{cachePrefix}_{cacheKey}.json");

        // A zero-length cache file is deleted and fetched again instead of being returned as empty
        // JSON.
        if (File.Exists(cachePath))
        {
            var fi = new FileInfo(cachePath);
            if (fi.Length > 0) return await File.ReadAllTextAsync(cachePath, ct);
            fi.Delete();
        }

        // Delays between attempts are 1 s and then 2 s, and the third failure returns null.
        for (int attempt = 0; attempt < MaxRetries; attempt++)
        {
            try
            {
                var response = await client.GetAsync(url, ct);
                if (!response.IsSuccessStatusCode)
                {
                    // Cancellation during a delay throws, and the outer catch rethrows it.
                    if (attempt < MaxRetries - 1) { await Task.Delay(1000 * (attempt + 1), ct); continue; }
                    return null;
                }
                string json = await response.Content.ReadAsStringAsync(ct);
                Directory.CreateDirectory(cacheDir);
                await File.WriteAllTextAsync(cachePath, json, ct);
                return json;
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                // The filter that rethrows `OperationCanceledException` comes first, so only other
                // errors reach this retry path.
                if (attempt < MaxRetries - 1) await Task.Delay(1000 * (attempt + 1), ct);
                else return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Same cache and retry scheme as the JSON fetch, but the file name uses the `de_glb_` prefix
    /// and the delays are shorter.
    /// </summary>
    private static async Task<byte[]?> FetchGlbData(
        HttpClient client, string url, string cacheDir, CancellationToken ct)
    {
        string cacheKey = Convert.ToHexString(
            System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
        string cachePath = Path.Combine(cacheDir, $"de_glb_{cacheKey}.glb");

        if (File.Exists(cachePath))
        {
            var fi = new FileInfo(cachePath);
            // A cached file of 12 bytes or less is treated as corrupt, then deleted and fetched
            // again.
            if (fi.Length > 12) return await File.ReadAllBytesAsync(cachePath, ct);
            fi.Delete();
        }

        for (int attempt = 0; attempt < MaxRetries; attempt++)
        {
            try
            {
                var response = await client.GetAsync(url, ct);
                // A 404 gives up at once, because retrying a missing tile cannot succeed.
                if (response.StatusCode == HttpStatusCode.NotFound) return null;
                if (!response.IsSuccessStatusCode)
                {
                    if (attempt < MaxRetries - 1) { await Task.Delay(500 * (attempt + 1), ct); continue; }
                    return null;
                }
                byte[] data = await response.Content.ReadAsByteArrayAsync(ct);
                Directory.CreateDirectory(cacheDir);
                await File.WriteAllBytesAsync(cachePath, data, ct);
                return data;
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                // After an exception the delay is a fixed 500 ms, unlike the growing delay after a
                // bad status.
                if (attempt < MaxRetries - 1) await Task.Delay(500, ct);
                else return null;
            }
        }
        return null;
    }

    // --- Transform logic ---

    private static double[] BuildTransformMatrix(
        double[]? rootTransform,
        double tileLatRad, double tileLonRad, double tileAltM,
        CoordinateTransformer transformer, double metersToDoc)
    {
        // Builds a matrix whose 3x3 part is the Jacobian from ECEF metres to (model X, model Y,
        // ellipsoidal height) at the tile centre. It estimates this by stepping 1 m along each
        // ECEF axis.
        double tileLat = tileLatRad * 180.0 / Math.PI;
        double tileLon = tileLonRad * 180.0 / Math.PI;
        // ECEF position of the tile centre, which serves as the pivot that vertex positions are
        // taken relative to.
        var (cx, cy, cz) = GeodeticToEcef(tileLat, tileLon, tileAltM);

        // The transformer receives longitude as X and latitude as Y, with height 0. Height is
        // handled separately in the third row.
        var origin = transformer.WorldToModel(new Vector3d(tileLon, tileLat, 0));

        // Moving the centre 1 m along ECEF X shows how model X, model Y and height change per
        // metre in that direction.
        var (latE, lonE, altE) = EcefToGeodetic(cx + 1.0, cy, cz);
        var xAxis = transformer.WorldToModel(new Vector3d(lonE, latE, 0));

        var (latN, lonN, altN) = EcefToGeodetic(cx, cy + 1.0, cz);
        var yAxis = transformer.WorldToModel(new Vector3d(lonN, latN, 0));

        var (latU, lonU, altU) = EcefToGeodetic(cx, cy, cz + 1.0);
        var zAxis = transformer.WorldToModel(new Vector3d(lonU, latU, 0));

        // Dividing by the 1 m step makes each entry a rate per metre.
        double m00 = (xAxis.X - origin.X) / 1.0;
        double m01 = (yAxis.X - origin.X) / 1.0;
        double m02 = (zAxis.X - origin.X) / 1.0;
        double m10 = (xAxis.Y - origin.Y) / 1.0;
        double m11 = (yAxis.Y - origin.Y) / 1.0;
        double m12 = (zAxis.Y - origin.Y) / 1.0;
        double m20 = (altE - tileAltM) / 1.0;
        double m21 = (altN - tileAltM) / 1.0;
        double m22 = (altU - tileAltM) / 1.0;

        // Incorporate root tileset's transform
        double rootTx = (rootTransform is not null ? rootTransform[12] : 0) - cx;
        double rootTy = (rootTransform is not null ? rootTransform[13] : 0) - cy;
        double rootTz = (rootTransform is not null ? rootTransform[14] : 0) - cz;

        // The translation maps the root transform's translation, taken relative to the tile
        // centre, through the Jacobian. It then adds the centre's model position and height.
        double tx = m00 * rootTx + m01 * rootTy + m02 * rootTz + origin.X;
        double ty = m10 * rootTx + m11 * rootTy + m12 * rootTz + origin.Y;
        double tz = m20 * rootTx + m21 * rootTy + m22 * rootTz + tileAltM;

        double s = metersToDoc;
        // The matrix is laid out row by row with the translation in the fourth column. Its columns
        // are reordered as (X, Z, -Y), so a vertex (x, y, z) is treated as ECEF (x, -z, y), which
        // converts y-up glTF data to z-up. Every row is scaled from metres to document units.
        return new double[]
        {
            m00 * s, m02 * s, -m01 * s, tx * s,
            m10 * s, m12 * s, -m11 * s, ty * s,
            m20 * s, m22 * s, -m21 * s, tz * s,
            0,       0,        0,        1
        };
    }

    /// <summary>
    /// Standard WGS84 conversion: the semi-major axis is 6378137 m, `e2` is the first eccentricity
    /// squared, and `n` is the prime-vertical radius at this latitude.
    /// </summary>
    private static (double x, double y, double z) GeodeticToEcef(double latDeg, double lonDeg, double altM)
    {
        const double e2 = 0.0066943799901413165;
        double latRad = latDeg * Math.PI / 180.0;
        double lonRad = lonDeg * Math.PI / 180.0;
        double sinLat = Math.Sin(latRad), cosLat = Math.Cos(latRad);
        double n = 6378137.0 / Math.Sqrt(1.0 - e2 * sinLat * sinLat);
        return ((n + altM) * cosLat * Math.Cos(lonRad),
                (n + altM) * cosLat * Math.Sin(lonRad),
                (n * (1.0 - e2) + altM) * sinLat);
    }

    /// <summary>
    /// Closed-form, single-step inverse of `GeodeticToEcef` on WGS84. `eS2` is the second
    /// eccentricity squared and `b` is the semi-minor axis.
    /// </summary>
    private static (double lat, double lon, double alt) EcefToGeodetic(double x, double y, double z)
    {
        const double f = 1.0 / 298.257223563;
        const double e2Sq = f * (2.0 - f);
        const double eS2 = 0.006739496756586903;
        const double b = 6356752.3142;
        double p = Math.Sqrt(x * x + y * y);
        // On the polar axis longitude is undefined, so the method returns ±90° latitude, 0
        // longitude and height above the pole.
        if (Math.Abs(p) < 1e-10) return (z > 0 ? 90.0 : -90.0, 0, Math.Abs(z) - b);
        double lon = Math.Atan2(y, x);
        // `beta` is the parametric latitude, and correcting it with cubic terms gives geodetic
        // latitude without iteration.
        double beta = Math.Atan2(z * 6378137.0, p * b);
        double lat = Math.Atan2(
            z + eS2 * b * Math.Pow(Math.Sin(beta), 3),
            p - e2Sq * 6378137.0 * Math.Pow(Math.Cos(beta), 3));
        double N = 6378137.0 / Math.Sqrt(1.0 - e2Sq * Math.Sin(lat) * Math.Sin(lat));
        // Height is the distance along the normal minus the prime-vertical radius at the computed
        // latitude.
        return (lat * 180.0 / Math.PI, lon * 180.0 / Math.PI, p / Math.Cos(lat) - N);
    }

    /// <summary>
    /// Keeps the base up to and including its last '/' and appends the relative URI. For example, a
    /// base ending "/a/root.json" with "t/1.glb" gives ".../a/t/1.glb".
    /// </summary>
    private static string ResolveUrl(string baseUrl, string relativeUri)
    {
        int lastSlash = baseUrl.LastIndexOf('/');
        return (lastSlash >= 0 ? baseUrl[..(lastSlash + 1)] : baseUrl) + relativeUri;
    }

    /// <summary>
    /// Static coverage metadata: building data for country code DE, with priority 100.
    /// </summary>
    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "de-basemap",
        DisplayName = "Germany LOD2 Buildings",
        Categories = GisDataCategory.Buildings,
        Priority = 100,
        CountryCodes = new[] { "DE" },
    };
}
