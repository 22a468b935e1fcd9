/*
 * Streams Prague building parts by querying the city's ArcGIS layer for a box around the site.
 * Each part's height is taken as its roof height minus its terrain height.
 */
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Prague building parts (IPR Praha, Geoportál Praha) from the city's ArcGIS service: footprints
/// with the roof height and ground height above sea level.
/// </summary>
public class PragueBuildingProvider : IBuildingProvider
{
    /// <summary>
    /// This is layer 0 of the service; CityBuildingSource.ArcGisQueryUrl builds the query URL from
    /// it.
    /// </summary>
    private const string LayerUrl = "https://gs-pub.praha.eu/arcgis/rest/services/bud/budovy_3D/MapServer/0";

    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "cz-praha",
        DisplayName = "Prague Buildings (Geoportál Praha)",
        Categories = GisDataCategory.Buildings,
        Priority = 100,
        CountryCodes = new[] { "CZ" },
        BoundingBox = new BoundingBoxGeo(49.94, 14.22, 50.18, 14.71)
    };

    public Task StreamBuildingsAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc, string cacheDir,
        Action<List<CoreMesh>> onBatchReady, Action<string>? logger = null,
        Action<int, int>? onProgress = null, CancellationToken ct = default)
    {
        // The ArcGIS query is built from this box around the site.
        var box = CityBuildingSource.QueryBox(lat, lon, radiusMeters);
        // Both heights are above sea level, so their difference is the height above ground; for
        // example, a roof at 245.0 and terrain at 200.5 give 44.5. If either value is missing, the
        // lambda returns null.
        return CityBuildingSource.StreamGeoJsonAsync("Prague buildings", CityBuildingSource.ArcGisQueryUrl(LayerUrl, box), cacheDir,
            props => CityBuildingSource.Number(props, 1, "VYSKA_STRECHY") is { } top && CityBuildingSource.Number(props, 1, "VYSKA_TERENU") is { } ground ? (top - ground, 0) : null,
            transformer, metersToDoc, onBatchReady, logger, onProgress, ct);
    }
}
