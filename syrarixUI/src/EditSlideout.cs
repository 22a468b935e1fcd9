/*
 * Builds a right-aligned slide-out editing area: a static facade creates a droplet-shaped toggle
 * handle and a host panel that holds the handle and the supplied content, and it forwards the
 * host's callbacks to static events. The host animates a horizontal slide offset over 0.25 s and
 * applies that offset only when drawing and hit testing, so layout stays as if fully expanded. The
 * user can drag the content's left edge to resize it within a clamped range. Width changes go
 * through EditSlideout.SetPanelWidth, which stores the width and then has the panel rescale its
 * offset so the slide progress is kept. A separate flyout panel runs a stored loader action once,
 * on first request.
 */
using System;
using syrarix.UI.Core;
using syrarix.UI.Core.Common;
using SkiaSharp;
using System.Drawing;

namespace syrarix.UI
{
    /// <summary>
    /// Static facade over one panel instance, the one from the last Build call. Before Build, or
    /// after Reset, the queries return 0 or false and the commands do nothing, because every call
    /// goes through a null-conditional.
    /// </summary>
    public static class EditSlideout
    {
        private static EditSlideoutPanel _panel;
        private static Icon _handleIcon;
        /// <summary>
        /// Content width, kept within MinPanelWidth..MaxPanelWidth by SetPanelWidth. The panel
        /// constructor copies it, so Build picks up any width set earlier.
        /// </summary>
        private static float _panelWidth = DefaultPanelWidth;

        /// <summary>
        /// Raised from the panel callbacks wired in Build and from SetPanelWidth; Reset sets all
        /// three to null.
        /// </summary>
        public static event Action<float> SlideProgressChanged;
        public static event Action<float> WidthChanged;
        public static event Action<bool> ExpandedChanged;

        public const float DefaultPanelWidth = 370f;
        public const float MinPanelWidth = 300f;
        public const float MaxPanelWidth = 560f;
        public const float HandleWidth = 17f;
        public const float HandleHeight = 34f;
        public static float PanelWidth => _panelWidth;
        /// <summary>
        /// The host is always sized for the widest panel plus the handle, 560 + 17 = 577, so
        /// resizing never changes the host's desired width; GetVisualLeft pushes narrower content
        /// to the right.
        /// </summary>
        public static float HostWidth => MaxPanelWidth + HandleWidth;
        public static float TotalWidth => HostWidth;

        /// <summary>
        /// 0 when collapsed and 1 when fully expanded, derived by the panel from its slide offset.
        /// </summary>
        public static float SlideProgress => _panel?.SlideProgress ?? 0f;
        public static bool IsExpanded => _panel?.IsExpanded ?? false;

        /// <summary>
        /// The point is in panel-local coordinates. The panel's HitTest returns null for empty,
        /// transparent space, so only the handle, the content or the resize grip count.
        /// </summary>
        public static bool ContainsInteractivePoint(PointF point)
        {
            return _panel?.ContainsInteractivePoint(point) == true;
        }

