/*
 * Streams Rotterdam LOD2 buildings by requesting CityGML (GML 3.1.1) in RD New from the city's WFS
 * for a box around the site. The response is parsed through CityBuildingSource.StreamCityGmlAsync.
 * The parser options carry the source CRS, the query box projected into it, and the transformer
 * and metersToDoc passed in by the caller.
 */
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using syrarix.Core.GIS.CityGml;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Rotterdam LOD2 buildings (Gemeente Rotterdam, Rotterdam 3D) from the city's WFS as CityGML in
/// RD New (EPSG:28992).
/// </summary>
public class RotterdamBuildingProvider : IBuildingProvider
{
    private const string WfsUrl = "https://www.3drotterdam.nl/geoserver/wfs";
    private const string TypeName = "rotterdam3d:lod2_gebouwen";
    /// <summary>
    /// This value sets the parser's source CRS, the projected query bounds and the request's srs
    /// name, so all three agree.
    /// </summary>
    private const int SourceEpsg = 28992;

    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "nl-rotterdam-3d",
        DisplayName = "Rotterdam 3D Buildings (Gemeente Rotterdam)",
        Categories = GisDataCategory.Buildings,
        Priority = 100,
        CountryCodes = new[] { "NL" },
        // The city centre north of the Maas; the south bank is left to 3DBAG.
        BoundingBox = new BoundingBoxGeo(51.906, 4.42, 51.96, 4.55)
    };

    public Task StreamBuildingsAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc, string cacheDir,
        Action<List<CoreMesh>> onBatchReady, Action<string>? logger = null,
        Action<int, int>? onProgress = null, CancellationToken ct = default)
    {
        // This geographic box around the site goes into the WFS request directly and, projected to
        // EPSG:28992, into the parser options.
        var box = CityBuildingSource.QueryBox(lat, lon, radiusMeters);
        var options = new CityGmlParseOptions
        {
            SourceEpsg = SourceEpsg,
            QueryProjected = EpsgCoordinateTransform.Create(SourceEpsg).ProjectedBoundsOf(box.MinLat, box.MinLon, box.MaxLat, box.MaxLon),
            Transformer = transformer,
            MetersToDoc = metersToDoc,
            Logger = logger
        };
        // This requests GML 3.1.1 in EPSG:28992, the format and CRS the options declare.
        string url = CityBuildingSource.WfsUrl(WfsUrl, TypeName, box, "text/xml; subtype=gml/3.1.1", "EPSG:" + SourceEpsg);
        // This is a single request, passed as a one-element URL array.
        return CityBuildingSource.StreamCityGmlAsync("Rotterdam buildings", new[] { url }, cacheDir, options, onBatchReady, logger, onProgress, ct);
    }
}
