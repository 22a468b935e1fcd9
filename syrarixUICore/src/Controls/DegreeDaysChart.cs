/*
 * Draws a twelve-month diverging bar chart that counts, for each calendar month, how much of the
 * weather data lay above a cooling setpoint (bars rising from zero) and below a heating setpoint
 * (bars falling from zero). SetData stores the series, and every Draw bins them into hour counts
 * with GetMonthlyValues. GetScale then picks a symmetric axis from the largest bin, and the Draw
 * helpers paint the grid, bars, frame, labels, legend and hover tooltip on the one plot rectangle
 * that GetPlotRect returns. Setters and mouse handlers only change fields and call MarkDirty, and
 * Draw clears IsDirty when it finishes. Mouse hit-testing reuses GetPlotRect, so the hovered
 * column matches the painted one.
 */
using System.Drawing;
using SkiaSharp;

namespace syrarix.UI.Core.Controls;

public sealed class DegreeDaysChart : Control
{
    private const int MonthCount = 12;

    private static readonly string[] MonthLabels =
    [
        "Jan", "Feb", "Mar", "Apr", "May", "Jun",
        "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"
    ];

    private static readonly SKColor CoolingColor = SKColor.Parse("#E88E83");
    private static readonly SKColor HeatingColor = SKColor.Parse("#8BB7D8");

    /// <summary>
    /// Null when no daily data or an empty array was given; Draw then shows the empty state and
    /// GetMonthAt disables hovering, even if hourly data is present.
    /// </summary>
    private syrarix.Data.DailyWeather[]? _dailyData;
    /// <summary>
    /// When non-null, GetMonthlyValues counts these hourly readings and ignores the daily averages
    /// entirely.
    /// </summary>
    private syrarix.Data.HourlyWeatherData[]? _hourlyData;
    private bool _useImperialUnits;
    private double _heatingSetpointCelsius = 10.0;
    private double _coolingSetpointCelsius = 18.0;
    /// <summary>
    /// Zero-based month index under the pointer, or -1 for none; DrawHover checks it against the
    /// value count before indexing.
    /// </summary>
    private int _hoveredMonth = -1;
    /// <summary>
    /// Last pointer position used to anchor the tooltip; it is only updated when OnMouseMove
    /// triggers a repaint.
    /// </summary>
    private PointF _hoverPoint;

    public SKColor LabelColor { get; set; } = SKColors.Gray;
    public float PreferredHeight { get; set; } = 260f;

    public bool UseImperialUnits
    {
        get => _useImperialUnits;
        set
        {
            if (_useImperialUnits == value)
                return;

            _useImperialUnits = value;
            MarkDirty();
        }
    }

    public double HeatingSetpointCelsius
    {
        get => _heatingSetpointCelsius;
        set
        {
            // Changes smaller than 0.0001 degrees are ignored, so assigning an equal value does
            // not force a redraw.
            if (Math.Abs(_heatingSetpointCelsius - value) < 0.0001)
                return;

            _heatingSetpointCelsius = value;
            MarkDirty();
        }
    }

    public double CoolingSetpointCelsius
    {
        get => _coolingSetpointCelsius;
        set
        {
            if (Math.Abs(_coolingSetpointCelsius - value) < 0.0001)
                return;

            _coolingSetpointCelsius = value;
            MarkDirty();
        }
    }

    public void SetData(syrarix.Data.DailyWeather[] data)
    {
        SetData(data, null);
    }

    /// <summary>
    /// Empty arrays are stored as null, so an empty daily array shows the waiting message rather
    /// than an all-zero chart. The hover index is cleared so no tooltip from the previous data
    /// survives.
    /// </summary>
    public void SetData(syrarix.Data.DailyWeather[] dailyData, syrarix.Data.HourlyWeatherData[]? hourlyData)
    {
        _dailyData = dailyData is { Length: > 0 } ? dailyData : null;
        _hourlyData = hourlyData is { Length: > 0 } ? hourlyData : null;
        _hoveredMonth = -1;
        MarkDirty();
    }

    protected override bool HandlesMouseMove => true;
    protected override bool HandlesSizeChanged => true;

