/*
 * Tracks which vegetation objects follow which source objects, and drives how they are drawn.
 * During a drag, a source object's dynamic transform is copied to every vegetation object linked
 * to it. Once the source stops reporting a transform, the last one is held for up to three seconds
 * and then cleared. Each frame discards pending pool items before objects draw, flushes opaque
 * items after objects and flushes transparent items in the foreground. Selection events that touch
 * tracked vegetation queue one view redraw on the next idle. One lock guards the id and transform
 * collections, but not the redraw-queue fields.
 */
using syrarix.Core.Geometry;
using syrarix.SceneGeneration;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoMath = Rhino.RhinoMath;
using System;
using System.Collections.Generic;
using System.Linq;

namespace syrarix.Conduits;

internal sealed class VegetationConduit : DisplayConduit
{
    /// <summary>
    /// Guards the four collections below; every access to them goes through this lock.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Source object id to the ids of the vegetation following it. Empty sets are removed, so
    /// ContainsKey means the source has at least one owner.
    /// </summary>
    private readonly Dictionary<Guid, HashSet<Guid>> _vegetationBySource = new();
    /// <summary>
    /// Every registered vegetation id; the conduit stays enabled only while this set is non-empty.
    /// </summary>
    private readonly HashSet<Guid> _vegetationIds = new();
    /// <summary>
    /// Last live drag transform per source. The first draw without a live transform moves it into
    /// the holding map.
    /// </summary>
    private readonly Dictionary<Guid, Transform> _dynamicSourceTransforms = new();
    /// <summary>
    /// Transform kept applied after a drag ends, with its start time; PreDrawObjects expires
    /// entries older than HoldingTransformTimeout.
    /// </summary>
    private readonly Dictionary<Guid, HoldingTransform> _holdingSourceTransforms = new();
    private static readonly TimeSpan HoldingTransformTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Padding factor passed to each vegetation's display bounding box query.
    /// </summary>
    private const double BoundingBoxPaddingScale = 1.15;
    /// <summary>
    /// True while OnSelectionRedrawIdle is subscribed to RhinoApp.Idle, which keeps the
    /// subscription to at most one.
    /// </summary>
    private bool _selectionRedrawQueued;
    private RhinoDoc? _selectionRedrawDoc;

    /// <summary>
    /// Several requests before an idle collapse into one redraw: three selection events give
    /// Requests 3 and Issued 1.
    /// </summary>
    internal static int SelectionRedrawRequests;
    internal static int SelectionRedrawsIssued;

    /// <summary>
    /// Subscribes to static RhinoDoc events, so Detach must be called to release them.
    /// </summary>
    internal VegetationConduit()
    {
        RhinoDoc.SelectObjects += OnObjectSelectionChanged;
        RhinoDoc.DeselectObjects += OnObjectSelectionChanged;
        RhinoDoc.DeselectAllObjects += OnDeselectAllObjects;
    }

    internal void Detach()
    {
        RhinoDoc.SelectObjects -= OnObjectSelectionChanged;
        RhinoDoc.DeselectObjects -= OnObjectSelectionChanged;
        RhinoDoc.DeselectAllObjects -= OnDeselectAllObjects;
        // Drops a queued idle redraw without issuing it.
        CancelPendingSelectionRedraw(out _);
    }

    private void OnObjectSelectionChanged(object sender, RhinoObjectSelectionEventArgs e)
    {
        if (ContainsTrackedVegetation(e?.RhinoObjects))
            RequestSelectionRedraw(e?.Document);
    }

    private void OnDeselectAllObjects(object sender, RhinoDeselectAllObjectsEventArgs e)
    {
        // Deselect-all gives no object list, so any tracked vegetation is enough to queue a
        // redraw.
        if (HasTrackedVegetation())
            RequestSelectionRedraw(e?.Document);
    }

    private bool ContainsTrackedVegetation(RhinoObject[]? objects)
    {
        if (objects is null || objects.Length == 0)
            return false;

        lock (_lock)
        {
            if (_vegetationIds.Count == 0)
                return false;

            foreach (var obj in objects)
            {
                if (obj is not null && _vegetationIds.Contains(obj.Id))
                    return true;
            }
        }

        return false;
    }

