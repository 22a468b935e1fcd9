using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using syrarix.Core.GIS.CityGml;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// The download-and-parse steps the city and national building providers share: a feature
/// service answering a bounding box with GeoJSON footprints and heights, and CityGML files (plain
/// or zipped). Downloads are cached on disk under the provider's label.
/// </summary>
internal static class CityBuildingSource
{
    private const int BatchSize = 200;

    internal static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
        return new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10), DefaultRequestHeaders = { { "User-Agent", "syrarix/1.0" } } };
    }

    /// <summary>
    /// The WGS84 square around the point, at about 111111 m per degree of latitude with longitude
    /// widened by 1/cos(lat).
    /// </summary>
    internal static (double MinLat, double MinLon, double MaxLat, double MaxLon) QueryBox(double lat, double lon, double radiusMeters)
    {
        double dLat = radiusMeters / 111111.0;
        double dLon = radiusMeters / (111111.0 * Math.Cos(lat * Math.PI / 180.0));
        return (lat - dLat, lon - dLon, lat + dLat, lon + dLon);
    }

    /// <summary>Invariant-culture formatting for query strings.</summary>
    internal static string Inv(FormattableString value) => FormattableString.Invariant(value);

    /// <summary>
    /// WFS 1.0.0 GetFeature for the box. That version keeps EPSG:4326 in lon/lat order, for the
    /// bbox and for GeoJSON output alike; other output formats are returned in
    /// <paramref name="srsName"/>.
    /// </summary>
    internal static string WfsUrl(string serviceUrl, string typeName, (double MinLat, double MinLon, double MaxLat, double MaxLon) box,
        string outputFormat = "application/json", string srsName = "EPSG:4326") =>
        Inv($"{serviceUrl}?service=WFS&version=1.0.0&request=GetFeature&typeName={typeName}&srsName={srsName}&outputFormat={Uri.EscapeDataString(outputFormat)}&bbox={box.MinLon},{box.MinLat},{box.MaxLon},{box.MaxLat},EPSG:4326");

    /// <summary>ArcGIS REST layer query for every feature intersecting the box, as WGS84 GeoJSON.</summary>
    internal static string ArcGisQueryUrl(string layerUrl, (double MinLat, double MinLon, double MaxLat, double MaxLon) box) =>
        Inv($"{layerUrl}/query?where=1%3D1&geometry={box.MinLon},{box.MinLat},{box.MaxLon},{box.MaxLat}&geometryType=esriGeometryEnvelope&inSR=4326&spatialRel=esriSpatialRelIntersects&outFields=*&outSR=4326&f=geojson");

    /// <summary>
    /// Downloads <paramref name="url"/> once into the cache; null when the service fails. The cache
    /// file name is the label plus a hash of the URL.
    /// </summary>
    internal static Task<byte[]?> FetchAsync(string label, string url, string cacheDir, string extension, Action<string>? logger, CancellationToken ct)
    {
        string hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
        string cachePath = Path.Combine(cacheDir, $"{label.Replace(' ', '_').ToLowerInvariant()}_{hash}{extension}");
        return TileDownloadHelper.FetchWithCacheAsync(Http, url, cachePath, logger, label: label, ct: ct);
    }

    /// <summary>
    /// First of the named properties that reads as a number, in metres after
    /// <paramref name="unitToMeters"/>.
    /// </summary>
    internal static double? Number(IReadOnlyDictionary<string, object> properties, double unitToMeters, params string[] names)
    {
        foreach (string name in names)
        {
            if (properties.TryGetValue(name, out var raw) && raw != null &&
                double.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                return value * unitToMeters;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads a GeoJSON FeatureCollection in WGS84 and builds flat-roofed footprint meshes.
    /// <paramref name="heights"/> returns a feature's height and base height above ground in
    /// metres from its properties, or null to fall back to the OSM rules (levels, default height).
    /// </summary>
    internal static async Task StreamGeoJsonAsync(
        string label, string url, string cacheDir,
        Func<IReadOnlyDictionary<string, object>, (double Height, double MinHeight)?> heights,
        CoordinateTransformer transformer, double metersToDoc,
        Action<List<CoreMesh>>? onBatchReady, Action<string>? logger, Action<int, int>? onProgress, CancellationToken ct)
    {
        byte[]? data = await FetchAsync(label, url, cacheDir, ".geojson", logger, ct);
        if (data == null)
        {
            logger?.Invoke($"{label}: no response from the feature service");
            return;
        }

        var features = JsonConvert.DeserializeObject<GeoJsonRoot>(Encoding.UTF8.GetString(data))?.Features ?? new List<GeoJsonFeature>();
        logger?.Invoke($"{label}: {features.Count} footprints");
        for (int start = 0; start < features.Count; start += BatchSize)
        {
            ct.ThrowIfCancellationRequested();
            var batch = features.Skip(start).Take(BatchSize).Where(f => f.Properties != null).ToList();
            foreach (var feature in batch)
            {
                var props = feature.Properties!;
                // Footprints carry no roof shape, so they are extruded flat to their height.
                props["roof:shape"] = "flat";
                if (heights(props) is { } h && h.Height > h.MinHeight)
                {
                    props["height"] = h.Height.ToString(CultureInfo.InvariantCulture);
                    props["min_height"] = h.MinHeight.ToString(CultureInfo.InvariantCulture);
                }
            }

            var meshes = OsmBuildingProvider.ConvertFeaturesToMeshes(batch, transformer, metersToDoc);
            if (meshes.Count > 0) onBatchReady?.Invoke(meshes);
            onProgress?.Invoke(Math.Min(start + BatchSize, features.Count), features.Count);
        }
    }

    /// <summary>
    /// Downloads each CityGML file (a .gml document or a zip of them) and parses the buildings
    /// with at least one vertex in the query window. Zip entries whose envelope misses the window
    /// are skipped unread. A file that fails is logged and the next one is tried.
    /// </summary>
    internal static async Task StreamCityGmlAsync(
        string label, IReadOnlyList<string> urls, string cacheDir, CityGmlParseOptions options,
        Action<List<CoreMesh>>? onBatchReady, Action<string>? logger, Action<int, int>? onProgress, CancellationToken ct)
    {
        for (int i = 0; i < urls.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                byte[]? data = await FetchAsync(label, urls[i], cacheDir, ".bin", logger, ct);
                if (data == null) continue;

                var meshes = new List<CoreMesh>();
                // A zip starts with the local file header "PK".
                if (data.Length > 4 && data[0] == 'P' && data[1] == 'K')
                {
                    using var archive = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
                    foreach (var entry in archive.Entries)
                    {
                        bool isGml = entry.FullName.EndsWith(".gml", StringComparison.OrdinalIgnoreCase) ||
                                     entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);
                        if (!isGml || options.QueryProjected is { } q && PolandBuildingProvider.EntryEnvelopeMissesQuery(entry, q))
                            continue;
                        using var stream = entry.Open();
                        meshes.AddRange(CityGmlParser.ParseBuildings(stream, options, ct));
                    }
                }
                else
                {
                    meshes.AddRange(CityGmlParser.ParseBuildings(new MemoryStream(data), options, ct));
                }

                logger?.Invoke($"{label}: {meshes.Count} buildings from file {i + 1} of {urls.Count}");
                if (meshes.Count > 0) onBatchReady?.Invoke(meshes);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                logger?.Invoke($"{label}: {ex.Message}");
            }
            finally
            {
                onProgress?.Invoke(i + 1, urls.Count);
            }
        }
    }
}
