using syrarix.Core.Geolocation;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Provider of individual tree point data for a geographic area.
/// </summary>
public interface ITreeProvider
{
    /// <summary>
    /// Area this provider serves, so callers can skip it for locations it does not cover.
    /// </summary>
    ProviderCoverage Coverage { get; }

    /// <summary>
    /// Fetches tree points converted to local world coordinates.
    /// Returns list of (Parameters, X, Y, Z) representing individual tree meshes to generate.
    /// </summary>
    Task<List<(TreeParameters Params, double X, double Y, double Z)>> FetchTreesAsync(
        double lat,
        double lon,
        double radiusMeters,
        CoordinateTransformer transformer,
        double metersToDoc,
        string cacheDir,
        Action<string>? logger = null,
        CancellationToken ct = default,
        Action<int, int>? onProgress = null);
}
