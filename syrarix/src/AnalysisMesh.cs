/*
 * Builds and maintains an analysis mesh whose surface is UV-packed into a regular sample grid,
 * with ARGB32 result bitmaps sized from that grid. CreateCoreMesh derives the core mesh and the UV
 * display meshes from a scene-space copy of the world mesh. PackUVs or RebuildSceneMesh then clear
 * everything sized by the old grid and call CreateGrid to validate dimensions, rasterize sample
 * points and size the front and (for open meshes) back double buffers. Device bitmaps written
 * elsewhere are tracked by version counters, so host copies are downloaded only when stale. Most
 * geometry and grid changes, and the front host download, run under DeviceBufferSync.
 */
using syrarix.Core;
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.Utils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace syrarix
{
    // This class represents an analysis mesh derived from a BaseMesh.
    // It handles UV mapping and maps textures into the render engine for single solar snapshot simulations.
    internal class AnalysisMesh : BaseMesh
    {
        /// <summary>
        /// Used both as the merge radius in PackUVsCore and as the packing padding in
        /// CreateCoreMesh: with spacing 0.5 both become 1.25 UV units.
        /// </summary>
        internal const float GridPaddingMultiplier = 2.5f;       // Expand a little more, for better texture filtering

        /// <summary>
        /// Checked per edge in TryValidateBitmapGridSize; the pixel limit below usually binds
        /// first, e.g. 16384 x 4000 is 65,536,000 pixels and is rejected even though each edge
        /// passes.
        /// </summary>
        internal const int MaxBitmapDimension = 16384;           // One edge can still contain at most 2^31-1 rows after multiplying by the other edge
        /// <summary>
        /// At four bytes per pixel, any grid within this limit needs at most 256,000,000 bytes,
        /// which is exactly MaxBitmapByteCount.
        /// </summary>
        internal const long MaxBitmapPixelCount = 64_000_000L;   // Bound pixel-indexed buffers and kernel launches even when row bytes still fit
        /// <summary>
        /// Also keeps the (int) cast of the byte count in CreateGrid in range, since 256,000,000 is
        /// below int.MaxValue.
        /// </summary>
        internal const long MaxBitmapByteCount = 256_000_000L;   // Bound linear managed buffers used by HireUVData and its consumers

        /// <summary>
        /// Angle threshold handed to ToCoreMesh for closed meshes and for open meshes with too much
        /// relief.
        /// </summary>
        private const float DefaultUvAngleThresholdDeg = 30f;
        /// <summary>
        /// Selected by GetUvAngleThreshold when IsLowReliefOpenMesh returns true.
        /// </summary>
        private const float LowReliefOpenMeshUvAngleThresholdDeg = 120f;
        /// <summary>
        /// Relief counts as low when the Z span is at most this fraction of the smaller XY span: a
        /// 40 x 20 footprint with Z span 4 passes (4 &lt;= 5), with Z span 6 it does not.
        /// </summary>
        private const double LowReliefOpenMeshMaxReliefRatio = 0.25;


        /// <summary>
        /// Set by the constructor and by PackUVsCore; the constructor rejects values at or below
        /// zero.
        /// </summary>
        private float _gridSpacing;                       // Grid spacing
        /// <summary>
        /// Filled by RasterizeGridPoints in CreateGrid and copied into BitmapWidth and BitmapHeight
        /// once the buffers exist.
        /// </summary>
        private int _gridWidth;                           // Grid width
        private int _gridHeight;                          // Grid height
        /// <summary>
        /// Cached upload of the core mesh's valid points, rebuilt only when _displayPointsDirty is
        /// set.
        /// </summary>
        private AnalysisPointBuffers _displayPointBuffers;
        /// <summary>
        /// Set by InvalidateDisplayPoints after any change to geometry, grid or sample filters;
        /// cleared by GetDisplayPointBuffersCore.
        /// </summary>
        private bool _displayPointsDirty;

        // Display meshes created from the same pre-UV3D vertex layout as core data
        private Mesh _displayMesh;                        // Mesh with UVs
        /// <summary>
        /// Duplicate of _displayMesh carried into world space by GetSceneToWorldTransform in
        /// CreateCoreMesh, and later moved by Xform.
        /// </summary>
        private Mesh _rhinoMesh;                          // Mesh with UVs in world space
        /// <summary>
        /// Z is forced to zero; UpdateUVXForm, EvaluateUVTextureColorAt and
        /// TryGetLatentMapIndexAtUV all map raw UVs into the bitmap through this box.
        /// </summary>
        private Rhino.Geometry.BoundingBox _bitmapUVBBox;   // Surface BBox converted to UV BBox

        // Bitmap layers
        private float[] _pixelAreaMap;                   // Pixel area in square document units
        /// <summary>
        /// When true, the PixelAreaMap getter rebuilds the map on the next read.
        /// </summary>
        private bool _pixelAreaMapDirty;

        // ARGB32 double buffering
        private byte[] _bufferA;                          // Buffer A
        /// <summary>
        /// Marked volatile so a swap made on one thread is seen by reads of BitmapPixels on
        /// another.
        /// </summary>
        private byte[] _bufferB;                          // Buffer B
        private volatile byte[] _currentBuffer;           // Current pointer

        // Back-face analysis
        private byte[] _backBufferA;                      // Back-face color buffer A
        /// <summary>
        /// Both back buffers stay null for closed meshes, which makes SupportsTwoSidedResults
        /// false.
        /// </summary>
        private byte[] _backBufferB;                      // Back-face color buffer B
        /// <summary>
        /// Null for closed meshes; otherwise starts at _backBufferA after each CreateGrid.
        /// </summary>
        private volatile byte[] _currentBackBuffer;       // Current back-face color pointer
        /// <summary>
        /// Set by PackUVsCore and by deferred rebuilds, cleared only by the two commit methods;
        /// while set, UpdateUVXForm keeps the old texture and HasDeferredDisplayTexture can report
        /// true.
        /// </summary>
        private bool _meshGeometryPending;
        /// <summary>
        /// One-shot request read by ShouldDeferGeometryDisplayUpdate and cleared only when
        /// RebuildSceneMeshCore completes.
        /// </summary>
        private bool _deferNextGeometryDisplayUpdate;
        /// <summary>
        /// Decides at commit time between a shallow mesh update (UVs changed) and a coordinated
        /// update.
        /// </summary>
        private bool _uvDisplayUpdatePending;
        /// <summary>
        /// Incremented on every vertex transform and every new display mesh, so consumers can
        /// detect geometry changes by comparing versions.
        /// </summary>
        private int _displayGeometryVersion;

        // Latest-wins display upload: device bitmap written by solver; host bitmap updated lazily for CPU consumers
        private int _deviceBitmapVersion;
        /// <summary>
        /// Last device version copied into BitmapPixels, or adopted without copying by
        /// MarkHostBitmapAuthoritative.
        /// </summary>
        private int _hostBitmapSyncedDeviceVersion;

        // Optional device buffer for back-face composite result (alpha merged with front)
        private long _backDeviceBitmapCapacity;
        private long _backDeviceLatentCapacity;
        private int _backDeviceBitmapVersion;
        private int _hostBackBitmapSyncedDeviceVersion;
        /// <summary>
        /// Byte capacity of DeviceStatsAreasPtr, grown the same way as the back-face device
        /// buffers.
        /// </summary>
        private long _statsAreasCapacity;

        /// <summary>
        /// Four bytes per pixel, laid out B, G, R, A as read by EvaluateUVTextureColorAt.
        /// </summary>
        public byte[] BitmapPixels => _currentBuffer;       // Get currently active buffer (ARGB32)
        public byte[] BackBitmapPixels => _currentBackBuffer;  // Get currently active back-face buffer (ARGB32)
        /// <summary>
        /// Zero between ClearResolutionDependentData and the end of CreateGrid; most readers treat
        /// zero as no bitmap.
        /// </summary>
        public int BitmapWidth { get; set; }                 // Bitmap buffer width (for ARGB32 buffer)
        public int BitmapHeight { get; set; }                // Bitmap buffer height (for ARGB32 buffer)

        /// <summary>
        /// Non-blocking: if another thread holds DeviceBufferSync, returns null at once instead of
        /// waiting, so callers must treat null as no points this time.
        /// </summary>
        internal AnalysisPointBuffers GetDisplayPointBuffers()
        {
            if (!Monitor.TryEnter(DeviceBufferSync))
                return null;

            try
            {
                return GetDisplayPointBuffersCore();
            }
            finally
            {
                Monitor.Exit(DeviceBufferSync);
            }
        }

        /// <summary>
        /// Returns the cached buffers while clean; otherwise re-uploads the valid points from the
        /// core mesh.
        /// </summary>
        private AnalysisPointBuffers GetDisplayPointBuffersCore()
        {
            if (!_displayPointsDirty)
                return _displayPointBuffers;

            var mesh = CoreMesh;
            // No core mesh clears the dirty flag too, so later calls return null without retrying
            // until something invalidates again.
            if (mesh == null)
            {
                ReleaseDisplayPointBuffers();
                _displayPointsDirty = false;
                return null;
            }

            try
            {
                int count = mesh.ValidPointCount;
                // The native pointer is requested only for a positive count; a zero pointer is
                // handled as an empty set.
                nint ptr = count > 0 ? mesh.GetValidPointsPointer() : IntPtr.Zero;
                if (count <= 0 || ptr == IntPtr.Zero)
                {
                    ReleaseDisplayPointBuffers();
                    _displayPointsDirty = false;
                    return null;
                }

                // The same buffer object is reused across uploads and only created after a
                // release.
                _displayPointBuffers ??= new AnalysisPointBuffers();
                _displayPointBuffers.Upload(ptr, count);
                _displayPointsDirty = false;
                return _displayPointBuffers;
            }
            catch (ObjectDisposedException)
            {
                return null;
            }
        }

        /// <summary>
        /// Frees the GPU-side mesh buffers and drops the object; the next dirty read creates a
        /// fresh one.
        /// </summary>
        internal void ReleaseDisplayPointBuffers()
        {
            _displayPointBuffers?.CleanupMeshBuffers();
            _displayPointBuffers = null;
        }

        // Mesh with UVs for visualization
        public Mesh DisplayMesh => _displayMesh;

        internal int DisplayGeometryVersion => _displayGeometryVersion;

        // Mesh in world space with UVs (same layout as DisplayMesh)
        public Mesh RhinoMesh => _rhinoMesh;

        // Grid spacing
        public float GridSpacing => _gridSpacing;

        // Buffers for visualization - OpenGL
        // Populated by background worker
        public MeshBuffers MeshBuffers { get; set; }

        // Direct device buffer pointers for CUDA/OptiX zero-copy rendering
        public nint DeviceBitmapPtr { get; set; }
        public nint DeviceSamplePointsPtr { get; set; }
        public nint DeviceValidIndicesPtr { get; set; }
        public nint DeviceLatentPtr { get; set; }
        /// <summary>
        /// Lock shared by vertex updates, UV packing, scene rebuilds, sample filters, the front
        /// host download and GetDisplayPointBuffers.
        /// </summary>
        internal readonly object DeviceBufferSync = new();
        internal bool UsesDeviceBitmapDisplay { get; private set; }
        internal int DeviceBitmapVersion => Volatile.Read(ref _deviceBitmapVersion);
        internal bool PendingDeviceBitmapDisplay { get; private set; }
        internal bool HasPendingGeometryDisplayUpdate => _meshGeometryPending;

        /// <summary>
        /// Only flags a pending device result; versions and display source stay unchanged until
        /// CommitDeviceBitmapDisplay.
        /// </summary>
        internal void MarkDeviceBitmapDisplayPending()
        {
            PendingDeviceBitmapDisplay = true;
        }

        /// <summary>
        /// Bumping the version marks the host copy stale: with the host synced at 3, a commit makes
        /// the version 4 and the next EnsureHostBitmapCurrent downloads.
        /// </summary>
        internal void CommitDeviceBitmapDisplay()
        {
            PendingDeviceBitmapDisplay = false;
            UsesDeviceBitmapDisplay = true;
            Interlocked.Increment(ref _deviceBitmapVersion);
        }

        /// <summary>
        /// Clears flags but leaves the versions untouched, so display falls back to the host
        /// buffers without any download.
        /// </summary>
        internal void ResetDeviceBitmapDisplay()
        {
            PendingDeviceBitmapDisplay = false;
            UsesDeviceBitmapDisplay = false;
            PendingBackDeviceBitmapDisplay = false;
            UsesBackDeviceBitmapDisplay = false;
        }

        // Host bitmap is authoritative (per-point paint, UV pack, active CPU result, etc.)
        internal void MarkHostBitmapAuthoritative()
        {
            // Copying the current versions into the synced fields stops a later EnsureHost call
            // from overwriting host pixels with an older device image until another commit bumps
            // the version.
            UsesDeviceBitmapDisplay = false;
            PendingDeviceBitmapDisplay = false;
            _hostBitmapSyncedDeviceVersion = DeviceBitmapVersion;
            UsesBackDeviceBitmapDisplay = false;
            PendingBackDeviceBitmapDisplay = false;
            _hostBackBitmapSyncedDeviceVersion = BackDeviceBitmapVersion;
        }

        // Optional device ARGB32 buffer for back-face composite (display-only; host buffer is CPU/PNG authority)
        internal nint BackDeviceBitmapPtr { get; private set; }
        internal nint BackDeviceLatentPtr { get; private set; }
        internal bool UsesBackDeviceBitmapDisplay { get; private set; }
        internal bool PendingBackDeviceBitmapDisplay { get; private set; }
        internal int BackDeviceBitmapVersion => Volatile.Read(ref _backDeviceBitmapVersion);

        internal bool EnsureBackDeviceDisplayBuffers()
        {
            // Two bytes per latent sample against four per ARGB pixel: a 1000 x 500 grid needs
            // 2,000,000 and 1,000,000 bytes.
            long bitmapBytes = (long)BitmapWidth * BitmapHeight * sizeof(uint);
            long latentBytes = (long)BitmapWidth * BitmapHeight * sizeof(ushort);
            // Zero when either dimension has been cleared, so no device memory is requested.
            if (bitmapBytes <= 0)
                return false;

            // The old buffer is released before allocating, so contents are not preserved across
            // growth.
            if (BackDeviceBitmapPtr == IntPtr.Zero || _backDeviceBitmapCapacity < bitmapBytes)
            {
                OptixManager.ReleaseDeviceBuffer(BackDeviceBitmapPtr);
                BackDeviceBitmapPtr = OptixManager.AllocDeviceBuffer(bitmapBytes);
                _backDeviceBitmapCapacity = BackDeviceBitmapPtr != IntPtr.Zero ? bitmapBytes : 0;
            }

            if (BackDeviceLatentPtr == IntPtr.Zero || _backDeviceLatentCapacity < latentBytes)
            {
                OptixManager.ReleaseDeviceBuffer(BackDeviceLatentPtr);
                BackDeviceLatentPtr = OptixManager.AllocDeviceBuffer(latentBytes);
                _backDeviceLatentCapacity = BackDeviceLatentPtr != IntPtr.Zero ? latentBytes : 0;
            }

            // True only when both buffers exist; one may still have been allocated when the other
            // failed.
            return BackDeviceBitmapPtr != IntPtr.Zero && BackDeviceLatentPtr != IntPtr.Zero;
        }

        internal void ReleaseBackDeviceDisplayBuffers()
        {
            PendingBackDeviceBitmapDisplay = false;
            UsesBackDeviceBitmapDisplay = false;
            // Pointers and capacities are cleared before release, so the properties never refer to
            // freed memory once this returns.
            nint bitmap = BackDeviceBitmapPtr;
            nint latent = BackDeviceLatentPtr;
            BackDeviceBitmapPtr = IntPtr.Zero;
            BackDeviceLatentPtr = IntPtr.Zero;
            _backDeviceBitmapCapacity = 0;
            _backDeviceLatentCapacity = 0;
            OptixManager.ReleaseDeviceBuffer(bitmap);
            OptixManager.ReleaseDeviceBuffer(latent);
        }

        // Device-resident [sampleCount] area array for area-weighted matte ratios (best-effort upload)
        internal nint DeviceStatsAreasPtr { get; private set; }
        /// <summary>
        /// -1 means no area array has been uploaded or the last one was invalidated.
        /// </summary>
        internal int StatsAreasSampleCount { get; private set; } = -1;

        internal void InvalidateStatsAreas() => StatsAreasSampleCount = -1;

        /// <summary>
        /// Grows the device array only when it is missing or too small, and copies all areas each
        /// call; the sample count is published only after a successful copy.
        /// </summary>
        internal bool TryUploadStatsAreas(float[] sampleAreas)
        {
            if (sampleAreas == null || sampleAreas.Length == 0)
                return false;

            long needed = (long)sampleAreas.Length * sizeof(float);
            if (DeviceStatsAreasPtr == IntPtr.Zero || _statsAreasCapacity < needed)
            {
                OptixManager.ReleaseDeviceBuffer(DeviceStatsAreasPtr);
                DeviceStatsAreasPtr = OptixManager.AllocDeviceBuffer(needed);
                _statsAreasCapacity = DeviceStatsAreasPtr != IntPtr.Zero ? needed : 0;
                if (DeviceStatsAreasPtr == IntPtr.Zero)
                    return false;
            }

            // Pinning keeps the garbage collector from moving the array during the native copy.
            GCHandle pinned = GCHandle.Alloc(sampleAreas, GCHandleType.Pinned);
            try
            {
                if (!OptixManager.TryCopyHostBufferToDevice(pinned.AddrOfPinnedObject(), DeviceStatsAreasPtr, needed))
                    return false;
            }
            finally
            {
                pinned.Free();
            }

            StatsAreasSampleCount = sampleAreas.Length;
            return true;
        }

        /// <summary>
        /// Resets the count before releasing so readers see no valid areas once the pointer is
        /// gone.
        /// </summary>
        internal void ReleaseStatsAreas()
        {
            StatsAreasSampleCount = -1;
            nint ptr = DeviceStatsAreasPtr;
            DeviceStatsAreasPtr = IntPtr.Zero;
            _statsAreasCapacity = 0;
            OptixManager.ReleaseDeviceBuffer(ptr);
        }

        internal void MarkBackDeviceBitmapDisplayPending()
        {
            PendingBackDeviceBitmapDisplay = true;
        }

        /// <summary>
        /// Same versioning as the front buffer: the increment makes EnsureHostBackBitmapCurrent
        /// download on its next call.
        /// </summary>
        internal void CommitBackDeviceBitmapDisplay()
        {
            PendingBackDeviceBitmapDisplay = false;
            UsesBackDeviceBitmapDisplay = true;
            Interlocked.Increment(ref _backDeviceBitmapVersion);
        }

        /// <summary>
        /// Downloads the back-face device bitmap into the active back host buffer only when the
        /// device is the display source and the versions differ.
        /// </summary>
        public void EnsureHostBackBitmapCurrent()
        {
            if (!UsesBackDeviceBitmapDisplay)
                return;

            int deviceVersion = BackDeviceBitmapVersion;
            if (_hostBackBitmapSyncedDeviceVersion == deviceVersion)
                return;

            byte[] hostBitmap = BackBitmapPixels;
            // Missing buffers or empty dimensions return without marking the version synced, so a
            // later call can still download.
            if (hostBitmap == null || BackDeviceBitmapPtr == IntPtr.Zero || BitmapWidth <= 0 || BitmapHeight <= 0)
                return;

            long bitmapBytes = (long)BitmapWidth * BitmapHeight * sizeof(uint);
            if (hostBitmap.Length < bitmapBytes)
                return;

            GCHandle pinned = GCHandle.Alloc(hostBitmap, GCHandleType.Pinned);
            try
            {
                // The version is recorded only on a successful copy, so a failed copy is retried
                // on the next call.
                if (OptixManager.TryCopyDeviceBufferToHost(BackDeviceBitmapPtr, pinned.AddrOfPinnedObject(), bitmapBytes))
                    _hostBackBitmapSyncedDeviceVersion = deviceVersion;
            }
            finally
            {
                pinned.Free();
            }
        }

        /// <summary>
        /// The first two checks run outside the lock as a cheap exit; the copy itself runs inside
        /// it.
        /// </summary>
        public void EnsureHostBitmapCurrent()
        {
            if (!UsesDeviceBitmapDisplay)
                return;

            int deviceVersion = DeviceBitmapVersion;
            if (_hostBitmapSyncedDeviceVersion == deviceVersion)
                return;

            // Download runs under lock so a concurrent device solve cannot overwrite BitmapPixels mid-copy
            lock (DeviceBufferSync)
            {
                byte[] hostBitmap = BitmapPixels;
                if (hostBitmap == null || DeviceBitmapPtr == IntPtr.Zero || BitmapWidth <= 0 || BitmapHeight <= 0)
                    return;

                long bitmapBytes = (long)BitmapWidth * BitmapHeight * sizeof(uint);
                // A host buffer shorter than width times height times four is left alone rather
                // than partly filled.
                if (hostBitmap.Length < bitmapBytes)
                    return;

                GCHandle pinned = GCHandle.Alloc(hostBitmap, GCHandleType.Pinned);
                try
                {
                    if (OptixManager.TryCopyDeviceBufferToHost(DeviceBitmapPtr, pinned.AddrOfPinnedObject(), bitmapBytes))
                        _hostBitmapSyncedDeviceVersion = deviceVersion;
                }
                finally
                {
                    pinned.Free();
                }
            }
        }

        // Latent heat values for each position
        public float[] LatentMap { get; set; }
        public float[] BackLatentMap { get; set; }
        /// <summary>
        /// Set by CreateCoreMesh from the scene mesh; a null scene mesh counts as closed.
        /// </summary>
        public bool IsClosed { get; private set; }
        /// <summary>
        /// Needs an open mesh and back buffers allocated by CreateGrid; it does not depend on
        /// whether back results were produced.
        /// </summary>
        public bool SupportsTwoSidedResults => !IsClosed && _currentBackBuffer != null;
        public bool BackResultsEnabled { get; set; }
        public bool HasBackResults => SupportsTwoSidedResults && BackResultsEnabled;
        /// <summary>
        /// True when new geometry awaits a commit while the previous VAO, texture and index buffer
        /// can still be drawn.
        /// </summary>
        internal bool HasDeferredDisplayTexture
        {
            get
            {
                var buffers = MeshBuffers;
                return _meshGeometryPending &&
                    buffers != null &&
                    buffers.VaoId != 0 &&
                    buffers.TextureId != 0 &&
                    buffers.DrawIbo != 0 &&
                    buffers.DrawIndexCount > 0;
            }
        }
        public float[] SelectedShadowMap { get; set; }                // Shadow map for selected time
        public float[] BackSelectedShadowMap { get; set; }            // Shadow map for selected time on the back face
        public float[] MorningShadowMap { get; set; }                 // Shadow map for 12 AM
        public float[] AfternoonShadowMap { get; set; }               // Shadow map for 12 PM
        public float[] BackMorningShadowMap { get; set; }             // Shadow map for 12 AM on the back face
        public float[] BackAfternoonShadowMap { get; set; }           // Shadow map for 12 PM on the back face
        public uint[] PlantingLitMaskMap { get; set; }                // Packed lit/shadow bits for 7:00-17:00 at 30-min steps
        public uint[] BackPlantingLitMaskMap { get; set; }            // Planting mask for back face
        public int PlantingLitMaskWords { get; set; }                 // Uint32 words per UV sample
        public float[] PlantingSolarHours { get; set; }               // Per-sample precomputed GHI (kWh) scaled by step hours
        public float PlantingStepHours { get; set; }                  // Minutes between planting samples in hours
        /// <summary>
        /// cellWidth times cellHeight from the last CreateGrid, e.g. 0.5 x 0.5 gives 0.25; zero
        /// after ClearResolutionDependentData.
        /// </summary>
        public float PixelArea { get; set; }                          // Square units in document units
        /// <summary>
        /// Reading rebuilds when dirty; assigning through the private setter clears the dirty flag,
        /// so a stored null stays null until InvalidatePixelAreaMap runs.
        /// </summary>
        public float[] PixelAreaMap                                   // Pixel area coverage, including edge and near-edge samples
        {
            get
            {
                if (_pixelAreaMapDirty)
                    UpdatePixelAreaMap();

                return _pixelAreaMap;
            }
            private set
            {
                _pixelAreaMap = value;
                _pixelAreaMapDirty = false;
            }
        }
        public int ValidPointCount { get; set; }                      // Number of valid grid points that contribute
        /// <summary>
        /// NaN covers a null map, a missing UV domain and an index past the map's end.
        /// </summary>
        public float LookupLatentValueAtUV(float[] map, float u, float v)
        {
            if (map == null || !TryGetLatentMapIndexAtUV(u, v, out int idx) || idx >= map.Length)
                return float.NaN;

            return map[idx];
        }

        // Return the exposure value at the specified UV coordinates
        public int LookupExposureAtUV(float u, float v) => LookupExposureAtUV(LatentMap, u, v);

        /// <summary>
        /// -1 stands for no value; other values are truncated toward zero, so 3.7 gives 3.
        /// </summary>
        public int LookupExposureAtUV(float[] map, float u, float v)
        {
            float value = LookupLatentValueAtUV(map, u, v);
            return float.IsNaN(value) ? -1 : (int)value;
        }

        // Return the depth value at the specified UV coordinates
        public float LookupDepthAtUV(float u, float v) => LookupLatentValueAtUV(LatentMap, u, v);

        /// <summary>
        /// Set by UpdateUVXForm to map the bitmap UV box onto 0..1.
        /// </summary>
        public Transform UVXform { get; set; } = Transform.Identity; // UVXform Matrix

        /// <summary>
        /// Chosen per scene mesh in CreateCoreMesh and restored by RebuildSceneMeshCore if the
        /// rebuild fails.
        /// </summary>
        internal float UvAngleThresholdDeg { get; private set; } = DefaultUvAngleThresholdDeg;

        // Create a new mesh instance with the specified object Id and grid spacing.
        public AnalysisMesh(Guid objectId, float spacing) : base(objectId)
        {
            // Zero or negative spacing is rejected because grid sizes and padding are derived from
            // it.
            if (spacing <= 0f)
                throw new ArgumentOutOfRangeException("Spacing has to be greater than zero.");

            // Assign
            _gridSpacing = spacing;
            Xform = Transform.Unset;
            MeshBuffers = new MeshBuffers();
        }

        /// <summary>
        /// Chains to the spacing check first, so invalid spacing throws before the runtime mesh is
        /// attached.
        /// </summary>
        public AnalysisMesh(Guid objectId, float spacing, Mesh runtimeWorldMesh) : this(objectId, spacing)
        {
            SetRuntimeWorldMesh(runtimeWorldMesh);
        }



        // Override transformations to make sure in the 'update vertices' overrided method 
        // we're gonna use "_displayMesh" & "_rhinoMesh" to tranform the geometry rather than "WorldMesh"
        internal void DeferNextGeometryDisplayUpdate()
        {
            // Consumed by the next successful RebuildSceneMeshCore; UpdateVertices does not clear
            // it.
            _deferNextGeometryDisplayUpdate = true;
        }

        /// <summary>
        /// Deferral needs a reason (explicit request or dynamic mesh) and a complete previous
        /// image: VAO, texture and a sized host bitmap.
        /// </summary>
        private bool ShouldDeferGeometryDisplayUpdate()
        {
            return (_deferNextGeometryDisplayUpdate || IsDynamic) &&
                MeshBuffers != null &&
                MeshBuffers.VaoId != 0 &&
                MeshBuffers.TextureId != 0 &&
                BitmapPixels != null &&
                BitmapWidth > 0 &&
                BitmapHeight > 0;
        }

        /// <summary>
        /// Held under DeviceBufferSync so grid and display-point readers never see a
        /// half-transformed mesh.
        /// </summary>
        protected override void UpdateVertices()
        {
            lock (DeviceBufferSync)
            {
                UpdateVerticesCore();
            }
        }

        private void UpdateVerticesCore()
        {
            // Transform world mesh ONCE in-place, then propagate to display meshes
            _worldMesh.Transform(Xform);

            var plane = ToSceneTransform(Xform);
            // Flattened as a 16-element row-major array for the core mesh calls.
            var planeMatrix = plane.ToDoubleArray(true);

            _displayMesh.Transform(plane);
            _rhinoMesh.Transform(Xform);
            _sceneMesh.Transform(plane);

            CoreMesh.Transform(planeMatrix);
            CoreMesh.ApplyMeshTransform(planeMatrix);
            // Positions moved, so the cached display points and the area map, whose weights come
            // from the core mesh, must be rebuilt.
            InvalidateDisplayPoints();
            InvalidatePixelAreaMap();
            _displayGeometryVersion++;

            // Dynamic meshes skip the mesh upload here; static ones request a full rebuild.
            MeshBuffers.MeshUpdate = IsDynamic ? UpdateType.None : UpdateType.Deep;

        }

        // Repack UV:
        // transform mesh from surface UV to bitmap UV
        public void PackUVs(float spacing)
        {
            lock (DeviceBufferSync)
            {
                PackUVsCore(spacing);
            }
        }

        /// <summary>
        /// Order matters: the core repack first, then copying its UVs into both display meshes,
        /// then clearing old results and rebuilding the grid. If CreateGrid throws, the cleared
        /// results and the pending flags set here remain.
        /// </summary>
        private void PackUVsCore(float spacing)
        {
            bool profile = SunlightProfiling.Enabled;
            long started = profile ? Stopwatch.GetTimestamp() : 0;
            SunlightProfiling.Mark("analysis_mesh_pack_uvs_start", $"id={Id};spacing={spacing:R}");

            // Update the grid spacing value
            _gridSpacing = spacing;

            // Setting these before the repack stops any texture upload until a commit method runs.
            _meshGeometryPending = true;
            _uvDisplayUpdatePending = true;
            MeshBuffers.TextureUpdate = UpdateType.None;
            MeshBuffers.CoordinatedUpdate = false;

            // Recreate the 2D grid from the chart of points
            float sampleAreaMergeRadius = _gridSpacing * GridPaddingMultiplier;
            // A non-positive spacing turns the separation limit off by passing zero.
            float analysisMinSeparation = _gridSpacing > 0f ? _gridSpacing : 0f;
            long stepStarted = profile ? Stopwatch.GetTimestamp() : 0;
            CoreMesh.PackUVs(sampleAreaMergeRadius, true, analysisMinSeparation);
            SunlightProfiling.MarkElapsed(
                "analysis_mesh_pack_uvs_core",
                stepStarted,
                $"id={Id}");

            // Update the UV coordinates of the Rhino display mesh
            stepStarted = profile ? Stopwatch.GetTimestamp() : 0;
            _displayMesh.UpdateTextureCoordinates(CoreMesh);
            _rhinoMesh.UpdateTextureCoordinates(CoreMesh);
            SunlightProfiling.MarkElapsed(
                "analysis_mesh_pack_uvs_update_texture_coordinates",
                stepStarted,
                $"id={Id}");

            stepStarted = profile ? Stopwatch.GetTimestamp() : 0;
            ClearResolutionDependentData();
            SunlightProfiling.MarkElapsed(
                "analysis_mesh_pack_uvs_clear",
                stepStarted,
                $"id={Id}");

            stepStarted = profile ? Stopwatch.GetTimestamp() : 0;
            CreateGrid();
            SunlightProfiling.MarkElapsed(
                "analysis_mesh_pack_uvs_create_grid",
                stepStarted,
                $"id={Id};bitmap={BitmapWidth}x{BitmapHeight};valid={ValidPointCount}");
            SunlightProfiling.MarkElapsed(
                "analysis_mesh_pack_uvs_end",
                started,
                $"id={Id};bitmap={BitmapWidth}x{BitmapHeight};valid={ValidPointCount}");
        }

        /// <summary>
        /// Drops everything sized by the old grid but keeps the byte buffers, which CreateGrid
        /// reuses when the size matches.
        /// </summary>
        private void ClearResolutionDependentData()
        {
            InvalidateDisplayPoints();
            BitmapWidth = 0;
            BitmapHeight = 0;
            ValidPointCount = 0;
            PixelArea = 0.0f;
            // Through the setter, so the dirty flag is cleared as well; CreateGrid re-invalidates
            // later.
            PixelAreaMap = null;

            // Clear latent heat
            LatentMap = null;

            // Clear shadow maps
            SelectedShadowMap = null;
            MorningShadowMap = null;
            AfternoonShadowMap = null;
            ClearBackResults();
        }

        /// <summary>
        /// Validates the dimensions before rasterizing so a too-dense grid throws before any
        /// allocation, then publishes the UV box, buffers and dimensions in that order.
        /// </summary>
        private void CreateGrid()
        {
            bool profile = SunlightProfiling.Enabled;
            long started = profile ? Stopwatch.GetTimestamp() : 0;
            syrarix.Core.Geometry.BoundingBox bitmapUVBBox;

            long stepStarted = profile ? Stopwatch.GetTimestamp() : 0;
            if (!Core.Helpers.TryComputeGridDimensions(
                    CoreMesh,
                    _gridSpacing,
                    out long candidateWidth,
                    out long candidateHeight,
                    out _,
                    out _,
                    out _,
                    out string reason))
            {
                // A missing reason falls back to a generic message; candidate sizes travel with
                // the exception.
                throw new AnalysisGridTooDenseException(
                    reason ?? "Requested analysis grid is too dense.",
                    candidateWidth,
                    candidateHeight);
            }
            // The core helper's check is followed by the bitmap limits here, either of which can
            // throw.
            ValidateBitmapGridSize(candidateWidth, candidateHeight);
            SunlightProfiling.MarkElapsed(
                "analysis_mesh_create_grid_dimensions",
                stepStarted,
                $"id={Id};grid={candidateWidth}x{candidateHeight}");

            // Create the grid
            stepStarted = profile ? Stopwatch.GetTimestamp() : 0;
            int sampleCount = Core.Helpers.RasterizeGridPoints(
                CoreMesh,
                _gridSpacing,
                out _gridWidth,
                out _gridHeight,
                out bitmapUVBBox,
                out float cellWidth,
                out float cellHeight);
            SunlightProfiling.MarkElapsed(
                "analysis_mesh_create_grid_points",
                stepStarted,
                $"id={Id};grid={_gridWidth}x{_gridHeight};points={sampleCount}");
            PixelArea = cellWidth * cellHeight;

            // Only X and Y are used as UV; Z is zero at both corners.
            _bitmapUVBBox = new Rhino.Geometry.BoundingBox(
                bitmapUVBBox.Min.X,
                bitmapUVBBox.Min.Y,
                0.0,
                bitmapUVBBox.Max.X,
                bitmapUVBBox.Max.Y,
                0.0);

            // Compute buffer sizes with long arithmetic so the dimension validation path
            // does not overflow before the explicit bitmap limits are enforced.
            int bufferSize = (int)GetBitmapByteCount(_gridWidth, _gridHeight);

            // Shared double buffers - allocate ONCE, reuse across PackUVs calls.
            stepStarted = profile ? Stopwatch.GetTimestamp() : 0;
            ReuseOrCreateBuffer(ref _bufferA, bufferSize);
            ReuseOrCreateBuffer(ref _bufferB, bufferSize);
            // The front display always restarts at buffer A after a regrid.
            _currentBuffer = _bufferA;

            // Closed meshes drop both back buffers so two-sided results are unavailable.
            if (IsClosed)
            {
                _backBufferA = null;
                _backBufferB = null;
                _currentBackBuffer = null;
                ClearBackResults();
            }
            else
            {
                ReuseOrCreateBuffer(ref _backBufferA, bufferSize);
                ReuseOrCreateBuffer(ref _backBufferB, bufferSize);
                _currentBackBuffer = _backBufferA;
                ClearBackResults();
            }
            SunlightProfiling.MarkElapsed(
                "analysis_mesh_create_grid_buffers",
                stepStarted,
                $"id={Id};bytes={bufferSize};closed={IsClosed}");

            // Dimensions
            BitmapWidth = _gridWidth;
            BitmapHeight = _gridHeight;
            ValidPointCount = sampleCount;
            InvalidateDisplayPoints();
            long pixelStarted = profile ? Stopwatch.GetTimestamp() : 0;
            // Only marks the map dirty; the actual build happens on the next PixelAreaMap read, so
            // this timing covers just the invalidation.
            InvalidatePixelAreaMap();
            SunlightProfiling.MarkElapsed(
                "analysis_mesh_create_grid_pixel_area_map",
                pixelStarted,
                $"id={Id};bitmap={BitmapWidth}x{BitmapHeight}");
            SunlightProfiling.MarkElapsed(
                "analysis_mesh_create_grid_end",
                started,
                $"id={Id};bitmap={BitmapWidth}x{BitmapHeight};valid={ValidPointCount}");
        }

        // Reuse an existing byte[] if the size matches, otherwise allocate a new one
        // and zero only if reused.
        private static void ReuseOrCreateBuffer(ref byte[] buffer, int size)
        {
            if (buffer == null)
            {
                buffer = new byte[size];
                return;
            }

            if (buffer.Length != size)
            {
                // Size changed: allocate a fresh buffer. Previous reference is dropped.
                buffer = null;
                buffer = new byte[size];
                return;
            }

            // Same size, clear stale data so per-point callbacks don't blend with old coverage
            Array.Clear(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// The core mesh decides which samples pass the angle range and the eligibility mask; its
        /// returned count replaces ValidPointCount.
        /// </summary>
        internal int ApplyValidSampleFilters(float minAngleDeg, float maxAngleDeg, byte[] eligibilityMask)
        {
            lock (DeviceBufferSync)
            {
                return ApplyValidSampleFiltersCore(minAngleDeg, maxAngleDeg, eligibilityMask);
            }
        }

        private int ApplyValidSampleFiltersCore(float minAngleDeg, float maxAngleDeg, byte[] eligibilityMask)
        {
            // Without a core mesh, nothing changes and zero is returned.
            if (CoreMesh == null)
                return 0;

            int count = CoreMesh.ApplyValidSampleFilters(minAngleDeg, maxAngleDeg, eligibilityMask);
            InvalidateDisplayPoints();
            ValidPointCount = count;
            InvalidatePixelAreaMap();
            return count;
        }

        /// <summary>
        /// Restores the unfiltered sample set and refreshes the count and cached data under the
        /// lock.
        /// </summary>
        internal int ResetValidSampleFilters()
        {
            lock (DeviceBufferSync)
            {
                return ResetValidSampleFiltersCore();
            }
        }

        private int ResetValidSampleFiltersCore()
        {
            if (CoreMesh == null)
                return 0;

            int count = CoreMesh.ResetValidSampleFilters();
            InvalidateDisplayPoints();
            ValidPointCount = count;
            InvalidatePixelAreaMap();
            return count;
        }



        // Update the pixel-area coverage map from valid grid points.
        // Edge-pixel coverage points receive the area of their own covered cell; interior
        // grid points fall back to the fixed regular-grid cell area.
        private void UpdatePixelAreaMap()
        {
            bool profile = SunlightProfiling.Enabled;
            long started = profile ? Stopwatch.GetTimestamp() : 0;
            // Storing null through the setter first clears the dirty flag, so each early return
            // leaves a null map that is not rebuilt on every read.
            PixelAreaMap = null;
            if (CoreMesh == null || BitmapWidth <= 0 || BitmapHeight <= 0)
                return;

            // Overflow throws rather than wrapping; within the pixel limit the product fits in an
            // int.
            int pixelCount = checked(BitmapWidth * BitmapHeight);

            long stepStarted = profile ? Stopwatch.GetTimestamp() : 0;
            int[] validIndices = CoreMesh.GetValidIndices();
            SunlightProfiling.MarkElapsed(
                "analysis_mesh_update_pixel_area_get_indices",
                stepStarted,
                $"id={Id};pixelCount={pixelCount};valid={validIndices.Length}");
            if (validIndices.Length == 0)
                return;

            stepStarted = profile ? Stopwatch.GetTimestamp() : 0;
            float[] weights = CoreMesh.GetValidAreaWeights();
            SunlightProfiling.MarkElapsed(
                "analysis_mesh_update_pixel_area_get_weights",
                stepStarted,
                $"id={Id};valid={validIndices.Length};weights={weights.Length}");
            // Exact weights are used only with one weight per valid index; otherwise every sample
            // gets the fallback, e.g. spacing 0.5 and PixelArea 0 gives 0.25.
            bool hasExactWeights = weights.Length == validIndices.Length;
            float fallbackArea = PixelArea > 0f ? PixelArea : _gridSpacing * _gridSpacing;

            // Allocate the new pixel area map
            stepStarted = profile ? Stopwatch.GetTimestamp() : 0;
            float[] newAreaMap = new float[pixelCount];
            SunlightProfiling.MarkElapsed(
                "analysis_mesh_update_pixel_area_allocate",
                stepStarted,
                $"id={Id};pixelCount={pixelCount};bytes={(long)pixelCount * sizeof(float)}");

            int assigned = 0;
            stepStarted = profile ? Stopwatch.GetTimestamp() : 0;
            for (int i = 0; i < validIndices.Length; i++)
            {
                int idx = validIndices[i];
                // The unsigned compare rejects negative and too-large indices in one test.
                if ((uint)idx >= (uint)pixelCount)
                    continue;

                float area = hasExactWeights ? weights[i] : fallbackArea;
                if (float.IsNaN(area) || float.IsInfinity(area) || area <= 0f)
                    continue;

                // Duplicate indices add up, while assigned counts distinct pixels: entries of 0.2
                // and 0.1 at pixel 10 leave 0.3 and count 1.
                if (newAreaMap[idx] <= 0f)
                    assigned++;
                newAreaMap[idx] += area;
            }
            SunlightProfiling.MarkElapsed(
                "analysis_mesh_update_pixel_area_fill",
                stepStarted,
                $"id={Id};valid={validIndices.Length};assigned={assigned};useAreaWeights={hasExactWeights}");

            // Drop the pixel area map if no valid pixel area was set
            PixelAreaMap = assigned > 0 || hasExactWeights ? newAreaMap : null;
            SunlightProfiling.MarkElapsed(
                "analysis_mesh_update_pixel_area_end",
                started,
                $"id={Id};valid={validIndices.Length};assigned={assigned};hasMap={PixelAreaMap != null}");
        }

        private void InvalidatePixelAreaMap()
        {
            _pixelAreaMap = null;
            _pixelAreaMapDirty = true;
        }

        private void InvalidateDisplayPoints()
        {
            _displayPointsDirty = true;
        }

        internal static void ValidateBitmapGridSize(long width, long height)
        {
            if (!TryValidateBitmapGridSize(width, height, out string failureReason))
                throw new AnalysisGridTooDenseException(failureReason, width, height);
        }

        /// <summary>
        /// Checks run in order (positive sizes, int range, per-edge limit, pixel count, byte count)
        /// and the first failure sets the message: 20000 x 100 fails the edge limit, 10000 x 7000
        /// fails the pixel limit at 70,000,000.
        /// </summary>
        internal static bool TryValidateBitmapGridSize(long width, long height, out string failureReason)
        {
            failureReason = null;

            if (width <= 0 || height <= 0)
            {
                failureReason = "Requested analysis grid dimensions are invalid.";
                return false;
            }

            if (width > int.MaxValue || height > int.MaxValue)
            {
                failureReason = "Requested analysis grid exceeds the current bitmap index limits.";
                return false;
            }

            if (width > MaxBitmapDimension || height > MaxBitmapDimension)
            {
                failureReason = $"Requested analysis grid exceeds the supported bitmap dimension limit of {MaxBitmapDimension:N0} pixels.";
                return false;
            }

            if (!TryGetPixelCount(width, height, out long pixelCount) || pixelCount > MaxBitmapPixelCount)
            {
                failureReason = $"Requested analysis grid exceeds the supported bitmap pixel limit of {MaxBitmapPixelCount:N0} pixels.";
                return false;
            }

            if (!TryGetBitmapByteCount(width, height, out long byteCount) || byteCount > MaxBitmapByteCount)
            {
                failureReason = "Requested analysis grid exceeds the managed bitmap buffer limit.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checked multiplication turns overflow into false with a count of zero.
        /// </summary>
        internal static bool TryGetPixelCount(long width, long height, out long pixelCount)
        {
            pixelCount = 0;
            try
            {
                pixelCount = checked(width * height);
            }
            catch (OverflowException)
            {
                return false;
            }

            return true;
        }

        internal static bool TryGetBitmapByteCount(long width, long height, out long byteCount)
        {
            byteCount = 0;
            try
            {
                // Both multiplications are checked, so overflow in either returns false.
                byteCount = checked(width * height * sizeof(uint));
            }
            catch (OverflowException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validation throws first; after that the byte count cannot overflow, so the try result is
        /// not needed.
        /// </summary>
        private static long GetBitmapByteCount(long width, long height)
        {
            ValidateBitmapGridSize(width, height);
            TryGetBitmapByteCount(width, height, out long byteCount);
            return byteCount;
        }


        // Return the buffer that ISN'T currently active
        public byte[] GetInactiveBuffer()
        {
            // When _currentBuffer is neither array, buffer A is returned.
            return _currentBuffer == _bufferA ? _bufferB : _bufferA;
        }

        // Flip the buffers
        public void SwapBuffers()
        {
            // Readers of BitmapPixels switch to the other array at once; neither array's contents
            // change.
            _currentBuffer = GetInactiveBuffer();
        }

        // Return the back-face buffer that ISN'T currently active
        public byte[] GetInactiveBackBuffer()
        {
            // Closed meshes have no back buffers, so there is nothing to return.
            if (_currentBackBuffer == null)
                return null;

            return _currentBackBuffer == _backBufferA ? _backBufferB : _backBufferA;
        }

        // Flip the back-face buffers
        public void SwapBackBuffers()
        {
            // A no-op when back buffers are absent.
            var inactive = GetInactiveBackBuffer();
            if (inactive != null)
                _currentBackBuffer = inactive;
        }

        public void ClearBackResults()
        {
            // Disabling back results first means HasBackResults is false while the maps are
            // cleared.
            BackResultsEnabled = false;
            BackLatentMap = null;
            BackSelectedShadowMap = null;
            BackMorningShadowMap = null;
            BackAfternoonShadowMap = null;
        }

        // Caller must own the analysis-mesh device/render lock.
        public void CommitPendingUpdates(bool updateDisplay = true)
        {
            if (!updateDisplay) return;

            MarkHostBitmapAuthoritative();
            if (_meshGeometryPending)
            {
                if (_uvDisplayUpdatePending)
                {
                    MeshBuffers.MeshUpdate = UpdateType.Shallow;
                    MeshBuffers.CoordinatedUpdate = false;
                }
                else
                {
                    MeshBuffers.CoordinatedUpdate = true;
                }
                MeshBuffers.TextureUpdate = UpdateType.Deep;
                _meshGeometryPending = false;
                _uvDisplayUpdatePending = false;
                // Static meshes reset DynamicXform after new geometry is committed.
                if (!IsDynamic)
                    DynamicXform = Transform.Identity;
            }
            else
            {
                MeshBuffers.TextureUpdate = MeshBuffers.CoordinatedUpdate ? UpdateType.Deep : UpdateType.Shallow;
            }
        }

        /// <summary>
        /// Runs the same steps as CommitPendingUpdates with updateDisplay true.
        /// </summary>
        public void CommitCurrentBitmapDisplayUpdate()
        {
            MarkHostBitmapAuthoritative();
            if (_meshGeometryPending)
            {
                if (_uvDisplayUpdatePending)
                {
                    MeshBuffers.MeshUpdate = UpdateType.Shallow;
                    MeshBuffers.CoordinatedUpdate = false;
                }
                else
                {
                    MeshBuffers.CoordinatedUpdate = true;
                }
                MeshBuffers.TextureUpdate = UpdateType.Deep;
                _meshGeometryPending = false;
                _uvDisplayUpdatePending = false;
                if (!IsDynamic)
                    DynamicXform = Transform.Identity;
            }
            else
            {
                MeshBuffers.TextureUpdate = MeshBuffers.CoordinatedUpdate ? UpdateType.Deep : UpdateType.Shallow;
            }
        }


        // Compute the UV transformation matrix
        public void UpdateUVXForm()
        {
            // A box from (2,3) to (6,5) gives width 4 and height 2; UV (4,4) is translated to
            // (2,1), then scaled to (0.5,0.5).
            var uvBBox = _bitmapUVBBox;
            double width = Math.Abs(uvBBox.Max.X - uvBBox.Min.X);
            double height = Math.Abs(uvBBox.Max.Y - uvBBox.Min.Y);
            
            double minX = uvBBox.Min.X;
            double minY = uvBBox.Min.Y;

            // Translate to move UV minimum to origin
            Transform translation = Transform.Translation(-minX, -minY, 0);
            
            // Scale to normalize UV space to 0-1 range
            Transform scale = Transform.Scale(Plane.WorldXY, 1.0 / width, 1.0 / height, 1.0);
            
            // Combine transforms
            UVXform = scale * translation;
            
            // Apply to meshes
            _displayMesh.TransformUVs(UVXform);
            _rhinoMesh.TransformUVs(UVXform);

            // While new geometry is pending the old texture is kept so the previous image can
            // still be drawn.
            if (!_meshGeometryPending)
            {
                MeshBuffers.CleanupTexture();
            }
        }

        // Create simplified temp map path with timestamp until render end
        private string CreateTempMapPathWithTimestamp(Guid objectId)
        {
            // The stamp resolves to hundredths of a second, so two calls within the same hundredth
            // for one object produce the same file name.
            string timestamp = DateTime.Now.ToString("yyMMdd_HHmmssff");

            // The "N" format gives 32 hex digits with no hyphens.
            string hash = objectId.ToString("N");
            string byteFileName = $"CAT_{hash}_{timestamp}.png";

            return Path.Combine(Constants.TempDirectoryPath, byteFileName);
        }

        // Generate a render material that wraps the current float buffer into a texture with its handle
        public RenderMaterial CreateDocumentRenderMaterial(RhinoDoc doc)
        {
            var path = CreateTempMapPathWithTimestamp(Id);

            // Pulls the latest device result into BitmapPixels first so the PNG matches what is
            // displayed.
            EnsureHostBitmapCurrent();
            System.Drawing.Bitmap bmp = null;
            var pinned = GCHandle.Alloc(BitmapPixels, GCHandleType.Pinned);
            try
            {
                IntPtr scan0 = Marshal.UnsafeAddrOfPinnedArrayElement(BitmapPixels, 0);
                // The stride is four bytes per pixel; GDI+ reads the pinned array directly, and
                // Format32bppArgb stores bytes as B, G, R, A in memory, matching the buffer
                // layout.
                bmp = new System.Drawing.Bitmap(BitmapWidth, BitmapHeight, BitmapWidth * sizeof(uint),
                                                System.Drawing.Imaging.PixelFormat.Format32bppArgb, scan0);
                // The bitmap reads the pixels through scan0, so it is saved while they are pinned.
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            finally
            {
                pinned.Free();
            }

            var texture = new Texture();
            texture.TextureType = TextureType.Bitmap;
            texture.FileName = path;
            texture.MagFilter = TextureFilter.Nearest;

            var material = new Material();
            material.SetTexture(texture, TextureType.Bitmap);

            var basicMat = RenderMaterial.CreateBasicMaterial(material, doc);
            var tex = basicMat.GetTextureFromUsage(RenderMaterial.StandardChildSlots.PbrBaseColor);
            // The -1 V repeat mirrors the image vertically, matching bitmap row 0 being the top,
            // the largest V.
            tex.SetRepeat(new Rhino.Geometry.Vector3d(1, -1, 1), RenderContent.ChangeContexts.Program);
            // Turns texture filtering off so sample cells keep hard edges.
            tex.SetParameter("filter", false);

            return basicMat;
        }

        // Temporarily apply the ShadedModelViewport props to the analysis mesh
        // and use its display attribute to render the analysis mesh material temporarily.
        public void OverrideDisplayAttributes(bool enable)
        {
            var doc = RhinoDoc.ActiveDoc;
            var obj = doc?.Objects.FindId(Id);
            if (obj == null) return;

            // Apply custom attributes
            if (enable)
            {
                var attributes = obj.Attributes;
                attributes.SetDisplayModeOverride(Rhino.Display.DisplayModeDescription.GetDisplayMode(Rhino.Display.DisplayModeDescription.RenderedId));

                // The true argument applies the attribute change quietly.
                doc.Objects.ModifyAttributes(Id, attributes, true);
            }
            else
            {
                var attributes = obj.Attributes;
                attributes.RemoveDisplayModeOverride();

                doc.Objects.ModifyAttributes(Id, attributes, true);
            }
        }

        // Usage for rebuilding scene mesh geometry
        // We use this method to handle mesh update after UV edit, etc...
        protected override void RebuildSceneMesh()
        {
            lock (DeviceBufferSync)
            {
                RebuildSceneMeshCore();
            }
        }

        /// <summary>
        /// The rebuild is transactional: all state is snapshotted, the candidate mesh and grid size
        /// are validated, and any exception before the commit restores every field. The display
        /// meshes, IsClosed and UvAngleThresholdDeg are in the snapshot because CreateCoreMesh
        /// overwrites them as side effects.
        /// </summary>
        private void RebuildSceneMeshCore()
        {
            var originalSceneMesh = _sceneMesh;
            var originalCoreMesh = CoreMesh;
            var originalDisplayMesh = _displayMesh;
            var originalRhinoMesh = _rhinoMesh;
            var originalBitmapUVBBox = _bitmapUVBBox;
            int originalGridWidth = _gridWidth;
            int originalGridHeight = _gridHeight;
            int originalBitmapWidth = BitmapWidth;
            int originalBitmapHeight = BitmapHeight;
            int originalValidPointCount = ValidPointCount;
            float originalPixelArea = PixelArea;
            var originalPixelAreaMap = _pixelAreaMap;
            bool originalPixelAreaMapDirty = _pixelAreaMapDirty;
            var originalLatentMap = LatentMap;
            var originalSelectedShadowMap = SelectedShadowMap;
            var originalMorningShadowMap = MorningShadowMap;
            var originalAfternoonShadowMap = AfternoonShadowMap;
            var originalBackLatentMap = BackLatentMap;
            var originalBackSelectedShadowMap = BackSelectedShadowMap;
            var originalBackMorningShadowMap = BackMorningShadowMap;
            var originalBackAfternoonShadowMap = BackAfternoonShadowMap;
            bool originalBackResultsEnabled = BackResultsEnabled;
            var originalBufferA = _bufferA;
            var originalBufferB = _bufferB;
            var originalCurrentBuffer = _currentBuffer;
            var originalBackBufferA = _backBufferA;
            var originalBackBufferB = _backBufferB;
            var originalCurrentBackBuffer = _currentBackBuffer;
            bool originalDisplayPointsDirty = _displayPointsDirty;
            bool originalMeshGeometryPending = _meshGeometryPending;
            bool originalUvDisplayUpdatePending = _uvDisplayUpdatePending;
            bool originalDeferNextGeometryDisplayUpdate = _deferNextGeometryDisplayUpdate;
            int originalDisplayGeometryVersion = _displayGeometryVersion;
            bool originalIsClosed = IsClosed;
            float originalUvAngleThresholdDeg = UvAngleThresholdDeg;
            UpdateType originalMeshUpdate = MeshBuffers.MeshUpdate;
            UpdateType originalTextureUpdate = MeshBuffers.TextureUpdate;
            bool originalCoordinatedUpdate = MeshBuffers.CoordinatedUpdate;

            // Decided from the old state, before anything is replaced.
            bool deferUvDisplayUpdate = ShouldDeferGeometryDisplayUpdate();
            if (deferUvDisplayUpdate)
            {
                // Request replacement buffers without deleting the currently-active display VAO.
                _meshGeometryPending = true;
                // Leaving UV pending false makes the later commit choose the coordinated update
                // path.
                _uvDisplayUpdatePending = false;
                MeshBuffers.MeshUpdate = UpdateType.None;
                MeshBuffers.TextureUpdate = UpdateType.None;
                MeshBuffers.CoordinatedUpdate = false;
            }

            Mesh candidateSceneMesh = null;
            CoreMesh candidateCoreMesh = null;
            bool committed = false;

            try
            {
                if (_worldMesh == null)
                    throw new ArgumentNullException(nameof(_worldMesh));

                // Works on a copy so the world mesh itself is never moved into scene space.
                candidateSceneMesh = _worldMesh.DuplicateMesh();
                candidateSceneMesh.Transform(GetWorldToSceneTransform());
                candidateCoreMesh = CreateCoreMesh(candidateSceneMesh);

                if (candidateCoreMesh == null || _displayMesh == null || _rhinoMesh == null)
                    throw new ArgumentNullException("CoreMesh and display meshes must be valid and not null.");

                // Runs before any field is replaced, so a too-dense grid throws while the old grid
                // and results are intact.
                ValidateCandidateGridSize(candidateCoreMesh);

                _sceneMesh = candidateSceneMesh;
                CoreMesh = candidateCoreMesh;
                ClearResolutionDependentData();

                // Recompute the 2D grid from points of Core Mesh using the latest UVs
                CreateGrid();
                UpdateUVXForm();
                // Deferred rebuilds keep the mesh upload held until a commit; otherwise a full
                // rebuild is requested.
                MeshBuffers.MeshUpdate = deferUvDisplayUpdate ? UpdateType.None : UpdateType.Deep;
                _deferNextGeometryDisplayUpdate = false;

                // The old core mesh is disposed only after the new grid is built, so a failure can
                // still restore it.
                originalCoreMesh?.Dispose();
                committed = true;
                candidateCoreMesh = null;
            }
            catch
            {
                if (!committed)
                {
                    // The candidate core mesh is disposed on failure; the old one is put back.
                    candidateCoreMesh?.Dispose();
                    _sceneMesh = originalSceneMesh;
                    CoreMesh = originalCoreMesh;
                    _displayMesh = originalDisplayMesh;
                    _rhinoMesh = originalRhinoMesh;
                    _bitmapUVBBox = originalBitmapUVBBox;
                    _gridWidth = originalGridWidth;
                    _gridHeight = originalGridHeight;
                    BitmapWidth = originalBitmapWidth;
                    BitmapHeight = originalBitmapHeight;
                    ValidPointCount = originalValidPointCount;
                    PixelArea = originalPixelArea;
                    _pixelAreaMap = originalPixelAreaMap;
                    _pixelAreaMapDirty = originalPixelAreaMapDirty;
                    LatentMap = originalLatentMap;
                    SelectedShadowMap = originalSelectedShadowMap;
                    MorningShadowMap = originalMorningShadowMap;
                    AfternoonShadowMap = originalAfternoonShadowMap;
                    BackLatentMap = originalBackLatentMap;
                    BackSelectedShadowMap = originalBackSelectedShadowMap;
                    BackMorningShadowMap = originalBackMorningShadowMap;
                    BackAfternoonShadowMap = originalBackAfternoonShadowMap;
                    BackResultsEnabled = originalBackResultsEnabled;
                    _bufferA = originalBufferA;
                    _bufferB = originalBufferB;
                    _currentBuffer = originalCurrentBuffer;
                    _backBufferA = originalBackBufferA;
                    _backBufferB = originalBackBufferB;
                    _currentBackBuffer = originalCurrentBackBuffer;
                    _displayPointsDirty = originalDisplayPointsDirty;
                    _meshGeometryPending = originalMeshGeometryPending;
                    _uvDisplayUpdatePending = originalUvDisplayUpdatePending;
                    _deferNextGeometryDisplayUpdate = originalDeferNextGeometryDisplayUpdate;
                    _displayGeometryVersion = originalDisplayGeometryVersion;
                    IsClosed = originalIsClosed;
                    UvAngleThresholdDeg = originalUvAngleThresholdDeg;
                    MeshBuffers.MeshUpdate = originalMeshUpdate;
                    MeshBuffers.TextureUpdate = originalTextureUpdate;
                    MeshBuffers.CoordinatedUpdate = originalCoordinatedUpdate;
                }

                // The original exception is rethrown after restoring.
                throw;
            }
        }

        /// <summary>
        /// Same checks as the start of CreateGrid, but on a candidate core mesh before it replaces
        /// the current one.
        /// </summary>
        private void ValidateCandidateGridSize(CoreMesh candidateCoreMesh)
        {
            if (!Core.Helpers.TryComputeGridDimensions(
                    candidateCoreMesh,
                    _gridSpacing,
                    out long candidateWidth,
                    out long candidateHeight,
                    out _,
                    out _,
                    out _,
                    out string reason))
            {
                throw new AnalysisGridTooDenseException(
                    reason ?? "Requested analysis grid is too dense.",
                    candidateWidth,
                    candidateHeight);
            }

            ValidateBitmapGridSize(candidateWidth, candidateHeight);
        }

        /// <summary>
        /// Besides returning the core mesh, this sets IsClosed, UvAngleThresholdDeg, both display
        /// meshes and the geometry version.
        /// </summary>
        protected override CoreMesh CreateCoreMesh(Mesh sceneMesh)
        {
            IsClosed = sceneMesh?.IsClosed ?? true;

            // PackUVs can use a larger grid-cell-aware padding margin
            float packPadding = _gridSpacing * GridPaddingMultiplier;
            float analysisMinSeparation = _gridSpacing > 0f ? _gridSpacing : 0f;

            UvAngleThresholdDeg = GetUvAngleThreshold(sceneMesh);
            var newCoreMesh = sceneMesh.ToCoreMesh(packPadding, true, UvAngleThresholdDeg, analysisMinSeparation);

            // Create unique mesh with UVs displayed and duplicate in world coordinate system
            _displayMesh = newCoreMesh.ToRhinoMesh(true);
            if (_displayMesh == null)
                throw new InvalidOperationException("Failed to create analysis display mesh from UV-mapped core mesh.");
            _displayGeometryVersion++;
            // Shares the display mesh's vertex layout, so UV updates apply equally to both meshes.
            _rhinoMesh = _displayMesh.DuplicateMesh();
            _rhinoMesh.Transform(GetSceneToWorldTransform());

            return newCoreMesh;
        }

        private static float GetUvAngleThreshold(Mesh sceneMesh)
        {
            return IsLowReliefOpenMesh(sceneMesh)
                ? LowReliefOpenMeshUvAngleThresholdDeg
                : DefaultUvAngleThresholdDeg;
        }

        private static bool IsLowReliefOpenMesh(Mesh sceneMesh)
        {
            // Closed or missing meshes use the default threshold.
            if (sceneMesh == null || sceneMesh.IsClosed)
                return false;

            var bbox = sceneMesh.GetBoundingBox(false);
            if (!bbox.IsValid)
                return false;

            double spanX = Math.Abs(bbox.Max.X - bbox.Min.X);
            double spanY = Math.Abs(bbox.Max.Y - bbox.Min.Y);
            double reliefZ = Math.Abs(bbox.Max.Z - bbox.Min.Z);
            double footprintSpan = Math.Min(spanX, spanY);
            // A zero footprint span is excluded so flat strips are not treated as low relief.
            return footprintSpan > 0.0 && reliefZ <= footprintSpan * LowReliefOpenMeshMaxReliefRatio;
        }

        /// <summary>
        /// Reads the host bitmap as it is, without first pulling in a newer device result. A 100 x
        /// 50 bitmap with u01 0.25 and v01 0.8 gives px 25, py 10 and byte index (10*100+25)*4 =
        /// 4100.
        /// </summary>
        public System.Drawing.Color EvaluateUVTextureColorAt(float u, float v)
        {
            var uvBBox = _bitmapUVBBox;
            double width = Math.Abs(uvBBox.Max.X - uvBBox.Min.X);
            double height = Math.Abs(uvBBox.Max.Y - uvBBox.Min.Y);

            float minX = (float)uvBBox.Min.X;
            float minY = (float)uvBBox.Min.Y;

            if (BitmapPixels == null || BitmapWidth <= 0 || BitmapHeight <= 0)
                return System.Drawing.Color.Empty;

            try
            {
                // Based on the UI panel spot and shadow map
                u -= minX;
                v -= minY;

                double u01 = u / width;
                double v01 = v / height;

                // Cell to pixel interpolation
                int px = (int)(u01 * BitmapWidth);
                // Rows are flipped so V = 1 maps to row 0.
                int py = (int)((1 - v01) * BitmapHeight);

                // Clamping keeps UVs on or beyond the box edge inside the bitmap.
                px = Math.Max(0, Math.Min(px, BitmapWidth - 1));
                py = Math.Max(0, Math.Min(py, BitmapHeight - 1));

                int index = py * BitmapWidth * 4 + px * 4;

                // Format: B, G, R, A
                var b = BitmapPixels[index + 0];
                var g = BitmapPixels[index + 1];
                var r = BitmapPixels[index + 2];

                // Alpha is dropped, so the returned color is opaque.
                return System.Drawing.Color.FromArgb(r, g, b);
            }
            catch
            {
                return System.Drawing.Color.Empty;
            }
        }

        // Check if the given RaycastHit corresponds to a back-face hit
        public bool IsBackFaceHit(uint faceId, Vector3d rayDirection)
        {
            if (_displayMesh == null || faceId >= _displayMesh.Faces.Count)
                return false;

            // Normals are recomputed on every call, so they reflect the latest transform of the
            // display mesh, which lives in scene space.
            _displayMesh.FaceNormals.ComputeFaceNormals();

            var faceNormal = _displayMesh.FaceNormals[(int)faceId];

            double dot = faceNormal.X * rayDirection.X +
                            faceNormal.Y * rayDirection.Y +
                            faceNormal.Z * rayDirection.Z;

            // A positive dot product means the ray travels along the normal, reaching the face
            // from behind; perpendicular rays count as front hits.
            return dot > 0;
        }

        // Convert normalized UV coordinates to the scalar value buffer index of the current latent heat map.
        // Returns false when the map or UV domain is unavailable.
        internal bool TryGetLatentMapIndexAtUV(float u, float v, out int idx)
        {
            idx = -1;

            if (BitmapWidth <= 0 || BitmapHeight <= 0)
                return false;

            var uvBBox = _bitmapUVBBox;
            float width = (float)System.Math.Abs(uvBBox.Max.X - uvBBox.Min.X);
            float height = (float)System.Math.Abs(uvBBox.Max.Y - uvBBox.Min.Y);
            // A degenerate UV box cannot be mapped, so no index is produced.
            if (width <= 0f || height <= 0f)
                return false;

            float u01 = (u - (float)uvBBox.Min.X) / width;
            float v01 = (v - (float)uvBBox.Min.Y) / height;

            // LatentMap[x * BitmapHeight + y] where y = 0 at top (flipped)
            int x = System.Math.Clamp((int)(u01 * BitmapWidth), 0, BitmapWidth - 1);
            int y = System.Math.Clamp((int)((1.0 - v01) * BitmapHeight), 0, BitmapHeight - 1);
            idx = x * BitmapHeight + (BitmapHeight - 1 - y);
            // After clamping, this check is true whenever both dimensions are positive.
            return idx >= 0;
        }
    }
}
