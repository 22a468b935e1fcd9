/*
 * A three-segment toggle where a child thumb panel slides across three equal-width thirds to mark
 * the selected index, and the outer background fades between a base color and a hover color.
 * Changing SelectedIndex (by setter, click or NumericalBinding) or entering or leaving with the
 * mouse calls StartAnimation, which records the current position and color as start values and
 * registers the control with AnimationManager. UpdateAnimation then eases both toward their
 * targets on each frame and re-arranges the thumb. Measure and Arrange split the padded width into
 * thirds, centering the optional left, center and right content in its own third, and Dispose
 * detaches from the binding, StyleManager and AnimationManager.
 */
using syrarix.Data;
using SkiaSharp;
using System;
using System.Drawing;

namespace syrarix.UI.Core
{
    public class SegmentedToggle3 : Panel
    {
        /// <summary>
        /// Kept within 0..2 by the SelectedIndex setter; StartAnimation also uses it as the thumb's
        /// target position.
        /// </summary>
        private int _selectedIndex;
        /// <summary>
        /// Inset of the thumb inside its segment; zero by default, so the thumb fills a whole
        /// third.
        /// </summary>
        private Padding _thumbPadding = new(0);
        private SKColor _hoverColor;
        private Control _leftContent;
        private Control _centerContent;
        private Control _rightContent;
        /// <summary>
        /// Color used as the non-hover target. Only outside sets of BackgroundColor change it,
        /// never animation frames.
        /// </summary>
        private SKColor _baseBackgroundColor;
        /// <summary>
        /// True only while UpdateAnimation writes an interpolated color through BackgroundColor, so
        /// that setter does not adopt the frame color as the new base.
        /// </summary>
        private bool _isAnimatingColor;

