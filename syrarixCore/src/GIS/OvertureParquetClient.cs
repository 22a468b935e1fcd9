/*
 * Finds Overture base "tree" points inside a south/west/north/east box by reading parquet files in
 * blob storage over HTTP. FetchTreesInBboxAsync first resolves a release version, from this
 * instance, then a static value shared by all instances, then a 24-hour disk cache, then a live
 * container listing. It then loads or builds a per-release spatial index holding each row group's
 * bbox statistics, read from parquet footers and saved as JSON in cacheDir. FindMatchingRowGroups
 * uses that index to choose row groups, and ReadTreesFromFileAsync reads only those groups,
 * keeping rows whose subtype is "tree" and whose point lies in the box. One static HttpClient
 * serves every request.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using Newtonsoft.Json;
using ParquetSharp;

namespace syrarix.Core.GIS;

/// <summary>
/// Pairs a listed blob name with the Content-Length from the listing; the length is 0 when the
/// listing had no length or it failed to parse.
/// </summary>
internal readonly struct OvertureBlobInfo
{
    public OvertureBlobInfo(string name, long contentLength)
    {
        Name = name;
        ContentLength = contentLength;
    }

    public string Name { get; }
    public long ContentLength { get; }
}

/// <summary>
/// Reads Overture Maps parquet files directly from Azure Blob Storage using HTTP
/// Range requests. Only the row groups whose bounding boxes overlap the
/// requested AOI are fetched, so a small test area reads kilobytes instead
/// of gigabytes.
/// </summary>
internal class OvertureParquetClient
{
    /// <summary>
    /// Serialized as the on-disk index cache; Version is compared with the resolved release before
    /// a cached copy is reused.
    /// </summary>
    internal class SpatialIndex
    {
        public string? Version { get; set; }
        public List<FileIndex> Files { get; set; } = new();
    }

    internal class FileIndex
    {
        public string BlobName { get; set; }
        public long ContentLength { get; set; }
        public List<RowGroupBbox> RowGroups { get; set; } = new();
    }

    /// <summary>
    /// One row group's coverage taken from parquet column statistics; Index is the row group's
    /// position in its file.
    /// </summary>
    internal class RowGroupBbox
    {
        public int Index { get; set; }
        public double MinLon { get; set; }
        public double MaxLon { get; set; }
        public double MinLat { get; set; }
        public double MaxLat { get; set; }
        public long NumRows { get; set; }
    }

    /// <summary>
    /// Result of the bbox filter: the file plus only the row group indices that overlap the query,
    /// in file order.
    /// </summary>
    internal class FileMatch
    {
        public string BlobName { get; set; }
        public long ContentLength { get; set; }
        public List<int> RowGroupIndices { get; set; } = new();
    }

    /// <summary>
    /// List requests append a query string to this address, and blob reads append "/" plus the blob
    /// name.
    /// </summary>
    private static string AzureBlobBase => OvertureParquetBuildingClient.BaseAddress;
    /// <summary>
    /// Sits between the release folder and the files, so blob paths take the form
    /// "{release}/theme=base/type=land/...".
    /// </summary>
    private const string ThemePrefix = "theme=base/type=land";
    /// <summary>
    /// Caps how many footer reads run at once while the spatial index is built.
    /// </summary>
    private const int MaxParallelFileReads = 8;
    /// <summary>
    /// Static so every instance and the static listing helpers share one connection pool; each
    /// request times out after 120 seconds.
    /// </summary>
    internal static readonly HttpClient _httpClient;
    /// <summary>
    /// Shared by all instances; once any instance discovers a release, new instances reuse it
    /// without listing the container again.
    /// </summary>
    private static string? _latestAvailableReleaseVersion;

    static OvertureParquetClient()
    {
        _httpClient = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        })
        {
            Timeout = TimeSpan.FromSeconds(120)
        };
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("SyrarixOvertureClient/1.0");
    }

    /// <summary>
    /// Pins one release per instance, so all calls on the same client read the same data.
    /// </summary>
    private string? _releaseVersion;

    /// <summary>
    /// Coordinates are degrees. Files are read one at a time; a file that throws is logged and
    /// skipped, so the result can be partial, while cancellation is rethrown. onProgress receives
    /// (files done, total files) after each file, successful or not.
    /// </summary>
    public async Task<List<OvertureTreeRecord>> FetchTreesInBboxAsync(
        double south, double west, double north, double east,
        string cacheDir, Action<string>? logger = null, CancellationToken ct = default,
        Action<int, int>? onProgress = null)
    {
        var index = await GetOrBuildSpatialIndexAsync(cacheDir, logger, ct);
        // A null index comes from a missing release or an empty listing; an index with no files
        // means no file had all four bbox columns.
        if (index == null || index.Files.Count == 0)
        {
            logger?.Invoke("Overture: no spatial index available");
            return new List<OvertureTreeRecord>();
        }

        var matches = FindMatchingRowGroups(index, south, west, north, east);
        logger?.Invoke($"Overture: {matches.Count} file(s) with potential tree data in bbox");

        if (matches.Count == 0)
        {
            return new List<OvertureTreeRecord>();
        }

        var trees = new List<OvertureTreeRecord>();
        int processedMatches = 0;
        foreach (var match in matches)
        {
            // Checked between files; within a file the reader also checks between row groups.
            ct.ThrowIfCancellationRequested();
            try
            {
                var fileTrees = await ReadTreesFromFileAsync(
                    match.BlobName, match.ContentLength, match.RowGroupIndices,
                    south, west, north, east, logger, ct);
                trees.AddRange(fileTrees);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger?.Invoke($"Overture: error reading {Path.GetFileName(match.BlobName)}: {ex.Message}");
            }
            finally
            {
                // Runs in finally so the count reaches the total even when a file fails.
                onProgress?.Invoke(++processedMatches, matches.Count);
            }
        }

        logger?.Invoke($"Overture: fetched {trees.Count} trees");
        return trees;
    }

    /// <summary>
    /// Resolution order: this instance's value, then the shared static value, then discovery. A
    /// null result is not stored, so the next call tries discovery again. Errors other than
    /// cancellation are logged and give null.
    /// </summary>
    public async Task<string?> ResolveDataReleaseVersionAsync(Action<string>? logger = null, CancellationToken ct = default, string? cacheDir = null)
    {
        if (!string.IsNullOrEmpty(_releaseVersion))
        {
            return _releaseVersion;
        }

        if (!string.IsNullOrEmpty(_latestAvailableReleaseVersion))
        {
            _releaseVersion = _latestAvailableReleaseVersion;
            return _releaseVersion;
        }

        try
        {
            _releaseVersion = await DiscoverLatestAvailableReleaseVersionAsync(ThemePrefix, logger, ct, cacheDir);
            if (!string.IsNullOrEmpty(_releaseVersion))
            {
                // Only a non-empty result is shared, so a failed discovery never blocks later
                // attempts by other instances.
                _latestAvailableReleaseVersion = _releaseVersion;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger?.Invoke("Overture: release autodiscovery failed: " + ex.Message);
        }

        return _releaseVersion;
    }

    /// <summary>
    /// Returns the cached index for the current release when a valid one exists on disk; otherwise
    /// reads every parquet footer under the theme prefix and builds a new one. Returns null when no
    /// release resolves or the listing finds no parquet files.
    /// </summary>
    private async Task<SpatialIndex?> GetOrBuildSpatialIndexAsync(string cacheDir, Action<string>? logger, CancellationToken ct)
    {
        Directory.CreateDirectory(cacheDir);

        var releaseVersion = await ResolveDataReleaseVersionAsync(logger, ct, cacheDir);
        if (string.IsNullOrEmpty(releaseVersion))
        {
            logger?.Invoke("Overture: no data release available");
            return null;
        }

        // Dots in the release string become underscores, so each release has its own cache file
        // and a new release never reuses an older index.
        var indexPath = Path.Combine(cacheDir, $"overture_index_{releaseVersion.Replace(".", "_")}.json");

        if (File.Exists(indexPath))
        {
            try
            {
                var json = await File.ReadAllTextAsync(indexPath, ct);
                var cached = JsonConvert.DeserializeObject<SpatialIndex>(json);
                // The cache is used only if its version matches and it lists at least one file; an
                // unreadable or stale file falls through to a rebuild.
                if (cached?.Version == releaseVersion && cached.Files.Count > 0)
                {
                    return cached;
                }
            }
            catch { }
        }

        logger?.Invoke($"Overture: building spatial index for {releaseVersion} (first use; reading parquet footers)...");

        var blobInfos = await ListBlobInfosAsync(releaseVersion, ThemePrefix, logger, ct);
        if (blobInfos.Count == 0)
        {
            logger?.Invoke($"Overture: no Parquet files found for {releaseVersion}");
            return null;
        }

        logger?.Invoke($"Overture: found {blobInfos.Count} Parquet file(s), reading metadata...");

        var index = new SpatialIndex { Version = releaseVersion };
        // Every blob gets a task at once, but at most MaxParallelFileReads of them read metadata
        // at the same time.
        var semaphore = new SemaphoreSlim(MaxParallelFileReads);
        var anyReadFailed = false;

        // Tasks finish in any order, so index.Files order is not fixed; the lock is needed because
        // List is not thread-safe.
        await Task.WhenAll(blobInfos.Select(async blob =>
        {
            await semaphore.WaitAsync(ct);
            try
            {
                var fileIndex = await ReadFileMetadataAsync(blob.Name, blob.ContentLength, ct);
                // A null result means the file lacks bbox columns; it is left out without marking
                // the build as failed.
                if (fileIndex != null)
                {
                    lock (index.Files)
                    {
                        index.Files.Add(fileIndex);
                    }
                }
            }
            catch (Exception ex)
            {
                // This also catches cancellation; any failed read keeps the incomplete index from
                // being saved, so the next call rebuilds it.
                anyReadFailed = true;
                logger?.Invoke($"Overture: metadata read failed for {Path.GetFileName(blob.Name)}: {ex.Message}");
            }
            finally
            {
                semaphore.Release();
            }
        }));

        // The index is written only when every read succeeded, and write errors are ignored;
        // either way the index built in memory is returned.
        try
        {
            var json = JsonConvert.SerializeObject(index);
            if (!anyReadFailed)
            {
                await File.WriteAllTextAsync(indexPath, json, ct);
            }
        }
        catch { }

        logger?.Invoke($"Overture: spatial index built with {index.Files.Count} file(s)");
        return index;
    }

    /// <summary>
    /// Checks the disk cache first. Otherwise takes release folders newest first and returns the
    /// first one with at least one parquet file under themePrefix, asking for one result on a
    /// single page per release so each probe stays small. The result is written back to the disk
    /// cache.
    /// </summary>
    internal static async Task<string?> DiscoverLatestAvailableReleaseVersionAsync(
        string themePrefix,
        Action<string>? logger,
        CancellationToken ct,
        string? cacheDir = null)
    {
        var diskCachePath = GetReleaseCachePath(cacheDir, themePrefix);
        var cached = TryReadCachedRelease(diskCachePath);
        if (!string.IsNullOrEmpty(cached))
        {
            return cached;
        }

        var versions = await ListReleaseVersionsAsync(ct);
        foreach (var version in versions)
        {
            var blobs = await ListBlobsAsync(version, themePrefix, logger, ct, maxResults: 1, firstPageOnly: true);
            if (blobs.Count > 0)
            {
                logger?.Invoke($"Overture: using data release {version}");
                TryWriteCachedRelease(diskCachePath, version);
                return version;
            }
        }

        logger?.Invoke($"Overture: no discoverable {themePrefix} release found");
        return null;
    }

    /// <summary>
    /// A null or empty cacheDir turns the disk cache off. Example: "theme=base/type=land" becomes
    /// "theme-base_type-land", giving overture_release_theme-base_type-land.json.
    /// </summary>
    private static string? GetReleaseCachePath(string? cacheDir, string themePrefix)
    {
        if (string.IsNullOrEmpty(cacheDir))
        {
            return null;
        }

        var sanitizedTheme = themePrefix.Replace('/', '_').Replace('=', '-');
        return Path.Combine(cacheDir, $"overture_release_{sanitizedTheme}.json");
    }

    /// <summary>
    /// Any missing, expired or malformed file, or any I/O error, gives null, which makes the caller
    /// list the container.
    /// </summary>
    private static string? TryReadCachedRelease(string? path)
    {
        try
        {
            if (path == null || !File.Exists(path))
            {
                return null;
            }

            // Trust the cache for 24h.
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > TimeSpan.FromHours(24))
            {
                return null;
            }

            var json = File.ReadAllText(path);
            var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            // Expects a JSON object of the form {"version": "..."} as written by
            // TryWriteCachedRelease.
            return dict != null && dict.TryGetValue("version", out var v) && !string.IsNullOrEmpty(v) ? v : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Failure to write is ignored; the only cost is a live listing on the next discovery.
    /// </summary>
    private static void TryWriteCachedRelease(string? path, string version)
    {
        try
        {
            if (path == null)
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonConvert.SerializeObject(new Dictionary<string, string> { ["version"] = version }));
        }
        catch { }
    }

    /// <summary>
    /// Lists only top-level folders: with delimiter=/ the service returns them as BlobPrefix
    /// entries. Pages are followed through NextMarker, names that do not parse as release versions
    /// are dropped, and the list is returned newest first.
    /// </summary>
    private static async Task<List<string>> ListReleaseVersionsAsync(CancellationToken ct)
    {
        var versions = new List<string>();
        string? marker = null;

        do
        {
            var listUrl = $"{AzureBlobBase}?restype=container&comp=list&delimiter=/&maxresults=500";
            if (marker != null)
            {
                listUrl += "&marker=" + Uri.EscapeDataString(marker);
            }

            using var listResponse = await _httpClient.GetAsync(listUrl, ct);
            listResponse.EnsureSuccessStatusCode();

            var xml = await listResponse.Content.ReadAsStringAsync(ct);
            var doc = XDocument.Parse(xml);
            // Reads the namespace from the root so element lookups work whether or not the XML
            // declares one.
            XNamespace ns = doc.Root?.Name.Namespace ?? XNamespace.None;

            foreach (var prefix in doc.Descendants(ns + "BlobPrefix"))
            {
                var name = prefix.Element(ns + "Name")?.Value?.TrimEnd('/');
                if (!string.IsNullOrEmpty(name) && TryParseReleaseVersion(name, out _, out _))
                {
                    versions.Add(name);
                }
            }

            // An empty or missing NextMarker marks the last page and ends the loop.
            marker = doc.Descendants(ns + "NextMarker").FirstOrDefault()?.Value;
            if (string.IsNullOrEmpty(marker))
            {
                marker = null;
            }
        } while (marker != null);

        versions.Sort(CompareReleaseVersionsDescending);
        return versions;
    }

    /// <summary>
    /// Uses this client's ThemePrefix and forwards the paging options unchanged.
    /// </summary>
    private Task<List<string>> ListBlobsAsync(string releaseVersion, Action<string>? logger, CancellationToken ct, int maxResults = 500, bool firstPageOnly = false)
    {
        return ListBlobsAsync(releaseVersion, ThemePrefix, logger, ct, maxResults, firstPageOnly);
    }

    /// <summary>
    /// Returns names only, in listing order, from ListBlobInfosAsync.
    /// </summary>
    internal static async Task<List<string>> ListBlobsAsync(
        string releaseVersion,
        string themePrefix,
        Action<string>? logger,
        CancellationToken ct,
        int maxResults = 500,
        bool firstPageOnly = false)
    {
        var blobs = await ListBlobInfosAsync(releaseVersion, themePrefix, logger, ct, maxResults, firstPageOnly);
        var names = new List<string>(blobs.Count);
        foreach (var blob in blobs)
        {
            names.Add(blob.Name);
        }

        return names;
    }

    /// <summary>
    /// Lists blobs under "{release}/{themePrefix}/", keeping names ending in ".parquet" in any
    /// case. Pages continue through NextMarker unless firstPageOnly is set, in which case only one
    /// request is made.
    /// </summary>
    internal static async Task<List<OvertureBlobInfo>> ListBlobInfosAsync(
        string releaseVersion,
        string themePrefix,
        Action<string>? logger,
        CancellationToken ct,
        int maxResults = 500,
        bool firstPageOnly = false)
    {
        var blobs = new List<OvertureBlobInfo>();
        string? marker = null;

        do
        {
            var prefix = $"{releaseVersion}/{themePrefix}/";
            var listUrl = $"{AzureBlobBase}?restype=container&comp=list" +
                $"&prefix={Uri.EscapeDataString(prefix)}&maxresults={maxResults}";
            if (marker != null)
            {
                listUrl += "&marker=" + Uri.EscapeDataString(marker);
            }

            using var listResponse = await _httpClient.GetAsync(listUrl, ct);
            listResponse.EnsureSuccessStatusCode();

            var xml = await listResponse.Content.ReadAsStringAsync(ct);
            var doc = XDocument.Parse(xml);
            XNamespace ns = doc.Root?.Name.Namespace ?? XNamespace.None;

            foreach (var blob in doc.Descendants(ns + "Blob"))
            {
                var name = blob.Element(ns + "Name")?.Value;
                if (name != null && name.EndsWith(".parquet", StringComparison.OrdinalIgnoreCase))
                {
                    // Stays 0 when missing or unparsable; readers treat a length of 0 or less as
                    // unknown and pass null to HttpRangeStream.
                    long contentLength = 0;
                    var props = blob.Element(ns + "Properties");
                    if (props != null)
                    {
                        var lenStr = props.Element(ns + "Content-Length")?.Value;
                        if (!string.IsNullOrEmpty(lenStr))
                        {
                            long.TryParse(lenStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out contentLength);
                        }
                    }

                    blobs.Add(new OvertureBlobInfo(name, contentLength));
                }
            }

            marker = doc.Descendants(ns + "NextMarker").FirstOrDefault()?.Value;
            if (string.IsNullOrEmpty(marker))
            {
                marker = null;
            }
        } while (!firstPageOnly && marker != null);

        return blobs;
    }

    /// <summary>
    /// Compares b against a, so newer dates sort first and, for the same date, higher patch numbers
    /// come first. A value that does not parse compares as the minimum date with patch 0 and sorts
    /// last.
    /// </summary>
    private static int CompareReleaseVersionsDescending(string a, string b)
    {
        TryParseReleaseVersion(a, out var aDate, out var aPatch);
        TryParseReleaseVersion(b, out var bDate, out var bPatch);

        var dateCompare = bDate.CompareTo(aDate);
        if (dateCompare != 0)
        {
            return dateCompare;
        }

        return bPatch.CompareTo(aPatch);
    }

    /// <summary>
    /// Accepts "yyyy-MM-dd.N" only: exactly one dot, an exact invariant-culture date, and an
    /// integer patch. A ten-character date, the dot and at least one digit make at least 12
    /// characters, which explains the length check.
    /// </summary>
    private static bool TryParseReleaseVersion(string value, out DateTime date, out int patch)
    {
        date = DateTime.MinValue;
        patch = 0;

        if (string.IsNullOrWhiteSpace(value) || value.Length < 12)
        {
            return false;
        }

        var parts = value.Split('.');
        if (parts.Length != 2)
        {
            return false;
        }

        if (!DateTime.TryParseExact(parts[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
        {
            return false;
        }

        return int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out patch);
    }

    /// <summary>
    /// Reads only the footer and column-chunk statistics, with no row data. For each row group,
    /// longitude runs from the xmin column's minimum to the xmax column's maximum, and latitude
    /// from ymin's minimum to ymax's maximum. Returns null when any of the four bbox columns is
    /// absent.
    /// </summary>
    internal static async Task<FileIndex?> ReadFileMetadataAsync(string blobName, long contentLength, CancellationToken ct)
    {
        var url = $"{AzureBlobBase}/{blobName}";
        // A length of 0 or less is passed as null, leaving HttpRangeStream to find the size
        // itself.
        using var stream = await HttpRangeStream.CreateAsync(_httpClient, new Uri(url), ct, contentLength <= 0 ? null : contentLength);
        using var reader = new ParquetFileReader(stream, true);
        var meta = reader.FileMetaData;
        var schema = meta.Schema;

        int bboxXminCol = -1, bboxXmaxCol = -1, bboxYminCol = -1, bboxYmaxCol = -1;

        for (int c = 0; c < schema.NumColumns; c++)
        {
            var col = schema.Column(c);
            var path = col.Path.ToDotString();

            if (path == "bbox.xmin") bboxXminCol = c;
            else if (path == "bbox.xmax") bboxXmaxCol = c;
            else if (path == "bbox.ymin") bboxYminCol = c;
            else if (path == "bbox.ymax") bboxYmaxCol = c;
        }

        if (bboxXminCol < 0 || bboxXmaxCol < 0 || bboxYminCol < 0 || bboxYmaxCol < 0)
        {
            return null;
        }

        var fileIndex = new FileIndex { BlobName = blobName, ContentLength = contentLength };

        for (int g = 0; g < meta.NumRowGroups; g++)
        {
            using var rg = reader.RowGroup(g);
            var rgMeta = rg.MetaData;

            // Each bound starts at the world edge and is replaced only when statistics exist, so a
            // group with missing stats covers everything and always matches.
            double minLon = -180, maxLon = 180, minLat = -90, maxLat = 90;

            using (var xminCol = rgMeta.GetColumnChunkMetaData(bboxXminCol))
            {
                if (xminCol.IsStatsSet)
                {
                    // The cast yields null for non-double statistics; HasMinMax then fails and the
                    // world default stays.
                    using var stats = xminCol.Statistics as Statistics<double>;
                    if (stats?.HasMinMax == true)
                    {
                        minLon = stats.Min;
                    }
                }
            }

            using (var xmaxCol = rgMeta.GetColumnChunkMetaData(bboxXmaxCol))
            {
                if (xmaxCol.IsStatsSet)
                {
                    using var stats = xmaxCol.Statistics as Statistics<double>;
                    if (stats?.HasMinMax == true)
                    {
                        maxLon = stats.Max;
                    }
                }
            }

            using (var yminCol = rgMeta.GetColumnChunkMetaData(bboxYminCol))
            {
                if (yminCol.IsStatsSet)
                {
                    using var stats = yminCol.Statistics as Statistics<double>;
                    if (stats?.HasMinMax == true)
                    {
                        minLat = stats.Min;
                    }
                }
            }

            using (var ymaxCol = rgMeta.GetColumnChunkMetaData(bboxYmaxCol))
            {
                if (ymaxCol.IsStatsSet)
                {
                    using var stats = ymaxCol.Statistics as Statistics<double>;
                    if (stats?.HasMinMax == true)
                    {
                        maxLat = stats.Max;
                    }
                }
            }

            fileIndex.RowGroups.Add(new RowGroupBbox
            {
                Index = g,
                MinLon = minLon,
                MaxLon = maxLon,
                MinLat = minLat,
                MaxLat = maxLat,
                NumRows = rgMeta.NumRows
            });
        }

        return fileIndex;
    }

    /// <summary>
    /// Closed-interval overlap test, so a group only touching the query edge still matches.
    /// Example: group longitude 10..20 with west=20, east=30 gives 20 &gt;= 20 and 10 &lt;= 30, a
    /// match. Files with no matching group are left out.
    /// </summary>
    internal static List<FileMatch> FindMatchingRowGroups(
        SpatialIndex index, double south, double west, double north, double east)
    {
        var matches = new List<FileMatch>();

        foreach (var file in index.Files)
        {
            var matchingRgs = new List<int>();
            foreach (var rg in file.RowGroups)
            {
                if (rg.MaxLon >= west && rg.MinLon <= east &&
                    rg.MaxLat >= south && rg.MinLat <= north)
                {
                    matchingRgs.Add(rg.Index);
                }
            }

            if (matchingRgs.Count > 0)
            {
                matches.Add(new FileMatch
                {
                    BlobName = file.BlobName,
                    ContentLength = file.ContentLength,
                    RowGroupIndices = matchingRgs
                });
            }
        }

        return matches;
    }

    /// <summary>
    /// Reads only the listed row groups of one file and returns the matching tree points. When a
    /// required column is missing, it logs a schema mismatch and returns an empty list without
    /// throwing.
    /// </summary>
    private async Task<List<OvertureTreeRecord>> ReadTreesFromFileAsync(
        string blobName, long contentLength, List<int> rowGroupIndices,
        double south, double west, double north, double east,
        Action<string>? logger, CancellationToken ct)
    {
        var url = $"{AzureBlobBase}/{blobName}";
        using var stream = await HttpRangeStream.CreateAsync(_httpClient, new Uri(url), ct, contentLength <= 0 ? null : contentLength);
        using var reader = new ParquetFileReader(stream, true);
        var schema = reader.FileMetaData.Schema;

        // A point's position is taken from bbox.xmin and bbox.ymin; bbox.xmax and bbox.ymax are
        // not read here.
        int idCol = -1, subtypeCol = -1, bboxXminCol = -1, bboxYminCol = -1, sourceTagsKeyCol = -1, sourceTagsValCol = -1;

        for (int c = 0; c < schema.NumColumns; c++)
        {
            var col = schema.Column(c);
            var path = col.Path.ToDotString();
            if (path == "id") idCol = c;
            else if (path == "subtype") subtypeCol = c;
            else if (path == "bbox.xmin") bboxXminCol = c;
            else if (path == "bbox.ymin") bboxYminCol = c;
            else if (path == "source_tags.key_value.key") sourceTagsKeyCol = c;
            else if (path == "source_tags.key_value.value") sourceTagsValCol = c;
        }

        if (idCol < 0 || subtypeCol < 0 || bboxXminCol < 0 || bboxYminCol < 0)
        {
            logger?.Invoke($"Overture: schema mismatch in {Path.GetFileName(blobName)}");
            return new List<OvertureTreeRecord>();
        }

        // Source tags are optional; without both key and value columns, trees come back with empty
        // tag dictionaries.
        bool hasSourceTags = sourceTagsKeyCol >= 0 && sourceTagsValCol >= 0;

        var trees = new List<OvertureTreeRecord>();

        foreach (var rgIndex in rowGroupIndices)
        {
            ct.ThrowIfCancellationRequested();

            using var rg = reader.RowGroup(rgIndex);
            // The row count is cast to int because the array reads below take an int count.
            int numRows = (int)rg.MetaData.NumRows;

            // Each column is read whole for the row group, so arrays at index i describe the same
            // row.
            var idReader = rg.Column(idCol).LogicalReader<string>();
            var subtypeReader = rg.Column(subtypeCol).LogicalReader<string>();
            var xminReader = rg.Column(bboxXminCol).LogicalReader<double?>();
            var yminReader = rg.Column(bboxYminCol).LogicalReader<double?>();

            var ids = idReader.ReadAll(numRows);
            var subtypes = subtypeReader.ReadAll(numRows);
            var lons = xminReader.ReadAll(numRows);
            var lats = yminReader.ReadAll(numRows);

            string[]?[]? sourceTagsK = null;
            string[]?[]? sourceTagsV = null;

            // If reading tags fails, hasSourceTags stays false for the rest of this file's row
            // groups, not only this one.
            if (hasSourceTags)
            {
                try
                {
                    var keyReader = rg.Column(sourceTagsKeyCol).LogicalReader<string[]>();
                    var valReader = rg.Column(sourceTagsValCol).LogicalReader<string[]>();
                    sourceTagsK = keyReader.ReadAll(numRows);
                    sourceTagsV = valReader.ReadAll(numRows);
                }
                catch
                {
                    hasSourceTags = false;
                }
            }

            for (int i = 0; i < numRows; i++)
            {
                // An exact, case-sensitive match; null subtypes are skipped too.
                if (subtypes[i] != "tree") continue;
                if (!lons[i].HasValue || !lats[i].HasValue) continue;

                double lon = lons[i]!.Value;
                double lat = lats[i]!.Value;

                // Row-group overlap is coarse, so each point is checked again against the box with
                // inclusive bounds.
                if (lon < west || lon > east || lat < south || lat > north) continue;

                Dictionary<string, string>? tags = null;
                if (hasSourceTags)
                {
                    var k = sourceTagsK?[i];
                    var v = sourceTagsV?[i];
                    // Keys and values are paired by position; null keys are skipped, and a
                    // repeated key keeps the last value.
                    if (k != null && v != null)
                    {
                        tags = new Dictionary<string, string>(k.Length);
                        for (int t = 0; t < k.Length; t++)
                        {
                            if (k[t] != null)
                            {
                                tags[k[t]!] = v[t];
                            }
                        }
                    }
                }

                trees.Add(new OvertureTreeRecord
                {
                    Longitude = lon,
                    Latitude = lat,
                    SourceTags = tags ?? new Dictionary<string, string>(),
                    Id = ids[i] ?? ""
                });
            }
        }

        return trees;
    }
}

/// <summary>One Overture base "tree" point: position, id and the source's tags.</summary>
public class OvertureTreeRecord
{
    /// <summary>
    /// Empty when the parquet id is null.
    /// </summary>
    public string Id { get; set; } = "";
    public double Longitude { get; set; }
    public double Latitude { get; set; }
    public Dictionary<string, string> SourceTags { get; set; } = new();
}
