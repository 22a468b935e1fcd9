using System.Text.Json.Serialization;

namespace syrarix.Core.ModifierStack.Geometry;

/// <summary>How a cross-section blends into the next one along the centreline.</summary>
public enum CorridorSectionTransition
{
    Linear,
    Smooth
}

/// <summary>
/// Cross-section of a road at a station (distance along its centreline).
/// </summary>
public sealed class CorridorSectionData
{
    public double Station { get; set; }
    public double LeftWidth { get; set; }
    public double RightWidth { get; set; }
    /// <summary>Cross slope as a ratio (0.02 is 2 %), falling from the centreline outward.</summary>
    public double Crossfall { get; set; }
    public double ElevationOffset { get; set; }
    public CorridorSectionTransition TransitionToNext { get; set; }

    public CorridorSectionData Clone() => (CorridorSectionData)MemberwiseClone();
}

/// <summary>
/// One road of a corridor network: its sampled centreline and its own attributes. Null width
/// and corner radius inherit the network's values.
/// </summary>
public sealed class CorridorCurveData
{
    public Guid CurveId { get; set; }
    /// <summary>Road this centreline belongs to; a copied curve gets its own.</summary>
    public Guid RoadId { get; set; }
    public string? Name { get; set; }
    public double? Width { get; set; }
    public double? CornerRadius { get; set; }
    public double BendRadius { get; set; }
    public double Crossfall { get; set; }
    public List<CorridorSectionData> Sections { get; set; } = new();
    /// <summary>Centreline samples as x,y,z triples.</summary>
    public double[] Points { get; set; } = Array.Empty<double>();
    public bool Closed { get; set; }

    public CorridorCurveData Clone()
    {
        var copy = (CorridorCurveData)MemberwiseClone();
        copy.Sections = Sections.Select(s => s.Clone()).ToList();
        copy.Points = (double[])Points.Clone();
        return copy;
    }

    /// <summary>Takes the other road's editable attributes; the centreline and ids stay.</summary>
    public void CopyAttributesFrom(CorridorCurveData other)
    {
        Name = other.Name;
        Width = other.Width;
        CornerRadius = other.CornerRadius;
        BendRadius = other.BendRadius;
        Crossfall = other.Crossfall;
        Sections = other.Sections.Select(s => s.Clone()).ToList();
    }

    /// <summary>
    /// Cross-section at a station, interpolated between the sections around it; with no
    /// sections, half the road width (or the network's) on each side.
    /// </summary>
    public CorridorSectionData CrossSectionAt(double station, double defaultWidth)
    {
        var ordered = Sections.OrderBy(s => s.Station).ToList();
        if (ordered.Count == 0)
        {
            double half = (Width ?? defaultWidth) / 2;
            return new CorridorSectionData { Station = station, LeftWidth = half, RightWidth = half, Crossfall = Crossfall };
        }
        if (station <= ordered[0].Station) return With(ordered[0].Clone(), station);
        if (station >= ordered[^1].Station) return With(ordered[^1].Clone(), station);
        int next = ordered.FindIndex(s => s.Station > station);
        var a = ordered[next - 1];
        var b = ordered[next];
        double t = (station - a.Station) / (b.Station - a.Station);
        if (a.TransitionToNext == CorridorSectionTransition.Smooth) t = t * t * (3 - 2 * t);
        return new CorridorSectionData
        {
            Station = station,
            LeftWidth = a.LeftWidth + (b.LeftWidth - a.LeftWidth) * t,
            RightWidth = a.RightWidth + (b.RightWidth - a.RightWidth) * t,
            Crossfall = a.Crossfall + (b.Crossfall - a.Crossfall) * t,
            ElevationOffset = a.ElevationOffset + (b.ElevationOffset - a.ElevationOffset) * t,
            TransitionToNext = a.TransitionToNext
        };
    }

    private static CorridorSectionData With(CorridorSectionData section, double station)
    {
        section.Station = station;
        return section;
    }

    [JsonIgnore]
    internal int PointCount => Points.Length / 3;
}

/// <summary>Edits of one discovered crossing; null values keep the computed ones.</summary>
public sealed class CorridorIntersectionData
{
    public ulong JunctionId { get; set; }
    public string? Name { get; set; }
    public double? CornerRadius { get; set; }
    public double? BlendLength { get; set; }
    public double? Elevation { get; set; }
}

/// <summary>
/// A place where road centrelines meet: two ends joined (a transition), an end on another road,
/// or two roads crossing.
/// </summary>
public sealed class CorridorJunction
{
    /// <summary>Derived from the rounded position, so it stays the same across rediscovery.</summary>
    public ulong Id { get; init; }
    public double X { get; init; }
    public double Y { get; init; }
    public double Z { get; init; }
    /// <summary>Plan direction of one approach, where the viewport puts the junction's grip.</summary>
    public double DirectionX { get; init; }
    public double DirectionY { get; init; }
    /// <summary>Number of road approaches meeting here.</summary>
    public int ArmCount { get; init; }
    /// <summary>Two road ends joined end to end, blending one cross-section into the other.</summary>
    public bool IsTransition => ArmCount == 2;
    /// <summary>Longest blend each approach allows: half of the shortest approach.</summary>
    public double TransitionLength { get; init; }
}
