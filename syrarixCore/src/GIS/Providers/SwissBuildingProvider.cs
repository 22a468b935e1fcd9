/*
 * Streams swissBUILDINGS3D buildings in two steps. First, a STAC item search for a box around the
 * site returns the overlapping map sheets, and the zipped CityGML asset URLs are pulled from their
 * assets. Second, all those URLs go to one CityBuildingSource.StreamCityGmlAsync call. That call's
 * options name LV95 as the source CRS and carry the same box projected into it.
 */
using System.Text;
using Newtonsoft.Json.Linq;
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using syrarix.Core.GIS.CityGml;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// swissBUILDINGS3D 3.0 (swisstopo): the STAC catalogue of data.geo.admin.ch lists the map-sheet
/// items overlapping the area, and each item's zipped CityGML (LV95, EPSG:2056) is parsed for the
/// buildings inside the query window.
/// </summary>
public class SwissBuildingProvider : IBuildingProvider
{
    private const string StacItemsUrl = "https://data.geo.admin.ch/api/stac/v1/collections/ch.swisstopo.swissbuildings3d_3_0/items";
    /// <summary>
    /// This is the EPSG code of LV95, used for both the transform and the parser's source CRS.
    /// </summary>
    private const int Lv95 = 2056;

    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "ch-swisstopo",
        DisplayName = "swissBUILDINGS3D 3.0 (swisstopo)",
        Categories = GisDataCategory.Buildings,
        Priority = 100,
        CountryCodes = new[] { "CH" },
        BoundingBox = new BoundingBoxGeo(45.8, 5.9, 47.9, 10.6)
    };

    public async Task StreamBuildingsAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc, string cacheDir,
        Action<List<CoreMesh>> onBatchReady, Action<string>? logger = null,
        Action<int, int>? onProgress = null, CancellationToken ct = default)
    {
        var box = CityBuildingSource.QueryBox(lat, lon, radiusMeters);
        // STAC bbox order is min longitude, min latitude, max longitude, max latitude. For
        // example, 7.43 to 7.46 E and 46.94 to 46.96 N gives bbox=7.43,46.94,7.46,46.96.
        string itemsUrl = CityBuildingSource.Inv($"{StacItemsUrl}?bbox={box.MinLon},{box.MinLat},{box.MaxLon},{box.MaxLat}");
        // The catalogue response is cached as JSON. If it cannot be fetched, nothing is streamed.
        byte[]? catalog = await CityBuildingSource.FetchAsync("swisstopo buildings", itemsUrl, cacheDir, ".json", logger, ct);
        if (catalog == null) return;

        // Each item carries the same sheet in several formats; only the zipped CityGML is read.
        var urls = (JObject.Parse(Encoding.UTF8.GetString(catalog))["features"] ?? new JArray())
            .SelectMany(item => item["assets"]?.Children<JProperty>() ?? Enumerable.Empty<JProperty>())
            .Select(asset => (string?)asset.Value["href"])
            .Where(href => href != null && href.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                           && href.Contains("gml", StringComparison.OrdinalIgnoreCase))
            .Distinct()
            .ToList();
        // The count is of distinct hrefs that end in .zip and contain "gml", ignoring case. A
        // response with no "features" gives an empty list and zero sheets.
        logger?.Invoke($"swisstopo buildings: {urls.Count} CityGML sheet(s)");

        // This LV95 transform is used only to project the query box for the parser.
        var crs = EpsgCoordinateTransform.Create(Lv95);
        var options = new CityGmlParseOptions
        {
            SourceEpsg = Lv95,
            QueryProjected = crs.ProjectedBoundsOf(box.MinLat, box.MinLon, box.MaxLat, box.MaxLon),
            Transformer = transformer,
            MetersToDoc = metersToDoc,
            Logger = logger
        };
        // All sheets go to one call, which also receives onProgress. The null-forgiving urls!
        // rests on the Where clause having dropped null hrefs.
        await CityBuildingSource.StreamCityGmlAsync("swisstopo buildings", urls!, cacheDir, options, onBatchReady, logger, onProgress, ct);
    }
}
