/*
 * Edits a color gradient held by a GradientBinding, drawn with SkiaSharp as a shaded bar with a
 * circular handle per stop and, when ShowLabels is set, a value label under each stop that maps
 * its 0..1 position onto the binding's MinValue..MaxValue range. Mouse and key handlers select,
 * drag, add and remove stops. Double-clicking a label opens the inline _valueEditor child, and
 * EndValueEdit parses its text back into a position. Binding PropertyChanged sets _dirty so the
 * next Draw rebuilds the cached shader. Operations that change the stop list commit or cancel an
 * open value edit first.
 */
using syrarix.Data;
using syrarix.UI.Core;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace syrarix.UI.Core;

public sealed class GradientEditorCanvas : Control
{
    private readonly GradientBinding _binding;
    private readonly SKPaint _paint = new() { IsAntialias = true };
    private readonly SKPaint _textPaint = new() { IsAntialias = true };
    /// <summary>
    /// Cached gradient shader. Its endpoints are in pixel coordinates, so _shaderWidth records the
    /// bar width it was built for, and Draw rebuilds it when that width or _dirty changes.
    /// </summary>
    private SKShader? _shader;
    private float _shaderWidth;
    private bool _dirty = true;
    private bool _dragging;
    private PointF _dragStart;
    /// <summary>
    /// Stop under the pointer; DrawStop enlarges it like the selected one.
    /// </summary>
    private GradientStop? _hovered;
    private readonly Label _valueEditor = new("") { IsEditable = true, Visible = false, Font = LabelFont.Small, PreserveFocusOnPopupInteraction = false, Alignment = TextAlignment.Center, Padding = new Padding(3, 0) };
    /// <summary>
    /// Non-null only while the inline editor is open for that stop.
    /// </summary>
    private GradientStop? _valueEditStop;
    /// <summary>
    /// EndValueEdit compares the editor text against this so that confirming untouched text does
    /// not move the stop to its rounded displayed value.
    /// </summary>
    private string _initialValueText = "";
    /// <summary>
    /// Stops at position 0 and 1 are centered on the bar ends, so this margin leaves room for their
    /// handles.
    /// </summary>
    internal const float HorizontalInset = 14;
    public GradientStop? SelectedStop { get; private set; }
    public event Action? SelectionChanged;
    public Action<GradientStop>? EditColorStop { get; set; }
    public override bool CanFocus => true;
    /// <summary>
    /// Example: a 540 px wide control gives a bar from x 14 that is 512 wide. With labels, 22 px
    /// below the bar are reserved for the 18 px label row. Math.Max keeps the width at least 1, so
    /// Position never divides by zero.
    /// </summary>
    internal RectangleF GradientBounds => new(HorizontalInset, 2, Math.Max(1, Bounds.Width - HorizontalInset * 2), Math.Max(1, Bounds.Height - (_binding.ShowLabels ? 22 : 4)));

    public GradientEditorCanvas(GradientBinding binding)
    {
        _binding = binding;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        _binding.PropertyChanged += OnChanged;
        InitializeValueEditor();
    }

    public override void Measure(SizeF availableSize)
    {
        // Infinite available space falls back to 540 by 220.
        DesiredSize = new SizeF(
            float.IsFinite(availableSize.Width) ? availableSize.Width : 540,
            float.IsFinite(availableSize.Height) ? availableSize.Height : 220);
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e) { _dirty = true; MarkDirty(); }
    /// <summary>
    /// Example: position 0.25 on a 512 wide bar starting at 14 gives x = 14 + 128 = 142, vertically
    /// centered on the bar.
    /// </summary>
    internal PointF StopPoint(GradientStop stop) => new(GradientBounds.Left + stop.Position * GradientBounds.Width, GradientBounds.Top + GradientBounds.Height / 2);
    private float Position(PointF point) => Math.Clamp((point.X - GradientBounds.Left) / GradientBounds.Width, 0, 1);

