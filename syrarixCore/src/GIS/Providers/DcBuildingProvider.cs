/*
 * Requests every footprint that intersects a box around the site from the District's ArcGIS layer.
 * The GeoJSON reply goes through the shared routine, which caches the download, batches the
 * features and extrudes them flat.
 */
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Washington DC building footprints (DC OCTO, as used by the Office of Zoning's 3D map) from the
/// District's ArcGIS service, with the building height in feet.
/// </summary>
public class DcBuildingProvider : IBuildingProvider
{
    private const string LayerUrl = "https://maps2.dcgis.dc.gov/dcgis/rest/services/DCGIS_DATA/Facility_and_Structure/MapServer/1";
    /// <summary>
    /// International foot in metres, since the layer's heights are in feet.
    /// </summary>
    private const double FeetToMeters = 0.3048;

    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "us-dc-dcoz",
        DisplayName = "Washington DC Buildings (DC OCTO / Office of Zoning)",
        Categories = GisDataCategory.Buildings,
        Priority = 100,
        CountryCodes = new[] { "US" },
        BoundingBox = new BoundingBoxGeo(38.79, -77.12, 39.00, -76.90)
    };

    public Task StreamBuildingsAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc, string cacheDir,
        Action<List<CoreMesh>> onBatchReady, Action<string>? logger = null,
        Action<int, int>? onProgress = null, CancellationToken ct = default)
    {
        var box = CityBuildingSource.QueryBox(lat, lon, radiusMeters);
        // BLDG_HEIGHT wins over HEIGHT when both parse, so 40 ft gives (12.192, 0) with the base
        // at ground level. When neither parses, the null leaves the height to the OSM rules.
        return CityBuildingSource.StreamGeoJsonAsync("DC buildings", CityBuildingSource.ArcGisQueryUrl(LayerUrl, box), cacheDir,
            props => CityBuildingSource.Number(props, FeetToMeters, "BLDG_HEIGHT", "HEIGHT") is { } h ? (h, 0) : null,
            transformer, metersToDoc, onBatchReady, logger, onProgress, ct);
    }
}
