using syrarix.Core.ModifierStack.Geometry;
using syrarix.Data.LandCover;

namespace syrarix.Core.GIS.LandCover;

/// <summary>
/// Land cover compiled into one outline set per class, to be turned into layer modifiers of a
/// terrain stack.
/// </summary>
public sealed class LandCoverPartition
{
    public List<LandCoverLayerData> Layers { get; } = new();
    /// <summary>Cell size, in model units, the outlines were compiled at.</summary>
    public double CellSize { get; set; }
    public bool IsEmpty => Layers.Count == 0;
}

/// <summary>The outlines of one land-cover class.</summary>
public sealed class LandCoverLayerData
{
    public LandCoverClass Class { get; set; }
    public string? MaterialName { get; set; }
    public List<LandCoverPolygonData> Polygons { get; set; } = new();
}

/// <summary>
/// A terrain cut into per-class pieces, plus the ground that no class covers. Owns its meshes.
/// </summary>
public sealed class TerrainPartitionResult : IDisposable
{
    public List<TerrainPartitionPiece> Pieces { get; } = new();
    public Geometry.CoreMesh? Ground { get; set; }

    public void Dispose()
    {
        foreach (var piece in Pieces) piece.Mesh?.Dispose();
        Pieces.Clear();
        Ground?.Dispose();
        Ground = null;
    }
}

public sealed class TerrainPartitionPiece
{
    public LandCoverClass Class { get; set; }
    public Geometry.CoreMesh? Mesh { get; set; }
}
