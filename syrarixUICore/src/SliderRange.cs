/*
 * A range slider: one pair of NumericalBindings holds the start and end values, and another pair
 * holds the minimum and maximum bounds, which OnBoundsChanged copies into the value bindings'
 * limits. A mouse press picks a drag target (start handle, end handle or the bar between them) by
 * comparing pixel positions from GetXForValue. Mouse moves then add up pixel motion into a value
 * change applied to the values captured at the press, and the wheel shifts the whole bar through
 * MoveRangeBar. With AllowWrapping on, values fold into the bounds modulo WrappingPeriod and the
 * end may sit before the start, drawn as two pieces; with it off, start is kept at or below end.
 * Drags, wheel steps, label edits and ApplySettingsRange calls are bracketed by InteractionStarted
 * and InteractionEnded, and three labels show the pair as "start to end" centered in the control.
 */
using System.Drawing;
using System.ComponentModel;
using syrarix.Data;
using SkiaSharp;

namespace syrarix.UI.Core;

/// <summary>
/// A specialized slider for selecting a range between a start and end value, bounded by a minimum and maximum.
/// </summary>
public class SliderRange : SliderBase
{
    /// <summary>
    /// Set while ApplySettingsRange writes both bound bindings, so OnBoundsChanged ignores the
    /// notifications in between, when the minimum may already be new but the maximum is still old.
    /// </summary>
    private bool _applyingSettingsRange;
    /// <summary>
    /// Optional baseline values; once either one is set, IsOverridden reports whether the matching
    /// current value has moved away from it.
    /// </summary>
    private double? _startReferenceValue;
    private double? _endReferenceValue;
    private readonly Label _startLabel;
    private readonly Label _endLabel;
    private readonly Label _toLabel;
    /// <summary>
    /// Which part the current drag moves; chosen in OnMouseDown and reset to None by EndDrag.
    /// </summary>
    private DragHandle _dragHandle;

    /// <summary>
    /// Raised at the start and end of each drag, wheel step, label edit and non-trivial
    /// ApplySettingsRange call.
    /// </summary>
    public event EventHandler InteractionStarted;
    public event EventHandler InteractionEnded;

    public NumericalBinding StartBinding
    {
        get;
    }

    public NumericalBinding EndBinding
    {
        get;
    }

    /// <summary>
    /// MinRangeBounds and MaxRangeBounds supply Min and Max, and MinRangeBounds also supplies
    /// BaseUnit.
    /// </summary>
    public NumericalBinding MinRangeBounds
    {
        get;
    }

    public NumericalBinding MaxRangeBounds
    {
        get;
    }

    public bool ShowValue
    {
        get => _startLabel.Visible;
        set
        {
            // All three labels share one visibility, so the getter only needs to read the start
            // label.
            _startLabel.Visible = _endLabel.Visible = _toLabel.Visible = value;
            MarkDirty();
        }
    }

    public double? StartReferenceValue
    {
        get => _startReferenceValue;
        set
        {
            _startReferenceValue = value;
            // Recomputes IsOverridden at once, because otherwise it is only refreshed when a value
            // binding reports a CurrentValue change.
            UpdateOverrideFromReference();
        }
    }

    public double? EndReferenceValue
    {
        get => _endReferenceValue;
        set
        {
            _endReferenceValue = value;
            UpdateOverrideFromReference();
        }
    }

    /// <summary>
    /// Compares each value with its reference within 1e-6, and a side without a reference never
    /// counts as different. Example: start 10 with reference 10.0000005 and no end reference gives
    /// IsOverridden false; start 10.1 would give true.
    /// </summary>
    private void UpdateOverrideFromReference()
    {
        if (!_startReferenceValue.HasValue && !_endReferenceValue.HasValue)
        {
            IsOverridden = false;
            return;
        }

        const double epsilon = 1e-6;

        bool startDifferent = _startReferenceValue.HasValue &&
                             Math.Abs(StartBinding.CurrentValue - _startReferenceValue.Value) > epsilon;

        bool endDifferent = _endReferenceValue.HasValue &&
                           Math.Abs(EndBinding.CurrentValue - _endReferenceValue.Value) > epsilon;

        IsOverridden = startDifferent || endDifferent;
    }
    protected override Unit BaseUnit => MinRangeBounds.Unit;
    protected override NumericalBinding CustomizationBinding => StartBinding;

