/*
 * Divides site geometry into parts inside a plot boundary and parts around it. SplitAndSort builds
 * one vertical open wall mesh from the boundary (CreateOpenCutter, via ToPolylineCurve), splits
 * each input mesh against it in parallel, and classifies every piece by sampling face centres
 * against the boundary in plan (ClassifyMeshFast). SortTrees and SortByPoint apply the same plan
 * test to single points (ClassifyPoint). Each parallel loop gives every worker thread its own copy
 * of the boundary, and in SplitAndSort also of the cutter, and disposes all copies when the loop
 * ends; the shared mesh lists are written only under one lock.
 */
using syrarix.Core.GIS;
using Rhino.Geometry;
using Rhino.Runtime;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace syrarix.GIS
{
    internal static class SiteContextSplitter
    {
        /// <summary>
        /// Splits meshes using an Open Cutter (Infinite Vertical Prism).
        /// Returns the parts sorted into Plot and Context meshes.
        /// </summary>
        public static SplitResult SplitAndSort(
            IEnumerable<Mesh> meshes,
            Curve plotBoundary,
            double tolerance,
            bool createCaps = false)
        {
            // Every early exit returns this empty result, so null or empty input gives empty lists
            // rather than null.
            var result = new SplitResult();
            if (meshes == null || plotBoundary == null) return result;

            // 0. Extract Global Geometry
            var meshList = meshes as IList<Mesh> ?? meshes.ToList();
            if (meshList.Count == 0) return result;

            // Compute Terrain BBox
            BoundingBox terrainBbox = BoundingBox.Unset;
            // The union starts from Unset, so the box becomes valid only once some mesh
            // contributes a valid box; otherwise the next line ends the call.
            foreach (var m in meshList) terrainBbox.Union(m.GetBoundingBox(true));
            if (!terrainBbox.IsValid) return result;

            // 1. Build "Open Cutter" (Huge Vertical Extrusion)
            double extensionHeight = 20000.0;
            // The cutter is centred on the terrain's mid height and reaches 20000 units each way.
            // For a centre Z of 150 it runs from -19850 to 20150, so any terrain less than 40000
            // units tall lies within it.
            double minZ = terrainBbox.Center.Z - extensionHeight; // Start well below

            double totalHeight = extensionHeight * 2.0;
            var cutterBreps = new List<Brep>();

            // Try to create a proper Span Cutter (Vertical Wall) instead of a solid Extrusion.
            Mesh? properCutter = CreateOpenCutter(plotBoundary, minZ, totalHeight, tolerance, out cutterBreps);

            // The input meshes are added to context by reference, not copied.
            if (properCutter == null)
            {
                // No cutter: everything is context.
                result.ContextMeshes.AddRange(meshList);
                return result;
            }

            // --- LOCKS & STORAGE ---
            var lockObj = new object();

            // Thread-Local Cache. BoundaryPoly and Cutter are expensive to copy frequently.
            // Copy once per thread, reuse for all meshes cycled on that thread.
            var localBoundary = new ThreadLocal<Curve>(() => plotBoundary.DuplicateCurve(), trackAllValues: true);

            // trackAllValues lets the finally block reach and dispose every per-thread copy, not
            // just the one on the current thread.
            var localCutter = new ThreadLocal<Mesh>(() => properCutter.DuplicateMesh(), trackAllValues: true);

            try
            {
                // Meshes are processed concurrently, so the order of PlotMeshes and ContextMeshes
                // does not follow the input order.
                Parallel.ForEach(meshList, mesh =>
                {
                    if (mesh == null) return;

                    var boundary = localBoundary.Value!;
                    var cutter = localCutter.Value!;

                    // Mid-Poly Caps Logic
                    List<Mesh>? plotCaps = null;
                    if (createCaps)
                    {
                        // Caps are computed before the split, from the original mesh and this
                        // thread's cutter copy. They are used below only if the split produced
                        // parts.
                        plotCaps = MeshClipper.GenerateCapsFromIntersection(mesh, cutter, tolerance);
                    }

                    Mesh[]? parts = null;
                    try
                    {
                        // An exception from Split is swallowed and handled like no intersection,
                        // so a failing mesh is still classified whole below.
                        parts = mesh.Split(cutter);
                    }
                    catch { }

                    if (parts == null || parts.Length == 0)
                    {
                        // NO SPLIT OCCURRED.
                        var cls = ClassifyMeshFast(mesh, boundary);
                        // List<Mesh> is not thread-safe, so every write to the shared result lists
                        // goes through lockObj.
                        lock (lockObj)
                        {
                            if (cls == Classification.Inside) result.PlotMeshes.Add(mesh);
                            else result.ContextMeshes.Add(mesh);
                        }
                    }
                    else
                    {
                        // SPLIT OCCURRED.
                        bool hasPlot = false;
                        bool hasContext = false;

                        foreach (var part in parts)
                        {
                            // Compact drops unused vertices and degenerate faces left by the split
                            // before the part's faces are sampled.
                            part.Compact();

                            // Preserve user data of the source mesh on each part.
                            try
                            {
                                if (mesh != null && mesh.UserDictionary != null && mesh.UserDictionary.Count > 0)
                                {
                                    // Each part receives the source mesh's user dictionary
                                    // entries. A failure here is ignored so that it does not stop
                                    // the part from being sorted.
                                    part.UserDictionary.ReplaceContentsWith(mesh.UserDictionary);
                                }
                            }
                            catch { }

                            // Each part is classified on its own, so one source mesh can
                            // contribute pieces to both lists.
                            var partCls = ClassifyMeshFast(part, boundary);

                            lock (lockObj)
                            {
                                if (partCls == Classification.Inside)
                                {
                                    result.PlotMeshes.Add(part);
                                    hasPlot = true;
                                }
                                else
                                {
                                    result.ContextMeshes.Add(part);
                                    hasContext = true;
                                }
                            }
                        }

                        // Add Caps
                        if (plotCaps != null && plotCaps.Count > 0)
                        {
                            lock (lockObj)
                            {
                                // Caps go to every list that received a part, and each list gets
                                // its own duplicates so no cap instance appears in both. When the
                                // split produced nothing, the caps are dropped.
                                if (hasPlot) result.PlotMeshes.AddRange(plotCaps.Select(m => m.DuplicateMesh()));
                                if (hasContext) result.ContextMeshes.AddRange(plotCaps.Select(m => m.DuplicateMesh()));
                            }
                        }
                    }
                });
            }
            finally
            {
                // Runs even if the loop throws, disposing every thread's boundary and cutter copy
                // before the ThreadLocal containers themselves.
                foreach (var c in localBoundary.Values)
                    c?.Dispose();
                foreach (var m in localCutter.Values)
                    m?.Dispose();

                localBoundary.Dispose();
                localCutter.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Builds the cutter as a mesh of the boundary's vertical side walls only. The boundary is
        /// turned into a polyline, flattened to Z=0, lowered to minZ, closed, extruded up by
        /// height, stripped of near-horizontal planar faces and meshed. Any failed step returns
        /// null, and the one Brep built is also handed back through cutterBreps.
        /// </summary>
        private static Mesh? CreateOpenCutter(Curve boundary, double minZ, double height, double tolerance, out List<Brep> cutterBreps)
        {
            cutterBreps = new List<Brep>();

            // Infinite Vertical Extrusion of Boundary.
            // 1. Convert Boundary to PolylineCurve
            var tempBoundaryWait = ToPolylineCurve(boundary);

            // ToPolylineCurve can return the caller's own curve instance, so the duplicate made
            // next is what keeps the projection and translation from altering plotBoundary.
            if (tempBoundaryWait == null) return null;

            // 2. Flatten Boundary to Z=0 (Ensure 2D)
            var flatB = tempBoundaryWait.DuplicateCurve();

            // Use PlanarProjection to flatten (Project to Z=0)
            if (!flatB.Transform(Transform.PlanarProjection(Plane.WorldXY)))
            {
                return null;
            }

            // Projection puts every point at Z=0, so this translation places the whole curve
            // exactly at minZ.
            flatB.Translate(0, 0, minZ); // Move to bottom (Global minZ)

            // 3. Close if open
            if (!flatB.IsClosed) flatB.MakeClosed(tolerance);

            // 4. Extrude Open Cutter (Vertical Only)
            var extSurf = Surface.CreateExtrusion(flatB, new Vector3d(0, 0, height));
            if (extSurf == null)
            {
                return null;
            }

            // Convert to Brep (Open Box simulant)
            var brep = extSurf.ToBrep();
            if (brep == null)
            {
                return null;
            }

            // 5. Delete Caps (Faces with Z-normal) to Make it "Open"
            for (int i = brep.Faces.Count - 1; i >= 0; i--)
            {
                var face = brep.Faces[i];
                // Faces are visited from last to first so RemoveAt does not shift indices still to
                // be checked. A planar face counts as a cap when its normal at the domain midpoint
                // has |Z| above 0.9, which is within about 25.8 degrees of vertical.
                if (face.IsPlanar())
                {
                    var uv = face.Domain(0).Mid;
                    var vDomain = face.Domain(1).Mid;
                    var tn = face.NormalAt(uv, vDomain);
                    if (Math.Abs(tn.Z) > 0.9)
                    {
                        // It's a cap (Top or Bottom), remove it
                        brep.Faces.RemoveAt(i);
                    }
                }
            }
            // 6. Collect Brep for Cleanup
            cutterBreps.Add(brep);

            var meshingParams = MeshingParameters.FastRenderMesh;

            // CreateFromBrep can return several meshes. They are joined into one so that Split and
            // cap generation each work with a single cutter.
            var m = Mesh.CreateFromBrep(brep, meshingParams);
            if (m == null || m.Length == 0)
            {
                return null;
            }

            var superMesh = new Mesh();
            foreach (var submesh in m)
            {
                superMesh.Append(submesh);
            }
            // Normals are computed, unused data compacted and face orientation unified before the
            // mesh is returned as the cutter.
            superMesh.Normals.ComputeNormals();
            superMesh.Compact();
            superMesh.UnifyNormals();
            return superMesh;
        }

        /// <summary>
        /// Sorts trees (Point3d + Params) based on location.
        /// </summary>
        public static SplitResult SortTrees(IEnumerable<(TreeParameters Params, Point3d Origin)> trees, Curve plotBoundary)
        {
            // Null input yields an empty result, unlike SortByPoint, which puts every item in
            // context when only the boundary is null.
            var result = new SplitResult();
            if (trees == null || plotBoundary == null) return result;

            var localBoundary = new ThreadLocal<Curve>(() => plotBoundary.DuplicateCurve(), trackAllValues: true);

            try
            {
                Parallel.ForEach(trees, item =>
                {
                    // PlotTrees and ContextTrees are ConcurrentBags, so the parallel adds need no
                    // lock. Their enumeration order is arbitrary.
                    if (ClassifyPoint(item.Origin, localBoundary.Value!) == Classification.Inside)
                        result.PlotTrees.Add(item);
                    else
                        result.ContextTrees.Add(item);
                });
            }
            finally
            {
                foreach (var c in localBoundary.Values)
                    c?.Dispose();

                localBoundary.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Generic form of SortTrees. getOrigin supplies each item's point and may be called from
        /// several threads at once. The returned lists follow no set order.
        /// </summary>
        public static (List<T> Plot, List<T> Context) SortByPoint<T>(IEnumerable<T> items, Func<T, Point3d> getOrigin, Curve? plotBoundary)
        {
            var plot = new ConcurrentBag<T>();
            var context = new ConcurrentBag<T>();

            if (items == null)
            {
                return (Plot: plot.ToList(), Context: context.ToList());
            }

            // Unlike null items, a null boundary still returns every item, all of them as context.
            if (plotBoundary == null)
            {
                // No boundary: everything is context.
                foreach (var item in items) context.Add(item);
                return (Plot: plot.ToList(), Context: context.ToList());
            }

            var localBoundary = new ThreadLocal<Curve>(() => plotBoundary.DuplicateCurve(), trackAllValues: true);

            try
            {
                Parallel.ForEach(items, item =>
                {
                    var pt = getOrigin.Invoke(item);
                    if (ClassifyPoint(pt, localBoundary.Value!) == Classification.Inside)
                        plot.Add(item);
                    else
                        context.Add(item);
                });
            }
            finally
            {
                foreach (var c in localBoundary.Values)
                    c?.Dispose();

                localBoundary.Dispose();
            }

            return (Plot: plot.ToList(), Context: context.ToList());
        }

        private enum Classification { Inside, Outside, Crosses }

        /// <summary>
        /// Classifies a mesh by majority vote of sampled face centres, tested in plan with Z set to
        /// 0 and a tolerance of 0.01. Ties, including a mesh with no faces, return Outside. For 60
        /// faces the step is 2 and 30 centres are tested; for 20 faces every face is tested.
        /// </summary>
        private static Classification ClassifyMeshFast(Mesh mesh, Curve boundary)
        {
            int inside = 0; int outside = 0;
            int total = mesh.Faces.Count;
            // Sample up to 25 faces for speed
            int step = 1;
            if (total > 25) step = total / 25;

            for (int i = 0; i < total; i += step)
            {
                var c = mesh.Faces.GetFaceCenter(i);
                var res = boundary.Contains(new Point3d(c.X, c.Y, 0), Plane.WorldXY, 0.01);
                if (res == PointContainment.Inside) inside++;
                else if (res == PointContainment.Outside) outside++;
                // Points on the boundary are ignored
            }

            if (inside > outside) return Classification.Inside;
            return Classification.Outside;
        }

        /// <summary>
        /// Drops Z and tests the point in the world XY plane. A point on the boundary gives
        /// Outside, the same as a point outside it.
        /// </summary>
        private static Classification ClassifyPoint(Point3d pt, Curve boundary)
        {
            var res = boundary.Contains(new Point3d(pt.X, pt.Y, 0), Plane.WorldXY, 0.01);
            if (res == PointContainment.Inside) return Classification.Inside;
            return Classification.Outside;
        }

        /// <summary>
        /// Returns a PolylineCurve in one of three ways: the same instance if the curve already is
        /// one, a new curve from an exact polyline, or an approximation with 0.1 tolerance, 0.1
        /// angle tolerance and no segment length limits. The last of these can return null.
        /// </summary>
        public static PolylineCurve? ToPolylineCurve(Curve c)
        {
            if (c is PolylineCurve pc) return pc;
            if (c.TryGetPolyline(out var pl)) return new PolylineCurve(pl);
            return c.ToPolyline(0.1, 0.1, 0.0, 0.0);
        }

        /// <summary>
        /// Result of splitting operation.
        /// </summary>
        public class SplitResult
        {
            /// <summary>
            /// The mesh lists are plain Lists written under SplitAndSort's lock. The tree
            /// collections are ConcurrentBags that SortTrees' parallel loop fills directly.
            /// </summary>
            public List<Mesh> PlotMeshes { get; set; } = new List<Mesh>();
            public List<Mesh> ContextMeshes { get; set; } = new List<Mesh>();
            public ConcurrentBag<(TreeParameters Params, Point3d Origin)> PlotTrees { get; set; } = new ConcurrentBag<(TreeParameters, Point3d)>();
            public ConcurrentBag<(TreeParameters Params, Point3d Origin)> ContextTrees { get; set; } = new ConcurrentBag<(TreeParameters, Point3d)>();
        }
    }
}
