using syrarix.Data.LandCover;

namespace syrarix.Core.GIS.LandCover;

/// <summary>
/// One mapped land-cover area in model coordinates (document units): its class and its rings as
/// interleaved x,y pairs, outer ring first.
/// </summary>
public sealed class LandCoverFeature
{
    public LandCoverClass Class { get; set; }
    public float[] Outer { get; set; } = Array.Empty<float>();
    public List<float[]> Holes { get; set; } = new();
    public string? SourceId { get; set; }
}

/// <summary>A polygon of one land-cover layer: outer ring and holes as interleaved x,y pairs.</summary>
public sealed class LandCoverPolygonData
{
    public float[] Outer { get; set; } = Array.Empty<float>();
    public List<float[]> Holes { get; set; } = new();
}

/// <summary>All polygons of one class, in the order the classes are imprinted.</summary>
public sealed class LandCoverLayer
{
    public LandCoverClass Class { get; set; }
    public string Name => LandCoverTaxonomy.GetName(Class);
    public List<LandCoverPolygonData> Polygons { get; } = new();
}

/// <summary>The site's land cover split into one layer per class.</summary>
public sealed class LandCoverPartition
{
    public List<LandCoverLayer> Layers { get; } = new();
}

/// <summary>How features become layers and meshes, in document units.</summary>
public sealed class LandCoverCompileOptions
{
    /// <summary>Side of the cells the layer modifiers rasterise into.</summary>
    public double CellSize { get; set; }
    /// <summary>Polygons smaller than this area are left out.</summary>
    public double MinimumFeatureArea { get; set; }
    /// <summary>Width given to mapped lines (roads, paths, rails) to make them areas.</summary>
    public double LineWidth { get; set; }
}

/// <summary>One class's flat mesh in a partition of the site.</summary>
public sealed class LandCoverPiece
{
    public LandCoverClass Class { get; init; }
    public syrarix.Core.Geometry.CoreMesh Mesh { get; init; } = null!;
}

/// <summary>The site split into one mesh per land-cover class; Ground is what no class covers.</summary>
public sealed class TerrainPartitionResult : IDisposable
{
    public List<LandCoverPiece> Pieces { get; } = new();
    public syrarix.Core.Geometry.CoreMesh? Ground { get; set; }

    public void Dispose()
    {
        foreach (var piece in Pieces) piece.Mesh?.Dispose();
        Ground?.Dispose();
    }
}
