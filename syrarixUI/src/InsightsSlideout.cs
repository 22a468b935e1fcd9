/*
 * Provides a right-edge slide-out host for the insights content. A static facade holds the shared
 * width and the single panel instance, and InsightsSlideoutPanel does the animation, drawing, hit
 * testing and edge-drag resizing. Build must run first, because the toggle and slide calls do
 * nothing without a panel, and Build forwards the panel's callbacks to the facade's static events.
 * A drag feeds widths through InsightsSlideout.SetPanelWidth, which clamps the value and pushes it
 * back into the panel while keeping the slide progress.
 */
using System;
using System.Drawing;
using syrarix.UI.Core;
using syrarix.UI.Core.Common;
using SkiaSharp;

namespace syrarix.UI;

public static class InsightsSlideout
{
    public const float DefaultPanelWidth = 860f;
    public const float MinPanelWidth = 560f;

    /// <summary>
    /// Holds the panel from the latest Build; every query returns a neutral default while it is
    /// null.
    /// </summary>
    private static InsightsSlideoutPanel? _panel;

    private static float _panelWidth = DefaultPanelWidth;
    public static float PanelWidth => _panelWidth;

    /// <summary>
    /// Same value as PanelWidth; the panel measures itself to this width.
    /// </summary>
    public static float HostWidth => _panelWidth;
    public static float SlideProgress => _panel?.SlideProgress ?? 0f;
    public static event Action<float>? SlideProgressChanged;
    public static event Action<float>? WidthChanged;

    public static event Action<bool>? ExpandedChanged;
    public static bool IsExpanded => _panel?.IsExpanded ?? false;
    public static bool IsAnimating => _panel?.IsAnimating ?? false;
    public static bool ContainsInteractivePoint(PointF point) => _panel?.ContainsInteractivePoint(point) ?? false;

    /// <summary>
    /// Replaces any previously built panel, and fixes the content to the current width before
    /// adding it.
    /// </summary>
    public static Panel Build(Panel insightsContent)
    {
        insightsContent.FixedWidth = PanelWidth;

        _panel = new InsightsSlideoutPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 0f,
            BackgroundColor = SKColors.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };

        _panel.AddChild(insightsContent);

        _panel.OnSlideProgress = progress =>
        {
            SlideProgressChanged?.Invoke(progress);
        };

        _panel.OnExpandedChanged = expanded =>
        {
            ExpandedChanged?.Invoke(expanded);
        };

        return _panel;
    }

    public static void Toggle()
    {
        _panel?.Toggle();
    }

    /// <summary>
    /// Ignores NaN and infinity, raises the width to at least MinPanelWidth, and skips changes
    /// under half a unit, so a drag that lands on the same width fires no events. The panel
    /// receives the previous width so it can keep its slide progress. SlideProgressChanged then
    /// reports that progress for the new width.
    /// </summary>
    public static void SetPanelWidth(float width)
    {
        if (float.IsNaN(width) || float.IsInfinity(width))
            return;

        var clampedWidth = Math.Max(MinPanelWidth, width);
        if (Math.Abs(clampedWidth - _panelWidth) < 0.5f)
            return;

        var previousWidth = _panelWidth;
        _panelWidth = clampedWidth;
        _panel?.SetPanelWidth(previousWidth, _panelWidth);
        WidthChanged?.Invoke(_panelWidth);
        SlideProgressChanged?.Invoke(SlideProgress);
    }

    public static void StartSlideIn()
    {
        _panel?.StartSlideIn();
    }

    public static void StartSlideOut()
    {
        _panel?.StartSlideOut();
    }

    /// <summary>
    /// Clears all subscribers and forgets the panel; a later Build is needed before the facade
    /// controls a panel again.
    /// </summary>
    public static void Reset()
    {
        SlideProgressChanged = null;
        WidthChanged = null;
        ExpandedChanged = null;
        _panel = null;
    }
}

/// <summary>
/// Panel subclass that renders the insights content with a sliding animation from the right edge.
/// The panel slides in from the right when expanding and slides back out to the right when collapsing.
/// Its left edge can be dragged to resize the panel.
/// </summary>
internal class InsightsSlideoutPanel : StackPanel
{
    /// <summary>
    /// Width of the draggable strip at the content's left edge.
    /// </summary>
    private const float ResizeZoneWidth = 8f;

