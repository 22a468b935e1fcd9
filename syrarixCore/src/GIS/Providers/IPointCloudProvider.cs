using syrarix.Core.GIS;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Provider of raw 3D point cloud / LIDAR data for a geographic area.
/// Unlike <see cref="ITerrainProvider"/> which provides processed 3D meshes,
/// this interface returns the raw point cloud files
/// which can be downloaded and processed locally.
/// </summary>
public interface IPointCloudProvider
{
    /// <summary>
    /// Area this provider serves, so callers can skip it for locations it does not cover.
    /// </summary>
    ProviderCoverage Coverage { get; }

    /// <summary>
    /// Fetches the available point cloud files for the requested geographic area.
    /// An optional callback may be asked to confirm a download.
    /// </summary>
    Task<List<PointCloudProviderFile>> FetchPointCloudFilesAsync(
        double lat,
        double lon,
        double radiusMeters,
        string cacheDir,
        Action<string>? logger = null,
        Action<int, int>? onProgress = null,
        CancellationToken ct = default,
        Func<PointCloudDownloadInfo, CancellationToken, Task<bool>>? confirmDownload = null);
}
