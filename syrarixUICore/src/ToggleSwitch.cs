using System;
using SkiaSharp;
using Drawing = System.Drawing;
using syrarix.Data;
using syrarix.UI.Core.Common;

namespace syrarix.UI.Core;

/// <summary>
/// A toggle switch UI component with a sliding knob and smooth transitions.
/// </summary>
public class ToggleSwitch : Control
{
    private bool _isOn;

    private SKColor _offTrackColor;
    private bool _offTrackColorOverridden;

    private SKColor _onTrackColor;
    private bool _onTrackColorOverridden;

    private SKColor _offKnobColor;
    private bool _offKnobColorOverridden;

    private SKColor _onKnobColor;
    private bool _onKnobColorOverridden;

    private float _cornerRadius;

    private float _currentFraction;
    private float _startFraction;
    private float _targetFraction;
    private DateTime _animationStartTime;

    private SKPaint _trackPaint;
    private SKPaint _knobPaint;

    private BooleanBinding _binding;

    /// <summary>
    /// Gets or sets the state of the toggle switch.
    /// </summary>
    public bool IsOn
    {
        get => _isOn;
        set
        {
            // The animation starts only on a real change, but the binding is written every time so
            // it always matches the switch.
            if (_isOn != value)
            {
                _isOn = value;
                StartAnimation();
                MarkDirty();
            }
            if (_binding != null)
            {
                _binding.Active = _isOn;
            }
        }
    }

    /// <summary>
    /// Occurs when a left-click interaction begins on this toggle switch.
    /// </summary>
    public event EventHandler InteractionStarted;

    /// <summary>
    /// Gets or sets the preferred width of the toggle.
    /// </summary>
    public float PreferredWidth { get; set; } = 50f;

    /// <summary>
    /// Gets or sets the preferred height of the toggle.
    /// </summary>
    public float PreferredHeight { get; set; } = 25f;

