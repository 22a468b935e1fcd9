using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using syrarix.Core.Geometry;
using CoreBox = syrarix.Core.Geometry.BoundingBox;
using CoreVector = syrarix.Core.Geometry.Vector3f;

namespace syrarix
{
    /// <summary>
    /// When and how the daylight sensor pass traces a simplified copy of large context meshes:
    /// near the sensors (inside the region) the context keeps its triangles; beyond it vertices
    /// are merged on a grid whose cell grows with the distance from the region.
    /// </summary>
    internal sealed class DaylightContextLodSettings
    {
        /// <summary>
        /// Context within this distance of the sensors keeps full detail.
        /// </summary>
        internal float RegionMarginMeters { get; init; } = 50f;

        /// <summary>
        /// Meshes with fewer triangles are traced as they are.
        /// </summary>
        internal int MinimumTriangles { get; init; } = 2000;

        /// <summary>
        /// Merge cell at the region's edge; it grows by CellGrowth per metre beyond it.
        /// </summary>
        internal float CellMeters { get; init; } = 1f;
        internal float CellGrowth { get; init; } = 0.05f;

        /// <summary>
        /// Edge length the refinement splits context down to near the sensors; 0 turns refinement
        /// off.
        /// </summary>
        internal float RefineMinimumEdgeMeters { get; init; }

        internal static DaylightContextLodSettings Resolve() => new();

        internal CoreBox Region(CoreBox sensors, float metersPerUnit)
        {
            float margin = RegionMarginMeters / Math.Max(metersPerUnit, 1e-9f);
            return new CoreBox(
                new CoreVector(sensors.Min.X - margin, sensors.Min.Y - margin, sensors.Min.Z - margin),
                new CoreVector(sensors.Max.X + margin, sensors.Max.Y + margin, sensors.Max.Z + margin));
        }

        internal static bool Contains(CoreBox outer, CoreBox inner) =>
            inner.Min.X >= outer.Min.X && inner.Min.Y >= outer.Min.Y && inner.Min.Z >= outer.Min.Z &&
            inner.Max.X <= outer.Max.X && inner.Max.Y <= outer.Max.Y && inner.Max.Z <= outer.Max.Z;

        /// <summary>
        /// A mesh qualifies when it is large and reaches beyond the region.
        /// </summary>
        internal bool Qualifies(int triangleCount, CoreBox mesh, CoreBox region, float metersPerUnit) =>
            triangleCount >= MinimumTriangles && !Contains(region, mesh);

        /// <summary>
        /// The vertices of the sensor surfaces, packed xyz, as the points refinement works toward.
        /// </summary>
        internal float[] ReferencePoints(List<(float[] Vertices, uint[] Triangles)> surfaces, float metersPerUnit) =>
            surfaces.SelectMany(surface => surface.Vertices).ToArray();

        /// <summary>
        /// Merges the vertices outside the region on a distance-graded grid and drops the
        /// triangles that collapse. Null when nothing merged.
        /// </summary>
        internal CoreMesh Simplify(CoreMesh source, CoreBox region, float metersPerUnit, ref NativeMethods.DistanceSimplifyStats stats)
        {
            var (vertices, triangles) = source.CopyPackedGeometry();
            float unitsPerMeter = 1f / Math.Max(metersPerUnit, 1e-9f);
            var cells = new Dictionary<(int, int, int, int), int>();
            var remap = new int[vertices.Length / 3];
            var merged = new List<float>();
            for (int v = 0; v < remap.Length; v++)
            {
                var p = new CoreVector(vertices[3 * v], vertices[3 * v + 1], vertices[3 * v + 2]);
                float distance = DistanceOutside(region, p);
                if (distance <= 0f)
                {
                    remap[v] = merged.Count / 3;
                    merged.AddRange(new[] { p.X, p.Y, p.Z });
                    continue;
                }
                float cell = (CellMeters + CellGrowth * distance / unitsPerMeter) * unitsPerMeter;
                int level = (int)Math.Log2(Math.Max(1f, cell / (CellMeters * unitsPerMeter)));
                float size = CellMeters * unitsPerMeter * (1 << Math.Min(level, 20));
                var key = ((int)MathF.Floor(p.X / size), (int)MathF.Floor(p.Y / size), (int)MathF.Floor(p.Z / size), level);
                if (!cells.TryGetValue(key, out int index))
                {
                    index = merged.Count / 3;
                    cells[key] = index;
                    merged.AddRange(new[] { p.X, p.Y, p.Z });
                }
                remap[v] = index;
            }

            var faces = new List<int>(triangles.Length);
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                int a = remap[triangles[t]], b = remap[triangles[t + 1]], c = remap[triangles[t + 2]];
                if (a != b && b != c && a != c)
                    faces.AddRange(new[] { a, b, c });
            }
            stats.InputTriangles = triangles.Length / 3;
            stats.OutputTriangles = faces.Count / 3;
            if (faces.Count == 0 || stats.OutputTriangles >= stats.InputTriangles)
                return null;
            return CreateMesh(merged.ToArray(), faces.ToArray());
        }

