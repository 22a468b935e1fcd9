/*
 * Converts GeoJSON building features into closed Rhino meshes. Polygon rings are projected from
 * lon/lat into model space, optionally clipped to boundary curves and scaled, then extruded
 * between a base and a wall top with floor, ceiling, walls and an optional roof. The flat entry
 * point sets the base at the feature's scaled minimum height above z = 0. The terrain entry
 * points, including the one for residual curves, sample terrain at each ring vertex, stand the
 * building on the lowest sample, and add a foundation block below it unless the building floats.
 * Finished meshes go to the caller's callback, tagged with OSM keys in their UserDictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using syrarix.Core.Geolocation;
using syrarix.Core.GIS;

namespace syrarix.GIS
{
    public static class OsmGeometryProcessor
    {
        /// <summary>
        /// UserDictionary keys set on emitted meshes: the feature id, a flag for building parts,
        /// and a flag for meshes built from residual curves.
        /// </summary>
        private const string KeyOsmId = "OsmID";
        private const string KeyOsmPart = "OsmPart";
        private const string KeyOsmResidual = "OsmResidual";
        /// <summary>
        /// The running minimum starts at MaxValue and the maximum at MinValue, so any finite
        /// terrain sample replaces them; a bound still equal to its sentinel means no usable sample
        /// was found.
        /// </summary>
        private const double SentinelMinZ = double.MaxValue;
        private const double SentinelMaxZ = double.MinValue;
        /// <summary>
        /// Turn angle in degrees below which SimplifyPolyline drops a vertex.
        /// </summary>
        private const double SimplifyAngleTol = 1.0;
        /// <summary>
        /// Depth of the foundation below the lowest terrain sample, in unscaled units; callers
        /// multiply it by scaleFactor.
        /// </summary>
        private const double DefaultFoundationOffset = 1.0;

        /// <summary>
        /// Heights from the massing are unscaled and are multiplied by scaleFactor here, while
        /// ParseGeometry already scales the x and y coordinates.
        /// </summary>
        public static void ProcessFeature(double tolerance, GeoJsonFeature feature, double scaleFactor, CoordinateTransformer transformer, ObjectAttributes attribs, Action<Mesh> onMeshReady)
        {
            var roof = RoofInputs.From(feature, transformer, scaleFactor);
            // When a roof skeleton is present, rings keep every parsed vertex, so they line up
            // with skeleton segments projected from the same coordinates.
            var polylines = ParseGeometry(feature, tolerance, scaleFactor, transformer, simplify: roof.Skeleton is null);
            if (polylines.Count == 0) return;

            var massing = ResolveMassing(feature, polylines, scaleFactor);
            GenerateBuildingMesh(polylines, tolerance, massing.MinHeight * scaleFactor, massing.WallTop * scaleFactor, massing.RoofTop * scaleFactor, massing.RoofShape, feature, roof, onMeshReady);
        }

        public static void ProcessFeatureOnTerrain(double tolerance, GeoJsonFeature feature, double scaleFactor, CoordinateTransformer transformer, ObjectAttributes attribs, Func<Point3d, double> terrainHeightProvider, List<Curve>? clippingBoundaries, Action<Mesh> onMeshReady)
        {
            var roof = RoofInputs.From(feature, transformer, scaleFactor);
            // Rings are parsed at scale 1.0 so clipping runs in unscaled model units; scaling is
            // applied after clipping.
            var polylines = ParseGeometry(feature, tolerance, 1.0, transformer, simplify: roof.Skeleton is null);
            if (polylines.Count == 0) return;

            if (clippingBoundaries is not null)
            {
                polylines = ClipRings(polylines, clippingBoundaries, tolerance);
                if (polylines.Count == 0) return;
            }

            if (scaleFactor != 1.0)
            {
                // Scaling about the origin moves positions as well as sizes, which matches the
                // coordinate scaling done by ParseGeometry in the flat path.
                var scaler = Transform.Scale(Point3d.Origin, scaleFactor);
                polylines = polylines.Select(r =>
                {
                    var tr = r.Duplicate();
                    tr.Transform(scaler);
                    return tr;
                }).ToList();
            }

            // Terrain is sampled at the scaled ring vertices, and all heights below are measured
            // from the lowest sample.
            CalculateZBounds(polylines, terrainHeightProvider, out double maxZ, out double minZ);
            // Stops when the terrain provider returned no finite height for any vertex.
            if (maxZ == SentinelMaxZ) return;
            if (minZ == SentinelMinZ) minZ = maxZ;

            double zBottom = minZ;
            // For example, minZ = 12 with scaleFactor = 1 gives foundationZ = 11, one unit below
            // the lowest ground point.
            double foundationZ = minZ - (DefaultFoundationOffset * scaleFactor);

            var massing = ResolveMassing(feature, polylines, scaleFactor);
            bool isFloating = IsFloating(feature, massing.MinHeight);

            if (isFloating)
            {
                // A floating building, such as a bridge deck or an upper part, starts MinHeight
                // above the ground rather than at it.
                zBottom = minZ + (massing.MinHeight * scaleFactor);
            }

            // Wall and roof tops are offsets from minZ. On a slope the whole building stands on
            // its lowest sample, and the uphill side sits partly in the terrain.
            double zWallTop = minZ + (massing.WallTop * scaleFactor);
            double zTotalTop = minZ + (massing.RoofTop * scaleFactor);

            Mesh? shell = CreateBuildingMeshInternal(polylines, tolerance, zBottom, zWallTop, zTotalTop, massing.RoofShape, feature, roof);

            Mesh? foundation = null;
            // The foundation is built only for grounded buildings, and only when the gap down to
            // foundationZ exceeds tolerance. With the numbers above, zBottom 12 and foundationZ 11
            // pass for any tolerance below 1.
            if (!isFloating && zBottom > foundationZ + tolerance)
            {
                foundation = CreateFoundationMesh(polylines, zBottom, foundationZ, tolerance);
            }

            CombineAndEmitMesh(shell, foundation, feature, onMeshReady);
        }

        /// <summary>
        /// Residual curves are used as they are: no parsing, simplifying or coordinate scaling.
        /// Only the heights are scaled. Roof inputs get a null transformer, so they carry just the
        /// snap tolerance, with no downslope or skeleton.
        /// </summary>
        public static void ProcessResidualOnTerrain(double tolerance, ResidualBuilding residual, double scaleFactor, Func<Point3d, double> terrainHeightProvider, List<Curve>? clippingBoundaries, Action<Mesh> onMeshReady)
        {
            if (residual == null || residual.ResidualCurves == null || residual.ResidualCurves.Count == 0) return;

            var feature = residual.OriginalFeature;
            List<Polyline> polylines = ConvertCurvesToPolylines(residual.ResidualCurves);
            if (polylines.Count == 0) return;

            if (clippingBoundaries is not null)
            {
                polylines = ClipRings(polylines, clippingBoundaries, tolerance);
                if (polylines.Count == 0) return;
            }

            CalculateZBounds(polylines, terrainHeightProvider, out double maxZ, out double minZ);
            if (maxZ == SentinelMaxZ) return;
            if (minZ == SentinelMinZ) minZ = maxZ;

            double zBottom = minZ;
            double foundationZ = minZ - (DefaultFoundationOffset * scaleFactor);

            var massing = ResolveMassing(feature, polylines, scaleFactor);
            bool isFloating = IsFloating(feature, massing.MinHeight);
            if (isFloating) zBottom = minZ + (massing.MinHeight * scaleFactor);
            double zWallTop = minZ + (massing.WallTop * scaleFactor);
            double zTotalTop = minZ + (massing.RoofTop * scaleFactor);

            var roof = RoofInputs.From(feature, null, scaleFactor);
            Mesh? shell = CreateBuildingMeshInternal(polylines, tolerance, zBottom, zWallTop, zTotalTop, massing.RoofShape, feature, roof);

            Mesh? foundation = null;
            if (!isFloating && zBottom > foundationZ + tolerance)
            {
                foundation = CreateFoundationMesh(polylines, zBottom, foundationZ, tolerance);
            }

            if (shell != null)
            {
                if (foundation != null && foundation.IsValid) shell.Append(foundation);
                shell.Compact();

                if (feature.Properties != null && feature.Properties.ContainsKey("id"))
                    shell.UserDictionary.Set(KeyOsmId, feature.Properties["id"].ToString());

                // Residual meshes are tagged as residual; unlike CombineAndEmitMesh, this path
                // sets no building-part flag and does not require a valid shell vertex count
                // before emitting.
                shell.UserDictionary.Set(KeyOsmResidual, "true");

                onMeshReady(shell);
            }
        }

        /// <summary>
        /// Measures the width of the first ring's bounding box in unscaled units by dividing its
        /// coordinates by scaleFactor. For example, a scaled ring 20 wide with scaleFactor 2 gives
        /// width 10. Width stays 0 when there are no rings or scaleFactor is not positive.
        /// </summary>
        private static BuildingMassing ResolveMassing(GeoJsonFeature feature, List<Polyline> rings, double scaleFactor)
        {
            double width = 0.0;
            if (rings.Count > 0 && scaleFactor > 0)
            {
                var footprint = rings[0].Select(p => (p.X / scaleFactor, p.Y / scaleFactor)).ToList();
                width = FootprintBox.Of(footprint).Width;
            }
            return BuildingMassing.Resolve(feature, (float)width);
        }

        /// <summary>
        /// Samples every ring vertex, including the repeated closing vertex, and ignores NaN and
        /// infinite heights.
        /// </summary>
        private static void CalculateZBounds(List<Polyline> rings, Func<Point3d, double> terrainHeightProvider, out double maxZ, out double minZ)
        {
            maxZ = SentinelMaxZ;
            minZ = SentinelMinZ;
            foreach (var r in rings)
            {
                for (int i = 0; i < r.Count; i++)
                {
                    double z = terrainHeightProvider(r[i]);
                    if (double.IsNaN(z) || double.IsInfinity(z)) continue;
                    if (z > maxZ) maxZ = z;
                    if (z < minZ) minZ = z;
                }
            }
        }

        /// <summary>
        /// A feature floats when its minimum height exceeds 0.1 or it has a positive
        /// building:min_level or min_level tag.
        /// </summary>
        private static bool IsFloating(GeoJsonFeature feature, float minHeight)
        {
            if (minHeight > 0.1f) return true;
            if (feature.Properties != null)
            {
                if (HasMinLevel(feature, "building:min_level")) return true;
                if (HasMinLevel(feature, "min_level")) return true;
            }
            return false;
        }

        private static bool HasMinLevel(GeoJsonFeature f, string key)
        {
            // Properties must be non-null here, which IsFloating checks before calling. A value
            // that does not parse as a number counts as absent.
            if (f.Properties!.ContainsKey(key) && double.TryParse(f.Properties[key].ToString(), out double lvl) && lvl > 0)
                return true;
            return false;
        }

        private static List<Polyline> ConvertCurvesToPolylines(List<Curve> curves)
        {
            var polys = new List<Polyline>();
            foreach (var c in curves)
            {
                // Curves that are already polylines are taken unchanged.
                if (c.TryGetPolyline(out Polyline pl))
                {
                    polys.Add(pl);
                    continue;
                }

                // Other curves are sampled at the division points from DivideByCount with 20
                // segments. Closed curves are closed again by repeating the first point, and
                // curves that cannot be divided are dropped.
                double[]? ts = c.DivideByCount(20, true);
                if (ts != null)
                {
                    var pts = ts.Select(param => c.PointAt(param)).ToList();
                    if (c.IsClosed && pts.Count > 0) pts.Add(pts[0]);
                    polys.Add(new Polyline(pts));
                }
            }
            return polys;
        }

        /// <summary>
        /// Builds a prism between bottomZ and topZ: wall quads for each ring, plus caps meshed from
        /// planar breps of all the rings together. The caps are shifted by topZ and bottomZ, so
        /// they land at those heights for rings lying at z = 0.
        /// </summary>
        private static Mesh CreateFoundationMesh(List<Polyline> rings, double topZ, double bottomZ, double tolerance)
        {
            var mesh = new Mesh();
            foreach (var ring in rings) CreateWalls(mesh, ring, bottomZ, topZ);
            try
            {
                var breps = Brep.CreatePlanarBreps(rings.Select(r => r.ToNurbsCurve()).ToList(), tolerance);
                if (breps != null && breps.Length > 0)
                {
                    var mp = MeshingParameters.FastRenderMesh;
                    var template = new Mesh();
                    foreach (var brep in breps)
                    {
                        var meshes = Mesh.CreateFromBrep(brep, mp);
                        if (meshes != null) foreach (var sm in meshes) template.Append(sm);
                    }
                    var flat = template.DuplicateMesh();
                    flat.Translate(new Vector3d(0, 0, topZ));
                    mesh.Append(flat);
                    var base_ = template.DuplicateMesh();
                    base_.Translate(new Vector3d(0, 0, bottomZ));
                    // The bottom cap is flipped so that it faces downward.
                    base_.Flip(true, true, true);
                    mesh.Append(base_);
                }
            }
            catch { }
            mesh.Compact();
            mesh.Normals.ComputeNormals();
            return mesh;
        }

        /// <summary>
        /// The foundation is appended only when it is valid. Nothing is emitted when there is no
        /// shell.
        /// </summary>
        private static void CombineAndEmitMesh(Mesh? shell, Mesh? foundation, GeoJsonFeature feature, Action<Mesh> callback)
        {
            if (shell != null)
            {
                if (foundation != null && foundation.IsValid) shell.Append(foundation);
                shell.Compact();
                if (feature.Properties != null && feature.Properties.ContainsKey("id"))
                    shell.UserDictionary.Set(KeyOsmId, feature.Properties["id"].ToString());
                if (feature.Properties != null && feature.Properties.ContainsKey("building:part"))
                    shell.UserDictionary.Set(KeyOsmPart, "true");
                callback(shell);
            }
        }

        /// <summary>
        /// A Polygon's coordinates are a list of rings; a MultiPolygon's are a list of such
        /// polygons. Outer rings and holes all end up in one flat list, and later brep creation
        /// works out which ring nests inside which.
        /// </summary>
        private static List<Polyline> ParseGeometry(GeoJsonFeature feature, double tolerance, double scaleFactor, CoordinateTransformer transformer, bool simplify = true)
        {
            var rings = new List<Polyline>();

            void ParseRing(JArray coordArray)
            {
                var pts = new List<Point3d>();
                foreach (var t in coordArray)
                {
                    if (t is JArray p && p.Count >= 2)
                    {
                        // Positions are read as [lon, lat]; any further elements, such as
                        // altitude, are ignored.
                        double lon = (double)p[0]!, lat = (double)p[1]!;
                        var v = transformer.WorldToModel(new syrarix.Core.Geometry.Vector3d(lon, lat, 0));
                        pts.Add(new Point3d(v.X * scaleFactor, v.Y * scaleFactor, 0));
                    }
                }

                // Rings with fewer than three positions are dropped. Open rings are closed by
                // repeating the first point when the ends are more than tolerance apart.
                if (pts.Count < 3) return;
                if (pts[0].DistanceTo(pts[^1]) > tolerance) pts.Add(pts[0]);

                var poly = new Polyline(pts);
                if (simplify) poly = SimplifyPolyline(poly, SimplifyAngleTol);
                // At least four points means a triangle plus its closing point; simplification can
                // shrink a ring below this.
                if (poly.IsValid && poly.Count >= 4) rings.Add(poly);
            }

            if (feature.Geometry == null || feature.Geometry.Coordinates == null) return rings;
            if (feature.Geometry.Type != "Polygon" && feature.Geometry.Type != "MultiPolygon") return rings;

            if (feature.Geometry.Coordinates is JArray root)
            {
                if (feature.Geometry.Type == "MultiPolygon")
                {
                    foreach (var polyPart in root)
                        if (polyPart is JArray rawRings)
                            foreach (var ringPart in rawRings)
                                if (ringPart is JArray ringArr) ParseRing(ringArr);
                }
                else
                {
                    foreach (var ringPart in root)
                        if (ringPart is JArray ringArr) ParseRing(ringArr);
                }
            }
            return rings;
        }

        private static void GenerateBuildingMesh(List<Polyline> rings, double tolerance, double zBottom, double zWallTop, double zTotalTop, string roofShape, GeoJsonFeature feature, RoofInputs roof, Action<Mesh> onMeshReady)
        {
            Mesh? mesh = CreateBuildingMeshInternal(rings, tolerance, zBottom, zWallTop, zTotalTop, roofShape, feature, roof);
            if (mesh != null && mesh.Vertices.Count > 0)
            {
                CombineAndEmitMesh(mesh, null, feature, onMeshReady);
            }
        }

        /// <summary>
        /// Builds the shell from rings meshed at z = 0 and moved up. It returns the mesh even when
        /// it is empty, so callers check for null or an empty mesh themselves.
        /// </summary>
        private static Mesh? CreateBuildingMeshInternal(List<Polyline> rings, double tolerance, double zBottom, double zWallTop, double zTotalTop, string roofShape, GeoJsonFeature feature, RoofInputs roof)
        {
            string orientation = feature.GetRoofOrientation();
            // The wall top never goes below the base. A roof is drawn only for a non-flat shape
            // whose top rises above the wall top by more than tolerance; otherwise the walls run
            // up to the roof top. For example, with a base at 0, a wall top at 9, a roof top at 12
            // and shape gabled, walls end at 9 and the roof spans 9 to 12. The same heights with
            // shape flat give walls up to 12.
            double topForShell = Math.Max(zWallTop, zBottom);
            bool hasRoof = roofShape != "flat" && zTotalTop > topForShell + tolerance;
            if (!hasRoof) topForShell = Math.Max(zTotalTop, zBottom);

            var mesh = new Mesh();
            var nurbsRings = rings.Select(r => r.ToNurbsCurve()).ToList();

            try
            {
                var breps = Brep.CreatePlanarBreps(nurbsRings, tolerance);
                if (breps != null && breps.Length > 0)
                {
                    var templateMesh = new Mesh();
                    var mp = MeshingParameters.FastRenderMesh;
                    foreach (var brep in breps)
                    {
                        var meshes = Mesh.CreateFromBrep(brep, mp);
                        if (meshes != null && meshes.Length > 0)
                            foreach (var sm in meshes) templateMesh.Append(sm);
                    }

                    var floor = templateMesh.DuplicateMesh();
                    floor.Translate(0, 0, zBottom);
                    // The floor is flipped so its normals point down and the ceiling's point up.
                    floor.Flip(true, true, true);
                    mesh.Append(floor);

                    var ceiling = templateMesh.DuplicateMesh();
                    ceiling.Translate(0, 0, topForShell);
                    mesh.Append(ceiling);
                }
            }
            catch { }

            foreach (var r in rings) CreateWalls(mesh, r, zBottom, topForShell);

            if (mesh.Vertices.Count > 0)
            {
                mesh.Faces.CullDegenerateFaces();
                try { mesh.FillHoles(); } catch { }
                mesh.Compact();
                // The weld angle is pi/6 radians (30 degrees): edges whose faces meet at a sharper
                // angle keep split vertices, so wall corners stay crisp.
                mesh.Weld(0.5235987755982988);
                mesh.UnifyNormals();
                mesh.Normals.ComputeNormals();
            }

            // The roof is cleaned and appended after the shell's weld and normal pass, so its
            // vertices are never welded into the shell. A roof that throws leaves a roofless
            // building.
            if (hasRoof)
            {
                try
                {
                    var roofMesh = new Mesh();
                    OsmRoofGenerator.CreateRoof(roofMesh, rings, roofShape, topForShell, zTotalTop, roof.Downslope, orientation, roof.Skeleton, roof.SnapTolerance, tolerance);
                    roofMesh.Faces.CullDegenerateFaces();
                    roofMesh.Compact();
                    roofMesh.Normals.ComputeNormals();
                    mesh.Append(roofMesh);
                }
                catch { }
            }

            if (mesh.Vertices.Count > 0) mesh.Compact();
            return mesh;
        }

        /// <summary>
        /// Each ring edge becomes a quad with four new, unshared vertices in the order bottom p1,
        /// bottom p2, top p2, top p1, so its facing follows the ring's winding. Only the last
        /// edge's closing point lets the final side be walled.
        /// </summary>
        private static void CreateWalls(Mesh mesh, Polyline polyline, double zBottom, double zTop)
        {
            for (int i = 0; i < polyline.Count - 1; i++)
            {
                var p1 = polyline[i]; var p2 = polyline[i + 1];
                var vB1 = new Point3d(p1.X, p1.Y, zBottom); var vB2 = new Point3d(p2.X, p2.Y, zBottom);
                var vT2 = new Point3d(p2.X, p2.Y, zTop); var vT1 = new Point3d(p1.X, p1.Y, zTop);
                int idx1 = mesh.Vertices.Add(vB1); int idx2 = mesh.Vertices.Add(vB2);
                int idx3 = mesh.Vertices.Add(vT2); int idx4 = mesh.Vertices.Add(vT1);
                mesh.Faces.AddFace(idx1, idx2, idx3, idx4);
            }
        }

        /// <summary>
        /// Intersects each ring with each boundary whose bounding box overlaps it. A ring crossing
        /// two boundaries yields pieces from both, and a ring touching none is dropped. Holes are
        /// clipped on their own, as separate regions.
        /// </summary>
        private static List<Polyline> ClipRings(List<Polyline> rings, List<Curve> clippingBoundaries, double tolerance)
        {
            var output = new List<Polyline>();
            foreach (var ring in rings)
            {
                NurbsCurve? crv = ring.ToNurbsCurve();
                if (crv == null) continue;
                if (!crv.IsClosed) crv.MakeClosed(tolerance);
                var ringBox = crv.GetBoundingBox(true);
                foreach (var clipCrv in clippingBoundaries)
                {
                    var clipBox = clipCrv.GetBoundingBox(true);
                    if (BoundingBox.Intersection(clipBox, ringBox).IsValid)
                    {
                        var result = Curve.CreateBooleanIntersection(crv, clipCrv, tolerance);
                        if (result != null && result.Length > 0)
                        {
                            foreach (var part in result)
                            {
                                if (part.TryGetPolyline(out Polyline pl))
                                {
                                    if (pl.IsValid && pl.Count >= 4) output.Add(pl);
                                }
                                else
                                {
                                    // Non-polyline pieces are divided into at least 20 segments,
                                    // or about one per unit of length when that is more.
                                    double[]? ts = part.DivideByCount(Math.Max(20, (int)part.GetLength()), true);
                                    if (ts != null)
                                    {
                                        var pts = ts.Select(param => part.PointAt(param)).ToList();
                                        if (part.IsClosed && pts.Count > 0) pts.Add(pts[0]);
                                        output.Add(new Polyline(pts));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Keeps a vertex only when the direction turns by at least the tolerance, measured from
        /// the last kept vertex. For example, (0,0), (5,0.01), (10,0) turns about 0.23 degrees at
        /// the middle point, so that point is dropped at 1 degree. The first vertex is always kept,
        /// and zero-length edges are skipped.
        /// </summary>
        private static Polyline SimplifyPolyline(Polyline poly, double angleTolDegrees)
        {
            if (poly.Count < 3) return poly;
            if (angleTolDegrees <= 0) return poly;

            double angleTol = RhinoMath.ToRadians(angleTolDegrees);
            var resultPts = new List<Point3d>();
            resultPts.Add(poly[0]);
            Point3d lastKept = poly[0];

            for (int i = 1; i < poly.Count - 1; i++)
            {
                Point3d current = poly[i];
                Point3d next = poly[i + 1];
                Vector3d v1 = current - lastKept;
                Vector3d v2 = next - current;

                if (!v1.IsValid || !v2.IsValid || v1.IsZero || v2.IsZero) continue;

                if (Vector3d.VectorAngle(v1, v2) >= angleTol)
                {
                    resultPts.Add(current);
                    lastKept = current;
                }
            }

            // A closed input is closed again from the first kept point; an open one keeps its
            // original last point.
            if (poly.IsClosed) resultPts.Add(resultPts[0]);
            else resultPts.Add(poly.Last);

            return new Polyline(resultPts);
        }

        // Roof inputs (downslope vector and skeleton segments) transformed from lon/lat into model space.
        private sealed class RoofInputs
        {
            /// <summary>
            /// Snap distance handed to the roof generator, multiplied by scaleFactor.
            /// </summary>
            private const double SnapMeters = 0.05;

            /// <summary>
            /// Without a transformer, only SnapTolerance is set, so Downslope and Skeleton stay
            /// null.
            /// </summary>
            public static RoofInputs From(GeoJsonFeature feature, CoordinateTransformer? transformer, double scaleFactor)
            {
                Point3d Model(JToken p)
                {
                    var m = transformer!.WorldToModel(new syrarix.Core.Geometry.Vector3d((double)p[0]!, (double)p[1]!, 0));
                    return new Point3d(m.X * scaleFactor, m.Y * scaleFactor, 0);
                }

                var roof = new RoofInputs { SnapTolerance = SnapMeters * scaleFactor };
                if (transformer is null) return roof;
                if (feature.Geometry?.CoordinatesAsArray is not { Count: > 0 } coords) return roof;
                if (coords[0] is not JArray { Count: > 0 } ring0 || ring0[0] is not JArray p0) return roof;
                // MultiPolygon coordinates nest one level deeper, so the first position is
                // unwrapped once more.
                if (p0.First is JArray firstPoint) p0 = firstPoint;

                if (feature.GetRoofDirection() is { } az)
                {
                    var o = Model(p0);
                    // Projects a point 0.0001 degrees of latitude north of the first vertex, which
                    // gives the local model-space north direction there.
                    var v1 = Model(new JArray((double)p0[0]!, (double)p0[1]! + 0.0001)) - o;
                    if (v1.Unitize())
                    {
                        // perp is north rotated clockwise, so it points east. The azimuth turns
                        // clockwise from north: 0 gives north, 90 gives east, and 180 gives the
                        // opposite of north.
                        var perp = new Vector3d(v1.Y, -v1.X, 0);
                        double theta = az * Math.PI / 180.0;
                        roof.Downslope = v1 * Math.Cos(theta) + perp * Math.Sin(theta);
                    }
                }

                // roof_skeleton holds pairs of lon/lat positions. Entries that are not exactly
                // pairs are skipped, and an empty result leaves Skeleton null, so ParseGeometry
                // simplifies the rings.
                if (feature.Properties is { } props && props.TryGetValue("roof_skeleton", out var skel) && skel is JArray lines)
                {
                    var segs = new List<Line>();
                    foreach (var l in lines)
                        if (l is JArray { Count: 2 } pl)
                            segs.Add(new Line(Model(pl[0]), Model(pl[1])));
                    if (segs.Count > 0) roof.Skeleton = segs;
                }

                return roof;
            }

            public Vector3d? Downslope { get; private set; }
            public List<Line>? Skeleton { get; private set; }
            public double SnapTolerance { get; private set; }
        }
    }
}