    /// <summary>
    /// Hit box is 9 px each way from the handle center. Ordering by "is selected" (true before
    /// false) makes overlapping handles resolve to the selected stop, which Draw also paints on
    /// top.
    /// </summary>
    private GradientStop? HitStop(PointF point) => _binding.Stops
        .OrderByDescending(stop => stop == SelectedStop)
        .FirstOrDefault(stop =>
            { var p = StopPoint(stop); return Math.Abs(point.X - p.X) <= 9 && Math.Abs(point.Y - p.Y) <= 9; });

    private void Select(GradientStop? stop) { SelectedStop = stop; SelectionChanged?.Invoke(); MarkDirty(); }

    public void ClearSelection()
    {
        EndValueEdit(false);
        Select(null);
    }

    /// <summary>
    /// Sorting first makes adjacent pairs neighbors in position. Without an explicit position the
    /// new stop goes to the middle of the widest gap: stops 0, 0.2 and 1 give 0.6. With fewer than
    /// two stops it uses 0.5. At most 4096 stops are allowed.
    /// </summary>
    public void AddStop(float? position = null)
    {
        CommitValueEdit();
        if (_binding.Stops.Count >= 4096) return;
        _binding.Sort();
        var at = position ?? 0.5f;
        if (position is null && _binding.Stops.Count > 1)
        {
            var widest = _binding.Stops.Zip(_binding.Stops.Skip(1)).MaxBy(pair => pair.Second.Position - pair.First.Position);
            at = (widest.First.Position + widest.Second.Position) / 2;
        }
        at = Math.Clamp(at, 0, 1);
        // In stepped mode the bar shows the color of the last stop at or before the point, so
        // copying it keeps the look unchanged. Otherwise the interpolated color is used.
        var color = _binding.Stepped
            ? (_binding.Stops.LastOrDefault(stop => stop.Position <= at)?.Color ?? _binding.GetColorAt(at))
            : _binding.GetColorAt(at);
        var stop = new GradientStop(at, color, null);
        _binding.Stops.Add(stop);
        _binding.Sort();
        Select(stop);
    }

    public void RemoveSelectedStop()
    {
        // At least two stops always remain.
        if (SelectedStop is null || _binding.Stops.Count <= 2) return;
        EndValueEdit(false);
        _binding.Stops.Remove(SelectedStop);
        Select(null);
    }

    protected override bool HandlesMouseDown => true;
    protected override bool HandlesMouseMove => true;
    protected override bool HandlesMouseUp => true;
    protected override bool HandlesMouseDoubleClick => true;
    protected override bool HandlesKeyDown => true;

    protected override void OnMouseDown(MouseEvent e)
    {
        SetFocus();
        // Clicking empty space selects null, which clears the selection. Capture keeps drag events
        // coming when the pointer leaves the control.
        Select(HitStop(e.Location));
        if (SelectedStop is not null)
        {
            _dragging = true; _dragStart = e.Location; CaptureMouse();
        }
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEvent e)
    {
        if (_dragging && SelectedStop is not null)
        {
            // The stop moves only once the pointer is more than 2 px from the press point
            // horizontally, so a plain click does not shift it.
            if (Math.Abs(e.Location.X - _dragStart.X) > 2) MoveStop(SelectedStop, Position(e.Location));
            e.Handled = true;
        }
        var hot = HitStop(e.Location);
        // Redraws only when the hovered stop changes.
        if (hot != _hovered) { _hovered = hot; MarkDirty(); }
    }

    protected override void OnMouseUp(MouseEvent e)
    {
        if (!_dragging) return;
        _dragging = false; ReleaseMouse();
        // Releasing more than 20 px above or below the bar removes the stop, still subject to the
        // two-stop minimum.
        if (e.Location.Y < GradientBounds.Top - 20 || e.Location.Y > GradientBounds.Bottom + 20) RemoveSelectedStop();
        e.Handled = true;
    }

    protected override void OnMouseDoubleClick(MouseEvent e)
    {
        // Labels are checked first, then handles (color edit through EditColorStop), then the
        // empty bar, which adds a stop at the click.
        var labeledStop = HitValueLabel(e.Location);
        if (labeledStop is not null)
        {
            BeginValueEdit(labeledStop);
            e.Handled = true;
            return;
        }

        var stop = HitStop(e.Location);
        if (stop is not null)
        {
            Select(stop);
            EditColorStop?.Invoke(stop);
        }
        else if (GradientBounds.Contains(e.Location)) AddStop(Position(e.Location));
        e.Handled = true;
    }

