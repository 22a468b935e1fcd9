/*
 * Streams New York City footprints by querying the open-data GeoJSON resource with a spatial where
 * clause for a box around the site. Each feature's roof height is converted from feet to metres.
 */
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// New York City building footprints (NYC DoITT / OTI) from the city's open-data portal, with the
/// roof height in feet.
/// </summary>
public class NycBuildingProvider : IBuildingProvider
{
    private const string DatasetUrl = "https://data.cityofnewyork.us/resource/5zhs-2jue.geojson";
    /// <summary>
    /// This is the exact feet-to-metres factor, passed as the scale to CityBuildingSource.Number
    /// where other providers pass 1.
    /// </summary>
    private const double FeetToMeters = 0.3048;

    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "us-nyc-doitt",
        DisplayName = "New York City Buildings (NYC DoITT)",
        Categories = GisDataCategory.Buildings,
        Priority = 100,
        CountryCodes = new[] { "US" },
        BoundingBox = new BoundingBoxGeo(40.49, -74.26, 40.92, -73.69)
    };

    public Task StreamBuildingsAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc, string cacheDir,
        Action<List<CoreMesh>> onBatchReady, Action<string>? logger = null,
        Action<int, int>? onProgress = null, CancellationToken ct = default)
    {
        // The within_box clause is built from this box.
        var box = CityBuildingSource.QueryBox(lat, lon, radiusMeters);
        // within_box takes the north-west corner, then the south-east corner.
        string where = CityBuildingSource.Inv($"within_box(the_geom,{box.MaxLat},{box.MinLon},{box.MinLat},{box.MaxLon})");
        // The clause is escaped because it holds parentheses and commas. One request asks for up
        // to 50000 rows.
        string url = $"{DatasetUrl}?$where={Uri.EscapeDataString(where)}&$limit=50000";
        // Number scales the height by FeetToMeters, so a height_roof of 100 becomes 30.48 m. The
        // height is looked up under both key spellings, and a feature with neither gives null.
        return CityBuildingSource.StreamGeoJsonAsync("NYC buildings", url, cacheDir,
            props => CityBuildingSource.Number(props, FeetToMeters, "height_roof", "heightroof") is { } h ? (h, 0) : null,
            transformer, metersToDoc, onBatchReady, logger, onProgress, ct);
    }
}
