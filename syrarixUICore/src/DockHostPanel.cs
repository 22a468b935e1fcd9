/*
 * Lays out an ordered row or column of docked areas inside one host, with a fixed gap and a resize
 * handle between each neighbouring pair. Membership changes (SetSingle, InsertArea, ExtractArea)
 * reset the per-area fractions to equal shares and rebuild the handles. Dragging a handle moves
 * share between its two neighbours only. An insert preview reserves an empty slot. Movement is
 * animated by snapshotting current bounds into _animatedRects and easing them each frame toward
 * the _targetRects that LayoutAreas records. A drop animation from a global rect waits until
 * Arrange supplies real Bounds. Every mutation raises Changed, requests layout and marks the host
 * dirty.
 */
using SkiaSharp;
using System.Drawing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace syrarix.UI.Core;

/// <summary>
/// Linear docking group on one workspace edge: one area or an N-way equal split of
/// areas along the edge axis with draggable resize handles.
/// Host thickness is owned by this panel; each child receives the same thickness.
/// </summary>
public sealed class DockHostPanel : Panel
{
    /// <summary>
    /// GetFraction floors each share at this value, and handle drags clamp both neighbours to it.
    /// </summary>
    public const float MinPaneFraction = 0.12f;
    public const float InterPaneGap = 6f;
    /// <summary>
    /// Handles are 16 units thick and centred on the 6-unit gap, so each one reaches 5 units into
    /// the panes on both sides.
    /// </summary>
    public const float ResizeHitThickness = 16f;

    /// <summary>
    /// Each 60 Hz-equivalent step closes 25% of the remaining distance to the target. The Thickness
    /// setter also uses this value as its minimum change.
    /// </summary>
    private const float ConvergenceSpeed = 0.25f;
    /// <summary>
    /// Compared against RectDistance, the summed absolute difference of X, Y, Width and Height.
    /// </summary>
    private const float SnapThreshold = 0.5f;

    /// <summary>
    /// _areas and _fractions stay parallel by index. _handles holds one handle per boundary between
    /// neighbouring areas.
    /// </summary>
    private readonly List<DockablePanel> _areas = new();
    private readonly List<float> _fractions = new();
    private readonly List<ResizeHandleControl> _handles = new();
    /// <summary>
    /// Target rects are rebuilt on every LayoutAreas pass. Animated rects hold the in-flight
    /// positions that Arrange uses while the host converges.
    /// </summary>
    private readonly Dictionary<DockablePanel, RectangleF> _targetRects = new();
    private readonly Dictionary<DockablePanel, RectangleF> _animatedRects = new();

    private float _thickness = 280f;
    /// <summary>
    /// When set, LayoutAreas leaves an empty, equally sized slot at this index and places no
    /// handles.
    /// </summary>
    private int? _previewInsertIndex;
    private SplitOrientation _stackOrientation;
    private bool _converging;
    /// <summary>
    /// Holds a drop origin in global coordinates until Arrange gives the host real Bounds to
    /// convert it against.
    /// </summary>
    private DockablePanel? _pendingDropArea;
    private RectangleF _pendingDropFromGlobal;

    public string HostId { get; }

    /// <summary>Workspace face this host serves.</summary>
    public PlaceholderDock Edge { get; set; }

    /// <summary>Stack slot for left/right hosts (1 or 2); ignored for top/bottom.</summary>
    public int StackOrder { get; set; }

    /// <summary>Host thickness along the dock axis. Owns child thickness.</summary>
    public float Thickness
    {
        get => _thickness;
        set
        {
            // Floors at 100. A change under 0.25 is dropped without raising Changed, so 280 →
            // 280.1 has no effect. The setter does not push the value to areas; that happens in
            // SyncAreaDockThicknessFromHost or when an area is added.
            float next = Math.Max(100f, value);
            if (Math.Abs(_thickness - next) < ConvergenceSpeed)
                return;
            _thickness = next;
            Changed?.Invoke();
        }
    }

    public bool HasSplit => _areas.Count > 1;

