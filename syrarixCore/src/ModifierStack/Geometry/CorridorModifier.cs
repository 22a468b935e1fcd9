/*
 * Grades a terrain mesh under a network of road centrelines and finds the places where the roads
 * meet. SetCurve, SetCurves and RemoveCurve store or drop centrelines, mark the modifier dirty and
 * rediscover the crossings into a cached list for the viewport. Crossing edits are kept apart in
 * IntersectionOverrides, keyed by junction id. OnExecute copies the mesh's vertices and finds the
 * junctions again itself. For each vertex it asks every road for its nearest centreline point,
 * cross-section and blended road height, and keeps one graded height. It then sums the road, cut
 * and fill plan areas and writes the heights back into a duplicated mesh.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using syrarix.Core.Geometry;
using syrarix.Data;

namespace syrarix.Core.ModifierStack.Geometry;

/// <summary>
/// Road network graded into the terrain. Each road is a tracked centreline curve; the terrain
/// under a road takes the road's height (with its cross-section's offset and crossfall), and the
/// terrain beside it is cut or filled at the slope angles until it meets the ground. Crossings
/// are found from the centrelines; their edits are kept by junction id.
/// </summary>
public sealed class CorridorModifier : ModifierBase
{
    /// <summary>
    /// Crossings from the last RefreshIntersections, read by Intersections and
    /// IntersectionCornerRadius; OnExecute does not use it.
    /// </summary>
    private List<CorridorJunction> _intersections = new();

    public CorridorModifier()
    {
        Name = "Roads";
        Width = Binding("Width", 6, 0.5, 50, 0.1, Unit.Meter);
        CornerRadius = Binding("Corner radius", 6, 0, 50, 0.1, Unit.Meter);
        JunctionBlend = Binding("Grade blend", 10, 0, 100, 0.5, Unit.Meter);
        JunctionSnapDistance = Binding("Snap distance", 0.5, 0, 10, 0.01, Unit.Meter);
        MaxAtGradeElevationDifference = Binding("At-grade ΔZ", 2, 0, 20, 0.1, Unit.Meter);
        CutSlopeAngle = Binding("Cut slope", 45, 1, 90, 1, Unit.Degree);
        FillSlopeAngle = Binding("Fill slope", 33, 1, 90, 1, Unit.Degree);
    }

    private NumericalBinding Binding(string name, double value, double min, double max, double step, Unit unit)
    {
        var binding = new NumericalBinding { Name = name, CurrentValue = value, MinValue = min, MaxValue = max, Increment = step, Unit = unit };
        // Any change to a parameter, even one that affects only discovery such as the snap
        // distance, marks the stack dirty but does not refresh the cached crossings.
        binding.PropertyChanged += (_, _) => MarkDirty();
        return binding;
    }

    /// <summary>Identifies this network for selection and viewport markers.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public NumericalBinding Width { get; set; }
    public NumericalBinding CornerRadius { get; set; }
    public NumericalBinding JunctionBlend { get; set; }
    public NumericalBinding JunctionSnapDistance { get; set; }
    public NumericalBinding MaxAtGradeElevationDifference { get; set; }
    public NumericalBinding CutSlopeAngle { get; set; }
    public NumericalBinding FillSlopeAngle { get; set; }

    public List<CorridorCurveData> Curves { get; set; } = new();
    public List<CorridorIntersectionData> IntersectionOverrides { get; set; } = new();

    [JsonIgnore] public int CurveCount => Curves.Count;
    [JsonIgnore] public bool HasCurves => Curves.Count > 0;
    [JsonIgnore] public IReadOnlyList<Guid> CurveObjectIds => Curves.Select(c => c.CurveId).ToList();
    [JsonIgnore] public IReadOnlyList<CorridorJunction> Intersections => _intersections;

    [JsonIgnore] public double LastRoadArea { get; private set; }
    [JsonIgnore] public double LastCutArea { get; private set; }
    [JsonIgnore] public double LastFillArea { get; private set; }
    [JsonIgnore] public double LastMilliseconds { get; private set; }
    [JsonIgnore] public string LastError { get; private set; } = string.Empty;

    /// <summary>Raised when a rediscovery changes the set of crossings.</summary>
    public event EventHandler? IntersectionsChanged;

    public CorridorCurveData? GetCurve(Guid curveId) => Curves.FirstOrDefault(c => c.CurveId == curveId);

    /// <summary>
    /// Sets a centreline from x,y,z samples, keeping the road's attributes unless new ones are
    /// given.
    /// </summary>
    public void SetCurve(Guid curveId, double[] points, bool closed, CorridorCurveData? attributes)
    {
        // Store must finish before RefreshIntersections, because discovery reads the stored points
        // and closed flag.
        Store(curveId, points, closed, attributes);
        MarkDirty();
        RefreshIntersections();
    }

    public void SetCurves(IEnumerable<(Guid id, double[] points, bool closed, CorridorCurveData attributes)> curves)
    {
        foreach (var (id, points, closed, attributes) in curves)
            Store(id, points, closed, attributes);
        MarkDirty();
        RefreshIntersections();
    }

    private void Store(Guid curveId, double[] points, bool closed, CorridorCurveData? attributes)
    {
        var curve = GetCurve(curveId);
        if (curve == null)
        {
            // A new centreline starts as its own road, with RoadId equal to CurveId, unless the
            // attributes below give a non-empty road id.
            curve = new CorridorCurveData { CurveId = curveId, RoadId = curveId };
            Curves.Add(curve);
        }
        if (attributes != null)
        {
            curve.CopyAttributesFrom(attributes);
            if (attributes.RoadId != Guid.Empty) curve.RoadId = attributes.RoadId;
        }
        // A null point array becomes empty, so the curve stays in Curves but has too few points to
        // be graded or discovered.
        curve.Points = points ?? Array.Empty<double>();
        curve.Closed = closed;
    }

    public void RemoveCurve(Guid curveId)
    {
        if (Curves.RemoveAll(c => c.CurveId == curveId) == 0) return;
        MarkDirty();
        RefreshIntersections();
    }

    public void UpdateCurveAttributes(Guid curveId, CorridorCurveData attributes)
    {
        var curve = GetCurve(curveId);
        if (curve == null) return;
        // No crossing refresh here, because discovery reads only the points and the closed flag,
        // never these attributes.
        curve.CopyAttributesFrom(attributes);
        MarkDirty();
    }

    public double CenterlineLength(Guid curveId)
    {
        var curve = GetCurve(curveId);
        // Stations ends with the plan length of the whole line. For a curve with fewer than two
        // points that array holds only 0, so the result is 0.
        return curve == null ? 0 : Stations(curve)[^1];
    }

    public bool IsCenterlineClosed(Guid curveId) => GetCurve(curveId)?.Closed == true;

    /// <summary>
    /// For an unknown curve a blank curve answers: no sections and a null width, so half the
    /// network width on each side and a crossfall of 0.
    /// </summary>
    public CorridorSectionData CrossSectionAt(Guid curveId, double station) =>
        GetCurve(curveId)?.CrossSectionAt(station, Width.CurrentValue)
        ?? new CorridorCurveData().CrossSectionAt(station, Width.CurrentValue);

    public CorridorIntersectionData? GetIntersectionOverride(ulong junctionId) =>
        IntersectionOverrides.FirstOrDefault(o => o.JunctionId == junctionId);

    public void UpdateIntersection(CorridorIntersectionData data)
    {
        // Any earlier edit with the same id is dropped first, so this path keeps one edit per
        // junction.
        IntersectionOverrides.RemoveAll(o => o.JunctionId == data.JunctionId);
        IntersectionOverrides.Add(data);
        MarkDirty();
    }

    public void RemoveIntersectionOverride(ulong junctionId)
    {
        if (IntersectionOverrides.RemoveAll(o => o.JunctionId == junctionId) > 0) MarkDirty();
    }

    /// <summary>The crossing's own radius, else the largest of its roads', else the network's.</summary>
    public double IntersectionCornerRadius(ulong junctionId)
    {
        if (GetIntersectionOverride(junctionId)?.CornerRadius is double own) return own;
        var junction = _intersections.FirstOrDefault(j => j.Id == junctionId);
        // Only roads whose centreline passes within the snap distance of the cached junction
        // count. A junction missing from the last refresh finds no roads and falls back to the
        // network radius.
        var radii = junction == null ? new List<double>() : Curves
            .Where(c => c.CornerRadius.HasValue && Nearest(c, junction.X, junction.Y).distance <= Snap)
            .Select(c => c.CornerRadius!.Value).ToList();
        return radii.Count > 0 ? radii.Max() : CornerRadius.CurrentValue;
    }

    /// <summary>
    /// The floor keeps a zero snap distance from rejecting exact touches, since distances are
    /// compared with &lt;=.
    /// </summary>
    private double Snap => Math.Max(JunctionSnapDistance.CurrentValue, 1e-6);

    /// <summary>Finds the crossings anew and raises IntersectionsChanged when their set changed.</summary>
    public IReadOnlyList<CorridorJunction> RefreshIntersections()
    {
        var junctions = Discover();
        // The lists are compared by (Id, ArmCount) in order, so a reordering also counts as a
        // change. A junction that moves less than its centimetre rounding keeps its id and raises
        // no event.
        bool changed = !junctions.Select(j => (j.Id, j.ArmCount)).SequenceEqual(_intersections.Select(j => (j.Id, j.ArmCount)));
        _intersections = junctions;
        if (changed) IntersectionsChanged?.Invoke(this, EventArgs.Empty);
        return _intersections;
    }

    /// <summary>
    /// Places where centrelines meet: an open end on or near another road, or two roads crossing.
    /// Nearby places merge; each road there adds one approach at its end or two through its middle.
    /// </summary>
    private List<CorridorJunction> Discover()
    {
        // Roads with fewer than two points have no segment, so they cannot meet anything.
        var roads = Curves.Where(c => c.PointCount >= 2).ToList();
        var places = new List<(double x, double y)>();
        void Add(double x, double y)
        {
            // Places merge when both plan offsets are within the snap distance, so the test is a
            // square, not a circle, and the first place found keeps its position.
            if (!places.Any(p => Math.Abs(p.x - x) <= Snap && Math.Abs(p.y - y) <= Snap)) places.Add((x, y));
        }
        for (int a = 0; a < roads.Count; a++)
        {
            var ca = roads[a];
            if (!ca.Closed)
                foreach (int end in new[] { 0, ca.PointCount - 1 })
                {
                    double x = ca.Points[3 * end], y = ca.Points[3 * end + 1];
                    // An open end counts only when some other road lies within the snap distance;
                    // ends of closed curves are never tested.
                    if (roads.Where((_, b) => b != a).Any(cb => Nearest(cb, x, y).distance <= Snap)) Add(x, y);
                }
            for (int b = a + 1; b < roads.Count; b++)
                foreach (var (x, y) in Crossings(ca, roads[b]))
                    Add(x, y);
        }
        var junctions = new List<CorridorJunction>();
        foreach (var (x, y) in places)
        {
            // arms counts approaches: 1 for a road ending here and 2 for a road passing through. A
            // T gives 1 + 2 = 3, a cross gives 4, and two joined ends give 2, a transition.
            int arms = 0, meeting = 0;
            double approach = double.PositiveInfinity, zMin = double.PositiveInfinity, zMax = double.NegativeInfinity, zSum = 0;
            double dx = 1, dy = 0;
            foreach (var road in roads)
            {
                var near = Nearest(road, x, y);
                if (near.distance > Snap) continue;
                double length = Stations(road)[^1];
                // Closed roads have no ends, so they always add two arms.
                bool atEnd = !road.Closed && (near.station <= Snap || near.station >= length - Snap);
                if (meeting == 0)
                {
                    // The grip direction follows the first road: into it from an end, else along it.
                    var ahead = Project(road, Math.Min(length, near.station + Snap + 1));
                    // Stepping the snap distance plus one unit past the junction points the grip
                    // clear of the snapped area; Project clamps these stations to the line.
                    var behind = Project(road, Math.Max(0, near.station - Snap - 1));
                    (dx, dy) = near.station >= length - Snap && atEnd ? (behind.x - x, behind.y - y) : (ahead.x - x, ahead.y - y);
                }
                meeting++;
                arms += atEnd ? 1 : 2;
                // The blend limit is half the shortest road meeting here, not half the nearby part
                // of that road.
                approach = Math.Min(approach, length / 2);
                zMin = Math.Min(zMin, near.z);
                zMax = Math.Max(zMax, near.z);
                zSum += near.z;
            }
            // A single road, or roads too far apart in height to meet at grade, make no crossing.
            if (meeting < 2 || zMax - zMin > MaxAtGradeElevationDifference.CurrentValue) continue;
            // Z is the mean of the centreline heights of the roads meeting here. An override's
            // Elevation is measured against this value.
            junctions.Add(new CorridorJunction
            {
                Id = JunctionId(x, y),
                X = x, Y = y, Z = zSum / meeting,
                DirectionX = dx,
                DirectionY = dy,
                ArmCount = arms,
                TransitionLength = approach
            });
        }
        // Places closer than a centimetre can round to the same id; only the first of them is
        // kept.
        return junctions.GroupBy(j => j.Id).Select(g => g.First()).ToList();
    }

    private static ulong JunctionId(double x, double y)
    {
        // FNV-1a over the position rounded to centimetres.
        ulong hash = 14695981039346656037;
        // Example: x = 12.3456 gives 1234.56, rounded to 1235. Each long is hashed through its
        // eight bytes in the platform's byte order.
        foreach (long v in new[] { (long)Math.Round(x * 100), (long)Math.Round(y * 100) })
            foreach (byte b in BitConverter.GetBytes(v))
                hash = (hash ^ b) * 1099511628211;
        return hash;
    }

    private static double[] Stations(CorridorCurveData curve)
    {
        int n = curve.PointCount;
        // A closed curve adds a segment from the last point back to the first, so its array has n
        // + 1 stations, against n for an open one.
        int segments = n < 2 ? 0 : curve.Closed ? n : n - 1;
        var stations = new double[segments + 1];
        for (int i = 0; i < segments; i++)
        {
            int j = (i + 1) % n;
            // Stations are plan lengths: z is ignored. Example: (0,0), (3,4), (3,10) open gives 0,
            // 5, 11.
            stations[i + 1] = stations[i] + Math.Sqrt(Sq(curve.Points[3 * j] - curve.Points[3 * i]) + Sq(curve.Points[3 * j + 1] - curve.Points[3 * i + 1]));
        }
        return stations;
    }

    private static double Sq(double v) => v * v;

    /// <summary>Nearest centreline point in plan: distance, station, height and side (+1 left).</summary>
    private static (double distance, double station, double z, double side) Nearest(CorridorCurveData curve, double x, double y)
    {
        var stations = Stations(curve);
        var best = (distance: double.PositiveInfinity, station: 0.0, z: 0.0, side: 1.0);
        int n = curve.PointCount;
        var p = curve.Points;
        // With no points the loop below never runs, so the distance stays infinite and the curve
        // never falls within the snap distance.
        if (n == 1) return (Math.Sqrt(Sq(x - p[0]) + Sq(y - p[1])), 0, p[2], 1);
        for (int i = 0; i + 1 < stations.Length; i++)
        {
            int j = (i + 1) % n;
            double dx = p[3 * j] - p[3 * i], dy = p[3 * j + 1] - p[3 * i + 1];
            double lengthSq = dx * dx + dy * dy;
            // t is the projection onto the segment clamped to [0,1], so points beyond an end
            // measure to that end point.
            double t = lengthSq > 0 ? Math.Clamp(((x - p[3 * i]) * dx + (y - p[3 * i + 1]) * dy) / lengthSq, 0, 1) : 0;
            double px = p[3 * i] + dx * t, py = p[3 * i + 1] + dy * t;
            double d = Math.Sqrt(Sq(x - px) + Sq(y - py));
            // Only a strictly shorter distance replaces the best, so at equal distances the
            // earlier segment wins.
            if (d >= best.distance) continue;
            // The sign of the plan cross product of the segment direction and the point's offset:
            // +1 when the point is on the left, or on the line.
            double side = dx * (y - p[3 * i + 1]) - dy * (x - p[3 * i]) >= 0 ? 1 : -1;
            // The station and height are interpolated linearly by t along the same segment.
            best = (d, stations[i] + (stations[i + 1] - stations[i]) * t, p[3 * i + 2] + (p[3 * j + 2] - p[3 * i + 2]) * t, side);
        }
        return best;
    }

    private static IEnumerable<(double x, double y)> Crossings(CorridorCurveData a, CorridorCurveData b)
    {
        int na = a.PointCount, nb = b.PointCount;
        int sa = na < 2 ? 0 : a.Closed ? na : na - 1, sb = nb < 2 ? 0 : b.Closed ? nb : nb - 1;
        var p = a.Points;
        var q = b.Points;
        for (int i = 0; i < sa; i++)
        {
            int i2 = (i + 1) % na;
            for (int k = 0; k < sb; k++)
            {
                int k2 = (k + 1) % nb;
                double rx = p[3 * i2] - p[3 * i], ry = p[3 * i2 + 1] - p[3 * i + 1];
                double sx = q[3 * k2] - q[3 * k], sy = q[3 * k2 + 1] - q[3 * k + 1];
                double denominator = rx * sy - ry * sx;
                // Parallel segments, including collinear overlaps, yield no crossing.
                if (Math.Abs(denominator) < 1e-12) continue;
                double qpx = q[3 * k] - p[3 * i], qpy = q[3 * k + 1] - p[3 * i + 1];
                // t and u are the fractions along a's and b's segments, from 2D cross products.
                // The returned point is taken on a.
                double t = (qpx * sy - qpy * sx) / denominator, u = (qpx * ry - qpy * rx) / denominator;
                // Strictly inside both segments; touching ends are handled as junction ends.
                if (t <= 1e-9 || t >= 1 - 1e-9 || u <= 1e-9 || u >= 1 - 1e-9) continue;
                yield return (p[3 * i] + rx * t, p[3 * i + 1] + ry * t);
            }
        }
    }

    /// <summary>Road surface height at a plan position of a road, with crossing grade blends.</summary>
    private double RoadHeight(CorridorCurveData curve, (double distance, double station, double z, double side) near, CorridorSectionData section,
        IReadOnlyList<CorridorJunction> junctions)
    {
        // Crossfall falls away from the centreline on both sides whatever its sign. Example: z
        // 100, offset 0.2, crossfall 0.02, distance 3 gives 100 + 0.2 - 0.06 = 100.14.
        double z = near.z + section.ElevationOffset - Math.Abs(section.Crossfall) * near.distance;
        // The blend distance is measured from the centreline point next to the vertex, so points
        // across the road get the same shift.
        var (px, py) = Project(curve, near.station);
        foreach (var junction in junctions)
        {
            var edit = GetIntersectionOverride(junction.Id);
            if (edit?.Elevation is not double elevation) continue;
            // The override's length comes first, then the two-arm transition length, then the
            // network's grade blend.
            double blend = edit.BlendLength ?? (junction.IsTransition ? junction.TransitionLength : JunctionBlend.CurrentValue);
            double d = Math.Sqrt(Sq(junction.X - px) + Sq(junction.Y - py));
            // The shift fades linearly to 0 at the blend length. Example: elevation 102, junction
            // Z 100, blend 10, d 4 gives +2 × 0.6 = +1.2. Shifts from several junctions add up.
            if (blend > 0 && d < blend) z += (elevation - junction.Z) * (1 - d / blend);
            else if (d < 1e-9) z += elevation - junction.Z;
        }
        return z;
    }

    private static (double x, double y) Project(CorridorCurveData curve, double station)
    {
        var stations = Stations(curve);
        int n = curve.PointCount;
        var p = curve.Points;
        for (int i = 0; i + 1 < stations.Length; i++)
        {
            // A segment is skipped while the station lies past its end, except for the last one,
            // so stations beyond the end land on the final segment.
            if (station > stations[i + 1] && i + 2 < stations.Length) continue;
            int j = (i + 1) % n;
            double length = stations[i + 1] - stations[i];
            // Clamping t holds stations below 0 or past the length at the line's ends; a closed
            // line's last segment ends at the first point.
            double t = length > 0 ? Math.Clamp((station - stations[i]) / length, 0, 1) : 0;
            return (p[3 * i] + (p[3 * j] - p[3 * i]) * t, p[3 * i + 1] + (p[3 * j + 1] - p[3 * i + 1]) * t);
        }
        // Reached only when there is no segment: one point gives that point, and no points give
        // the origin.
        return n > 0 ? (p[0], p[1]) : (0, 0);
    }

    protected override IStackDataState OnExecute(IStackDataState input)
    {
        // Unchanged input is passed on when the state is not a mesh or no road has two points, and
        // no statistics are updated.
        if (input is not MeshDataState state || !Curves.Any(c => c.PointCount >= 2)) return input;
        var watch = Stopwatch.StartNew();
        LastError = string.Empty;
        try
        {
            // Edits go to a duplicate and to managed copies of its native vertex and index
            // buffers.
            var mesh = state.CoreMesh.Duplicate();
            var positions = new float[mesh.VertexCount * 3];
            var indices = new int[mesh.TriangleCount * 3];
            if (positions.Length > 0) Marshal.Copy(mesh.VertexPointer, positions, 0, positions.Length);
            if (indices.Length > 0) Marshal.Copy(mesh.TriangleIndexPointer, indices, 0, indices.Length);
            // The ungraded heights are kept so that cut and fill can be told apart after grading.
            var original = (float[])positions.Clone();
            var onRoad = new bool[positions.Length / 3];
            // Found anew here, since a restored network has no crossings until they are refreshed.
            var junctions = Discover();
            // Horizontal run per unit of height, the cotangent of the slope angle: 45° gives 1 and
            // 33° gives about 1.54.
            double cutRun = 1 / Math.Tan(CutSlopeAngle.CurrentValue * Math.PI / 180);
            double fillRun = 1 / Math.Tan(FillSlopeAngle.CurrentValue * Math.PI / 180);
            for (int v = 0; v < onRoad.Length; v++)
            {
                double x = positions[3 * v], y = positions[3 * v + 1], ground = positions[3 * v + 2];
                double? graded = null;
                double gradedChange = 0;
                foreach (var curve in Curves.Where(c => c.PointCount >= 2))
                {
                    var near = Nearest(curve, x, y);
                    var section = curve.CrossSectionAt(near.station, Width.CurrentValue);
                    // The left or right half-width is chosen by the side that Nearest returns.
                    double half = near.side > 0 ? section.LeftWidth : section.RightWidth;
                    double road = RoadHeight(curve, near, section, junctions);
                    double z;
                    if (near.distance <= half)
                    {
                        z = road;
                        onRoad[v] = true;
                    }
                    else
                    {
                        // Beside the road the slope climbs (cut) or falls (fill) away from the
                        // edge until it meets the ground.
                        double outside = near.distance - half;
                        // Ground above the road takes the cut slope, and ground below it the fill
                        // slope.
                        double rise = ground - road;
                        double run = rise > 0 ? cutRun : fillRun;
                        // Once the slope would already have reached the ground, this road leaves
                        // the vertex alone. Ground level with the road (rise 0) is always left.
                        if (outside >= Math.Abs(rise) * run) continue;
                        // Example: road 100, ground 103, half-width 3, distance 5 gives outside 2,
                        // cut run 1, limit 3, so z = 102.
                        z = road + Math.Sign(rise) * outside / run;
                    }
                    // Where roads overlap, the larger change of the ground wins.
                    if (graded == null || Math.Abs(z - ground) > Math.Abs(gradedChange) || onRoad[v] && near.distance <= half)
                    {
                        // This road's own surface always replaces an earlier choice, so where
                        // surfaces overlap the later road wins. Otherwise the larger change from
                        // the ground wins.
                        graded = z;
                        gradedChange = z - ground;
                    }
                }
                // Vertices that no road or slope reaches keep their height.
                if (graded is double value) positions[3 * v + 2] = (float)value;
            }
            double roadArea = 0, cut = 0, fill = 0;
            for (int t = 0; t + 2 < indices.Length; t += 3)
            {
                int a = indices[t], b = indices[t + 1], c = indices[t + 2];
                // Plan area, half the absolute 2D cross product. Only heights change, so x and y
                // are the original ones.
                double area = Math.Abs((positions[3 * b] - positions[3 * a]) * (positions[3 * c + 1] - positions[3 * a + 1])
                    - (positions[3 * c] - positions[3 * a]) * (positions[3 * b + 1] - positions[3 * a + 1])) / 2;
                // A triangle counts as road only when all three of its corners lie on a road
                // surface.
                if (onRoad[a] && onRoad[b] && onRoad[c]) { roadArea += area; continue; }
                double change = 0;
                // The sign of the summed height change decides the class: a net drop is cut and a
                // net rise is fill. Changes within ±1e-9 count as neither.
                foreach (int v in new[] { a, b, c }) change += positions[3 * v + 2] - original[3 * v + 2];
                if (change < -1e-9) cut += area;
                else if (change > 1e-9) fill += area;
            }
            // The array is pinned so that its address stays fixed while the mesh reads the new
            // positions; the handle is freed even if the update throws.
            var handle = GCHandle.Alloc(positions, GCHandleType.Pinned);
            try { mesh.UpdateVertices(handle.AddrOfPinnedObject()); }
            finally { handle.Free(); }
            LastRoadArea = roadArea;
            LastCutArea = cut;
            LastFillArea = fill;
            return new MeshDataState(mesh);
        }
        catch (Exception ex)
        {
            // On failure the input passes through, and the area statistics keep their previous
            // values.
            LastError = ex.Message;
            return input;
        }
        finally
        {
            // The time is recorded on success and on failure alike.
            LastMilliseconds = watch.Elapsed.TotalMilliseconds;
        }
    }
}
