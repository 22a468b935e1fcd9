/*
 * Streams Estonian building footprints. It builds a WFS request for a box around the site and
 * hands it to CityBuildingSource.StreamGeoJsonAsync, together with a lambda that reads each
 * feature's height from its properties.
 */
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Estonian buildings (Maa- ja Ruumiamet, ETAK) from the Land Board's WFS: footprints with the
/// building height where the topographic database records one.
/// </summary>
public class EstoniaBuildingProvider : IBuildingProvider
{
    private const string WfsUrl = "https://gsavalik.envir.ee/geoserver/etak/wfs";
    /// <summary>
    /// This is the layer queried at WfsUrl; CityBuildingSource.WfsUrl combines both constants with
    /// the box into the request.
    /// </summary>
    private const string TypeName = "etak:e_401_hoone_ka";

    /// <summary>
    /// Priority is 100, as for the other national and city sources here, while the global F4map
    /// source uses 0.
    /// </summary>
    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "ee-maaamet",
        DisplayName = "Estonia Buildings (Maa-amet)",
        Categories = GisDataCategory.Buildings,
        Priority = 100,
        CountryCodes = new[] { "EE" },
        BoundingBox = new BoundingBoxGeo(57.50, 21.70, 59.70, 28.25)
    };

    public Task StreamBuildingsAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc, string cacheDir,
        Action<List<CoreMesh>> onBatchReady, Action<string>? logger = null,
        Action<int, int>? onProgress = null, CancellationToken ct = default)
    {
        var box = CityBuildingSource.QueryBox(lat, lon, radiusMeters);
        // The height is looked up under "korgus" and "KORGUS" at a scale of 1. A feature with
        // neither gives null rather than a (height, 0) pair.
        return CityBuildingSource.StreamGeoJsonAsync("Estonia buildings", CityBuildingSource.WfsUrl(WfsUrl, TypeName, box), cacheDir,
            props => CityBuildingSource.Number(props, 1, "korgus", "KORGUS") is { } h ? (h, 0) : null,
            transformer, metersToDoc, onBatchReady, logger, onProgress, ct);
    }
}