    public DockablePanel? SingleArea =>
        _areas.Count == 1 ? _areas[0] : null;

    public SplitOrientation StackOrientation => _stackOrientation;

    public int AreaCount => _areas.Count;

    public int? PreviewInsertIndex => _previewInsertIndex;

    /// <summary>
    /// Yields from the live list, so inserting or extracting while enumerating makes the List
    /// enumerator throw.
    /// </summary>
    public IEnumerable<DockablePanel> EnumerateAreas()
    {
        foreach (var area in _areas)
            yield return area;
    }

    public event Action? Changed;

    public DockHostPanel(string hostId)
    {
        // Stretches to fill the space its parent gives it, with a transparent background that does
        // not take part in hit testing.
        HostId = hostId ?? throw new ArgumentNullException(nameof(hostId));
        BackgroundColor = SKColors.Transparent;
        HitTestBackground = false;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
    }

    /// <summary>Replaces all membership with one area (share gesture).</summary>
    public void SetSingle(DockablePanel area, RectangleF? animateFromGlobal = null)
    {
        // Existing areas are detached but not disposed. Only the incoming area remains, with
        // fraction 1 and no handles.
        _previewInsertIndex = null;
        DetachAllKeepAreas();
        AddAreaInternal(area ?? throw new ArgumentNullException(nameof(area)), 0);
        RebalanceEqualFractions();
        RebuildHandles();
        // The host adopts the incoming area's own layout thickness, floored at 100.
        Thickness = Math.Max(100f, area.GetLayoutThickness());
        SeedDropAnimation(area, animateFromGlobal);
        Changed?.Invoke();
        NeedsLayout?.Invoke();
        MarkDirty();
    }

    /// <summary>
    /// Inserts an incoming area at <paramref name="insertIndex"/> along
    /// <paramref name="orientation"/>. Existing panes automatically split remaining space equally.
    /// </summary>
    public void InsertArea(
        DockablePanel incoming,
        int insertIndex,
        SplitOrientation orientation,
        RectangleF? animateFromGlobal = null)
    {
        if (incoming == null)
            throw new ArgumentNullException(nameof(incoming));

        // Current layout snapshot is the animation start for all existing panes.
        foreach (var area in _areas)
        {
            // Snapshots are taken only for areas without one, so a pane still animating continues
            // from where it is. Areas never arranged, with bounds of one unit or less, get no
            // snapshot.
            if (!_animatedRects.ContainsKey(area) && area.Bounds.Width > 1f && area.Bounds.Height > 1f)
                _animatedRects[area] = area.Bounds;
        }

        _previewInsertIndex = null;
        _stackOrientation = orientation;
        // An out-of-range index is clamped: with 2 areas, an index of 7 appends at 2 and -1
        // inserts at 0.
        insertIndex = Math.Clamp(insertIndex, 0, _areas.Count);
        AddAreaInternal(incoming, insertIndex);
        RebalanceEqualFractions();
        RebuildHandles();
        SeedDropAnimation(incoming, animateFromGlobal);
        // Host convergence starts only if some pane has a start rect to animate from.
        if (_animatedRects.Count > 0 && !_converging)
        {
            _converging = true;
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }
        Changed?.Invoke();
        NeedsLayout?.Invoke();
        MarkDirty();
    }

    /// <summary>
    /// Merges an incoming area across a target face by inserting it into this host.
    /// </summary>
    public void MergeAreaAt(
        DockablePanel incoming,
        int insertIndex,
        SplitOrientation orientation,
        RectangleF? animateFromGlobal = null)
    {
        InsertArea(incoming, insertIndex, orientation, animateFromGlobal);
    }