    protected override void OnMouseLeave(MouseEvent e) { _hovered = null; MarkDirty(); }
    /// <summary>
    /// Lost capture ends the drag without the off-bar removal check.
    /// </summary>
    protected override void OnMouseCaptureLost() => _dragging = false;

    protected override void OnKeyDown(KeyEvent e)
    {
        if (e.Key is ControlKey.Delete or ControlKey.Backspace)
        {
            RemoveSelectedStop();
            e.Handled = true;
        }
    }

    public override void Draw(SKCanvas canvas)
    {
        if (!Visible) return;
        var rect = GradientBounds;
        var r = new SKRect(rect.Left, rect.Top, rect.Right, rect.Bottom);
        if (_dirty || _shaderWidth != rect.Width)
        {
            _shader?.Dispose(); _shader = null;
            var stops = _binding.Stops.OrderBy(stop => stop.Position).ToArray();
            var colors = new List<SKColor>();
            var positions = new List<float>();
            for (var i = 0; i < stops.Length; i++)
            {
                if (_binding.Stepped && i > 0)
                {
                    colors.Add(ToSkia(stops[i - 1].Color));
                    positions.Add(stops[i].Position);
                }
                colors.Add(ToSkia(stops[i].Color));
                positions.Add(stops[i].Position);
            }
            // Fewer than two colors leaves no shader, so the bar shows plain gray.
            if (colors.Count >= 2) _shader = SKShader.CreateLinearGradient(new SKPoint(rect.Left, 0), new SKPoint(rect.Right, 0), colors.ToArray(), positions.ToArray(), SKShaderTileMode.Clamp);
            _shaderWidth = rect.Width;
            _dirty = false;
        }
        _paint.Style = SKPaintStyle.Fill; _paint.Color = SKColors.Gray; _paint.Shader = _shader;
        canvas.DrawRoundRect(r, 3, 3, _paint);
        _paint.Shader = null;
        var middle = rect.Top + rect.Height / 2;
        // A dark wide line followed by a thin white line with Difference blending keeps the center
        // line visible over any gradient color.
        _paint.Color = SKColors.Black.WithAlpha(96); _paint.StrokeWidth = 3;
        canvas.DrawLine(rect.Left, middle, rect.Right, middle, _paint);
        _paint.Color = SKColors.White; _paint.BlendMode = SKBlendMode.Difference; _paint.StrokeWidth = 1;
        canvas.DrawLine(rect.Left, middle, rect.Right, middle, _paint);
        // _paint is shared with DrawStop and the editor background, so the blend mode must be
        // reset here.
        _paint.BlendMode = SKBlendMode.SrcOver;
        foreach (var stop in _binding.Stops) if (stop != SelectedStop) DrawStop(canvas, stop);
        if (SelectedStop is not null) DrawStop(canvas, SelectedStop);
        DrawValueLabels(canvas);
        DrawValueEditor(canvas);
    }

    private void DrawStop(SKCanvas canvas, GradientStop stop)
    {
        var p = StopPoint(stop);
        var selected = stop == SelectedStop;
        // Three concentric circles: a fill in the stop's color, a wide black stroke, then a
        // narrower white stroke on top of it, which leaves a black rim around a white ring.
        // Selected or hovered handles use radius 7, others 5.
        var radius = selected || stop == _hovered ? 7.0f : 5.0f;
        _paint.Color = ToSkia(stop.Color);
        _paint.Style = SKPaintStyle.Fill;
        canvas.DrawCircle(p.X, p.Y, radius, _paint);
        _paint.Color = selected ? SKColors.Black : SKColors.Black.WithAlpha(190);
        _paint.Style = SKPaintStyle.Stroke; _paint.StrokeWidth = selected ? 5 : 3;
        canvas.DrawCircle(p.X, p.Y, radius, _paint);
        _paint.Color = selected ? SKColors.White : SKColors.White.WithAlpha(220);
        _paint.StrokeWidth = selected ? 3 : 1;
        canvas.DrawCircle(p.X, p.Y, radius, _paint);
    }

