// Stand-in for Rhino's intersections, spatial index, area properties and lights (RhinoCommon
// Rhino.Geometry, Rhino.Geometry.Intersect): real computations on meshes, lines, planes and boxes.
using System.Drawing;

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        private static IEnumerable<(Point3d A, Point3d B, Point3d C, int Face)> Triangles(Mesh mesh)
        {
            for (int fi = 0; fi < mesh.F.Count; fi++)
            {
                var f = mesh.F[fi];
                yield return (mesh.V[f.A], mesh.V[f.B], mesh.V[f.C], fi);
                if (f.IsQuad) yield return (mesh.V[f.A], mesh.V[f.C], mesh.V[f.D], fi);
            }
        }

        /// <summary>The first hit of the ray on the mesh as a parameter along the ray (in ray direction lengths), or a negative number on a miss.</summary>
        public static double MeshRay(Mesh mesh, Ray3d ray)
        {
            double best = double.MaxValue;
            if (mesh == null) return -1;
            foreach (var (a, b, c, _) in Triangles(mesh))
                if (Input.Custom.PickContext.RayTriangle(ray.Position, ray.Direction, a, b, c, out double t) && t >= 0 && t < best) best = t;
            return best == double.MaxValue ? -1 : best;
        }

        /// <summary>The points where the segment crosses the mesh, sorted along the line.</summary>
        public static Point3d[] MeshLine(Mesh mesh, Line line) => MeshLine(mesh, line, out _);
        public static Point3d[] MeshLine(Mesh mesh, Line line, out int[] faceIds)
        {
            var hits = new List<(double T, int Face)>();
            if (mesh != null && line.IsValid)
                foreach (var (a, b, c, fi) in Triangles(mesh))
                    if (Input.Custom.PickContext.RayTriangle(line.From, line.Direction, a, b, c, out double t) && t >= 0 && t <= 1) hits.Add((t, fi));
            hits.Sort((x, y) => x.T.CompareTo(y.T));
            faceIds = hits.Select(h => h.Face).ToArray();
            return hits.Select(h => line.PointAt(h.T)).ToArray();
        }

        /// <summary>Where the infinite line crosses the plane, as a parameter on the line.</summary>
        public static bool LinePlane(Line line, Plane plane, out double lineParameter)
        {
            lineParameter = 0;
            double den = line.Direction * plane.Normal;
            if (Math.Abs(den) < 1e-15) return false;
            lineParameter = ((plane.Origin - line.From) * plane.Normal) / den;
            return true;
        }

        /// <summary>The parameter range of the segment inside the (tolerance-grown) box, if any (slab test).</summary>
        public static bool LineBox(Line line, BoundingBox box, double tolerance, out Interval lineParameters)
        {
            lineParameters = Interval.Unset;
            if (!box.IsValid) return false;
            box.Inflate(tolerance);
            double t0 = 0, t1 = 1;
            var d = line.Direction;
            for (int i = 0; i < 3; i++)
            {
                double o = line.From[i], di = d[i], lo = box.Min[i], hi = box.Max[i];
                if (Math.Abs(di) < 1e-15) { if (o < lo || o > hi) return false; continue; }
                double a = (lo - o) / di, b = (hi - o) / di;
                if (a > b) (a, b) = (b, a);
                t0 = Math.Max(t0, a); t1 = Math.Min(t1, b);
                if (t0 > t1) return false;
            }
            lineParameters = new Interval(t0, t1);
            return true;
        }

        /// <summary>The segments where the two meshes' triangles cross.</summary>
        public static Line[] MeshMeshFast(Mesh meshA, Mesh meshB)
        {
            var result = new List<Line>();
            if (meshA == null || meshB == null) return result.ToArray();
            var trisB = Triangles(meshB).ToList();
            var boxB = meshB.GetBoundingBox(true);
            foreach (var (a0, a1, a2, _) in Triangles(meshA))
            {
                var ta = new BoundingBox(new[] { a0, a1, a2 });
                if (!BoundingBox.Intersection(ta, boxB).IsValid) continue;
                foreach (var (b0, b1, b2, _) in trisB)
                {
                    if (!BoundingBox.Intersection(ta, new BoundingBox(new[] { b0, b1, b2 })).IsValid) continue;
                    if (TriangleTriangle(a0, a1, a2, b0, b1, b2, out var seg)) result.Add(seg);
                }
            }
            return result.ToArray();
        }

        /// <summary>The crossing segments of the two meshes, joined into polylines.</summary>
        public static Polyline[] MeshMeshAccurate(Mesh meshA, Mesh meshB, double tolerance)
        {
            var segments = MeshMeshFast(meshA, meshB).Where(l => l.Length > tolerance).Select(l => (Curve)new LineCurve(l)).ToList();
            if (segments.Count == 0) return null;
            return Curve.JoinCurves(segments, Math.Max(tolerance, RhinoMath.SqrtEpsilon)).Select(c => new Polyline(c.Pts)).ToArray();
        }

        // The segment two triangles share: each triangle's edges clipped by the other's plane, overlapped.
        private static bool TriangleTriangle(Point3d a0, Point3d a1, Point3d a2, Point3d b0, Point3d b1, Point3d b2, out Line segment)
        {
            segment = Line.Unset;
            if (!PlaneCut(a0, a1, a2, b0, b1, b2, out var sa) || !PlaneCut(b0, b1, b2, a0, a1, a2, out var sb)) return false;
            var dir = sa.Direction;
            if (dir.IsTiny()) return false;
            double Proj(Point3d p) => (p - sa.From) * dir;
            double a_lo = Math.Min(Proj(sa.From), Proj(sa.To)), a_hi = Math.Max(Proj(sa.From), Proj(sa.To));
            double b_lo = Math.Min(Proj(sb.From), Proj(sb.To)), b_hi = Math.Max(Proj(sb.From), Proj(sb.To));
            double lo = Math.Max(a_lo, b_lo), hi = Math.Min(a_hi, b_hi);
            if (hi - lo <= 1e-12) return false;
            double l2 = dir.SquareLength;
            segment = new Line(sa.From + dir * (lo / l2), sa.From + dir * (hi / l2));
            return true;
        }
        // The segment of triangle (p0,p1,p2) on the plane of triangle (q0,q1,q2).
        private static bool PlaneCut(Point3d p0, Point3d p1, Point3d p2, Point3d q0, Point3d q1, Point3d q2, out Line cut)
        {
            cut = Line.Unset;
            var n = Vector3d.CrossProduct(q1 - q0, q2 - q0);
            if (!n.Unitize()) return false;
            double d0 = (p0 - q0) * n, d1 = (p1 - q0) * n, d2 = (p2 - q0) * n;
            var pts = new List<Point3d>();
            void Edge(Point3d a, Point3d b, double da, double db)
            {
                if (Math.Abs(da) < 1e-12) pts.Add(a);
                if ((da < -1e-12 && db > 1e-12) || (da > 1e-12 && db < -1e-12)) pts.Add(a + (b - a) * (da / (da - db)));
            }
            Edge(p0, p1, d0, d1); Edge(p1, p2, d1, d2); Edge(p2, p0, d2, d0);
            if (pts.Count < 2) return false;
            cut = new Line(pts[0], pts[1]);
            return true;
        }
    }
}

