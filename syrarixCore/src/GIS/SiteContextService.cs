/*
 * Fetches terrain, buildings and trees for one site, stage by stage in that order, and gathers
 * them into one result. For each enabled kind, the registry's providers are tried in turn, and the
 * first to yield data ends that stage. Each provider's progress callback is wrapped into a
 * SiteContextProgress tagged "Terrain", "Buildings" or "Trees". All providers share the cache
 * directory from the options.
 */
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using syrarix.Core.GIS.Providers;

namespace syrarix.Core.GIS;

/// <summary>What one site-context fetch asks for, and where its downloads are cached.</summary>
public sealed class SiteContextOptions
{
    public bool Terrain { get; set; } = true;
    public bool Buildings { get; set; } = true;
    public bool Trees { get; set; } = true;
    /// <summary>
    /// The default cache sits under the system temp directory, so downloads persist across fetches
    /// until that directory is cleared.
    /// </summary>
    public string CacheDir { get; set; } = Path.Combine(Path.GetTempPath(), "syrarix", "SiteContext");
}

/// <summary>Progress of one stage of a site-context fetch: done of total units.</summary>
public sealed class SiteContextProgress
{
    public SiteContextProgress(string stage, int done, int total)
    {
        Stage = stage;
        Done = done;
        Total = total;
    }

    public string Stage { get; }
    public int Done { get; }
    public int Total { get; }
}

public sealed class SiteContextResult
{
    public List<CoreMesh> TerrainMeshes { get; } = new();
    public List<CoreMesh> BuildingMeshes { get; } = new();
    /// <summary>
    /// Each tree is its shape parameters plus a latitude, longitude and altitude, as the tree
    /// provider returns them.
    /// </summary>
    public List<(TreeParameters Params, double Lat, double Lon, double Alt)> Trees { get; } = new();
    public string? BuildingProviderUsed { get; set; }
    public string? TerrainProviderUsed { get; set; }
}

/// <summary>
/// Fetches terrain, buildings and trees for a site from the registry's providers in their
/// resolved order: the first provider of a kind that yields data is used.
/// </summary>
public sealed class SiteContextService
{
    private readonly GisProviderRegistry _registry;

    public SiteContextService(GisProviderRegistry registry) => _registry = registry;

    public async Task<SiteContextResult> FetchAsync(
        double lat, double lon, double radiusMeters, string countryCode,
        CoordinateTransformer transformer, double metersToDoc, SiteContextOptions options,
        Action<string>? logger = null, Action<SiteContextProgress>? onProgress = null, CancellationToken ct = default)
    {
        // A null options object fetches all three kinds and uses the default cache directory.
        options ??= new SiteContextOptions();
        var result = new SiteContextResult();
        if (options.Terrain)
        {
            foreach (var provider in _registry.ResolveAllTerrainProviders(lat, lon, countryCode))
            {
                var meshes = await provider.FetchTerrainAsync(lat, lon, radiusMeters, transformer, metersToDoc, options.CacheDir,
                    logger, (done, total) => onProgress?.Invoke(new SiteContextProgress("Terrain", done, total)), ct);
                // A null or empty list falls through to the next provider, so an empty answer
                // never ends the terrain stage.
                if (meshes is not { Count: > 0 }) continue;
                result.TerrainMeshes.AddRange(meshes);
                result.TerrainProviderUsed = provider.Coverage.ProviderId;
                break;
            }
        }
        if (options.Buildings)
        {
            foreach (var provider in _registry.ResolveAllBuildingProviders(lat, lon, countryCode))
            {
                await provider.StreamBuildingsAsync(lat, lon, radiusMeters, transformer, metersToDoc, options.CacheDir,
                    batch => { lock (result.BuildingMeshes) result.BuildingMeshes.AddRange(batch); }, logger,
                    (done, total) => onProgress?.Invoke(new SiteContextProgress("Buildings", done, total)), ct);
                // The list only grows and is empty on entry to each provider, so a nonzero count
                // means this provider streamed at least one mesh.
                if (result.BuildingMeshes.Count == 0) continue;
                result.BuildingProviderUsed = provider.Coverage.ProviderId;
                break;
            }
        }
        if (options.Trees)
        {
            foreach (var provider in _registry.ResolveAllTreeProviders(lat, lon, countryCode))
            {
                var trees = await provider.FetchTreesAsync(lat, lon, radiusMeters, transformer, metersToDoc, options.CacheDir, logger, ct,
                    (done, total) => onProgress?.Invoke(new SiteContextProgress("Trees", done, total)));
                if (trees is not { Count: > 0 }) continue;
                result.Trees.AddRange(trees);
                // No provider id is recorded for trees, unlike terrain and buildings.
                break;
            }
        }
        return result;
    }
}
