/*
 * Marks terrain triangles with one land-cover class where their plan centroid falls inside the
 * layer's outlines under the even-odd rule. The outlines are the rings of tracked curves when any
 * exist, otherwise the outer and hole rings of the seeded polygons. OnExecute keeps the classes of
 * an incoming LandCoverMeshState whose class array matches the triangle count, so stacked layers
 * overwrite one another in order. Otherwise it starts from default classes. Area applies the same
 * nesting rule to ring areas.
 */
using System.Text.Json.Serialization;
using syrarix.Core.GIS.LandCover;
using syrarix.Data.LandCover;

namespace syrarix.Core.ModifierStack.Geometry;

/// <summary>
/// Modifier that assigns its land-cover class to the terrain triangles inside its outlines.
/// The outlines are the rings of tracked document curves when there are any, else the
/// polygons it was seeded with. Rings and polygons are read even-odd, so a ring inside another
/// is a hole.
/// </summary>
public sealed class LandCoverLayerModifier : ModifierBase
{
    /// <summary>
    /// Flat x,y pairs per curve, in model units, keyed by the curve's object id.
    /// </summary>
    private Dictionary<Guid, float[]> _rings = new();

    public LandCoverLayerModifier()
    {
        Name = "Land cover";
    }

    public LandCoverClass Class { get; set; } = LandCoverClass.Ground;
    public string MaterialName { get; set; } = string.Empty;
    /// <summary>Cell size, in model units, the outlines were compiled at.</summary>
    public double CellSize { get; set; }
    public List<LandCoverPolygonData> Polygons { get; set; } = new();

    /// <summary>Ring of each tracked curve, keyed by the curve's object id.</summary>
    public Dictionary<Guid, float[]> CurveRings
    {
        get => _rings;
        // A null assignment becomes an empty dictionary, so HasCurves and Rings never see null.
        set => _rings = value ?? new();
    }

    [JsonIgnore] public IReadOnlyList<Guid> CurveObjectIds => _rings.Keys.ToList();
    [JsonIgnore] public int CurveCount => _rings.Count;
    [JsonIgnore] public bool HasCurves => _rings.Count > 0;
    [JsonIgnore] public int PolygonCount => Polygons.Count;

    /// <summary>Covered area in model units squared.</summary>
    [JsonIgnore]
    public double Area
    {
        get
        {
            var rings = Rings();
            double area = 0;
            for (int i = 0; i < rings.Count; i++)
            {
                // A ring inside an odd number of others is a hole.
                int depth = rings.Where((r, j) => j != i && rings[i].Length >= 2 && Contains(r, rings[i][0], rings[i][1])).Count();
                area += (depth % 2 == 0 ? 1 : -1) * Math.Abs(SignedArea(rings[i]));
            }
            return area;
        }
    }

    /// <summary>
    /// The layer's polygons are copied into a new list, but the polygon objects themselves are
    /// shared.
    /// </summary>
    public static LandCoverLayerModifier FromLayer(LandCoverLayer layer, double cellSize) => new()
    {
        Name = LandCoverTaxonomy.GetName(layer.Class),
        Class = layer.Class,
        MaterialName = layer.Name,
        CellSize = cellSize,
        Polygons = layer.Polygons.ToList()
    };

    public void SetRings(IEnumerable<KeyValuePair<Guid, float[]>> rings)
    {
        // Replaces every tracked ring; curves that are not listed are dropped.
        _rings = rings.ToDictionary(p => p.Key, p => p.Value);
        MarkDirty();
    }

    public void SetRing(Guid curveId, float[] xy)
    {
        _rings[curveId] = xy;
        MarkDirty();
    }

    public void RemoveCurve(Guid curveId)
    {
        if (_rings.Remove(curveId)) MarkDirty();
    }

    public void ClearCurves()
    {
        _rings.Clear();
        MarkDirty();
    }

    /// <summary>
    /// At least six floats, three vertices, make a ring. Once any curve is tracked, the seeded
    /// polygons are ignored entirely.
    /// </summary>
    private List<float[]> Rings() => HasCurves
        ? _rings.Values.Where(r => r != null && r.Length >= 6).ToList()
        : Polygons.SelectMany(p => p.Holes.Prepend(p.Outer)).Where(r => r != null && r.Length >= 6).ToList();

    protected override IStackDataState OnExecute(IStackDataState input)
    {
        if (input is not MeshDataState state) return input;
        var rings = Rings();
        var mesh = state.CoreMesh.Duplicate();
        int triangles = mesh.TriangleCount;
        // The incoming classes are cloned, so the earlier state's array is left unchanged.
        var classes = input is LandCoverMeshState classified && classified.TriangleClasses.Length == triangles
            ? (LandCoverClass[])classified.TriangleClasses.Clone()
            : new LandCoverClass[triangles];
        if (rings.Count > 0 && triangles > 0)
        {
            var positions = new float[mesh.VertexCount * 3];
            var indices = new int[triangles * 3];
            System.Runtime.InteropServices.Marshal.Copy(mesh.VertexPointer, positions, 0, positions.Length);
            System.Runtime.InteropServices.Marshal.Copy(mesh.TriangleIndexPointer, indices, 0, indices.Length);
            for (int t = 0; t < triangles; t++)
            {
                int a = indices[3 * t], b = indices[3 * t + 1], c = indices[3 * t + 2];
                double x = (positions[3 * a] + positions[3 * b] + positions[3 * c]) / 3.0;
                double y = (positions[3 * a + 1] + positions[3 * b + 1] + positions[3 * c + 1]) / 3.0;
                // An odd number of enclosing rings means the centroid is inside. Triangles outside
                // keep whatever class they already had.
                if (rings.Count(r => Contains(r, x, y)) % 2 == 1) classes[t] = Class;
            }
        }
        return new LandCoverMeshState(mesh, classes);
    }

    private static bool Contains(float[] ring, double x, double y)
    {
        bool inside = false;
        int n = ring.Length / 2;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            double xi = ring[2 * i], yi = ring[2 * i + 1], xj = ring[2 * j], yj = ring[2 * j + 1];
            // Crossing test on a ray toward +x. The half-open y test counts a vertex on the ray
            // once, and division by yj - yi happens only when the two y values differ.
            if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside;
    }

    private static double SignedArea(float[] ring)
    {
        double sum = 0;
        // Shoelace sum. Its sign follows the winding, so callers take the absolute value; an odd
        // trailing float is ignored.
        int n = ring.Length / 2;
        for (int i = 0, j = n - 1; i < n; j = i++)
            sum += (double)ring[2 * j] * ring[2 * i + 1] - (double)ring[2 * i] * ring[2 * j + 1];
        return sum / 2;
    }
}