    public override void Measure(SizeF availableSize)
    {
        if (!Visible)
        {
            DesiredSize = SizeF.Empty;
            return;
        }

        // An unbounded or non-positive width falls back to 520, while the height is always
        // PreferredHeight whatever height is available.
        var width = float.IsInfinity(availableSize.Width) || availableSize.Width <= 0f
            ? 520f
            : availableSize.Width;
        DesiredSize = new SizeF(width, PreferredHeight);
    }

    public override void Arrange(RectangleF finalRect)
    {
        if (!Visible)
            return;

        Bounds = finalRect;
        MarkDirty();
    }

    protected override void OnSizeChanged(SizeF size)
    {
        MarkDirty();
    }

    protected override void OnMouseMove(MouseEvent e)
    {
        var nextHoveredMonth = GetMonthAt(e.Location);
        var pointerMoved =
            Math.Abs(_hoverPoint.X - e.Location.X) > 0.5f ||
            Math.Abs(_hoverPoint.Y - e.Location.Y) > 0.5f;
        // Repaints when the hovered column changes, or when the pointer moves more than half a
        // pixel inside a column so the tooltip follows it. Leaving the plot gives -1, which
        // repaints once and then stays quiet.
        if (_hoveredMonth != nextHoveredMonth || (nextHoveredMonth >= 0 && pointerMoved))
        {
            _hoveredMonth = nextHoveredMonth;
            _hoverPoint = e.Location;
            MarkDirty();
        }
    }

    protected override void OnMouseLeave(MouseEvent e)
    {
        if (_hoveredMonth != -1)
        {
            _hoveredMonth = -1;
            MarkDirty();
        }
    }

    public override void Draw(SKCanvas canvas)
    {
        if (!Visible || Bounds.Width <= 0f || Bounds.Height <= 0f)
            return;

        var plot = GetPlotRect();
        if (plot.Width <= 1f || plot.Height <= 1f)
            return;

        // Month values are rebuilt from the raw data on every paint, so setpoint or data changes
        // need no cached state cleared.
        var monthlyValues = GetMonthlyValues();
        if (_dailyData is null)
        {
            DrawEmptyState(canvas, plot);
            DrawLegend(canvas, plot);
            IsDirty = false;
            return;
        }

        var scale = GetScale(monthlyValues);

        // Order matters: grid lines go under the bars, the frame is stroked over the bar edges,
        // and the hover highlight and tooltip come last so they sit on top.
        DrawGrid(canvas, plot, scale);
        DrawBars(canvas, plot, monthlyValues, scale);
        DrawFrame(canvas, plot);
        DrawMonthLabels(canvas, plot);
        DrawLegend(canvas, plot);
        DrawHover(canvas, plot, monthlyValues);
        IsDirty = false;
    }

    /// <summary>
    /// Inside Padding, reserves 42 px on the left for axis labels, 14 px on top, and 54 px at the
    /// bottom for month labels and the legend. The Math.Max terms keep the rectangle at least 1 px
    /// wide and tall on tiny bounds, and Draw then rejects that size with its &gt;1 checks.
    /// </summary>
    private SKRect GetPlotRect()
    {
        return new SKRect(
            Padding.Left + 42f,
            Padding.Top + 14f,
            Math.Max(Padding.Left + 43f, Bounds.Width - Padding.Right - 8f),
            Math.Max(Padding.Top + 15f, Bounds.Height - Padding.Bottom - 54f));
    }

