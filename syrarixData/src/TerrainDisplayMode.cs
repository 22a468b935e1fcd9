namespace syrarix.Data;

/// <summary>
/// How terrain should be displayed in the 3D viewport.
/// </summary>
public enum TerrainDisplayMode
{
    /// <summary>
    /// In gray with the material applied.
    /// </summary>
    Material,

    /// <summary>
    /// In the colors of the satellite map.
    /// </summary>
    Satellite,

    /// <summary>
    /// In a gradient as an analysis was done.
    /// </summary>
    Analysis
}
