/*
 * Streams Madrid footprints by requesting GeoJSON from an OGC API Features items endpoint for a
 * box around the site. It reads each feature's height through a lambda passed to
 * CityBuildingSource.StreamGeoJsonAsync.
 */
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Madrid buildings from the Ayuntamiento de Madrid's CartoMadrid OGC API Features service:
/// footprints (GeoJSON in CRS84) with the building height.
/// </summary>
public class MadridBuildingProvider : IBuildingProvider
{
    /// <summary>
    /// This is the items endpoint of the edificios collection; StreamBuildingsAsync appends the
    /// query parameters.
    /// </summary>
    private const string ItemsUrl = "https://cartomadrid.madrid.es/ogcapi/collections/edificios/items";

    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "es-madrid",
        DisplayName = "Madrid Buildings (CartoMadrid)",
        Categories = GisDataCategory.Buildings,
        Priority = 100,
        CountryCodes = new[] { "ES" },
        BoundingBox = new BoundingBoxGeo(40.31, -3.89, 40.65, -3.52)
    };

    public Task StreamBuildingsAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc, string cacheDir,
        Action<List<CoreMesh>> onBatchReady, Action<string>? logger = null,
        Action<int, int>? onProgress = null, CancellationToken ct = default)
    {
        var box = CityBuildingSource.QueryBox(lat, lon, radiusMeters);
        // The bbox lists min longitude, min latitude, max longitude and max latitude, which is the
        // CRS84 axis order. For example, 3.72 W to 3.68 W and 40.40 N to 40.43 N gives
        // bbox=-3.72,40.4,-3.68,40.43. One request asks for up to 10000 features.
        string url = CityBuildingSource.Inv($"{ItemsUrl}?f=json&limit=10000&bbox={box.MinLon},{box.MinLat},{box.MaxLon},{box.MaxLat}");
        // The height is read from "altura" or "ALTURA" at a scale of 1. Without either, the lambda
        // returns null.
        return CityBuildingSource.StreamGeoJsonAsync("Madrid buildings", url, cacheDir,
            props => CityBuildingSource.Number(props, 1, "altura", "ALTURA") is { } h ? (h, 0) : null,
            transformer, metersToDoc, onBatchReady, logger, onProgress, ct);
    }
}
