namespace syrarix.Core.GIS;

/// <summary>
/// Shape of one procedural tree, in document units for Height and CrownWidth. A value type, so
/// copies taken from <see cref="Default"/> can be changed freely. The defaults are the tree panel's
/// starting values.
/// </summary>
public struct TreeParameters
{
    public double Height;
    public double CrownWidth;
    /// <summary>Crown roundness, 0–1.</summary>
    public double Bulge;
    /// <summary>Crown base height as a fraction of the tree height, 0–0.7.</summary>
    public double Lift;
    /// <summary>Crown mesh detail, 48–192.</summary>
    public int Complexity;
    public int Seed;
    public CrownStyle CrownStyle;
    public TreeSeason Season;
    /// <summary>Crown porosity, 0–1.</summary>
    public double Porosity;
    /// <summary>Display transparency of the crown, 0–1.</summary>
    public double Transparency;

    public static TreeParameters Default => new TreeParameters
    {
        Height = 12.0,
        CrownWidth = 7.2,
        Bulge = TreeShapeResolver.DefaultBulgeRound,
        Lift = 0.2,
        Complexity = 62,
        Seed = 0,
        CrownStyle = CrownStyle.Blob,
        Season = TreeSeason.Summer,
        Porosity = 0.2,
        Transparency = 0.0
    };

    /// <summary>Crown opacity for display, the complement of <see cref="Transparency"/>.</summary>
    public float GetDisplayOpacity() => (float)(1.0 - Math.Clamp(Transparency, 0.0, 1.0));
}