        /// <summary>
        /// Replaces any earlier panel and icon references but does not clear subscribers to the
        /// static events. The handle must be added before the content, because the panel addresses
        /// them by index.
        /// </summary>
        public static Panel Build(Panel editContent)
        {
            _handleIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.chevron.right.svg");
            _handleIcon.TintColor = StyleManager.GetColor(ColorKey.TextPrimary);
            _handleIcon.FixedWidth = 12;
            _handleIcon.FixedHeight = 12;
            _handleIcon.VerticalAlignment = VerticalAlignment.Center;
            _handleIcon.HorizontalAlignment = HorizontalAlignment.Center;
            // Starts at 180 degrees to match the collapsed start state; the callbacks below turn
            // it toward 0 as the panel expands.
            _handleIcon.Rotation = 180f;

            var handle = new DropletHandle(_handleIcon)
            {
                FixedWidth = HandleWidth,
                FixedHeight = HandleHeight,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Routes through the static Toggle, so the click acts on whichever panel _panel refers
            // to at click time.
            handle.OnClicked = () => Toggle();

            // The panel forces the same width again in every Measure and Arrange, and whenever the
            // width changes.
            editContent.FixedWidth = PanelWidth;

            // The constructor reads EditSlideout.PanelWidth and starts collapsed, with the slide
            // offset equal to that width.
            _panel = new EditSlideoutPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0,
                BackgroundColor = SKColors.Transparent,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };

            // The panel treats Children[0] as the handle and Children[1] as the content in
            // measure, arrange, draw and hit testing.
            _panel.AddChild(handle);
            _panel.AddChild(editContent);
            _panel.OnSlideProgress = (progress) =>
            {
                if (_handleIcon != null)
                {
                    // Rotation follows the slide: progress 0 gives 180, 0.5 gives 90, 1 gives 0.
                    _handleIcon.Rotation = 180f * (1f - progress);
                    _handleIcon.MarkDirty();
                }
                SlideProgressChanged?.Invoke(progress);
            };
            _panel.OnExpandedChanged = (expanded) =>
            {
                // The handle reads this flag to pick the direction of its hover nudge, and the
                // panel reads it to shape the droplet. It changes only when a slide finishes or on
                // an immediate set, not mid-slide.
                handle.IsExpanded = expanded;
                if (_handleIcon != null)
                {
                    // Snaps to the exact end angle, removing any leftover from the eased progress
                    // values.
                    _handleIcon.Rotation = expanded ? 0f : 180f;
                    _handleIcon.MarkDirty();
                }
                ExpandedChanged?.Invoke(expanded);
            };

            return _panel;
        }

        public static void Toggle()
        {
            _panel?.Toggle();
        }

        public static void SetPanelWidth(float width)
        {
            // For example, 250 becomes 300 and 600 becomes 560.
            var clampedWidth = Math.Clamp(width, MinPanelWidth, MaxPanelWidth);
            // Changes under half a pixel are ignored, so a drag that barely moves triggers no
            // relayout and raises no events.
            if (Math.Abs(clampedWidth - _panelWidth) < 0.5f)
            {
                return;
            }

            // The old width is passed so the panel can compute the current progress against it
            // before switching to the new width.
            var previousWidth = _panelWidth;
            _panelWidth = clampedWidth;
            _panel?.SetPanelWidth(previousWidth, _panelWidth);
            WidthChanged?.Invoke(_panelWidth);
            // Progress is reported again after the panel has rescaled its offset, so listeners
            // that combine width and progress see both updated.
            SlideProgressChanged?.Invoke(SlideProgress);
        }

        public static void SetExpandedImmediate(bool expanded)
        {
            // Skips the animation; the panel still fires both callbacks, so the icon rotation and
            // the events follow.
            _panel?.SetExpandedImmediate(expanded);
        }

        /// <summary>
        /// Only drops references and handlers; it does not dispose the panel, which stays owned by
        /// whatever tree it was added to.
        /// </summary>
        public static void Reset()
        {
            SlideProgressChanged = null;
            WidthChanged = null;
            ExpandedChanged = null;
            _panel = null;
            _handleIcon = null;
        }
    }

    /// <summary>
    /// Clickable handle that centres its single child and eases a hover amount between 0 and 1. It
    /// uses that amount to nudge its own drawing, and the host uses it to shape the droplet drawn
    /// behind it.
    /// </summary>
    internal class DropletHandle : Panel
    {
        /// <summary>
        /// The hover animation goes from _hoverStart to _hoverTarget, timed by the wall clock from
        /// _hoverAnimStart.
        /// </summary>
        private float _hoverAmount;
        private float _hoverStart;
        private float _hoverTarget;
        private DateTime _hoverAnimStart;
        /// <summary>
        /// Set only by a left press. The press captures the mouse, and the next mouse-up reports a
        /// click wherever the pointer is at release.
        /// </summary>
        private bool _isPointerDown;

        internal Action OnClicked;
        internal bool IsExpanded;
        internal float HoverAmount => _hoverAmount;

        protected override bool HandlesMouseDown => true;
        protected override bool HandlesMouseUp => true;

        public DropletHandle(Control content)
        {
            AddChild(content);
            BackgroundColor = SKColors.Transparent;
            // Sets a short 0.08 s smoothstep as this control's animation timing override.
            OverrideDuration = 0.08f;
            OverrideEasing = EasingType.Smoothstep;
        }

