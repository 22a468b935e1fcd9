namespace syrarix.Core.Geometry;

/// <summary>
/// Spaces the dabs of a stroke evenly: each raw cursor dab yields the dabs that fit between the
/// last emitted centre and the new one, so fast cursor moves leave no gaps.
/// </summary>
public sealed class SculptStrokeSampler
{
    private readonly double _spacing;
    private SculptPoint? _last;

    public SculptStrokeSampler(double spacing)
    {
        _spacing = spacing > 0 ? spacing : 1e-6;
    }

    public IEnumerable<SculptDab> Add(SculptDab raw)
    {
        var result = new List<SculptDab>();
        if (_last is not SculptPoint last)
        {
            _last = raw.Centre;
            result.Add(raw);
            return result;
        }
        var delta = raw.Centre - last;
        double length = Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y + delta.Z * delta.Z);
        int steps = (int)Math.Floor(length / _spacing);
        for (int i = 1; i <= steps; i++)
        {
            var dab = raw;
            dab.Centre = last + delta * (i * _spacing / length);
            result.Add(dab);
            _last = dab.Centre;
        }
        return result;
    }

    /// <summary>Forgets the last centre, so the next dab starts a new run.</summary>
    public void Break() => _last = null;
}
