/*
 * Draws stormwater simulation results in Rhino viewports with raw OpenGL: a textured result
 * surface, its wireframe, flowline trails and one arrow marker per particle, with GPU buffers that
 * the solver fills through its interop methods. Callers push in the solver, grid size, terrain
 * data, particle shape, colors and velocity range. The Mark methods bump version counters, and
 * each frame PreDrawObjects compares those counters with the versions last uploaded, so each
 * buffer is re-registered or refreshed only on a mismatch. PreDrawObject collects transforms of
 * meshes being dragged, and ScheduleDynamicAnalysis applies them at most every 33 ms and triggers
 * a new analysis, while a timer keeps redraws coming during a drag. PostDrawObjects then sets up
 * viewport and GL state and draws whatever HasDrawableResults found ready.
 */
using OpenGL;
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.UI;
using syrarix.Utils;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.DocObjects;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace syrarix
{
    /// <summary>
    /// GL resource ids, registration flags and uploaded versions persist across frames. The result
    /// version counters are bumped with Interlocked and read with Volatile, and the dirty flags are
    /// volatile, while all GL calls happen inside the draw callbacks.
    /// </summary>
    internal class StormwaterConduit : DisplayConduit
    {
        // Grid Data
        private StormwaterMeshBuffers _buffers;
        /// <summary>
        /// Source of every interop upload; while null, PreDrawObjects skips all surface and
        /// flowline uploads. Set by SetSolver and nulled by ClearData.
        /// </summary>
        private syrarix.Core.Geometry.StormwaterManager _solver;
        /// <summary>
        /// Grid size in cells; a zero in either dimension turns off the surface upload path in
        /// PreDrawObjects.
        /// </summary>
        private int _texWidth;
        private int _texHeight;
        private float _cellSize;
        /// <summary>
        /// True once the current GL texture id has been handed to the solver; cleared whenever that
        /// id may change so the next upload registers again.
        /// </summary>
        private bool _textureRegistered;
        /// <summary>
        /// Same rule for the surface vertex buffer id.
        /// </summary>
        private bool _vboRegistered;
        private BoundingBox _bbox;
        /// <summary>
        /// Terrain inputs passed unchanged to InitializeGrid whenever the grid is rebuilt.
        /// </summary>
        private bool[] _terrainMask;
        private float[] _terrain;
        private byte[] _surfaceTypes;
        /// <summary>
        /// Bumped by every terrain setter and by ClearData; the grid is rebuilt when it differs
        /// from the applied version.
        /// </summary>
        private int _terrainMaskVersion;
        /// <summary>
        /// Starts at -1 so the first vertex upload always runs InitializeGrid.
        /// </summary>
        private int _appliedTerrainMaskVersion = -1;

        /// <summary>
        /// Pushed as the viewport model transform around all result drawing in PostDrawObjects.
        /// </summary>
        private Transform _displayTransform = Transform.Identity;
        public Transform DisplayTransform
        {
            get => _displayTransform;
            set => _displayTransform = value;
        }

        // Dynamic Analysis
        private const int DynamicProcessIntervalMs = 33;
        /// <summary>
        /// Largest per-element difference at which two transforms still count as equal in
        /// TransformsAreClose.
        /// </summary>
        private const double DynamicTransformTolerance = 1e-6;
        /// <summary>
        /// Ids of meshes seen with a dynamic transform since the last processing pass, waiting for
        /// ScheduleDynamicAnalysis.
        /// </summary>
        private readonly HashSet<Guid> _pendingDynamicIds = new HashSet<Guid>();
        /// <summary>
        /// Cleared at the start of each PreDrawObjects, so PreDrawObject handles each object id
        /// once per frame.
        /// </summary>
        private readonly HashSet<Guid> _visitedObjects = new HashSet<Guid>();
        /// <summary>
        /// Transform last applied to each mesh; used to work out the change for the next step and
        /// to notice when a drag has ended.
        /// </summary>
        private readonly Dictionary<Guid, Transform> _lastProcessedTransforms = new Dictionary<Guid, Transform>();
        /// <summary>
        /// Latest dynamic transform seen for each pending id; cleared after each processing pass.
        /// </summary>
        private readonly Dictionary<Guid, Transform> _currentDynamicTransforms = new Dictionary<Guid, Transform>();
        /// <summary>
        /// Raises Elapsed every 33 ms while running; started and stopped in PostDrawObjects
        /// depending on whether a drag is under way.
        /// </summary>
        private readonly System.Timers.Timer _dynamicRedrawTimer;
        /// <summary>
        /// MinValue lets the first ScheduleDynamicAnalysis call pass the 33 ms throttle.
        /// </summary>
        private DateTime _lastDynamicProcessTime = DateTime.MinValue;
        /// <summary>
        /// Set by PreDrawObject when any object has a dynamic transform, and reset in
        /// PreDrawObjects after scheduling, so in PostDrawObjects it reflects only the current
        /// frame.
        /// </summary>
        private bool _isDynamicallyDragging;
        private bool _drawFlowlines;
        private bool _drawMesh = true;
        private bool _drawWireframe;
        /// <summary>
        /// Per-frame snapshot of the stormwater manager; null when the manager is missing, disabled
        /// or empty, which turns off all per-object work.
        /// </summary>
        private StormwaterManager _activeStormwaterManager;
        private bool _hasDrawableStormwaterResults;
        /// <summary>
        /// Computed once per frame so PreDrawObject can return at once when there is nothing to
        /// track.
        /// </summary>
        private bool _hasPreDrawObjectWork;
        /// <summary>
        /// While streaming, the full index buffer is used and PreDrawObjects never rebuilds it from
        /// water depth.
        /// </summary>
        private volatile bool _resultStreaming;
        /// <summary>
        /// Both flags start true so the first frame refreshes everything.
        /// </summary>
        private volatile bool _surfaceResultsDirty = true;
        private volatile bool _flowlineResultsDirty = true;
        /// <summary>
        /// Version counters bumped by MarkSurfaceResultsDirty and MarkFlowlineResultsDirty;
        /// PreDrawObjects reads them once at frame start.
        /// </summary>
        private int _surfaceResultVersion;
        private int _flowlineResultVersion;
        /// <summary>
        /// Version each buffer held at its last successful upload; -1 means nothing has been
        /// uploaded, which forces an upload.
        /// </summary>
        private int _uploadedSurfaceTextureVersion = -1;
        private int _uploadedSurfaceVertexVersion = -1;
        private int _uploadedFlowlineVersion = -1;
        /// <summary>
        /// False until the surface index buffer has been rebuilt for the current results; any
        /// surface change or streaming start clears it.
        /// </summary>
        private bool _resultIndexBufferValid;
        /// <summary>
        /// Depth threshold handed to the buffers together with the water depth array when the
        /// surface index buffer is rebuilt.
        /// </summary>
        private const float SurfaceWetDepthThreshold = 0.001f;
        public bool DrawFlowlines
        {
            get { return _drawFlowlines; }
            set { _drawFlowlines = value; }
        }

        /// <summary>
        /// Also decides depth writing in PostDrawObjects: depth writes are off while the mesh is
        /// drawn.
        /// </summary>
        public bool DrawMesh
        {
            get { return _drawMesh; }
            set { _drawMesh = value; }
        }

        public bool DrawWireframe
        {
            get { return _drawWireframe; }
            set { _drawWireframe = value; }
        }

        // Trail Particles
        private WindTrailBuffers _trailBuffers;
        /// <summary>
        /// Points per particle trail; the draw code needs at least 2 to form a segment.
        /// </summary>
        private int _gpuTrailLength = 100;
        private int _activeParticleCount;
        /// <summary>
        /// Shape last registered with the solver; -1 forces registration on the next trail upload.
        /// </summary>
        private int _lastRegisteredParticleCount = -1;
        private int _lastRegisteredTrailLength = -1;
        private bool _trailsRegistered;
        /// <summary>
        /// Shape that was actually uploaded and may be drawn. It is zeroed whenever the shape
        /// changes, so draws are skipped until an upload matches.
        /// </summary>
        private int _drawParticleCount;
        private int _drawTrailLength;
        
        /// <summary>
        /// Created lazily by InitializeStreamlineShaders; 0 means not yet built.
        /// </summary>
        private uint _trailProgram;

        // Cell-size streamline arrows (between-point segment markers)
        private uint _arrowProgram;
        /// <summary>
        /// Set on the first build attempt so a failed compile or link is not retried every frame.
        /// </summary>
        private bool _arrowProgramAttempted;
        /// <summary>
        /// Index buffer with one line per particle, and the particle count and trail length it was
        /// built for.
        /// </summary>
        private uint _arrowIbo;
        private int _arrowIboParticleCount = -1;
        private int _arrowIboTrailLength = -1;
        /// <summary>
        /// Attribute and uniform locations cached once the arrow program is built; -1 until then.
        /// </summary>
        private int _arrowPosAttr = -1;
        private int _arrowCellLoc = -1;
        private int _arrowXformLoc = -1;
        private int _arrowSizeLoc = -1;
        private int _arrowColorsLoc = -1;
        private int _arrowColorCountLoc = -1;
        private int _arrowMinLoc = -1;
        private int _arrowMaxLoc = -1;

        /// <summary>
        /// RGBA floats, four per color stop; the number of stops sent to the shaders is Length / 4.
        /// </summary>
        private float[] _currentColors;
        private float _minVelocity;
        private float _maxVelocity = 5.0f;
        private float _lineThickness = 2.5f;
        /// <summary>
        /// Arrow size grows linearly with line thickness: at the default 2.5 it is 0.53125 + 2.5 ×
        /// 0.14875 = 0.903125 world units before the cell-size minimum is applied.
        /// </summary>
        private const float ArrowWorldSizeBase = 0.53125f;
        private const float ArrowWorldSizePerThickness = 0.14875f;

        /// <summary>
        /// The timer is only created and wired here; PostDrawObjects starts it once a drag is seen.
        /// </summary>
        public StormwaterConduit()
        {
            _buffers = new StormwaterMeshBuffers();
            _trailBuffers = new WindTrailBuffers();
            _dynamicRedrawTimer = new System.Timers.Timer(DynamicProcessIntervalMs);
            _dynamicRedrawTimer.Elapsed += DynamicRedrawTimer_Elapsed;
        }


        /// <summary>
        /// Compares all 16 matrix entries; a single entry that differs by more than 1e-6 makes the
        /// transforms different.
        /// </summary>
        private static bool TransformsAreClose(Transform a, Transform b)
        {
            for (var row = 0; row < 4; row++)
            {
                for (var column = 0; column < 4; column++)
                {
                    if (Math.Abs(a[row, column] - b[row, column]) > DynamicTransformTolerance)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs on a timer thread and does no GL work itself. It only asks for a redraw so that
        /// PreDrawObjects runs again and handles pending drag transforms, and it stops the timer
        /// once the panel is hidden.
        /// </summary>
        private void DynamicRedrawTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!SyrarixData.IsSyrarixPanelVisible)
            {
                _dynamicRedrawTimer.Stop();
                return;
            }

            AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        /// <summary>
        /// Switching solvers resets every registration flag and uploaded version, so the next frame
        /// registers the existing GL texture, VBO and trail buffer with the new solver and uploads
        /// again.
        /// </summary>
        public void SetSolver(syrarix.Core.Geometry.StormwaterManager solver)
        {
            _solver = solver;
            _textureRegistered = false;
            _vboRegistered = false;
            _trailsRegistered = false;
            _uploadedSurfaceTextureVersion = -1;
            _uploadedSurfaceVertexVersion = -1;
            _uploadedFlowlineVersion = -1;
            MarkDisplayResultsDirty();
        }

        /// <summary>
        /// Starting streaming switches to the full index buffer and marks it invalid. Because the
        /// rebuild in PreDrawObjects is skipped while streaming, the index buffer stays invalid and
        /// is rebuilt on the first frame after streaming stops.
        /// </summary>
        public void SetResultStreaming(bool streaming)
        {
            _resultStreaming = streaming;
            if (streaming)
            {
                _buffers.UseFullResultIndexBuffer();
                _resultIndexBufferValid = false;
                MarkDisplayResultsDirty();
            }
        }

        /// <summary>
        /// The version is bumped before the flag is set. PreDrawObjects records the version it read
        /// at frame start, so a bump during an upload leaves the versions unequal and another
        /// upload follows on the next frame.
        /// </summary>
        public void MarkSurfaceResultsDirty()
        {
            Interlocked.Increment(ref _surfaceResultVersion);
            _surfaceResultsDirty = true;
            _resultIndexBufferValid = false;
        }

        public void MarkFlowlineResultsDirty()
        {
            Interlocked.Increment(ref _flowlineResultVersion);
            _flowlineResultsDirty = true;
        }

        /// <summary>
        /// No version is bumped here: this forces a surface index buffer rebuild on the next frame,
        /// while texture, vertex and trail uploads still run only when a ShouldUpload check finds a
        /// version or shape mismatch.
        /// </summary>
        public void MarkDisplayResultsDirty()
        {
            _surfaceResultsDirty = true;
            _flowlineResultsDirty = true;
            _resultIndexBufferValid = false;
        }

        /// <summary>
        /// A size change releases the solver's registrations, but only if something was registered,
        /// and forces new registration and uploads. A cell-size change alone does not rebuild the
        /// grid, because InitializeGrid reruns only on a size or terrain change.
        /// </summary>
        public void SetGridDimensions(int width, int height, float cellSize)
        {
            if (_texWidth != width || _texHeight != height)
            {
                // Unregister before the flags are cleared, while the solver still holds the old GL
                // ids.
                if (_textureRegistered || _vboRegistered)
                {
                    _solver?.UnregisterResources();
                }
                _texWidth = width;
                _texHeight = height;
                _textureRegistered = false;
                _vboRegistered = false;
                _uploadedSurfaceTextureVersion = -1;
                _uploadedSurfaceVertexVersion = -1;
            }
            _cellSize = cellSize;
        }

        /// <summary>
        /// Sets only the mask and drops any terrain heights and surface types; the version bump
        /// makes the next vertex upload rebuild the grid.
        /// </summary>
        public void SetTerrainMask(bool[] terrainMask)
        {
            _terrainMask = terrainMask;
            _terrain = null;
            _surfaceTypes = null;
            _terrainMaskVersion++;
        }

        /// <summary>
        /// Replaces all three terrain inputs together; the version bump triggers a grid rebuild on
        /// the next vertex upload.
        /// </summary>
        public void SetSurfaceData(bool[] terrainMask, float[] terrain, byte[] surfaceTypes)
        {
            _terrainMask = terrainMask;
            _terrain = terrain;
            _surfaceTypes = surfaceTypes;
            _terrainMaskVersion++;
        }

        public void SetBoundingBox(BoundingBox bbox)
        {
            _bbox = bbox;
        }

        /// <summary>
        /// A shape change zeroes the draw counts, so stale trail and index buffers are not drawn
        /// until UpdateTrailsInterop has registered and uploaded the new shape.
        /// </summary>
        public void SetSimulationState(int particleCount, int trailLength)
        {
            if (particleCount != _activeParticleCount || trailLength != _gpuTrailLength)
            {
                _drawParticleCount = 0;
                _drawTrailLength = 0;
            }
            _activeParticleCount = particleCount;
            _gpuTrailLength = trailLength;
        }

        public void SetColors(float[] colors)
        {
            _currentColors = colors;
        }

        public void SetVelocityRange(float min, float max)
        {
            _minVelocity = min;
            _maxVelocity = max;
        }

        public void SetLineThickness(float thickness)
        {
            _lineThickness = thickness;
        }

        /// <summary>
        /// Returns the conduit to its empty state. The solver's resources are unregistered first,
        /// while the solver is still set, and then the GL buffers are released. The terrain version
        /// bump plus the applied version of -1 make sure a later grid is rebuilt.
        /// </summary>
        public void ClearData()
        {
            _solver?.UnregisterResources();
            _buffers.Cleanup();
            _trailBuffers.Cleanup();
            CleanupArrowMesh();
            _textureRegistered = false;
            _vboRegistered = false;
            _trailsRegistered = false;
            _lastRegisteredParticleCount = -1;
            _lastRegisteredTrailLength = -1;
            _drawParticleCount = 0;
            _drawTrailLength = 0;
            _uploadedSurfaceTextureVersion = -1;
            _uploadedSurfaceVertexVersion = -1;
            _uploadedFlowlineVersion = -1;
            _solver = null;
            _resultStreaming = false;
            MarkDisplayResultsDirty();
            _texWidth = 0;
            _texHeight = 0;
            _activeParticleCount = 0;
            _bbox = BoundingBox.Empty;
            _terrainMask = null;
            _terrain = null;
            _surfaceTypes = null;
            _terrainMaskVersion++;
            _appliedTerrainMaskVersion = -1;
        }

        /// <summary>
        /// The buffer id is queued instead of deleted here; PreDrawObjects calls
        /// GLResourceManager.DeletePendingResources every frame. The shape fields go back to -1 so
        /// EnsureArrowIbo builds a new buffer.
        /// </summary>
        private void CleanupArrowMesh()
        {
            if (_arrowIbo != 0)
            {
                GLResourceManager.BuffersToDelete.Enqueue(_arrowIbo);
                _arrowIbo = 0;
            }
            _arrowIboParticleCount = -1;
            _arrowIboTrailLength = -1;
        }

        /// <summary>
        /// Adds the grid extents to the conduit bounds so the viewport accounts for the results; an
        /// invalid box, such as the Empty one set by ClearData, is skipped.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            if (_bbox.IsValid)
            {
                e.IncludeBoundingBox(_bbox);
            }
            base.CalculateBoundingBox(e);
        }

        protected override void PreDrawObjects(DrawEventArgs e)
        {
            // The dirty flag and both versions are read once at the start. Every upload in this
            // frame records these values, not any newer ones written while it runs.
            bool refreshSurface = _surfaceResultsDirty;
            int surfaceVersion = Volatile.Read(ref _surfaceResultVersion);
            int flowlineVersion = Volatile.Read(ref _flowlineResultVersion);

            // GL entry points are set up lazily on the first draw callback.
            if (!GLWrapper.Initialized)
            {
                GLWrapper.Initialize();
            }

            // Cleanup any resources queued from finalizers
            GLResourceManager.DeletePendingResources();

            // Reset the per-frame object tracking before Rhino starts calling PreDrawObject for
            // this frame.
            _visitedObjects.Clear();
            _activeStormwaterManager = null;
            _hasDrawableStormwaterResults = false;
            _hasPreDrawObjectWork = false;
            var stormwaterManager = SyrarixData.AnalysisManagerCollection.StormwaterManager;
            _activeStormwaterManager =
                stormwaterManager != null && stormwaterManager.Enabled && stormwaterManager.Count > 0
                ? stormwaterManager
                : null;

            // Applies the transforms PreDrawObject collected in earlier frames. Only after that is
            // the drag flag cleared, so this frame's PreDrawObject calls decide it again.
            ScheduleDynamicAnalysis();
            _isDynamicallyDragging = false;

            bool profileRender = SunlightProfiling.Enabled;
            long renderStart = profileRender ? Stopwatch.GetTimestamp() : 0L;

            if (_solver != null)
            {
                // The surface path runs only when mesh or wireframe is shown and the grid has a
                // size; otherwise the else branch drops the texture registration and falls back to
                // the full index buffer.
                if ((_drawMesh || _drawWireframe) && _texWidth > 0 && _texHeight > 0)
                {
                    // The texture feeds only the shaded mesh, but the vertex buffer is used by
                    // both mesh and wireframe.
                    bool drawSurfaceTexture = _drawMesh && ShouldUploadSurfaceTexture();
                    bool drawSurfaceVertices = ShouldUploadSurfaceVertices();

                    if (drawSurfaceTexture)
                    {
                        if (UpdateTextureInterop(surfaceVersion))
                        {
                            // Field value texture was updated in-place on the GPU.
                        }
                    }
                    else if (!_drawMesh)
                    {
                        // With the mesh hidden, the texture registration is dropped so it is
                        // registered again when the mesh is shown.
                        _textureRegistered = false;
                    }

                    if (drawSurfaceVertices)
                    {
                        if (UpdateVertexBufferInterop(surfaceVersion))
                        {
                            drawSurfaceVertices = false;
                        }
                    }

                    // Rebuilds the wet-cell index buffer when results changed or the buffer was
                    // invalidated, but never while streaming.
                    if (!_resultStreaming && (refreshSurface || !_resultIndexBufferValid))
                        UpdateSurfaceResultIndexBuffer();

                    // The surface counts as current when the vertex upload matches this frame's
                    // version and, if the mesh is shown, the texture upload matches too; with the
                    // mesh off, only the vertex version is checked.
                    bool surfaceBuffersReady =
                        (!_drawMesh || _uploadedSurfaceTextureVersion == surfaceVersion)
                        && _uploadedSurfaceVertexVersion == surfaceVersion;
                    if (surfaceBuffersReady)
                        _surfaceResultsDirty = false;
                }
                else
                {
                    _textureRegistered = false;
                    _buffers.UseFullResultIndexBuffer();
                    _resultIndexBufferValid = false;
                }

                // Trails are uploaded only when shown and particles exist; otherwise the
                // registration is dropped so a later show registers again.
                if (_drawFlowlines && _activeParticleCount > 0)
                {
                    bool drawFlowlines = ShouldUploadFlowlines();
                    if (drawFlowlines && UpdateTrailsInterop(flowlineVersion))
                    {
                        _flowlineResultsDirty = false;
                    }
                }
                else
                {
                    _trailsRegistered = false;
                }
            }

            if (profileRender) SunlightProfiling.MarkElapsed("stormwater_conduit_interop", renderStart);

            // Decided after the uploads, so PostDrawObjects draws only buffers that exist now.
            _hasDrawableStormwaterResults = HasDrawableResults();
            // Per-object work is needed when results can be drawn or when any drag tracking state
            // is left over. A leftover _lastProcessedTransforms entry keeps it on, so
            // PreDrawObject can see that a drag has ended and clear that entry.
            _hasPreDrawObjectWork =
                _activeStormwaterManager != null
                && (_hasDrawableStormwaterResults
                    || _pendingDynamicIds.Count > 0
                    || _lastProcessedTransforms.Count > 0
                    || _currentDynamicTransforms.Count > 0);

            base.PreDrawObjects(e);
        }

        /// <summary>
        /// True when results are newer than the texture, the texture is unregistered or missing, or
        /// its allocated size differs from the grid.
        /// </summary>
        private bool ShouldUploadSurfaceTexture()
        {
            int surfaceVersion = Volatile.Read(ref _surfaceResultVersion);
            return surfaceVersion != _uploadedSurfaceTextureVersion
                || !_textureRegistered
                || _buffers.TextureId == 0
                || _buffers.AllocatedWidth != _texWidth
                || _buffers.AllocatedHeight != _texHeight;
        }

        /// <summary>
        /// Adds a terrain version check to the texture conditions, because new terrain data needs a
        /// grid rebuild in UpdateVertexBufferInterop.
        /// </summary>
        private bool ShouldUploadSurfaceVertices()
        {
            int surfaceVersion = Volatile.Read(ref _surfaceResultVersion);
            return surfaceVersion != _uploadedSurfaceVertexVersion
                || !_vboRegistered
                || _buffers.VboVertices == 0
                || _buffers.GridWidth != _texWidth
                || _buffers.GridHeight != _texHeight
                || _appliedTerrainMaskVersion != _terrainMaskVersion;
        }

        /// <summary>
        /// True when flowlines are newer than the last upload or when the trail buffer is missing,
        /// unregistered or registered for another particle count or trail length.
        /// </summary>
        private bool ShouldUploadFlowlines()
        {
            int flowlineVersion = Volatile.Read(ref _flowlineResultVersion);
            return flowlineVersion != _uploadedFlowlineVersion
                || !_trailsRegistered
                || _trailBuffers.VboVertices == 0
                || _activeParticleCount != _lastRegisteredParticleCount
                || _gpuTrailLength != _lastRegisteredTrailLength;
        }

        /// <summary>
        /// Without a solver or a grid, the full index buffer is used.
        /// </summary>
        private void UpdateSurfaceResultIndexBuffer()
        {
            if (_solver == null || _texWidth <= 0 || _texHeight <= 0)
            {
                _buffers.UseFullResultIndexBuffer();
                return;
            }

            // The solver's water depth array and the wet threshold go to the buffers to rebuild
            // the index buffer that the mesh and wireframe draws use.
            try
            {
                float[] waterDepth = _solver.GetWaterDepth();
                _buffers.UpdateResultIndexBuffer(waterDepth, SurfaceWetDepthThreshold);
            }
            catch
            {
                _buffers.UseFullResultIndexBuffer();
            }

            _resultIndexBufferValid = true;
        }

        /// <summary>
        /// Called by Rhino for each object drawn. For meshes the stormwater manager knows, it
        /// records the dynamic transform while the object is being dragged. When an object that had
        /// been processed shows no dynamic transform any more, the drag has ended and all its
        /// tracking entries are dropped.
        /// </summary>
        protected override void PreDrawObject(DrawObjectEventArgs e)
        {
            base.PreDrawObject(e);
            var stormwaterManager = _activeStormwaterManager;
            if (e.Display.DrawingGrips
                || stormwaterManager == null
                || !_hasPreDrawObjectWork)
                return;

            var id = e.RhinoObject.Id;
            // An object may be drawn in more than one pass per frame; the visited set limits the
            // work to the first call.
            if (_visitedObjects.Contains(id))
                return;
            _visitedObjects.Add(id);

            if (!stormwaterManager.TryGetMesh(id, out var mesh))
                return;

            var dyn = Transform.Identity;
            bool transformed = e.RhinoObject.HasDynamicTransform;
            if (transformed)
            {
                e.RhinoObject.GetDynamicTransform(out dyn);
            }

            if (transformed)
            {
                // Marks this frame as dragging; PostDrawObjects then keeps the redraw timer
                // running.
                _isDynamicallyDragging = true;
                mesh.IsDynamic = true;
                _currentDynamicTransforms[id] = dyn;
                _pendingDynamicIds.Add(id);
            }
            else if (_lastProcessedTransforms.ContainsKey(id))
            {
                _lastProcessedTransforms.Remove(id);
                _currentDynamicTransforms.Remove(id);
                _pendingDynamicIds.Remove(id);
            }
        }

        /// <summary>
        /// Throttled to one pass per 33 ms. With the last pass at t = 0, a frame at t = 20 ms
        /// returns early and keeps its pending ids, and the timer's redraws bring a later frame
        /// that passes.
        /// </summary>
        private void ScheduleDynamicAnalysis()
        {
            DateTime now = DateTime.UtcNow;
            if ((now - _lastDynamicProcessTime).TotalMilliseconds < DynamicProcessIntervalMs)
                return;

            _lastDynamicProcessTime = now;
            if (_pendingDynamicIds.Count == 0)
                return;

            var stormwaterManager = _activeStormwaterManager;
            // With no active manager, pending work is thrown away, but the last applied transforms
            // are kept.
            if (stormwaterManager == null)
            {
                _pendingDynamicIds.Clear();
                _currentDynamicTransforms.Clear();
                return;
            }

            bool triggerAnalysis = false;
            // Works on a copy of the pending ids; the set is cleared in one step after the loop.
            var ids = _pendingDynamicIds.ToList();
            
            foreach (var id in ids)
            {
                // Skips ids whose mesh is gone or not flagged dynamic.
                if (!stormwaterManager.TryGetMesh(id, out var mesh) || !mesh.IsDynamic)
                    continue;

                _currentDynamicTransforms.TryGetValue(id, out var current);
                mesh.DynamicXform = current;

                _lastProcessedTransforms.TryGetValue(id, out var old);
                // Acts only the first time an id is seen or when the transform has moved beyond
                // the tolerance, so a mesh held still causes no new analysis.
                if (!_lastProcessedTransforms.ContainsKey(id) || !TransformsAreClose(old, current))
                {
                    // Without a previous transform, old is the default struct, which cannot be
                    // inverted, so the whole current transform is used. Otherwise the step is
                    // computed as inverse(old) * current.
                    Transform delta = current;
                    if (old.TryGetInverse(out Transform inverse))
                    {
                        delta = inverse * current;
                    }

                    mesh.Xform = delta;
                    // Updates this mesh's entry in the manager's BVH after its transform is set.
                    stormwaterManager.RefreshAndReplaceInBVH(id, false, false);
                    _lastProcessedTransforms[id] = current;
                    triggerAnalysis = true;
                }
            }

            _pendingDynamicIds.Clear();
            _currentDynamicTransforms.Clear();
            
            // One analysis run covers every mesh that moved in this pass.
            if (!triggerAnalysis) return;

            stormwaterManager.TriggerAnalysis(new ObjectManagementEventArgs());
        }

        /// <summary>
        /// Uploads the surface result texture through the solver. A size change unregisters first;
        /// the texture is created or resized, registered with the solver when new or unregistered,
        /// and then filled. Returns true only after a successful fill.
        /// </summary>
        private bool UpdateTextureInterop(int frameVersion)
        {
            // Re-register if dimensions changed
            if ((_texWidth != _buffers.AllocatedWidth || _texHeight != _buffers.AllocatedHeight) && _textureRegistered)
            {
                // The solver's resources are released as a whole, so the vertex buffer
                // registration is cleared as well.
                _solver.UnregisterResources();
                _textureRegistered = false;
                _vboRegistered = false;
            }

            // A true result is treated as a new texture id, which has to be registered with the
            // solver again.
            bool texChanged = _buffers.EnsureInteropTexture(_texWidth, _texHeight);
            if (_buffers.TextureId == 0) return false;

            if (texChanged || !_textureRegistered)
            {
                // Ensure we use the correct GL texture ID
                if (_buffers.TextureId != 0)
                {
                    _solver.RegisterGLTexture(_buffers.TextureId);
                    _textureRegistered = true;
                }
            }

            // On failure the version is not recorded, so ShouldUploadSurfaceTexture stays true and
            // the upload is tried again next frame.
            if (!_solver.UpdateTextureFromInterop()) return false;

            _uploadedSurfaceTextureVersion = frameVersion;
            return true;
        }

        /// <summary>
        /// Same pattern for the surface vertex buffer, except that the grid layout is first rebuilt
        /// whenever the grid size or terrain data changed since the last rebuild.
        /// </summary>
        private bool UpdateVertexBufferInterop(int frameVersion)
        {
            if (_buffers.GridWidth != _texWidth || _buffers.GridHeight != _texHeight
                || _appliedTerrainMaskVersion != _terrainMaskVersion)
            {
                // Rebuilds the grid from the current size, cell size and terrain inputs, then
                // records the terrain version it used.
                _buffers.InitializeGrid(_texWidth, _texHeight, _cellSize, _terrainMask, _terrain, _surfaceTypes);
                _appliedTerrainMaskVersion = _terrainMaskVersion;
            }

            bool vboChanged = _buffers.EnsureVertexBuffer(_texWidth, _texHeight);
            if (_buffers.VboVertices == 0) return false;

            if (vboChanged || !_vboRegistered)
            {
                // Ensure we use the correct GL VBO ID
                if (_buffers.VboVertices != 0)
                {
                    _solver.RegisterGLVertexBuffer(_buffers.VboVertices);
                    _vboRegistered = true;
                }
            }

            // As with the texture, a failed fill leaves the version unrecorded so the next frame
            // retries.
            if (!_solver.UpdateVertexBufferFromInterop()) return false;

            _uploadedSurfaceVertexVersion = frameVersion;
            return true;
        }

        /// <summary>
        /// Uploads flowline trails through the solver and sets the draw counts only when the whole
        /// upload succeeds for the current particle shape.
        /// </summary>
        private bool UpdateTrailsInterop(int frameVersion)
        {
            // A missing trail buffer forces registration below.
            if (_trailBuffers.VboVertices == 0)
            {
                _trailsRegistered = false;
            }

            int particleCount = _activeParticleCount;
            int trailLength = _gpuTrailLength;

            // At least one particle and two points per trail are needed to draw a segment;
            // otherwise nothing is drawn.
            if (particleCount <= 0 || trailLength < 2)
            {
                _drawParticleCount = 0;
                _drawTrailLength = 0;
                return false;
            }

            if (particleCount != _lastRegisteredParticleCount
                || trailLength != _lastRegisteredTrailLength
                || !_trailsRegistered)
            {
                // Re-topologize CUDA for new shape
                _drawParticleCount = 0;
                _drawTrailLength = 0;
                _trailBuffers.EnsureTrailCapacity(particleCount, trailLength);

                // If registration fails, the shape fields go back to -1 so the next frame tries
                // again from scratch.
                if (!_solver.RegisterFlowlineVBO(_trailBuffers.VboVertices))
                {
                    _trailsRegistered = false;
                    _lastRegisteredParticleCount = -1;
                    _lastRegisteredTrailLength = -1;
                    return false;
                }

                // The static buffers are rebuilt only after the solver has accepted the vertex
                // buffer, and then the shape is recorded.
                _trailBuffers.RebuildStaticBuffers(particleCount, trailLength);
                _lastRegisteredParticleCount = particleCount;
                _lastRegisteredTrailLength = trailLength;
                _trailsRegistered = true;

                // Must be called whenever the flowline VBO is re-registered so positions stay in sync
                _solver.GenerateFlowlineTrails();
            }

            if (!_solver.UpdateFlowlineVBOFromInterop()) return false;
            // The shape is checked again against the live fields after the upload. If it changed
            // while this ran, the data belongs to the old shape, so nothing is drawn and the
            // version stays unrecorded.
            if (particleCount != _activeParticleCount || trailLength != _gpuTrailLength)
            {
                _drawParticleCount = 0;
                _drawTrailLength = 0;
                return false;
            }

            _uploadedFlowlineVersion = frameVersion;
            _drawParticleCount = particleCount;
            _drawTrailLength = trailLength;
            return true;
        }

        /// <summary>
        /// Runs after Rhino has drawn its objects. It manages the drag redraw timer, then draws the
        /// result layers in order: mesh, flowlines with arrows, wireframe.
        /// </summary>
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            base.PostDrawObjects(e);

            // The timer runs only while this frame saw a drag, so redraws continue between mouse
            // events until the pending transforms are processed.
            if (_isDynamicallyDragging)
            {
                if (!_dynamicRedrawTimer.Enabled)
                    _dynamicRedrawTimer.Start();
            }
            else if (_dynamicRedrawTimer.Enabled)
            {
                _dynamicRedrawTimer.Stop();
            }

            if (!_hasDrawableStormwaterResults)
                return;

            var viewport = e.Display;
            using (new DisplayPipelineClipScope(viewport, true))
            {
                // Pushed viewport state is popped in reverse order in the finally block, even if a
                // draw throws.
                viewport.PushModelTransform(DisplayTransform);
                viewport.PushDepthTesting(true);
                // Depth writes are turned off while the blended mesh is drawn and turned on
                // otherwise.
                viewport.PushDepthWriting(!_drawMesh);
                viewport.PushCullFaceMode(CullFaceMode.DrawFrontAndBack);

                try
                {
                    using (new OpenGLStateScope(true))
                    {
                        using (new OpenGLClippingPlaneScope(e))
                        {
                            // Loads Rhino's camera matrices into the fixed-function projection and
                            // modelview stacks, which the mesh and wireframe draws use with
                            // glColor and fixed texturing.
                            var projection = viewport.GetOpenGLCameraToClip();
                            var modelView = viewport.GetOpenGLWorldToCamera(true);
                            GLWrapper.glMatrixMode(GLWrapper.GL_PROJECTION);
                            GLWrapper.glLoadMatrixf(projection);
                            GLWrapper.glMatrixMode(GLWrapper.GL_MODELVIEW);
                            GLWrapper.glLoadMatrixf(modelView);

                            if (_drawMesh)
                                DrawMeshInternal();

                            if (_drawFlowlines && _trailBuffers.VboVertices != 0)
                            {
                                DrawFlowlinesInternal();
                                DrawFlowlineArrowsInternal();
                            }

                            if (_drawWireframe)
                                DrawWireframeInternal();
                        }
                    }
                }
                finally
                {
                    viewport.PopCullFaceMode();
                    viewport.PopDepthWriting();
                    viewport.PopDepthTesting();
                    viewport.PopModelTransform();
                }
            }
        }

        /// <summary>
        /// Checks that the GL objects each visible layer needs exist: texture, vertex array, vertex
        /// buffer and a non-empty index buffer for the mesh, the same without the texture for the
        /// wireframe, and a trail buffer plus particles for flowlines.
        /// </summary>
        private bool HasDrawableResults()
        {
            if (_drawMesh
                && _buffers.VboVertices != 0
                && _buffers.TextureId != 0
                && _buffers.VaoId != 0
                && _buffers.DrawIndexCount > 0
                && _buffers.DrawIbo != 0)
            {
                return true;
            }

            if (_drawWireframe
                && _buffers.VboVertices != 0
                && _buffers.VaoId != 0
                && _buffers.DrawIndexCount > 0
                && _buffers.DrawIbo != 0)
            {
                return true;
            }

            // The flowline check does not look at the draw counts; the draw methods skip drawing
            // themselves when the uploaded shape does not match.
            return _drawFlowlines
                && _trailBuffers.VboVertices != 0
                && _activeParticleCount > 0;
        }

        /// <summary>
        /// Draws the result surface as textured, alpha-blended triangles from the index buffer
        /// built by the buffers.
        /// </summary>
        private void DrawMeshInternal()
        {
            if (_buffers.VboVertices == 0 || _buffers.TextureId == 0 || _buffers.VaoId == 0 || _buffers.DrawIbo == 0 || _buffers.DrawIndexCount == 0) return;

            GLWrapper.glEnable(GLWrapper.GL_BLEND);
            GLWrapper.glBlendFunc(GLWrapper.GL_SRC_ALPHA, GLWrapper.GL_ONE_MINUS_SRC_ALPHA);
            
            GLWrapper.glEnable(GLWrapper.GL_POLYGON_OFFSET_FILL);
            // A negative offset pulls the surface slightly toward the viewer, so it is not lost in
            // depth ties with geometry at the same height.
            GLWrapper.glPolygonOffset(-1.0f, -1.0f);

            // White color leaves the texture colors unchanged.
            GLWrapper.glColor4f(1f, 1f, 1f, 1f);

            GLWrapper.glEnable(GLWrapper.GL_TEXTURE_2D);
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, _buffers.TextureId);

            GLWrapper.glBindVertexArray(_buffers.VaoId);
            GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, _buffers.DrawIbo);
            GLWrapper.glDrawElements(GLWrapper.GL_TRIANGLES, _buffers.DrawIndexCount, GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);
            GLWrapper.glBindVertexArray(0);

            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);
            GLWrapper.glDisable(GLWrapper.GL_TEXTURE_2D);
            GLWrapper.glDisable(GLWrapper.GL_POLYGON_OFFSET_FILL);
            GLWrapper.glDisable(GLWrapper.GL_BLEND);
        }

        /// <summary>
        /// Draws each particle trail as line segments with the streamline shader, coloring by value
        /// between the velocity range and using a per-vertex progress value for the fade along the
        /// trail.
        /// </summary>
        private void DrawFlowlinesInternal()
        {
            InitializeStreamlineShaders();
            if (_trailProgram == 0 || _trailBuffers.VboVertices == 0) return;

            int particleCount = _drawParticleCount;
            int trailLength = _drawTrailLength;
            if (particleCount <= 0 || trailLength < 2) return;

            // Guard against a stale VBO/IBO pair (e.g. particle count changed on
            // the UI side but the GPU was not yet re-initialized with the new
            // trail buffer and static index buffers). Drawing with mismatched
            // sizes causes noisy invalid-DrawElements errors and visual flicker
            // until the next simulation step.
            if (particleCount != _trailBuffers.LayoutParticleCount
                || trailLength != _trailBuffers.LayoutTrailLength) return;

            GLWrapper.glEnable(GLWrapper.GL_BLEND);
            GLWrapper.glBlendFunc(GLWrapper.GL_SRC_ALPHA, GLWrapper.GL_ONE_MINUS_SRC_ALPHA);

            GLWrapper.glEnable(0x0B60); // GL_LINE_SMOOTH
            GLWrapper.glHint(GLWrapper.GL_LINE_SMOOTH_HINT, GLWrapper.GL_NICEST);
            GLWrapper.glLineWidth(_lineThickness);

            GLWrapper.glUseProgram(_trailProgram);
            // Uniform and attribute locations are looked up every frame here, while the arrow
            // program caches its locations.
            int uCell = GLWrapper.glGetUniformLocation(_trailProgram, "uCellSize");
            int uColors = GLWrapper.glGetUniformLocation(_trailProgram, "uColors");
            int uColorCount = GLWrapper.glGetUniformLocation(_trailProgram, "uColorCount");
            int uMin = GLWrapper.glGetUniformLocation(_trailProgram, "uMinValue");
            int uMax = GLWrapper.glGetUniformLocation(_trailProgram, "uMaxValue");
            int uTransform = GLWrapper.glGetUniformLocation(_trailProgram, "uTransform");

            // Colors are sent only when present; with none, the program keeps the values it
            // already holds. Example: 20 floats give 5 color stops.
            if (_currentColors != null && _currentColors.Length > 0)
            {
                int colorCount = _currentColors.Length / 4;
                GLWrapper.glUniform1i(uColorCount, colorCount);
                GLWrapper.glUniform4fv(uColors, colorCount, _currentColors);
            }
            
            // A cell size of 1 and an identity transform make the shader use the stored positions
            // as they are.
            GLWrapper.glUniform1f(uCell, 1.0f);
            GLWrapper.glUniform1f(uMin, _minVelocity);
            GLWrapper.glUniform1f(uMax, _maxVelocity);
            
            float[] xform = Transform.Identity.ToFloatArray(false);
            GLWrapper.glUniformMatrix4fv(uTransform, 1, false, xform);

            GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, _trailBuffers.VboVertices);
            int posLoc = GLWrapper.glGetAttribLocation(_trailProgram, "aPosition");
            GLWrapper.glEnableVertexAttribArray((uint)posLoc);
            // Positions are read as four floats per vertex from the trail buffer.
            GLWrapper.glVertexAttribPointer((uint)posLoc, 4, GLWrapper.GL_FLOAT, 0, 0, IntPtr.Zero);

            // Partial trail line fade (head always full color).
            GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, _trailBuffers.VboProgress);
            int progLoc = GLWrapper.glGetAttribLocation(_trailProgram, "aTrailProgress");
            GLWrapper.glEnableVertexAttribArray((uint)progLoc);
            GLWrapper.glVertexAttribPointer((uint)progLoc, 1, GLWrapper.GL_FLOAT, 0, 0, IntPtr.Zero);

            GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, _trailBuffers.Ibo);
            // Each trail of n points gives n − 1 segments of 2 indices: 1000 particles with trails
            // of 100 give 1000 × 99 × 2 = 198,000 indices.
            int lineIndices = particleCount * (trailLength - 1) * 2;
            GLWrapper.glDrawElements(GLWrapper.GL_LINES, lineIndices, GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);

            GLWrapper.glDisableVertexAttribArray((uint)posLoc);
            GLWrapper.glDisableVertexAttribArray((uint)progLoc);
            GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, 0);
            GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, 0);
            GLWrapper.glUseProgram(0);

            GLWrapper.glDisable(0x0B60);
            GLWrapper.glDisable(GLWrapper.GL_BLEND);
        }

        /// <summary>
        /// Draws one arrow per particle from the first two points of its trail, using a shader
        /// program with a geometry stage, sized in world units.
        /// </summary>
        private void DrawFlowlineArrowsInternal()
        {
            int particleCount = _drawParticleCount;
            int trailLength = _drawTrailLength;
            if (particleCount <= 0 || trailLength < 2 || _trailBuffers.VboVertices == 0)
                return;

            if (particleCount != _trailBuffers.LayoutParticleCount
                || trailLength != _trailBuffers.LayoutTrailLength)
                return;

            if (!EnsureArrowProgram() || !EnsureArrowIbo(particleCount, trailLength))
                return;

            // Arrows are at least about half a cell in size: thickness 2.5 gives 0.903125, and a
            // cell size of 2 gives 2 × 1.1 × 0.85 × 0.5 = 0.935, so 0.935 is used.
            float arrowWorldSize = ArrowWorldSizeBase + _lineThickness * ArrowWorldSizePerThickness;
            if (_cellSize > 0f)
                arrowWorldSize = Math.Max(arrowWorldSize, _cellSize * 1.1f * 0.85f * 0.5f);

            GLWrapper.glEnable(GLWrapper.GL_BLEND);
            GLWrapper.glBlendFunc(GLWrapper.GL_SRC_ALPHA, GLWrapper.GL_ONE_MINUS_SRC_ALPHA);

            GLWrapper.glEnable(0x0B60); // GL_LINE_SMOOTH
            GLWrapper.glHint(GLWrapper.GL_LINE_SMOOTH_HINT, GLWrapper.GL_NICEST);
            // Arrow lines are never thinner than 1.5 pixels.
            GLWrapper.glLineWidth(Math.Max(1.5f, _lineThickness));
            // Arrows do not write depth, so they do not hide one another or the trails; depth
            // writing is turned back on at the end.
            GLWrapper.glDepthMask(0); // GL_FALSE

            GLWrapper.glUseProgram(_arrowProgram);

            if (_currentColors != null && _currentColors.Length > 0)
            {
                int colorCount = _currentColors.Length / 4;
                GLWrapper.glUniform1i(_arrowColorCountLoc, colorCount);
                GLWrapper.glUniform4fv(_arrowColorsLoc, colorCount, _currentColors);
            }

            GLWrapper.glUniform1f(_arrowCellLoc, 1.0f);
            GLWrapper.glUniform1f(_arrowMinLoc, _minVelocity);
            GLWrapper.glUniform1f(_arrowMaxLoc, _maxVelocity);
            GLWrapper.glUniform1f(_arrowSizeLoc, arrowWorldSize);

            float[] xform = Transform.Identity.ToFloatArray(false);
            GLWrapper.glUniformMatrix4fv(_arrowXformLoc, 1, false, xform);

            GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, _trailBuffers.VboVertices);
            GLWrapper.glEnableVertexAttribArray((uint)_arrowPosAttr);
            GLWrapper.glVertexAttribPointer((uint)_arrowPosAttr, 4, GLWrapper.GL_FLOAT, 0, 0, IntPtr.Zero);

            GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, _arrowIbo);
            // Two indices per particle, one line each, taken from the buffer EnsureArrowIbo built.
            GLWrapper.glDrawElements(GLWrapper.GL_LINES, particleCount * 2, GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);

            GLWrapper.glDisableVertexAttribArray((uint)_arrowPosAttr);
            GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, 0);
            GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, 0);
            GLWrapper.glUseProgram(0);

            GLWrapper.glDepthMask(1); // GL_TRUE
            GLWrapper.glDisable(0x0B60);
            GLWrapper.glDisable(GLWrapper.GL_BLEND);
        }

        /// <summary>
        /// Reuses the mesh vertex array and index buffer in line polygon mode with 40% black, then
        /// goes back to filled polygons so later GL drawing is not affected.
        /// </summary>
        private void DrawWireframeInternal()
        {
            if (_buffers.VboVertices == 0 || _buffers.VaoId == 0 || _buffers.DrawIbo == 0 || _buffers.DrawIndexCount == 0) return;

            GLWrapper.glPolygonMode(GLWrapper.GL_FRONT_AND_BACK, GLWrapper.GL_LINE);
            GLWrapper.glDisable(GLWrapper.GL_TEXTURE_2D);
            GLWrapper.glEnable(GLWrapper.GL_BLEND);
            GLWrapper.glBlendFunc(GLWrapper.GL_SRC_ALPHA, GLWrapper.GL_ONE_MINUS_SRC_ALPHA);
            
            GLWrapper.glColor4f(0f, 0f, 0f, 0.4f);

            GLWrapper.glBindVertexArray(_buffers.VaoId);
            GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, _buffers.DrawIbo);
            GLWrapper.glDrawElements(GLWrapper.GL_TRIANGLES, _buffers.DrawIndexCount, GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);
            GLWrapper.glBindVertexArray(0);

            GLWrapper.glPolygonMode(GLWrapper.GL_FRONT_AND_BACK, GLWrapper.GL_FILL);
            GLWrapper.glDisable(GLWrapper.GL_BLEND);
        }

        /// <summary>
        /// Draws the hover value label as a text dot, but only in the viewport the mouse callback
        /// last used and not when a terrain value label is active.
        /// </summary>
        protected override void DrawOverlay(DrawEventArgs e)
        {
            if (SyrarixData.MouseCallback?.IsTerrainValueLabel == true)
                return;

            if (SyrarixData.MouseCallback?.Enabled == true)
            {
                var view = SyrarixData.MouseCallback.LastView;
                if (view != null && e.Viewport.Id == view.ActiveViewport.Id)
                {
                    var textDot = SyrarixData.MouseCallback.ValueLabel;
                    if (textDot != null)
                    {
                        var point = SyrarixData.MouseCallback.GetValueLabelScreenPoint(e.Display.DpiScale);
                        e.Display.DrawDot(point.X, point.Y, "  " + textDot.Text + "  ", Color.Black, Color.White);
                    }
                }
            }
        }

        /// <summary>
        /// Built on first use; the program id is kept for the life of the conduit.
        /// </summary>
        private void InitializeStreamlineShaders()
        {
            if (_trailProgram != 0) return;
            _trailProgram = CreateProgram(WindShaders.StreamlineVertexShader, WindShaders.StreamlineFragmentShader);
        }

        /// <summary>
        /// Builds the arrow program once. If any shader stage fails to compile, or the linked
        /// program has no aPosition attribute, it returns false, and the attempted flag keeps every
        /// later call returning false without a retry.
        /// </summary>
        private bool EnsureArrowProgram()
        {
            if (_arrowProgram != 0)
                return true;
            if (_arrowProgramAttempted)
                return false;

            _arrowProgramAttempted = true;

            uint vs = OpenGLPipeline.CompileShader(WindShaders.FlowlineArrowVertexShader, GLWrapper.GL_VERTEX_SHADER);
            uint gs = OpenGLPipeline.CompileShader(WindShaders.FlowlineArrowGeometryShader, GLWrapper.GL_GEOMETRY_SHADER);
            uint fs = OpenGLPipeline.CompileShader(WindShaders.FlowlineArrowFragmentShader, GLWrapper.GL_FRAGMENT_SHADER);

            // Deletes whichever stages did compile before giving up.
            if (vs == 0 || gs == 0 || fs == 0)
            {
                if (vs != 0) GLWrapper.glDeleteShader(vs);
                if (gs != 0) GLWrapper.glDeleteShader(gs);
                if (fs != 0) GLWrapper.glDeleteShader(fs);
                return false;
            }

            uint program = GLWrapper.glCreateProgram();
            GLWrapper.glAttachShader(program, vs);
            GLWrapper.glAttachShader(program, gs);
            GLWrapper.glAttachShader(program, fs);
            GLWrapper.glLinkProgram(program);

            // Shader objects are deleted right after linking; GL keeps them alive while they are
            // attached to the program.
            GLWrapper.glDeleteShader(vs);
            GLWrapper.glDeleteShader(gs);
            GLWrapper.glDeleteShader(fs);

            _arrowProgram = program;
            _arrowPosAttr = GLWrapper.glGetAttribLocation(_arrowProgram, "aPosition");
            _arrowCellLoc = GLWrapper.glGetUniformLocation(_arrowProgram, "uCellSize");
            _arrowXformLoc = GLWrapper.glGetUniformLocation(_arrowProgram, "uTransform");
            _arrowSizeLoc = GLWrapper.glGetUniformLocation(_arrowProgram, "uArrowSize");
            _arrowColorsLoc = GLWrapper.glGetUniformLocation(_arrowProgram, "uColors");
            _arrowColorCountLoc = GLWrapper.glGetUniformLocation(_arrowProgram, "uColorCount");
            _arrowMinLoc = GLWrapper.glGetUniformLocation(_arrowProgram, "uMinValue");
            _arrowMaxLoc = GLWrapper.glGetUniformLocation(_arrowProgram, "uMaxValue");

            if (_arrowPosAttr < 0)
            {
                GLWrapper.glDeleteProgram(_arrowProgram);
                _arrowProgram = 0;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the arrow index buffer from the trail layout, where particle p's points start at
        /// p × trailLength. Each particle gets its first two trail points: with trails of 100,
        /// particle 2 gives indices 200 and 201. The buffer is rebuilt only when the shape changes.
        /// </summary>
        private unsafe bool EnsureArrowIbo(int particleCount, int trailLength)
        {
            if (particleCount <= 0 || trailLength < 2)
                return false;

            if (_arrowIbo != 0
                && _arrowIboParticleCount == particleCount
                && _arrowIboTrailLength == trailLength)
            {
                return true;
            }

            var indices = new uint[particleCount * 2];
            int ptr = 0;
            for (int p = 0; p < particleCount; p++)
            {
                int baseVertex = p * trailLength;
                indices[ptr++] = (uint)baseVertex;
                indices[ptr++] = (uint)(baseVertex + 1);
            }

            // The buffer id is created once and reused; later shape changes only replace its
            // contents.
            if (_arrowIbo == 0)
            {
                uint[] buffers = new uint[1];
                GLWrapper.glGenBuffers(1, out buffers);
                _arrowIbo = buffers[0];
            }

            GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, _arrowIbo);
            // The index array is pinned so its address can be passed to glBufferData.
            fixed (uint* ptrPtr = indices)
            {
                GLWrapper.glBufferData(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, (nint)(indices.Length * sizeof(uint)), (nint)ptrPtr, GLWrapper.GL_STATIC_DRAW);
            }
            GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, 0);

            _arrowIboParticleCount = particleCount;
            _arrowIboTrailLength = trailLength;
            return _arrowIbo != 0;
        }

        /// <summary>
        /// Compiles a vertex and fragment shader pair, links them into a program and returns its
        /// id.
        /// </summary>
        private uint CreateProgram(string vsSource, string fsSource)
        {
            uint vs = GLWrapper.glCreateShader(GLWrapper.GL_VERTEX_SHADER);
            GLWrapper.glShaderSource(vs, 1, new string[] { vsSource }, null);
            GLWrapper.glCompileShader(vs);

            uint fs = GLWrapper.glCreateShader(GLWrapper.GL_FRAGMENT_SHADER);
            GLWrapper.glShaderSource(fs, 1, new string[] { fsSource }, null);
            GLWrapper.glCompileShader(fs);

            uint program = GLWrapper.glCreateProgram();
            GLWrapper.glAttachShader(program, vs);
            GLWrapper.glAttachShader(program, fs);
            GLWrapper.glLinkProgram(program);
            return program;
        }
    }
}
