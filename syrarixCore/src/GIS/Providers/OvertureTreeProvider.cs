/*
 * Fetches tree points from Overture data around a location and turns them into TreeParameters with
 * document-space positions. FetchTreesAsync converts the radius into a lat/lon box and resolves
 * the current data release. It then either loads previously parsed records from a JSON file named
 * after the release and box, or scans through OvertureParquetClient and writes that file. Each
 * record becomes a synthetic GeoJSON feature run through OsmTreeProcessor, so Overture trees
 * follow the same tag rules as OSM ones. On a fresh scan, progress is reported on a 0–100 scale:
 * 70 for fetching and 30 for conversion.
 */
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using Newtonsoft.Json;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Tree provider backed by Overture Maps data. Parsed records are cached per
/// data release and bounding box.
///
/// When no data release is available an empty list is returned.
/// </summary>
public class OvertureTreeProvider : ITreeProvider
{
    const double DegreesToRadians = 0.017453292519943295;

    /// <inheritdoc />
    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "overture-trees",
        DisplayName = "Overture Maps Trees",
        Categories = GisDataCategory.Trees,
        Priority = 10,
        CountryCodes = null // Global coverage
    };

    /// <inheritdoc />
    public async Task<List<(TreeParameters Params, double X, double Y, double Z)>> FetchTreesAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc, string cacheDir,
        Action<string>? logger = null, CancellationToken ct = default,
        Action<int, int>? onProgress = null)
    {
        // Computes the box half-extents in degrees. Longitude degrees shrink with cos(lat); e.g.
        // 1000 m at latitude 60 gives about 0.009 degrees north-south and 0.018 east-west.
        double latDelta = radiusMeters / 111_132.0;
        double lonDelta = radiusMeters / (111_132.0 * Math.Cos(lat * DegreesToRadians));
        double south = lat - latDelta;
        double north = lat + latDelta;
        double west = lon - lonDelta;
        double east = lon + lonDelta;

        // The release lookup, the record cache and the client scan all share this folder.
        string overtureCache = Path.Combine(cacheDir, "OvertureData");
        Directory.CreateDirectory(overtureCache);

        var client = new OvertureParquetClient();
        // An empty release means there is nothing to query, so an empty list is returned instead
        // of an error.
        string releaseVersion = await client.ResolveDataReleaseVersionAsync(logger, ct, overtureCache);
        if (string.IsNullOrEmpty(releaseVersion))
        {
            logger?.Invoke("Overture trees: no available data release");
            return new List<(TreeParameters, double, double, double)>();
        }

        // Cache the parsed result keyed by release+bbox so a repeat visit skips the
        // scan.
        string cacheKey = GetCacheKey(releaseVersion, south, west, north, east);
        string resultCachePath = Path.Combine(overtureCache, cacheKey);

        // A cache hit skips the scan entirely. In that case onProgress is handed to
        // TransformRecords directly, so it receives raw record counts instead of the 0–100 scale.
        var cachedResult = await TryLoadCacheAsync(resultCachePath, ct);
        if (cachedResult != null)
        {
            logger?.Invoke($"Overture trees: loaded {cachedResult.Count} trees from {releaseVersion} cache");
            return TransformRecords(cachedResult, transformer, metersToDoc, onProgress);
        }

        // Scan progress maps onto 0–70 of 100; e.g. 35 of 50 reports 49.
        var records = await client.FetchTreesInBboxAsync(
            south, west, north, east, overtureCache, logger, ct,
            onProgress: (processed, total) => onProgress?.Invoke(ScaleProgress(processed, total, 0, 70), 100));

        // Cache best-effort: a failed write costs the next visit a re-scan, nothing more.
        await SaveCacheAsync(resultCachePath, records, ct);

        // Conversion fills the remaining 70–100; e.g. 10 of 30 records reports 80.
        return TransformRecords(records, transformer, metersToDoc,
            onProgress: (processed, total) => onProgress?.Invoke(ScaleProgress(processed, total, 70, 30), 100));
    }

    private List<(TreeParameters Params, double X, double Y, double Z)> TransformRecords(
        List<OvertureTreeRecord> records, CoordinateTransformer transformer, double metersToDoc, Action<int, int>? onProgress = null)
    {
        // Pre-size: at most one tree per record.
        var results = new List<(TreeParameters, double, double, double)>(records.Count);

        for (int i = 0; i < records.Count; i++)
        {
            if (onProgress != null)
            {
                onProgress(i + 1, records.Count);
            }

            var record = records[i];
            
            // Each record is wrapped as a feature so that GetTreeParameters can read its source
            // tags the same way it reads OSM properties.
            var syntheticFeature = new GeoJsonFeature
            {
                Type = "Feature",
                Properties = new Dictionary<string, object?>()
            };
            
            if (record.SourceTags != null)
            {
                foreach (var tag in record.SourceTags)
                {
                    syntheticFeature.Properties[tag.Key] = tag.Value;
                }
            }
            
            // Written after the source tags, so it overrides any id tag they carried. This ties
            // the seed to the record's Id rather than to a tag.
            syntheticFeature.Properties["id"] = record.Id.GetHashCode().ToString();

            var treeParams = OsmTreeProcessor.GetTreeParameters(syntheticFeature);
            if (treeParams.HasValue)
            {
                var utm = CoordinateTransformer.GeographicToUtm(record.Longitude, record.Latitude, transformer);
                var calibratedParams = treeParams.Value;
                // GetTreeParameters works in meters, so height and crown width are scaled here
                // along with the position; Z is always 0.
                calibratedParams.Height *= metersToDoc;
                calibratedParams.CrownWidth *= metersToDoc;
                
                results.Add((calibratedParams, utm.X * metersToDoc, utm.Y * metersToDoc, 0));
            }
        }

        return results;
    }

    private static int ScaleProgress(int processed, int total, int offset, int span)
    {
        // An unknown total counts the phase as finished.
        if (total <= 0)
        {
            return offset + span;
        }

        // Clamping stops a negative count, or one beyond the total, from moving the value outside
        // the phase's span.
        int done = Math.Max(0, Math.Min(processed, total));

        return offset + (int)Math.Round((double)(done * span) / total);
    }

    private static string GetCacheKey(string releaseVersion, double south, double west, double north, double east)
    {
        // Coordinates are truncated toward zero at 0.001 degrees, so requests whose box edges
        // truncate to the same values reuse one file. For example, a south edge of 35.6789 becomes
        // 35678, and a release of "a.b" becomes "a_b".
        int iSouth = (int)(south * 1000.0);
        int iWest = (int)(west * 1000.0);
        int iNorth = (int)(north * 1000.0);
        int iEast = (int)(east * 1000.0);
        string safeRelease = releaseVersion.Replace(".", "_");
        return $"overture_trees_{safeRelease}_{iSouth}_{iWest}_{iNorth}_{iEast}.json";
    }

    private static async Task<List<OvertureTreeRecord>?> TryLoadCacheAsync(string path, CancellationToken ct)
    {
        // A missing, unreadable or malformed file returns null, which makes the caller scan again.
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            string json = await File.ReadAllTextAsync(path, ct);
            return JsonConvert.DeserializeObject<List<OvertureTreeRecord>>(json);
        }
        catch
        {
            return null;
        }
    }

    private static async Task SaveCacheAsync(string path, List<OvertureTreeRecord> records, CancellationToken ct)
    {
        try
        {
            string json = JsonConvert.SerializeObject(records);
            await File.WriteAllTextAsync(path, json, ct);
        }
        catch
        {
            // Best-effort: the next visit just re-scans
        }
    }
}