        private readonly Panel _thumb;

        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                // Out-of-range values are clamped, not rejected: 5 becomes 2 and -1 becomes 0.
                int clampedValue = Math.Clamp(value, 0, 2);
                if (_selectedIndex != clampedValue)
                {
                    _selectedIndex = clampedValue;
                    StartAnimation();
                    MarkDirty();
                }
                // Runs whether or not the index changed, so the binding is handed the clamped
                // value; a bound 7 is written back as 2.
                if(_binding != null) _binding.CurrentValue = _selectedIndex; 
            }
        }

        public SKColor ThumbColor
        {
            get => _thumb.BackgroundColor;
            set
            {
                if (_thumb.BackgroundColor != value)
                {
                    _thumb.BackgroundColor = value;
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
                    // The hover color is only a target while hovered, so otherwise nothing needs
                    // to restart.
                    if (_isHover)
                    {
                        StartAnimation();
                    }
                }
            }
        }

        public Control LeftContent
        {
            get => _leftContent;
            set
            {
                if (_leftContent != value)
                {
                    // The previous control is removed before the new one is added, so each slot
                    // has at most one child.
                    if (_leftContent != null)
                    {
                        Children.Remove(_leftContent);
                    }
                    _leftContent = value;
                    if (_leftContent != null)
                    {
                        // AlignChildInRect reads these alignments, so forcing Center keeps the
                        // content centered in its third.
                        _leftContent.HorizontalAlignment = HorizontalAlignment.Center;
                        _leftContent.VerticalAlignment = VerticalAlignment.Center;
                        AddChild(_leftContent);
                    }
                    MarkDirty();
                }
            }
        }

        public Control CenterContent
        {
            get => _centerContent;
            set
            {
                if (_centerContent != value)
                {
                    if (_centerContent != null)
                    {
                        Children.Remove(_centerContent);
                    }
                    _centerContent = value;
                    if (_centerContent != null)
                    {
                        _centerContent.HorizontalAlignment = HorizontalAlignment.Center;
                        _centerContent.VerticalAlignment = VerticalAlignment.Center;
                        AddChild(_centerContent);
                    }
                    MarkDirty();
                }
            }
        }

        public Control RightContent
        {
            get => _rightContent;
            set
            {
                if (_rightContent != value)
                {
                    if (_rightContent != null)
                    {
                        Children.Remove(_rightContent);
                    }
                    _rightContent = value;
                    if (_rightContent != null)
                    {
                        _rightContent.HorizontalAlignment = HorizontalAlignment.Center;
                        _rightContent.VerticalAlignment = VerticalAlignment.Center;
                        AddChild(_rightContent);
                    }
                    MarkDirty();
                }
            }
        }

        public override SKColor BackgroundColor
        {
            get => base.BackgroundColor;
            set
            {
                // Outside sets become the new base. When not hovered they also move the current
                // color, so the next animation starts from it instead of jumping back.
                if (!_isAnimatingColor)
                {
                    _baseBackgroundColor = value;
                    if (!_isHover)
                    {
                        _currentColor = value;
                    }
                }
                // Applied in every case, including animation frames, so the drawn color follows
                // the interpolation.
                base.BackgroundColor = value;
            }
        }

        public Panel Thumb => _thumb;

        public Padding ThumbPadding 
        { 
            get => _thumbPadding; 
            set
            {
                // There is no equality check, so every set marks the control dirty; the thumb size
                // changes on the next Arrange.
                _thumbPadding = value;
                MarkDirty();
            }
        }

        private NumericalBinding _binding;
        public NumericalBinding Binding
        {
            get => _binding;
            set
            {
                // Returning on the same instance avoids subscribing the handler twice.
                if (_binding == value)
                    return;

                if (_binding != null)
                    _binding.PropertyChanged -= OnBindingPropertyChanged;

                _binding = value;

                if (_binding != null)
                {
                    _binding.PropertyChanged += OnBindingPropertyChanged;
                    // The initial sync goes through SelectedIndex, which clamps the value and
                    // writes it back to the binding.
                    SelectedIndex = (int)_binding.CurrentValue;
                }
            }
        }

        /// <summary>
        /// Thumb offset in segment units: 0 is left, 1 center, 2 right; it is fractional
        /// mid-animation, so 1.5 lies halfway between center and right.
        /// </summary>
        private float _currentPosition; // 0..2
        private float _startPosition;
        private float _targetPosition;
        private bool _isHover;
        private SKColor _currentColor;
        private SKColor _startColor;
        private SKColor _targetColor;
        /// <summary>
        /// UpdateAnimation measures elapsed wall-clock time from here rather than summing
        /// deltaTime.
        /// </summary>
        private DateTime _animationStartTime;

        public SegmentedToggle3()
        {
            // Outer panel: background and radius
            BackgroundColor = StyleManager.GetColor(ColorKey.ButtonOff);
            CornerRadius = 4;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            FixedHeight = 40;
            Padding = new(0);

            _currentColor = BackgroundColor;
            _hoverColor = StyleManager.GetColor(ColorKey.ButtonOffHover);

            // Thumb panel: marks the selected segment
            _thumb = new Panel
            {
                BackgroundColor = StyleManager.GetColor(ColorKey.ButtonOn),
                CornerRadius = 4,
                EnableDropShadow = true,
                ShadowDy = 1,
                ShadowDx = 0,
                ShadowSigmaY = 1.5f,
                ShadowColor = SKColors.Black.WithAlpha(40)
            };

            AddChild(_thumb);

            // Dispose removes this handler again.
            StyleManager.AnimationChanged += OnAnimationChanged;
            AnimationKey = AnimationKey.Default;
        }

        private void OnBindingPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // nameof yields "CurrentValue", so other property changes on the binding are ignored.
            if (e.PropertyName == nameof(_binding.CurrentValue) && _binding != null)
            {
                SelectedIndex = (int)_binding.CurrentValue;
            }
        }

        protected override bool HandlesMouseClick => true;

        protected override void OnMouseClick(MouseEvent e)
        {
            if (e.Button == MouseButton.Left && !e.Handled)
            {
                // Click to segment: width 300 with no padding gives thirds of 100, so x 250 gives
                // 2.5, which truncates to 2. The clamp covers clicks on or past the right edge or
                // inside the padding.
                float segmentWidth = (Bounds.Width - Padding.Left - Padding.Right) / 3f;
                int newIndex = Math.Clamp((int)((e.Location.X - Padding.Left) / segmentWidth), 0, 2);
                if (newIndex != SelectedIndex)
                {
                    SelectedIndex = newIndex;
                }
                // Handled even when the clicked segment is already selected.
                e.Handled = true;
            }
        }

        protected override void OnMouseEnter(MouseEvent e)
        {
            base.OnMouseEnter(e);
            // The guard keeps repeated enter events from restarting the fade.
            if (!_isHover)
            {
                _isHover = true;
                StartAnimation();
                MarkDirty();
            }
        }

        protected override void OnMouseLeave(MouseEvent e)
        {
            base.OnMouseLeave(e);
            if (_isHover)
            {
                _isHover = false;
                StartAnimation();
                MarkDirty();
            }
        }

        public override void Measure(SizeF availableSize)
        {
            if (!Visible)
            {
                // An invisible toggle takes no space.
                DesiredSize = SizeF.Empty;
                return;
            }
            float w = availableSize.Width;
            if (FixedWidth.HasValue)
                w = FixedWidth.Value;

            // Each content control is measured against one third of the padded width.
            float segmentWidth = (w - Padding.Left - Padding.Right) / 3f;
            float maxHeight = availableSize.Height - Padding.Top - Padding.Bottom;
            SizeF childSize = new(segmentWidth, maxHeight);
            float maxContentHeight = 0;
            if (_leftContent != null)
            {
                _leftContent.Measure(childSize);
                maxContentHeight = Math.Max(maxContentHeight, _leftContent.DesiredSize.Height);
            }
            if (_centerContent != null)
            {
                _centerContent.Measure(childSize);
                maxContentHeight = Math.Max(maxContentHeight, _centerContent.DesiredSize.Height);
            }
            if (_rightContent != null)
            {
                _rightContent.Measure(childSize);
                maxContentHeight = Math.Max(maxContentHeight, _rightContent.DesiredSize.Height);
            }

            // FixedHeight, set to 40 in the constructor, wins; content height is used only once it
            // is cleared. For example, content 20 tall with zero Padding and ThumbPadding 2 top
            // and bottom gives 24.
            float h = FixedHeight ?? (maxContentHeight + Padding.Top + Padding.Bottom + ThumbPadding.Top + ThumbPadding.Bottom);
            DesiredSize = new SizeF(w, h);
        }

        public override void Arrange(RectangleF finalRect)
        {
            if (!Visible)
            {
                return;
            }
            // Bounds must be set first, since UpdateThumbBounds reads it and does nothing while it
            // is empty.
            Bounds = finalRect;
            UpdateThumbBounds();

            // Position content segments
            float w = Bounds.Width - Padding.Left - Padding.Right;
            float h = Bounds.Height - Padding.Top - Padding.Bottom;
            float segmentWidth = w / 3f;

            if (_leftContent != null)
            {
                // Rectangles are in local coordinates, offset by Padding.
                var leftRect = new RectangleF(Padding.Left, Padding.Top, segmentWidth, h);
                AlignChildInRect(_leftContent, leftRect);
            }

            if (_centerContent != null)
            {
                var centerRect = new RectangleF(Padding.Left + segmentWidth, Padding.Top, segmentWidth, h);
                AlignChildInRect(_centerContent, centerRect);
            }

            if (_rightContent != null)
            {
                var rightRect = new RectangleF(Padding.Left + 2 * segmentWidth, Padding.Top, segmentWidth, h);
                AlignChildInRect(_rightContent, rightRect);
            }
        }

        private void UpdateThumbBounds()
        {
            // Before the first Arrange there is no size to place the thumb in.
            if (Bounds.IsEmpty)
                return;
            
            var shadowPadding = _thumb.GetShadowPadding();
            float totalW = Bounds.Width - Padding.Left - Padding.Right;
            float totalH = Bounds.Height - Padding.Top - Padding.Bottom;
            
            float segmentWidth = totalW / 3f;
            float thumbWidth = segmentWidth - ThumbPadding.Left - ThumbPadding.Right;
            float thumbHeight = totalH - ThumbPadding.Top - ThumbPadding.Bottom;
            
            // Calculate final outer bounds for visual positioning
            float outerYPos = Padding.Top + ThumbPadding.Top;
            // The rectangle is widened by the shadow padding so the shadow fits inside the thumb's
            // bounds while its body stays in the segment. Width 300, no padding, ThumbPadding 0,
            // shadow padding 3, position 1.5: x = 150 − 3 = 147, width 100 + 6 = 106.
            float x = (Padding.Left + ThumbPadding.Left) + (_currentPosition * segmentWidth) - shadowPadding.Left;
            float y = outerYPos - shadowPadding.Top;
            float totalWidth = thumbWidth + shadowPadding.Left + shadowPadding.Right;
            float totalHeight = thumbHeight + shadowPadding.Top + shadowPadding.Bottom;
            
            _thumb.Arrange(new RectangleF(x, y, totalWidth, totalHeight));
        }

        private void AlignChildInRect(Control child, RectangleF rect)
        {
            float x = rect.X;
            float y = rect.Y;
            // Measured size is kept unless the alignment is Stretch; Left and Top leave the rect's
            // origin unchanged.
            float w = child.DesiredSize.Width;
            float h = child.DesiredSize.Height;

            // Horizontal
            switch (child.HorizontalAlignment)
            {
                case HorizontalAlignment.Center:
                    x += (rect.Width - w) / 2f;
                    break;
                case HorizontalAlignment.Right:
                    x += rect.Width - w;
                    break;
                case HorizontalAlignment.Stretch:
                    w = rect.Width;
                    break;
            }

            // Vertical
            switch (child.VerticalAlignment)
            {
                case VerticalAlignment.Center:
                    y += (rect.Height - h) / 2f;
                    break;
                case VerticalAlignment.Bottom:
                    y += rect.Height - h;
                    break;
                case VerticalAlignment.Stretch:
                    h = rect.Height;
                    break;
            }

            child.Arrange(new RectangleF(x, y, w, h));
        }

        private void StartAnimation()
        {
            // Starting from the current values rather than old targets lets an interrupted
            // animation reverse smoothly from wherever the thumb and color are.
            _startPosition = _currentPosition;
            _startColor = _currentColor;

            _targetPosition = _selectedIndex;
            _targetColor = _isHover ? HoverColor : _baseBackgroundColor;

            // Position and color share this one timer, duration and easing.
            _animationStartTime = DateTime.Now;

            AnimationManager.Register(this);

            NeedsAnimation?.Invoke();
        }

        public override bool UpdateAnimation(float deltaTime)
        {
            bool baseUpdate = base.UpdateAnimation(deltaTime);

            // Elapsed time comes from the clock, so dropped frames shorten nothing; deltaTime only
            // goes to the base update.
            double elapsedTime = (DateTime.Now - _animationStartTime).TotalSeconds;
            float duration = GetEffectiveDuration();
            // The clamp makes progress finish exactly at 1, leaving the thumb on a whole segment
            // index.
            float normalizedTime = (float)Math.Clamp(elapsedTime / duration, 0.0, 1.0);

            float progress = Common.Helpers.ApplyEasing(normalizedTime, GetEffectiveEasing());

            // Lerp thumb position
            float previousPosition = _currentPosition;
            _currentPosition = Common.Helpers.Lerp(_startPosition, _targetPosition, progress);

            // Lerp color
            SKColor previousColor = _currentColor;
            _currentColor = Common.Helpers.LerpColor(_startColor, _targetColor, progress);
            // The flag wraps the write so the BackgroundColor setter leaves the base color alone.
            _isAnimatingColor = true;
            BackgroundColor = _currentColor;
            _isAnimatingColor = false;

            bool stillAnimating = normalizedTime < 1f;

            // The thumb is re-arranged only when it moved by more than 0.001 segment or the color
            // changed.
            if (Math.Abs(previousPosition - _currentPosition) > 0.001f || previousColor != _currentColor)
            {
                UpdateThumbBounds();
                MarkDirty();
            }

            // Reports true while this animation has time left or the base class still animates.
            return baseUpdate || stillAnimating;
        }

        protected internal override Control HitTest(PointF localPoint)
        {
            if (!Visible)
                return null;

            // Any point inside the bounds returns the toggle itself, so the thumb and content
            // never take hits and every click reaches OnMouseClick here.
            if (localPoint.X >= 0 && localPoint.X < Bounds.Width &&
                localPoint.Y >= 0 && localPoint.Y < Bounds.Height)
            {
                return this;
            }
            return null;
        }

        private void OnAnimationChanged(AnimationKey changedKey)
        {
            // Only a change to this control's key matters, and an OverrideDuration makes the
            // global change irrelevant. Restarting re-snapshots from the current state toward the
            // same targets under the new timing.
            if (changedKey == AnimationKey && OverrideDuration == null)
            {
                StartAnimation();
                MarkDirty();
            }
        }

        public override void Dispose()
        {
            // Unsubscribing keeps the binding from calling back into a disposed control.
            if (_binding != null)
                _binding.PropertyChanged -= OnBindingPropertyChanged;

            StyleManager.AnimationChanged -= OnAnimationChanged;
            AnimationManager.Unregister(this);

            base.Dispose();
        }
    }
}
