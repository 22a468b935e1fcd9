// Stand-in for Rhino's Mesh and its vertex, face, normal, texture-coordinate and color lists
// (RhinoCommon Rhino.Geometry, Rhino.Geometry.Collections): an in-memory mesh with real geometry.
// Once the mesh has a native mirror (Rhino.Runtime.Interop.NativeGeometryNonConstPointer), its texture
// coordinates are read from and written through that mirror, since native code may change them in place.
using System.Collections;
using System.Drawing;
using System.Text.Json.Nodes;
using Rhino.DocObjects;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public class MeshingParameters
    {
        /// <summary>
        /// Each of these three presets is a new object that holds no settings, so Default,
        /// FastRenderMesh and QualityRenderMesh are all the same here. In RhinoCommon they carry
        /// different density and tolerance settings. The Create methods below ignore the parameters
        /// anyway.
        /// </summary>
        public static MeshingParameters Default => new MeshingParameters();
        public static MeshingParameters FastRenderMesh => new MeshingParameters();
        public static MeshingParameters QualityRenderMesh => new MeshingParameters();
    }

    public class Mesh : GeometryBase
    {
        internal readonly List<Point3f> V = new List<Point3f>();
        internal readonly List<MeshFace> F = new List<MeshFace>();
        internal readonly List<Vector3f> N = new List<Vector3f>();
        internal readonly List<Vector3f> FN = new List<Vector3f>();
        internal readonly List<Point2f> UV = new List<Point2f>();
        internal readonly List<Color> C = new List<Color>();

        // The native mirror (see Runtime/Interop.cs) and whether it still matches the lists.
        internal IntPtr NativeMirror;
        internal bool MirrorCurrent;

        public Mesh() { }
        ~Mesh() { Runtime.Interop.FreeMirror(this); }
        protected override void Dispose(bool disposing) { Runtime.Interop.FreeMirror(this); base.Dispose(disposing); }

        public override ObjectType ObjectType => ObjectType.Mesh;
        public MeshVertexList Vertices => new MeshVertexList(this);
        public MeshFaceList Faces => new MeshFaceList(this);
        public MeshVertexNormalList Normals => new MeshVertexNormalList(this);
        public MeshFaceNormalList FaceNormals => new MeshFaceNormalList(this);
        public MeshTextureCoordinateList TextureCoordinates => new MeshTextureCoordinateList(this);
        public MeshVertexColorList VertexColors => new MeshVertexColorList(this);
        public MeshTopologyEdgeList TopologyEdges => new MeshTopologyEdgeList(this);

        internal void Changed() => MirrorCurrent = false;

        public override bool IsValid => V.Count > 0 && F.Count > 0 && F.All(f => f.A >= 0 && f.B >= 0 && f.C >= 0 && f.D >= 0 && f.A < V.Count && f.B < V.Count && f.C < V.Count && f.D < V.Count)
            && (N.Count == 0 || N.Count == V.Count) && (UV.Count == 0 || UV.Count == V.Count) && (C.Count == 0 || C.Count == V.Count);
        public bool IsValidWithLog(out string log)
        {
            bool ok = IsValid;
            log = ok ? "" : V.Count == 0 ? "Mesh has no vertices." : F.Count == 0 ? "Mesh has no faces." : "Mesh has a face index or list count out of range.";
            return ok;
        }
        /// <summary>
        /// Edges are matched by vertex index, not by position, so coincident vertices that are not
        /// welded do not join their faces here. A box from CreateFromBox gives each side its own
        /// vertices and so reports false here. Rhino's topology groups vertices at the same
        /// location and reports such a mesh as closed.
        /// </summary>
        public bool IsClosed => F.Count > 0 && EdgeUse().Values.All(n => n.Count == 2);

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(V.Select(p => (Point3d)p));
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < V.Count; i++) { var p = V[i]; p.Transform(xform); V[i] = p; }
            if (N.Count > 0) { if (!xform.TryGetInverse(out var inv)) inv = Geometry.Transform.Identity; var nt = inv.Transpose(); for (int i = 0; i < N.Count; i++) { var n = N[i]; n.Transform(nt); n.Unitize(); N[i] = n; } }
            if (FN.Count > 0) ComputeFaceNormals();
            Changed();
            return true;
        }
        protected override GeometryBase DuplicateShallowCore()
        {
            var m = new Mesh();
            m.V.AddRange(V); m.F.AddRange(F); m.N.AddRange(N); m.FN.AddRange(FN); m.UV.AddRange(TextureCoordinates.ToArray()); m.C.AddRange(C);
            return m;
        }
        public Mesh DuplicateMesh() => (Mesh)Duplicate();

        public void Append(Mesh other)
        {
            if (other == null) return;
            int offset = V.Count;
            bool uv = (UV.Count == V.Count) && other.UV.Count == other.V.Count;
            bool nn = (N.Count == V.Count) && other.N.Count == other.V.Count;
            bool cc = (C.Count == V.Count) && other.C.Count == other.V.Count;
            var otherUv = other.TextureCoordinates.ToArray();
            V.AddRange(other.V);
            F.AddRange(other.F.Select(f => new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset)));
            if (nn) N.AddRange(other.N); else N.Clear();
            if (uv) UV.AddRange(otherUv); else UV.Clear();
            if (cc) C.AddRange(other.C); else C.Clear();
            FN.Clear();
            Changed();
        }
        public void Append(IEnumerable<Mesh> meshes) { foreach (var m in meshes) Append(m); }

        internal Vector3d FaceNormal(MeshFace f)
        {
            Point3d a = V[f.A], b = V[f.B], c = V[f.C], d = V[f.D];
            var n = Vector3d.CrossProduct(c - a, d - b);
            if (f.IsTriangle) n = Vector3d.CrossProduct(b - a, c - a);
            n.Unitize();
            return n;
        }
        internal void ComputeFaceNormals() { FN.Clear(); foreach (var f in F) FN.Add((Vector3f)FaceNormal(f)); }
        internal void ComputeVertexNormals()
        {
            var acc = new Vector3d[V.Count];
            foreach (var f in F)
            {
                var n = FaceNormal(f);
                acc[f.A] += n; acc[f.B] += n; acc[f.C] += n; if (f.IsQuad) acc[f.D] += n;
            }
            N.Clear();
            foreach (var a in acc) { var v = a; v.Unitize(); N.Add((Vector3f)v); }
            Changed();
        }
        public void RebuildNormals() { N.Clear(); FN.Clear(); ComputeFaceNormals(); ComputeVertexNormals(); }

        public void Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
        {
            if (vertexNormals) for (int i = 0; i < N.Count; i++) N[i] = -N[i];
            if (faceNormals) for (int i = 0; i < FN.Count; i++) FN[i] = -FN[i];
            if (faceOrientation) for (int i = 0; i < F.Count; i++) F[i] = F[i].Flip();
            Changed();
        }

        private Dictionary<(int, int), List<int>> EdgeUse()
        {
            var use = new Dictionary<(int, int), List<int>>();
            for (int fi = 0; fi < F.Count; fi++)
            {
                var f = F[fi];
                int[] idx = f.IsTriangle ? new[] { f.A, f.B, f.C } : new[] { f.A, f.B, f.C, f.D };
                for (int k = 0; k < idx.Length; k++)
                {
                    int a = idx[k], b = idx[(k + 1) % idx.Length];
                    var key = a < b ? (a, b) : (b, a);
                    if (!use.TryGetValue(key, out var l)) use[key] = l = new List<int>();
                    l.Add(fi);
                }
            }
            return use;
        }
        internal List<((int A, int B) Edge, List<int> Faces)> Edges() => EdgeUse().Select(kv => (kv.Key, kv.Value)).ToList();

        /// <summary>Orients the faces consistently across shared edges; returns the number of faces flipped.</summary>
        public int UnifyNormals()
        {
            var use = EdgeUse();
            var seen = new bool[F.Count]; int flipped = 0;
            for (int s = 0; s < F.Count; s++)
            {
                if (seen[s]) continue;
                seen[s] = true;
                var queue = new Queue<int>(); queue.Enqueue(s);
                while (queue.Count > 0)
                {
                    int fi = queue.Dequeue();
                    foreach (var (a, b) in Directed(F[fi]))
                    {
                        foreach (int gi in use[a < b ? (a, b) : (b, a)])
                        {
                            if (seen[gi]) continue;
                            seen[gi] = true;
                            if (Directed(F[gi]).Contains((a, b))) { F[gi] = F[gi].Flip(); flipped++; }
                            queue.Enqueue(gi);
                        }
                    }
                }
            }
            if (flipped > 0) { if (N.Count > 0) ComputeVertexNormals(); if (FN.Count > 0) ComputeFaceNormals(); Changed(); }
            return flipped;
        }
        private static IEnumerable<(int, int)> Directed(MeshFace f)
        {
            int[] idx = f.IsTriangle ? new[] { f.A, f.B, f.C } : new[] { f.A, f.B, f.C, f.D };
            for (int k = 0; k < idx.Length; k++) yield return (idx[k], idx[(k + 1) % idx.Length]);
        }

        /// <summary>The boundary loops (edges used by one face), chained into polylines.</summary>
        public Polyline[] GetNakedEdges()
        {
            var naked = EdgeUse().Where(kv => kv.Value.Count == 1).Select(kv => (Curve)new LineCurve(V[kv.Key.Item1], V[kv.Key.Item2])).ToList();
            if (naked.Count == 0) return null;
            return Curve.JoinCurves(naked, 0).Select(c => new Polyline(c.Pts)).ToArray();
        }

        /// <summary>Fills each closed boundary loop with a triangulated cap.</summary>
        public bool FillHoles()
        {
            var loops = GetNakedEdges();
            if (loops == null) return true;
            foreach (var loop in loops.Where(l => l.IsClosed))
            {
                var cap = CreateFromClosedPolyline(loop);
                if (cap != null) Append(cap);
            }
            // Weld ignores its angle argument in this stub and merges every pair of vertices at
            // the same position. In Rhino the angle decides which creased edges keep separate
            // vertices.
            Weld(Math.PI);
            return true;
        }

        /// <summary>Merges vertices at the same location.</summary>
        public void Weld(double angleToleranceRadians) => Vertices.CombineIdentical(true, true);

        /// <summary>Gives every face its own vertices.</summary>
        public void Unweld(double angleToleranceRadians, bool modifyNormals)
        {
            // The angle tolerance is ignored here, so every face gets its own vertices whatever
            // the angle between faces. Rhino's Unweld splits only the edges whose face angle
            // exceeds the tolerance.
            var uv = TextureCoordinates.ToArray();
            var nv = new List<Point3f>(); var nn = new List<Vector3f>(); var nuv = new List<Point2f>(); var nc = new List<Color>(); var nf = new List<MeshFace>();
            foreach (var f in F)
            {
                int[] idx = f.IsTriangle ? new[] { f.A, f.B, f.C } : new[] { f.A, f.B, f.C, f.D };
                int start = nv.Count;
                foreach (int i in idx)
                {
                    nv.Add(V[i]);
                    if (N.Count == V.Count) nn.Add(N[i]);
                    if (uv.Length == V.Count) nuv.Add(uv[i]);
                    if (C.Count == V.Count) nc.Add(C[i]);
                }
                nf.Add(idx.Length == 3 ? new MeshFace(start, start + 1, start + 2) : new MeshFace(start, start + 1, start + 2, start + 3));
            }
            V.Clear(); V.AddRange(nv); F.Clear(); F.AddRange(nf); N.Clear(); N.AddRange(nn); UV.Clear(); UV.AddRange(nuv); C.Clear(); C.AddRange(nc);
            if (modifyNormals) ComputeVertexNormals();
            Changed();
        }

        /// <summary>Removes unused vertices and degenerate faces.</summary>
        public bool Compact()
        {
            Faces.CullDegenerateFaces();
            Vertices.CullUnused();
            return true;
        }

        /// <summary>The closest point on the mesh within maximumDistance (0 = any); returns the face index or -1.</summary>
        public int ClosestPoint(Point3d testPoint, out Point3d pointOnMesh, double maximumDistance)
        {
            pointOnMesh = Point3d.Unset;
            int best = -1; double bestD = maximumDistance > 0 ? maximumDistance * maximumDistance : double.MaxValue;
            for (int fi = 0; fi < F.Count; fi++)
            {
                var f = F[fi];
                foreach (var (a, b, c) in f.IsTriangle ? new[] { (f.A, f.B, f.C) } : new[] { (f.A, f.B, f.C), (f.A, f.C, f.D) })
                {
                    var q = ClosestOnTriangle(testPoint, V[a], V[b], V[c]);
                    double d = q.DistanceToSquared(testPoint);
                    if (d <= bestD) { bestD = d; best = fi; pointOnMesh = q; }
                }
            }
            return best;
        }
        public Point3d ClosestPoint(Point3d testPoint) { ClosestPoint(testPoint, out var p, 0); return p; }

        internal static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3d bp = p - b; double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) return b;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3d cp = p - c; double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) return c;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            double den = 1 / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }

        /// <summary>A box mesh with the given number of faces along x, y and z.</summary>
        public static Mesh CreateFromBox(BoundingBox box, int xCount, int yCount, int zCount)
        {
            if (!box.IsValid) return null;
            xCount = Math.Max(1, xCount); yCount = Math.Max(1, yCount); zCount = Math.Max(1, zCount);
            var m = new Mesh();
            Point3d P(double u, double v, double w) => box.PointAt(u, v, w);
            void Side(Func<double, double, Point3d> at, int nu, int nv)
            {
                int start = m.V.Count;
                for (int j = 0; j <= nv; j++) for (int i = 0; i <= nu; i++) m.V.Add((Point3f)at((double)i / nu, (double)j / nv));
                for (int j = 0; j < nv; j++)
                    for (int i = 0; i < nu; i++)
                    {
                        int a = start + j * (nu + 1) + i;
                        m.F.Add(new MeshFace(a, a + 1, a + nu + 2, a + nu + 1));
                    }
            }
            Side((u, v) => P(u, 0, v), xCount, zCount);          // front (-y)
            Side((u, v) => P(1, u, v), yCount, zCount);          // right (+x)
            Side((u, v) => P(1 - u, 1, v), xCount, zCount);      // back (+y)
            Side((u, v) => P(0, 1 - u, v), yCount, zCount);      // left (-x)
            Side((u, v) => P(u, 1 - v, 0), xCount, yCount);      // bottom (-z)
            Side((u, v) => P(u, v, 1), xCount, yCount);          // top (+z)
            m.ComputeVertexNormals();
            return m;
        }

        /// <summary>Triangulates a closed planar polyline (ear clipping in its plane).</summary>
        public static Mesh CreateFromClosedPolyline(Polyline polyline)
        {
            if (polyline == null || !polyline.IsClosed) return null;
            var pts = polyline.Take(polyline.Count - 1).ToList();
            var plane = new PolylineCurve(polyline).TryGetPlane(out var pl) ? pl : Plane.WorldXY;
            var tris = Triangulate(Curve.Project(pts, plane));
            if (tris.Count == 0) return null;
            var m = new Mesh();
            foreach (var p in pts) m.V.Add((Point3f)p);
            foreach (var (a, b, c) in tris) m.F.Add(new MeshFace(a, b, c));
            m.ComputeVertexNormals();
            return m;
        }

        internal static List<(int, int, int)> Triangulate(List<Point2d> poly)
        {
            var result = new List<(int, int, int)>();
            var idx = Enumerable.Range(0, poly.Count).ToList();
            if (Curve.SignedArea(poly) < 0) idx.Reverse();
            int guard = 0;
            while (idx.Count > 3 && guard++ < 10000)
            {
                bool clipped = false;
                for (int k = 0; k < idx.Count; k++)
                {
                    int ia = idx[(k + idx.Count - 1) % idx.Count], ib = idx[k], ic = idx[(k + 1) % idx.Count];
                    Point2d a = poly[ia], b = poly[ib], c = poly[ic];
                    double cross = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
                    if (cross <= 1e-14) continue;
                    bool inside = false;
                    foreach (int j in idx)
                    {
                        if (j == ia || j == ib || j == ic) continue;
                        if (InTriangle(poly[j], a, b, c)) { inside = true; break; }
                    }
                    if (inside) continue;
                    result.Add((ia, ib, ic)); idx.RemoveAt(k); clipped = true; break;
                }
                if (!clipped) break;
            }
            if (idx.Count == 3) result.Add((idx[0], idx[1], idx[2]));
            return result;
        }
        private static bool InTriangle(Point2d p, Point2d a, Point2d b, Point2d c)
        {
            double d1 = (p.X - b.X) * (a.Y - b.Y) - (a.X - b.X) * (p.Y - b.Y);
            double d2 = (p.X - c.X) * (b.Y - c.Y) - (b.X - c.X) * (p.Y - c.Y);
            double d3 = (p.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (p.Y - a.Y);
            return !((d1 < 0 || d2 < 0 || d3 < 0) && (d1 > 0 || d2 > 0 || d3 > 0));
        }

        /// <summary>Cuts the mesh by a plane; returns the parts on each side (none if the plane misses it).</summary>
        public Mesh[] Split(Plane plane)
        {
            var above = new Mesh(); var below = new Mesh();
            var tris = F.SelectMany(f => f.IsTriangle ? new[] { (f.A, f.B, f.C) } : new[] { (f.A, f.B, f.C), (f.A, f.C, f.D) });
            foreach (var (a, b, c) in tris)
            {
                var p = new Point3d[] { V[a], V[b], V[c] };
                var d = p.Select(plane.DistanceTo).ToArray();
                if (d.All(x => x >= 0)) { AddTriangle(above, p[0], p[1], p[2]); continue; }
                if (d.All(x => x <= 0)) { AddTriangle(below, p[0], p[1], p[2]); continue; }
                // Rotate so that p[0] is alone on its side.
                int lone = d[0] * d[1] > 0 ? 2 : d[0] * d[2] > 0 ? 1 : 0;
                var q = new[] { p[lone], p[(lone + 1) % 3], p[(lone + 2) % 3] };
                var e = new[] { d[lone], d[(lone + 1) % 3], d[(lone + 2) % 3] };
                var x1 = q[0] + (q[1] - q[0]) * (e[0] / (e[0] - e[1]));
                var x2 = q[0] + (q[2] - q[0]) * (e[0] / (e[0] - e[2]));
                var loneSide = e[0] > 0 ? above : below; var other = e[0] > 0 ? below : above;
                AddTriangle(loneSide, q[0], x1, x2);
                AddTriangle(other, x1, q[1], q[2]);
                AddTriangle(other, x1, q[2], x2);
            }
            var parts = new[] { above, below }.Where(m => m.F.Count > 0).ToList();
            if (parts.Count < 2) return Array.Empty<Mesh>();
            foreach (var m in parts) { m.Vertices.CombineIdentical(true, true); m.ComputeVertexNormals(); }
            return parts.ToArray();
        }
        private static void AddTriangle(Mesh m, Point3d a, Point3d b, Point3d c)
        {
            int i = m.V.Count;
            m.V.Add((Point3f)a); m.V.Add((Point3f)b); m.V.Add((Point3f)c);
            m.F.Add(new MeshFace(i, i + 1, i + 2));
        }
        /// <summary>Cutting by another mesh needs a mesh intersector, which this stand-in lacks: it reports no split.</summary>
        public Mesh[] Split(Mesh mesh) => Array.Empty<Mesh>();
        public Mesh[] Split(IEnumerable<Mesh> meshes) => Array.Empty<Mesh>();

        /// <summary>
        /// The meshing parameters are ignored here and in the two methods below. Brep faces come
        /// from stored face meshes, and surfaces and extrusions come from their own ToMesh, so mesh
        /// density never changes. In RhinoCommon the parameters control how finely the geometry is
        /// meshed.
        /// </summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) => brep?.FaceMeshes.Select(f => f.DuplicateMesh()).ToArray() ?? Array.Empty<Mesh>();
        public static Mesh CreateFromSurface(Surface surface, MeshingParameters parameters) => surface?.ToMesh();
        public static Mesh CreateFromExtrusion(Extrusion extrusion, MeshingParameters parameters) => extrusion?.ToMesh();

        internal override JsonNode ToJsonNode() => new JsonObject
        {
            ["v"] = JsonArrayOf(V.SelectMany(p => new double[] { p.X, p.Y, p.Z })),
            ["f"] = JsonArrayOf(F.SelectMany(f => new double[] { f.A, f.B, f.C, f.D })),
            ["uv"] = JsonArrayOf(TextureCoordinates.ToArray().SelectMany(p => new double[] { p.X, p.Y })),
            ["c"] = JsonArrayOf(C.Select(c => (double)c.ToArgb())),
        };
        internal override void FromJsonNode(JsonNode node)
        {
            var v = Doubles(node["v"]); var f = Doubles(node["f"]); var uv = Doubles(node["uv"]);
            for (int i = 0; i + 2 < v.Length; i += 3) V.Add(new Point3f((float)v[i], (float)v[i + 1], (float)v[i + 2]));
            for (int i = 0; i + 3 < f.Length; i += 4) F.Add(new MeshFace((int)f[i], (int)f[i + 1], (int)f[i + 2], (int)f[i + 3]));
            for (int i = 0; i + 1 < uv.Length; i += 2) UV.Add(new Point2f(uv[i], uv[i + 1]));
            C.AddRange(Doubles(node["c"]).Select(c => Color.FromArgb((int)c)));
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList : IEnumerable<Point3f>
    {
        private readonly Mesh _m;
        internal MeshVertexList(Mesh m) { _m = m; }
        public int Count { get => _m.V.Count; set { Resize(_m.V, value); _m.Changed(); } }
        public int Capacity { get => _m.V.Capacity; set => _m.V.Capacity = Math.Max(value, _m.V.Count); }
        public Point3f this[int index] { get => _m.V[index]; set { _m.V[index] = value; _m.Changed(); } }
        public int Add(float x, float y, float z) { _m.V.Add(new Point3f(x, y, z)); _m.Changed(); return _m.V.Count - 1; }
        public int Add(double x, double y, double z) => Add((float)x, (float)y, (float)z);
        public int Add(Point3d p) => Add(p.X, p.Y, p.Z);
        public int Add(Point3f p) => Add(p.X, p.Y, p.Z);
        public void AddVertices(IEnumerable<Point3d> vertices) { foreach (var p in vertices) Add(p); }
        public void AddVertices(IEnumerable<Point3f> vertices) { foreach (var p in vertices) Add(p); }
        public bool SetVertex(int index, Point3d p) => SetVertex(index, p.X, p.Y, p.Z);
        public bool SetVertex(int index, double x, double y, double z) { _m.V[index] = new Point3f((float)x, (float)y, (float)z); _m.Changed(); return true; }
        public void Clear() { _m.V.Clear(); _m.Changed(); }
        public Point3f[] ToPoint3fArray() => _m.V.ToArray();
        public Point3d[] ToPoint3dArray() => _m.V.Select(p => (Point3d)p).ToArray();
        public float[] ToFloatArray() => _m.V.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray();
        public Point3d Point3dAt(int index) => _m.V[index];
        public void ScaleAll(double scale)
        {
            for (int i = 0; i < _m.V.Count; i++) { var p = _m.V[i]; _m.V[i] = new Point3f((float)(p.X * scale), (float)(p.Y * scale), (float)(p.Z * scale)); }
            _m.Changed();
        }

        /// <summary>Merges vertices with the same location (and, unless ignored, the same normal and texture coordinate).</summary>
        public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
        {
            var uv = _m.TextureCoordinates.ToArray();
            var map = new int[_m.V.Count];
            var keep = new Dictionary<(float, float, float, float, float, float, float, float), int>();
            var nv = new List<Point3f>(); var nn = new List<Vector3f>(); var nuv = new List<Point2f>(); var nc = new List<Color>();
            for (int i = 0; i < _m.V.Count; i++)
            {
                var p = _m.V[i];
                var n = !ignoreNormals && _m.N.Count == _m.V.Count ? _m.N[i] : default;
                var t = !ignoreAdditional && uv.Length == _m.V.Count ? uv[i] : default;
                var key = (p.X, p.Y, p.Z, n.X, n.Y, n.Z, t.X, t.Y);
                if (!keep.TryGetValue(key, out int j))
                {
                    j = nv.Count; keep[key] = j; nv.Add(p);
                    if (_m.N.Count == _m.V.Count) nn.Add(_m.N[i]);
                    if (uv.Length == _m.V.Count) nuv.Add(uv[i]);
                    if (_m.C.Count == _m.V.Count) nc.Add(_m.C[i]);
                }
                map[i] = j;
            }
            bool changed = nv.Count != _m.V.Count;
            for (int i = 0; i < _m.F.Count; i++) { var f = _m.F[i]; _m.F[i] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]); }
            _m.V.Clear(); _m.V.AddRange(nv); _m.N.Clear(); _m.N.AddRange(nn); _m.UV.Clear(); _m.UV.AddRange(nuv); _m.C.Clear(); _m.C.AddRange(nc);
            _m.Changed();
            return changed;
        }

        /// <summary>Removes vertices no face uses; returns how many.</summary>
        public int CullUnused()
        {
            var used = new bool[_m.V.Count];
            foreach (var f in _m.F) { used[f.A] = used[f.B] = used[f.C] = used[f.D] = true; }
            var uv = _m.TextureCoordinates.ToArray();
            var map = new int[_m.V.Count];
            var nv = new List<Point3f>(); var nn = new List<Vector3f>(); var nuv = new List<Point2f>(); var nc = new List<Color>();
            for (int i = 0; i < _m.V.Count; i++)
            {
                if (!used[i]) { map[i] = -1; continue; }
                map[i] = nv.Count; nv.Add(_m.V[i]);
                if (_m.N.Count == _m.V.Count) nn.Add(_m.N[i]);
                if (uv.Length == _m.V.Count) nuv.Add(uv[i]);
                if (_m.C.Count == _m.V.Count) nc.Add(_m.C[i]);
            }
            int removed = _m.V.Count - nv.Count;
            for (int i = 0; i < _m.F.Count; i++) { var f = _m.F[i]; _m.F[i] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]); }
            _m.V.Clear(); _m.V.AddRange(nv); _m.N.Clear(); _m.N.AddRange(nn); _m.UV.Clear(); _m.UV.AddRange(nuv); _m.C.Clear(); _m.C.AddRange(nc);
            _m.Changed();
            return removed;
        }

        internal static void Resize<T>(List<T> list, int count)
        {
            if (count < list.Count) list.RemoveRange(count, list.Count - count);
            else while (list.Count < count) list.Add(default);
        }
        public IEnumerator<Point3f> GetEnumerator() => _m.V.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        private readonly Mesh _m;
        internal MeshFaceList(Mesh m) { _m = m; }
        public int Count { get => _m.F.Count; set { MeshVertexList.Resize(_m.F, value); _m.Changed(); } }
        public int Capacity { get => _m.F.Capacity; set => _m.F.Capacity = Math.Max(value, _m.F.Count); }
        public int QuadCount => _m.F.Count(f => f.IsQuad);
        public int TriangleCount => _m.F.Count(f => f.IsTriangle);
        public MeshFace this[int index] { get => _m.F[index]; set { _m.F[index] = value; _m.Changed(); } }
        public MeshFace GetFace(int index) => _m.F[index];
        public int AddFace(int a, int b, int c) => AddFace(new MeshFace(a, b, c));
        public int AddFace(int a, int b, int c, int d) => AddFace(new MeshFace(a, b, c, d));
        public int AddFace(MeshFace face) { _m.F.Add(face); _m.FN.Clear(); _m.Changed(); return _m.F.Count - 1; }
        public int[] AddFaces(IEnumerable<MeshFace> faces) => faces.Select(AddFace).ToArray();
        public bool SetFace(int index, int a, int b, int c) { _m.F[index] = new MeshFace(a, b, c); _m.Changed(); return true; }
        public void RemoveAt(int index) { _m.F.RemoveAt(index); _m.FN.Clear(); _m.Changed(); }
        public void Clear() { _m.F.Clear(); _m.FN.Clear(); _m.Changed(); }
        public bool ConvertQuadsToTriangles()
        {
            bool any = false;
            for (int i = _m.F.Count - 1; i >= 0; i--)
            {
                var f = _m.F[i];
                if (!f.IsQuad) continue;
                _m.F[i] = new MeshFace(f.A, f.B, f.C);
                _m.F.Insert(i + 1, new MeshFace(f.A, f.C, f.D));
                any = true;
            }
            if (any) { _m.FN.Clear(); _m.Changed(); }
            return any;
        }
        /// <summary>Removes faces with repeated or coincident corners; returns how many.</summary>
        public int CullDegenerateFaces()
        {
            int before = _m.F.Count;
            _m.F.RemoveAll(f =>
            {
                if (f.A == f.B || f.B == f.C || f.A == f.C || (f.IsQuad && (f.D == f.A || f.D == f.B))) return true;
                return _m.FaceNormal(f).IsZero || !_m.FaceNormal(f).IsValid;
            });
            int removed = before - _m.F.Count;
            if (removed > 0) { _m.FN.Clear(); _m.Changed(); }
            return removed;
        }
        public int[] ToIntArray(bool asTriangles)
        {
            var r = new List<int>();
            foreach (var f in _m.F)
            {
                if (!asTriangles) { r.Add(f.A); r.Add(f.B); r.Add(f.C); r.Add(f.D); }
                else { r.Add(f.A); r.Add(f.B); r.Add(f.C); if (f.IsQuad) { r.Add(f.A); r.Add(f.C); r.Add(f.D); } }
            }
            return r.ToArray();
        }
        public Point3d GetFaceCenter(int faceIndex)
        {
            var f = _m.F[faceIndex];
            Point3d a = _m.V[f.A], b = _m.V[f.B], c = _m.V[f.C], d = _m.V[f.D];
            return f.IsTriangle ? (a + b + c) / 3.0 : (a + b + c + d) / 4.0;
        }
        public IEnumerator<MeshFace> GetEnumerator() => _m.F.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexNormalList : IEnumerable<Vector3f>
    {
        private readonly Mesh _m;
        internal MeshVertexNormalList(Mesh m) { _m = m; }
        public int Count { get => _m.N.Count; set { MeshVertexList.Resize(_m.N, value); _m.Changed(); } }
        public Vector3f this[int index] { get => _m.N[index]; set { _m.N[index] = value; _m.Changed(); } }
        public int Add(Vector3f n) { _m.N.Add(n); _m.Changed(); return _m.N.Count - 1; }
        public int Add(Vector3d n) => Add((Vector3f)n);
        public int Add(float x, float y, float z) => Add(new Vector3f(x, y, z));
        public bool SetNormal(int index, Vector3d n) { _m.N[index] = (Vector3f)n; _m.Changed(); return true; }
        public bool ComputeNormals() { _m.ComputeVertexNormals(); return true; }
        public void Clear() { _m.N.Clear(); _m.Changed(); }
        public float[] ToFloatArray() => _m.N.SelectMany(n => new[] { n.X, n.Y, n.Z }).ToArray();
        public IEnumerator<Vector3f> GetEnumerator() => _m.N.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceNormalList : IEnumerable<Vector3f>
    {
        private readonly Mesh _m;
        internal MeshFaceNormalList(Mesh m) { _m = m; }
        public int Count => _m.FN.Count;
        public Vector3f this[int index] => _m.FN[index];
        public bool ComputeFaceNormals() { _m.ComputeFaceNormals(); return true; }
        public IEnumerator<Vector3f> GetEnumerator() => _m.FN.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public unsafe class MeshTextureCoordinateList : IEnumerable<Point2f>
    {
        private readonly Mesh _m;
        internal MeshTextureCoordinateList(Mesh m) { _m = m; }

        // The uv array of a current native mirror, which native code may have changed in place.
        private float* Mirror => Runtime.Interop.MirrorUvs(_m, _m.UV.Count);

        public int Count { get => _m.UV.Count; set { Pull(); MeshVertexList.Resize(_m.UV, value); _m.Changed(); } }
        public Point2f this[int index]
        {
            get { var uv = Mirror; return uv != null ? new Point2f(uv[index * 2], uv[index * 2 + 1]) : _m.UV[index]; }
            set { var uv = Mirror; _m.UV[index] = value; if (uv != null) { uv[index * 2] = value.X; uv[index * 2 + 1] = value.Y; } }
        }
        public int Add(float u, float v) { Pull(); _m.UV.Add(new Point2f(u, v)); _m.Changed(); return _m.UV.Count - 1; }
        public int Add(double u, double v) => Add((float)u, (float)v);
        public int Add(Point2f p) => Add(p.X, p.Y);
        public bool SetTextureCoordinate(int index, Point2f p) { this[index] = p; return true; }
        public bool SetTextureCoordinate(int index, float u, float v) { this[index] = new Point2f(u, v); return true; }
        public void Clear() { _m.UV.Clear(); _m.Changed(); }
        public Point2f[] ToArray() { Pull(); return _m.UV.ToArray(); }
        public float[] ToFloatArray() => ToArray().SelectMany(p => new[] { p.X, p.Y }).ToArray();

        /// <summary>Copies the mirror's coordinates into the managed list.</summary>
        private void Pull()
        {
            var uv = Mirror;
            if (uv == null) return;
            for (int i = 0; i < _m.UV.Count; i++) _m.UV[i] = new Point2f(uv[i * 2], uv[i * 2 + 1]);
        }
        public IEnumerator<Point2f> GetEnumerator() => ((IEnumerable<Point2f>)ToArray()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexColorList : IEnumerable<Color>
    {
        private readonly Mesh _m;
        internal MeshVertexColorList(Mesh m) { _m = m; }
        public int Count { get => _m.C.Count; set { MeshVertexList.Resize(_m.C, value); _m.Changed(); } }
        public Color this[int index] { get => _m.C[index]; set { _m.C[index] = value; _m.Changed(); } }
        public int Add(Color c) { _m.C.Add(c); _m.Changed(); return _m.C.Count - 1; }
        public int Add(int r, int g, int b) => Add(Color.FromArgb(r, g, b));
        public bool AddRange(IEnumerable<Color> colors) { _m.C.AddRange(colors); _m.Changed(); return true; }
        public bool SetColors(Color[] colors) { _m.C.Clear(); _m.C.AddRange(colors); _m.Changed(); return true; }
        public bool SetColor(int index, Color c) { _m.C[index] = c; _m.Changed(); return true; }
        public void Clear() { _m.C.Clear(); _m.Changed(); }
        public IEnumerator<Color> GetEnumerator() => _m.C.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshTopologyEdgeList
    {
        private readonly Mesh _m;
        private readonly List<((int A, int B) Edge, List<int> Faces)> _edges;
        /// <summary>
        /// The edge list is rebuilt each time TopologyEdges is read. It is keyed by mesh vertex
        /// index, so coincident unwelded vertices give separate edges with one face each. Rhino's
        /// topology edges join vertices that share a location into one topology vertex.
        /// </summary>
        internal MeshTopologyEdgeList(Mesh m) { _m = m; _edges = m.Edges(); }
        public int Count => _edges.Count;
        public Line EdgeLine(int edgeIndex) => new Line(_m.V[_edges[edgeIndex].Edge.A], _m.V[_edges[edgeIndex].Edge.B]);
        public int[] GetConnectedFaces(int edgeIndex) => _edges[edgeIndex].Faces.ToArray();
    }
}