    /// <summary>
    /// Each hourly reading below the heating setpoint adds one heating hour to its month, and each
    /// one above the cooling setpoint adds one cooling hour; a reading equal to a setpoint counts
    /// for neither. Months outside 1-12 are skipped. Days are hours divided by 24, so 50 cold hours
    /// in March yield about 2.08 heating days.
    /// </summary>
    private MonthlyDegreeDays[] GetMonthlyValues()
    {
        var values = new MonthlyDegreeDays[MonthCount];
        if (_dailyData is null)
            return values;

        if (_hourlyData is not null)
        {
            foreach (var hour in _hourlyData)
            {
                var monthValue = hour.Month;
                var monthIndex = monthValue is >= 1 and <= MonthCount ? hour.Month - 1 : -1;
                if (monthIndex < 0)
                    continue;

                var temperature = ToFinite(hour.DryBulbTemperature);
                if (temperature < HeatingSetpointCelsius)
                    values[monthIndex].HeatingHours++;

                if (temperature > CoolingSetpointCelsius)
                    values[monthIndex].CoolingHours++;
            }
        }
        else
        {
            // Without hourly data, a whole day's average decides the day and adds 24 hours at
            // once, so the day counts come out as whole numbers.
            foreach (var day in _dailyData)
            {
                var monthValue = day.Date.Month;
                var monthIndex = monthValue is >= 1 and <= MonthCount ? day.Date.Month - 1 : -1;
                if (monthIndex < 0)
                    continue;

                var averageTemperature = ToFinite(day.AvgTemp);
                if (averageTemperature < HeatingSetpointCelsius)
                    values[monthIndex].HeatingHours += 24;

                if (averageTemperature > CoolingSetpointCelsius)
                    values[monthIndex].CoolingHours += 24;
            }
        }

        for (int i = 0; i < values.Length; i++)
        {
            values[i].HeatingDays = values[i].HeatingHours / 24.0;
            values[i].CoolingDays = values[i].CoolingHours / 24.0;
        }

        return values;
    }

    /// <summary>
    /// Builds a symmetric axis from the largest heating or cooling day count. Up to 31 the axis is
    /// fixed at ±30 with a 15-day step. Above that the extent rounds up to a multiple of 15: for
    /// example, 40 becomes ±45 with step 15, and 50 becomes ±60 with step 30, since 60 exceeds 45.
    /// </summary>
    private ChartScale GetScale(IReadOnlyList<MonthlyDegreeDays> values)
    {
        var maxMagnitude = values.Count > 0
            ? values.Max(v => Math.Max(v.CoolingDays, v.HeatingDays))
            : 0.0;

        var extent = maxMagnitude <= 31
            ? 30.0
            : Math.Ceiling(maxMagnitude / 15.0) * 15.0;
        var step = extent <= 45 ? 15.0 : 30.0;
        return new ChartScale(-extent, extent, step);
    }

    private void DrawGrid(SKCanvas canvas, SKRect plot, ChartScale scale)
    {
        using var mutedGridPaint = new SKPaint
        {
            Color = LabelColor.WithAlpha(45),
            StrokeWidth = 1f,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true
        };

        using var strongGridPaint = new SKPaint
        {
            Color = LabelColor.WithAlpha(115),
            StrokeWidth = 1f,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true
        };

        using var font = CreateFont(8f);
        using var labelPaint = CreateLabelPaint(SKTextAlign.Right, 155);

        var step = scale.Step;
        // Starts at the first step multiple at or above Min, and the small tolerance on Max keeps
        // the top line from being lost to floating-point drift; with ±60 and step 30 it draws
        // lines at -60, -30, 0, 30 and 60.
        for (double value = Math.Ceiling(scale.Min / step) * step; value <= scale.Max + 0.001; value += step)
        {
            var y = ValueToY(value, plot, scale);
            // The zero line uses the stronger paint because it is the baseline between the cooling
            // and heating bars.
            var paint = Math.Abs(value) < 0.0001 ? strongGridPaint : mutedGridPaint;
            canvas.DrawLine(plot.Left, y, plot.Right, y, paint);
            // Labels show magnitudes only, so the heating side below zero reads 30 rather than
            // -30; the 0.35 font-size offset roughly centres the text on its line.
            canvas.DrawText(FormatAxisValue(value), plot.Left - 6f, y + font.Size * 0.35f, font, labelPaint);
        }
    }

