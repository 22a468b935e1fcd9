// Stand-in for Rhino's Polyline and curve classes (RhinoCommon Rhino.Geometry). Every curve is held as a
// polyline (arcs and circles as fine polygons); lengths, division, closed tests, point containment and
// the planar booleans compute on that polyline.
using Rhino.DocObjects;

namespace Rhino.Geometry.Collections
{
    /// <summary>The control points of a (degree 1) NURBS curve: its vertices.</summary>
    public class NurbsCurvePointList : IEnumerable<ControlPoint>
    {
        private readonly NurbsCurve _c;
        internal NurbsCurvePointList(NurbsCurve c) { _c = c; }
        public int Count => _c.Pts.Count;
        public ControlPoint this[int index] { get => new ControlPoint(_c.Pts[index]); set => _c.Pts[index] = value.Location; }
        public bool SetPoint(int index, Point3d point) { _c.Pts[index] = point; return true; }
        /// <summary>
        /// The weight is ignored, and every control point reads back with weight 1. Rhino stores
        /// the weight, which makes the curve rational.
        /// </summary>
        public bool SetPoint(int index, Point3d point, double weight) => SetPoint(index, point);
        public IEnumerator<ControlPoint> GetEnumerator() => _c.Pts.Select(p => new ControlPoint(p)).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Geometry
{
    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(int initialCapacity) : base(initialCapacity) { }
        public Polyline(IEnumerable<Point3d> collection) : base(collection) { }

        public Point3d First => this[0];
        public Point3d Last => this[Count - 1];
        public int SegmentCount => Math.Max(0, Count - 1);
        public bool IsValid => Count >= 2 && this.All(p => p.IsValid) && Length > 0;
        public bool IsClosed => Count >= 4 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;
        public double Length { get { double l = 0; for (int i = 1; i < Count; i++) l += this[i - 1].DistanceTo(this[i]); return l; } }
        public BoundingBox BoundingBox => new BoundingBox(this);
        public Point3d CenterPoint()
        {
            if (Count == 0) return Point3d.Unset;
            int n = IsClosed ? Count - 1 : Count;
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < n; i++) { x += this[i].X; y += this[i].Y; z += this[i].Z; }
            return new Point3d(x / n, y / n, z / n);
        }
        public Point3d PointAt(double t)
        {
            if (Count == 0) return Point3d.Unset;
            if (t <= 0) return this[0];
            if (t >= Count - 1) return this[Count - 1];
            int i = (int)Math.Floor(t);
            return this[i] + (this[i + 1] - this[i]) * (t - i);
        }
        public Line SegmentAt(int index) => new Line(this[index], this[index + 1]);
        public Line[] GetSegments() => Enumerable.Range(0, SegmentCount).Select(SegmentAt).ToArray();
        public Polyline Duplicate() => new Polyline(this);
        public void Transform(Transform xform) { for (int i = 0; i < Count; i++) this[i] = xform * this[i]; }
        public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(this);
        public int DeleteShortSegments(double tolerance)
        {
            int removed = 0;
            for (int i = Count - 1; i > 0; i--)
                if (this[i].DistanceTo(this[i - 1]) <= tolerance && Count > 2) { RemoveAt(i == Count - 1 ? i - 1 : i); removed++; }
            return removed;
        }
    }

    public enum PointContainment { Unset, Inside, Outside, Coincident }
    public enum CurveOrientation { Undefined = 0, Clockwise = -1, CounterClockwise = 1 }

    public abstract class Curve : GeometryBase
    {
        // The curve's shape: its vertices, parameterized over the domain proportionally to vertex index.
        internal List<Point3d> Pts = new List<Point3d>();
        private Interval _domain = new Interval(0, 0);
        private bool _domainSet;

        protected Curve() { }
        protected Curve(IEnumerable<Point3d> points) { Pts.AddRange(points); }

        public override ObjectType ObjectType => ObjectType.Curve;
        public override bool IsValid => Pts.Count >= 2 && Pts.All(p => p.IsValid) && GetLength() > 0;
        public Interval Domain
        {
            get => _domainSet ? _domain : new Interval(0, Math.Max(0, Pts.Count - 1));
            set { _domain = value; _domainSet = true; }
        }
        public Point3d PointAtStart => Pts.Count > 0 ? Pts[0] : Point3d.Unset;
        public Point3d PointAtEnd => Pts.Count > 0 ? Pts[^1] : Point3d.Unset;
        public bool IsClosed => Pts.Count >= 3 && Pts[0].DistanceTo(Pts[^1]) <= RhinoMath.ZeroTolerance;
        public int SpanCount => Math.Max(0, Pts.Count - 1);

