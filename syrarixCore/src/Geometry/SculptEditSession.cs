/*
 * Keeps a managed copy of a terrain mesh for interactive sculpting. The session first replays the
 * modifier's committed strokes onto that copy. Each new dab is then recorded as pending, applied
 * in place, and its moved vertices gathered for the preview. GetPreviewUpdates drains that
 * gathered set, and CommitStroke moves the pending dabs into the modifier as one immutable stroke.
 * SculptSurface does the geometric work: it weighs vertices by distance to the dab centre, moves
 * them according to the brush mode, and recomputes normals only around vertices that moved.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using syrarix.Core.ModifierStack.Geometry;

namespace syrarix.Core.Geometry;

/// <summary>
/// Vertices rewritten since the last preview update: their indices with the new position and
/// normal triplets in the same order.
/// </summary>
public sealed class SculptPreviewUpdates
{
    /// <summary>
    /// Ascending, since they come from a sorted set; triplet i of Positions and Normals belongs to
    /// Indices[i].
    /// </summary>
    public int[] Indices { get; }
    public float[] Positions { get; }
    public float[] Normals { get; }

    public SculptPreviewUpdates(int[] indices, float[] positions, float[] normals)
    {
        Indices = indices;
        Positions = positions;
        Normals = normals;
    }
}

/// <summary>
/// Editable copy of a terrain mesh with the committed strokes of a <see cref="SculptModifier"/>
/// applied. Dabs deform it in place; <see cref="CommitStroke"/> hands the pending dabs to the
/// modifier as one stroke.
/// </summary>
public sealed class SculptEditSession : IDisposable
{
    private readonly SculptModifier _modifier;
    private SculptSurface _surface;
    private readonly List<SculptDab> _pending = new();
    /// <summary>
    /// Sorted so that each moved vertex is listed once and in order, whatever order and however
    /// many times dabs touched it.
    /// </summary>
    private readonly SortedSet<int> _touched = new();

    internal SculptEditSession(SculptModifier modifier, CoreMesh input)
    {
        _modifier = modifier;
        _surface = SculptSurface.FromMesh(input);
        // Replays with no touched set, then computes every normal once, because FromMesh leaves
        // the normals zeroed.
        foreach (var stroke in modifier.Strokes)
            foreach (var dab in stroke.Dabs)
                _surface.Apply(dab, null);
        _surface.ComputeNormals(null);
    }

    public int PendingDabCount => _pending.Count;

    public void Apply(SculptDab dab)
    {
        _pending.Add(dab);
        // Moves the surface at once, so the preview shows the dab before it is committed. The
        // touched set keeps growing across calls until GetPreviewUpdates drains it.
        _surface.Apply(dab, _touched);
        _surface.ComputeNormals(_touched);
    }

    public SculptPreviewUpdates GetPreviewUpdates()
    {
        var indices = _touched.ToArray();
        // Cleared here, so each call reports only the vertices moved since the previous call.
        _touched.Clear();
        var positions = new float[indices.Length * 3];
        var normals = new float[indices.Length * 3];
        for (int i = 0; i < indices.Length; i++)
        {
            Array.Copy(_surface.Positions, indices[i] * 3, positions, i * 3, 3);
            Array.Copy(_surface.Normals, indices[i] * 3, normals, i * 3, 3);
        }
        return new SculptPreviewUpdates(indices, positions, normals);
    }

    /// <summary>
    /// Returns copies, so callers can keep or change them without affecting the surface.
    /// </summary>
    public float[] GetPositions() => (float[])_surface.Positions.Clone();
    public float[] GetNormals() => (float[])_surface.Normals.Clone();

    /// <summary>A new native mesh of the current surface; the caller owns it.</summary>
    public CoreMesh Snapshot() => _surface.ToMesh();

    public MeshDataState SnapshotState() => new(Snapshot());

    /// <summary>
    /// Appends the pending dabs to the modifier as one stroke. The modifier's next run on
    /// <paramref name="input"/> replays it and so matches this session's surface.
    /// </summary>
    public void CommitStroke(MeshDataState input)
    {
        // An empty stroke is never added.
        if (_pending.Count == 0) return;
        // Strokes is immutable, so a new list with the stroke appended is assigned back to the
        // modifier.
        _modifier.Strokes = _modifier.Strokes.Add(new SculptStroke(_pending.ToImmutableArray()));
        _pending.Clear();
    }

    /// <summary>
    /// Casts against the current sculpted positions, including dabs not yet committed.
    /// </summary>
    public bool TryRaycast(SculptPoint origin, SculptPoint direction, out SculptHit hit)
        => SculptSurface.Raycast(_surface.Positions, _surface.Indices, origin, direction, out hit);

    public void Dispose()
    {
        _pending.Clear();
        _touched.Clear();
    }
}

/// <summary>
/// Managed vertex and triangle arrays of a mesh with the brush operations on them.
/// </summary>
internal sealed class SculptSurface
{
    public float[] Positions = Array.Empty<float>();
    public float[] Normals = Array.Empty<float>();
    public int[] Indices = Array.Empty<int>();
    /// <summary>
    /// Computed on first use and then kept. Apply only moves positions, never indices, so the
    /// cached result stays correct for the life of the surface.
    /// </summary>
    private bool[]? _boundary;

    public static SculptSurface FromMesh(CoreMesh mesh)
    {
        var surface = new SculptSurface();
        int vertexCount = mesh.VertexCount;
        int triangleCount = mesh.TriangleCount;
        surface.Positions = new float[vertexCount * 3];
        surface.Indices = new int[triangleCount * 3];
        // Copies the native vertex and index buffers into managed arrays, skipping the copy when a
        // count is zero.
        if (vertexCount > 0) Marshal.Copy(mesh.VertexPointer, surface.Positions, 0, surface.Positions.Length);
        if (triangleCount > 0) Marshal.Copy(mesh.TriangleIndexPointer, surface.Indices, 0, surface.Indices.Length);
        surface.Normals = new float[surface.Positions.Length];
        return surface;
    }

    public CoreMesh ToMesh()
    {
        var min = new Vector3f(float.MaxValue, float.MaxValue, float.MaxValue);
        var max = new Vector3f(float.MinValue, float.MinValue, float.MinValue);
        for (int i = 0; i < Positions.Length; i += 3)
        {
            // Builds the bounding box that the native mesh is created with. For an empty surface,
            // min and max keep their starting extremes.
            min = new Vector3f(Math.Min(min.X, Positions[i]), Math.Min(min.Y, Positions[i + 1]), Math.Min(min.Z, Positions[i + 2]));
            max = new Vector3f(Math.Max(max.X, Positions[i]), Math.Max(max.Y, Positions[i + 1]), Math.Max(max.Z, Positions[i + 2]));
        }
        // Pins the positions so the native call can read them in place; the finally block releases
        // the pin even if creation throws.
        var handle = GCHandle.Alloc(Positions, GCHandleType.Pinned);
        try
        {
            var mesh = new CoreMesh(NativeMethods.CreateMeshFromRhinoFormat(handle.AddrOfPinnedObject(), Positions.Length / 3,
                Indices, Indices.Length / 3, new BoundingBox(min, max)));
            if (Positions.Length > 0) mesh.SetNormals(Normals);
            return mesh;
        }
        finally { handle.Free(); }
    }

    private bool IsBoundary(int vertex)
    {
        if (_boundary == null)
        {
            // An edge used by a single triangle lies on the boundary, and so do its two ends.
            var edges = new Dictionary<(int, int), int>();
            for (int t = 0; t < Indices.Length; t += 3)
                for (int k = 0; k < 3; k++)
                {
                    int a = Indices[t + k], b = Indices[t + (k + 1) % 3];
                    var key = a < b ? (a, b) : (b, a);
                    // Counts how many triangles use each undirected edge, with the smaller index
                    // first so both directions share one key.
                    edges[key] = edges.TryGetValue(key, out int n) ? n + 1 : 1;
                }
            _boundary = new bool[Positions.Length / 3];
            foreach (var (key, count) in edges)
                if (count == 1) _boundary[key.Item1] = _boundary[key.Item2] = true;
        }
        return _boundary[vertex];
    }

    /// <summary>
    /// Full effect inside (1 - falloff) of the radius, then a smooth fade to zero at the radius.
    /// </summary>
    private static double Weight(double distance, double radius, double falloff)
    {
        if (distance >= radius) return 0;
        double inner = radius * (1 - Math.Clamp(falloff, 0, 1));
        if (distance <= inner) return 1;
        double t = (distance - inner) / (radius - inner);
        // The fade runs from 1 at the inner radius to 0 at the radius. With radius 10 and falloff
        // 0.5, the inner radius is 5, and a distance of 7.5 gives t = 0.5 and weight 0.75² =
        // 0.5625.
        return (1 - t * t) * (1 - t * t);
    }

    public void Apply(SculptDab dab, ISet<int>? touched)
    {
        var c = dab.Centre;
        var n = Unit(dab.Normal);
        int count = Positions.Length / 3;
        var weights = new List<(int index, double weight)>();
        for (int i = 0; i < count; i++)
        {
            double dx = Positions[3 * i] - c.X, dy = Positions[3 * i + 1] - c.Y, dz = Positions[3 * i + 2] - c.Z;
            double w = Weight(Math.Sqrt(dx * dx + dy * dy + dz * dz), dab.Radius, dab.Falloff);
            // Skips vertices outside the radius and, when asked, vertices on the mesh boundary, so
            // open edges stay where they are.
            if (w <= 0 || (dab.PreserveBoundary && IsBoundary(i))) continue;
            weights.Add((i, w));
        }
        // Weights are all gathered before any vertex moves, so Smooth's mean comes from the
        // positions before this dab.
        if (weights.Count == 0) return;
        // Smooth moves each vertex toward the weighted mean of the brushed region.
        SculptPoint mean = default;
        if (dab.Mode == SculptBrushMode.Smooth)
        {
            double total = 0;
            foreach (var (i, w) in weights)
            {
                mean += new SculptPoint(Positions[3 * i], Positions[3 * i + 1], Positions[3 * i + 2]) * w;
                total += w;
            }
            mean *= 1 / total;
        }
        // A rate from 0 to 1 for the proportional modes. For example, strength 0.5 with radius 10
        // gives 0.5 / 1 = 0.5. A zero radius gives rate 0.
        double rate = dab.Radius > 0 ? Math.Clamp(Math.Abs(dab.Strength) / (dab.Radius * 0.1), 0, 1) : 0;
        foreach (var (i, w) in weights)
        {
            var p = new SculptPoint(Positions[3 * i], Positions[3 * i + 1], Positions[3 * i + 2]);
            // Volume moves along the dab normal and TerrainDetail moves straight up in Z. Smooth
            // and Depth change only Z, toward the mean or toward the centre height plus Strength.
            // Plane closes the gap to the plane set by the centre and PlaneReference. Pinch pulls
            // toward the centre within the plane at half rate. Grab adds the dab's Drag.
            SculptPoint q = dab.Mode switch
            {
                SculptBrushMode.Volume => p + n * (dab.Strength * w),
                SculptBrushMode.TerrainDetail => p + new SculptPoint(0, 0, dab.Strength * w),
                SculptBrushMode.Smooth => p + new SculptPoint(0, 0, (mean.Z - p.Z) * w * rate),
                SculptBrushMode.Plane => p + n * (Dot(c - p, n) - dab.PlaneReference) * w * rate,
                SculptBrushMode.Pinch => p + Tangential(c - p, n) * (w * rate * 0.5),
                SculptBrushMode.Grab => p + dab.Drag * w,
                SculptBrushMode.Depth => p + new SculptPoint(0, 0, (c.Z + dab.Strength - p.Z) * w),
                _ => p
            };
            Positions[3 * i] = (float)q.X;
            Positions[3 * i + 1] = (float)q.Y;
            Positions[3 * i + 2] = (float)q.Z;
            touched?.Add(i);
        }
    }

    /// <summary>Area-weighted vertex normals, for all vertices or only those given.</summary>
    public void ComputeNormals(ISet<int>? only)
    {
        // Unnormalised cross products add each face in proportion to its area.
        var sums = new double[Positions.Length];
        for (int t = 0; t < Indices.Length; t += 3)
        {
            int a = Indices[t], b = Indices[t + 1], c = Indices[t + 2];
            // Skips triangles with no listed vertex. Every triangle around a listed vertex is
            // still summed, so listed normals come out complete; other vertices keep their old
            // normals.
            if (only != null && !only.Contains(a) && !only.Contains(b) && !only.Contains(c)) continue;
            var pa = Point(a);
            var face = Cross(Point(b) - pa, Point(c) - pa);
            foreach (int v in new[] { a, b, c })
            {
                sums[3 * v] += face.X; sums[3 * v + 1] += face.Y; sums[3 * v + 2] += face.Z;
            }
        }
        for (int v = 0; v < Positions.Length / 3; v++)
        {
            if (only != null && !only.Contains(v)) continue;
            var unit = Unit(new SculptPoint(sums[3 * v], sums[3 * v + 1], sums[3 * v + 2]));
            // A vertex with no faces, or whose faces cancel out, gets +Z.
            if (unit == default) unit = new SculptPoint(0, 0, 1);
            Normals[3 * v] = (float)unit.X; Normals[3 * v + 1] = (float)unit.Y; Normals[3 * v + 2] = (float)unit.Z;
        }
    }

    private SculptPoint Point(int v) => new(Positions[3 * v], Positions[3 * v + 1], Positions[3 * v + 2]);

    /// <summary>Nearest triangle hit in front of the origin (Moeller-Trumbore).</summary>
    public static bool Raycast(float[] positions, int[] indices, SculptPoint origin, SculptPoint direction, out SculptHit hit)
    {
        hit = default;
        var d = Unit(direction);
        double best = double.PositiveInfinity;
        for (int t = 0; t + 2 < indices.Length; t += 3)
        {
            var a = P(positions, indices[t]);
            var e1 = P(positions, indices[t + 1]) - a;
            var e2 = P(positions, indices[t + 2]) - a;
            var h = Cross(d, e2);
            double det = Dot(e1, h);
            // Skips triangles nearly parallel to the ray, where dividing by det would blow up.
            if (Math.Abs(det) < 1e-12) continue;
            var s = origin - a;
            double u = Dot(s, h) / det;
            if (u < 0 || u > 1) continue;
            var q = Cross(s, e1);
            double v = Dot(d, q) / det;
            if (v < 0 || u + v > 1) continue;
            double distance = Dot(e2, q) / det;
            // Keeps only hits in front of the origin and closer than the best so far. The distance
            // is measured along the unit direction, so it is in model units.
            if (distance < 0 || distance >= best) continue;
            best = distance;
            var normal = Unit(Cross(e1, e2));
            // Flips the face normal to point back against the ray, whichever way the triangle is
            // wound.
            if (Dot(normal, d) > 0) normal *= -1;
            hit = new SculptHit(origin + d * distance, normal, distance);
        }
        return !double.IsPositiveInfinity(best);
    }

    private static SculptPoint P(float[] positions, int v) => new(positions[3 * v], positions[3 * v + 1], positions[3 * v + 2]);
    private static double Dot(SculptPoint a, SculptPoint b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    private static SculptPoint Cross(SculptPoint a, SculptPoint b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    private static SculptPoint Tangential(SculptPoint v, SculptPoint n) => v - n * Dot(v, n);
    private static SculptPoint Unit(SculptPoint v)
    {
        double length = Math.Sqrt(Dot(v, v));
        return length > 0 ? v * (1 / length) : default;
    }
}
