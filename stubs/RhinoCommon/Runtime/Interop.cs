// Stand-in for Rhino's Rhino.Runtime.Interop (RhinoCommon): the managed side of handing geometry to native
// code. Native code (stubs/native, RhinoMeshWrapper) sees a geometry as a RhinoNativeGeometry struct.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Rhino.Geometry;

namespace Rhino.Runtime
{
    /// <summary>
    /// The one layout both sides use for a geometry crossing to native code (sequential, 64-bit):
    /// <code>
    /// struct RhinoNativeGeometry {
    ///   int32   kind;            // 1 = mesh, 2 = point cloud
    ///   int32   vertexCount;     // vertices or points
    ///   float*  vertices;        // xyz, vertexCount*3 (single precision), or NULL
    ///   double* verticesDouble;  // xyz, vertexCount*3, or NULL
    ///   int32   faceCount;
    ///   int32*  faces;           // 4 ints per face (a,b,c,d; d == c for a triangle), or NULL
    ///   float*  normals;         // xyz per vertex, or NULL
    ///   float*  uvs;             // uv per vertex, or NULL
    ///   int32*  colors;          // ARGB per vertex/point, or NULL
    ///   double* values;          // one value per point (point clouds), or NULL
    /// };
    /// </code>
    /// A mirror made by <see cref="Interop.NativeGeometryNonConstPointer"/> belongs to its geometry and lives as
    /// long as it; native code may change its uvs in place. A struct that native code returns (for
    /// <see cref="Interop.CreateFromNativePointer"/>) is malloc'd, and so is each of its non-NULL arrays; the
    /// managed side copies it and frees the arrays and the struct with Marshal.FreeHGlobal.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct RhinoNativeGeometry
    {
        public int kind;
        public int vertexCount;
        public float* vertices;
        public double* verticesDouble;
        public int faceCount;
        public int* faces;
        public float* normals;
        public float* uvs;
        public int* colors;
        public double* values;
    }

    public static unsafe class Interop
    {
        public const int KindMesh = 1;
        public const int KindPointCloud = 2;

        // Point-cloud mirrors live as long as their cloud.
        private static readonly ConditionalWeakTable<PointCloud, CloudMirror> CloudMirrors = new ConditionalWeakTable<PointCloud, CloudMirror>();

        private sealed class CloudMirror
        {
            public IntPtr Ptr;
            ~CloudMirror() { FreeStruct(Ptr, true); }
        }

        /// <summary>The native mirror of a mesh or point cloud, filled afresh unless it still matches.</summary>
        public static IntPtr NativeGeometryNonConstPointer(GeometryBase geometry)
        {
            switch (geometry)
            {
                case Mesh mesh:
                    if (mesh.NativeMirror != IntPtr.Zero && mesh.MirrorCurrent) return mesh.NativeMirror;
                    var uv = mesh.TextureCoordinates.ToArray();
                    FreeMirror(mesh);
                    mesh.NativeMirror = Fill(KindMesh,
                        mesh.V.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray(),
                        mesh.F.SelectMany(f => new[] { f.A, f.B, f.C, f.D }).ToArray(), mesh.F.Count,
                        mesh.N.Count == mesh.V.Count ? mesh.N.SelectMany(n => new[] { n.X, n.Y, n.Z }).ToArray() : null,
                        uv.Length == mesh.V.Count && uv.Length > 0 ? uv.SelectMany(t => new[] { t.X, t.Y }).ToArray() : null,
                        mesh.C.Count == mesh.V.Count && mesh.C.Count > 0 ? mesh.C.Select(c => c.ToArgb()).ToArray() : null,
                        null, mesh.V.Count);
                    mesh.MirrorCurrent = true;
                    return mesh.NativeMirror;
                case PointCloud cloud:
                    var m = CloudMirrors.GetValue(cloud, _ => new CloudMirror());
                    FreeStruct(m.Ptr, true);
                    var pts = cloud.GetPoints();
                    m.Ptr = Fill(KindPointCloud, pts.SelectMany(p => new[] { (float)p.X, (float)p.Y, (float)p.Z }).ToArray(), null, 0, null, null,
                        cloud.Colors?.Take(cloud.N).ToArray(), cloud.Values?.Take(cloud.N).ToArray(), cloud.N);
                    return m.Ptr;
                default:
                    return IntPtr.Zero;
            }
        }

        public static IntPtr NativeGeometryConstPointer(GeometryBase geometry) => NativeGeometryNonConstPointer(geometry);

