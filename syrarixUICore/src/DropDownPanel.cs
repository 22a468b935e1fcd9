/*
 * Wraps one content control in a rounded, shadowed panel and shows or hides it by animating a clip
 * height, not by changing its layout size. StartExpand, StartCollapse and the private StartResize
 * each reset the elapsed time, set one of three mode flags and clear the other two, then register
 * with AnimationManager. UpdateAnimation then moves _animatedHeight along the eased progress each
 * tick until progress reaches 1. Arrange records the laid-out height as the full height, and when
 * the panel is idle and that height moves by more than one unit it starts a resize. Draw clips the
 * children to _animatedHeight.
 */
using System;
using System.Drawing;
using syrarix.UI.Core.Common;
using SkiaSharp;

namespace syrarix.UI.Core
{
    /// <summary>
    /// A panel control that animates its size decreasing/increasing when it is expanded or collapsed by controling its height.
    /// </summary>
    public class DropDownPanel : Panel
    {
        // Animation state
        private float _animatedHeight;                          // current animated height
        /// <summary>
        /// Built up from deltaTime in UpdateAnimation and set back to zero by each Start method, so
        /// every animation times itself from its own start.
        /// </summary>
        private float _animationElapsed;                        // elapsed animation time in seconds
        private bool _isCollapsed = false;                     // tracks current collapsed state
        private bool _isExpanding = false;                       // animation flags
        private bool _isCollapsing = false;
        private bool _isResizing = false;
        private float _fullHeight;                         // full height of content when fully expanded
        /// <summary>
        /// Height at the moment a collapse or resize begins, so an animation that cuts into another
        /// one carries on from where the first left the clip.
        /// </summary>
        private float _startHeight;
        private float _targetHeight;
        /// <summary>
        /// Set only by StartCollapse and run once, when a collapse reaches its end; StartExpand
        /// clears it, so a collapse that an expand cuts short never calls it.
        /// </summary>
        private Action? _onCollapseComplete; // optional callback                    

        /// <summary>
        /// When false, a change in content height snaps _animatedHeight to the new height instead
        /// of animating toward it.
        /// </summary>
        public bool AnimateResizing { get; set; } = true; // enable animation to new height on content resize

        public DropDownPanel(Control content)
        {
            AddChild(content);
            BackgroundColor = StyleManager.GetColor(ColorKey.TooltipBackground);
            EnableDropShadow = true;
            this.CornerRadius = 4;
            AnimationKey = AnimationKey.Expansion;
            OverrideDuration = 0.15f;
        }

        /// <summary>
        /// Call this to start the drop-down expansion animation.
        /// </summary>
        public void StartExpand()
        {
            // An expand always starts from zero height, even when a collapse was partway through.
            _animatedHeight = 0;
            _isExpanding = true;
            _isCollapsing = false;
            _isResizing = false;
            _isCollapsed = false;
            _onCollapseComplete = null;
            _animationElapsed = 0;
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }

        public void StartCollapse(Action onComplete)
        {
            // A second collapse request while one is running is ignored, and its onComplete is
            // never called; only the first callback is kept.
            if (_isCollapsing) return;

            // Already collapsed, so there is nothing to animate and the callback runs at once,
            // inside this call.
            if (_isCollapsed)
            {
                onComplete?.Invoke();
                return;
            }

            // Collapsing during an expansion shrinks from the height reached so far rather than
            // from the full height.
            _startHeight = _animatedHeight;
            _isCollapsing = true;
            _isExpanding = false;
            _isResizing = false;
            _onCollapseComplete = onComplete;
            _animationElapsed = 0;
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }

        /// <summary>
        /// Called only from Arrange, when the content height changes while no other animation runs.
        /// </summary>
        private void StartResize(float targetHeight)
        {
            _startHeight = _animatedHeight;
            _targetHeight = targetHeight;
            _isResizing = true;
            _isExpanding = false;
            _isCollapsing = false;
            _animationElapsed = 0;
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }

