using syrarix.Core.GIS;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace syrarix.GIS {
    public static class OsmBuildingStructureResolver {
        // Tunable parameters
        private const double MinPartArea = 0.5;              // Minimum area for a part to be considered
        private const double MinShellArea = 0.1;             // [修复版] 最小房屋面积，适当放宽防止漏掉复杂形状
        private const double CoverageRatioThreshold = 0.95;  // Coverage ratio to consider a shell 'fully' covered
        private const double ResidualThreshold = 0.05;       // Residual ratio to create a residual building
        private const double PointOnPolylineTol = 0.5;       // [New Fix] 容差 0.5米：允许 Part 顶点略微超出 Shell 边界

        // [物理高度阈值]
        private const float MinPartHeightSupressor = 1.0f;   // [新增] 最小承重体高度 (防止用户虚拟高度屋顶压制掉地面屋顶)
        private const float PartTopThreshold = 1.0f;

        private const float ShellTopSupressionLimit = 0.1f;  //[新增]建筑上层容错比例 (保护建筑上方附属结构,如果要完整保护,请跳过建筑大过10%的部分)

        const float GroundPartHeightLimit = 0.5f;
        // OSM Tag 常量 (来自 TopologyHierarchyAnalyzer)
        private const string KeyBuildingPart = "building:part";
        private const string KeyParentRelations = "parent_relations";
        private const string KeyId = "id";



        // =====================================================================================
        // MAIN ENTRY POINT
        // =====================================================================================

        /// <summary>
        /// Post-processing entry point: demotes OSM shells whose geometry is spatially covered
        /// by higher-priority child parts, and generates residual buildings where full coverage absent.
        /// Shells not covered by any part are preserved unchanged.
        /// </summary>
        public static (List<GeoJsonFeature> FinalFeatures, List<ResidualBuilding> Residuals) ResolveBatch(
            List<GeoJsonFeature> features,
            Core.Geolocation.CoordinateTransformer transformer,
            double tolerance) {
            var parts = new List<GeoJsonFeature>();
            var shells = new List<GeoJsonFeature>();
            var processedLevels = new List<GeoJsonFeature>();

            foreach (var f in features) {
                // Features already resolved by BuildingStructureResolver bypass both part and
                // shell handling and are passed through unchanged.
                if (BuildingStructureResolver.IsStructureResolved(f)) {
                    processedLevels.Add(f);
                } else if (IsBuildingPart(f)) {
                    parts.Add(f);
                } else {
                    shells.Add(f);
                }
            }

            // [Pre-processing] Cache parts to avoid O(N*M) reconstruction
            var preprocessedParts = PreprocessParts(parts, transformer);

            var shellsToKeep = new List<GeoJsonFeature>();
            var residuals = new List<ResidualBuilding>();

            foreach (var shell in shells) {
                // Pass transformer down
                ProcessShell(shell, preprocessedParts, transformer, tolerance, shellsToKeep, residuals);
            }

            // FinalFeatures contains shells we decided to keep (not covered enough)
            // and parts (as they are valid structures themselves or used for mesh).
            var finalFeatures = new List<GeoJsonFeature>();

            // Add kept shells
            finalFeatures.AddRange(shellsToKeep);

            // Add parts back (so they are rendered)
            finalFeatures.AddRange(parts);

            // Residuals shells are excluded

            // [Fix] Add processed levels (from previous passes) to final list
            finalFeatures.AddRange(processedLevels);

            return (finalFeatures, residuals);
        }

        private static bool IsBuildingPart(GeoJsonFeature f) {
            return f.Properties != null
                && f.Properties.TryGetValue(KeyBuildingPart, out var val)
                && val.ToString().ToLower() != "no";
        }

        // =====================================================================================
        // CORE LOGIC
        // =====================================================================================

        /// <summary>
        /// Process a shell. Determines if any higher-priority part spatially supersedes (covers) it with a
        /// sufficient height gain. Emits residual buildings when ground-level parts cover a significant but partial share.
        /// </summary>
        private static void ProcessShell(
            GeoJsonFeature shell,
            List<PartInfo> parts,
            Core.Geolocation.CoordinateTransformer transformer,
            double tolerance,
            List<GeoJsonFeature> shellsToKeep,
            List<ResidualBuilding> residuals) {
            // --- GEOMETRY CONSTRUCTION (Transforming coordinates) ---
            var shellPoly = GetOuterPolyline(shell, transformer);
            // Shells with no usable outer ring (such as MultiPolygons) cannot be tested for
            // coverage, so they are kept unchanged.
            if (shellPoly == null) {
                shellsToKeep.Add(shell);
                return;
            }

            var shellRings = GetAllPolylines(shell, transformer);
            // Net area sums signed ring areas, so holes reduce it only when wound opposite to the
            // outer ring; same-wound holes would add instead.
            double shellNetArea = CalculateNetArea(shellRings);

            // Ignore small buildings
            if (shellNetArea < MinShellArea) return;

            // Find parts that supersede this shell
            // A part supersedes a shell if:
            // 1. Explicitly linked via OSM Relation ID
            // 2. OR Spatially heavily covered (Fuzzy logic from TopologyHierarchyAnalyzer)
            var supersedingParts = new List<Polyline>();
            double coveredArea = 0;
            double groundCoveredArea = 0;

            foreach (var p in parts) {
                if (IsSuppressing(shell, shellPoly, p)) {
                    // Parts are summed without removing their mutual overlap, so two stacked parts
                    // over the same footprint can push coverageRatio past 1.0.
                    coveredArea += p.Area;
                    // Only ground-level parts are subtracted from the shell
                    if (p.MinHeight < GroundPartHeightLimit) {
                        supersedingParts.Add(p.Poly);
                        groundCoveredArea += p.Area;
                    }
                }
            }

            // Calculate coverage ratio
            double coverageRatio = shellNetArea > 0 ? coveredArea / shellNetArea : 0;
            double headroom = shellNetArea > 0 ? groundCoveredArea / shellNetArea : 0.0;

            // Suppression fires on either test: total suppressing-part area above 95% of the net
            // shell area, or ground-level part area above 60%. Example: shell 100 m², parts 70 m²
            // all at ground gives headroom 0.7, so the shell is dropped with no residual.
            if (coverageRatio > CoverageRatioThreshold || headroom > 0.6) {
                // Shell is heavily covered - demote it (don't add to shellsToKeep)
                // Its visual representation will come from the part(s)
                // Shell is suppressed
                return;
            }
            else {
                // Shell is NOT fully covered - calculate residual
                if (headroom > ResidualThreshold && supersedingParts.Count > 0) {
                    var residualCurves = ComputeResidualCurves(shellRings, supersedingParts, tolerance);

                    // Below 5% of the original net area the clipped leftover is not worth a new
                    // building, so the original shell is kept instead.
                    if (HasSignificantResidual(residualCurves, shellNetArea)) {
                        // Create residual building
                        residuals.Add(new ResidualBuilding {
                            // [Fix] Link back to original feature for metadata
                            OriginalFeature = shell,
                            ResidualCurves = residualCurves
                        });
                        // A shell that yields a residual is not added to shellsToKeep; the
                        // residual replaces it.
                        return;
                    } else {
                        // Residual is too small, keep original shell
                        shellsToKeep.Add(shell);
                        return;
                    }

                } else {
                    // Small overlap, keep original shell
                    shellsToKeep.Add(shell);
                }
            }
        }

        private static bool HasSignificantResidual(List<Curve> residualCurves, double originalArea) {
            if (residualCurves == null || residualCurves.Count == 0) return false;

            double residualArea = 0;
            foreach (var c in residualCurves) {
                var amp = AreaMassProperties.Compute(c);
                if (amp != null) {
                    residualArea += Math.Abs(amp.Area);
                }
            }

            // Threshold check
            return residualArea >= originalArea * ResidualThreshold;
        }
        private static bool IsSuppressing(GeoJsonFeature shell, Polyline shellPoly, PartInfo part) {
            // 1. Hard Link Check (OSM Relations)
            if (CheckIdRelation(shell, part.Feature)) {
                // If linked via ID, it's a father-child relation.
                // But we still enforce the MinHeight physical rule to allow true side-by-side additions.
                return part.Height >= MinPartHeightSupressor;
            }

            // 2. Spatial Check (Fuzzy)
            // Delegate to logic similar to TopologyHierarchyAnalyzer.IsGeometricSuperset but using Rhino Geometry

            // Quick BBox rejection
            var shellBbox = shellPoly.BoundingBox;
            var partBbox = part.Poly.BoundingBox;
            // The Z comparison is always satisfied here because every ring is built at Z = 0.
            if (!BoxesIntersect(shellBbox, partBbox)) return false;

            // [Fix] Use Robust Boolean Intersection instead of naive Point-in-Poly
            // This handles cases where the part is clipped by the shell (i.e., stacking machinery/roof structures)
            // or where the "superset" determination fails but the geometric overlap is 100%.
            try {
                var crvShell = shellPoly.ToNurbsCurve();
                var crvPart = part.Poly.ToNurbsCurve();

                // Ensure closed for boolean
                if (!crvShell.IsClosed) crvShell.MakeClosed(1e-3);
                if (!crvPart.IsClosed) crvPart.MakeClosed(1e-3);

                // The boolean tolerance reuses MinShellArea (0.1) as a distance, independent of
                // the tolerance passed to ResolveBatch.
                var intersection = Curve.CreateBooleanIntersection(crvShell, crvPart, tolerance: MinShellArea);

                if (intersection != null && intersection.Length > 0) {
                    // Calculate area of intersection
                    double interArea = 0;
                    foreach (var c in intersection) {
                        var amp = AreaMassProperties.Compute(c);
                        if (amp != null) interArea += Math.Abs(amp.Area);
                    }

                    // Check if Part is "effectively" contained (e.g. > 90% overlap of the part)
                    // This covers cases where Part is slightly larger than Shell or sticks out of the shell
                    if (interArea > part.Area * 0.9) { // 90% threshold for "Part is substantially inside"
                                                       // [Height Check] Return TRUE only for taller parts
                        var partH = part.Height; // 压制依据应当基于物理顶棚

                        // [新增] Filter supressor with < 1m (prevent virtual height suppression)
                        if (partH < MinPartHeightSupressor) return false;

                        var shellH = shell.GetHeight(0f);

                        // [Fix] Prevent small parts with valid bottom but short height from suppressing
                        // large shells (e.g. a 5m structure floating on a 30m building).
                        // This rejects supression if the part is significantly smaller than the shell.
                        if (shellH > ShellTopSupressionLimit && partH < shellH * ShellTopSupressionLimit) {
                            return false;
                        }

                        return true;
                    }
                }
            } catch {
                // Fallback to simple point containment if boolean fails
                if (IsPolygonInsidePolygon(part.Poly, shellPoly))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Batch preprocessing to convert features to polylines once.
        /// </summary>
        private static List<PartInfo> PreprocessParts(List<GeoJsonFeature> parts, Core.Geolocation.CoordinateTransformer transformer) {
            var list = new List<PartInfo>(parts.Count);
            foreach (var p in parts) {
                var poly = GetOuterPolyline(p, transformer);
                if (poly != null) {
                    double area = CalculateArea(poly);
                    // Parts of 0.5 m² or less, or without an outer ring, never take part in
                    // suppression but are still returned in FinalFeatures.
                    if (area > MinPartArea) {
                        list.Add(new PartInfo {
                            Feature = p,
                            Poly = poly,
                            Area = area,
                            MinHeight = p.GetMinHeight(0f),
                            Height = p.GetHeight(0f)
                        });
                    }
                }
            }
            return list;
        }

        // Helper to extract bounding box check logic to be reusable
        private static bool IsPolygonInsidePolygon(Polyline inner, Polyline outer) {
            foreach (var pt in inner) {
                bool isInside = IsPointInPolygon(outer, pt);
                bool isOn = IsPointOnPolyline(outer, pt, PointOnPolylineTol);
                if (!isInside && !isOn) return false;
            }
            return true;
        }

        private static bool IsPointOnPolyline(Polyline poly, Point3d pt, double tolerance) {
            // Check each segment
            for (int i = 0; i < poly.Count - 1; i++) {
                // The first vertex of each segment is tested separately, but ClosestPoint with a
                // limited line already includes endpoints.
                if (poly[i].DistanceTo(pt) < tolerance) return true; // Vertex check
                var line = new Line(poly[i], poly[i + 1]);
                var closest = line.ClosestPoint(pt, true);
                if (closest.DistanceTo(pt) < tolerance) return true;
            }
            return false;
        }

        private static bool BoxesIntersect(BoundingBox a, BoundingBox b) {
            return (a.Min.X <= b.Max.X && a.Max.X >= b.Min.X) &&
                   (a.Min.Y <= b.Max.Y && a.Max.Y >= b.Min.Y) &&
                   (a.Min.Z <= b.Max.Z && a.Max.Z >= b.Min.Z);
        }

        private static bool IsPointInPolygon(Polyline polygon, Point3d testPoint) {
            // Ray-casting algorithm
            bool result = false;
            int j = polygon.Count - 1;
            for (int i = 0; i < polygon.Count; i++) {
                // Standard even-odd ray cast in XY; the strict and non-strict Y comparisons keep a
                // vertex lying on the ray from being counted twice.
                if ((polygon[i].Y < testPoint.Y && polygon[j].Y >= testPoint.Y ||
                     polygon[j].Y < testPoint.Y && polygon[i].Y >= testPoint.Y) &&
                    (polygon[i].X + (testPoint.Y - polygon[i].Y) /
                     (polygon[j].Y - polygon[i].Y) * (polygon[j].X - polygon[i].X) < testPoint.X)) {
                    result = !result;
                }
                j = i;
            }
            return result;
        }

        // =====================================================================================
        // GEOMETRY CONSTRUCTION HELPERS
        // =====================================================================================

        // [New Logic] Check if child ID is listed in ANY parent relation of the shell
        private static bool CheckIdRelation(GeoJsonFeature shell, GeoJsonFeature part) {
            if (part.Properties == null || !part.Properties.ContainsKey(KeyParentRelations)) return false;

            if (shell.Properties == null || !shell.Properties.TryGetValue(KeyId, out var idVal)) return false;
            string shellId = idVal.ToString();
            if (string.IsNullOrEmpty(shellId)) return false;

            // parent_relations could be List<string> or List<object> depending on deserialization
            // It is stored as "parent_relations" property
            var rels = part.Properties[KeyParentRelations];

            // Handle Newtonsoft JToken if applicable or plain List
            if (rels is JArray jArr) {
                // Relation ids are compared as strings, so numeric and string ids match only if
                // their text forms are identical.
                return jArr.Any(p => p.ToString() == shellId);
            } else if (rels is IEnumerable enumerable) {
                foreach (var r in enumerable) {
                    if (r?.ToString() == shellId) return true;
                }
            }

            return false;
        }

        // [21] [Modified] Logic that bridges shell and part coordinate transformation
        private static Polyline GetOuterPolyline(GeoJsonFeature f, Core.Geolocation.CoordinateTransformer transformer) {
            var rings = GetAllPolylines(f, transformer);
            // The first ring of the coordinates array is taken as the outer boundary, following
            // GeoJSON polygon ring order.
            return rings.Count > 0 ? rings[0] : null;
        }

        // [21] [New] Return all polylines, including holes
        private static List<Polyline> GetAllPolylines(GeoJsonFeature f, Core.Geolocation.CoordinateTransformer transformer) {
            var list = new List<Polyline>();

            // Only Polygon geometry (an array of rings of positions) is read; any other type,
            // MultiPolygon included, yields no rings.
            if (f.Geometry?.Type == GeoJsonGeometry.TypePolygon && f.Geometry.Coordinates is JArray rings) {
                foreach (var rawRing in rings) {
                    if (rawRing is JArray ring) {
                        AddRing(ring, list, transformer);
                    }
                }
            }
            return list;
        }

        private static void AddRing(JArray ring, List<Polyline> rings, Core.Geolocation.CoordinateTransformer transformer) {
            var pts = new List<Point3d>();

            // Rings with fewer than 3 raw positions, or fewer than 3 convertible positions, are
            // skipped without error.
            if (ring.Count >= 3) {
                foreach (var coord in ring) {
                    if (coord is JArray coordArr) {
                        // Get raw WGS84 coordinates
                        double lon = (double)coordArr[0];
                        double lat = (double)coordArr[1];

                        // Transform to Model coordinates using the shared pipe transformer
                        var modelPt = transformer.WorldToModel(new Core.Geometry.Vector3d(lon, lat, 0));
                        // Altitude is discarded; every ring lies on the Z = 0 plane.
                        pts.Add(new Point3d(modelPt.X, modelPt.Y, 0));
                    }
                }

                if (pts.Count >= 3) {
                    var poly = new Polyline(pts);
                    // Rings are closed by repeating the first point, so downstream loops can treat
                    // the last point as equal to the first.
                    if (!poly.IsClosed) poly.Add(poly[0]);
                    rings.Add(poly);
                }
            }
        }

        /// <summary>
        /// Calculate the absolute area of a closed polyline.
        /// </summary>
        private static double CalculateArea(Polyline poly) {
            if (poly == null || poly.Count < 3) return 0;
            double area = 0;
            // Shoelace sum over consecutive pairs; relies on the ring being closed, otherwise the
            // last edge is missed. Example: unit square closed with 5 points gives 1.
            for (int i = 0; i < poly.Count - 1; i++) {
                area += poly[i].X * poly[i + 1].Y - poly[i + 1].X * poly[i].Y;
            }
            return Math.Abs(area / 2.0);
        }

        private static double CalculateNetArea(List<Polyline> rings) {
            if (rings == null || rings.Count == 0) return 0;
            double area = 0;
            for (int i = 0; i < rings.Count; i++) {
                area += CalculateSignedArea(rings[i]);
            }
            return Math.Abs(area);
        }

        private static double CalculateSignedArea(Polyline poly) {
            if (poly == null || poly.Count < 3) return 0;
            double area = 0;
            for (int i = 0; i < poly.Count - 1; i++) {
                area += poly[i].X * poly[i + 1].Y - poly[i + 1].X * poly[i].Y;
            }
            return area / 2.0;
        }

        private static List<Curve> ComputeResidualCurves(List<Polyline> shellRings, List<Polyline> parts, double tolerance) {
            var results = new List<Curve>();
            if (shellRings == null || shellRings.Count == 0) return results;

            // 1. Prepare Shell Curves (Valid and Oriented)
            var processedShells = ValidateAndOrientCurves(shellRings);
            if (processedShells.Count == 0) return results; // Input was empty or all invalid

            // 2. Prepare Parts Curves
            if (parts == null || parts.Count == 0) {
                // If no parts to subtract, the whole shell is the residual
                results.AddRange(processedShells);
                return results;
            }

            var processedParts = ValidateAndOrientCurves(parts);
            if (processedParts.Count == 0) {
                results.AddRange(processedShells);
                return results;
            }

            // 3. Perform Boolean Difference (Shell - Parts)
            // Use the largest shell ring as the base operand
            var bestBase = System.Linq.Enumerable.First(
                processedShells
                    .OrderByDescending(c => Math.Abs(AreaMassProperties.Compute(c)?.Area ?? 0))
            );

            // The shell's other rings (its courtyards) are subtracted along with the parts, so the
            // residual keeps them open.
            var diffResult = Curve.CreateBooleanDifference(
                bestBase,
                processedParts.Concat(processedShells.Where(c => c != bestBase)),
                tolerance
            );

            if (diffResult != null && diffResult.Length > 0) {
                // Filter out invalid/degenerate results
                foreach (var c in diffResult) {
                    if (c != null && c.IsClosed) {
                        // We don't force orientation here because:
                        // - Outer boundary of residual should be CCW
                        // - Inner holes in residual should be CW
                        // Both are naturally produced by boolean difference
                        results.Add(c);
                    }
                }
            }

            return results;
        }

        private static List<Curve> ValidateAndOrientCurves(List<Polyline> polys) {
            var curves = new List<Curve>();

            foreach (var poly in polys) {
                // Convert to NurbsCurve immediately for topology ops
                // 1. Validate Input & Convert
                if (poly == null || poly.Count < 4) continue;

                var nurbs = poly.ToNurbsCurve();

                if (nurbs == null || !nurbs.IsClosed) continue;

                // 2. Orient (CCW for Outer Boundary convention typically used by Rhino Boolean Diff for this specific case)
                // If ClosedCurveOrientation is CW, reverse it.
                if (nurbs.ClosedCurveOrientation(Rhino.Geometry.Vector3d.ZAxis) == CurveOrientation.Clockwise) {
                    nurbs.Reverse();
                }

                curves.Add(nurbs);
            }

            return curves;
        }

        /// <summary>
        /// Create a 3D mesh from polygon curves extruded vertically.
        /// </summary>
        /// <param name="curves">List of boundary curves (Outer + Inner Holes).</param>
        /// <param name="zBottom">Bottom Z-coordinate.</param>
        /// <param name="zTop">Top Z-coordinate.</param>
        /// <param name="tolerance">Tolerance for triangulation and planarity checks.</param>
        /// <returns>Watertight mesh or null on failure.</returns>
        public static Mesh CreateMeshFromCurves(List<Curve> curves, double zBottom, double zTop, double tolerance) {
            if (curves == null || curves.Count == 0) return null;

            Mesh mesh = new Mesh();

            try {
                // 1. Create Caps (Top and Bottom) robustly via Breps
                var breps = Brep.CreatePlanarBreps(curves, tolerance);
                if (breps != null && breps.Length > 0) {
                    // Use FastRenderMesh settings
                    var par = MeshingParameters.FastRenderMesh;

                    // Collect meshes from all breps
                    var capMesh = new Mesh();
                    foreach (var b in breps) {
                        var ms = Mesh.CreateFromBrep(b, par);
                        if (ms != null) capMesh.Append(ms);
                    }

                    // Bottom Cap
                    var bottom = capMesh.DuplicateMesh();
                    // Caps are built at the curves' own height (Z = 0 here) and translated by the
                    // absolute height, so this assumes the input curves lie at Z = 0.
                    bottom.Translate(0, 0, zBottom);
                    // The bottom copy is flipped so its normals face outward, opposite to the top
                    // cap.
                    bottom.Flip(true, true, true); // Invert normals for bottom
                                                   // In Rhino, a standard face usually points UP. 
                                                   // Usually we want the 'Bottom' cap to be flipped so it faces DOWN (outward).
                    mesh.Append(bottom);

                    // Top Cap
                    var top = capMesh.DuplicateMesh();
                    top.Translate(0, 0, zTop);
                    mesh.Append(top);
                }

                // 2. Create Walls (Quads)
                // Use Curve Tessellation to get accurate boundary topology
                foreach (var curve in curves) {
                    AddWalls(mesh, curve, zBottom, zTop, tolerance);
                }

                // 3. Finalize
                // [Material] Weld vertices to smooth normals (Critical for uniform shading)
                // Weld angle: 30 degrees style
                mesh.Faces.CullDegenerateFaces();
                mesh.Compact();
                // Welding at 30 degrees merges shared vertices across faces meeting at a shallow
                // angle while keeping sharp wall and cap creases.
                mesh.Weld(Math.PI / 6.0);
                mesh.UnifyNormals();
                mesh.Normals.ComputeNormals();
            } catch {
                // Any exception from meshing yields null rather than a partial mesh.
                return null;
            }

            return mesh;
        }

        private static void AddWalls(Mesh mesh, Curve curve, double zBottom, double zTop, double tolerance) {
            // 1. Convert Curve to Polyline
            // Try direct conversion first (if curve is already polylike, e.g. Arc/Polyline/NurbsCurve deg1)
            // Note: Mesh boundaries from Difference ops are usually NurbsCurves but might be planar with linear segments.
            // Using TryGetPolyline allows us to see if it's "straight enough" or has stored polyline data.
            if (!curve.TryGetPolyline(out Polyline poly)) {
                // It's a smooth curve (Ellipsis, Circle, Bezier) -> Tesselate manually
                poly = TessellateCurve(curve, tolerance);
            }

            // At least three distinct points plus the closing repeat are needed to form one wall
            // loop.
            if (poly == null || poly.Count < 4) return; // Need at least 3 unique + 1 closing

            // 2. Generate Side Faces
            // Poly is Closed (First == Last). We iterate segments or points.
            // If it is closed, poly[0] == poly[last].
            // Loop from i=0 to Count-2.

            for (int i = 0; i < poly.Count - 1; i++) {
                var p1 = poly[i];
                var p2 = poly[i + 1];

                // Vertex order: Counter-Clockwise (Outer shell view)
                // P1_Bot, P2_Bot, P2_Top, P1_Top

                int i1 = mesh.Vertices.Add(p1.X, p1.Y, zBottom);
                // Each wall quad gets its own four vertices; sharing happens only through the
                // later Weld.
                int i2 = mesh.Vertices.Add(p2.X, p2.Y, zBottom);
                int i3 = mesh.Vertices.Add(p2.X, p2.Y, zTop);
                int i4 = mesh.Vertices.Add(p1.X, p1.Y, zTop);

                mesh.Faces.AddFace(i1, i2, i3, i4);
            }
        }

        private static Polyline TessellateCurve(Curve curve, double tolerance) {
            // Determine number of segments based on length and tolerance

            double length = curve.GetLength();
            // One segment per tolerance unit of length, at least 4 and at most 1000. Example: a 20
            // m curve with tolerance 0.01 would need 2000 and is capped to 1000.
            int steps = Math.Max(4, (int)(length / (tolerance * 1.0)));
            // Cap it to avoid performance hit on extremely long curves
            steps = Math.Min(steps, 1000);

            var pts = new List<Point3d>();
            // The loop includes both ends, so a closed curve already repeats its first point and
            // the close step below adds nothing.
            for (int i = 0; i <= steps; i++) {
                double t = curve.Domain.ParameterAt((double)i / steps);
                pts.Add(curve.PointAt(t));
            }

            // Ensure closed
            if (pts.Count < 3) return null;
            var poly = new Polyline(pts);
            if (!poly.IsClosed) poly.Add(pts[0]);

            return poly;
        }

        private class PartInfo {
            public GeoJsonFeature Feature;
            public Polyline Poly;
            public double Area;
            public float MinHeight;
            public float Height;
        }
    }
}
