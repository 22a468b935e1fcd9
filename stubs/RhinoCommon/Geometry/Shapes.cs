// Stand-in for Rhino's plane, box, line, interval, ray, rectangle, circle, arc and sphere value types
// (RhinoCommon Rhino.Geometry): real arithmetic.
namespace Rhino.Geometry
{
    public struct Plane : IEquatable<Plane>
    {
        private Point3d _origin;
        private Vector3d _x, _y, _z;

        /// <summary>A plane through a point with a normal. Its x axis keeps to world x for planes that face
        /// up or down, and is horizontal for steeper planes, so that their y axis points up.</summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            _origin = origin;
            _z = normal; _z.Unitize();
            _x = Math.Abs(_z.Z) > 0.5 ? Vector3d.XAxis - _z * _z.X : Vector3d.CrossProduct(Vector3d.ZAxis, _z);
            if (!_x.Unitize()) { _x = new Vector3d(); _x.PerpendicularTo(_z); _x.Unitize(); }
            _y = Vector3d.CrossProduct(_z, _x); _y.Unitize();
        }

        /// <summary>A plane through the origin spanned by two directions (the y direction is made orthogonal).</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            _origin = origin;
            _x = xDirection; _x.Unitize();
            _z = Vector3d.CrossProduct(xDirection, yDirection); _z.Unitize();
            _y = Vector3d.CrossProduct(_z, _x); _y.Unitize();
        }

        public Plane(Plane other) { this = other; }

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane WorldYZ => new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis);
        public static Plane WorldZX => new Plane(Point3d.Origin, Vector3d.ZAxis, Vector3d.XAxis);
        public static Plane Unset => new Plane { _origin = Point3d.Unset, _x = Vector3d.Unset, _y = Vector3d.Unset, _z = Vector3d.Unset };

        public Point3d Origin { get => _origin; set => _origin = value; }
        public double OriginX { get => _origin.X; set => _origin.X = value; }
        public double OriginY { get => _origin.Y; set => _origin.Y = value; }
        public double OriginZ { get => _origin.Z; set => _origin.Z = value; }
        public Vector3d XAxis { get => _x; set => _x = value; }
        public Vector3d YAxis { get => _y; set => _y = value; }
        public Vector3d ZAxis { get => _z; set => _z = value; }
        public Vector3d Normal => _z;
        public bool IsValid => _origin.IsValid && _x.IsValid && _y.IsValid && _z.IsValid && !_z.IsZero
            && Math.Abs(_x * _y) < RhinoMath.SqrtEpsilon && Math.Abs(_x * _z) < RhinoMath.SqrtEpsilon;

        public Point3d PointAt(double u, double v) => _origin + _x * u + _y * v;
        public Point3d PointAt(double u, double v, double w) => _origin + _x * u + _y * v + _z * w;
        public Point3d ClosestPoint(Point3d p) => p - _z * DistanceTo(p);
        /// <summary>Signed distance along the normal.</summary>
        public double DistanceTo(Point3d p) => (p - _origin) * _z;
        public bool ClosestParameter(Point3d p, out double s, out double t)
        {
            var d = p - _origin; s = d * _x; t = d * _y; return true;
        }
        public bool RemapToPlaneSpace(Point3d ptSample, out Point3d ptPlane)
        {
            var d = ptSample - _origin; ptPlane = new Point3d(d * _x, d * _y, d * _z); return true;
        }
        public bool Rotate(double angle, Vector3d axis) => Transform(Geometry.Transform.Rotation(angle, axis, _origin));
        public bool Rotate(double angle, Vector3d axis, Point3d centerOfRotation) => Transform(Geometry.Transform.Rotation(angle, axis, centerOfRotation));
        public bool Transform(Transform xform)
        {
            var o = xform * _origin;
            var px = xform * (_origin + _x);
            var py = xform * (_origin + _y);
            this = new Plane(o, px - o, py - o);
            return IsValid;
        }
        public bool Flip() { (_x, _y) = (_y, _x); _z = -_z; return true; }
        public double[] GetPlaneEquation() => new[] { _z.X, _z.Y, _z.Z, -(_z * (Vector3d)_origin) };

        public static bool operator ==(Plane a, Plane b) => a._origin == b._origin && a._x == b._x && a._y == b._y && a._z == b._z;
        public static bool operator !=(Plane a, Plane b) => !(a == b);
        public bool Equals(Plane o) => this == o;
        public override bool Equals(object obj) => obj is Plane p && this == p;
        public override int GetHashCode() => HashCode.Combine(_origin, _x, _y, _z);
    }

    public struct BoundingBox
    {
        private Point3d _min, _max;
        public BoundingBox(Point3d min, Point3d max) { _min = min; _max = max; }
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        { _min = new Point3d(minX, minY, minZ); _max = new Point3d(maxX, maxY, maxZ); }
        public BoundingBox(IEnumerable<Point3d> points) : this()
        {
            this = Empty;
            if (points == null) return;
            foreach (var p in points) Union(p);
        }
        public BoundingBox(IEnumerable<Point3d> points, Transform xform) : this(points.Select(p => xform * p)) { }

        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);

        public Point3d Min { get => _min; set => _min = value; }
        public Point3d Max { get => _max; set => _max = value; }
        public bool IsValid => _min.IsValid && _max.IsValid && _min.X <= _max.X && _min.Y <= _max.Y && _min.Z <= _max.Z;
        public Point3d Center => new Point3d((_min.X + _max.X) * 0.5, (_min.Y + _max.Y) * 0.5, (_min.Z + _max.Z) * 0.5);
        public Vector3d Diagonal => _max - _min;
        public double Volume => IsValid ? Diagonal.X * Diagonal.Y * Diagonal.Z : 0;
        public double Area { get { var d = Diagonal; return IsValid ? 2 * (d.X * d.Y + d.Y * d.Z + d.Z * d.X) : 0; } }
        /// <summary>Number of flat directions (0 = a real box, 3 = a point); -1 for an invalid box.</summary>
        public int IsDegenerate(double tolerance)
        {
            // An invalid box gives -1 here, where RhinoCommon's IsDegenerate reports 4 for a box
            // that is not valid.
            if (!IsValid) return -1;
            if (tolerance < 0) tolerance = Diagonal.Length * RhinoMath.SqrtEpsilon;
            var d = Diagonal; int n = 0;
            if (d.X <= tolerance) n++; if (d.Y <= tolerance) n++; if (d.Z <= tolerance) n++;
            return n;
        }

        public void Union(Point3d p)
        {
            if (!IsValid) { _min = p; _max = p; return; }
            _min = new Point3d(Math.Min(_min.X, p.X), Math.Min(_min.Y, p.Y), Math.Min(_min.Z, p.Z));
            _max = new Point3d(Math.Max(_max.X, p.X), Math.Max(_max.Y, p.Y), Math.Max(_max.Z, p.Z));
        }
        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Union(other._min); Union(other._max);
        }
        public static BoundingBox Union(BoundingBox a, BoundingBox b) { a.Union(b); return a; }
        public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid || !b.IsValid) return Empty;
            var bb = new BoundingBox(
                new Point3d(Math.Max(a._min.X, b._min.X), Math.Max(a._min.Y, b._min.Y), Math.Max(a._min.Z, b._min.Z)),
                new Point3d(Math.Min(a._max.X, b._max.X), Math.Min(a._max.Y, b._max.Y), Math.Min(a._max.Z, b._max.Z)));
            return bb.IsValid ? bb : Empty;
        }
        public bool Contains(Point3d p) => Contains(p, false);
        public bool Contains(Point3d p, bool strict) => IsValid && (strict
            ? p.X > _min.X && p.X < _max.X && p.Y > _min.Y && p.Y < _max.Y && p.Z > _min.Z && p.Z < _max.Z
            : p.X >= _min.X && p.X <= _max.X && p.Y >= _min.Y && p.Y <= _max.Y && p.Z >= _min.Z && p.Z <= _max.Z);
        public bool Contains(BoundingBox b) => Contains(b._min) && Contains(b._max);
        public void Inflate(double amount) => Inflate(amount, amount, amount);
        public void Inflate(double xAmount, double yAmount, double zAmount)
        {
            if (!IsValid) return;
            _min = new Point3d(_min.X - xAmount, _min.Y - yAmount, _min.Z - zAmount);
            _max = new Point3d(_max.X + xAmount, _max.Y + yAmount, _max.Z + zAmount);
        }
        public Point3d[] GetCorners()
        {
            if (!IsValid) return null;
            return new[]
            {
                new Point3d(_min.X, _min.Y, _min.Z), new Point3d(_max.X, _min.Y, _min.Z),
                new Point3d(_max.X, _max.Y, _min.Z), new Point3d(_min.X, _max.Y, _min.Z),
                new Point3d(_min.X, _min.Y, _max.Z), new Point3d(_max.X, _min.Y, _max.Z),
                new Point3d(_max.X, _max.Y, _max.Z), new Point3d(_min.X, _max.Y, _max.Z),
            };
        }
        public Point3d ClosestPoint(Point3d p) => new Point3d(
            Math.Clamp(p.X, _min.X, _max.X), Math.Clamp(p.Y, _min.Y, _max.Y), Math.Clamp(p.Z, _min.Z, _max.Z));
        /// <summary>Replaces the box by the box around its transformed corners.</summary>
        public bool Transform(Transform xform)
        {
            if (!IsValid) return false;
            this = new BoundingBox(GetCorners(), xform);
            return IsValid;
        }
        public Point3d PointAt(double tx, double ty, double tz) => new Point3d(
            _min.X + tx * (_max.X - _min.X), _min.Y + ty * (_max.Y - _min.Y), _min.Z + tz * (_max.Z - _min.Z));
        public override string ToString() => $"{_min} - {_max}";
    }

    public struct Interval : IEquatable<Interval>
    {
        public double T0, T1;
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Length => T1 - T0;
        public double Mid => (T0 + T1) * 0.5;
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);
        public bool IsIncreasing => T0 < T1;
        public double ParameterAt(double normalized) => T0 + normalized * (T1 - T0);
        public double NormalizedParameterAt(double t) => T1 == T0 ? 0 : (t - T0) / (T1 - T0);
        public bool IncludesParameter(double t) => t >= Min && t <= Max;
        public static bool operator ==(Interval a, Interval b) => a.T0 == b.T0 && a.T1 == b.T1;
        public static bool operator !=(Interval a, Interval b) => !(a == b);
        public bool Equals(Interval o) => this == o;
        public override bool Equals(object obj) => obj is Interval i && this == i;
        public override int GetHashCode() => HashCode.Combine(T0, T1);
    }

    public struct Line : IEquatable<Line>
    {
        public Point3d From, To;
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(Point3d start, Vector3d span) { From = start; To = start + span; }
        public Line(double x0, double y0, double z0, double x1, double y1, double z1) { From = new Point3d(x0, y0, z0); To = new Point3d(x1, y1, z1); }
        public static Line Unset => new Line(Point3d.Unset, Point3d.Unset);
        public double FromX { get => From.X; set => From.X = value; }
        public double FromY { get => From.Y; set => From.Y = value; }
        public double FromZ { get => From.Z; set => From.Z = value; }
        public double ToX { get => To.X; set => To.X = value; }
        public double ToY { get => To.Y; set => To.Y = value; }
        public double ToZ { get => To.Z; set => To.Z = value; }
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;
        public Vector3d UnitTangent { get { var d = Direction; d.Unitize(); return d; } }
        public BoundingBox BoundingBox => new BoundingBox(new[] { From, To });
        public Point3d PointAt(double t) => From + (To - From) * t;
        public double ClosestParameter(Point3d p)
        {
            var d = Direction; double l2 = d.SquareLength;
            return l2 > 0 ? ((p - From) * d) / l2 : 0;
        }
        public Point3d ClosestPoint(Point3d p, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(p);
            if (limitToFiniteSegment) t = Math.Clamp(t, 0, 1);
            return PointAt(t);
        }
        public double DistanceTo(Point3d p, bool limitToFiniteSegment) => p.DistanceTo(ClosestPoint(p, limitToFiniteSegment));
        public bool Transform(Transform xform) { From = xform * From; To = xform * To; return true; }
        public void Flip() => (From, To) = (To, From);
        public NurbsCurve ToNurbsCurve() => new PolylineCurve(new[] { From, To }).ToNurbsCurve();
        public static bool operator ==(Line a, Line b) => a.From == b.From && a.To == b.To;
        public static bool operator !=(Line a, Line b) => !(a == b);
        public bool Equals(Line o) => this == o;
        public override bool Equals(object obj) => obj is Line l && this == l;
        public override int GetHashCode() => HashCode.Combine(From, To);
    }

    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
        public Point3d Position { get; }
        public Vector3d Direction { get; }
        public Point3d PointAt(double t) => Position + Direction * t;
    }

    public struct Rectangle3d : IEquatable<Rectangle3d>
    {
        private Plane _plane;
        private Interval _x, _y;
        public Rectangle3d(Plane plane, double width, double height) { _plane = plane; _x = new Interval(0, width); _y = new Interval(0, height); }
        public Rectangle3d(Plane plane, Interval width, Interval height) { _plane = plane; _x = width; _y = height; }
        /// <summary>The rectangle with two opposite corners, their coordinates taken in the plane.</summary>
        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerC)
        {
            _plane = plane;
            plane.ClosestParameter(cornerA, out double ax, out double ay);
            plane.ClosestParameter(cornerC, out double cx, out double cy);
            _x = new Interval(ax, cx); _y = new Interval(ay, cy);
        }
        public static Rectangle3d Unset => new Rectangle3d(Plane.Unset, Interval.Unset, Interval.Unset);
        public Plane Plane { get => _plane; set => _plane = value; }
        public Interval X => _x;
        public Interval Y => _y;
        public double Width => Math.Abs(_x.Length);
        public double Height => Math.Abs(_y.Length);
        public double Area => Width * Height;
        public bool IsValid => _plane.IsValid && _x.IsValid && _y.IsValid;
        public Point3d Center => _plane.PointAt(_x.Mid, _y.Mid);
        public Point3d Corner(int index) => index switch
        {
            0 => _plane.PointAt(_x.T0, _y.T0), 1 => _plane.PointAt(_x.T1, _y.T0),
            2 => _plane.PointAt(_x.T1, _y.T1), _ => _plane.PointAt(_x.T0, _y.T1),
        };
        public BoundingBox BoundingBox => new BoundingBox(new[] { Corner(0), Corner(1), Corner(2), Corner(3) });
        public Polyline ToPolyline() => new Polyline(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) });
        public NurbsCurve ToNurbsCurve() => ToPolyline().ToNurbsCurve();
        public bool Transform(Transform xform)
        {
            var c0 = xform * Corner(0); var c1 = xform * Corner(1); var c3 = xform * Corner(3);
            _plane = new Plane(c0, c1 - c0, c3 - c0);
            _x = new Interval(0, c0.DistanceTo(c1)); _y = new Interval(0, c0.DistanceTo(c3));
            return IsValid;
        }
        public bool EpsilonEquals(Rectangle3d other, double epsilon)
        {
            for (int i = 0; i < 4; i++) if (!Corner(i).EpsilonEquals(other.Corner(i), epsilon)) return false;
            return true;
        }
        public static bool operator ==(Rectangle3d a, Rectangle3d b) => a._plane == b._plane && a._x == b._x && a._y == b._y;
        public static bool operator !=(Rectangle3d a, Rectangle3d b) => !(a == b);
        public bool Equals(Rectangle3d o) => this == o;
        public override bool Equals(object obj) => obj is Rectangle3d r && this == r;
        public override int GetHashCode() => HashCode.Combine(_plane, _x, _y);
    }

    public struct Circle
    {
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Circle(Point3d center, double radius) { Plane = new Plane(center, Vector3d.ZAxis); Radius = radius; }
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Point3d Center => Plane.Origin;
        public Vector3d Normal => Plane.ZAxis;
        public double Circumference => 2 * Math.PI * Math.Abs(Radius);
        public bool IsValid => Plane.IsValid && Radius > 0 && RhinoMath.IsValidDouble(Radius);
        public Point3d PointAt(double t) => Plane.PointAt(Math.Cos(t) * Radius, Math.Sin(t) * Radius);
        public BoundingBox BoundingBox
        {
            get
            {
                var n = Plane.ZAxis; double r = Radius;
                double ex = r * Math.Sqrt(Math.Max(0, 1 - n.X * n.X)), ey = r * Math.Sqrt(Math.Max(0, 1 - n.Y * n.Y)), ez = r * Math.Sqrt(Math.Max(0, 1 - n.Z * n.Z));
                var c = Center;
                return new BoundingBox(c.X - ex, c.Y - ey, c.Z - ez, c.X + ex, c.Y + ey, c.Z + ez);
            }
        }
        /// <summary>
        /// Gives a polyline of 64 chords through points on the circle rather than RhinoCommon's
        /// exact rational circle, so the result is slightly shorter than the circumference (about
        /// 6.2807 r against 6.2832 r) and lies inside the circle between vertices.
        /// </summary>
        public NurbsCurve ToNurbsCurve() => ToNurbsCurve(64);
        internal NurbsCurve ToNurbsCurve(int segments)
        {
            var pts = new Point3d[segments + 1];
            for (int i = 0; i <= segments; i++) pts[i] = PointAt(2 * Math.PI * i / segments);
            pts[segments] = pts[0];
            return new PolylineCurve(pts).ToNurbsCurve();
        }
    }

    public struct Arc
    {
        /// <summary>The arc that starts at a point with a tangent direction and ends at another point.</summary>
        public Arc(Point3d pointA, Vector3d tangentA, Point3d pointB) : this()
        {
            var chord = pointB - pointA;
            var t = tangentA; t.Unitize();
            var n = Vector3d.CrossProduct(t, chord);
            if (!n.Unitize()) { Plane = Plane.Unset; Radius = 0; Angle = 0; return; }
            var toCenter = Vector3d.CrossProduct(n, t);
            // center C = A + toCenter * r with |C - B| = r  =>  r = |chord|^2 / (2 chord·toCenter)
            double r = chord.SquareLength / (2 * (chord * toCenter));
            var center = pointA + toCenter * r;
            var x = pointA - center; 
            Plane = new Plane(center, x, Vector3d.CrossProduct(n, x));
            Radius = Math.Abs(r);
            var xb = pointB - center;
            double ang = Math.Atan2(xb * Plane.YAxis, xb * Plane.XAxis);
            if (ang <= 0) ang += 2 * Math.PI;
            Angle = ang;
        }
        public Arc(Plane plane, double radius, double angleRadians) { Plane = plane; Radius = radius; Angle = angleRadians; }
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public double Angle { get; set; }
        public Point3d Center => Plane.Origin;
        public bool IsValid => Plane.IsValid && Radius > 0 && Angle > 0;
        public double Length => Radius * Angle;
        public Point3d StartPoint => PointAt(0);
        public Point3d EndPoint => PointAt(Angle);
        public Point3d PointAt(double t) => Plane.PointAt(Math.Cos(t) * Radius, Math.Sin(t) * Radius);
        public NurbsCurve ToNurbsCurve()
        {
            // Approximates the arc by straight chords, one per π/32 of sweep and at least 2 (a
            // quarter turn of π/2 gets 16), instead of the exact rational arc RhinoCommon returns.
            int n = Math.Max(2, (int)Math.Ceiling(Angle / (Math.PI / 32)));
            var pts = new Point3d[n + 1];
            for (int i = 0; i <= n; i++) pts[i] = PointAt(Angle * i / n);
            return new PolylineCurve(pts).ToNurbsCurve();
        }
    }

    public struct Sphere
    {
        public Sphere(Point3d center, double radius) { Center = center; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public bool IsValid => Center.IsValid && Radius > 0;
        public BoundingBox BoundingBox => new BoundingBox(Center - new Vector3d(Radius, Radius, Radius), Center + new Vector3d(Radius, Radius, Radius));
    }

    public struct MeshFace : IEquatable<MeshFace>
    {
        public int A, B, C, D;
        public MeshFace(int a, int b, int c) { A = a; B = b; C = c; D = c; }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
        /// <summary>
        /// Any index other than 0, 1 or 2 gives D; RhinoCommon's MeshFace indexer throws
        /// IndexOutOfRangeException for indices outside 0 to 3.
        /// </summary>
        public int this[int i] => i switch { 0 => A, 1 => B, 2 => C, _ => D };
        public MeshFace Flip() => IsTriangle ? new MeshFace(A, C, B) : new MeshFace(A, D, C, B);
        public bool IsValid() => A >= 0 && B >= 0 && C >= 0 && D >= 0 && A != B && B != C && A != C;
        public static bool operator ==(MeshFace a, MeshFace b) => a.A == b.A && a.B == b.B && a.C == b.C && a.D == b.D;
        public static bool operator !=(MeshFace a, MeshFace b) => !(a == b);
        public bool Equals(MeshFace o) => this == o;
        public override bool Equals(object obj) => obj is MeshFace f && this == f;
        public override int GetHashCode() => HashCode.Combine(A, B, C, D);
    }
}
