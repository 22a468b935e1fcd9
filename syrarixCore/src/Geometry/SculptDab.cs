namespace syrarix.Core.Geometry;

/// <summary>
/// Brush operations. The first five follow the order of the brush list in the sculpt panel
/// (Sculpt, Smooth, Flatten, Pinch, Drag), whose index is cast to this enum.
/// </summary>
public enum SculptBrushMode
{
    Volume,
    Smooth,
    Plane,
    Pinch,
    Grab,
    Depth,
    TerrainDetail
}

/// <summary>
/// One brush imprint. A stroke is the list of its dabs, replayed in order.
/// </summary>
public struct SculptDab
{
    public SculptPoint Centre { get; set; }
    public SculptPoint Normal { get; set; }
    public double Radius { get; set; }
    /// <summary>Displacement in model units; for Depth the target offset from the centre.</summary>
    public double Strength { get; set; }
    public SculptBrushMode Mode { get; set; }
    public bool PreserveBoundary { get; set; }
    /// <summary>Share of the radius over which the effect fades out (0.05 to 1).</summary>
    public double Falloff { get; set; }
    /// <summary>Signed distance of the flatten plane from the centre along the normal.</summary>
    public double PlaneReference { get; set; }
    /// <summary>Movement of a grab dab since the previous dab.</summary>
    public SculptPoint Drag { get; set; }

    public SculptDab(SculptPoint centre, SculptPoint normal, double radius, double strength, SculptBrushMode mode,
        bool preserveBoundary = true, double falloff = 1, double planeReference = 0)
    {
        Centre = centre;
        Normal = normal;
        Radius = radius;
        Strength = strength;
        Mode = mode;
        PreserveBoundary = preserveBoundary;
        Falloff = falloff;
        PlaneReference = planeReference;
        Drag = default;
    }
}
