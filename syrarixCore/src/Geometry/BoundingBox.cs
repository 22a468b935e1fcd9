namespace syrarix.Core.Geometry;

/// <summary>
/// Represents a 3D bounding box.
/// </summary>
public struct BoundingBox
{
    /// <summary>
    /// Min and Max are stored as given; nothing here checks that Min does not exceed Max.
    /// </summary>
    public Vector3f Min;
    public Vector3f Max;

    public BoundingBox(Vector3f min, Vector3f max)
    {
        Min = min;
        Max = max;
    }
}
