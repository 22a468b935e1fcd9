/*
 * Builds roof geometry for building footprints and appends it to a mesh the caller owns; the class
 * holds no state, and every generator only adds vertices and faces to the mesh it is given.
 * CreateRoof picks one route per call. Skillion goes to a single sloped plane. Across-oriented
 * gable shapes on non-rectangular footprints go to a ridge roof. Shapes with a skeleton go to
 * SkeletonRoof. Anything else becomes gabled or hipped and is roofed per outer ring through
 * CreateSingleRoof. CreateSingleRoof classifies a footprint as quad, L or U by simplifying it,
 * counting corners and counting reflex corners, then places faces by hand. If that fails, it uses
 * a ridge roof, an extrusion or a flat cap. Skillion and ridge roofs share one pattern:
 * triangulate a flat cap, lift each vertex with a height function, then close the gap down to
 * zBase with walls. Several branches call Weld or Unweld on the whole target mesh, which also
 * changes geometry appended before the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino;
using syrarix.Core.GIS;

namespace syrarix.GIS
{
    /// <summary>
    /// Stateless helper class; each public method writes into the Mesh argument rather than
    /// returning a new one.
    /// </summary>
    public static class OsmRoofGenerator
    {
        /// <summary>
        /// zBase is the eave height and zPeak the top of the roof. snapTolerance is passed only to
        /// the skeleton builder, and tolerance only to planar-brep capping. The routes are tried in
        /// a fixed order and the first one that succeeds returns.
        /// </summary>
        public static void CreateRoof(
            Mesh mesh,
            List<Polyline> rings,
            string roofShape,
            double zBase,
            double zPeak,
            Vector3d? downslope,
            string orientation,
            List<Line> skeleton,
            double snapTolerance,
            double tolerance)
        {
            // A null or empty ring list appends nothing.
            if (rings == null || rings.Count == 0) return;

            // roof:shape is free-form; one that cannot be normalized falls back to flat.
            roofShape = BuildingMassing.NormalizeShape(roofShape) ?? "flat";

            // orientation=across turns the ridge to run across the footprint's box axis.
            bool across = string.Equals(orientation, "across",
                System.StringComparison.OrdinalIgnoreCase);

            // Skillion: one plane over all rings, rising from zBase to zTop against the
            // downslope direction (or the footprint box axis when no direction is given).
            if (roofShape == "skillion")
            {
                // zPeak serves as the high edge of the slope; the skeleton and ring containment
                // are not consulted for skillion roofs.
                CreateSkillionRoof(mesh, rings, zBase, zPeak, downslope, across, tolerance);
                return;
            }

            // Non-rectangular footprints with an across ridge take the ridge roof; rectangles
            // with an across ridge skip the skeleton and use the quad generator.
            bool isQuadFootprint = AnalyzeShape(rings[0], out _) == RoofGeoType.Quad;
            // Only rings[0] is classified, so it is treated as the outer ring. If CreateRidgeRoof
            // returns false, control continues to the skeleton and generator paths below.
            if (across && !isQuadFootprint
                && SkeletonRoof.GableShapes.Contains(roofShape)
                && CreateRidgeRoof(mesh, rings, zBase, zPeak, ridgeAcross: true, tolerance))
                return;

            // A skeleton counts only when it is non-null and the normalized shape is one
            // SkeletonRoof supports.
            bool hasSkeleton = skeleton != null
                && SkeletonRoof.SupportedShapes.Contains(roofShape);
            // A rectangle with an across ridge deliberately skips the skeleton so the quad
            // generator can force the ridge direction. A false return from AppendSkeletonRoof
            // falls through to the generators.
            if (hasSkeleton && !(across && isQuadFootprint)
                && AppendSkeletonRoof(mesh, rings, skeleton, roofShape, zBase, zPeak, snapTolerance))
                return;

            // Without a usable skeleton, supported shapes are reduced to gabled or hipped.
            if (SkeletonRoof.GableShapes.Contains(roofShape)) roofShape = "gabled";
            else if (SkeletonRoof.SupportedShapes.Contains(roofShape)) roofShape = "hipped";

            // Rings whose first vertex lies inside another ring are treated as holes and get no
            // roof of their own; only the rings left over are roofed.
            var ringsToProcess = new List<Polyline>();

            for (int i = 0; i < rings.Count; i++)
            {
                var curr = rings[i];
                // Empty rings are skipped rather than tested or roofed.
                if (curr.Count == 0) continue;

                bool isContainedInOthers = false;
                for (int j = 0; j < rings.Count; j++)
                {
                    // Containment is judged by the first vertex alone. A ring with two or fewer
                    // points is never used as a container.
                    if (i != j && rings[j].Count > 2 && IsPointInPolygon(rings[j], curr[0]))
                    {
                        isContainedInOthers = true;
                        break;
                    }
                }

                if (!isContainedInOthers)
                {
                    ringsToProcess.Add(curr);
                }
            }

            // Safety fallback if topologically confused
            if (ringsToProcess.Count == 0 && rings.Count > 0)
            {
                // Reached only when every non-empty ring's first vertex lies inside some other
                // ring, or when all rings are empty.
                ringsToProcess.Add(rings[0]);
            }

            foreach (var outer in ringsToProcess)
            {
                // Each outer ring gets its own roof with the same heights; holes are not cut out
                // of these roofs.
                CreateSingleRoof(mesh, outer, roofShape, zBase, zPeak, across, tolerance);
            }
        }

        /// <summary>
        /// Roofs one footprint. Gabled and hipped outlines go through shape classification, and
        /// every path ends either in a return or in the extrusion/flat step at the bottom.
        /// </summary>
        private static void CreateSingleRoof(Mesh mesh, Polyline outer, string roofShape, double zBase, double zPeak, bool ridgeAcross, double tolerance)
        {
            // Face windings below are written for counter-clockwise outlines so that normals face
            // up; a clockwise ring is reversed in place first.
            if (outer.Count > 2 && IsClockwise(outer)) outer.Reverse();
            // CreateRoof has already normalized the shape, so this only matters when the method
            // receives a raw string.
            if (string.IsNullOrEmpty(roofShape)) roofShape = "flat";
            roofShape = roofShape.ToLowerInvariant();

            if (roofShape == "flat")
            {
                // A flat roof sits at zPeak, not zBase.
                CreateFlatRoof(mesh, outer, zPeak);
            }
            else if (roofShape == "pyramidal" || roofShape == "cone")
            {
                var center = GetVisualCenter(outer);
                // The apex sits over an interior point rather than the plain vertex average, so an
                // L-shaped footprint still gets its peak above the building.
                CreatePyramidalRoof(mesh, outer, zBase, zPeak, center);

                if (roofShape == "pyramidal")
                {
                    // An angle tolerance of 0 turns every edge between faces that are not coplanar
                    // into a hard crease, on the whole target mesh.
                    mesh.Unweld(0, true);
                }
                else if (roofShape == "cone")
                {
                    // Welding at 30 degrees lets the cone sides shade smoothly.
                    mesh.Weld(RhinoMath.ToRadians(30.0));
                }
            }
            else if (roofShape == "dome" || roofShape == "onion")
            {
                var center = GetVisualCenter(outer);
                // Dome and onion share one profile; see CreateDomeRoof.
                CreateDomeRoof(mesh, outer, zBase, zPeak, center);
            }
            else if (roofShape == "gabled" || roofShape == "hipped")
            {
                // The 20-degree simplification inside AnalyzeShape removes slight kinks. If it
                // yields no recognised shape, a 45-degree pass removes larger bends and may still
                // reach 4, 6 or 8 corners.
                var geoType = AnalyzeShape(outer, out var simplified);

                if (geoType == RoofGeoType.Unknown)
                {
                    geoType = AnalyzeShape(SimplifyPolyline(outer, 45.0), out simplified);
                }

                if (geoType == RoofGeoType.Quad)
                {
                    // By default the ridge starts on the shortest edge and runs along the
                    // building. Forcing the longest edge makes it run between the two long sides,
                    // across the footprint.
                    GenerateQuadRoof(mesh, simplified, zBase, zPeak, roofShape,
                        forcedRidgeEdgeIndex: ridgeAcross ? LongestQuadEdge(simplified) : (int?)null);
                    mesh.Unweld(0, true);
                    return;
                }
                else if (geoType == RoofGeoType.L_Shape)
                {
                    GenerateLShapeRoof(mesh, simplified, zBase, zPeak, roofShape);
                    mesh.Unweld(0, true);
                    return;
                }
                else if (geoType == RoofGeoType.U_Shape)
                {
                    GenerateUShapeRoof(mesh, simplified, zBase, zPeak, roofShape);
                    mesh.Unweld(0, true);
                    return;
                }
                else
                {
                    // Complex footprints (E/T/Plus shaped buildings)
                    // Build a ridge roof over the footprint's bounding box axis
                    if (CreateRidgeRoof(mesh, new List<Polyline> { outer }, zBase, zPeak, ridgeAcross, tolerance))
                        return;
                }
            }

            // A rise of more than 0.1 gets straight walls up to zPeak with a flat cap on top; a
            // smaller rise gets a flat cap at zBase.
            if (zPeak > zBase + 0.1)
            {
                CreateExtrusionRoof(mesh, outer, zBase, zPeak);
            }
            else
            {
                CreateFlatRoof(mesh, outer, zBase);
            }
        }

        /// <summary>
        /// Builds the roof from the tagged straight skeleton and appends it to the mesh.
        /// </summary>
        /// <returns>false when the skeleton is unusable, so the caller falls back to the generators</returns>
        private static bool AppendSkeletonRoof(
            Mesh mesh, List<Polyline> rings, List<Line> skeleton, string roofShape,
            double zBase, double zPeak, double snapTolerance)
        {
            // Rhino types are converted to plain (x, y) tuples. SkeletonRoof receives the rise
            // (zPeak - zBase), not the absolute peak.
            var roof = SkeletonRoof.Build(
                rings.Select(r => (IReadOnlyList<(double x, double y)>)r
                    .Select(p => (p.X, p.Y)).ToList()).ToList(),
                skeleton.Select(l => ((l.From.X, l.From.Y), (l.To.X, l.To.Y))).ToList(),
                roofShape, zBase, zPeak - zBase, snapTolerance);
            // A null result means the skeleton could not be used, so nothing is appended.
            if (roof == null) return false;

            var roofMesh = new Mesh();
            foreach (var (x, y, z) in roof.Vertices)
                roofMesh.Vertices.Add(x, y, z);
            // Triangles is a flat index list read three at a time; a trailing group with fewer
            // than three indices is ignored.
            for (int i = 0; i + 2 < roof.Triangles.Count; i += 3)
                roofMesh.Faces.AddFace(roof.Triangles[i], roof.Triangles[i + 1], roof.Triangles[i + 2]);

            // Unwelding keeps the seams between roof planes visibly sharp.
            roofMesh.Unweld(0, true);
            // The roof is built in its own mesh and unwelded before appending, so the unweld does
            // not touch geometry already in the target mesh.
            mesh.Append(roofMesh);
            return true;
        }

        /// <summary>
        /// Single-pitch roof over all rings, following the downslope direction. The cap is
        /// lifted onto one plane and the walls are filled up to it from zBase.
        /// </summary>
        private static void CreateSkillionRoof(
            Mesh mesh, List<Polyline> rings, double zBase, double zTop,
            Vector3d? downslope, bool across, double tolerance)
        {
            // One plane for the whole building, however many rings it arrives as.
            Vector3d d = downslope ?? BoxAxis(Box(rings[0]), across);
            // Only the horizontal part of the direction is used. Without a downslope, the
            // direction comes from the footprint box, taken perpendicular to its axis unless
            // across is set.
            d.Z = 0;
            // A zero direction cannot be unitized, and a non-positive rise has no slope; both
            // cases give a flat cap at zTop.
            if (!d.Unitize() || zTop <= zBase) { CreateFlatRoof(mesh, rings[0], zTop); return; }

            // With h = x·d, the height is zTop at the smallest h and zBase at the largest.
            // The range is taken over every ring, so a multipolygon shares one plane.
            double min = double.MaxValue, max = double.MinValue;
            foreach (var ring in rings)
                foreach (Point3d p in ring)
                {
                    double h = p.X * d.X + p.Y * d.Y;
                    min = Math.Min(min, h);
                    max = Math.Max(max, h);
                }
            // Every vertex projects onto the same h, so there is no span to spread the rise over.
            if (max - min < 1e-9) { CreateFlatRoof(mesh, rings[0], zTop); return; }

            // If planar capping fails, only rings[0] is meshed, so holes and extra rings get no
            // cap.
            var cap = PlanarCap(rings, tolerance);
            if (cap.Vertices.Count == 0)
            {
                var fallback = Mesh.CreateFromClosedPolyline(rings[0]);
                if (fallback != null) cap.Append(fallback);
            }
            // The cap is lifted linearly along d. With d = (1,0), min = 0, max = 10, zBase = 3 and
            // zTop = 6, a point at x = 0 rises to 6, x = 5 to 4.5 and x = 10 to 3.
            LiftOnto(cap, p => zTop - (p.X * d.X + p.Y * d.Y - min) / (max - min) * (zTop - zBase));
            mesh.Append(cap);

            // The same height function is used for the walls, so their tops meet the cap edge
            // exactly. No side function is passed because a single plane has no ridge to cut at.
            FillWallsUpTo(mesh, rings, zBase, p => zTop - (p.X * d.X + p.Y * d.Y - min) / (max - min) * (zTop - zBase));
        }

        /// <summary>
        /// A two-slope roof whose ridge passes through the footprint box centre. Height falls
        /// linearly with the distance from the ridge plane and reaches zBase at the farthest
        /// vertex. It returns false, appending nothing, when there is no rise, no usable ring or no
        /// cap.
        /// </summary>
        private static bool CreateRidgeRoof(
            Mesh mesh,
            List<Polyline> rings,
            double zBase,
            double zPeak,
            bool ridgeAcross,
            double tolerance)
        {
            // A closed triangle already has four points, so fewer than four cannot form a roofable
            // ring.
            if (zPeak <= zBase || rings.Count == 0 || rings[0].Count < 4) return false;

            var box = Box(rings[0]);
            Vector3d across = BoxAxis(box, ridgeAcross);
            // across is the normal of the ridge plane. Its length need not be 1, because every
            // offset is divided by maxOffset, which is measured with the same vector.
            Point3d center = new Point3d(box.CenterX, box.CenterY, 0);

            // The farthest footprint vertex from the ridge line sets the slope.
            double maxOffset = 0;
            foreach (var ring in rings)
                foreach (Point3d p in ring)
                    maxOffset = Math.Max(maxOffset, Math.Abs((p - center) * across));
            // All vertices lie on the ridge line, so there is no width to slope over.
            if (maxOffset < 1e-9) return false;

            var cap = PlanarCap(rings, tolerance);
            if (cap.Faces.Count == 0) return false;

            // Split the cap along the ridge plane so each half gets its own slope.
            var linePieces = cap.Split(new Plane(center, across));
            foreach (var half in linePieces != null && linePieces.Length > 0
                ? linePieces : new[] { cap })
            {
                // With maxOffset = 5, zBase = 10 and zPeak = 14, a vertex on the ridge rises to
                // 14, one 2.5 away to 12, and the farthest one to 10.
                LiftOnto(half, p => zPeak - Math.Abs((p - center) * across) / maxOffset * (zPeak - zBase));
                // Normals are recomputed because lifting changed the vertex positions after
                // meshing.
                half.Normals.ComputeNormals();
                mesh.Append(half);
            }

            // The signed offset is passed as the side function, so wall edges that cross the ridge
            // are split where the ridge meets them and reach zPeak there.
            FillWallsUpTo(mesh, rings, zBase,
                p => zPeak - Math.Abs((p - center) * across) / maxOffset * (zPeak - zBase),
                p => (p - center) * across);
            return true;
        }

        /// <summary>
        /// Flat planar cap over every ring: outer rim plus any inner holes,
        /// vertices exactly on the footprint edges.
        /// </summary>
        private static Mesh PlanarCap(List<Polyline> rings, double tolerance)
        {
            // CreatePlanarBreps may return several breps; each is meshed and merged into one cap.
            // If no brep is produced, an empty mesh is returned and callers check for that.
            var cap = new Mesh();
            var breps = Brep.CreatePlanarBreps(rings.Select(r => r.ToNurbsCurve()).ToList(), tolerance);
            if (breps != null)
            {
                foreach (var b in breps)
                {
                    var ms = Mesh.CreateFromBrep(b, MeshingParameters.FastRenderMesh);
                    if (ms != null) foreach (var m in ms) cap.Append(m);
                }
            }
            return cap;
        }

        /// <summary>Replace each vertex's z with the field's height at that vertex.</summary>
        private static void LiftOnto(Mesh mesh, Func<Point3d, double> z)
        {
            // The height function sees each vertex at z = 0, so heights depend only on plan
            // position.
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                var v = mesh.Vertices[i];
                mesh.Vertices.SetVertex(i, v.X, v.Y, z(new Point3d(v.X, v.Y, 0)));
            }
        }

        /// <summary>
        /// Vertical walls from zBase up to the roof field along each ring edge. An edge whose
        /// ends lie on opposite sides of the ridge is cut at the crossing, so the wall reaches
        /// the ridge height there.
        /// </summary>
        private static void FillWallsUpTo(Mesh mesh, List<Polyline> rings, double zBase,
            Func<Point3d, double> z, Func<Point3d, double> side = null)
        {
            // Each ring edge gets a wall from zBase up to the roof height.
            foreach (var ring in rings)
            {
                // For a closed ring the duplicated closing point is excluded; the modulo then
                // wraps the last vertex back to the first.
                int n = ring.IsClosed ? ring.Count - 1 : ring.Count;
                for (int i = 0; i < n; i++)
                {
                    var a = ring[i];
                    var b = ring[(i + 1) % n];
                    double sa = side != null ? side(a) : 0;
                    double sb = side != null ? side(b) : 0;
                    // A strictly negative product means the ends lie on opposite sides; an end
                    // exactly on the ridge causes no cut. With sa = 2 and sb = -1 the cut lies at
                    // 2/3 of the way from a to b.
                    if (sa * sb < 0)
                    {
                        var cut = a + (b - a) * (sa / (sa - sb));
                        AddWallFill(mesh, a, cut, zBase, z(a), z(cut));
                        AddWallFill(mesh, cut, b, zBase, z(cut), z(b));
                    }
                    else
                        AddWallFill(mesh, a, b, zBase, z(a), z(b));
                }
            }
        }

        /// <summary>
        /// Adds one wall face per edge with fresh vertices, so walls share no vertices with the cap
        /// or with each other.
        /// </summary>
        private static void AddWallFill(Mesh mesh, Point3d p1, Point3d p2, double zBase, double z1, double z2)
        {
            bool low1 = z1 - zBase < 1e-6, low2 = z2 - zBase < 1e-6;
            // Nothing is added when both tops are within 1e-6 of the base or when the edge has no
            // length.
            if (low1 && low2 || p1.DistanceTo(p2) < 1e-6) return;
            int v1 = mesh.Vertices.Add(p1.X, p1.Y, zBase);
            int v2 = mesh.Vertices.Add(p2.X, p2.Y, zBase);
            // When one end has no height, the wall narrows to a triangle that rises to the other
            // end.
            if (low1)
            {
                mesh.Faces.AddFace(v1, v2, mesh.Vertices.Add(p2.X, p2.Y, z2));
                return;
            }
            if (low2)
            {
                mesh.Faces.AddFace(v1, v2, mesh.Vertices.Add(p1.X, p1.Y, z1));
                return;
            }
            // Quad order: base p1, base p2, top p2, top p1.
            mesh.Faces.AddFace(v1, v2, mesh.Vertices.Add(p2.X, p2.Y, z2), mesh.Vertices.Add(p1.X, p1.Y, z1));
        }

        /// <summary>The footprint box reads (x, y) tuples, so the polyline's XY is extracted.</summary>
        private static FootprintBox Box(Polyline outer) =>
            FootprintBox.Of(outer.Select(p => (p.X, p.Y)).ToList());

        /// <summary>Horizontal direction along the box axis, or perpendicular to it.</summary>
        private static Vector3d BoxAxis(FootprintBox box, bool alongLongSide) =>
            alongLongSide
                ? new Vector3d(box.AxisX, box.AxisY, 0)
                : new Vector3d(-box.AxisY, box.AxisX, 0);

        /// <summary>Index of the longest of a quad's four edges.</summary>
        private static int LongestQuadEdge(Polyline quad)
        {
            // Only the first four points are read, and the closing point is never used. On a tie
            // the earlier index wins.
            int best = 0;
            double bestLength = -1;
            for (int i = 0; i < 4; i++)
            {
                double len = quad[i].DistanceTo(quad[(i + 1) % 4]);
                if (len > bestLength) { bestLength = len; best = i; }
            }
            return best;
        }

        private static void CreateExtrusionRoof(Mesh mesh, Polyline polyline, double zBase, double zTop)
        {
            // Vertical extrusion walls
            int count = polyline.Count;
            // The closing duplicate is dropped so that the modulo wraps the last edge back to
            // vertex 0.
            if (polyline.IsClosed && count > 0) count--;

            for (int i = 0; i < count; i++)
            {
                var p0 = polyline[i];
                var p1 = polyline[(i + 1) % count];

                int v0 = mesh.Vertices.Add(new Point3d(p0.X, p0.Y, zBase));
                int v1 = mesh.Vertices.Add(new Point3d(p1.X, p1.Y, zBase));
                int v2 = mesh.Vertices.Add(new Point3d(p1.X, p1.Y, zTop));
                int v3 = mesh.Vertices.Add(new Point3d(p0.X, p0.Y, zTop));

                // Each wall quad has its own four vertices, which keeps the vertical corners
                // sharp.
                mesh.Faces.AddFace(v0, v1, v2, v3);
            }

            // Cap top
            CreateFlatRoof(mesh, polyline, zTop);
        }

        /// <summary>
        /// Public counterpart of CreateFlatRoof with the winding reversed so the face points down.
        /// </summary>
        public static void CreateFlatFloor(Mesh mesh, Polyline polyline, double zHeight)
        {
            var m = Mesh.CreateFromClosedPolyline(polyline);
            if (m != null)
            {
                // A floor faces down, so its normals are flipped.
                m.Flip(true, true, true);
                m.Translate(0, 0, zHeight);
                mesh.Append(m);
            }
            else
            {
                // reverse = true gives the fan the downward winding as well.
                CreateFanMesh(mesh, polyline, zHeight, true);
            }
        }

        /// <summary>
        /// Translate adds zHeight to the existing z, so the cap lands at zHeight only when the
        /// footprint lies at z = 0.
        /// </summary>
        private static void CreateFlatRoof(Mesh mesh, Polyline polyline, double zHeight)
        {
            var m = Mesh.CreateFromClosedPolyline(polyline);
            if (m != null)
            {
                m.Translate(0, 0, zHeight);
                mesh.Append(m);
            }
            else
            {
                // Fallback: fan triangulation from centroid
                CreateFanMesh(mesh, polyline, zHeight, false);
            }
        }

        /// <summary>
        /// Builds a fan from the point average to each rim vertex. The last polyline point is
        /// treated as the closing duplicate, which gives Count - 1 rim vertices.
        /// </summary>
        private static void CreateFanMesh(Mesh mesh, Polyline polyline, double z, bool reverse)
        {
            Point3d center = Point3d.Origin;
            for (int i = 0; i < polyline.Count; i++) center += polyline[i];
            center /= polyline.Count;

            int centerIdx = mesh.Vertices.Add(new Point3d(center.X, center.Y, z));
            int startIdx = mesh.Vertices.Count;

            for (int i = 0; i < polyline.Count - 1; i++)
            {
                mesh.Vertices.Add(new Point3d(polyline[i].X, polyline[i].Y, z));
            }

            int count = polyline.Count - 1;
            for (int i = 0; i < count; i++)
            {
                int v1 = startIdx + i;
                int v2 = startIdx + ((i + 1) % count);
                // reverse swaps the order of the rim vertices so the face normal flips.
                if (reverse)
                {
                    mesh.Faces.AddFace(v1, v2, centerIdx);
                }
                else
                {
                    mesh.Faces.AddFace(v1, centerIdx, v2);
                }
            }
        }

        #region Round Roofs

        /// <summary>
        /// Builds triangles from each footprint edge to one shared apex vertex; no underside cap is
        /// added.
        /// </summary>
        private static void CreatePyramidalRoof(Mesh mesh, Polyline polyline, double zBase, double zPeak, Point3d center)
        {
            // A missing or negative rise is replaced by a fixed 2-unit rise.
            if (zPeak <= zBase) zPeak = zBase + 2.0;

            int peakIdx = mesh.Vertices.Add(new Point3d(center.X, center.Y, zPeak));

            // Base triangles
            int count = polyline.Count;
            if (polyline.IsClosed && count > 0) count--;
            for (int i = 0; i < count; i++)
            {
                var p0 = polyline[i];
                var p1 = polyline[(i + 1) % count];

                int idx0 = mesh.Vertices.Add(new Point3d(p0.X, p0.Y, zBase));
                int idx1 = mesh.Vertices.Add(new Point3d(p1.X, p1.Y, zBase));

                mesh.Faces.AddFace(idx0, idx1, peakIdx);
            }
        }

        /// <summary>
        /// Builds a dome from the base outline, two scaled-down rings and an apex, joined by quads
        /// and then a triangle fan.
        /// </summary>
        private static void CreateDomeRoof(Mesh mesh, Polyline polyline, double zBase, double zPeak, Point3d center)
        {
            double height = zPeak - zBase;
            // A rise under 0.1 is replaced by 2 units so the dome keeps a visible height.
            if (height < 0.1) { height = 2.0; zPeak = zBase + height; }

            // Rings above the base outline:
            // 86.6% radius at zBase + 50% height
            // 50% radius at zBase + 86.6% height
            var rings = new List<(double heightFactor, double radiusFactor)>
            {
                (0.5, 0.866),
                (0.866, 0.5)
            };

            // Calculate points
            int count = polyline.Count;
            if (polyline.IsClosed && count > 0) count--;

            // The base ring is the first ring; each later ring is joined to the one added just
            // before it.
            int prevRingStart = mesh.Vertices.Count;
            for (int i = 0; i < count; i++)
            {
                // Base
                mesh.Vertices.Add(new Point3d(polyline[i].X, polyline[i].Y, zBase));
            }

            // Each height and radius pair satisfies h² + r² ≈ 1 (0.5² + 0.866² ≈ 1), so the ring
            // edges follow a quarter-ellipse from the base outline up to the apex.
            foreach (var ring in rings)
            {
                double currentZ = zBase + (height * ring.heightFactor);
                double rFactor = ring.radiusFactor;

                int currRingStart = mesh.Vertices.Count;

                for (int i = 0; i < count; i++)
                {
                    // Interpolate towards center
                    var v = polyline[i] - center;
                    // The ring is the outline scaled toward the centre by rFactor, which keeps the
                    // footprint's shape and only changes its size.
                    var pNew = center + (v * rFactor);
                    mesh.Vertices.Add(new Point3d(pNew.X, pNew.Y, currentZ));
                }

                // Connect rings
                for (int i = 0; i < count; i++)
                {
                    int next = (i + 1) % count;

                    int idxInnerPrev = prevRingStart + i;
                    int idxInnerNext = prevRingStart + next;
                    int idxOuterPrev = currRingStart + i;
                    int idxOuterNext = currRingStart + next;

                    // Quad face: Inner, InnerNext, OuterNext, OuterPrev
                    mesh.Faces.AddFace(idxInnerPrev, idxInnerNext, idxOuterNext, idxOuterPrev);
                }

                // The ring just built becomes the lower ring for the next step and for the apex
                // fan.
                prevRingStart = currRingStart;
            }

            // Final apex ring
            int apexIdx = mesh.Vertices.Add(new Point3d(center.X, center.Y, zPeak));
            // The top ring is closed with triangles to a single apex vertex above the centre.
            for (int i = 0; i < count; i++)
            {
                int next = (i + 1) % count;
                int idxInnerPrev = prevRingStart + i;
                int idxInnerNext = prevRingStart + next;

                mesh.Faces.AddFace(idxInnerPrev, idxInnerNext, apexIdx);
            }
        }

        #endregion

        #region Polygon Analysis & Roof Profiles

        /// <summary>
        /// Picks an interior point for an apex. It tries the vertex average first, then the average
        /// of each corner with its two neighbours, and returns the first point found inside the
        /// polygon.
        /// </summary>
        private static Point3d GetVisualCenter(Polyline p)
        {
            Point3d center = Point3d.Origin;
            int count = p.Count;
            // The closing duplicate is excluded so that it does not weigh the average toward the
            // first vertex.
            if (p.IsClosed && count > 1) count--;

            double sumX = 0, sumY = 0, sumZ = 0;
            for (int i = 0; i < count; i++)
            {
                sumX += p[i].X;
                sumY += p[i].Y;
                sumZ += p[i].Z;
            }
            center = new Point3d(sumX / count, sumY / count, sumZ / count);
            
            if (IsPointInPolygon(p, center)) return center;

            // Fallback: average of three consecutive corners
            for (int i = 0; i < count; i++)
            {
                int prev = (i - 1 + count) % count;
                int next = (i + 1) % count;
                // For an L-shaped footprint, the plain average can fall in the notch, while the
                // triangle at a convex corner lies inside.
                var centerCandidate = (p[prev] + p[i] + p[next]) / 3.0;
                if (IsPointInPolygon(p, centerCandidate)) return centerCandidate;
            }

            // If no candidate lies inside, the outside average is returned anyway.
            return center;
        }

        /// <summary>
        /// Even-odd ray cast in XY that counts edge crossings to the left of the point. The
        /// half-open Y test (&lt; on one end, &gt;= on the other) counts a vertex on the ray only
        /// once. It works for open or closed rings, because the zero-length closing edge never
        /// meets the Y test.
        /// </summary>
        private static bool IsPointInPolygon(Polyline polygon, Point3d testPoint)
        {
            bool result = false;
            int j = polygon.Count - 1;
            for (int i = 0; i < polygon.Count; i++)
            {
                if ((polygon[i].Y < testPoint.Y && polygon[j].Y >= testPoint.Y) ||
                    (polygon[j].Y < testPoint.Y && polygon[i].Y >= testPoint.Y))
                {
                    // The Y test guarantees the two endpoints differ in Y, so the division is
                    // never by zero.
                    if (polygon[i].X + ((testPoint.Y - polygon[i].Y) / (polygon[j].Y - polygon[i].Y) * (polygon[j].X - polygon[i].X)) < testPoint.X)
                    {
                        result = !result;
                    }
                }
                j = i;
            }
            return result;
        }

        /// <summary>
        /// Footprint classes recognised by AnalyzeShape; anything else is Unknown.
        /// </summary>
        public enum RoofGeoType
        {
            Unknown,
            Quad,
            L_Shape,
            U_Shape
        }

        /// <summary>
        /// Classifies a footprint from its simplified corners. Four corners with no reflex corner
        /// is a Quad; six with one reflex corner is an L; eight with two adjacent reflex corners is
        /// a U. simplified is always set, even for Unknown.
        /// </summary>
        public static RoofGeoType AnalyzeShape(Polyline poly, out Polyline simplified)
        {
            simplified = SimplifyPolyline(poly, 20.0);
            int count = simplified.Count;
            if (simplified.IsClosed && count > 0) count--;

            if (count == 4)
            {
                var reflexIndices = GetReflexIndices(simplified);
                if (reflexIndices.Count == 0)
                {
                    return RoofGeoType.Quad;
                }
            }
            else if (count == 6)
            {
                var reflexIndices = GetReflexIndices(simplified);
                if (reflexIndices.Count == 1)
                {
                    return RoofGeoType.L_Shape;
                }
            }
            else if (count == 8)
            {
                var reflexIndices = GetReflexIndices(simplified);
                if (reflexIndices.Count == 2)
                {
                    reflexIndices.Sort();
                    int i1 = reflexIndices[0];
                    int i2 = reflexIndices[1];

                    // Adjacency includes the wrap-around case; with 8 corners, indices 0 and 7
                    // differ by count - 1.
                    if (i2 - i1 == 1 || i2 - i1 == count - 1)
                    {
                        return RoofGeoType.U_Shape;
                    }
                }
            }

            return RoofGeoType.Unknown;
        }

        /// <summary>
        /// The z-component of the cross product of consecutive edges gives the turn at each corner.
        /// </summary>
        private static List<int> GetReflexIndices(Polyline poly)
        {
            var result = new List<int>();
            int count = poly.Count;
            if (poly.IsClosed && count > 0) count--;
            if (count < 3) return result;

            double[] crosses = new double[count];
            int pos = 0, neg = 0;

            for (int i = 0; i < count; i++)
            {
                var p0 = poly[(i - 1 + count) % count];
                var p1 = poly[i];
                var p2 = poly[(i + 1) % count];

                var v1 = p1 - p0;
                var v2 = p2 - p1;

                // For a counter-clockwise unit square every cross product is +1, so no corner is
                // reflex.
                double cross = v1.X * v2.Y - v1.Y * v2.X;
                crosses[i] = cross;

                if (cross > 1e-9) pos++;
                else if (cross < -1e-9) neg++;
            }

            // The majority sign decides the winding, with ties counted as counter-clockwise.
            // Reflex corners are those that turn against it, and near-collinear corners (|cross| ≤
            // 1e-9) are never reflex.
            bool isCCW = pos >= neg;

            for (int i = 0; i < count; i++)
            {
                bool isReflex = isCCW ? (crosses[i] < -1e-9) : (crosses[i] > 1e-9);
                if (isReflex) result.Add(i);
            }

            return result;
        }

        /// <summary>
        /// Removes interior vertices whose turn is smaller than the tolerance. The turn is measured
        /// from the last kept point, so several small bends add up until one exceeds it. The first
        /// point is always kept, and a closed ring is re-closed on that point.
        /// </summary>
        private static Polyline SimplifyPolyline(Polyline poly, double angleTolDegrees)
        {
            if (poly.Count < 3) return poly;
            double angleTol = RhinoMath.ToRadians(angleTolDegrees);

            var result = new List<Point3d>();
            result.Add(poly[0]);

            var lastPt = poly[0];

            for (int i = 1; i < poly.Count - 1; i++)
            {
                var pt = poly[i];
                var nextPt = poly[i + 1];

                var dir1 = pt - lastPt;
                var dir2 = nextPt - pt;

                // Repeated points give zero vectors and are dropped without being tested.
                if (dir1.IsValid && dir2.IsValid && !dir1.IsZero && !dir2.IsZero)
                {
                    double angle = Vector3d.VectorAngle(dir1, dir2);
                    // With a 20-degree tolerance, a 90-degree corner is kept and a 10-degree kink
                    // is dropped.
                    if (angle >= angleTol)
                    {
                        result.Add(pt);
                        lastPt = pt;
                    }
                }
            }

            if (poly.IsClosed)
            {
                result.Add(result[0]);
            }
            else
            {
                result.Add(poly.Last);
            }

            return new Polyline(result);
        }

        /// <summary>forcedRidgeEdgeIndex picks the end edge the ridge starts from (by default the
        /// shortest edge); skipHipStart/skipHipEnd keep that end of the ridge untrimmed.</summary>
        private static void GenerateQuadRoof(Mesh mesh, Polyline poly, double zBase, double zPeak, string roofType,
            int? forcedRidgeEdgeIndex = null, bool skipHipStart = false, bool skipHipEnd = false)
        {
            // Reads only the first four points. The ridge runs from the midpoint of edge i0–i1 to
            // the midpoint of edge i2–i3 at zPeak. By default i0 is the start of the shortest
            // edge, so the ridge runs along the longer dimension.
            int ridgeEdgeIndex = 0;
            if (forcedRidgeEdgeIndex.HasValue)
            {
                ridgeEdgeIndex = forcedRidgeEdgeIndex.Value;
            }
            else
            {
                double shortestDist = double.MaxValue;
                for (int i = 0; i < 4; i++)
                {
                    double len = poly[i].DistanceTo(poly[(i + 1) % 4]);
                    if (len < shortestDist)
                    {
                        shortestDist = len;
                        ridgeEdgeIndex = i;
                    }
                }
            }

            int i0 = ridgeEdgeIndex;
            int i1 = (ridgeEdgeIndex + 1) % 4;
            int i2 = (ridgeEdgeIndex + 2) % 4;
            int i3 = (ridgeEdgeIndex + 3) % 4;

            Point3d p0 = poly[i0];
            Point3d p1 = poly[i1];
            Point3d p2 = poly[i2];
            Point3d p3 = poly[i3];

            Point3d m1 = (p0 + p1) / 2.0; Point3d m1_3d = new Point3d(m1.X, m1.Y, zPeak);
            Point3d m2 = (p2 + p3) / 2.0; Point3d m2_3d = new Point3d(m2.X, m2.Y, zPeak);

            // Hipped ends pull each ridge end inward by the rise, so each hip face slopes at 45
            // degrees. With a ridge length of 10 and a rise of 3, both ends move by 3, leaving a
            // ridge 4 long. With a rise of 6, 2 × 6 ≥ 10, so the ridge collapses to a single apex
            // at its midpoint.
            if (roofType == "hipped")
            {
                double rise = zPeak - zBase;
                var dir = m2_3d - m1_3d;
                double len = dir.Length;
                if (len > 0.001)
                {
                    // The collapse to one apex applies only when both ends may be trimmed. With
                    // one end held, that end stays fixed and the other moves in by at most the
                    // full ridge length.
                    if (2.0 * rise >= len && !skipHipStart && !skipHipEnd)
                    {
                        m1_3d = (m1_3d + m2_3d) / 2.0;
                        m2_3d = m1_3d;
                    }
                    else
                    {
                        dir.Unitize();
                        if (!skipHipStart)
                        {
                            double trim1 = Math.Min(rise, len);
                            m1_3d += dir * trim1;
                        }
                        if (!skipHipEnd)
                        {
                            double trim2 = Math.Min(rise, len);
                            m2_3d -= dir * trim2;
                        }
                    }
                }
            }

            // All six vertices are new to this call, so faces from separate quads share no
            // vertices.
            int v0 = mesh.Vertices.Add(new Point3d(p0.X, p0.Y, zBase));
            int v1 = mesh.Vertices.Add(new Point3d(p1.X, p1.Y, zBase));
            int v2 = mesh.Vertices.Add(new Point3d(p2.X, p2.Y, zBase));
            int v3 = mesh.Vertices.Add(new Point3d(p3.X, p3.Y, zBase));
            int rm1 = mesh.Vertices.Add(m1_3d);
            int rm2 = mesh.Vertices.Add(m2_3d);

            // Roof faces (CCW for upward facing normals)
            if (m1_3d.DistanceTo(m2_3d) < 0.001)
            {
                // Hip roof/gable triangles
                mesh.Faces.AddFace(v1, v2, rm1);
            }
            else
            {
                // Slope rising from edge p1–p2 to the ridge.
                mesh.Faces.AddFace(v1, v2, rm2, rm1); // Up slope 1
            }

            // When the ridge has collapsed, all four faces meet at rm1 and rm2 is left without a
            // face.
            if (m1_3d.DistanceTo(m2_3d) < 0.001)
            {
                mesh.Faces.AddFace(v3, v0, rm1); // Up slope 2
            }
            else
            {
                mesh.Faces.AddFace(v3, v0, rm1, rm2); // Up slope 2
            }

            // End face at edge p0–p1. It is a vertical gable when rm1 sits over the edge midpoint,
            // and a sloped hip when it has been pulled inward.
            mesh.Faces.AddFace(v0, v1, rm1); // Side 1 gable/hip (or down slope 1)

            if (m1_3d.DistanceTo(m2_3d) < 0.001)
            {
                mesh.Faces.AddFace(v2, v3, rm1); // Down slope 1
            }
            else
            {
                mesh.Faces.AddFace(v2, v3, rm2); // Down slope 1
            }
        }

        /// <summary>
        /// Splits a six-corner L along the segment from the reflex corner r to corner r + 3 and
        /// roofs each quad, with each ridge running from the outer end toward that shared cut. A
        /// footprint without exactly one reflex corner gets nothing.
        /// </summary>
        private static void GenerateLShapeRoof(Mesh mesh, Polyline poly, double zBase, double zPeak, string roofType)
        {
            var reflexIndices = GetReflexIndices(poly);
            if (reflexIndices.Count != 1) return;

            int reflexIdx = reflexIndices[0];
            int count = poly.Count;
            if (poly.IsClosed && count > 0) count--;

            // For (0,0),(10,0),(10,4),(4,4),(4,10),(0,10), r is (4,4) and far is (0,0). The ridges
            // run from (2,10) and from (10,2), and both end at (2,2), the midpoint of the cut.
            int farIdx = (reflexIdx + 3) % count;

            var poly1 = new Polyline();
            poly1.Add(poly[reflexIdx]);
            poly1.Add(poly[(reflexIdx + 1) % count]);
            poly1.Add(poly[(reflexIdx + 2) % count]);
            poly1.Add(poly[farIdx]);
            poly1.Add(poly[reflexIdx]);

            var poly2 = new Polyline();
            poly2.Add(poly[farIdx]);
            poly2.Add(poly[(farIdx + 1) % count]);
            poly2.Add(poly[(farIdx + 2) % count]);
            poly2.Add(poly[reflexIdx]);
            poly2.Add(poly[farIdx]);

            // Ridge edge 1 starts each ridge at the wing's outer end. skipHipEnd leaves the end at
            // the cut untrimmed so the two ridges meet.
            GenerateQuadRoof(mesh, poly1, zBase, zPeak, roofType, forcedRidgeEdgeIndex: 1, skipHipStart: false, skipHipEnd: true);
            GenerateQuadRoof(mesh, poly2, zBase, zPeak, roofType, forcedRidgeEdgeIndex: 1, skipHipStart: false, skipHipEnd: true);
        }

        /// <summary>
        /// Cuts one wing off a U as a quad, then roofs the remaining six corners as an L, or as a
        /// quad if simplification reduces them to four.
        /// </summary>
        private static void GenerateUShapeRoof(Mesh mesh, Polyline poly, double zBase, double zPeak, string roofType)
        {
            var reflexIndices = GetReflexIndices(poly);
            if (reflexIndices.Count != 2) return;

            reflexIndices.Sort();
            int idx2 = reflexIndices[1];

            int count = poly.Count;
            if (poly.IsClosed && count > 0) count--;

            // Of the two adjacent reflex corners, the later one in ring order is used. When the
            // pair wraps (indices 0 and count - 1), that is index 0.
            int reflexIdx = idx2 - reflexIndices[0] == count - 1 ? reflexIndices[0] : idx2;
            // For (0,0),(10,0),(10,10),(7,10),(7,3),(3,3),(3,10),(0,10), the reflex corners are 4
            // and 5. The wing is (3,3),(3,10),(0,10),(0,0), and the remainder runs from (0,0) to
            // (3,3), which is an L.
            int farIdx = (reflexIdx + 3) % count;

            var poly1 = new Polyline();
            poly1.Add(poly[reflexIdx]);
            poly1.Add(poly[(reflexIdx + 1) % count]);
            poly1.Add(poly[(reflexIdx + 2) % count]);
            poly1.Add(poly[farIdx]);
            poly1.Add(poly[reflexIdx]);

            var poly2 = new Polyline();
            poly2.Add(poly[farIdx]);
            int curr = farIdx;
            int safetyCounter = 0;
            // Walks from far back around to the reflex corner; the counter stops the walk after
            // twice the corner count.
            while (curr != reflexIdx && safetyCounter < count * 2)
            {
                curr = (curr + 1) % count;
                poly2.Add(poly[curr]);
                safetyCounter++;
            }
            poly2.Add(poly[farIdx]);

            GenerateQuadRoof(mesh, poly1, zBase, zPeak, roofType, forcedRidgeEdgeIndex: 1, skipHipStart: false, skipHipEnd: true);

            // The remainder is simplified and classified again. A result other than L or Quad
            // leaves that part of the footprint without a roof.
            var core = AnalyzeShape(poly2, out var simplifiedCore);
            if (core == RoofGeoType.L_Shape)
            {
                GenerateLShapeRoof(mesh, simplifiedCore, zBase, zPeak, roofType);
            }
            else if (core == RoofGeoType.Quad)
            {
                GenerateQuadRoof(mesh, simplifiedCore, zBase, zPeak, roofType, forcedRidgeEdgeIndex: 1, skipHipStart: false, skipHipEnd: true);
            }
        }

        /// <summary>
        /// Signed-area test: it sums (x2 - x1)(y2 + y1) over the edges, and the sum is positive for
        /// clockwise rings. The unit square listed counter-clockwise sums to -2.
        /// </summary>
        private static bool IsClockwise(Polyline poly)
        {
            double sum = 0.0;
            int count = poly.Count;
            if (poly.IsClosed && count > 0) count--;

            for (int i = 0; i < count; i++)
            {
                var p1 = poly[i];
                var p2 = poly[(i + 1) % count];
                sum += (p2.X - p1.X) * (p2.Y + p1.Y);
            }
            return sum > 0.0;
        }
        #endregion
    }
}
