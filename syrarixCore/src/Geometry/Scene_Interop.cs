namespace syrarix.Core.Geometry;

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Cut and fill values.
/// </summary>
public struct CutFillData
{
    /// <summary>
    /// Cut and fill values stored in the same order the native layer uses.
    /// </summary>
    public float Cut;
    public float Fill;
}

/// <summary>
/// Fill comes before Cut here, unlike CutFillData; field order must match the native struct.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct AdditionalMeshData
{
    public IntPtr VertexValues;
    public int VerticesLength;
    public float Fill;
    public float Cut;
}

/// <summary>
/// Mesh statistics returned from native cleanup operations.
/// </summary>
public struct MeshData
{
    /// <summary>
    /// Vertex and face counts of a mesh after native cleanup.
    /// </summary>
    public int vertexCount;
    public int faceCount;
}

/// <summary>
/// Cleanup operations available in the native mesh cleanup pipeline.
/// These must stay in sync with the native cleanup implementation.
/// </summary>
public enum MeshCleanupStep
{
    /// <summary>
    /// Members have no explicit numbers, so their position is the native code; reordering changes
    /// meaning.
    /// </summary>
    RemoveDegenerateFaces,
    WeldVertices,
    RemoveDuplicateFaces,
    ComputeNormals
}

/// <summary>
/// Sequential native layout; Normals has no length field, so it is read using the vertex count.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct RawMeshPointers
{
    public IntPtr Faces;
    public int FacesLength;
    public IntPtr Vertices;
    public int VerticesLength;
    public IntPtr Normals;
}

/// <summary>
/// Repair pipeline steps that must remain stable across native DLL versions.
/// Any new step must be appended at the end with the next available number;
/// existing values must never be reordered or changed.
/// </summary>
public enum BuildingRepairStep
{
    /// <summary>
    /// Numbers are sent to native code; a gap or renumber would run a different step.
    /// </summary>
    OrientFacesFromNormals         = 0,  // Re-orient faces so winding is consistent with normals
    RemoveDegenerateFaces          = 1,  // Drop zero-area / collinear triangles
    WeldVertices                   = 2,  // Merge coincident vertices
    RemoveDuplicateFaces           = 3,  // Drop exactly duplicate triangles
    RemoveOverlappingFaces         = 4,  // Drop co-planar overlapping triangles
    /// <summary>
    /// The number stays 5 even though this is described as a final step, because position in the
    /// list is not run order.
    /// </summary>
    RemoveGarbageTriangles         = 5,  // Final cleanup: remove garbage triangles
    ExtractExteriorShell           = 6,  // Alpha-shape hull of the largest component
    FilterConnectedComponents      = 7,  // Keep only the largest connected component
    UnifyNormals                   = 8,  // BFS-flood so adjacent faces agree on normal direction
    EnsureOutwardNormals           = 9,  // Flip all normals to face away from the global centroid
    OrientFacesByVisibility        = 10, // Flip individual faces whose normal points toward the interior (robust against concave shapes)
    DissolvePlanarFaces            = 11, // Merge adjacent coplanar triangles into their planar polygon faces before extruding
    ComputeCreaseNormals           = 12, // Finalize: weld coincident vertex positions, then compute smooth normals with face-connectivity gating
}

/// <summary>
/// Cutting operations
/// </summary>
public enum CuttingOperation
{
    /// <summary>
    /// Native code receives the numeric value; None is 2, not 0, so a default-valued field means
    /// DeleteInside.
    /// </summary>
    DeleteInside  = 0,
    DeleteOutside = 1,
    None          = 2
}

/// <summary>
/// Enumerates the boolean operations supported by the clipping engine.
/// The numeric values must match the order expected by the native implementation.
/// </summary>
public enum BooleanOperation
{
    /// <summary>
    /// A default value of zero means InsideA, not Union.
    /// </summary>
    InsideA = 0,
    InsideB = 1,
    OutsideA = 2,
    OutsideB = 3,
    Union = 4,
    Intersection = 5,
    DifferenceBA = 6,
    DifferenceAB = 7
}

/// <summary>
/// Result codes returned by native embed/cut+fill operations.
/// Keep values aligned with the native C++ EmbedStructureStatus enum.
/// </summary>
public enum EmbedStructureStatus : byte
{
    /// <summary>
    /// Byte sized to match the native enum; only zero is success.
    /// </summary>
    Success = 0,
    EmptyBase = 1,
    EmptyStructure = 2,
    StructureIsClosed = 3,
    MultipleStructureBoundaries = 4,
    NonManifoldInput = 5,
    DegenerateBoundary = 6,
    InvalidAngle = 7,
    StructureOutsideBase = 8,
    ProjectionMissedBase = 9,
    ProjectionCrossesBaseBoundary = 10,
    SelfIntersectingProjection = 11,
    NumericalFailure = 12
}

/// <summary>
/// Face kind codes returned by native cut+fill operations and used by the renderer
/// to colour generated/projection faces independently from the original base.
/// Keep values aligned with the native C++ EmbeddedFaceKind enum.
/// </summary>
public enum EmbeddedFaceKind : byte
{
    /// <summary>
    /// Byte sized for native interop; the renderer colours generated faces by these codes.
    /// </summary>
    Base = 0,
    Structure = 1,
    CutProjection = 2,
    FillProjection = 3
}
