namespace syrarix.Core.GIS;

/// <summary>
/// A roof built over a footprint from given straight-skeleton segments (ridges, hips and
/// valleys): the footprint edges and the segments divide the footprint into roof planes, each
/// plane is triangulated, and every skeleton node is lifted by its distance to the outline.
/// </summary>
public static class SkeletonRoof
{
    /// <summary>Shapes whose ridge ends on a gable wall, so ridge ends on the outline stand at full height.</summary>
    public static readonly IReadOnlySet<string> GableShapes = new HashSet<string> { "gabled", "saltbox", "gambrel" };

    public static readonly IReadOnlySet<string> SupportedShapes =
        new HashSet<string> { "gabled", "saltbox", "gambrel", "hipped", "half-hipped", "side_hipped", "mansard" };

    public sealed class Result
    {
        public List<(double X, double Y, double Z)> Vertices { get; } = new();
        /// <summary>Vertex indices, three a triangle.</summary>
        public List<int> Triangles { get; } = new();
    }

    /// <summary>
    /// rings are the outer ring first, then holes; rise is the roof height above zBase. Null when
    /// the segments do not close into roof planes.
    /// </summary>
    public static Result? Build(
        List<IReadOnlyList<(double x, double y)>> rings,
        List<((double x, double y) a, (double x, double y) b)> skeleton,
        string roofShape, double zBase, double rise, double snapTolerance)
    {
        if (rings == null || rings.Count == 0 || skeleton == null || skeleton.Count == 0) return null;
        var nodes = new List<(double x, double y)>();
        var onRing = new List<bool>();
        int Node((double x, double y) p, bool ring)
        {
            for (int i = 0; i < nodes.Count; i++)
                if (Math.Abs(nodes[i].x - p.x) <= snapTolerance && Math.Abs(nodes[i].y - p.y) <= snapTolerance)
                {
                    onRing[i] |= ring;
                    return i;
                }
            nodes.Add(p);
            onRing.Add(ring);
            return nodes.Count - 1;
        }

        var edges = new HashSet<(int, int)>();
        void AddEdge(int a, int b)
        {
            if (a != b) edges.Add(a < b ? (a, b) : (b, a));
        }
        var ringEdges = new List<(int, int)>();
        foreach (var ring in rings)
        {
            int n = ring.Count;
            if (n > 1 && ring[0] == ring[n - 1]) n--;
            if (n < 3) continue;
            var ids = Enumerable.Range(0, n).Select(i => Node(ring[i], true)).ToList();
            for (int i = 0; i < n; i++)
                ringEdges.Add((ids[i], ids[(i + 1) % n]));
        }
        foreach (var (a, b) in skeleton)
            AddEdge(Node(a, false), Node(b, false));
        // Outline edges are split where a skeleton segment ends on them (a ridge meeting a gable wall).
        foreach (var (a, b) in ringEdges)
        {
            var on = Enumerable.Range(0, nodes.Count)
                .Where(k => k != a && k != b && !onRing[k] && SegmentDistance(nodes[k], nodes[a], nodes[b]) <= snapTolerance)
                .OrderBy(k => Math.Pow(nodes[k].x - nodes[a].x, 2) + Math.Pow(nodes[k].y - nodes[a].y, 2))
                .ToList();
            int from = a;
            foreach (int k in on.Append(b)) { AddEdge(from, k); from = k; }
        }

        // Heights: outline corners at the eaves, skeleton nodes by their distance to the outline.
        var dist = nodes.Select((p, i) => onRing[i] ? 0.0 : ringEdges.Min(e => SegmentDistance(p, nodes[e.Item1], nodes[e.Item2]))).ToList();
        double maxDist = dist.Max();
        bool gable = GableShapes.Contains(roofShape);
        var result = new Result();
        for (int i = 0; i < nodes.Count; i++)
        {
            double z = onRing[i] ? zBase : maxDist > 0 ? zBase + rise * dist[i] / maxDist : zBase + rise;
            if (!onRing[i] && gable && dist[i] <= snapTolerance) z = zBase + rise;
            result.Vertices.Add((nodes[i].x, nodes[i].y, z));
        }

        // Outgoing edges of each node, sorted counter-clockwise, to walk the faces of the graph.
        var outgoing = new Dictionary<int, List<int>>();
        foreach (var (a, b) in edges)
        {
            (outgoing.TryGetValue(a, out var la) ? la : outgoing[a] = new List<int>()).Add(b);
            (outgoing.TryGetValue(b, out var lb) ? lb : outgoing[b] = new List<int>()).Add(a);
        }
        foreach (var (n, list) in outgoing)
            list.Sort((p, q) => Angle(nodes[n], nodes[p]).CompareTo(Angle(nodes[n], nodes[q])));

        var used = new HashSet<(int, int)>();
        int planes = 0;
        foreach (var (a0, b0) in edges.SelectMany(e => new[] { e, (e.Item2, e.Item1) }))
        {
            if (used.Contains((a0, b0))) continue;
            var face = new List<int>();
            int a = a0, b = b0;
            while (used.Add((a, b)) && face.Count <= nodes.Count)
            {
                face.Add(a);
                // the next edge turns as far right as possible: the one just before b→a in CCW order at b
                var list = outgoing[b];
                int k = list.IndexOf(a);
                int c = list[(k - 1 + list.Count) % list.Count];
                a = b;
                b = c;
            }
            if (face.Count < 3 || SignedArea(face, nodes) <= 0) continue;
            var inner = InteriorPoint(face, nodes);
            if (!InsideRings(inner, rings)) continue;
            if (!EarClip(face, nodes, result.Triangles)) return null;
            planes++;
        }
        return planes > 0 ? result : null;
    }

