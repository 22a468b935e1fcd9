/*
 * Immutable settings for terrain contour lines and their labels. Validated returns a copy with the
 * four numeric fields forced into fixed ranges, using each field's default when a value is NaN or
 * infinite.
 */
using System;
using System.Drawing;

namespace syrarix.Data;

public sealed record TerrainContourStyle
{
    public bool Visible { get; init; } = false;
    public double Interval { get; init; } = 1.0;
    public double Thickness { get; init; } = 1.0;
    public int ColorArgb { get; init; } = Color.White.ToArgb();
    public bool Labels { get; init; } = false;
    public double LabelSpacing { get; init; } = 10.0;
    public double LabelSize { get; init; } = 0.2;

    public TerrainContourStyle Validated() =>
        this with
        {
            Interval = Clamp(Interval, 0.05, 5.0, 1.0),
            Thickness = Clamp(Thickness, 0.1, 3.0, 1.0),
            LabelSpacing = Clamp(LabelSpacing, 1.0, 20.0, 10.0),
            LabelSize = Clamp(LabelSize, 0.1, 0.5, 0.2)
        };

    /// <summary>
    /// For example, an Interval of 12 becomes 5.0, 0.01 becomes 0.05, and NaN becomes 1.0.
    /// </summary>
    private static double Clamp(double value, double min, double max, double fallback)
    {
        return double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
    }
}