    /// <summary>
    /// Shows a target insertion gap while other areas animate smaller to make room.
    /// Pass null to converge back to the current splitter fractions.
    /// </summary>
    public void SetInsertPreview(int? insertIndex, SplitOrientation orientation)
    {
        // Clamping first means equivalent out-of-range requests compare equal to the current
        // preview and return early.
        if (insertIndex.HasValue)
            insertIndex = Math.Clamp(insertIndex.Value, 0, _areas.Count);

        if (insertIndex == _previewInsertIndex &&
            (!insertIndex.HasValue || orientation == _stackOrientation))
            return;

        // Orientation is adopted only while a preview index is given. Clearing the preview keeps
        // the last orientation.
        if (insertIndex.HasValue)
        {
            _stackOrientation = orientation;
        }

        foreach (var area in _areas)
        {
            if (!_animatedRects.ContainsKey(area) && area.Bounds.Width > 1f && area.Bounds.Height > 1f)
                _animatedRects[area] = area.Bounds;
        }

        _previewInsertIndex = insertIndex;
        // While a preview index is set, StepConvergence never clears _converging, so the host
        // stays registered for animation until the preview is removed.
        _converging = insertIndex.HasValue || _animatedRects.Count > 0;
        if (_converging)
        {
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }

        Changed?.Invoke();
        NeedsLayout?.Invoke();
        MarkDirty();
    }

    public void ClearInsertPreview(bool animate = true)
    {
        // Does nothing when there is no preview and no animation running.
        if (!_previewInsertIndex.HasValue && !_converging)
            return;

        // Without animation, all preview and easing state is dropped at once, and the next layout
        // snaps straight to the fraction-based cells.
        if (!animate)
        {
            _previewInsertIndex = null;
            _animatedRects.Clear();
            _targetRects.Clear();
            _converging = false;
            NeedsLayout?.Invoke();
            MarkDirty();
            return;
        }

        // With animation, panes ease back from their current rects to the fraction layout.
        SetInsertPreview(null, _stackOrientation);
    }

    /// <summary>
    /// Removes one area, redistributes remaining panes, and returns remaining count.
    /// Caller owns host teardown when count reaches zero.
    /// </summary>
    public int ExtractArea(DockablePanel area)
    {
        if (area == null)
            return _areas.Count;

        // The preview is cleared first so the survivors' new cells come from fractions, not from
        // preview slots.
        ClearInsertPreview(animate: false);

        int index = _areas.IndexOf(area);
        if (index < 0)
            return _areas.Count;

        // Capture pre-change cell rects as the animation start for survivors.
        var preChange = new Dictionary<DockablePanel, RectangleF>();
        // Only the survivors' rects are captured. The removed area's cell is spread over the
        // others by the equal rebalance below.
        foreach (var area2 in _areas)
        {
            if (!ReferenceEquals(area2, area) &&
                area2.Bounds.Width > 1f && area2.Bounds.Height > 1f)
            {
                preChange[area2] = area2.Bounds;
            }
        }

        _areas.RemoveAt(index);
        if (index < _fractions.Count)
            _fractions.RemoveAt(index);
        Children.Remove(area);
        area.SetParent(null);

        // With no areas left, handles and animation state are cleared and the area is not
        // disposed; the caller decides what happens to the empty host.
        if (_areas.Count == 0)
        {
            RebuildHandles();
            _animatedRects.Clear();
            return 0;
        }

        RebalanceEqualFractions();
        RebuildHandles();
        SyncAreaDockThicknessFromHost();

        // Start survivors from their pre-change cell rects so they
        // transition smoothly to their new cells.
        foreach (var kvp in preChange)
        {
            // Survivors animate through their own layout transition, not the host's convergence,
            // which LayoutAreas gives priority when both apply.
            if (_areas.Contains(kvp.Key))
                kvp.Key.StartLayoutTransitionFrom(kvp.Value);
        }

        Changed?.Invoke();
        NeedsLayout?.Invoke();
        MarkDirty();
        return _areas.Count;
    }

