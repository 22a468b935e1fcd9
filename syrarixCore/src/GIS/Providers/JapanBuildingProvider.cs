/*
 * Streams PLATEAU building meshes for a box around the site. StreamBuildingsAsync resolves the
 * municipal datasets covering the box. CollectTilesAsync then gathers the overlapping B3DM tile
 * URLs from each dataset's tileset tree into one shared list. Those tiles are downloaded and
 * parsed concurrently, at most MaxConcurrentDownloads at a time. Each tile is placed with a matrix
 * from HongKongBuildingProvider, split by batch id where that gives several meshes, and handed to
 * onBatchReady as one batch per tile; tile failures are logged and skipped, while cancellation
 * propagates.
 */
using System.Text;
using Newtonsoft.Json.Linq;
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Project PLATEAU (MLIT) buildings: <see cref="PlateauDatasetIndex"/> picks one 3D Tiles tileset
/// per municipality, the tileset tree is walked down to the B3DM tiles whose region overlaps the
/// area, and each tile is split into buildings by batch id and placed through its RTC centre.
/// </summary>
public class JapanBuildingProvider : IBuildingProvider
{
    /// <summary>
    /// This bounds the semaphore that gates tile fetches; any further tile tasks wait at the gate.
    /// </summary>
    private const int MaxConcurrentDownloads = 8;

    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "jp-plateau",
        DisplayName = "Japan PLATEAU Buildings (MLIT)",
        Categories = GisDataCategory.Buildings,
        Priority = 100,
        CountryCodes = new[] { "JP" },
        BoundingBox = new BoundingBoxGeo(24.0, 122.9, 45.6, 146.0)
    };

    public async Task StreamBuildingsAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc, string cacheDir,
        Action<List<CoreMesh>> onBatchReady, Action<string>? logger = null,
        Action<int, int>? onProgress = null, CancellationToken ct = default)
    {
        var box = CityBuildingSource.QueryBox(lat, lon, radiusMeters);
        // The dataset lookup uses the same box corners and the shared CityBuildingSource.Http
        // client.
        var datasets = await PlateauDatasetIndex.ResolveAsync(CityBuildingSource.Http, box.MinLat, box.MinLon, box.MaxLat, box.MaxLon, cacheDir, logger, ct);
        // With no dataset the method returns before any progress is reported.
        if (datasets.Count == 0)
        {
            logger?.Invoke("PLATEAU: no dataset covers this location");
            return;
        }

        var tiles = new List<string>();
        // Datasets are walked one after another, so the shared tiles list is never written
        // concurrently.
        foreach (var dataset in datasets)
            await CollectTilesAsync(dataset.TilesetUrl, box, tiles, cacheDir, logger, ct);
        logger?.Invoke($"PLATEAU: {tiles.Count} B3DM tiles in {datasets.Count} municipality dataset(s)");

        // This counter is shared by the concurrent tile tasks, hence the Interlocked increment in
        // the finally block.
        int processed = 0;
        using var gate = new SemaphoreSlim(MaxConcurrentDownloads);
        // One task per tile is started at once, and the gate lets only eight of them past
        // WaitAsync together.
        await Task.WhenAll(tiles.Select(async url =>
        {
            // The wait sits outside the try, so a task cancelled while waiting never reaches the
            // finally and never releases a slot it did not take.
            await gate.WaitAsync(ct);
            try
            {
                byte[]? data = await CityBuildingSource.FetchAsync("PLATEAU", url, cacheDir, ".b3dm", logger, ct);
                // A failed fetch (null bytes), a null parse or a mesh with no vertices ends this
                // tile, but the finally still counts it.
                CoreMesh? tile = data == null ? null : CoreMesh.ParseB3dm(data);
                if (tile == null || tile.VertexCount == 0) return;

                // A tile with an RTC centre is placed through that centre and gets no anchor.
                // Without one, GltfAnchor of the tile is passed instead.
                double[] matrix = HongKongBuildingProvider.BuildTransformMatrix(null, tile.RtcCenter, transformer, metersToDoc,
                    tile.RtcCenter.HasValue ? null : HongKongBuildingProvider.GltfAnchor(tile));
                // One building per batch id; a tile without batch ids stays whole.
                var buildings = tile.SplitByBatchId();
                // Example: batch ids 0, 1 and 2 give three meshes, which replace the tile, so the
                // tile is disposed. A result of one mesh, or null, keeps the tile whole and
                // disposes that single part.
                if (buildings is { Count: > 1 })
                {
                    tile.Dispose();
                }
                else
                {
                    buildings?.ForEach(b => b.Dispose());
                    buildings = new List<CoreMesh> { tile };
                }

                // Every part is placed with the same tile matrix, since all parts share the tile's
                // coordinates.
                foreach (var building in buildings)
                    building.Transform(matrix);
                onBatchReady?.Invoke(buildings);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any other failure drops only this tile, and the remaining tiles carry on.
                logger?.Invoke($"PLATEAU tile error: {ex.Message}");
            }
            finally
            {
                // This runs for every tile, success or not, so with 10 tiles the calls end at (10,
                // 10). The slot is released last.
                onProgress?.Invoke(Interlocked.Increment(ref processed), tiles.Count);
                gate.Release();
            }
        }));
    }

    /// <summary>
    /// Walks a tileset: nodes whose region (radians: west, south, east, north) misses the box are
    /// pruned, B3DM content is taken from leaves and ADD-refined nodes, and JSON content is a
    /// nested tileset walked the same way.
    /// </summary>
    private static async Task CollectTilesAsync(
        string tilesetUrl, (double MinLat, double MinLon, double MaxLat, double MaxLon) box,
        List<string> tiles, string cacheDir, Action<string>? logger, CancellationToken ct)
    {
        // Tileset JSON is cached like the tiles. If it cannot be fetched, this branch of the tree
        // is skipped.
        byte[]? json = await CityBuildingSource.FetchAsync("PLATEAU", tilesetUrl, cacheDir, ".json", logger, ct);
        if (json == null) return;

        // An explicit stack walks the nodes depth-first, so deep tilesets need no recursion except
        // for nested tileset files.
        var pending = new Stack<JToken>();
        if (JObject.Parse(Encoding.UTF8.GetString(json))["root"] is { } root) pending.Push(root);
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var node = pending.Pop();
            // Region values are in radians and are converted to degrees before comparing. For
            // example, an east edge of 2.43 rad is about 139.2°, and the node is dropped if that
            // lies west of box.MinLon. Nodes with no region, or fewer than four values, are never
            // pruned, and pruning a node also drops all its children.
            if (node["boundingVolume"]?["region"] is JArray { Count: >= 4 } region &&
                ((double)region[2] * 180 / Math.PI < box.MinLon || (double)region[0] * 180 / Math.PI > box.MaxLon ||
                 (double)region[3] * 180 / Math.PI < box.MinLat || (double)region[1] * 180 / Math.PI > box.MaxLat))
                continue;

            bool hasChildren = node["children"] is JArray { Count: > 0 };
            // Content is read from "uri", falling back to "url".
            string? uri = (string?)node["content"]?["uri"] ?? (string?)node["content"]?["url"];
            if (!string.IsNullOrEmpty(uri))
            {
                string url = HongKongBuildingProvider.ResolveContentUrl(tilesetUrl, uri);
                // A nested tileset is awaited at once and adds into the same list. B3DM content is
                // kept only on a leaf or an ADD node; a parent refined any other way is left to
                // its children. The Contains check keeps a URL reached twice, for example from two
                // datasets, to one entry.
                if (uri.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    await CollectTilesAsync(url, box, tiles, cacheDir, logger, ct);
                else if (uri.EndsWith(".b3dm", StringComparison.OrdinalIgnoreCase) &&
                         (!hasChildren || string.Equals((string?)node["refine"], "ADD", StringComparison.OrdinalIgnoreCase)) &&
                         !tiles.Contains(url))
                    tiles.Add(url);
            }

            // Children are pushed whether or not this node had content, so the walk continues
            // below both B3DM and nested-tileset nodes.
            if (hasChildren)
                foreach (var child in node["children"]!)
                    pending.Push(child);
        }
    }
}