    private void RequestSelectionRedraw(RhinoDoc? doc)
    {
        SelectionRedrawRequests++;
        // The latest request's document wins, falling back to the active document when none is
        // given.
        _selectionRedrawDoc = doc ?? RhinoDoc.ActiveDoc;

        // Already queued: only the target document is updated.
        if (_selectionRedrawQueued)
            return;

        _selectionRedrawQueued = true;
        RhinoApp.Idle += OnSelectionRedrawIdle;
    }

    private void OnSelectionRedrawIdle(object sender, EventArgs e)
    {
        // Unsubscribes before redrawing, so the next selection change can queue again.
        CancelPendingSelectionRedraw(out var doc);

        if (doc is null)
            return;

        SelectionRedrawsIssued++;
        doc.Views.Redraw();
    }

    private void CancelPendingSelectionRedraw(out RhinoDoc? doc)
    {
        // Outputs a document only when a redraw was queued; otherwise the output is null.
        doc = _selectionRedrawDoc ?? RhinoDoc.ActiveDoc;

        if (!_selectionRedrawQueued)
        {
            doc = null;
            return;
        }

        RhinoApp.Idle -= OnSelectionRedrawIdle;
        _selectionRedrawQueued = false;
        _selectionRedrawDoc = null;
    }

    /// <summary>
    /// Re-registering replaces the old source links, because the index is cleared of this id before
    /// the current SourceObjectIds are added.
    /// </summary>
    internal void RegisterVegetation(VegetationElement vegetation)
    {
        if (vegetation is null || vegetation.Id == Guid.Empty)
            return;

        vegetation.EnsureVegetationDataLoaded();

        lock (_lock)
        {
            _vegetationIds.Add(vegetation.Id);
            // Scans every source entry, so the cost grows with the number of tracked sources.
            RemoveVegetationFromSourceIndex(vegetation.Id);

            foreach (var sourceId in vegetation.SourceObjectIds)
            {
                if (sourceId == Guid.Empty)
                    continue;

                if (!_vegetationBySource.TryGetValue(sourceId, out var ownerIds))
                {
                    ownerIds = new HashSet<Guid>();
                    _vegetationBySource[sourceId] = ownerIds;
                }

                ownerIds.Add(vegetation.Id);
            }
        }

        RefreshEnabled();
    }

    internal void RegisterVegetationBatch(IEnumerable<VegetationElement> vegetation)
    {
        // Null items and empty ids are filtered out. The lock is taken once and RefreshEnabled
        // runs once for the whole batch.
        var items = vegetation?.Where(v => v is not null && v.Id != Guid.Empty).ToArray();
        if (items is null || items.Length == 0)
            return;

        foreach (var item in items)
            item.EnsureVegetationDataLoaded();

        lock (_lock)
        {
            foreach (var item in items)
            {
                _vegetationIds.Add(item.Id);
                RemoveVegetationFromSourceIndex(item.Id);

                foreach (var sourceId in item.SourceObjectIds)
                {
                    if (sourceId == Guid.Empty)
                        continue;

                    if (!_vegetationBySource.TryGetValue(sourceId, out var ownerIds))
                    {
                        ownerIds = new HashSet<Guid>();
                        _vegetationBySource[sourceId] = ownerIds;
                    }

                    ownerIds.Add(item.Id);
                }
            }
        }

        RefreshEnabled();
    }

    internal void UnregisterVegetation(Guid vegetationId)
    {
        if (vegetationId == Guid.Empty)
            return;

        lock (_lock)
        {
            _vegetationIds.Remove(vegetationId);
            RemoveVegetationFromSourceIndex(vegetationId);
            // Also clears the element's dynamic transform so it stops drawing displaced.
            VegetationElement.ClearDynamicTransforms(new[] { vegetationId });
        }

        RefreshEnabled();
    }

