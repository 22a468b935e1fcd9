/*
 * Queries the city's volume layer over WFS for a box around the site and passes the GeoJSON reply
 * to the shared streamer, which caches it, batches the footprints and extrudes them flat.
 */
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Barcelona building volumes (Ajuntament de Barcelona) from the city's WFS: footprints with the
/// height above ground of each volume.
/// </summary>
public class BarcelonaBuildingProvider : IBuildingProvider
{
    private const string WfsUrl = "https://geoserveis.ajuntament.barcelona.cat/geoserver/wfs";
    private const string TypeName = "ajbcn:EDIFICIS_VOLUMS";

    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "es-barcelona",
        DisplayName = "Barcelona Buildings (Ajuntament de Barcelona)",
        Categories = GisDataCategory.Buildings,
        Priority = 100,
        CountryCodes = new[] { "ES" },
        BoundingBox = new BoundingBoxGeo(41.32, 2.05, 41.47, 2.23)
    };

    public Task StreamBuildingsAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc, string cacheDir,
        Action<List<CoreMesh>> onBatchReady, Action<string>? logger = null,
        Action<int, int>? onProgress = null, CancellationToken ct = default)
    {
        var box = CityBuildingSource.QueryBox(lat, lon, radiusMeters);
        // ALTURA is read first, then altura, with factor 1 because the values are metres, so 12.5
        // yields (12.5, 0) with the base at ground level. A feature with no parsable value gets
        // null and falls back to the OSM height rules, as does any height of 0 or less.
        return CityBuildingSource.StreamGeoJsonAsync("Barcelona buildings", CityBuildingSource.WfsUrl(WfsUrl, TypeName, box), cacheDir,
            props => CityBuildingSource.Number(props, 1, "ALTURA", "altura") is { } h ? (h, 0) : null,
            transformer, metersToDoc, onBatchReady, logger, onProgress, ct);
    }
}
