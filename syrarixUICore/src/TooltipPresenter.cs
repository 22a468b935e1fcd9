/*
 * Lays out and draws a tooltip panel holding one content control and an optional progress bar; the
 * panel sizes computed here include the drop-shadow padding. SetStageContent swaps the content and
 * can flag a pending resize. The next Measure computes the new size and starts an animation from
 * the previous one, which UpdateAnimation interpolates frame by frame into _animatedPanelSize.
 * Arrange places that animated panel inside its bounds relative to an anchor point and stores the
 * result in _panelDrawOffset. Draw translates the canvas there and paints the panel at its
 * animated size, and TooltipProgressBar draws the thin track and fill.
 */
using System;
using System.Drawing;
using syrarix.UI.Core.Common;
using SkiaSharp;

namespace syrarix.UI.Core
{
    public sealed class TooltipPresenter : Panel
    {
        private const float HorizontalInset = 12f;
        private const float StandardTopInset = 7f;
        private const float BottomInset = 7f;
        private const float ProgressTopInset = 1f;
        private const float ProgressHeight = 3f;
        private const float ProgressGap = 3f;

        private readonly TooltipProgressBar _progressBar;

        /// <summary>
        /// When false the content is borrowed: it is detached on replacement or disposal but never
        /// disposed.
        /// </summary>
        private bool _ownsContent = true;
        private Control _content;
        private SizeF _measuredContentSize;
        private float? _maxContentWidth;
        /// <summary>
        /// A minimum panel size for the current stage, applied only when both dimensions are
        /// positive.
        /// </summary>
        private SizeF _reservedPanelSize;
        private PointF _panelDrawOffset;
        private bool _preserveRequestedAnchorWithinPopup = true;
        /// <summary>
        /// PointF.Empty means no anchor, and Arrange then aims for the bottom-right corner of its
        /// bounds.
        /// </summary>
        private PointF _panelAnchorPoint;
        private SizeF _animatedPanelSize;
        private SizeF _startPanelSize;
        private SizeF _targetPanelSize;
        private DateTime _panelAnimationStartTime;
        private bool _isAnimatingPanelSize;
        private bool _pendingAnimatedResize;
        private bool _showProgress;

        public bool IsSizeAnimating => _isAnimatingPanelSize;

        public SizeF VisiblePanelSize => _animatedPanelSize;

        internal RectangleF VisiblePanelBounds => new RectangleF(_panelDrawOffset, _animatedPanelSize);

        internal bool CenterPanelHorizontally { get; set; }

        public bool PreserveRequestedAnchorWithinPopup => _preserveRequestedAnchorWithinPopup;

        /// <summary>
        /// Measures a panel for some content without showing it, using a throwaway presenter only
        /// for its shadow padding. The content is measured against the width limit, or unbounded
        /// when that is null. For example, 100×20 content with padding 8 on each side gives 100 +
        /// 24 + 16 = 140 wide and 20 + 7 + 7 + 16 = 50 high.
        /// </summary>
        internal static SizeF MeasurePanelSize(Control content, bool showProgress, float? maxContentWidth)
        {
            using var presenter = new TooltipPresenter();
            var padding = presenter.GetShadowPadding();
            var measureWidth = maxContentWidth ?? float.PositiveInfinity;
            content.Measure(new SizeF(measureWidth, float.PositiveInfinity));
            var contentSize = content.DesiredSize;
            var panelWidth = MathF.Max(contentSize.Width + (HorizontalInset * 2f), 0f);
            var panelHeight = MathF.Max(contentSize.Height + presenter.GetContentTopInset(showProgress) + BottomInset, 0f);
            return new SizeF(
                panelWidth + padding.Left + padding.Right,
                panelHeight + padding.Top + padding.Bottom);
        }

        public TooltipPresenter()
        {
            BackgroundColor = StyleManager.GetColor(ColorKey.TooltipBackground);
            VerticalAlignment = VerticalAlignment.Top;
            CornerRadius = 4f;
            EnableDropShadow = true;
            Visible = true;
            PopupType = PopupType.Tooltip;
            AnimationKey = AnimationKey.Expansion;
            OverrideDuration = 0.18f;
            OverrideEasing = EasingType.EaseOutCubic;

            _progressBar = new TooltipProgressBar
            {
                FixedHeight = ProgressHeight
            };
            AddChild(_progressBar);
            _progressBar.Visible = false;
        }

        public void SetProgress(float progress)
        {
            _progressBar.Progress = MathF.Max(0f, MathF.Min(1f, progress));
        }