        protected override void OnMouseEnter(MouseEvent e)
        {
            base.OnMouseEnter(e);
            CursorChanged?.Invoke(CursorType.Arrow);
            BeginHoverTransition(1f);
        }

        protected override void OnMouseLeave(MouseEvent e)
        {
            base.OnMouseLeave(e);
            // While pressed, the cursor is left alone when the pointer leaves.
            if (!_isPointerDown)
            {
                CursorChanged?.Invoke(CursorType.Arrow);
            }
            // The hover fades out on leave even while the button is held.
            BeginHoverTransition(0f);
        }

        protected override void OnMouseDown(MouseEvent e)
        {
            base.OnMouseDown(e);
            // Only the left button arms a click; other buttons reach the base handler only.
            if (e.Button != MouseButton.Left)
                return;

            _isPointerDown = true;
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseUp(MouseEvent e)
        {
            base.OnMouseUp(e);
            if (!_isPointerDown)
                return;

            _isPointerDown = false;
            ReleaseMouse();
            OnClicked?.Invoke();
            // After a click, the hover retracts to 0 even if the pointer is still over the handle.
            BeginHoverTransition(0f);
            e.Handled = true;
        }

        /// <summary>
        /// Losing capture clears the press without calling OnClicked, so that click is dropped.
        /// </summary>
        protected override void OnMouseCaptureLost()
        {
            _isPointerDown = false;
            CursorChanged?.Invoke(CursorType.Arrow);
            base.OnMouseCaptureLost();
        }

        /// <summary>
        /// If the target has not changed (within 0.001), it returns early, so repeated enter events
        /// don't restart the clock. Otherwise it restarts from the current amount, so a reversal is
        /// continuous: leaving at 0.6 animates 0.6 down to 0 over the full duration.
        /// </summary>
        private void BeginHoverTransition(float target)
        {
            if (MathF.Abs(_hoverTarget - target) < 0.001f)
                return;

            _hoverStart = _hoverAmount;
            _hoverTarget = target;
            _hoverAnimStart = DateTime.Now;
            MarkDirty();
            // Registers for per-frame UpdateAnimation calls; returning false from UpdateAnimation
            // signals that this control is finished.
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
            NeedsRedraw?.Invoke();
        }

        public override bool UpdateAnimation(float deltaTime)
        {
            var baseRunning = base.UpdateAnimation(deltaTime);
            // Whether the hover is running depends on the distance to the target, not on elapsed
            // time.
            var running = MathF.Abs(_hoverAmount - _hoverTarget) > 0.001f;
            if (running)
            {
                // Uses wall-clock time instead of deltaTime; for example, 0.04 s into a 0.08 s
                // duration gives t = 0.5 before easing.
                var elapsed = (float)(DateTime.Now - _hoverAnimStart).TotalSeconds;
                var duration = GetEffectiveDuration();
                var t = Math.Clamp(elapsed / duration, 0f, 1f);
                var easedT = Helpers.ApplyEasing(t, GetEffectiveEasing());
                _hoverAmount = _hoverStart + (_hoverTarget - _hoverStart) * easedT;
                // Snaps exactly to the target at the end, so the running check above becomes false
                // on the next frame.
                if (t >= 1f)
                {
                    _hoverAmount = _hoverTarget;
                    running = false;
                }
                MarkDirty();
            }
            // Keeps reporting true while the base class still has its own animation running.
            return baseRunning || running;
        }

        public override void Arrange(RectangleF finalRect)
        {
            base.Arrange(finalRect);
            foreach (var child in Children)
            {
                if (!child.Visible)
                    continue;
                var width = child.FixedWidth ?? child.DesiredSize.Width;
                var height = child.FixedHeight ?? child.DesiredSize.Height;
                // Centres each visible child, then shifts it 1.5 px right; a 12 px icon in a 17 px
                // handle gets x = 2.5 + 1.5 = 4.
                var x = (Bounds.Width - width) / 2f + 1.5f;
                var y = (Bounds.Height - height) / 2f;
                child.Arrange(new RectangleF(x, y, width, height));
            }
        }

        public override void Draw(SKCanvas canvas)
        {
            // Forced transparent on every draw; the visible droplet is painted by the host in
            // DrawHandleShape.
            BackgroundColor = SKColors.Transparent;
            if (_hoverAmount > 0.001f)
            {
                // At full hover, an expanded handle draws 2 px to the right and a collapsed one 2
                // px to the left.
                var direction = IsExpanded ? 2f : -2f;
                canvas.Save();
                canvas.Translate(direction * _hoverAmount, 0f);
                base.Draw(canvas);
                canvas.Restore();
                return;
            }

            base.Draw(canvas);
        }
    }

