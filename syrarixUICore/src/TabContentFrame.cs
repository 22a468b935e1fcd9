/*
 * Shows one page at a time and animates page changes by sliding the old page out to the left and
 * the new one in from the right, each faded and blurred through a per-page bitmap snapshot.
 * SetContent keeps the outgoing page in _oldContent outside Children, and Measure, Arrange and
 * Draw handle it separately until UpdateAnimation, timed by the wall clock, brings
 * _contentTransitionFraction to 1 and releases it. While no transition runs, each frame prepares
 * at most one queued page's snapshot, and each settled tick runs at most one queued builder.
 * Snapshots live in _contentCaches, keyed by control.
 */
using System.Drawing;
using syrarix.Data;
using syrarix.UI.Core.Common;
using SkiaSharp;

namespace syrarix.UI.Core;

public class TabContentFrame : StackPanel
{
    private Control _oldContent;
    /// <summary>
    /// 1 means no transition is running; SetContent drops it to 0 and UpdateAnimation raises it
    /// back with easing.
    /// </summary>
    private float _contentTransitionFraction = 1.0f;
    private DateTime _contentAnimationStartTime;

    /// <summary>
    /// The exponents shape the cross-fade: at fraction 0.25 the old page is at opacity 0.5 with
    /// blur 2.5, while the new page is at opacity about 0.016 with blur about 4.9, so the old page
    /// fades early and the new one appears late.
    /// </summary>
    private const float FadeOutExponent = 0.5f;
    private const float FadeInExponent = 3f;
    private const float MaxBlur = 5f;
    private readonly Dictionary<Control, ControlBitmapCache> _contentCaches = new();
    private readonly Queue<Control> _warmupQueue = new();
    private readonly Queue<Func<Control>> _deferredBuildQueue = new();
    /// <summary>
    /// Vertical alignment of pages made outgoing, restored when such a page is shown again.
    /// </summary>
    private readonly Dictionary<Control, VerticalAlignment> _originalAlignments = new();

    public TabContentFrame()
    {
        // The static event holds a reference to this frame until Dispose removes the handler.
        StyleManager.AnimationChanged += OnAnimationChanged;
        AnimationKey = AnimationKey.Expansion;
    }

    public void QueueContentWarmup(IEnumerable<Control> contents)
    {
        foreach (var content in contents)
        {
            // Duplicates are skipped by a linear scan of the queue.
            if (!_warmupQueue.Contains(content))
            {
                _warmupQueue.Enqueue(content);
            }
        }

        // Pending work registers for animation so the frame keeps ticking until the queues drain.
        if (_warmupQueue.Count > 0)
        {
            RequestWarmupFrame();
        }
    }

    public void QueueDeferredContentBuilds(IEnumerable<Func<Control>> builders)
    {
        foreach (var builder in builders)
        {
            // Builders are queued as given, with no duplicate check.
            _deferredBuildQueue.Enqueue(builder);
        }

        if (_deferredBuildQueue.Count > 0)
        {
            RequestWarmupFrame();
        }
    }

    private void BuildNextDeferredContent()
    {
        if (_deferredBuildQueue.Count == 0) return;

        // One builder runs per call, so a queue of n builders needs n settled ticks.
        var builder = _deferredBuildQueue.Dequeue();
        Control content = null;
        try
        {
            // A failing builder is dropped; its exception is traced only when StutterTrace is
            // enabled and is never rethrown.
            content = builder();
        }
        catch (Exception ex)
        {
            if (StutterTrace.Enabled)
                StutterTrace.Emit("tab.deferredBuildError", 0, ex.Message);
        }

        if (content != null)
        {
            // Skip content whose tab has already been rebuilt and added to the live UI.
            if (content.Parent == null || content.Parent == this)
            {
                // Queuing only snapshots the content; it is not added to Children.
                QueueContentWarmup(new[] { content });
            }
        }

        if (_deferredBuildQueue.Count > 0)
        {
            RequestWarmupFrame();
        }
    }

