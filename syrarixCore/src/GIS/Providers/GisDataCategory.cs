namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Identifies a category of GIS data that a provider can fetch.
/// </summary>
[Flags]
public enum GisDataCategory
{
    /// <summary>
    /// Flag bits that can be combined, e.g. Buildings | Trees = 5; each new member must take the
    /// next unused power of two.
    /// </summary>
    Buildings = 1,
    Terrain = 2,
    Trees = 4,
    PointClouds = 8,
}
