/*
 * Asks the BPDA ArcGIS layer for every footprint that intersects a box around the site. The
 * GeoJSON reply goes through the shared routine, which caches the download, batches the features
 * and extrudes them flat.
 */
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Boston building footprints (Boston Planning &amp; Development Agency) from the agency's ArcGIS
/// service, with the building height in feet.
/// </summary>
public class BostonBuildingProvider : IBuildingProvider
{
    private const string LayerUrl = "https://gis.bostonplans.org/hosting/rest/services/Hosted/Boston_Buildings/FeatureServer/0";
    /// <summary>
    /// Exact international foot, used to turn the layer's heights into metres before extrusion.
    /// </summary>
    private const double FeetToMeters = 0.3048;

    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "us-boston-bpda",
        DisplayName = "Boston Buildings (BPDA)",
        Categories = GisDataCategory.Buildings,
        Priority = 100,
        CountryCodes = new[] { "US" },
        BoundingBox = new BoundingBoxGeo(42.22, -71.20, 42.40, -70.98)
    };

    public Task StreamBuildingsAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc, string cacheDir,
        Action<List<CoreMesh>> onBatchReady, Action<string>? logger = null,
        Action<int, int>? onProgress = null, CancellationToken ct = default)
    {
        var box = CityBuildingSource.QueryBox(lat, lon, radiusMeters);
        // BLDG_HGT_2010 is tried first, then HEIGHT, so 100 ft becomes (30.48, 0) with the base at
        // ground level. A feature with no parsable value gives null, and the OSM height rules take
        // over.
        return CityBuildingSource.StreamGeoJsonAsync("Boston buildings", CityBuildingSource.ArcGisQueryUrl(LayerUrl, box), cacheDir,
            props => CityBuildingSource.Number(props, FeetToMeters, "BLDG_HGT_2010", "HEIGHT") is { } h ? (h, 0) : null,
            transformer, metersToDoc, onBatchReady, logger, onProgress, ct);
    }
}