    public void SetContent(Control newContent)
    {
        // A page still sliding out is dropped here, and so is its snapshot.
        if (_oldContent != null && _contentCaches.Remove(_oldContent, out var droppedCache)) droppedCache.Dispose();
        // The outgoing page is whatever is first in Children; a null newContent still starts a
        // transition when something was shown.
        _oldContent = Children.Count > 0 ? Children[0] : null;

        if (_oldContent != null)
        {
            // An alignment already saved is not overwritten.
            if (!_originalAlignments.ContainsKey(_oldContent))
                _originalAlignments[_oldContent] = _oldContent.VerticalAlignment;

            // Pinning the outgoing page to Top at its current height keeps it from resizing while
            // it slides out; its earlier FixedHeight is not kept, and showing the page again
            // clears it.
            _oldContent.VerticalAlignment = VerticalAlignment.Top;
            _oldContent.FixedHeight = _oldContent.Bounds.Height;
        }

        Children.Clear();
        if (newContent != null)
        {
            newContent.FixedHeight = null;
            if (_originalAlignments.TryGetValue(newContent, out var alignment))
            {
                newContent.VerticalAlignment = alignment;
                _originalAlignments.Remove(newContent);
            }
            AddChild(newContent);
        }

        // Only a switch away from existing content animates; the first page appears at once with
        // the fraction left at 1.
        if (_oldContent != null)
        {
            _contentTransitionFraction = 0;
            _contentAnimationStartTime = DateTime.Now;
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }
        NeedsLayout?.Invoke();
        MarkDirty();
    }

    public override bool UpdateAnimation(float deltaTime)
    {
        var result = base.UpdateAnimation(deltaTime);
        if (_contentTransitionFraction < 1)
        {
            // Progress comes from wall-clock time since the start, not from deltaTime, so uneven
            // ticks do not stretch the transition. Example: 0.15 s into a 0.3 s duration gives
            // rawT 0.5 before easing.
            double elapsedTime = (DateTime.Now - _contentAnimationStartTime).TotalSeconds;
            var duration = GetEffectiveDuration();
            float rawT = (float)Math.Clamp(elapsedTime / duration, 0, 1);
            _contentTransitionFraction = Helpers.ApplyEasing(rawT, GetEffectiveEasing());

            if (_contentTransitionFraction >= 1)
            {
                // Releasing the outgoing page is what allows queued warmups and builds to resume.
                // Its snapshot is released too, as the page may never be shown again.
                if (_oldContent != null && _contentCaches.Remove(_oldContent, out var oldCache)) oldCache.Dispose();
                _oldContent = null;
                NeedsLayout?.Invoke();
            }
            MarkDirty();
            result = true;
        }

        // Build the next deferred tab only once the transition has fully settled.
        if (_contentTransitionFraction >= 1 && _oldContent == null)
        {
            BuildNextDeferredContent();
        }

        // While work is queued the frame keeps requesting redraws and reports activity, so Draw
        // gets to warm pages and this method keeps being ticked.
        if (_warmupQueue.Count > 0 || _deferredBuildQueue.Count > 0)
        {
            NeedsRedraw?.Invoke();
            result = true;
        }

        return result;
    }

    public override void Measure(SizeF availableSize)
    {
        base.Measure(availableSize);

        if (_oldContent == null)
        {
            return;
        }

        // The outgoing page is measured in the padded space without shadow padding, and the
        // desired size grows to fit it, so the frame does not shrink under a page still sliding
        // out.
        var oldAvailableSize = new SizeF(
            availableSize.Width - Padding.Left - Padding.Right,
            availableSize.Height - Padding.Top - Padding.Bottom);
        _oldContent.Measure(oldAvailableSize);

        DesiredSize = new SizeF(
            Math.Max(DesiredSize.Width, Padding.Left + _oldContent.DesiredSize.Width + Padding.Right),
            Math.Max(DesiredSize.Height, Padding.Top + _oldContent.DesiredSize.Height + Padding.Bottom));
    }

    public override void Arrange(RectangleF finalRect)
    {
        base.Arrange(finalRect);

        if (_oldContent == null)
        {
            return;
        }

        // base.Arrange only sees Children, so the outgoing page is placed here at the padding
        // origin, with the full inner width and a height capped by the inner height.
        var oldHeight = Math.Min(_oldContent.DesiredSize.Height, Bounds.Height - Padding.Top - Padding.Bottom);
        _oldContent.Arrange(new RectangleF(
            Padding.Left,
            Padding.Top,
            Bounds.Width - Padding.Left - Padding.Right,
            oldHeight));
    }

