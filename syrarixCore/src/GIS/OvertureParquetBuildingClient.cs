using Newtonsoft.Json;
using ParquetSharp;

namespace syrarix.Core.GIS;

/// <summary>
/// Reads the Overture Maps buildings theme straight from the release's parquet files with HTTP
/// range requests, like <see cref="OvertureParquetClient"/> does for trees: a spatial index of the
/// row groups' extents picks the row groups that overlap the query box, and only those are read.
/// </summary>
public sealed class OvertureParquetBuildingClient
{
    /// <summary>
    /// Blob container that holds the Overture releases; both Overture clients read from it.
    /// </summary>
    public static string BaseAddress { get; set; } = "http://127.0.0.1:5090/overture/release";

    private const string ThemePrefix = "theme=buildings/type=building";

    /// <summary>
    /// Process-wide result of discovery, so later instances skip the network listing.
    /// </summary>
    private static string? _latestAvailableReleaseVersion;

    private string? _releaseVersion;

    /// <summary>
    /// This instance's release, then the process-wide one, then the disk cache or the listing. A
    /// failed discovery returns null and is not remembered.
    /// </summary>
    internal async Task<string?> ResolveDataReleaseVersionAsync(Action<string>? logger = null, CancellationToken ct = default, string? cacheDir = null)
    {
        if (string.IsNullOrEmpty(_releaseVersion))
            _releaseVersion = _latestAvailableReleaseVersion;
        if (!string.IsNullOrEmpty(_releaseVersion))
            return _releaseVersion;

        try
        {
            _releaseVersion = await OvertureParquetClient.DiscoverLatestAvailableReleaseVersionAsync(ThemePrefix, logger, ct, cacheDir);
            if (!string.IsNullOrEmpty(_releaseVersion))
                _latestAvailableReleaseVersion = _releaseVersion;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger?.Invoke("Overture buildings: release autodiscovery failed: " + ex.Message);
        }

        return _releaseVersion;
    }