    /// <summary>
    /// A null allowWrapping leaves AllowWrapping unchanged and is left out of the no-op check, so
    /// identical bounds with no wrapping value return without raising either event.
    /// </summary>
    protected override void ApplySettingsRange(double minimum, double maximum, bool? allowWrapping)
    {
        // Skip if values haven't changed (no-op)
        if (Min == minimum && Max == maximum && (!allowWrapping.HasValue || AllowWrapping == allowWrapping.Value))
        {
            return;
        }

        InteractionStarted?.Invoke(this, EventArgs.Empty);
        try
        {
            _applyingSettingsRange = true;
            MinRangeBounds.CurrentValue = minimum;
            MaxRangeBounds.CurrentValue = maximum;
            if (allowWrapping.HasValue)
            {
                AllowWrapping = allowWrapping.Value;
            }
            // Cleared before the explicit OnBoundsChanged call below, which would otherwise return
            // early; the finally block clears it again if a setter throws first.
            _applyingSettingsRange = false;

            // Apply the new bounds to the bindings, then re-apply the values within them
            OnBoundsChanged(null, null);
            StartBinding.CurrentValue = StartBinding.CurrentValue;
            // Without wrapping the end is raised to at least the start. Example: start 8 and end 3
            // leave the end at 8; with wrapping on, 3 is kept as a range that wraps past Max.
            EndBinding.CurrentValue = AllowWrapping ? EndBinding.CurrentValue : Math.Max(StartBinding.CurrentValue, EndBinding.CurrentValue);
        }
        finally
        {
            _applyingSettingsRange = false;
            InteractionEnded?.Invoke(this, EventArgs.Empty);
        }
    }
    /// <summary>
    /// Zero when either bound is infinite, otherwise the bound span; bounds 0 and 24 give 24.
    /// </summary>
    protected override double Magnitude => double.IsInfinity(MinRangeBounds.CurrentValue) || double.IsInfinity(MaxRangeBounds.CurrentValue) ? 0.0 : MaxRangeBounds.CurrentValue - MinRangeBounds.CurrentValue;

    /// <summary>
    /// The start label hides its unit suffix and the end label shows it, so the pair reads as two
    /// numbers followed by a single unit.
    /// </summary>
    protected override void ApplyFormatting(UnitBinding? unit, int decimalPlaces)
    {
        _startLabel.DisplayUnit = unit;
        _startLabel.DecimalPlaces = decimalPlaces;
        _startLabel.HideUnitSuffix = true;
        _endLabel.DisplayUnit = unit;
        _endLabel.DecimalPlaces = decimalPlaces;
        _endLabel.HideUnitSuffix = false;
    }

    protected Label StartValueLabel => _startLabel;
    protected Label EndValueLabel => _endLabel;

    /// <summary>
    /// Defaults to true. Setting it does not move the current values; only ApplySettingsRange
    /// reorders the end against the start.
    /// </summary>
    public bool AllowWrapping { get; set; } = true;

    /// <summary>
    /// The bindings are stored before the labels are built because the labels read StartBinding and
    /// EndBinding. The closing OnBoundsChanged call copies the bounds into the value bindings'
    /// limits before RecalculateFormat runs.
    /// </summary>
    public SliderRange(NumericalBinding startBinding, NumericalBinding endBinding, NumericalBinding minBinding, NumericalBinding maxBinding)
    {
        StartBinding = startBinding;
        EndBinding = endBinding;
        MinRangeBounds = minBinding;
        MaxRangeBounds = maxBinding;

        // Set alignments so values fit next to "to"
        _startLabel = new Label(StartBinding) { VerticalAlignment = Core.VerticalAlignment.Center, Alignment = Core.TextAlignment.Right, Padding = new Padding(0), IsEditable = true, HideUnitSuffix = true };
        _endLabel = new Label(EndBinding) { VerticalAlignment = Core.VerticalAlignment.Center, Alignment = Core.TextAlignment.Left, Padding = new Padding(0), IsEditable = true, HideUnitSuffix = false };
        _toLabel = new Label("to") { VerticalAlignment = Core.VerticalAlignment.Center, Alignment = Core.TextAlignment.Center, Padding = new Padding(0) };

        AddChild(_startLabel);
        AddChild(_toLabel);
        AddChild(_endLabel);

        // Forward label editing events up to this slider
        _startLabel.EditingStarted += (s, e) => InteractionStarted?.Invoke(this, EventArgs.Empty);
        _startLabel.EditingEnded += (s, e) => InteractionEnded?.Invoke(this, EventArgs.Empty);
        _endLabel.EditingStarted += (s, e) => InteractionStarted?.Invoke(this, EventArgs.Empty);
        _endLabel.EditingEnded += (s, e) => InteractionEnded?.Invoke(this, EventArgs.Empty);

        StartBinding.PropertyChanged += OnBindingPropertyChanged;
        EndBinding.PropertyChanged += OnBindingPropertyChanged;
        MinRangeBounds.PropertyChanged += OnBoundsChanged;
        MaxRangeBounds.PropertyChanged += OnBoundsChanged;
        // Read once here and refreshed in OnColorChanged when the icon color changes.
        _handleColor = StyleManager.GetColor(ColorKey.IconColor);
        OnBoundsChanged(null, null);
        RecalculateFormat();
    }