    /// <summary>Computes insert index for a global drop point along this host axis.</summary>
    public int ComputeInsertIndex(PointF globalCenter)
    {
        // With no usable bounds, the index means append.
        if (Bounds.Width < 1f || Bounds.Height < 1f)
            return _areas.Count;

        float localX = globalCenter.X - Bounds.X;
        float localY = globalCenter.Y - Bounds.Y;

        // t is the drop point's position along the stack axis. Splitting it into areas + 1 equal
        // bands picks the slot. Example: 2 columns across width 300 with local x = 150 gives t =
        // 0.5 and floor(0.5 * 3) = 1, between the two panes.
        float t = _stackOrientation == SplitOrientation.Rows
            ? localY / Math.Max(1f, Bounds.Height)
            : localX / Math.Max(1f, Bounds.Width);

        // The 0.999 cap makes the far edge map to the last slot, not one past it.
        t = Math.Clamp(t, 0f, 0.999f);
        int total = _areas.Count + 1;
        int index = (int)Math.Floor(t * total);
        return Math.Clamp(index, 0, _areas.Count);
    }

    /// <summary>
    /// Target slice size for an incoming preview if inserted now,
    /// after the gaps between panes are taken off.
    /// </summary>
    public SizeF GetInsertSliceSize()
    {
        // Matches the preview slot size LayoutAreas uses. Example: rows, height 600, 2 areas gives
        // 3 slots and 2 gaps of 6, so (600 - 12) / 3 = 196 high.
        int total = _areas.Count + 1;
        float gapSpace = Math.Max(0, total - 1) * InterPaneGap;

        if (_stackOrientation == SplitOrientation.Rows)
        {
            float usableHeight = Math.Max(1f, Bounds.Height - gapSpace);
            return new SizeF(
                Math.Max(1f, Bounds.Width),
                usableHeight / total);
        }

        float usableWidth = Math.Max(1f, Bounds.Width - gapSpace);
        return new SizeF(usableWidth / total, Math.Max(1f, Bounds.Height));
    }

    public override void Measure(SizeF availableSize)
    {
        // The host takes all the space offered, and every area is measured against the full size,
        // not its own slice.
        DesiredSize = availableSize;
        foreach (var area in _areas)
            area.Measure(availableSize);
    }

    public override void Arrange(RectangleF finalRect)
    {
        // Bounds must be set before resolving the pending drop, because ToLocalRect subtracts
        // Bounds.X and Bounds.Y.
        Bounds = finalRect;

        // Consume any queued drop animation once Bounds is non-zero.
        ResolvePendingDropAnimation();

        LayoutAreas(finalRect, applyAnimation: true);
    }

    public override bool UpdateAnimation(float deltaTime)
    {
        // Children advance first. The host stays busy while it converges or while any child
        // reports work left.
        bool childBusy = base.UpdateAnimation(deltaTime);

        if (!_converging)
            return childBusy;

        StepConvergence(deltaTime);
        return _converging || childBusy;
    }

    public override void Draw(SKCanvas canvas)
    {
        if (!Visible)
            return;

        foreach (var child in Children)
        {
            if (!child.Visible)
                continue;

            canvas.Save();
            // Child bounds are local to the host, since LayoutAreas builds them from a zero
            // origin, so each child is drawn after moving the canvas to its own origin.
            canvas.Translate(child.Bounds.X, child.Bounds.Y);
            child.Draw(canvas);
            canvas.Restore();
        }

        IsDirty = false;
    }