        public override bool UpdateAnimation(float deltaTime)
        {
            bool baseChanged = base.UpdateAnimation(deltaTime);

            if (!_isExpanding && !_isCollapsing && !_isResizing)
                return baseChanged;

            // A negative delta is treated as zero, so elapsed time never runs backward.
            _animationElapsed += Math.Max(0f, deltaTime);

            float duration = GetEffectiveDuration();

            // A duration of zero or less gives progress 1 at once, so the animation ends on its
            // first tick. For example, 0.06 s elapsed of 0.15 s gives 0.4.
            float rawProgress = duration > 0f ? Math.Clamp(_animationElapsed / duration, 0f, 1f) : 1f;

            float easedProgress = Helpers.ApplyEasing(rawProgress, GetEffectiveEasing());

            bool animationContinues = false;

            if (_isExpanding)
            {
                // Reads _fullHeight on every tick, so a new height from Arrange during an
                // expansion becomes its target. Example: full height 200 at eased 0.5 gives 100.
                _animatedHeight = _fullHeight * easedProgress;
                animationContinues = rawProgress < 1f;
            }
            else if (_isCollapsing)
            {
                // Example: a collapse starting at 120 with eased progress 0.25 gives 120 × 0.75 =
                // 90.
                _animatedHeight = _startHeight * (1f - easedProgress);
                animationContinues = rawProgress < 1f;
            }
            else if (_isResizing)
            {
                // Example: from 100 toward 160 at eased 0.5 gives 100 + 60 × 0.5 = 130.
                _animatedHeight = _startHeight + (_targetHeight - _startHeight) * easedProgress;
                animationContinues = rawProgress < 1f;
            }

            if (animationContinues)
            {
                MarkDirty();
            }
            else
            {
                // Captured before the flags are cleared, because it decides both the final height
                // and whether the callback runs.
                bool wasCollapsing = _isCollapsing;
                _isExpanding = false;
                _isCollapsing = false;
                _isResizing = false;
                _isCollapsed = wasCollapsing;
                // Snaps to the exact end height, so the last eased value leaves no leftover gap.
                _animatedHeight = wasCollapsing ? 0f : _fullHeight;
                MarkDirty();

                // The field is cleared before the call, so a callback that starts a new collapse
                // or expand works on clean state.
                Action? completed = _onCollapseComplete;
                _onCollapseComplete = null;
                if (wasCollapsing)
                    completed?.Invoke();
            }

            return baseChanged || animationContinues;
        }

        public override void Arrange(RectangleF finalRect)
        {
            base.Arrange(finalRect);

            float currentHeight = finalRect.Height;

            // While collapsed only the full height is tracked, so the next StartExpand grows to
            // the current content size; _animatedHeight stays at 0.
            if (_isCollapsed)
            {
                _fullHeight = currentHeight;
                return;
            }

            // During an expand or collapse the full height keeps following layout; the expansion
            // formula picks it up on the next tick.
            if (_isExpanding || _isCollapsing)
            {
                _fullHeight = currentHeight;
                return;
            }

            // A resize that is already running is retargeted to the newest height instead of being
            // restarted.
            if (_isResizing)
            {
                _fullHeight = currentHeight;
                _targetHeight = currentHeight;
                return;
            }

            // Example: a full height of 200 laid out at 240 starts a resize from the current clip
            // height toward 240. A first layout, where _fullHeight is 0, or a change of 1 unit or
            // less falls to the branch below.
            if (_fullHeight > 0f && Math.Abs(currentHeight - _fullHeight) > 1f)
            {
                _fullHeight = currentHeight;

                if (AnimateResizing)
                    StartResize(currentHeight);
                else
                    _animatedHeight = _fullHeight;
            }
            else
            {
                // First layout or small jitter: the clip follows the new height at once, with no
                // animation.
                _fullHeight = currentHeight;
                if (!_isExpanding && !_isCollapsing && !_isResizing)
                    _animatedHeight = _fullHeight;
            }
        }

        public override void Draw(SKCanvas canvas)
        {
            // Save and Restore bracket the clip, so it does not carry over to whatever draws after
            // this panel.
            canvas.Save();

            // Set clip rect so content is clipped to animated height
            canvas.ClipRect(new SKRect(0, 0, Bounds.Width, _animatedHeight), SKClipOperation.Intersect);

            // Draw content normally (not offset — SkiaSharp clips visually)
            base.Draw(canvas);

            canvas.Restore();
        }
    }
}