    private readonly float _slideDuration; // seconds
    private readonly EasingType _slideEasing;

    // Slide animation state
    private float _slideOffset;
    private bool _isSlidingIn;
    private bool _isSlidingOut;
    /// <summary>
    /// _slideProgress is elapsed time divided by the slide duration and is reset to 0 at each slide
    /// start. It is eased only when turned into _slideOffset, which runs from 0 (fully shown) to
    /// _panelWidth (hidden).
    /// </summary>
    private float _slideProgress;
    private float _panelWidth;
    private bool _isResizing;
    private bool _isHoveringResizeZone;
    /// <summary>
    /// The drag start X and the width at that moment; each move computes the new width from the
    /// total drag, not from the previous move.
    /// </summary>
    private float _resizeStartX;
    private float _resizeStartWidth;

    /// <summary>Callback invoked with 0..1 slide progress.</summary>
    internal Action<float>? OnSlideProgress;

    /// <summary>Callback when expanded state changes.</summary>
    internal Action<bool>? OnExpandedChanged;

    /// <summary>Whether the panel is currently expanded (visible).</summary>
    public bool IsExpanded { get; private set; }

    public bool IsAnimating => _isSlidingIn || _isSlidingOut;

    /// <summary>
    /// Derived from the offset rather than from the animation time. A width of 860 with offset 215
    /// gives 1 - 215/860 = 0.75.
    /// </summary>
    internal float SlideProgress
    {
        get
        {
            if (_panelWidth <= 0)
                return 0f;
            return Math.Clamp(1f - (_slideOffset / _panelWidth), 0f, 1f);
        }
    }

    // Snapshot of the content reused while the slide animation runs.
    private readonly SlideSnapshotCache _slideCache = new();

    /// <summary>
    /// Takes the facade's current width, and the offset starts at that full width, meaning hidden
    /// with progress 0. A slide lasts one and a half times the Medium animation duration.
    /// </summary>
    public InsightsSlideoutPanel()
    {
        _panelWidth = InsightsSlideout.PanelWidth;
        _slideOffset = _panelWidth;
        _slideDuration = StyleManager.GetAnimationDuration(AnimationKey.Medium) * 1.5f;
        _slideEasing = StyleManager.GetAnimationEasing(AnimationKey.Medium);
    }

    /// <summary>
    /// The content is forced to _panelWidth whatever width is available, and the host reports
    /// HostWidth as its own width.
    /// </summary>
    public override void Measure(SizeF availableSize)
    {
        if (!Visible)
        {
            DesiredSize = SizeF.Empty;
            return;
        }

        if (Children.Count > 0)
        {
            Children[0].FixedWidth = _panelWidth;
            Children[0].Measure(new SizeF(_panelWidth, availableSize.Height));
            DesiredSize = new SizeF(InsightsSlideout.HostWidth, Children[0].DesiredSize.Height);
        }
        else
        {
            DesiredSize = new SizeF(InsightsSlideout.HostWidth, 0f);
        }
    }

    public override void Arrange(RectangleF finalRect)
    {
        if (!Visible) return;

        Bounds = finalRect;

        if (Children.Count == 0) return;

        Children[0].FixedWidth = _panelWidth;
        // The content sits right-aligned in the host. The slide offset is not applied here but as
        // a canvas translation in Draw and a shift in HitTest.
        var panelRect = new RectangleF(GetVisualLeft(), 0f, _panelWidth, Bounds.Height);
        Children[0].Arrange(panelRect);
    }

    /// <summary>
    /// Keeps the visible fraction constant across a resize. At a previous width of 860 with offset
    /// 430 the progress is 0.5, so a new width of 1000 gets offset 500. The snapshot is invalidated
    /// because it was taken at the old width.
    /// </summary>
    public void SetPanelWidth(float previousWidth, float width)
    {
        var progress = previousWidth > 0
            ? Math.Clamp(1f - (_slideOffset / previousWidth), 0f, 1f)
            : SlideProgress;
        _panelWidth = width;
        if (Children.Count > 0)
            Children[0].FixedWidth = width;
        _slideOffset = _panelWidth * (1f - progress);
        _slideCache.Invalidate();
        NeedsLayout?.Invoke();
        MarkDirty();
        NeedsRedraw?.Invoke();
    }

