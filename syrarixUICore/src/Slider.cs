/*
 * A slider control that edits a NumericalBinding's value in four ways: clicks on step zones at
 * each edge, horizontal drags, the mouse wheel, and an editable label in the centre. It fills a
 * bar for the value's position within the binding's range. Each interaction is wrapped in
 * InteractionStarted and InteractionEnded so listeners can group the changes, and a label edit
 * also reports whether the value moved. A drag begins in OnMouseDown, updates in OnMouseMove, and
 * ends through EndDrag on mouse-up or capture loss, using drag state inherited from SliderBase.
 * Binding changes refresh the formatting, the overridden state and the redraw.
 */
using System;
using System.ComponentModel;
using syrarix.Data;

namespace syrarix.UI.Core;

public sealed class SliderLabelEditCommittedEventArgs : EventArgs
{
    public SliderLabelEditCommittedEventArgs(bool valueChanged)
    {
        ValueChanged = valueChanged;
    }

    /// <summary>
    /// True when the value at the end of the edit differs from the value at its start by more than
    /// 1e-9.
    /// </summary>
    public bool ValueChanged { get; }
}

public class Slider : SliderBase
{
    /// <summary>
    /// When set, IsOverridden tracks whether the current value differs from this one; when null,
    /// IsOverridden is always false.
    /// </summary>
    private double? _referenceValue;
    /// <summary>
    /// Width in pixels of the zones at each edge where a click steps the value instead of starting
    /// a drag; double-clicks there are ignored.
    /// </summary>
    private float _stepAreaWidth = 20f;
    /// <summary>
    /// Snapshot taken when label editing starts, compared when it ends to fill ValueChanged.
    /// </summary>
    private double _labelEditStartValue;

    private readonly Label _label;
    private Icon _arrowLeft;
    private Icon _arrowRight;
    /// <summary>
    /// Drags are computed from this start value plus the accumulated movement, so snapping on each
    /// move does not discard small sub-step motions.
    /// </summary>
    private double _dragStartValue;
    /// <summary>
    /// Fallback drag scale of one Increment per 50 pixels, used only when there is neither a
    /// positive DragUnitsPerPixel nor a finite positive range.
    /// </summary>
    private const float PixelsPerIncrement = 50f;
    public event EventHandler? InteractionStarted;
    public event EventHandler? InteractionEnded;
    public event EventHandler<SliderLabelEditCommittedEventArgs>? LabelEditCommitted;

    public NumericalBinding Binding { get; }
    /// <summary>
    /// When positive, fixes the value change per dragged pixel and takes precedence over the
    /// range-based scale.
    /// </summary>
    public double? DragUnitsPerPixel { get; set; }
    /// <summary>
    /// When positive, each wheel delta unit changes the value by this amount instead of the
    /// range-derived step.
    /// </summary>
    public double? WheelIncrement { get; set; }

    public double? ReferenceValue
    {
        get => _referenceValue;
        set
        {
            _referenceValue = value;
            UpdateOverrideFromReference();
        }
    }

    /// <summary>
    /// Example: reference 1.0 and current 1.0000005 differ by 5e-7, which is not above 1e-6, so the
    /// value is not overridden.
    /// </summary>
    private void UpdateOverrideFromReference()
    {
        if (_referenceValue.HasValue)
        {
            // Use a small epsilon for double comparison (standard double precision is 15-17 digits)
            IsOverridden = Math.Abs(Binding.CurrentValue - _referenceValue.Value) > 0.000001;
        }
        else
        {
            IsOverridden = false;
        }
    }
    protected Label ValueLabel => _label;

    /// <summary>
    /// Hook for subclasses, applied to step-zone clicks and wheel steps but not to drags, which go
    /// through Snap.
    /// </summary>
    protected virtual double NormalizeStepValue(double value) => value;
    
    public bool ShowValue
    {
        get => _label.Visible;
        set
        {
            _label.Visible = value;
            MarkDirty();
        }
    }

