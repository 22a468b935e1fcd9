using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Provider of raw terrain point data for a geographic area.
/// </summary>
public interface ITerrainProvider
{
    /// <summary>
    /// Area this provider serves, so callers can skip it for locations it does not cover.
    /// </summary>
    ProviderCoverage Coverage { get; }

    /// <summary>
    /// Fetches raw terrain point data converted to 3D local model space meshes.
    /// </summary>
    Task<List<CoreMesh>> FetchTerrainAsync(
        double lat,
        double lon,
        double radiusMeters,
        CoordinateTransformer transformer,
        double metersToDoc,
        string cacheDir,
        Action<string>? logger = null,
        Action<int, int>? onProgress = null,
        CancellationToken ct = default);
}