        /// <summary>A new mesh or point cloud copied from a struct that native code returned; the struct is freed.</summary>
        public static GeometryBase CreateFromNativePointer(IntPtr pGeometry)
        {
            if (pGeometry == IntPtr.Zero) return null;
            var g = (RhinoNativeGeometry*)pGeometry;
            int n = g->vertexCount;
            Point3d Vertex(int i) => g->verticesDouble != null
                ? new Point3d(g->verticesDouble[i * 3], g->verticesDouble[i * 3 + 1], g->verticesDouble[i * 3 + 2])
                : new Point3d(g->vertices[i * 3], g->vertices[i * 3 + 1], g->vertices[i * 3 + 2]);
            GeometryBase result = null;
            if (g->kind == KindMesh)
            {
                var mesh = new Mesh();
                if (g->vertices != null || g->verticesDouble != null)
                    for (int i = 0; i < n; i++) mesh.V.Add((Point3f)Vertex(i));
                if (g->faces != null)
                    for (int i = 0; i < g->faceCount; i++)
                        mesh.F.Add(new MeshFace(g->faces[i * 4], g->faces[i * 4 + 1], g->faces[i * 4 + 2], g->faces[i * 4 + 3]));
                if (g->normals != null)
                    for (int i = 0; i < n; i++) mesh.N.Add(new Vector3f(g->normals[i * 3], g->normals[i * 3 + 1], g->normals[i * 3 + 2]));
                if (g->uvs != null)
                    for (int i = 0; i < n; i++) mesh.UV.Add(new Point2f(g->uvs[i * 2], g->uvs[i * 2 + 1]));
                if (g->colors != null)
                    for (int i = 0; i < n; i++) mesh.C.Add(System.Drawing.Color.FromArgb(g->colors[i]));
                result = mesh;
            }
            else if (g->kind == KindPointCloud)
            {
                var cloud = new PointCloud();
                cloud.P = new Point3d[n];
                if (g->vertices != null || g->verticesDouble != null)
                    for (int i = 0; i < n; i++) cloud.P[i] = Vertex(i);
                cloud.N = n;
                if (g->colors != null) { cloud.Colors = new int[n]; Marshal.Copy((IntPtr)g->colors, cloud.Colors, 0, n); }
                if (g->values != null) { cloud.Values = new double[n]; Marshal.Copy((IntPtr)g->values, cloud.Values, 0, n); }
                result = cloud;
            }
            FreeStruct(pGeometry, true);
            return result;
        }

        internal static void FreeMirror(Mesh mesh)
        {
            FreeStruct(mesh.NativeMirror, true);
            mesh.NativeMirror = IntPtr.Zero;
            mesh.MirrorCurrent = false;
        }

        /// <summary>The uv array of a mesh's mirror while the mirror still matches the mesh and holds count uvs.</summary>
        internal static float* MirrorUvs(Mesh mesh, int count)
        {
            if (mesh.NativeMirror == IntPtr.Zero || !mesh.MirrorCurrent) return null;
            var g = (RhinoNativeGeometry*)mesh.NativeMirror;
            return g->vertexCount == count ? g->uvs : null;
        }

        private static IntPtr Fill(int kind, float[] xyz, int[] faces, int faceCount, float[] normals, float[] uvs, int[] colors, double[] values, int count)
        {
            var p = (RhinoNativeGeometry*)Marshal.AllocHGlobal(sizeof(RhinoNativeGeometry));
            *p = default;
            p->kind = kind;
            p->vertexCount = count;
            p->faceCount = faceCount;
            p->vertices = (float*)Copy(xyz, sizeof(float));
            p->verticesDouble = xyz == null ? null : (double*)Copy(Array.ConvertAll(xyz, f => (double)f), sizeof(double));
            p->faces = (int*)Copy(faces, sizeof(int));
            p->normals = (float*)Copy(normals, sizeof(float));
            p->uvs = (float*)Copy(uvs, sizeof(float));
            p->colors = (int*)Copy(colors, sizeof(int));
            p->values = (double*)Copy(values, sizeof(double));
            return (IntPtr)p;
        }

        private static void* Copy<T>(T[] data, int size) where T : unmanaged
        {
            if (data == null || data.Length == 0) return null;
            var dst = (void*)Marshal.AllocHGlobal(data.Length * size);
            fixed (T* src = data) Buffer.MemoryCopy(src, dst, data.Length * size, data.Length * size);
            return dst;
        }

        private static void FreeStruct(IntPtr ptr, bool arrays)
        {
            if (ptr == IntPtr.Zero) return;
            var g = (RhinoNativeGeometry*)ptr;
            if (arrays)
            {
                foreach (var a in new[] { (IntPtr)g->vertices, (IntPtr)g->verticesDouble, (IntPtr)g->faces, (IntPtr)g->normals, (IntPtr)g->uvs, (IntPtr)g->colors, (IntPtr)g->values })
                    if (a != IntPtr.Zero) Marshal.FreeHGlobal(a);
            }
            Marshal.FreeHGlobal(ptr);
        }
    }
}
