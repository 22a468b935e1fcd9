/*
 * Builds a tree mesh from tree parameters through the native core mesh, places it at a plane, and
 * divides it into trunk and crown meshes by face order. Build generates the tree at the origin,
 * converts it to a Rhino mesh, then moves and reorients it. It then calls Split, which copies the
 * leading trunkFaceCount faces into one mesh and the remaining faces into another through
 * ExtractFaces. VegetationMeshGeometry carries the combined mesh, both parts and the trunk face
 * count together.
 */
using syrarix.Core.Geometry;
using syrarix.Core.GIS;
using syrarix.Utils;
using Rhino.Geometry;
using System;

namespace syrarix.SceneGeneration
{
    /// <summary>
    /// Holds one built tree; Trunk or Crown may be null when Split could not divide the combined
    /// mesh.
    /// </summary>
    internal sealed class VegetationMeshGeometry
    {
        public VegetationMeshGeometry(Mesh combined, Mesh trunk, Mesh crown, int trunkFaceCount)
        {
            Combined = combined;
            Trunk = trunk;
            Crown = crown;
            TrunkFaceCount = trunkFaceCount;
        }

        public Mesh Combined { get; }
        public Mesh Trunk { get; }
        public Mesh Crown { get; }
        public int TrunkFaceCount { get; }
    }

    internal static class VegetationMeshFactory
    {
        public static VegetationMeshGeometry Build(TreeParameters parameters, Plane orientation)
        {
            // A non-positive height yields null, and null is also returned when the native call or
            // the conversion produces nothing, so callers must handle a null result.
            if (parameters.Height <= 0)
                return null;

            Point3d baseCenter = orientation.Origin;
            CoreMesh coreMesh;
            int trunkFaceCount;
            using (var _ = VegetationPerformanceLog.Measure("tree variant: native CreateTree"))
                coreMesh = CoreMesh.CreateTree(parameters, 0f, 0f, 0f, out trunkFaceCount);
            using (coreMesh)
            {
                if (coreMesh == null)
                    return null;

                Mesh combined;
                using (var _ = VegetationPerformanceLog.Measure("tree variant: core mesh to Rhino mesh"))
                    combined = coreMesh.ToRhinoMesh(false);
                if (combined == null || combined.Faces.Count == 0)
                    return null;

                using (var _ = VegetationPerformanceLog.Measure("tree variant: normals and transform"))
                {
                    combined.Normals.ComputeNormals();
                    // Translating by the origin as a vector moves the base from (0,0,0) to the
                    // plane origin, so the rotation below pivots about the tree base.
                    combined.Translate(new Vector3d(baseCenter));
                    // For a world-aligned plane the transform is skipped. Otherwise the mesh is
                    // mapped from a world-Z plane at the base onto the requested plane, which
                    // tilts and yaws it about the base.
                    if (!IsWorldZ(orientation))
                    {
                        Transform transform = Transform.PlaneToPlane(new Plane(baseCenter, Vector3d.ZAxis), orientation);
                        combined.Transform(transform);
                    }
                }

                Mesh trunk;
                Mesh crown;
                using (var _ = VegetationPerformanceLog.Measure("tree variant: split trunk/crown"))
                    Split(combined, trunkFaceCount, out trunk, out crown);
                return new VegetationMeshGeometry(combined, trunk, crown, trunkFaceCount);
            }
        }

        /// <summary>
        /// Relies on the trunk faces occupying the first trunkFaceCount face slots. With 100 faces
        /// and trunkFaceCount 40, faces 0 to 39 form the trunk and faces 40 to 99 the crown. A
        /// count of zero or less leaves both null; a count covering every face makes the whole mesh
        /// the trunk and leaves crown null.
        /// </summary>
        public static void Split(Mesh combined, int trunkFaceCount, out Mesh trunk, out Mesh crown)
        {
            trunk = null;
            crown = null;
            if (combined == null || combined.Faces.Count == 0 || trunkFaceCount <= 0)
                return;

            if (trunkFaceCount >= combined.Faces.Count)
            {
                trunk = combined.DuplicateMesh();
                trunk.Normals.ComputeNormals();
                return;
            }

            trunk = ExtractFaces(combined, 0, trunkFaceCount);
            crown = ExtractFaces(combined, trunkFaceCount, combined.Faces.Count);
        }

        /// <summary>
        /// True only when the plane's Z points along world Z and its X axis lies within about
        /// 1e-6 of world ±X.
        /// </summary>
        public static bool IsWorldZ(Plane plane)
        {
            // IsParallelTo returns -1 for antiparallel vectors, so an upside-down plane also fails
            // this test.
            return plane.ZAxis.IsParallelTo(Vector3d.ZAxis, 1e-06) == 1
                && Math.Abs(plane.XAxis * Vector3d.XAxis) > 0.999999;
        }

        /// <summary>
        /// Copies faces from startFace up to, but not including, endFace into a new mesh. The remap
        /// table adds each source vertex once and reuses its new index for later faces, so two
        /// triangles sharing an edge give four vertices rather than six.
        /// </summary>
        private static Mesh ExtractFaces(Mesh source, int startFace, int endFace)
        {
            var target = new Mesh();
            var remap = new System.Collections.Generic.Dictionary<int, int>();
            for (int i = startFace; i < endFace; i++)
            {
                MeshFace sourceFace = source.Faces[i];
                bool quad = sourceFace.IsQuad;
                int[] sourceIndices = quad
                    ? new[] { sourceFace.A, sourceFace.B, sourceFace.C, sourceFace.D }
                    : new[] { sourceFace.A, sourceFace.B, sourceFace.C };
                int[] targetIndices = new int[sourceIndices.Length];
                for (int j = 0; j < sourceIndices.Length; j++)
                {
                    if (!remap.TryGetValue(sourceIndices[j], out int mapped))
                        remap[sourceIndices[j]] = mapped = target.Vertices.Add(source.Vertices[sourceIndices[j]]);
                    targetIndices[j] = mapped;
                }

                if (quad)
                    target.Faces.AddFace(targetIndices[0], targetIndices[1], targetIndices[2], targetIndices[3]);
                else
                    target.Faces.AddFace(targetIndices[0], targetIndices[1], targetIndices[2]);
            }

            target.Normals.ComputeNormals();
            return target;
        }
    }
}
