/*
 * Hosts keyed overlay controls on three layers over the whole panel area, each placed by
 * caller-supplied measure, arrange, visibility and hit-filter delegates. Measure decides
 * visibility and measures visible entries. Arrange first stacks toasts so their arrange delegates
 * read fresh bounds, then places every entry and dirties the union of its old and new visual
 * rectangles. Draw paints Content, then Chrome, then drop-zone hints, then toasts; hit testing
 * searches Chrome before Content and never Notification. A snapshot of Chrome bounds lets
 * ContainsInteractiveSurface also answer for the last presented frame.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using syrarix.UI.Core;
using SkiaSharp;

namespace syrarix.UI
{
    public sealed class HudOverlayPanel : Panel
    {
        /// <summary>
        /// Margin added on every side of a visual rectangle so antialiased edges fall inside dirty
        /// and cull regions; a 100x40 rect at (10,10) becomes 108x48 at (6,6).
        /// </summary>
        private const float AntialiasReach = 4f;
        /// <summary>
        /// Gap between the shadow-free edges of neighbouring toasts in the stack.
        /// </summary>
        private const float ToastSpacing = 5f;

        /// <summary>
        /// Kept in insertion order; within a layer later entries paint on top and are hit-tested
        /// first, and SetEntry updates an entry in place so it keeps its position.
        /// </summary>
        private readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Ordered by ShowToast calls; ArrangeToasts puts the last item at the bottom of the stack.
        /// </summary>
        private readonly List<ToastEntry> _toasts = new List<ToastEntry>();
        private readonly List<DockDropZoneHint> _dropZoneHints = new List<DockDropZoneHint>();

        /// <summary>
        /// Chrome entry rectangles from the last CapturePresentedInteractiveBounds; an entry's
        /// pairs are dropped whenever it is replaced or removed, so no pair refers to a gone entry.
        /// </summary>
        private readonly List<(Entry entry, RectangleF bounds)> _presentedInteractiveBounds =
            new List<(Entry entry, RectangleF bounds)>();

        public HudOverlayPanel()
        {
            BackgroundColor = SKColors.Transparent;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;
        }

        /// <summary>
        /// Inserts or replaces by ordinal key. A replaced control has its handlers detached and is
        /// removed from Children and unparented but not disposed, so the caller still owns it.
        /// </summary>
        public void SetEntry(
            string key,
            Control control,
            Func<SizeF, SizeF> measureAvailable,
            Func<SizeF, SizeF, RectangleF> arrange,
            Func<bool> isVisible = null,
            Func<PointF, bool> containsInteractivePoint = null,
            HudOverlayLayer layer = HudOverlayLayer.Content)
        {
            var existing = FindEntry(key);
            if (existing != null)
            {
                // The stored snapshot would test the new control and filter against the old
                // rectangle, so it is discarded.
                _presentedInteractiveBounds.RemoveAll(p => ReferenceEquals(p.entry, existing));
                if (!ReferenceEquals(existing.Control, control))
                {
                    existing.Control.PropagateAnimationHandlers(null, null);
                    existing.Control.PropagateDirtyRegionHandler(null);
                    existing.Control.PropagateNeedsLayout(null);
                    Children.Remove(existing.Control);
                    existing.Control.SetParent(null);
                }
                existing.Control = control;
                existing.MeasureAvailable = measureAvailable;
                existing.Arrange = arrange;
                existing.IsVisible = isVisible;
                existing.ContainsInteractivePoint = containsInteractivePoint;
                existing.Layer = layer;
                // When the same control is passed again it is already a child, and this check
                // avoids adding it twice.
                if (!Children.Contains(control))
                    AddChild(control);
                NeedsLayout?.Invoke();
                // Repaints where the entry was; its new position is dirtied by the next Arrange,
                // which compares against LastVisualBounds.
                MarkDirty(existing.LastVisualBounds);
                return;
            }
            var entry = new Entry(
                key,
                control,
                measureAvailable,
                arrange,
                isVisible,
                containsInteractivePoint,
                layer);
            _entries.Add(entry);
            AddChild(control);
            NeedsLayout?.Invoke();
            MarkDirty();
        }

        public void RemoveEntry(string key)
        {
            RemoveEntryCore(key, dispose: true);
        }

        /// <summary>
        /// Returns false for an empty id, a null toast or a disposed panel. Reusing an id replaces
        /// the old toast at once, without a slide-out. The measure delegate offers unbounded space
        /// so the toast takes its own size, and the arrange delegate returns the Bounds that
        /// ArrangeToasts wrote.
        /// </summary>
        public bool ShowToast(Guid id, ToastNotification toast)
        {
            if (id == Guid.Empty || toast == null || IsDisposed)
                return false;
            var existing = _toasts.Find(d => d.Id == id);
            if (existing != null)
                RemoveToast(existing);
            var entry = new ToastEntry(id, toast);
            _toasts.Add(entry);
            SetEntry(
                entry.Key,
                toast,
                _ => new SizeF(float.PositiveInfinity, float.PositiveInfinity),
                (_, _) => entry.Bounds,
                containsInteractivePoint: _ => false,
                layer: HudOverlayLayer.Notification);
            // Started only after registration, so the toast is already a child when animation
            // begins.
            toast.StartSlideIn();
            return true;
        }

        /// <summary>
        /// Returns false only for an unknown id. IsClosing stops repeated calls from starting a
        /// second slide-out. If the id is replaced before the slide ends, the callback holds the
        /// old ToastEntry, which is no longer in _toasts, so the new toast stays.
        /// </summary>
        public bool HideToast(Guid id, bool animate)
        {
            var entry = _toasts.Find(toast => toast.Id == id);
            if (entry == null)
                return false;
            if (!animate)
            {
                RemoveToast(entry);
                return true;
            }
            if (!entry.IsClosing)
            {
                entry.IsClosing = true;
                entry.Content.StartSlideOut(() => RemoveToast(entry));
            }
            return true;
        }

        /// <summary>
        /// The Remove result makes this idempotent, so a late slide-out callback after an immediate
        /// hide does nothing; RemoveEntry also disposes the toast control.
        /// </summary>
        private void RemoveToast(ToastEntry entry)
        {
            if (_toasts.Remove(entry))
                RemoveEntry(entry.Key);
        }

        /// <summary>
        /// Walks from newest to oldest and reads DesiredSize, so Measure must have run. Example:
        /// viewport height 600, toast height 80, shadow bottom 8, shadow top 4 gives bottom 592 and
        /// top 592-72=520; the next bottom is 520+4-5=519, so the visible bodies are 5 apart. Left
        /// and top are clamped at 0.
        /// </summary>
        private void ArrangeToasts(SizeF viewport)
        {
            float? nextBottom = null;
            for (int i = _toasts.Count - 1; i >= 0; i--)
            {
                var toast = _toasts[i];
                var size = toast.Content.DesiredSize;
                var shadow = toast.Content.GetShadowPadding();
                float bottom = nextBottom ?? viewport.Height - shadow.Bottom;
                toast.Bounds = new RectangleF(
                    MathF.Max(0f, viewport.Width - size.Width),
                    MathF.Max(0f, bottom - (size.Height - shadow.Bottom)),
                    size.Width,
                    size.Height);
                nextBottom = toast.Bounds.Top + shadow.Top - ToastSpacing;
            }
        }

        /// <summary>
        /// Empties the toast list before the base disposal runs.
        /// </summary>
        public override void Dispose()
        {
            _toasts.Clear();
            base.Dispose();
        }

        /// <summary>
        /// Detaches the control and invalidates, but leaves it alive for the caller to reuse.
        /// </summary>
        public void RemoveEntryWithoutDispose(string key)
        {
            RemoveEntryCore(key, dispose: false);
        }

        /// <summary>
        /// Neither dirties nor requests layout, so the last drawn pixels stay on screen until
        /// something else invalidates that area.
        /// </summary>
        public void DetachEntryPreservingPresentedFrame(string key)
        {
            RemoveEntryCore(key, dispose: false, invalidate: false);
        }

        /// <summary>
        /// Unknown keys are ignored. The old rectangle is dirtied before the control is detached.
        /// Only the non-invalidating path clears the handler propagation, because the invalidating
        /// paths return right after requesting layout.
        /// </summary>
        private void RemoveEntryCore(string key, bool dispose, bool invalidate = true)
        {
            var entry = FindEntry(key);
            if (entry == null)
                return;
            _entries.Remove(entry);
            _presentedInteractiveBounds.RemoveAll(p => ReferenceEquals(p.entry, entry));
            if (invalidate)
                MarkDirty(entry.LastVisualBounds);
            var control = entry.Control;
            if (dispose && !control.IsDisposed)
                control.Dispose();
            if (Children.Contains(control))
                Children.Remove(control);
            if (control.Parent != null)
                control.SetParent(null);
            if (invalidate)
            {
                NeedsLayout?.Invoke();
                return;
            }
            control.PropagateAnimationHandlers(null, null);
            control.PropagateDirtyRegionHandler(null);
            control.PropagateNeedsLayout(null);
        }

        /// <summary>
        /// Layout is requested even when the key is unknown; only the repaint of old bounds depends
        /// on finding the entry.
        /// </summary>
        public void RequestEntryLayout(string key)
        {
            var entry = FindEntry(key);
            if (entry != null)
                MarkDirty(entry.LastVisualBounds);
            NeedsLayout?.Invoke();
        }

        /// <summary>
        /// Dirties every entry's last visual rectangle, hidden entries included, whose rectangle is
        /// empty.
        /// </summary>
        public void RequestOverlayLayout()
        {
            foreach (var entry in _entries)
                MarkDirty(entry.LastVisualBounds);
            NeedsLayout?.Invoke();
        }

        /// <summary>
        /// Reports the control's arranged Bounds, without the antialias margin or host overflow.
        /// </summary>
        public bool TryGetEntryBounds(string key, out RectangleF bounds)
        {
            var entry = FindEntry(key);
            if (entry == null)
            {
                bounds = default;
                return false;
            }
            bounds = entry.Control.Bounds;
            return true;
        }

        /// <summary>
        /// The point is in panel coordinates. A live hit is tried first, then the snapshot, so a
        /// place where Chrome was last presented stays interactive even after layout has moved the
        /// control.
        /// </summary>
        public bool ContainsInteractiveSurface(PointF point)
        {
            if (!Visible ||
                point.X < 0f || point.Y < 0f ||
                point.X >= Bounds.Width || point.Y >= Bounds.Height)
            {
                return false;
            }

            if (HitTest(point) != null)
                return true;

            for (int i = 0; i < _presentedInteractiveBounds.Count; i++)
            {
                var presented = _presentedInteractiveBounds[i];
                if (HitTestEntry(presented.entry, presented.bounds, point) != null)
                    return true;
            }
            return false;
        }

        public void ClearPresentedInteractiveBounds()
        {
            _presentedInteractiveBounds.Clear();
        }

        /// <summary>
        /// Returns null rather than a list as soon as a visible DockablePanel is animating its
        /// layout. Entries not yet arranged fall back to their inflated Bounds, and rectangles
        /// under 1x1 are skipped.
        /// </summary>
        public IReadOnlyList<RectangleF> GetVisualRegions()
        {
            var regions = new List<RectangleF>(_entries.Count + _dropZoneHints.Count);
            foreach (var entry in _entries)
            {
                if (!entry.Control.Visible)
                    continue;
                if (entry.Control is DockablePanel panel && panel.IsLayoutAnimating)
                    return null;
                var rect = entry.LastVisualBounds.IsEmpty
                    ? InflateForAntialias(entry.Control.Bounds)
                    : entry.LastVisualBounds;
                if (rect.Width >= 1f && rect.Height >= 1f)
                    regions.Add(rect);
            }
            for (int i = 0; i < _dropZoneHints.Count; i++)
                regions.Add(_dropZoneHints[i].Bounds);
            return regions;
        }

        /// <summary>
        /// Records only Chrome entries that are visible, not disposed and at least 1x1.
        /// </summary>
        public void CapturePresentedInteractiveBounds()
        {
            _presentedInteractiveBounds.Clear();
            foreach (var entry in _entries)
            {
                if (entry.Layer != HudOverlayLayer.Chrome ||
                    !entry.Control.Visible || entry.Control.IsDisposed)
                {
                    continue;
                }
                var bounds = entry.Control.Bounds;
                if (bounds.Width >= 1f && bounds.Height >= 1f)
                    _presentedInteractiveBounds.Add((entry, bounds));
            }
        }

        public bool WindowingDropZoneHintsVisible => _dropZoneHints.Count > 0;

        public IReadOnlyList<DockDropZoneHint> WindowingDropZoneHints => _dropZoneHints;

        /// <summary>
        /// A null list only clears the hints; hints smaller than 1x1 are dropped while copying.
        /// </summary>
        public void SetWindowingDropZoneHints(IReadOnlyList<DockDropZoneHint> hints)
        {
            _dropZoneHints.Clear();
            if (hints != null)
            {
                for (int i = 0; i < hints.Count; i++)
                {
                    if (hints[i].Bounds.Width >= 1f && hints[i].Bounds.Height >= 1f)
                        _dropZoneHints.Add(hints[i]);
                }
            }
            MarkDirty();
            NeedsRedraw?.Invoke();
        }

        /// <summary>
        /// Returns early when there are no hints, so no redraw is requested.
        /// </summary>
        public void ClearWindowingDropZoneHints()
        {
            if (_dropZoneHints.Count == 0)
                return;
            _dropZoneHints.Clear();
            MarkDirty();
            NeedsRedraw?.Invoke();
        }

        /// <summary>
        /// An available size that is infinite, NaN, zero or negative falls back to FixedWidth or
        /// FixedHeight, or else 1; an unbounded width with no FixedWidth gives 1. A null visibility
        /// delegate means visible, and hidden entries are not measured.
        /// </summary>
        public override void Measure(SizeF availableSize)
        {
            DesiredSize = new SizeF(
                IsFinite(availableSize.Width) ? availableSize.Width : (FixedWidth ?? 1f),
                IsFinite(availableSize.Height) ? availableSize.Height : (FixedHeight ?? 1f));
            foreach (var entry in _entries)
            {
                bool visible = entry.IsVisible?.Invoke() ?? true;
                entry.Control.Visible = visible;
                if (visible)
                    entry.Control.Measure(entry.MeasureAvailable(DesiredSize));
            }
        }

        /// <summary>
        /// Each hidden entry has its LastVisualBounds reset to empty, so a later reappearance does
        /// not union a stale rectangle. Example: a 10x10 control moving from (0,0) to (20,0) has
        /// inflated rectangles (-4,-4,18,18) and (16,-4,18,18), and the dirtied union is
        /// (-4,-4,38,18).
        /// </summary>
        public override void Arrange(RectangleF finalRect)
        {
            Bounds = finalRect;
            var viewport = finalRect.Size;
            ArrangeToasts(viewport);
            foreach (var entry in _entries)
            {
                bool visible = entry.IsVisible?.Invoke() ?? true;
                entry.Control.Visible = visible;
                var previous = entry.LastVisualBounds;
                if (!visible)
                {
                    entry.LastVisualBounds = RectangleF.Empty;
                    MarkDirty(previous);
                    continue;
                }
                var arranged = entry.Arrange(viewport, entry.Control.DesiredSize);
                entry.Control.Arrange(arranged);
                var current = InflateForAntialias(ExpandForHostOverflow(entry.Control, arranged));
                entry.LastVisualBounds = current;
                if (!previous.Equals(current))
                    MarkDirty(Union(previous, current));
            }
        }

        /// <summary>
        /// The clip is used for culling only when all four edges are finite and it is non-empty;
        /// otherwise every visible entry is drawn. The call order sets paint order.
        /// </summary>
        public override void Draw(SKCanvas canvas)
        {
            if (!Visible)
                return;
            var clip = canvas.LocalClipBounds;
            bool hasFiniteClip = IsFiniteCoordinate(clip.Left)
                && IsFiniteCoordinate(clip.Top)
                && IsFiniteCoordinate(clip.Right)
                && IsFiniteCoordinate(clip.Bottom)
                && !clip.IsEmpty;
            DrawLayer(canvas, clip, hasFiniteClip, HudOverlayLayer.Content);
            DrawLayer(canvas, clip, hasFiniteClip, HudOverlayLayer.Chrome);
            if (_dropZoneHints.Count > 0)
                DockDropZoneOverlay.Draw(canvas, _dropZoneHints);
            if (_toasts.Count > 0)
                DrawLayer(canvas, clip, hasFiniteClip, HudOverlayLayer.Notification);
            IsDirty = false;
        }

        /// <summary>
        /// Culls by the visual rectangle, then translates so each control draws in its own
        /// coordinates. Toasts are also clipped to their arranged size, so content outside that
        /// rectangle is cut off.
        /// </summary>
        private void DrawLayer(SKCanvas canvas, SKRect clip, bool hasFiniteClip, HudOverlayLayer layer)
        {
            foreach (var entry in _entries)
            {
                if (entry.Layer != layer || !entry.Control.Visible)
                    continue;
                var rect = entry.LastVisualBounds.IsEmpty
                    ? InflateForAntialias(entry.Control.Bounds)
                    : entry.LastVisualBounds;
                if (hasFiniteClip && !Intersects(clip, rect))
                    continue;
                canvas.Save();
                canvas.Translate(entry.Control.Bounds.X, entry.Control.Bounds.Y);
                if (layer == HudOverlayLayer.Notification)
                    canvas.ClipRect(new SKRect(0f, 0f, entry.Control.Bounds.Width, entry.Control.Bounds.Height));
                entry.Control.Draw(canvas);
                canvas.Restore();
            }
        }

        /// <summary>
        /// Returns null outside the panel; Chrome wins over Content, and Notification entries never
        /// receive hits here.
        /// </summary>
        protected override Control HitTest(PointF localPoint)
        {
            if (!Visible ||
                localPoint.X < 0f || localPoint.Y < 0f ||
                localPoint.X >= Bounds.Width || localPoint.Y >= Bounds.Height)
            {
                return null;
            }
            return HitTestLayer(HudOverlayLayer.Chrome, localPoint)
                ?? HitTestLayer(HudOverlayLayer.Content, localPoint);
        }

        /// <summary>
        /// Iterates newest first so the topmost entry wins, and skips a result equal to the panel
        /// itself so the search falls through to entries beneath.
        /// </summary>
        private Control HitTestLayer(HudOverlayLayer layer, PointF localPoint)
        {
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                var entry = _entries[i];
                if (entry.Layer != layer || !entry.Control.Visible)
                    continue;
                var hit = HitTestEntry(entry, entry.Control.Bounds, localPoint);
                if (hit != null && !ReferenceEquals(hit, this))
                    return hit;
            }
            return null;
        }

        /// <summary>
        /// The bounds parameter lets the snapshot rectangle stand in for the control's current
        /// Bounds.
        /// </summary>
        private static Control HitTestEntry(Entry entry, RectangleF bounds, PointF point)
        {
            // Dispatch data must not survive disposal even before the
            // owner has finished removing the entry from its list.
            if (!entry.Control.Visible || entry.Control.IsDisposed ||
                !bounds.Contains(point))
            {
                return null;
            }
            // Converts to entry-local coordinates before both the filter delegate and the deep hit
            // test.
            var localPoint = new PointF(point.X - bounds.X, point.Y - bounds.Y);
            if (entry.ContainsInteractivePoint != null &&
                !entry.ContainsInteractivePoint(localPoint))
            {
                return null;
            }
            return entry.Control.HitTestDeep(localPoint);
        }

        /// <summary>
        /// Linear search with case-sensitive ordinal matching; a null key matches an entry stored
        /// with a null key.
        /// </summary>
        private Entry FindEntry(string key)
        {
            foreach (var entry in _entries)
            {
                if (string.Equals(entry.Key, key, StringComparison.Ordinal))
                    return entry;
            }
            return null;
        }

        /// <summary>
        /// Area bounds are relative to the host, so each is offset by the host origin. Example:
        /// host at (100,50) with an animating area at (-20,0,40,30) adds (80,50,40,30), widening
        /// the result leftward.
        /// </summary>
        private static RectangleF ExpandForHostOverflow(Control control, RectangleF hostRect)
        {
            if (!(control is DockHostPanel host))
                return hostRect;
            var result = hostRect;
            foreach (var area in host.EnumerateAreas())
            {
                if (!area.IsLayoutAnimating)
                    continue;
                var bounds = area.Bounds;
                if (bounds.Width < 1f || bounds.Height < 1f)
                    continue;
                result = Union(
                    result,
                    new RectangleF(
                        hostRect.X + bounds.X,
                        hostRect.Y + bounds.Y,
                        bounds.Width,
                        bounds.Height));
            }
            return result;
        }

        /// <summary>
        /// Treats an empty rectangle as the identity; RectangleF.Union with an empty rect at the
        /// origin would otherwise stretch the result to (0,0).
        /// </summary>
        private static RectangleF Union(RectangleF a, RectangleF b)
        {
            if (a.IsEmpty)
                return b;
            if (b.IsEmpty)
                return a;
            return RectangleF.Union(a, b);
        }

        /// <summary>
        /// Empty stays empty, so hidden or unarranged entries do not turn into 8x8 rectangles at
        /// the origin.
        /// </summary>
        private static RectangleF InflateForAntialias(RectangleF rect)
        {
            if (rect.IsEmpty)
                return rect;
            rect.Inflate(AntialiasReach, AntialiasReach);
            return rect;
        }

        /// <summary>
        /// Uses strict comparisons, so rectangles that only share an edge do not intersect.
        /// </summary>
        private static bool Intersects(SKRect a, RectangleF b)
        {
            return a.Left < b.Right && a.Right > b.Left &&
                   a.Top < b.Bottom && a.Bottom > b.Top;
        }

        private static bool IsFiniteCoordinate(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Unlike IsFiniteCoordinate, this also rejects zero and negative values, which is why a
        /// zero available size takes the fallback.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f;
        }

        /// <summary>
        /// Bounds are written by ArrangeToasts and read by the arrange delegate registered in
        /// ShowToast.
        /// </summary>
        private sealed class ToastEntry
        {
            public ToastEntry(Guid id, ToastNotification content)
            {
                Id = id;
                Content = content;
            }

            public Guid Id { get; }
            public string Key => "toast:" + Id;
            public ToastNotification Content { get; }
            public RectangleF Bounds { get; set; }
            public bool IsClosing { get; set; }
        }

        /// <summary>
        /// The key is fixed, while the other members are settable so SetEntry can update an entry
        /// in place.
        /// </summary>
        private sealed class Entry
        {
            public Entry(
                string key,
                Control control,
                Func<SizeF, SizeF> measureAvailable,
                Func<SizeF, SizeF, RectangleF> arrange,
                Func<bool> isVisible,
                Func<PointF, bool> containsInteractivePoint,
                HudOverlayLayer layer)
            {
                Key = key;
                Control = control;
                MeasureAvailable = measureAvailable;
                Arrange = arrange;
                IsVisible = isVisible;
                ContainsInteractivePoint = containsInteractivePoint;
                Layer = layer;
            }

            public string Key { get; }
            public Control Control { get; set; }
            public Func<SizeF, SizeF> MeasureAvailable { get; set; }
            public Func<SizeF, SizeF, RectangleF> Arrange { get; set; }
            public Func<bool> IsVisible { get; set; }
            public Func<PointF, bool> ContainsInteractivePoint { get; set; }
            public HudOverlayLayer Layer { get; set; }
            /// <summary>
            /// Inflated rectangle covering the last frame's pixels; it stays empty until the first
            /// visible Arrange and is reset when the entry is hidden.
            /// </summary>
            public RectangleF LastVisualBounds { get; set; }
        }
    }
}
