namespace syrarix.Core.Geometry;

/// <summary>
/// The default zero value is Cut.
/// </summary>
public enum BoundaryClipMode
{
    /// <summary>Cut exactly at the boundary — geometry outside the polygon is removed.</summary>
    Cut              = 0,
    /// <summary>Keep any object whose centre falls within the polygon, even if it extends beyond it.</summary>
    KeepWholeByCenter = 1,
}