    /// <summary>
    /// Each month gets an equal column with a centred bar 54% of the column width, never narrower
    /// than 3 px. Cooling bars extend up from the zero line and heating bars extend down using the
    /// negated value. Values are capped at the scale maximum, and bars under half a pixel tall are
    /// skipped.
    /// </summary>
    private void DrawBars(SKCanvas canvas, SKRect plot, IReadOnlyList<MonthlyDegreeDays> values, ChartScale scale)
    {
        using var coolingPaint = new SKPaint { Color = CoolingColor, Style = SKPaintStyle.Fill, IsAntialias = true };
        using var heatingPaint = new SKPaint { Color = HeatingColor, Style = SKPaintStyle.Fill, IsAntialias = true };

        var zeroY = ValueToY(0, plot, scale);
        var monthWidth = plot.Width / MonthCount;
        var barWidth = Math.Max(3f, monthWidth * 0.54f);

        for (int month = 0; month < MonthCount; month++)
        {
            var centerX = plot.Left + monthWidth * (month + 0.5f);
            var left = centerX - barWidth * 0.5f;
            var right = centerX + barWidth * 0.5f;

            var coolingDays = Math.Min(values[month].CoolingDays, scale.Max);
            var coolingY = ValueToY(coolingDays, plot, scale);
            // Min/Max ordering keeps the rectangle's top above its bottom whichever side of zero
            // the value lies.
            var coolingRect = new SKRect(left, Math.Min(coolingY, zeroY), right, Math.Max(coolingY, zeroY));
            if (coolingRect.Height > 0.5f)
                canvas.DrawRoundRect(coolingRect, 2f, 2f, coolingPaint);

            var heatingDays = Math.Min(values[month].HeatingDays, scale.Max);
            var heatingY = ValueToY(-heatingDays, plot, scale);
            var heatingRect = new SKRect(left, Math.Min(heatingY, zeroY), right, Math.Max(heatingY, zeroY));
            if (heatingRect.Height > 0.5f)
                canvas.DrawRoundRect(heatingRect, 2f, 2f, heatingPaint);
        }
    }

    private void DrawFrame(SKCanvas canvas, SKRect plot)
    {
        using var framePaint = new SKPaint
        {
            Color = LabelColor.WithAlpha(65),
            StrokeWidth = 1f,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true
        };

        canvas.DrawRect(plot, framePaint);
    }

    private void DrawMonthLabels(SKCanvas canvas, SKRect plot)
    {
        using var font = CreateFont(8f);
        using var labelPaint = CreateLabelPaint(SKTextAlign.Center, 165);
        var monthWidth = plot.Width / MonthCount;

        for (int month = 0; month < MonthCount; month++)
        {
            var x = plot.Left + monthWidth * (month + 0.5f);
            canvas.DrawText(MonthLabels[month], x, plot.Bottom + 14f, font, labelPaint);
        }
    }

    /// <summary>
    /// Lays out two marker-and-label groups 22 px apart, centred under the plot; when they are
    /// wider than the plot, Math.Max pins them to the plot's left edge. The vertical position is
    /// measured from the control's bottom, inside the space GetPlotRect reserved.
    /// </summary>
    private void DrawLegend(SKCanvas canvas, SKRect plot)
    {
        const float markerSize = 10f;
        const float groupGap = 22f;

        using var font = CreateFont(8f);
        using var labelPaint = CreateLabelPaint(SKTextAlign.Left, 170);
        using var coolingPaint = new SKPaint { Color = CoolingColor, Style = SKPaintStyle.Fill, IsAntialias = true };
        using var heatingPaint = new SKPaint { Color = HeatingColor, Style = SKPaintStyle.Fill, IsAntialias = true };

        var coolingLabel = "Cooling days > " + FormatTemperatureThreshold(CoolingSetpointCelsius);
        var heatingLabel = "Heating days < " + FormatTemperatureThreshold(HeatingSetpointCelsius);
        var coolingWidth = markerSize + 6f + font.MeasureText(coolingLabel);
        var heatingWidth = markerSize + 6f + font.MeasureText(heatingLabel);
        var legendWidth = coolingWidth + groupGap + heatingWidth;
        var startX = plot.Left + Math.Max(0f, (plot.Width - legendWidth) * 0.5f);
        var markerY = Bounds.Height - Padding.Bottom - 19f;

        canvas.DrawRoundRect(new SKRect(startX, markerY - 8f, startX + markerSize, markerY + 2f), 2f, 2f, coolingPaint);
        canvas.DrawText(coolingLabel, startX + markerSize + 6f, markerY + 1f, font, labelPaint);

        startX += coolingWidth + groupGap;
        canvas.DrawRoundRect(new SKRect(startX, markerY - 8f, startX + markerSize, markerY + 2f), 2f, 2f, heatingPaint);
        canvas.DrawText(heatingLabel, startX + markerSize + 6f, markerY + 1f, font, labelPaint);
    }

    private void DrawEmptyState(SKCanvas canvas, SKRect plot)
    {
        DrawFrame(canvas, plot);
        DrawMonthLabels(canvas, plot);

        using var font = CreateFont(10f);
        using var labelPaint = CreateLabelPaint(SKTextAlign.Center, 150);
        canvas.DrawText("Waiting for daily data", plot.MidX, plot.MidY + font.Size * 0.35f, font, labelPaint);
    }