namespace Rhino.Geometry
{
    public class RTreeEventArgs : EventArgs
    {
        internal RTreeEventArgs(int id) { Id = id; }
        public int Id { get; }
        public bool Cancel { get; set; }
    }

    /// <summary>A spatial index of boxes with ids (a list searched by overlap).</summary>
    public class RTree : IDisposable
    {
        private readonly List<(BoundingBox Box, int Id)> _items = new List<(BoundingBox, int)>();
        public int Count => _items.Count;
        public bool Insert(BoundingBox box, int elementId) { if (!box.IsValid) return false; _items.Add((box, elementId)); return true; }
        public bool Insert(Point3d point, int elementId) => Insert(new BoundingBox(point, point), elementId);
        public bool Remove(BoundingBox box, int elementId) => _items.Remove((box, elementId));
        public bool Search(BoundingBox box, EventHandler<RTreeEventArgs> callback)
        {
            // This returns whether any stored box overlapped, and it stays true after the callback
            // cancels. RhinoCommon's RTree.Search instead reports whether the whole tree was
            // searched, which can be true with no hits.
            bool any = false;
            foreach (var (b, id) in _items.ToList())
            {
                if (!BoundingBox.Intersection(b, box).IsValid) continue;
                any = true;
                var e = new RTreeEventArgs(id);
                callback?.Invoke(this, e);
                if (e.Cancel) break;
            }
            return any;
        }
        /// <summary>
        /// Empty because this stub holds only a managed list. In RhinoCommon, disposing an RTree
        /// frees its unmanaged tree.
        /// </summary>
        public void Dispose() { }
    }