        private double ToIndex(double t)
        {
            var d = Domain;
            double n = Math.Max(0, Pts.Count - 1);
            return d.Length == 0 ? 0 : (t - d.T0) / d.Length * n;
        }
        private double FromIndex(double i)
        {
            var d = Domain;
            double n = Math.Max(1, Pts.Count - 1);
            return d.T0 + i / n * d.Length;
        }

        public Point3d PointAt(double t) => new Polyline(Pts).PointAt(ToIndex(t));
        public double GetLength() => new Polyline(Pts).Length;
        public double GetLength(double fractionalTolerance) => GetLength();
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Pts);
        public override bool Transform(Transform xform) { for (int i = 0; i < Pts.Count; i++) Pts[i] = xform * Pts[i]; return true; }
        public Curve DuplicateCurve() => (Curve)Duplicate();
        protected override GeometryBase DuplicateShallowCore()
        {
            var c = (Curve)MemberwiseClone();
            c.Pts = new List<Point3d>(Pts);
            return c;
        }
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(Pts) { Domain = Domain };
        /// <summary>
        /// Every tolerance and segment-count argument of both overloads is ignored, and the stored
        /// vertices come back unchanged. Rhino's ToPolyline refines the curve to meet those limits.
        /// </summary>
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength) => new PolylineCurve(Pts);
        public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians, double maxChordLengthRatio,
            double maxAspectRatio, double tolerance, double minEdgeLength, double maxEdgeLength, bool keepStartPoint) => new PolylineCurve(Pts);
        public bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline(Pts); return Pts.Count >= 2; }
        public bool Reverse() { Pts.Reverse(); return true; }
        public bool MakeClosed(double tolerance)
        {
            if (IsClosed) return true;
            if (Pts.Count < 3) return false;
            // When the gap is larger than a positive tolerance, this appends a closing segment and
            // returns true. Rhino's MakeClosed returns false for such a gap and otherwise moves
            // the end point onto the start.
            if (tolerance > 0 && Pts[0].DistanceTo(Pts[^1]) > tolerance) Pts.Add(Pts[0]);
            else Pts[^1] = Pts[0];
            return true;
        }

        public bool IsPlanar() => IsPlanar(RhinoMath.ZeroTolerance);
        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);
        /// <summary>The plane through the curve (Newell's normal of its vertices), if every vertex lies on it.</summary>
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            // A two-point line, or any set of collinear vertices, gives a zero normal here, so
            // TryGetPlane and IsPlanar return false for it. Rhino treats a line as planar.
            if (Pts.Count < 3) return false;
            var n = new Vector3d();
            for (int i = 0; i < Pts.Count; i++)
            {
                var a = Pts[i]; var b = Pts[(i + 1) % Pts.Count];
                n.X += (a.Y - b.Y) * (a.Z + b.Z); n.Y += (a.Z - b.Z) * (a.X + b.X); n.Z += (a.X - b.X) * (a.Y + b.Y);
            }
            if (!n.Unitize()) return false;
            if (n.Z < 0 && Math.Abs(n.Z) >= Math.Max(Math.Abs(n.X), Math.Abs(n.Y))) n = -n;
            var p = new Plane(Pts[0], n);
            double tol = Math.Max(tolerance, RhinoMath.SqrtEpsilon * Math.Max(1, GetBoundingBox(true).Diagonal.Length));
            if (Pts.Any(q => Math.Abs(p.DistanceTo(q)) > tol)) return false;
            plane = p;
            return true;
        }

        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1 || !IsValid) return null;
            var result = new List<double>();
            for (int i = includeEnds ? 0 : 1; i <= (includeEnds ? segmentCount : segmentCount - 1); i++)
            {
                if (IsClosed && includeEnds && i == segmentCount) break;
                NormalizedLengthParameter((double)i / segmentCount, out double t);
                result.Add(t);
            }
            return result.ToArray();
        }
        public double[] DivideByLength(double segmentLength, bool includeEnds)
        {
            double len = GetLength();
            if (segmentLength <= 0 || len <= 0) return null;
            int n = (int)Math.Floor(len / segmentLength + 1e-9);
            var result = new List<double>();
            for (int i = includeEnds ? 0 : 1; i <= n; i++) { LengthParameter(i * segmentLength, out double t); result.Add(t); }
            return result.ToArray();
        }
        public bool LengthParameter(double segmentLength, out double t)
        {
            t = Domain.T0;
            double total = GetLength();
            if (total <= 0 || segmentLength < -RhinoMath.SqrtEpsilon || segmentLength > total * (1 + 1e-12) + RhinoMath.SqrtEpsilon) return false;
            double acc = 0;
            for (int i = 1; i < Pts.Count; i++)
            {
                double seg = Pts[i - 1].DistanceTo(Pts[i]);
                if (acc + seg >= segmentLength || i == Pts.Count - 1)
                {
                    double f = seg > 0 ? Math.Clamp((segmentLength - acc) / seg, 0, 1) : 0;
                    t = FromIndex(i - 1 + f);
                    return true;
                }
                acc += seg;
            }
            return true;
        }
        public bool NormalizedLengthParameter(double s, out double t) => LengthParameter(s * GetLength(), out t);

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = Domain.T0;
            if (Pts.Count == 0) return false;
            double best = double.MaxValue;
            for (int i = 1; i < Pts.Count; i++)
            {
                var seg = new Line(Pts[i - 1], Pts[i]);
                double f = Math.Clamp(seg.ClosestParameter(testPoint), 0, 1);
                double d = testPoint.DistanceToSquared(seg.PointAt(f));
                if (d < best) { best = d; t = FromIndex(i - 1 + f); }
            }
            return true;
        }

        /// <summary>Whether a point lies inside this closed planar curve (even-odd rule in the curve's plane).</summary>
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed) return PointContainment.Unset;
            var poly = Project(Pts, plane);
            plane.ClosestParameter(testPoint, out double px, out double py);
            for (int i = 1; i < poly.Count; i++)
            {
                var a = poly[i - 1]; var b = poly[i];
                var seg = new Line(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0));
                if (seg.DistanceTo(new Point3d(px, py, 0), true) <= tolerance) return PointContainment.Coincident;
            }
            return PointInPolygon(poly, px, py) ? PointContainment.Inside : PointContainment.Outside;
        }
        public PointContainment Contains(Point3d testPoint) => Contains(testPoint, TryGetPlane(out var p) ? p : Plane.WorldXY, RhinoMath.SqrtEpsilon);

        public CurveOrientation ClosedCurveOrientation() => ClosedCurveOrientation(Plane.WorldXY);
        public CurveOrientation ClosedCurveOrientation(Vector3d upDirection) => ClosedCurveOrientation(new Plane(Point3d.Origin, upDirection));
        public CurveOrientation ClosedCurveOrientation(Plane upPlane)
        {
            if (!IsClosed) return CurveOrientation.Undefined;
            double a = SignedArea(Project(Pts, upPlane));
            return a > 0 ? CurveOrientation.CounterClockwise : a < 0 ? CurveOrientation.Clockwise : CurveOrientation.Undefined;
        }

        internal static List<Point2d> Project(IEnumerable<Point3d> pts, Plane plane)
        {
            var r = new List<Point2d>();
            foreach (var p in pts) { plane.ClosestParameter(p, out double u, out double v); r.Add(new Point2d(u, v)); }
            return r;
        }
        internal static bool PointInPolygon(List<Point2d> poly, double x, double y)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var a = poly[i]; var b = poly[j];
                if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            return inside;
        }
        internal static double SignedArea(List<Point2d> poly)
        {
            double a = 0;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++) a += (poly[j].X * poly[i].Y) - (poly[i].X * poly[j].Y);
            return a * 0.5;
        }

        /// <summary>Joins curves whose ends meet within the tolerance into longer curves.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves) => JoinCurves(inputCurves, RhinoMath.SqrtEpsilon);
        /// <summary>
        /// The results are always PolylineCurves of the merged vertices, so the pieces' own types
        /// and domains are lost. Rhino returns joined pieces as polycurves.
        /// </summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance)
        {
            var open = inputCurves.Where(c => c != null && c.Pts.Count >= 2).Select(c => new List<Point3d>(c.Pts)).ToList();
            var result = new List<Curve>();
            while (open.Count > 0)
            {
                var chain = open[0]; open.RemoveAt(0);
                bool grown = true;
                while (grown && !(chain.Count > 2 && chain[0].DistanceTo(chain[^1]) <= joinTolerance))
                {
                    grown = false;
                    for (int i = 0; i < open.Count; i++)
                    {
                        var c = open[i];
                        if (chain[^1].DistanceTo(c[0]) <= joinTolerance) { chain.AddRange(c.Skip(1)); }
                        else if (chain[^1].DistanceTo(c[^1]) <= joinTolerance) { c.Reverse(); chain.AddRange(c.Skip(1)); }
                        else if (chain[0].DistanceTo(c[^1]) <= joinTolerance) { chain.InsertRange(0, c.Take(c.Count - 1)); }
                        else if (chain[0].DistanceTo(c[0]) <= joinTolerance) { c.Reverse(); chain.InsertRange(0, c.Take(c.Count - 1)); }
                        else continue;
                        open.RemoveAt(i); grown = true; break;
                    }
                }
                if (chain.Count > 2 && chain[0].DistanceTo(chain[^1]) <= joinTolerance) chain[^1] = chain[0];
                result.Add(new PolylineCurve(chain));
            }
            return result.ToArray();
        }

        /// <summary>Intersection of two closed planar curves (polygon clipping in the first curve's plane).</summary>
        public static Curve[] CreateBooleanIntersection(Curve curveA, Curve curveB, double tolerance)
            => Boolean(curveA, curveB, PolygonClipper.Operation.Intersection);
        /// <summary>The parts of the first closed planar curve outside the subtractors.</summary>
        public static Curve[] CreateBooleanDifference(Curve curveA, IEnumerable<Curve> subtractors, double tolerance)
        {
            var parts = new List<Curve> { curveA };
            foreach (var s in subtractors) parts = parts.SelectMany(p => Boolean(p, s, PolygonClipper.Operation.Difference)).ToList();
            return parts.ToArray();
        }
        public static Curve[] CreateBooleanDifference(Curve curveA, Curve curveB, double tolerance) => CreateBooleanDifference(curveA, new[] { curveB }, tolerance);

        /// <summary>
        /// The tolerance arguments of the public boolean methods never reach this method, so
        /// intersections are not matched within any tolerance, as Rhino's are.
        /// </summary>
        private static Curve[] Boolean(Curve a, Curve b, PolygonClipper.Operation op)
        {
            if (a == null || b == null || !a.IsClosed || !b.IsClosed) return Array.Empty<Curve>();
            var plane = a.TryGetPlane(out var p) ? p : Plane.WorldXY;
            var pa = Project(a.Pts.Take(a.Pts.Count - 1), plane);
            var pb = Project(b.Pts.Take(b.Pts.Count - 1), plane);
            return PolygonClipper.Clip(pa, pb, op)
                .Select(ring => (Curve)new PolylineCurve(ring.Append(ring[0]).Select(q => plane.PointAt(q.X, q.Y))))
                .ToArray();
        }
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve() { }
        public PolylineCurve(IEnumerable<Point3d> points) : base(points) { }
        public PolylineCurve(Polyline polyline) : base(polyline) { }
        public int PointCount => Pts.Count;
        public Point3d Point(int index) => Pts[index];
        public Polyline ToPolyline() => new Polyline(Pts);
    }

    public class NurbsCurve : Curve
    {
        public NurbsCurve(IEnumerable<Point3d> points) : base(points) { }
        /// <summary>
        /// Fixed at degree 1 and never periodic in this stub, whereas Rhino reports the curve's
        /// real degree and periodicity.
        /// </summary>
        public int Degree => 1;
        public bool IsPeriodic => false;
        public Collections.NurbsCurvePointList Points => new Collections.NurbsCurvePointList(this);
    }

    public struct ControlPoint
    {
        public ControlPoint(Point3d location, double weight) { Location = location; Weight = weight; }
        public ControlPoint(Point3d location) : this(location, 1.0) { }
        public Point3d Location { get; set; }
        public double Weight { get; set; }
    }

    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to) : base(new[] { from, to }) { }
        public LineCurve(Line line) : this(line.From, line.To) { }
        public Line Line => new Line(Pts[0], Pts[^1]);
    }

    public class ArcCurve : Curve
    {
        public ArcCurve(Arc arc) : base(arc.ToNurbsCurve().Pts) { Arc = arc; }
        public ArcCurve(Circle circle) : base(circle.ToNurbsCurve().Pts) { Arc = new Arc(circle.Plane, circle.Radius, 2 * Math.PI); }
        public Arc Arc { get; }
        public double Radius => Arc.Radius;
    }

    public class PolyCurve : Curve
    {
        public PolyCurve() { }
        public int SegmentCount { get; private set; }
        public bool Append(Curve curve)
        {
            if (curve == null || curve.Pts.Count == 0) return false;
            Pts.AddRange(Pts.Count > 0 && Pts[^1].DistanceTo(curve.Pts[0]) <= RhinoMath.SqrtEpsilon ? curve.Pts.Skip(1) : curve.Pts);
            SegmentCount++;
            return true;
        }
        public bool Append(Line line) => Append(new LineCurve(line));
        public bool Append(Arc arc) => Append(new ArcCurve(arc));
    }
}
