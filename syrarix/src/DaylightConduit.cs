/*
 * Draws daylight analysis results over Rhino objects as a display conduit, using raw OpenGL on
 * buffers and textures supplied by a DaylightManager. Each frame, PreDrawObjects picks the active
 * manager, resets per-frame state and runs the throttled dynamic-transform batch. PreDrawObject
 * then handles each object once per frame: it records drag transforms and either draws the
 * object's analysis mesh at once or queues a draw request, hiding Rhino's own draw.
 * PostDrawObjects draws the queued requests as one batch, or draws every cached mesh when shadows
 * or the Renderer fill mode is on, followed by the queued selection outlines; DrawOverlay adds the
 * value label dot. Drag state lives in four collections guarded by _dynamicStateLock, and a 33 ms
 * timer, started only while dragging, keeps redraws coming so those transforms reach the manager.
 */
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using OpenGL;
using syrarix.Data;
using syrarix.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Timer = System.Timers.Timer;

namespace syrarix
{
    internal class DaylightConduit : DisplayConduit
    {
        /// <summary>
        /// Gray level used for all three color channels on back faces when two-sided results are
        /// supported but double-sided analysis is off, giving a dark, uniform back side.
        /// </summary>
        private const float InactiveBackFaceShade = 0.28f;
        /// <summary>
        /// Gray level for the untextured base pass drawn under the analysis texture; equal RGB
        /// channels make it a neutral mid gray.
        /// </summary>
        private const float FilteredSurfaceShade = 0.5019608f;
        /// <summary>
        /// Alpha used for the gray base, the selection outline and the restored white color; at 1.0
        /// these fragments pass the GL_GREATER 0 alpha test wherever that test is enabled.
        /// </summary>
        private const float FilteredSurfaceAlpha = 1.0f;
        /// <summary>
        /// Per-entry tolerance for TransformsAreClose; two transforms match only if all 16 entries
        /// differ by at most this amount.
        /// </summary>
        private const double DynamicTransformTolerance = 1e-6;
        /// <summary>
        /// Last world-to-camera matrix loaded into GL_MODELVIEW; each draw path overwrites it right
        /// before use.
        /// </summary>
        private float[]? _modelMatrix;
        /// <summary>
        /// Set in PreDrawObjects from shadows or the Renderer fill mode. When true, analysis meshes
        /// go through Rhino's own draw plus a PostDrawObjects pass instead of the queued batch.
        /// </summary>
        private bool _shadowsOn;
        /// <summary>
        /// MinValue lets the first ScheduleAnalysis call pass the 33 ms throttle.
        /// </summary>
        private DateTime _lastProcessTime = DateTime.MinValue;
        /// <summary>
        /// Serves as both the redraw timer period and the minimum gap between ScheduleAnalysis
        /// batches, about 30 per second.
        /// </summary>
        private const int ProcessIntervalMs = 33;
        /// <summary>
        /// 1 while a ScheduleAnalysis batch runs, 0 otherwise; it is swapped with Interlocked so
        /// that a second entry returns at once.
        /// </summary>
        private int _dynamicAnalysisRunning;
        /// <summary>
        /// Ids seen dragging whose latest transform has not yet reached the manager; guarded by
        /// _dynamicStateLock.
        /// </summary>
        private HashSet<Guid> _pendingDynamicIds = new HashSet<Guid>();
        /// <summary>
        /// Raises redraw requests while a drag is in progress; created in the constructor, then
        /// started or stopped in PostDrawObjects.
        /// </summary>
        private Timer? _timer;
        /// <summary>
        /// Set by PreDrawObject when any object has a dynamic transform this frame; PostDrawObjects
        /// reads it to start the timer.
        /// </summary>
        private bool _isDynamicallyDragging = false;
        /// <summary>
        /// Transform last sent to the manager for each id. ScheduleAnalysis compares against it so
        /// that an unchanged drag position is not sent again.
        /// </summary>
        private Dictionary<Guid, Transform> _lastProcessedTransforms = new Dictionary<Guid, Transform>();
        /// <summary>
        /// Newest drag transform per id, recorded in PreDrawObject and drained by ScheduleAnalysis.
        /// </summary>
        private Dictionary<Guid, Transform> _currentDynamicTransforms = new Dictionary<Guid, Transform>();
        /// <summary>
        /// Newest drag transform per id, kept for display. Unlike _currentDynamicTransforms it is
        /// never drained by ScheduleAnalysis, so the mesh can still be shown where it was dropped
        /// until ClearDynamicTrackingState removes the entry.
        /// </summary>
        private Dictionary<Guid, Transform> _lastDynamicDisplayTransforms = new Dictionary<Guid, Transform>();

        /// <summary>
        /// Scratch collections reused by every ScheduleAnalysis call to avoid allocation; the
        /// running flag keeps two calls from using them at once. The first three hold the snapshot
        /// taken under the lock, and the last three hold the results merged back.
        /// </summary>
        private readonly HashSet<Guid> _schedulePendingIds = new HashSet<Guid>();
        private readonly Dictionary<Guid, Transform> _scheduleCurrentTransforms = new Dictionary<Guid, Transform>();
        private readonly Dictionary<Guid, Transform> _scheduleLastProcessedTransforms = new Dictionary<Guid, Transform>();
        private readonly HashSet<Guid> _scheduleStillPendingIds = new HashSet<Guid>();
        private readonly Dictionary<Guid, Transform> _scheduleStillCurrentTransforms = new Dictionary<Guid, Transform>();
        private readonly Dictionary<Guid, Transform> _scheduleProcessedTransforms = new Dictionary<Guid, Transform>();
        /// <summary>
        /// Guards the four drag-tracking collections, which PreDrawObject writes and
        /// ScheduleAnalysis drains and refills.
        /// </summary>
        private readonly object _dynamicStateLock = new object();
        /// <summary>
        /// Ids already handled by PreDrawObject this frame. It is cleared in PreDrawObjects, so
        /// repeat calls for one object within a frame only do the selection-outline work.
        /// </summary>
        private HashSet<Guid> _visitedObjects = new HashSet<Guid>();
        /// <summary>
        /// Ids whose Rhino draw was hidden because their analysis mesh draws instead; repeat visits
        /// in the same frame keep them hidden.
        /// </summary>
        private readonly HashSet<Guid> _drawSuppressed = new HashSet<Guid>();
        /// <summary>
        /// Analysis meshes collected during PreDrawObject and drawn together in PostDrawObjects;
        /// the list is cleared at frame start and after each batch.
        /// </summary>
        private readonly List<AnalysisDrawRequest> _analysisDrawRequests = new List<AnalysisDrawRequest>();
        /// <summary>
        /// Selection outlines waiting to be drawn after the analysis batch, so that they end up on
        /// top of it.
        /// </summary>
        private readonly List<SelectionOverlayRequest> _selectionOverlayRequests = new List<SelectionOverlayRequest>();
        /// <summary>
        /// Static scratch list for active clip planes, shared by all instances and refilled by
        /// every DrawAnalysisClipSections call.
        /// </summary>
        private static readonly List<DisplayClipPlaneEquation> _clipSectionPlaneScratch = new List<DisplayClipPlaneEquation>(6);
        /// <summary>
        /// Manager for the current frame, or null when daylight is disabled or empty and no prewarm
        /// is requested; every later step in the frame returns early on null.
        /// </summary>
        private DaylightManager? _activeDaylightManager;
        /// <summary>
        /// True when any cached analysis mesh has a LatentMap; without it, PostDrawObjects draws
        /// nothing.
        /// </summary>
        private bool _hasDaylightDisplayResults;
        /// <summary>
        /// Gates PreDrawObject. It is false when there are no results, no point cloud, no prewarm
        /// and no drag state, and then objects pass through untouched.
        /// </summary>
        private bool _hasPreDrawObjectWork;

