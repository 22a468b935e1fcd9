/*
 * Streams Singapore footprints by querying the OneMap ArcGIS building layer for a box around the
 * site through CityBuildingSource.ArcGisQueryUrl. A lambda reads each feature's height.
 */
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Singapore buildings (SLA OneMap, shared through CSDI) from the ArcGIS building layer: footprints
/// with the building height.
/// </summary>
public class SingaporeBuildingProvider : IBuildingProvider
{
    /// <summary>
    /// This is layer 0 of the 3DBuilding map service.
    /// </summary>
    private const string LayerUrl = "https://www.onemap.gov.sg/arcgis/rest/services/3DBuilding/MapServer/0";

    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "sg-onemap",
        DisplayName = "Singapore Buildings (OneMap / CSDI)",
        Categories = GisDataCategory.Buildings,
        Priority = 100,
        CountryCodes = new[] { "SG" },
        BoundingBox = new BoundingBoxGeo(1.15, 103.59, 1.48, 104.10)
    };

    public Task StreamBuildingsAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc, string cacheDir,
        Action<List<CoreMesh>> onBatchReady, Action<string>? logger = null,
        Action<int, int>? onProgress = null, CancellationToken ct = default)
    {
        // The ArcGIS query is built from this box around the site.
        var box = CityBuildingSource.QueryBox(lat, lon, radiusMeters);
        // The height is looked up under "HEIGHT" and "BLDG_HEIGHT" at a scale of 1. Without
        // either, the lambda returns null.
        return CityBuildingSource.StreamGeoJsonAsync("Singapore buildings", CityBuildingSource.ArcGisQueryUrl(LayerUrl, box), cacheDir,
            props => CityBuildingSource.Number(props, 1, "HEIGHT", "BLDG_HEIGHT") is { } h ? (h, 0) : null,
            transformer, metersToDoc, onBatchReady, logger, onProgress, ct);
    }
}
