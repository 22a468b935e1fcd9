using System.Numerics;

namespace syrarix;

/// <summary>
/// Contour sections joined into paths, and label anchors spaced along those paths.
/// </summary>
internal sealed class ContourLayout
{
    /// <summary>One level crossing of a face: its two end points and the face normal.</summary>
    internal readonly record struct Segment(Vector3 Start, Vector3 End, Vector3 Normal);

    /// <summary>
    /// A label centre with the path direction and face normal there. Level is the contour's level
    /// index, Distance the arc length from the path start and Length the whole path's length.
    /// </summary>
    internal readonly record struct Anchor(Vector3 Position, Vector3 Tangent, Vector3 Normal,
        int Level, float Distance, float Length, bool Closed);

    /// <summary>Points of one joined contour; Normals[i] belongs to the step from point i.</summary>
    internal sealed record Path(Vector3[] Points, Vector3[] Normals, float Length, bool Closed);

    /// <summary>The label shaders give each label a distinct 20-bit priority.</summary>
    internal const int MaxAnchors = 1 << 20;

    internal IReadOnlyList<Path> Paths { get; }

    ContourLayout(IReadOnlyList<Path> paths) => Paths = paths;

    /// <summary>
    /// Chains segments whose end points lie within tolerance of each other. Zero-length segments
    /// (tangencies and plateau slots) are dropped.
    /// </summary>
    internal static ContourLayout Build(IReadOnlyList<Segment> segments, double tolerance)
    {
        float tol = (float)Math.Max(tolerance, 1e-9);
        var cells = new Dictionary<(long, long, long), List<int>>();
        var used = new bool[segments.Count];
        for (int i = 0; i < segments.Count; i++)
        {
            if (Vector3.Distance(segments[i].Start, segments[i].End) <= tol) { used[i] = true; continue; }
            foreach (Vector3 end in new[] { segments[i].Start, segments[i].End })
            {
                if (!cells.TryGetValue(Cell(end, tol), out var list)) cells[Cell(end, tol)] = list = [];
                list.Add(i);
            }
        }

        // The unused segment with an end point within tolerance of p, and that segment's far end.
        (int Index, Vector3 Far) Next(Vector3 p)
        {
            var (cx, cy, cz) = Cell(p, tol);
            for (long x = cx - 1; x <= cx + 1; x++)
                for (long y = cy - 1; y <= cy + 1; y++)
                    for (long z = cz - 1; z <= cz + 1; z++)
                        if (cells.TryGetValue((x, y, z), out var list))
                            foreach (int i in list)
                            {
                                if (used[i]) continue;
                                if (Vector3.Distance(segments[i].Start, p) <= tol) return (i, segments[i].End);
                                if (Vector3.Distance(segments[i].End, p) <= tol) return (i, segments[i].Start);
                            }
            return (-1, default);
        }

        var paths = new List<Path>();
        for (int i = 0; i < segments.Count; i++)
        {
            if (used[i]) continue;
            used[i] = true;
            var forward = new List<Vector3> { segments[i].Start, segments[i].End };
            var forwardNormals = new List<Vector3> { segments[i].Normal };
            var backward = new List<Vector3>();
            var backwardNormals = new List<Vector3>();
            for (var (j, far) = Next(forward[^1]); j >= 0; (j, far) = Next(far))
            {
                used[j] = true;
                forward.Add(far);
                forwardNormals.Add(segments[j].Normal);
            }
            for (var (j, far) = Next(forward[0]); j >= 0; (j, far) = Next(far))
            {
                used[j] = true;
                backward.Add(far);
                backwardNormals.Add(segments[j].Normal);
            }
            backward.Reverse();
            backwardNormals.Reverse();
            Vector3[] points = [.. backward, .. forward];
            Vector3[] normals = [.. backwardNormals, .. forwardNormals];
            float length = 0;
            for (int k = 1; k < points.Length; k++) length += Vector3.Distance(points[k - 1], points[k]);
            bool closed = points.Length > 3 && Vector3.Distance(points[0], points[^1]) <= tol;
            paths.Add(new Path(points, normals, length, closed));
        }
        return new ContourLayout(paths);
    }