        /// <summary>
        /// Snapshot of one analysis mesh to draw in PostDrawObjects, carrying the display transform
        /// and the point-cloud choice made during PreDrawObject.
        /// </summary>
        private readonly struct AnalysisDrawRequest
        {
            public AnalysisDrawRequest(AnalysisMesh analysisMesh, MeshBuffers buffers, Transform displayTransform, bool drawPointCloud)
            {
                AnalysisMesh = analysisMesh;
                Buffers = buffers;
                DisplayTransform = displayTransform;
                DrawPointCloud = drawPointCloud;
            }

            public AnalysisMesh AnalysisMesh { get; }
            public MeshBuffers Buffers { get; }
            public Transform DisplayTransform { get; }
            public bool DrawPointCloud { get; }
        }

        /// <summary>
        /// One selection or highlight outline. AlwaysInFront marks a selection-menu candidate,
        /// which is drawn at once without depth testing rather than queued.
        /// </summary>
        private readonly struct SelectionOverlayRequest
        {
            public SelectionOverlayRequest(
                AnalysisMesh analysisMesh,
                GLBuffersBase buffers,
                Transform displayTransform,
                Color color,
                bool alwaysInFront)
            {
                AnalysisMesh = analysisMesh;
                Buffers = buffers;
                DisplayTransform = displayTransform;
                Color = color;
                AlwaysInFront = alwaysInFront;
            }

            public AnalysisMesh AnalysisMesh { get; }
            public GLBuffersBase Buffers { get; }
            public Transform DisplayTransform { get; }
            public Color Color { get; }
            public bool AlwaysInFront { get; }
        }

        /// <summary>
        /// The timer is only created here; PostDrawObjects starts it when a drag begins. Its
        /// Elapsed event fires on a thread-pool thread, so the handler does nothing more than ask
        /// for a redraw.
        /// </summary>
        public DaylightConduit()
        {
            _timer = new Timer(ProcessIntervalMs);
            _timer.Elapsed += _timer_Elapsed;
        }