    private void LayoutAreas(RectangleF finalRect, bool applyAnimation)
    {
        // Only the size of finalRect is used, and every cell is placed relative to the host.
        float width = finalRect.Width;
        float height = finalRect.Height;
        bool rows = _stackOrientation == SplitOrientation.Rows;
        int? preview = _previewInsertIndex;
        int slotCount = _areas.Count + (preview.HasValue ? 1 : 0);
        if (slotCount == 0)
            return;

        int gaps = Math.Max(0, slotCount - 1);
        // Gaps come off the axis first. Example: 2 columns in width 400 gives 394; at fractions
        // 0.5 each pane is 197 wide, with the second starting at 203. Adding a preview slot makes
        // 3 slots of (400 - 12) / 3 ≈ 129.3.
        float axisTotal = Math.Max(0f, (rows ? height : width) - gaps * InterPaneGap);

        var slotSizes = new float[slotCount];
        if (preview.HasValue)
        {
            // Insert preview: equal share for every slot when the caller
            // explicitly requested room for a drop gap.
            float equal = axisTotal / slotCount;
            for (int i = 0; i < slotCount; i++)
                slotSizes[i] = equal;
        }
        else
        {
            // Normal mode: layout = fractions exactly on the dock axis.
            for (int i = 0; i < _areas.Count; i++)
                slotSizes[i] = axisTotal * GetFraction(i);
        }

        _targetRects.Clear();

        float cursor = 0f;
        int areaIndex = 0;
        int handleIndex = 0;
        for (int slot = 0; slot < slotCount; slot++)
        {
            float size = slotSizes[slot];
            // The preview slot only advances the cursor, leaving a visible hole where the drop
            // would land.
            if (preview.HasValue && slot == preview.Value)
            {
                cursor += size;
                if (slot < slotCount - 1)
                    cursor += InterPaneGap;
                continue;
            }

            // A guard for when no areas remain to fill the slots left.
            if (areaIndex >= _areas.Count)
                break;

            var area = _areas[areaIndex++];
            RectangleF content = rows
                ? new RectangleF(0, cursor, width, size)
                : new RectangleF(cursor, 0, size, height);

            // The target is always recorded, even when an animated rect is arranged instead, so
            // StepConvergence has something to ease toward.
            _targetRects[area] = content;
            RectangleF arrangedRect = content;

            // An area's own layout transition takes precedence over the host's convergence rect.
            if (applyAnimation && area.IsLayoutAnimating)
            {
                arrangedRect = area.ResolveArrangedRect(content);
            }
            else if (applyAnimation && _animatedRects.TryGetValue(area, out var animated))
            {
                arrangedRect = animated;
            }

            area.Arrange(arrangedRect);

            cursor += size;

            // Handles go only after each area but the last, and only outside preview mode. The
            // handle's top or left is the cursor minus 5, which centres it on the gap.
            if (!preview.HasValue && areaIndex < _areas.Count && handleIndex < _handles.Count)
            {
                var handle = _handles[handleIndex++];
                float handleThickness = Math.Max(InterPaneGap, ResizeHitThickness);

                if (rows)
                {
                    float handleTop = cursor + (InterPaneGap - handleThickness) * 0.5f;
                    handle.Arrange(new RectangleF(0, handleTop, width, handleThickness));
                }
                else
                {
                    float handleLeft = cursor + (InterPaneGap - handleThickness) * 0.5f;
                    handle.Arrange(new RectangleF(handleLeft, 0, handleThickness, height));
                }

                cursor += InterPaneGap;
            }
            else if (preview.HasValue && slot < slotCount - 1)
            {
                cursor += InterPaneGap;
            }
        }

        // Handles left unplaced, which is all of them during a preview, are collapsed to an empty
        // rect.
        for (; handleIndex < _handles.Count; handleIndex++)
            _handles[handleIndex].Arrange(RectangleF.Empty);
    }

    private void StepConvergence(float deltaTime)
    {
        float dt = AnimationManager.NormalizeDeltaTime(deltaTime);
        // Frame-rate independent easing: at a normalized delta of 1/60 the factor is 0.75, so a
        // rect moves 25% of the way; at 1/30 it is 0.5625, moving 43.75%.
        float factor = MathF.Pow(1f - ConvergenceSpeed, dt * 60f);
        bool changed = false;

        // If targets were cleared, they are recomputed without applying animation so every area
        // has a destination.
        if (_targetRects.Count == 0 && Bounds.Width > 1f)
            LayoutAreas(new RectangleF(0, 0, Bounds.Width, Bounds.Height), applyAnimation: false);

        foreach (var area in _areas)
        {
            if (!_targetRects.TryGetValue(area, out var target))
                continue;

            // An area with no snapshot starts from its current bounds, or from its target when it
            // has never been arranged.
            if (!_animatedRects.TryGetValue(area, out var animated))
                animated = area.Bounds.Width > 1f ? area.Bounds : target;

            var next = LerpRect(animated, target, 1f - factor);
            if (RectDistance(next, target) < SnapThreshold)
                next = target;
            else
                changed = true;

            _animatedRects[area] = next;
        }

        // Convergence ends only when every rect has snapped to its target and no preview is
        // showing.
        if (!changed && !_previewInsertIndex.HasValue)
        {
            _converging = false;
            _animatedRects.Clear();
        }

        if (Bounds.Width > 0 && Bounds.Height > 0)
            LayoutAreas(new RectangleF(0, 0, Bounds.Width, Bounds.Height), applyAnimation: true);

        MarkDirty();
        NeedsRedraw?.Invoke();
    }