    /// <summary>
    /// Host stack panel for the handle and content. It owns the slide animation, the drag-to-resize
    /// grip and the droplet shape, and it offsets drawing and hit testing by _slideOffset.
    /// </summary>
    internal class EditSlideoutPanel : StackPanel
    {
        /// <summary>
        /// The droplet reaches 27 px above and below the handle's centre, 54 px in total, taller
        /// than the 34 px handle.
        /// </summary>
        private const float ShapeHalfHeight = 27f;
        /// <summary>
        /// The resize grip is an 8 px strip starting at the content's left edge.
        /// </summary>
        private const float ResizeZoneWidth = 8f;
        private SKPaint _handleShapePaint;
        private SKPath _handleShapePath;

        /// <summary>
        /// Rightward translation of handle and content: 0 when fully shown, _panelWidth when the
        /// content is pushed past the host's right edge and the handle sits at that edge.
        /// </summary>
        private float _slideOffset;
        private bool _isSlidingIn;
        private bool _isSlidingOut;
        /// <summary>
        /// Linear animation time as a fraction of the duration; it can pass 1 on the last frame,
        /// unlike the clamped SlideProgress.
        /// </summary>
        private float _slideProgress;
        private float _panelWidth;
        private bool _isResizing;
        private bool _isHoveringResizeZone;
        /// <summary>
        /// The drag origin and the starting width; each move computes the width from the total
        /// delta, not from the last step.
        /// </summary>
        private float _resizeStartX;
        private float _resizeStartWidth;
        internal Action<float> OnSlideProgress;
        internal Action<bool> OnExpandedChanged;

        public bool IsExpanded { get; private set; }
        internal float SlideProgress
        {
            get
            {
                if (_panelWidth <= 0f)
                    return 0f;
                // For example, width 370 and offset 92.5 give 1 - 0.25 = 0.75.
                return Math.Clamp(1f - (_slideOffset / _panelWidth), 0f, 1f);
            }
        }

        // Captures a bitmap of the content panel while sliding and replays
        // it with a translate instead of re-rendering every frame.
        private readonly SlideSnapshotCache _slideCache = new SlideSnapshotCache();

        public EditSlideoutPanel()
        {
            _panelWidth = EditSlideout.PanelWidth;
            // Starts collapsed: the offset equals the width and IsExpanded is false.
            _slideOffset = _panelWidth;
        }

        public override void Measure(SizeF availableSize)
        {
            if (!Visible)
            {
                base.DesiredSize = SizeF.Empty;
                return;
            }
            if (Children.Count > 0)
            {
                // The handle is measured at its fixed size, whatever space is offered.
                Children[0].Measure(new SizeF(EditSlideout.HandleWidth, EditSlideout.HandleHeight));
            }

            if (Children.Count > 1)
            {
                Children[1].FixedWidth = _panelWidth;
                Children[1].Measure(new SizeF(_panelWidth, availableSize.Height));
            }

            var height = 0f;
            foreach (var child in Children)
            {
                if (child.Visible)
                    height = Math.Max(height, child.FixedHeight ?? child.DesiredSize.Height);
            }

            // The desired width is always HostWidth, whatever the content width or slide state;
            // the height is that of the tallest visible child.
            DesiredSize = new SizeF(EditSlideout.HostWidth, height);
        }