    protected override bool HandlesMouseDown => true;

    protected override void OnMouseDown(MouseEvent e)
    {
        // A left press inside the resize strip starts a drag and captures the mouse, so moves
        // outside the panel still arrive here.
        if (e.Button == MouseButton.Left && IsInResizeZone(e.Location))
        {
            _isResizing = true;
            // Prefers the screen X when the event carries one, so the drag delta does not depend
            // on the panel's own coordinates while it resizes.
            _resizeStartX = GetDragX(e);
            _resizeStartWidth = InsightsSlideout.PanelWidth;
            CursorChanged?.Invoke(CursorType.ResizeHorizontal);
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
            var delta = GetDragX(e) - _resizeStartX;
            // Moving left widens the panel. From 860, a drag 100 to the left gives 960, while a
            // drag 400 to the right asks for 460, which the facade raises to 560.
            InsightsSlideout.SetPanelWidth(_resizeStartWidth - delta);
            CursorChanged?.Invoke(CursorType.ResizeHorizontal);
            e.Handled = true;
            return;
        }

        var inResizeZone = IsInResizeZone(e.Location);
        // The cursor changes only when the pointer enters or leaves the strip, not on every move.
        if (inResizeZone != _isHoveringResizeZone)
        {
            _isHoveringResizeZone = inResizeZone;
            CursorChanged?.Invoke(inResizeZone ? CursorType.ResizeHorizontal : CursorType.Default);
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
            CursorChanged?.Invoke(IsInResizeZone(e.Location) ? CursorType.ResizeHorizontal : CursorType.Default);
            e.Handled = true;
            return;
        }

        base.OnMouseUp(e);
    }

    protected override void OnMouseLeave(MouseEvent e)
    {
        if (!_isResizing && _isHoveringResizeZone)
        {
            _isHoveringResizeZone = false;
            CursorChanged?.Invoke(CursorType.Default);
        }

        base.OnMouseLeave(e);
    }

    /// <summary>
    /// Losing capture ends any drag and restores the default cursor.
    /// </summary>
    protected override void OnMouseCaptureLost()
    {
        _isResizing = false;
        _isHoveringResizeZone = false;
        CursorChanged?.Invoke(CursorType.Default);
        base.OnMouseCaptureLost();
    }

    public void Toggle()
    {
        // Reverses a slide-in in progress and collapses when expanded and not already collapsing.
        // Every other state, including a slide-out in progress, slides in.
        if ((IsExpanded && !_isSlidingOut) || _isSlidingIn)
            StartSlideOut();
        else
            StartSlideIn();
    }

    public void StartSlideIn()
    {
        // No-op when already fully expanded. Otherwise it cancels any slide-out, restarts progress
        // at 0 and arms the snapshot cache before asking the render loop for frames.
        if (IsExpanded && !_isSlidingOut)
            return;
        _isSlidingOut = false;
        _slideProgress = 0f;
        _isSlidingIn = true;
        _slideCache.Arm();
        MarkDirty();

        // Register with animation manager so the render loop drives the animation.
        AnimationManager.Register(this);
        NeedsAnimation?.Invoke();
        NeedsRedraw?.Invoke();
    }