    /// <summary>
    /// Desired width is the three label widths plus two Spacing gaps plus horizontal padding, and
    /// height is the tallest label plus vertical padding. Example: labels 30, 14 and 36 wide with
    /// no padding give 30 + 4 + 14 + 4 + 36 = 88.
    /// </summary>
    public override void Measure(SizeF availableSize)
    {
        InitializeCustomization();

        if (!Visible)
        {
            DesiredSize = SizeF.Empty;
            return;
        }
        // Remove padding from availableSize for internal layout
        SizeF innerAvailable = new SizeF(
            availableSize.Width - Padding.Left - Padding.Right,
            availableSize.Height - Padding.Top - Padding.Bottom);
        _toLabel.Measure(innerAvailable);
        _startLabel.Measure(innerAvailable);
        _endLabel.Measure(innerAvailable);
        float contentWidth = _startLabel.DesiredSize.Width + Spacing + _toLabel.DesiredSize.Width + Spacing + _endLabel.DesiredSize.Width;
        float contentHeight = Math.Max(_toLabel.DesiredSize.Height, Math.Max(_startLabel.DesiredSize.Height, _endLabel.DesiredSize.Height));
        // Add padding around content
        DesiredSize = new SizeF(contentWidth + Padding.Left + Padding.Right, 
                                contentHeight + Padding.Top + Padding.Bottom);
    }

    /// <summary>
    /// Centers the "to" label in the padded area, then places the start label so it ends Spacing to
    /// its left and the end label so it starts Spacing to its right, each centered vertically.
    /// Child rectangles are in this control's own coordinates, offset only by Padding and not by
    /// finalRect's position.
    /// </summary>
    public override void Arrange(RectangleF finalRect)
    {
        if (!Visible)
        {
            return;
        }
        Bounds = finalRect;
        // Inner container bounds excluding padding
        float innerWidth = Bounds.Width - Padding.Left - Padding.Right;
        float innerHeight = Bounds.Height - Padding.Top - Padding.Bottom;
        float centerX = Padding.Left + innerWidth / 2;
        float centerY = Padding.Top + innerHeight / 2;

        var toSize = _toLabel.DesiredSize;
        float toWidth = toSize.Width;
        float toHeight = toSize.Height;

        RectangleF toRect = new RectangleF(
            centerX - toWidth / 2,
            centerY - toHeight / 2,
            toWidth,
            toHeight);
        _toLabel.Arrange(toRect);

        var startSize = _startLabel.DesiredSize;
        float startWidth = startSize.Width;
        float startHeight = startSize.Height;

        RectangleF startRect = new RectangleF(
            toRect.X - Spacing - startWidth,
            centerY - startHeight / 2,
            startWidth,
            startHeight);
        _startLabel.Arrange(startRect);

        var endSize = _endLabel.DesiredSize;
        float endW = endSize.Width;
        float endH = endSize.Height;

        RectangleF endRect = new RectangleF(
            toRect.Right + Spacing,
            centerY - endH / 2,
            endW,
            endH);
        _endLabel.Arrange(endRect);
    }