        public override void Arrange(RectangleF finalRect)
        {
            if (!Visible)
                return;

            Bounds = finalRect;

            // Children are placed as if fully expanded. The slide offset is applied only in Draw
            // and HitTest, so animating needs no relayout.
            var visualLeft = GetVisualLeft();
            if (Children.Count > 0)
            {
                // The handle is centred vertically and shrinks to the host height if the host is
                // shorter than 34 px.
                var handleHeight = MathF.Min(EditSlideout.HandleHeight, Bounds.Height);
                Children[0].Arrange(
                    new RectangleF(
                        visualLeft,
                        MathF.Max(0, (Bounds.Height - handleHeight) * 0.5f),
                        EditSlideout.HandleWidth,
                        handleHeight));
            }

            if (Children.Count > 1)
            {
                Children[1].FixedWidth = _panelWidth;
                Children[1].Arrange(new RectangleF(
                    visualLeft + EditSlideout.HandleWidth,
                    0,
                    _panelWidth,
                    Bounds.Height));
            }
        }

        public void SetPanelWidth(float previousWidth, float width)
        {
            // Progress comes from the old width so the ratio survives: old width 370 with offset
            // 185 gives 0.5, so a new width of 500 gets offset 250. A fully collapsed panel
            // (offset 370) gets offset 500 and stays collapsed.
            var progress = previousWidth > 0f
                ? Math.Clamp(1f - (_slideOffset / previousWidth), 0f, 1f)
                : SlideProgress;

            _panelWidth = width;
            if (Children.Count > 1)
            {
                Children[1].FixedWidth = width;
            }

            _slideOffset = _panelWidth * (1f - progress);
            // The cached snapshot has the old content size, so it is invalidated.
            _slideCache.Invalidate();
            // Layout must rerun because GetVisualLeft depends on the width.
            NeedsLayout?.Invoke();
            MarkDirty();
            NeedsRedraw?.Invoke();
        }

        protected override bool HandlesMouseDown => true;

        protected override void OnMouseDown(MouseEvent e)
        {
            // A left press on the grip starts a resize; any other press goes to the base handler.
            if (e.Button == MouseButton.Left && IsInResizeZone(e.Location))
            {
                _isResizing = true;
                // Takes the screen X when the event has one and the local X otherwise; the start
                // and every move use the same rule.
                _resizeStartX = GetDragX(e);
                // The starting width is read from the facade, which holds the clamped value.
                _resizeStartWidth = EditSlideout.PanelWidth;
                CursorChanged?.Invoke(CursorType.ResizeLeftRight);
                CaptureMouse();
                e.Handled = true;
                return;
            }

            base.OnMouseDown(e);
        }

        protected override bool HandlesMouseMove => true;

        protected override void OnMouseMove(MouseEvent e)
        {
            if (_isResizing)
            {
                var dragX = GetDragX(e);
                var deltaX = dragX - _resizeStartX;
                // The right edge stays fixed, so dragging left widens the content: start 370, move
                // -50, new width 420, clamped by the facade.
                EditSlideout.SetPanelWidth(_resizeStartWidth - deltaX);
                CursorChanged?.Invoke(CursorType.ResizeLeftRight);
                e.Handled = true;
                return;
            }

            // The cursor changes only when the hover state flips, not on every move.
            var hovering = IsInResizeZone(e.Location);
            if (hovering != _isHoveringResizeZone)
            {
                _isHoveringResizeZone = hovering;
                CursorChanged?.Invoke(hovering ? CursorType.ResizeLeftRight : CursorType.Arrow);
            }

            base.OnMouseMove(e);
        }

        protected override bool HandlesMouseUp => true;

        protected override void OnMouseUp(MouseEvent e)
        {
            if (_isResizing)
            {
                _isResizing = false;
                ReleaseMouse();
                // After release, the cursor shows whether the pointer is still over the grip.
                CursorChanged?.Invoke(IsInResizeZone(e.Location) ? CursorType.ResizeLeftRight : CursorType.Arrow);
                e.Handled = true;
                return;
            }

            base.OnMouseUp(e);
        }