    /// <summary>
    /// Shades the hovered month's column with a light overlay chosen by the theme's dark mode. It
    /// then shows a tooltip with exact hours at the stored pointer position, kept inside the
    /// control's bounds.
    /// </summary>
    private void DrawHover(SKCanvas canvas, SKRect plot, IReadOnlyList<MonthlyDegreeDays> values)
    {
        if (_hoveredMonth < 0 || _hoveredMonth >= values.Count)
            return;

        var monthWidth = plot.Width / MonthCount;
        var left = plot.Left + monthWidth * _hoveredMonth;
        var right = left + monthWidth;

        using var highlightPaint = new SKPaint
        {
            Color = StyleManager.CurrentTheme.IsDarkMode
                ? SKColors.White.WithAlpha(34)
                : SKColors.Black.WithAlpha(22),
            Style = SKPaintStyle.Fill,
            IsAntialias = false
        };

        canvas.DrawRect(new SKRect(left, plot.Top, right, plot.Bottom), highlightPaint);

        var value = values[_hoveredMonth];
        DrawTooltip(
            canvas,
            [
                MonthLabels[_hoveredMonth],
                "Cooling: " + FormatHoursAsDays(value.CoolingHours) + " > " + FormatTemperatureThreshold(CoolingSetpointCelsius),
                "Heating: " + FormatHoursAsDays(value.HeatingHours) + " < " + FormatTemperatureThreshold(HeatingSetpointCelsius)
            ],
            new SKPoint(_hoverPoint.X, _hoverPoint.Y),
            new SKRect(0, 0, Bounds.Width, Bounds.Height));
    }

    /// <summary>
    /// Maps a point to a month column using the same rectangle as drawing; the right and bottom
    /// edges are exclusive, and the clamp guards against float rounding. With a plot width of 600
    /// each column is 50 px, so a point 125 px right of plot.Left gives index 2 (Mar).
    /// </summary>
    private int GetMonthAt(PointF point)
    {
        if (_dailyData is null || Bounds.Width <= 0f || Bounds.Height <= 0f)
            return -1;

        var plot = GetPlotRect();
        if (point.X < plot.Left || point.X >= plot.Right || point.Y < plot.Top || point.Y >= plot.Bottom)
            return -1;

        var monthWidth = plot.Width / MonthCount;
        return Math.Clamp((int)((point.X - plot.Left) / monthWidth), 0, 11);
    }

    /// <summary>
    /// Linear map from Min at plot.Bottom to Max at plot.Top, so on a ±30 scale the value 0 lands
    /// at the vertical middle. The range floor avoids division by zero.
    /// </summary>
    private static float ValueToY(double value, SKRect plot, ChartScale scale)
    {
        var range = Math.Max(0.0001, scale.Max - scale.Min);
        var normalized = (value - scale.Min) / range;
        return plot.Bottom - (float)(normalized * plot.Height);
    }

    private string FormatAxisValue(double days)
    {
        return $"{Math.Abs(days):0}";
    }

    /// <summary>
    /// Setpoints are held in Celsius and only the displayed text converts, rounded to whole
    /// degrees; for example, 18 °C shows as 64°F.
    /// </summary>
    private string FormatTemperatureThreshold(double celsius)
    {
        if (!UseImperialUnits)
            return $"{celsius:0}°C";

        return $"{CelsiusToFahrenheit(celsius):0}°F";
    }

    /// <summary>
    /// Negative counts are clamped to zero; 50 hours formats as 2 days 2 hours.
    /// </summary>
    private static string FormatHoursAsDays(int hours)
    {
        var days = Math.Max(0, hours) / 24;
        var remainingHours = Math.Max(0, hours) % 24;
        return $"{days} days {remainingHours} hours";
    }

    /// <summary>
    /// NaN and infinite readings become 0 before they are compared with the setpoints.
    /// </summary>
    private static double ToFinite(double value)
    {
        return double.IsNaN(value) || double.IsInfinity(value)
            ? 0.0
            : value;
    }

    private static double CelsiusToFahrenheit(double celsius)
    {
        return celsius * 9.0 / 5.0 + 32.0;
    }

