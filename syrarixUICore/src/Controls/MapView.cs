/*
 * Declares plain data and layout types for map pins, printed report charts and wind rose plots;
 * they hold values only and do no drawing themselves.
 */
using SkiaSharp;
using syrarix.Data;

namespace syrarix.UI.Core.Controls;

public class MapPin
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public MapPinShape Shape { get; set; }
    public SKColor Color { get; set; } = SKColors.Red;
    public float Size { get; set; } = 6f;
    public string? Label { get; set; }
    public string? BadgeText { get; set; }
    public string? ReportMetricLine1 { get; set; }
    public string? ReportMetricLine2 { get; set; }
}

public sealed class ReportChartStyle
{
    public const float LabelScale = 3.6f;
    public const float AxisTextSize = 36f;
    public const float LegendBarHeight = 12.959999f;
    public const float LegendLabelGap = 36f;
    public const float LegendReserved = 114.6f;
    public const float LabelMargin = 93.6f;

    public static SKColor AxisColor => SKColors.Black.WithAlpha(150);
    public static SKColor LegendColor => SKColors.Black.WithAlpha(180);

    public SKTypeface Typeface { get; init; } = null!;

    /// <summary>
    /// Leaves LegendReserved units free below the plot for the legend bar and its labels.
    /// </summary>
    public static SKRect PlotBounds(SKRect content)
        => new(content.Left, content.Top, content.Right, content.Bottom - LegendReserved);

    /// <summary>
    /// The legend bar spans 86% of the content width, centred, and starts 38 units below the plot's
    /// bottom; for example, content 1000 wide gives an 860-wide bar starting 70 in from the
    /// content's left edge.
    /// </summary>
    public static SKRect LegendBounds(SKRect content)
    {
        float width = content.Width * 0.86f;
        float labelBase = PlotBounds(content).Bottom + 20f + 18f;
        return SKRect.Create(content.MidX - width / 2f, labelBase, width, LegendBarHeight);
    }
}

public sealed class WindRosePlot
{
    /// <summary>Hours below this speed (m/s) are calm and belong to no sector.</summary>
    public const float CalmSpeedFloor = 0.5f;
    /// <summary>Frequencies at or below this are treated as empty bins.</summary>
    public const float ZeroFrequencyEpsilon = 1e-6f;

    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public float CalmFrequency { get; set; }
    public int TotalHours { get; set; }
    public WindRosePlotSector[] Sectors { get; set; } = Array.Empty<WindRosePlotSector>();
}

public sealed class WindRosePlotSector
{
    public float DirectionCenter { get; set; }
    /// <summary>
    /// Recomputed by summing every bin on each read, so it always follows BinFrequencies and is 0
    /// for an empty array.
    /// </summary>
    public float TotalFrequency => BinFrequencies.Sum();
    public float[] BinFrequencies { get; set; } = Array.Empty<float>();
}
