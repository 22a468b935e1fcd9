/*
 * Shows one child inside a clip whose height animates between zero and the child's full measured
 * height, to expand and collapse content. SetExpanded or Collapse records a start height and,
 * unless there is nothing to shrink, registers with AnimationManager. Each UpdateAnimation call
 * then interpolates _animatedHeight by wall-clock time, and Measure reports that height so the
 * parent's layout follows it. The child is arranged at its full height and Draw clips it to the
 * current Bounds, so content is cut off rather than squashed. CompleteAnimation snaps to the final
 * height and, after a collapse, runs the callback passed to Collapse.
 */
using System;
using System.Drawing;
using System.Linq;
using syrarix.UI.Core;
using syrarix.UI.Core.Common;
using SkiaSharp;

namespace syrarix.UI
{
    internal sealed class AnimatedHeightContainer : Control
    {
        private readonly Control _child;
        /// <summary>
        /// Height reported by Measure. While animating it moves from _startHeight toward zero or
        /// _fullHeight; when idle it is snapped to one of those two.
        /// </summary>
        private float _animatedHeight;
        private float _startHeight;
        private float _fullHeight;
        private DateTime _animationStartTime;
        private bool _isExpanded;
        private bool _isAnimating;
        private Action? _onCollapsed;

        public AnimatedHeightContainer(Control child, bool initiallyExpanded = true)
        {
            _child = child;
            _isExpanded = initiallyExpanded;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            AnimationKey = AnimationKey.Expansion;
            AddChild(child);
        }

        public void SetExpanded(bool expanded)
        {
            SetExpanded(expanded, null);
        }

        public void Collapse(Action? onCollapsed)
        {
            SetExpanded(false, onCollapsed);
        }

        private void SetExpanded(bool expanded, Action? onCollapsed)
        {
            // A request for the state already set does not animate, but a redundant collapse still
            // invokes onCollapsed at once, so the callback runs even when nothing needs to move.
            if (_isExpanded == expanded)
            {
                if (!expanded)
                    onCollapsed?.Invoke();
                return;
            }

            _isExpanded = expanded;
            // Expanding drops any pending collapse callback, so a collapse reversed midway never
            // fires it.
            _onCollapsed = expanded ? null : onCollapsed;
            // Starting from the largest known height lets a reversal continue from the height
            // currently shown; e.g. collapsing partway through an expansion at 80 of 200 animates
            // from 80 down to 0.
            _startHeight = Math.Max(_animatedHeight, Math.Max(DesiredSize.Height, Bounds.Height));
            _fullHeight = Math.Max(_fullHeight, Math.Max(_child.DesiredSize.Height, _startHeight));

            // Collapsing something at most half a pixel tall skips the animation and completes
            // immediately, which also fires the callback.
            if (!expanded && _startHeight <= 0.5f)
            {
                CompleteAnimation();
                return;
            }

            _animationStartTime = DateTime.Now;
            _isAnimating = true;
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
            NeedsLayout?.Invoke();
            MarkDirty();
        }

        public override void Measure(SizeF availableSize)
        {
            if (!Visible)
            {
                DesiredSize = SizeF.Empty;
                return;
            }

            // The child gets unlimited height, so _fullHeight is its natural height and does not
            // depend on how tall the container currently is.
            _child.Measure(new SizeF(availableSize.Width, float.PositiveInfinity));
            _fullHeight = _child.DesiredSize.Height;

            // Outside an animation the height tracks the child directly, so content changes while
            // expanded resize the container at once.
            if (!_isAnimating)
                _animatedHeight = _isExpanded ? _fullHeight : 0f;

            float desiredWidth = float.IsInfinity(availableSize.Width)
                ? _child.DesiredSize.Width
                : availableSize.Width;
            DesiredSize = new SizeF(desiredWidth, Math.Max(0f, _animatedHeight));
        }

        public override void Arrange(RectangleF finalRect)
        {
            if (!Visible)
                return;

            Bounds = finalRect;
            // The child keeps its full height; only this container's Bounds shrink, and Draw clips
            // the overflow.
            _child.Arrange(new RectangleF(0f, 0f, finalRect.Width, Math.Max(_fullHeight, _child.DesiredSize.Height)));
        }

        public override void Draw(SKCanvas canvas)
        {
            if (!Visible || Bounds.Width <= 0f || Bounds.Height <= 0f)
                return;

            canvas.Save();
            // Clips in local coordinates to the animated height, hiding the part of the child
            // below it.
            canvas.ClipRect(new SKRect(0f, 0f, Bounds.Width, Bounds.Height));
            canvas.Translate(_child.Bounds.X, _child.Bounds.Y);
            _child.Draw(canvas);
            canvas.Restore();

            IsDirty = false;
        }

        protected internal override Control? HitTest(PointF localPoint)
        {
            if (!Visible || Bounds.Height <= 0f)
                return null;

            if (localPoint.X < 0f || localPoint.X >= Bounds.Width ||
                localPoint.Y < 0f || localPoint.Y >= Bounds.Height)
                return null;

            PointF childPoint = new(
                localPoint.X - _child.Bounds.X,
                localPoint.Y - _child.Bounds.Y);
            // Points inside the visible area that miss the child still hit this container.
            return _child.HitTest(childPoint) ?? this;
        }

        public override bool UpdateAnimation(float deltaTime)
        {
            bool hasAnimation = base.UpdateAnimation(deltaTime);
            if (!_isAnimating)
                return hasAnimation;

            float duration = GetEffectiveDuration();
            // Progress comes from elapsed wall-clock time since the start, not from deltaTime; a
            // duration of zero or less jumps straight to the end.
            float elapsed = (float)(DateTime.Now - _animationStartTime).TotalSeconds;
            float linearT = duration <= 0f
                ? 1f
                : Math.Clamp(elapsed / duration, 0f, 1f);
            float t = Helpers.ApplyEasing(linearT, GetEffectiveEasing());
            float targetHeight = _isExpanded ? _fullHeight : 0f;
            // Example: collapsing from _startHeight 200 to 0 with eased t 0.25 gives 150.
            _animatedHeight = _startHeight + (targetHeight - _startHeight) * t;

            NeedsLayout?.Invoke();
            MarkDirty();

            // The frame that reaches linearT 1 still applies the final height before
            // CompleteAnimation snaps it.
            if (linearT < 1f)
                return true;

            CompleteAnimation();
            return hasAnimation;
        }

        private void CompleteAnimation()
        {
            _isAnimating = false;
            _animatedHeight = _isExpanded ? _fullHeight : 0f;
            NeedsLayout?.Invoke();
            MarkDirty();

            if (!_isExpanded)
            {
                // The callback is cleared before it runs, so it fires once even if it calls back
                // into this container.
                Action? callback = _onCollapsed;
                _onCollapsed = null;
                callback?.Invoke();
            }
        }

        public override void Dispose()
        {
            AnimationManager.Unregister(this);
            foreach (Control child in Children.ToArray())
                child.Dispose();
            Children.Clear();
            base.Dispose();
        }
    }
}
