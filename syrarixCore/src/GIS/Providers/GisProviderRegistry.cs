namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Registry that resolves the correct data providers for a given geographic location.
///
/// A provider is a candidate when:
/// 1. Its <see cref="ProviderCoverage.CountryCodes"/> include the requested country
///    (and its bounding box, if any, contains the location), or
/// 2. It has a bounding box containing the location, or
/// 3. It has no restrictions at all (global fallback).
/// Providers restricted to other countries than the requested one are excluded.
///
/// Candidates are sorted by smaller bounding box area first, then by
/// <see cref="ProviderCoverage.Priority"/> descending, then by registration order.
/// </summary>
public class GisProviderRegistry
{
    /// <summary>
    /// Each list keeps registration order, which is the final tie-breaker when resolving.
    /// </summary>
    private readonly List<IBuildingProvider> _buildingProviders = new();
    private readonly List<ITerrainProvider> _terrainProviders = new();
    private readonly List<ITreeProvider> _treeProviders = new();
    private readonly List<IPointCloudProvider> _pointCloudProviders = new();

    /// <summary>
    /// Registers a building data provider.
    /// </summary>
    public void Register(IBuildingProvider provider)
    {
        // Checked here so that resolution can call getCoverage without guarding against null
        // entries.
        if (provider == null)
            throw new ArgumentNullException(nameof(provider));
        _buildingProviders.Add(provider);
    }

    /// <summary>
    /// Registers a terrain data provider.
    /// </summary>
    public void Register(ITerrainProvider provider)
    {
        if (provider == null)
            throw new ArgumentNullException(nameof(provider));
        _terrainProviders.Add(provider);
    }

    /// <summary>
    /// Registers a tree data provider.
    /// </summary>
    public void Register(ITreeProvider provider)
    {
        if (provider == null)
            throw new ArgumentNullException(nameof(provider));
        _treeProviders.Add(provider);
    }

    /// <summary>
    /// Registers a point cloud data provider.
    /// </summary>
    public void Register(IPointCloudProvider provider)
    {
        if (provider == null)
            throw new ArgumentNullException(nameof(provider));
        _pointCloudProviders.Add(provider);
    }

    /// <summary>
    /// Resolves the best building provider for the given location.
    /// </summary>
    /// <param name="lat">WGS84 latitude.</param>
    /// <param name="lon">WGS84 longitude.</param>
    /// <param name="countryCode">
    /// Optional ISO 3166-1 alpha-2 country code (e.g. "GB", "US"). When supplied,
    /// providers restricted to other countries are excluded.
    /// </param>
    /// <returns>
    /// The best-ranked provider whose coverage includes the location,
    /// or <c>null</c> if none is registered.
    /// </returns>
    public IBuildingProvider? ResolveBuildingProvider(double lat, double lon, string? countryCode = null)
    {
        // The lambdas read Coverage on each call, so a provider's current coverage is used every
        // time a lookup runs.
        return Resolve(_buildingProviders, p => p.Coverage, lat, lon, countryCode);
    }

    /// <summary>
    /// Resolves the best terrain provider for the given location.
    /// </summary>
    public ITerrainProvider? ResolveTerrainProvider(double lat, double lon, string? countryCode = null)
    {
        return Resolve(_terrainProviders, p => p.Coverage, lat, lon, countryCode);
    }

    /// <summary>
    /// Resolves ALL terrain providers for the given location, ordered best first.
    /// </summary>
    public IReadOnlyList<ITerrainProvider> ResolveAllTerrainProviders(double lat, double lon, string? countryCode = null)
    {
        return ResolveAll(_terrainProviders, p => p.Coverage, lat, lon, countryCode);
    }

    /// <summary>
    /// Resolves ALL building providers for the given location, ordered best first.
    /// </summary>
    public IReadOnlyList<IBuildingProvider> ResolveAllBuildingProviders(double lat, double lon, string? countryCode = null)
    {
        return ResolveAll(_buildingProviders, p => p.Coverage, lat, lon, countryCode);
    }

    /// <summary>
    /// Resolves the best tree provider for the given location.
    /// </summary>
    public ITreeProvider? ResolveTreeProvider(double lat, double lon, string? countryCode = null)
    {
        return Resolve(_treeProviders, p => p.Coverage, lat, lon, countryCode);
    }

    /// <summary>
    /// Resolves ALL tree providers for the given location, ordered best first.
    /// </summary>
    public IReadOnlyList<ITreeProvider> ResolveAllTreeProviders(double lat, double lon, string? countryCode = null)
    {
        return ResolveAll(_treeProviders, p => p.Coverage, lat, lon, countryCode);
    }

    /// <summary>
    /// Resolves ALL point cloud providers for the given location, ordered best first.
    /// </summary>
    public IReadOnlyList<IPointCloudProvider> ResolveAllPointCloudProviders(double lat, double lon, string? countryCode = null)
    {
        return ResolveAll(_pointCloudProviders, p => p.Coverage, lat, lon, countryCode);
    }