    static (long, long, long) Cell(Vector3 p, float size) =>
        ((long)Math.Floor(p.X / size), (long)Math.Floor(p.Y / size), (long)Math.Floor(p.Z / size));

    /// <summary>
    /// One anchor every spacing along each path at least one label size long, starting half a
    /// spacing in, or one at the middle of a path shorter than the spacing. The spacing doubles
    /// until the anchors fit MaxAnchors; densityScale reports the factor applied.
    /// </summary>
    internal List<Anchor> Place(double spacing, double size, double interval, ref double densityScale)
    {
        densityScale = 1;
        while (true)
        {
            double step = spacing * densityScale;
            var anchors = new List<Anchor>();
            for (int i = 0; i < Paths.Count && anchors.Count <= MaxAnchors; i++)
            {
                Path path = Paths[i];
                if (path.Length < size) continue;
                for (double d = path.Length < step ? path.Length / 2 : step / 2; d < path.Length; d += step)
                    anchors.Add(At(path, (float)d, interval));
            }
            if (anchors.Count <= MaxAnchors || !(step > 0)) return anchors;
            densityScale *= 2;
        }
    }

    static Anchor At(Path path, float distance, double interval)
    {
        Vector3[] p = path.Points;
        float start = 0;
        int k = 0;
        for (; k < p.Length - 2; k++)
        {
            float step = Vector3.Distance(p[k], p[k + 1]);
            if (start + step >= distance) break;
            start += step;
        }
        float stepLength = Vector3.Distance(p[k], p[k + 1]);
        Vector3 position = Vector3.Lerp(p[k], p[k + 1], stepLength > 0 ? Math.Clamp((distance - start) / stepLength, 0, 1) : 0);
        int level = interval > 0 ? (int)Math.Round(position.Z / interval) : 0;
        return new Anchor(position, Vector3.Normalize(p[k + 1] - p[k]), path.Normals[k], level, distance,
            path.Length, path.Closed);
    }
}

/// <summary>
/// The layout of a terrain's packed sections (12 floats each: start xyzw, end xyzw, face normal
/// xyzw), kept until its sections change. Place packs each anchor into 12 floats: position and
/// level, tangent and distance, normal and length (negative for a closed path).
/// </summary>
internal sealed class PreparedContourLayout(float[] sections, double tolerance) : IDisposable
{
    ContourLayout? _layout = ContourLayout.Build(Unpack(sections), tolerance);

    static List<ContourLayout.Segment> Unpack(float[] s)
    {
        var segments = new List<ContourLayout.Segment>(s.Length / 12);
        for (int o = 0; o + 12 <= s.Length; o += 12)
            segments.Add(new(new(s[o], s[o + 1], s[o + 2]), new(s[o + 4], s[o + 5], s[o + 6]),
                new(s[o + 8], s[o + 9], s[o + 10])));
        return segments;
    }

    public float[] Place(double spacing, double size, ref double densityScale, double interval)
    {
        var anchors = _layout?.Place(spacing, size, interval, ref densityScale) ?? [];
        var packed = new float[anchors.Count * 12];
        for (int i = 0; i < anchors.Count; i++)
        {
            ContourLayout.Anchor a = anchors[i];
            int o = i * 12;
            (packed[o], packed[o + 1], packed[o + 2], packed[o + 3]) = (a.Position.X, a.Position.Y, a.Position.Z, a.Level);
            (packed[o + 4], packed[o + 5], packed[o + 6], packed[o + 7]) = (a.Tangent.X, a.Tangent.Y, a.Tangent.Z, a.Distance);
            (packed[o + 8], packed[o + 9], packed[o + 10], packed[o + 11]) = (a.Normal.X, a.Normal.Y, a.Normal.Z,
                a.Closed ? -a.Length : a.Length);
        }
        return packed;
    }

    /// <summary>Drops the joined paths; Place then yields no anchors.</summary>
    public void Dispose() => _layout = null;
}