        /// <summary>
        /// Replaces the current content, disposing the old one only if it was owned, and records
        /// the settings the next Measure uses. It requests layout rather than measuring
        /// immediately.
        /// </summary>
        public void SetStageContent(
            Control content,
            bool showProgress,
            bool animateSize,
            float? maxContentWidth,
            SizeF? reservedPanelSize = null,
            bool ownContent = true)
        {
            ReleaseCurrentContent();
            _content = content;
            _ownsContent = ownContent;
            AddChild(content);
            _showProgress = showProgress;
            _progressBar.Visible = showProgress;
            _maxContentWidth = maxContentWidth;
            _reservedPanelSize = reservedPanelSize ?? SizeF.Empty;

            if (animateSize)
            {
                // The animation starts from the size currently on screen, or from the last target
                // when nothing has been shown yet.
                _startPanelSize = _animatedPanelSize.Width > 0f || _animatedPanelSize.Height > 0f
                    ? _animatedPanelSize
                    : _targetPanelSize;
                _pendingAnimatedResize = true;
            }
            else
            {
                _isAnimatingPanelSize = false;
                _pendingAnimatedResize = false;
            }

            NeedsLayout?.Invoke();
            MarkDirty();
        }

        public void SetPanelAnchorPoint(PointF anchorPoint)
        {
            _panelAnchorPoint = anchorPoint;
            NeedsLayout?.Invoke();
            MarkDirty();
        }

        public void ClearPanelAnchorPoint()
        {
            _panelAnchorPoint = PointF.Empty;
            NeedsLayout?.Invoke();
            MarkDirty();
        }

        /// <summary>
        /// Turning preservation off also clears the anchor, so the next Arrange falls back to the
        /// bottom-right corner. No layout is requested here.
        /// </summary>
        public void SetPreserveRequestedAnchorWithinPopup(bool preserveRequestedAnchorWithinPopup)
        {
            _preserveRequestedAnchorWithinPopup = preserveRequestedAnchorWithinPopup;
            if (!preserveRequestedAnchorWithinPopup)
            {
                _panelAnchorPoint = PointF.Empty;
            }
        }

        /// <summary>
        /// Borrowed content is detached before base disposal, so it leaves the presenter
        /// unparented. Owned content stays among the children.
        /// </summary>
        public override void Dispose()
        {
            if (_content != null && !_ownsContent)
            {
                Children.Remove(_content);
                _content.SetParent(null);
                _content = null;
                _ownsContent = true;
            }

            base.Dispose();
        }

        private void ReleaseCurrentContent()
        {
            if (_content == null)
            {
                return;
            }

            Children.Remove(_content);
            _content.SetParent(null);
            if (_ownsContent)
            {
                _content.Dispose();
            }

            _content = null;
            _ownsContent = true;
        }

        /// <summary>
        /// Each frame interpolates from the start size to the target size with the effective
        /// easing, timed by wall-clock time since the start rather than summed deltaTime. For
        /// example, start width 100, target 200 and eased progress 0.5 give 150. Returns true while
        /// animating, and the final frame snaps to the exact target.
        /// </summary>
        public override bool UpdateAnimation(float deltaTime)
        {
            var hasContentAnimation = base.UpdateAnimation(deltaTime);
            if (!_isAnimatingPanelSize)
            {
                return hasContentAnimation;
            }

            var elapsedSeconds = (float)(DateTime.Now - _panelAnimationStartTime).TotalSeconds;
            var duration = GetEffectiveDuration();
            var rawProgress = MathF.Max(0f, MathF.Min(1f, elapsedSeconds / duration));
            var easedProgress = Helpers.ApplyEasing(rawProgress, GetEffectiveEasing());

            _animatedPanelSize = new SizeF(
                _startPanelSize.Width + ((_targetPanelSize.Width - _startPanelSize.Width) * easedProgress),
                _startPanelSize.Height + ((_targetPanelSize.Height - _startPanelSize.Height) * easedProgress));

            if (rawProgress >= 1f)
            {
                _animatedPanelSize = _targetPanelSize;
                _isAnimatingPanelSize = false;
            }

            NeedsLayout?.Invoke();
            MarkDirty();
            return true;
        }