    /// <summary>
    /// Inside the bounds the slider itself takes the hit, so presses, drags and double clicks reach
    /// its handlers; a label only receives the hit while one of the labels is editing, so clicks
    /// can reach the open editor.
    /// </summary>
    protected internal override Control? HitTest(PointF localPoint)
    {
        if (!Visible)
        {
            return null;
        }

        // localPoint is relative to this control, so the test is against its size alone.
        if (localPoint.X < 0 || localPoint.X >= Bounds.Width || localPoint.Y < 0 || localPoint.Y >= Bounds.Height)
        {
            return null;
        }

        if (IsAnyLabelEditing)
        {
            PointF relStart = new PointF(localPoint.X - _startLabel.Bounds.X, localPoint.Y - _startLabel.Bounds.Y);
            if (_startLabel.HitTest(relStart) != null)
            {
                return _startLabel;
            }

            PointF relEnd = new PointF(localPoint.X - _endLabel.Bounds.X, localPoint.Y - _endLabel.Bounds.Y);
            if (_endLabel.HitTest(relEnd) != null)
            {
                return _endLabel;
            }
        }

        return this;
    }

    /// <summary>
    /// Applies the overridden text color to both value labels, or clears it with null when the
    /// override ends.
    /// </summary>
    protected override void OnOverriddenChanged(bool isOverridden)
    {
        SKColor? overrideColor = isOverridden ? StyleManager.GetColor(ColorKey.TextOverridden) : null;
        _startLabel.OverrideTextColor = overrideColor;
        _endLabel.OverrideTextColor = overrideColor;
    }

    protected override bool IsAnyLabelEditing => _startLabel.IsEditing || _endLabel.IsEditing;

    protected override bool HandlesMouseDoubleClick => true;

    protected override void OnMouseDoubleClick(MouseEvent e)
    {
        // Only left double clicks act, and no second edit starts while one is already open.
        // e.Location is compared with label Bounds, which Arrange set in this control's
        // coordinates.
        if (e.Button != MouseButton.Left || IsAnyLabelEditing)
        {
            return;
        }
        if (_startLabel.Bounds.Contains(e.Location))
        {
            _startLabel.StartEditing();
            e.Handled = true;
        }
        else if (_endLabel.Bounds.Contains(e.Location))
        {
            _endLabel.StartEditing();
            e.Handled = true;
        }
    }

    protected override bool HandlesMouseDown => true;

    /// <summary>
    /// A press within 5 pixels of a handle grabs that handle; otherwise it grabs the bar if it
    /// falls inside the filled region.
    /// </summary>
    protected override void OnMouseDown(MouseEvent e)
    {
        if (e.Button == MouseButton.Left)
        {
            float mouseX = e.Location.X;
            float sx = GetXForValue(StartBinding.CurrentValue);
            float ex = GetXForValue(EndBinding.CurrentValue);

            bool hitStart = Math.Abs(mouseX - sx) < 5;
            bool hitEnd = Math.Abs(mouseX - ex) < 5;
            bool hitBar;
            if (hitStart || hitEnd)
            {
                hitBar = false;
                if (hitStart && hitEnd && Math.Abs(sx - ex) < HandleGripWidth)
                {
                    hitEnd = false;
                }
            }
            else if (!AllowWrapping && sx > ex)
            {
                // With wrapping off, handles in the wrong order leave no bar to grab.
                hitBar = false;
            }
            else if (sx < ex)
            {
                // Normal order: the bar is the stretch between the two handles.
                hitBar = mouseX >= sx && mouseX <= ex;
            }
            else
            {
                // Wrapped order, with the end left of the start: the bar is the two outer pieces,
                // matching DrawProgress. Example: sx 180, ex 40 on a 200-pixel track, so x 20 or x
                // 190 hits and x 100 misses.
                hitBar = mouseX <= ex || mouseX >= sx;
            }

            _dragHandle = DragHandle.None;
            // Start is checked first, so it wins whenever both handles are within reach.
            if (hitStart)
            {
                _dragHandle = DragHandle.Start;
            }
            else if (hitEnd)
            {
                _dragHandle = DragHandle.End;
            }
            else if (hitBar)
            {
                _dragHandle = DragHandle.Bar;
            }

            if (_dragHandle != DragHandle.None)
            {
                InteractionStarted?.Invoke(this, EventArgs.Empty);
                _isDragging = true;
                // Moves are applied to these press-time values plus the accumulated change instead
                // of to the last snapped value, so motion smaller than one increment is kept until
                // it adds up to a step.
                _dragStartValueStart = StartBinding.CurrentValue;
                _dragStartValueEnd = EndBinding.CurrentValue;
                _accumulatedChange = 0;
                _lastMouseX = mouseX;
                // Paired with ReleaseMouse in EndDrag.
                CaptureMouse();
                e.Handled = true;
            }
        }
    }

