using System.Globalization;
using System.Net;

namespace syrarix.Core.GIS.Providers;

/// <summary>The subset of the PLATEAU dataset index the provider needs.</summary>
internal sealed class PlateauDataset
{
    public required string AreaCode { get; init; }
    public required int Lod { get; init; }
    public required bool HasTexture { get; init; }
    public required string TilesetUrl { get; init; }
    public required double MinLat { get; init; }
    public required double MinLon { get; init; }
    public required double MaxLat { get; init; }
    public required double MaxLon { get; init; }

    /// <summary>
    /// Closed bounds: boxes that only touch at an edge still count as intersecting.
    /// </summary>
    public bool Intersects(double minLat, double minLon, double maxLat, double maxLon) =>
        MaxLon >= minLon && MinLon <= maxLon && MaxLat >= minLat && MinLat <= maxLat;
}

/// <summary>
/// Resolves the PLATEAU static index (https://plateauview.mlit.go.jp/datacatalog/3dtiles/)
/// into at most one tileset per municipality, covering the request area.
/// </summary>
internal static class PlateauDatasetIndex
{
    // Latest release per LOD and texture variant.
    private const string IndexUrlFormat =
        "https://api.plateauview.mlit.go.jp/datacatalog/3dtiles/all-bldg-lod{0}{1}-latest/tileset.json";

    /// <summary>
    /// Highest LOD first; this sets the order the indexes are fetched in, while the final choice is
    /// made by sorting.
    /// </summary>
    private static readonly int[] LodPreference = { 3, 2, 1 };

    // Texture variants; the notexture one is preferred.
    private static readonly (string suffix, bool hasTexture)[] TextureVariants =
    {
        ("-notexture", false),
        ("", true)
    };

    /// <summary>
    /// Cached indexes newer than this are used without a network request.
    /// </summary>
    private static readonly TimeSpan IndexTtl = TimeSpan.FromDays(7);

    /// <summary>
    /// One dataset per municipality, best LOD that serves the request. Per area, LOD wins
    /// over texture. When no texture-free dataset covers the request, the texture variant is used.
    /// </summary>
    public static async Task<List<PlateauDataset>> ResolveAsync(
        System.Net.Http.HttpClient client,
        double minLat, double minLon, double maxLat, double maxLon,
        string cacheDir, Action<string>? logger, CancellationToken ct)
    {
        var candidates = new List<PlateauDataset>();

        foreach (int lod in LodPreference)
        {
            foreach (var (suffix, hasTexture) in TextureVariants)
            {
                // Cancellation is checked before each of the up to six index loads.
                ct.ThrowIfCancellationRequested();

                string? json = await LoadIndexAsync(client, lod, suffix, cacheDir, logger, ct);
                if (string.IsNullOrEmpty(json)) continue;

                candidates.AddRange(ParseIndex(json, lod, hasTexture).Where(d => d.Intersects(minLat, minLon, maxLat, maxLon)));
            }
        }

        // Per municipality, the highest LOD wins, then the texture-free variant; results are
        // sorted by area code so the order is stable.
        var resolved = candidates
            .GroupBy(d => d.AreaCode, StringComparer.Ordinal)
            .Select(g => g.OrderByDescending(d => d.Lod).ThenBy(d => d.HasTexture).First())
            .OrderBy(d => d.AreaCode, StringComparer.Ordinal)
            .ToList();

        return resolved;
    }

