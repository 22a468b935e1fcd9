using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Building provider backed by Overture Maps data.
/// Features are converted with the same mesh-building logic as the OSM provider,
/// which serves the request at lower priority.
/// </summary>
public class OvertureBuildingProvider : IBuildingProvider
{
    /// <summary>
    /// Priority 0 ranks this provider ahead of the OSM provider, whose priority is 1.
    /// </summary>
    public const string Id = "overture-buildings";

    /// <inheritdoc />
    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = Id,
        DisplayName = "Overture Maps Buildings",
        Categories = GisDataCategory.Buildings,
        Priority = 0, // Higher priority than the OSM provider (1)
        CountryCodes = null // Global coverage
    };

    /// <inheritdoc />
    public async Task StreamBuildingsAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc, string cacheDir,
        Action<List<CoreMesh>> onBatchReady,
        Action<string>? logger = null, Action<int, int>? onProgress = null,
        CancellationToken ct = default)
    {
        // An empty cache directory means nothing is created here.
        if (!string.IsNullOrEmpty(cacheDir))
        {
            Directory.CreateDirectory(cacheDir);
        }

        await OvertureBuildingFetcher.TryFetchBuildingFeaturesAsync(
            lat, lon, radiusMeters, cacheDir, logger, ct,
            onBatchReceived: features =>
            {
                // Reuses the OSM conversion so buildings from both sources are meshed the same
                // way.
                var meshes = OsmBuildingProvider.ConvertFeaturesToMeshes(features, transformer, metersToDoc);
                if (meshes.Count > 0)
                {
                    onBatchReady?.Invoke(meshes);
                }
            },
            onProgress: onProgress);
    }
}