    protected override bool HandlesMouseMove => true;

    /// <summary>
    /// Converts pixel motion into value change at (Max − Min) / Bounds.Width units per pixel.
    /// Example: range 0–24 on a 240-pixel track makes a 10-pixel move worth 1.0.
    /// </summary>
    protected override void OnMouseMove(MouseEvent e)
    {
        if (_isDragging)
        {
            float dx = e.Location.X - _lastMouseX;
            _lastMouseX = e.Location.X;
            double valueRange = Max - Min;
            if (double.IsInfinity(valueRange) || valueRange <= 0)
            {
                return;
            }
            float trackWidth = Bounds.Width;
            double unitsPerPixel = valueRange / trackWidth;

            // Calculate change based on mouse movement
            double changeValue = dx * unitsPerPixel;
            _accumulatedChange += changeValue;

            // Calculate original span and position
            double originalSpan = _dragStartValueEnd - _dragStartValueStart;
            // A wrapped range's span is measured forward through the wrap point: start 22 and end
            // 2 in 0–24 give −20 + 24 = 4. Without wrapping an inverted span counts as zero. Only
            // the bar drag uses the span.
            if (originalSpan < 0)
            {
                if (!AllowWrapping)
                {
                    originalSpan = 0;
                }
                else
                {
                    originalSpan += WrappingPeriod;
                }
            }

            switch (_dragHandle)
            {
                case DragHandle.Start:
                    // Just move the start handle
                    double proposedStart = _dragStartValueStart + _accumulatedChange;
                    // Without wrapping the start is capped at the current end so the handles
                    // cannot cross.
                    StartBinding.CurrentValue = AllowWrapping ? Snap(proposedStart) : Math.Min(Snap(proposedStart), EndBinding.CurrentValue);
                    break;
                case DragHandle.End:
                    // Just move the end handle
                    double proposedEnd = _dragStartValueEnd + _accumulatedChange;
                    // Without wrapping the end is held at or above the current start.
                    EndBinding.CurrentValue = AllowWrapping ? Snap(proposedEnd) : Math.Max(Snap(proposedEnd), StartBinding.CurrentValue);
                    break;
                case DragHandle.Bar:
                    // Move the entire range bar
                    MoveRangeBar(_dragStartValueStart + _accumulatedChange, originalSpan);
                    break;
            }
            e.Handled = true;
            MarkDirty();
        }
    }

