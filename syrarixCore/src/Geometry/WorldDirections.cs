namespace syrarix.Core.Geometry;

/// <summary>
/// Represents a cardinal or primary world direction in space.
/// </summary>
public enum WorldDirections
{
    /// <summary>
    /// Top first, then compass directions running anticlockwise from East.
    /// </summary>
    Top,
    East,
    North,
    West,
    South
}
