/*
 * Paints one year of hourly values as a 365 by 24 grid of colored cells, with days running left to
 * right and hours running upward from the bottom. Each cell is colored by the ramp or band table
 * of the current visualization mode. SetData stores the array and can start a fade from the old
 * values, and UpdateAnimation advances that fade frame by frame. GetDisplayValue is the single
 * source of each cell's shown value, and DrawCells, hit testing and the hover tooltip all read it.
 * Draw and GetCellIndexAt both take their geometry from GetPlotRect, so hover hits land on the
 * painted cells. Setters call MarkDirty only when something visible changes.
 */
using System.Drawing;
using syrarix.UI.Core.Common;
using SkiaSharp;
using LayoutSizeF = System.Drawing.SizeF;

namespace syrarix.UI.Core.Controls;

public sealed class YearlyHeatmap : Control
{
    /// <summary>
    /// The grid has no leap day, so a 366-day series has its last 24 values ignored.
    /// </summary>
    private const int Days = 365;
    private const int Hours = 24;
    /// <summary>
    /// 365 × 24 = 8760 cells; any data beyond this count is neither drawn nor hit-tested.
    /// </summary>
    private const int ExpectedHourCount = Days * Hours;
    private const float MetersPerSecondToMilesPerHour = 2.2369363f;
    private const float MillimetersToInches = 0.03937008f;
    /// <summary>
    /// These non-leap month lengths sum to Days (365), and month guides, month labels and
    /// GetMonthAndDay all walk them cumulatively.
    /// </summary>
    private static readonly int[] MonthLengths = [31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31];
    private static readonly string[] MonthLabels = ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];

    /// <summary>
    /// Cell index is day * 24 + hour; the field is null when SetData received null or an empty
    /// array.
    /// </summary>
    private float[]? _data;
    /// <summary>
    /// Holds the values being faded from, and only while a data animation runs; UpdateAnimation
    /// clears it when the fade ends.
    /// </summary>
    private float[]? _previousData;
    /// <summary>
    /// Raw present and projected series used only by the precipitation-change tooltip; empty input
    /// is stored as null.
    /// </summary>
    private float[]? _hoverPresent;
    private float[]? _hoverProjected;
    /// <summary>
    /// Symmetric limit (±) of the precipitation-change ramp and legend; SetData recomputes it only
    /// while the mode is PrecipitationChange.
    /// </summary>
    private float _anomalyScale = 1f;
    private string _comparisonPresentCaption = "Present";
    private string _comparisonProjectedCaption = "Projected";
    /// <summary>
    /// Fade length, in the same units as the deltaTime passed to UpdateAnimation.
    /// </summary>
    private float _dataAnimationDuration = 0.45f;
    private float _dataAnimationTime;
    private bool _isDataAnimationRunning;
    /// <summary>
    /// -1 means no cell is hovered; otherwise it is an index into _data.
    /// </summary>
    private int _hoveredIndex = -1;
    private YearlyHeatmapMode _visualizationMode;
    private bool _transparentZeroValues;
    private bool _animateDataChanges;
    private bool _useImperialUnits;
    /// <summary>
    /// Last pointer location over a cell, used to anchor the tooltip.
    /// </summary>
    private PointF _hoverPoint;
    /// <summary>
    /// Both marker arrays hold sorted, distinct indices within 0..8759 (see
    /// NormalizeMarkerIndices).
    /// </summary>
    private int[] _coldMarkerIndices = Array.Empty<int>();
    private int[] _hotMarkerIndices = Array.Empty<int>();

    public SKColor LabelColor { get; set; } = SKColors.Gray;
    public float PreferredHeight { get; set; } = 230f;
    public bool ShowLegend { get; set; } = true;
    private float _labelScale = 1f;
    /// <summary>
    /// Every inset scales with LabelScale, so larger labels shrink the plot instead of overlapping
    /// it.
    /// </summary>
    private float PlotTopInset => 24f * _labelScale;
    /// <summary>
    /// The bottom inset leaves room for month labels plus the legend bar and its labels; the
    /// variant below is used when ShowLegend is false.
    /// </summary>
    private float PlotBottomInset => 66f * _labelScale;
    private float PlotBottomInsetWithoutLegend => 32f * _labelScale;
    private float LegendGap => 21f * _labelScale;

    /// <summary>
    /// Optional report style that overrides default typeface when drawn in the report pipeline.
    /// </summary>
    public ReportChartStyle? ReportStyle { get; set; }

    /// <summary>
    /// The legend bar is 10% thinner when a report style is set.
    /// </summary>
    private float LegendHeight => 6f * _labelScale * (ReportStyle != null ? 0.9f : 1f);
    private float LegendLabelOffset => 11f * _labelScale;
    private float LegendUnitGap => 7f * _labelScale;

    public YearlyHeatmapMode VisualizationMode
    {
        get => _visualizationMode;
        set
        {
            // An unchanged mode returns early, so no redraw is queued.
            if (_visualizationMode == value) return;
            _visualizationMode = value;
            MarkDirty();
        }
    }

    public float LabelScale
    {
        get => _labelScale;
        set
        {
            // Scale is kept within 0.5..8, and a change under 0.001 is ignored to avoid redraws
            // from float noise.
            var clamped = Math.Clamp(value, 0.5f, 8f);
            if (Math.Abs(_labelScale - clamped) < 0.001f) return;
            _labelScale = clamped;
            MarkDirty();
        }
    }

    /// <summary>
    /// When true, new data replaces the previous heatmap by interpolating cell values through the animation layer.
    /// </summary>
    public bool AnimateDataChanges
    {
        // Setting this does not redraw; it only affects the next SetData call.
        get => _animateDataChanges;
        set => _animateDataChanges = value;
    }

    public bool UseImperialUnits
    {
        get => _useImperialUnits;
        set
        {
            if (_useImperialUnits == value) return;
            _useImperialUnits = value;
            MarkDirty();
        }
    }

    /// <summary>
    /// When true, cells stored as 0 are left
    /// as a hole (transparent) in the heatmap instead of painted with a neutral color.
    /// </summary>
    public bool TransparentZeroValues
    {
        get => _transparentZeroValues;
        set
        {
            if (_transparentZeroValues == value) return;
            _transparentZeroValues = value;
            MarkDirty();
        }
    }

    private bool IsPrecipitationChange => VisualizationMode == YearlyHeatmapMode.PrecipitationChange;

    /// <summary>
    /// Short label shown for the present year in anomaly hover tooltips (e.g. "Present", "1979–2018").
    /// </summary>
    public string ComparisonPresentCaption
    {
        get => _comparisonPresentCaption;
        set
        {
            // Null or blank input falls back to "Present"; other text is trimmed before
            // comparison, so padding alone causes no redraw.
            var next = string.IsNullOrWhiteSpace(value) ? "Present" : value.Trim();
            if (_comparisonPresentCaption == next) return;
            _comparisonPresentCaption = next;
            MarkDirty();
        }
    }

    public string ComparisonProjectedCaption
    {
        get => _comparisonProjectedCaption;
        set
        {
            // Same fallback rule as the present caption, with "Projected" as the default.
            var next = string.IsNullOrWhiteSpace(value) ? "Projected" : value.Trim();
            if (_comparisonProjectedCaption == next) return;
            _comparisonProjectedCaption = next;
            MarkDirty();
        }
    }

    /// <summary>
    /// Optional raw values for the present and projected years. When set, the precipitation-change
    /// hover tooltip shows both actual measurements alongside
    /// the change. Pass null on either argument or both to clear.
    /// </summary>
    public void SetHoverContext(float[]? presentHourly, float[]? projectedHourly)
    {
        // An empty array counts as absent; the four-line tooltip needs both series and needs the
        // hovered index to lie within each.
        _hoverPresent = presentHourly != null && presentHourly.Length > 0 ? presentHourly : null;
        _hoverProjected = projectedHourly != null && projectedHourly.Length > 0 ? projectedHourly : null;
        MarkDirty();
    }

    public void SetData(float[]? data)
    {
        // Empty input is treated like null, so the control shows the empty state.
        var normalized = data != null && data.Length > 0 ? data : null;
        var oldData = _data;
        // A fade needs an old and a new array of equal length, because cells are interpolated
        // index by index.
        var canAnimate = oldData != null && normalized != null && oldData.Length == normalized.Length;
        // Null to null counts as unchanged; null to data or data to null never animates.
        var unchanged = oldData == null && normalized == null;

        if (!unchanged && canAnimate)
        {
            // Equal-length arrays are compared element-wise within 0.0001, so resending the same
            // values does not restart a fade.
            unchanged = DataEquals(oldData!, normalized!);
        }

        // Unchanged data still marks the control dirty, but the hover and the anomaly scale are
        // left as they are.
        if (unchanged)
        {
            MarkDirty();
            return;
        }

        // The old array is kept as the fade source and the clock is reset; the control registers
        // for frames so UpdateAnimation is called.
        if (AnimateDataChanges && canAnimate)
        {
            _previousData = oldData;
            _data = normalized;
            _dataAnimationTime = 0f;
            _isDataAnimationRunning = true;
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }
        else
        {
            // Without a fade the new data shows at once, and any fade in progress is dropped.
            _data = normalized;
            _previousData = null;
            _isDataAnimationRunning = false;
        }

        // The anomaly scale comes from the target data, not the interpolated values, so the ramp
        // stays fixed during the fade.
        if (IsPrecipitationChange)
        {
            RecalculateAnomalyScale();
        }

        // The hover is cleared because the hovered index may not hold a drawable value in the new
        // data.
        _hoveredIndex = -1;
        MarkDirty();
    }

    /// <summary>
    /// Hourly cell indices (0..8759) highlighted as the year's coldest and hottest
    /// hours with marker arrows above the plot.
    /// </summary>
    public void SetExtremaMarkers(IEnumerable<int>? coldCellIndices, IEnumerable<int>? hotCellIndices)
    {
        // Null arguments become empty arrays; out-of-range indices and duplicates are dropped.
        _coldMarkerIndices = NormalizeMarkerIndices(coldCellIndices);
        _hotMarkerIndices = NormalizeMarkerIndices(hotCellIndices);
        MarkDirty();
    }

    protected override bool HandlesSizeChanged => true;
    protected override bool HandlesMouseMove => true;

    public override bool UpdateAnimation(float deltaTime)
    {
        // The base animation runs first, and its need for frames is ORed into the result.
        var baseNeedsFrame = base.UpdateAnimation(deltaTime);

        if (!_isDataAnimationRunning)
            return baseNeedsFrame;

        // Example: with a duration of 0.45 and steps of 1/60, the fade ends after 27 frames.
        _dataAnimationTime += deltaTime;
        // At the end the time is pinned to the duration and the old data is released, so
        // GetDisplayValue returns the new values unchanged.
        if (_dataAnimationTime >= _dataAnimationDuration)
        {
            _dataAnimationTime = _dataAnimationDuration;
            _isDataAnimationRunning = false;
            _previousData = null;
        }

        MarkDirty();
        // Returns true while either animation still needs frames.
        return baseNeedsFrame || _isDataAnimationRunning;
    }

    public override void Measure(LayoutSizeF availableSize)
    {
        if (!Visible)
        {
            DesiredSize = LayoutSizeF.Empty;
            return;
        }

        // An unbounded or non-positive width falls back to 520; the height is always
        // PreferredHeight.
        var width = float.IsInfinity(availableSize.Width) || availableSize.Width <= 0
            ? 520f
            : availableSize.Width;

        DesiredSize = new LayoutSizeF(width, PreferredHeight);
    }

    public override void Arrange(RectangleF finalRect)
    {
        if (!Visible) return;
        // The bounds are stored as given and a redraw is queued.
        Bounds = finalRect;
        MarkDirty();
    }

    protected override void OnSizeChanged(LayoutSizeF size) => MarkDirty();

    public override void Draw(SKCanvas canvas)
    {
        // Nothing is drawn at zero size, and IsDirty is left as it is.
        if (!Visible || Bounds.Width <= 0 || Bounds.Height <= 0)
            return;

        var plot = GetPlotRect();
        // GetPlotRect keeps the plot at least one unit wide and high, so this skips drawing when
        // the control is too small for any cells.
        if (plot.Width <= 1 || plot.Height <= 1)
            return;

        // Layers are drawn in order: background, cells, guides, frame and labels over the cells,
        // and the hover last so the tooltip covers everything.
        DrawPlotBackground(canvas, plot);
        // The empty-state text replaces the cells when no data is set.
        if (_data == null)
            DrawEmptyState(canvas, plot);
        else
            DrawCells(canvas, plot);

        DrawMonthGuides(canvas, plot);
        DrawFrame(canvas, plot);
        DrawExtremaMarkers(canvas, plot);
        DrawHourLabels(canvas, plot);
        DrawMonthLabels(canvas, plot);
        if (ShowLegend) DrawLegend(canvas, plot);
        DrawHover(canvas, plot);

        IsDirty = false;
    }

    protected override void OnMouseMove(MouseEvent e)
    {
        // Hit testing uses the same rectangle and cell size as the drawing code.
        var next = GetCellIndexAt(e.Location);
        var hoverMoved = Math.Abs(_hoverPoint.X - e.Location.X) > 0.5f
            || Math.Abs(_hoverPoint.Y - e.Location.Y) > 0.5f;
        // The control redraws when the hovered cell changes, or when the pointer moves more than
        // half a unit within a cell so the tooltip follows it; moving over empty space triggers no
        // redraw.
        if (_hoveredIndex != next || (next >= 0 && hoverMoved))
        {
            _hoveredIndex = next;
            _hoverPoint = e.Location;
            MarkDirty();
        }
    }

    protected override void OnMouseLeave(MouseEvent e)
    {
        // The control redraws only if a cell was hovered.
        if (_hoveredIndex != -1)
        {
            _hoveredIndex = -1;
            MarkDirty();
        }
    }

    private SKRect GetPlotRect()
    {
        // Example: bounds 600×230, zero padding, scale 1 and a legend give a plot from (28, 24) to
        // (594, 164), which is 566 × 140.
        var leftAxis = 28f * _labelScale;
        const float rightPad = 6f;
        var bottomInset = ShowLegend ? PlotBottomInset : PlotBottomInsetWithoutLegend;
        // Math.Max keeps right above left and bottom above top by at least 1, even when the insets
        // exceed the bounds.
        return new SKRect(
            Padding.Left + leftAxis,
            Padding.Top + PlotTopInset,
            Math.Max(Padding.Left + leftAxis + 1, Bounds.Width - Padding.Right - rightPad),
            Math.Max(Padding.Top + PlotTopInset + 1, Bounds.Height - Padding.Bottom - bottomInset));
    }

    private void DrawPlotBackground(SKCanvas canvas, SKRect plot)
    {
        // Solar mode uses a deep navy zero baseline; other modes use a neutral theme color.
        using var paint = new SKPaint
        {
            IsAntialias = false,
            Style = SKPaintStyle.Fill,
            Color = GetZeroColor()
        };
        // Cells that are skipped (NaN, infinite or transparent zero) show this fill through.
        canvas.DrawRect(plot, paint);
    }

    private void DrawCells(SKCanvas canvas, SKRect plot)
    {
        using var paint = new SKPaint
        {
            IsAntialias = false,
            Style = SKPaintStyle.Fill
        };

        // Example: a plot 566 wide and 140 high gives cells about 1.55 × 5.83.
        var cellW = plot.Width / Days;
        var cellH = plot.Height / Hours;
        // Only the first 8760 values are drawn; a shorter array leaves the remaining cells showing
        // the background.
        var count = Math.Min(_data!.Length, ExpectedHourCount);

        canvas.Save();
        // The clip keeps the 0.2 overdraw below from spilling outside the plot.
        canvas.ClipRect(plot, antialias: false);

        for (var i = 0; i < count; i++)
        {
            var value = GetDisplayValue(i);
            // Non-finite values and transparent zeros are skipped, and GetCellIndexAt rejects the
            // same cells for hover.
            if (float.IsNaN(value) || float.IsInfinity(value) || IsTransparentZeroValue(value))
                continue;

            var day = i / Hours;
            var hour = i % Hours;
            paint.Color = GetColor(value);

            var left = plot.Left + day * cellW;
            // Each cell is widened and heightened by 0.2 so that non-antialiased neighbors overlap
            // without gaps; the last column snaps to the plot's right edge.
            var right = day == Days - 1 ? plot.Right : plot.Left + (day + 1) * cellW + 0.2f;
            // The y axis is inverted: hour 0 sits at the plot bottom, so top is the larger y and
            // bottom the smaller one.
            var top = plot.Bottom - hour * cellH;
            var bottom = plot.Bottom - (hour + 1) * cellH - 0.2f;
            canvas.DrawRect(left, bottom, right - left, top - bottom, paint);
        }

        canvas.Restore();
    }

    private void DrawExtremaMarkers(SKCanvas canvas, SKRect plot)
    {
        // Markers are drawn only with data and at least one non-empty marker list.
        if (_data == null || !HasExtremaMarkers)
            return;

        var cellW = plot.Width / Days;
        // Cold and hot markers are drawn separately, each with its own label and color.
        DrawExtremaMarker(canvas, plot, _coldMarkerIndices, "Coldest", SKColor.Parse("#5dade2"), cellW);
        DrawExtremaMarker(canvas, plot, _hotMarkerIndices, "Hottest", SKColor.Parse("#f06f53"), cellW);
    }

    private void DrawExtremaMarker(SKCanvas canvas, SKRect plot, IReadOnlyList<int> indices, string label, SKColor color, float cellW)
    {
        // An empty list draws nothing, which also protects the arrows[0] access below.
        if (indices.Count == 0)
            return;

        var scale = _labelScale;
        using var font = CreateFont(8.5f * scale, LabelFont.SmallBold);
        using var textPaint = new SKPaint
        {
            Color = color.WithAlpha(230),
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };
        using var linePaint = new SKPaint
        {
            Color = color.WithAlpha(190),
            StrokeWidth = 1.4f * scale,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            IsAntialias = true
        };
        using var fillPaint = new SKPaint
        {
            Color = color.WithAlpha(210),
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };

        // Hour indices collapse to day columns, so several extreme hours on one day share one
        // arrow.
        var arrows = indices
            .Select(index => index / Hours)
            .Distinct()
            .OrderBy(day => day)
            .ToArray();

        // Down-pointing arrows in temporal order, stacked over the plot top.
        foreach (var day in arrows)
        {
            // Each arrow is centered on its day column.
            var x = plot.Left + (day + 0.5f) * cellW;
            DrawDownArrow(canvas, x, plot.Top - 6f * scale, plot.Top - 1f * scale, scale, linePaint, fillPaint);
        }

        // The label sits over the earliest marked day and is clamped to stay inside the plot;
        // Math.Max keeps the range valid when the label is wider than the plot.
        var labelX = plot.Left + (arrows[0] + 0.5f) * cellW;
        var labelWidth = font.MeasureText(label);
        labelX = Math.Clamp(labelX, plot.Left + labelWidth * 0.5f, Math.Max(plot.Left + labelWidth * 0.5f, plot.Right - labelWidth * 0.5f));
        // Both labels are drawn at the same height, 10 × scale above the plot.
        canvas.DrawText(label, labelX, plot.Top - 10f * scale, SKTextAlign.Center, font, textPaint);
    }

    private static void DrawDownArrow(SKCanvas canvas, float x, float y0, float y1, float scale, SKPaint linePaint, SKPaint fillPaint)
    {
        // The shaft ends 3 × scale short of the tip, inside the triangle head.
        canvas.DrawLine(x, y0, x, y1 - 3f * scale, linePaint);
        using var path = new SKPath();
        // The head is a filled triangle 7 × scale wide and 4.5 × scale tall, with its point at y1.
        path.MoveTo(x, y1);
        path.LineTo(x - 3.5f * scale, y1 - 4.5f * scale);
        path.LineTo(x + 3.5f * scale, y1 - 4.5f * scale);
        path.Close();
        canvas.DrawPath(path, fillPaint);
    }

    private static void DrawHoveredCellBorder(SKCanvas canvas, SKRect plot, int day, int hour, float cellW, float cellH)
    {
        // Cell geometry mirrors DrawCells: y axis inverted (bottom is hour 0).
        var left = plot.Left + day * cellW;
        // Unlike DrawCells, there is no 0.2 overdraw, so the outline hugs the exact cell.
        var right = day == Days - 1 ? plot.Right : plot.Left + (day + 1) * cellW;
        var top = plot.Bottom - hour * cellH;
        var bottom = plot.Bottom - (hour + 1) * cellH;

        using var paint = new SKPaint
        {
            Color = SKColors.White.WithAlpha(165),
            StrokeWidth = 1f,
            Style = SKPaintStyle.Stroke,
            IsAntialias = false
        };
        canvas.Save();
        // The clip keeps the outline of an edge cell inside the plot.
        canvas.ClipRect(plot, antialias: false);
        canvas.DrawRect(left, bottom, right - left, top - bottom, paint);
        canvas.Restore();
    }

    private void DrawMonthGuides(SKCanvas canvas, SKRect plot)
    {
        using var guide = new SKPaint { Color = LabelColor.WithAlpha(45), StrokeWidth = 1f, IsAntialias = true };
        var accumulated = 0;
        // Eleven guides are drawn, one at each month boundary after January. Example: the first
        // sits at 31/365 of the plot width.
        for (var month = 1; month < MonthLengths.Length; month++)
        {
            accumulated += MonthLengths[month - 1];
            var x = plot.Left + plot.Width * (accumulated / (float)Days);
            canvas.DrawLine(x, plot.Top, x, plot.Bottom, guide);
        }
    }

    private void DrawFrame(SKCanvas canvas, SKRect plot)
    {
        using var frame = new SKPaint { Color = LabelColor.WithAlpha(75), StrokeWidth = 1f, Style = SKPaintStyle.Stroke, IsAntialias = true };
        canvas.DrawRect(plot, frame);
    }

    private void DrawHourLabels(SKCanvas canvas, SKRect plot)
    {
        using var font = CreateFont(9f * _labelScale);
        using var paint = CreateLabelPaint(170);

        // Ticks at 0, 6, 12, 18 and 24; 24 lands on the plot's top edge and 0 on its bottom.
        foreach (var hour in new[] { 0, 6, 12, 18, 24 })
        {
            var y = plot.Bottom - plot.Height * (hour / 24f);
            // The baseline is shifted down by 0.35 × font size to center the digits on the tick.
            y += font.Size * 0.35f;
            canvas.DrawText(hour.ToString(), plot.Left - 5f * _labelScale, y, SKTextAlign.Right, font, paint);
        }
    }

    private void DrawMonthLabels(SKCanvas canvas, SKRect plot)
    {
        using var font = CreateFont(9f * _labelScale);
        using var paint = CreateLabelPaint(170);

        // "Sep" is used as a representative label width, with 6 units of spacing added.
        var minSpacingPx = font.MeasureText("Sep") + 6f;
        // Example: a plot 200 wide gives about 16.7 per month; if "Sep" plus spacing needs 24,
        // only every other month (Jan, Mar, May, ...) is labeled.
        var step = plot.Width / MonthLabels.Length >= minSpacingPx ? 1 : 2;

        var accumulated = 0;
        for (var month = 0; month < MonthLabels.Length; month++)
        {
            var length = MonthLengths[month];
            if (month % step == 0)
            {
                // Each label is centered on its month's span, not on the boundary.
                var x = plot.Left + plot.Width * ((accumulated + length * 0.5f) / Days);
                canvas.DrawText(MonthLabels[month], x, plot.Bottom + 14f * _labelScale, SKTextAlign.Center, font, paint);
            }

            // Lengths accumulate for skipped months too, so the positions stay correct.
            accumulated += length;
        }
    }

    private void DrawLegend(SKCanvas canvas, SKRect plot)
    {
        // Wind direction and UTCI stress have no unit; solar and humidity units do not change with
        // UseImperialUnits.
        var unit = VisualizationMode switch
        {
            YearlyHeatmapMode.SolarRadiation => "Wh/m²",
            YearlyHeatmapMode.WindVelocity => UseImperialUnits ? "mph" : "m/s",
            YearlyHeatmapMode.UtciTemperature => UseImperialUnits ? "°F" : "°C",
            YearlyHeatmapMode.Precipitation or YearlyHeatmapMode.PrecipitationChange => UseImperialUnits ? "in" : "mm",
            YearlyHeatmapMode.RelativeHumidity => "%",
            _ => ""
        };

        var unitWidth = 0f;
        if (!string.IsNullOrWhiteSpace(unit))
        {
            using var unitFont = CreateFont(8f * _labelScale);
            unitWidth = LegendUnitGap + unitFont.MeasureText(unit);
        }

        // Room is reserved for the unit text plus an 8-unit margin.
        var availableWidth = Math.Max(0f, plot.Width - 8f - unitWidth);
        var isUtci = VisualizationMode == YearlyHeatmapMode.UtciStress;
        // The UTCI stress legend spans the whole plot. Other legends prefer 55% of the plot,
        // clamped to 170..360 × scale, then capped by the available width. Example: a plot 566
        // wide at scale 1 gives about 311.
        var legendWidth = isUtci ? plot.Width : Math.Min(360f * _labelScale, Math.Max(170f * _labelScale, plot.Width * 0.55f));
        legendWidth = Math.Min(legendWidth, isUtci ? plot.Width : availableWidth);
        // The legend is skipped when too little width is left.
        if (legendWidth <= 1) return;

        var legendX = isUtci ? plot.Left : plot.Left + (plot.Width - legendWidth) * 0.5f;
        var legendY = plot.Bottom + LegendGap;
        var legendRect = new SKRect(legendX, legendY, legendX + legendWidth, legendY + LegendHeight);
        var radius = LegendHeight * 0.5f;

        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        canvas.Save();
        // The rounded clip gives the bar pill-shaped ends for both the segments and the gradient.
        canvas.ClipRoundRect(new SKRoundRect(legendRect, radius, radius), SKClipOperation.Intersect, antialias: true);

        if (isUtci)
        {
            var segments = GetUtciStressSegments();
            // The ten stress bands get equal widths regardless of their temperature ranges.
            var segW = legendRect.Width / segments.Length;
            for (var i = 0; i < segments.Length; i++)
            {
                paint.Color = segments[i].Color;
                // Each segment overlaps the next by 0.5 to hide seams; the last one snaps to the
                // bar's right edge.
                var segRect = new SKRect(legendRect.Left + i * segW, legendRect.Top, i == segments.Length - 1 ? legendRect.Right : legendRect.Left + (i + 1) * segW + 0.5f, legendRect.Bottom);
                canvas.DrawRect(segRect, paint);
            }
        }
        else
        {
            // Stop positions come pre-normalized to 0..1 along the bar, so the gradient spaces
            // colors by value, not evenly.
            var stops = GetLegendStops();
            using var shader = SKShader.CreateLinearGradient(
                new SKPoint(legendRect.Left, legendRect.Top),
                new SKPoint(legendRect.Right, legendRect.Top),
                stops.Select(s => s.Color).ToArray(),
                stops.Select(s => s.Position).ToArray(),
                SKShaderTileMode.Clamp);
            paint.Shader = shader;
            canvas.DrawRect(legendRect, paint);
            paint.Shader = null;
        }
        // The clip is restored before drawing labels so they are not cut off by the bar's clip.
        canvas.Restore();

        if (isUtci)
            DrawUtciStressLegendLabels(canvas, legendRect);
        else
            DrawLegendLabels(canvas, legendRect, unit);
    }

    private void DrawLegendLabels(SKCanvas canvas, SKRect legendRect, string unit)
    {
        using var font = CreateFont(8f * _labelScale);
        using var paint = CreateLabelPaint(170);

        foreach (var label in GetLegendLabels())
        {
            var x = legendRect.Left + legendRect.Width * label.Position;
            // Labels at the ends are aligned inward so they do not overhang the bar; the others
            // are centered.
            var align = label.Position <= 0.001f ? SKTextAlign.Left :
                        label.Position >= 0.999f ? SKTextAlign.Right : SKTextAlign.Center;
            canvas.DrawText(label.Text, x, legendRect.Bottom + LegendLabelOffset, align, font, paint);
        }

        // The unit follows the bar's right end on the label baseline; DrawLegend already reserved
        // its width.
        if (!string.IsNullOrWhiteSpace(unit))
            canvas.DrawText(unit, legendRect.Right + LegendUnitGap, legendRect.Bottom + LegendLabelOffset, SKTextAlign.Left, font, paint);
    }

    private void DrawUtciStressLegendLabels(SKCanvas canvas, SKRect legendRect)
    {
        var segments = GetUtciStressSegments();
        var segW = legendRect.Width / segments.Length;
        // The segment width is divided by LabelScale so the size thresholds work in unscaled
        // units.
        var segmentLogicalWidth = segW / _labelScale;
        // Example: a bar 566 wide at scale 1 gives 56.6 per segment, which selects 5.8.
        var baseFontSize = segmentLogicalWidth >= 78 ? 7.0f
            : segmentLogicalWidth >= 64 ? 6.4f
            : segmentLogicalWidth >= 52 ? 5.8f
            : 5.2f;

        using var font = CreateFont(baseFontSize * _labelScale);
        using var paint = CreateLabelPaint(170);

        for (var i = 0; i < segments.Length; i++)
        {
            // Labels are drawn in lowercase, centered under each band.
            var labelText = segments[i].Label.ToLowerInvariant();
            var cx = legendRect.Left + segW * (i + 0.5f);
            canvas.DrawText(labelText, cx, legendRect.Bottom + LegendLabelOffset, SKTextAlign.Center, font, paint);
        }
    }

    private void DrawEmptyState(SKCanvas canvas, SKRect plot)
    {
        // This text uses a fixed size of 10 and ignores LabelScale.
        using var font = CreateFont(10f);
        using var paint = CreateLabelPaint(150);
        canvas.DrawText("Waiting for hourly data", plot.MidX, plot.MidY + font.Size * 0.35f, SKTextAlign.Center, font, paint);
    }

    private int GetCellIndexAt(PointF point)
    {
        // Returns -1 for no hit; this also covers the case where the control was never laid out.
        if (_data == null || Bounds.Width <= 0 || Bounds.Height <= 0)
            return -1;

        var plot = GetPlotRect();
        // The right and bottom edges are exclusive, matching the cell layout.
        if (point.X < plot.Left || point.X >= plot.Right || point.Y < plot.Top || point.Y >= plot.Bottom)
            return -1;

        var cellW = plot.Width / Days;
        var cellH = plot.Height / Hours;
        // The clamps guard against float rounding at the edges. Example: x = left + 10 with cellW
        // 1.55 gives day 6, and y = bottom − 12 with cellH 5.83 gives hour 2, so the index is 146.
        var day = Math.Clamp((int)((point.X - plot.Left) / cellW), 0, Days - 1);
        var hour = Math.Clamp((int)((plot.Bottom - point.Y) / cellH), 0, Hours - 1);
        var index = day * Hours + hour;
        var count = Math.Min(_data.Length, ExpectedHourCount);
        // Cells beyond a short data array are not hoverable.
        if (index < 0 || index >= count)
            return -1;

        var value = GetDisplayValue(index);
        // Cells that DrawCells skips return -1, so holes show no tooltip.
        if (!float.IsNaN(value) && !float.IsInfinity(value) && !IsTransparentZeroValue(value))
            return index;

        return -1;
    }

    private float GetDisplayValue(int index)
    {
        // Out-of-range indices yield NaN, which every caller treats as "nothing to show".
        if (_data == null || index < 0 || index >= _data.Length)
            return float.NaN;

        var current = _data[index];
        // Outside a fade, or past the end of the old array, the current value is shown as is.
        if (!_isDataAnimationRunning || _previousData == null || index >= _previousData.Length)
            return current;

        var previous = _previousData[index];
        // If either end is non-finite there is no fade: the finite side, or the current value, is
        // shown until the animation ends.
        if (float.IsNaN(previous) || float.IsInfinity(previous))
            return current;
        if (float.IsNaN(current) || float.IsInfinity(current))
            return previous;

        // The old and new values are blended by the eased progress.
        return Helpers.Lerp(previous, current, GetDataAnimationProgress());
    }

    /// <summary>Interpolated value shown for another normalized cell (e.g. comparison chart cross-highlight).</summary>
    internal float GetCellValue(int index) => GetDisplayValue(index);

    private void RecalculateAnomalyScale()
    {
        // Outside change mode the scale resets to 1.
        if (!IsPrecipitationChange || _data == null)
        {
            _anomalyScale = 1f;
            return;
        }

        // Only finite values within the first 8760 count toward the peak magnitude.
        var count = Math.Min(_data.Length, ExpectedHourCount);
        var maxAbs = 0f;
        for (var i = 0; i < count; i++)
        {
            if (float.IsFinite(_data[i]))
                maxAbs = Math.Max(maxAbs, Math.Abs(_data[i]));
        }

        _anomalyScale = NiceAnomalyScale(maxAbs);
    }

    // Rounds a data magnitude up to the nearest 1/2/5 x 10^k (the familiar axis ticks) so the
    // whole color ramp sits inside the annotated span.
    internal static float NiceAnomalyScale(float maxAbs)
    {
        // Non-finite or near-zero peaks give 1, so the ramp never collapses to zero width.
        // Example: 3.7 gives 5, 0.23 gives 0.5, and 12 gives 20.
        if (!float.IsFinite(maxAbs) || maxAbs <= 0.001f)
            return 1f;

        var exponent = Math.Floor(Math.Log10(maxAbs));
        var magnitude = Math.Pow(10, exponent);
        var normalized = maxAbs / magnitude;
        // Exactly 1, 2 or 5 times a power of ten stays unchanged; anything above 5 rounds up to
        // the next power of ten.
        var nice = normalized <= 1 ? 1 : normalized <= 2 ? 2 : normalized <= 5 ? 5 : 10;
        return (float)(nice * magnitude);
    }

    // Brown-to-teal 5-stop ramp, white at zero, symmetric about zero at ±_anomalyScale.
    private (float Value, SKColor Color)[] GetPrecipitationAnomalyStops()
    {
        // The 0.001 floor keeps the stops strictly ascending for GetContinuousColor.
        var scale = Math.Max(0.001f, _anomalyScale);
        return
        [
            (-scale, SKColor.Parse("#8C510A")),
            (-scale * 0.5f, SKColor.Parse("#D8B365")),
            (0f, SKColor.Parse("#F5F5F5")),
            (scale * 0.5f, SKColor.Parse("#5AB4AC")),
            (scale, SKColor.Parse("#01665E"))
        ];
    }

    private (string Text, float Position)[] GetAnomalyLegendLabels()
    {
        // Labels sit at both ends and at the middle; with symmetric stops, 0 falls at position
        // 0.5.
        var scale = Math.Max(0.001f, _anomalyScale);
        return
        [
            (FormatAnomalyLegendLabel(-scale), 0f),
            ("0", 0.5f),
            (FormatAnomalyLegendLabel(scale), 1f)
        ];
    }

    private string FormatAnomalyLegendLabel(float millimeters)
    {
        // Imperial labels always use two decimals. The format's third section prints exactly zero
        // as "0" without a sign.
        if (UseImperialUnits)
            return $"{MmToInches(millimeters):+0.00;-0.00;0}";

        // Metric decimals shrink as the magnitude grows. Example: 20 gives "+20", 5 gives "+5.0",
        // and 0.5 gives "+0.50".
        if (Math.Abs(millimeters) >= 10f)
            return $"{millimeters:+0;-0;0}";

        if (Math.Abs(millimeters) >= 1f)
            return $"{millimeters:+0.0;-0.0;0}";

        return $"{millimeters:+0.00;-0.00;0}";
    }

    private string FormatSignedPrecipitation(float millimeters)
    {
        // The change is shown signed with two decimals; input is millimeters and is converted only
        // for display.
        if (!UseImperialUnits)
            return $"{millimeters:+0.00;-0.00;0} mm";

        var inches = MmToInches(millimeters);
        return $"{inches:+0.00;-0.00;0} in";
    }

    private string FormatAbsolutePrecipitation(float millimeters)
    {
        // Absolute amounts use one decimal in mm and two in inches.
        if (!UseImperialUnits)
            return $"{millimeters:0.0} mm";

        return $"{MmToInches(millimeters):0.00} in";
    }

    private float GetDataAnimationProgress()
    {
        // A near-zero duration jumps straight to the final values.
        if (_dataAnimationDuration <= 0.001f) return 1f;
        // Elapsed time is turned into a 0..1 fraction, then eased.
        var t = Math.Clamp(_dataAnimationTime / _dataAnimationDuration, 0f, 1f);
        return Helpers.ApplyEasing(t, EasingType.EaseOutCubic);
    }

    private void DrawHover(SKCanvas canvas, SKRect plot)
    {
        // Guards against a stale index from a shorter data array.
        if (_data == null || _hoveredIndex < 0 || _hoveredIndex >= _data.Length)
            return;

        var day = _hoveredIndex / Hours;
        var hour = _hoveredIndex % Hours;
        var cellW = plot.Width / Days;
        var cellH = plot.Height / Hours;

        DrawHoveredCellBorder(canvas, plot, day, hour, cellW, cellH);

        var value = GetDisplayValue(_hoveredIndex);
        var (month, dayInMonth) = GetMonthAndDay(day);
        string[] lines;
        // The four-line comparison tooltip is used only in change mode, and only when both raw
        // series cover the hovered index; otherwise it falls back to two lines.
        if (IsPrecipitationChange && _hoverPresent != null && _hoveredIndex < _hoverPresent.Length
            && _hoverProjected != null && _hoveredIndex < _hoverProjected.Length)
        {
            var present = _hoverPresent[_hoveredIndex];
            var projected = _hoverProjected[_hoveredIndex];
            lines =
            [
                $"{MonthLabels[month]} {dayInMonth}, {hour:00}:00",
                _comparisonPresentCaption + ": " + FormatAbsolutePrecipitation(present),
                _comparisonProjectedCaption + ": " + FormatAbsolutePrecipitation(projected),
                "Change: " + FormatSignedPrecipitation(value),
            ];
        }
        else
        {
            lines =
            [
                $"{MonthLabels[month]} {dayInMonth}, {hour:00}:00",
                $"{GetHoverLabel()}: {FormatHoverValue(value)}",
            ];
        }
        // The tooltip is anchored 14 units right of the pointer and kept within the control's own
        // rectangle; DrawTooltip adds its own offset.
        DrawTooltip(canvas, lines, new SKPoint(_hoverPoint.X + 14, _hoverPoint.Y), new SKRect(0, 0, Bounds.Width, Bounds.Height));
    }

    /// <summary>
    /// Each mode maps its raw value to a color; unknown modes give transparent cells.
    /// </summary>
    private SKColor GetColor(float value) => VisualizationMode switch
    {
        YearlyHeatmapMode.SolarRadiation => GetContinuousColor(value, GetSolarStops()),
        YearlyHeatmapMode.WindVelocity => GetContinuousColor(value, GetWindVelocityStops()),
        YearlyHeatmapMode.WindDirection => GetContinuousColor(NormalizeDirection(value), GetWindDirectionStops()),
        YearlyHeatmapMode.UtciTemperature => GetContinuousColor(value, GetUtciTemperatureStops()),
        YearlyHeatmapMode.UtciStress => GetUtciStressColor(value),
        YearlyHeatmapMode.Precipitation => value <= 0.001f ? GetZeroColor() : GetContinuousColor(value, GetPrecipitationStops()),
        YearlyHeatmapMode.PrecipitationChange => GetContinuousColor(value, GetPrecipitationAnomalyStops()),
        YearlyHeatmapMode.RelativeHumidity => GetContinuousColor(value, GetRelativeHumidityStops()),
        _ => SKColors.Transparent
    };

    /// <summary>
    /// Plot background / zero-fill color depends on the mode: solar radiation uses the deep navy
    /// "nighttime / dark" baseline; everything else uses a neutral color that follows the
    /// light or dark theme. When
    /// <see cref="TransparentZeroValues"/> is set the background (and any skipped zero cells)
    /// are fully transparent so the surrounding container shows through.
    /// </summary>
    private SKColor GetZeroColor()
    {
        // With transparency on, the plot background is also transparent, not just the skipped
        // cells.
        if (TransparentZeroValues)
            return SKColors.Transparent;

        return VisualizationMode switch
        {
            YearlyHeatmapMode.SolarRadiation => SKColor.Parse("#303a5c"),
            _ => StyleManager.CurrentTheme.IsDarkMode ? new SKColor(37, 43, 54) : new SKColor(241, 245, 248)
        };
    }

    /// <summary>
    /// Stops must be ascending by value. Values outside the range clamp to the end colors; values
    /// inside blend linearly between the bracketing pair. Example: solar 175 lies halfway between
    /// 100 and 250, giving the midpoint of those two colors.
    /// </summary>
    private static SKColor GetContinuousColor(float value, (float Value, SKColor Color)[] stops)
    {
        if (value <= stops[0].Value)
            return stops[0].Color;

        if (value >= stops[^1].Value)
            return stops[^1].Color;

        for (var i = 0; i < stops.Length - 1; i++)
        {
            var (start, startColor) = stops[i];
            var (end, endColor) = stops[i + 1];
            if (value <= end)
            {
                var t = (value - start) / (end - start);
                return Helpers.LerpColor(startColor, endColor, Math.Clamp(t, 0f, 1f));
            }
        }

        // Reached only when no comparison above holds, for example with NaN.
        return stops[^1].Color;
    }

    private static float NormalizeDirection(float degrees)
    {
        // C# % keeps the sign, so negatives are shifted up. Example: -90 becomes 270, and 725
        // becomes 5.
        var value = degrees % 360f;
        if (value < 0) value += 360f;
        return value;
    }

    /// <summary>
    /// The solar ramp spans 0..950, and GetLegendLabels places its ticks as fractions of 950.
    /// </summary>
    private static (float Value, SKColor Color)[] GetSolarStops() =>
    [
        (0f, SKColor.Parse("#303a5c")),
        (100f, SKColor.Parse("#5f264f")),
        (250f, SKColor.Parse("#b52b31")),
        (400f, SKColor.Parse("#f26419")),
        (600f, SKColor.Parse("#ffd12a")),
        (800f, SKColor.Parse("#ffff66")),
        (950f, SKColor.Parse("#fffde8"))
    ];

    /// <summary>
    /// The metric legend labels cover 0..12, matching this ramp's range.
    /// </summary>
    private static (float Value, SKColor Color)[] GetWindVelocityStops() =>
    [
        (0f, SKColor.Parse("#283593")),
        (2f, SKColor.Parse("#42A5F5")),
        (4f, SKColor.Parse("#26A69A")),
        (7f, SKColor.Parse("#FFEE58")),
        (10f, SKColor.Parse("#FF7043")),
        (12f, SKColor.Parse("#B71C1C"))
    ];

    /// <summary>
    /// The ramp starts and ends with the same color, so 0° and 360° look identical.
    /// </summary>
    private static (float Value, SKColor Color)[] GetWindDirectionStops() =>
    [
        (0f, SKColor.Parse("#4cc9f0")),
        (45f, SKColor.Parse("#4895ef")),
        (90f, SKColor.Parse("#43aa8b")),
        (135f, SKColor.Parse("#90be6d")),
        (180f, SKColor.Parse("#f9c74f")),
        (225f, SKColor.Parse("#f3722c")),
        (270f, SKColor.Parse("#c77dff")),
        (315f, SKColor.Parse("#7209b7")),
        (360f, SKColor.Parse("#4cc9f0"))
    ];

    /// <summary>
    /// The span is -30..46, 76 degrees, which the UTCI legend positions divide by.
    /// </summary>
    private static (float Value, SKColor Color)[] GetUtciTemperatureStops() =>
    [
        (-30f, SKColor.Parse("#283593")),
        (-13f, SKColor.Parse("#1976d2")),
        (0f, SKColor.Parse("#4fc3f7")),
        (9f, SKColor.Parse("#26a69a")),
        (26f, SKColor.Parse("#fdd835")),
        (32f, SKColor.Parse("#fb8c00")),
        (38f, SKColor.Parse("#e53935")),
        (46f, SKColor.Parse("#8e0000"))
    ];

    /// <summary>
    /// The imperial legend labels are rounded inch equivalents at the same 5, 10 and 20 mm
    /// positions.
    /// </summary>
    private static (float Value, SKColor Color)[] GetPrecipitationStops() =>
    [
        (0f, new SKColor(180, 220, 255)),
        (5f, new SKColor(110, 175, 235)),
        (10f, new SKColor(50, 120, 200)),
        (15f, new SKColor(25, 65, 160)),
        (20f, new SKColor(10, 25, 110))
    ];

    private static (float Value, SKColor Color)[] GetRelativeHumidityStops() =>
    [
        (0f, SKColor.Parse("#f7fbff")),
        (25f, SKColor.Parse("#c6dbef")),
        (50f, SKColor.Parse("#6baed6")),
        (75f, SKColor.Parse("#2171b5")),
        (100f, SKColor.Parse("#08306b"))
    ];

    private bool IsTransparentZeroValue(float value)
    {
        // Without the option, nothing counts as a hole.
        if (!TransparentZeroValues)
            return false;
        if (!IsPrecipitationChange)
            return value <= 0.001f;
        // Anomaly values are signed; any near-zero delta counts as unspecified.
        return Math.Abs(value) <= 0.001f;
    }

    private static SKColor GetUtciStressColor(float utci)
    {
        // Lower bounds are exclusive. Example: exactly 26 falls into the green "no stress" band.
        // The thresholds match GetUtciStressLabel.
        if (utci > 46f) return SKColor.Parse("#5c0000");
        if (utci > 38f) return SKColor.Parse("#d10000");
        if (utci > 32f) return SKColor.Parse("#ff5500");
        if (utci > 26f) return SKColor.Parse("#ffaa00");
        if (utci > 9f) return SKColor.Parse("#009900");
        if (utci > 0f) return SKColor.Parse("#00cccc");
        if (utci > -13f) return SKColor.Parse("#3399ff");
        if (utci > -27f) return SKColor.Parse("#0000ff");
        if (utci > -40f) return SKColor.Parse("#3300cc");
        return SKColor.Parse("#330066");
    }

    /// <summary>
    /// Positions are fractions of each ramp's value span, so the ticks line up with the gradient
    /// from GetLegendStops.
    /// </summary>
    private (string Text, float Position)[] GetLegendLabels() => VisualizationMode switch
    {
        YearlyHeatmapMode.SolarRadiation => [("0", 0f), ("300", 300f / 950f), ("600", 600f / 950f), ("950", 1f)],
        YearlyHeatmapMode.WindVelocity => UseImperialUnits
            ? [("0", 0f), ("9", 9f / 27f), ("18", 18f / 27f), ("27", 1f)]
            : [("0", 0f), ("4", 4f / 12f), ("8", 8f / 12f), ("12", 1f)],
        YearlyHeatmapMode.WindDirection => [("N", 0f), ("E", 90f / 360f), ("S", 180f / 360f), ("W", 270f / 360f), ("N", 1f)],
        YearlyHeatmapMode.UtciTemperature => UseImperialUnits
            ? [("-22", 0f), ("32", (0f + 30f) / 76f), ("86", (30f + 30f) / 76f), ("115", 1f)]
            : [("-30", 0f), ("0", (0f + 30f) / 76f), ("30", (30f + 30f) / 76f), ("46", 1f)],
        YearlyHeatmapMode.UtciStress => [("cold", 0.08f), ("no stress", 0.55f), ("heat", 0.92f)],
        YearlyHeatmapMode.Precipitation => UseImperialUnits
            ? [("0", 0f), ("0.2", 5f / 20f), ("0.4", 10f / 20f), ("0.8", 1f)]
            : [("0", 0f), ("5", 5f / 20f), ("10", 10f / 20f), ("20", 1f)],
        YearlyHeatmapMode.PrecipitationChange => GetAnomalyLegendLabels(),
        YearlyHeatmapMode.RelativeHumidity => [("0", 0f), ("25", 0.25f), ("50", 0.5f), ("75", 0.75f), ("100", 1f)],
        _ => Array.Empty<(string, float)>()
    };

    /// <summary>
    /// Ordered coldest to hottest; the colors match GetUtciStressColor's bands, and the legend
    /// draws them left to right.
    /// </summary>
    private (SKColor Color, string Label)[] GetUtciStressSegments() =>
    [
        (SKColor.Parse("#330066"), "Extreme cold"),
        (SKColor.Parse("#3300cc"), "Very strong cold"),
        (SKColor.Parse("#0000ff"), "Strong cold"),
        (SKColor.Parse("#3399ff"), "Moderate cold"),
        (SKColor.Parse("#00cccc"), "Slight cold"),
        (SKColor.Parse("#009900"), "No stress"),
        (SKColor.Parse("#ffaa00"), "Moderate heat"),
        (SKColor.Parse("#ff5500"), "Strong heat"),
        (SKColor.Parse("#d10000"), "Very strong heat"),
        (SKColor.Parse("#5c0000"), "Extreme heat"),
    ];

    private (SKColor Color, float Position)[] GetLegendStops()
    {
        (float Value, SKColor Color)[] stops = VisualizationMode switch
        {
            YearlyHeatmapMode.SolarRadiation => GetSolarStops(),
            YearlyHeatmapMode.WindVelocity => GetWindVelocityStops(),
            YearlyHeatmapMode.WindDirection => GetWindDirectionStops(),
            YearlyHeatmapMode.UtciTemperature => GetUtciTemperatureStops(),
            YearlyHeatmapMode.Precipitation => GetPrecipitationStops(),
            YearlyHeatmapMode.PrecipitationChange => GetPrecipitationAnomalyStops(),
            YearlyHeatmapMode.RelativeHumidity => GetRelativeHumidityStops(),
            _ => GetSolarStops()
        };

        // Stops are normalized to the ramp's range. Example: solar 250 maps to 250/950 ≈ 0.263.
        // The 0.0001 span floor prevents division by zero.
        var min = stops[0].Value;
        var max = stops[^1].Value;
        var span = Math.Max(0.0001f, max - min);
        return stops.Select(s => (s.Color, Position: Math.Clamp((s.Value - min) / span, 0f, 1f))).ToArray();
    }

    private static (int Month, int Day) GetMonthAndDay(int dayIndex)
    {
        // Returns a 0-based month and a 1-based day. Example: index 59 gives remaining 60, then 29
        // after January; that exceeds 28, leaving 1 after February, so the result is March 1.
        var remaining = Math.Clamp(dayIndex, 0, Days - 1) + 1;
        for (var month = 0; month < MonthLengths.Length; month++)
        {
            if (remaining <= MonthLengths[month])
                return (month, remaining);
            remaining -= MonthLengths[month];
        }

        // Unreachable after the clamp above, since the months sum to 365.
        return (MonthLengths.Length - 1, MonthLengths[^1]);
    }

    private string GetHoverLabel() => VisualizationMode switch
    {
        YearlyHeatmapMode.SolarRadiation => "Radiation",
        YearlyHeatmapMode.WindVelocity => "Wind velocity",
        YearlyHeatmapMode.WindDirection => "Wind direction",
        YearlyHeatmapMode.UtciTemperature => "UTCI",
        YearlyHeatmapMode.UtciStress => "Thermal stress",
        YearlyHeatmapMode.Precipitation => "Precipitation",
        YearlyHeatmapMode.PrecipitationChange => "Change",
        YearlyHeatmapMode.RelativeHumidity => "Relative humidity",
        _ => "Value"
    };

    /// <summary>
    /// Stored values are metric and are converted only for this text.
    /// </summary>
    private string FormatHoverValue(float value) => VisualizationMode switch
    {
        YearlyHeatmapMode.SolarRadiation => $"{value:0} Wh/m2",
        YearlyHeatmapMode.WindVelocity => UseImperialUnits
            ? $"{MpsToMph(value):0.0} mph"
            : $"{value:0.0} m/s",
        YearlyHeatmapMode.WindDirection => $"{NormalizeDirection(value):0}° ({DirectionLabel(value)})",
        YearlyHeatmapMode.UtciTemperature => UseImperialUnits
            ? $"{CelsiusToFahrenheit(value):0.0} °F"
            : $"{value:0.0} °C",
        YearlyHeatmapMode.UtciStress => UseImperialUnits
            ? $"{GetUtciStressLabel(value)} ({CelsiusToFahrenheit(value):0.0} °F)"
            : $"{GetUtciStressLabel(value)} ({value:0.0} °C)",
        YearlyHeatmapMode.Precipitation => FormatAbsolutePrecipitation(value),
        YearlyHeatmapMode.PrecipitationChange => FormatSignedPrecipitation(value),
        YearlyHeatmapMode.RelativeHumidity => $"{value:0}%",
        _ => $"{value:0.##}"
    };

    private static string DirectionLabel(float degrees)
    {
        string[] labels =
        {
            "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE",
            "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW"
        };

        var normalized = NormalizeDirection(degrees);
        // Sixteen 22.5° sectors; the modulo maps 360 back to N. Math.Round rounds halves to even,
        // so 11.25° gives N and 33.75° gives NE. Example: 200° gives 8.89, rounded to 9, which is
        // SSW.
        var index = (int)Math.Round(normalized / 22.5f) % labels.Length;
        return labels[index];
    }

    private static string GetUtciStressLabel(float utci)
    {
        // Same exclusive thresholds as GetUtciStressColor, so label and color always agree.
        if (utci > 46f) return "Extreme heat";
        if (utci > 38f) return "Very strong heat";
        if (utci > 32f) return "Strong heat";
        if (utci > 26f) return "Moderate heat";
        if (utci > 9f) return "No stress";
        if (utci > 0f) return "Slight cold";
        if (utci > -13f) return "Moderate cold";
        if (utci > -27f) return "Strong cold";
        if (utci > -40f) return "Very strong cold";
        return "Extreme cold";
    }

    /// <summary>
    /// True when either marker list is non-empty.
    /// </summary>
    private bool HasExtremaMarkers => _coldMarkerIndices.Length > 0 || _hotMarkerIndices.Length > 0;

    private static int[] NormalizeMarkerIndices(IEnumerable<int>? indices) =>
        indices?.Where(index => index >= 0 && index < ExpectedHourCount).Distinct().OrderBy(index => index).ToArray()
        ?? Array.Empty<int>();

    private static bool DataEquals(float[] current, float[] next)
    {
        if (current.Length != next.Length)
            return false;

        for (var i = 0; i < current.Length; i++)
        {
            // NaN positions must match. Two NaNs compare as equal, because the NaN difference
            // fails the > test.
            if (float.IsNaN(current[i]) != float.IsNaN(next[i]) || Math.Abs(current[i] - next[i]) > 0.0001f)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Standard °C to °F conversion, used only for display.
    /// </summary>
    private static float CelsiusToFahrenheit(float value) => value * 9f / 5f + 32f;
    private static float MpsToMph(float value) => value * MetersPerSecondToMilesPerHour;
    private static float MmToInches(float value) => value * MillimetersToInches;

    private void DrawTooltip(SKCanvas canvas, string[] lines, SKPoint anchor, SKRect bounds)
    {
        if (lines.Length == 0)
            return;

        using var font = CreateFont(LabelFont.ToolTip);
        using var textPaint = CreateThemeTextPaint();
        using var background = new SKPaint { Color = StyleManager.GetColor(ColorKey.TooltipBackground), Style = SKPaintStyle.Fill, IsAntialias = true };
        using var border = new SKPaint { Color = StyleManager.GetColor(ColorKey.Text).WithAlpha(35), StrokeWidth = 1f, Style = SKPaintStyle.Stroke, IsAntialias = true };

        // Width is the widest line plus 12 units of padding on each side. Example: two lines at
        // font size 12 give a height of 2 × 16 + 14 = 46.
        var width = lines.Max(line => font.MeasureText(line)) + 24f;
        var lineHeight = font.Size + 4f;
        var height = lines.Length * lineHeight + 14f;
        // The preferred spot is 12 units right of and below the anchor.
        var x = anchor.X + 12f;
        var y = anchor.Y + 12f;

        // The tooltip flips to the left or upward of the anchor when it would cross the 4-unit
        // margin.
        if (x + width > bounds.Right - 4f)
            x = anchor.X - width - 12f;
        if (y + height > bounds.Bottom - 4f)
            y = anchor.Y - height - 12f;

        // The final clamp keeps it inside the margin; Math.Max pins it to the left or top when it
        // is larger than the bounds.
        x = Math.Clamp(x, bounds.Left + 4f, Math.Max(bounds.Left + 4f, bounds.Right - width - 4f));
        y = Math.Clamp(y, bounds.Top + 4f, Math.Max(bounds.Top + 4f, bounds.Bottom - height - 4f));

        var rect = new SKRect(x, y, x + width, y + height);
        canvas.DrawRoundRect(rect, 4f, 4f, background);
        canvas.DrawRoundRect(rect, 4f, 4f, border);

        // The first baseline sits 7 units below the top plus one font size; each later line moves
        // down by lineHeight.
        var textY = rect.Top + 7f + font.Size;
        foreach (var line in lines)
        {
            canvas.DrawText(line, rect.Left + 12f, textY, SKTextAlign.Left, font, textPaint);
            textY += lineHeight;
        }
    }

    private SKFont CreateFont(LabelFont font)
    {
        // Uses the preset size for this font kind, ignoring LabelScale.
        var preset = StyleManager.GetPreset(font);
        return CreateFont(preset.Size, font);
    }

    private SKFont CreateFont(float size) => CreateFont(size, LabelFont.Default);

    /// <summary>
    /// A report style typeface, when set, replaces the themed typeface for every text on this
    /// control.
    /// </summary>
    private SKFont CreateFont(float size, LabelFont font) => new(ReportStyle?.Typeface ?? StyleManager.GetTypeface(font, StyleManager.GetPreset(font).Style), size, 1f, 0f)
    {
        Subpixel = true,
        Hinting = SKFontHinting.Slight,
        Edging = SKFontEdging.Antialias
    };

    /// <summary>
    /// Label text uses LabelColor with the given alpha, so different labels can share one color at
    /// different strengths.
    /// </summary>
    private SKPaint CreateLabelPaint(byte alpha) => new()
    {
        Color = LabelColor.WithAlpha(alpha),
        IsAntialias = true,
        Style = SKPaintStyle.Fill
    };

    private static SKPaint CreateThemeTextPaint() => new()
    {
        Color = StyleManager.GetColor(ColorKey.Text),
        IsAntialias = true,
        Style = SKPaintStyle.Fill
    };
}