    private static async Task<string?> LoadIndexAsync(
        System.Net.Http.HttpClient client, int lod, string variantSuffix,
        string cacheDir, Action<string>? logger, CancellationToken ct)
    {
        string url = string.Format(CultureInfo.InvariantCulture, IndexUrlFormat, lod, variantSuffix);
        string cachePath = Path.Combine(cacheDir,
            FormattableString.Invariant($"plateau_index_lod{lod}{variantSuffix}.json"));

        // A fresh cache is read first; a read failure other than cancellation falls through to the
        // network.
        if (File.Exists(cachePath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(cachePath) < IndexTtl)
        {
            try { return await File.ReadAllTextAsync(cachePath, ct); }
            catch (OperationCanceledException) { throw; }
            catch { /* corrupt cache; refetch */ }
        }

        string? json = await HttpGetStringAsync(client, url, logger, ct);
        if (string.IsNullOrEmpty(json))
        {
            // When the network fails, a stale cached copy is still returned, whatever its age.
            if (File.Exists(cachePath))
            {
                logger?.Invoke($"PLATEAU: index lod{lod}{variantSuffix} unavailable, using cached copy");
                try { return await File.ReadAllTextAsync(cachePath, ct); }
                catch (OperationCanceledException) { throw; }
                catch { return null; }
            }

            return null;
        }

        try
        {
            Directory.CreateDirectory(cacheDir);
            await File.WriteAllTextAsync(cachePath, json, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch { /* cache is an optimization; the fetched copy is still used below */ }

        return json;
    }

    private static async Task<string?> HttpGetStringAsync(
        System.Net.Http.HttpClient client, string url, Action<string>? logger, CancellationToken ct)
    {
        // Up to three attempts, waiting 500 ms then 1000 ms between them.
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var response = await client.GetAsync(url, ct);
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStringAsync(ct);
                }

                // 404: the LOD/texture combination does not exist, not a transient fault.
                if (response.StatusCode == HttpStatusCode.NotFound) return null;
                if (attempt == 3)
                {
                    logger?.Invoke($"PLATEAU: {(int)response.StatusCode} fetching {url}");
                    return null;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                if (attempt == 3)
                {
                    logger?.Invoke($"PLATEAU: {ex.Message} fetching {url}");
                    return null;
                }
            }

            await Task.Delay(500 * attempt, ct);
        }

        return null;
    }

    /// <summary>
    /// Reads the area tilesets listed under the index root's children, with their
    /// bounding regions converted from radians to degrees.
    /// </summary>
    private static IEnumerable<PlateauDataset> ParseIndex(string json, int lod, bool hasTexture)
    {
        Newtonsoft.Json.Linq.JObject root;
        try
        {
            root = Newtonsoft.Json.Linq.JObject.Parse(json);
        }
        catch
        {
            yield break;
        }

        var children = root["root"]?["children"];
        if (children == null) yield break;

        foreach (var node in children)
        {
            // CKAN/PLATEAU tilesets have used both "uri" and "url" for content pointers
            string? contentUrl = (string?)node["content"]?["uri"] ?? (string?)node["content"]?["url"];
            if (string.IsNullOrEmpty(contentUrl)) continue;

            var region = node["boundingVolume"]?["region"];
            // Entries with no region array are skipped, as are entries whose bounds cannot be
            // read.
            if (region is not { HasValues: true }) continue;

            double west, south, east, north;
            try
            {
                // 3D Tiles regions are in radians, ordered west, south, east, north.
                west = (double)region[0]! * 180.0 / Math.PI;
                south = (double)region[1]! * 180.0 / Math.PI;
                east = (double)region[2]! * 180.0 / Math.PI;
                north = (double)region[3]! * 180.0 / Math.PI;
            }
            catch
            {
                continue;
            }

            string? areaCode = ExtractAreaCode(contentUrl);
            // Entries with no recognizable five-digit code are left out, because grouping needs
            // the code.
            if (areaCode == null) continue;

            yield return new PlateauDataset
            {
                AreaCode = areaCode,
                Lod = lod,
                HasTexture = hasTexture,
                TilesetUrl = contentUrl,
                MinLat = south, MinLon = west, MaxLat = north, MaxLon = east
            };
        }
    }

    /// <summary>
    /// Recovers the five-digit municipality code from asset paths such as
    /// "*_3dtiles_23212_toyota-shi_notexture/tileset.json": the first token after the
    /// <c>3dtiles</c> marker, otherwise the leading token of the asset directory.
    /// </summary>
    internal static string? ExtractAreaCode(string tilesetUrl)
    {
        // The last path segment containing the marker is taken as the asset directory.
        string? assetDir = tilesetUrl.Split('/').LastOrDefault(s => s.Contains("_3dtiles_", StringComparison.Ordinal));
        if (assetDir == null) return null;

        int markerIndex = assetDir.IndexOf("_3dtiles_", StringComparison.Ordinal);
        string[] afterMarker = assetDir[(markerIndex + "_3dtiles_".Length)..].Split('_');
        if (afterMarker.Length > 0 && IsAreaCode(afterMarker[0])) return afterMarker[0];

        string? leading = assetDir.Split('_').FirstOrDefault();
        return leading is not null && IsAreaCode(leading) ? leading : null;
    }

    /// <summary>
    /// Exactly five ASCII digits.
    /// </summary>
    private static bool IsAreaCode(string token) =>
        token.Length == 5 && token.All(char.IsAsciiDigit);
}
