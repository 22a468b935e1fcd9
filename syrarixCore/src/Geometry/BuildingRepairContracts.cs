/*
 * Plain data contracts for a building mesh repair run. Callers build one BuildingRepairStepConfig
 * per step, holding that step's tolerances and thresholds. The engine returns a
 * BuildingRepairReport with one BuildingRepairStepReport per step, each giving vertex and face
 * counts before and after, elements changed and elapsed time, plus totals for the run.
 */
namespace syrarix.Core.Geometry;

/// <summary>One per-step configuration descriptor. Constructed by callers; consumed by the engine.</summary>
public class BuildingRepairStepConfig
{
    public BuildingRepairStep Step { get; init; }
    /// <summary>
    /// Steps are on unless a caller sets Enabled to false at construction. All properties are
    /// init-only, so a config cannot change after it is built.
    /// </summary>
    public bool Enabled { get; init; } = true;

    // §4.1 CanonicalWeldTwins
    public float WeldTolerance { get; init; } = 0.001f;

    // §4.2 DeleteFlipTwins
    public float PlanarAngleThreshold { get; init; } = 2.0f;
    public float OverlapTolerance { get; init; } = 0.01f;

    // §4.3 QuantizeVertices
    public float AbsoluteMaxEdge { get; init; }

    // §4.4 DeleteSpuriousFaces
    public float MaxAspectRatio { get; init; } = 100.0f;
    public float SpanMultiplier { get; init; } = 10.0f;

    // §4.6 SubdivideCdtSurfaces
    public float RayGridSpacing { get; init; } = 0.50f;

    // §4.8 CreaseRecalc
    public float CreaseAngle { get; init; } = 10.0f;

    // §4.9 MoveCsoVertices
    public float VisibilityRayOffset { get; init; } = 0.005f;
    public float VisibilityTwinDistance { get; init; } = 0.15f;

    /// <summary>
    /// Defaults to true. AbsoluteMaxEdge and MinFaceCount have no initializer and so start at 0.
    /// </summary>
    public bool RemoveEnclosedTwins { get; init; } = true;

    public int MinFaceCount { get; init; }
}

public class BuildingRepairStepReport
{
    public BuildingRepairStep Step { get; init; }
    public int VerticesBefore { get; init; }
    public int VerticesAfter { get; init; }
    public int FacesBefore { get; init; }
    public int FacesAfter { get; init; }
    /// <summary>
    /// Number of elements the step changed, as reported by the engine.
    /// </summary>
    public int ElementsChanged { get; init; }
    public double ElapsedMs { get; init; }
}

public class BuildingRepairReport
{
    public RepairRoute Route { get; init; }
    /// <summary>
    /// Starts as an empty list, so reading it is null-free unless an initializer sets it to null.
    /// </summary>
    public List<BuildingRepairStepReport> Steps { get; init; } = new();
    public int TotalVerticesBefore { get; init; }
    public int TotalVerticesAfter { get; init; }
    public int TotalFacesBefore { get; init; }
    public int TotalFacesAfter { get; init; }
    public double TotalElapsedMs { get; init; }
}