    /// <summary>
    /// Places the bar at a snapped start while keeping its span. Example with bounds 0–10 and span
    /// 4: a proposed start of 8 without wrapping is pushed back to 6–10; with wrapping the end 12
    /// is shifted by one period to 2, leaving 8–2.
    /// </summary>
    private void MoveRangeBar(double proposedStart, double span)
    {
        double fullRange = Max - Min;
        if (fullRange <= 0 || double.IsInfinity(fullRange))
        {
            return;
        }

        // Special case: when range approximately equals full range, set to exact full range
        if (IsApproximatelyFullRange(span, fullRange))
        {
            bool startNotAtMin = !StartBinding.CurrentValue.Equals(Min);
            bool endNotAtMax = !EndBinding.CurrentValue.Equals(Max);
            if (startNotAtMin)
            {
                StartBinding.CurrentValue = Min;
            }
            if (endNotAtMax)
            {
                EndBinding.CurrentValue = Max;
            }
            MarkDirty();
            return;
        }

        double newStart = Snap(proposedStart);
        double newEnd = newStart + span;

        if (!AllowWrapping)
        {
            // Time-like semantics: clamp inside bounds without wrapping
            if (newStart < Min)
            {
                newStart = Min;
                newEnd = Min + span;
            }
            if (newEnd > Max)
            {
                newEnd = Max;
                newStart = Max - span;
            }
            // Final clamp to ensure both handles are inside range
            newStart = Math.Max(Min, Math.Min(Max, newStart));
            newEnd = Math.Max(Min, Math.Min(Max, newEnd));
            if (newStart > newEnd)
            {
                newStart = newEnd; // enforce start <= end
            }
        }
        else
        {
            // Wrapping semantics
            if (newEnd > Max)
            {
                // A single period shift is enough here: Snap has already brought the start into
                // range and the span is less than one period, so the end is at most one period
                // past Max.
                newEnd -= WrappingPeriod;
            }
            else if (newEnd < Min)
            {
                newEnd += WrappingPeriod;
            }
            if (newStart > Max)
            {
                newStart -= WrappingPeriod;
            }
            else if (newStart < Min)
            {
                newStart += WrappingPeriod;
            }
        }

        // Ensure proper ordering without additional clamping for wrapping (already wrapped)
        double snappedStart = Snap(newStart);
        double snappedEnd = Snap(newEnd);

        // Check if values actually changed to avoid unnecessary updates
        bool startChanged = !StartBinding.CurrentValue.Equals(snappedStart);
        bool endChanged = !EndBinding.CurrentValue.Equals(snappedEnd);

        // Update both values, but avoid triggering catch-up behavior
        if (startChanged && endChanged)
        {
            // Suppress catch-up behavior temporarily
            StartBinding.SuppressNotifications();
            StartBinding.CurrentValue = snappedStart;
            StartBinding.ResumeNotifications();
            _startLabel.RefreshValue();

            EndBinding.CurrentValue = snappedEnd;
        }
        else
        {
            // Only update what changed
            if (startChanged)
            {
                StartBinding.CurrentValue = snappedStart;
            }

            if (endChanged)
            {
                EndBinding.CurrentValue = snappedEnd;
            }
        }
        MarkDirty();
    }

    /// <summary>
    /// Tolerance is half the increment, but at least 1e-6. With increment 0.5 and range 24, spans
    /// from 23.75 to 24.25 count as full.
    /// </summary>
    private bool IsApproximatelyFullRange(double span, double fullRange)
    {
        // Consider it "at a boundary" if it's within half an increment
        double tolerance = Math.Max(1e-6, Math.Abs(Increment) * 0.5);
        return Math.Abs(span - fullRange) <= tolerance;
    }

    protected override bool HandlesMouseUp => true;

