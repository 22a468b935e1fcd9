namespace syrarix.Data;

/// <summary>
/// What analysis to do on the terrain.
/// </summary>
public enum TerrainAnalysisMode
{
    /// <summary>
    /// Calculate the elevation.
    /// </summary>
    Elevation,

    /// <summary>
    /// Calculate the slope in degrees.
    /// </summary>
    Slope
}
