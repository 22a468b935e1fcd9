/*
 * Draws Views analysis results in Rhino viewports and feeds live object drags back into that
 * analysis. At the start of each frame, PreDrawObjects picks the enabled ViewsManager and calls
 * ScheduleAnalysis. PreDrawObject then records the drag transforms of managed meshes and emitters
 * under _dynamicStateLock, or settles their state once a drag has ended. ScheduleAnalysis runs at
 * most once per ProcessIntervalMs: it snapshots the pending transforms, pushes only the changed
 * ones to the manager and triggers a single analysis. PostDrawObjects either uploads isovist
 * geometry and colour into IsovistBuffers when their versions change, or, in multiple mode, draws
 * each analysis mesh texture; DrawForeground draws the single isovist and curve markers, and
 * DrawOverlay draws the hover value label.
 */
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.SceneGeneration;
using OpenGL;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace syrarix;

class ViewsConduit : Rhino.Display.DisplayConduit
{
    /// <summary>
    /// Holds the world-to-camera matrix last loaded into GL_MODELVIEW; each draw method overwrites
    /// it before drawing.
    /// </summary>
    private float[] _modelMatrix;
    /// <summary>
    /// Captured in PreDrawObjects, and null unless the manager is enabled, so that every
    /// PreDrawObject call and ScheduleAnalysis in one frame act on the same choice.
    /// </summary>
    private ViewsManager _activeManager;
    /// <summary>
    /// Holds the GPU buffers of the single isovist mesh. The uploaded geometry and colour versions
    /// are compared with the manager's versions, so PostDrawObjects re-uploads only what changed.
    /// The texture is either an interop texture filled from a device bitmap or a host texture
    /// filled from a byte array.
    /// </summary>
    private sealed class IsovistBuffers : GLBuffersBase
    {
        private int _textureWidth;
        private int _textureHeight;
        /// <summary>
        /// Set only for textures made by EnsureInteropTexture; CleanupTexture relies on it to
        /// unregister the texture from OptixManager before freeing it.
        /// </summary>
        private bool _textureUsesInteropSwizzle;

        /// <summary>
        /// A value of -1 means nothing is uploaded; the cleanup methods restore -1 so the next
        /// version check in PostDrawObjects or EnsureTexture uploads again.
        /// </summary>
        public int UploadedGeometryVersion = -1;
        public int UploadedColorVersion = -1;

        /// <summary>
        /// Expects vertices as flat xyz triples. Previous mesh buffers are freed first, and because
        /// that resets UploadedGeometryVersion, the caller sets the version only after this
        /// returns.
        /// </summary>
        public void UploadGeometry(float[] vertices, int[] indices)
        {
            CleanupMeshBuffers();
            GLWrapper.glGenBuffers(1, out uint[] vbos);
            VboVertices = vbos[0];
            GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, VboVertices);
            // The fixed block pins the array while GL copies it; the byte size is the element
            // count times four.
            unsafe { fixed (float* ptr = vertices) { GLWrapper.glBufferData(GLWrapper.GL_ARRAY_BUFFER, vertices.Length * sizeof(float), (IntPtr)ptr, GLWrapper.GL_STATIC_DRAW); } }

            // Builds one UV pair per xyz vertex, so 300 vertex floats give 100 vertices and 200 UV
            // floats. Every UV is 0.5, so all vertices sample the middle of the texture and the
            // whole isovist takes a single colour from it.
            float[] uvs = new float[vertices.Length / 3 * 2];
            for (int i = 0; i < uvs.Length; i++)
                uvs[i] = 0.5f;
            GLWrapper.glGenBuffers(1, out uint[] vbos2);
            VboUvs = vbos2[0];
            GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, VboUvs);
            unsafe { fixed (float* ptr = uvs) { GLWrapper.glBufferData(GLWrapper.GL_ARRAY_BUFFER, uvs.Length * sizeof(float), (IntPtr)ptr, GLWrapper.GL_STATIC_DRAW); } }