    internal IEnumerable<(GradientStop Stop, float Position, string Text)> GetValueLabels()
    {
        if (!_binding.ShowLabels) yield break;
        foreach (var stop in _binding.Stops)
            yield return (stop, stop.Position, stop.Label ?? FormatPositionValue(stop));
    }

    private void DrawValueLabels(SKCanvas canvas)
    {
        if (!_binding.ShowLabels) return;
        var preset = StyleManager.GetPreset(LabelFont.Small);
        using var font = new SKFont(StyleManager.GetTypeface(preset.Style), preset.Size);
        font.Edging = SKFontEdging.Antialias;
        font.Hinting = SKFontHinting.Full;
        font.Subpixel = true;
        var metrics = font.Metrics;
        _textPaint.Color = StyleManager.GetColor(ColorKey.Text);
        foreach (var (stop, _, text) in GetValueLabels())
        {
            // The stop being edited gets no text, so it does not show through the editor.
            if (stop == _valueEditStop)
                continue;

            var width = font.MeasureText(text);
            var b = ValueLabelBounds(stop, width);
            // Ascent is negative, so subtracting it moves the baseline down from the vertically
            // centered text top.
            var baseline = b.Top + Label.GetVerticalTextOffset(metrics, b.Height) - metrics.Ascent;
            canvas.DrawText(text, b.Left, baseline, SKTextAlign.Left, font, _textPaint);
        }
    }

    private static SKColor ToSkia(Color color) => new(color.R, color.G, color.B, color.A);
    /// <summary>
    /// Cancels any edit and unsubscribes from the binding. The shader is detached from _paint
    /// before it is disposed.
    /// </summary>
    public override void Dispose()
    {
        EndValueEdit(false);
        _valueEditor.Dispose();
        _binding.PropertyChanged -= OnChanged;
        _paint.Shader = null;
        _shader?.Dispose();
        _paint.Dispose();
        _textPaint.Dispose();
        base.Dispose();
    }

    private void InitializeValueEditor()
    {
        AddChild(_valueEditor);
        // Losing the edit session commits. Return and Tab commit, Escape cancels, and each of them
        // returns focus to the canvas.
        _valueEditor.EditingEnded += (_, _) => CommitValueEdit();
        _valueEditor.KeyDown += (_, e) =>
        {
            if (e.Key is not (ControlKey.Return or ControlKey.Escape or ControlKey.Tab))
                return;
            EndValueEdit(e.Key != ControlKey.Escape);
            SetFocus();
            e.Handled = true;
        };
    }

    private double ValueAt(GradientStop stop)
        => _binding.MinValue.CurrentValue + (_binding.MaxValue.CurrentValue - _binding.MinValue.CurrentValue) * stop.Position;

    private string FormatPositionValue(GradientStop stop)
    {
        // Shows at least `decimals` fraction digits and up to two: decimals 0 gives "0.##", 1
        // gives "0.0#", 3 gives "0.000".
        var decimals = Math.Clamp((int)_binding.Decimal.CurrentValue, 0, 4);
        var format = "0." + new string('0', decimals) + new string('#', Math.Max(0, 2 - decimals));
        return ValueAt(stop).ToString(format, CultureInfo.CurrentCulture);
    }