        protected override void OnMouseLeave(MouseEvent e)
        {
            // While a resize is in progress, the grip cursor is kept even though the pointer has
            // left.
            if (!_isResizing && _isHoveringResizeZone)
            {
                _isHoveringResizeZone = false;
                CursorChanged?.Invoke(CursorType.Arrow);
            }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseCaptureLost()
        {
            // Cancels the drag; the width stays at the last value set during the drag.
            _isResizing = false;
            _isHoveringResizeZone = false;
            CursorChanged?.Invoke(CursorType.Arrow);
            base.OnMouseCaptureLost();
        }

        public void Toggle()
        {
            // If expanded and not sliding out, or if sliding in, it slides out, which reverses an
            // opening slide. Otherwise, when collapsed or sliding out, it slides in.
            if ((IsExpanded && !_isSlidingOut) || _isSlidingIn)
            {
                StartSlideOut();
            }
            else
            {
                StartSlideIn();
            }
        }

        public void SetExpandedImmediate(bool expanded)
        {
            _isSlidingIn = false;
            _isSlidingOut = false;
            IsExpanded = expanded;
            // The offset snaps to its end value, and both callbacks fire even if the state did not
            // change.
            _slideOffset = expanded ? 0f : _panelWidth;
            OnSlideProgress?.Invoke(expanded ? 1f : 0f);
            OnExpandedChanged?.Invoke(expanded);
            MarkDirty();
            NeedsRedraw?.Invoke();
        }

        public void StartSlideIn()
        {
            // Ignored when already fully expanded. IsExpanded stays true during a slide-out, so
            // this check lets a slide-in interrupt one.
            if (IsExpanded && !_isSlidingOut)
                return;

            _isSlidingOut = false;
            // Restarts the 0.25 s timer from 0.
            _slideProgress = 0f;
            _isSlidingIn = true;
            _slideCache.Arm();
            MarkDirty();
            // Registers for per-frame UpdateAnimation calls until that method returns false.
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
            NeedsRedraw?.Invoke();
        }

        public void StartSlideOut()
        {
            if (!IsExpanded && !_isSlidingIn)
                return;

            _isSlidingIn = false;
            _slideProgress = 0f;
            _isSlidingOut = true;
            _slideCache.Arm();
            MarkDirty();
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
            NeedsRedraw?.Invoke();
        }

        public override bool UpdateAnimation(float deltaTime)
        {
            var baseRunning = base.UpdateAnimation(deltaTime);
            var running = _isSlidingIn || _isSlidingOut;

            if (running)
            {
                // Fixed 0.25 s duration advanced by each frame's delta; at about 0.0167 s per
                // frame, that is roughly 15 frames.
                var duration = 0.25f;
                _slideProgress += deltaTime / duration;
                var t = Math.Clamp(_slideProgress, 0f, 1f);
                var easedT = Helpers.ApplyEasing(t, EasingType.Smoothstep);

                if (_isSlidingIn)
                {
                    // Moves the offset from the width down to 0 and reports the eased fraction as
                    // progress.
                    _slideOffset = _panelWidth * (1f - easedT);
                    OnSlideProgress?.Invoke(easedT);
                    if (_slideProgress >= 1f)
                    {
                        // Snaps exactly and flips IsExpanded only at the end, so it stays false
                        // for the whole slide-in.
                        _slideOffset = 0f;
                        _isSlidingIn = false;
                        IsExpanded = true;
                        OnExpandedChanged?.Invoke(true);
                    }
                }
                else if (_isSlidingOut)
                {
                    // Mirror of the slide-in: the offset goes from 0 to the width, and the
                    // reported progress falls from 1 to 0.
                    _slideOffset = _panelWidth * easedT;
                    OnSlideProgress?.Invoke(1f - easedT);
                    if (_slideProgress >= 1f)
                    {
                        _slideOffset = _panelWidth;
                        _isSlidingOut = false;
                        IsExpanded = false;
                        OnExpandedChanged?.Invoke(false);
                    }
                }
                MarkDirty();

            }
            return baseRunning || running;
        }

        public bool ContainsInteractivePoint(PointF localPoint)
        {
            // Uses the overridden HitTest below, which accounts for the grip, the slide offset and
            // the gaps between children.
            return HitTest(localPoint) != null;
        }

        // While a slide animation runs, the content is drawn through a
        // snapshot cache and replayed with a translate. Falls back to the
        // non-cached path if any descendant is still dirty for that frame.
        public override void Draw(SKCanvas canvas)
        {
            // Translates only when the offset is more than 0.1 px; Restore below checks the same
            // condition, and nothing in between changes the offset.
            if (_slideOffset > 0.1f)
            {
                canvas.Save();
                canvas.Translate(_slideOffset, 0);
            }

            // Drawn before the children, so the icon sits on top, and inside the translation, so
            // the droplet slides with the handle.
            DrawHandleShape(canvas);

            if (_isSlidingIn || _isSlidingOut)
            {
                // The snapshot path is used only while a slide animation is running.
                DrawChildrenWithContentCache(canvas);
            }
            else
            {
                base.Draw(canvas);
            }

            if (_slideOffset > 0.1f)
            {
                canvas.Restore();
            }
        }

        private void DrawChildrenWithContentCache(SKCanvas canvas)
        {
            if (Children.Count > 0 && Children[0].Visible)
            {
                canvas.Save();
                canvas.Translate(Children[0].Bounds.X, Children[0].Bounds.Y);
                Children[0].Draw(canvas);
                canvas.Restore();
            }

            if (Children.Count > 1 && Children[1].Visible)
            {
                var content = Children[1];
                var size = new SizeF(content.Bounds.Width, content.Bounds.Height);
                // The cache gets the content's bounds, whether anything in the content is dirty,
                // and the content's own draw delegate; a false return means the content is drawn
                // directly below.
                var handled = _slideCache.TryDraw(
                    canvas,
                    content.Bounds.X,
                    content.Bounds.Y,
                    size,
                    HasDirtyDescendantOrSelf(content),
                    content.Draw);
                if (!handled)
                {
                    canvas.Save();
                    canvas.Translate(content.Bounds.X, content.Bounds.Y);
                    content.Draw(canvas);
                    canvas.Restore();
                }
            }

            // Clears the host's own dirty flag after drawing through this path.
            IsDirty = false;
        }

        /// <summary>
        /// Depth-first search that returns as soon as it finds a dirty control.
        /// </summary>
        private static bool HasDirtyDescendantOrSelf(Control control)
        {
            if (control.IsDirty) return true;
            foreach (var c in control.Children)
            {
                if (HasDirtyDescendantOrSelf(c)) return true;
            }
            return false;
        }

        /// <summary>
        /// Disposes the cache and the lazily created paint and path, and nulls both so
        /// DrawHandleShape would recreate them.
        /// </summary>
        public override void Dispose()
        {
            _slideCache.Dispose();
            _handleShapePaint?.Dispose();
            _handleShapePaint = null;
            _handleShapePath?.Dispose();
            _handleShapePath = null;
            base.Dispose();
        }

        /// <summary>
        /// Draws a closed shape from two cubic curves: a flat vertical edge 0.5 px right of the
        /// handle, bulging left to a tip at the handle's left edge at centre height. At full hover,
        /// a collapsed handle's tip moves 3 px left and its half-height shrinks to 22; an expanded
        /// one moves 3 px right and grows to 32.
        /// </summary>
        private void DrawHandleShape(SKCanvas canvas)
        {
            if (Children.Count == 0) return;
            if (Children[0] is not DropletHandle handle) return;
            if (handle.Bounds.Width <= 0 || handle.Bounds.Height <= 0) return;

            var hoverT = handle.HoverAmount;
            var isExpanded = handle.IsExpanded;
            const float maxDepthOffset = 3f;
            const float maxHeightOffset = 5f;
            var dx = isExpanded ? maxDepthOffset * hoverT : -maxDepthOffset * hoverT;
            var dy = isExpanded ? maxHeightOffset * hoverT : -maxHeightOffset * hoverT;

            var centerLeft = handle.Bounds.X + dx;
            var flatRight = handle.Bounds.X + handle.Bounds.Width + 0.5f;
            var centerY = handle.Bounds.Y + handle.Bounds.Height / 2f;
            var halfHeight = ShapeHalfHeight + dy;
            var cornerInset = 2f;

            // The paint and path are created once and reused; the colour is read on every draw,
            // and Rewind empties the path before it is rebuilt.
            _handleShapePaint ??= new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
            };
            _handleShapePaint.Color = StyleManager.GetColor(ColorKey.Surface);
            var paint = _handleShapePaint;
            _handleShapePath ??= new SKPath();
            _handleShapePath.Rewind();
            var path = _handleShapePath;
            // Control points at 0.72 and 0.45 of the half-height round the top and bottom into the
            // tip.
            path.MoveTo(flatRight, centerY - halfHeight);
            path.CubicTo(
                flatRight - cornerInset, centerY - halfHeight * 0.72f,
                centerLeft, centerY - halfHeight * 0.45f,
                centerLeft, centerY);
            path.CubicTo(
                centerLeft, centerY + halfHeight * 0.45f,
                flatRight - cornerInset, centerY + halfHeight * 0.72f,
                flatRight, centerY + halfHeight);
            path.Close();
            canvas.DrawPath(path, paint);
        }