    /// <summary>
    /// Ends any drag or hold for this source. Owner ids are copied under the lock, and their
    /// transforms are cleared after it is released.
    /// </summary>
    internal void ClearSourceTransform(Guid sourceId)
    {
        if (sourceId == Guid.Empty)
            return;

        Guid[] ownerIds;

        lock (_lock)
        {
            _dynamicSourceTransforms.Remove(sourceId);
            _holdingSourceTransforms.Remove(sourceId);
            ownerIds = GetOwnerIdsNoLock(sourceId);
        }

        if (ownerIds.Length > 0)
            VegetationElement.ClearDynamicTransforms(ownerIds);
    }

    internal void Clear()
    {
        Guid[] ownerIds;

        lock (_lock)
        {
            // A snapshot is taken so the owners' transforms can be cleared outside the lock.
            ownerIds = _vegetationIds.ToArray();
            _vegetationIds.Clear();
            _vegetationBySource.Clear();
            _dynamicSourceTransforms.Clear();
            _holdingSourceTransforms.Clear();
        }

        if (ownerIds.Length > 0)
            VegetationElement.ClearDynamicTransforms(ownerIds);

        RefreshEnabled();
    }

    internal void RefreshEnabled()
    {
        // Pool availability follows Enabled, and the scene face count is reset when nothing is
        // tracked.
        Enabled = HasTrackedVegetation();
        VegetationInstancePool.PoolingAvailable = Enabled;

        if (!Enabled)
            VegetationWireBudget.ClearSceneFaceCount();
    }

    protected override void PreDrawObjects(DrawEventArgs e)
    {
        // Expires old holds before any source is drawn this frame.
        PruneStaleHoldingTransforms();
        VegetationInstancePool.DiscardPending();
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        // Objects have just drawn, so a queued selection redraw is redundant and is cancelled.
        CancelPendingSelectionRedraw(out _);
        VegetationInstancePool.FlushOpaque(e);
    }

    protected override void DrawForeground(DrawEventArgs e)
    {
        VegetationInstancePool.FlushTransparent(e);
    }

    protected override void PreDrawObject(DrawObjectEventArgs e)
    {
        // Runs for every drawn object. Grip passes and sources with no owners return early.
        if (e?.RhinoObject is null || e.Display.DrawingGrips)
            return;

        var sourceId = e.RhinoObject.Id;
        Guid[] ownerIds;

        lock (_lock)
        {
            if (!_vegetationBySource.ContainsKey(sourceId))
                return;

            ownerIds = GetOwnerIdsNoLock(sourceId);
        }

        if (ownerIds.Length == 0)
            return;

        // Live drag: remember the transform, cancel any hold and apply it to all owners.
        if (e.RhinoObject.HasDynamicTransform
            && e.RhinoObject.GetDynamicTransform(out var transform))
        {
            lock (_lock)
            {
                _dynamicSourceTransforms[sourceId] = transform;
                _holdingSourceTransforms.Remove(sourceId);
            }

            SetVegetationTransforms(ownerIds, transform);
            return;
        }

        var appliedTransform = Transform.Unset;
        var hasTransform = false;

        // No live transform: on the first frame after a drag, the stored transform moves into
        // holding with the current time. Later frames reuse the held transform until it is pruned.
        lock (_lock)
        {
            if (_dynamicSourceTransforms.TryGetValue(sourceId, out var storedTransform))
            {
                _dynamicSourceTransforms.Remove(sourceId);
                _holdingSourceTransforms[sourceId] = new HoldingTransform(storedTransform, DateTime.UtcNow);
                appliedTransform = storedTransform;
                hasTransform = true;
            }
            else if (_holdingSourceTransforms.TryGetValue(sourceId, out var holding))
            {
                appliedTransform = holding.Transform;
                hasTransform = true;
            }
        }

        // Unset or invalid transforms are never pushed to owners.
        if (hasTransform && appliedTransform.IsValid && appliedTransform != Transform.Unset)
            SetVegetationTransforms(ownerIds, appliedTransform);
    }

    /// <summary>
    /// Besides enlarging the box, this sums the triangle counts of visible vegetation for
    /// VegetationWireBudget. It drops ids whose objects are no longer VegetationElement instances.
    /// </summary>
    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
            return;

