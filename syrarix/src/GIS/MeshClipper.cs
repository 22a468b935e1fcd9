/*
 * Clips meshes to the plan footprint of boundary curves and caps the openings left by the cut.
 * ClipAndCap turns the curves into 2D rings for point-in-polygon tests and also extrudes them
 * vertically into one cutter mesh that spans the Z range of every mesh. Each mesh is then handled
 * in parallel: it is kept whole if its bounding box lies inside, dropped if sampled points find
 * nothing inside, and otherwise split by the cutter. After a split, the pieces whose face centers
 * are mostly inside are kept, along with caps built from the mesh/cutter intersection contours.
 * All containment tests use only X and Y, and RepairMesh is a separate welding utility that
 * nothing here calls.
 */
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using syrarix.Core.GIS;
using syrarix.Core.Geometry;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace syrarix.GIS
{
    public static class MeshClipper
    {
        /// <summary>
        /// Results are collected in a ConcurrentBag, so their order does not follow the input
        /// order, and a mesh that needs no cutting is returned as the same instance.
        /// </summary>
        public static List<Mesh> ClipAndCap(IEnumerable<Mesh> meshes, List<Curve> boundaries, double tolerance)
        {
            // With no boundaries, every input mesh is returned, null or invalid ones included,
            // because filtering only happens below.
            if (boundaries == null || boundaries.Count == 0 || meshes == null)
            {
                return meshes?.ToList() ?? new List<Mesh>();
            }

            var validMeshes = meshes.Where(m => m != null && m.IsValid).ToList();
            if (validMeshes.Count == 0)
            {
                return new List<Mesh>();
            }

            // 1. Prepare polygons for both containment checks and cutting
            var polygonBoundaries = CreatePolygonBoundaries(boundaries, tolerance);
            // If no curve yields a ring of at least four points, the valid meshes come back uncut.
            if (polygonBoundaries.Count == 0)
            {
                return validMeshes;
            }

            // Pre-calculate min/max Z for extrusion
            double minZ = double.MaxValue;
            double maxZ = double.MinValue;
            foreach (var m in validMeshes)
            {
                var bb = m.GetBoundingBox(true);
                if (bb.Min.Z < minZ) minZ = bb.Min.Z;
                if (bb.Max.Z > maxZ) maxZ = bb.Max.Z;
            }
            // The margin pushes the cutter walls past the top and bottom of every mesh; meshes
            // spanning Z 0 to 30 give walls from -100 to 130, a height of 230.
            minZ -= 100.0; // Add safety margin
            maxZ += 100.0;

            // 2. Extrude the boundaries
            var extrudedBreps = new List<Brep>();
            var extrudedMeshes = new List<Mesh>();
            foreach (var boundary in boundaries)
            {
                var extrusion = Surface.CreateExtrusion(boundary, Vector3d.ZAxis * (maxZ - minZ));
                if (extrusion != null)
                {
                    // This moves the extrusion from the curve's own height to minZ; a curve
                    // starting at Z 5 with minZ -100 is shifted by -105.
                    extrusion.Translate(0, 0, minZ - boundary.PointAtStart.Z);
                    var brep = extrusion.ToBrep();
                    if (brep != null)
                    {
                        // Remove caps to prevent exploding sliver faces at extreme angles
                        for (int i = brep.Faces.Count - 1; i >= 0; i--)
                        {
                            var f = brep.Faces[i];
                            if (f.IsPlanar())
                            {
                                Vector3d n = f.NormalAt(f.Domain(0).Mid, f.Domain(1).Mid);
                                if (Math.Abs(n.Z) > 0.9)
                                {
                                    brep.Faces.RemoveAt(i);
                                }
                            }
                        }

                        extrudedBreps.Add(brep);
                        
                        // Tessellate each extrusion for the cutter mesh
                        var brepMeshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                        if (brepMeshes != null)
                        {
                            extrudedMeshes.AddRange(brepMeshes);
                        }
                    }
                }
            }

            // Combine all individual tessellated meshes into one Cutter Mesh
            Mesh properCutter = new Mesh();
            foreach (var cmesh in extrudedMeshes)
            {
                properCutter.Append(cmesh);
            }
            properCutter.Compact();

            // 3. Process meshes
            var resultBag = new ConcurrentBag<Mesh>();

            // The lambda only reads properCutter and polygonBoundaries, which are shared, and
            // writes only to the thread-safe bag.
            Parallel.ForEach(validMeshes, mesh =>
            {
                // 1. Quick Containment Check: Is the mesh fully inside, outside, or touching?
                if (IsFullyInside(mesh, polygonBoundaries))
                {
                    resultBag.Add(mesh);
                    return;
                }

                if (IsFullyOutside(mesh, polygonBoundaries))
                {
                    return; // Drop completely
                }

                // 2. If it intersects, generate caps based on the intersection contours
                var caps = GenerateCapsFromIntersection(mesh, properCutter, tolerance);

                Mesh[] splitMeshes = null;
                try
                {
                    // Any exception leaves splitMeshes null, which sends the mesh to the
                    // whole-mesh fallback below.
                    splitMeshes = mesh.Split(properCutter);
                }
                catch
                {
                    // The boolean solver might crash on complex or self-intersecting input meshes
                    // We catch it to prevent the entire tool from crashing
                }

                bool partKept = false;
                if (splitMeshes != null && splitMeshes.Length > 0)
                {
                    foreach (var splitMesh in splitMeshes)
                    {
                        // Pieces are judged by their majority of face centers, so a piece
                        // straddling the boundary goes entirely one way.
                        if (IsPieceMostlyInside(splitMesh, polygonBoundaries, tolerance))
                        {
                            resultBag.Add(splitMesh);
                            partKept = true;
                        }
                    }
                }
                else
                {
                    // Split failed; if part of mesh is inside, keep the original mesh
                    if (ShouldKeepMesh(mesh, polygonBoundaries, tolerance))
                    {
                        resultBag.Add(mesh);
                        partKept = true;
                    }
                }

                // 3. Add the intersection caps if any part of the mesh was kept (survived split or failed split)
                if (partKept && caps.Count > 0)
                {
                    foreach (var cap in caps)
                    {
                        resultBag.Add(cap);
                    }
                }
            });

            return resultBag.ToList();
        }

        /// <summary>
        /// Each curve becomes a ring of [x, y] lists, and Z is discarded. The arguments to
        /// ToPolyline set the chord and angle tolerances both to tolerance and bound segment
        /// lengths to between 0.1 and 100. A ring needs at least four points, which is what a
        /// closed triangle with its start point repeated has, so curves that discretize to fewer
        /// are skipped.
        /// </summary>
        private static List<List<List<double>>> CreatePolygonBoundaries(List<Curve> boundaries, double tolerance)
        {
            // Create 2D coordinates for PolyUtils (do NOT offset inward; strict boundary)
            var polygonBoundaries = new List<List<List<double>>>();
            if (boundaries == null) return polygonBoundaries;

            foreach (var curve in boundaries)
            {
                var poly = curve.ToPolyline(tolerance, tolerance, 0.1, 100.0)?.ToPolyline(); // Discretize curve
                if (poly != null && poly.Count >= 4)
                {
                    var ring = new List<List<double>>();
                    foreach (var pt in poly)
                    {
                        ring.Add(new List<double> { pt.X, pt.Y });
                    }
                    polygonBoundaries.Add(ring);
                }
            }
            return polygonBoundaries;
        }

        /// <summary>
        /// MeshMeshAccurate returns polyline contours where the mesh meets the cutter walls, and
        /// these are turned into curves and joined into loops. If the join yields nothing, it is
        /// retried at 50 times the tolerance, so 0.001 becomes 0.05. If that also fails, the
        /// unjoined segments go straight to cap building. Any exception gives an empty list.
        /// </summary>
        public static List<Mesh> GenerateCapsFromIntersection(Mesh mesh, Mesh cutter, double tolerance)
        {
            List<Mesh> caps = new List<Mesh>();
            try
            {
                // Get intersection contours
                var intersections = Rhino.Geometry.Intersect.Intersection.MeshMeshAccurate(mesh, cutter, tolerance);
                if (intersections != null && intersections.Length > 0)
                {
                    var curves = intersections.Select(poly => poly.ToPolylineCurve()).Cast<Curve>().ToList();

                    // Join curves to create closed loops
                    var joined = Curve.JoinCurves(curves, tolerance);

                    // If joining fails at strict tolerance, try a slightly relaxed tolerance to ensure closed loops for solid caps
                    if (joined == null || joined.Length == 0)
                    {
                        joined = Curve.JoinCurves(curves, tolerance * 50.0);
                    }

                    var loops = joined != null && joined.Length > 0 ? joined.ToList() : curves;

                    if (loops != null && loops.Count > 0)
                    {
                        caps = CreateCapsFromCurves(loops, tolerance);
                    }
                }
            }
            catch
            {
                // Ignore contour joining or cap creation errors to prevent crashing
            }
            return caps;
        }

        /// <summary>
        /// Each loop is capped with a planar Brep when possible, and otherwise by meshing its
        /// closed polyline. An exception partway through returns the caps built so far.
        /// </summary>
        public static List<Mesh> CreateCapsFromCurves(List<Curve> loops, double tolerance)
        {
            List<Mesh> caps = new List<Mesh>();
            try
            {
                if (loops == null || loops.Count == 0) return caps;

                foreach (var loop in loops)
                {
                    // MakeClosed changes the caller's curve in place and accepts a gap up to 100
                    // times the tolerance; loops that are still open are skipped.
                    if (!loop.IsClosed)
                    {
                        loop.MakeClosed(tolerance * 100.0);
                    }

                    if (loop.IsClosed && loop.IsValid)
                    {
                        // Strategy 1: Planar Brep Cap
                        var capBreps = Brep.CreatePlanarBreps(loop, tolerance);
                        bool capSuccessful = false;

                        // A loop counts as capped once any of its planar Breps meshes to at least
                        // one mesh.
                        if (capBreps != null && capBreps.Length > 0)
                        {
                            foreach (var cb in capBreps)
                            {
                                // Fast, clean mesh for solid caps
                                var capMeshes = Mesh.CreateFromBrep(cb, MeshingParameters.FastRenderMesh);
                                if (capMeshes != null && capMeshes.Length > 0)
                                {
                                    foreach (var mesh in capMeshes)
                                    {
                                        caps.Add(mesh);
                                    }
                                    capSuccessful = true;
                                }
                            }
                        }

                        // Strategy 2: Polyline Triangulation (if planar brep failed)
                        if (!capSuccessful)
                        {
                            // The fallback discretizes the loop with the same settings as
                            // CreatePolygonBoundaries and triangulates the closed polyline
                            // directly.
                            var closedPoly = loop.ToPolyline(tolerance, tolerance, 0.1, 100.0);
                            if (closedPoly != null && closedPoly.ToPolyline() != null)
                            {
                                var polyMesh = Mesh.CreateFromClosedPolyline(closedPoly.ToPolyline());
                                if (polyMesh != null && polyMesh.IsValid)
                                {
                                    caps.Add(polyMesh);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Ignore cap creation errors to prevent crashing
            }
            return caps;
        }

        /// <summary>
        /// Welds vertices that share a 0.01-unit grid cell and lie within 0.01 of each other, then
        /// rewrites the faces and drops those that became degenerate. The mesh is modified in
        /// place. For example, X values 1.004 and 1.001 both round to cell 100 and merge, while
        /// 1.0049 and 1.0051 fall into cells 100 and 101 and stay apart even though they are 0.0002
        /// apart.
        /// </summary>
        public static void RepairMesh(Mesh m)
        {
            if (m == null) return;

            double weldTolerance = 0.01;
            var newVertices = new List<Point3d>();
            var vertMap = new int[m.Vertices.Count];

            // Keys are grid-cell indices, so lookups are constant time instead of comparing every
            // pair of vertices.
            var hashMap = new Dictionary<(long, long, long), int>();
            for (int i = 0; i < m.Vertices.Count; i++)
            {
                var v = m.Vertices[i];
                long gx = (long)Math.Round(v.X / weldTolerance);
                long gy = (long)Math.Round(v.Y / weldTolerance);
                long gz = (long)Math.Round(v.Z / weldTolerance);

                var key = (gx, gy, gz);
                if (hashMap.TryGetValue(key, out int mappedIndex))
                {
                    // Two points in the same cell can be up to about 0.017 apart across the cell
                    // diagonal, so distance is checked again; a failing vertex takes the cell key
                    // for itself.
                    if (newVertices[mappedIndex].DistanceTo(v) <= weldTolerance)
                    {
                        vertMap[i] = mappedIndex;
                        continue;
                    }
                }

                // New weld position
                hashMap[key] = newVertices.Count;
                vertMap[i] = newVertices.Count;
                newVertices.Add(v);
            }

            var newFaces = new List<MeshFace>();
            foreach (var f in m.Faces)
            {
                // For triangles D repeats C, so mapping D is always a valid index.
                int a = vertMap[f.A];
                int b = vertMap[f.B];
                int c = vertMap[f.C];
                int d = vertMap[f.D];

                // A face survives only if its adjacent corners still map to distinct welded
                // vertices.
                if (f.IsQuad)
                {
                    if (a != b && b != c && c != d && d != a)
                    {
                        newFaces.Add(new MeshFace(a, b, c, d));
                    }
                }
                else
                {
                    if (a != b && b != c && c != a)
                    {
                        newFaces.Add(new MeshFace(a, b, c));
                    }
                }
            }

            // Vertices and faces are replaced wholesale, so the index remapping above must be
            // finished before this step.
            m.Vertices.Clear();
            m.Vertices.AddVertices(newVertices);
            m.Faces.Clear();
            m.Faces.AddFaces(newFaces);

            // Normals are recomputed because the welded topology has changed, and then unified to
            // a consistent orientation.
            m.Vertices.CullUnused();
            m.Normals.ComputeNormals();
            m.UnifyNormals();
        }

        /// <summary>
        /// The mesh counts as inside when all eight bounding box corners pass the XY test; since Z
        /// is ignored, only the four distinct plan corners matter.
        /// </summary>
        private static bool IsFullyInside(Mesh m, List<List<List<double>>> boundaries, double tolerance = 1e-9)
        {
            BoundingBox bbox = m.GetBoundingBox(true);
            foreach (Point3d corner in bbox.GetCorners())
            {
                if (!IsPointInside(corner, boundaries, tolerance))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false at the first sign of contact and true only when every test fails. The
        /// tests run from cheap to costly: the box center, the 8 corners, the 28 midpoints of
        /// corner pairs, sampled vertices and face centers, boundary vertices inside the box, and
        /// box edges crossing polygon edges.
        /// </summary>
        private static bool IsFullyOutside(Mesh m, List<List<List<double>>> boundaries, double tolerance = 1e-9)
        {
            BoundingBox bbox = m.GetBoundingBox(true);

            // 1. Check center
            if (IsPointInside(bbox.Center, boundaries, tolerance))
                return false;

            // 2. Check all 8 bounding box corners
            Point3d[] corners = bbox.GetCorners();
            foreach (var corner in corners)
            {
                if (IsPointInside(corner, boundaries, tolerance))
                    return false;
            }
            
            // 3. Check corner-midpoints to capture thin slivers
            for (int i = 0; i < corners.Length; i++)
            {
                for (int j = i + 1; j < corners.Length; j++)
                {
                    Point3d midPoint = (corners[i] + corners[j]) * 0.5;
                    if (IsPointInside(midPoint, boundaries, tolerance))
                        return false;
                }
            }

            // 4. Check actual mesh vertices and face centers for tiny cushions/corners that don't touch bounding box faces
            if (MeshHasPointInside(m, boundaries, tolerance))
                return false;

            // 5. Edge-segment intersection tests
            foreach (var boundary in boundaries)
            {
                foreach (var pt in boundary)
                {
                    // A polygon vertex inside the box's plan rectangle means the boundary reaches
                    // into the mesh's footprint, even if no sampled mesh point is inside.
                    if (pt.Count >= 2 && pt[0] >= bbox.Min.X && pt[0] <= bbox.Max.X && pt[1] >= bbox.Min.Y && pt[1] <= bbox.Max.Y)
                        return false;
                }
                if (BoundingBoxEdgesIntersectPolygon(bbox, boundary, tolerance))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// This is used only when a split fails, and it decides whether to keep the whole uncut
        /// mesh.
        /// </summary>
        private static bool ShouldKeepMesh(Mesh mesh, List<List<List<double>>> boundaries, double tolerance)
        {
            if (mesh == null || !mesh.IsValid) return false;
            
            // Keep if it's fully inside
            if (IsFullyInside(mesh, boundaries, tolerance))
                return true;
            
            // Keep if it intersects any boundary
            if (MeshIntersectsBoundary(mesh, boundaries, tolerance))
                return true;
            
            // If it's fully outside, drop it!
            return false;
        }

        /// <summary>
        /// A strict majority is required, so ties are dropped: 5 of 10 faces inside gives 10 &gt;
        /// 10, false, while 6 of 10 is kept.
        /// </summary>
        private static bool IsPieceMostlyInside(Mesh piece, List<List<List<double>>> boundaries, double tolerance)
        {
            if (piece == null || !piece.IsValid || piece.Faces.Count == 0) return false;
            int inside = 0;
            for (int i = 0; i < piece.Faces.Count; i++)
            {
                if (IsPointInside(piece.Faces.GetFaceCenter(i), boundaries, tolerance))
                    inside++;
            }
            return inside * 2 > piece.Faces.Count;
        }

        /// <summary>
        /// Uses the same sequence of tests as IsFullyOutside, without the corner midpoints, and
        /// reports contact instead of its absence. Here the polygon-vertex test widens the box by
        /// the tolerance.
        /// </summary>
        private static bool MeshIntersectsBoundary(Mesh mesh, List<List<List<double>>> boundaries, double tolerance)
        {
            BoundingBox bbox = mesh.GetBoundingBox(true);
            if (!bbox.IsValid) return false;
            
            // 1. Check if the center of bounding box is inside the polygon (catches large intersections)
            if (IsPointInside(bbox.Center, boundaries, tolerance))
                return true;
            
            // 2. Check if any of the 8 corners of the bounding box are inside the polygon
            foreach (var corner in bbox.GetCorners())
            {
                if (IsPointInside(corner, boundaries, tolerance))
                    return true;
            }
            
            // 2.5. Check actual mesh vertices and face centers for tiny cushions/corners (slivers)
            if (MeshHasPointInside(mesh, boundaries, tolerance))
                return true;

            // 3. Check if any boundary point is inside the mesh bounding box (rough horizontal check)
            foreach (var boundary in boundaries)
            {
                foreach (var pt in boundary)
                {
                    if (pt.Count >= 2)
                    {
                        if (pt[0] >= bbox.Min.X - tolerance && pt[0] <= bbox.Max.X + tolerance &&
                            pt[1] >= bbox.Min.Y - tolerance && pt[1] <= bbox.Max.Y + tolerance)
                        {
                            return true;
                        }
                    }
                }
                
                // 4. Project bounding box horizontal edges onto polygon boundaries
                if (BoundingBoxEdgesIntersectPolygon(bbox, boundary, tolerance))
                    return true;
            }
            
            return false;
        }

        /// <summary>
        /// Sampling caps the work on large meshes. Integer division keeps the stride at 1 below
        /// 1024 vertices, so 1000 vertices are all tested, while 2048 gives a stride of 4 and 512
        /// tests; faces are thinned the same way against 256.
        /// </summary>
        private static bool MeshHasPointInside(Mesh mesh, List<List<List<double>>> boundaries, double tolerance)
        {
            int stride = Math.Max(1, mesh.Vertices.Count / 512);
            for (int i = 0; i < mesh.Vertices.Count; i += stride)
            {
                var v = mesh.Vertices[i];
                if (IsPointInside(new Point3d(v.X, v.Y, v.Z), boundaries, tolerance))
                {
                    return true;
                }
            }

            int faceCount = mesh.Faces.Count;
            int faceStride = Math.Max(1, faceCount / 256);
            for (int i = 0; i < faceCount; i += faceStride)
            {
                var fc = mesh.Faces.GetFaceCenter(i);
                if (IsPointInside(fc, boundaries, tolerance))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tests the four plan edges of the box against every polygon edge. The modulo on j wraps
        /// the last vertex back to the first, and for a ring that repeats its start this wrap edge
        /// has zero length.
        /// </summary>
        private static bool BoundingBoxEdgesIntersectPolygon(BoundingBox bbox, List<List<double>> polygon, double tolerance)
        {
            Point3d min = bbox.Min;
            Point3d max = bbox.Max;
            
            // 4 horizontal edges of the bounding box
            Point2d[] bboxEdges = new[] {
                new Point2d(min.X, min.Y), new Point2d(max.X, min.Y),
                new Point2d(max.X, max.Y), new Point2d(min.X, max.Y)
            };
            
            for (int i = 0; i < bboxEdges.Length; i++)
            {
                Point2d p1 = bboxEdges[i];
                Point2d p2 = bboxEdges[(i + 1) % bboxEdges.Length];
                
                for (int j = 0; j < polygon.Count; j++)
                {
                    var pA = polygon[j];
                    var pB = polygon[(j + 1) % polygon.Count];
                    if (pA.Count >= 2 && pB.Count >= 2)
                    {
                        Point2d p3 = new Point2d(pA[0], pA[1]);
                        Point2d p4 = new Point2d(pB[0], pB[1]);
                        
                        if (SegmentsIntersect(p1, p2, p3, p4, tolerance))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Near-zero orientations are treated as collinear and accepted when the point lies within
        /// the other segment's rectangle. Otherwise the segments cross only if each one's endpoints
        /// fall on opposite sides of the other. The tolerance is compared with a cross product, an
        /// area-like value, not with a distance.
        /// </summary>
        private static bool SegmentsIntersect(Point2d p1, Point2d p2, Point2d p3, Point2d p4, double tolerance)
        {
            double d1 = Orientation(p1, p2, p3);
            double d2 = Orientation(p1, p2, p4);
            double d3 = Orientation(p3, p4, p1);
            double d4 = Orientation(p3, p4, p2);
            
            if (Math.Abs(d1) <= tolerance && OnSegment(p1, p3, p2, tolerance)) return true;
            if (Math.Abs(d2) <= tolerance && OnSegment(p1, p4, p2, tolerance)) return true;
            if (Math.Abs(d3) <= tolerance && OnSegment(p3, p1, p4, tolerance)) return true;
            if (Math.Abs(d4) <= tolerance && OnSegment(p3, p2, p4, tolerance)) return true;
            
            return ((d1 > 0) != (d2 > 0)) && ((d3 > 0) != (d4 > 0));
        }

        /// <summary>
        /// Twice the signed area of triangle abc: positive when c is left of a→b, so a=(0,0),
        /// b=(1,0), c=(0,1) gives 1·1−0·0 = 1.
        /// </summary>
        private static double Orientation(Point2d a, Point2d b, Point2d c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        /// <summary>
        /// Tests only the bounding rectangle of a and b, so it is meaningful only after the caller
        /// has established collinearity.
        /// </summary>
        private static bool OnSegment(Point2d a, Point2d p, Point2d b, double tolerance)
        {
            return p.X >= Math.Min(a.X, b.X) - tolerance && p.X <= Math.Max(a.X, b.X) + tolerance &&
                   p.Y >= Math.Min(a.Y, b.Y) - tolerance && p.Y <= Math.Max(a.Y, b.Y) + tolerance;
        }

        /// <summary>
        /// Z is dropped, and the rings act as a union: the point counts if PolyUtils finds it
        /// inside, or on an edge of, any ring.
        /// </summary>
        private static bool IsPointInside(Point3d pt, List<List<List<double>>> boundaries, double tolerance = 1e-9)
        {
            var p = new List<double> { pt.X, pt.Y };
            foreach (var b in boundaries)
            {
                if (PolyUtils.IsPointInPolygon(b, p) || PolyUtils.IsPointOnEdge(b, p, tolerance))
                    return true;
            }
            return false;
        }
    }
}