        /// <summary>
        /// Splits, once, the triangles that lie within RefineMinimumEdgeMeters of a reference point
        /// and have a longer edge. Null when none did.
        /// </summary>
        internal CoreMesh Refine(CoreMesh source, NearPointSet points, float metersPerUnit, out int inserted)
        {
            inserted = 0;
            if (RefineMinimumEdgeMeters <= 0f || points is null)
                return null;
            float edge = RefineMinimumEdgeMeters / Math.Max(metersPerUnit, 1e-9f);
            var (vertices, triangles) = source.CopyPackedGeometry();
            var outVertices = new List<float>(vertices);
            var faces = new List<int>(triangles.Length);
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                int a = (int)triangles[t], b = (int)triangles[t + 1], c = (int)triangles[t + 2];
                var pa = Vertex(vertices, a);
                var pb = Vertex(vertices, b);
                var pc = Vertex(vertices, c);
                var centroid = new CoreVector((pa.X + pb.X + pc.X) / 3f, (pa.Y + pb.Y + pc.Y) / 3f, (pa.Z + pb.Z + pc.Z) / 3f);
                float longest = MathF.Max(Distance(pa, pb), MathF.Max(Distance(pb, pc), Distance(pc, pa)));
                if (longest <= edge || !points.IsNear(centroid, edge + longest))
                {
                    faces.AddRange(new[] { a, b, c });
                    continue;
                }
                int ab = Add(outVertices, Mid(pa, pb)), bc = Add(outVertices, Mid(pb, pc)), ca = Add(outVertices, Mid(pc, pa));
                inserted += 3;
                faces.AddRange(new[] { a, ab, ca, ab, b, bc, ca, bc, c, ab, bc, ca });
            }
            return inserted == 0 ? null : CreateMesh(outVertices.ToArray(), faces.ToArray());
        }

        private static CoreMesh CreateMesh(float[] vertices, int[] faces)
        {
            var min = new CoreVector(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new CoreVector(float.MinValue, float.MinValue, float.MinValue);
            for (int i = 0; i + 2 < vertices.Length; i += 3)
            {
                min = new CoreVector(MathF.Min(min.X, vertices[i]), MathF.Min(min.Y, vertices[i + 1]), MathF.Min(min.Z, vertices[i + 2]));
                max = new CoreVector(MathF.Max(max.X, vertices[i]), MathF.Max(max.Y, vertices[i + 1]), MathF.Max(max.Z, vertices[i + 2]));
            }
            var handle = GCHandle.Alloc(vertices, GCHandleType.Pinned);
            try
            {
                IntPtr mesh = NativeMethods.CreateMeshFromRhinoFormat(handle.AddrOfPinnedObject(), vertices.Length / 3, faces,
                    faces.Length / 3, new CoreBox(min, max));
                return mesh == IntPtr.Zero ? null : new CoreMesh(mesh);
            }
            finally
            {
                handle.Free();
            }
        }

        private static float DistanceOutside(CoreBox box, CoreVector p)
        {
            float dx = MathF.Max(0f, MathF.Max(box.Min.X - p.X, p.X - box.Max.X));
            float dy = MathF.Max(0f, MathF.Max(box.Min.Y - p.Y, p.Y - box.Max.Y));
            float dz = MathF.Max(0f, MathF.Max(box.Min.Z - p.Z, p.Z - box.Max.Z));
            return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private static CoreVector Vertex(float[] vertices, int index) => new(vertices[3 * index], vertices[3 * index + 1], vertices[3 * index + 2]);
        private static CoreVector Mid(CoreVector a, CoreVector b) => new((a.X + b.X) / 2f, (a.Y + b.Y) / 2f, (a.Z + b.Z) / 2f);

        private static float Distance(CoreVector a, CoreVector b) =>
            MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

        private static int Add(List<float> vertices, CoreVector p)
        {
            vertices.AddRange(new[] { p.X, p.Y, p.Z });
            return vertices.Count / 3 - 1;
        }
    }

    /// <summary>
    /// Reference points (packed xyz), asked whether a point lies near one of them.
    /// </summary>
    internal sealed class NearPointSet : IDisposable
    {
        private readonly float[] _points;

        internal NearPointSet(float[] points) => _points = points ?? Array.Empty<float>();

        internal bool IsNear(CoreVector p, float radius)
        {
            float r2 = radius * radius;
            for (int i = 0; i + 2 < _points.Length; i += 3)
            {
                float dx = _points[i] - p.X, dy = _points[i + 1] - p.Y, dz = _points[i + 2] - p.Z;
                if (dx * dx + dy * dy + dz * dz <= r2)
                    return true;
            }
            return false;
        }

        public void Dispose()
        {
        }
    }
}
