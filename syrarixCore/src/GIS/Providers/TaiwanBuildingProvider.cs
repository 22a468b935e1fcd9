/*
 * Streams Taiwan LoD2 buildings by requesting CityGML (GML 3.1.1) in TWD97 / TM2 from the NLSC WFS
 * for a box around the site. The response is parsed through CityBuildingSource.StreamCityGmlAsync,
 * with options naming EPSG:3826 as the source CRS and carrying the box projected into it.
 */
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using syrarix.Core.GIS.CityGml;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Taiwan LoD2 buildings (National Land Surveying and Mapping Center) from the NLSC 3D building
/// WFS as CityGML in TWD97 / TM2 (EPSG:3826).
/// </summary>
public class TaiwanBuildingProvider : IBuildingProvider
{
    private const string WfsUrl = "https://wfs.nlsc.gov.tw/3DBuilding/wfs";
    private const string TypeName = "nlsc:BUILDING_LOD2";
    /// <summary>
    /// This value is shared by the parser options, the projected query bounds and the request's srs
    /// name, so all three agree.
    /// </summary>
    private const int SourceEpsg = 3826;

    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "tw-nlsc",
        DisplayName = "Taiwan LoD2 Buildings (NLSC)",
        Categories = GisDataCategory.Buildings,
        Priority = 100,
        CountryCodes = new[] { "TW" },
        BoundingBox = new BoundingBoxGeo(21.85, 119.95, 25.35, 122.05)
    };

    public Task StreamBuildingsAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc, string cacheDir,
        Action<List<CoreMesh>> onBatchReady, Action<string>? logger = null,
        Action<int, int>? onProgress = null, CancellationToken ct = default)
    {
        // This geographic box around the site is used unprojected in the request and projected in
        // the options.
        var box = CityBuildingSource.QueryBox(lat, lon, radiusMeters);
        // QueryProjected is the geographic box converted to EPSG:3826 bounds. The transformer and
        // metersToDoc are passed on to the parser unchanged.
        var options = new CityGmlParseOptions
        {
            SourceEpsg = SourceEpsg,
            QueryProjected = EpsgCoordinateTransform.Create(SourceEpsg).ProjectedBoundsOf(box.MinLat, box.MinLon, box.MaxLat, box.MaxLon),
            Transformer = transformer,
            MetersToDoc = metersToDoc,
            Logger = logger
        };
        // This asks for GML 3.1.1 in EPSG:3826, matching SourceEpsg in the options.
        string url = CityBuildingSource.WfsUrl(WfsUrl, TypeName, box, "text/xml; subtype=gml/3.1.1", "EPSG:" + SourceEpsg);
        // This is one request, wrapped in a single-element URL array.
        return CityBuildingSource.StreamCityGmlAsync("Taiwan buildings", new[] { url }, cacheDir, options, onBatchReady, logger, onProgress, ct);
    }
}
