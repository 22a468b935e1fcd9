// Stand-in for Rhino's surface, extrusion, brep and hatch classes (RhinoCommon Rhino.Geometry): planar
// regions and straight extrusions, held as the meshes they turn into.
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract class Surface : GeometryBase
    {
        internal abstract Mesh ToMesh();
        public override ObjectType ObjectType => ObjectType.Surface;
        /// <summary>The surface swept by a profile curve moved along a direction.</summary>
        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            // The profile is replaced by the straight polyline through its points, so a curved
            // profile gives faceted sides, unlike Rhino, which sweeps the curve itself.
            if (profile == null || profile.Pts.Count < 2 || direction.IsTiny()) return null;
            return new Extrusion(new Polyline(profile.Pts), direction, false);
        }
        public override BoundingBox GetBoundingBox(bool accurate) => ToMesh()?.GetBoundingBox(accurate) ?? BoundingBox.Empty;
        public Brep ToBrep() { var faces = FaceMeshes().Where(m => m != null).ToList(); return faces.Count == 0 ? null : new Brep { FaceMeshes = faces }; }
        internal virtual IEnumerable<Mesh> FaceMeshes() { yield return ToMesh(); }
    }

    public class PlaneSurface : Surface
    {
        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents) { Plane = plane; X = xExtents; Y = yExtents; }
        public Plane Plane { get; private set; }
        internal Interval X, Y;
        public override bool IsValid => Plane.IsValid;
        internal override Mesh ToMesh() => Mesh.CreateFromClosedPolyline(new Rectangle3d(Plane, X, Y).ToPolyline());
        public override bool Transform(Transform xform) { var p = Plane; p.Transform(xform); Plane = p; return true; }
        protected override GeometryBase DuplicateShallowCore() => (GeometryBase)MemberwiseClone();
    }

    public class ClippingPlaneSurface : PlaneSurface
    {
        public ClippingPlaneSurface(Plane plane) : base(plane, new Interval(-1, 1), new Interval(-1, 1)) { }
    }

    /// <summary>A planar profile moved straight along its plane's normal.</summary>
    public class Extrusion : Surface
    {
        private Polyline _profile;
        private Vector3d _path;
        private bool _cap;

        public static Extrusion Create(Curve planarCurve, double height, bool cap)
            => Create(planarCurve, planarCurve != null && planarCurve.TryGetPlane(out var p) ? p : Plane.WorldXY, height, cap);
        /// <summary>The curve projected onto the plane and extruded by the height along the plane's normal.</summary>
        public static Extrusion Create(Curve planarCurve, Plane plane, double height, bool cap)
        {
            if (planarCurve == null || planarCurve.Pts.Count < 2 || height == 0) return null;
            var profile = new Polyline(planarCurve.Pts.Select(plane.ClosestPoint));
            return new Extrusion { _profile = profile, _path = plane.Normal * height, _cap = cap && profile.IsClosed };
        }

        private Extrusion() { }
        internal Extrusion(Polyline profile, Vector3d path, bool cap) { _profile = profile; _path = path; _cap = cap && profile.IsClosed; }
        public bool IsSolid => _cap;
        /// <summary>
        /// The mesh type is ignored and a fresh mesh is built on every call, whereas Rhino returns
        /// the mesh of that type already cached on the extrusion, or null when none has been made.
        /// </summary>
        public Mesh GetMesh(MeshType meshType) => ToMesh();
        /// <summary>One quad for each profile segment, then the two caps.</summary>
        internal override IEnumerable<Mesh> FaceMeshes()
        {
            for (int i = 0; i + 1 < _profile.Count; i++)
            {
                var side = new Mesh();
                side.V.Add((Point3f)_profile[i]); side.V.Add((Point3f)_profile[i + 1]);
                side.V.Add((Point3f)(_profile[i + 1] + _path)); side.V.Add((Point3f)(_profile[i] + _path));
                side.F.Add(new MeshFace(0, 1, 2, 3));
                yield return side;
            }
            if (!_cap) yield break;
            var bottom = Mesh.CreateFromClosedPolyline(_profile);
            if (bottom == null) yield break;
            var top = bottom.DuplicateMesh();
            top.Transform(Geometry.Transform.Translation(_path));
            bottom.Flip(true, true, true);
            yield return bottom;
            yield return top;
        }
        internal override Mesh ToMesh()
        {
            var m = new Mesh();
            foreach (var f in FaceMeshes()) m.Append(f);
            m.Vertices.CombineIdentical(true, true);
            m.UnifyNormals();
            m.RebuildNormals();
            return m;
        }
        public override bool Transform(Transform xform) { _profile.Transform(xform); _path = xform * _path; return true; }
        protected override GeometryBase DuplicateShallowCore() => new Extrusion { _profile = _profile.Duplicate(), _path = _path, _cap = _cap };
    }

    /// <summary>A boundary representation; here only planar regions, each face held as its mesh.</summary>
    public class Brep : GeometryBase
    {
        internal List<Mesh> FaceMeshes = new List<Mesh>();
        public Collections.BrepFaceList Faces => new Collections.BrepFaceList(this);
        public override ObjectType ObjectType => ObjectType.Brep;
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var b = BoundingBox.Empty;
            foreach (var f in FaceMeshes) b.Union(f.GetBoundingBox(accurate));
            return b;
        }
        public override bool Transform(Transform xform) { foreach (var f in FaceMeshes) f.Transform(xform); return true; }
        protected override GeometryBase DuplicateShallowCore() => new Brep { FaceMeshes = FaceMeshes.Select(f => f.DuplicateMesh()).ToList() };

        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps(new[] { inputLoop }, tolerance);
        /// <summary>One planar face for each closed planar curve (inner loops are not cut out).</summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var result = new List<Brep>();
            foreach (var c in inputLoops)
            {
                if (c == null || !c.IsClosed || !c.IsPlanar(Math.Max(tolerance, RhinoMath.SqrtEpsilon))) continue;
                var m = Mesh.CreateFromClosedPolyline(new Polyline(c.Pts));
                if (m != null) result.Add(new Brep { FaceMeshes = { m } });
            }
            return result.Count == 0 ? null : result.ToArray();
        }
    }

    /// <summary>A filled planar region.</summary>
    public class Hatch : GeometryBase
    {
        internal List<Curve> Loops = new List<Curve>();
        public int PatternIndex { get; set; }
        public double PatternRotation { get; set; }
        public double PatternScale { get; set; } = 1;
        public ColorGradient GradientFill { get; private set; }
        public void SetGradientFill(ColorGradient fill) => GradientFill = fill;
        public override ObjectType ObjectType => ObjectType.Hatch;
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var b = BoundingBox.Empty;
            foreach (var l in Loops) b.Union(l.GetBoundingBox(accurate));
            return b;
        }
        public override bool Transform(Transform xform) { foreach (var l in Loops) l.Transform(xform); return true; }
        protected override GeometryBase DuplicateShallowCore() => new Hatch
        {
            Loops = Loops.Select(l => l.DuplicateCurve()).ToList(), PatternIndex = PatternIndex, PatternRotation = PatternRotation, PatternScale = PatternScale, GradientFill = GradientFill,
        };

        /// <summary>One hatch for each closed curve.</summary>
        public static Hatch[] Create(IEnumerable<Curve> curves, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
            => curves.Where(c => c != null && c.IsClosed)
                .Select(c => new Hatch { Loops = { c.DuplicateCurve() }, PatternIndex = hatchPatternIndex, PatternRotation = rotationRadians, PatternScale = scale })
                .ToArray();
        /// <summary>
        /// Tolerance is ignored here and in the overload it calls; curves are not checked for
        /// planarity, and a curve lying inside another becomes a separate hatch rather than a hole,
        /// unlike Rhino.
        /// </summary>
        public static Hatch[] Create(Curve curve, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
            => Create(new[] { curve }, hatchPatternIndex, rotationRadians, scale, tolerance);
        /// <summary>A hatch with an outer loop and optional inner loops, placed on the plane.</summary>
        public static Hatch Create(Plane hatchPlane, Curve outerLoop, IEnumerable<Curve> innerLoops, int hatchPatternIndex, double hatchPatternRotationRadians, double hatchPatternScale)
        {
            if (outerLoop == null || !outerLoop.IsClosed) return null;
            var h = new Hatch { PatternIndex = hatchPatternIndex, PatternRotation = hatchPatternRotationRadians, PatternScale = hatchPatternScale };
            var toPlane = Geometry.Transform.PlaneToPlane(Plane.WorldXY, hatchPlane);
            foreach (var loop in new[] { outerLoop }.Concat(innerLoops ?? Enumerable.Empty<Curve>()))
            {
                var c = loop.DuplicateCurve(); c.Transform(toPlane); h.Loops.Add(c);
            }
            return h;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList : IEnumerable<BrepFace>
    {
        private readonly Brep _brep;
        internal BrepFaceList(Brep brep) { _brep = brep; }
        public int Count => _brep.FaceMeshes.Count;
        public BrepFace this[int index] => new BrepFace(_brep.FaceMeshes[index]);
        public void RemoveAt(int index) => _brep.FaceMeshes.RemoveAt(index);
        public IEnumerator<BrepFace> GetEnumerator() => _brep.FaceMeshes.Select(m => new BrepFace(m)).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Geometry
{
    /// <summary>A face of a brep: a flat or ruled piece, parameterized over [0,1] x [0,1].</summary>
    public class BrepFace
    {
        private readonly Mesh _mesh;
        internal BrepFace(Mesh mesh) { _mesh = mesh; }
        public Interval Domain(int direction) => new Interval(0, 1);
        public bool IsPlanar() => IsPlanar(RhinoMath.ZeroTolerance);
        public bool IsPlanar(double tolerance)
        {
            var n = NormalAt(0.5, 0.5);
            if (n.IsZero || _mesh.V.Count == 0) return false;
            var plane = new Plane(_mesh.V[0], n);
            double tol = Math.Max(tolerance, RhinoMath.SqrtEpsilon * Math.Max(1, _mesh.GetBoundingBox(true).Diagonal.Length));
            return _mesh.V.All(v => Math.Abs(plane.DistanceTo(v)) <= tol);
        }
        /// <summary>The area-weighted normal of the face.</summary>
        public Vector3d NormalAt(double u, double v)
        {
            // The u and v arguments are ignored: every point of the face gets this one summed and
            // unitized normal, while Rhino evaluates the surface at the given parameters.
            var n = new Vector3d();
            foreach (var f in _mesh.F)
            {
                Point3d a = _mesh.V[f.A], b = _mesh.V[f.B], c = _mesh.V[f.C], d = _mesh.V[f.D];
                n += f.IsTriangle ? Vector3d.CrossProduct(b - a, c - a) : Vector3d.CrossProduct(c - a, d - b);
            }
            n.Unitize();
            return n;
        }
        public Mesh DuplicateMesh() => _mesh.DuplicateMesh();
    }
}
