namespace syrarix.Core.GIS;

/// <summary>
/// Smallest-area rectangle around a footprint, aligned to one of its edges: centre, the unit
/// axis along the long side, and the long (Length) and short (Width) side lengths.
/// </summary>
public readonly struct FootprintBox
{
    public double CenterX { get; }
    public double CenterY { get; }
    public double AxisX { get; }
    public double AxisY { get; }
    public double Length { get; }
    public double Width { get; }

    private FootprintBox(double centerX, double centerY, double axisX, double axisY, double length, double width)
    {
        CenterX = centerX; CenterY = centerY; AxisX = axisX; AxisY = axisY; Length = length; Width = width;
    }

    public static FootprintBox Of(IReadOnlyList<(double X, double Y)> points)
    {
        if (points == null || points.Count == 0) return new FootprintBox(0, 0, 1, 0, 0, 0);
        FootprintBox best = default;
        double bestArea = double.PositiveInfinity;
        for (int i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            double dx = b.X - a.X, dy = b.Y - a.Y, length = Math.Sqrt(dx * dx + dy * dy);
            if (length < 1e-12 && points.Count > 1) continue;
            double ux = length < 1e-12 ? 1 : dx / length, uy = length < 1e-12 ? 0 : dy / length;
            double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
            foreach (var p in points)
            {
                double u = p.X * ux + p.Y * uy, v = -p.X * uy + p.Y * ux;
                minU = Math.Min(minU, u); maxU = Math.Max(maxU, u);
                minV = Math.Min(minV, v); maxV = Math.Max(maxV, v);
            }
            double extentU = maxU - minU, extentV = maxV - minV, area = extentU * extentV;
            if (area >= bestArea) continue;
            bestArea = area;
            double cu = (minU + maxU) / 2, cv = (minV + maxV) / 2;
            double cx = cu * ux - cv * uy, cy = cu * uy + cv * ux;
            best = extentU >= extentV
                ? new FootprintBox(cx, cy, ux, uy, extentU, extentV)
                : new FootprintBox(cx, cy, -uy, ux, extentV, extentU);
        }
        return best;
    }
}
