/*
 * Draws a grid of wind roses with SkiaSharp, one per plot, where each direction sector stacks its
 * speed-bin frequencies outward from a central calm disk. SetData stores the plots and an optional
 * reference set, and Measure sizes the control from the column count, row count and
 * PlotCellHeight. Draw repeats that layout, builds one ring scale from the reference plots or else
 * the drawn plots, and then draws every plot, the shared legend and the tooltip. OnMouseMove runs
 * the same layout again in GetHoverAt to map the pointer to a calm disk or a sector bin. It stores
 * the result in _hover, which both the per-rose highlight and the tooltip read. Property setters
 * and data changes call MarkDirty, and a finished Draw clears IsDirty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using syrarix.UI.Core.Common;
using SkiaSharp;

namespace syrarix.UI.Core.Controls;

/// <summary>
/// Draws one wind-speed rose per aggregation group using pre-binned frequency data.
/// Grouped plots share one frequency scale so strengths remain comparable.
/// </summary>
public sealed class WindRoseChart : Control
{
    /// <summary>
    /// GetColumnCount fits floor((width + PlotGap) / (MinPlotWidth + PlotGap)) columns, so each
    /// extra column needs 192 more units of width.
    /// </summary>
    private const float MinPlotWidth = 180f;
    private const float DefaultPlotCellHeight = 210f;
    private const float PlotGap = 12f;
    /// <summary>
    /// The calm disk radius is this fraction of the rose radius; a rose radius of 80 gives 10.4
    /// before pixel snapping.
    /// </summary>
    private const float CalmInnerRadiusRatio = 0.13f;
    /// <summary>
    /// Lets the largest sector total overshoot the last ring by up to this amount without adding
    /// another ring. GetFrequencyScale also caps it at 40% of the ring step.
    /// </summary>
    private const float FrequencyScaleOvershootTolerance = 0.02f;
    /// <summary>
    /// The rose is rendered off-screen at this multiple of the canvas scale and drawn back with
    /// linear filtering.
    /// </summary>
    private const float RoseSupersample = 2f;
    /// <summary>
    /// Used only to convert WindRosePlot.CalmSpeedFloor for the imperial calm label.
    /// </summary>
    private const float MetersPerSecondToMilesPerHour = 2.23693629f;

    private static readonly string[] SpeedBinMetricLegendLabels = ["0.5–2", "2–4", "4–6", "6–8", ">8"];
    /// <summary>
    /// Indexed by speed bin, and its Length bounds FormatSpeedBinLabel. In metric mode, entry 0 is
    /// replaced by a label built from CalmSpeedFloor.
    /// </summary>
    private static readonly string[] SpeedBinMetricTooltipLabels = ["0.5–2 m/s", "2–4 m/s", "4–6 m/s", "6–8 m/s", ">8 m/s"];
    private static readonly string[] SpeedBinImperialLegendLabels = ["1–5", "5–9", "9–13", "13–18", ">18"];
    private static readonly string[] SpeedBinImperialTooltipLabels = ["1–5 mph", "5–9 mph", "9–13 mph", "13–18 mph", ">18 mph"];
    /// <summary>
    /// Five fills, one per speed bin, from light to dark. Their count limits how many bins are
    /// drawn, hit-tested and shown as legend segments.
    /// </summary>
    private static readonly SKColor[] SpeedBinColors =
    [
        SKColor.Parse("#B3E5FC"),
        SKColor.Parse("#64B5F6"),
        SKColor.Parse("#1E88E5"),
        SKColor.Parse("#1565C0"),
        SKColor.Parse("#0D47A1")
    ];

    /// <summary>
    /// Never null, because SetData turns a null array into an empty one and drops null entries.
    /// </summary>
    private WindRosePlot[] _plots = [];
    /// <summary>
    /// When set, only these plots decide the ring scale, so the drawn roses can share a scale with
    /// plots they do not show.
    /// </summary>
    private WindRosePlot[]? _scaleReferencePlots;
    /// <summary>
    /// Null unless the pointer is over the calm disk or a visible bin. DrawHoverOverlay and
    /// DrawHoverTooltip both read it.
    /// </summary>
    private HoverInfo? _hover;
    /// <summary>
    /// The tooltip anchor. It is updated only when the hovered target changes, or when the pointer
    /// moves over a target.
    /// </summary>
    private PointF _hoverPoint;
    private float _labelScale = 1f;
    private bool _useImperialUnits;

    public SKColor LabelColor { get; set; } = SKColors.Gray;
    public float PlotCellHeight { get; set; } = DefaultPlotCellHeight;
    public bool ShowPlotTitles { get; set; } = true;

    private float LegendHeight => 42f * _labelScale;
    private float TitleHeight => 26f * _labelScale;
    /// <summary>
    /// Report mode reserves no title band. Otherwise the band is 26 units, plus 14 when a subtitle
    /// is present, all times _labelScale; at scale 1 with a subtitle it is 40.
    /// </summary>
    private float GetTitleHeight(WindRosePlot plot) => ReportStyle == null ? TitleHeight + (string.IsNullOrWhiteSpace(plot.Subtitle) ? 0f : 14f * _labelScale) : 0f;
    private float RadiusInset => 17f * _labelScale;
    /// <summary>
    /// When non-null, fixed report sizes replace the scaled ones: a 93.6 radius inset, a 36-unit
    /// small font, a plot bottom taken from Bounds, and legend bounds from ReportChartStyle.
    /// </summary>
    public ReportChartStyle? ReportStyle { get; set; }
    public SKColor? ThemeTextColorOverride { get; set; }
    /// <summary>
    /// Can only lower the column count below what fits; GetColumnCount never raises it above the
    /// fitting count or the plot count.
    /// </summary>
    public int? PreferredColumnCount { get; set; }

    /// <summary>
    /// Every text size and most gaps and stroke widths scale with this value.
    /// </summary>
    public float LabelScale
    {
        get => _labelScale;
        set
        {
            // Values are clamped to [0.5, 8], and changes under 0.001 return early without marking
            // the control dirty.
            var clampedValue = Math.Clamp(value, 0.5f, 8f);
            if (Math.Abs(_labelScale - clampedValue) < 0.001f)
            {
                return;
            }

            _labelScale = clampedValue;
            MarkDirty();
        }
    }

    public float? SectorOutlineWidth { get; set; }
    public SKColor? SectorOutlineColor { get; set; }

    /// <summary>
    /// Changes only legend and tooltip labels; the bin frequencies and colors stay the same.
    /// </summary>
    public bool UseImperialUnits
    {
        get => _useImperialUnits;
        set
        {
            if (_useImperialUnits == value)
            {
                return;
            }

            _useImperialUnits = value;
            MarkDirty();
        }
    }

    /// <summary>
    /// The hover state is cleared because its plot, sector and bin indices may not match the new
    /// data.
    /// </summary>
    public void SetData(WindRosePlot[]? plots, WindRosePlot[]? scaleReferencePlots = null)
    {
        _plots = plots?.Where(plot => plot != null).ToArray() ?? [];
        _scaleReferencePlots = scaleReferencePlots;
        _hover = null;
        MarkDirty();
    }

    /// <summary>
    /// Returns the rose size by repeating Draw's column and cell math for a given total width,
    /// using the first plot's title height. With width 400, no padding, one plot without a subtitle
    /// and scale 1, it returns 150: plot width 400, height 210 - 26 = 184, radius 92 - 17 = 75.
    /// </summary>
    public float GetRoseDiameter(float width)
    {
        var contentWidth = Math.Max(0f, width - Padding.Left - Padding.Right);
        var columns = GetColumnCount(contentWidth, Math.Max(1, _plots.Length));
        var plotWidth = (contentWidth - Math.Max(0, columns - 1) * PlotGap) / columns;
        var plotHeight = PlotCellHeight - (_plots.Length == 0 ? TitleHeight : GetTitleHeight(_plots[0]));
        return Math.Max(0f, 2f * GetRoseRadius(plotWidth, plotHeight));
    }

    /// <summary>
    /// The radius is half the shorter side minus an inset that leaves room for the N/E/S/W letters
    /// outside the rose.
    /// </summary>
    private float GetRoseRadius(float plotWidth, float plotHeight) => Math.Min(plotWidth, plotHeight) * 0.5f - (ReportStyle == null ? RadiusInset : 93.6f);

    protected override bool HandlesSizeChanged => true;
    protected override bool HandlesMouseMove => true;

    protected override void OnSizeChanged(SizeF size) => MarkDirty();

    /// <summary>
    /// An infinite or non-positive width falls back to 520. For example, 4 plots at width 520 with
    /// no padding give 2 columns and 2 rows, so the height is 2*210 + 12 + 42 = 474.
    /// </summary>
    public override void Measure(SizeF availableSize)
    {
        if (!Visible)
        {
            DesiredSize = SizeF.Empty;
            return;
        }

        var width = float.IsInfinity(availableSize.Width) || availableSize.Width <= 0 ? 520f : availableSize.Width;
        // With no plots, one row is still reserved so the empty-state message has room.
        var count = Math.Max(1, _plots.Length);
        var contentWidth = width - Padding.Left - Padding.Right;
        var columns = GetColumnCount(contentWidth, count);
        var rows = (int)Math.Ceiling(count / (float)columns);
        var height = Padding.Top
            + rows * PlotCellHeight
            + Math.Max(0, rows - 1) * PlotGap
            + LegendHeight
            + Padding.Bottom;

        DesiredSize = new SizeF(width, height);
    }

    public override void Arrange(RectangleF finalRect)
    {
        if (!Visible)
        {
            return;
        }

        // Bounds feed every layout computation, so the control is marked dirty on each arrange.
        Bounds = finalRect;
        MarkDirty();
    }

    public override void Draw(SKCanvas canvas)
    {
        if (!Visible || Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            return;
        }

        var contentLeft = Padding.Left;
        var contentTop = Padding.Top;
        var contentWidth = Bounds.Width - Padding.Left - Padding.Right;
        var contentHeight = Bounds.Height - Padding.Top - Padding.Bottom;
        if (contentWidth <= 0 || contentHeight <= 0)
        {
            return;
        }

        // With no data, only the placeholder text is drawn; the legend and tooltip are skipped.
        if (_plots.Length == 0)
        {
            DrawEmptyState(canvas, new SKRect(contentLeft, contentTop, contentLeft + contentWidth, contentTop + contentHeight));
            IsDirty = false;
            return;
        }

        var columns = GetColumnCount(contentWidth, _plots.Length);
        var plotWidth = (contentWidth - Math.Max(0, columns - 1) * PlotGap) / columns;
        // The scale is computed once per frame so every rose uses the same ring values and outer
        // frequency.
        var scale = GetFrequencyScale(_scaleReferencePlots ?? _plots);

        for (var plotIndex = 0; plotIndex < _plots.Length; plotIndex++)
        {
            var row = plotIndex / columns;
            var column = plotIndex % columns;
            // In report mode, each cell reaches down to the content height minus 114.6 instead of
            // PlotCellHeight. GetHoverAt builds the same rectangle, so the two must change
            // together.
            var plotRect = new SKRect(
                contentLeft + column * (plotWidth + PlotGap),
                contentTop + row * (PlotCellHeight + PlotGap),
                contentLeft + column * (plotWidth + PlotGap) + plotWidth,
                contentTop + row * (PlotCellHeight + PlotGap) + (ReportStyle != null ? Bounds.Height - Padding.Top - Padding.Bottom - 114.6f : PlotCellHeight));
            DrawPlot(canvas, _plots[plotIndex], plotIndex, plotRect, scale);
        }

        // The legend is anchored to the bottom of Bounds, not placed after the last row.
        var legendTop = Bounds.Height - Padding.Bottom - LegendHeight + 5f * _labelScale;
        DrawLegend(canvas, new SKRect(contentLeft, legendTop, contentLeft + contentWidth, legendTop + LegendHeight));
        // The tooltip is drawn after all plots and the legend so it sits above them.
        DrawHoverTooltip(canvas);
        IsDirty = false;
    }

    protected override void OnMouseMove(MouseEvent e)
    {
        // Redraws when the hovered target changes, or when a target stays hovered but the pointer
        // moved more than half a unit, so the tooltip follows the pointer.
        var hoverInfo = GetHoverAt(e.Location);
        var pointerChanged = Math.Abs(_hoverPoint.X - e.Location.X) > 0.5f ||
                             Math.Abs(_hoverPoint.Y - e.Location.Y) > 0.5f;
        if (!HoverEquals(_hover, hoverInfo) || (hoverInfo.HasValue && pointerChanged))
        {
            _hover = hoverInfo;
            _hoverPoint = e.Location;
            MarkDirty();
        }
    }

    protected override void OnMouseLeave(MouseEvent e)
    {
        // Only redraws if something was hovered.
        if (!_hover.HasValue)
        {
            return;
        }

        _hover = null;
        MarkDirty();
    }

    /// <summary>
    /// Draws the title band, clipped 4 units in from each side, then places the rose in the rest of
    /// the cell. Roses whose radius is 8 or less are skipped. The supersampled tile is tried first,
    /// and direct drawing is the fallback.
    /// </summary>
    private void DrawPlot(SKCanvas canvas, WindRosePlot plot, int plotIndex, SKRect rect, FrequencyScale scale)
    {
        using var titleFont = CreateFont(StyleManager.GetPreset(LabelFont.Header2).Size * _labelScale, LabelFont.Header2);
        using var smallFont = CreateFont(ReportStyle != null ? 36f : 9f * _labelScale);
        using var textPaint = CreateThemeTextPaint(SKTextAlign.Center);
        var canvasScale = GetCanvasScale(canvas);

        if (ReportStyle == null)
        {
            canvas.Save();
            canvas.ClipRect(new SKRect(rect.Left + 4f, rect.Top, rect.Right - 4f, rect.Top + GetTitleHeight(plot)));
            if (ShowPlotTitles)
            {
                canvas.DrawText(plot.Title, rect.MidX, rect.Top + 15f * _labelScale, titleFont, textPaint);
            }

            if (!string.IsNullOrWhiteSpace(plot.Subtitle))
            {
                using var subtitleFont = CreateFont(10f * _labelScale);
                canvas.DrawText(plot.Subtitle, rect.MidX, rect.Top + 30f * _labelScale, subtitleFont, textPaint);
            }

            canvas.Restore();
        }
        var roseRect = new SKRect(rect.Left, rect.Top + GetTitleHeight(plot), rect.Right, rect.Bottom);
        var radius = GetRoseRadius(roseRect.Width, roseRect.Height);
        if (radius <= 8)
        {
            return;
        }

        // The center is snapped to the middle of a device pixel, and the radii to whole device
        // pixels, so thin rings and spokes render sharp.
        var center = SnapStrokePoint(new SKPoint(roseRect.MidX, roseRect.Top + roseRect.Height * 0.5f), canvasScale);
        radius = SnapToDevicePixel(radius, canvasScale);
        var innerRadius = SnapToDevicePixel(radius * CalmInnerRadiusRatio, canvasScale);
        if (TryDrawRoseSupersampled(canvas, plot, plotIndex, roseRect, center, radius, innerRadius, scale, smallFont, canvasScale))
        {
            return;
        }

        DrawRoseContent(canvas, plot, plotIndex, center, radius, innerRadius, scale, smallFont, canvasScale);
    }

    /// <summary>
    /// Renders the rose into a transparent tile at canvas scale times RoseSupersample, then draws
    /// the snapshot into plotRect. A 200x180 rect at canvas scale 1.5 gives a 600x540 tile. Returns
    /// false for a degenerate tile or a failed surface, so the caller draws directly.
    /// </summary>
    private bool TryDrawRoseSupersampled(SKCanvas canvas, WindRosePlot plot, int plotIndex, SKRect plotRect,
        SKPoint center, float radius, float innerRadius, FrequencyScale scale, SKFont labelFont, float canvasScale)
    {
        var renderScale = canvasScale * RoseSupersample;
        var tileWidth = Math.Max(1, (int)Math.Ceiling(plotRect.Width * renderScale));
        var tileHeight = Math.Max(1, (int)Math.Ceiling(plotRect.Height * renderScale));
        if (tileWidth <= 1 || tileHeight <= 1)
        {
            return false;
        }

        var info = new SKImageInfo(tileWidth, tileHeight, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var surface = SKSurface.Create(info);
        if (surface == null)
        {
            return false;
        }

        surface.Canvas.Clear(SKColors.Transparent);
        // Scaling the tile canvas keeps all rose drawing in logical units. The original
        // canvasScale is still passed on, so outline widths and gaps stay one outer device pixel
        // wide.
        surface.Canvas.Scale(renderScale, renderScale);
        surface.Canvas.ClipRect(new SKRect(0, 0, plotRect.Width, plotRect.Height));
        // Moves the center into tile coordinates, because the tile's origin is the rect's top-left
        // corner.
        var tileCenter = new SKPoint(center.X - plotRect.Left, center.Y - plotRect.Top);
        DrawRoseContent(surface.Canvas, plot, plotIndex, tileCenter, radius, innerRadius, scale, labelFont, canvasScale);

        using var image = surface.Snapshot();
        var sampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);

        canvas.DrawImage(image, plotRect, sampling);
        return true;
    }

    /// <summary>
    /// Order matters: the grid sits under the sectors, the calm disk and its label cover the
    /// sectors' inner ends, and the hover highlight goes on top.
    /// </summary>
    private void DrawRoseContent(SKCanvas canvas, WindRosePlot plot, int plotIndex, SKPoint center,
        float radius, float innerRadius, FrequencyScale scale, SKFont labelFont, float canvasScale)
    {
        DrawGrid(canvas, center, radius, innerRadius, scale, labelFont);
        DrawSectors(canvas, plot, center, radius, innerRadius, scale, canvasScale);
        DrawDirectionLabels(canvas, center, radius, labelFont);
        DrawCalmLabel(canvas, plot, center, innerRadius, labelFont);
        DrawHoverOverlay(canvas, plot, plotIndex, center, radius, innerRadius, scale);
    }

    /// <summary>
    /// Maps each ring value linearly from innerRadius (0) to radius (scale.Max). With max 0.15,
    /// inner radius 10 and radius 80, the 10% ring lands at 10 + 0.667*70 ≈ 56.7. Each ring leaves
    /// a gap around north for its percent label, and the north spoke is broken where the labels
    /// sit.
    /// </summary>
    private void DrawGrid(SKCanvas canvas, SKPoint center, float radius, float innerRadius, FrequencyScale scale, SKFont font)
    {
        using var ringPaint = new SKPaint
        {
            Color = LabelColor.WithAlpha(50),
            StrokeWidth = 1f * _labelScale,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true
        };
        using var spokePaint = new SKPaint
        {
            Color = LabelColor.WithAlpha(70),
            StrokeWidth = 1f * _labelScale,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true
        };
        using var label = CreateLabelPaint(SKTextAlign.Center, 135);
        var ringLabels = new System.Collections.Generic.List<(float Radius, string Text, float Y, float Width, float Height)>();
        foreach (var value in scale.RingValues)
        {
            var normalized = value / scale.Max;
            var ringRadius = innerRadius + normalized * (radius - innerRadius);

            var text = FormatPercent(value);
            var textWidth = font.MeasureText(text);
            // This is a half-angle: the arc runs from labelGap to 360 - labelGap, so the opening
            // is centered on north.
            var labelGap = GetAngularGapDegrees(textWidth + 8f * _labelScale, ringRadius);

            DrawRoseArc(canvas, center, ringRadius, labelGap, 360f - labelGap, ringPaint);
            var baseline = center.Y - ringRadius;
            var metrics = font.Metrics;
            // Ascent is negative, so shifting the baseline by half of (ascent + descent) centers
            // the text vertically on the ring line.
            var textY = baseline - (metrics.Ascent + metrics.Descent) * 0.5f;
            var textHeight = metrics.Descent - metrics.Ascent;
            ringLabels.Add((ringRadius, text, textY, textWidth, textHeight));
        }

        for (var directionIndex = 0; directionIndex < 4; directionIndex++)
        {
            var degrees = directionIndex * 90f;
            // Only the north spoke crosses the ring labels, so only it gets gaps.
            if (degrees == 0)
            {
                // Keep the percent labels readable by leaving a nearby gap on the north spoke.
                IEnumerable<(float Start, float End)> gaps = ringLabels.Select(label =>
                {
                    // Each gap covers half the text height plus 4*scale on each side of the ring
                    // radius, measured along the spoke.
                    var labelHalfHeight = label.Height * 0.5f + 4f * _labelScale;
                    return (label.Radius - labelHalfHeight, label.Radius + labelHalfHeight);
                });
                DrawRoseSpoke(canvas, center, radius, degrees, spokePaint, gaps);
            }
            else
            {
                DrawRoseSpoke(canvas, center, radius, degrees, spokePaint);
            }
        }

        // The labels are drawn after the arcs and spokes so the lines do not cross the text.
        foreach (var (_, text, y, _, _) in ringLabels)
        {
            canvas.DrawText(text, center.X, y, font, label);
        }
    }

    /// <summary>
    /// Works in three passes: stacked bin fills per sector, then an outer-arc outline per sector,
    /// then radial boundary lines. Bin radii come from cumulative frequency over scale.Max, clamped
    /// to [0, 1]. Bins of 0.02 and 0.03 with max 0.10, inner radius 10 and radius 80 fill 10→24 and
    /// 24→45.
    /// </summary>
    private void DrawSectors(SKCanvas canvas, WindRosePlot plot, SKPoint center, float radius, float innerRadius,
        FrequencyScale scale, float canvasScale)
    {
        if (plot.Sectors.Length == 0 || scale.Max <= 0)
        {
            return;
        }

        // Sectors split the circle equally, and each is centered on its own DirectionCenter.
        var sectorWidth = 360f / plot.Sectors.Length;
        // One device pixel in logical units; the fill overlap is 85% of it.
        var outlineWidth = GetDevicePixel(canvasScale);
        var gap = outlineWidth * 0.85f;
        using var fillPaint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };
        using var outlinePaint = new SKPaint
        {
            Color = SectorOutlineColor ?? (StyleManager.CurrentTheme.IsDarkMode ? SKColors.White.WithAlpha(190) : SKColors.Black.WithAlpha(170)),
            StrokeWidth = SectorOutlineWidth ?? outlineWidth,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true,
            StrokeCap = SKStrokeCap.Butt,
            StrokeJoin = SKStrokeJoin.Miter
        };
        // Holds each sector's outer radius, taken from TotalFrequency, for the two outline passes.
        var outerEdgeRadii = new float[plot.Sectors.Length];

        for (var sectorIndex = 0; sectorIndex < plot.Sectors.Length; sectorIndex++)
        {
            var sector = plot.Sectors[sectorIndex];
            var cumulative = 0f;
            var startDeg = sector.DirectionCenter - sectorWidth * 0.5f;
            var endDeg = sector.DirectionCenter + sectorWidth * 0.5f;

            for (var speedBin = 0; speedBin < sector.BinFrequencies.Length && speedBin < SpeedBinColors.Length; speedBin++)
            {
                // Negative frequencies count as zero. Bins at or below the epsilon add nothing and
                // are skipped.
                var binValue = MathF.Max(0, sector.BinFrequencies[speedBin]);
                if (binValue <= WindRosePlot.ZeroFrequencyEpsilon)
                {
                    continue;
                }

                var innerValue = cumulative;
                var outerValue = cumulative + binValue;
                var binInnerRadius = innerRadius + Math.Clamp(innerValue / scale.Max, 0f, 1f) * (radius - innerRadius);
                var binOuterRadius = innerRadius + Math.Clamp(outerValue / scale.Max, 0f, 1f) * (radius - innerRadius);
                // Clamping at the outer ring can make a bin zero-width once the stack passes
                // scale.Max; such a bin still advances the cumulative value.
                if (binOuterRadius <= binInnerRadius)
                {
                    cumulative = outerValue;
                    continue;
                }

                fillPaint.Color = SpeedBinColors[speedBin];
                // A bin that has a visible bin after it extends outward by the gap, capped at
                // radius, so the next bin overlaps it and no background shows along the seam.
                var drawOuterRadius = HasLaterVisibleBin(sector, speedBin) ? Math.Min(radius, binOuterRadius + gap) : binOuterRadius;
                using var binPath = CreateAnnularSector(center, binInnerRadius, drawOuterRadius, startDeg, endDeg);
                canvas.DrawPath(binPath, fillPaint);
                cumulative = outerValue;
            }

            outerEdgeRadii[sectorIndex] = innerRadius + Math.Clamp(sector.TotalFrequency / scale.Max, 0f, 1f) * (radius - innerRadius);
        }

        for (var sectorIndex = 0; sectorIndex < plot.Sectors.Length; sectorIndex++)
        {
            var sector = plot.Sectors[sectorIndex];
            if (MathF.Max(0, sector.TotalFrequency) <= WindRosePlot.ZeroFrequencyEpsilon)
            {
                continue;
            }

            var startDeg = sector.DirectionCenter - sectorWidth * 0.5f;
            var endDeg = sector.DirectionCenter + sectorWidth * 0.5f;
            var outerRadius = outerEdgeRadii[sectorIndex];
            // Sectors within half a unit of the calm disk get no outline.
            if (outerRadius <= innerRadius + 0.5f)
            {
                continue;
            }

            using var outerArc = CreateSectorOuterArc(center, outerRadius, startDeg, endDeg);
            canvas.DrawPath(outerArc, outlinePaint);
        }

        for (var sectorIndex = 0; sectorIndex < plot.Sectors.Length; sectorIndex++)
        {
            // Each sector's start edge is shared with the previous sector, with index 0 wrapping
            // to the last. The line is drawn out to the longer of the two so it bounds both. With
            // 16 sectors, one centered on 0° starts at -11.25°.
            var previousIndex = sectorIndex == 0 ? plot.Sectors.Length - 1 : sectorIndex - 1;
            var radialOuterRadius = Math.Max(outerEdgeRadii[previousIndex], outerEdgeRadii[sectorIndex]);
            if (radialOuterRadius <= innerRadius + 0.5f)
            {
                continue;
            }

            var startDeg = plot.Sectors[sectorIndex].DirectionCenter - sectorWidth * 0.5f;
            canvas.DrawLine(
                PointOnRose(center, innerRadius, startDeg),
                PointOnRose(center, radialOuterRadius, startDeg),
                outlinePaint);
        }
    }

    /// <summary>
    /// Returns true when any later bin within the colored range is above the epsilon, meaning
    /// another fill will be stacked on this one.
    /// </summary>
    private static bool HasLaterVisibleBin(WindRosePlotSector sector, int binIndex)
    {
        for (var later = binIndex + 1; later < sector.BinFrequencies.Length && later < SpeedBinColors.Length; later++)
        {
            if (sector.BinFrequencies[later] > WindRosePlot.ZeroFrequencyEpsilon)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Acts only on the plot under the pointer. The calm case outlines the disk. Otherwise it
    /// recomputes the hovered bin's radial span from the cumulative sums and fills it with
    /// translucent white plus an outline, without the seam overlap DrawSectors adds.
    /// </summary>
    private void DrawHoverOverlay(SKCanvas canvas, WindRosePlot plot, int plotIndex, SKPoint center, float radius,
        float innerRadius, FrequencyScale scale)
    {
        if (!_hover.HasValue || _hover.Value.PlotIndex != plotIndex)
        {
            return;
        }

        var hover = _hover.Value;
        using var overlayPaint = new SKPaint
        {
            Color = SKColors.White.WithAlpha(42),
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };
        using var outlinePaint = new SKPaint
        {
            Color = StyleManager.CurrentTheme.IsDarkMode ? SKColors.White.WithAlpha(220) : SKColors.Black.WithAlpha(200),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.4f,
            IsAntialias = true
        };

        if (hover.IsCalm)
        {
            // The outline lands at innerRadius (calmRadius + 1.5), unless the 3-unit floor
            // applies.
            var calmRadius = Math.Max(3f, innerRadius - 1.5f);
            canvas.DrawCircle(center, calmRadius + 1.5f, outlinePaint);
            return;
        }

        if (hover.SectorIndex < 0 || hover.SectorIndex >= plot.Sectors.Length)
        {
            return;
        }

        var sector = plot.Sectors[hover.SectorIndex];
        if (hover.BinIndex < 0 || hover.BinIndex >= sector.BinFrequencies.Length)
        {
            return;
        }

        var sectorWidth = 360f / plot.Sectors.Length;
        var startDeg = sector.DirectionCenter - sectorWidth * 0.5f;
        var endDeg = sector.DirectionCenter + sectorWidth * 0.5f;
        var cumulative = 0f;
        for (var speedBin = 0; speedBin <= hover.BinIndex; speedBin++)
        {
            cumulative += MathF.Max(0, sector.BinFrequencies[speedBin]);
        }

        var value = MathF.Max(0, sector.BinFrequencies[hover.BinIndex]);
        // The cumulative sum includes the hovered bin, so subtracting it gives that bin's inner
        // edge.
        var cumulativeBeforeBin = cumulative - value;
        if (value <= 0f)
        {
            return;
        }

        var binInnerRadius = innerRadius + Math.Clamp(cumulativeBeforeBin / scale.Max, 0f, 1f) * (radius - innerRadius);
        var binOuterRadius = innerRadius + Math.Clamp(cumulative / scale.Max, 0f, 1f) * (radius - innerRadius);
        using var highlightPath = CreateAnnularSector(center, binInnerRadius, binOuterRadius, startDeg, endDeg);
        canvas.DrawPath(highlightPath, overlayPaint);
        canvas.DrawPath(highlightPath, outlinePaint);
    }

    /// <summary>
    /// Letters sit one gap outside the outer ring. E, W and S are moved down by 0.35 of the font
    /// size to roughly center them vertically on their anchor points.
    /// </summary>
    private void DrawDirectionLabels(SKCanvas canvas, SKPoint center, float radius, SKFont font)
    {
        using var label = CreateLabelPaint(SKTextAlign.Center, 170);
        var gap = 10f * _labelScale;
        canvas.DrawText("N", center.X, center.Y - radius - gap, font, label);
        canvas.DrawText("E", center.X + radius + gap, center.Y + font.Size * 0.35f, font, label);
        canvas.DrawText("S", center.X, center.Y + radius + gap + font.Size * 0.35f, font, label);
        canvas.DrawText("W", center.X - radius - gap, center.Y + font.Size * 0.35f, font, label);
    }

    /// <summary>
    /// The panel-colored fill hides the sectors' inner ends and the grid center, and the calm share
    /// is printed over it.
    /// </summary>
    private void DrawCalmLabel(SKCanvas canvas, WindRosePlot plot, SKPoint center, float innerRadius, SKFont font)
    {
        using var holePaint = new SKPaint
        {
            Color = StyleManager.GetColor(ColorKey.PanelBackground),
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };
        using var holeOutline = new SKPaint
        {
            Color = LabelColor.WithAlpha(60),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f * _labelScale,
            IsAntialias = true
        };

        var calmRadius = Math.Max(3f, innerRadius - 1.5f);
        canvas.DrawCircle(center, calmRadius, holePaint);
        canvas.DrawCircle(center, calmRadius, holeOutline);

        using var label = CreateLabelPaint(SKTextAlign.Center, 160);
        canvas.DrawText(FormatCompactPercent(plot.CalmFrequency), center.X, center.Y + font.Size * 0.35f, font, label);
    }

    /// <summary>
    /// Draws a segmented color bar, one equal segment per speed bin, labeled underneath, with the
    /// unit text to its right. At scale 1 and width 600, the bar is 0.55*600 = 330, which lies
    /// within [170, 360]. It is then limited by the width left after the unit label. In report
    /// mode, ReportChartStyle.LegendBounds supplies the bar rectangle instead.
    /// </summary>
    private void DrawLegend(SKCanvas canvas, SKRect rect)
    {
        var scale = _labelScale;
        using var labelFont = CreateFont(9f * scale);
        var unitLabel = UseImperialUnits ? "mph" : "m/s";
        var unitLabelGap = 7f * scale;
        var unitLabelSpace = unitLabelGap + labelFont.MeasureText(unitLabel);
        var availableBarWidth = Math.Max(0f, rect.Width - 8f - unitLabelSpace);
        var barWidth = Math.Min(360f * scale, Math.Max(170f * scale, rect.Width * 0.55f));
        barWidth = Math.Min(barWidth, availableBarWidth);
        // Too narrow to show anything, so the legend is omitted.
        if (barWidth <= 1f)
        {
            return;
        }

        var barHeight = 7f * scale;
        var barLeft = rect.Left + (rect.Width - barWidth) * 0.5f;
        var barTop = rect.Top + 7f * scale;
        var bar = new SKRect(barLeft, barTop, barLeft + barWidth, barTop + barHeight);
        if (ReportStyle != null)
        {
            bar = ReportChartStyle.LegendBounds(new SKRect(Padding.Left, Padding.Top, Bounds.Width - Padding.Right, Bounds.Height - Padding.Bottom));
        }
        var cornerRadius = bar.Height * 0.5f;
        var labelOffset = ReportStyle != null ? 36f : 14f * scale;
        using var barPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = false
        };

        // Segments are drawn without antialiasing, and all but the last extend 0.5 into the next
        // to avoid hairline gaps; the rounded clip shapes the ends.
        var segmentWidth = bar.Width / SpeedBinColors.Length;
        canvas.Save();
        canvas.ClipRoundRect(new SKRoundRect(bar, cornerRadius, cornerRadius), antialias: true);
        for (var colorIndex = 0; colorIndex < SpeedBinColors.Length; colorIndex++)
        {
            barPaint.Color = SpeedBinColors[colorIndex];
            var segment = new SKRect(
                bar.Left + colorIndex * segmentWidth,
                bar.Top,
                colorIndex == SpeedBinColors.Length - 1 ? bar.Right : bar.Left + (colorIndex + 1) * segmentWidth + 0.5f,
                bar.Bottom);
            canvas.DrawRect(segment, barPaint);
        }

        canvas.Restore();

        using var labelPaint = CreateLabelPaint(SKTextAlign.Center, 175);
        var labels = GetSpeedBinLegendLabels();
        for (var index = 0; index < labels.Length; index++)
        {
            var x = bar.Left + segmentWidth * (index + 0.5f);
            var y = bar.Bottom + labelOffset;
            canvas.DrawText(labels[index], x, y, labelFont, labelPaint);
        }
        using var unitPaint = CreateLabelPaint(SKTextAlign.Left, 175);
        canvas.DrawText(unitLabel, bar.Right + unitLabelGap, bar.Bottom + labelOffset, labelFont, unitPaint);
    }

    private void DrawEmptyState(SKCanvas canvas, SKRect rect)
    {
        using var font = CreateFont(10f);
        using var paint = CreateLabelPaint(SKTextAlign.Center, 150);
        canvas.DrawText("Waiting for hourly wind data", rect.MidX, rect.MidY + font.Size * 0.35f, font, paint);
    }

    /// <summary>
    /// Checks that the hover indices still fit the current data before reading them. A sector
    /// tooltip shows the direction with the sector total, then the bin's share and hours. A bin of
    /// 0.034 over 720 hours reads "3.4% (24 h)".
    /// </summary>
    private void DrawHoverTooltip(SKCanvas canvas)
    {
        if (!_hover.HasValue || _hover.Value.PlotIndex < 0 || _hover.Value.PlotIndex >= _plots.Length)
        {
            return;
        }

        var hover = _hover.Value;
        var plot = _plots[hover.PlotIndex];
        string[] lines;
        if (hover.IsCalm)
        {
            var hours = FrequencyToHours(plot.CalmFrequency, plot.TotalHours);
            lines =
            [
                "Calm",
                $"{FormatCalmSpeedLabel()} - {FormatDetailedPercent(plot.CalmFrequency)} ({hours} h)"
            ];
        }
        else
        {
            if (hover.SectorIndex < 0 || hover.SectorIndex >= plot.Sectors.Length)
            {
                return;
            }

            var sector = plot.Sectors[hover.SectorIndex];
            if (hover.BinIndex < 0 || hover.BinIndex >= sector.BinFrequencies.Length)
            {
                return;
            }

            var frequency = sector.BinFrequencies[hover.BinIndex];
            var hours = FrequencyToHours(frequency, plot.TotalHours);
            lines =
            [
                $"{DirectionLabel(sector.DirectionCenter)} ({sector.DirectionCenter:0}°) - {FormatDetailedPercent(sector.TotalFrequency)}",
                $"{FormatSpeedBinLabel(hover.BinIndex)} - {FormatDetailedPercent(frequency)} ({hours} h)"
            ];
        }

        DrawTooltip(canvas, lines, new SKPoint(_hoverPoint.X, _hoverPoint.Y), new SKRect(0, 0, Bounds.Width, Bounds.Height));
    }

    /// <summary>
    /// Traces the outer arc clockwise from startDeg to endDeg, a line inward, then the inner arc
    /// back, and closes the shape. Rose angles run clockwise from north, while Skia arc angles run
    /// clockwise from +x, so RoseToSkiaAngle subtracts 90.
    /// </summary>
    private static SKPath CreateAnnularSector(SKPoint center, float innerRadius, float outerRadius, float startDeg, float endDeg)
    {
        var path = new SKPath();
        var sweep = endDeg - startDeg;
        path.MoveTo(PointOnRose(center, outerRadius, startDeg));
        path.ArcTo(GetCircleRect(center, outerRadius), RoseToSkiaAngle(startDeg), sweep, false);
        path.LineTo(PointOnRose(center, innerRadius, endDeg));
        path.ArcTo(GetCircleRect(center, innerRadius), RoseToSkiaAngle(endDeg), -sweep, false);
        path.Close();
        return path;
    }

    /// <summary>
    /// An open path, used only for stroking the sector's outer edge.
    /// </summary>
    private static SKPath CreateSectorOuterArc(SKPoint center, float radius, float startDeg, float endDeg)
    {
        var path = new SKPath();
        path.MoveTo(PointOnRose(center, radius, startDeg));
        path.ArcTo(GetCircleRect(center, radius), RoseToSkiaAngle(startDeg), endDeg - startDeg, false);
        return path;
    }

    /// <summary>
    /// Builds the ring arc as a polyline with steps of at most 6° and at least 8 segments. A
    /// 10°→350° arc uses ceil(340/6) = 57 segments.
    /// </summary>
    private static void DrawRoseArc(SKCanvas canvas, SKPoint center, float radius, float startDeg, float endDeg, SKPaint paint)
    {
        var path = new SKPath();
        var steps = Math.Max(8, (int)Math.Ceiling(Math.Abs(endDeg - startDeg) / 6f));
        for (var step = 0; step <= steps; step++)
        {
            var amount = step / (float)steps;
            var bearing = Helpers.Lerp(startDeg, endDeg, amount);
            var point = PointOnRose(center, radius, bearing);
            if (step == 0)
            {
                path.MoveTo(point);
            }
            else
            {
                path.LineTo(point);
            }
        }

        canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// Draws a spoke from the center outward, skipping each gap interval. Gaps are clamped to [0,
    /// radius], empty ones are dropped, and they are sorted by start. Keeping the farthest end so
    /// far merges overlapping gaps, and pieces no longer than 0.5 are not drawn.
    /// </summary>
    private static void DrawRoseSpoke(
        SKCanvas canvas,
        SKPoint center,
        float radius,
        float degrees,
        SKPaint paint,
        IEnumerable<(float Start, float End)>? gaps = null)
    {
        var currentRadius = 0f;
        // Clamp label gaps to the drawable disk and merge overlapping label boundaries.
        var drawingGaps = (gaps ?? []).Select(gap => (Start: Math.Clamp(gap.Start, 0f, radius), End: Math.Clamp(gap.End, 0f, radius)))
            .Where(gap => gap.End > gap.Start)
            .OrderBy(gap => gap.Start)
            .ToArray();
        foreach (var (start, end) in drawingGaps)
        {
            if (start > currentRadius + 0.5f)
            {
                canvas.DrawLine(PointOnRose(center, currentRadius, degrees), PointOnRose(center, start, degrees), paint);
            }

            currentRadius = Math.Max(currentRadius, end);
        }

        if (radius > currentRadius + 0.5f)
        {
            canvas.DrawLine(PointOnRose(center, currentRadius, degrees), PointOnRose(center, radius, degrees), paint);
        }
    }

    /// <summary>
    /// Returns the angle that half of gapWidth subtends at radius, clamped to [2.5°, 22°]. A width
    /// of 30 at radius 50 gives atan(0.3) ≈ 16.7°.
    /// </summary>
    private static float GetAngularGapDegrees(float gapWidth, float radius)
    {
        if (radius <= 0.5f)
        {
            return 0f;
        }

        return Math.Clamp((float)Math.Atan(gapWidth * 0.5f / radius) * 180f / MathF.PI, 2.5f, 22f);
    }

    /// <summary>
    /// 0° points up and 90° points right: x uses sine, and y subtracts cosine because screen y
    /// grows downward.
    /// </summary>
    private static SKPoint PointOnRose(SKPoint center, float radius, float degrees)
    {
        var radians = degrees * MathF.PI / 180f;
        return new SKPoint(
            center.X + radius * (float)Math.Sin(radians),
            center.Y - radius * (float)Math.Cos(radians));
    }

    private static SKRect GetCircleRect(SKPoint center, float radius) =>
        new(center.X - radius, center.Y - radius, center.X + radius, center.Y + radius);

    private static float RoseToSkiaAngle(float roseDegrees) => roseDegrees - 90f;

    /// <summary>
    /// Takes the larger absolute axis scale of the total matrix, and falls back to 1 for zero, NaN
    /// or infinite values.
    /// </summary>
    private static float GetCanvasScale(SKCanvas canvas)
    {
        var matrix = canvas.TotalMatrix;
        var scale = Math.Max(Math.Abs(matrix.ScaleX), Math.Abs(matrix.ScaleY));
        return scale <= 0f || float.IsNaN(scale) || float.IsInfinity(scale) ? 1f : scale;
    }

    /// <summary>
    /// Canvas scales below 1 are treated as 1, so a device pixel never measures more than one
    /// logical unit.
    /// </summary>
    private static float GetDevicePixel(float canvasScale) => 1f / Math.Max(1f, canvasScale);

    /// <summary>
    /// At scale 2, 75.3 becomes round(150.6) / 2 = 75.5.
    /// </summary>
    private static float SnapToDevicePixel(float value, float canvasScale) => MathF.Round(value * canvasScale) / Math.Max(1f, canvasScale);

    /// <summary>
    /// Floors to a device pixel and adds a half, so one-pixel strokes through the center fall on
    /// pixel centers; at scale 1, 100.2 becomes 100.5.
    /// </summary>
    private static SKPoint SnapStrokePoint(SKPoint point, float canvasScale)
    {
        var scale = Math.Max(1f, canvasScale);
        return new SKPoint(
            (MathF.Floor(point.X * scale) + 0.5f) / scale,
            (MathF.Floor(point.Y * scale) + 0.5f) / scale);
    }

    /// <summary>
    /// Repeats Draw's layout to find the cell under the point, then tests the distance from the
    /// rose center. Within innerRadius, the point is calm. Otherwise the bearing picks a sector and
    /// the distance converts back to a frequency, which is matched against each bin's cumulative
    /// interval. A point beyond a sector's stack but inside the radius matches nothing in that
    /// plot.
    /// </summary>
    private HoverInfo? GetHoverAt(PointF point)
    {
        if (_plots.Length == 0 || Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            return null;
        }

        var contentLeft = Padding.Left;
        var contentTop = Padding.Top;
        var contentWidth = Bounds.Width - Padding.Left - Padding.Right;
        if (contentWidth <= 0)
        {
            return null;
        }

        var columns = GetColumnCount(contentWidth, _plots.Length);
        var plotWidth = (contentWidth - Math.Max(0, columns - 1) * PlotGap) / columns;
        var scale = GetFrequencyScale(_scaleReferencePlots ?? _plots);

        for (var plotIndex = 0; plotIndex < _plots.Length; plotIndex++)
        {
            var rowIndex = plotIndex / columns;
            var columnIndex = plotIndex % columns;
            var plotRect = new SKRect(
                contentLeft + columnIndex * (plotWidth + PlotGap),
                contentTop + rowIndex * (PlotCellHeight + PlotGap),
                contentLeft + columnIndex * (plotWidth + PlotGap) + plotWidth,
                contentTop + rowIndex * (PlotCellHeight + PlotGap) + (ReportStyle != null ? Bounds.Height - Padding.Top - Padding.Bottom - 114.6f : PlotCellHeight));
            if (point.X < plotRect.Left || point.X >= plotRect.Right || point.Y < plotRect.Top || point.Y >= plotRect.Bottom)
            {
                continue;
            }

            // Uses the unsnapped geometry, so the hit area can differ from the drawn rose by under
            // a device pixel.
            if (!TryGetPlotGeometry(_plots[plotIndex], plotRect, out var center, out var radius, out var innerRadius))
            {
                continue;
            }

            var relativeX = point.X - center.X;
            var relativeY = point.Y - center.Y;
            var distance = MathF.Sqrt(relativeX * relativeX + relativeY * relativeY);
            if (distance > radius)
            {
                continue;
            }

            if (distance <= innerRadius)
            {
                return new HoverInfo(plotIndex, -1, -1, true);
            }

            var plot = _plots[plotIndex];
            if (plot.Sectors.Length == 0)
            {
                continue;
            }

            var bearing = DegreesFromRosePoint(relativeX, relativeY);
            var sectorWidth = 360f / plot.Sectors.Length;
            // Treats sector i as centered on i*sectorWidth. With 16 sectors, bearing 350° gives
            // (350 + 11.25) / 22.5 ≈ 16.06, which floors to 16 and wraps to sector 0.
            var shifted = (bearing + sectorWidth * 0.5f) / sectorWidth;
            var sectorIndex = ((int)Math.Floor(shifted) % plot.Sectors.Length + plot.Sectors.Length) % plot.Sectors.Length;
            var sector = plot.Sectors[sectorIndex];
            // Converts distance into frequency units: with inner radius 10, radius 80 and max 0.1,
            // a distance of 31 maps to 21/70*0.1 = 0.03.
            var radialValue = (distance - innerRadius) / MathF.Max(1f, radius - innerRadius) * scale.Max;
            var cumulative = 0f;

            for (var speedBin = 0; speedBin < sector.BinFrequencies.Length && speedBin < SpeedBinColors.Length; speedBin++)
            {
                var nextCumulative = cumulative + MathF.Max(0, sector.BinFrequencies[speedBin]);
                // The test is inclusive at both ends, so a point exactly on a shared boundary
                // selects the lower bin.
                if (sector.BinFrequencies[speedBin] > WindRosePlot.ZeroFrequencyEpsilon
                    && radialValue >= cumulative
                    && radialValue <= nextCumulative)
                {
                    return new HoverInfo(plotIndex, sectorIndex, speedBin, false);
                }

                cumulative = nextCumulative;
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the same formulas as DrawPlot and GetRoseRadius, without pixel snapping, and fails when
    /// the radius is 8 or less.
    /// </summary>
    private bool TryGetPlotGeometry(WindRosePlot plot, SKRect rect, out SKPoint center, out float radius, out float innerRadius)
    {
        var roseRect = new SKRect(rect.Left, rect.Top + GetTitleHeight(plot), rect.Right, rect.Bottom);
        radius = Math.Min(roseRect.Width, roseRect.Height) * 0.5f - (ReportStyle == null ? RadiusInset : 93.6f);
        center = new SKPoint(roseRect.MidX, roseRect.Top + roseRect.Height * 0.5f);
        innerRadius = radius * CalmInnerRadiusRatio;
        return radius > 8f;
    }

    /// <summary>
    /// atan2(dx, -dy) yields a compass bearing, 0° up and clockwise, normalized to [0, 360); a
    /// point to the right gives 90°.
    /// </summary>
    private static float DegreesFromRosePoint(float dx, float dy)
    {
        var angle = (float)(Math.Atan2(dx, -dy) * 180d / Math.PI);
        if (angle < 0f)
        {
            angle += 360f;
        }

        return angle;
    }

    /// <summary>
    /// Two nulls are equal, a null and a value are not, and otherwise all four fields must match.
    /// </summary>
    private static bool HoverEquals(HoverInfo? a, HoverInfo? b)
    {
        if (!a.HasValue || !b.HasValue)
        {
            return a.HasValue == b.HasValue;
        }

        return a.Value.PlotIndex == b.Value.PlotIndex
               && a.Value.SectorIndex == b.Value.SectorIndex
               && a.Value.BinIndex == b.Value.BinIndex
               && a.Value.IsCalm == b.Value.IsCalm;
    }

    /// <summary>
    /// Returns 1 for zero or one plot. Otherwise it fits as many columns as the width allows, caps
    /// that with PreferredColumnCount when set, and never exceeds the plot count; a width of 700
    /// fits floor(712/192) = 3.
    /// </summary>
    private int GetColumnCount(float width, int count)
    {
        if (count <= 1)
        {
            return 1;
        }

        var visibleColumns = Math.Max(1, (int)Math.Floor((width + PlotGap) / (MinPlotWidth + PlotGap)));
        if (PreferredColumnCount is { } preferredColumnCount)
        {
            return Math.Clamp(Math.Min(preferredColumnCount, visibleColumns), 1, count);
        }
        return Math.Clamp(visibleColumns, 1, count);
    }

    /// <summary>
    /// Uses the largest sector TotalFrequency, with a default of 5/10/15% rings when that is at
    /// most 0.001. It picks the first step whose ring count, covering the max minus the tolerance,
    /// is 5 or fewer, with at least 2 rings. A max of 0.23 fails steps 0.01 and 0.02 and then gets
    /// 5 rings of 0.05. A max of 0.205 gets 4 rings up to 20%, and sectors are clamped at the rim.
    /// </summary>
    private static FrequencyScale GetFrequencyScale(WindRosePlot[] plots)
    {
        var maxValue = 0f;
        foreach (var plot in plots)
        {
            foreach (var sector in plot.Sectors)
            {
                maxValue = Math.Max(maxValue, sector.TotalFrequency);
            }
        }

        if (maxValue <= 0.001f)
        {
            return new FrequencyScale([0.05f, 0.10f, 0.15f]);
        }

        float[] steps = [0.01f, 0.02f, 0.05f, 0.10f, 0.20f, 0.25f, 0.50f];
        foreach (var step in steps)
        {
            var tolerance = Math.Min(FrequencyScaleOvershootTolerance, step * 0.4f);
            var requiredRings = Math.Max(1, (int)MathF.Ceiling((maxValue - tolerance) / step - 0.0001f));
            if (requiredRings <= 5)
            {
                return new FrequencyScale(BuildRingValues(step, Math.Max(2, requiredRings)));
            }
        }

        // Reached only when even 0.5 steps need more than 5 rings; the ring count is then
        // unbounded.
        const float fallbackStep = 0.5f;
        var fallbackRings = Math.Max(2, (int)MathF.Ceiling((maxValue - FrequencyScaleOvershootTolerance) / fallbackStep - 0.0001f));
        return new FrequencyScale(BuildRingValues(fallbackStep, fallbackRings));
    }

    /// <summary>
    /// Ring i has value step*(i+1), so step 0.05 with count 3 gives 0.05, 0.10 and 0.15.
    /// </summary>
    private static float[] BuildRingValues(float step, int count)
    {
        var values = new float[count];
        for (var index = 0; index < count; index++)
        {
            values[index] = step * (index + 1);
        }

        return values;
    }

    /// <summary>
    /// Whole percent for ring labels: 0.15 gives "15%".
    /// </summary>
    private static string FormatPercent(float frequency) => $"{frequency * 100f:0}%";

    /// <summary>
    /// Values above 0 and under 1% read "&lt;1%". Under 10%, one optional decimal is kept, so 0.034
    /// gives "3.4%". From 10% up, whole percents are used, so 0.25 gives "25%".
    /// </summary>
    private static string FormatDetailedPercent(float frequency)
    {
        if (frequency > 0f && frequency < 0.01f)
        {
            return "<1%";
        }

        return frequency < 0.1f ? $"{frequency * 100f:0.#}%" : $"{frequency * 100f:0}%";
    }

    private static string FormatCompactPercent(float frequency)
    {
        if (frequency > 0f && frequency < 0.01f)
        {
            return "<1%";
        }

        return $"{frequency * 100f:0}%";
    }

    /// <summary>
    /// Rounds share times total hours, so 0.05 of 720 is 36. Zero or negative totals or frequencies
    /// give 0.
    /// </summary>
    private static int FrequencyToHours(float frequency, int totalHours) => totalHours <= 0 || frequency <= 0f
        ? 0
        : (int)Math.Round(frequency * totalHours);

    /// <summary>
    /// Indices outside the tooltip table get a generic label. Imperial mode uses its table
    /// directly, and metric bin 0 starts at CalmSpeedFloor.
    /// </summary>
    private string FormatSpeedBinLabel(int bin)
    {
        if (bin < 0 || bin >= SpeedBinMetricTooltipLabels.Length)
        {
            return "Wind speed";
        }

        if (UseImperialUnits)
        {
            return SpeedBinImperialTooltipLabels[bin];
        }

        if (bin == 0)
        {
            return $"{WindRosePlot.CalmSpeedFloor:0.#}–2 m/s";
        }

        return SpeedBinMetricTooltipLabels[bin];
    }

    /// <summary>
    /// The metric array is built on each call so its first label starts at CalmSpeedFloor.
    /// </summary>
    private string[] GetSpeedBinLegendLabels() => UseImperialUnits
        ? SpeedBinImperialLegendLabels
        : [$"{WindRosePlot.CalmSpeedFloor:0.#}–2", "2–4", "4–6", "6–8", ">8"];

    /// <summary>
    /// The calm threshold is CalmSpeedFloor in m/s, converted to mph with one optional decimal in
    /// imperial mode.
    /// </summary>
    private string FormatCalmSpeedLabel()
    {
        if (!UseImperialUnits)
        {
            return $"<{WindRosePlot.CalmSpeedFloor:0.#} m/s";
        }

        var calmSpeedMph = WindRosePlot.CalmSpeedFloor * MetersPerSecondToMilesPerHour;
        return $"<{calmSpeedMph:0.#} mph";
    }

    /// <summary>
    /// Maps a bearing to one of 16 compass points 22.5° apart. Negative bearings wrap, so -30
    /// becomes 330 and then NNW. Math.Round rounds midpoints to even, so 11.25° gives N and 33.75°
    /// gives NE.
    /// </summary>
    private static string DirectionLabel(float degrees)
    {
        var labels = new[] { "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE", "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW" };
        var normalized = degrees % 360f;
        if (normalized < 0f)
        {
            normalized += 360f;
        }

        var index = (int)Math.Round(normalized / 22.5f) % labels.Length;
        return labels[index];
    }

    /// <summary>
    /// Sizes the box from the widest line plus 24 and places it PlotGap below and right of the
    /// anchor. It flips left or up when it would pass a 4-unit margin, then clamps it inside
    /// bounds. The text inset reuses PlotGap.
    /// </summary>
    private void DrawTooltip(SKCanvas canvas, string[] lines, SKPoint anchor, SKRect bounds)
    {
        if (lines.Length == 0)
        {
            return;
        }

        using var font = CreateFont(LabelFont.ToolTip);
        using var textPaint = CreateThemeTextPaint(SKTextAlign.Left);
        using var backgroundPaint = new SKPaint
        {
            Color = StyleManager.GetColor(ColorKey.TooltipBackground),
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };
        using var borderPaint = new SKPaint
        {
            Color = StyleManager.GetColor(ColorKey.Text).WithAlpha(35),
            StrokeWidth = 1f,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true
        };

        var width = lines.Max(line => font.MeasureText(line)) + 24f;
        var lineHeight = font.Size + 4f;
        var height = lines.Length * lineHeight + 14f;

        var x = anchor.X + PlotGap;
        var y = anchor.Y + PlotGap;
        if (x + width > bounds.Right - 4f)
        {
            x = anchor.X - width - PlotGap;
        }

        if (y + height > bounds.Bottom - 4f)
        {
            y = anchor.Y - height - PlotGap;
        }

        x = Math.Clamp(x, bounds.Left + 4f, Math.Max(bounds.Left + 4f, bounds.Right - width - 4f));
        y = Math.Clamp(y, bounds.Top + 4f, Math.Max(bounds.Top + 4f, bounds.Bottom - height - 4f));

        var tooltipRect = new SKRect(x, y, x + width, y + height);
        canvas.DrawRoundRect(tooltipRect, 4f, 4f, backgroundPaint);
        canvas.DrawRoundRect(tooltipRect, 4f, 4f, borderPaint);

        var textY = tooltipRect.Top + 7f + font.Size;
        foreach (var line in lines)
        {
            canvas.DrawText(line, tooltipRect.Left + PlotGap, textY, font, textPaint);
            textY += lineHeight;
        }
    }

    private SKFont CreateFont(LabelFont font)
    {
        var preset = StyleManager.GetPreset(font);
        return CreateFont(preset.Size, font);
    }

    private SKFont CreateFont(float size) => CreateFont(size, LabelFont.Default);

    /// <summary>
    /// The report typeface, when set, replaces the themed typeface; the preset still supplies the
    /// style for the themed one.
    /// </summary>
    private SKFont CreateFont(float size, LabelFont font)
    {
        var preset = StyleManager.GetPreset(font);
        return new SKFont(ReportStyle?.Typeface ?? StyleManager.GetTypeface(font, preset.Style), size)
        {
            Subpixel = true,
            Hinting = SKFontHinting.Slight,
            Edging = SKFontEdging.Antialias
        };
    }

    /// <summary>
    /// In report mode the alpha argument only selects a color: 175 gives the legend color, and any
    /// other value gives the axis color.
    /// </summary>
    private SKPaint CreateLabelPaint(SKTextAlign alignment, byte alpha) => new()
    {
        Color = ReportStyle != null ? (alpha == 175 ? ReportChartStyle.LegendColor : ReportChartStyle.AxisColor) : LabelColor.WithAlpha(alpha),
        IsAntialias = true,
        Style = SKPaintStyle.Fill,
        TextAlign = alignment
    };

    /// <summary>
    /// The override, when set, replaces the theme's text color for titles and tooltips.
    /// </summary>
    private SKPaint CreateThemeTextPaint(SKTextAlign alignment) => new()
    {
        Color = ThemeTextColorOverride ?? StyleManager.GetColor(ColorKey.Text),
        IsAntialias = true,
        Style = SKPaintStyle.Fill,
        TextAlign = alignment
    };
    private readonly struct FrequencyScale
    {
        public FrequencyScale(float[] ringValues) => RingValues = ringValues;

        public float[] RingValues { get; }
        /// <summary>
        /// The last ring is the scale's outer edge, and every radius mapping and hit test divides
        /// by it. It is 0 for an empty ring array.
        /// </summary>
        public float Max => RingValues.Length == 0 ? 0f : RingValues[^1];
    }

    /// <summary>
    /// A calm hit carries -1 for both the sector and bin indices; the consumers check IsCalm before
    /// using those indices.
    /// </summary>
    private readonly struct HoverInfo
    {
        public HoverInfo(int plotIndex, int sectorIndex, int binIndex, bool isCalm)
        {
            PlotIndex = plotIndex;
            SectorIndex = sectorIndex;
            BinIndex = binIndex;
            IsCalm = isCalm;
        }

        public int PlotIndex { get; }
        public int SectorIndex { get; }
        public int BinIndex { get; }
        public bool IsCalm { get; }
    }
}