    private void AddAreaInternal(DockablePanel area, int index)
    {
        PrepareAreaForHost(area, Edge);
        _areas.Insert(index, area);
        // The placeholder share of 1 is replaced by the rebalance that every caller runs next.
        _fractions.Insert(index, 1f);
        if (!Children.Contains(area))
            AddChild(area);
    }

    private void SeedDropAnimation(DockablePanel area, RectangleF? animateFromGlobal)
    {
        // Drops from a rect under one unit on either side get no entry animation.
        if (animateFromGlobal is not { Width: >= 1, Height: >= 1 } fromGlobal)
            return;

        _pendingDropArea = area;
        _pendingDropFromGlobal = fromGlobal;

        // If there are already other areas on this host, start convergence
        // now. New-host promotions (single area) rely on layout transition.
        if (_animatedRects.Count > 0 || _areas.Count > 1)
        {
            _converging = true;
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }
    }

    /// <summary>
    /// If a pending drop animation is queued and the host now has valid
    /// Bounds, convert the global drag origin to local coordinates and
    /// start the transition on the incoming area.
    /// </summary>
    private void ResolvePendingDropAnimation()
    {
        if (_pendingDropArea == null || Bounds.Width < 1f || Bounds.Height < 1f)
            return;

        var area = _pendingDropArea;
        _pendingDropArea = null;

        // Verify the area is still a member (rejection before Arrange
        // would make us start animation for an area we no longer own).
        if (!_areas.Contains(area))
            return;

        var local = ToLocalRect(_pendingDropFromGlobal);
        area.StartLayoutTransitionFrom(local);

        // If other areas already have convergence state, ensure
        // the host enters animation so the newcomer's transition draws.
        if (_animatedRects.Count > 0)
        {
            _converging = true;
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }
    }

    /// <summary>
    /// Converts a global screen rect (e.g. the centered preview slice)
    /// into local Bounds coordinates.
    /// </summary>
    private RectangleF ToLocalRect(RectangleF global)
        => new(
            global.X - Bounds.X,
            global.Y - Bounds.Y,
            global.Width,
            global.Height);

    /// <summary>
    /// Any user-dragged sizes are discarded. With 3 areas, each gets 1/3.
    /// </summary>
    private void RebalanceEqualFractions()
    {
        if (_areas.Count == 0)
        {
            _fractions.Clear();
            return;
        }

        float equal = 1f / _areas.Count;
        _fractions.Clear();
        for (int i = 0; i < _areas.Count; i++)
            _fractions.Add(equal);
    }

    private float GetFraction(int index)
    {
        // An index with no fraction falls back to an equal share.
        if (index < 0 || index >= _fractions.Count)
            return _areas.Count > 0 ? 1f / _areas.Count : 1f;

        return Math.Max(MinPaneFraction, _fractions[index]);
    }

    private void RebuildHandles()
    {
        foreach (var handle in _handles)
        {
            if (Children.Contains(handle))
                Children.Remove(handle);
            if (!handle.IsDisposed)
                handle.Dispose();
        }
        _handles.Clear();

        if (_areas.Count < 2)
            return;

        // Each closure captures its own copy of the loop index, so each handle always resizes the
        // boundary after area i. Orientation is taken from the current stack orientation when the
        // handles are built.
        for (int i = 0; i < _areas.Count - 1; i++)
        {
            int handleIndex = i;
            var handle = new ResizeHandleControl
            {
                Orientation = _stackOrientation,
                ShowGrip = false
            };
            handle.ApplyOrientationMetrics();
            handle.OnDragDelta = delta => OnHandleDrag(handleIndex, delta);
            _handles.Add(handle);
            AddChild(handle);
        }
    }