        /// <summary>
        /// Compares all 16 entries against DynamicTransformTolerance. Example: translations whose X
        /// entries are 2.0000004 and 2.0 count as close, while 2.00001 and 2.0 do not.
        /// </summary>
        private static bool TransformsAreClose(Transform a, Transform b)
        {
            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 4; column++)
                {
                    if (Math.Abs(a[row, column] - b[row, column]) > DynamicTransformTolerance)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static bool HasDeferredDisplayTexture(BaseMesh mesh)
        {
            return mesh is AnalysisMesh analysisMesh && analysisMesh.HasDeferredDisplayTexture;
        }

        /// <summary>
        /// True while a drag is active or its result has not yet been folded into the mesh: the
        /// mesh is flagged dynamic, has a set Xform, or has a non-identity DynamicXform.
        /// </summary>
        private static bool IsObjectDynamicCommitPending(BaseMesh mesh)
        {
            return mesh.IsDynamic ||
                mesh.Xform != Transform.Unset ||
                mesh.DynamicXform != Transform.Identity;
        }

        /// <summary>
        /// Yields the last drag transform only for analysis meshes whose display texture is
        /// deferred, so such a mesh keeps drawing at its dropped position. In every other case it
        /// returns identity and false.
        /// </summary>
        private bool TryGetDeferredDisplayTransform(Guid id, BaseMesh mesh, out Transform displayTransform)
        {
            displayTransform = Transform.Identity;
            if (mesh is not AnalysisMesh analysisMesh || !analysisMesh.HasDeferredDisplayTexture)
            {
                return false;
            }

            lock (_dynamicStateLock)
            {
                return _lastDynamicDisplayTransforms.TryGetValue(id, out displayTransform);
            }
        }

        /// <summary>
        /// A mesh counts as having texture data only with non-null pixels and both dimensions
        /// positive; a bitmap of width 0 fails.
        /// </summary>
        private static bool HasDisplayTextureData(AnalysisMesh? analysisMesh)
        {
            return analysisMesh is not null &&
                   analysisMesh.BitmapPixels is not null &&
                   analysisMesh.BitmapWidth > 0 &&
                   analysisMesh.BitmapHeight > 0;
        }

        /// <summary>
        /// Picks the transform used to draw a mesh, in this priority order: the live drag transform
        /// while dragging, then a set mesh.Xform, then the last drag transform while a commit is
        /// pending, then the last drag transform for deferred-texture meshes, else identity.
        /// Example: after a drop with DynamicXform still non-identity and Xform unset, the last
        /// recorded drag transform is returned, so the mesh does not jump back.
        /// </summary>
        private Transform GetObjectDisplayTransform(Guid id, BaseMesh mesh, bool isDynamic, Transform currentXform)
        {
            if (isDynamic)
            {
                return currentXform;
            }

            if (mesh.Xform != Transform.Unset)
            {
                return mesh.Xform;
            }

            lock (_dynamicStateLock)
            {
                if (IsObjectDynamicCommitPending(mesh) &&
                    _lastDynamicDisplayTransforms.TryGetValue(id, out Transform pendingDisplayTransform))
                {
                    return pendingDisplayTransform;
                }
            }

            if (TryGetDeferredDisplayTransform(id, mesh, out Transform deferredDisplayTransform))
            {
                return deferredDisplayTransform;
            }

            return Transform.Identity;
        }

        /// <summary>
        /// Any tracking entry keeps PreDrawObject active, so objects whose drag just ended still
        /// reach HandleEndedDynamicObject.
        /// </summary>
        private bool HasDaylightDynamicTrackingState()
        {
            lock (_dynamicStateLock)
            {
                return _pendingDynamicIds.Count > 0 ||
                       _lastProcessedTransforms.Count > 0 ||
                       _currentDynamicTransforms.Count > 0 ||
                       _lastDynamicDisplayTransforms.Count > 0;
            }
        }

        /// <summary>
        /// PreDrawObject uses this to spot an object that was tracked before but has no dynamic
        /// transform now, meaning its drag has ended.
        /// </summary>
        private bool HasObjectDynamicTrackingState(Guid id)
        {
            lock (_dynamicStateLock)
            {
                return _pendingDynamicIds.Contains(id) ||
                       _lastProcessedTransforms.ContainsKey(id) ||
                       _currentDynamicTransforms.ContainsKey(id) ||
                       _lastDynamicDisplayTransforms.ContainsKey(id);
            }
        }

        /// <summary>
        /// Drops every tracking entry for one id, including the display transform. Afterwards,
        /// GetObjectDisplayTransform can no longer fall back to the drag position.
        /// </summary>
        private void ClearDynamicTrackingState(Guid id)
        {
            lock (_dynamicStateLock)
            {
                _pendingDynamicIds.Remove(id);
                _lastProcessedTransforms.Remove(id);
                _currentDynamicTransforms.Remove(id);
                _lastDynamicDisplayTransforms.Remove(id);
            }
        }

        /// <summary>
        /// Called when no manager is active, so stale drag state cannot carry over into a later
        /// manager.
        /// </summary>
        private void ClearAllDynamicTrackingState()
        {
            lock (_dynamicStateLock)
            {
                _pendingDynamicIds.Clear();
                _lastProcessedTransforms.Clear();
                _currentDynamicTransforms.Clear();
                _lastDynamicDisplayTransforms.Clear();
            }
        }

        /// <summary>
        /// Re-queues an id with its latest transform so that the next ScheduleAnalysis batch checks
        /// it again.
        /// </summary>
        private static void KeepDynamicTransformPending(
            Guid id,
            Transform currentXform,
            HashSet<Guid> pendingIds,
            Dictionary<Guid, Transform> currentTransforms)
        {
            pendingIds.Add(id);
            currentTransforms[id] = currentXform;
        }

        /// <summary>
        /// Replaces the contents of target instead of allocating, which keeps the reused scratch
        /// collections as the same instances; source is left unchanged.
        /// </summary>
        private static void CopySetInto<T>(HashSet<T> target, HashSet<T> source)
        {
            target.Clear();
            target.UnionWith(source);
        }

        private static void CopyMapInto<TKey, TValue>(
            Dictionary<TKey, TValue> target,
            Dictionary<TKey, TValue> source)
            where TKey : notnull
        {
            target.Clear();
            foreach (KeyValuePair<TKey, TValue> pair in source)
            {
                target[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Finishes an object whose drag ended. A missing mesh only loses its tracking state. For a
        /// mesh with a live analysis transform, that transform is reset to identity in the BVH, or
        /// the BVH entry is refreshed and replaced if the manager cannot reset it; analysis then
        /// reruns. For a mesh with a non-identity DynamicXform, it is reset and Xform is unset.
        /// Every path clears the tracking state.
        /// </summary>
        private void HandleEndedDynamicObject(Guid id, BaseMesh? mesh, DaylightManager activeManager)
        {
            if (mesh == null)
            {
                ClearDynamicTrackingState(id);
                return;
            }

            // Cleared first, so that every branch below and the manager calls see the drag as
            // over.
            mesh.IsDynamic = false;

            if (mesh.LiveAnalysisXform != Transform.Identity)
            {
                // A false result falls back to rebuilding the object's BVH entry, passing whether
                // the mesh is an AnalysisMesh.
                if (!activeManager.SetLiveDynamicTransformInBvhOrQueue(id, Transform.Identity))
                {
                    activeManager.RefreshAndReplaceInBVH(id, mesh is AnalysisMesh, false);
                }

                ClearDynamicTrackingState(id);
                // Analysis reruns because the BVH transform for this object has just changed.
                activeManager.TriggerAnalysis(new ObjectManagementEventArgs());
                return;
            }

            // With no live transform and an identity drag transform, only the tracking state
            // remains to clear.
            if (mesh.DynamicXform == Transform.Identity)
            {
                ClearDynamicTrackingState(id);
                return;
            }

            mesh.DynamicXform = Transform.Identity;
            mesh.Xform = Transform.Unset;

            ClearDynamicTrackingState(id);
        }

        /// <summary>
        /// Runs on a timer thread every 33 ms during a drag. It stops itself when the panel is
        /// hidden; otherwise it only requests a redraw, which leads back into PreDrawObjects and
        /// ScheduleAnalysis.
        /// </summary>
        private void _timer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            if (!SyrarixData.IsSyrarixPanelVisible)
            {
                _timer?.Stop();
                return;
            }
            AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        /// <summary>
        /// Sends batched drag transforms to the manager at most once per 33 ms. Example: with the
        /// last batch at 0 ms, a call at 20 ms returns at once and a call at 40 ms proceeds.
        /// Pending work is snapshotted under the lock and processed outside it; anything that could
        /// not be sent is merged back for the next call.
        /// </summary>
        private void ScheduleAnalysis()
        {
            DateTime now = DateTime.UtcNow;
            var elapsed = now - _lastProcessTime;
            if (elapsed.TotalMilliseconds < ProcessIntervalMs)
            {
                return;
            }

            // The time is stamped before the manager and running checks, so a call that stops at
            // those checks still uses up the interval.
            _lastProcessTime = now;

            DaylightManager? manager = _activeDaylightManager;
            if (manager == null)
            {
                ClearAllDynamicTrackingState();
                return;
            }

            // A batch that is already running has the scratch collections in use, so this call
            // simply returns.
            if (Interlocked.Exchange(ref _dynamicAnalysisRunning, 1) == 1)
            {
                return;
            }

            HashSet<Guid> pendingIds = _schedulePendingIds;
            Dictionary<Guid, Transform> currentTransforms = _scheduleCurrentTransforms;
            Dictionary<Guid, Transform> lastProcessedTransforms = _scheduleLastProcessedTransforms;

            lock (_dynamicStateLock)
            {
                // Nothing to send. The flag is released here because the finally block below is
                // not yet in effect.
                if (_pendingDynamicIds.Count == 0)
                {
                    Interlocked.Exchange(ref _dynamicAnalysisRunning, 0);
                    return;
                }

                CopySetInto(pendingIds, _pendingDynamicIds);
                CopyMapInto(currentTransforms, _currentDynamicTransforms);
                // The last processed transforms are copied but not cleared, since they remain the
                // reference for later comparisons.
                CopyMapInto(lastProcessedTransforms, _lastProcessedTransforms);

                // Draining the live sets lets PreDrawObject keep recording new positions while
                // this batch runs outside the lock.
                _pendingDynamicIds.Clear();
                _currentDynamicTransforms.Clear();
            }

            bool needsAnalysis = false;
            HashSet<Guid> stillPendingIds = _scheduleStillPendingIds;
            Dictionary<Guid, Transform> stillCurrentTransforms = _scheduleStillCurrentTransforms;
            Dictionary<Guid, Transform> processedTransforms = _scheduleProcessedTransforms;
            stillPendingIds.Clear();
            stillCurrentTransforms.Clear();
            processedTransforms.Clear();

            try
            {
                // Ids whose mesh is gone or is no longer dynamic are dropped, because nothing
                // re-queues them.
                foreach (Guid id in pendingIds)
                {
                    if (!manager.TryGetMesh(id, out BaseMesh mesh))
                    {
                        continue;
                    }

                    if (mesh.IsDynamic)
                    {
                        // A missing current transform is treated as identity.
                        Transform newXform = currentTransforms.TryGetValue(id, out Transform t) ? t : Transform.Identity;
                        // An unchanged position is not resent, but it stays pending so that later
                        // batches still check it.
                        if (lastProcessedTransforms.TryGetValue(id, out Transform prevXform) && TransformsAreClose(prevXform, newXform))
                        {
                            if (mesh.IsDynamic)
                            {
                                KeepDynamicTransformPending(id, newXform, stillPendingIds, stillCurrentTransforms);
                            }
                        }
                        else
                        {
                            // If the manager can neither apply nor queue the transform, the id
                            // stays pending and is not recorded as processed, so the next batch
                            // retries it.
                            if (!manager.SetLiveDynamicTransformInBvhOrQueue(id, newXform))
                            {
                                KeepDynamicTransformPending(id, newXform, stillPendingIds, stillCurrentTransforms);
                                continue;
                            }

                            processedTransforms[id] = newXform;
                            needsAnalysis = true;
                        }
                    }
                }

                // Merges the results back under the lock. Values kept from this batch overwrite
                // any transform recorded for the same id while the batch ran.
                lock (_dynamicStateLock)
                {
                    foreach (Guid id in stillPendingIds)
                    {
                        _pendingDynamicIds.Add(id);
                    }

                    foreach (KeyValuePair<Guid, Transform> pair in stillCurrentTransforms)
                    {
                        _currentDynamicTransforms[pair.Key] = pair.Value;
                    }

                    foreach (KeyValuePair<Guid, Transform> pair in processedTransforms)
                    {
                        _lastProcessedTransforms[pair.Key] = pair.Value;
                    }
                }

                if (needsAnalysis)
                {
                    // A single analysis request covers every object sent in this batch.
                    manager.TriggerAnalysis(new ObjectManagementEventArgs { DynamicTransformChanged = true });
                }
            }
            finally
            {
                // Released even if the manager throws, so later frames can still run batches.
                Interlocked.Exchange(ref _dynamicAnalysisRunning, 0);
            }
        }

        /// <summary>
        /// Runs once per frame before any object draws and sets up all the per-frame state that
        /// PreDrawObject and PostDrawObjects read.
        /// </summary>
        protected override void PreDrawObjects(DrawEventArgs e)
        {
            // GL entry points are loaded lazily on the first frame that reaches this conduit.
            if (!GLWrapper.Initialized)
            {
                GLWrapper.Initialize();
            }

            // Delete any GL resources queued by the GH viewport render thread.
            GLResourceManager.DeletePendingResources();

            // Per-frame collections start empty each frame, so queued requests never carry over
            // into the next frame.
            _visitedObjects.Clear();
            _drawSuppressed.Clear();
            _analysisDrawRequests.Clear();
            _selectionOverlayRequests.Clear();

            DaylightManager? manager = SyrarixData.AnalysisManagerCollection.DaylightManager;
            // The latest display results and prewarm state are pulled before deciding whether the
            // manager is active.
            manager?.PullLatestDaylightDisplay();
            manager?.RefreshDisplayPrewarmState();
            // Example: an enabled manager with zero meshes and no prewarm request yields null.
            // ScheduleAnalysis then clears all drag state, and every later step this frame returns
            // early.
            _activeDaylightManager = manager != null &&
                ((manager.Enabled && manager.Count > 0) || manager.ShouldPrewarmDisplayBuffers)
                    ? manager
                    : null;
            _hasDaylightDisplayResults = false;
            _hasPreDrawObjectWork = false;
            _shadowsOn = false;
            // Runs before _isDynamicallyDragging is reset, using the transforms recorded by the
            // previous frame's PreDrawObject calls.
            ScheduleAnalysis();

            _isDynamicallyDragging = false;  // Will be set true when objects are being dragged
            var activeManager = _activeDaylightManager;
            if (activeManager == null)
            {
                return;
            }

            // Drag tracking state alone is enough to keep pre-draw work on, so ended drags are
            // finalized even with no results and no point cloud.
            _hasDaylightDisplayResults = HasDaylightDisplayResults(activeManager);
            _hasPreDrawObjectWork = activeManager != null &&
                (_hasDaylightDisplayResults ||
                SyrarixData.GlobalSettings.DisplayPointCloud.Active ||
                ShouldPrewarmPendingDisplay(activeManager) ||
                HasDaylightDynamicTrackingState());
            if (!_hasPreDrawObjectWork)
            {
                return;
            }

            // Renderer fill mode is treated like shadows here. PostDrawObjects later reads
            // ShadowsOn alone to pick the blend, so Renderer without shadows draws with alpha
            // blending.
            _shadowsOn = e.Display.DisplayPipelineAttributes.ShadowsOn || e.Display.DisplayPipelineAttributes.FillMode == DisplayPipelineAttributes.FrameBufferFillMode.Renderer;
        }

        /// <summary>
        /// Called for each object before Rhino draws it. On the first call per frame it records
        /// drag state, picks the display transform, and draws or queues the analysis mesh while
        /// hiding Rhino's draw. Later calls for the same object only handle selection outlines.
        /// </summary>
        protected override void PreDrawObject(DrawObjectEventArgs e)
        {
            base.PreDrawObject(e);

            // Don't draw analysis meshes when grips are being drawn (during transform)
            if (e.Display.DrawingGrips)
            {
                return;
            }

            var activeManager = _activeDaylightManager;
            if (activeManager == null)
            {
                return;
            }

            if (!_hasPreDrawObjectWork)
            {
                return;
            }

            Guid id = e.RhinoObject.Id;

            // Skip if we've already processed this object in this draw frame
            if (_visitedObjects.Contains(id))
            {
                // A hidden object that is selected or highlighted gets its outline. If the outline
                // cannot be built, Rhino draws the object itself so the selection stays visible. A
                // hidden object that is not selected stays hidden.
                if (_drawSuppressed.Contains(id))
                {
                    if (TryGetSelectionOverlayColor(e, out _))
                    {
                        if (DrawOrQueueSelectionOverlayForObjectIfNeeded(e, id))
                        {
                            e.DrawObject = false;
                            return;
                        }

                        e.DrawObject = true;
                        return;
                    }

                    e.DrawObject = false;
                }

                return;
            }

            _visitedObjects.Add(id);

            // Check if this object is tracked by the manager
            if (!activeManager.TryGetMesh(id, out BaseMesh mesh))
            {
                return;
            }

            // Get the object's dynamic transform (this is what gets applied during drag)
            // For non-dynamic transforms (one-time rotation), mesh.Xform is updated by the manager
            // For dynamic drags, RhinoObject.GetDynamicTransform returns the current drag transform
            Transform currentXform = Rhino.Geometry.Transform.Identity;
            // Objects being dragged report a dynamic transform; otherwise currentXform stays
            // identity.
            bool hasDynamicXform = e.RhinoObject.HasDynamicTransform;
            if (hasDynamicXform)
            {
                e.RhinoObject.GetDynamicTransform(out currentXform);
            }

            // A null analysis mesh still lets the drag tracking below run before the method
            // returns.
            activeManager.TryGetAnalysisMesh(id, out AnalysisMesh? analysisMesh);

            // When dragging, defer BVH refit to the timer (throttled) to keep UI responsive
            if (hasDynamicXform)
            {
                _isDynamicallyDragging = true;

                // Mark mesh as dynamic so MeshTransformer can skip expensive recompute
                mesh.IsDynamic = true;

                // Reset dirty flags so analysis doesn't recompute during drag
                if (analysisMesh != null)
                {
                    analysisMesh.MeshBuffers.MeshUpdate = UpdateType.None;
                }

                // Track this transform; changed meshes are refit in a throttled batch
                lock (_dynamicStateLock)
                {
                    _currentDynamicTransforms[id] = currentXform;
                    _lastDynamicDisplayTransforms[id] = currentXform;
                    _pendingDynamicIds.Add(id);
                }
            }
            else if (HasObjectDynamicTrackingState(id))
            {
                // No dynamic transform now but tracking state left over means the drag ended this
                // frame.
                HandleEndedDynamicObject(id, mesh, activeManager);
            }

            // Handle AnalysisMesh - draw with OpenGL
            if (analysisMesh == null)
            {
                return;
            }

            // Uses the live drag transform while dragging, or else one of the fallbacks in
            // GetObjectDisplayTransform.
            Transform displayTransform = GetObjectDisplayTransform(id, mesh, hasDynamicXform, currentXform);
            // Point clouds are skipped while dragging and for deferred-texture meshes. The flag
            // travels with the queued request into the batch draw.
            bool drawPointCloud = SyrarixData.GlobalSettings.DisplayPointCloud.Active &&
                analysisMesh.ValidPointCount > 0 &&
                !hasDynamicXform &&
                !analysisMesh.HasDeferredDisplayTexture;

            // Draw the raw point cloud only for meshes without analysis latent
            // data. Meshes with latent data receive point color buffers from the
            // normal analysis pipeline before the visible-mode shader pass.
            // When shadows are on, don't draw opaque point cloud meshes — their
            // opaque surfaces reach the CP, causing incorrect shading on other meshes.
            // Instead let the normal analysis pipeline draw them as meshes with RGB GLSL.
            if (SyrarixData.GlobalSettings.DisplayPointCloud.Active && !hasDynamicXform)
            {
                if (_shadowsOn || analysisMesh.LatentMap == null)
                {
                    AnalysisPointCloudDrawer.Draw(e, analysisMesh);
                }
            }

            // Without a LatentMap there is no analysis texture to draw, so Rhino draws the object
            // normally. When prewarming with bitmap data, GetMeshBuffers is called only to build
            // buffers ahead of time.
            if (analysisMesh.LatentMap == null)
            {
                if (ShouldPrewarmPendingDisplay(activeManager) && HasDisplayTextureData(analysisMesh))
                {
                    activeManager.GetMeshBuffers(id);
                }

                return;
            }

            // A null result means the buffers are not ready, and Rhino draws the object normally
            // this frame.
            MeshBuffers? buffers = activeManager.GetMeshBuffers(id);
            if (buffers is null)
            {
                return;
            }

            // With shadows, Rhino draws the object in white, and PostDrawObjects draws every
            // analysis mesh afterwards.
            if (_shadowsOn)
            {
                e.Display.DisplayPipelineAttributes.FrontDiffuse = Color.White;
                e.DrawObject = true;
            }
            else
            {
                // In wireframe mode, a selected or highlighted object has its mesh and outline
                // drawn now instead of queued.
                if (ShouldDrawSelectedWireframeAnalysisImmediately(e))
                {
                    DrawOpenGLMesh(e, analysisMesh, buffers, false, displayTransform);
                    if (drawPointCloud)
                    {
                        AnalysisPointCloudDrawer.Draw(e, analysisMesh);
                    }

                    // Rhino's native OpenGL draw path may leave texture/program
                    // state active after the last daylight draw. In wireframe
                    // display mode, that makes the selection overlay inherit
                    // the textured analysis shader, so immediate draw uses the
                    // plain overlay shader with a full white GL color below.
                    DrawOrQueueSelectionOverlayIfNeeded(e, analysisMesh, buffers, displayTransform, drawImmediately: true);
                }
                else
                {
                    // Otherwise the mesh joins the PostDrawObjects batch, and its outline is
                    // queued unless it is a candidate highlight.
                    _analysisDrawRequests.Add(new AnalysisDrawRequest(analysisMesh, buffers, displayTransform, drawPointCloud));
                    DrawOrQueueSelectionOverlayIfNeeded(e, analysisMesh, buffers, displayTransform);
                }

                // Hiding Rhino's draw avoids drawing the object twice; _drawSuppressed keeps it
                // hidden on repeat visits this frame.
                e.DrawObject = false;
                _drawSuppressed.Add(id);
            }
        }

        private static bool ShouldDrawSelectedWireframeAnalysisImmediately(DrawObjectEventArgs? e)
        {
            return e != null &&
                IsWireframeDisplayMode(e.Display?.Viewport) &&
                TryGetSelectionOverlayColor(e, out _);
        }

        /// <summary>
        /// Only a display mode whose English name is Wireframe matches, ignoring case.
        /// </summary>
        private static bool IsWireframeDisplayMode(RhinoViewport? viewport)
        {
            return viewport?.DisplayMode != null &&
                string.Equals(
                    viewport.DisplayMode.EnglishName,
                    "Wireframe",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Used on repeat visits to outline an object whose analysis mesh has a LatentMap and ready
        /// buffers. It returns true once buffers exist and the outline was drawn or queued. False
        /// tells the caller that Rhino should draw the object.
        /// </summary>
        private bool DrawOrQueueSelectionOverlayForObjectIfNeeded(DrawObjectEventArgs e, Guid id)
        {
            DaylightManager? activeManager = _activeDaylightManager;
            if (activeManager == null)
            {
                return false;
            }

            if (!activeManager.TryGetAnalysisMesh(id, out AnalysisMesh? analysisMesh) ||
                analysisMesh.LatentMap == null)
            {
                return false;
            }

            MeshBuffers? buffers = activeManager.GetMeshBuffers(id);
            if (buffers == null)
            {
                return false;
            }

            DrawOrQueueSelectionOverlayIfNeeded(
                e,
                analysisMesh,
                buffers,
                GetSelectionOverlayDisplayTransform(e.RhinoObject));
            return true;
        }

        /// <summary>
        /// Candidate highlights, and callers that ask for it, are drawn at once. Other outlines
        /// wait in _selectionOverlayRequests until PostDrawObjects, so they are drawn after the
        /// analysis batch and sit over it.
        /// </summary>
        private void DrawOrQueueSelectionOverlayIfNeeded(
            DrawObjectEventArgs e,
            AnalysisMesh analysisMesh,
            GLBuffersBase buffers,
            Transform displayTransform,
            bool drawImmediately = false)
        {
            if (!TryGetSelectionOverlayColor(e, out Color color))
            {
                return;
            }

            var request = new SelectionOverlayRequest(
                analysisMesh,
                buffers,
                displayTransform,
                color,
                IsSelectionMenuCandidateHighlight(e));

            if (drawImmediately || request.AlwaysInFront)
            {
                DrawSelectionOverlay(e, request);
                return;
            }

            _selectionOverlayRequests.Add(request);
        }

        /// <summary>
        /// Identity unless the object is dragging and its dynamic transform can be read.
        /// </summary>
        private static Transform GetSelectionOverlayDisplayTransform(RhinoObject? rhinoObject)
        {
            return rhinoObject != null && rhinoObject.HasDynamicTransform
                && rhinoObject.GetDynamicTransform(out Transform currentXform)
                ? currentXform
                : Transform.Identity;
        }

        /// <summary>
        /// Order matters: selection wins over a selection-menu candidate, which wins over plain
        /// highlighting. Any positive IsSelected or IsHighlighted result counts; no match returns
        /// Color.Empty and false.
        /// </summary>
        private static bool TryGetSelectionOverlayColor(DrawObjectEventArgs e, out Color color)
        {
            if (e.RhinoObject.IsSelected(true) > 0)
            {
                color = Rhino.ApplicationSettings.AppearanceSettings.SelectedObjectColor;
                return true;
            }

            if (IsSelectionMenuCandidateHighlight(e))
            {
                color = Rhino.ApplicationSettings.AppearanceSettings.EditCandidateColor;
                return true;
            }

            if (e.RhinoObject.IsHighlighted(true) > 0)
            {
                color = Rhino.ApplicationSettings.AppearanceSettings.TrackingColor;
                return true;
            }

            color = Color.Empty;
            return false;
        }

        /// <summary>
        /// Treated as a selection-menu candidate when drawn in AlwaysInFront depth mode with
        /// dynamic highlighting on and the object not selected.
        /// </summary>
        private static bool IsSelectionMenuCandidateHighlight(DrawObjectEventArgs e)
        {
            return e.Display.DepthMode == DepthMode.AlwaysInFront
                && Rhino.ApplicationSettings.ChooseOneObjectSettings.DynamicHighlight
                && e.RhinoObject.IsSelected(true) <= 0;
        }

        /// <summary>
        /// The finally block empties the queue even if a draw throws, so outlines never repeat into
        /// the next frame.
        /// </summary>
        private void DrawQueuedSelectionOverlays(DrawEventArgs e)
        {
            if (_selectionOverlayRequests.Count == 0)
            {
                return;
            }

            try
            {
                foreach (SelectionOverlayRequest request in _selectionOverlayRequests)
                {
                    DrawSelectionOverlay(e, request);
                }
            }
            finally
            {
                _selectionOverlayRequests.Clear();
            }
        }

        /// <summary>
        /// Draws the triangle edges as colored lines over the analysis mesh. Depth writing is off
        /// so the outline hides nothing, and depth testing is off for candidates so they show
        /// through other geometry. Pops mirror the pushes in reverse order.
        /// </summary>
        private void DrawSelectionOverlay(DrawEventArgs e, SelectionOverlayRequest request)
        {
            GLBuffersBase? buffers = request.Buffers;
            if (request.AnalysisMesh == null || buffers == null || buffers.VaoId == 0 || buffers.IndexCount == 0)
            {
                return;
            }

            DisplayPipeline dp = e.Display;
            using var clipScope = new DisplayPipelineClipScope(dp);
            dp.PushModelTransform(request.AnalysisMesh.ComposeDisplayTransform(request.DisplayTransform));
            dp.PushDepthTesting(!request.AlwaysInFront);
            dp.PushDepthWriting(false);
            dp.PushCullFaceMode(CullFaceMode.DrawFrontAndBack);

            try
            {
                using var effectStateScope = new OpenGLStateScope(true);
                using var _ = new OpenGLClippingPlaneScope(e);

                GLWrapper.glMatrixMode(GLWrapper.GL_PROJECTION);
                GLWrapper.glLoadMatrixf(dp.GetOpenGLCameraToClip());

                _modelMatrix = dp.GetOpenGLWorldToCamera(true);
                GLWrapper.glMatrixMode(GLWrapper.GL_MODELVIEW);
                GLWrapper.glLoadMatrixf(_modelMatrix);

                // LEQUAL lets lines lying exactly at the surface depth pass.
                GLWrapper.glDepthFunc(GLWrapper.GL_LEQUAL);
                GLWrapper.glDisable(GLWrapper.GL_TEXTURE_2D);
                // Line polygon mode turns each triangle into its three edges; candidates get
                // 2-pixel lines.
                GLWrapper.glPolygonMode(GLWrapper.GL_FRONT_AND_BACK, GLWrapper.GL_LINE);
                GLWrapper.glLineWidth(request.AlwaysInFront ? 2.0f : 1.0f);
                // Color channels are mapped from 0..255 to 0..1; for example, R = 255 gives 1.0
                // and R = 51 gives 0.2.
                GLWrapper.glColor4f(
                    request.Color.R / 255.0f,
                    request.Color.G / 255.0f,
                    request.Color.B / 255.0f,
                    FilteredSurfaceAlpha);
                GLWrapper.glBindVertexArray(buffers.VaoId);
                GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, buffers.Ibo);
                // Uses Ibo with IndexCount, the values checked above, rather than the DrawIbo used
                // by the analysis passes.
                GLWrapper.glDrawElements(GLWrapper.GL_TRIANGLES, buffers.IndexCount, GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);
            }
            finally
            {
                GLWrapper.glBindVertexArray(0);
                dp.PopCullFaceMode();
                dp.PopDepthWriting();
                dp.PopDepthTesting();
                dp.PopModelTransform();
            }
        }

        /// <summary>
        /// Runs after Rhino's objects have drawn. It manages the drag timer and value-label
        /// polling, then draws the queued batch, or every cached analysis mesh in shadow mode,
        /// followed by the queued outlines.
        /// </summary>
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // During a drag, the value label is paused and the timer keeps redraws coming so that
            // ScheduleAnalysis runs.
            if (_isDynamicallyDragging)
            {
                SyrarixData.MouseCallback.Enabled = false;
                if (!_timer!.Enabled)
                {
                    _timer.Start();
                }
            }
            else
            {
                // Keep value-label polling active while the panel is open and the
                // Value Label toggle is on, regardless of whether a view has gone
                // stale. This avoids a flicker where the legend disappears for a
                // couple of mouse moves after a viewport invalidate.
                SyrarixData.MouseCallback.Enabled =
                    SyrarixData.IsSyrarixPanelVisible &&
                    SyrarixData.GlobalSettings.DisplayValueLabel.Active;
                if (_timer!.Enabled)
                {
                    _timer.Stop();
                }
            }

            DaylightManager? manager = _activeDaylightManager;
            // With no manager the queued lists stay filled, but PreDrawObjects clears them at the
            // start of the next frame.
            if (manager == null)
            {
                return;
            }

            // Consume the deferred value label refresh now, before
            // inspect-mode cleanup or daylight-disabled early returns.
            AnalysisViewportUpdateScheduler.ConsumePendingValueLabelRefresh();

            // Inspect mode drops this frame's queued draws, and so does a frame with no results,
            // below.
            if (IsInspectGeometryModeActive())
            {
                _analysisDrawRequests.Clear();
                _selectionOverlayRequests.Clear();
                return;
            }

            if (!_hasDaylightDisplayResults)
            {
                _analysisDrawRequests.Clear();
                _selectionOverlayRequests.Clear();
                return;
            }

            if (!_shadowsOn)
            {
                try
                {
                    // Runtime meshes are taken from the cache here, since the queue was filled
                    // only from objects passed to PreDrawObject.
                    AppendRuntimeAnalysisMeshDrawRequests(manager);
                    DrawAnalysisMeshBatch(e, _analysisDrawRequests, blend: false);
                }
                finally
                {
                    _analysisDrawRequests.Clear();
                }

                DrawQueuedSelectionOverlays(e);
                return;
            }

            // Blend is true here only with real shadows; Renderer fill mode alone draws with alpha
            // blending.
            bool shadowsOn = e.Display.DisplayPipelineAttributes.ShadowsOn;

            // Every cached mesh with a LatentMap is drawn one at a time, using its non-dragging
            // display transform.
            foreach (var analysisMesh in manager.AnalysisMeshesCache)
            {
                if (analysisMesh.LatentMap == null)
                    continue;

                MeshBuffers? buffers = manager.GetMeshBuffers(analysisMesh.Id);
                if (buffers != null)
                {
                    Transform displayTransform = Transform.Identity;
                    if (manager.TryGetMesh(analysisMesh.Id, out BaseMesh mesh))
                    {
                        displayTransform = GetObjectDisplayTransform(
                            analysisMesh.Id,
                            mesh,
                            isDynamic: false,
                            currentXform: Transform.Identity);
                    }

                    DrawOpenGLMesh(e, analysisMesh, buffers, shadowsOn, displayTransform);
                }
            }

            DrawQueuedSelectionOverlays(e);
        }

        /// <summary>
        /// Draws the value label as a dot, only in the viewport the mouse callback last used,
        /// padded with two spaces on each side.
        /// </summary>
        protected override void DrawOverlay(DrawEventArgs e)
        {
            if (SyrarixData.MouseCallback?.IsTerrainValueLabel == true)
            {
                return;
            }

            //Draw ValueLabel only in daylight mode
            if (SyrarixData.MouseCallback.Enabled)
            {
                var lastView = SyrarixData.MouseCallback.LastView;
                if (lastView == null || e.Viewport.Id != lastView.ActiveViewport.Id)
                {
                    return;
                }

                var valueLabel = SyrarixData.MouseCallback.ValueLabel;
                if (valueLabel != null)
                {
                    System.Drawing.Point screenCoordinate = SyrarixData.MouseCallback.GetValueLabelScreenPoint(
                        e.Display.DpiScale);
                    string text = "  " + valueLabel.Text + "  ";
                    e.Display.DrawDot(screenCoordinate.X, screenCoordinate.Y, text, Color.Black, Color.White);
                }
            }
        }

        /// <summary>
        /// True as soon as one cached mesh has a LatentMap; an empty cache gives false.
        /// </summary>
        private static bool HasDaylightDisplayResults(DaylightManager manager)
        {
            if (manager == null)
            {
                return false;
            }

            foreach (var analysisMesh in manager.AnalysisMeshesCache)
            {
                if (analysisMesh.LatentMap != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds runtime meshes that have a LatentMap and ready buffers to the batch. Their
        /// transform is looked up as not dragging, so the point-cloud flag skips the dragging
        /// check.
        /// </summary>
        private void AppendRuntimeAnalysisMeshDrawRequests(DaylightManager manager)
        {
            foreach (var analysisMesh in manager.AnalysisMeshesCache)
            {
                if (!analysisMesh.IsRuntimeMesh || analysisMesh.LatentMap == null)
                {
                    continue;
                }

                MeshBuffers? buffers = manager.GetMeshBuffers(analysisMesh.Id);
                if (buffers == null)
                {
                    continue;
                }

                Transform displayTransform = GetObjectDisplayTransform(
                    analysisMesh.Id,
                    analysisMesh,
                    isDynamic: false,
                    currentXform: Transform.Identity);
                bool drawPointCloud = SyrarixData.GlobalSettings.DisplayPointCloud.Active &&
                    analysisMesh.ValidPointCount > 0 &&
                    !analysisMesh.HasDeferredDisplayTexture;
                _analysisDrawRequests.Add(new AnalysisDrawRequest(
                    analysisMesh,
                    buffers,
                    displayTransform,
                    drawPointCloud));
            }
        }

        private static bool ShouldPrewarmPendingDisplay(DaylightManager? manager)
        {
            return manager != null && manager.ShouldPrewarmDisplayBuffers;
        }

        /// <summary>
        /// Requires the inspect conduit to exist and be enabled, and the InspectGeometry setting to
        /// be on.
        /// </summary>
        private static bool IsInspectGeometryModeActive()
        {
            return SyrarixData.InspectConduit != null &&
                   SyrarixData.InspectConduit.Enabled &&
                   SyrarixData.GlobalSettings.InspectGeometry.Active;
        }

        /// <summary>
        /// Draw a coherent analysis-mesh set from PostDrawObjects, after
        /// Rhino's native object pipeline has finished. The model transform
        /// stack here starts empty, but camera composition intentionally
        /// uses each mesh display transform independently.
        /// </summary>
        private void DrawAnalysisMeshBatch(DrawEventArgs e, List<AnalysisDrawRequest> requests, bool blend)
        {
            // The projection is loaded once for the batch; the model-view matrix is reloaded only
            // when the display transform changes.
            if (requests == null || requests.Count == 0)
            {
                return;
            }
            DisplayPipeline dp = e.Display;
            using var clipScope = new DisplayPipelineClipScope(dp);
            dp.PushDepthTesting(true);
            dp.PushDepthWriting(true);
            dp.PushCullFaceMode(CullFaceMode.DrawFrontAndBack);

            // Tracks whether a model transform is on the pipeline stack, so the finally block can
            // pop it if a draw throws.
            bool modelTransformPushed = false;
            Transform pushedModelTransform = Transform.Unset;
            try
            {
                using (new OpenGLStateScope(true))
                using (new OpenGLClippingPlaneScope(e))
                {
                    GLWrapper.glMatrixMode(GLWrapper.GL_PROJECTION);
                    GLWrapper.glLoadMatrixf(dp.GetOpenGLCameraToClip());

                    // With blend, the texture is multiplied into what is already drawn (result =
                    // source × destination, e.g. 0.5 × 0.6 = 0.3). A polygon offset pulls the
                    // faces toward the camera so they pass the depth test over the coplanar
                    // surface. Otherwise standard alpha blending is used.
                    if (blend)
                    {
                        GLWrapper.glDepthFunc(GLWrapper.GL_LEQUAL);
                        GLWrapper.glEnable(GLWrapper.GL_POLYGON_OFFSET_FILL);
                        GLWrapper.glPolygonOffset(-1.0f, -1.0f);
                        GLWrapper.glEnable(GLWrapper.GL_BLEND);
                        GLWrapper.glBlendFunc(GLWrapper.GL_DST_COLOR, GLWrapper.GL_ZERO);
                    }
                    else
                    {
                        GLWrapper.glDepthFunc(GLWrapper.GL_LEQUAL);
                        GLWrapper.glEnable(GLWrapper.GL_BLEND);
                        GLWrapper.glBlendFunc(GLWrapper.GL_SRC_ALPHA, GLWrapper.GL_ONE_MINUS_SRC_ALPHA);
                    }

                    // The white color and the GL_GREATER 0 alpha test let the texture through
                    // unchanged while discarding fully transparent texels.
                    GLWrapper.glColor4f(1f, 1f, 1f, 1f);
                    GLWrapper.glEnable(GLWrapper.GL_TEXTURE_2D);
                    GLWrapper.glEnable(GLWrapper.GL_ALPHA_TEST);
                    GLWrapper.glAlphaFunc(GLWrapper.GL_GREATER, 0.0f);

                    foreach (AnalysisDrawRequest request in requests)
                    {
                        AnalysisMesh? analysisMesh = request.AnalysisMesh;
                        MeshBuffers? buffers = request.Buffers;
                        // Requests without a VAO, draw indices or a texture are skipped silently.
                        if (analysisMesh == null ||
                            buffers == null ||
                            buffers.VaoId == 0 ||
                            buffers.DrawIbo == 0 ||
                            buffers.DrawIndexCount <= 0 ||
                            buffers.TextureId == 0)
                        {
                            continue;
                        }

                        Transform displayTransform = analysisMesh.ComposeDisplayTransform(request.DisplayTransform);
                        // Consecutive requests with the same transform share one push. Example:
                        // transforms A, A, B push A, draw twice, pop, then push B.
                        if (!modelTransformPushed ||
                            !TransformsAreClose(pushedModelTransform, displayTransform))
                        {
                            if (modelTransformPushed)
                            {
                                dp.PopModelTransform();
                            }
                            dp.PushModelTransform(displayTransform);
                            modelTransformPushed = true;
                            pushedModelTransform = displayTransform;
                            // The world-to-camera matrix, including the pushed model transform, is
                            // reloaded into GL_MODELVIEW so the raw GL draws follow it.
                            _modelMatrix = dp.GetOpenGLWorldToCamera(true);
                            GLWrapper.glMatrixMode(GLWrapper.GL_MODELVIEW);
                            GLWrapper.glLoadMatrixf(_modelMatrix);
                        }
                        // excludedBasePass is set only for the alpha-blended pass, so in that pass
                        // each mesh gets its gray base first.
                        DrawAnalysisMeshBuffers(analysisMesh, buffers, excludedBasePass: !blend);
                    }

                    if (modelTransformPushed)
                    {
                        dp.PopModelTransform();
                        modelTransformPushed = false;
                    }
                    GLWrapper.glBindVertexArray(0);
                    GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);
                    GLWrapper.glDisable(GLWrapper.GL_TEXTURE_2D);
                    // Point clouds are drawn after the meshes, still inside the GL state scope.
                    DrawAnalysisPointClouds(e, requests);
                }

                // Clip sections are drawn after the GL state scopes close, each with its mesh's
                // composed transform.
                DrawAnalysisClipSections(e, requests);
            }
            finally
            {
                if (modelTransformPushed)
                {
                    dp.PopModelTransform();
                }
                GLWrapper.glBindVertexArray(0);
                dp.PopCullFaceMode();
                dp.PopDepthWriting();
                dp.PopDepthTesting();
            }
        }

        /// <summary>
        /// Fills the shared scratch list with the active clip planes; when there are none it
        /// returns before touching any mesh. Meshes without a texture are skipped.
        /// </summary>
        private static void DrawAnalysisClipSections(DrawEventArgs e, List<AnalysisDrawRequest> requests)
        {
            List<DisplayClipPlaneEquation> equations = _clipSectionPlaneScratch;
            equations.Clear();
            DisplayClipPlaneProvider.GetActiveClipPlanes(
                e?.RhinoDoc,
                e?.Viewport,
                equations);
            if (equations.Count == 0)
            {
                return;
            }

            foreach (AnalysisDrawRequest request in requests)
            {
                AnalysisMesh? analysisMesh = request.AnalysisMesh;
                MeshBuffers? buffers = request.Buffers;
                if (analysisMesh == null ||
                    buffers == null ||
                    buffers.TextureId == 0)
                {
                    continue;
                }

                AnalysisClipSectionDrawer.Draw(
                    e,
                    analysisMesh,
                    analysisMesh.ComposeDisplayTransform(request.DisplayTransform),
                    equations);
            }
        }

        /// <summary>
        /// Collects the flagged meshes into one list and passes it in a single call, even when the
        /// list is empty.
        /// </summary>
        private static void DrawAnalysisPointClouds(DrawEventArgs e, List<AnalysisDrawRequest> requests)
        {
            var analysisMeshes = new List<AnalysisMesh>(requests.Count);
            foreach (AnalysisDrawRequest request in requests)
            {
                if (request.DrawPointCloud && request.AnalysisMesh != null)
                {
                    analysisMeshes.Add(request.AnalysisMesh);
                }
            }

            AnalysisPointCloudDrawer.Draw(e, analysisMeshes);
        }

        /// <summary>
        /// Draw a mesh using raw OpenGL with proper shader handling
        /// </summary>
        private void DrawOpenGLMesh(DrawEventArgs e, AnalysisMesh analysisMesh, GLBuffersBase buffers, bool blend, Transform transform)
        {
            // Single-mesh path used for the immediate wireframe draw and the shadow-mode loop.
            // Unlike the non-blend batch, it always enables the polygon offset.
            var dp = e.Display;
            using (new DisplayPipelineClipScope(dp))
            {
                // Push the model transform for dynamic analysis updates
                dp.PushModelTransform(analysisMesh.ComposeDisplayTransform(transform));
                dp.PushDepthTesting(true);
                dp.PushDepthWriting(true);
                dp.PushCullFaceMode(CullFaceMode.DrawFrontAndBack);

                try
                {
                    using var effectStateScope = new OpenGLStateScope(true);
                    using var _ = new OpenGLClippingPlaneScope(e);

                    // Set up projection matrix
                    GLWrapper.glMatrixMode(GLWrapper.GL_PROJECTION);
                    GLWrapper.glLoadMatrixf(dp.GetOpenGLCameraToClip());

                    _modelMatrix = dp.GetOpenGLWorldToCamera(true);
                    GLWrapper.glMatrixMode(GLWrapper.GL_MODELVIEW);
                    GLWrapper.glLoadMatrixf(_modelMatrix);

                    // Blend multiplies onto the framebuffer, as in DrawAnalysisMeshBatch.
                    if (blend)
                    {
                        GLWrapper.glBlendFunc(GLWrapper.GL_DST_COLOR, GLWrapper.GL_ZERO);
                    }
                    else
                    {
                        // Standard alpha blending for first pass
                        GLWrapper.glBlendFunc(GLWrapper.GL_SRC_ALPHA, GLWrapper.GL_ONE_MINUS_SRC_ALPHA);
                    }

                    // Configure depth and blending state
                    GLWrapper.glDepthFunc(GLWrapper.GL_LEQUAL);
                    GLWrapper.glEnable(GLWrapper.GL_POLYGON_OFFSET_FILL);
                    GLWrapper.glPolygonOffset(-1.0f, -1.0f);
                    GLWrapper.glEnable(GLWrapper.GL_BLEND);
                    GLWrapper.glEnable(GLWrapper.GL_ALPHA_TEST);
                    GLWrapper.glAlphaFunc(GLWrapper.GL_GREATER, 0.0f);  // Discard only fully transparent (alpha = 0) pixels

                    // Bind VAO and use IBO for drawing
                    GLWrapper.glBindVertexArray(buffers.VaoId);
                    GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, buffers.DrawIbo);

                    // Draw the mesh with shaders already bound by the analysis pipeline
                    DrawAnalysisMeshBuffers(analysisMesh, buffers, excludedBasePass: !blend);

                    // Restore state
                    GLWrapper.glBindVertexArray(0);
                    GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);
                }
                finally
                {
                    GLWrapper.glBindVertexArray(0);
                    dp.PopCullFaceMode();
                    dp.PopDepthWriting();
                    dp.PopDepthTesting();
                    dp.PopModelTransform();
                }
            }

            // The clip section is drawn after all pipeline state has been popped, and it receives
            // the transform as passed in.
            AnalysisClipSectionDrawer.Draw(
                e,
                analysisMesh,
                transform);
        }

        /// <summary>
        /// Draws one mesh's analysis using the VAO and matrices the caller set up. It draws an
        /// optional gray base, then one of three things: separate front and back textures, a
        /// textured front with a gray inactive back, or the texture on both sides.
        /// </summary>
        private void DrawAnalysisMeshBuffers(
            AnalysisMesh analysisMesh,
            GLBuffersBase buffers,
            bool excludedBasePass)
        {
            if (analysisMesh == null || buffers == null ||
                buffers.VaoId == 0 || buffers.DrawIbo == 0 || buffers.DrawIndexCount <= 0)
            {
                return;
            }

            GLWrapper.glBindVertexArray(buffers.VaoId);
            GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, buffers.DrawIbo);

            // With the callers' LEQUAL depth test, the textured pass below can draw over the base
            // at the same depth.
            if (excludedBasePass)
            {
                // The analysis shader expects binary alpha here: fully visible
                // results pass and fully transparent result texels fail through
                // the alpha test. Draw the excluded geometry through that same
                // alpha channel, but with neutral luminance and an opaque alpha
                // sample so the base surface stays constant for every view.
                GLWrapper.glDisable(GLWrapper.GL_TEXTURE_2D);
                GLWrapper.glColor4f(
                    FilteredSurfaceShade,
                    FilteredSurfaceShade,
                    FilteredSurfaceShade,
                    FilteredSurfaceAlpha);
                GLWrapper.glDrawElements(
                    (uint)GLWrapper.GL_TRIANGLES,
                    buffers.DrawIndexCount,
                    (uint)GLWrapper.GL_UNSIGNED_INT,
                    IntPtr.Zero);
                // Restores white and texturing so the result pass is not tinted gray.
                GLWrapper.glColor4f(1.0f, 1.0f, 1.0f, FilteredSurfaceAlpha);
                GLWrapper.glEnable(GLWrapper.GL_TEXTURE_2D);
            }

            if (analysisMesh.HasBackResults)
            {
                // Scaled decimation can leave the front result transparent for
                // a source triangle while the back result remains visible.
                // Draw the faces directly so those surviving back areas render
                // correctly in both active and inactive back-face modes.
                if (buffers is MeshBuffers meshBuffers && meshBuffers.BackTextureId != 0)
                {
                    // Back-face culling leaves only the front faces for the front texture; the
                    // second pass culls front faces to draw the back faces with BackTextureId.
                    GLWrapper.glEnable(GLWrapper.GL_CULL_FACE);
                    GLWrapper.glCullFace(GLWrapper.GL_BACK);
                    GLWrapper.glColor4f(1.0f, 1.0f, 1.0f, 1.0f);
                    GLWrapper.glEnable(GLWrapper.GL_TEXTURE_2D);
                    GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, meshBuffers.TextureId);
                    GLWrapper.glDrawElements(
                        (uint)GLWrapper.GL_TRIANGLES,
                        meshBuffers.DrawIndexCount,
                        (uint)GLWrapper.GL_UNSIGNED_INT,
                        IntPtr.Zero);

                    GLWrapper.glCullFace(GLWrapper.GL_FRONT);
                    GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, meshBuffers.BackTextureId);
                    GLWrapper.glDrawElements(
                        (uint)GLWrapper.GL_TRIANGLES,
                        meshBuffers.DrawIndexCount,
                        (uint)GLWrapper.GL_UNSIGNED_INT,
                        IntPtr.Zero);
                    // Culling is switched off again and the method returns, skipping the single-
                    // and double-sided paths.
                    GLWrapper.glDisable(GLWrapper.GL_CULL_FACE);
                    return;
                }
            }

            // A mesh that supports two-sided results shows a gray back side while double-sided
            // analysis is off; a missing manager counts as off.
            if (analysisMesh.SupportsTwoSidedResults &&
                _activeDaylightManager?.DoubleSidedAnalysis.Active != true)
            {
                DrawSingleSidedAnalysisMeshWithInactiveBackFace(buffers);
            }
            else
            {
                // Both sides get the same texture, with culling left as the caller set it.
                GLWrapper.glColor4f(1.0f, 1.0f, 1.0f, 1.0f);
                GLWrapper.glEnable(GLWrapper.GL_TEXTURE_2D);
                GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, buffers.TextureId);
                GLWrapper.glDrawElements(
                    (uint)GLWrapper.GL_TRIANGLES,
                    buffers.DrawIndexCount,
                    (uint)GLWrapper.GL_UNSIGNED_INT,
                    IntPtr.Zero);
            }

        }