    private readonly struct ChartScale
    {
        public ChartScale(double min, double max, double step)
        {
            Min = min;
            Max = max;
            Step = step;
        }

        public double Min { get; }
        public double Max { get; }
        public double Step { get; }
    }

    /// <summary>
    /// Mutable per-month accumulator: the hour counters are incremented in place through the array
    /// element, and the day fields are derived from them afterwards.
    /// </summary>
    private struct MonthlyDegreeDays
    {
        public double HeatingDays;
        public double CoolingDays;
        public int HeatingHours;
        public int CoolingHours;
    }

    /// <summary>
    /// Sizes the box from the widest line plus 24 px of padding, with one font height plus 4 px per
    /// line. It prefers the lower right of the anchor, flips to the left or above when that would
    /// cross the bounds' 4 px inset, and then clamps inside the bounds.
    /// </summary>
    private void DrawTooltip(SKCanvas canvas, string[] lines, SKPoint anchor, SKRect bounds)
    {
        if (lines.Length == 0)
            return;

        using var font = CreateFont(LabelFont.ToolTip);
        using var textPaint = CreateThemeTextPaint(SKTextAlign.Left);

        using var tooltipPaint = new SKPaint
        {
            Color = StyleManager.GetColor(ColorKey.TooltipBackground),
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };

        using var strokePaint = new SKPaint
        {
            Color = StyleManager.GetColor(ColorKey.Text).WithAlpha(35),
            StrokeWidth = 1f,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true
        };

        var width = lines.Max(line => font.MeasureText(line)) + 24f;
        var lineHeight = font.Size + 4f;
        var height = lines.Length * lineHeight + 14f;

        var x = anchor.X + 12f;
        var y = anchor.Y + 12f;

        if (x + width > bounds.Right - 4f)
            x = anchor.X - width - 12f;
        if (y + height > bounds.Bottom - 4f)
            y = anchor.Y - height - 12f;

        // Math.Max keeps the clamp's upper limit at or above its lower one when the tooltip is
        // wider or taller than the bounds, since Math.Clamp throws when min exceeds max; the box
        // then pins to the top-left inset.
        x = Math.Clamp(x, bounds.Left + 4f, Math.Max(bounds.Left + 4f, bounds.Right - width - 4f));
        y = Math.Clamp(y, bounds.Top + 4f, Math.Max(bounds.Top + 4f, bounds.Bottom - height - 4f));

        var tooltipRect = new SKRect(x, y, x + width, y + height);
        canvas.DrawRoundRect(tooltipRect, 4f, 4f, tooltipPaint);
        canvas.DrawRoundRect(tooltipRect, 4f, 4f, strokePaint);

        // The first baseline sits 7 px below the top plus one font size, because DrawText
        // positions text by its baseline.
        float textY = tooltipRect.Top + 7f + font.Size;
        foreach (var line in lines)
        {
            canvas.DrawText(line, tooltipRect.Left + 12f, textY, font, textPaint);
            textY += lineHeight;
        }
    }

    private static SKFont CreateFont(LabelFont font)
    {
        return CreateFont(StyleManager.GetPreset(font).Size, font);
    }

    /// <summary>
    /// Uses the default preset's typeface and style with an explicit size, whereas the LabelFont
    /// overload takes its size from the preset.
    /// </summary>
    private static SKFont CreateFont(float size)
    {
        return CreateFont(size, LabelFont.Default);
    }

    private static SKFont CreateFont(float size, LabelFont font)
    {
        var preset = StyleManager.GetPreset(font);
        return new SKFont(StyleManager.GetTypeface(font, preset.Style), size, 1f, 0f)
        {
            Subpixel = true,
            Hinting = SKFontHinting.Slight,
            Edging = SKFontEdging.Antialias
        };
    }

    private SKPaint CreateLabelPaint(SKTextAlign alignment, byte alpha)
    {
        return new SKPaint
        {
            Color = LabelColor.WithAlpha(alpha),
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            TextAlign = alignment
        };
    }

    private static SKPaint CreateThemeTextPaint(SKTextAlign alignment)
    {
        return new SKPaint
        {
            Color = StyleManager.GetColor(ColorKey.Text),
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            TextAlign = alignment
        };
    }
}