    public class AreaMassProperties
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }
        /// <summary>Area and centroid of a closed planar curve (in its plane).</summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
            var plane = closedPlanarCurve.TryGetPlane(out var p) ? p : Plane.WorldXY;
            // Area and centroid come from the polygon through the curve's stored points projected
            // to the plane. For a curved boundary this differs from RhinoCommon, which integrates
            // the actual curve.
            var poly = Curve.Project(closedPlanarCurve.Pts, plane);
            double a = Curve.SignedArea(poly), cx = 0, cy = 0;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                double cross = poly[j].X * poly[i].Y - poly[i].X * poly[j].Y;
                cx += (poly[j].X + poly[i].X) * cross; cy += (poly[j].Y + poly[i].Y) * cross;
            }
            var centroid = a == 0 ? plane.Origin : plane.PointAt(cx / (6 * a), cy / (6 * a));
            return new AreaMassProperties { Area = Math.Abs(a), Centroid = centroid };
        }
        /// <summary>Area of a mesh's faces.</summary>
        public static AreaMassProperties Compute(Mesh mesh)
        {
            if (mesh == null) return null;
            double area = 0;
            foreach (var f in mesh.F)
            {
                Point3d a = mesh.V[f.A], b = mesh.V[f.B], c = mesh.V[f.C], d = mesh.V[f.D];
                area += Vector3d.CrossProduct(b - a, c - a).Length / 2;
                if (f.IsQuad) area += Vector3d.CrossProduct(c - a, d - a).Length / 2;
            }
            // The centroid here is the centre of the mesh's bounding box, not an area-weighted
            // centroid as in RhinoCommon. The two differ for any mesh whose faces are not spread
            // evenly, such as an L-shape.
            return new AreaMassProperties { Area = area, Centroid = mesh.GetBoundingBox(true).Center };
        }
    }

    public enum LightStyle { None = 0, CameraDirectional = 4, CameraPoint = 5, CameraSpot = 6, WorldDirectional = 7, WorldPoint = 8, WorldSpot = 9, Ambient = 10, WorldLinear = 11, WorldRectangular = 12 }

    /// <summary>A light of the scene or the display.</summary>
    public class Light : GeometryBase
    {
        public LightStyle LightStyle { get; set; } = LightStyle.CameraDirectional;
        public bool IsEnabled { get; set; } = true;
        public double Intensity { get; set; } = 1;
        public Color Diffuse { get; set; } = Color.White;
        public Point3d Location { get; set; }
        public Vector3d Direction { get; set; } = new Vector3d(0, 0, -1);
        public Vector3d Length { get; set; }
        public Vector3d Width { get; set; }
        public Vector3d AttenuationVector { get; set; } = new Vector3d(1, 0, 0);
        public double SpotAngleRadians { get; set; } = Math.PI / 4;
        public double SpotExponent { get; set; }
        public DocObjects.CoordinateSystem CoordinateSystem => LightStyle is LightStyle.CameraDirectional or LightStyle.CameraPoint or LightStyle.CameraSpot ? DocObjects.CoordinateSystem.Camera : DocObjects.CoordinateSystem.World;
        public bool IsDirectionalLight => LightStyle is LightStyle.CameraDirectional or LightStyle.WorldDirectional;
        public bool IsSpotLight => LightStyle is LightStyle.CameraSpot or LightStyle.WorldSpot;
        public bool IsLinearLight => LightStyle == LightStyle.WorldLinear;
        public bool IsRectangularLight => LightStyle == LightStyle.WorldRectangular;
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Light;
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
        public override bool Transform(Transform xform) { Location = xform * Location; Direction = xform * Direction; return true; }
        protected override GeometryBase DuplicateShallowCore() => (Light)MemberwiseClone();
    }
}