    private static bool TryParseValue(string text, out double value)
        => (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
            || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            && double.IsFinite(value);

    private void MoveStop(GradientStop stop, float position)
    {
        // A numeric label would show a stale value after the move, so it is cleared. Non-numeric
        // text labels are kept.
        if (TryParseValue(stop.Label ?? "", out _))
            stop.Label = null;
        stop.Position = Math.Clamp(position, 0, 1);
        _binding.Sort();
    }

    internal RectangleF ValueLabelBounds(GradientStop stop)
    {
        var preset = StyleManager.GetPreset(LabelFont.Small);
        using var font = new SKFont(StyleManager.GetTypeface(preset.Style), preset.Size);
        // Width is at least 12 px, so short labels stay clickable. HitValueLabel uses this
        // overload.
        var width = Math.Max(12, font.MeasureText(stop.Label ?? FormatPositionValue(stop)));
        return ValueLabelBounds(stop, width);
    }

    private RectangleF ValueLabelBounds(GradientStop stop, float width)
    {
        var rect = GradientBounds;
        var center = StopPoint(stop).X;
        // The box is centered under the stop and clamped inside the bar: a 40 px label at x 14
        // starts at 14, not -6. It is 18 high, directly below the bar.
        return new RectangleF(Math.Clamp(center - width / 2, rect.Left, Math.Max(rect.Left, rect.Right - width)),
            rect.Bottom + 1, width, 18);
    }

    private GradientStop? HitValueLabel(PointF point)
    {
        // Only points below the bar can hit a label. Labels are widened by 2 px, and where labels
        // overlap, the stop whose center is horizontally nearest wins.
        if (!_binding.ShowLabels || point.Y <= GradientBounds.Bottom)
            return null;
        GradientStop? nearest = null;
        var distance = float.MaxValue;
        foreach (var (stop, _, _) in GetValueLabels())
        {
            var labelBounds = ValueLabelBounds(stop);
            labelBounds.Inflate(2, 0);
            var stopDistance = Math.Abs(point.X - StopPoint(stop).X);
            if (!labelBounds.Contains(point) || stopDistance >= distance)
                continue;
            nearest = stop;
            distance = stopDistance;
        }
        return nearest;
    }

    private void BeginValueEdit(GradientStop stop)
    {
        CommitValueEdit();
        Select(stop);
        _valueEditStop = stop;
        // The editor starts from the formatted value, even if the stop has a custom label.
        _initialValueText = FormatPositionValue(stop);
        _valueEditor.Text = _initialValueText;
        _valueEditor.Visible = true;
        ArrangeValueEditor();
        _valueEditor.StartEditing();
        MarkDirty();
    }

    internal void CommitValueEdit() => EndValueEdit(true);

    private void EndValueEdit(bool commit)
    {
        var stop = _valueEditStop;
        if (stop is null)
            return;
        // Clearing the field first makes any nested call, for instance through the EditingEnded
        // handler, return at the null check.
        _valueEditStop = null;
        _valueEditor.IsEditing = false;
        _valueEditor.Visible = false;
        // The stop may have been removed meanwhile. The value is clamped into min..max and
        // normalized: min 0, max 200 and text "50" give 0.25. A zero, negative or non-finite range
        // leaves the stop where it is.
        if (commit && _binding.Stops.Contains(stop)
            && _valueEditor.Text != _initialValueText
            && TryParseValue(_valueEditor.Text, out var value))
        {
            var min = _binding.MinValue.CurrentValue;
            var max = _binding.MaxValue.CurrentValue;
            var range = max - min;
            if (double.IsFinite(range) && range > 0)
                MoveStop(stop, (float)((Math.Clamp(value, min, max) - min) / range));
        }
        MarkDirty();
    }

    public override void Arrange(RectangleF finalRect)
    {
        base.Arrange(finalRect);
        // Keeps the open editor aligned with its stop after layout changes.
        ArrangeValueEditor();
    }

    private void ArrangeValueEditor()
    {
        if (_valueEditStop is null)
            return;
        // The editor is 80 px wide, or narrower when the bar is.
        var width = Math.Min(80, GradientBounds.Width);
        var bounds = ValueLabelBounds(_valueEditStop, width);
        _valueEditor.Measure(bounds.Size);
        _valueEditor.Arrange(bounds);
    }

    private void DrawValueEditor(SKCanvas canvas)
    {
        if (!_valueEditor.Visible)
            return;
        var bounds = _valueEditor.Bounds;
        _paint.Style = SKPaintStyle.Fill;
        _paint.Color = StyleManager.GetColor(ColorKey.InputFieldBackground);
        canvas.DrawRoundRect(new SKRect(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom), 2, 2, _paint);
        canvas.Save();
        // The editor draws in its own coordinates, so the canvas is shifted to its bounds and
        // restored afterwards.
        canvas.Translate(bounds.X, bounds.Y);
        _valueEditor.Draw(canvas);
        canvas.Restore();
    }
}
