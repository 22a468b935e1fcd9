/*
 * Holds one coordinate reference system's values; SearchText lower-cases the code, name, region
 * and kind into one string, which Search matches with ordinal comparisons.
 */
namespace syrarix.Core.Geolocation;

public sealed class CoordinateReferenceSystemInfo
{
    public int EpsgCode { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Wkt { get; init; } = string.Empty;
    public string Region { get; init; } = "Other";
    public bool IsProjected { get; init; }

    public string DisplayLabel => $"EPSG:{EpsgCode} | {Name}";
    public string SearchText => $"epsg:{EpsgCode} {EpsgCode} {Name} {Region} {(IsProjected ? "Projected" : "Geographic")}".ToLowerInvariant();
}
