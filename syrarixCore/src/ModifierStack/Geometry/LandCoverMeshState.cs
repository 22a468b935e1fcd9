/*
 * Keeps a terrain mesh together with one land-cover class per triangle and derives class lists,
 * per-class triangle counts, per-vertex colours and per-class meshes from it. The colour and mesh
 * builders read the mesh's native vertex and index buffers through ReadArrays into managed arrays.
 * A triangle's class is found at the same position t in TriangleClasses as its three indices at 3t
 * to 3t+2.
 */
using System.Runtime.InteropServices;
using syrarix.Core.Geometry;
using syrarix.Data.LandCover;

namespace syrarix.Core.ModifierStack.Geometry;

/// <summary>
/// Terrain mesh with a land-cover class for each triangle, as produced by the land-cover layer
/// modifiers.
/// </summary>
public sealed class LandCoverMeshState : MeshDataState, IStackDataState
{
    public LandCoverClass[] TriangleClasses { get; }

    public LandCoverMeshState(CoreMesh coreMesh, LandCoverClass[] triangleClasses) : base(coreMesh)
    {
        TriangleClasses = triangleClasses ?? throw new ArgumentNullException(nameof(triangleClasses));
    }

    /// <summary>Classes present, in enum order.</summary>
    public IReadOnlyList<LandCoverClass> Classes => TriangleClasses.Distinct().OrderBy(c => c).ToList();

    /// <summary>
    /// Only classes that occur get a key, so a class with no triangles is absent rather than mapped
    /// to zero.
    /// </summary>
    public IReadOnlyDictionary<LandCoverClass, int> TriangleCountByClass =>
        TriangleClasses.GroupBy(c => c).ToDictionary(g => g.Key, g => g.Count());

    /// <summary>
    /// Both the mesh and the class array are duplicated, so editing the clone leaves this state
    /// untouched.
    /// </summary>
    IStackDataState IStackDataState.Clone() =>
        new LandCoverMeshState(CoreMesh.Duplicate(), (LandCoverClass[])TriangleClasses.Clone());

    /// <summary>RGBA bytes per vertex, each vertex in the colour of the last triangle using it.</summary>
    public byte[] BuildVertexColorsRgba()
    {
        var (_, indices) = ReadArrays();
        var colors = new byte[CoreMesh.VertexCount * 4];
        // Stops at the shorter of the class array and the index triples. Vertices used by no
        // triangle stay all zero, which is transparent black.
        for (int t = 0; t < TriangleClasses.Length && 3 * t + 2 < indices.Length; t++)
        {
            uint argb = LandCoverTaxonomy.GetColorArgb(TriangleClasses[t]);
            for (int k = 0; k < 3; k++)
            {
                int v = indices[3 * t + k];
                // Reorders ARGB to RGBA: for example 0xFF336699 becomes 0x33, 0x66, 0x99, 0xFF.
                colors[4 * v] = (byte)(argb >> 16);
                colors[4 * v + 1] = (byte)(argb >> 8);
                colors[4 * v + 2] = (byte)argb;
                colors[4 * v + 3] = (byte)(argb >> 24);
            }
        }
        return colors;
    }

    /// <summary>One new mesh per class present, holding that class's triangles; the caller owns them.</summary>
    public Dictionary<LandCoverClass, CoreMesh> BuildClassMeshes()
    {
        var (positions, indices) = ReadArrays();
        var result = new Dictionary<LandCoverClass, CoreMesh>();
        foreach (var cls in Classes)
        {
            // Maps a source vertex index to its index in this class's mesh, so a vertex shared by
            // several triangles of the class is copied once.
            var map = new Dictionary<int, int>();
            var vertices = new List<float>();
            var faces = new List<int>();
            for (int t = 0; t < TriangleClasses.Length; t++)
            {
                if (TriangleClasses[t] != cls) continue;
                for (int k = 0; k < 3; k++)
                {
                    int v = indices[3 * t + k];
                    if (!map.TryGetValue(v, out int local))
                    {
                        // The local index is taken before the three coordinates are appended, so
                        // the first new vertex gets 0 and the next gets 1.
                        map[v] = local = vertices.Count / 3;
                        vertices.Add(positions[3 * v]); vertices.Add(positions[3 * v + 1]); vertices.Add(positions[3 * v + 2]);
                    }
                    faces.Add(local);
                }
            }
            var surface = new SculptSurface { Positions = vertices.ToArray(), Indices = faces.ToArray() };
            // One float per position component, so the normals match Positions in length.
            surface.Normals = new float[surface.Positions.Length];
            surface.ComputeNormals(null);
            result[cls] = surface.ToMesh();
        }
        return result;
    }

    private (float[] positions, int[] indices) ReadArrays()
    {
        var positions = new float[CoreMesh.VertexCount * 3];
        var indices = new int[CoreMesh.TriangleCount * 3];
        // Skips the copy when the mesh has no vertices or no triangles.
        if (positions.Length > 0) Marshal.Copy(CoreMesh.VertexPointer, positions, 0, positions.Length);
        if (indices.Length > 0) Marshal.Copy(CoreMesh.TriangleIndexPointer, indices, 0, indices.Length);
        return (positions, indices);
    }
}