    public override void Draw(SKCanvas canvas)
    {
        // Children are taken out around base.Draw so that pass runs with no children, then put
        // back; they are drawn below inside the clip.
        var renderableChildren = Children.ToList();
        Children.Clear();
        base.Draw(canvas);
        foreach (var child in renderableChildren)
        {
            Children.Add(child);
        }

        if (!Visible) return;

        var shadowPadding = GetShadowPadding();
        var width = Bounds.Width - shadowPadding.Left - shadowPadding.Right;
        var height = Bounds.Height - shadowPadding.Top - shadowPadding.Bottom;
        // The clip is the padded inner area after the shadow offset; its height, at least 1, caps
        // every snapshot.
        var clipBounds = new SKRect(
            Padding.Left,
            Padding.Top,
            width - Padding.Right,
            height - Padding.Bottom);
        var maxSnapshotHeight = Math.Max(1f, clipBounds.Height);

        canvas.Save();
        canvas.Translate(shadowPadding.Left, shadowPadding.Top);
        canvas.ClipRect(clipBounds);
        // Scrolling shifts content after the clip is set, so the clip stays fixed on screen.
        canvas.Translate(0, -VerticalScrollOffset);

        if (_oldContent != null && _contentTransitionFraction < 1)
        {
            DrawTransition(canvas, width, maxSnapshotHeight);
        }
        else
        {
            DrawCurrentContent(canvas);
        }

        // Warmup runs only when idle, after the visible content has been drawn this frame.
        if (_oldContent == null && _contentTransitionFraction >= 1)
        {
            WarmUpNextQueuedContent(canvas, maxSnapshotHeight);
        }

        canvas.Restore();
    }

    private void DrawTransition(SKCanvas canvas, float innerW, float maxSnapshotHeight)
    {
        float fadeOutProgress = (float)Math.Pow(_contentTransitionFraction, FadeOutExponent);
        float fadeOutOpacity = 1f - fadeOutProgress;
        float fadeOutBlur = MaxBlur * fadeOutProgress;

        float fadeInOpacity = (float)Math.Pow(_contentTransitionFraction, FadeInExponent);
        float fadeInBlur = MaxBlur * (1f - fadeInOpacity);

        canvas.Save();
        // Each page moves by its share of the inner width: at fraction 0.5 on a 400-wide frame,
        // the old page sits 200 to the left and the new page 200 to the right of their resting
        // place.
        canvas.Translate(-innerW * _contentTransitionFraction, 0);
        DrawTransitionContent(canvas, _oldContent, maxSnapshotHeight, fadeOutOpacity, fadeOutBlur);
        canvas.Restore();

        if (Children.Count == 0) return;

        canvas.Save();
        canvas.Translate(innerW * (1f - _contentTransitionFraction), 0);
        DrawTransitionContent(canvas, Children[0], maxSnapshotHeight, fadeInOpacity, fadeInBlur);
        canvas.Restore();
    }

    private void DrawCurrentContent(SKCanvas canvas)
    {
        foreach (var child in Children)
        {
            if (!child.Visible) continue;
            // The live page is drawn directly, so its snapshot would not change by itself; a dirty
            // descendant invalidates it here so a later transition does not use a stale bitmap.
            if (ControlBitmapCache.HasDirtyDescendant(child) && _contentCaches.TryGetValue(child, out var childCache))
            {
                childCache.Invalidate();
            }
            canvas.Save();
            canvas.Translate(child.Bounds.X, child.Bounds.Y);
            child.Draw(canvas);
            canvas.Restore();
        }
    }

    private void DrawTransitionContent(SKCanvas canvas, Control content,
        float maxSnapshotHeight, float opacity, float blur)
    {
        // Pages with no area are skipped and draw nothing during the transition.
        if (!TryGetSnapshotRegion(content, maxSnapshotHeight,
            out var logicalSize, out var destination))
        {
            return;
        }

        var cache = GetOrCreateContentCache(content);
        if (ControlBitmapCache.HasDirtyDescendant(content))
        {
            cache.Invalidate();
        }
        // content.Draw is passed as the renderer for the snapshot, which is drawn into destination
        // with the given opacity and blur.
        cache.Draw(canvas, logicalSize, content.Draw, destination,
            opacity, blur);
    }

    private void WarmUpNextQueuedContent(SKCanvas canvas, float maxSnapshotHeight)
    {
        // Entries parented elsewhere are discarded; the loop stops after the first page actually
        // warmed, so one page is snapshotted per frame.
        while (_warmupQueue.Count > 0)
        {
            var content = _warmupQueue.Dequeue();
            if (content.Parent != null && content.Parent != this)
            {
                // Tab was already rebuilt and added to the live UI; warming up
                // here would clobber the content currently showing.
                continue;
            }
            WarmUpContent(canvas, content, maxSnapshotHeight);
            break;
        }

        if (_warmupQueue.Count > 0)
        {
            RequestWarmupFrame();
        }
    }