        public override void Measure(SizeF availableSize)
        {
            if (!Visible)
            {
                DesiredSize = SizeF.Empty;
                return;
            }

            var padding = GetShadowPadding();
            // Content width is what remains after the shadow padding and both horizontal insets,
            // capped by _maxContentWidth. For example, 300 available with padding 8 per side gives
            // 300 − 16 − 24 = 260, and a maximum of 200 narrows it to 200. With infinite width,
            // the maximum alone applies.
            var contentWidth = float.IsPositiveInfinity(availableSize.Width)
                ? float.PositiveInfinity
                : MathF.Max(0f, availableSize.Width - padding.Left - padding.Right - (HorizontalInset * 2f));

            if (_maxContentWidth.HasValue)
            {
                contentWidth = float.IsPositiveInfinity(contentWidth)
                    ? _maxContentWidth.Value
                    : MathF.Min(contentWidth, _maxContentWidth.Value);
            }

            if (_content != null)
            {
                _content.Measure(new SizeF(contentWidth, float.PositiveInfinity));
                _measuredContentSize = _content.DesiredSize;
            }
            else
            {
                _measuredContentSize = SizeF.Empty;
            }

            var measuredPanelSize = new SizeF(
                MathF.Max(_measuredContentSize.Width + (HorizontalInset * 2f) + padding.Left + padding.Right, 0f),
                MathF.Max(_measuredContentSize.Height + GetContentTopInset(_showProgress) + BottomInset + padding.Top + padding.Bottom, 0f));
            // The reserved size acts as a minimum for DesiredSize: reserved 200×60 with measured
            // 150×70 gives 200×70. The animation target below still uses the measured size.
            var targetPanelSize = _reservedPanelSize.Width > 0f && _reservedPanelSize.Height > 0f
                ? new SizeF(
                    MathF.Max(_reservedPanelSize.Width, measuredPanelSize.Width),
                    MathF.Max(_reservedPanelSize.Height, measuredPanelSize.Height))
                : measuredPanelSize;

            // A pending resize animates only when either dimension changes by more than half a
            // unit; smaller changes snap straight to the new size.
            if (_pendingAnimatedResize)
            {
                _pendingAnimatedResize = false;
                _targetPanelSize = measuredPanelSize;

                if (MathF.Abs(_targetPanelSize.Width - _startPanelSize.Width) > 0.5f ||
                    MathF.Abs(_targetPanelSize.Height - _startPanelSize.Height) > 0.5f)
                {
                    _animatedPanelSize = _startPanelSize;
                    _panelAnimationStartTime = DateTime.Now;
                    _isAnimatingPanelSize = true;
                    AnimationManager.Register(this);
                    NeedsAnimation?.Invoke();
                }
                else
                {
                    _animatedPanelSize = _targetPanelSize;
                }
            }
            else if (!_isAnimatingPanelSize)
            {
                _targetPanelSize = measuredPanelSize;
                _animatedPanelSize = measuredPanelSize;
            }

            // FixedWidth and FixedHeight override the computed size, and the result never exceeds
            // the available space.
            DesiredSize = new SizeF(
                MathF.Min(FixedWidth ?? targetPanelSize.Width, availableSize.Width),
                MathF.Min(FixedHeight ?? targetPanelSize.Height, availableSize.Height));
        }

        public override void Arrange(RectangleF finalRect)
        {
            if (!Visible)
            {
                return;
            }

            Bounds = finalRect;
            var panelWidth = MathF.Max(0f, _animatedPanelSize.Width);
            var panelHeight = MathF.Max(0f, _animatedPanelSize.Height);
            // The anchor is where the panel's bottom-right corner aims, and the offset is clamped
            // so the panel stays inside the bounds. With bounds 300×200, a 140×50 panel and no
            // anchor, the panel lands at (160, 150).
            var anchorPoint = _panelAnchorPoint.X > 0f || _panelAnchorPoint.Y > 0f
                ? _panelAnchorPoint
                : new PointF(Bounds.Width, Bounds.Height);
            var maxLeft = MathF.Max(0f, Bounds.Width - panelWidth);
            var maxTop = MathF.Max(0f, Bounds.Height - panelHeight);
            // When centred with the default anchor at the right edge, this reduces to
            // (Bounds.Width − panelWidth) / 2. In the example above that is (300 − 140) / 2 = 80.
            var targetLeft = CenterPanelHorizontally
                ? anchorPoint.X - ((Bounds.Width + panelWidth) / 2f)
                : anchorPoint.X - panelWidth;
            var targetTop = anchorPoint.Y - panelHeight;
            _panelDrawOffset = new PointF(
                MathF.Max(0f, MathF.Min(maxLeft, targetLeft)),
                MathF.Max(0f, MathF.Min(maxTop, targetTop)));

            var padding = GetShadowPadding();
            var panelContentWidth = MathF.Max(0f, panelWidth - padding.Left - padding.Right);
            var progressX = ProgressTopInset;
            var topInset = GetContentTopInset(_showProgress);

            if (_showProgress)
            {
                // The bar is as wide as the panel minus its shadow padding and sits one unit below
                // the top. When hidden, it is arranged with zero height.
                _progressBar.Arrange(new RectangleF(0f, progressX, panelContentWidth, ProgressHeight));
            }
            else
            {
                _progressBar.Arrange(new RectangleF(0f, 0f, panelContentWidth, 0f));
            }

            if (_content != null)
            {
                // Content is stretched to at least the inner panel width. During a resize it may
                // therefore be arranged wider than measured, but never narrower.
                var contentWidth = MathF.Max(_measuredContentSize.Width, MathF.Max(0f, panelContentWidth - (HorizontalInset * 2f)));
                _content.Arrange(new RectangleF(
                    HorizontalInset,
                    topInset,
                    contentWidth,
                    _measuredContentSize.Height));
            }
        }