    private void OnHandleDrag(int handleIndex, float delta)
    {
        if (handleIndex < 0 || handleIndex >= _fractions.Count - 1)
            return;

        float axisLength = _stackOrientation == SplitOrientation.Rows ? Bounds.Height : Bounds.Width;
        // Pixel deltas are converted against the axis length minus gaps. Example: width 406 with 2
        // areas gives 400, so a 40-unit drag is 0.1 of the share.
        axisLength = Math.Max(1f, axisLength - InterPaneGap * Math.Max(0, _areas.Count - 1));
        float fractionDelta = delta / axisLength;

        float leftBefore = _fractions[handleIndex];
        float rightBefore = _fractions[handleIndex + 1];
        float combined = leftBefore + rightBefore;

        // Only the two neighbours change, and their sum stays fixed. From 0.5/0.5, the drag above
        // gives 0.6/0.4, and neither side can go below 0.12.
        float leftAfter = Math.Clamp(leftBefore + fractionDelta, MinPaneFraction, combined - MinPaneFraction);
        float rightAfter = combined - leftAfter;

        _fractions[handleIndex] = leftAfter;
        _fractions[handleIndex + 1] = rightAfter;

        float total = 0f;
        foreach (var fraction in _fractions)
            total += fraction;
        // Renormalizing keeps the shares summing to 1, keeping them normalized after each drag.
        if (total > 0.001f)
        {
            for (int i = 0; i < _fractions.Count; i++)
                _fractions[i] /= total;
        }

        Changed?.Invoke();
        NeedsLayout?.Invoke();
        MarkDirty();
    }

    /// <summary>
    /// Areas are detached but left alive for reuse. Handles are disposed by RebuildHandles, since
    /// the area count is now 0.
    /// </summary>
    private void DetachAllKeepAreas()
    {
        foreach (var area in _areas)
        {
            Children.Remove(area);
            area.SetParent(null);
        }

        _areas.Clear();
        _fractions.Clear();
        RebuildHandles();
        _animatedRects.Clear();
        _targetRects.Clear();
    }

    private void PrepareAreaForHost(DockablePanel area, PlaceholderDock hostEdge)
    {
        // The host dictates the dock face, stretch alignment and shared thickness of every area it
        // takes in.
        area.IsNestedArea = true;
        area.Dock = hostEdge;
        area.HorizontalAlignment = HorizontalAlignment.Stretch;
        area.VerticalAlignment = VerticalAlignment.Stretch;

        float sharedThickness = Math.Max(100f, Thickness);
        area.DockThickness = sharedThickness;
    }

    public void SyncAreaDockThicknessFromHost()
    {
        // Pushes the host's floored thickness to every area, so all children share one thickness.
        float shared = Math.Max(100f, Thickness);
        foreach (var area in _areas)
            area.DockThickness = shared;
    }

    private static RectangleF LerpRect(RectangleF a, RectangleF b, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return new RectangleF(
            a.X + (b.X - a.X) * t,
            a.Y + (b.Y - a.Y) * t,
            a.Width + (b.Width - a.Width) * t,
            a.Height + (b.Height - a.Height) * t);
    }

    private static float RectDistance(RectangleF a, RectangleF b)
        => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) +
           Math.Abs(a.Width - b.Width) + Math.Abs(a.Height - b.Height);

    public override void Dispose()
    {
        ClearInsertPreview(animate: false);
        foreach (var area in _areas)
        {
            Children.Remove(area);
            area.SetParent(null);
            // Areas marked KeepAlive, or already disposed, are detached without being disposed.
            // Handles are disposed through RebuildHandles before the base teardown.
            if (!area.KeepAlive && !area.IsDisposed)
                area.Dispose();
        }

        _areas.Clear();
        _fractions.Clear();
        RebuildHandles();
        base.Dispose();
    }
}