    /// <summary>
    /// All registered building providers, ordered by priority descending.
    /// </summary>
    public IReadOnlyList<IBuildingProvider> BuildingProviders =>
        _buildingProviders.OrderByDescending(p => p.Coverage.Priority).ToList();

    /// <summary>
    /// All registered terrain providers, ordered by priority descending.
    /// </summary>
    public IReadOnlyList<ITerrainProvider> TerrainProviders =>
        _terrainProviders.OrderByDescending(p => p.Coverage.Priority).ToList();

    /// <summary>
    /// All registered tree providers, ordered by priority descending.
    /// </summary>
    public IReadOnlyList<ITreeProvider> TreeProviders =>
        _treeProviders.OrderByDescending(p => p.Coverage.Priority).ToList();

    /// <summary>
    /// All registered point cloud providers, ordered by priority descending.
    /// </summary>
    public IReadOnlyList<IPointCloudProvider> PointCloudProviders =>
        _pointCloudProviders.OrderByDescending(p => p.Coverage.Priority).ToList();

    #region Generic resolution

    /// <summary>
    /// Core resolution algorithm shared by all provider types.
    /// </summary>
    private static T? Resolve<T>(
        List<T> providers,
        Func<T, ProviderCoverage> getCoverage,
        double lat, double lon,
        string? countryCode)
    {
        // The first entry is the best-ranked. An empty list gives default, which is null for these
        // reference-type interfaces.
        var ranked = ResolveAll(providers, getCoverage, lat, lon, countryCode);
        return ranked.Count > 0 ? ranked[0] : default;
    }

    /// <summary>
    /// Returns all matching providers sorted by bounding box area, priority and registration order.
    /// </summary>
    private static List<T> ResolveAll<T>(
        List<T> providers,
        Func<T, ProviderCoverage> getCoverage,
        double lat, double lon,
        string? countryCode)
    {
        // Priority and Area are copied out once per provider, so the comparer does not call
        // getCoverage or recompute Area during the sort.
        var candidates = new List<(T Provider, int Priority, double Area, int Tier)>();

        int tierCounter = 0;
        foreach (var provider in providers)
        {
            var cov = getCoverage(provider);
            // A null array and an empty array both mean no country restriction.
            bool hasCountryCodes = cov.CountryCodes != null && cov.CountryCodes.Length > 0;

            bool countryMatch = false;
            // Without a requested country, countryMatch stays false, so a country-restricted
            // provider is kept only if its bounding box contains the point. If it has no box it is
            // dropped.
            if (!string.IsNullOrEmpty(countryCode) && hasCountryCodes)
            {
                foreach (var code in cov.CountryCodes!)
                {
                    // Case-insensitive, so "gb" matches "GB"; no other normalisation is applied.
                    if (string.Equals(code, countryCode, StringComparison.OrdinalIgnoreCase))
                    {
                        countryMatch = true;
                        break;
                    }
                }
            }

            // If provider has country restrictions and the requested country doesn't match,
            // exclude this provider entirely from candidates — it doesn't cover this country at all.
            if (hasCountryCodes && !string.IsNullOrEmpty(countryCode) && !countryMatch)
            {
                // The counter still advances for excluded providers, so Tier always equals the
                // provider's index in the registration list and stays unique within a call.
                tierCounter++;
                continue;
            }

            bool bboxMatch = false;
            // For a matching country, no bounding box means the whole country is covered. A box
            // narrows coverage further and must still contain the point.
            if (countryMatch)
                bboxMatch = !cov.BoundingBox.HasValue || cov.BoundingBox.Value.Contains(lat, lon);
            else if (cov.BoundingBox.HasValue)
                bboxMatch = cov.BoundingBox.Value.Contains(lat, lon);
            else if (!hasCountryCodes)
                bboxMatch = true; // Global provider (no restrictions at all)

            if (bboxMatch)
            {
                double area = cov.BoundingBox.HasValue ? cov.BoundingBox.Value.Area : double.MaxValue;
                candidates.Add((provider, cov.Priority, area, tierCounter));
            }

            // Tier is this provider's index in the list, unique per call, so the comparer never
            // reports two distinct candidates as equal. That makes the result deterministic even
            // though List.Sort is not stable.
            tierCounter++;
        }

        candidates.Sort((a, b) =>
        {
            // Unbounded providers get double.MaxValue, so any bounded match outranks a global or
            // country-only one regardless of priority. Two unbounded candidates tie on area and
            // fall through to priority.
            int cmp = a.Area.CompareTo(b.Area);
            if (cmp != 0) return cmp;
            // Arguments are swapped so a higher Priority sorts first.
            cmp = b.Priority.CompareTo(a.Priority);
            return cmp != 0 ? cmp : a.Tier.CompareTo(b.Tier);
        });

        // A fresh list is built on each call, so callers may keep or change it without affecting
        // the registry.
        var result = new List<T>(candidates.Count);
        foreach (var c in candidates)
            result.Add(c.Provider);

        return result;
    }

    #endregion
}