            IndexCount = indices.Length;
            GLWrapper.glGenBuffers(1, out uint[] ibos);
            Ibo = ibos[0];
            GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, Ibo);
            unsafe { fixed (int* ptr = indices) { GLWrapper.glBufferData(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, indices.Length * sizeof(int), (IntPtr)ptr, GLWrapper.GL_STATIC_DRAW); } }

            // The VAO is configured only after the vertex, UV and index buffers all exist, so it
            // can bind all three.
            ConfigureVAO();
        }

        /// <summary>
        /// Returns true only when a new texture was allocated, which tells EnsureTexture it must
        /// copy the device bitmap even if the colour version is unchanged. Returns false when an
        /// interop texture of the same size already exists.
        /// </summary>
        public bool EnsureInteropTexture(int width, int height)
        {
            if (TextureId != 0 && _textureWidth == width && _textureHeight == height && _textureUsesInteropSwizzle)
                return false;

            // Freeing through CleanupTexture unregisters any previous interop texture before the
            // new one replaces it.
            CleanupTexture();
            TextureId = AllocateTexture(null, width, height);
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, TextureId);
            // The swizzle swaps red and blue so that texels written by
            // the interop copy show in the right channels; host uploads must not keep it, which is
            // why UploadHostTexture drops an interop texture first.
            GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_SWIZZLE_R, GLWrapper.GL_BLUE);
            GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_SWIZZLE_B, GLWrapper.GL_RED);
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);
            _textureWidth = width;
            _textureHeight = height;
            _textureUsesInteropSwizzle = true;
            // The new texture is empty, so the colour version is reset to force the next copy.
            UploadedColorVersion = -1;
            return true;
        }

        /// <summary>
        /// Switching from interop to host drops the swizzled texture. CleanupTexture zeroes the
        /// stored size, so the size check below then reallocates a texture without the swizzle.
        /// </summary>
        public void UploadHostTexture(byte[] pixels, int width, int height)
        {
            if (_textureUsesInteropSwizzle)
                CleanupTexture();

            // A texture of the same size is updated in place; a missing texture or any size change
            // reallocates it.
            if (TextureId == 0 || _textureWidth != width || _textureHeight != height)
                ReallocateTexture(ref TextureId, pixels, width, height);
            else
                UpdateTexturePixels(pixels, width, height);

            _textureWidth = width;
            _textureHeight = height;
        }

        /// <summary>
        /// Resetting the version here means any path that drops the mesh buffers forces a fresh
        /// geometry upload.
        /// </summary>
        public override void CleanupMeshBuffers()
        {
            UploadedGeometryVersion = -1;
            base.CleanupMeshBuffers();
        }

        /// <summary>
        /// Only interop textures were registered with OptixManager, so only they are unregistered.
        /// The size and colour version are reset so both upload paths start over.
        /// </summary>
        public override void CleanupTexture()
        {
            if (_textureUsesInteropSwizzle && TextureId != 0)
                OptixManager.UnregisterGLBitmapTexture(TextureId);

            _textureUsesInteropSwizzle = false;
            _textureWidth = 0;
            _textureHeight = 0;
            UploadedColorVersion = -1;
            base.CleanupTexture();
        }
    }

    /// <summary>
    /// Minimum gap between ScheduleAnalysis passes. For example, with frames at 0, 10, 20, 30 and
    /// 40 ms, only the frames at 0 and 40 ms process transforms.
    /// </summary>
    private const int ProcessIntervalMs = 33;
    /// <summary>
    /// Largest difference allowed per matrix entry in TransformsAreClose for two transforms to
    /// count as unchanged.
    /// </summary>
    private const double DynamicTransformTolerance = 1e-6;
    /// <summary>
    /// Grey level used for the back faces of single-sided meshes when double-sided analysis is off.
    /// </summary>
    private const float InactiveBackFaceShade = 0.28f;

    private readonly IsovistBuffers _buffers = new();
    /// <summary>
    /// MinValue makes the first ScheduleAnalysis call pass the interval check.
    /// </summary>
    private DateTime _lastProcessTime = DateTime.MinValue;

    //Object management
    private readonly HashSet<Guid> _visitedObjects = [];

    /// <summary>
    /// Ids whose drawing was suppressed this frame. Later PreDrawObject calls for the same object
    /// skip all other work but still need this to hide it again.
    /// </summary>
    private readonly HashSet<Guid> _drawSuppressed = [];
    /// <summary>
    /// Ids with a drag transform not yet pushed to the manager. PreDrawObject adds to it and
    /// ScheduleAnalysis drains it, both under _dynamicStateLock.
    /// </summary>
    private readonly HashSet<Guid> _pendingDynamicIds = [];
    /// <summary>
    /// Emitter ids seen with a drag transform. Membership makes ScheduleAnalysis send the transform
    /// as a live source transform, and makes HandleEndedDynamicObject re-run the analysis with
    /// EmitterChanged. Unlike the collections around it, it is not guarded by _dynamicStateLock.
    /// </summary>
    private readonly HashSet<Guid> _dynamicSourceIds = [];
    /// <summary>
    /// Latest drag transform for each pending id, consumed by the next ScheduleAnalysis pass.
    /// </summary>
    private readonly Dictionary<Guid, Transform> _currentDynamicTransforms = [];
    /// <summary>
    /// The transform last pushed to the manager for each id. It is the baseline that lets
    /// ScheduleAnalysis skip transforms that have not moved.
    /// </summary>
    private readonly Dictionary<Guid, Transform> _lastProcessedTransforms = [];
    /// <summary>
    /// Last drag transform shown for each id. It survives the end of a drag, so
    /// GetObjectDisplayTransform can keep drawing the mesh there until the commit is cleared.
    /// </summary>
    private readonly Dictionary<Guid, Transform> _lastDynamicDisplayTransforms = [];
    /// <summary>
    /// Scratch collections reused by every ScheduleAnalysis pass to avoid allocating each time;
    /// their contents are only meaningful during one pass.
    /// </summary>
    private readonly HashSet<Guid> _schedulePendingIds = [];
    private readonly Dictionary<Guid, Transform> _scheduleCurrentTransforms = [];
    private readonly Dictionary<Guid, Transform> _scheduleLastProcessedTransforms = [];
    private readonly HashSet<Guid> _scheduleStillPendingIds = [];
    private readonly Dictionary<Guid, Transform> _scheduleStillCurrentTransforms = [];
    private readonly Dictionary<Guid, Transform> _scheduleProcessedTransforms = [];
    /// <summary>
    /// Guards _pendingDynamicIds, _currentDynamicTransforms, _lastProcessedTransforms and
    /// _lastDynamicDisplayTransforms.
    /// </summary>
    private readonly object _dynamicStateLock = new();
    /// <summary>
    /// Set to 1 while a ScheduleAnalysis pass holds the snapshot and 0 otherwise; it is only
    /// changed through Interlocked.Exchange.
    /// </summary>
    private int _dynamicAnalysisRunning;
    private ulong _dynamicObjectVersion;
    private readonly System.Timers.Timer _timer;
    /// <summary>
    /// Cleared at the end of PreDrawObjects and set by any PreDrawObject call that sees a drag.
    /// PostDrawObjects then reads the result for this frame.
    /// </summary>
    private bool _isDynamicallyDragging;
    public ViewsConduit()
    {
        // With no SynchronizingObject set, Elapsed is raised on a thread-pool thread every 33 ms.
        this._timer = new System.Timers.Timer(33);
        this._timer.Elapsed += _timer_Elapsed;
    }

    /// <summary>
    /// Each tick redraws every view, which reruns PreDrawObjects and therefore ScheduleAnalysis
    /// while a drag is active. The timer stops itself once the panel is hidden.
    /// </summary>
    private void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        if (!SyrarixData.IsSyrarixPanelVisible)
        {
            _timer.Stop();
            return;
        }

        ViewTable? views = Rhino.RhinoDoc.ActiveDoc?.Views;
        if (views is null)
            return;

        foreach (Rhino.Display.RhinoView view in views)
        {
            view.Redraw();
        }
    }

    /// <summary>
    /// Puts the id back into the pass's retry collections with its latest transform, so it rejoins
    /// the shared pending state at the end of the pass.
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
    /// Replaces the contents of the target in place, so the reused scratch instances keep their
    /// identity.
    /// </summary>
    private static void CopySetInto<T>(HashSet<T> target, HashSet<T> source)
    {
        target.Clear();
        target.UnionWith(source);
    }

    private static void CopyMapInto<TKey, TValue>(Dictionary<TKey, TValue> target, Dictionary<TKey, TValue> source)
        where TKey : notnull
    {
        target.Clear();
        foreach (KeyValuePair<TKey, TValue> pair in source)
            target[pair.Key] = pair.Value;
    }

    /// <summary>
    /// Checks only the four lock-guarded collections; callers test _dynamicSourceIds separately.
    /// </summary>
    private bool HasObjectDynamicTrackingState(Guid id)
    {
        lock (_dynamicStateLock)
        {
            return _pendingDynamicIds.Contains(id)
                || _lastProcessedTransforms.ContainsKey(id)
                || _currentDynamicTransforms.ContainsKey(id)
                || _lastDynamicDisplayTransforms.ContainsKey(id);
        }
    }

    /// <summary>
    /// Leaves _dynamicSourceIds untouched, because HandleEndedDynamicObject removes emitters from
    /// it itself.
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
    /// Also empties _dynamicSourceIds, which is outside the lock.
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
        _dynamicSourceIds.Clear();
    }

    /// <summary>
    /// Any one of the three conditions is enough: the mesh is still flagged dynamic, it has a set
    /// Xform, or it has a DynamicXform that is not the identity.
    /// </summary>
    private static bool IsObjectDynamicCommitPending(BaseMesh mesh)
    {
        return mesh.IsDynamic
            || mesh.Xform != Transform.Unset
            || mesh.DynamicXform != Transform.Identity;
    }

    /// <summary>
    /// Applies only to analysis meshes with a deferred display texture, and returns the last drag
    /// transform shown for them.
    /// </summary>
    private bool TryGetDeferredDisplayTransform(Guid id, BaseMesh mesh, out Transform displayTransform)
    {
        displayTransform = Transform.Identity;
        if (mesh is not AnalysisMesh analysisMesh || !analysisMesh.HasDeferredDisplayTexture)
            return false;

        lock (_dynamicStateLock)
        {
            return _lastDynamicDisplayTransforms.TryGetValue(id, out displayTransform);
        }
    }

    /// <summary>
    /// Chooses the transform in this order: the live drag transform, then mesh.Xform, then the last
    /// drag transform while a commit is pending, then a deferred display transform, then the
    /// identity. For example, a mesh just dropped with Xform unset but a non-identity DynamicXform
    /// is still commit-pending, so it is drawn at its last dragged position.
    /// </summary>
    private Transform GetObjectDisplayTransform(Guid id, BaseMesh mesh, bool isDynamic, Transform currentXform)
    {
        if (isDynamic)
            return currentXform;

        if (mesh.Xform != Transform.Unset)
            return mesh.Xform;

        lock (_dynamicStateLock)
        {
            if (IsObjectDynamicCommitPending(mesh)
                && _lastDynamicDisplayTransforms.TryGetValue(id, out Transform lastBaked))
            {
                return lastBaked;
            }
            // TryGetDeferredDisplayTransform takes the same lock again; C# Monitor locks are
            // re-entrant, so this does not block the same thread.
            return TryGetDeferredDisplayTransform(id, mesh, out Transform deferred) ? deferred : Transform.Identity;
        }
    }

    /// <summary>
    /// Compares all sixteen entries. Entries differing by 0.0000005 count as close, while a
    /// difference of 0.00001 in any one entry makes the transforms different.
    /// </summary>
    private static bool TransformsAreClose(Transform a, Transform b)
    {
        for (int row = 0; row < 4; row++)
            for (int column = 0; column < 4; column++)
                if (Math.Abs(a[row, column] - b[row, column]) > DynamicTransformTolerance)
                    return false;
        return true;
    }

    protected override void PreDrawObjects(Rhino.Display.DrawEventArgs e)
    {
        // Cleared every frame, so each object is processed once per frame in PreDrawObject.
        _visitedObjects.Clear();
        _drawSuppressed.Clear();

        ViewsManager? manager = SyrarixData.AnalysisManagerCollection.ViewsManager;
        // A disabled manager becomes null here, so PreDrawObject does nothing and ScheduleAnalysis
        // discards all tracking state.
        _activeManager = (manager?.Enabled == true) ? manager : null;

        //Mark the tree stencil only while a single isovist result is shown
        VegetationInstancePool.MarkTreeStencilThisFrame = _activeManager is { MultipleMode: { Active: false } } manager2 && manager2.IsovistResult != null;

        // Processes transforms gathered in earlier frames. The dragging flag is reset afterwards
        // so that this frame's PreDrawObject calls decide it afresh.
        ScheduleAnalysis();
        _isDynamicallyDragging = false;
    }

    protected override void PreDrawObject(Rhino.Display.DrawObjectEventArgs e)
    {
        base.PreDrawObject(e);
        // Nothing is tracked while grips are being drawn.
        if (e.Display.DrawingGrips)
            return;

        ViewsManager? manager = _activeManager;
        if (manager is null)
            return;

        Guid id = e.RhinoObject.Id;
        // When an object is drawn more than once in a frame, only the first call does the work;
        // later calls just repeat the suppression.
        if (_visitedObjects.Contains(id))
        {
            if (_drawSuppressed.Contains(id))
                e.DrawObject = false;
            return;
        }
        _visitedObjects.Add(id);

        // Only managed meshes and emitters are tracked, and an id counts as an emitter only when
        // it is not also a managed mesh.
        bool isManaged = manager.TryGetMesh(id, out BaseMesh? managedMesh);
        bool isEmitter = !isManaged && manager.ContainsEmitter(id);
        if (!isManaged && !isEmitter)
            return;

        Transform currentXform = Transform.Identity;
        // HasDynamicTransform is true while Rhino draws the object under a transform that is not
        // yet committed, such as during a drag.
        bool isDynamic = e.RhinoObject.HasDynamicTransform;
        if (isDynamic)
            e.RhinoObject.GetDynamicTransform(out currentXform);

        manager.TryGetAnalysisMesh(id, out AnalysisMesh? analysisMesh);

        if (isDynamic)
        {
            // Seeing a drag makes PostDrawObjects start the redraw timer and disable the mouse
            // callback.
            _isDynamicallyDragging = true;
            if (managedMesh != null)
                managedMesh.IsDynamic = true;

            if (isEmitter)
                _dynamicSourceIds.Add(id);

            if (analysisMesh != null)
                analysisMesh.MeshBuffers.MeshUpdate = UpdateType.None;

            // The current transform feeds the next ScheduleAnalysis pass, and the display
            // transform feeds the drawing of the mesh texture during and after the drag.
            lock (_dynamicStateLock)
            {
                _currentDynamicTransforms[id] = currentXform;
                _lastDynamicDisplayTransforms[id] = currentXform;
                _pendingDynamicIds.Add(id);
            }
        }
        else if (HasObjectDynamicTrackingState(id)
            || _dynamicSourceIds.Contains(id)
            || (managedMesh != null && managedMesh.IsDynamic))
        {
            // The object is no longer dynamic, but tracking state, emitter membership or the
            // IsDynamic flag show that a drag just ended.
            HandleEndedDynamicObject(id, manager, managedMesh);
        }

        // In multiple mode, meshes with latent maps are hidden so their analysis texture from
        // DrawAnalysisMeshBitmaps shows instead. The id is remembered for repeat calls in the same
        // frame.
        if (manager.MultipleMode.Active && analysisMesh?.LatentMap != null)
        {
            e.DrawObject = false;
            _drawSuppressed.Add(id);
        }
    }

    /// <summary>
    /// Settles one ended drag and always clears its tracking state. A dragged emitter clears its
    /// live source transform and re-runs the analysis. A mesh with a live analysis transform resets
    /// it to the identity and re-runs the analysis. Otherwise any DynamicXform left on the mesh is
    /// cleared.
    /// </summary>
    private void HandleEndedDynamicObject(Guid id, ViewsManager manager, BaseMesh? managedMesh)
    {
        // Remove returns true only for an id that was dragged as an emitter.
        if (_dynamicSourceIds.Remove(id))
        {
            ClearDynamicTrackingState(id);
            manager.ClearLiveSourceTransform(id);
            manager.TriggerAnalysis(new ObjectManagementEventArgs { EmitterChanged = true });
            return;
        }

        if (managedMesh is null)
        {
            ClearDynamicTrackingState(id);
            return;
        }
        // Clearing IsDynamic first makes ScheduleAnalysis skip any transform still pending for
        // this id.
        managedMesh.IsDynamic = false;

        // A non-identity LiveAnalysisXform shows that a drag transform was pushed to the analysis
        // and must be undone.
        if (managedMesh.LiveAnalysisXform != Transform.Identity)
        {
            // Reset the live analysis transform through the serial queue,
            // or rebuild the BVH entry if it cannot be queued.
            if (!manager.SetLiveDynamicTransformInBvhOrQueue(id, Transform.Identity))
                manager.RefreshAndReplaceInBVH(id, managedMesh is AnalysisMesh, false);
            // The re-run below uses the identity transform set just above.
            ClearDynamicTrackingState(id);
            manager.TriggerAnalysis(new ObjectManagementEventArgs());
            return;
        }

        // Rhino has fully committed the drag.
        if (managedMesh.DynamicXform == Transform.Identity)
        {
            ClearDynamicTrackingState(id);
            return;
        }

        // With IsDynamic false, DynamicXform the identity and Xform unset,
        // IsObjectDynamicCommitPending turns false, so GetObjectDisplayTransform stops returning
        // the last drag transform.
        managedMesh.DynamicXform = Transform.Identity;
        managedMesh.Xform = Transform.Unset;
        ClearDynamicTrackingState(id);
    }

    private void ScheduleAnalysis()
    {
        DateTime now = DateTime.UtcNow;
        // Throttles passes to one per ProcessIntervalMs.
        if ((now - _lastProcessTime).TotalMilliseconds < ProcessIntervalMs)
            return;
        _lastProcessTime = now;

        ViewsManager? manager = _activeManager;
        if (manager is null)
        {
            // Without an enabled manager there is nothing to push to, so all drag state is dropped
            // rather than held for later.
            ClearAllDynamicTrackingState();
            return;
        }

        // Sets the flag and reads the old value in one step. Every path after this clears the flag
        // again, either through the empty-pending return or the finally block.
        if (Interlocked.Exchange(ref _dynamicAnalysisRunning, 1) == 1)
            return; // Let Views finish the last queued update before taking a newer snapshot.

        // Local names for the reused scratch collections of this pass.
        HashSet<Guid> pendingIds = _schedulePendingIds;
        Dictionary<Guid, Transform> currentTransforms = _scheduleCurrentTransforms;
        Dictionary<Guid, Transform> lastProcessedTransforms = _scheduleLastProcessedTransforms;
        // The pending set and current transforms are copied and cleared under the lock, so
        // PreDrawObject can record new transforms while this snapshot is processed outside it.
        // Processed transforms are copied but kept as the baseline.
        lock (_dynamicStateLock)
        {
            if (_pendingDynamicIds.Count == 0)
            {
                Interlocked.Exchange(ref _dynamicAnalysisRunning, 0);
                return;
            }

            CopySetInto(pendingIds, _pendingDynamicIds);
            CopyMapInto(currentTransforms, _currentDynamicTransforms);
            CopyMapInto(lastProcessedTransforms, _lastProcessedTransforms);
            _pendingDynamicIds.Clear();
            _currentDynamicTransforms.Clear();
        }

        bool hadMesh = false;
        bool targetChanged = false;
        HashSet<Guid> stillPendingIds = _scheduleStillPendingIds;
        Dictionary<Guid, Transform> stillCurrentTransforms = _scheduleStillCurrentTransforms;
        Dictionary<Guid, Transform> processedTransforms = _scheduleProcessedTransforms;
        stillPendingIds.Clear();
        stillCurrentTransforms.Clear();
        processedTransforms.Clear();

        try
        {
            foreach (Guid id in pendingIds)
            {
                Transform currentXform = Transform.Identity;
                currentTransforms.TryGetValue(id, out currentXform);

                bool isSourceDrag = _dynamicSourceIds.Contains(id);
                // An id that is not a source is dropped, not retried, when its mesh is gone or no
                // longer dynamic, which is the case after HandleEndedDynamicObject.
                if (!isSourceDrag
                    && (!manager.TryGetMesh(id, out BaseMesh? targetMesh) || !targetMesh.IsDynamic))
                {
                    continue;
                }

                // An unchanged transform keeps the existing live BVH and stays pending.
                if (lastProcessedTransforms.TryGetValue(id, out Transform lastProcessedXform)
                    && TransformsAreClose(lastProcessedXform, currentXform))
                {
                    KeepDynamicTransformPending(id, currentXform, stillPendingIds, stillCurrentTransforms);
                    continue;
                }

                // A dragged emitter moves a source, so the analysis is flagged with
                // EmitterChanged.
                if (isSourceDrag)
                {
                    manager.SetLiveSourceTransform(id, currentXform);
                    targetChanged = true;
                }
                else if (!manager.SetLiveDynamicTransformInBvhOrQueue(id, currentXform))
                {
                    // The manager did not accept the transform, so the id is retried on the next
                    // pass.
                    KeepDynamicTransformPending(id, currentXform, stillPendingIds, stillCurrentTransforms);
                    continue;
                }

                // Only transforms the manager accepted become the new baseline and cause an
                // analysis.
                processedTransforms[id] = currentXform;
                hadMesh = true;
            }

            // Merges the results back: retried ids rejoin the pending set, and accepted transforms
            // become the baseline for the next comparison.
            lock (_dynamicStateLock)
            {
                foreach (Guid id in stillPendingIds)
                    _pendingDynamicIds.Add(id);
                foreach (KeyValuePair<Guid, Transform> transform in stillCurrentTransforms)
                    _currentDynamicTransforms[transform.Key] = transform.Value;
                foreach (KeyValuePair<Guid, Transform> transform in processedTransforms)
                    _lastProcessedTransforms[transform.Key] = transform.Value;
            }

            // Makes one analysis call per pass, however many objects moved. For example, three
            // moved meshes give a single call with DynamicTransformChanged set.
            if (hadMesh)
                manager.TriggerAnalysis(new ObjectManagementEventArgs
                {
                    EmitterChanged = targetChanged,
                    DynamicTransformChanged = true
                });
        }
        finally
        {
            // Releases the flag even when the manager throws, so later frames can schedule again.
            Interlocked.Exchange(ref _dynamicAnalysisRunning, 0);
        }
    }

    /// <summary>
    /// Adds the isovist result's bounds to the scene box so the viewport's clipping range covers
    /// the isovist; invalid or absent bounds add nothing.
    /// </summary>
    protected override void CalculateBoundingBox(Rhino.Display.CalculateBoundingBoxEventArgs e)
    {
        ViewsManager? manager = SyrarixData.AnalysisManagerCollection.ViewsManager;
        IsovistDisplayResult? result = manager is { Enabled: true } ? manager.IsovistResult : null;
        if (result is not null && result.Bounds.IsValid)
            e.IncludeBoundingBox(result.Bounds);
    }

    protected override void PostDrawObjects(Rhino.Display.DrawEventArgs e)
    {
        // GL is initialised on first use here, during drawing, and resources queued for deletion
        // are freed at the same point.
        if (!GLWrapper.Initialized)
            GLWrapper.Initialize();
        GLResourceManager.DeletePendingResources();

        ViewsManager? manager = SyrarixData.AnalysisManagerCollection.ViewsManager;

        // During a drag, value labels are turned off and the redraw timer keeps frames coming.
        // Otherwise labels are enabled only when the panel is visible, the label setting is on,
        // the manager is enabled and multiple mode is active.
        if (_isDynamicallyDragging)
        {
            SyrarixData.MouseCallback.Enabled = false;
            if (!_timer.Enabled)
                _timer.Start();
        }
        else
        {
            SyrarixData.MouseCallback.Enabled = SyrarixData.IsSyrarixPanelVisible
                && SyrarixData.GlobalSettings.DisplayValueLabel.Active
                && manager is { Enabled: true }
                && manager.MultipleMode.Active;

            if (_timer.Enabled)
                _timer.Stop();
        }

        // Multiple mode draws the analysis meshes here and skips the isovist upload;
        // DrawForeground also returns early in this mode.
        if (manager is { Enabled: true } && manager.MultipleMode.Active)
        {
            DrawAnalysisMeshBitmaps(e, manager);
            return;
        }

        IsovistDisplayResult? result = manager is { Enabled: true } ? manager.IsovistResult : null;
        // With no result, the isovist buffers are freed and, through the overrides, their versions
        // are reset.
        if (result is null || result.Indices.Length == 0)
        {
            _buffers.Cleanup();
            return;
        }

        // Geometry is uploaded only when the version changes. The version is stored after the
        // upload because UploadGeometry's cleanup resets it to -1.
        if (_buffers.UploadedGeometryVersion != result.GeometryVersion)
        {
            _buffers.UploadGeometry(result.Vertices, result.Indices);
            _buffers.UploadedGeometryVersion = result.GeometryVersion;
        }

        // Colour is checked every frame and is uploaded only when its version changed or the
        // texture is new.
        EnsureTexture(manager);
    }

    protected override void DrawForeground(Rhino.Display.DrawEventArgs e)
    {
        base.DrawForeground(e);
        ViewsManager? manager = SyrarixData.AnalysisManagerCollection.ViewsManager;
        if (manager is not { Enabled: true } || manager.MultipleMode.Active)
            return;

        IsovistDisplayResult? result = manager.IsovistResult;
        if (result is null || result.Indices.Length == 0)
            return;

        // Depends on PostDrawObjects having built the VAO and texture; for example, a null host
        // pixel array leaves the texture missing, so nothing is drawn.
        if (_buffers.VaoId == 0 || _buffers.TextureId == 0)
            return;

        DrawIsovist(e, manager);
        DrawCurvePositionMarkers(e, manager);
    }

    /// <summary>
    /// Black-and-white dot at each curve source marker position.
    /// Foreground Z-test is disabled so a marker located behind another object is still
    /// shown rather than being clipped by the depth buffer.
    /// </summary>
    private static void DrawCurvePositionMarkers(Rhino.Display.DrawEventArgs e, ViewsManager manager)
    {
        if (!manager.HasCurveSources.Active)
            return;

        List<Rhino.Geometry.Point3d> markers = manager.GetCurveSourceMarkers();
        if (markers.Count == 0)
            return;

        Rhino.Display.DisplayPipeline display = e.Display;
        // Push and Pop are paired in try/finally, so depth testing is restored even if drawing
        // throws.
        display.PushDepthTesting(false);
        try
        {
            foreach (Rhino.Geometry.Point3d pt in markers)
            {
                // Black outer ring, white centre: legible against any background and
                // any object colour.
                display.DrawPoint(pt, Rhino.Display.PointStyle.RoundSimple, 5, Color.Black);
                display.DrawPoint(pt, Rhino.Display.PointStyle.RoundSimple, 3, Color.White);
            }
        }
        finally
        {
            display.PopDepthTesting();
        }
    }

    /// <summary>
    /// Uses the interop path when the manager has a device bitmap and interop is enabled; otherwise
    /// it uses the host pixel path. On the interop path, the colour version is stored only after a
    /// successful copy, so a failed copy is retried next frame.
    /// </summary>
    private void EnsureTexture(ViewsManager manager)
    {
        IntPtr deviceBitmap = manager.IsovistDeviceBitmap;
        int colorVersion = manager.IsovistColorVersion;
        if (deviceBitmap != IntPtr.Zero && OptixManager.BitmapInteropEnabled)
        {
            // EnsureInteropTexture is always called first. A true result forces the copy even when
            // the colour version already matches.
            if (_buffers.EnsureInteropTexture(4, 4)
                || _buffers.UploadedColorVersion != colorVersion)
            {
                if (OptixManager.TryCopyDeviceBitmapToGLTexture(deviceBitmap, _buffers.TextureId, 4, 4))
                    _buffers.UploadedColorVersion = colorVersion;
            }
            // When the interop path is chosen, host pixels are never read.
            return;
        }

        byte[]? pixels = manager.IsovistColorPixels;
        if (pixels == null)
            return;

        // A missing texture counts as needing an upload even when the version matches.
        if (_buffers.TextureId == 0 || _buffers.UploadedColorVersion != colorVersion)
        {
            _buffers.UploadHostTexture(pixels, 4, 4);
            _buffers.UploadedColorVersion = colorVersion;
        }
    }

    private void DrawIsovist(Rhino.Display.DrawEventArgs e, ViewsManager manager)
    {
        Rhino.Display.DisplayPipeline display = e.Display;
        // Declared first, so this scope is disposed last, after the GL state and clipping scopes.
        using var clipScope = new DisplayPipelineClipScope(display, true);
        display.PushDepthTesting(true);
        display.PushDepthWriting(true);
        display.PushCullFaceMode(Rhino.Display.CullFaceMode.DrawFrontAndBack);

        try
        {
            using var state = new OpenGLStateScope(true);
            using var clippingScope = new OpenGLClippingPlaneScope(e);

            GLWrapper.glMatrixMode(GLWrapper.GL_PROJECTION);
            GLWrapper.glLoadMatrixf(display.GetOpenGLCameraToClip());

            _modelMatrix = display.GetOpenGLWorldToCamera(true);
            GLWrapper.glMatrixMode(GLWrapper.GL_MODELVIEW);
            GLWrapper.glLoadMatrixf(_modelMatrix);

            GLWrapper.glDepthFunc(GLWrapper.GL_LEQUAL);

            // Surface fill: polygon offset keeps coincident/near geometry passing through.
            GLWrapper.glEnable(GLWrapper.GL_POLYGON_OFFSET_FILL);
            GLWrapper.glPolygonOffset(-1.0f, -1.0f);
            GLWrapper.glEnable(GLWrapper.GL_BLEND);
            GLWrapper.glBlendFunc(GLWrapper.GL_SRC_ALPHA, GLWrapper.GL_ONE_MINUS_SRC_ALPHA);
            GLWrapper.glEnable(GLWrapper.GL_TEXTURE_2D);
            GLWrapper.glEnable(GLWrapper.GL_ALPHA_TEST);
            // Together with the alpha test, blending discards texels with zero alpha and blends
            // the rest over the scene.
            GLWrapper.glAlphaFunc(GLWrapper.GL_GREATER, 0.0f);
            GLWrapper.glColor4f(1f, 1f, 1f, 1f);
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, _buffers.TextureId);

            GLWrapper.glBindVertexArray(_buffers.VaoId);
            GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, _buffers.DrawIbo);

            // The first pass draws the parts of the isovist that pass the normal depth test.
            GLWrapper.glDrawElements(GLWrapper.GL_TRIANGLES, _buffers.DrawIndexCount, GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);

            // Second pass: draw hidden parts of the isovist where the tree stencil bit is set.
            if (GLWrapper.HasStencilSupport)
            {
                // Depth writes are off and only fragments behind stored depth pass. They must also
                // have stencil bit 0x80 set: stencil 0x81 gives 0x81 & 0x80 = 0x80 and passes,
                // while 0x01 fails. A stencil write mask of 0 leaves the stencil buffer unchanged.
                GLWrapper.glDepthMask(0);
                GLWrapper.glDepthFunc(GLWrapper.GL_GREATER);
                GLWrapper.glEnable(GLWrapper.GL_STENCIL_TEST);
                GLWrapper.glStencilMask(0x0);
                GLWrapper.glStencilFunc(GLWrapper.GL_EQUAL, 0x80, 0x80);
                GLWrapper.glStencilOp(GLWrapper.GL_KEEP, GLWrapper.GL_KEEP, GLWrapper.GL_KEEP);
                GLWrapper.glDrawElements(GLWrapper.GL_TRIANGLES, _buffers.DrawIndexCount, GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);
                GLWrapper.glDisable(GLWrapper.GL_STENCIL_TEST);
                // Restores the write masks and depth function that the first pass used, before the
                // scopes are disposed.
                GLWrapper.glStencilMask(0xFFFFFFFF);
                GLWrapper.glDepthFunc(GLWrapper.GL_LEQUAL);
                GLWrapper.glDepthMask(1);
            }

            GLWrapper.glBindVertexArray(0);
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);
        }
        finally
        {
            // Unbinds the VAO even after an exception, then pops the display states in the reverse
            // order they were pushed.
            GLWrapper.glBindVertexArray(0);
            display.PopCullFaceMode(); //DrawFrontAndBack
            display.PopDepthWriting(); //True
            display.PopDepthTesting(); //True
        }
    }


    /// <summary>Draws the analysis textures of all meshes that have latent maps, each with its display transform.</summary>
    private void DrawAnalysisMeshBitmaps(Rhino.Display.DrawEventArgs e, ViewsManager manager)
    {
        var entries = new List<(AnalysisMesh Mesh, MeshBuffers Buffers, Transform DisplayTransform)>();

        // Collect meshes with latent maps whose GPU buffers are ready
        foreach (AnalysisMesh am in manager.AnalysisMeshesCache)
        {
            if (am.LatentMap != null)
            {
                MeshBuffers? buffers = manager.GetMeshBuffers(am.Id);
                // All five are required: a VAO, an index buffer, a positive index count and a
                // front texture.
                if (buffers != null && buffers.VaoId != 0 && buffers.DrawIbo != 0 && buffers.DrawIndexCount > 0 && buffers.TextureId != 0)
                {
                    // Passing isDynamic false means mid-drag meshes fall through to the last drag
                    // transform, because IsDynamic keeps them commit-pending. Their textures
                    // therefore follow the drag.
                    Transform displayTransform = GetObjectDisplayTransform(am.Id, am, false, Transform.Identity);
                    entries.Add((am, buffers, displayTransform));
                }
            }
        }

        // The point cloud is hidden during drags.
        bool drawSamplePoints = SyrarixData.GlobalSettings.DisplayPointCloud.Active && !_isDynamicallyDragging;

        // With no textured meshes, sample points may still be drawn.
        if (entries.Count == 0)
        {
            if (drawSamplePoints)
                DrawAnalysisSamplePoints(e, manager);
            return;
        }

        Rhino.Display.DisplayPipeline display = e.Display;
        using (new DisplayPipelineClipScope(display, true))
        {
            display.PushDepthTesting(true);
            display.PushDepthWriting(true);
            display.PushCullFaceMode(Rhino.Display.CullFaceMode.DrawFrontAndBack);
            // Tracks a pushed model transform that has not yet been popped, so the finally block
            // pops exactly once if a draw throws.
            bool modelTransformActive = false;

            try
            {
                using var state = new OpenGLStateScope(true);
                using var clippingScope = new OpenGLClippingPlaneScope(e);

                GLWrapper.glMatrixMode(GLWrapper.GL_PROJECTION);
                GLWrapper.glLoadMatrixf(display.GetOpenGLCameraToClip());

                GLWrapper.glDepthFunc(GLWrapper.GL_LEQUAL);
                GLWrapper.glEnable(GLWrapper.GL_BLEND);
                GLWrapper.glBlendFunc(GLWrapper.GL_SRC_ALPHA, GLWrapper.GL_ONE_MINUS_SRC_ALPHA);
                GLWrapper.glColor4f(1f, 1f, 1f, 1f);
                GLWrapper.glEnable(GLWrapper.GL_TEXTURE_2D);
                GLWrapper.glEnable(GLWrapper.GL_ALPHA_TEST);
                GLWrapper.glAlphaFunc(GLWrapper.GL_GREATER, 0.0f);

                foreach ((AnalysisMesh analysisMesh, MeshBuffers buffers, Transform displayTransform) in entries)
                {
                    // The mesh's ComposeDisplayTransform turns the chosen display transform into
                    // the transform pushed for this draw.
                    Transform drawTransform = analysisMesh.ComposeDisplayTransform(displayTransform);
                    display.PushModelTransform(drawTransform);
                    modelTransformActive = true;
                    // Reloaded after the push so that GL_MODELVIEW includes this mesh's model
                    // transform.
                    _modelMatrix = display.GetOpenGLWorldToCamera(true);
                    GLWrapper.glMatrixMode(GLWrapper.GL_MODELVIEW);
                    GLWrapper.glLoadMatrixf(_modelMatrix);

                    DrawViewsMeshBuffers(analysisMesh, buffers, manager);
                    display.PopModelTransform();
                    modelTransformActive = false;
                }

                // Texturing is turned off after the loop, once all meshes are drawn.
                GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);
                GLWrapper.glDisable(GLWrapper.GL_TEXTURE_2D);
            }
            finally
            {
                if (modelTransformActive)
                    display.PopModelTransform();
                GLWrapper.glBindVertexArray(0);
                display.PopCullFaceMode();
                display.PopDepthWriting();
                display.PopDepthTesting();
            }
        }

        if (drawSamplePoints)
            DrawAnalysisSamplePoints(e, manager);
    }

    /// <summary>
    /// Picks one of four draws. If back results and a back texture exist, front faces get the front
    /// texture and back faces the back texture. If double-sided analysis is on for a two-sided
    /// mesh, one textured draw covers both sides. If it is off, back faces are drawn in grey. Any
    /// other mesh gets a plain textured draw.
    /// </summary>
    private static void DrawViewsMeshBuffers(AnalysisMesh analysisMesh, MeshBuffers buffers, ViewsManager? manager)
    {
        GLWrapper.glBindVertexArray(buffers.VaoId);
        GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, buffers.DrawIbo);

        if (analysisMesh.HasBackResults && buffers.BackTextureId != 0)
        {
            GLWrapper.glEnable(GLWrapper.GL_CULL_FACE);
            GLWrapper.glCullFace(GLWrapper.GL_BACK);
            GLWrapper.glColor4f(1f, 1f, 1f, 1f);
            GLWrapper.glEnable(GLWrapper.GL_TEXTURE_2D);
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, buffers.TextureId);
            GLWrapper.glDrawElements(GLWrapper.GL_TRIANGLES, buffers.DrawIndexCount,
                GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);

            // Culling front faces leaves only back faces, which now sample the back-result
            // texture.
            GLWrapper.glCullFace(GLWrapper.GL_FRONT);
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, buffers.BackTextureId);
            GLWrapper.glDrawElements(GLWrapper.GL_TRIANGLES, buffers.DrawIndexCount,
                GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);

            // Culling is turned off again so the next mesh starts without it.
            GLWrapper.glDisable(GLWrapper.GL_CULL_FACE);
        }
        else if (analysisMesh.SupportsTwoSidedResults && manager?.DoubleSidedAnalysis.Active == true)
        {
            GLWrapper.glColor4f(1f, 1f, 1f, 1f);
            GLWrapper.glEnable(GLWrapper.GL_TEXTURE_2D);
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, buffers.TextureId);
            GLWrapper.glDrawElements(GLWrapper.GL_TRIANGLES, buffers.DrawIndexCount,
                GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);
        }
        else if (analysisMesh.SupportsTwoSidedResults)
        {
            DrawSingleSidedViewsMeshWithInactiveBackFace(buffers);
        }
        else
        {
            GLWrapper.glColor4f(1f, 1f, 1f, 1f);
            GLWrapper.glEnable(GLWrapper.GL_TEXTURE_2D);
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, buffers.TextureId);
            GLWrapper.glDrawElements(GLWrapper.GL_TRIANGLES, buffers.DrawIndexCount,
                GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);
        }

        GLWrapper.glBindVertexArray(0);
    }

    /// <summary>
    /// Shows front analysis normally and draws the mesh back in a uniform inactive shade.
    /// </summary>
    private static void DrawSingleSidedViewsMeshWithInactiveBackFace(MeshBuffers buffers)
    {
        GLWrapper.glEnable(GLWrapper.GL_CULL_FACE);
        GLWrapper.glCullFace(GLWrapper.GL_BACK);
        GLWrapper.glColor4f(1f, 1f, 1f, 1f);
        GLWrapper.glEnable(GLWrapper.GL_TEXTURE_2D);
        GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, buffers.TextureId);
        GLWrapper.glDrawElements(GLWrapper.GL_TRIANGLES, buffers.DrawIndexCount,
            GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);

        // Culling front faces leaves only back faces, drawn untextured in grey at 0.28 in each
        // channel, which is about 71 of 255.
        GLWrapper.glCullFace(GLWrapper.GL_FRONT);
        GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);
        GLWrapper.glDisable(GLWrapper.GL_TEXTURE_2D);
        GLWrapper.glColor4f(InactiveBackFaceShade, InactiveBackFaceShade,
            InactiveBackFaceShade, 1f);
        GLWrapper.glDrawElements(GLWrapper.GL_TRIANGLES, buffers.DrawIndexCount,
            GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);

        // Restores white colour, texturing and culling off, the state the other draw paths start
        // from.
        GLWrapper.glColor4f(1f, 1f, 1f, 1f);
        GLWrapper.glEnable(GLWrapper.GL_TEXTURE_2D);
        GLWrapper.glDisable(GLWrapper.GL_CULL_FACE);
    }

    /// <summary>
    /// Meshes with no valid sample points are skipped.
    /// </summary>
    private static void DrawAnalysisSamplePoints(Rhino.Display.DrawEventArgs e, ViewsManager manager)
    {
        foreach (AnalysisMesh analysisMesh in manager.AnalysisMeshesCache)
        {
            if (analysisMesh.ValidPointCount > 0)
                AnalysisPointCloudDrawer.Draw(e, analysisMesh);
        }
    }

    protected override void DrawOverlay(Rhino.Display.DrawEventArgs e)
    {
        // Nothing is drawn when the callback's label is a terrain value label.
        if (SyrarixData.MouseCallback?.IsTerrainValueLabel == true)
            return;

        // Enabled is set in PostDrawObjects earlier in the frame.
        if (!SyrarixData.MouseCallback.Enabled)
            return;

        Rhino.Display.RhinoView? view = SyrarixData.MouseCallback.LastView;
        // The label is drawn only in the active viewport of the view the mouse was last seen in.
        if (view is null || e.Viewport.Id != view.ActiveViewport.Id)
            return;

        Rhino.Geometry.TextDot? dot = SyrarixData.MouseCallback.ValueLabel;
        if (dot is null)
            return;

        System.Drawing.Point pt = SyrarixData.MouseCallback.GetValueLabelScreenPoint(e.Display.DpiScale);
        // Two spaces on each side pad the text inside the dot.
        e.Display.DrawDot(pt.X, pt.Y, "  " + dot.Text + "  ",
            System.Drawing.Color.Black, System.Drawing.Color.White);
    }
}
