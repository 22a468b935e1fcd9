/*
 * Streams Lyon roof footprints. It builds a WFS request for a box around the site and hands it to
 * CityBuildingSource.StreamGeoJsonAsync, together with a lambda that reads each feature's height.
 */
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Lyon buildings (Métropole de Lyon, data.grandlyon.com) from the metropolis' WFS: roof
/// footprints with their height above ground.
/// </summary>
public class LyonBuildingProvider : IBuildingProvider
{
    private const string WfsUrl = "https://data.grandlyon.com/geoserver/metropole-de-lyon/ows";
    /// <summary>
    /// This is the layer of roof outlines, queried through the metropolis' OWS endpoint.
    /// </summary>
    private const string TypeName = "metropole-de-lyon:fpc_fond_plan_communaut.fpctoit";

    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "fr-lyon",
        DisplayName = "Lyon Buildings (Métropole de Lyon)",
        Categories = GisDataCategory.Buildings,
        Priority = 100,
        CountryCodes = new[] { "FR" },
        BoundingBox = new BoundingBoxGeo(45.55, 4.68, 45.94, 5.10)
    };

    public Task StreamBuildingsAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc, string cacheDir,
        Action<List<CoreMesh>> onBatchReady, Action<string>? logger = null,
        Action<int, int>? onProgress = null, CancellationToken ct = default)
    {
        // The request is built from this box around the site.
        var box = CityBuildingSource.QueryBox(lat, lon, radiusMeters);
        // The height is looked up under "hauteur" and "htotale" at a scale of 1. A feature with
        // neither gives null rather than a (height, 0) pair.
        return CityBuildingSource.StreamGeoJsonAsync("Lyon buildings", CityBuildingSource.WfsUrl(WfsUrl, TypeName, box), cacheDir,
            props => CityBuildingSource.Number(props, 1, "hauteur", "htotale") is { } h ? (h, 0) : null,
            transformer, metersToDoc, onBatchReady, logger, onProgress, ct);
    }
}