    protected override void OnMouseUp(MouseEvent e)
    {
        if (_isDragging && e.Button == MouseButton.Left)
        {
            EndDrag();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Ends the drag even without a mouse up, so InteractionEnded still follows InteractionStarted.
    /// </summary>
    protected override void OnMouseCaptureLost()
    {
        EndDrag();
    }

    /// <summary>
    /// _isDragging is cleared before ReleaseMouse, so a capture-lost call made during the release,
    /// or a later mouse up, returns early and InteractionEnded is raised once per drag.
    /// </summary>
    private void EndDrag()
    {
        if (!_isDragging)
        {
            return;
        }
        _isDragging = false;
        _dragHandle = DragHandle.None;
        ReleaseMouse();
        InteractionEnded?.Invoke(this, EventArgs.Empty);
    }

    protected override bool HandlesMouseWheel => true;

    /// <summary>
    /// Each wheel unit shifts the whole bar by one Increment while keeping its span, wrapping or
    /// clamping as in MoveRangeBar. Example: delta −2 with increment 0.25 moves both values down by
    /// 0.5. The wheel is ignored while a label is editing.
    /// </summary>
    protected override void OnMouseWheel(MouseEvent e)
    {
        if (IsAnyLabelEditing)
        {
            return;
        }
        double fullRange = Max - Min;
        if (fullRange <= 0 || double.IsInfinity(fullRange))
        {
            return;
        }
        double span = EndBinding.CurrentValue - StartBinding.CurrentValue;
        if (span < 0)
        {
            if (!AllowWrapping)
            {
                span = 0;
            }
            else
            {
                span += WrappingPeriod;
            }
        }

        double delta = e.Delta * Increment;
        double proposedStart = StartBinding.CurrentValue + delta;

        InteractionStarted?.Invoke(this, EventArgs.Empty);
        MoveRangeBar(proposedStart, span);
        InteractionEnded?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    /// <summary>
    /// Fills from the start x to the end x; with wrapping on and the end left of the start, it
    /// fills the two outer pieces instead. Without wrapping an inverted pair collapses to zero
    /// width at the end x. Handle caps are drawn only while _currentOpacity is above zero.
    /// </summary>
    protected override void DrawProgress(SKCanvas canvas)
    {
        // Nothing to draw unless both bounds are known and form a valid range
        if (double.IsInfinity(Min) || double.IsInfinity(Max) || Max <= Min)
        {
            return;
        }
        float startX = GetXForValue(StartBinding.CurrentValue);
        float endX = GetXForValue(EndBinding.CurrentValue);
        using SKPaint paint = new SKPaint();
        paint.Color = _currentProgressColor;
        paint.IsAntialias = true;
        if (!AllowWrapping && startX > endX)
        {
            // Time-like semantics: clamp inside bounds without wrapping
            startX = endX;
        }
        if (startX < endX || !AllowWrapping)
        {
            SKRect rect = new SKRect(startX, 0, endX, Bounds.Height);
            canvas.DrawRoundRect(rect, CornerRadius, CornerRadius, paint);
        }
        else
        {
            // Wrapping: draw two parts
            SKRect part1 = new SKRect(0, 0, endX, Bounds.Height);
            canvas.DrawRoundRect(part1, CornerRadius, CornerRadius, paint);
            SKRect part2 = new SKRect(startX, 0, Bounds.Width, Bounds.Height);
            canvas.DrawRoundRect(part2, CornerRadius, CornerRadius, paint);
        }
        if (_currentOpacity > 0f)
        {
            // Fades the handle by the current opacity, truncating: alpha 255 at opacity 0.5 gives
            // 127.
            byte alpha = (byte)(_handleColor.Alpha * _currentOpacity);
            SKColor handleColorWithOpacity = new SKColor(_handleColor.Red, _handleColor.Green, _handleColor.Blue, alpha);
            using SKPaint handlePaint = new SKPaint();
            handlePaint.Color = handleColorWithOpacity;
            handlePaint.IsAntialias = true;
            DrawHandleCap(canvas, startX, Bounds.Height, CornerRadius, handlePaint, true);
            DrawHandleCap(canvas, endX, Bounds.Height, CornerRadius, handlePaint, false);
        }
    }

    protected override double Min => MinRangeBounds.CurrentValue;

    protected override double Max => MaxRangeBounds.CurrentValue;

    /// <summary>
    /// Virtual so a derived slider can use another period; Snap, MoveRangeBar, OnMouseMove and
    /// OnMouseWheel all wrap by this value.
    /// </summary>
    protected virtual double WrappingPeriod => Max - Min;

    /// <summary>
    /// Without wrapping, the value is either clamped to the bounds (when AutoAdjustIncrement is
    /// set) or passed to the base snap. With wrapping, it is folded into range, rounded to the
    /// nearest increment step counted from Min with halves away from zero, and folded again, so a
    /// value rounded past Max comes back. Example: bounds 0–24 with increment 1 turn 25.4 into 1.4
    /// and then 1.
    /// </summary>
    protected override double Snap(double value)
    {
        double fullRange = WrappingPeriod;
        // An empty or infinite period returns the value with no snapping at all.
        if (fullRange <= 0 || double.IsInfinity(fullRange))
        {
            return value;
        }

        if (!AllowWrapping)
        {
            return AutoAdjustIncrement? Math.Clamp(value, Min, Max) : base.Snap(value);
        }

        // Time-like wrapping semantics for snapping
        value = Wrap(value, fullRange);
        double baseValue = Min;
        double index = Math.Round((value - baseValue) / Increment, MidpointRounding.AwayFromZero);
        double snapped = baseValue + index * Increment;
        snapped = Wrap(snapped, fullRange);

        // If wrapping produced a value very close to Max due to floating point, collapse.
        if (snapped > Max)
        {
            return Max;
        }
        if (snapped < Min)
        {
            return Min;
        }
        return snapped;
    }

    /// <summary>
    /// Folds a value into [Min, Max] by the period, and a non-finite value becomes Min. Example
    /// with 0–24: −3 gives 0 + (24 − 3 % 24) % 24 = 21, and 30 gives 24 − (24 − 6 % 24) % 24 = 6.
    /// </summary>
    private double Wrap(double value, double fullRange)
    {
        if (!double.IsFinite(value))
        {
            return Min;
        }
        // Standard modulo wrap
        if (value > Max)
        {
            return Max - (fullRange - (value - Max) % fullRange) % fullRange;
        }
        if (value < Min)
        {
            return Min + (fullRange - (Min - value) % fullRange) % fullRange;
        }
        return value;
    }

    protected override void OnColorChanged(ColorKey changedKey)
    {
        base.OnColorChanged(changedKey);
        if (changedKey == ColorKey.IconColor)
        {
            _handleColor = StyleManager.GetColor(changedKey);
            MarkDirty();
        }
    }

    /// <summary>
    /// Detaches the four handlers attached in the constructor.
    /// </summary>
    protected override void OnDisposeBindings()
    {
        StartBinding.PropertyChanged -= OnBindingPropertyChanged;
        EndBinding.PropertyChanged -= OnBindingPropertyChanged;
        MinRangeBounds.PropertyChanged -= OnBoundsChanged;
        MaxRangeBounds.PropertyChanged -= OnBoundsChanged;
    }

    /// <summary>
    /// Maps [Min, Max] linearly onto [0, Bounds.Width] in local pixels, and returns 0 when the
    /// bounds are empty or infinite; values outside the bounds land outside the width. Example: 6
    /// in 0–24 over 240 pixels gives 60.
    /// </summary>
    private float GetXForValue(double val)
    {
        double min = Min;
        double max = Max;
        double span = max - min;
        if (span <= 0 || double.IsInfinity(span))
        {
            return 0;
        }
        return (float)((val - min) / span * Bounds.Width);
    }

    private enum DragHandle
    {
        None,
        Start,
        End,
        Bar
    }

    /// <summary>
    /// Separation in pixels below which two reachable handles count as overlapping in OnMouseDown.
    /// </summary>
    private const float HandleGripWidth = 10f;
    private double _dragStartValueStart;
    private double _dragStartValueEnd;
    private SKColor _handleColor;

    /// <summary>
    /// Gap in pixels between the labels, used by both Measure and Arrange.
    /// </summary>
    private const float Spacing = 4f;

    /// <summary>
    /// Builds a rounded rectangle 2·radius wide with one edge at x, then clips it to x ± radius so
    /// only the half next to x is painted: the start cap covers x to x + radius and the end cap x −
    /// radius to x. Save and Restore keep the clip limited to this one draw.
    /// </summary>
    private void DrawHandleCap(SKCanvas canvas, float x, float height, float radius, SKPaint paint, bool left)
    {
        // Use a path with one rounded end and the rest squared (flat on the side)
        using SKPath path = new SKPath();
        if (left)
        {
            // Rounded left cap only: build the rounded rect, then keep only its left half
            path.AddRoundRect(new SKRect(x, 0, x + radius * 2, height), radius, radius); // left rounded, right square
        }
        else
        {
            // Rounded right cap: build the rounded rect, then keep only its right half
            path.AddRoundRect(new SKRect(x - radius * 2, 0, x, height), radius, radius); // right rounded, left square
        }
        canvas.Save();
        canvas.ClipRect(new SKRect(x - radius, 0, x + radius, height));
        canvas.DrawPath(path, paint);
        canvas.Restore();
    }

    /// <summary>
    /// Only CurrentValue changes refresh the override state and repaint; other property changes on
    /// the value bindings are ignored.
    /// </summary>
    private void OnBindingPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
        {
            UpdateOverrideFromReference();
            MarkDirty();
        }
    }

    /// <summary>
    /// Copies Min and Max into both value bindings' limits, and is skipped while ApplySettingsRange
    /// is changing the bounds. MaxValue is first raised to at least the new Max, so MinValue never
    /// exceeds MaxValue at any step: limits 0–10 moving to 20–30 go 0–30, then 20–30, instead of
    /// passing through 20–10.
    /// </summary>
    private void OnBoundsChanged(object? sender, PropertyChangedEventArgs? e)
    {
        if (_applyingSettingsRange)
        {
            return;
        }
        StartBinding.MaxValue = Math.Max(StartBinding.MaxValue, Max);
        EndBinding.MaxValue = Math.Max(EndBinding.MaxValue, Max);
        StartBinding.MinValue = EndBinding.MinValue = Min;
        StartBinding.MaxValue = EndBinding.MaxValue = Max;
        RecalculateFormat();
        MarkDirty();
    }
}
