/*
 * Streams building meshes for a point in Poland from LoD2 CityGML map sheets packed in one zip per
 * district. PolandLod2Index asks a WMS GetFeatureInfo endpoint which district packages cover the
 * point. StreamBuildingsAsync builds a projected query box around the point. It then has
 * ImportPackageAsync download or reuse each cached zip, skip sheets whose envelope lies outside
 * the box, and parse the rest. Parsed meshes go to the caller one sheet at a time through
 * onBatchReady. The caller also gets progress reports and log lines.
 */
using System.Net;
using System.Text.RegularExpressions;
using System.IO.Compression;
using syrarix.Core.GIS.CityGml;
using syrarix.Core.Geometry;
using syrarix.Core.Geolocation;
namespace syrarix.Core.GIS.Providers;
/// <summary>
/// Building provider for Poland: it finds the district packages for a point, downloads them and
/// emits meshes sheet by sheet.
/// </summary>
public class PolandBuildingProvider : IBuildingProvider
{
    /// <summary>
    /// Describes where and for what this provider applies. The bounding box is given in
    /// latitude/longitude degrees.
    /// </summary>
    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "pl-gugik",
        DisplayName = "Poland GUGiK LoD2 Buildings",
        Categories = GisDataCategory.Buildings,
        Priority = 100,
        CountryCodes = new[] { "PL" },
        BoundingBox = new BoundingBoxGeo(49.0, 14.07, 54.84, 24.15)
    };
    /// <summary>
    /// Zip entries smaller than this are never treated as map sheets.
    /// </summary>
    private const int MinSheetBytes = 2048;
    /// <summary>
    /// The number of leading bytes read from a sheet when looking for its envelope.
    /// </summary>
    private const int EnvelopePeekBytes = 64 * 1024;
    /// <summary>
    /// The download attempts made per zip before giving up.
    /// </summary>
    private const int MaxRetries = 3;
    public async Task StreamBuildingsAsync(
        double lat,
        double lon,
        double radiusMeters,
        CoordinateTransformer transformer,
        double metersToDoc,
        string cacheDir,
        Action<List<CoreMesh>> onBatchReady,
        Action<string>? logger = null,
        Action<int, int>? onProgress = null,
        CancellationToken ct = default)
    {
        // One client is shared by the index lookup and every package download, and it is disposed
        // when streaming ends.
        using var client = CreateClient();
        var packages = await PolandLod2Index.ResolveAsync(client, lat, lon, logger, ct);
        if (packages.Count == 0)
            return;
        // Converts the radius to degrees, using roughly 111111 m per degree of latitude; longitude
        // degrees shrink by cos(lat). For example, 500 m at lat 52 gives about 0.0045 degrees of
        // latitude and 0.0073 of longitude.
        double degLat = radiusMeters / 111111.0;
        double degLon = radiusMeters / (111111.0 * Math.Cos(lat * Math.PI / 180.0));
        var epsg = EpsgCoordinateTransform.Create(2180);
        // The degree box is reprojected into EPSG 2180 so that it can be compared directly with
        // sheet envelopes and parser coordinates.
        var query = epsg.ProjectedBoundsOf(lat - degLat, lon - degLon, lat + degLat, lon + degLon);
        var parseOptions = new CityGmlParseOptions
        {
            SourceEpsg = 2180,
            QueryProjected = query,
            Transformer = transformer,
            MetersToDoc = metersToDoc,
            Logger = logger
        };
        int processed = 0;
        int total = packages.Count;
        // Packages are handled one after another. A failure in one package is logged and skipped,
        // while cancellation still propagates.
        foreach (var package in packages)
        {
            ct.ThrowIfCancellationRequested();
            logger?.Invoke($"GUGiK LoD2: powiat {package.Teryt}");
            try
            {
                await ImportPackageAsync(client, package, parseOptions, query, cacheDir, onBatchReady, logger, onProgress, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                logger?.Invoke($"GUGiK LoD2 powiat {package.Teryt}: {ex.Message}");
            }
            finally
            {
                // The finally block counts every package, including failed ones, so progress
                // always reaches total.
                var done = Interlocked.Increment(ref processed);
                onProgress?.Invoke(done, total);
            }
        }
        logger?.Invoke("GUGiK LoD2 Import Complete.");
    }
    private static async Task ImportPackageAsync(
        HttpClient client,
        PolandLod2Package package,
        CityGmlParseOptions parseOptions,
        (double minX, double minY, double maxX, double maxY) query,
        string cacheDir,
        Action<List<CoreMesh>>? onBatchReady,
        Action<string>? logger,
        Action<int, int>? onProgress,
        CancellationToken ct)
    {
        // Zips are cached per district code, so a later call with the same cacheDir skips the
        // download.
        var zipPath = Path.Combine(cacheDir, $"pl_lod2_{package.Teryt}.zip");
        if (!await EnsureZipOnDiskAsync(client, package.ZipUrl, zipPath, logger, ct))
        {
            logger?.Invoke($"GUGiK LoD2: zip for {package.Teryt} missing or empty");
            return;
        }
        using var archive = ZipFile.OpenRead(zipPath);
        int totalGmlSheets = 0;
        // A first pass counts the eligible sheets, so that the per-sheet progress below has a
        // denominator.
        foreach (var probe in archive.Entries)
            if (IsGmlSheet(probe)) totalGmlSheets++;
        logger?.Invoke($"GUGiK LoD2 {package.Teryt}: scanning {totalGmlSheets} map sheets");
        int gmlSheets = 0, withBuildings = 0, totalMeshes = 0;
        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            if (!IsGmlSheet(entry)) continue;
            gmlSheets++;
            // Progress is reported before the envelope test, so skipped sheets advance it too.
            onProgress?.Invoke(gmlSheets, totalGmlSheets);
            // Opens the entry once to peek at its envelope. Only overlapping sheets are then
            // opened again and fully parsed.
            if (EntryEnvelopeMissesQuery(entry, query))
                continue;
            logger?.Invoke($"GUGiK LoD2: parsing {entry.Name}");
            using var stream = entry.Open();
            var meshes = CityGmlParser.ParseBuildings(stream, parseOptions, ct);
            // Sheets that yield no meshes are not counted and do not trigger onBatchReady.
            if (meshes.Count == 0) continue;
            withBuildings++;
            totalMeshes += meshes.Count;
            onBatchReady?.Invoke(meshes);
        }
        logger?.Invoke($"GUGiK LoD2 {package.Teryt}: {withBuildings}/{totalGmlSheets} sheets, {totalMeshes} buildings");
    }
    private static bool IsGmlSheet(ZipArchiveEntry entry)
    {
        // Only .gml or .xml entries of at least MinSheetBytes count as sheets; the name match
        // ignores case.
        return entry.Length >= MinSheetBytes &&
               (entry.FullName.EndsWith(".gml", StringComparison.OrdinalIgnoreCase) ||
                entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>Peek only; never reject when the envelope cannot be read confidently.</summary>
    internal static bool EntryEnvelopeMissesQuery(
        ZipArchiveEntry entry,
        (double minX, double minY, double maxX, double maxY) query)
    {
        using var peek = entry.Open();
        // Returning false when the envelope cannot be peeked means the sheet is still parsed in
        // full.
        if (!CityGmlParser.TryPeekEnvelope(peek, EnvelopePeekBytes,
                out _, out var env0X, out var env0Y, out var env1X, out var env1Y))
            return false;
        // Standard box separation test: the sheet misses if it lies wholly left, right, below or
        // above the query. Touching edges count as overlap.
        return env1X < query.minX || env0X > query.maxX ||
               env1Y < query.minY || env0Y > query.maxY;
    }
    private static async Task<bool> EnsureZipOnDiskAsync(
        HttpClient client,
        string url,
        string cachePath,
        Action<string>? logger,
        CancellationToken ct)
    {
        // A cached file larger than 64 bytes is reused as is. A smaller one is deleted and
        // downloaded again.
        if (File.Exists(cachePath))
        {
            var existing = new FileInfo(cachePath);
            if (existing.Length > 64) return true;
            existing.Delete();
        }
        for (int attempt = 1; attempt <= MaxRetries; attempt++)
        {
            try
            {
                logger?.Invoke($"GUGiK LoD2: downloading {url}");
                // Reads headers only, so the body is streamed to disk rather than buffered in
                // memory.
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                // A 404 means there is no package, so there is no retry.
                if (response.StatusCode == HttpStatusCode.NotFound) return false;
                if (!response.IsSuccessStatusCode)
                {
                    if (attempt == MaxRetries) return false;
                    // Other failures wait 1 s and then 2 s before retrying. The third failed
                    // attempt returns false.
                    await Task.Delay(1000 * attempt, ct);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
                // Writing to a .tmp file and then moving it means an interrupted download never
                // leaves a partial file at cachePath.
                var tempPath = cachePath + ".tmp";
                using (var fs = File.Create(tempPath))
                    await response.Content.CopyToAsync(fs, ct);
                File.Move(tempPath, cachePath, overwrite: true);
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                // Removes any partial temp file before the next attempt.
                TryDelete(cachePath + ".tmp");
                if (attempt == MaxRetries) return false;
                await Task.Delay(1000 * attempt, ct);
            }
        }
        return false;
    }
    private static void TryDelete(string path)
    {
        // Cleanup errors are swallowed so that they cannot mask the retry logic.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
    private static HttpClient CreateClient()
    {
        // The long timeout allows for large zip downloads on the shared client.
        var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
        return new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10), DefaultRequestHeaders = { { "User-Agent", "syrarix/1.0" } } };
    }
}
/// <summary>
/// One downloadable district package: its four-digit code and the zip URL built from it.
/// </summary>
internal sealed class PolandLod2Package
{
    public string Teryt { get; init; }
    public string ZipUrl { get; init; }
    public string? PowiatName { get; init; }
}
/// <summary>Resolves LoD2 package URLs for a WGS84 point via WMS GetFeatureInfo (table HTML).</summary>
internal static class PolandLod2Index
{
    /// <summary>
    /// These are the WMS endpoint, the layer queried, and the template for package zip URLs.
    /// </summary>
    internal const string WmsUrl = "https://mapy.geoportal.gov.pl/wss/service/PZGIK/FOTO/WMS/ModeleBudynkow3D";
    internal const string Lod2Layer = "Modele_3D_budynkow_LoD2_2017";
    internal const string ZipUrlFormat = "https://opendata.geoportal.gov.pl/InneDane/Budynki3D/LOD2/{0}_gml.zip";
    private static readonly Regex ZipUrlPattern = new(
        @"https://opendata\.geoportal\.gov\.pl/InneDane/Budynki3D/LOD2/(\d{4})_gml\.zip",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A fallback that reads the code from a TERYT table cell when the HTML has no zip links.
    /// </summary>
    private static readonly Regex TerytCellPattern = new(
        @"TERYT</th>\s*<td>(\d{4})</td>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    public static async Task<List<PolandLod2Package>> ResolveAsync(
        HttpClient client, double lat, double lon,
        Action<string>? logger, CancellationToken ct)
    {
        // A null response (a failed request) parses to an empty list, so the caller returns
        // without importing.
        var html = await GetFeatureInfoHtmlAsync(client, lat, lon, ct);
        var packages = ParseFeatureInfo(html);
        if (packages.Count == 0)
            logger?.Invoke("GUGiK LoD2: no coverage at this location");
        return packages;
    }
    internal static async Task<string?> GetFeatureInfoHtmlAsync(HttpClient client,
        double lat, double lon, CancellationToken ct)
    {
        // Builds a tiny box of ±0.001 degrees around the point. In WMS 1.1.1 with EPSG:4326 the
        // axis order is lon,lat.
        const double eps = 0.001;
        string bbox = string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "{0},{1},{2},{3}",
            lon - eps, lat - eps, lon + eps, lat + eps);
        // A 101×101 image queried at pixel 50,50 puts the query at the box centre, which is the
        // requested point.
        string url = $"{WmsUrl}?SERVICE=WMS&VERSION=1.1.1&REQUEST=GetFeatureInfo" +
            $"&LAYERS={Lod2Layer}&QUERY_LAYERS={Lod2Layer}&STYLES=" +
            $"&SRS=EPSG:4326&BBOX={bbox}&WIDTH=101&HEIGHT=101&X=50&Y=50" +
            "&INFO_FORMAT=text/html";
        using var response = await client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode) return null;
        return await response.Content.ReadAsStringAsync(ct);
    }
    internal static List<PolandLod2Package> ParseFeatureInfo(string? html)
    {
        var list = new List<PolandLod2Package>();
        if (string.IsNullOrEmpty(html)) return list;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Packages are deduplicated by code while first-seen order is kept. The URL is rebuilt
        // from the template instead of copying the case-insensitive match.
        foreach (Match m in ZipUrlPattern.Matches(html))
        {
            string teryt = m.Groups[1].Value;
            if (!seen.Add(teryt)) continue;
            list.Add(new PolandLod2Package
            {
                Teryt = teryt,
                ZipUrl = string.Format(System.Globalization.CultureInfo.InvariantCulture, ZipUrlFormat, teryt)
            });
        }
        // The table cell is consulted only when no URL was found, and only its first match is
        // used.
        if (list.Count == 0)
        {
            var cell = TerytCellPattern.Match(html);
            if (cell.Success)
            {
                string teryt = cell.Groups[1].Value;
                list.Add(new PolandLod2Package
                {
                    Teryt = teryt,
                    ZipUrl = string.Format(System.Globalization.CultureInfo.InvariantCulture, ZipUrlFormat, teryt)
                });
            }
        }
        return list;
    }
}
