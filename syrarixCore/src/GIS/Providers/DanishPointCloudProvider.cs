/*
 * Projects a box around the site into UTM 32N and lists every 1 km LAZ tile it overlaps. It asks
 * the optional callback for consent, then downloads each tile that is not already in the cache.
 * Every returned file carries the same EPSG code and the same clip rectangle, which is the
 * projected query box.
 */
using syrarix.Core.GIS.CityGml;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Danish national lidar (DHM Punktsky, Klimadatastyrelsen via Dataforsyningen): LAZ files on the
/// 1 km grid of ETRS89 / UTM 32N (EPSG:25832), named by the kilometre of their south-west corner.
/// Every tile the area touches is downloaded once into the cache, with the same token as the
/// Danish terrain service.
/// </summary>
public class DanishPointCloudProvider : IPointCloudProvider
{
    private const string TileUrlFormat = "https://api.dataforsyningen.dk/dhm_punktsky/PUNKTSKY_1km_{0}_{1}.laz?token={2}";
    private const int Utm32N = 25832;
    private const double TileSize = 1000.0;

    /// <summary>
    /// The timeout is long because each request streams a whole LAZ tile.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(30),
        DefaultRequestHeaders = { { "User-Agent", "syrarix/1.0" } }
    };

    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "dk-dhm-pointcloud",
        DisplayName = "Danish Point Cloud (DHM Punktsky)",
        Categories = GisDataCategory.PointClouds,
        Priority = 100,
        CountryCodes = ["DK"],
        BoundingBox = new BoundingBoxGeo(54.5, 8.0, 57.8, 15.2)
    };

    public async Task<List<PointCloudProviderFile>> FetchPointCloudFilesAsync(
        double lat, double lon, double radiusMeters, string cacheDir,
        Action<string>? logger = null, Action<int, int>? onProgress = null, CancellationToken ct = default,
        Func<PointCloudDownloadInfo, CancellationToken, Task<bool>>? confirmDownload = null)
    {
        var box = CityBuildingSource.QueryBox(lat, lon, radiusMeters);
        // ProjectedBoundsOf gives the metre extent of the geographic box in UTM 32N, which serves
        // both for choosing tiles and as the clip rectangle.
        var b = EpsgCoordinateTransform.Create(Utm32N).ProjectedBoundsOf(box.MinLat, box.MinLon, box.MaxLat, box.MaxLon);
        var clip = new ProjectedBounds(b.MinX, b.MinY, b.MaxX, b.MaxY);

        var tiles = new List<(int N, int E)>();
        // Tile indices are the kilometre of the south-west corner, and a tile is included while
        // its south or west edge lies below the box maximum. Example: Y from 6175400 to 6177000
        // gives n = 6175 and 6176, because 6177000 is not below the maximum.
        for (int n = (int)Math.Floor(b.MinY / TileSize); n * TileSize < b.MaxY; n++)
            for (int e = (int)Math.Floor(b.MinX / TileSize); e * TileSize < b.MaxX; e++)
                tiles.Add((n, e));

        var info = new PointCloudDownloadInfo
        {
            ProviderName = Coverage.DisplayName,
            DatasetName = "DHM Punktsky (Danish national lidar)",
            RequestedSizeLabel = $"{tiles.Count} LAZ tile(s) of 1 km²",
            SourceProjectionEpsgCode = Utm32N,
            ClipBounds = clip
        };
        // A declined confirmation returns an empty list before any directory is created or any
        // byte is fetched.
        if (confirmDownload != null && !await confirmDownload(info, ct))
        {
            logger?.Invoke("Danish point cloud: download canceled by user.");
            return [];
        }

        string dir = Path.Combine(cacheDir, "PointClouds", "Denmark");
        Directory.CreateDirectory(dir);
        var files = new List<PointCloudProviderFile>();
        for (int i = 0; i < tiles.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var (n, e) = tiles[i];
            string path = Path.Combine(dir, $"PUNKTSKY_1km_{n}_{e}.laz");
            // An existing file counts as cached and is never downloaded again. Only a successful
            // download adds a tile, so files.Count can end up lower than tiles.Count.
            if (File.Exists(path) || await DownloadAsync(string.Format(TileUrlFormat, n, e, DanishTerrainProvider.WcsToken), path, logger, ct))
                files.Add(new PointCloudProviderFile { FilePath = path, SourceProjectionEpsgCode = Utm32N, ClipBounds = clip });
            // Progress advances for every tile, whether it was found, downloaded or failed.
            onProgress?.Invoke(i + 1, tiles.Count);
        }

        logger?.Invoke($"Danish point cloud: {files.Count} of {tiles.Count} tile(s) available.");
        return files;
    }

    /// <summary>
    /// Streams to a temporary file that is moved into place only when complete, so an interrupted
    /// download never leaves a partial tile under the cache name.
    /// </summary>
    private static async Task<bool> DownloadAsync(string url, string path, Action<string>? logger, CancellationToken ct)
    {
        string temp = path + ".tmp";
        try
        {
            // Completing on headers alone lets the body stream to disk instead of being buffered
            // in memory.
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                logger?.Invoke($"Danish point cloud: HTTP {(int)response.StatusCode} for {Path.GetFileName(path)}");
                return false;
            }

            await using (var file = File.Create(temp))
                await response.Content.CopyToAsync(file, ct);
            // Renaming only after the copy finishes means the cache name only ever holds complete
            // tiles; any file already at that path is replaced.
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (HttpRequestException ex)
        {
            logger?.Invoke($"Danish point cloud: {ex.Message}");
            // Removes whatever part of the temp file was written before the failure.
            TileDownloadHelper.TryDeleteFile(temp);
            return false;
        }
    }
}