    private void WarmUpContent(SKCanvas canvas, Control content,
        float maxSnapshotHeight)
    {
        // The current page already has layout from this frame's Arrange; any other page is laid
        // out off-screen first.
        if (Children.FirstOrDefault() != content)
        {
            ArrangeWarmupContent(content, maxSnapshotHeight);
        }

        if (!TryGetSnapshotRegion(content, maxSnapshotHeight,
            out var logicalSize, out var destination))
        {
            return;
        }

        float canvasScale = ControlBitmapCache.GetCanvasScale(canvas);
        var cache = GetOrCreateContentCache(content);
        if (ControlBitmapCache.HasDirtyDescendant(content))
        {
            cache.Invalidate();
        }
        // The bitmap is prepared at the canvas's scale with its recording context ahead of any
        // transition that needs it.
        cache.Prepare(logicalSize, canvasScale, content.Draw, canvas.Context);
    }

    private void ArrangeWarmupContent(Control content, float visibleHeight)
    {
        var shadowPadding = GetShadowPadding();
        float innerW = Math.Max(1, Bounds.Width - Padding.Left -
            Padding.Right - shadowPadding.Left - shadowPadding.Right);
        float innerH = Math.Max(1, visibleHeight);
        // Stretching pages get the visible height, others unbounded height. Example: with visible
        // height 400, a non-stretching page wanting 900 is arranged 900 tall, and the snapshot
        // region later keeps its top 400.
        float availableHeight = content.VerticalAlignment == VerticalAlignment.Stretch
            ? innerH
            : float.PositiveInfinity;

        content.Measure(new SizeF(innerW, availableHeight));
        content.Arrange(new RectangleF(0, 0, innerW, Math.Max(innerH,
            content.FixedHeight ?? content.DesiredSize.Height)));
    }

    private static bool TryGetSnapshotRegion(Control content,
        float maxSnapshotHeight, out SizeF logicalSize, out SKRect destination)
    {
        logicalSize = SizeF.Empty;
        destination = SKRect.Empty;
        // Zero or negative size yields no region and leaves both outputs empty.
        if (content.Bounds.Width <= 0 || content.Bounds.Height <= 0)
        {
            return false;
        }

        // Example: bounds (0, 0, 300, 900) with max height 400 give a logical size of 300 by 400
        // and destination (0, 0, 300, 400).
        logicalSize = new SizeF(content.Bounds.Width,
            Math.Min(content.Bounds.Height, maxSnapshotHeight));
        destination = new SKRect(content.Bounds.X, content.Bounds.Y,
            content.Bounds.X + logicalSize.Width,
            content.Bounds.Y + logicalSize.Height);
        return true;
    }

    private ControlBitmapCache GetOrCreateContentCache(Control content)
    {
        // One cache per control, made on first use; entries are removed only when that control was
        // the outgoing page, or on Dispose.
        if (_contentCaches.TryGetValue(content, out var cache))
        {
            return cache;
        }

        cache = new ControlBitmapCache();
        _contentCaches[content] = cache;
        return cache;
    }

    private void RequestWarmupFrame()
    {
        // Asks for another animation tick and another draw, so queued work carries on over later
        // frames.
        AnimationManager.Register(this);
        NeedsAnimation?.Invoke();
        NeedsRedraw?.Invoke();
        MarkDirty();
    }

    private void OnAnimationChanged(AnimationKey changedKey)
    {
        // When the style changes the animation for this frame's key and no override is set, a
        // running transition restarts its clock, so the fraction is recomputed from zero elapsed
        // time with the new timing.
        if (changedKey == AnimationKey)
        {
            // If overrides are not in effect
            if (!OverrideDuration.HasValue && !OverrideEasing.HasValue)
            {
                // And we're currently in a transition state
                if (_contentTransitionFraction < 1f)
                {
                    _contentAnimationStartTime = DateTime.Now;
                    MarkDirty();
                }
            }
        }
    }

    public override void Dispose()
    {
        // Every snapshot is disposed and both queues are cleared before the static handler is
        // removed and base disposal runs.
        foreach (var cache in _contentCaches.Values)
        {
            cache.Dispose();
        }
        _contentCaches.Clear();
        _warmupQueue.Clear();
        _deferredBuildQueue.Clear();
        StyleManager.AnimationChanged -= OnAnimationChanged;
        base.Dispose();
    }
}