        var pass = VegetationDrawTelemetry.Timestamp();

        Guid[] ownerIds;

        // Snapshot so the document lookups run without holding the lock.
        lock (_lock)
            ownerIds = _vegetationIds.ToArray();

        var staleIds = new List<Guid>();
        long foliageTris = 0;

        foreach (var ownerId in ownerIds)
        {
            if (doc.Objects.FindId(ownerId) is not VegetationElement vegetation)
            {
                staleIds.Add(ownerId);
                continue;
            }

            if (!vegetation.IsVisibleInDocument(e.Viewport))
                continue;

            if (vegetation.TryGetDisplayBoundingBox(out var box, out var triCount, BoundingBoxPaddingScale)
                && box.IsValid)
            {
                e.IncludeBoundingBox(box);
            }

            // The triangle count is added even when no valid box was produced.
            foliageTris += triCount;
        }

        // Clamped, so 3,000,000,000 triangles becomes int.MaxValue (2,147,483,647).
        VegetationWireBudget.SetSceneFaceCount(
            (int)Math.Min(foliageTris, int.MaxValue));
        VegetationDrawTelemetry.RecordBoundingBoxPass(pass, ownerIds.Length);

        // Stale ids still count in the telemetry total for this pass and are removed afterwards.
        if (staleIds.Count > 0)
        {
            lock (_lock)
            {
                foreach (var id in staleIds)
                {
                    _vegetationIds.Remove(id);
                    RemoveVegetationFromSourceIndex(id);
                }
            }
        }
    }

    private bool HasTrackedVegetation()
    {
        lock (_lock)
            return _vegetationIds.Count > 0;
    }

    /// <summary>
    /// A hold started at time t is pruned in the first PreDrawObjects after t plus 3 s.
    /// ClearSourceTransform then clears its owners' dynamic transforms.
    /// </summary>
    private void PruneStaleHoldingTransforms()
    {
        Guid[] expiredSourceIds;

        lock (_lock)
        {
            if (_holdingSourceTransforms.Count == 0)
                return;

            var now = DateTime.UtcNow;
            expiredSourceIds = _holdingSourceTransforms
                .Where(pair => now - pair.Value.StartedAt > HoldingTransformTimeout)
                .Select(pair => pair.Key)
                .ToArray();

            foreach (var sourceId in expiredSourceIds)
                _holdingSourceTransforms.Remove(sourceId);
        }

        foreach (var sourceId in expiredSourceIds)
            ClearSourceTransform(sourceId);
    }

    /// <summary>
    /// Caller must hold _lock. Any source left with no owners is removed from the index.
    /// </summary>
    private void RemoveVegetationFromSourceIndex(Guid vegetationId)
    {
        foreach (var sourceId in _vegetationBySource.Keys.ToArray())
        {
            var ownerIds = _vegetationBySource[sourceId];
            ownerIds.Remove(vegetationId);

            if (ownerIds.Count == 0)
                _vegetationBySource.Remove(sourceId);
        }
    }

    /// <summary>
    /// Caller must hold _lock; returns a copy so callers can iterate after releasing it.
    /// </summary>
    private Guid[] GetOwnerIdsNoLock(Guid sourceId)
    {
        if (!_vegetationBySource.TryGetValue(sourceId, out var ownerIds))
            return Array.Empty<Guid>();

        return ownerIds.ToArray();
    }

    private static void SetVegetationTransforms(Guid[] ownerIds, Transform transform)
    {
        if (ownerIds is null || ownerIds.Length == 0)
            return;

        foreach (var ownerId in ownerIds)
            VegetationElement.SetDynamicTransform(ownerId, transform);
    }

    /// <summary>
    /// The held transform paired with the UTC time its hold began.
    /// </summary>
    private readonly struct HoldingTransform
    {
        public HoldingTransform(Transform transform, DateTime startedAt)
        {
            Transform = transform;
            StartedAt = startedAt;
        }

        public Transform Transform { get; }
        public DateTime StartedAt { get; }
    }
}