    public void StartSlideOut()
    {
        // No-op when already collapsed and not sliding in.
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
        // Update child animations (if any)
        var childrenAnimating = base.UpdateAnimation(deltaTime);

        var sliding = _isSlidingIn || _isSlidingOut;

        if (sliding)
        {
            // With a 0.45-second duration, a 0.15-second frame adds one third. Easing is applied
            // to the clamped value, but completion tests the raw value, and the final frame sets
            // the offset exactly to its end position.
            _slideProgress += deltaTime / _slideDuration;
            var easedProgress = Helpers.ApplyEasing(Math.Clamp(_slideProgress, 0f, 1f), _slideEasing);

            if (_isSlidingIn)
            {
                // At t=0, offset=_panelWidth (right of host); at t=1, offset=0 (flush right)
                _slideOffset = _panelWidth * (1f - easedProgress);
                OnSlideProgress?.Invoke(easedProgress);
                if (_slideProgress >= 1f)
                {
                    _slideOffset = 0f;
                    _isSlidingIn = false;
                    IsExpanded = true;
                    OnExpandedChanged?.Invoke(true);
                }
            }
            else if (_isSlidingOut)
            {
                // At t=0, offset=0 (flush right); at t=1, offset=_panelWidth (off-screen right)
                _slideOffset = _panelWidth * easedProgress;
                // While collapsing, the reported progress runs from 1 down to 0, matching the
                // visible fraction.
                OnSlideProgress?.Invoke(1f - easedProgress);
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

        // Returning true keeps the panel in the animation loop while it or any child is still
        // moving.
        return childrenAnimating || sliding;
    }

    public override void Draw(SKCanvas canvas)
    {
        if (!IsExpanded && !_isSlidingIn && !_isSlidingOut)
            return;

        // During a slide, TryDraw is given the current offset, whether any descendant is dirty,
        // and a callback that renders the content. When it succeeds, IsDirty is cleared and the
        // normal drawing path is skipped.
        if (IsAnimating)
        {
            var snapshotSize = new SizeF(Bounds.Width > 0 ? Bounds.Width : InsightsSlideout.HostWidth, Bounds.Height);
            if (_slideCache.TryDraw(canvas, _slideOffset, 0f, snapshotSize,
                HasDirtyDescendant(this), c => base.Draw(c)))
            {
                IsDirty = false;
                return;
            }
        }

        var hadDirtyContent = HasDirtyDescendant(this);

        // Offsets of 0.1 or less count as flush and are drawn without a transform.
        if (_slideOffset > 0.1f)
        {
            canvas.Save();
            canvas.Translate(_slideOffset, 0f);
        }

        base.Draw(canvas);

        if (_slideOffset > 0.1f)
            canvas.Restore();

        // Steady-state content changed without animating — drop any stale
        // animation snapshot.
        if (!IsAnimating && hadDirtyContent)
            _slideCache.Invalidate();
    }

    public bool ContainsInteractivePoint(PointF localPoint)
    {
        return HitTest(localPoint) != null;
    }

    /// <summary>
    /// Content receives hits only where a visible child lies once the slide offset is undone, so
    /// the area beside the content returns null. The resize strip answers with the panel itself so
    /// the panel gets the drag. ContainsInteractivePoint relies on this.
    /// </summary>
    protected override Control? HitTest(PointF localPoint)
    {
        if (!IsExpanded && !_isSlidingIn && !_isSlidingOut)
            return null;
        if (!Visible || localPoint.X < 0 || localPoint.X >= Bounds.Width || localPoint.Y < 0 || localPoint.Y >= Bounds.Height)
            return null;
        if (IsInResizeZone(localPoint))
            return this;
        var childPoint = new PointF(localPoint.X - _slideOffset, localPoint.Y);
        if (!IsInsideVisibleChild(childPoint))
            return null;
        return base.HitTest(childPoint);
    }

    public override void Dispose()
    {
        _slideCache.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Recursive check over all descendants, used to tell the snapshot cache whether its content is
    /// stale.
    /// </summary>
    private static bool HasDirtyDescendant(Control control)
    {
        foreach (var child in control.Children)
        {
            if (child.IsDirty || HasDirtyDescendant(child))
                return true;
        }

        return false;
    }

    private float GetVisualLeft()
    {
        // Falls back to HostWidth before the first arrange, when Bounds has no width yet.
        var hostWidth = Bounds.Width > 0 ? Bounds.Width : InsightsSlideout.HostWidth;
        return Math.Max(0f, hostWidth - _panelWidth);
    }

    private bool IsInResizeZone(PointF localPoint)
    {
        // The strip is live only while expanded or mid-drag, and it is measured from the content's
        // current left edge. A host of 1000 with width 860 and offset 0 puts it from 140 to 148.
        if ((!IsExpanded && !_isResizing) || localPoint.Y < 0 || localPoint.Y >= Bounds.Height)
            return false;

        var leftEdge = GetVisualLeft() + _slideOffset;
        return localPoint.X >= leftEdge && localPoint.X <= leftEdge + ResizeZoneWidth;
    }

    private bool IsInsideVisibleChild(PointF point)
    {
        foreach (var child in Children)
        {
            if (!child.Visible)
                continue;
            if (child.Bounds.Contains(point))
                return true;
        }
        return false;
    }

    private static float GetDragX(MouseEvent e)
    {
        return e.HasScreenLocation ? e.ScreenLocation.X : e.Location.X;
    }
}