        protected override Control HitTest(PointF localPoint)
        {
            // Points outside the host return null.
            if (!Visible || localPoint.X < 0 || localPoint.X >= Bounds.Width ||
                localPoint.Y < 0 || localPoint.Y >= Bounds.Height)
                return null;

            // The grip is checked before the children, so it takes priority where they overlap.
            if (IsInResizeZone(localPoint))
                return this;

            // Removes the slide translation, because the children were arranged in their unslid
            // positions.
            var childPoint = new PointF(localPoint.X - _slideOffset, localPoint.Y);
            // Empty areas, such as those left of or above and below the handle, return null
            // instead of the host itself.
            if (!IsInsideVisibleChild(childPoint))
                return null;

            return base.HitTest(childPoint);
        }

        private bool IsInResizeZone(PointF localPoint)
        {
            // Active only when expanded or while a drag is running, so a drag that slides the edge
            // cannot lose the grip partway.
            if ((!IsExpanded && !_isResizing) || localPoint.Y < 0 || localPoint.Y >= Bounds.Height)
                return false;

            // Left edge of the content in host coordinates: host 577 and width 370 give visualLeft
            // 190, so the grip spans 207 to 215 when expanded.
            var panelLeft = GetVisualLeft() + EditSlideout.HandleWidth + _slideOffset;
            return localPoint.X >= panelLeft &&
                localPoint.X <= panelLeft + ResizeZoneWidth;
        }

