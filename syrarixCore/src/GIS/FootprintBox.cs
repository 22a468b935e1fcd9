namespace syrarix.Core.GIS;

/// <summary>
/// The smallest-area rectangle around a building footprint: its centre, the unit direction of its
/// long side (the axis a ridge follows) and its two side lengths.
/// </summary>
public readonly struct FootprintBox
{
    public double CenterX { get; init; }
    public double CenterY { get; init; }
    /// <summary>Unit direction of the long side.</summary>
    public double AxisX { get; init; }
    public double AxisY { get; init; }
    public double Length { get; init; }
    /// <summary>The short side.</summary>
    public double Width { get; init; }

    /// <summary>
    /// Tries each footprint edge direction as the box axis and keeps the one of least area.
    /// Fewer than two distinct points give an empty box along x.
    /// </summary>
    public static FootprintBox Of(IReadOnlyList<(double X, double Y)> points)
    {
        var best = new FootprintBox { AxisX = 1, AxisY = 0 };
        if (points == null || points.Count < 2) return best;
        double bestArea = double.MaxValue;
        for (int i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-12) continue;
            double ux = dx / len, uy = dy / len;
            double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
            foreach (var p in points)
            {
                double u = p.X * ux + p.Y * uy, v = -p.X * uy + p.Y * ux;
                minU = Math.Min(minU, u); maxU = Math.Max(maxU, u);
                minV = Math.Min(minV, v); maxV = Math.Max(maxV, v);
            }
            double area = (maxU - minU) * (maxV - minV);
            if (area >= bestArea) continue;
            bestArea = area;
            double cu = (minU + maxU) / 2, cv = (minV + maxV) / 2;
            double su = maxU - minU, sv = maxV - minV;
            bool uLong = su >= sv;
            best = new FootprintBox
            {
                CenterX = cu * ux - cv * uy,
                CenterY = cu * uy + cv * ux,
                AxisX = uLong ? ux : -uy,
                AxisY = uLong ? uy : ux,
                Length = Math.Max(su, sv),
                Width = Math.Min(su, sv),
            };
        }
        return best;
    }
}
