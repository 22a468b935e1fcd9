using System.Runtime.InteropServices;
using syrarix.Core.Geometry;

namespace syrarix.Core.GIS.Providers;

/// <summary>Turns a flat xyz vertex array and triangle indices from a building reader into a CoreMesh.</summary>
public static class BuildingProviderGeometry
{
    /// <summary>
    /// Null for fewer than one triangle or when the native kernel refuses the arrays. The metadata
    /// entries, when given, are copied onto the mesh.
    /// </summary>
    public static CoreMesh? CreateMesh(float[] vertices, int[] indices, IReadOnlyDictionary<string, string>? metadata)
    {
        if (vertices == null || indices == null || vertices.Length < 9 || indices.Length < 3) return null;

        var box = new BoundingBox(
            new Vector3f(float.MaxValue, float.MaxValue, float.MaxValue),
            new Vector3f(float.MinValue, float.MinValue, float.MinValue));
        for (int i = 0; i + 2 < vertices.Length; i += 3)
        {
            box.Min = new Vector3f(Math.Min(box.Min.X, vertices[i]), Math.Min(box.Min.Y, vertices[i + 1]), Math.Min(box.Min.Z, vertices[i + 2]));
            box.Max = new Vector3f(Math.Max(box.Max.X, vertices[i]), Math.Max(box.Max.Y, vertices[i + 1]), Math.Max(box.Max.Z, vertices[i + 2]));
        }

        // The vertex array stays pinned only for the duration of the native call.
        var pinned = GCHandle.Alloc(vertices, GCHandleType.Pinned);
        IntPtr meshPtr;
        try
        {
            meshPtr = NativeMethods.CreateMeshFromRhinoFormat(pinned.AddrOfPinnedObject(), vertices.Length / 3, indices, indices.Length / 3, box);
        }
        finally
        {
            pinned.Free();
        }
        if (meshPtr == IntPtr.Zero) return null;

        var mesh = new CoreMesh(meshPtr);
        if (metadata != null)
        {
            foreach (var pair in metadata)
                mesh.Metadata[pair.Key] = pair.Value;
        }
        return mesh;
    }
}