        /// <summary>
        /// Bounds becomes a panel-sized rectangle at the origin only for the base drawing and is
        /// then restored, so layout state is unchanged afterwards. A zero-width or zero-height
        /// animated size draws nothing.
        /// </summary>
        public override void Draw(SKCanvas canvas)
        {
            if (!Visible || _animatedPanelSize.Width <= 0f || _animatedPanelSize.Height <= 0f)
            {
                return;
            }

            var previousBounds = Bounds;
            canvas.Save();
            canvas.Translate(_panelDrawOffset.X, _panelDrawOffset.Y);

            Bounds = new RectangleF(0f, 0f, _animatedPanelSize.Width, _animatedPanelSize.Height);
            base.Draw(canvas);

            Bounds = previousBounds;
            canvas.Restore();
            IsDirty = false;
        }

        /// <summary>
        /// Returns the same inset whether or not the bar is shown. The bar, at y 1 with height 3,
        /// ends at 4 and so fits inside the 7-unit top inset.
        /// </summary>
        private float GetContentTopInset(bool showProgress)
        {
            return StandardTopInset;
        }
    }

    /// <summary>
    /// Draws a pill-shaped track with a fill whose width is proportional to Progress.
    /// </summary>
    internal sealed class TooltipProgressBar : Control
    {
        private const float DefaultHeight = 3f;
        private float _progress;

        public float Progress
        {
            get => _progress;
            set
            {
                // Values are clamped to 0..1, and changes under 0.001 are ignored so tiny updates
                // cause no redraw.
                var clampedValue = MathF.Max(0f, MathF.Min(1f, value));
                if (MathF.Abs(_progress - clampedValue) < 0.001f)
                {
                    return;
                }

                _progress = clampedValue;
                MarkDirty();
            }
        }

        public override void Measure(SizeF availableSize)
        {
            if (!Visible)
            {
                DesiredSize = SizeF.Empty;
                return;
            }

            DesiredSize = new SizeF(
                FixedWidth ?? availableSize.Width,
                FixedHeight ?? DefaultHeight);
        }

        public override void Arrange(RectangleF finalRect)
        {
            if (!Visible)
            {
                return;
            }

            Bounds = finalRect;
        }

        public override void Draw(SKCanvas canvas)
        {
            if (!Visible || Bounds.Width <= 0f || Bounds.Height <= 0f)
            {
                return;
            }

            // A corner radius of half the height gives rounded ends. The fill width scales with
            // progress: a 200-wide bar at 0.25 gets a 50-unit fill.
            var cornerRadius = Bounds.Height * 0.5f;
            var trackColor = StyleManager.GetColor(ColorKey.ButtonOffHover).WithAlpha(90);
            var fillColor = StyleManager.GetColor(ColorKey.ButtonOn);
            using var paint = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                IsAntialias = true
            };

            paint.Color = trackColor;
            canvas.DrawRoundRect(new SKRect(0f, 0f, Bounds.Width, Bounds.Height), cornerRadius, cornerRadius, paint);

            if (_progress > 0f)
            {
                paint.Color = fillColor;
                canvas.DrawRoundRect(new SKRect(0f, 0f, Bounds.Width * _progress, Bounds.Height), cornerRadius, cornerRadius, paint);
            }

            IsDirty = false;
        }
    }
}
