namespace syrarix.Core.Geometry;

/// <summary>
/// Mesh diagnostic results counting various topological problems.
/// </summary>
public class MeshDiagnostics
{
    /// <summary>Number of triangles with near-zero area.</summary>
    public int DegenerateFaces { get; init; }

    /// <summary>Number of edges shared by 3 or more triangles (non-manifold).</summary>
    public int NonManifoldEdges { get; init; }

    /// <summary>Number of vertices where the incident face fan is non-manifold.</summary>
    public int NonManifoldVertices { get; init; }

    /// <summary>Number of vertices not referenced by any face.</summary>
    public int IsolatedVertices { get; init; }

    /// <summary>Number of faces whose winding is inconsistent (inverted).</summary>
    public int InconsistentWindings { get; init; }

    /// <summary>Number of faces whose stored normal direction disagrees with the computed geometric normal.</summary>
    public int InvertedNormals { get; init; }

    /// <summary>True when any diagnostic issue was found.</summary>
    public bool HasProblems => 
        DegenerateFaces > 0 || 
        NonManifoldEdges > 0 || 
        NonManifoldVertices > 0 ||
        IsolatedVertices > 0 || 
        InconsistentWindings > 0 || 
        InvertedNormals > 0;
}

/// <summary>
/// Triangle quality statistics for a mesh.
/// </summary>
public class MeshQualityStats
{
    /// <summary>Minimum angle across all triangles in degrees.</summary>
    public float MinAngleDeg { get; init; }

    /// <summary>Maximum aspect ratio (longest edge / shortest edge) across all triangles.</summary>
    public float MaxAspectRatio { get; init; }

    /// <summary>Average aspect ratio across all triangles.</summary>
    public float AvgAspectRatio { get; init; }

    /// <summary>Number of triangles with an angle less than the configured threshold.</summary>
    public int SkinnyTriangleCount { get; init; }
}

/// <summary>
/// Combined mesh quality report including topology diagnostics and quality statistics.
/// </summary>
public class MeshQualityReport
{
    /// <summary>Number of unique vertices.</summary>
    public int VertexCount { get; init; }

    /// <summary>Number of triangles.</summary>
    public int TriangleCount { get; init; }

    /// <summary>Signed mesh volume (positive = outward normals).</summary>
    public double SignedVolume { get; init; }

    /// <summary>True if the mesh has inverted geometry (negative volume).</summary>
    public bool IsInverted => SignedVolume < 0;

    /// <summary>Topology diagnostics result.</summary>
    public MeshDiagnostics Diagnostics { get; init; } = null!;

    /// <summary>Triangle quality statistics.</summary>
    public MeshQualityStats QualityStats { get; init; } = null!;

    /// <summary>Percentage of triangles with consistent normal/winding (0-100).</summary>
    public float NormalConsistencyPercent
    {
        get
        {
            // An empty mesh counts as fully consistent, which also avoids dividing by zero.
            if (TriangleCount <= 0) return 100f;
            // Only InconsistentWindings lowers this; InvertedNormals has no effect. Example: 5
            // inconsistent out of 200 triangles gives 100 × (1 − 0.025) = 97.5. A count above
            // TriangleCount would push the result below 0.
            return 100f * (1f - (float)Diagnostics.InconsistentWindings / TriangleCount);
        }
    }

    /// <summary>
    /// Creates a mesh quality report from a CoreMesh.
    /// </summary>
    public static MeshQualityReport FromCoreMesh(CoreMesh mesh)
    {
        // Diagnostics and quality stats are read from the mesh as it is now, so call this after
        // cleanup to describe the cleaned result.
        var diag = mesh.GetDiagnostics();
        // 15 is the angle threshold for this report; triangles with a smaller angle are counted in
        // SkinnyTriangleCount.
        var stats = mesh.GetQualityStats(15f);
        return new MeshQualityReport
        {
            VertexCount = mesh.VertexCount,
            TriangleCount = mesh.TriangleCount,
            SignedVolume = mesh.SignedVolume,
            Diagnostics = diag,
            QualityStats = stats,
        };
    }
}