    /// <summary>
    /// Buildings whose bbox overlaps the query box. Null when no release or index is available; a
    /// file that fails to read is logged and skipped, so the result can be partial.
    /// </summary>
    internal async Task<List<OvertureBuildingRecord>?> FetchBuildingsInBboxAsync(
        double south, double west, double north, double east,
        string cacheDir, Action<string>? logger = null, CancellationToken ct = default,
        Action<int, int>? onProgress = null)
    {
        string? release = await ResolveDataReleaseVersionAsync(logger, ct, cacheDir);
        if (string.IsNullOrEmpty(release))
            return null;

        var index = await GetOrBuildIndexAsync(release, cacheDir, logger, ct);
        if (index == null || index.Files.Count == 0)
        {
            logger?.Invoke("Overture buildings: no spatial index available");
            return null;
        }

        var matches = OvertureParquetClient.FindMatchingRowGroups(index, south, west, north, east);
        logger?.Invoke($"Overture buildings: {matches.Count} file(s) overlap the area");

        var buildings = new List<OvertureBuildingRecord>();
        int processed = 0;
        foreach (var match in matches)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                buildings.AddRange(await ReadBuildingsFromFileAsync(match, south, west, north, east, logger, ct));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger?.Invoke($"Overture buildings: error reading {Path.GetFileName(match.BlobName)}: {ex.Message}");
            }
            finally
            {
                onProgress?.Invoke(++processed, matches.Count);
            }
        }

        logger?.Invoke($"Overture buildings: fetched {buildings.Count} buildings");
        return buildings;
    }

    /// <summary>
    /// Builds the spatial index of the latest release's buildings files and writes it, as JSON, to
    /// <paramref name="outputPath"/>.
    /// </summary>
    internal static async Task GenerateIndexAsync(string outputPath, Action<string>? logger = null, CancellationToken ct = default)
    {
        string? release = await OvertureParquetClient.DiscoverLatestAvailableReleaseVersionAsync(ThemePrefix, logger, ct);
        if (string.IsNullOrEmpty(release))
            throw new InvalidOperationException("No Overture buildings release found.");

        var (index, _) = await BuildIndexAsync(release, logger, ct);
        string? dir = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        await File.WriteAllTextAsync(outputPath, JsonConvert.SerializeObject(index), ct);
        logger?.Invoke($"Overture buildings: index of {index.Files.Count} file(s) written to {outputPath}");
    }

    private static async Task<OvertureParquetClient.SpatialIndex?> GetOrBuildIndexAsync(
        string release, string cacheDir, Action<string>? logger, CancellationToken ct)
    {
        Directory.CreateDirectory(cacheDir);
        string indexPath = Path.Combine(cacheDir, $"overture_buildings_index_{release.Replace(".", "_")}.json");
        if (File.Exists(indexPath))
        {
            try
            {
                var cached = JsonConvert.DeserializeObject<OvertureParquetClient.SpatialIndex>(await File.ReadAllTextAsync(indexPath, ct));
                if (cached?.Version == release && cached.Files.Count > 0)
                    return cached;
            }
            catch (OperationCanceledException) { throw; }
            catch { /* unreadable cache: rebuild */ }
        }

        var (index, complete) = await BuildIndexAsync(release, logger, ct);
        if (index.Files.Count == 0)
            return null;
        // An index missing a file that failed to read is used this time but not saved, so the next
        // call rebuilds it.
        try { if (complete) await File.WriteAllTextAsync(indexPath, JsonConvert.SerializeObject(index), ct); }
        catch (OperationCanceledException) { throw; }
        catch { /* the index is rebuilt next time */ }
        return index;
    }

    /// <summary>Reads every buildings file's footer (row-group extents), one file at a time.</summary>
    private static async Task<(OvertureParquetClient.SpatialIndex Index, bool Complete)> BuildIndexAsync(string release, Action<string>? logger, CancellationToken ct)
    {
        logger?.Invoke($"Overture buildings: building spatial index for {release}...");
        var index = new OvertureParquetClient.SpatialIndex { Version = release };
        bool complete = true;
        foreach (var blob in await OvertureParquetClient.ListBlobInfosAsync(release, ThemePrefix, logger, ct))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var file = await OvertureParquetClient.ReadFileMetadataAsync(blob.Name, blob.ContentLength, ct);
                if (file != null) index.Files.Add(file);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                complete = false;
                logger?.Invoke($"Overture buildings: metadata read failed for {Path.GetFileName(blob.Name)}: {ex.Message}");
            }
        }
        return (index, complete);
    }

    /// <summary>
    /// Reads the matched row groups and keeps polygons whose bbox overlaps the query box. The id,
    /// WKB geometry and bbox columns are required; the height and roof columns are optional.
    /// </summary>
    private static async Task<List<OvertureBuildingRecord>> ReadBuildingsFromFileAsync(
        OvertureParquetClient.FileMatch match, double south, double west, double north, double east,
        Action<string>? logger, CancellationToken ct)
    {
        var uri = new Uri($"{BaseAddress}/{match.BlobName}");
        using var stream = await HttpRangeStream.CreateAsync(OvertureParquetClient._httpClient, uri, ct, match.ContentLength <= 0 ? null : match.ContentLength);
        using var reader = new ParquetFileReader(stream, true);
        var schema = reader.FileMetaData.Schema;
        var columns = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int c = 0; c < schema.NumColumns; c++)
            columns[schema.Column(c).Path.ToDotString()] = c;

        int Col(string path) => columns.TryGetValue(path, out int c) ? c : -1;
        if (Col("id") < 0 || Col("geometry") < 0 || Col("bbox.xmin") < 0 || Col("bbox.xmax") < 0 || Col("bbox.ymin") < 0 || Col("bbox.ymax") < 0)
        {
            logger?.Invoke($"Overture buildings: schema mismatch in {Path.GetFileName(match.BlobName)}");
            return new List<OvertureBuildingRecord>();
        }

        var buildings = new List<OvertureBuildingRecord>();
        foreach (int rgIndex in match.RowGroupIndices)
        {
            ct.ThrowIfCancellationRequested();
            using var rg = reader.RowGroup(rgIndex);
            int n = (int)rg.MetaData.NumRows;
            T[] Read<T>(string path, T[] missing) => Col(path) < 0 ? missing : rg.Column(Col(path)).LogicalReader<T>().ReadAll(n);

            var ids = Read("id", new string[n]);
            var geometries = Read("geometry", new byte[n][]);
            var xmin = Read("bbox.xmin", new double?[n]);
            var xmax = Read("bbox.xmax", new double?[n]);
            var ymin = Read("bbox.ymin", new double?[n]);
            var ymax = Read("bbox.ymax", new double?[n]);
            var height = Read("height", new double?[n]);
            var floors = Read("num_floors", new int?[n]);
            var minHeight = Read("min_height", new double?[n]);
            var roofShape = Read("roof_shape", new string[n]);
            var roofHeight = Read("roof_height", new double?[n]);
            var roofDirection = Read("roof_direction", new double?[n]);
            var roofOrientation = Read("roof_orientation", new string[n]);

            for (int i = 0; i < n; i++)
            {
                // The row group's extent can overlap the box while single rows lie outside it.
                if (xmax[i] < west || xmin[i] > east || ymax[i] < south || ymin[i] > north) continue;
                var polygon = WkbPolygonParser.Parse(geometries[i]);
                if (polygon == null) continue;

                // WKB points are (lon, lat) and are kept in that order, which the fetcher writes
                // out unchanged as GeoJSON positions.
                var rings = new List<List<(double, double)>> { polygon.Value.Outer };
                rings.AddRange(polygon.Value.Inners);
                buildings.Add(new OvertureBuildingRecord
                {
                    Id = ids[i],
                    Rings = rings,
                    Height = height[i] ?? 0,
                    NumFloors = floors[i] ?? 0,
                    MinHeight = minHeight[i] ?? 0,
                    RoofShape = roofShape[i],
                    RoofHeight = roofHeight[i] ?? 0,
                    // -1 marks a missing direction, which the fetcher leaves out.
                    RoofDirection = roofDirection[i] ?? -1,
                    RoofOrientation = roofOrientation[i]
                });
            }
        }

        return buildings;
    }
}
