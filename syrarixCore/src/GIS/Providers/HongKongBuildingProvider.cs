/*
 * Imports Hong Kong LandsD 3D Tiles buildings around a point as meshes in CAD model space.
 * StreamBuildingsAsync turns the radius into a lat/lon box. It walks the root tileset.json and any
 * nested tilesets through CollectTilesAsync and TraverseNode, culling nodes by their region or box
 * volumes and gathering B3DM URLs with their accumulated node transforms. Each tile is then
 * downloaded or read from a disk cache under a concurrency limit, parsed, and split into separate
 * meshes. The pieces are moved into model space by a matrix from BuildTransformMatrix, which
 * linearises the ECEF-to-model mapping at the tile's anchor. Sibling nodes are walked
 * concurrently, so they share a visited set and a result list guarded by locks.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using Newtonsoft.Json.Linq;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Hong Kong 3D model data (LandsD / 香港地政總署): nationwide LOD1/LOD2 building tilesets.
/// Tiles are B3DM; BIM real-estate units use the same 3DTiles carriers inside <c>3dbim</c>.
/// Manual source ref: https://portal.csdi.gov.hk/geoportal/#metadataInfoPanel/HKSAR_DS_289/en/
/// </summary>
public class HongKongBuildingProvider : IBuildingProvider
{
    /// <summary>
    /// One static client is shared by every instance and call, so connections are reused across
    /// tile and tileset requests.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// Used when SYRARIX_HK_LANDSD_API_KEY is unset or blank. A set value is trimmed before use.
    /// </summary>
    public const string DefaultApiKey = "YOUR_LANDSD_API_KEY";

    /// <summary>
    /// Used both as the number of whole-traversal attempts and as the number of download attempts
    /// per tile.
    /// </summary>
    private const int MaxRetries = 3;
    /// <summary>
    /// Tile downloads and tileset JSON fetches are limited by separate semaphores, so slow tiles
    /// never block traversal slots.
    /// </summary>
    private const int MaxConcurrentDownloads = 8;
    private const int MaxConcurrentTilesetFetches = 8;

    /// <summary>LandsD official key; falls back to the default key when unset.</summary>
    internal static string ResolveApiKey()
    {
        // Read on every StreamBuildingsAsync call, so a changed variable takes effect on the next
        // import.
        string env = Environment.GetEnvironmentVariable("SYRARIX_HK_LANDSD_API_KEY");
        if (!string.IsNullOrWhiteSpace(env))
            return env.Trim();
        return DefaultApiKey;
    }

    internal const string RootTilesetUrlFormat =
        "https://data.map.gov.hk/api/3d-data/3dsd/WGS84/building/tileset.json?key={0}";

    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "hk-landsd",
        DisplayName = "Hong Kong LandsD LOD2 Buildings",
        Categories = GisDataCategory.Buildings,
        Priority = 100,
        CountryCodes = new[] { "HK" },
        BoundingBox = new BoundingBoxGeo(22.13, 113.82, 22.57, 114.44)
    };

    public async Task StreamBuildingsAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc, string cacheDir,
        Action<List<CoreMesh>> onBatchReady, Action<string>? logger = null,
        Action<int, int>? onProgress = null, CancellationToken ct = default)
    {
        // Uses 111111 m per degree of latitude; a degree of longitude shrinks by cos(lat).
        // Example: 500 m at lat 22.3 gives latDelta ≈ 0.0045° and lonDelta ≈ 0.0045 / 0.925 ≈
        // 0.0049°.
        double latDelta = radiusMeters / 111111.0;
        double cosLat = Math.Cos(lat * Math.PI / 180.0);
        double lonDelta = radiusMeters / (111111.0 * cosLat);

        double minLon = lon - lonDelta, maxLon = lon + lonDelta;
        double minLat = lat - latDelta, maxLat = lat + latDelta;

        string apiKey = ResolveApiKey();
        string rootUrl = string.Format(CultureInfo.InvariantCulture, RootTilesetUrlFormat, apiKey);

        List<(string Url, double[] Transform)> tileUrls = new();
        HashSet<string> visited = new(StringComparer.Ordinal);
        using SemaphoreSlim tilesetGate = new(MaxConcurrentTilesetFetches);

        // Up to MaxRetries full traversals, one second apart, stopping at the first one that finds
        // tiles. The list and visited set are cleared first, so an earlier partial pass leaves no
        // duplicates. The last attempt breaks even when it finds nothing, leaving total at zero.
        for (int attempt = 1; attempt <= MaxRetries; attempt++)
        {
            tileUrls.Clear();
            visited.Clear();
            await CollectTilesAsync(rootUrl, null, minLat, minLon, maxLat, maxLon, tileUrls, visited, tilesetGate, logger, ct);
            if (tileUrls.Count > 0 || attempt == MaxRetries)
                break;

            logger?.Invoke($"Hong Kong buildings: traversal found 0 tiles, retrying ({attempt}/{MaxRetries})...");
            await Task.Delay(1000, ct);
        }

        logger?.Invoke($"Hong Kong: found {tileUrls.Count} B3DM tiles");

        int processed = 0;
        int total = tileUrls.Count;
        using SemaphoreSlim semaphore = new(MaxConcurrentDownloads);

        // Every tile gets its own task, but the semaphore lets at most MaxConcurrentDownloads run
        // the body at once. onBatchReady and onProgress may therefore be called from several
        // threads concurrently.
        await Task.WhenAll(tileUrls.Select(async tile =>
        {
            // A cancellation while waiting here throws before the try. That task then skips the
            // progress count and the release, and Task.WhenAll ends with
            // OperationCanceledException.
            await semaphore.WaitAsync(ct);
            try
            {
                ct.ThrowIfCancellationRequested();
                byte[]? data = await FetchTileData(tile.Url, cacheDir, ct);
                // 28 bytes is the fixed B3DM header size, so anything shorter cannot hold a tile;
                // it is skipped but still counted as processed.
                if (data == null || data.Length < 28) return;

                CoreMesh? baked = CoreMesh.ParseB3dm(data);
                if (baked == null || baked.VertexCount == 0) return;

                // B3DM / 3D Tiles glTF are +Y-up.
                double[] matrix = BuildTransformMatrix(
                    tile.Transform, baked.RtcCenter, transformer, metersToDoc,
                    baked.RtcCenter.HasValue ? null : GltfAnchor(baked));

                // The matrix comes from the whole tile before splitting, so every piece shares one
                // anchor and keeps its position relative to its neighbours.
                List<CoreMesh>? separated = baked.SplitByBatchId();
                // A null or one-piece batch split is disposed and the tile is split by connected
                // components instead.
                if (separated == null || separated.Count <= 1)
                {
                    DisposeMeshes(separated);
                    // No BATCH_ID (or single-batch) tiles: split by connected component so each
                    // building still becomes its own mesh.
                    separated = baked.SplitByConnectedComponents(4);
                }

                // Once pieces exist, the source mesh is no longer needed and is disposed. If both
                // splits produced nothing, the unsplit mesh is sent as a single-item batch.
                if (separated != null && separated.Count > 0)
                {
                    baked.Dispose();
                }
                else
                {
                    separated = new List<CoreMesh> { baked };
                }

                // Each piece is transformed in place before it is handed over.
                foreach (CoreMesh b in separated)
                    b.Transform(matrix);

                onBatchReady?.Invoke(separated);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // A failure in one tile is logged and does not stop the other tiles.
                logger?.Invoke($"Hong Kong tile error: {ex.Message}");
            }
            finally
            {
                // This runs for successes, skips and errors alike, so the last progress call
                // reaches total unless a wait was cancelled.
                int current = Interlocked.Increment(ref processed);
                onProgress?.Invoke(current, total);
                semaphore.Release();
            }
        }));

        logger?.Invoke($"Hong Kong Import Complete. Processed {processed} tiles.");
    }

    // ─── tileset.json traversal ───────────────────────────────────────────────

    /// <summary>
    /// HK tileset boxes are in the node's local frame; the node transform applies directly.
    /// </summary>
    internal static bool BoxIntersectsLonLat(JToken? box, double[]? nodeTransform,
        double minLat, double minLon, double maxLat, double maxLon)
    {
        // A missing or empty box, or one with fewer than 12 numbers, cannot be tested and counts
        // as intersecting, so the node is kept.
        if (box == null || !box.HasValues)
            return true;

        // A 3D Tiles box is a centre followed by three half-axis vectors; only the first 12 values
        // are read.
        var d = new List<double>(12);
        foreach (JToken v in box)
        {
            d.Add((double)v);
            if (d.Count == 12)
                break;
        }

        if (d.Count < 12)
            return true;

        double cx = d[0], cy = d[1], cz = d[2];
        double hxx = d[3], hxy = d[4], hxz = d[5];
        double hyx = d[6], hyy = d[7], hyz = d[8];
        double hzx = d[9], hzy = d[10], hzz = d[11];

        // cLat and cLon collect the minimum latitude and longitude, and cMin and cMax the
        // maximums. They start at opposite extremes so the first corner sets them.
        double cLat = 90, cMin = -90, cLon = 180, cMax = -180;

        // Bits 0–2 of i choose the sign of each half-axis and enumerate all 8 corners; e.g. i = 5
        // gives (+x, −y, +z).
        for (int i = 0; i < 8; i++)
        {
            double sx = (i & 1) == 0 ? -1 : 1;
            double sy = (i & 2) == 0 ? -1 : 1;
            double sz = (i & 4) == 0 ? -1 : 1;

            double ox = cx + sx * hxx + sy * hyx + sz * hzx;
            double oy = cy + sx * hxy + sy * hyy + sz * hzy;
            double oz = cz + sx * hxz + sy * hyz + sz * hzz;

            // Each corner goes through the node transform into ECEF and then to geodetic degrees;
            // the box's extent is the range over all corners.
            TransformPoint(nodeTransform, ox, oy, oz, out double wx, out double wy, out double wz);
            var (cLatOut, cLonOut, _) = EcefToGeodetic(wx, wy, wz);

            if (cLatOut < cLat) cLat = cLatOut;
            if (cLatOut > cMin) cMin = cLatOut;
            if (cLonOut < cLon) cLon = cLonOut;
            if (cLonOut > cMax) cMax = cLonOut;
        }

        // Interval overlap on both axes; edges that only touch count as overlapping.
        return !(cMax < minLon || cLon > maxLon || cMin < minLat || cLat > maxLat);
    }

    /// <summary>
    /// Fetches one tileset and hands its root node to TraverseNode with the transform of the
    /// referencing node. A failed fetch, non-success status, empty body or malformed JSON
    /// contributes no tiles, while caller cancellation propagates.
    /// </summary>
    private async Task CollectTilesAsync(
        string tilesetUrl, double[]? parentTransform,
        double minLat, double minLon, double maxLat, double maxLon,
        List<(string Url, double[] Transform)> results,
        HashSet<string> visited,
        SemaphoreSlim tilesetGate,
        Action<string>? logger,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // The gate is held only for the download and released in finally before parsing and
        // recursion, so nested tilesets never wait on a slot their own parent still holds.
        await tilesetGate.WaitAsync(ct);
        string? json;
        try
        {
            json = await FetchTilesetJson(tilesetUrl, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The query, which carries the API key, is cut from the URL before logging.
            int queryStart = tilesetUrl.IndexOf('?');
            string shownUrl = queryStart >= 0 ? tilesetUrl.Substring(0, queryStart) : tilesetUrl;
            logger?.Invoke($"Hong Kong: {ex.Message} fetching tileset {shownUrl}");
            return;
        }
        finally
        {
            tilesetGate.Release();
        }

        if (string.IsNullOrEmpty(json))
            return;

        JObject root;
        try
        {
            root = JObject.Parse(json);
        }
        catch (Exception ex)
        {
            logger?.Invoke($"Hong Kong: malformed tileset ({ex.Message})");
            return;
        }

        JToken? rootNode = root["root"];
        if (rootNode == null)
            return;

        await TraverseNode(rootNode, parentTransform, tilesetUrl, minLat, minLon, maxLat, maxLon,
            results, visited, tilesetGate, logger, ct);
    }

    /// <summary>
    /// Walks one node: composes its transform, culls by bounding volume, records B3DM content or
    /// follows external .json tilesets, then walks all children concurrently.
    /// </summary>
    private async Task TraverseNode(
        JToken node, double[]? parentTransform, string baseUrl,
        double minLat, double minLon, double maxLat, double maxLon,
        List<(string Url, double[] Transform)> results,
        HashSet<string> visited,
        SemaphoreSlim tilesetGate,
        Action<string>? logger,
        CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
            return;

        // Transforms are 16 column-major values, and the effective transform is parent × local, so
        // local coordinates are mapped first. With no declared transform on any ancestor it stays
        // null, which later code treats as identity.
        double[]? nodeTransform = parentTransform;
        JToken? transformToken = node["transform"];
        if (transformToken != null)
        {
            double[] localT = new double[16];
            int ti = 0;
            foreach (JToken v in transformToken)
                localT[ti++] = (double)v;

            nodeTransform = parentTransform != null
                ? MultiplyMatrices(parentTransform, localT)
                : localT;
        }

        // Region volumes are geographic and compared directly; a box is projected through the node
        // transform. A node with neither form is never culled. A culled node skips its content and
        // its whole subtree.
        JToken? boundingVolume = node["boundingVolume"];
        if (boundingVolume != null)
        {
            JToken? region = boundingVolume["region"];
            if (region != null)
            {
                // layout: [west, south, east, north, minH, maxH] in radians
                double bMinLon = (double)region[0] * 180 / Math.PI;
                double bMinLat = (double)region[1] * 180 / Math.PI;
                double bMaxLon = (double)region[2] * 180 / Math.PI;
                double bMaxLat = (double)region[3] * 180 / Math.PI;
                if (bMaxLon < minLon || bMinLon > maxLon || bMaxLat < minLat || bMinLat > maxLat)
                    return;
            }
            else if (!BoxIntersectsLonLat(boundingVolume["box"], nodeTransform, minLat, minLon, maxLat, maxLon))
                return;
        }

        JToken? children = node["children"];
        bool hasChildren = children != null && children.HasValues;
        // Under ADD, content at every level is kept because children add to it. Under REPLACE or
        // unset refine, only childless nodes contribute B3DM content.
        bool refineAdd = string.Equals(EffectiveRefine(node), "ADD", StringComparison.OrdinalIgnoreCase);

        JToken? content = node["content"];
        if (content != null)
        {
            // Either uri or url is accepted as the content key.
            string? uri = (string?)content["uri"] ?? (string?)content["url"];
            if (!string.IsNullOrEmpty(uri))
            {
                if (uri.EndsWith(".b3dm", StringComparison.OrdinalIgnoreCase) &&
                    (!hasChildren || refineAdd))
                {
                    // visited is keyed on the resolved URL, so a tile referenced from several
                    // nodes is downloaded once. It keeps the transform of whichever concurrent
                    // walk added it first.
                    string tileUrl = ResolveContentUrl(baseUrl, uri);
                    bool added;
                    lock (visited)
                        added = visited.Add(tileUrl);
                    if (added)
                    {
                        lock (results)
                            results.Add((tileUrl, nodeTransform!));
                    }
                }
                else if (uri.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    // An external tileset's root inherits this node's accumulated transform.
                    string subUrl = ResolveContentUrl(baseUrl, uri);
                    await CollectTilesAsync(subUrl, nodeTransform,
                        minLat, minLon, maxLat, maxLon, results, visited, tilesetGate, logger, ct);
                }
            }
        }

        if (hasChildren)
        {
            var childTasks = new List<Task>();
            // Children are started together and awaited as a group, so whole subtrees and their
            // tileset fetches overlap.
            foreach (JToken child in children!)
                childTasks.Add(TraverseNode(child, nodeTransform, baseUrl,
                    minLat, minLon, maxLat, maxLon, results, visited, tilesetGate, logger, ct));
            await Task.WhenAll(childTasks);
        }
    }

    /// <summary>
    /// From a child object, Parent is the children array, then the children property, then the
    /// parent node, hence three steps per level. From a tileset's root node the three steps reach
    /// null, so refine is never inherited across an external tileset reference. Null means none was
    /// declared.
    /// </summary>
    private static string? EffectiveRefine(JToken node)
    {
        // refine is inherited from the nearest ancestor node that declares it.
        for (JToken? n = node; n is JObject; n = n.Parent?.Parent?.Parent)
        {
            string? r = (string?)n["refine"];
            if (r != null)
                return r;
        }
        return null;
    }

    internal static string ResolveContentUrl(string baseUrl, string relativeUri)
    {
        // An empty reference yields the base itself; absolute http(s) references are returned
        // unchanged, without the key added.
        if (string.IsNullOrEmpty(relativeUri))
            return baseUrl;

        if (relativeUri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            relativeUri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return relativeUri;

        // Example: base .../building/tileset.json?key=K with tiles/a.b3dm resolves to
        // .../building/tiles/a.b3dm?key=K. A reference with its own query keeps that query
        // instead.
        Uri baseUri = new(baseUrl);
        Uri combined = new(baseUri, relativeUri);

        // relative B3DM / tileset refs omit the query; carry the API key forward.
        if (string.IsNullOrEmpty(combined.Query) && !string.IsNullOrEmpty(baseUri.Query))
            return combined.GetLeftPart(UriPartial.Path) + baseUri.Query;

        return combined.AbsoluteUri;
    }

    // ─── HTTP ───────────────────────────────────────────────────────────────

    private static HttpClient CreateClient()
    {
        // The handler decompresses gzip/deflate. The 30 s timeout surfaces as
        // TaskCanceledException, which FetchTileData retries.
        HttpClientHandler handler = new() { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(30),
            DefaultRequestHeaders = { { "User-Agent", "syrarix/1.0" }, { "Referer", "https://3d.map.gov.hk/" } }
        };
    }

    private static async Task<string?> FetchTilesetJson(string url, CancellationToken ct)
    {
        using HttpResponseMessage response = await Http.GetAsync(url, ct);
        // A non-success status returns null, which CollectTilesAsync treats as an empty tileset
        // without logging.
        if (!response.IsSuccessStatusCode) return null;
        return await response.Content.ReadAsStringAsync(ct);
    }

    private static async Task<byte[]?> FetchTileData(string url, string cacheDir, CancellationToken ct)
    {
        // The cache name is the lowercase hex MD5 of the full URL, key included, so the same tile
        // fetched with another key is cached separately.
        string cacheKey = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
        string cachePath = Path.Combine(cacheDir, $"hk_{cacheKey}.b3dm");

        if (File.Exists(cachePath))
        {
            FileInfo cacheInfo = new(cachePath);
            // A cached file of 28 bytes or fewer is deleted and downloaded again.
            if (cacheInfo.Length > 28)
                return await File.ReadAllBytesAsync(cachePath, ct);
            cacheInfo.Delete();
        }

        // Three attempts. A 404 returns null at once. Other failing statuses wait 500 then 1000
        // ms, and timeouts without caller cancellation wait 1000 then 2000 ms. Other exceptions
        // wait 500 ms. Caller cancellation is rethrown, also during these waits.
        for (int attempt = 0; attempt < MaxRetries; attempt++)
        {
            try
            {
                using HttpResponseMessage response = await Http.GetAsync(url, ct);

                if (response.StatusCode == HttpStatusCode.NotFound)
                    return null;

                if (!response.IsSuccessStatusCode)
                {
                    if (attempt < MaxRetries - 1)
                    {
                        await Task.Delay(500 * (attempt + 1), ct);
                        continue;
                    }
                    return null;
                }

                byte[] data = await response.Content.ReadAsByteArrayAsync(ct);

                // The cache directory is created on the first write, and the body is cached
                // whatever its length.
                Directory.CreateDirectory(cacheDir);
                await File.WriteAllBytesAsync(cachePath, data, ct);
                return data;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (TaskCanceledException)
            {
                if (attempt < MaxRetries - 1)
                {
                    await Task.Delay(1000 * (attempt + 1), ct);
                    continue;
                }
                return null;
            }
            catch
            {
                if (attempt < MaxRetries - 1)
                {
                    await Task.Delay(500, ct);
                    continue;
                }
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// The centre of the mesh's bounding box, taken before any Transform call, so it is still in
    /// the tile's own glTF coordinates.
    /// </summary>
    internal static (double X, double Y, double Z) GltfAnchor(CoreMesh mesh)
    {
        BoundingBox bb = mesh.BoundingBoxWorld;
        return ((bb.Min.X + bb.Max.X) * 0.5,
                (bb.Min.Y + bb.Max.Y) * 0.5,
                (bb.Min.Z + bb.Max.Z) * 0.5);
    }

    /// <summary>
    /// Transform from glTF model space to CAD model space.
    /// </summary>
    /// <param name="gltfAnchor">
    /// glTF bounding-box center of the tile, used as the anchor when there is no RTC_CENTER.
    /// </param>
    internal static double[] BuildTransformMatrix(
        double[]? nodeTransform, (double X, double Y, double Z)? rtcCenter,
        CoordinateTransformer transformer, double metersToDoc,
        (double X, double Y, double Z)? gltfAnchor = null)
    {
        // With neither an RTC centre nor a node transform there is nothing to place
        // geographically, so vertices are only scaled by metersToDoc.
        if (rtcCenter == null && nodeTransform == null)
        {
            return new[]
            {
                metersToDoc, 0, 0, 0,
                0, metersToDoc, 0, 0,
                0, 0, metersToDoc, 0,
                0, 0, 0, 1
            };
        }

        // The anchor is where the linearisation is centred: the RTC centre if present, otherwise
        // the glTF box centre converted to Z-up, otherwise the local origin.
        double anchorX, anchorY, anchorZ;
        if (rtcCenter != null)
        {
            anchorX = rtcCenter.Value.X;
            anchorY = rtcCenter.Value.Y;
            anchorZ = rtcCenter.Value.Z;
        }
        else if (gltfAnchor != null)
        {
            // glTF bbox is Y-up; Z-up model metres are (X, -Z, Y)
            anchorX = gltfAnchor.Value.X;
            anchorY = -gltfAnchor.Value.Z;
            anchorZ = gltfAnchor.Value.Y;
        }
        else
        {
            anchorX = anchorY = anchorZ = 0;
        }

        // The anchor goes through the node transform into ECEF, then to lat/lon and ellipsoid
        // height. WorldToModel gets (lon, lat, 0) and supplies model X/Y, while height comes from
        // the ellipsoid directly.
        TransformPoint(nodeTransform, anchorX, anchorY, anchorZ, out double wx, out double wy, out double wz);

        var (lat0, lon0, h0) = EcefToGeodetic(wx, wy, wz);
        Vector3d origin = transformer.WorldToModel(new Vector3d(lon0, lat0, 0));

        // Moving the ECEF point 1 m along each axis and reprojecting gives finite-difference
        // columns of the Jacobian from ECEF metres to model X, Y and height. This one linear map
        // is then used for every vertex of the tile.
        const double eps = 1.0;
        var (latX, lonX, hX) = EcefToGeodetic(wx + eps, wy, wz);
        Vector3d mX = transformer.WorldToModel(new Vector3d(lonX, latX, 0));

        var (latY, lonY, hY) = EcefToGeodetic(wx, wy + eps, wz);
        Vector3d mY = transformer.WorldToModel(new Vector3d(lonY, latY, 0));

        var (latZ, lonZ, hZ) = EcefToGeodetic(wx, wy, wz + eps);
        Vector3d mZ = transformer.WorldToModel(new Vector3d(lonZ, latZ, 0));

        double dxx = (mX.X - origin.X) / eps;
        double dxy = (mY.X - origin.X) / eps;
        double dxz = (mZ.X - origin.X) / eps;
        double dyx = (mX.Y - origin.Y) / eps;
        double dyy = (mY.Y - origin.Y) / eps;
        double dyz = (mZ.Y - origin.Y) / eps;
        double dzx = (hX - h0) / eps;
        double dzy = (hY - h0) / eps;
        double dzz = (hZ - h0) / eps;

        if (nodeTransform != null)
        {
            // Vertex offsets are in the node's local frame, so the node's 3×3 part is applied
            // before the ECEF Jacobian.
            double[] r = nodeTransform;
            (dxx, dxy, dxz) = (dxx * r[0] + dxy * r[1] + dxz * r[2],
                               dxx * r[4] + dxy * r[5] + dxz * r[6],
                               dxx * r[8] + dxy * r[9] + dxz * r[10]);
            (dyx, dyy, dyz) = (dyx * r[0] + dyy * r[1] + dyz * r[2],
                               dyx * r[4] + dyy * r[5] + dyz * r[6],
                               dyx * r[8] + dyy * r[9] + dyz * r[10]);
            (dzx, dzy, dzz) = (dzx * r[0] + dzy * r[1] + dzz * r[2],
                               dzx * r[4] + dzy * r[5] + dzz * r[6],
                               dzx * r[8] + dzy * r[9] + dzz * r[10]);
        }

        double s = metersToDoc;

        // The translation puts the anchor at its model position, scaled to document units.
        double tx = origin.X * s;
        double ty = origin.Y * s;
        double tz = h0 * s;

        // Without an RTC centre, vertices are absolute glTF coordinates. The Jacobian applied to
        // the anchor, converted to Z-up as (ax, −az, ay), is subtracted, so the anchor vertex
        // lands exactly on the origin.
        if (rtcCenter == null && gltfAnchor != null)
        {
            double ax = gltfAnchor.Value.X;
            double ay = gltfAnchor.Value.Y;
            double az = gltfAnchor.Value.Z;
            tx -= (dxx * ax + dxz * ay - dxy * az) * s;
            ty -= (dyx * ax + dyz * ay - dyy * az) * s;
            tz -= (dzx * ax + dzz * ay - dzy * az) * s;
        }

        // The columns absorb the Y-up to Z-up swap (x, y, z) → (x, −z, y). glTF x uses Jacobian
        // column x, glTF y uses column z, and glTF z uses the negated column y. Translation sits
        // at indices 3, 7 and 11, unlike the node transforms, which keep it at 12–14.
        return new[]
        {
            dxx * s, dxz * s, -dxy * s, tx,
            dyx * s, dyz * s, -dyy * s, ty,
            dzx * s, dzz * s, -dzy * s, tz,
            0, 0, 0, 1
        };
    }

    internal static void TransformPoint(
        double[]? m, double x, double y, double z,
        out double ox, out double oy, out double oz)
    {
        // A null matrix means identity.
        if (m == null)
        {
            ox = x;
            oy = y;
            oz = z;
            return;
        }

        // Reads the matrix column-major, with translation at 12–14 and w taken as 1; the bottom
        // row is ignored.
        ox = m[0] * x + m[4] * y + m[8]  * z + m[12];
        oy = m[1] * x + m[5] * y + m[9]  * z + m[13];
        oz = m[2] * x + m[6] * y + m[10] * z + m[14];
    }

    internal static (double Lat, double Lon, double Height) EcefToGeodetic(double x, double y, double z)
    {
        // WGS84 semi-axes; e2 is the first and ep2 the second eccentricity squared.
        const double a  = 6378137.0;
        const double b  = 6356752.3142;
        const double e2 = 1 - (b * b) / (a * a);
        const double ep2 = (a * a) / (b * b) - 1;

        double p = Math.Sqrt(x * x + y * y);

        // On the polar axis longitude is undefined, so 0 is returned with height above the polar
        // radius.
        if (Math.Abs(p) < 1e-10)
        {
            return (z > 0 ? 90 : -90, 0, Math.Abs(z) - b);
        }

        // Bowring's closed form with parametric latitude theta, one step and no iteration.
        // Example: (a, 0, 0) gives theta 0, lat 0, N = a and height 0.
        double lon  = Math.Atan2(y, x);
        double theta = Math.Atan2(z * a, p * b);
        double sin3  = Math.Sin(theta);
        double cos3  = Math.Cos(theta);
        double lat   = Math.Atan2(z + ep2 * b * sin3 * sin3 * sin3,
                                   p - e2 * a * cos3 * cos3 * cos3);

        double sinLat = Math.Sin(lat);
        double N      = a / Math.Sqrt(1 - e2 * sinLat * sinLat);
        double h      = p / Math.Cos(lat) - N;

        return (lat * 180 / Math.PI, lon * 180 / Math.PI, h);
    }

    private static double[] MultiplyMatrices(double[] a, double[] b)
    {
        // Column-major product a × b, with element (row, col) at row + col·4, so the result
        // applies b first, then a.
        double[] m = new double[16];
        for (int col = 0; col < 4; col++)
            for (int row = 0; row < 4; row++)
            {
                double sum = 0;
                for (int k = 0; k < 4; k++)
                    sum += a[row + k * 4] * b[k + col * 4];
                m[row + col * 4] = sum;
            }
        return m;
    }

    private static void DisposeMeshes(IEnumerable<CoreMesh>? meshes)
    {
        // Tolerates a null list and null entries.
        if (meshes == null)
            return;
        foreach (CoreMesh mesh in meshes)
            mesh?.Dispose();
    }
}