        /// <summary>
        /// Front faces get the texture and back faces the flat InactiveBackFaceShade gray. White,
        /// texturing and no culling are restored afterwards for later draws.
        /// </summary>
        private static void DrawSingleSidedAnalysisMeshWithInactiveBackFace(GLBuffersBase buffers)
        {
            GLWrapper.glEnable(GLWrapper.GL_CULL_FACE);
            GLWrapper.glCullFace(GLWrapper.GL_BACK);
            GLWrapper.glColor4f(1.0f, 1.0f, 1.0f, 1.0f);
            GLWrapper.glEnable(GLWrapper.GL_TEXTURE_2D);
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, buffers.TextureId);
            GLWrapper.glDrawElements(
                (uint)GLWrapper.GL_TRIANGLES,
                buffers.DrawIndexCount,
                (uint)GLWrapper.GL_UNSIGNED_INT,
                IntPtr.Zero);

            GLWrapper.glCullFace(GLWrapper.GL_FRONT);
            // Unbinding the texture keeps the gray back pass from sampling it.
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);
            GLWrapper.glDisable(GLWrapper.GL_TEXTURE_2D);
            GLWrapper.glColor4f(InactiveBackFaceShade, InactiveBackFaceShade, InactiveBackFaceShade, 1.0f);
            GLWrapper.glDrawElements(
                (uint)GLWrapper.GL_TRIANGLES,
                buffers.DrawIndexCount,
                (uint)GLWrapper.GL_UNSIGNED_INT,
                IntPtr.Zero);
            GLWrapper.glColor4f(1.0f, 1.0f, 1.0f, 1.0f);
            GLWrapper.glEnable(GLWrapper.GL_TEXTURE_2D);
            GLWrapper.glDisable(GLWrapper.GL_CULL_FACE);
        }
    }
}