    /// <summary>
    /// Gets or sets the color of the track when off.
    /// </summary>
    public SKColor OffTrackColor
    {
        get => _offTrackColor;
        set
        {
            if (_offTrackColor != value)
            {
                _offTrackColor = value;
                // Setting a color marks it overridden, so later theme changes no longer replace
                // it.
                _offTrackColorOverridden = true;
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Gets or sets the color of the track when on.
    /// </summary>
    public SKColor OnTrackColor
    {
        get => _onTrackColor;
        set
        {
            if (_onTrackColor != value)
            {
                _onTrackColor = value;
                _onTrackColorOverridden = true;
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Gets or sets the color of the knob (thumb) when off.
    /// </summary>
    public SKColor OffKnobColor
    {
        get => _offKnobColor;
        set
        {
            if (_offKnobColor != value)
            {
                _offKnobColor = value;
                _offKnobColorOverridden = true;
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Gets or sets the color of the knob (thumb) when on.
    /// </summary>
    public SKColor OnKnobColor
    {
        get => _onKnobColor;
        set
        {
            if (_onKnobColor != value)
            {
                _onKnobColor = value;
                _onKnobColorOverridden = true;
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Gets or sets the corner radius of the track. If 0, the track is fully rounded.
    /// </summary>
    public float CornerRadius
    {
        get => _cornerRadius;
        set
        {
            if (_cornerRadius != value)
            {
                _cornerRadius = value;
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Creates a new instance of the ToggleSwitch class.
    /// </summary>
    public ToggleSwitch()
    {
        _offTrackColor = StyleManager.GetColor(ColorKey.ToggleOffTrack);
        _onTrackColor = StyleManager.GetColor(ColorKey.ToggleOnTrack);
        _offKnobColor = StyleManager.GetColor(ColorKey.ToggleKnobOff);
        _onKnobColor = StyleManager.GetColor(ColorKey.ToggleKnobOn);

        // _isOn is still false here, so a new switch always starts fully off with no animation.
        _targetFraction = IsOn ? 1f : 0f;
        _currentFraction = _targetFraction;

        _trackPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };

        _knobPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };

        StyleManager.ColorChanged += OnColorChanged;
        StyleManager.AnimationChanged += OnAnimationChanged;
        this.AnimationKey = AnimationKey.Default;
    }

    protected override bool HandlesMouseClick => true;

    protected override void OnMouseClick(MouseEvent e)
    {
        if (e.Button == MouseButton.Left)
        {
            // Raised before the state flips, so handlers see the old value of IsOn.
            InteractionStarted?.Invoke(this, EventArgs.Empty);
            IsOn = !IsOn;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Gets or sets the boolean binding connected to this toggle switch.
    /// </summary>
    public BooleanBinding Binding
    {
        get => _binding;
        set
        {
            if (_binding == value)
            {
                return;
            }
            if (_binding != null)
            {
                _binding.PropertyChanged -= OnBindingPropertyChanged;
            }

            _binding = value;
            if (_binding != null)
            {
                _binding.PropertyChanged += OnBindingPropertyChanged;

                // Synchronize binding state to UI immediately
                IsOn = _binding.Active;
            }
        }
    }

    /// <summary>
    /// Called when the properties of the connected BooleanBinding change.
    /// </summary>
    private void OnBindingPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BooleanBinding.Active))
        {
            if (_binding != null)
            {
                IsOn = _binding.Active;
            }
        }
    }

    /// <summary>
    /// Initiates the slide animation between states.
    /// </summary>
    private void StartAnimation()
    {
        // Starting from the current fraction lets a toggle in mid-slide reverse smoothly with no
        // jump.
        _startFraction = _currentFraction;
        _targetFraction = IsOn ? 1f : 0f;
        _animationStartTime = DateTime.Now;

        this.AnimationManager.Register(this);
        NeedsAnimation?.Invoke();
    }

    /// <summary>
    /// Updates the knob slide animation effort using delta time.
    /// </summary>
    /// <param name="deltaTime">Time in seconds since the last update.</param>
    /// <returns>True if animation is still active.</returns>
    public override bool UpdateAnimation(float deltaTime)
    {
        bool active = base.UpdateAnimation(deltaTime);

        // Progress uses wall-clock time since the start, not deltaTime, so a late frame does not
        // stretch the slide.
        TimeSpan elapsed = DateTime.Now - _animationStartTime;
        float duration = GetEffectiveDuration();
        float linearT = (float)Math.Clamp(elapsed.TotalSeconds / duration, 0.0, 1.0);

        float easedT = Helpers.ApplyEasing(linearT, GetEffectiveEasing());

        _currentFraction = _startFraction + ((_targetFraction - _startFraction) * easedT);

        // On the last frame the fraction is set to the exact target to remove easing rounding.
        bool animationInProgress = linearT < 1.0f;
        if (!animationInProgress)
        {
            _currentFraction = _targetFraction;
        }

        MarkDirty();
        return active || animationInProgress;
    }

    private void OnAnimationChanged(AnimationKey changedKey)
    {
        // Only changes to this switch's animation key matter, and not when duration or easing is
        // overridden locally.
        if (changedKey != this.AnimationKey)
        {
            return;
        }

        if (OverrideDuration != null)
        {
            return;
        }

        if (OverrideEasing != null)
        {
            return;
        }

        StartAnimation();
        MarkDirty();
    }

    public override void Measure(Drawing.SizeF availableSize)
    {
        if (!Visible)
        {
            DesiredSize = Drawing.SizeF.Empty;
            return;
        }

        DesiredSize = new Drawing.SizeF(
            Math.Min(PreferredWidth, availableSize.Width),
            Math.Min(PreferredHeight, availableSize.Height));
    }

    public override void Arrange(Drawing.RectangleF finalRect)
    {
        if (!Visible)
        {
            return;
        }

        Bounds = finalRect;
    }

    public override void Draw(SKCanvas canvas)
    {
        if (!Visible)
        {
            return;
        }

        float width = Bounds.Width;
        float height = Bounds.Height;

        float knobRadius = height / 2f;
        // The knob is a circle of the track height, so it travels width minus height; for 50x25
        // that is 0 to 25.
        float offset = (width - height) * _currentFraction;

        // A radius of 0 or less gives a fully rounded track of half the height.
        float trackRadius = CornerRadius > 0 ? CornerRadius : (height / 2f);

        // 1. Draw Track
        SKColor trackColor = Helpers.LerpColor(OffTrackColor, OnTrackColor, _currentFraction);
        _trackPaint.Color = trackColor;

        SKRect trackRect = new SKRect(0, 0, width, height);
        canvas.DrawRoundRect(trackRect, trackRadius, trackRadius, _trackPaint);

        // 2. Draw Knob
        SKColor knobColor = Helpers.LerpColor(OffKnobColor, OnKnobColor, _currentFraction);
        _knobPaint.Color = knobColor;

        float knobCenterX = offset + knobRadius;
        float knobCenterY = knobRadius;
        canvas.DrawCircle(knobCenterX, knobCenterY, knobRadius, _knobPaint);

        // Drawing clears the dirty flag here, so a redraw happens only when something calls
        // MarkDirty.
        IsDirty = false;
    }

    private void OnColorChanged(ColorKey changedKey)
    {
        bool changed = false;
        switch (changedKey)
        {
            case ColorKey.ToggleOffTrack:
                if (!_offTrackColorOverridden)
                {
                    _offTrackColor = StyleManager.GetColor(changedKey);
                    changed = true;
                }
                break;
            case ColorKey.ToggleOnTrack:
                if (!_onTrackColorOverridden)
                {
                    _onTrackColor = StyleManager.GetColor(changedKey);
                    changed = true;
                }
                break;
            case ColorKey.ToggleKnobOff:
                if (!_offKnobColorOverridden)
                {
                    _offKnobColor = StyleManager.GetColor(changedKey);
                    changed = true;
                }
                break;
            case ColorKey.ToggleKnobOn:
                if (!_onKnobColorOverridden)
                {
                    _onKnobColor = StyleManager.GetColor(changedKey);
                    changed = true;
                }
                break;
        }

        if (changed)
        {
            MarkDirty();
        }
    }

    public override void Dispose()
    {
        if (_binding != null)
        {
            _binding.PropertyChanged -= OnBindingPropertyChanged;
        }

        StyleManager.ColorChanged -= OnColorChanged;
        StyleManager.AnimationChanged -= OnAnimationChanged;
        // Unregistering stops the animation manager from calling back into a disposed switch and
        // its freed paints.
        this.AnimationManager.Unregister(this);

        _trackPaint?.Dispose();
        _knobPaint?.Dispose();
        base.Dispose();
    }
}
