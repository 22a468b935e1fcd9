/*
 * Serves buildings worldwide by delegating. Feature fetches go to a new OsmService per call and
 * mesh streaming goes to a new OsmBuildingProvider, so the class keeps no state of its own. Both
 * methods pass their site, radius, cache directory, logger, progress and cancellation arguments
 * straight through.
 */
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// F4map's worldwide 3D buildings, which are OpenStreetMap's: footprints with their height and
/// roof tags, fetched through OsmService, or as meshes through the OSM building provider.
/// </summary>
public class F4mapBuildingProvider : IBuildingProvider
{
    /// <summary>
    /// There are no country codes and no bounding box, and the priority is 0 where the regional
    /// providers here use 100.
    /// </summary>
    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "f4map-global",
        DisplayName = "F4map Buildings (OpenStreetMap)",
        Categories = GisDataCategory.Buildings,
        Priority = 0,
        CountryCodes = null
    };

    public Task FetchBuildingFeaturesAsync(
        double lat, double lon, double radiusMeters, string cacheDir,
        Action<string>? logger, CancellationToken ct,
        Action<List<GeoJsonFeature>>? onBatchReceived, Action<int, int>? tileProgress)
    {
        // The lambda forwards a batch only when onBatchReceived is set, so a null callback still
        // gives OsmService a delegate. Note that tileProgress and ct swap order in this call.
        return new OsmService().StreamBuildingsAsync(lat, lon, radiusMeters, cacheDir,
            batch => onBatchReceived?.Invoke(batch), logger, tileProgress, ct);
    }

    public Task StreamBuildingsAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc, string cacheDir,
        Action<List<CoreMesh>> onBatchReady,
        Action<string>? logger = null, Action<int, int>? onProgress = null,
        CancellationToken ct = default)
    {
        // Meshes come from OsmBuildingProvider, with every argument passed in the same order.
        return new OsmBuildingProvider().StreamBuildingsAsync(lat, lon, radiusMeters, transformer, metersToDoc, cacheDir,
            onBatchReady, logger, onProgress, ct);
    }
}
