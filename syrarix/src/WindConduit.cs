/*
 * Draws wind-simulation results into Rhino viewports: per-surface meshes textured by a
 * solver-filled or caller-supplied RGBA texture, optional probe-level grid and sun-shadow
 * overlays, GPU streamline trails, analysis outlines, surface-intersection lines and voxel meshes.
 * Callers push state through public setters, which take _interopStateLock, _surfacesLock,
 * _automaticHelperLock or _selectionLock. The draw callbacks read that state under the same locks
 * or through version-counted snapshots. Each frame, PreDrawObjects uploads pending textures and
 * pulls solver texture and trail data into GL buffers when registration, size or frame version
 * changed; PreDrawObject hides helper objects and forwards dynamic transforms; PostDrawObjects
 * refreshes stale mesh buffers and issues the GL draws. An optional vertical clip cylinder limits
 * what opted-in surfaces, trails and intersection lines show.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using Rhino.Runtime;
using Rhino.UI;
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.Utils;
using OpenGL;

namespace syrarix
{
    /// <summary>
    /// Display conduit whose state is filled by the setter methods below and consumed by the
    /// overridden pipeline callbacks: CalculateBoundingBox, PreDrawObjects, PreDrawObject,
    /// PostDrawObjects and DrawOverlay.
    /// </summary>
    internal class WindConduit : DisplayConduit
    {
        /// <summary>
        /// Per-surface record, keyed in _surfaces by the caller's Guid. IncomingMesh is the managed
        /// mesh and MeshBuffers its GPU copy; PostDrawObjects copies one into the other while
        /// MeshNeedsUpdate is set.
        /// </summary>
        private sealed class WindSurfaceState
        {
            public Guid Id { get; init; }
            /// <summary>
            /// Compared by reference in UpdateMeshes, so passing a new Mesh instance marks the
            /// buffers for rebuild, while passing the same instance again leaves MeshNeedsUpdate
            /// untouched.
            /// </summary>
            public Mesh IncomingMesh { get; set; }
            public WindMeshBuffers MeshBuffers { get; } = new WindMeshBuffers();
            /// <summary>
            /// Used only to build the conduit-wide _bbox; falls back to the mesh's own box when the
            /// caller supplies an invalid one.
            /// </summary>
            public BoundingBox WorldBoundingBox { get; set; } = BoundingBox.Empty;
            /// <summary>
            /// Applied on the GPU through uWorldTransform and on the CPU when outlines, section
            /// shapes and intersection meshes are computed, so both paths see the surface in the
            /// same place.
            /// </summary>
            public Transform DisplayTransform { get; set; } = Transform.Identity;
            /// <summary>
            /// Cleared only when UpdateFromRhinoMesh reports success, so a failed buffer upload is
            /// retried on the next frame.
            /// </summary>
            public bool MeshNeedsUpdate { get; set; }
            /// <summary>
            /// Per-surface opt-in for the cylinder clip; the clip takes effect only while
            /// _cylinderClipEnabled is also set.
            /// </summary>
            public bool ClipToCylinder { get; set; }
            /// <summary>
            /// Naked-edge polylines in mesh space; they are transformed by DisplayTransform when
            /// drawn. An empty array means no outline is drawn for the surface.
            /// </summary>
            public Polyline[] SelectionBoundaryLoops { get; set; } = Array.Empty<Polyline>();
            // Section-outline cache — recomputed only when the mesh, its transform or the
            // clip cylinder change, so the per-vertex work doesn't run every frame.
            public bool OutlineCacheValid;
            /// <summary>
            /// Together with OutlineVertexCount, OutlineTransform and the five OutlineClip values,
            /// this forms the cache key checked by RefreshCylinderOutlineCache; any mismatch
            /// recomputes the section shape.
            /// </summary>
            public Mesh OutlineMeshRef;
            public int OutlineVertexCount;
            public Transform OutlineTransform = Transform.Unset;
            /// <summary>
            /// Stored as doubles but compared against the float clip fields; widening a float to
            /// double is exact, so the equality test holds after caching.
            /// </summary>
            public double OutlineClipCX, OutlineClipCY, OutlineClipMinZ, OutlineClipMaxZ, OutlineClipRSq;
            /// <summary>
            /// Holds one of OutlineKindNone, OutlineKindVertical or OutlineKindHorizontal and
            /// selects which of the fields below are meaningful.
            /// </summary>
            public int OutlineKind;
            /// <summary>
            /// Rectangle corners for a vertical section: bottom/top at the clamped Z range,
            /// left/right at the ends of the chord where the section plane cuts the cylinder.
            /// </summary>
            public Point3d OutlineBL, OutlineBR, OutlineTL, OutlineTR;
            /// <summary>
            /// Circle for a horizontal section; its center is the clip axis at height
            /// OutlineCircleZ and its radius equals the clip radius.
            /// </summary>
            public double OutlineCircleZ, OutlineCircleRadius;
        }

        /// <summary>
        /// A pending RGBA8 upload of Width*Height*4 bytes. NeedsUpload starts true and is cleared
        /// by the uploader only if the instance is still the current pending one, so a replacement
        /// queued mid-upload is not lost.
        /// </summary>
        private sealed class RgbaTextureUpload
        {
            public RgbaTextureUpload(byte[] pixels, int width, int height)
            {
                Pixels = pixels;
                Width = width;
                Height = height;
                NeedsUpload = true;
            }

            /// <summary>
            /// The caller's array is kept by reference, not copied; writes to it before the upload
            /// runs end up in the texture.
            /// </summary>
            public byte[] Pixels { get; }
            public int Width { get; }
            public int Height { get; }
            public bool NeedsUpload { get; set; }
        }

        /// <summary>
        /// Outline kinds stored in WindSurfaceState.OutlineKind; 0 means the general boundary-loop
        /// path is used.
        /// </summary>
        private const int OutlineKindNone = 0;
        private const int OutlineKindVertical = 1;
        private const int OutlineKindHorizontal = 2;

        /// <summary>
        /// A mesh is treated as a vertical-cylinder cross-section only if its
        /// covariance-minor axis is at most this fraction of its major axis. For a
        /// genuine cross-section the thin direction is essentially zero; for any
        /// surface with real thickness (e.g. terrain) it is comparable to its extent.
        /// </summary>
        private const double VerticalSectionFootprintRatioMax = 0.1;

        /// <summary>
        /// Either this or DrawSurfaceStreamlines turns on trail upload and drawing; with both off,
        /// PreDrawObjects drops the trail registration.
        /// </summary>
        public bool DrawStreamlines { get; set; }

        /// <summary>
        /// When set, trail buffers are sized for twice the particle count (TrailRenderCount), and
        /// the draw uses flow mode 1 and the surface line width, ignores the color ramp and draws
        /// every trail even when visible runs are set.
        /// </summary>
        public bool DrawSurfaceStreamlines { get; set; }

        #region OpenGL Texture Fields
        /// <summary>
        /// Owns the single result texture that every surface samples in DrawMeshInternal; each
        /// surface's geometry lives in its own WindSurfaceState.MeshBuffers.
        /// </summary>
        private WindMeshBuffers _textureBuffers;
        /// <summary>
        /// Trail GPU storage: a position VBO (4 floats per point) written by the solver, a
        /// per-point progress VBO, and a static index buffer of line segments.
        /// </summary>
        private WindTrailBuffers _trailBuffers;

        /// <summary>
        /// Source of interop texture and trail data. When null and no managed texture is set, the
        /// conduit has nothing to texture surfaces with.
        /// </summary>
        private LBMManager _solver;
        /// <summary>
        /// Bumped on every structural change of _surfaces so RefreshPreDrawObjectSnapshots rebuilds
        /// the id snapshot only when needed.
        /// </summary>
        private int _surfacesVersion;
        private bool _hasAnalysisSurfaceObjects;

        /// <summary>
        /// Bumped by SetAutomaticHelperObjects; plays the same role as _surfacesVersion for the
        /// helper id snapshots.
        /// </summary>
        private int _automaticHelperVersion;
        private bool _showAutomaticAnalysisObjects;
        private bool _showAutomaticEmitterObjects;
        /// <summary>
        /// Lock-free copies of the show flags, refreshed once per frame so PreDrawObject can read
        /// them without taking _automaticHelperLock for each object.
        /// </summary>
        private bool _showAutomaticAnalysisObjectsSnapshot = false;
        private bool _showAutomaticEmitterObjectsSnapshot = false;
        private bool _hasAutomaticHelperObjectsSnapshot;
        /// <summary>
        /// False when there are no analysis surfaces and no hidden helpers; PreDrawObject then
        /// defers straight to the base class.
        /// </summary>
        private bool _hasPreDrawObjectWork;

        /// <summary>
        /// Grid resolution of the result texture. Zero or negative dimensions disable texture
        /// upload and the grid overlay.
        /// </summary>
        private int _texWidth;
        private int _texHeight;
        /// <summary>
        /// True once the solver has been handed the current texture id; cleared whenever the
        /// texture or solver changes so the next frame re-registers.
        /// </summary>
        private bool _textureRegistered;
        /// <summary>
        /// When non-null it takes precedence over the solver in PreDrawObjects, and the solver
        /// texture path is skipped.
        /// </summary>
        private RgbaTextureUpload _managedTexture;

        /// <summary>
        /// Incremented by MarkTextureFrameReady; compared with _uploadedTextureFrameVersion to
        /// decide whether a new texture frame must be pulled.
        /// </summary>
        private int _textureFrameVersion;
        /// <summary>
        /// Number of particles the trail buffers are sized for; zero turns trail upload off.
        /// </summary>
        private int _activeParticleCount = 0;

        private bool _trailsRegistered;
        /// <summary>
        /// Incremented by MarkTrailFrameReady; compared with _uploadedTrailFrameVersion in the same
        /// way as the texture version.
        /// </summary>
        private int _trailFrameVersion;

        // Shader programs. uWorldTransform carries each surface's display transform; the
        // uCylinderClip* uniforms let a surface act as a cross-section view: when its
        // ClipToCylinder flag is set the shader discards any fragment outside the clip cylinder.
        private uint _meshProgram;
        /// <summary>
        /// Each program id stays 0 until its Initialize method first runs inside a draw call, and
        /// is then reused for the conduit's lifetime.
        /// </summary>
        private uint _trailProgram;
        private uint _shadowProgram;
        private uint _gridProgram;

        /// <summary>
        /// Uniform locations default to -1 until the owning program is built; OpenGL ignores
        /// glUniform calls at location -1.
        /// </summary>
        private int _meshTexLoc = -1;
        private int _meshWorldLoc = -1;

        /// <summary>
        /// Grid-overlay uniforms: grid dimensions, opacity, world transform and the sampler slot of
        /// the probe-level texture.
        /// </summary>
        private int _gridDimsLoc = -1;
        private int _gridOpacityLoc = -1;
        private int _gridWorldLoc = -1;
        private int _gridLevelTexLoc = -1;
        /// <summary>
        /// Alpha passed to the grid shader as uOpacity, so the probe-level coloring only tints the
        /// textured mesh beneath it.
        /// </summary>
        private const float GridOverlayOpacity = 0.35f;

        /// <summary>
        /// GL name of the shadow texture, 0 when none has been created; freed by
        /// UnregisterResources through the deletion queue.
        /// </summary>
        private uint _shadowTextureId;
        /// <summary>
        /// Set by UpdateShadowOverlay and cleared by ClearShadowOverlay or ClearData; gates
        /// DrawShadowOverlayInternal per surface.
        /// </summary>
        private bool _shadowOverlayEnabled;
        /// <summary>
        /// Replaced wholesale by UpdateShadowOverlay and set to null once uploaded, so each shadow
        /// buffer is uploaded at most once.
        /// </summary>
        private RgbaTextureUpload _pendingShadowTexture;
        /// <summary>
        /// Size the shadow texture was allocated with; a different upload size reallocates instead
        /// of updating a sub-image.
        /// </summary>
        private int _shadowTexAllocW;
        private int _shadowTexAllocH;
        private int _shadowTexLoc = -1;
        private int _shadowColorLoc = -1;
        private int _shadowWorldLoc = -1;

        private uint _probeLevelTextureId;
        /// <summary>
        /// Unlike the shadow upload, this stays set after upload with NeedsUpload false, so
        /// UnregisterResources can flag it to be uploaded again after the texture is freed.
        /// </summary>
        private RgbaTextureUpload _pendingProbeLevelTexture;
        /// <summary>
        /// Allocated probe-level size, used the same way as the shadow allocation size.
        /// </summary>
        private int _probeLevelAllocW;
        private int _probeLevelAllocH;

        // Cached uniform locations: glGetUniformLocation crosses the managed/native
        // boundary on every call, so resolve them once per program instead of per frame.
        private int _trailCellLoc = -1;
        private int _trailColorsLoc = -1;
        private int _trailCountLoc = -1;
        private int _trailMinLoc = -1;
        private int _trailMaxLoc = -1;
        private int _trailXformLoc = -1;
        private int _trailWorldLoc = -1;
        /// <summary>
        /// Vertex attribute locations for the trail position and progress buffers, looked up once
        /// with the trail program.
        /// </summary>
        private int _trailPosAttr = -1;
        private int _trailProgAttr = -1;
        /// <summary>
        /// Selects the shader's coloring mode: 0 for velocity-colored trails, 1 for surface
        /// streamlines.
        /// </summary>
        private int _trailFlowModeLoc = -1;

        // Cylinder-clip uniforms — resolved once per program. The fragment shader
        // discards anything outside the cylinder when uCylinderClipEnabled > 0.
        // uCylinderClip holds center (xy), min Z (z), max Z (w); uCylinderRadiusSq is the squared radius.
        private struct ClipLoc { public int Enabled, Clip, RadiusSq; }
        /// <summary>
        /// One set of locations per program because uniform locations are program-specific; each is
        /// filled when that program is built.
        /// </summary>
        private ClipLoc _meshClipLoc;
        private ClipLoc _gridClipLoc;
        private ClipLoc _shadowClipLoc;
        private ClipLoc _trailClipLoc;

        /// <summary>
        /// Clip state set by SetCylinderClip and ClearCylinderClip; stored as floats because it
        /// goes straight into glUniform calls and is also used by the CPU clipping routines.
        /// </summary>
        private bool _cylinderClipEnabled;
        private float _clipCenterX;
        private float _clipCenterY;
        private float _clipMinZ;
        private float _clipMaxZ;
        /// <summary>
        /// Squared so the shader and TryClipLineSegmentToCylinder can compare squared distances
        /// without a square root; e.g. radius 5 is stored as 25.
        /// </summary>
        private float _clipRadiusSq;
        #endregion

        /// <summary>
        /// Default shadow tint is dark gray at 60% alpha until SetShadowColor replaces it.
        /// </summary>
        private float _shadowColorR = 0.2f;
        private float _shadowColorG = 0.2f;
        private float _shadowColorB = 0.2f;
        private float _shadowColorA = 0.6f;

        /// <summary>
        /// Parallel to _voxelColors by index; a missing color falls back to gray when drawing.
        /// </summary>
        private Mesh[] _voxelMeshes;
        private Color[] _voxelColors;
        /// <summary>
        /// Flat RGBA float array; the number of ramp colors sent to the shader is Length / 4, e.g.
        /// 20 floats give 5 colors.
        /// </summary>
        private float[] _currentColors;
        private float _minVelocity;
        /// <summary>
        /// Velocity range passed to the trail shader as uMinValue and uMaxValue for mapping speed
        /// onto the ramp.
        /// </summary>
        private float _maxVelocity = 5f;
        private float _cellSize;
        /// <summary>
        /// Line widths in device pixels before DPI scaling in DrawStreamlinesInternal.
        /// </summary>
        private float _lineThickness = 2f;
        private float _surfaceLineThickness = 1f;
        /// <summary>
        /// Union of every surface's world box and every valid voxel mesh box, rebuilt by
        /// RebuildBoundingBox and reported in CalculateBoundingBox.
        /// </summary>
        private BoundingBox _bbox;

        /// <summary>
        /// Buffer managers are created eagerly; their GL objects are allocated on demand from the
        /// draw callbacks.
        /// </summary>
        public WindConduit()
        {
            // Initialize buffer manager instances
            _textureBuffers = new WindMeshBuffers();
            _trailBuffers = new WindTrailBuffers();
        }

        // -----------------------------------------------------------------------
        // Mirror of the UI's LBM refresh-active state.
        // -----------------------------------------------------------------------
        private bool _simulationRefreshActive;
        /// <summary>
        /// Shared by all conduit instances. Each instance contributes at most one increment through
        /// its own _simulationRefreshActive flag, so the count equals the number of active
        /// instances.
        /// </summary>
        private static int _simulationRefreshActiveCount;
        /// <summary>
        /// True while any instance has refresh active; the volatile read pairs with the interlocked
        /// updates made in SetSimulationRefreshActive.
        /// </summary>
        internal static bool IsSimulationRefreshActive => System.Threading.Volatile.Read(ref _simulationRefreshActiveCount) > 0;
        /// <summary>
        /// Idempotent per instance: repeated true or false calls change nothing. A decrement that
        /// goes below zero resets the shared count to 0.
        /// </summary>
        internal void SetSimulationRefreshActive(bool active)
        {
            // Without this guard, calling true twice on one instance would count it twice and keep
            // the shared flag raised after a single false.
            if (_simulationRefreshActive == active) return;
            _simulationRefreshActive = active;
            WindDiagnostics.Log("WindConduit.Refresh", $"active={active}");

            if (active)
            {
                System.Threading.Interlocked.Increment(ref _simulationRefreshActiveCount);
            }
            else if (System.Threading.Interlocked.Decrement(ref _simulationRefreshActiveCount) < 0)
            {
                // Clamp: if the count went negative, e.g. -1, it is reset to 0 so the next
                // activation reads as active.
                System.Threading.Interlocked.Exchange(ref _simulationRefreshActiveCount, 0);
            }
        }

        /// <summary>
        /// Keeps the caller's array by reference; it is read each time streamlines are drawn.
        /// </summary>
        public void SetColors(float[] colors) { _currentColors = colors; }

        /// <summary>
        /// Gates surface meshes, overlays, outlines and intersection lines; streamlines are
        /// controlled separately.
        /// </summary>
        public bool DrawMesh { get; set; } = true;

        /// <summary>
        /// MeshTransform is pushed as the model transform for the streamline draw and also sent as
        /// uWorldTransform; ParticleTransform is sent separately as uTransform.
        /// </summary>
        public Transform MeshTransform { get; set; } = Transform.Identity;
        public Transform ParticleTransform { get; set; } = Transform.Identity;
        /// <summary>
        /// Guards solver, texture and trail registration state. When both are needed, it is taken
        /// before _surfacesLock, as in UnregisterResources and ClearData.
        /// </summary>
        private readonly object _interopStateLock = new();
        /// <summary>
        /// Surface states keyed by caller id; mutated only under _surfacesLock.
        /// </summary>
        private readonly Dictionary<Guid, WindSurfaceState> _surfaces = new();
        private readonly object _surfacesLock = new();
        /// <summary>
        /// Guards replacement of _selectedRuntimeAnalysisObjectIds, which is swapped for a new set
        /// rather than edited in place.
        /// </summary>
        private readonly object _selectionLock = new();
        private HashSet<Guid> _selectedRuntimeAnalysisObjectIds = new();
        private int _surfaceIdsSnapshotVersion = -1;
        /// <summary>
        /// Copy of _surfaces.Keys taken under the lock so PreDrawObject can test membership once
        /// per object without locking.
        /// </summary>
        private HashSet<Guid> _surfaceIdsSnapshot = new();
        private readonly object _automaticHelperLock = new();
        private readonly HashSet<Guid> _automaticAnalysisObjectIds = new();
        private readonly HashSet<Guid> _automaticEmitterObjectIds = new();
        private int _automaticHelperSnapshotVersion = -1;
        private HashSet<Guid> _automaticAnalysisObjectIdsSnapshot = new();
        /// <summary>
        /// Helper id snapshots, rebuilt only when _automaticHelperVersion has moved since the last
        /// copy.
        /// </summary>
        private HashSet<Guid> _automaticEmitterObjectIdsSnapshot = new();
        /// <summary>
        /// Replaced with a fresh array by SetVisibleStreamlineRuns, so the draw thread always reads
        /// a complete array; null means every trail is drawn.
        /// </summary>
        private volatile (int Start, int Count)[] _visibleStreamlineRuns;

        /// <summary>
        /// Raised from PreDrawObject with an object's id and dynamic transform while Rhino draws it
        /// in motion.
        /// </summary>
        public event Action<Guid, Transform> DynamicTransformChanged;
        /// <summary>
        /// Frame boundaries for the DynamicTransformChanged events; Started is raised in
        /// PreDrawObjects and Ended in PostDrawObjects.
        /// </summary>
        public event Action DynamicTransformFrameStarted;
        public event Action DynamicTransformFrameEnded;

        /// <summary>
        /// Public mirror of the trail length; buffer sizing uses _gpuTrailLength, which
        /// SetSimulationState updates together with this property.
        /// </summary>
        public int TrailLength { get; set; } = 100;
        private int _gpuTrailLength = 100;
        /// <summary>
        /// -1 forces the first UpdateTrailsInterop call to size and build the trail buffers.
        /// </summary>
        private int _lastRegisteredParticleCount = -1;
        private int _lastRegisteredTrailLength = -1;
        /// <summary>
        /// -1 never matches a real frame version, so the next check always schedules an upload.
        /// </summary>
        private int _uploadedTextureFrameVersion = -1;
        private int _uploadedTrailFrameVersion = -1;

        // Intersection line overlay
        private readonly List<Line> _intersectionLines = new();
        /// <summary>
        /// Text key of the surface set that the current _intersectionLines were computed from.
        /// </summary>
        private string _intersectionSignature = string.Empty;
        /// <summary>
        /// A changed signature waits here, with the time it first appeared, until it has stayed
        /// unchanged for IntersectionRecomputeQuietMs.
        /// </summary>
        private string _pendingIntersectionSignature;
        private long _pendingIntersectionSinceTicks;
        /// <summary>
        /// Debounce window: a signature must stay unchanged this long before the pairwise
        /// intersections are recomputed.
        /// </summary>
        private const double IntersectionRecomputeQuietMs = 150.0;

        private const int AnalysisOutlineThickness = 2;
        /// <summary>
        /// Unselected outlines and all intersection lines use white; selected analysis surfaces
        /// switch to yellow.
        /// </summary>
        private Color AnalysisOutlineColor => Color.White;
        private Color SelectedAnalysisOutlineColor => Color.Yellow;

        /// <summary>
        /// Only a valid _bbox is added. BoundingBox.Empty is invalid, so with no surfaces or voxels
        /// the conduit adds nothing to the scene bounds.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            if (_bbox.IsValid)
            {
                e.IncludeBoundingBox(_bbox);
            }
            base.CalculateBoundingBox(e);
        }

        /// <summary>
        /// Runs before Rhino draws objects. GL resources are prepared here so the PostDrawObjects
        /// draw calls find current textures and trail buffers.
        /// </summary>
        protected override void PreDrawObjects(DrawEventArgs e)
        {
            if (!ShouldDrawInViewport(e)) return;

            bool diagnosticPaint = StutterTrace.Enabled;
            long paintStart = diagnosticPaint ? Stopwatch.GetTimestamp() : 0L;
            LogViewportDrawState("WindConduit.PreDraw", e);
            // GL entry points are resolved lazily on the first draw, where a GL context is
            // current.
            if (!GLWrapper.Initialized) GLWrapper.Initialize();

            // Opens the frame of dynamic-transform events; PreDrawObject raises the per-object
            // events afterwards.
            DynamicTransformFrameStarted?.Invoke();

            // Deletes GL names queued by UnregisterResources, which may run outside a draw;
            // deletion happens here, inside a draw callback.
            GLResourceManager.DeletePendingResources();
            UploadShadowTextureIfNeeded();
            UploadProbeLevelTextureIfNeeded();
            // Snapshots must be refreshed before Rhino calls PreDrawObject for each object in this
            // frame.
            RefreshPreDrawObjectSnapshots();

            bool profileSunlight = SunlightProfiling.Enabled;
            long conduitStartTicks = profileSunlight ? Stopwatch.GetTimestamp() : 0L;

            // Held across the uploads so setters cannot swap the solver, managed texture or grid
            // size halfway through.
            lock (_interopStateLock)
            {
                // A managed texture wins over the solver. With neither, the registration flag is
                // cleared so a later solver registers the texture again.
                if (DrawMesh && _texWidth > 0 && _texHeight > 0)
                {
                    if (_managedTexture != null)
                    {
                        UploadManagedTexture();
                    }
                    else if (_solver != null)
                    {
                        // Skips the native texture pull when nothing changed since the last
                        // successful upload.
                        if (ShouldUploadTextureInterop())
                        {
                            UpdateTextureInterop();
                        }
                    }
                    else
                    {
                        _textureRegistered = false;
                    }
                }

                if (_solver != null)
                {
                    // Trails are pulled only when some streamline mode is on and particles exist;
                    // otherwise registration is dropped so re-enabling registers afresh.
                    if ((DrawStreamlines || DrawSurfaceStreamlines) && _activeParticleCount > 0)
                    {
                        if (ShouldUploadTrailsInterop())
                        {
                            UpdateTrailsInterop();
                        }
                    }
                    else
                    {
                        _trailsRegistered = false;
                    }
                }
            }

            if (profileSunlight)
                SunlightProfiling.MarkElapsed("wind_conduit_interop", conduitStartTicks);

            if (diagnosticPaint)
            {
                StutterTrace.Emit(
                    "paint.pre",
                    (Stopwatch.GetTimestamp() - paintStart) * 1000.0 / Stopwatch.Frequency,
                    e.Display?.Viewport?.Name);
            }

            // The base call comes after the uploads, so the frame's GL state is ready before Rhino
            // draws objects.
            base.PreDrawObjects(e);
        }

        /// <summary>
        /// Called for every object Rhino draws. It hides automatic helper objects the user chose
        /// not to show and reports dynamic transforms of analysis surfaces.
        /// </summary>
        protected override void PreDrawObject(DrawObjectEventArgs e)
        {
            if (!_hasPreDrawObjectWork)
            {
                base.PreDrawObject(e);
                return;
            }

            Guid id = e.RhinoObject.Id;
            // The snapshot flags short-circuit the set lookups when no helper objects exist.
            bool isAutomaticAnalysisObject = _hasAutomaticHelperObjectsSnapshot &&
                                             _automaticAnalysisObjectIdsSnapshot.Contains(id);
            bool isAutomaticEmitterObject = _hasAutomaticHelperObjectsSnapshot &&
                                            _automaticEmitterObjectIdsSnapshot.Contains(id);
            // Read mode-flag snapshots once per call instead of locking the same
            // automatic-helper gate three times below.
            bool showAnalysisObjects = _showAutomaticAnalysisObjectsSnapshot;
            bool showEmitterObjects = _showAutomaticEmitterObjectsSnapshot;
            // Example: an emitter id is in the emitter snapshot and showEmitterObjects is false,
            // so the object is hidden for this draw.
            if ((isAutomaticAnalysisObject && !showAnalysisObjects) ||
                (isAutomaticEmitterObject && !showEmitterObjects))
            {
                e.DrawObject = false;
                WindDiagnostics.LogViewportThrottled(
                    "WindConduit.HideHelperObject",
                    e.Display?.Viewport,
                    $"id={WindDiagnostics.FormatGuid(id)}; automaticAnalysis={isAutomaticAnalysisObject}; automaticEmitter={isAutomaticEmitterObject}; showAnalysis={showAnalysisObjects}; showEmitters={showEmitterObjects}",
                    1000);
                base.PreDrawObject(e);
                return;
            }

            // Skip dynamic-transform tracking while grips are being drawn.
            if (e.Display.DrawingGrips)
            {
                // While grips are drawn the method returns without hiding, forwarding transforms
                // or calling the base.
                return;
            }

            // Only objects that also have a conduit surface reach the dynamic-transform forwarding
            // below.
            if (_hasAnalysisSurfaceObjects && _surfaceIdsSnapshot.Contains(id))
            {
                // The conduit already draws automatic analysis surfaces itself, so Rhino's own
                // drawing is suppressed unless inspect mode needs its selection highlight.
                if (isAutomaticAnalysisObject && !ShouldUseRhinoSelectionHighlight(e.RhinoObject))
                {
                    e.DrawObject = false;
                    WindDiagnostics.LogViewportThrottled(
                        "WindConduit.HideAutomaticSurface",
                        e.Display?.Viewport,
                        $"id={WindDiagnostics.FormatGuid(id)}; selected={ShouldUseRhinoSelectionHighlight(e.RhinoObject)}",
                        1000);
                }

                // While an object is dragged or transformed interactively, its pending transform
                // is forwarded so listeners can move the matching surface before the change is
                // committed.
                if (e.RhinoObject.HasDynamicTransform)
                {
                    e.RhinoObject.GetDynamicTransform(out Transform xform);
                    DynamicTransformChanged?.Invoke(id, xform);
                }
            }

            base.PreDrawObject(e);
        }

        /// <summary>
        /// Copies the surface and helper id sets only when their version counters moved, then
        /// derives the cheap flags PreDrawObject checks first.
        /// </summary>
        private void RefreshPreDrawObjectSnapshots()
        {
            bool hasHiddenAutomaticHelperObjects;
            lock (_surfacesLock)
            {
                if (_surfaceIdsSnapshotVersion != _surfacesVersion)
                {
                    // A new set is built rather than cleared in place, so a reader holding the old
                    // reference keeps a consistent set.
                    _surfaceIdsSnapshot = new HashSet<Guid>(_surfaces.Keys);
                    _surfaceIdsSnapshotVersion = _surfacesVersion;
                }

                _hasAnalysisSurfaceObjects = _surfaceIdsSnapshot.Count > 0;
            }

            lock (_automaticHelperLock)
            {
                if (_automaticHelperSnapshotVersion != _automaticHelperVersion)
                {
                    _automaticAnalysisObjectIdsSnapshot = new HashSet<Guid>(_automaticAnalysisObjectIds);
                    _automaticEmitterObjectIdsSnapshot = new HashSet<Guid>(_automaticEmitterObjectIds);
                    _automaticHelperSnapshotVersion = _automaticHelperVersion;
                }

                _showAutomaticAnalysisObjectsSnapshot = _showAutomaticAnalysisObjects;
                _showAutomaticEmitterObjectsSnapshot = _showAutomaticEmitterObjects;
            }

            // These flags are computed from the fresh snapshots after both locks are released;
            // they are read only by this frame's PreDrawObject calls.
            _hasAutomaticHelperObjectsSnapshot =
                _automaticAnalysisObjectIdsSnapshot.Count > 0 ||
                _automaticEmitterObjectIdsSnapshot.Count > 0;
            hasHiddenAutomaticHelperObjects =
                (_automaticAnalysisObjectIdsSnapshot.Count > 0 && !_showAutomaticAnalysisObjectsSnapshot) ||
                (_automaticEmitterObjectIdsSnapshot.Count > 0 && !_showAutomaticEmitterObjectsSnapshot);
            // Example: no surfaces, helpers present but all shown, gives false, so PreDrawObject
            // does no per-object work.
            _hasPreDrawObjectWork = _hasAnalysisSurfaceObjects || hasHiddenAutomaticHelperObjects;
        }

        /// <summary>
        /// Frees no GL objects. It asks the solver to drop its registrations and resets the flags
        /// and uploaded versions so the next frame registers and uploads again.
        /// </summary>
        private void ReleaseInteropResources()
        {
            _solver?.UnregisterResources();
            _textureRegistered = false;
            _trailsRegistered = false;
            _uploadedTextureFrameVersion = -1;
            _uploadedTrailFrameVersion = -1;
        }

        /// <summary>
        /// Releases every GPU resource the conduit owns. Shadow and probe textures are queued for
        /// deletion on the draw thread, and pending uploads are flagged again so they are recreated
        /// later.
        /// </summary>
        public void UnregisterResources()
        {
            lock (_interopStateLock)
            {
                ReleaseInteropResources();

                _textureBuffers.Cleanup();
                lock (_surfacesLock)
                {
                    foreach (var surface in _surfaces.Values)
                        surface.MeshBuffers.Cleanup();
                }
                _trailBuffers.Cleanup();

                if (_shadowTextureId != 0)
                {
                    // Queued rather than deleted directly; PreDrawObjects deletes it through
                    // GLResourceManager.DeletePendingResources.
                    GLResourceManager.TexturesToDelete.Enqueue(_shadowTextureId);
                    _shadowTextureId = 0;
                }
                _shadowTexAllocW = 0;
                _shadowTexAllocH = 0;
                if (_probeLevelTextureId != 0)
                {
                    GLResourceManager.TexturesToDelete.Enqueue(_probeLevelTextureId);
                    _probeLevelTextureId = 0;
                }
                _probeLevelAllocW = 0;
                _probeLevelAllocH = 0;
                // The probe and managed pixel buffers are still held, so marking them pending
                // rebuilds the textures on the next frame.
                if (_pendingProbeLevelTexture != null)
                    _pendingProbeLevelTexture.NeedsUpload = true;
                if (_managedTexture != null)
                    _managedTexture.NeedsUpload = true;
                    
                // Resetting these forces UpdateTrailsInterop to size and rebuild the trail buffers
                // again.
                _lastRegisteredParticleCount = -1;
                _lastRegisteredTrailLength = -1;
            }
        }

        /// <summary>
        /// Pulls the solver's latest field into _textureBuffers. A size change first drops the
        /// registration, the texture is ensured at grid size, registered once, and then filled.
        /// </summary>
        private void UpdateTextureInterop()
        {
            var solver = _solver;
            int texWidth = _texWidth;
            int texHeight = _texHeight;
            if (solver == null || texWidth <= 0 || texHeight <= 0) return;

            // The solver holds a registration on the old texture, which must be dropped before the
            // texture is reallocated.
            if (texWidth != _textureBuffers.AllocatedWidth || texHeight != _textureBuffers.AllocatedHeight)
            {
                ReleaseInteropResources();
            }

            bool texWasReallocated = _textureBuffers.EnsureInteropTexture(texWidth, texHeight);

            // Allocation failed or produced the wrong size; leaving the texture unregistered makes
            // the next frame retry.
            if (_textureBuffers.TextureId == 0 ||
                _textureBuffers.AllocatedWidth != texWidth ||
                _textureBuffers.AllocatedHeight != texHeight)
            {
                _textureRegistered = false;
                return;
            }

            // A reallocated texture has a new GL name, so the solver must be told about it even if
            // an older texture was registered.
            if (texWasReallocated || !_textureRegistered)
            {
                if (_textureBuffers.TextureId != 0)
                {
                    solver.RegisterGLTexture(_textureBuffers.TextureId);
                    _textureRegistered = true;
                }
            }

            // The version is read before the upload. Example: it reads 7 and the upload succeeds,
            // so 7 is stored; if the producer bumps to 8 meanwhile, the next frame sees 8 and
            // uploads again.
            int frameVersion = Volatile.Read(ref _textureFrameVersion);
            if (solver.UpdateTextureFromInterop(texWidth, texHeight))
                _uploadedTextureFrameVersion = frameVersion;
        }

        /// <summary>
        /// True when the texture is missing or the wrong size, unregistered, or a newer frame
        /// version exists than the last uploaded one.
        /// </summary>
        private bool ShouldUploadTextureInterop()
        {
            if (_textureBuffers.TextureId == 0 ||
                _textureBuffers.AllocatedWidth != _texWidth ||
                _textureBuffers.AllocatedHeight != _texHeight)
            {
                return true;
            }

            return !_textureRegistered ||
                   Volatile.Read(ref _textureFrameVersion) != _uploadedTextureFrameVersion;
        }

        /// <summary>
        /// Copies the caller-supplied RGBA pixels into the shared result texture in place of solver
        /// output. It runs only while NeedsUpload is set, so unchanged pixels are not re-sent each
        /// frame.
        /// </summary>
        private void UploadManagedTexture()
        {
            var upload = _managedTexture;
            if (upload == null || !upload.NeedsUpload) return;
            // An invalid buffer is dropped only if it is still the current one, so a valid
            // replacement set meanwhile survives.
            if (!IsValidRgbaUpload(upload))
            {
                if (ReferenceEquals(_managedTexture, upload))
                    ClearManagedTexture();
                return;
            }

            // Resizes the shared texture to the upload's size. If the texture is unusable,
            // NeedsUpload stays true and the next frame retries.
            _textureBuffers.EnsureInteropTexture(upload.Width, upload.Height);
            if (_textureBuffers.TextureId == 0 ||
                _textureBuffers.AllocatedWidth != upload.Width ||
                _textureBuffers.AllocatedHeight != upload.Height)
            {
                return;
            }

            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, _textureBuffers.TextureId);
            unsafe
            {
                // fixed pins the managed array so the GC cannot move it while OpenGL reads from
                // the pointer.
                fixed (byte* p = upload.Pixels)
                {
                    GLWrapper.glTexSubImage2D(
                        GLWrapper.GL_TEXTURE_2D, 0, 0, 0,
                        upload.Width, upload.Height,
                        GLWrapper.GL_RGBA, GLWrapper.GL_UNSIGNED_BYTE,
                        (IntPtr)p);
                }
            }
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);
            // Only the upload that was actually sent is marked done; a newer SetManagedTexture
            // instance keeps its own flag.
            if (ReferenceEquals(_managedTexture, upload))
                upload.NeedsUpload = false;
        }

        private static bool IsValidRgbaUpload(RgbaTextureUpload upload)
        {
            return upload != null && IsValidRgbaUpload(upload.Pixels, upload.Width, upload.Height);
        }

        /// <summary>
        /// Requires positive dimensions and at least width*height*4 bytes. Longer arrays pass, and
        /// only the leading bytes are uploaded.
        /// </summary>
        private static bool IsValidRgbaUpload(byte[] pixels, int width, int height)
        {
            if (pixels == null || width <= 0 || height <= 0) return false;

            // Computed in long so large sizes cannot wrap; e.g. 30000x30000x4 is 3.6 billion bytes
            // and is rejected as larger than int.MaxValue.
            long dataLength = (long)width * height * 4L;
            if (dataLength > int.MaxValue || pixels.Length < dataLength) return false;

            return true;
        }

        /// <summary>
        /// Example: 500 particles with surface streamlines on gives 1000 trails to size, register
        /// and draw.
        /// </summary>
        private int TrailRenderCount => _activeParticleCount * (DrawSurfaceStreamlines ? 2 : 1);

        /// <summary>
        /// Keeps the trail VBO sized to TrailRenderCount trails of _gpuTrailLength points and
        /// registered with the solver, then has the solver write the latest positions into it.
        /// </summary>
        private void UpdateTrailsInterop()
        {
            var solver = _solver;
            if (solver == null) return;

            // A missing vertex buffer cannot be registered, so the registration flag is cleared to
            // force registration once it exists.
            if (_trailBuffers.VboVertices == 0)
            {
                _trailsRegistered = false;
            }

            int effectiveParticleCount = TrailRenderCount;
            if (effectiveParticleCount != _lastRegisteredParticleCount ||
                _gpuTrailLength != _lastRegisteredTrailLength ||
                _trailBuffers.VboVertices == 0)
            {
                // Buffers are about to be reallocated, so the solver's registrations are dropped
                // first. This also clears _textureRegistered, so the texture re-registers on its
                // next upload.
                ReleaseInteropResources();
                _trailBuffers.EnsureTrailCapacity(effectiveParticleCount, _gpuTrailLength);
                _lastRegisteredParticleCount = effectiveParticleCount;
                _lastRegisteredTrailLength = _gpuTrailLength;

                // Rebuilds the progress and index buffers, which depend only on trail count and
                // length, not on per-frame data.
                _trailBuffers.RebuildStaticBuffers(effectiveParticleCount, _gpuTrailLength);
            }

            if (!_trailsRegistered)
            {
                solver.RegisterTrailVBO(_trailBuffers.VboVertices);
                _trailsRegistered = true;
            }

            // Read before the update, for the same reason as in UpdateTextureInterop.
            int frameVersion = Volatile.Read(ref _trailFrameVersion);
            if (solver.UpdateTrailsFromInterop((ulong)effectiveParticleCount, _gpuTrailLength))
                _uploadedTrailFrameVersion = frameVersion;
        }

        /// <summary>
        /// Mirrors the conditions in UpdateTrailsInterop, so a skipped frame is one where it would
        /// only have reloaded identical data.
        /// </summary>
        private bool ShouldUploadTrailsInterop()
        {
            return !_trailsRegistered ||
                   _trailBuffers.VboVertices == 0 ||
                   TrailRenderCount != _lastRegisteredParticleCount ||
                   _gpuTrailLength != _lastRegisteredTrailLength ||
                   Volatile.Read(ref _trailFrameVersion) != _uploadedTrailFrameVersion;
        }

        /// <summary>
        /// Draws everything the conduit shows in world space after Rhino's objects: textured
        /// surfaces with overlays, streamlines, outlines, intersection lines and voxels.
        /// </summary>
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // The base runs first, and before the viewport filter, so it is called in every
            // viewport.
            base.PostDrawObjects(e);
            if (!ShouldDrawInViewport(e)) return;
            AnalysisViewportUpdateScheduler.ConsumePendingValueLabelRefresh();

            bool diagnosticPaint = StutterTrace.Enabled;
            long paintStart = diagnosticPaint ? Stopwatch.GetTimestamp() : 0L;

            LogViewportDrawState("WindConduit.PostDraw.Start", e);
            // With all draw modes off, the method exits before the dynamic-transform frame-end
            // event and all drawing.
            if (!DrawMesh && !DrawStreamlines && !DrawSurfaceStreamlines) return;
            DynamicTransformFrameEnded?.Invoke();

            // Inspect mode shows the inspect conduit's view, so surfaces, streamlines, outlines
            // and voxels are all skipped below.
            bool inspectSelectionModeActive = IsInspectSelectionModeActive();
            lock (_surfacesLock)
            {
                // Mesh buffers are refreshed under _surfacesLock even in inspect mode, so
                // switching back shows current geometry.
                foreach (var surface in _surfaces.Values)
                {
                    if (surface.MeshNeedsUpdate &&
                        surface.IncomingMesh != null &&
                        surface.MeshBuffers.UpdateFromRhinoMesh(surface.IncomingMesh))
                    {
                        surface.MeshNeedsUpdate = false;
                    }
                }

                if (!inspectSelectionModeActive)
                {
                    using DisplayPipelineClipScope pipelineClipScope = new(e.Display);
                    // Force depth test/write on regardless of what the previous conduit left in
                    // the Rhino display pipeline.
                    e.Display.PushDepthTesting(true);
                    // DrawFrontAndBack keeps analysis surfaces visible from either side regardless
                    // of their winding.
                    e.Display.PushDepthWriting(true);
                    e.Display.PushCullFaceMode(CullFaceMode.DrawFrontAndBack);
                    try
                    {
                        // Both scopes are disposed at the end of the try block, before the finally
                        // pops Rhino's depth and cull state, so restores happen in reverse order
                        // of setup.
                        using var _ = new OpenGLStateScope(true);
                        using var clippingPlaneScope = new OpenGLClippingPlaneScope(e);

                        // Load the camera-to-clip matrix that OpenGL uses for clipping.
                        var cameraToClip = e.Display.GetOpenGLCameraToClip();
                        GLWrapper.glMatrixMode(GLWrapper.GL_PROJECTION);
                        GLWrapper.glLoadMatrixf(cameraToClip);

                        // Each surface gets its own model transform push and modelview load; the
                        // grid and shadow overlays reuse them and sit on the mesh through polygon
                        // offset.
                        if (DrawMesh)
                        {
                            foreach (var surface in _surfaces.Values)
                            {
                                // A surface without a mesh has nothing to draw; its state is kept
                                // until UpdateMeshes drops its id.
                                if (surface.IncomingMesh == null)
                                    continue;

                                e.Display.PushModelTransform(surface.DisplayTransform);
                                LoadModelViewMatrix(e.Display);
                                DrawMeshInternal(
                                    surface.MeshBuffers,
                                    surface.DisplayTransform,
                                    surface.ClipToCylinder);

                                // Per-cell sample-index overlay, gated on the global
                                // point-cloud display setting.
                                if (SyrarixData.GlobalSettings.DisplayPointCloud.Active)
                                {
                                    DrawGridOverlayInternal(
                                        surface.MeshBuffers,
                                        surface.DisplayTransform,
                                        surface.ClipToCylinder);
                                }

                                if (_shadowOverlayEnabled)
                                {
                                    DrawShadowOverlayInternal(
                                        surface.MeshBuffers,
                                        surface.DisplayTransform,
                                        surface.ClipToCylinder);
                                }

                                e.Display.PopModelTransform();
                            }
                        }

                        if (DrawStreamlines || DrawSurfaceStreamlines)
                        {
                            // A zero VBO means the trail buffers were never sized, e.g. no
                            // particles yet, so there is nothing to bind.
                            if (_trailBuffers.VboVertices != 0)
                            {
                                e.Display.PushModelTransform(MeshTransform);
                                LoadModelViewMatrix(e.Display);
                                DrawStreamlinesInternal(DrawSurfaceStreamlines, e.Display.DpiScale);
                                e.Display.PopModelTransform();
                            }
                        }
                    }
                    finally
                    {
                        e.Display.PopCullFaceMode();
                        e.Display.PopDepthWriting();
                        e.Display.PopDepthTesting();
                    }

                    // Outlines and intersection lines are drawn through Rhino's pipeline API after
                    // the raw GL scope has closed.
                    if (DrawMesh)
                    {
                        foreach (var surface in _surfaces.Values)
                        {
                            if (ShouldDrawAnalysisOutline(surface))
                                DrawAnalysisOutlineInternal(e.Display, surface);
                        }
                    }

                    // Draw intersection lines where two surfaces overlap
                    if (DrawMesh)
                    {
                        DrawIntersectionLinesInternal(e.Display);
                    }
                }
            }

            // Voxels are drawn outside _surfacesLock because they are independent of surfaces and
            // use Rhino's shaded mesh drawing.
            if (!inspectSelectionModeActive &&
                ShowVoxels &&
                _voxelMeshes != null &&
                _voxelColors != null)
            {
                DrawVoxelsInternal(e.Display);
            }

            if (diagnosticPaint)
            {
                StutterTrace.Emit(
                    "paint.post",
                    (Stopwatch.GetTimestamp() - paintStart) * 1000.0 / Stopwatch.Frequency,
                    e.Display?.Viewport?.Name);
            }

            // State and GL flag dumps are throttled to one per 2.5 s per viewport, so diagnostics
            // don't log every frame.
            if (WindDiagnostics.Enabled)
            {
                WindDiagnostics.LogViewportThrottled(
                    "WindConduit.PostDraw.End",
                    e.Display?.Viewport,
                    BuildDrawStateSummary() + "; " + GetOpenGLDiagnosticState(),
                    2500);
            }
        }

        private void LogViewportDrawState(string source, DrawEventArgs e)
        {
            if (!WindDiagnostics.Enabled)
            {
                return;
            }

            WindDiagnostics.LogViewportThrottled(
                source,
                e.Display?.Viewport,
                BuildDrawStateSummary(),
                2500);
        }

        /// <summary>
        /// Counts and flags are read under their locks first; the string is built outside them so
        /// logging does not hold either lock while formatting.
        /// </summary>
        private string BuildDrawStateSummary()
        {
            int surfaceCount;
            bool pendingMeshUpdate = false;
            lock (_surfacesLock)
            {
                surfaceCount = _surfaces.Count;
                foreach (var surface in _surfaces.Values)
                {
                    if (surface.MeshNeedsUpdate)
                    {
                        pendingMeshUpdate = true;
                        break;
                    }
                }
            }

            int automaticAnalysisCount;
            int automaticEmitterCount;
            bool showAutomaticAnalysis;
            bool showAutomaticEmitters;
            lock (_automaticHelperLock)
            {
                automaticAnalysisCount = _automaticAnalysisObjectIds.Count;
                automaticEmitterCount = _automaticEmitterObjectIds.Count;
                showAutomaticAnalysis = _showAutomaticAnalysisObjects;
                showAutomaticEmitters = _showAutomaticEmitterObjects;
            }

            return $"enabled={Enabled}; drawMesh={DrawMesh}; drawStreamlines={DrawStreamlines}; drawSurfaceStreamlines={DrawSurfaceStreamlines}; surfaces={surfaceCount}; pendingMeshUpdate={pendingMeshUpdate}; solver={_solver != null}; tex={_texWidth}x{_texHeight}; managedTex={_managedTexture != null}; texRegistered={_textureRegistered}; trailsRegistered={_trailsRegistered}; particles={_activeParticleCount}; cylinderClip={_cylinderClipEnabled}; helpers={automaticAnalysisCount}/{automaticEmitterCount}; showHelpers={showAutomaticAnalysis}/{showAutomaticEmitters}; refreshActive={_simulationRefreshActive}; bbox={WindDiagnostics.FormatBoundingBox(_bbox)}";
        }

        /// <summary>
        /// Reads GL enable flags and integers for logging. Without a usable GL or state-query
        /// support it reports just those two facts.
        /// </summary>
        private static string GetOpenGLDiagnosticState()
        {
            if (!GLWrapper.IsAvailable || !GLWrapper.HasStateScopeSupport)
            {
                return $"glAvailable={GLWrapper.IsAvailable}; glStateSupport={GLWrapper.HasStateScopeSupport}";
            }

            return $"glDepth={TryGetEnabled(GLWrapper.GL_DEPTH_TEST)}; glBlend={TryGetEnabled(GLWrapper.GL_BLEND)}; glCull={TryGetEnabled(GLWrapper.GL_CULL_FACE)}; glLineSmooth={TryGetEnabled(GLWrapper.GL_LINE_SMOOTH)}; glPolyOffset={TryGetEnabled(GLWrapper.GL_POLYGON_OFFSET_FILL)}; glTex2D={TryGetEnabled(GLWrapper.GL_TEXTURE_2D)}; glClip0={TryGetEnabled(GLWrapper.GL_CLIP_PLANE0)}; glClip1={TryGetEnabled(GLWrapper.GL_CLIP_PLANE1)}; glProgram={TryGetInteger(GLWrapper.GL_CURRENT_PROGRAM)}; glDepthMask={TryGetInteger(GLWrapper.GL_DEPTH_WRITEMASK)}; glDepthFunc={TryGetInteger(GLWrapper.GL_DEPTH_FUNC)}; glMatrixMode={TryGetInteger(GLWrapper.GL_MATRIX_MODE)}";
        }

        /// <summary>
        /// Exceptions become "err:" strings, so a failed query cannot throw out of a draw callback.
        /// </summary>
        private static string TryGetEnabled(uint cap)
        {
            try
            {
                bool enabled = GLWrapper.IsEnabled(cap);
                return enabled.ToString();
            }
            catch (Exception ex)
            {
                return "err:" + ex.GetType().Name;
            }
        }

        private static string TryGetInteger(uint name)
        {
            try
            {
                return GLWrapper.TryGetIntegerv(name, out int value) ? value.ToString() : "<unsupported>";
            }
            catch (Exception ex)
            {
                return "err:" + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Loads the pipeline's world-to-camera matrix as the fixed-function modelview, so the
        /// shaders work in the same camera space as Rhino.
        /// </summary>
        private static void LoadModelViewMatrix(DisplayPipeline pipeline)
        {
            float[] worldToCamera = pipeline.GetOpenGLWorldToCamera(true);
            GLWrapper.glMatrixMode(GLWrapper.GL_MODELVIEW);
            GLWrapper.glLoadMatrixf(worldToCamera);
        }

        /// <summary>
        /// Draws every trail, or only the visible runs, as GL line segments from the shared vertex,
        /// progress and index buffers. Blending is on and depth writes are off while drawing, and
        /// both are restored at the end.
        /// </summary>
        private void DrawStreamlinesInternal(bool surfaceWhite = false, float dpiScale = 1f)
        {
            InitializeStreamlineShaders();
            if (_trailProgram == 0 || _trailBuffers.VboVertices == 0) return;

            GLWrapper.glEnable(GLWrapper.GL_BLEND);
            GLWrapper.glBlendFunc(GLWrapper.GL_SRC_ALPHA, GLWrapper.GL_ONE_MINUS_SRC_ALPHA);
            GLWrapper.glDepthMask(0); // Disable depth writes for transparency
            GLWrapper.glEnable(GLWrapper.GL_LINE_SMOOTH);
            GLWrapper.glHint(GLWrapper.GL_LINE_SMOOTH_HINT, GLWrapper.GL_NICEST);
            // Scale the device-space line width by the viewport DPI factor so lines keep
            // the same relative thickness on high-DPI displays as on standard ones.
            float dpiAdjustedWidth = surfaceWhite
                ? _surfaceLineThickness
                : _lineThickness;
            // Example: width 2 at dpiScale 1.5 becomes 3; dpiScale 0.8 is clamped to 1, so lines
            // never draw thinner than their set width.
            dpiAdjustedWidth *= Math.Max(1f, dpiScale);
            GLWrapper.glLineWidth(dpiAdjustedWidth);
            GLWrapper.glUseProgram(_trailProgram);

            // Surface streamlines skip the color ramp, so the ramp uniforms keep whatever was last
            // set in the program.
            if (!surfaceWhite && _currentColors != null && _currentColors.Length > 0)
            {
                int count = _currentColors.Length / 4;
                GLWrapper.glUniform1i(_trailCountLoc, count);
                GLWrapper.glUniform4fv(_trailColorsLoc, count, _currentColors);
            }

            GLWrapper.glUniform1f(_trailCellLoc, _cellSize);
            GLWrapper.glUniform1f(_trailMinLoc, _minVelocity);
            GLWrapper.glUniform1f(_trailMaxLoc, _maxVelocity);
            GLWrapper.glUniform1f(_trailFlowModeLoc, surfaceWhite ? 1f : 0f);

            GLWrapper.glUniformMatrix4fv(_trailXformLoc, 1, false, ParticleTransform.ToFloatArray(false));
            if (_trailWorldLoc >= 0)
                GLWrapper.glUniformMatrix4fv(_trailWorldLoc, 1, false, MeshTransform.ToFloatArray(false));

            // Trails always request clipping; whether it applies depends only on
            // _cylinderClipEnabled inside ApplyCylinderClipUniforms.
            ApplyCylinderClipUniforms(in _trailClipLoc, enabled: true);

            int posAttr = _trailPosAttr;
            int progAttr = _trailProgAttr;
            GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, _trailBuffers.VboVertices);
            GLWrapper.glEnableVertexAttribArray((uint)posAttr);
            // Positions are 4 floats per point, tightly packed, read from offset 0 of the vertex
            // VBO.
            GLWrapper.glVertexAttribPointer((uint)posAttr, 4, GLWrapper.GL_FLOAT, (byte)0, 0, IntPtr.Zero);

            GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, _trailBuffers.VboProgress);
            GLWrapper.glEnableVertexAttribArray((uint)progAttr);
            // One float per point of trail progress, used by the shader to fade along each trail.
            GLWrapper.glVertexAttribPointer((uint)progAttr, 1, GLWrapper.GL_FLOAT, (byte)0, 0, IntPtr.Zero);

            // Bind the static IBO that goes 0,1, 1,2, 2,3 … per trail and reused across frames
            GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, _trailBuffers.Ibo);

            // A trail of L points has L-1 segments of two indices each; e.g. L = 100 gives 198
            // indices per trail.
            int segmentsPerTrail = (_gpuTrailLength - 1) * 2;
            int effective = TrailRenderCount;
            var visibleRuns = _visibleStreamlineRuns;
            if (!surfaceWhite && visibleRuns != null)
            {
                // Cross-section trim: draw only the given particle runs. Each run is an
                // index-buffer byte offset + count over the shared vertex buffers.
                foreach (var run in visibleRuns)
                {
                    int first = run.Start;
                    int count = run.Count;
                    // Runs are clamped to [0, effective): (-3, 10) becomes (0, 7), and with
                    // effective 50, (45, 10) becomes (45, 5).
                    if (first < 0) { count += first; first = 0; }
                    if (first >= effective) continue;
                    if (first + count > effective) count = effective - first;
                    if (count <= 0) continue;
                    // Byte offset into the index buffer: run start 10 with 198 indices per trail
                    // gives 10*198*4 = 7920 bytes.
                    var offset = (IntPtr)((long)first * segmentsPerTrail * sizeof(uint));
                    GLWrapper.glDrawElements(GLWrapper.GL_LINES, count * segmentsPerTrail, GLWrapper.GL_UNSIGNED_INT, offset);
                }
            }
            else
            {
                // Without runs, one call draws every trail: e.g. 1000 trails of 100 points issue
                // 198,000 indices.
                int drawCount = effective * segmentsPerTrail;
                GLWrapper.glDrawElements(GLWrapper.GL_LINES, drawCount, GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);
            }

            // GL state is unwound so later Rhino drawing sees depth writes on and blending and
            // line smoothing off.
            GLWrapper.glDisableVertexAttribArray((uint)posAttr);
            GLWrapper.glDisableVertexAttribArray((uint)progAttr);
            GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, 0);
            GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, 0);
            GLWrapper.glUseProgram(0);

            GLWrapper.glDisable(GLWrapper.GL_LINE_SMOOTH);
            GLWrapper.glDepthMask(1);
            GLWrapper.glDisable(GLWrapper.GL_BLEND);
        }

        /// <summary>
        /// Transform.Unset is replaced by identity, so an uninitialized transform draws in place
        /// rather than sending invalid values to the shader.
        /// </summary>
        private void ApplyWorldTransformUniform(int location, Transform transform)
        {
            if (location < 0) return;

            if (transform == Transform.Unset)
                transform = Transform.Identity;

            GLWrapper.glUniformMatrix4fv(location, 1, false, transform.ToFloatArray(false));
        }

        /// <summary>
        /// The shader flag is on only when both the caller and _cylinderClipEnabled allow it; the
        /// clip values are sent either way.
        /// </summary>
        private void ApplyCylinderClipUniforms(in ClipLoc loc, bool enabled = true)
        {
            GLWrapper.glUniform1f(loc.Enabled, (enabled && _cylinderClipEnabled) ? 1.0f : 0.0f);
            GLWrapper.glUniform4f(loc.Clip, _clipCenterX, _clipCenterY, _clipMinZ, _clipMaxZ);
            GLWrapper.glUniform1f(loc.RadiusSq, _clipRadiusSq);
        }

        /// <summary>
        /// Draws the hover value label as a screen-space dot in the viewport the mouse callback
        /// last reported, unless the terrain label is active.
        /// </summary>
        protected override void DrawOverlay(DrawEventArgs e)
        {
            if (SyrarixData.MouseCallback?.IsTerrainValueLabel is true) return;
            if (!ShouldDrawInViewport(e)) return;

            if (SyrarixData.MouseCallback?.Enabled is true)
            {
                var activeView = SyrarixData.MouseCallback.LastView;
                // Only the viewport matching the callback's last active view draws the label, so
                // it does not appear in every view.
                if (activeView != null && e.Viewport.Id == activeView.ActiveViewport.Id)
                {
                    var label = SyrarixData.MouseCallback.ValueLabel;
                    if (label != null)
                    {
                        var point = SyrarixData.MouseCallback.GetValueLabelScreenPoint(e.Display.DpiScale);
                        // Spaces pad the text so the dot's background extends a little past the
                        // label.
                        e.Display.DrawDot(point.X, point.Y, "  " + label.Text + "  ", Color.Black, Color.White);
                    }
                }
            }
        }

        #region Cylinder Clip
        /// <summary>
        /// Stores the clip cylinder for shaders and CPU clipping. An invalid center or a radius at
        /// or below zero tolerance clears the clip instead, and minZ/maxZ may be given in either
        /// order.
        /// </summary>
        public void SetCylinderClip(Point3d center, double radius, double minZ, double maxZ)
        {
            if (!center.IsValid || radius <= RhinoMath.ZeroTolerance)
            {
                ClearCylinderClip();
                return;
            }

            _cylinderClipEnabled = true;
            _clipCenterX = (float)center.X;
            _clipCenterY = (float)center.Y;
            _clipMinZ = (float)Math.Min(minZ, maxZ);
            _clipMaxZ = (float)Math.Max(minZ, maxZ);
            // Example: radius 5 is stored as 25, and minZ 10 with maxZ 2 is stored as 2..10.
            _clipRadiusSq = (float)(radius * radius);
            WindDiagnostics.LogThrottled(
                "WindConduit.CylinderClip",
                "WindConduit.CylinderClip",
                $"set center=({WindDiagnostics.FormatDouble(center.X)},{WindDiagnostics.FormatDouble(center.Y)},{WindDiagnostics.FormatDouble(center.Z)}); radius={WindDiagnostics.FormatDouble(radius)}; z=({WindDiagnostics.FormatDouble(minZ)},{WindDiagnostics.FormatDouble(maxZ)})",
                1000);
        }

        /// <summary>
        /// Zeroing the values also zeroes the squared radius, which makes both section-outline
        /// detectors return false.
        /// </summary>
        public void ClearCylinderClip()
        {
            _cylinderClipEnabled = false;
            _clipCenterX = 0f;
            _clipCenterY = 0f;
            _clipMinZ = 0f;
            _clipMaxZ = 0f;
            _clipRadiusSq = 0f;
            WindDiagnostics.LogThrottled("WindConduit.CylinderClip", "WindConduit.CylinderClip", "clear", 1000);
        }

        /// <summary>
        /// A program that lacks one of these uniforms gets -1 for it, and OpenGL ignores uniform
        /// calls at -1.
        /// </summary>
        private ClipLoc ResolveClipLoc(uint program)
        {
            return new ClipLoc
            {
                Enabled  = GLWrapper.glGetUniformLocation(program, "uCylinderClipEnabled"),
                Clip     = GLWrapper.glGetUniformLocation(program, "uCylinderClip"),
                RadiusSq = GLWrapper.glGetUniformLocation(program, "uCylinderRadiusSq"),
            };
        }
        #endregion

        #region Shader Initialization
        /// <summary>
        /// Builds the trail program on first use and caches every location it needs; later calls
        /// return at once.
        /// </summary>
        private void InitializeStreamlineShaders()
        {
            if (_trailProgram != 0) return;

            _trailProgram = CreateProgram(WindShaders.StreamlineVertexShader, WindShaders.StreamlineFragmentShader);
            _trailCellLoc    = GLWrapper.glGetUniformLocation(_trailProgram, "uCellSize");
            _trailColorsLoc  = GLWrapper.glGetUniformLocation(_trailProgram, "uColors");
            _trailCountLoc   = GLWrapper.glGetUniformLocation(_trailProgram, "uColorCount");
            _trailMinLoc     = GLWrapper.glGetUniformLocation(_trailProgram, "uMinValue");
            _trailMaxLoc     = GLWrapper.glGetUniformLocation(_trailProgram, "uMaxValue");
            _trailXformLoc   = GLWrapper.glGetUniformLocation(_trailProgram, "uTransform");
            _trailWorldLoc   = GLWrapper.glGetUniformLocation(_trailProgram, "uWorldTransform");
            _trailFlowModeLoc = GLWrapper.glGetUniformLocation(_trailProgram, "uFlowMode");
            _trailPosAttr    = GLWrapper.glGetAttribLocation(_trailProgram, "aPosition");
            _trailProgAttr   = GLWrapper.glGetAttribLocation(_trailProgram, "aTrailProgress");
            _trailClipLoc    = ResolveClipLoc(_trailProgram);
        }

        /// <summary>
        /// Builds the surface-mesh program once and caches its texture, world-transform and clip
        /// locations.
        /// </summary>
        private void InitializeMeshShader()
        {
            if (_meshProgram != 0) return;

            _meshProgram = CreateProgram(WindShaders.SurfaceMeshVertexShader, WindShaders.SurfaceMeshFragmentShader);
            _meshTexLoc  = GLWrapper.glGetUniformLocation(_meshProgram, "uTexture");
            _meshWorldLoc = GLWrapper.glGetUniformLocation(_meshProgram, "uWorldTransform");
            _meshClipLoc = ResolveClipLoc(_meshProgram);
        }

        /// <summary>
        /// Compiles both stages and links them into a new program. Draw methods treat a 0 program
        /// id as unusable and skip drawing.
        /// </summary>
        private uint CreateProgram(string vsSource, string fsSource)
        {
            uint vs = GLWrapper.glCreateShader(GLWrapper.GL_VERTEX_SHADER);
            GLWrapper.glShaderSource(vs, 1, new[] { vsSource }, null);
            GLWrapper.glCompileShader(vs);

            uint fs = GLWrapper.glCreateShader(GLWrapper.GL_FRAGMENT_SHADER);
            GLWrapper.glShaderSource(fs, 1, new[] { fsSource }, null);
            GLWrapper.glCompileShader(fs);

            uint program = GLWrapper.glCreateProgram();
            GLWrapper.glAttachShader(program, vs);
            GLWrapper.glAttachShader(program, fs);
            GLWrapper.glLinkProgram(program);
            return program;
        }

        // -----------------------------------------------------------------------
        // Shadow overlay helpers — follow the same GLWrapper pattern as the rest
        // of this class (raw uint program ids, int uniform locations).
        // -----------------------------------------------------------------------

        private unsafe void UploadShadowTextureIfNeeded()
        {
            // Moves a pending shadow buffer to the GPU: creates or recreates the texture when none
            // exists or the size changed, otherwise overwrites it in place.
            var upload = _pendingShadowTexture;
            if (upload == null || !upload.NeedsUpload) return;
            if (!IsValidRgbaUpload(upload))
            {
                if (ReferenceEquals(_pendingShadowTexture, upload))
                    ClearShadowOverlay();
                return;
            }

            bool dimensionsChanged = upload.Width != _shadowTexAllocW ||
                                     upload.Height != _shadowTexAllocH;
            if (_shadowTextureId == 0 || dimensionsChanged)
            {
                // Recreate if dimensions changed.
                if (_shadowTextureId != 0)
                {
                    // Deleted directly because this runs inside PreDrawObjects, on the draw
                    // thread.
                    GLWrapper.glDeleteTextures(1, new uint[] { _shadowTextureId });
                    _shadowTextureId = 0;
                }

                uint[] tex = new uint[1];
                GLWrapper.glGenTextures(1, tex);
                _shadowTextureId = tex[0];
                GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, _shadowTextureId);
                // Nearest filtering and edge clamping keep each grid cell a crisp texel and stop
                // edge cells from bleeding across the wrap.
                GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_MIN_FILTER, GLWrapper.GL_NEAREST);
                GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_MAG_FILTER, GLWrapper.GL_NEAREST);
                GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_WRAP_S, GLWrapper.GL_CLAMP_TO_EDGE);
                GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_WRAP_T, GLWrapper.GL_CLAMP_TO_EDGE);
                fixed (byte* p = upload.Pixels)
                {
                    GLWrapper.glTexImage2D(GLWrapper.GL_TEXTURE_2D, 0, GLWrapper.GL_RGBA8,
                        upload.Width, upload.Height, 0,
                        GLWrapper.GL_RGBA, GLWrapper.GL_UNSIGNED_BYTE, (IntPtr)p);
                }
                _shadowTexAllocW = upload.Width;
                _shadowTexAllocH = upload.Height;
            }
            else
            {
                GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, _shadowTextureId);
                fixed (byte* p = upload.Pixels)
                {
                    GLWrapper.glTexSubImage2D(GLWrapper.GL_TEXTURE_2D, 0, 0, 0,
                        upload.Width, upload.Height,
                        GLWrapper.GL_RGBA, GLWrapper.GL_UNSIGNED_BYTE, (IntPtr)p);
                }
            }

            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);
            // Cleared only if no newer shadow buffer was queued during the upload; a newer one is
            // uploaded on the next frame.
            if (ReferenceEquals(_pendingShadowTexture, upload))
            {
                upload.NeedsUpload = false;
                _pendingShadowTexture = null;
            }
        }

        /// <summary>
        /// Builds the shadow program once and caches its texture, color, world and clip locations.
        /// </summary>
        private void InitializeShadowShaders()
        {
            if (_shadowProgram != 0) return;

            _shadowProgram = CreateProgram(
                WindShaders.ShadowOverlayVertexShader,
                WindShaders.ShadowOverlayFragmentShader);

            _shadowTexLoc       = GLWrapper.glGetUniformLocation(_shadowProgram, "uShadowTex");
            _shadowColorLoc     = GLWrapper.glGetUniformLocation(_shadowProgram, "uShadowColor");
            _shadowWorldLoc     = GLWrapper.glGetUniformLocation(_shadowProgram, "uWorldTransform");
            _shadowClipLoc      = ResolveClipLoc(_shadowProgram);
        }

        /// <summary>
        /// Builds the grid-overlay program once and caches its dimension, opacity, world, texture
        /// and clip locations.
        /// </summary>
        private void InitializeGridShaders()
        {
            if (_gridProgram != 0) return;

            _gridProgram = CreateProgram(
                WindShaders.GridOverlayVertexShader,
                WindShaders.GridOverlayFragmentShader);

            _gridDimsLoc     = GLWrapper.glGetUniformLocation(_gridProgram, "uGridDims");
            _gridOpacityLoc  = GLWrapper.glGetUniformLocation(_gridProgram, "uOpacity");
            _gridWorldLoc    = GLWrapper.glGetUniformLocation(_gridProgram, "uWorldTransform");
            _gridLevelTexLoc = GLWrapper.glGetUniformLocation(_gridProgram, "uLevelTex");
            _gridClipLoc     = ResolveClipLoc(_gridProgram);
        }

        // -----------------------------------------------------------------------
        // Probe-level texture upload (R-channel refinement value).
        // -----------------------------------------------------------------------
        private unsafe void UploadProbeLevelTextureIfNeeded()
        {
            // Keeps the probe-level texture in sync with the latest SetProbeLevels buffer,
            // creating or resizing it as needed.
            var upload = _pendingProbeLevelTexture;
            if (upload == null || !upload.NeedsUpload)
            {
                // With nothing pending and no texture yet, a 1x1 all-zero texel is queued, so the
                // next frame creates a texture the grid overlay can bind.
                if (_probeLevelTextureId == 0)
                    _pendingProbeLevelTexture = new RgbaTextureUpload(new byte[] { 0, 0, 0, 0 }, 1, 1);
                return;
            }
            if (!IsValidRgbaUpload(upload))
            {
                // An invalid buffer is discarded only if it is still current; the next frame then
                // queues the 1x1 placeholder if no texture exists.
                if (ReferenceEquals(_pendingProbeLevelTexture, upload))
                    _pendingProbeLevelTexture = null;
                return;
            }

            bool dimsChanged = upload.Width != _probeLevelAllocW ||
                               upload.Height != _probeLevelAllocH;
            if (_probeLevelTextureId == 0 || dimsChanged)
            {
                if (_probeLevelTextureId != 0)
                {
                    GLWrapper.glDeleteTextures(1, new uint[] { _probeLevelTextureId });
                    _probeLevelTextureId = 0;
                }

                uint[] tex = new uint[1];
                GLWrapper.glGenTextures(1, tex);
                _probeLevelTextureId = tex[0];
                GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, _probeLevelTextureId);
                GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_MIN_FILTER, GLWrapper.GL_NEAREST);
                GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_MAG_FILTER, GLWrapper.GL_NEAREST);
                GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_WRAP_S, GLWrapper.GL_CLAMP_TO_EDGE);
                GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_WRAP_T, GLWrapper.GL_CLAMP_TO_EDGE);
                fixed (byte* p = upload.Pixels)
                {
                    GLWrapper.glTexImage2D(GLWrapper.GL_TEXTURE_2D, 0, GLWrapper.GL_RGBA8,
                        upload.Width, upload.Height, 0,
                        GLWrapper.GL_RGBA, GLWrapper.GL_UNSIGNED_BYTE, (IntPtr)p);
                }
                _probeLevelAllocW = upload.Width;
                _probeLevelAllocH = upload.Height;
            }
            else
            {
                GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, _probeLevelTextureId);
                fixed (byte* p = upload.Pixels)
                {
                    GLWrapper.glTexSubImage2D(GLWrapper.GL_TEXTURE_2D, 0, 0, 0,
                        upload.Width, upload.Height,
                        GLWrapper.GL_RGBA, GLWrapper.GL_UNSIGNED_BYTE, (IntPtr)p);
                }
            }

            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);
            // The upload object stays referenced after a successful upload, so UnregisterResources
            // can mark it for upload again.
            if (ReferenceEquals(_pendingProbeLevelTexture, upload))
                upload.NeedsUpload = false;
        }
        #endregion

        #region Instanced GPU Draw
        // Overlay that colors each LBM grid cell by its probe level.
        private void DrawGridOverlayInternal(
            WindMeshBuffers meshBuffers,
            Transform displayTransform,
            bool clipToCylinder)
        {
            // Draws the probe-level overlay over one surface's triangles. It needs built mesh
            // buffers and a grid size, and returns silently otherwise.
            if (meshBuffers.VaoId == 0 || meshBuffers.DrawIbo == 0 || meshBuffers.DrawIndexCount == 0 || _texWidth <= 0 || _texHeight <= 0) return;

            InitializeGridShaders();
            if (_gridProgram == 0) return;

            GLWrapper.glEnable(GLWrapper.GL_BLEND);
            GLWrapper.glBlendFunc(GLWrapper.GL_SRC_ALPHA, GLWrapper.GL_ONE_MINUS_SRC_ALPHA);
            GLWrapper.glDepthMask(0);
            GLWrapper.glEnable(GLWrapper.GL_POLYGON_OFFSET_FILL);
            // Negative polygon offset pulls the overlay toward the camera so it does not z-fight
            // with the mesh drawn at the same depth.
            GLWrapper.glPolygonOffset(-1.0f, -1.0f);

            GLWrapper.glUseProgram(_gridProgram);
            // Grid dimensions go in as floats; the shader uses them together with the probe
            // texture bound to unit 0 below.
            GLWrapper.glUniform2f(_gridDimsLoc, _texWidth, _texHeight);
            GLWrapper.glUniform1f(_gridOpacityLoc, GridOverlayOpacity);
            ApplyWorldTransformUniform(_gridWorldLoc, displayTransform);
            ApplyCylinderClipUniforms(in _gridClipLoc, enabled: clipToCylinder);

            GLWrapper.glActiveTexture(GLWrapper.GL_TEXTURE0);
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, _probeLevelTextureId);
            GLWrapper.glUniform1i(_gridLevelTexLoc, 0);

            GLWrapper.glBindVertexArray(meshBuffers.VaoId);
            GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, meshBuffers.DrawIbo);
            GLWrapper.glDrawElements(GLWrapper.GL_TRIANGLES, meshBuffers.DrawIndexCount, GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);

            GLWrapper.glBindVertexArray(0);
            GLWrapper.glUseProgram(0);
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);

            GLWrapper.glDisable(GLWrapper.GL_POLYGON_OFFSET_FILL);
            // Depth writes, polygon offset and blending are restored before the next surface or
            // pass.
            GLWrapper.glDepthMask(1);
            GLWrapper.glDisable(GLWrapper.GL_BLEND);
        }

        private void DrawShadowOverlayInternal(
            WindMeshBuffers meshBuffers,
            Transform displayTransform,
            bool clipToCylinder)
        {
            // Draws the shadow tint over one surface using the same offset technique as the grid
            // overlay; it needs an uploaded shadow texture and built mesh buffers.
            if (_shadowTextureId == 0 || meshBuffers.VaoId == 0 || meshBuffers.DrawIbo == 0 || meshBuffers.DrawIndexCount == 0)
                return;

            InitializeShadowShaders();
            if (_shadowProgram == 0) return;

            GLWrapper.glEnable(GLWrapper.GL_BLEND);
            GLWrapper.glBlendFunc(GLWrapper.GL_SRC_ALPHA, GLWrapper.GL_ONE_MINUS_SRC_ALPHA);
            GLWrapper.glDepthMask(0);
            GLWrapper.glEnable(GLWrapper.GL_POLYGON_OFFSET_FILL);
            GLWrapper.glPolygonOffset(-1.0f, -1.0f);

            GLWrapper.glUseProgram(_shadowProgram);
            ApplyWorldTransformUniform(_shadowWorldLoc, displayTransform);
            ApplyCylinderClipUniforms(in _shadowClipLoc, enabled: clipToCylinder);

            GLWrapper.glActiveTexture(GLWrapper.GL_TEXTURE0);
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, _shadowTextureId);
            GLWrapper.glUniform1i(_shadowTexLoc, 0);
            // The texture holds only alpha; the RGB tint comes from this uniform, set by
            // SetShadowColor.
            GLWrapper.glUniform4f(_shadowColorLoc, _shadowColorR, _shadowColorG, _shadowColorB, _shadowColorA);

            GLWrapper.glBindVertexArray(meshBuffers.VaoId);
            GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, meshBuffers.DrawIbo);
            GLWrapper.glDrawElements(GLWrapper.GL_TRIANGLES, meshBuffers.DrawIndexCount,
                GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);

            GLWrapper.glBindVertexArray(0);
            GLWrapper.glUseProgram(0);
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);

            GLWrapper.glDisable(GLWrapper.GL_POLYGON_OFFSET_FILL);
            GLWrapper.glDepthMask(1);
            GLWrapper.glDisable(GLWrapper.GL_BLEND);
        }

        /// <summary>
        /// An outline needs mesh drawing on, a mesh, and at least one naked-edge loop.
        /// </summary>
        private bool ShouldDrawAnalysisOutline(WindSurfaceState surface)
        {
            return DrawMesh && surface.IncomingMesh != null && surface.SelectionBoundaryLoops.Length > 0;
        }

        /// <summary>
        /// Selection pushed by the caller through SetRuntimeAnalysisSelection, checked in addition
        /// to the document's own selection state.
        /// </summary>
        private bool IsRuntimeAnalysisMeshSelected(Guid id)
        {
            lock (_selectionLock)
            {
                return _selectedRuntimeAnalysisObjectIds.Contains(id);
            }
        }

        /// <summary>
        /// Inspect mode needs an existing, enabled inspect conduit and the InspectGeometry setting
        /// active.
        /// </summary>
        private static bool IsInspectSelectionModeActive()
        {
            return SyrarixData.InspectConduit != null &&
                   SyrarixData.InspectConduit.Enabled &&
                   SyrarixData.GlobalSettings.InspectGeometry.Active;
        }

        /// <summary>
        /// Filters out viewports where wind results don't belong: UV editor views and the sheet
        /// viewport of layout pages. A missing viewport also fails the check.
        /// </summary>
        private static bool ShouldDrawInViewport(DrawEventArgs e)
        {
            var viewport = e?.Viewport ?? e?.Display?.Viewport;
            return viewport != null && !IsUvEditorViewport(viewport) && !IsPageSheetViewport(viewport);
        }

        private static bool IsUvEditorViewport(RhinoViewport viewport)
        {
            return HasUvEditorName(viewport?.Name) ||
                   HasUvEditorName(viewport?.DisplayMode?.EnglishName);
        }

        /// <summary>
        /// Spaces, dashes and underscores are removed before a case-insensitive search, so "UV
        /// Editor" and "uv_editor" both match "UVEditor".
        /// </summary>
        private static bool HasUvEditorName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string normalized = value.Replace(" ", string.Empty)
                                     .Replace("-", string.Empty)
                                     .Replace("_", string.Empty);
            return normalized.IndexOf("UVEditor", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Matches only the layout page's main sheet viewport; detail viewports on the page have
        /// other ids and still draw.
        /// </summary>
        private static bool IsPageSheetViewport(RhinoViewport viewport)
        {
            return viewport?.ParentView is RhinoPageView pageView &&
                   viewport.Id == pageView.MainViewport.Id;
        }

        /// <summary>
        /// Rhino's own selection highlight is used only in inspect mode for an object that reports
        /// itself selected.
        /// </summary>
        private static bool ShouldUseRhinoSelectionHighlight(RhinoObject rhinoObject)
        {
            return rhinoObject != null && IsInspectSelectionModeActive() && rhinoObject.IsSelected(true) > 0;
        }

        private static bool ShouldUseRhinoSelectionHighlight(Guid id)
        {
            return ShouldUseRhinoSelectionHighlight(RhinoDoc.ActiveDoc?.Objects.FindId(id));
        }
        #endregion

        #region Voxel Draw
        public bool ShowVoxels { get; set; }

        public bool IsUsingManagedTexture => _managedTexture != null;

        /// <summary>
        /// Replaces solver output with caller-supplied RGBA pixels and resizes the grid to match.
        /// Invalid input clears any managed texture instead.
        /// </summary>
        public void SetManagedTexture(byte[] pixels, int width, int height)
        {
            lock (_interopStateLock)
            {
                if (!IsValidRgbaUpload(pixels, width, height))
                {
                    ClearManagedTexture();
                    return;
                }

                // Switching from the interop texture to a managed one: release the
                // interop registration first.
                if (_managedTexture == null)
                {
                    // Only the switch from interop to managed drops the solver registrations; a
                    // managed-to-managed swap keeps them.
                    ReleaseInteropResources();
                }

                _texWidth = width;
                _texHeight = height;
                _textureRegistered = false;
                _uploadedTextureFrameVersion = -1;

                // The previous upload object is simply replaced; its pending flag no longer
                // matters because only the current instance is uploaded.
                _managedTexture = new RgbaTextureUpload(pixels, width, height);
            }
        }

        /// <summary>
        /// Stops the refresh count for this instance and drops solver registrations before
        /// forgetting the solver, so no registration outlives the reference.
        /// </summary>
        public void DetachSolver()
        {
            lock (_interopStateLock)
            {
                SetSimulationRefreshActive(false);
                ReleaseInteropResources();
                _solver = null;
                WindDiagnostics.Log("WindConduit.Solver", "detached");
            }
        }

        /// <summary>
        /// Re-setting the same solver keeps its registrations but still clears the flags, forcing a
        /// fresh registration and upload on the next frame.
        /// </summary>
        public void SetSolver(LBMManager solver)
        {
            lock (_interopStateLock)
            {
                if (!ReferenceEquals(_solver, solver))
                    ReleaseInteropResources();

                _solver = solver;
                _textureRegistered = false;
                _trailsRegistered = false;
                _uploadedTextureFrameVersion = -1;
                _uploadedTrailFrameVersion = -1;
                WindDiagnostics.Log("WindConduit.Solver", $"set; solverNull={solver == null}");
            }
        }

        /// <summary>
        /// Switches back to solver output; the cleared flags make the next frame register and pull
        /// the texture even if its frame version has not moved.
        /// </summary>
        public void UseInteropTexture()
        {
            lock (_interopStateLock)
            {
                ClearManagedTexture();
                _textureRegistered = false;
                _uploadedTextureFrameVersion = -1;
            }
        }

        /// <summary>
        /// Converts per-cell sun factors into an alpha-only RGBA buffer and queues it. Missing
        /// factors count as full sun, and an invalid size clears the overlay.
        /// </summary>
        public void UpdateShadowOverlay(
            float[] factors,
            int width,
            int height,
            System.Drawing.Color color)
        {
            long pixelCount = (long)width * height;
            long dataLength = pixelCount * 4L;
            if (width <= 0 || height <= 0 || dataLength > int.MaxValue)
            {
                ClearShadowOverlay();
                return;
            }

            // Both casts fit because dataLength was checked against int.MaxValue above.
            int dataSize  = (int)dataLength;
            int cellCount = (int)pixelCount;
            byte[] pixels = new byte[dataSize];

            for (int i = 0; i < cellCount; i++)
            {
                float sunFactor = (factors != null && i < factors.Length) ? factors[i] : 1f;
                // shadowAlpha is alpha-only: RGB stays 0.
                byte shadowAlpha = (byte)(Math.Max(0f, Math.Min(1f, 1f - sunFactor)) * 255f);
                int  d = i * 4;
                pixels[d + 0] = 0;
                pixels[d + 1] = 0;
                pixels[d + 2] = 0;
                pixels[d + 3] = shadowAlpha;
            }

            // The upload itself happens on the next PreDrawObjects through
            // UploadShadowTextureIfNeeded.
            _pendingShadowTexture = new RgbaTextureUpload(pixels, width, height);
            SetShadowColor(color);
            _shadowOverlayEnabled = true;
        }

        /// <summary>
        /// Disables the overlay without freeing the texture, which stays allocated for reuse by the
        /// next shadow upload.
        /// </summary>
        public void ClearShadowOverlay()
        {
            _shadowOverlayEnabled = false;
            _pendingShadowTexture = null;
        }

        /// <summary>
        /// Uploads a per-cell sample-index byte buffer (length = width*height) as the R-channel
        /// of an RGBA8 texture. Invalid input uploads a single empty pixel instead.
        /// </summary>
        public void SetProbeLevels(byte[] levels, int width, int height)
        {
            // Only the R byte of each texel is set; G, B and A stay zero from the new array.
            // Example: levels {3, 7} for 2x1 give bytes 3,0,0,0,7,0,0,0.
            long pixelCount = (long)width * height;
            if (levels == null || width <= 0 || height <= 0 ||
                levels.Length < pixelCount || pixelCount * 4L > int.MaxValue)
            {
                _pendingProbeLevelTexture = new RgbaTextureUpload(new byte[] { 0, 0, 0, 0 }, 1, 1);
                return;
            }

            // The size is at most int.MaxValue, checked above, so the long-sized allocation is a
            // valid array length.
            byte[] rgba = new byte[pixelCount * 4L];
            for (long i = 0; i < pixelCount; i++)
            {
                rgba[i * 4L] = levels[i];
            }

            _pendingProbeLevelTexture = new RgbaTextureUpload(rgba, width, height);
        }

        /// <summary>
        /// Channels are mapped from 0–255 to 0–1; e.g. alpha 153 becomes 0.6.
        /// </summary>
        public void SetShadowColor(System.Drawing.Color color)
        {
            _shadowColorR = color.R / 255f;
            _shadowColorG = color.G / 255f;
            _shadowColorB = color.B / 255f;
            _shadowColorA = color.A / 255f;
        }

        /// <summary>
        /// Producers call these after writing a new frame; the increment makes the draw side's
        /// version comparison fail, so the frame is pulled.
        /// </summary>
        public void MarkTextureFrameReady() => System.Threading.Interlocked.Increment(ref _textureFrameVersion);
        public void MarkTrailFrameReady() => System.Threading.Interlocked.Increment(ref _trailFrameVersion);
        #endregion

        #region Streamlines & Release
        /// <summary>
        /// The bounding box is rebuilt at once so Rhino's scene extents drop the voxels.
        /// </summary>
        public void ClearVoxelMeshes() { _voxelMeshes = null; _voxelColors = null; RebuildBoundingBox(); }

        /// <summary>
        /// Resets the conduit to empty: no solver, surfaces, overlays, voxels, selection, clip or
        /// managed texture. DetachSolver and ClearManagedTexture re-enter _interopStateLock, which
        /// Monitor locks allow on the same thread.
        /// </summary>
        public void ClearData()
        {
            lock (_interopStateLock)
            {
                DetachSolver();
                lock (_surfacesLock)
                {
                    foreach (var surface in _surfaces.Values)
                        surface.MeshBuffers.Cleanup();
                    _surfaces.Clear();
                    // Bumping the version makes the next frame's snapshot empty, so PreDrawObject
                    // stops treating removed ids as surfaces.
                    _surfacesVersion++;
                }
                _activeParticleCount = 0;
                MeshTransform = Transform.Identity;
                ParticleTransform = Transform.Identity;
                _shadowOverlayEnabled = false;
                _pendingShadowTexture = null;
                _voxelMeshes = null;
                _voxelColors = null;
                SetRuntimeAnalysisSelection(null);
                ClearCylinderClip();
                _bbox = BoundingBox.Empty;
                ClearManagedTexture();
                WindDiagnostics.Log("WindConduit.ClearData", "cleared surfaces/textures/clip");
            }
        }

        /// <summary>
        /// Only drops the reference; the shared GL texture keeps its last contents until solver
        /// output or a new managed upload overwrites it.
        /// </summary>
        public void ClearManagedTexture()
        {
            lock (_interopStateLock)
            {
                _managedTexture = null;
            }
        }
        #endregion

        #region Components

        /// <summary>
        /// Arrays are kept by reference; voxels draw in PostDrawObjects only while ShowVoxels is
        /// true.
        /// </summary>
        public void SetVoxelMeshes(Rhino.Geometry.Mesh[] meshes, Color[] colors) { _voxelMeshes = meshes; _voxelColors = colors; RebuildBoundingBox(); }

        public void SetVelocityRange(float min, float max) { _minVelocity = min; _maxVelocity = max; }
        /// <summary>
        /// Changes the result grid size and drops everything tied to the old size. An unchanged
        /// size is a no-op, so repeated calls keep registrations.
        /// </summary>
        public void SetGridDimensions(int width, int height)
        {
            lock (_interopStateLock)
            {
                if (_texWidth == width && _texHeight == height) return;
                ReleaseInteropResources();
                _texWidth = width; _texHeight = height;
                // A managed texture of another size would no longer match the grid, so it is
                // dropped rather than stretched.
                if (_managedTexture != null && (_managedTexture.Width != width || _managedTexture.Height != height))
                    ClearManagedTexture();
                if (_pendingProbeLevelTexture != null &&
                    (_pendingProbeLevelTexture.Width != width || _pendingProbeLevelTexture.Height != height))
                {
                    // A stale probe buffer is replaced by the 1x1 blank texel through
                    // SetProbeLevels' invalid-input path.
                    SetProbeLevels(null, 0, 0);
                }
            }
        }
        public void SetSimulationState(int particleCount, int trailLength)
        {
            // Sets the particle count and both trail-length fields together under the lock, so the
            // next frame resizes the trail buffers consistently.
            lock (_interopStateLock) { _activeParticleCount = particleCount; TrailLength = trailLength; _gpuTrailLength = trailLength; }
        }

        /// <summary>
        /// Copies the runs so later changes to the caller's list don't affect drawing; passing null
        /// restores drawing of every trail.
        /// </summary>
        public void SetVisibleStreamlineRuns(IReadOnlyList<(int Start, int Count)> runs)
        {
            if (runs == null) { _visibleStreamlineRuns = null; return; }
            var copy = new (int Start, int Count)[runs.Count];
            for (int i = 0; i < runs.Count; i++) copy[i] = runs[i];
            _visibleStreamlineRuns = copy;
        }
        public void SetCellSize(float cellSize) => _cellSize = cellSize;
        public void SetLineThickness(float size) => _lineThickness = size;

        public void SetSurfaceLineThickness(float size) => _surfaceLineThickness = size;
        #endregion

        #region Analysis Visibility Control
        /// <summary>
        /// Taken under the lock because UpdateMeshes can change the dictionary at any time.
        /// </summary>
        public bool HasAnalysisMeshes
        {
            get { lock (_surfacesLock) return _surfaces.Count > 0; }
        }

        public bool HasHiddenAutomaticHelperObjects
        {
            get
            {
                lock (_automaticHelperLock)
                {
                    return (_automaticAnalysisObjectIds.Count > 0 && !_showAutomaticAnalysisObjects) ||
                           (_automaticEmitterObjectIds.Count > 0 && !_showAutomaticEmitterObjects);
                }
            }
        }

        /// <summary>
        /// Replaces both helper id sets and their show flags in one locked step. Guid.Empty entries
        /// are skipped and null sequences leave the set empty.
        /// </summary>
        public void SetAutomaticHelperObjects(
            IEnumerable<Guid> analysisObjectIds,
            IEnumerable<Guid> emitterObjectIds,
            bool showAnalysisObjects,
            bool showEmitterObjects)
        {
            lock (_automaticHelperLock)
            {
                _automaticAnalysisObjectIds.Clear();
                if (analysisObjectIds != null)
                {
                    foreach (Guid id in analysisObjectIds)
                    {
                        if (id != Guid.Empty)
                        {
                            _automaticAnalysisObjectIds.Add(id);
                        }
                    }
                }

                _automaticEmitterObjectIds.Clear();
                if (emitterObjectIds != null)
                {
                    foreach (Guid id in emitterObjectIds)
                    {
                        if (id != Guid.Empty)
                        {
                            _automaticEmitterObjectIds.Add(id);
                        }
                    }
                }

                _showAutomaticAnalysisObjects = showAnalysisObjects;
                _showAutomaticEmitterObjects = showEmitterObjects;
                // The version bump makes the next frame copy these sets into the lock-free
                // snapshots.
                _automaticHelperVersion++;
                WindDiagnostics.Log(
                    "WindConduit.Helpers",
                    $"analysis={_automaticAnalysisObjectIds.Count}; emitters={_automaticEmitterObjectIds.Count}; showAnalysis={showAnalysisObjects}; showEmitters={showEmitterObjects}; version={_automaticHelperVersion}");
            }
        }

        /// <summary>
        /// Swaps in a new set, so IsRuntimeAnalysisMeshSelected never sees a half-filled one; null
        /// clears the selection.
        /// </summary>
        public void SetRuntimeAnalysisSelection(IEnumerable<Guid> analysisObjectIds)
        {
            lock (_selectionLock)
            {
                _selectedRuntimeAnalysisObjectIds = analysisObjectIds != null
                    ? new HashSet<Guid>(analysisObjectIds)
                    : new HashSet<Guid>();
            }
        }
        #endregion

        #region Update Methods
        /// <summary>
        /// Draws each non-empty voxel mesh shaded with its color, or gray past the end of
        /// _voxelColors, inside the pipeline's clip scope.
        /// </summary>
        private void DrawVoxelsInternal(DisplayPipeline pipeline)
        {
            using DisplayPipelineClipScope pipelineClipScope = new(pipeline);
            for (int i = 0; i < _voxelMeshes.Length; i++)
            {
                var m = _voxelMeshes[i];
                if (m == null || m.Vertices.Count == 0) continue;
                Color c = i < _voxelColors.Length ? _voxelColors[i] : Color.Gray;
                // Transparency is the inverse of alpha: A = 255 gives 0, A = 64 gives about 0.75.
                var material = new DisplayMaterial(c, (255d - c.A) / 255d);
                pipeline.DrawMeshShaded(m, material);
            }
        }

        /// <summary>
        /// Looks the id up in the active document, so a surface registered with Guid.Empty (via
        /// UpdateMesh) never reads as selected here.
        /// </summary>
        private bool IsAnalysisMeshSelected(Guid id)
        {
            var rhinoObject = RhinoDoc.ActiveDoc?.Objects.FindId(id);
            return rhinoObject != null && rhinoObject.IsSelected(true) > 0;
        }

        /// <summary>
        /// Registers a single surface under Guid.Empty. Because UpdateMeshes removes ids it was not
        /// given, every other surface is removed.
        /// </summary>
        public void UpdateMesh(Mesh mesh, Transform meshTransform, BoundingBox worldBoundingBox)
        {
            UpdateMeshes(new[] { new WindDisplayMesh(Guid.Empty, mesh, worldBoundingBox) }, meshTransform);
        }

        /// <summary>
        /// Makes _surfaces match the given list exactly: new ids are added, changed meshes are
        /// flagged for rebuild, and ids not listed are cleaned up and removed.
        /// </summary>
        public void UpdateMeshes(IEnumerable<WindDisplayMesh> meshes, Transform meshTransform)
        {
            lock (_surfacesLock)
            {
                var liveIds = new HashSet<Guid>();
                if (meshes != null)
                {
                    foreach (var displayMesh in meshes)
                    {
                        // With duplicate ids in one call, the later entry's values overwrite the
                        // earlier ones on the same state.
                        liveIds.Add(displayMesh.Id);
                        if (!_surfaces.TryGetValue(displayMesh.Id, out var surface))
                        {
                            surface = new WindSurfaceState { Id = displayMesh.Id };
                            _surfaces.Add(displayMesh.Id, surface);
                        }

                        if (!ReferenceEquals(surface.IncomingMesh, displayMesh.Mesh))
                        {
                            surface.IncomingMesh = displayMesh.Mesh;
                            // Naked edges are taken once per mesh change; a null mesh or null
                            // result leaves an empty array and no outline.
                            surface.SelectionBoundaryLoops = displayMesh.Mesh?.GetNakedEdges() ?? Array.Empty<Polyline>();
                            surface.MeshNeedsUpdate = true;
                        }

                        surface.WorldBoundingBox = displayMesh.WorldBoundingBox.IsValid
                            ? displayMesh.WorldBoundingBox
                            : displayMesh.Mesh?.GetBoundingBox(false) ?? BoundingBox.Empty;
                        surface.DisplayTransform = displayMesh.DisplayTransform;
                        surface.ClipToCylinder = displayMesh.ClipToCylinder;
                    }
                }

                var staleIds = new List<Guid>();
                foreach (var id in _surfaces.Keys)
                {
                    if (!liveIds.Contains(id))
                        staleIds.Add(id);
                }

                // Removal happens in a second pass because a Dictionary cannot be changed while
                // its keys are enumerated.
                foreach (var id in staleIds)
                {
                    _surfaces[id].MeshBuffers.Cleanup();
                    _surfaces.Remove(id);
                }

                MeshTransform = meshTransform;
                _surfacesVersion++;
                // RebuildBoundingBox re-enters _surfacesLock, which the current thread already
                // holds.
                RebuildBoundingBox();
                WindDiagnostics.Log(
                    "WindConduit.UpdateMeshes",
                    $"surfaces={_surfaces.Count}; removed={staleIds.Count}; bbox={WindDiagnostics.FormatBoundingBox(_bbox)}; meshTransformIdentity={meshTransform == Transform.Identity}");
            }
        }

        /// <summary>
        /// Lightweight update for moving surfaces: updates transforms, clip flags and bounds of
        /// known ids without flagging mesh rebuilds or changing the surface set. Unknown ids are
        /// ignored.
        /// </summary>
        public void UpdateMeshDisplayTransforms(IEnumerable<WindDisplayMesh> meshes, Transform meshTransform)
        {
            lock (_surfacesLock)
            {
                bool changed = false;
                if (meshes != null)
                {
                    foreach (var displayMesh in meshes)
                    {
                        if (_surfaces.TryGetValue(displayMesh.Id, out var surface))
                        {
                            surface.WorldBoundingBox = displayMesh.WorldBoundingBox.IsValid
                                ? displayMesh.WorldBoundingBox
                                : surface.IncomingMesh?.GetBoundingBox(false) ?? BoundingBox.Empty;
                            surface.DisplayTransform = displayMesh.DisplayTransform;
                            surface.ClipToCylinder = displayMesh.ClipToCylinder;
                            changed = true;
                        }
                    }
                }

                MeshTransform = meshTransform;
                // Without a known id, only MeshTransform changes and the bounds are left as they
                // were.
                if (changed)
                    RebuildBoundingBox();
            }
        }

        /// <summary>
        /// Rebuilds _bbox from scratch as the union of valid surface boxes and valid voxel mesh
        /// boxes; with neither it stays empty.
        /// </summary>
        private void RebuildBoundingBox()
        {
            lock (_surfacesLock)
            {
                _bbox = BoundingBox.Empty;

                foreach (var surface in _surfaces.Values)
                {
                    if (surface.WorldBoundingBox.IsValid)
                        _bbox.Union(surface.WorldBoundingBox);
                }

                // Include the voxel meshes as well.
                if (_voxelMeshes != null)
                {
                    foreach (var vm in _voxelMeshes)
                    {
                        if (vm == null || !vm.IsValid) continue;
                        _bbox.Union(vm.GetBoundingBox(false));
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes all pairwise mesh intersections in world space; with n surfaces that is
        /// n(n-1)/2 MeshMeshFast calls. Callers hold _surfacesLock.
        /// </summary>
        private void RecomputeIntersectionLinesLocked()
        {
            _intersectionLines.Clear();

            var drawMeshes = new List<WindSurfaceState>();
            foreach (var surface in _surfaces.Values)
            {
                // Meshes with fewer than three vertices or no faces cannot intersect anything and
                // are skipped.
                if (surface.IncomingMesh != null &&
                    surface.IncomingMesh.Vertices.Count >= 3 &&
                    surface.IncomingMesh.Faces.Count > 0)
                {
                    drawMeshes.Add(surface);
                }
            }

            // Fewer than two usable meshes leaves the freshly cleared list empty.
            if (drawMeshes.Count < 2)
            {
                return;
            }

            // Copy each mesh into world space using its display transform
            var transformedMeshes = new Mesh[drawMeshes.Count];
            for (int i = 0; i < drawMeshes.Count; i++)
            {
                // The mesh is duplicated before being moved into world space, so the surface's own
                // mesh is never changed.
                Mesh mesh = drawMeshes[i].IncomingMesh.DuplicateMesh();
                if (drawMeshes[i].DisplayTransform != Transform.Identity)
                    mesh.Transform(drawMeshes[i].DisplayTransform);
                transformedMeshes[i] = mesh;
            }

            for (int i = 0; i < transformedMeshes.Length; i++)
            {
                for (int j = i + 1; j < transformedMeshes.Length; j++)
                {
                    Line[] lines = null;
                    try
                    {
                        // A throw from one pair is logged and skipped; the remaining pairs still
                        // contribute their lines.
                        lines = Intersection.MeshMeshFast(transformedMeshes[i], transformedMeshes[j]);
                    }
                    catch (Exception ex)
                    {
                        WindDiagnostics.LogException("WindConduit.IntersectionLines", ex);
                    }

                    if (lines != null && lines.Length > 0)
                        _intersectionLines.AddRange(lines);
                }
            }
        }

        /// <summary>
        /// Draws the surface intersection lines, clipped to the cylinder when enabled, and
        /// recomputes them only after the surface set has stayed unchanged for the quiet window.
        /// </summary>
        private void DrawIntersectionLinesInternal(DisplayPipeline pipeline)
        {
            // With fewer than two surfaces there can be no intersections, so the cache and any
            // pending change are dropped.
            if (_surfaces.Count < 2)
            {
                if (_intersectionLines.Count > 0)
                {
                    _intersectionLines.Clear();
                    _intersectionSignature = string.Empty;
                }
                _pendingIntersectionSignature = null;
                return;
            }

            // Recompute intersections only when meshes or transforms change.
            var sigBuilder = new System.Text.StringBuilder();
            foreach (var surface in _surfaces.Values)
            {
                if (surface.IncomingMesh != null)
                {
                    var dt = surface.DisplayTransform;
                    // The signature combines id, the mesh object's identity hash, vertex count and
                    // the top three rows of the display transform; any change to those marks the
                    // lines stale.
                    sigBuilder.Append(surface.Id).Append(':')
                      .Append(RuntimeHelpers.GetHashCode(surface.IncomingMesh)).Append(':')
                      .Append(surface.IncomingMesh.Vertices.Count).Append(':')
                      .Append(dt.M00).Append(',').Append(dt.M01).Append(',').Append(dt.M02).Append(',').Append(dt.M03).Append(',')
                      .Append(dt.M10).Append(',').Append(dt.M11).Append(',').Append(dt.M12).Append(',').Append(dt.M13).Append(',')
                      .Append(dt.M20).Append(',').Append(dt.M21).Append(',').Append(dt.M22).Append(',').Append(dt.M23).Append(';');
                }
            }
            string sig = sigBuilder.ToString();
            if (sig != _intersectionSignature)
            {
                long nowTicks = Stopwatch.GetTimestamp();
                // A newly seen signature starts the quiet timer and requests another redraw, so
                // the check runs again even if nothing else repaints.
                if (!string.Equals(sig, _pendingIntersectionSignature, StringComparison.Ordinal))
                {
                    _pendingIntersectionSignature = sig;
                    _pendingIntersectionSinceTicks = nowTicks;
                    AnalysisViewportUpdateScheduler.RequestOverlayRedraw(null, false);
                    return;
                }

                double pendingMs = (nowTicks - _pendingIntersectionSinceTicks) * 1000.0 / Stopwatch.Frequency;
                // Example: seen at t and redrawn at t+40 ms, still pending, so another redraw is
                // asked; at t+160 ms the lines are recomputed. A different signature on any frame
                // restarts the timer.
                if (pendingMs < IntersectionRecomputeQuietMs)
                {
                    AnalysisViewportUpdateScheduler.RequestOverlayRedraw(null, false);
                    return;
                }

                _intersectionSignature = sig;
                _pendingIntersectionSignature = null;
                RecomputeIntersectionLinesLocked();
            }

            if (_intersectionLines.Count == 0) return;

            Point3d camLocation = pipeline.Viewport.CameraLocation;
            pipeline.PushDepthTesting(true);
            pipeline.PushDepthWriting(false);
            try
            {
                foreach (var line in _intersectionLines)
                {
                    Point3d from = line.From;
                    Point3d to = line.To;
                    // Segments wholly outside the clip cylinder are skipped; the rest are trimmed
                    // to its wall and Z range.
                    if (_cylinderClipEnabled &&
                        !TryClipLineSegmentToCylinder(from, to, out from, out to))
                    {
                        continue;
                    }

                    // Nudge toward the camera so the lines are not hidden by the surfaces.
                    from += (camLocation - from) * 0.003;
                    // The nudge moves each end 0.3% of its distance to the camera, e.g. 0.3 units
                    // for a point 100 units away.
                    to += (camLocation - to) * 0.003;

                    pipeline.DrawLine(new Rhino.Geometry.Line(from, to), AnalysisOutlineColor, 2);
                }
            }
            finally
            {
                pipeline.PopDepthWriting();
                pipeline.PopDepthTesting();
            }
        }

        /// <summary>
        /// Draws one surface's outline: the cached rectangle or circle for cylinder cross-sections,
        /// otherwise the naked-edge loops, projected onto the cylinder wall when clipping applies.
        /// </summary>
        private void DrawAnalysisOutlineInternal(DisplayPipeline pipeline, WindSurfaceState surface)
        {
            if (surface.SelectionBoundaryLoops.Length == 0) return;

            // Either the document selection or the runtime selection turns the outline yellow.
            Color outlineColor = IsAnalysisMeshSelected(surface.Id) || IsRuntimeAnalysisMeshSelected(surface.Id)
                ? SelectedAnalysisOutlineColor
                : AnalysisOutlineColor;

            using DisplayPipelineClipScope pipelineClipScope = new(pipeline);
            pipeline.PushDepthTesting(true);
            pipeline.PushDepthWriting(false);
            try
            {
                bool clip = surface.ClipToCylinder && _cylinderClipEnabled;
                bool projectToCylinder = false;

                // Fast path: cross-section surfaces draw their cached rectangle or circle
                // directly instead of processing the boundary loops.
                if (clip)
                {
                    // Refreshes the cached section shape only if the mesh, transform or clip
                    // changed since the last frame.
                    RefreshCylinderOutlineCache(surface);
                    if (surface.OutlineKind == OutlineKindVertical)
                    {
                        DrawVerticalSectionOutline(pipeline, surface, outlineColor);
                        return;
                    }
                    if (surface.OutlineKind == OutlineKindHorizontal)
                    {
                        var plane = new Plane(
                            new Point3d(_clipCenterX, _clipCenterY, surface.OutlineCircleZ),
                            Vector3d.ZAxis);
                        pipeline.DrawCircle(new Circle(plane, surface.OutlineCircleRadius), outlineColor, 2);
                        return;
                    }
                    // Not a cross-section — fall through to the general projection path so
                    // non-cross-section clipped surfaces still draw a (projected) outline.
                    clip = false;
                    projectToCylinder = true;
                }

                // The projection radius is derived from the squared clip radius; a non-positive
                // value skips projection.
                double clipRadius = projectToCylinder ? Math.Sqrt(Math.Max(0.0, _clipRadiusSq)) : 0.0;
                bool clipToCylinderOutline = projectToCylinder && clipRadius > RhinoMath.ZeroTolerance;

                foreach (var loop in surface.SelectionBoundaryLoops)
                {
                    // A loop needs at least two points to form a segment.
                    if (loop.Count < 2) continue;

                    // The loop is copied before transforming, so the stored mesh-space loops stay
                    // untouched.
                    var outline = new Polyline(loop);
                    outline.Transform(surface.DisplayTransform);
                    if (clipToCylinderOutline)
                        ProjectPolylineToCylinder(outline, _clipCenterX, _clipCenterY, clipRadius);

                    // After the cross-section checks, clip is always false here, so loops draw as
                    // plain polylines, projected when requested.
                    if (clip)
                        DrawCylinderClippedOutline(pipeline, outline, outlineColor);
                    else
                        pipeline.DrawPolyline(outline, outlineColor, AnalysisOutlineThickness);
                }
            }
            finally
            {
                pipeline.PopDepthWriting();
                pipeline.PopDepthTesting();
            }

        }

        /// <summary>
        /// Identify and cache the rectangle (for vertical cross-sections) or circle
        /// (for horizontal cross-sections) that the cylinder clip produces on this
        /// surface. Recomputed only when mesh, clip params, or display transform
        /// change — turning the per-frame pan/zoom cost from O(verts) into O(1).
        /// Sets OutlineKind to 0 when the surface is not a cross-section, in which
        /// case the caller falls back to the general projection path.
        /// </summary>
        private void RefreshCylinderOutlineCache(WindSurfaceState surface)
        {
            // Vertex count joins the mesh reference in the cache key, so a change in vertex count
            // on the same mesh instance also forces recomputation.
            int vertCount = surface.IncomingMesh?.Vertices.Count ?? 0;
            if (surface.OutlineCacheValid &&
                ReferenceEquals(surface.OutlineMeshRef, surface.IncomingMesh) &&
                surface.OutlineVertexCount == vertCount &&
                surface.OutlineTransform == surface.DisplayTransform &&
                surface.OutlineClipCX == _clipCenterX &&
                surface.OutlineClipCY == _clipCenterY &&
                surface.OutlineClipMinZ == _clipMinZ &&
                surface.OutlineClipMaxZ == _clipMaxZ &&
                surface.OutlineClipRSq == _clipRadiusSq)
            {
                return;
            }

            // The vertical test runs first. A flat horizontal patch fails it because its XY spread
            // is broad in both directions; e.g. a square has equal variances, a ratio of 1, above
            // the 0.1 limit.
            if (TryGetVerticalCylinderSectionOutline(surface,
                out var bl, out var br, out var tl, out var tr))
            {
                surface.OutlineKind = OutlineKindVertical;
                surface.OutlineBL = bl;
                surface.OutlineBR = br;
                surface.OutlineTL = tl;
                surface.OutlineTR = tr;
            }
            else if (TryComputeHorizontalCylinderOutline(surface,
                out double circleZ, out double circleRadius))
            {
                surface.OutlineKind = OutlineKindHorizontal;
                surface.OutlineCircleZ = circleZ;
                surface.OutlineCircleRadius = circleRadius;
            }
            else
            {
                surface.OutlineKind = OutlineKindNone;
            }

            surface.OutlineCacheValid = true;
            surface.OutlineMeshRef = surface.IncomingMesh;
            surface.OutlineVertexCount = vertCount;
            surface.OutlineTransform = surface.DisplayTransform;
            surface.OutlineClipCX = _clipCenterX;
            surface.OutlineClipCY = _clipCenterY;
            surface.OutlineClipMinZ = _clipMinZ;
            surface.OutlineClipMaxZ = _clipMaxZ;
            surface.OutlineClipRSq = _clipRadiusSq;
        }

        /// <summary>
        /// Pushes every point radially in XY onto the cylinder wall, keeping Z. Example: center
        /// (0,0), radius 5 moves (6,8) to (3,4). Points on the axis are left as they are.
        /// </summary>
        private static void ProjectPolylineToCylinder(Polyline polyline, double centerX, double centerY, double radius)
        {
            for (int i = 0; i < polyline.Count; i++)
            {
                var point = polyline[i];
                double dx = point.X - centerX;
                double dy = point.Y - centerY;
                double length = Math.Sqrt(dx * dx + dy * dy);
                if (length <= RhinoMath.ZeroTolerance)
                    continue;

                double scale = radius / length;
                point.X = centerX + dx * scale;
                point.Y = centerY + dy * scale;
                polyline[i] = point;
            }
        }

        /// <summary>
        /// Draws the cached rectangle. When both bottom corners coincide, e.g. a plane just
        /// touching the cylinder, only the single vertical edge is drawn.
        /// </summary>
        private void DrawVerticalSectionOutline(
            DisplayPipeline pipeline,
            WindSurfaceState surface,
            Color color)
        {
            var bl = surface.OutlineBL;
            var br = surface.OutlineBR;
            var tl = surface.OutlineTL;
            var tr = surface.OutlineTR;

            pipeline.DrawLine(new Line(bl, tl), color, AnalysisOutlineThickness);
            if (bl.DistanceToSquared(br) > RhinoMath.ZeroTolerance)
            {
                pipeline.DrawLine(new Line(br, tr), color, AnalysisOutlineThickness);
                pipeline.DrawLine(new Line(bl, br), color, AnalysisOutlineThickness);
                pipeline.DrawLine(new Line(tl, tr), color, AnalysisOutlineThickness);
            }
        }

        /// <summary>
        /// Treats a surface as a horizontal section when its transformed vertices lie within a thin
        /// Z band. It returns the clip radius and the mean vertex Z, so the circle traces the
        /// cylinder wall at that height.
        /// </summary>
        private bool TryComputeHorizontalCylinderOutline(WindSurfaceState surface, out double z, out double radius)
        {
            z = default;
            radius = default;

            Mesh mesh = surface?.IncomingMesh;
            if (mesh == null || mesh.Vertices.Count == 0 || _clipRadiusSq <= 0.0f)
                return false;

            double minZ = double.PositiveInfinity;
            double maxZ = double.NegativeInfinity;
            double sumZ = 0.0;
            int count = mesh.Vertices.Count;
            for (int i = 0; i < count; i++)
            {
                Point3d point = mesh.Vertices[i];
                point.Transform(surface.DisplayTransform);
                minZ = Math.Min(minZ, point.Z);
                maxZ = Math.Max(maxZ, point.Z);
                sumZ += point.Z;
            }

            radius = Math.Sqrt(Math.Max(0.0, _clipRadiusSq));
            if (radius <= RhinoMath.ZeroTolerance)
                return false;

            // The Z tolerance scales with the clip: radius 10 allows up to 0.01 of height spread,
            // with zero tolerance as the floor.
            double footprintTolerance = Math.Max(RhinoMath.ZeroTolerance, radius * 0.001);
            if (maxZ - minZ > footprintTolerance)
                return false;

            z = sumZ / count;
            return true;
        }

        /// <summary>
        /// Detects whether the surface is a vertical-cylinder cross-section, using its
        /// mesh vertices transformed by the surface's DisplayTransform. A mesh is treated
        /// as a cross-section only when its horizontal (X/Y) footprint is essentially a
        /// thin line: the ratio of the covariance matrix's minor eigenvalue to its major
        /// eigenvalue is at most VerticalSectionFootprintRatioMax. Returns false
        /// otherwise, so the caller falls through to the slower projection draw.
        /// </summary>
        /// <param name="surface">The analysis surface whose mesh drives the section.</param>
        /// <param name="bottomLeft">World-space bottom-left corner on success.</param>
        /// <param name="bottomRight">World-space bottom-right corner on success.</param>
        /// <param name="topLeft">World-space top-left corner on success.</param>
        /// <param name="topRight">World-space top-right corner on success.</param>
        /// <returns>True when the surface is a valid cross-section.</returns>
        private bool TryGetVerticalCylinderSectionOutline(
            WindSurfaceState surface,
            out Point3d bottomLeft,
            out Point3d bottomRight,
            out Point3d topLeft,
            out Point3d topRight)
        {
            bottomLeft = Point3d.Unset;
            bottomRight = Point3d.Unset;
            topLeft = Point3d.Unset;
            topRight = Point3d.Unset;

            Mesh mesh = surface?.IncomingMesh;
            if (mesh == null || mesh.Vertices.Count == 0 || _clipRadiusSq <= 0.0f)
                return false;

            double sumX = 0.0;
            double sumY = 0.0;
            double minZ = double.PositiveInfinity;
            double maxZ = double.NegativeInfinity;
            int vertexCount = mesh.Vertices.Count;
            for (int i = 0; i < vertexCount; i++)
            {
                Point3d point = mesh.Vertices[i];
                point.Transform(surface.DisplayTransform);
                sumX += point.X;
                sumY += point.Y;
                minZ = Math.Min(minZ, point.Z);
                maxZ = Math.Max(maxZ, point.Z);
            }

            // The mean XY is the centroid the covariance below is measured around, and later a
            // point on the section plane.
            double meanX = sumX / vertexCount;
            double meanY = sumY / vertexCount;
            // The section's Z range is the mesh's range clamped to the clip's: mesh 0..20 with
            // clip 5..15 gives 5..15; a mesh entirely above the clip leaves maxZ <= minZ and
            // fails.
            minZ = Math.Max(minZ, _clipMinZ);
            maxZ = Math.Min(maxZ, _clipMaxZ);
            if (!RhinoMath.IsValidDouble(minZ) || !RhinoMath.IsValidDouble(maxZ) || maxZ <= minZ)
                return false;

            // Unnormalized covariance sums; the eigenvalue ratio and the angle are unaffected by
            // the missing 1/n factor.
            double xx = 0.0;
            double xy = 0.0;
            double yy = 0.0;
            for (int i = 0; i < vertexCount; i++)
            {
                Point3d point = mesh.Vertices[i];
                point.Transform(surface.DisplayTransform);
                double dx = point.X - meanX;
                double dy = point.Y - meanY;
                xx += dx * dx;
                xy += dx * dy;
                yy += dy * dy;
            }

            // All vertices stacked at one XY point give zero spread and no direction, so the
            // surface cannot be a vertical section.
            double t0 = Math.Abs(xx) + Math.Abs(yy);
            if (t0 <= RhinoMath.ZeroTolerance)
                return false;

            // Eigenvalues of the symmetric 2x2 covariance matrix: mean ± sqrt(((xx-yy)/2)² + xy²).
            // Example: xx = 100, yy = 1, xy = 0 give 100 and 1, a ratio of 0.01, which passes.
            double mean = 0.5 * (xx + yy);
            double diff = Math.Sqrt(Math.Max(0.0, 0.25 * (xx - yy) * (xx - yy) + xy * xy));
            double major = mean + diff;
            double minor = mean - diff;
            if (major <= RhinoMath.ZeroTolerance || minor / major > VerticalSectionFootprintRatioMax)
                return false;

            // Angle of the major eigenvector, i.e. the direction the section runs along in XY.
            double angle = 0.5 * Math.Atan2(2.0 * xy, xx - yy);
            var direction = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0.0);
            if (!direction.Unitize())
                return false;

            // Horizontal unit normal of the section plane; crossing with Z keeps it in the XY
            // plane.
            var normal = Vector3d.CrossProduct(direction, Vector3d.ZAxis);
            if (!normal.Unitize())
                return false;

            var offset = new Vector3d(meanX - _clipCenterX, meanY - _clipCenterY, 0.0);
            // Signed distance of the section plane from the clip axis, measured along the normal.
            double perpendicular = offset * normal;
            double radius = Math.Sqrt(Math.Max(0.0, _clipRadiusSq));
            double absPerpendicular = Math.Abs(perpendicular);
            double epsilon = RhinoMath.ZeroTolerance;
            // A plane farther from the axis than the radius never cuts the cylinder, so no
            // rectangle exists.
            if (absPerpendicular > radius + epsilon)
                return false;

            // Half the chord length by Pythagoras: radius 5 and distance 3 give a half-width of 4.
            double halfWidth = Math.Sqrt(Math.Max(0.0, radius * radius - absPerpendicular * absPerpendicular));
            // The foot of the perpendicular from the clip axis to the plane, i.e. the chord
            // midpoint; Z is supplied when the corners are built.
            var center = new Point3d(
                _clipCenterX + normal.X * perpendicular,
                _clipCenterY + normal.Y * perpendicular,
                0.0);
            var left = center - direction * halfWidth;
            var right = center + direction * halfWidth;

            bottomLeft = new Point3d(left.X, left.Y, minZ);
            bottomRight = new Point3d(right.X, right.Y, minZ);
            topLeft = new Point3d(left.X, left.Y, maxZ);
            topRight = new Point3d(right.X, right.Y, maxZ);
            return bottomLeft.IsValid && bottomRight.IsValid && topLeft.IsValid && topRight.IsValid;
        }

        /// <summary>
        /// Draws each segment of a polyline after trimming it to the clip cylinder; segments wholly
        /// outside are dropped.
        /// </summary>
        private void DrawCylinderClippedOutline(DisplayPipeline pipeline, Polyline outline, Color color)
        {
            if (outline == null || outline.Count < 2) return;

            for (int i = 0; i < outline.Count - 1; i++)
            {
                if (!TryClipLineSegmentToCylinder(outline[i], outline[i + 1], out Point3d from, out Point3d to))
                    continue;

                pipeline.DrawLine(new Line(from, to), color, AnalysisOutlineThickness);
            }
        }

        /// <summary>
        /// Trims a segment to the clip cylinder with parameters t0..t1 in [0,1]: first by the Z
        /// slab, then by the circle in XY. Example: (-10,0,0) to (10,0,0) with radius 5 gives a =
        /// 400, b = -400, c = 75, roots 0.25 and 0.75, so it becomes (-5,0,0) to (5,0,0).
        /// </summary>
        private bool TryClipLineSegmentToCylinder(
            Point3d start,
            Point3d end,
            out Point3d clippedStart,
            out Point3d clippedEnd)
        {
            clippedStart = Point3d.Unset;
            clippedEnd = Point3d.Unset;

            double t0 = 0.0;
            double t1 = 1.0;
            Vector3d delta = end - start;
            if (!ClipLineParameterToRange(start.Z, delta.Z, _clipMinZ, _clipMaxZ, ref t0, ref t1))
                return false;

            double dx = delta.X;
            double dy = delta.Y;
            double ox = start.X - _clipCenterX;
            double oy = start.Y - _clipCenterY;
            double a = dx * dx + dy * dy;
            double c = ox * ox + oy * oy - _clipRadiusSq;
            // A vertical or zero-length segment has no XY motion, so it is kept only if its start
            // lies within the circle.
            if (a <= RhinoMath.ZeroTolerance)
            {
                if (c > RhinoMath.ZeroTolerance)
                    return false;
            }
            else
            {
                double b = 2.0 * (ox * dx + oy * dy);
                double discriminant = b * b - 4.0 * a * c;
                // With no real roots the line never crosses the wall; it is entirely outside when
                // the start is outside (c > 0).
                if (discriminant < 0.0)
                {
                    if (c > 0.0)
                        return false;
                }
                else
                {
                    double root = Math.Sqrt(Math.Max(0.0, discriminant));
                    double inv = 1.0 / (2.0 * a);
                    double rMin = (-b - root) * inv;
                    double rMax = (-b + root) * inv;
                    if (rMin > rMax)
                        (rMin, rMax) = (rMax, rMin);

                    t0 = Math.Max(t0, rMin);
                    t1 = Math.Min(t1, rMax);
                    if (t0 > t1)
                        return false;
                }
            }

            // Results whose ends coincide are rejected, so a segment that only touches the clip
            // boundary draws nothing.
            clippedStart = start + delta * t0;
            clippedEnd = start + delta * t1;
            return clippedStart.IsValid && clippedEnd.IsValid &&
                   clippedStart.DistanceToSquared(clippedEnd) > RhinoMath.ZeroTolerance;
        }

        /// <summary>
        /// Intersects the running interval [t0, t1] with the parameter range where start +
        /// t*direction lies in [min, max]. Example: start 0, direction 10, range 2..5 narrows it to
        /// 0.2..0.5.
        /// </summary>
        private static bool ClipLineParameterToRange(
            double start,
            double direction,
            double min,
            double max,
            ref double t0,
            ref double t1)
        {
            // A segment with no Z change is either fully inside or fully outside the range, so
            // start alone decides.
            if (Math.Abs(direction) <= RhinoMath.ZeroTolerance)
                return start >= min && start <= max;

            double a = (min - start) / direction;
            double b = (max - start) / direction;
            if (a > b)
                (a, b) = (b, a);

            t0 = Math.Max(t0, a);
            t1 = Math.Min(t1, b);
            return t0 <= t1;
        }

        // Draws one surface's mesh buffers, textured with the simulation result.
        private void DrawMeshInternal(
            WindMeshBuffers meshBuffers,
            Transform displayTransform,
            bool clipToCylinder)
        {
            // Drawing needs the shared result texture and this surface's built buffers; missing
            // any of them skips the surface quietly, e.g. before its first mesh upload succeeds.
            if (meshBuffers.VboVertices == 0 ||
                _textureBuffers.TextureId == 0 ||
                meshBuffers.VaoId == 0 ||
                meshBuffers.DrawIbo == 0 ||
                meshBuffers.DrawIndexCount == 0) return;

            InitializeMeshShader();
            if (_meshProgram == 0) return;

            GLWrapper.glEnable(GLWrapper.GL_BLEND);
            GLWrapper.glBlendFunc(GLWrapper.GL_SRC_ALPHA, GLWrapper.GL_ONE_MINUS_SRC_ALPHA);
            // White modulate so the textured color isn't tinted by leftover state.
            GLWrapper.glColor4f(1f, 1f, 1f, 1f);
            // The fixed-function texture flag is enabled alongside the shader and disabled again
            // below, so later Rhino drawing starts with it off.
            GLWrapper.glEnable(GLWrapper.GL_TEXTURE_2D);

            GLWrapper.glUseProgram(_meshProgram);
            GLWrapper.glActiveTexture(GLWrapper.GL_TEXTURE0);
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, _textureBuffers.TextureId);
            GLWrapper.glUniform1i(_meshTexLoc, 0);
            ApplyWorldTransformUniform(_meshWorldLoc, displayTransform);
            ApplyCylinderClipUniforms(in _meshClipLoc, enabled: clipToCylinder);

            GLWrapper.glBindVertexArray(meshBuffers.VaoId);
            GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, meshBuffers.DrawIbo);
            GLWrapper.glDrawElements(GLWrapper.GL_TRIANGLES, meshBuffers.DrawIndexCount, GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);

            // Bindings and flags are reset after each surface, so the overlays and the next
            // surface start from a known state.
            GLWrapper.glBindVertexArray(0);
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);
            GLWrapper.glUseProgram(0);
            GLWrapper.glDisable(GLWrapper.GL_TEXTURE_2D);
            GLWrapper.glDisable(GLWrapper.GL_BLEND);
        }
        #endregion
    }
}