        private float GetVisualLeft()
        {
            var hostWidth = Bounds.Width > 0 ? Bounds.Width : EditSlideout.HostWidth;
            // Clamped at 0, which only comes into play when the host is narrower than the handle
            // plus the content.
            return Math.Max(0, hostWidth - EditSlideout.HandleWidth - _panelWidth);
        }

        private bool IsInsideVisibleChild(PointF point)
        {
            foreach (var child in Children)
            {
                if (child.Visible && child.Bounds.Contains(point))
                    return true;
            }
            return false;
        }

        private static float GetDragX(MouseEvent e)
        {
            return e.HasScreenLocation ? e.ScreenLocation.X : e.Location.X;
        }
    }

    /// <summary>
    /// A panel that defers loading its details until they are requested.
    /// </summary>
    public sealed class DeferredInsightsFlyoutPanel : StackPanel, IDeferredInsightsFlyout
    {
        /// <summary>
        /// Kept until the first EnsureDetailsLoaded run, then cleared.
        /// </summary>
        private Action _loadDetails;

        public bool IsDetailsLoaded { get; private set; }

        /// <summary>
        /// After the details have loaded, a new loader is stored but never run, because
        /// EnsureDetailsLoaded returns early.
        /// </summary>
        public void SetDetailsLoader(Action loadDetails)
        {
            _loadDetails = loadDetails;
        }

        public void EnsureDetailsLoaded()
        {
            if (IsDetailsLoaded)
            {
                return;
            }

            // The flag is set before the loader runs, so a reentrant call returns at once, and a
            // loader that throws still leaves the panel marked as loaded.
            IsDetailsLoaded = true;
            _loadDetails?.Invoke();
            _loadDetails = null;
            // Asks for a new layout, since the loader is expected to have added content.
            NeedsLayout?.Invoke();
            MarkDirty();
        }
    }
}
