/*
 * Streams Luxembourg buildings by requesting GML 3.2 in EPSG:3034 from the INSPIRE WFS and parsing
 * it with CityBuildingSource.StreamCityGmlAsync. The query box is projected with the
 * Luxembourg-specific 3034 transform, and the LuxembourgInspire3034 flag passes the same choice on
 * to the parser.
 */
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using syrarix.Core.GIS.CityGml;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Luxembourg LOD2 buildings (Administration du cadastre et de la topographie) from the INSPIRE
/// buildings WFS, delivered as GML in EPSG:3034 with the LUREF axis quirk the CityGML parser
/// undoes.
/// </summary>
public class LuxembourgBuildingProvider : IBuildingProvider
{
    private const string WfsUrl = "https://wms.inspire.geoportail.lu/geoserver/bu/wfs";
    private const string TypeName = "bu:BU.Building";
    /// <summary>
    /// This value is used both as the parser's source CRS and as the srs name in the request.
    /// </summary>
    private const int SourceEpsg = 3034;

    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "lu-act",
        DisplayName = "Luxembourg LOD2 Buildings (ACT)",
        Categories = GisDataCategory.Buildings,
        Priority = 100,
        CountryCodes = new[] { "LU" },
        BoundingBox = new BoundingBoxGeo(49.44, 5.73, 50.19, 6.53)
    };

    public Task StreamBuildingsAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc, string cacheDir,
        Action<List<CoreMesh>> onBatchReady, Action<string>? logger = null,
        Action<int, int>? onProgress = null, CancellationToken ct = default)
    {
        // This is the geographic box around the site. The WFS request takes it as is, while the
        // parser gets its projected bounds.
        var box = CityBuildingSource.QueryBox(lat, lon, radiusMeters);
        // QueryProjected uses CreateLuxembourgInspire3034 rather than
        // EpsgCoordinateTransform.Create(3034), matching the LuxembourgInspire3034 flag set in the
        // same options.
        var options = new CityGmlParseOptions
        {
            SourceEpsg = SourceEpsg,
            QueryProjected = EpsgCoordinateTransform.CreateLuxembourgInspire3034().ProjectedBoundsOf(box.MinLat, box.MinLon, box.MaxLat, box.MaxLon),
            Transformer = transformer,
            MetersToDoc = metersToDoc,
            LuxembourgInspire3034 = true,
            Logger = logger
        };
        // The output format and EPSG:3034 srs name are passed so that the response is GML 3.2 in
        // the CRS the options declare.
        string url = CityBuildingSource.WfsUrl(WfsUrl, TypeName, box, "application/gml+xml; version=3.2", "EPSG:" + SourceEpsg);
        // This is a single WFS request, passed as a one-element URL array.
        return CityBuildingSource.StreamCityGmlAsync("Luxembourg buildings", new[] { url }, cacheDir, options, onBatchReady, logger, onProgress, ct);
    }
}