    protected override Unit BaseUnit => Binding.Unit;
    protected override NumericalBinding CustomizationBinding => Binding;
    /// <summary>
    /// Returns early when the bounds are unchanged, so no interaction events fire.
    /// </summary>
    protected override void ApplySettingsRange(double minimum, double maximum, bool? allowWrapping)
    {
        if (Binding.MinValue == minimum && Binding.MaxValue == maximum) return;
        InteractionStarted?.Invoke(this, EventArgs.Empty);
        try
        {
            // Raising the maximum first keeps the minimum from passing it. Example: old 0..10, new
            // 20..30 sets Max to 30, then Min to 20, then Max to 30, never leaving Min above Max.
            Binding.MaxValue = Math.Max(Binding.MaxValue, maximum);
            Binding.MinValue = minimum;
            Binding.MaxValue = maximum;
            // Reassigns the current value so the binding's setter runs again against the new
            // bounds.
            Binding.CurrentValue = Binding.CurrentValue;
        }
        finally
        {
            InteractionEnded?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override double Magnitude
    {
        get
        {
            var delta = Binding.MaxValue - Binding.MinValue;
            if (double.IsInfinity(Binding.MinValue) || double.IsInfinity(Binding.MaxValue) || delta == 0)
            {
                // With an infinite bound or an empty range, the magnitude falls back to the
                // absolute current value, or to 10 when that is zero. Example: current -3 gives 3.
                return Math.Abs(Binding.CurrentValue) > 0 ? Math.Abs(Binding.CurrentValue) : 10.0;
            }
            return delta;
        }
    }

    protected override void ApplyFormatting(UnitBinding unit, int decimalPlaces)
    {
        _label.DisplayUnit = (unit);
        _label.DecimalPlaces = (decimalPlaces);
    }

    public Slider(NumericalBinding binding)
    {
        Binding = binding;
        // The label shares the slider's binding; double-clicking the middle of the slider starts
        // editing it.
        _label = new Label(binding)
        {
            VerticalAlignment = VerticalAlignment.Center,
            Alignment = TextAlignment.Center,
            Padding = new Padding(0),
            IsEditable = true
        };
        // Both arrows load the same right-pointing icon, and the left one is rotated 180 degrees.
        // They start fully transparent until OnUpdateOpacity sets them.
        _arrowLeft = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.arrowtriangle.right.fill.svg");
        _arrowLeft.FixedWidth = 8;
        _arrowLeft.FixedHeight = 8;
        _arrowLeft.Rotation = 180;
        _arrowLeft.VerticalAlignment = VerticalAlignment.Center;
        _arrowLeft.TintColor = StyleManager.GetColor(ColorKey.IconColor);
        _arrowLeft.Opacity = 0f;
        _arrowRight = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.arrowtriangle.right.fill.svg");
        _arrowRight.FixedWidth = 8;
        _arrowRight.FixedHeight = 8;
        _arrowRight.VerticalAlignment = VerticalAlignment.Center;
        _arrowRight.TintColor = StyleManager.GetColor(ColorKey.IconColor);
        _arrowRight.Opacity = 0f;

        _stack.HorizontalAlignment = HorizontalAlignment.Stretch;
        // SpaceBetween pushes the arrows to the edges and leaves the label in the middle.
        _stack.ChildAlignment = LayoutAlignment.SpaceBetween;
        _stack.AddChild(_arrowLeft);
        _stack.AddChild(_label);
        _stack.AddChild(_arrowRight);
        _label.EditingStarted += OnLabelEditingStarted;
        _label.EditingEnded += OnLabelEditingEnded;
        Binding.PropertyChanged += OnBindingPropertyChanged;
        RecalculateFormat();
    }

    protected override void OnOverriddenChanged(bool isOverridden)
    {
        _label.OverrideTextColor = isOverridden ? StyleManager.GetColor(ColorKey.TextOverridden) : null;
    }
    
    protected override bool IsAnyLabelEditing => _label.IsEditing;

    protected override void OnUpdateOpacity(float opacity)
    {
        _arrowLeft.Opacity = opacity;
        _arrowRight.Opacity = opacity;
    }

    protected override bool HandlesMouseDoubleClick => true;

    protected override void OnMouseDoubleClick(MouseEvent e)
    {
        if (_label.IsEditing) return;
        var x = e.Location.X;
        // Example: width 200 and a step area of 20 accept double-clicks only for x from 20 to 180.
        if (x < _stepAreaWidth || x > Bounds.Width - _stepAreaWidth) return;
        _label.StartEditing();
        e.Handled = true;
    }

    protected override bool HandlesMouseDown => true;

    protected override void OnMouseDown(MouseEvent e)
    {
        // Ignored while the label is being edited, so clicks do not change the value under the
        // editor.
        if (e.Button == MouseButton.Left && !IsAnyLabelEditing)
        {
            var x = e.Location.X;
            // A step click raises its own Started/Ended pair immediately, while a drag defers
            // InteractionEnded to EndDrag.
            if (x < _stepAreaWidth)
            {
                InteractionStarted?.Invoke(this, EventArgs.Empty);
                Binding.CurrentValue = NormalizeStepValue(Binding.CurrentValue - Increment);
                InteractionEnded?.Invoke(this, EventArgs.Empty);
                MarkDirty();
                e.Handled = true;
                return;
            }
            if (x > Bounds.Width - _stepAreaWidth)
            {
                InteractionStarted?.Invoke(this, EventArgs.Empty);
                Binding.CurrentValue = NormalizeStepValue(Binding.CurrentValue + Increment);
                InteractionEnded?.Invoke(this, EventArgs.Empty);
                MarkDirty();
                e.Handled = true;
                return;
            }
            InteractionStarted?.Invoke(this, EventArgs.Empty);
            _isDragging = true;
            _dragStartValue = Binding.CurrentValue;
            _accumulatedChange = 0;
            _lastMouseX = e.Location.X;
            // Capturing the mouse keeps move and up events arriving while the pointer is outside
            // the control.
            CaptureMouse();
            e.Handled = true;
        }
    }

    protected override bool HandlesMouseMove => true;

    protected override void OnMouseMove(MouseEvent e)
    {
        if (_isDragging)
        {
            var currentX = e.Location.X;
            var deltaX = currentX - _lastMouseX;
            _lastMouseX = currentX;

            // Despite its name, this holds the value change for this move rather than a rate.
            double unitsPerPixel;
            var range = Range;
            if (DragUnitsPerPixel is double dragUnitsPerPixel && dragUnitsPerPixel > 0f)
            {
                unitsPerPixel = deltaX * dragUnitsPerPixel;
            }
            else if (range > 0 && Bounds.Width > 0)
            {
                // Example: range 100 over a width of 200 means a 4-pixel move changes the value by
                // 2.
                unitsPerPixel = deltaX * (range / Bounds.Width);
            }
            else
            {
                // Example: a 25-pixel move with no usable range changes the value by half an
                // Increment.
                unitsPerPixel = (deltaX / PixelsPerIncrement) * Increment;
            }

            _accumulatedChange += unitsPerPixel;
            var newValue = _dragStartValue + _accumulatedChange;
            Binding.CurrentValue = Snap(newValue);

            e.Handled = true;
            MarkDirty();
        }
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

    protected override void OnMouseCaptureLost()
    {
        EndDrag();
    }

    private void EndDrag()
    {
        // Guards against mouse-up followed by capture loss raising InteractionEnded twice.
        if (!_isDragging) return;
        _isDragging = false;
        ReleaseMouse();
        InteractionEnded?.Invoke(this, EventArgs.Empty);
    }

    protected override bool HandlesMouseWheel => true;

    protected override void OnMouseWheel(MouseEvent e)
    {
        if (IsAnyLabelEditing) return;
        var wheelDelta = e.Delta;
        double wheelStep;
        var range = Range;
        if (WheelIncrement is double wheelIncrement && wheelIncrement > 0f)
        {
            wheelStep = wheelDelta * wheelIncrement;
        }
        else if (range > 0)
        {
            // Aims for about 100 wheel steps across the range, but never a step below Increment.
            // Example: range 1000 and Increment 1 give 10 per delta unit; range 10 and Increment
            // 0.5 give 0.5.
            var perfectStep = range / 100.0;
            var goodStep = Math.Max(perfectStep, Increment);
            wheelStep = wheelDelta * goodStep;
        }
        else
        {
            wheelStep = wheelDelta * Increment;
        }

        InteractionStarted?.Invoke(this, EventArgs.Empty);
        Binding.CurrentValue = NormalizeStepValue(Binding.CurrentValue + wheelStep);
        InteractionEnded?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
        MarkDirty();
    }

    protected override void DrawProgress(SkiaSharp.SKCanvas canvas)
    {
        // No bar is drawn while the binding is varying or its range is infinite or empty.
        if (Binding.IsVarying) return;
        if (!double.IsInfinity(Binding.MinValue) && !double.IsInfinity(Binding.MaxValue) && Binding.MaxValue > Binding.MinValue)
        {
            // Example: min 0, max 50, current 25 and a width of 200 fill 100 pixels; out-of-range
            // values are clamped to empty or full.
            var width = (float)(Math.Clamp((Binding.CurrentValue - Binding.MinValue) / (Binding.MaxValue - Binding.MinValue), 0.0, 1.0) * Bounds.Width);
            if (width > 0)
            {
                var progressRect = new SkiaSharp.SKRect(0, 0, width, Bounds.Height);
                using var paint = new SkiaSharp.SKPaint { Color = _currentProgressColor, IsAntialias = true };
                canvas.DrawRoundRect(progressRect, CornerRadius, CornerRadius, paint);
            }
        }
    }

    protected override double Min => Binding.MinValue;
    protected override double Max => Binding.MaxValue;

    /// <summary>
    /// Returns 0 for infinite bounds, which sends drag and wheel handling to their Increment-based
    /// fallbacks.
    /// </summary>
    private double Range
    {
        get
        {
            if (!double.IsInfinity(Binding.MinValue) && !double.IsInfinity(Binding.MaxValue))
            {
                return Binding.MaxValue - Binding.MinValue;
            }
            return 0;
        }
    }

    protected override void OnColorChanged(ColorKey changedKey)
    {
        base.OnColorChanged(changedKey);
        if (changedKey == ColorKey.IconColor)
        {
            _arrowLeft.TintColor = StyleManager.GetColor(changedKey);
            _arrowRight.TintColor = StyleManager.GetColor(changedKey);
            MarkDirty();
        }
    }

    protected override void OnDisposeBindings()
    {
        // Detaches every handler attached in the constructor so the binding and label no longer
        // reference this slider.
        Binding.PropertyChanged -= OnBindingPropertyChanged;
        _label.EditingStarted -= OnLabelEditingStarted;
        _label.EditingEnded -= OnLabelEditingEnded;
    }

    private void OnLabelEditingStarted(object? sender, EventArgs e)
    {
        _labelEditStartValue = Binding.CurrentValue;
        InteractionStarted?.Invoke(this, EventArgs.Empty);
    }

    private void OnLabelEditingEnded(object? sender, EventArgs e)
    {
        // InteractionEnded is raised before LabelEditCommitted.
        InteractionEnded?.Invoke(this, EventArgs.Empty);
        LabelEditCommitted?.Invoke(
            this,
            new SliderLabelEditCommittedEventArgs(Math.Abs(Binding.CurrentValue - _labelEditStartValue) > 0.000000001));
    }

    private void OnBindingPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(NumericalBinding.CurrentValue) ||
            e.PropertyName == nameof(NumericalBinding.MinValue) ||
            e.PropertyName == nameof(NumericalBinding.MaxValue) ||
            e.PropertyName == nameof(NumericalBinding.IsVarying))
        {
            // Formatting is recomputed only when the increment or decimal places are derived
            // automatically.
            if (AutoAdjustIncrement || DecimalPlaces < 0)
            {
                RecalculateFormat();
            }
            if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
            {
                // Only value changes can change the overridden state, since the reference value is
                // stored here.
                UpdateOverrideFromReference();
            }
            MarkDirty();
        }
    }
}
