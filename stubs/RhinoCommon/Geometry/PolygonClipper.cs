// Part of the RhinoCommon stand-in: the planar polygon boolean behind Curve.CreateBooleanIntersection and
// Curve.CreateBooleanDifference. Both rings are split at their crossings; the pieces that lie inside (or
// outside) the other ring are kept and chained back into rings.
namespace Rhino.Geometry
{
    internal static class PolygonClipper
    {
        public enum Operation { Intersection, Difference }

        private const double Eps = 1e-9;

        public static List<List<Point2d>> Clip(List<Point2d> a, List<Point2d> b, Operation op)
        {
            if (a.Count < 3 || b.Count < 3) return new List<List<Point2d>>();
            a = Oriented(a); b = Oriented(b);
            var ea = Split(a, b); var eb = Split(b, a);
            var kept = new List<(Point2d P, Point2d Q)>();
            foreach (var (p, q) in ea)
            {
                var m = new Point2d((p.X + q.X) / 2, (p.Y + q.Y) / 2);
                int where = Where(b, m);
                if (where == 0) { if (op == Operation.Intersection && SameDirectionOnBoundary(b, p, q)) kept.Add((p, q)); continue; }
                bool inside = where > 0;
                if (op == Operation.Intersection ? inside : !inside) kept.Add((p, q));
            }
            foreach (var (p, q) in eb)
            {
                var m = new Point2d((p.X + q.X) / 2, (p.Y + q.Y) / 2);
                if (Where(a, m) <= 0) continue;
                kept.Add(op == Operation.Intersection ? (p, q) : (q, p));
            }
            return Chain(kept);
        }

        private static List<Point2d> Oriented(List<Point2d> ring) => Curve.SignedArea(ring) < 0 ? Enumerable.Reverse(ring).ToList() : ring;

        private static List<(Point2d, Point2d)> Split(List<Point2d> ring, List<Point2d> other)
        {
            var edges = new List<(Point2d, Point2d)>();
            for (int i = 0; i < ring.Count; i++)
            {
                var p = ring[i]; var q = ring[(i + 1) % ring.Count];
                var ts = new List<double> { 0, 1 };
                for (int j = 0; j < other.Count; j++)
                {
                    var r = other[j]; var s = other[(j + 1) % other.Count];
                    if (Cross(p, q, r, s, out double t) && t > Eps && t < 1 - Eps) ts.Add(t);
                }
                ts.Sort();
                for (int k = 1; k < ts.Count; k++)
                {
                    if (ts[k] - ts[k - 1] < Eps) continue;
                    edges.Add((Lerp(p, q, ts[k - 1]), Lerp(p, q, ts[k])));
                }
            }
            return edges;
        }

        private static bool Cross(Point2d p, Point2d q, Point2d r, Point2d s, out double t)
        {
            t = 0;
            double dx = q.X - p.X, dy = q.Y - p.Y, ex = s.X - r.X, ey = s.Y - r.Y;
            double den = dx * ey - dy * ex;
            if (Math.Abs(den) < 1e-15) return false;
            t = ((r.X - p.X) * ey - (r.Y - p.Y) * ex) / den;
            double u = ((r.X - p.X) * dy - (r.Y - p.Y) * dx) / den;
            return t >= -Eps && t <= 1 + Eps && u >= -Eps && u <= 1 + Eps;
        }

        private static Point2d Lerp(Point2d p, Point2d q, double t) => new Point2d(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t);

        /// <summary>1 inside, -1 outside, 0 on the boundary.</summary>
        private static int Where(List<Point2d> ring, Point2d m)
        {
            double scale = 1e-9 * Math.Max(1, ring.Max(p => Math.Max(Math.Abs(p.X), Math.Abs(p.Y))));
            for (int i = 0; i < ring.Count; i++)
            {
                var p = ring[i]; var q = ring[(i + 1) % ring.Count];
                var l = new Line(new Point3d(p.X, p.Y, 0), new Point3d(q.X, q.Y, 0));
                if (l.DistanceTo(new Point3d(m.X, m.Y, 0), true) <= scale) return 0;
            }
            return Curve.PointInPolygon(ring, m.X, m.Y) ? 1 : -1;
        }

        private static bool SameDirectionOnBoundary(List<Point2d> ring, Point2d p, Point2d q)
        {
            for (int i = 0; i < ring.Count; i++)
            {
                var r = ring[i]; var s = ring[(i + 1) % ring.Count];
                double cross = (s.X - r.X) * (q.Y - p.Y) - (s.Y - r.Y) * (q.X - p.X);
                double dot = (s.X - r.X) * (q.X - p.X) + (s.Y - r.Y) * (q.Y - p.Y);
                var l = new Line(new Point3d(r.X, r.Y, 0), new Point3d(s.X, s.Y, 0));
                if (Math.Abs(cross) < 1e-9 * Math.Max(1, l.Length) && dot > 0 && l.DistanceTo(new Point3d(p.X, p.Y, 0), true) < 1e-9 * Math.Max(1, l.Length)) return true;
            }
            return false;
        }

        private static List<List<Point2d>> Chain(List<(Point2d P, Point2d Q)> edges)
        {
            var rings = new List<List<Point2d>>();
            var used = new bool[edges.Count];
            for (int start = 0; start < edges.Count; start++)
            {
                if (used[start]) continue;
                used[start] = true;
                var ring = new List<Point2d> { edges[start].P };
                var cur = edges[start].Q;
                while (cur.DistanceTo(ring[0]) > 1e-7)
                {
                    int next = -1;
                    for (int k = 0; k < edges.Count; k++)
                        if (!used[k] && edges[k].P.DistanceTo(cur) <= 1e-7) { next = k; break; }
                    if (next < 0) break;
                    used[next] = true;
                    ring.Add(edges[next].P);
                    cur = edges[next].Q;
                }
                if (ring.Count >= 3 && cur.DistanceTo(ring[0]) <= 1e-7 && Math.Abs(Curve.SignedArea(ring)) > 1e-12) rings.Add(ring);
            }
            return rings;
        }
    }
}
