/*
 * Provides the shared body of a slider: a padded panel that hosts a horizontal stack of children,
 * draws an animated background with a clipped progress area, and formats values in a display unit.
 * Subclasses supply the limits, base unit, magnitude, formatting and progress drawing through the
 * abstract members. Hover, theme and animation-profile changes set target colors and opacity, then
 * StartAnimation registers with AnimationManager, and UpdateAnimation interpolates by elapsed
 * time. Display unit, increment and decimal places feed RecalculateFormat, which passes its result
 * to ApplyFormatting. Subscriptions to static StyleManager events and the display unit are
 * released in Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using SkiaSharp;
using syrarix.Data;
using syrarix.UI.Core.Common;

namespace syrarix.UI.Core
{
    public abstract partial class SliderBase : Panel
    {

        /// <summary>
        /// True between mouse enter and leave; it selects the hover colors and full opacity as
        /// animation targets.
        /// </summary>
        protected bool _isHover;

        protected SKColor _normalColor;
        protected SKColor _hoverColor;

        /// <summary>
        /// Set once a color property is assigned; OnColorChanged then stops replacing that color
        /// with theme values.
        /// </summary>
        protected bool _normalColorOverridden;
        protected bool _hoverColorOverridden;

        protected SKColor _normalProgressColor;
        protected SKColor _hoverProgressColor;

        /// <summary>
        /// Same rule for the progress colors.
        /// </summary>
        protected bool _progressNormalColorOverridden;
        protected bool _progressHoverColorOverridden;

        /// <summary>
        /// Current is what Draw uses, start is the value when the last animation began, and target
        /// is where that animation ends; the same holds for the progress and opacity groups below.
        /// </summary>
        protected SKColor _currentColor;
        protected SKColor _startColor;
        protected SKColor _targetColor;

        protected SKColor _currentProgressColor;
        protected SKColor _startProgressColor;
        protected SKColor _targetProgressColor;

        protected float _currentOpacity;
        protected float _startOpacity;
        protected float _targetOpacity;

        /// <summary>
        /// Wall-clock start read by UpdateAnimation.
        /// </summary>
        protected DateTime _animationStartTime;

        /// <summary>
        /// While true, the context menu is suppressed.
        /// </summary>
        protected bool _isDragging;
        protected float _lastMouseX;
        protected double _accumulatedChange;

        /// <summary>
        /// Holds the children; it is laid out inside Padding and receives hits only while a label
        /// is being edited.
        /// </summary>
        protected readonly StackPanel _stack;

        protected abstract Unit BaseUnit { get; }
        /// <summary>
        /// Typical size of the range in BaseUnit, used to pick the automatic increment;
        /// non-positive values fall back to 10.
        /// </summary>
        protected abstract double Magnitude { get; }

        /// <summary>
        /// Receives the display unit and the effective decimal places each time formatting is
        /// recomputed.
        /// </summary>
        protected abstract void ApplyFormatting(UnitBinding unit, int decimalPlaces);

        /// <summary>
        /// While true, HitTest passes input to the stack's children.
        /// </summary>
        protected abstract bool IsAnyLabelEditing { get; }
        /// <summary>
        /// These may be infinite; Snap substitutes or skips infinite bounds.
        /// </summary>
        protected abstract double Min { get; }
        protected abstract double Max { get; }

        #region Common Properties

        /// <summary>
        /// Starts unitless; the constructor subscribes to it.
        /// </summary>
        private UnitBinding _displayUnit = new UnitBinding { Unit = Unit.None };
        public UnitBinding DisplayUnit
        {
            get => _displayUnit;
            // Moves the PropertyChanged subscription to the new binding so only the current one
            // triggers reformatting; null is tolerated here and in RecalculateFormat, which then
            // skips conversion.
            set
            {
                if (_displayUnit != value)
                {
                    if (_displayUnit != null)
                        _displayUnit.PropertyChanged -= OnDisplayUnitPropertyChanged;

                    _displayUnit = value;

                    if (_displayUnit != null)
                        _displayUnit.PropertyChanged += OnDisplayUnitPropertyChanged;

                    RecalculateFormat();
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// Effective count passed to ApplyFormatting.
        /// </summary>
        private int _decimalPlaces = 2;
        /// <summary>
        /// Null means automatic; ReadSettings reports this value.
        /// </summary>
        private int? _manualDecimalPlaces = null;

        public int DecimalPlaces
        {
            get => _decimalPlaces;
            // A negative value switches to automatic and recomputes; a non-negative value is fixed
            // and applied directly without touching the increment.
            set
            {
                if (value < 0)
                {
                    _manualDecimalPlaces = null;
                    RecalculateFormat();
                }
                else
                {
                    _manualDecimalPlaces = value;
                    _decimalPlaces = value;
                    ApplyFormatting(_displayUnit, _decimalPlaces);
                }
            }
        }

        /// <summary>
        /// With AutoAdjustIncrement on, the increment is one tenth of the largest power of ten not
        /// above the magnitude as shown in the display unit, converted back to base units.
        /// Magnitude 250 with no conversion gives floor(log10 250) = 2 and an increment of 10. With
        /// a factor of 100 the shown magnitude is 25000, the step is 1000 display units, and
        /// Increment becomes 10 base units.
        /// </summary>
        protected void RecalculateFormat()
        {
            if (AutoAdjustIncrement)
            {
                double magnitude = Magnitude > 0 ? Magnitude : 10.0;
                double scale = 1.0;
                double convertedMagnitude = magnitude;
                // Factor for one base unit in the display unit; a failed or zero conversion keeps
                // scale 1.
                if (_displayUnit != null && Units.ConvertUnit(1.0, BaseUnit, _displayUnit.Unit, out double c) && c != 0)
                {
                    scale = c;
                    convertedMagnitude = magnitude * c;
                }

                double exp = Math.Floor(Math.Log10(convertedMagnitude));
                double inc = Math.Pow(10, exp - 1);
                // Floor for tiny magnitudes; for example, 1e-9 would otherwise yield 1e-10.
                if (inc <= 0.000001) inc = 0.000001;

                Increment = inc / scale;
            }

            if (_manualDecimalPlaces.HasValue)
            {
                _decimalPlaces = _manualDecimalPlaces.Value;
            }
            else
            {
                double convertedIncrement = Increment;
                if (_displayUnit != null && Units.ConvertUnit(1.0, BaseUnit, _displayUnit.Unit, out double c) && c != 0)
                    convertedIncrement = Increment * c;

                int places = 0;
                double incVal = convertedIncrement;
                // Multiplies by 10 until the increment in display units is within 0.0001 of an
                // integer, at most 6 times. So 0.25 needs 2 places, 0.1 needs 1, and 1/3 stops at
                // 6.
                while (Math.Abs(incVal - Math.Round(incVal)) > 0.0001 && places < 6)
                {
                    incVal *= 10;
                    places++;
                }
                _decimalPlaces = places;
            }

            ApplyFormatting(_displayUnit, _decimalPlaces);
        }

        private void OnDisplayUnitPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // An empty or null name signals that every property may have changed.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(UnitBinding.Unit))
            {
                RecalculateFormat();
                MarkDirty();
            }
        }

        public SKColor NormalColor
        {
            get => _normalColor;
            // This and the other three color setters mark their color as user-set and move the
            // animation target without restarting the animation.
            set
            {
                if (_normalColor != value)
                {
                    _normalColor = value;
                    _normalColorOverridden = true;
                    UpdateTargetColor();
                    MarkDirty();
                }
            }
        }

        public SKColor HoverColor
        {
            get => _hoverColor;
            set
            {
                if (_hoverColor != value)
                {
                    _hoverColor = value;
                    _hoverColorOverridden = true;
                    UpdateTargetColor();
                    MarkDirty();
                }
            }
        }

        public SKColor NormalProgressColor
        {
            get => _normalProgressColor;
            set
            {
                if (_normalProgressColor != value)
                {
                    _normalProgressColor = value;
                    _progressNormalColorOverridden = true;
                    UpdateTargetProgressColor();
                    MarkDirty();
                }
            }
        }

        public SKColor HoverProgressColor
        {
            get => _hoverProgressColor;
            set
            {
                if (_hoverProgressColor != value)
                {
                    _hoverProgressColor = value;
                    _progressHoverColorOverridden = true;
                    UpdateTargetProgressColor();
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// Setting this does not reformat; RecalculateFormat overwrites it while
        /// AutoAdjustIncrement is true.
        /// </summary>
        public double Increment { get; set; } = 1.0;

        public bool AutoAdjustIncrement { get; set; } = true;

        /// <summary>
        /// When false, settings cannot be edited and shared changes are not applied to this slider.
        /// </summary>
        public bool AllowCustomization { get; set; } = true;

        #endregion

        /// <summary>
        /// Colors start from the theme, with current equal to target so nothing animates at
        /// creation. The static StyleManager events reference this instance until Dispose
        /// unsubscribes.
        /// </summary>
        protected SliderBase()
        {
            _stack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            AddChild(_stack);

            Padding = new Padding(6, 4);

            // ✅ Unified visual style for all elements inside layers
            CornerRadius = 4f;            // subtle rounded corners
            EnableDropShadow = false;     // no shadows on individual controls

            _normalColor = StyleManager.GetColor(ColorKey.ButtonOff);
            _hoverColor = StyleManager.GetColor(ColorKey.ButtonOffHover);

            _normalProgressColor = StyleManager.GetColor(ColorKey.ButtonOn);
            _hoverProgressColor = StyleManager.GetColor(ColorKey.ButtonOnHover);

            _currentColor = GetTargetColor();
            _targetColor = _currentColor;

            _currentProgressColor = GetTargetProgressColor();
            _targetProgressColor = _currentProgressColor;

            StyleManager.ColorChanged += OnColorChanged;
            StyleManager.AnimationChanged += OnAnimationChanged;
            _displayUnit.PropertyChanged += OnDisplayUnitPropertyChanged;
            AnimationKey = AnimationKey.Default;
        }

        #region Override (REQUIRED)

        private bool _isOverridden;

        public bool IsOverridden
        {
            get => _isOverridden;
            set
            {
                if (_isOverridden != value)
                {
                    // A change calls OnOverriddenChanged so subclasses can restyle; OnColorChanged
                    // calls it again when the TextOverridden theme color changes.
                    _isOverridden = value;
                    OnOverriddenChanged(value);
                    MarkDirty();
                }
            }
        }

        protected virtual void OnOverriddenChanged(bool isOverridden) { }

        #endregion

        #region Safety

        protected virtual void OnUpdateOpacity(float opacity) { }
        protected virtual void OnDisposeBindings() { }

        /// <summary>
        /// Rounds to the nearest whole number of increments counted from Min, or from 0 when Min is
        /// infinite, with midpoints rounded away from zero, then clamps into any finite bound. With
        /// Min 0 and Increment 0.5, 1.25 is 2.5 steps, which rounds to 3 and gives 1.5. With Max
        /// 10, 10.3 rounds to 10.5 and clamps to 10.
        /// </summary>
        protected virtual double Snap(double value)
        {
            double min = double.IsInfinity(Min) ? 0 : Min;

            double steps = Math.Round((value - min) / Increment, MidpointRounding.AwayFromZero);
            double snapped = min + steps * Increment;

            if (!double.IsInfinity(Max))
                snapped = Math.Min(snapped, Max);

            if (!double.IsInfinity(Min))
                snapped = Math.Max(snapped, Min);

            return snapped;
        }

        #endregion

        #region Interaction

        protected override void OnMouseEnter(MouseEvent e)
        {
            base.OnMouseEnter(e);
            // Entering and leaving both retarget colors and opacity and restart from the current
            // values, so leaving mid-animation reverses smoothly.
            _isHover = true;

            UpdateTargetColor();
            UpdateTargetProgressColor();
            UpdateTargetOpacity();
            StartAnimation();

            MarkDirty();
        }

        protected override void OnMouseLeave(MouseEvent e)
        {
            base.OnMouseLeave(e);
            _isHover = false;

            UpdateTargetColor();
            UpdateTargetProgressColor();
            UpdateTargetOpacity();
            StartAnimation();

            MarkDirty();
        }

        #endregion

        #region Animation

        protected virtual void OnColorChanged(ColorKey changedKey)
        {
            bool changed = false;

            // Only colors that were never set explicitly follow the theme; each key can change at
            // most one of them.
            if (changedKey == ColorKey.ButtonOff && !_normalColorOverridden)
            {
                _normalColor = StyleManager.GetColor(changedKey);
                changed = true;
            }

            if (changedKey == ColorKey.ButtonOffHover && !_hoverColorOverridden)
            {
                _hoverColor = StyleManager.GetColor(changedKey);
                changed = true;
            }

            if (changedKey == ColorKey.ButtonOn && !_progressNormalColorOverridden)
            {
                _normalProgressColor = StyleManager.GetColor(changedKey);
                changed = true;
            }

            if (changedKey == ColorKey.ButtonOnHover && !_progressHoverColorOverridden)
            {
                _hoverProgressColor = StyleManager.GetColor(changedKey);
                changed = true;
            }

            if (changed)
            {
                UpdateTargetColor();
                UpdateTargetProgressColor();
                StartAnimation();
                MarkDirty();
            }

            if (changedKey == ColorKey.TextOverridden && _isOverridden)
                OnOverriddenChanged(true);
        }

        protected virtual void OnAnimationChanged(AnimationKey changedKey)
        {
            // Reacts only to the animation profile this control uses, and only when no per-control
            // duration or easing override is set.
            if (changedKey == AnimationKey && OverrideDuration == null && OverrideEasing == null)
            {
                UpdateTargetColor();
                UpdateTargetProgressColor();
                UpdateTargetOpacity();
                StartAnimation();
                MarkDirty();
            }
        }

        /// <summary>
        /// Starting from the current values lets an interrupted animation continue from where it
        /// is. Target opacity is not recomputed here, so callers run UpdateTargetOpacity first.
        /// </summary>
        protected void StartAnimation()
        {
            _startColor = _currentColor;
            _targetColor = GetTargetColor();

            _startProgressColor = _currentProgressColor;
            _targetProgressColor = GetTargetProgressColor();

            _startOpacity = _currentOpacity;

            _animationStartTime = DateTime.Now;
            AnimationManager.Register(this);
        }

        /// <summary>
        /// Progress comes from wall-clock time since StartAnimation, not from deltaTime. With a 0.2
        /// s duration, 0.05 s elapsed gives t = 0.25 before easing, and a zero duration jumps to
        /// the targets. Returns true while this animation or the base one is still running.
        /// </summary>
        public override bool UpdateAnimation(float deltaTime)
        {
            bool result = base.UpdateAnimation(deltaTime);

            double elapsed = (DateTime.Now - _animationStartTime).TotalSeconds;

            float duration = GetEffectiveDuration();
            float t = duration > 0f ? (float)Math.Clamp(elapsed / duration, 0, 1) : 1f;
            float eased = Helpers.ApplyEasing(t, GetEffectiveEasing());

            _currentColor = Helpers.LerpColor(_startColor, _targetColor, eased);
            _currentProgressColor = Helpers.LerpColor(_startProgressColor, _targetProgressColor, eased);
            _currentOpacity = Helpers.Lerp(_startOpacity, _targetOpacity, eased);

            OnUpdateOpacity(_currentOpacity);

            bool isAnimating = t < 1f;
            if (isAnimating)
            {
                MarkDirty();
            }

            return result || isAnimating;
        }

        #endregion

        #region Targets

        private SKColor GetTargetColor() => _isHover ? HoverColor : NormalColor;

        protected void UpdateTargetColor() => _targetColor = GetTargetColor();

        private SKColor GetTargetProgressColor() => _isHover ? HoverProgressColor : NormalProgressColor;

        protected void UpdateTargetProgressColor() => _targetProgressColor = GetTargetProgressColor();

        protected virtual void UpdateTargetOpacity()
        {
            // Full opacity while hovered, zero otherwise; subclasses may override.
            _targetOpacity = _isHover ? 1f : 0f;
        }

        #endregion

        #region Input

        /// <summary>
        /// A point outside the bounds hits nothing. Otherwise the slider itself takes the input,
        /// except while a label is being edited, when a stack child under the point wins. The point
        /// is shifted into the stack's coordinates before that test.
        /// </summary>
        protected internal override Control? HitTest(PointF localPoint)
        {
            if (!Visible) return null;
            if (localPoint.X < 0 || localPoint.X >= Bounds.Width || localPoint.Y < 0 || localPoint.Y >= Bounds.Height)
                return null;

            if (IsAnyLabelEditing)
            {
                PointF childPoint = new PointF(
                    localPoint.X - _stack.Bounds.X,
                    localPoint.Y - _stack.Bounds.Y);

                var hit = _stack.HitTest(childPoint);
                if (hit != null)
                    return hit;
            }

            return this;
        }

        #endregion

        #region Layout

        public override void Measure(SizeF availableSize)
        {
            // Attaches the shared customization state on the first layout pass, even for hidden
            // sliders.
            InitializeCustomization();

            if (!Visible)
            {
                DesiredSize = SizeF.Empty;
                return;
            }

            // Children get the available space minus padding, and the padding is added back to
            // their desired size.
            var child = new SizeF(
                availableSize.Width - Padding.Left - Padding.Right,
                availableSize.Height - Padding.Top - Padding.Bottom);

            _stack.Measure(child);

            DesiredSize = new SizeF(
                _stack.DesiredSize.Width + Padding.Left + Padding.Right,
                _stack.DesiredSize.Height + Padding.Top + Padding.Bottom);
        }

        public override void Arrange(RectangleF finalRect)
        {
            if (!Visible) return;

            Bounds = finalRect;

            // Stack rectangle in local coordinates, inset by Padding.
            var child = new RectangleF(
                Padding.Left,
                Padding.Top,
                Bounds.Width - Padding.Left - Padding.Right,
                Bounds.Height - Padding.Top - Padding.Bottom);

            _stack.Arrange(child);
        }

        #endregion

        #region Drawing

        /// <summary>
        /// Paints the background in the animated color, then the subclass's progress clipped to the
        /// same rounded rectangle with an anti-aliased clip. Save and Restore limit the clip to the
        /// progress, so the children drawn afterwards are not clipped.
        /// </summary>
        public override void Draw(SKCanvas canvas)
        {
            var rect = new SKRect(0, 0, Bounds.Width, Bounds.Height);

            using var bg = new SKPaint
            {
                Color = _currentColor,
                IsAntialias = true
            };

            canvas.DrawRoundRect(rect, CornerRadius, CornerRadius, bg);

            // 1. Draw Progress
            using var clipRound = new SKRoundRect(rect, CornerRadius, CornerRadius);
            canvas.Save();
            canvas.ClipRoundRect(clipRound, SKClipOperation.Intersect, true);
            DrawProgress(canvas);
            canvas.Restore();

            // 2. Draw Children
            base.Draw(canvas);
        }

        protected abstract void DrawProgress(SKCanvas canvas);

        #endregion

        #region Cleanup

        /// <summary>
        /// Detaches from the shared customization state, the static events and the display unit,
        /// and stops animation updates. Subclasses then release their bindings before the base
        /// disposes.
        /// </summary>
        public override void Dispose()
        {
            if (_customization != null)
                _customization.Changed -= OnCustomizationChanged;

            StyleManager.ColorChanged -= OnColorChanged;
            StyleManager.AnimationChanged -= OnAnimationChanged;
            if (_displayUnit != null)
                _displayUnit.PropertyChanged -= OnDisplayUnitPropertyChanged;
            AnimationManager.Unregister(this);
            OnDisposeBindings();
            base.Dispose();
        }

        #endregion

    }
}