    private static double Angle((double x, double y) from, (double x, double y) to) => Math.Atan2(to.y - from.y, to.x - from.x);

    private static double SegmentDistance((double x, double y) p, (double x, double y) a, (double x, double y) b)
    {
        double dx = b.x - a.x, dy = b.y - a.y, len2 = dx * dx + dy * dy;
        double t = len2 > 0 ? Math.Clamp(((p.x - a.x) * dx + (p.y - a.y) * dy) / len2, 0, 1) : 0;
        double ex = a.x + t * dx - p.x, ey = a.y + t * dy - p.y;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    private static double SignedArea(List<int> poly, List<(double x, double y)> pts)
    {
        double s = 0;
        for (int i = 0; i < poly.Count; i++)
        {
            var p = pts[poly[i]];
            var q = pts[poly[(i + 1) % poly.Count]];
            s += p.x * q.y - q.x * p.y;
        }
        return s / 2;
    }

    /// <summary>The centroid of the first ear of the face: a point inside it.</summary>
    private static (double x, double y) InteriorPoint(List<int> face, List<(double x, double y)> pts)
    {
        var tris = new List<int>();
        EarClip(face, pts, tris);
        if (tris.Count < 3) return pts[face[0]];
        var (a, b, c) = (pts[tris[0]], pts[tris[1]], pts[tris[2]]);
        return ((a.x + b.x + c.x) / 3, (a.y + b.y + c.y) / 3);
    }

    /// <summary>Even-odd test over all rings, so a point inside a hole is outside.</summary>
    private static bool InsideRings((double x, double y) p, List<IReadOnlyList<(double x, double y)>> rings)
    {
        bool inside = false;
        foreach (var ring in rings)
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                if ((ring[i].y > p.y) != (ring[j].y > p.y)
                    && p.x < (ring[j].x - ring[i].x) * (p.y - ring[i].y) / (ring[j].y - ring[i].y) + ring[i].x)
                    inside = !inside;
        return inside;
    }

    /// <summary>Triangulates a counter-clockwise simple polygon by cutting ears; false when it gets stuck.</summary>
    private static bool EarClip(List<int> face, List<(double x, double y)> pts, List<int> triangles)
    {
        var poly = new List<int>(face);
        int guard = poly.Count * poly.Count;
        while (poly.Count > 3 && guard-- > 0)
        {
            bool cut = false;
            for (int i = 0; i < poly.Count && !cut; i++)
            {
                int ia = poly[(i - 1 + poly.Count) % poly.Count], ib = poly[i], ic = poly[(i + 1) % poly.Count];
                var (a, b, c) = (pts[ia], pts[ib], pts[ic]);
                if ((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x) <= 1e-12) continue;
                bool empty = true;
                foreach (int o in poly)
                    if (o != ia && o != ib && o != ic && InTriangle(pts[o], a, b, c)) { empty = false; break; }
                if (!empty) continue;
                triangles.Add(ia); triangles.Add(ib); triangles.Add(ic);
                poly.RemoveAt(i);
                cut = true;
            }
            if (!cut) return false;
        }
        if (poly.Count == 3) { triangles.Add(poly[0]); triangles.Add(poly[1]); triangles.Add(poly[2]); }
        return true;
    }

    private static bool InTriangle((double x, double y) p, (double x, double y) a, (double x, double y) b, (double x, double y) c)
    {
        double d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
        double d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
        double d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
        return !((d1 < 0 || d2 < 0 || d3 < 0) && (d1 > 0 || d2 > 0 || d3 > 0));
    }
}
