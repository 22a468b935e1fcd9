using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using syrarix.Core;
using syrarix.Data;
using syrarix.SceneGeneration;
using syrarix.Utils;

namespace syrarix;
using Vector3f = syrarix.Core.Geometry.Vector3f;

// THIS IS THE DISPLAY CONDUIT THAT HANDLES THE SUNLIGHT ANALYSIS VISUALIZATION

internal class SunlightConduit : DisplayConduit
{
    /// <summary>
    /// World-to-camera matrix last read from the display after a model transform was pushed, and
    /// loaded as the GL modelview; each draw method overwrites it, so it only holds the state of
    /// the most recent draw.
    /// </summary>
    float[] _modelMatrix;
    /// <summary>
    /// Set in PreDrawObjects when the pipeline has shadows on or renders in Renderer fill mode; in
    /// that case PreDrawObject leaves analysis objects to Rhino and PostDrawObjects blends the
    /// analysis textures over them.
    /// </summary>
    bool _shadowsOn;
    /// <summary>
    /// True only when an enabled manager with meshes has shadow mode on and multiple-colors mode
    /// off; recomputed every frame in PreDrawObjects and read by every later draw callback of that
    /// frame.
    /// </summary>
    bool _shadowModeActive;
    
    /// <summary>
    /// Time of the last ScheduleAnalysis run that got past the throttle; it is updated before the
    /// manager checks, so even a call that finds the manager disabled uses up the interval.
    /// </summary>
    private DateTime _lastProcessTime = DateTime.MinValue;
    /// <summary>
    /// With 33 ms, two frames drawn 20 ms apart give only one scheduling pass, and the next pass
    /// can happen at the earliest 33 ms after the first.
    /// </summary>
    private const int ProcessIntervalMs = 33; // Process at most every 33ms (player 30 fps)
    /// <summary>
    /// Largest allowed difference per matrix entry in TransformsAreClose; a translation that moved
    /// by 1e-7 counts as unchanged, and one that moved by 1e-5 counts as changed.
    /// </summary>
    private const double DynamicTransformTolerance = 1e-6;
    /// <summary>
    /// Used with Interlocked.Exchange as a re-entry guard: 1 while ScheduleAnalysis owns the
    /// _schedule scratch collections, 0 otherwise.
    /// </summary>
    private int _dynamicAnalysisRunning;
    /// <summary>
    /// Reset in PreDrawObjects and set by any object with a dynamic transform during the frame;
    /// PostDrawObjects turns the mouse callback off while it is set.
    /// </summary>
    private bool _isDynamicallyDragging;
    /// <summary>
    /// Manager chosen for the current frame, or null when the conduit has nothing to do; every
    /// per-object and post-draw callback reads this field instead of the global collection.
    /// </summary>
    private SunlightManager _activeSunlightManager;
    /// <summary>
    /// These vegetation and result flags are sampled once per frame in PreDrawObjects, so the
    /// per-object calls do not query the static state again for each object.
    /// </summary>
    private bool _hasTreeDynamicTransforms;
    private bool _hasTreeDynamicPreviews;
    private bool _hasTreeRuntimeGeometryPreviews;
    private bool _hasSunlightDisplayResults;
    /// <summary>
    /// Gate for PreDrawObject: when false, per-object work is skipped entirely for the frame.
    /// </summary>
    private bool _hasPreDrawObjectWork;
    
    // Dynamic transformation tracking
    private HashSet<Guid> _pendingDynamicIds = new HashSet<Guid>();
    /// <summary>
    /// Last transform that ScheduleAnalysis successfully handed to the manager for each id; an
    /// unchanged drag transform is compared against it and is not sent again.
    /// </summary>
    private Dictionary<Guid, Transform> _lastProcessedTransforms = new Dictionary<Guid, Transform>();
    /// <summary>
    /// Most recent drag transform recorded by PreDrawObject and waiting for ScheduleAnalysis, which
    /// moves the entries into its snapshot and clears them.
    /// </summary>
    private Dictionary<Guid, Transform> _currentDynamicTransforms = new Dictionary<Guid, Transform>();
    /// <summary>
    /// Transform used for drawing a dragged object; unlike the scheduling maps it is not cleared by
    /// ScheduleAnalysis, so drawing can keep using it while the manager catches up.
    /// </summary>
    private Dictionary<Guid, Transform> _lastDynamicDisplayTransforms = new Dictionary<Guid, Transform>();
    /// <summary>
    /// Vegetation preview version last applied through TryRefreshAndReplaceInBVHNow; a version
    /// equal to this one is skipped on the next pass.
    /// </summary>
    private Dictionary<Guid, int> _lastProcessedTreePreviewVersions = new Dictionary<Guid, int>();
    /// <summary>
    /// Preview version seen during the latest frame and not yet handled by ScheduleAnalysis.
    /// </summary>
    private Dictionary<Guid, int> _currentTreePreviewVersions = new Dictionary<Guid, int>();
    /// <summary>
    /// The _schedule collections are scratch buffers that ScheduleAnalysis reuses on every pass
    /// instead of allocating new ones; their contents only mean something while
    /// _dynamicAnalysisRunning is 1.
    /// </summary>
    private readonly HashSet<Guid> _schedulePendingIds = new HashSet<Guid>();
    private readonly Dictionary<Guid, Transform> _scheduleCurrentTransforms = new Dictionary<Guid, Transform>();
    private readonly Dictionary<Guid, Transform> _scheduleLastProcessedTransforms = new Dictionary<Guid, Transform>();
    private readonly Dictionary<Guid, int> _scheduleCurrentTreePreviewVersions = new Dictionary<Guid, int>();
    private readonly Dictionary<Guid, int> _scheduleLastProcessedTreePreviewVersions = new Dictionary<Guid, int>();
    private readonly HashSet<Guid> _scheduleStillPendingIds = new HashSet<Guid>();
    private readonly Dictionary<Guid, Transform> _scheduleStillCurrentTransforms = new Dictionary<Guid, Transform>();
    private readonly Dictionary<Guid, int> _scheduleStillCurrentTreePreviewVersions = new Dictionary<Guid, int>();
    private readonly Dictionary<Guid, Transform> _scheduleProcessedTransforms = new Dictionary<Guid, Transform>();
    private readonly Dictionary<Guid, int> _scheduleProcessedTreePreviewVersions = new Dictionary<Guid, int>();
    /// <summary>
    /// Guards every dynamic-tracking map and set above; C# lock is re-entrant, so
    /// GetObjectDisplayTransform can call TryGetDeferredDisplayTransform while already holding it.
    /// </summary>
    private readonly object _dynamicStateLock = new object();
    
    // Per-frame tracking to prevent duplicate processing
    private HashSet<Guid> _visitedObjects = new HashSet<Guid>();
    /// <summary>
    /// Ids whose normal Rhino drawing the conduit has taken over for this frame; later passes for
    /// these ids keep DrawObject false unless a selection pass has to go through Rhino.
    /// </summary>
    private HashSet<Guid> _drawSuppressed = new HashSet<Guid>();
    /// <summary>
    /// Ids whose dynamic state came from vegetation, either a preview version or a
    /// vegetation-specific transform.
    /// </summary>
    private HashSet<Guid> _treeDynamicIds = new HashSet<Guid>();

    /// <summary>
    /// Selection outlines queued during PreDrawObject and drawn after the analysis batch in
    /// PostDrawObjects; outlines that must always be in front are drawn at once and never queued.
    /// </summary>
    private readonly List<SelectionOverlayRequest> _selectionOverlayRequests = new List<SelectionOverlayRequest>();
    private readonly List<ShadowSelectionWireRequest> _shadowSelectionWireRequests = new List<ShadowSelectionWireRequest>();
    private readonly List<VegetationSelectionWireRequest> _vegetationSelectionWireRequests =
        new List<VegetationSelectionWireRequest>();
    /// <summary>
    /// Ids that already have a shadow-mode or vegetation selection wire this frame, so repeated
    /// passes do not add a second wire.
    /// </summary>
    private readonly HashSet<Guid> _shadowSelectionWireRequestIds = new HashSet<Guid>();
    /// <summary>
    /// The shader program is compiled lazily and shared by all instances; 0 means it is not
    /// available.
    /// </summary>
    private static uint _shadowOverlayProgram;
    /// <summary>
    /// Uniform location of the shadow texture sampler; -1 until EnsureShadowOverlayShader has
    /// resolved it.
    /// </summary>
    private static int _shadowOverlayColorTex = -1;
    /// <summary>
    /// Set on the first compile attempt, so a failed compile is not retried on every frame.
    /// </summary>
    private static bool _shadowOverlayShaderAttempted;
    /// <summary>
    /// Passes the fixed-function vertex position and the first texture coordinate through;
    /// DrawShadowOverlay loads identity matrices before drawing with it.
    /// </summary>
    private const string ShadowOverlayVertexShader = @"
#version 120

varying vec2 vTexCoord;

void main()
{
    gl_Position = ftransform();
    vTexCoord = gl_MultiTexCoord0.st;
}";
    /// <summary>
    /// Texels with alpha of 1 or more are discarded, so only those pixels are left unchanged; for
    /// the rest, alpha becomes the fragment depth (clamped to 1) and the RGB channels are divided
    /// by 255, so the overlay texture is expected to hold colour values in a 0 to 255 range.
    /// </summary>
    private const string ShadowOverlayFragmentShader = @"
#version 120

uniform sampler2D uShadowTex;
varying vec2 vTexCoord;

void main()
{
    vec4 texel = texture2D(uShadowTex, vTexCoord);
    if (texel.a >= 1.0)
        discard;

    gl_FragDepth = min(texel.a + 0.00001, 1.0);
    gl_FragColor = vec4(texel.rgb / 255.0, 1.0);
}";
    /// <summary>
    /// Only the Diffuse colours of these two materials are used, as the shaded colours of the
    /// vegetation branch and crown preview meshes.
    /// </summary>
    private static readonly DisplayMaterial ContextTreeTrunkMaterial =
        new DisplayMaterial(Color.FromArgb(152, 128, 92));
    private static readonly DisplayMaterial ContextTreeCrownMaterial =
        new DisplayMaterial(Color.FromArgb(102, 192, 56));
    


    /// <summary>
    /// Analysis meshes that PreDrawObject hid from Rhino and that PostDrawObjects draws as one
    /// batch.
    /// </summary>
    private readonly List<AnalysisDrawRequest> _analysisDrawRequests = new List<AnalysisDrawRequest>();
    private readonly List<ContextPreviewRequest> _contextPreviewRequests = new List<ContextPreviewRequest>();
    /// <summary>
    /// Ids already queued for a context preview; DrawTrackedContextPreviews checks them so a mesh
    /// is not previewed twice in one frame.
    /// </summary>
    private readonly HashSet<Guid> _contextPreviewRequestIds = new HashSet<Guid>();
    /// <summary>
    /// Grey level for back faces of meshes that support two-sided results but have no back texture:
    /// with 0.28, back faces are drawn as RGB(0.28, 0.28, 0.28).
    /// </summary>
    private const float InactiveBackFaceShade = 0.28f;
    private const int ContextSelectionWireThickness = 1;
    /// <summary>
    /// Passed to InflateBoundingBoxByScale, which spreads the extra 2% over both sides, so each
    /// axis grows by 1% of its extent at each end.
    /// </summary>
    private const double SunlightBoundingBoxPaddingScale = 1.02;
    /// <summary>
    /// The current-day path is sampled every 10 minutes from 0 to 1440 inclusive, which is 145
    /// samples.
    /// </summary>
    private const int SunPathDayStepMinutes = 10;
    /// <summary>
    /// Each hourly analemma is sampled every 7 days over days 1 to 366, which is 53 samples (day 1
    /// up to day 365).
    /// </summary>
    private const int SunPathAnalemmaDayStep = 7;
    /// <summary>
    /// Largest distance between two consecutive analemma unit vectors before the line is split into
    /// a new segment; since the vectors have unit length, 0.35 is a chord on the unit sphere.
    /// </summary>
    private const double SunPathAnalemmaMaxChordLength = 0.35;
    /// <summary>
    /// These alphas are scaled by the chart colour's own alpha in SunPathChartColor before they are
    /// used.
    /// </summary>
    private const int SunPathHorizonAlpha = 118;
    private const int SunPathAnalemmaAlpha = 78;
    private const int SunPathKeyDateAlpha = 132;
    /// <summary>
    /// Sun vectors last computed by GetSunPathGeometry; the _sunPathCache fields next to it hold
    /// the inputs it was built from and start as NaN or 0, so the first call always rebuilds.
    /// </summary>
    private SunPathGeometryCache _sunPathGeometryCache = SunPathGeometryCache.Empty;
    private double _sunPathCacheLatitude = double.NaN;
    private double _sunPathCacheLongitude = double.NaN;
    private double _sunPathCacheProjectNorth = double.NaN;
    private int _sunPathCacheMonth = 0;
    private int _sunPathCacheDay = 0;
    private int _sunPathCacheHour = 0;
    /// <summary>
    /// World-space polylines built from _sunPathDisplaySource for a given center, radius and
    /// project north; EnsureSunPathDisplayGeometry rebuilds them only when one of these changes or
    /// when the source cache object is replaced.
    /// </summary>
    private Point3d _sunPathDisplayCenter = Point3d.Unset;
    private double _sunPathDisplayRadius = double.NaN;
    private double _sunPathDisplayProjectNorth = double.NaN;
    private SunPathGeometryCache _sunPathDisplaySource;
    private Point3d[][] _sunPathDisplayAnalemmas = Array.Empty<Point3d[]>();
    private Point3d[][] _sunPathDisplayKeyDates = Array.Empty<Point3d[]>();
    private Point3d[] _sunPathDisplayDayPath = Array.Empty<Point3d>();
    private Vector3d[] _sunPathDisplayCardinalDirections = Array.Empty<Vector3d>();
    /// <summary>
    /// Dates whose whole-day sun paths are drawn as reference arcs; BuildKeyDateSunPaths skips the
    /// one that matches the selected month and day, because the current-day path already shows it.
    /// </summary>
    private static readonly DateTime[] SunPathKeyDates = new DateTime[]
    {
        new DateTime(2020, 6, 21),
        new DateTime(2020, 3, 20),
        new DateTime(2020, 12, 21),
    };
    /// <summary>
    /// Order matches the direction array built in EnsureSunPathDisplayGeometry: +Y, +X, -Y and -X
    /// before the project-north rotation.
    /// </summary>
    private static readonly string[] SunPathCardinalLabels = new string[] { "N", "E", "S", "W" };

    /// <summary>
    /// Immutable set of unit sun vectors for one location, date and hour. Null arrays are replaced
    /// with empty ones so callers can iterate without null checks, and EnsureSunPathDisplayGeometry
    /// compares instances by reference.
    /// </summary>
    private sealed class SunPathGeometryCache
    {
        public static readonly SunPathGeometryCache Empty = new SunPathGeometryCache(
            Array.Empty<Vector3f>(),
            Array.Empty<Vector3f[]>(),
            Array.Empty<Vector3f[]>(),
            new Vector3f(0f, 0f, 0f));

        public SunPathGeometryCache(
            Vector3f[] dayPath,
            Vector3f[][] analemmaPaths,
            Vector3f[][] keyDatePaths,
            Vector3f currentSun)
        {
            DayPath = dayPath ?? Array.Empty<Vector3f>();
            AnalemmaPaths = analemmaPaths ?? Array.Empty<Vector3f[]>();
            KeyDatePaths = keyDatePaths ?? Array.Empty<Vector3f[]>();
            CurrentSun = currentSun;
        }

        public Vector3f[] DayPath { get; }
        public Vector3f[][] AnalemmaPaths { get; }
        public Vector3f[][] KeyDatePaths { get; }
        public Vector3f CurrentSun { get; }
    }

    /// <summary>
    /// An analysis mesh hidden from Rhino in PreDrawObject, kept with its buffers, the transform to
    /// draw it with, and whether its point cloud should also be drawn.
    /// </summary>
    private readonly struct AnalysisDrawRequest
    {
        public AnalysisDrawRequest(
            AnalysisMesh analysisMesh,
            MeshBuffers buffers,
            Transform displayTransform,
            bool drawPointCloud)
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
    /// Selection outline for an analysis mesh. AlwaysInFront is true for selection-menu candidate
    /// highlights; these are drawn with depth testing off and a 2-pixel line.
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
    /// Selection wire for a non-analysis scene mesh in shadow mode, drawn from the mesh's
    /// SceneMesh.
    /// </summary>
    private readonly struct ShadowSelectionWireRequest
    {
        public ShadowSelectionWireRequest(
            BaseMesh mesh,
            Transform displayTransform,
            Color color,
            bool alwaysInFront)
        {
            Mesh = mesh;
            DisplayTransform = displayTransform;
            Color = color;
            AlwaysInFront = alwaysInFront;
        }

        public BaseMesh Mesh { get; }
        public Transform DisplayTransform { get; }
        public Color Color { get; }
        public bool AlwaysInFront { get; }
    }

    /// <summary>
    /// Selection wire for a vegetation object that is also an analysis mesh; the preview meshes are
    /// fetched from the document by id when the request is drawn.
    /// </summary>
    private readonly struct VegetationSelectionWireRequest
    {
        public VegetationSelectionWireRequest(
            Guid id,
            Transform displayTransform,
            Color color,
            bool alwaysInFront)
        {
            Id = id;
            DisplayTransform = displayTransform;
            Color = color;
            AlwaysInFront = alwaysInFront;
        }

        public Guid Id { get; }
        public Transform DisplayTransform { get; }
        public Color Color { get; }
        public bool AlwaysInFront { get; }
    }

    /// <summary>
    /// Preview of a dragged context mesh in shadow mode, carrying the selection colour to use when
    /// HasSelection is set.
    /// </summary>
    private readonly struct ContextPreviewRequest
    {
        public ContextPreviewRequest(
            Guid id,
            BaseMesh mesh,
            Transform displayTransform,
            Color selectionColor,
            bool hasSelection)
        {
            Id = id;
            Mesh = mesh;
            DisplayTransform = displayTransform;
            SelectionColor = selectionColor;
            HasSelection = hasSelection;
        }

        public Guid Id { get; }
        public BaseMesh Mesh { get; }
        public Transform DisplayTransform { get; }
        public Color SelectionColor { get; }
        public bool HasSelection { get; }
    }

    /// <summary>
    /// Document bounding box used as the sun path center fallback, shared by all instances. It is
    /// valid only while _docBBoxCacheValid is set and the active document's runtime serial number
    /// matches _docBBoxCacheDocSerial.
    /// </summary>
    private static BoundingBox _docBBoxCache = BoundingBox.Empty;
    private static bool _docBBoxEventsHooked;
    private static bool _docBBoxCacheValid;
    private static uint _docBBoxCacheDocSerial;

    /// <summary>
    /// Compares all 16 entries, so a change in rotation, scale or translation beyond
    /// DynamicTransformTolerance makes the transforms different.
    /// </summary>
    private static bool TransformsAreClose(Transform a, Transform b)
    {
        for (int row = 0; row < 4; row++)
        {
            for (int column = 0; column < 4; column++)
            {
                if (Math.Abs(a[row, column] - b[row, column]) > DynamicTransformTolerance)
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Rhino's own dynamic transform is used first, except for source-anchored vegetation.
    /// Otherwise, when vegetation has dynamic transforms this frame, the vegetation-specific
    /// transform is used and isTreeDynamic is set. If neither applies, the result is false with an
    /// identity transform.
    /// </summary>
    private bool TryGetDynamicTransform(RhinoObject rhinoObject, out Transform currentXform, out bool isTreeDynamic)
    {
        currentXform = Transform.Identity;
        isTreeDynamic = false;

        if (rhinoObject.HasDynamicTransform &&
            !VegetationElement.IsSourceAnchoredVegetation(rhinoObject))
        {
            rhinoObject.GetDynamicTransform(out currentXform);
            return true;
        }

        if (_hasTreeDynamicTransforms &&
            VegetationElement.TryGetDynamicTransform(rhinoObject.Id, out currentXform))
        {
            isTreeDynamic = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// True while a vegetation preview version is either waiting to be processed or remembered as
    /// processed, meaning the object was previewing at some point.
    /// </summary>
    private bool HasTreePreviewTrackingState(Guid id)
    {
        lock (_dynamicStateLock)
        {
            return _currentTreePreviewVersions.ContainsKey(id) ||
                   _lastProcessedTreePreviewVersions.ContainsKey(id);
        }
    }

    /// <summary>
    /// True while any object-drag map still holds the id, meaning a drag was seen and its end has
    /// not been handled yet.
    /// </summary>
    private bool HasObjectDynamicTrackingState(Guid id)
    {
        lock (_dynamicStateLock)
        {
            return _lastDynamicDisplayTransforms.ContainsKey(id) ||
                   _currentDynamicTransforms.ContainsKey(id) ||
                   _lastProcessedTransforms.ContainsKey(id);
        }
    }

    /// <summary>
    /// Returns the mesh to its committed state (not dynamic, identity dynamic transform, Xform
    /// unset) and drops its preview tracking.
    /// </summary>
    private void ClearTreePreviewTrackingState(Guid id, BaseMesh mesh)
    {
        mesh.IsDynamic = false;
        mesh.DynamicXform = Transform.Identity;
        mesh.Xform = Transform.Unset;

        lock (_dynamicStateLock)
        {
            _treeDynamicIds.Remove(id);
            _lastDynamicDisplayTransforms.Remove(id);
            _currentDynamicTransforms.Remove(id);
            _currentTreePreviewVersions.Remove(id);
            _lastProcessedTreePreviewVersions.Remove(id);
            // The pending id is kept only when an object-drag transform was already processed for
            // it, so ScheduleAnalysis can still visit it.
            if (!_lastProcessedTransforms.ContainsKey(id))
                _pendingDynamicIds.Remove(id);
        }
    }

    /// <summary>
    /// Drops all object-drag tracking for one id, including its pending flag and last processed
    /// transform; preview version maps are not touched.
    /// </summary>
    private void ClearObjectDynamicTrackingState(Guid id)
    {
        lock (_dynamicStateLock)
        {
            _treeDynamicIds.Remove(id);
            _pendingDynamicIds.Remove(id);
            _lastDynamicDisplayTransforms.Remove(id);
            _currentDynamicTransforms.Remove(id);
            _lastProcessedTransforms.Remove(id);
        }
    }

    /// <summary>
    /// Used when no enabled manager is active: everything is dropped, because nothing could apply
    /// the pending transforms.
    /// </summary>
    private void ClearAllDynamicTrackingState()
    {
        lock (_dynamicStateLock)
        {
            _treeDynamicIds.Clear();
            _pendingDynamicIds.Clear();
            _lastDynamicDisplayTransforms.Clear();
            _currentDynamicTransforms.Clear();
            _lastProcessedTransforms.Clear();
            _currentTreePreviewVersions.Clear();
            _lastProcessedTreePreviewVersions.Clear();
        }
    }

    /// <summary>
    /// A mesh still counts as mid-commit when it is flagged dynamic, has a set Xform, or has a
    /// non-identity DynamicXform; any one of these is enough.
    /// </summary>
    private static bool IsObjectDynamicCommitPending(BaseMesh mesh)
    {
        return mesh.IsDynamic ||
               mesh.Xform != Transform.Unset ||
               mesh.DynamicXform != Transform.Identity;
    }

    /// <summary>
    /// Only an AnalysisMesh with a deferred display texture can get a transform here, and only the
    /// last drag display transform recorded for it; every other case returns false with identity.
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
    /// Order of precedence: the live transform when the object is being dragged, then the mesh's
    /// own set Xform, then the last drag display transform while a commit is still pending, then
    /// the deferred-texture transform, and finally identity.
    /// </summary>
    private Transform GetObjectDisplayTransform(Guid id, BaseMesh mesh, bool isDynamic, Transform currentXform)
    {
        if (isDynamic)
            return currentXform;

        if (mesh.Xform != Transform.Unset)
            return mesh.Xform;

        lock (_dynamicStateLock)
        {
            if (IsObjectDynamicCommitPending(mesh) &&
                _lastDynamicDisplayTransforms.TryGetValue(id, out var displayTransform))
            {
                return displayTransform;
            }

            return TryGetDeferredDisplayTransform(id, mesh, out var deferredTransform)
                ? deferredTransform
                : Transform.Identity;
        }
    }

    /// <summary>
    /// Keeps the id queued with this transform for the next ScheduleAnalysis pass.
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
    /// These copy helpers refill existing scratch collections in place, so ScheduleAnalysis does
    /// not allocate on every tick.
    /// </summary>
    private static void CopySetInto<T>(HashSet<T> target, HashSet<T> source)
    {
        target.Clear();
        target.UnionWith(source);
    }

    private static void CopyMapInto<TKey, TValue>(Dictionary<TKey, TValue> target, Dictionary<TKey, TValue> source)
    {
        target.Clear();
        foreach (var item in source)
            target[item.Key] = item.Value;
    }

    /// <summary>
    /// Runs on the first frame without a dynamic transform after a drag. A null mesh only clears
    /// tracking. If a live analysis transform was applied, it is reset to identity in the BVH
    /// (falling back to a full refresh) and analysis is triggered again. Otherwise any leftover
    /// DynamicXform is reset and Xform unset before the tracking is cleared.
    /// </summary>
    private void HandleEndedDynamicObject(Guid id, BaseMesh mesh, SunlightManager activeManager)
    {
        if (mesh == null)
        {
            ClearObjectDynamicTrackingState(id);
            return;
        }

        mesh.IsDynamic = false;
        if (mesh.LiveAnalysisXform != Transform.Identity)
        {
            // When the manager cannot reset the live transform to identity, the object is
            // refreshed and replaced in the BVH instead.
            if (!activeManager.SetLiveDynamicTransformInBvhOrQueue(id, Transform.Identity))
                activeManager.RefreshAndReplaceInBVH(id);
            ClearObjectDynamicTrackingState(id);
            activeManager.TriggerAnalysis(new ObjectManagementEventArgs());
            return;
        }

        if (mesh.DynamicXform == Transform.Identity)
        {
            ClearObjectDynamicTrackingState(id);
            return;
        }

        mesh.DynamicXform = Transform.Identity;
        mesh.Xform = Transform.Unset;
        ClearObjectDynamicTrackingState(id);
    }

    /// <summary>
    /// Hands recorded drag work to the manager at most once per ProcessIntervalMs. It snapshots and
    /// clears the pending state under the lock, processes the snapshot without holding the lock,
    /// merges the ids that are still pending or processed back under the lock, and triggers one
    /// analysis when anything was applied.
    /// </summary>
    private void ScheduleAnalysis()
    {
        DateTime now = DateTime.UtcNow;
        if ((now - _lastProcessTime).TotalMilliseconds < ProcessIntervalMs)
            return;

        // The timestamp is updated before the manager checks, so a disabled or missing manager
        // still uses up the interval.
        _lastProcessTime = now;
        SunlightManager manager = _activeSunlightManager;
        // With no enabled manager, the pending work can never be applied, so all tracking is
        // cleared instead of building up.
        if (manager == null || !manager.Enabled)
        {
            ClearAllDynamicTrackingState();
            return;
        }

        // Exchange returns the previous value: a result of 1 means another pass still owns the
        // scratch collections, so this call returns without touching them.
        if (Interlocked.Exchange(ref _dynamicAnalysisRunning, 1) == 1)
            return;

        // Local aliases of the reusable scratch buffers, which are only safe to use while the
        // guard above is held.
        HashSet<Guid> pendingIds = _schedulePendingIds;
        Dictionary<Guid, Transform> currentTransforms = _scheduleCurrentTransforms;
        Dictionary<Guid, Transform> lastProcessedTransforms = _scheduleLastProcessedTransforms;
        Dictionary<Guid, int> currentTreePreviewVersions = _scheduleCurrentTreePreviewVersions;
        Dictionary<Guid, int> lastProcessedTreePreviewVersions = _scheduleLastProcessedTreePreviewVersions;

        lock (_dynamicStateLock)
        {
            // With nothing pending, the guard is released here because the finally block below is
            // not reached yet.
            if (_pendingDynamicIds.Count == 0)
            {
                Interlocked.Exchange(ref _dynamicAnalysisRunning, 0);
                return;
            }

            // The last-processed maps are copied but not cleared, because they keep their meaning
            // across passes; only the pending set and the current maps are emptied.
            CopySetInto(pendingIds, _pendingDynamicIds);
            CopyMapInto(currentTransforms, _currentDynamicTransforms);
            CopyMapInto(lastProcessedTransforms, _lastProcessedTransforms);
            CopyMapInto(currentTreePreviewVersions, _currentTreePreviewVersions);
            CopyMapInto(lastProcessedTreePreviewVersions, _lastProcessedTreePreviewVersions);
            _pendingDynamicIds.Clear();
            _currentDynamicTransforms.Clear();
            _currentTreePreviewVersions.Clear();
        }

        // Results are collected in separate scratch maps and merged back under the lock only after
        // the loop, so PreDrawObject can record new drag state while the manager calls run.
        bool anyProcessed = false;
        HashSet<Guid> stillPendingIds = _scheduleStillPendingIds;
        Dictionary<Guid, Transform> stillCurrentTransforms = _scheduleStillCurrentTransforms;
        Dictionary<Guid, int> stillCurrentTreePreviewVersions = _scheduleStillCurrentTreePreviewVersions;
        Dictionary<Guid, Transform> processedTransforms = _scheduleProcessedTransforms;
        Dictionary<Guid, int> processedTreePreviewVersions = _scheduleProcessedTreePreviewVersions;
        stillPendingIds.Clear();
        stillCurrentTransforms.Clear();
        stillCurrentTreePreviewVersions.Clear();
        processedTransforms.Clear();
        processedTreePreviewVersions.Clear();

        try
        {
            foreach (Guid id in pendingIds)
            {
                // Ids whose mesh the manager no longer has are dropped from tracking.
                if (!manager.TryGetMesh(id, out BaseMesh mesh))
                    continue;

                // A mesh that is neither dynamic nor previewing has nothing left to apply and is
                // dropped.
                bool hasTreePreviewVersion = currentTreePreviewVersions.TryGetValue(id, out int treePreviewVersion);
                if (!mesh.IsDynamic && !hasTreePreviewVersion)
                    continue;

                if (hasTreePreviewVersion)
                {
                    // An unchanged preview version is dropped from pending, so a still preview is
                    // not refreshed again on every tick.
                    if (lastProcessedTreePreviewVersions.TryGetValue(id, out int lastVersion) &&
                        lastVersion == treePreviewVersion)
                    {
                        continue;
                    }

                    // Preview geometry is refreshed in place, so the set Xform is cleared first;
                    // if the refresh fails, the version stays pending and is tried again on a
                    // later pass.
                    mesh.Xform = Transform.Unset;
                    if (!manager.TryRefreshAndReplaceInBVHNow(id, mesh is AnalysisMesh, false))
                    {
                        stillPendingIds.Add(id);
                        stillCurrentTreePreviewVersions[id] = treePreviewVersion;
                    }
                    else
                    {
                        mesh.DynamicXform = Transform.Identity;
                        processedTreePreviewVersions[id] = treePreviewVersion;
                        anyProcessed = true;
                    }
                    continue;
                }

                // Object drags: a transform within tolerance of the last one sent is not sent
                // again, but it stays pending while the mesh is still dynamic so later movement is
                // caught. A changed transform goes to the manager and is kept pending if the
                // manager refuses it.
                currentTransforms.TryGetValue(id, out Transform currentXform);
                if (lastProcessedTransforms.TryGetValue(id, out Transform lastXform) &&
                    TransformsAreClose(lastXform, currentXform))
                {
                    if (mesh.IsDynamic)
                        KeepDynamicTransformPending(id, currentXform, stillPendingIds, stillCurrentTransforms);
                }
                else if (!manager.SetLiveDynamicTransformInBvhOrQueue(id, currentXform))
                {
                    KeepDynamicTransformPending(id, currentXform, stillPendingIds, stillCurrentTransforms);
                }
                else
                {
                    // Only transforms that were actually sent are recorded as processed; they are
                    // the baseline for the next closeness check.
                    processedTransforms[id] = currentXform;
                    anyProcessed = true;
                }
            }

            // Merge back: still-pending ids and values are added to whatever PreDrawObject
            // recorded during the pass, and processed transforms and versions replace the
            // last-processed entries.
            lock (_dynamicStateLock)
            {
                foreach (Guid id in stillPendingIds)
                    _pendingDynamicIds.Add(id);
                foreach (var item in stillCurrentTransforms)
                    _currentDynamicTransforms[item.Key] = item.Value;
                foreach (var item in stillCurrentTreePreviewVersions)
                    _currentTreePreviewVersions[item.Key] = item.Value;
                foreach (var item in processedTransforms)
                    _lastProcessedTransforms[item.Key] = item.Value;
                foreach (var item in processedTreePreviewVersions)
                    _lastProcessedTreePreviewVersions[item.Key] = item.Value;
            }

            // A single analysis trigger covers every transform and version applied in this pass.
            if (anyProcessed)
                manager.TriggerAnalysis(new ObjectManagementEventArgs());
        }
        finally
        {
            // The guard is released in finally, so an exception from the manager does not block
            // all later passes.
            Interlocked.Exchange(ref _dynamicAnalysisRunning, 0);
        }
    }

    /// <summary>
    /// Extends the viewport bounds so the analysis meshes and the sun path are not clipped. The sun
    /// path box reaches max(radius, arrowLength) sideways and downward but only radius upward. For
    /// radius 50 and arrow 80 around a center at z 0, the box spans x and y from -80 to 80 and z
    /// from -80 to 50, and is then inflated by 2.5 on every side.
    /// </summary>
    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        SunlightManager manager = SyrarixData.AnalysisManagerCollection.SunlightManager;
        IncludeSunlightSceneBoundingBox(e, manager);
        if (!ShouldDrawSunPath(manager)) return;

        if (!TryGetSunPathCenter(manager, out Point3d center)) return;
        double radius = GetSunPathRadiusInDocumentUnits(manager);
        if (radius <= RhinoMath.ZeroTolerance) return;

        double arrowLength = GetSunPathArrowLengthInDocumentUnits(manager);
        double radialPadding = Math.Max(radius, arrowLength);
        var sunPathBox = new BoundingBox(
            new Point3d(center.X - radialPadding, center.Y - radialPadding, center.Z - radialPadding),
            new Point3d(center.X + radialPadding, center.Y + radialPadding, center.Z + radius));
        sunPathBox.Inflate(radius * 0.05);
        e.IncludeBoundingBox(sunPathBox);
    }

    /// <summary>
    /// All base and analysis meshes of an enabled, non-empty manager are joined and padded by
    /// SunlightBoundingBoxPaddingScale; a result with no valid mesh bounds adds nothing.
    /// </summary>
    private static void IncludeSunlightSceneBoundingBox(CalculateBoundingBoxEventArgs e, SunlightManager manager)
    {
        if (e == null || manager == null || !manager.Enabled || manager.Count <= 0)
            return;

        BoundingBox bbox = BoundingBox.Empty;
        UnionMeshBoundingBoxes(manager.BaseMeshes, ref bbox);
        UnionMeshBoundingBoxes(manager.AnalysisMeshes, ref bbox);

        if (!bbox.IsValid)
            return;

        InflateBoundingBoxByScale(ref bbox, SunlightBoundingBoxPaddingScale);
        e.IncludeBoundingBox(bbox);
    }

    /// <summary>
    /// Grows each axis by half the extra scale times its extent, but never by less than the larger
    /// of the model tolerance and 1e-5 of the longest side. Scale 1.02 on a 100 × 40 × 0 box gives
    /// half-extra 0.01, so it grows by 1 and 0.4, and the flat z axis grows by max(tolerance,
    /// 0.001), which keeps it from being degenerate.
    /// </summary>
    private static void InflateBoundingBoxByScale(ref BoundingBox bbox, double scale)
    {
        if (!bbox.IsValid)
            return;

        double halfExtraScale = Math.Max(0.0, (scale - 1.0) * 0.5);
        double dx = Math.Abs(bbox.Max.X - bbox.Min.X);
        double dy = Math.Abs(bbox.Max.Y - bbox.Min.Y);
        double dz = Math.Abs(bbox.Max.Z - bbox.Min.Z);
        double longest = Math.Max(dx, Math.Max(dy, dz));
        double absTol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? RhinoMath.ZeroTolerance;
        double minDelta = Math.Max(absTol, longest * 1e-5);
        bbox.Inflate(
            Math.Max(dx * halfExtraScale, minDelta),
            Math.Max(dy * halfExtraScale, minDelta),
            Math.Max(dz * halfExtraScale, minDelta));
    }

    private static bool ShouldDrawSunPath(SunlightManager manager)
    {
        return manager?.IsSunPathDisplayActive == true;
    }

    /// <summary>
    /// The stored value is clamped to its own minimum before it is converted to document units; a
    /// null manager gives 0, which makes callers skip the sun path.
    /// </summary>
    private static double GetSunPathRadiusInDocumentUnits(SunlightManager manager)
    {
        return manager == null
            ? 0.0
            : MetersToDocumentUnits(Math.Max(manager.SunPathRadius.MinValue, manager.SunPathRadius.CurrentValue));
    }

    private static double GetSunPathArrowLengthInDocumentUnits(SunlightManager manager)
    {
        return manager == null
            ? 0.0
            : MetersToDocumentUnits(Math.Max(manager.SunPathArrowLength.MinValue, manager.SunPathArrowLength.CurrentValue));
    }

    /// <summary>
    /// Divides meters by the length of one model unit in meters: a millimeter document has 0.001
    /// meters per unit, so 10 m becomes 10000. With no document or a near-zero factor, the value is
    /// returned unchanged.
    /// </summary>
    private static double MetersToDocumentUnits(double meters)
    {
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        double metersPerUnit = doc != null ? RhinoMath.MetersPerUnit(doc.ModelUnitSystem) : 1.0;
        if (metersPerUnit <= RhinoMath.ZeroTolerance)
            metersPerUnit = 1.0;

        return meters / metersPerUnit;
    }

    /// <summary>
    /// The center is at the XY center and the lowest Z of the cached analysis meshes, so the chart
    /// sits on their base. Without valid mesh bounds it falls back to the cached document bounds
    /// and then to the world origin, which is a valid point, so the fallback still returns true.
    /// </summary>
    private static bool TryGetSunPathCenter(SunlightManager manager, out Point3d center)
    {
        BoundingBox bbox = BoundingBox.Empty;
        if (manager != null)
            UnionMeshBoundingBoxes(manager.AnalysisMeshesCache, ref bbox);
        if (!bbox.IsValid)
            TryGetCachedDocumentBoundingBox(out bbox);

        center = bbox.IsValid
            ? new Point3d(bbox.Center.X, bbox.Center.Y, bbox.Min.Z)
            : Point3d.Origin;
        return center.IsValid;
    }

    /// <summary>
    /// Rebuilds the document bounds only when the cache was invalidated by a document event or the
    /// active document changed; a cached empty box is returned as false without a new scan.
    /// </summary>
    private static bool TryGetCachedDocumentBoundingBox(out BoundingBox bbox)
    {
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            bbox = BoundingBox.Empty;
            return false;
        }

        EnsureDocBBoxInvalidationHooks();
        if (_docBBoxCacheValid && _docBBoxCacheDocSerial == doc.RuntimeSerialNumber)
        {
            bbox = _docBBoxCache;
            return bbox.IsValid;
        }

        bool result = TryGetDocumentBoundingBox(out bbox);
        _docBBoxCache = bbox;
        _docBBoxCacheDocSerial = doc.RuntimeSerialNumber;
        _docBBoxCacheValid = true;
        return result;
    }

    /// <summary>
    /// The handlers are attached once per process, and any object add, delete, undelete, replace,
    /// attribute change, layer change or document close marks the cached document bounds as stale.
    /// </summary>
    private static void EnsureDocBBoxInvalidationHooks()
    {
        if (_docBBoxEventsHooked)
            return;

        _docBBoxEventsHooked = true;
        RhinoDoc.AddRhinoObject += (_, _) => _docBBoxCacheValid = false;
        RhinoDoc.DeleteRhinoObject += (_, _) => _docBBoxCacheValid = false;
        RhinoDoc.UndeleteRhinoObject += (_, _) => _docBBoxCacheValid = false;
        RhinoDoc.ReplaceRhinoObject += (_, _) => _docBBoxCacheValid = false;
        RhinoDoc.ModifyObjectAttributes += (_, _) => _docBBoxCacheValid = false;
        RhinoDoc.LayerTableEvent += (_, _) => _docBBoxCacheValid = false;
        RhinoDoc.CloseDocument += (_, _) => _docBBoxCacheValid = false;
    }

    private static void UnionMeshBoundingBoxes(IEnumerable<BaseMesh> meshes, ref BoundingBox bbox)
    {
        if (meshes == null)
            return;

        foreach (BaseMesh baseMesh in meshes)
        {
            BoundingBox meshBounds = baseMesh?.WorldBoundingBox ?? BoundingBox.Empty;
            if (meshBounds.IsValid)
                bbox.Union(meshBounds);
        }
    }

    /// <summary>
    /// Joins the tight bounding boxes of visible, non-deleted, non-reference surfaces, breps,
    /// meshes, SubDs, extrusions and block instances in model space; locked objects are included
    /// and page-space objects are skipped.
    /// </summary>
    private static bool TryGetDocumentBoundingBox(out BoundingBox bbox)
    {
        bbox = BoundingBox.Empty;
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        if (doc == null)
            return false;

        var settings = new ObjectEnumeratorSettings
        {
            ObjectTypeFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh |
                               ObjectType.InstanceReference | ObjectType.SubD | ObjectType.Extrusion,
            NormalObjects = true,
            LockedObjects = true,
            IdefObjects = false,
            IncludeGrips = false,
            IncludeLights = false,
            IncludePhantoms = false,
            DeletedObjects = false,
            HiddenObjects = false,
            ReferenceObjects = false,
            VisibleFilter = true
        };

        foreach (RhinoObject obj in doc.Objects.GetObjectList(settings))
        {
            if (obj.IsPageSpaceObject())
                continue;

            BoundingBox geometryBounds = obj?.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
            if (geometryBounds.IsValid)
                bbox.Union(geometryBounds);
        }

        return bbox.IsValid;
    }
    protected override void PreDrawObjects(DrawEventArgs e)
    {
        // GL wrapper initialisation must happen before any of the GL calls that follow in the same
        // frame.
        if (!OpenGL.GLWrapper.Initialized)
            OpenGL.GLWrapper.Initialize();

        // Process any pending GL resource deletions immediately in the display thread
        GLResourceManager.DeletePendingResources();
        
        // 1. Collections are cleared ONCE per frame
        _visitedObjects.Clear();
        // Requests left over from a frame that did not reach PostDrawObjects are dropped here, so
        // stale buffers are never drawn.
        _drawSuppressed.Clear();
        _selectionOverlayRequests.Clear();
        _shadowSelectionWireRequests.Clear();
        _vegetationSelectionWireRequests.Clear();
        _shadowSelectionWireRequestIds.Clear();
        _analysisDrawRequests.Clear();
        _contextPreviewRequests.Clear();
        _contextPreviewRequestIds.Clear();

        SunlightManager manager = SyrarixData.AnalysisManagerCollection.SunlightManager;
        // The prewarm state is refreshed before the active manager is chosen, because
        // ShouldPrewarmDisplayBuffers is part of that choice.
        manager?.RefreshDisplayPrewarmState();

        // The manager becomes active when it is enabled and has meshes or a sun path to draw, or
        // when it asks for display buffers to be prewarmed even while disabled; otherwise every
        // later callback this frame returns early.
        _activeSunlightManager = manager != null &&
            ((manager.Enabled && (manager.Count > 0 || ShouldDrawSunPath(manager))) ||
             manager.ShouldPrewarmDisplayBuffers)
            ? manager
            : null;
        _hasTreeDynamicTransforms = VegetationElement.HasDynamicTransforms;
        _hasTreeDynamicPreviews = VegetationElement.HasDynamicPreviews;
        _hasTreeRuntimeGeometryPreviews = VegetationElement.HasRuntimeGeometryPreviews;
        _hasSunlightDisplayResults = false;
        _hasPreDrawObjectWork = false;

        // Called before the per-object callbacks of this frame, so it applies the transforms and
        // preview versions recorded during earlier frames.
        ScheduleAnalysis();
        // Shadow mode is recomputed here from the active manager, and every later callback this
        // frame reads the result.
        _shadowModeActive = false;
        SunlightManager activeManager = _activeSunlightManager;
        if (activeManager != null &&
            activeManager.Enabled &&
            activeManager.ShadowMode.Active &&
            !activeManager.MultipleColorsMode.Active &&
            activeManager.Count > 0)
        {
            _shadowModeActive = true;
        }

        _isDynamicallyDragging = false;
        // Renderer fill mode is treated like pipeline shadows being on: analysis objects are then
        // left to Rhino's shading and blended over afterwards.
        _shadowsOn = e.Display.DisplayPipelineAttributes.ShadowsOn || 
                    e.Display.DisplayPipelineAttributes.FillMode == DisplayPipelineAttributes.FrameBufferFillMode.Renderer;
        _hasSunlightDisplayResults = HasAnySunlightDisplayResults(activeManager);
        // Per-object work is needed only when something could change how an object is drawn this
        // frame: shadow mode, existing results, prewarming, leftover tracking state, or any
        // vegetation dynamic or preview activity.
        _hasPreDrawObjectWork = activeManager != null &&
            (_shadowModeActive ||
             _hasSunlightDisplayResults ||
             ShouldPrewarmPendingDisplay(activeManager) ||
             HasSunlightDynamicTrackingState() ||
             _hasTreeDynamicTransforms ||
             _hasTreeDynamicPreviews ||
             _hasTreeRuntimeGeometryPreviews);
        _ = _hasPreDrawObjectWork;
    }

    protected override void PreDrawObject(DrawObjectEventArgs e)
    {
        base.PreDrawObject(e);
        // The grips pass is skipped so grips are drawn by Rhino alone.
        if (e.Display.DrawingGrips) return;

        SunlightManager manager = _activeSunlightManager;
        // Without an active manager or any per-object work, nothing may stay queued for
        // PostDrawObjects.
        if (manager == null || !_hasPreDrawObjectWork)
        {
            _analysisDrawRequests.Clear();
            return;
        }

        Guid id = e.RhinoObject.Id;
        BaseMesh baseMesh;
        // Objects the manager does not know are left to Rhino unchanged.
        if (!manager.TryGetMesh(id, out baseMesh)) return;

        // A disabled manager is only active for prewarming, so the only work here is building the
        // analysis buffers ahead of time; Rhino keeps drawing the object.
        if (!manager.Enabled)
        {
            if (baseMesh is AnalysisMesh &&
                ShouldPrewarmPendingDisplay(manager))
            {
                manager.GetMeshBuffers(id);
            }
            return;
        }

        if (_visitedObjects.Contains(id))
        {
            // PreDrawObject can be called multiple times per object per frame (once per camera/viewport).
            // We only want to do the setup and state logic once, but if the object is suppressed (we drew it),
            // we must make sure ALL subsequent calls for this object are also suppressed in the conduit.
            if (_drawSuppressed.Contains(id))
            {
                // Repeated pass for an object the conduit took over. A highlighted object in
                // shadow mode either lets Rhino draw the selection pass or gets a conduit wire;
                // outside shadow mode it gets the analysis outline, or Rhino draws it when no
                // outline is possible. An object that is not highlighted stays hidden.
                if (TryGetSelectionOverlayColor(e, out Color highlightColor))
                {
                    if (_shadowModeActive)
                    {
                        if (ShouldLetRhinoDrawShadowSelectionPass(e, id))
                        {
                            e.DrawObject = true;
                            return;
                        }

                        DrawOrQueueShadowSelectionWireIfNeeded(e, id, baseMesh);
                        e.DrawObject = false;
                        return;
                    }

                    if (DrawOrQueueSelectionOverlayForObjectIfNeeded(e, id))
                    {
                        e.DrawObject = false;
                        return;
                    }

                    if (_shadowModeActive)
                    {
                        e.DrawObject = false;
                        return;
                    }

                    e.DrawObject = true;
                }
                else
                {
                    if (_shadowModeActive)
                    {
                        e.DrawObject = false;
                        return;
                    }
                    e.DrawObject = false;
                }
            }
            return;
        }
        // Everything below runs once per object per frame.
        _visitedObjects.Add(id);

        // Tell Rhino to skip drawing this object's mesh when needed.
        // We'll draw it ourselves with OpenGL.
        int treePreviewVersion = 0;
        // A vegetation dynamic preview takes precedence over a runtime geometry preview; either
        // one gives a version number to track instead of a transform.
        bool isTreeDynamic = _hasTreeDynamicPreviews &&
            VegetationElement.TryGetDynamicPreviewVersion(id, out treePreviewVersion);
        if (!isTreeDynamic && _hasTreeRuntimeGeometryPreviews)
        {
            isTreeDynamic = VegetationElement.TryGetRuntimeGeometryPreviewVersion(id, out treePreviewVersion);
        }
        bool hasDynamicTransform = TryGetDynamicTransform(e.RhinoObject, out Transform currentXform, out bool transformIsTreeDynamic);

        // A previewing object is treated as dynamic with an identity transform, and its change is
        // tracked by version rather than by transform.
        if (isTreeDynamic)
        {
            currentXform = Transform.Identity;
            transformIsTreeDynamic = true;
            hasDynamicTransform = true;
        }

        // A null analysis mesh means a context-only object, handled further down.
        manager.TryGetAnalysisMesh(id, out AnalysisMesh analysisMesh);

        // Process dynamic transformation
        if (hasDynamicTransform)
        {
            // The pending buffer update type is reset to None while the object has a dynamic
            // transform.
            if(analysisMesh != null)
                analysisMesh.MeshBuffers.MeshUpdate = UpdateType.None;
            _isDynamicallyDragging = true;
            baseMesh.IsDynamic = true;

            // Preview tracking and transform tracking exclude each other: a preview drops the
            // object-drag maps so ScheduleAnalysis takes the version branch, and a transform drag
            // drops the version maps so it takes the transform branch.
            if (isTreeDynamic)
            {
                lock (_dynamicStateLock)
                {
                    _currentTreePreviewVersions[id] = treePreviewVersion;
                    _lastDynamicDisplayTransforms.Remove(id);
                    _currentDynamicTransforms.Remove(id);
                    _lastProcessedTransforms.Remove(id);
                }
            }
            else
            {
                lock (_dynamicStateLock)
                {
                    // The transform is stored twice: once for drawing, where it survives
                    // ScheduleAnalysis, and once for scheduling, where it is consumed.
                    _lastDynamicDisplayTransforms[id] = currentXform;
                    _currentDynamicTransforms[id] = currentXform;
                    _pendingDynamicIds.Add(id);
                    _currentTreePreviewVersions.Remove(id);
                    _lastProcessedTreePreviewVersions.Remove(id);
                }
            }

            // Previews and vegetation-specific transforms are queued and marked as
            // vegetation-driven.
            if (transformIsTreeDynamic)
            {
                lock (_dynamicStateLock)
                {
                    _pendingDynamicIds.Add(id);
                    _treeDynamicIds.Add(id);
                }
            }
        }
        else
        {
            // No dynamic state this frame: leftover tracking means a preview or drag just ended.
            // Preview state is checked first because its clearing also resets the mesh transforms.
            if (HasTreePreviewTrackingState(id))
            {
                ClearTreePreviewTrackingState(id, baseMesh);
            }
            else if (HasObjectDynamicTrackingState(id))
            {
                // Object ended a drag operation.
                HandleEndedDynamicObject(id, baseMesh, manager);
            }
        }

        // Context meshes are drawn by Rhino except in shadow mode while they are dragged, when a
        // wire preview is queued at the live transform; DrawObject is left unchanged either way.
        if (analysisMesh == null)
        {
            if (_shadowModeActive && hasDynamicTransform)
            {
                QueueContextPreviewIfNeeded(e, id, baseMesh, currentXform);
            }
            return;
        }

        // In shadow mode analysis objects are hidden from Rhino and marked suppressed, so repeated
        // passes stay hidden as well.
        if (_shadowModeActive)
        {
            _drawSuppressed.Add(id);
            // Selection passes for non-vegetation objects go to Rhino, so its own highlight is
            // drawn.
            if (ShouldLetRhinoDrawShadowSelectionPass(e, id))
            {
                e.DrawObject = true;
                return;
            }

            if (TryGetSelectionOverlayColor(e, out Color _))
                DrawOrQueueShadowSelectionWireIfNeeded(e, id, baseMesh);

            e.DrawObject = false;
            return;
        }

        // An analysis mesh without results yet is drawn by Rhino, and its buffers can be built in
        // advance.
        if (!HasSunlightDisplayResults(analysisMesh))
        {
            if (ShouldPrewarmPendingDisplay(manager))
            {
                // The timestamp is read only when profiling is on; otherwise 0 is passed.
                long prewarmMeshBuffersStart = SunlightProfiling.Enabled ? Stopwatch.GetTimestamp() : 0L;
                var prewarmedBuffers = manager.GetMeshBuffers(id);
                SunlightProfiling.MarkElapsed(
                    "sunlight_conduit_predraw_prewarm_mesh_buffers",
                    prewarmMeshBuffersStart,
                    $"id={id};hasBuffers={prewarmedBuffers != null}");
            }
            return;
        }

        long getMeshBuffersStart = SunlightProfiling.Enabled ? Stopwatch.GetTimestamp() : 0L;
        var buffers = manager.GetMeshBuffers(id);
        SunlightProfiling.MarkElapsed(
            "sunlight_conduit_predraw_get_mesh_buffers",
            getMeshBuffersStart,
            $"id={id};hasBuffers={buffers != null}");
        // Without buffers Rhino keeps drawing the object.
        if (buffers == null) return;

        // With pipeline shadows, Rhino shades the object with a white front diffuse so the
        // analysis texture can be multiplied over it in PostDrawObjects. The id is not marked
        // suppressed, so later passes return without touching DrawObject.
        if(_shadowsOn)
        {
            Transform displayTransform = GetObjectDisplayTransform(id, baseMesh, hasDynamicTransform, currentXform);
            DrawOrQueueSelectionOverlayIfNeeded(e, analysisMesh, buffers, displayTransform);
            e.Display.DisplayPipelineAttributes.FrontDiffuse = Color.White;
            e.DrawObject = true;
            return;
        }
        else
            {
                Transform displayTransform = GetObjectDisplayTransform(id, baseMesh, hasDynamicTransform, currentXform);
                // The point cloud is skipped while dragging and while a deferred texture is shown,
                // so stale point positions are not drawn.
                bool drawPointCloud = SyrarixData.GlobalSettings.DisplayPointCloud.Active &&
                                      analysisMesh.ValidPointCount > 0 &&
                                      !hasDynamicTransform &&
                                      !analysisMesh.HasDeferredDisplayTexture;

                // In Wireframe mode, selected or highlighted analysis is drawn right away inside
                // this object's pass together with its outline, instead of being queued.
                if (ShouldDrawSelectedWireframeAnalysisImmediately(e))
                {
                    DrawOpenGLMesh(e, analysisMesh, buffers, false, displayTransform);
                    if (drawPointCloud)
                        DrawAnalysisPointCloud(e, analysisMesh);

                    DrawOrQueueSelectionOverlayIfNeeded(
                        e,
                        analysisMesh,
                        buffers,
                        displayTransform,
                        drawImmediately: true);
                }
                else
                {
                    // Normally the mesh is queued for the PostDrawObjects batch, which sets up GL
                    // state once for all queued meshes.
                    _analysisDrawRequests.Add(new AnalysisDrawRequest(
                        analysisMesh,
                        buffers,
                        displayTransform,
                        drawPointCloud));
                    DrawOrQueueSelectionOverlayIfNeeded(e, analysisMesh, buffers, displayTransform);
                }
                e.DrawObject = false;
            }

        // From here on, repeated passes for this id keep Rhino from drawing it.
        _drawSuppressed.Add(id);
    }

    /// <summary>
    /// True only in the Wireframe display mode, matched case-insensitively on its English name, and
    /// only for objects that have a selection colour.
    /// </summary>
    private static bool ShouldDrawSelectedWireframeAnalysisImmediately(DrawObjectEventArgs e)
    {
        return e is not null &&
            IsWireframeDisplayMode(e.Display?.Viewport) &&
            TryGetSelectionOverlayColor(e, out _);
    }

    private static bool IsWireframeDisplayMode(RhinoViewport viewport)
    {
        return viewport?.DisplayMode != null &&
            string.Equals(viewport.DisplayMode.EnglishName, "Wireframe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shadow drawing is skipped while the inspect conduit is enabled and the inspect-geometry
    /// setting is on.
    /// </summary>
    private static bool IsInspectGeometryModeActive()
    {
        return SyrarixData.InspectConduit != null &&
            SyrarixData.InspectConduit.Enabled &&
            SyrarixData.GlobalSettings.InspectGeometry.Active;
    }

    /// <summary>
    /// Any shadow map, latent map, back-face result or deferred texture means the mesh has
    /// something to draw.
    /// </summary>
    private static bool HasSunlightDisplayResults(AnalysisMesh analysisMesh)
    {
        return analysisMesh != null &&
            (analysisMesh.LatentMap != null ||
             analysisMesh.MorningShadowMap != null ||
             analysisMesh.AfternoonShadowMap != null ||
             analysisMesh.HasBackResults ||
             analysisMesh.HasDeferredDisplayTexture);
    }

    /// <summary>
    /// Stops at the first cached analysis mesh with results; a disabled manager always gives false.
    /// </summary>
    private static bool HasAnySunlightDisplayResults(SunlightManager manager)
    {
        if (manager == null || !manager.Enabled)
            return false;

        foreach (AnalysisMesh analysisMesh in manager.AnalysisMeshesCache)
        {
            if (HasSunlightDisplayResults(analysisMesh))
                return true;
        }

        return false;
    }

    /// <summary>
    /// PreDrawObject only queues meshes for the Rhino objects it is called with, so runtime meshes
    /// with results are added here, drawn without a dynamic transform and with their point cloud
    /// unless a deferred texture is shown.
    /// </summary>
    private void AppendRuntimeAnalysisMeshDrawRequests(SunlightManager manager)
    {
        foreach (AnalysisMesh analysisMesh in manager.AnalysisMeshesCache)
        {
            if (!analysisMesh.IsRuntimeMesh || !HasSunlightDisplayResults(analysisMesh))
                continue;

            MeshBuffers buffers = manager.GetMeshBuffers(analysisMesh.Id);
            if (buffers == null)
                continue;

            Transform displayTransform = GetObjectDisplayTransform(
                analysisMesh.Id,
                analysisMesh,
                false,
                Transform.Identity);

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

    /// <summary>
    /// Prewarming applies when the manager asks for it and is either disabled or not in shadow
    /// mode; an enabled manager in shadow mode never prewarms.
    /// </summary>
    private static bool ShouldPrewarmPendingDisplay(SunlightManager manager)
    {
        return manager != null &&
               manager.ShouldPrewarmDisplayBuffers &&
               (!manager.Enabled || !manager.ShadowMode.Active);
    }

    /// <summary>
    /// True while any tracking collection is non-empty; used to keep per-object work going after a
    /// drag and to turn off the mouse callback until tracking is cleared.
    /// </summary>
    private bool HasSunlightDynamicTrackingState()
    {
        lock (_dynamicStateLock)
        {
            return _pendingDynamicIds.Count > 0 ||
                   _lastProcessedTransforms.Count > 0 ||
                   _currentDynamicTransforms.Count > 0 ||
                   _lastDynamicDisplayTransforms.Count > 0 ||
                   _lastProcessedTreePreviewVersions.Count > 0 ||
                   _currentTreePreviewVersions.Count > 0 ||
                   _treeDynamicIds.Count > 0;
        }
    }

    /// <summary>
    /// Used on repeated passes, where the transform comes from the object's current dynamic state
    /// rather than the tracking maps; returns true only when an outline was drawn or queued.
    /// </summary>
    private bool DrawOrQueueSelectionOverlayForObjectIfNeeded(DrawObjectEventArgs e, Guid id)
    {
        if (!TryGetSelectionOverlayColor(e, out _))
            return false;

        Transform displayTransform = GetSelectionOverlayDisplayTransform(e.RhinoObject);
        SunlightManager manager = _activeSunlightManager;
        if (manager == null || !manager.TryGetAnalysisMesh(id, out AnalysisMesh analysisMesh))
            return false;

        if (!HasSunlightDisplayResults(analysisMesh))
            return false;

        MeshBuffers buffers = manager.GetMeshBuffers(id);
        if (buffers == null)
            return false;

        DrawOrQueueSelectionOverlayIfNeeded(e, analysisMesh, buffers, displayTransform);
        return true;
    }

    /// <summary>
    /// Rhino draws the selection pass only during a wire pass or a candidate highlight, and only
    /// for objects that do not need the conduit's vegetation wire.
    /// </summary>
    private bool ShouldLetRhinoDrawShadowSelectionPass(DrawObjectEventArgs e, Guid id)
    {
        if (e?.Display is null || !TryGetSelectionOverlayColor(e, out _))
            return false;

        if (!e.Display.DrawingWires && !IsSelectionMenuCandidateHighlight(e))
            return false;

        return !ShouldDrawVegetationSelectionWire(e.RhinoObject, id);
    }

    /// <summary>
    /// For analysis objects only vegetation gets a wire here, built from its preview meshes. Other
    /// meshes get wires from their SceneMesh. Each id gets at most one wire per frame; candidate
    /// highlights are drawn at once in front, and everything else is queued.
    /// </summary>
    private bool DrawOrQueueShadowSelectionWireIfNeeded(DrawObjectEventArgs e, Guid id, BaseMesh mesh)
    {
        if (mesh is null || !TryGetSelectionOverlayColor(e, out Color color))
            return false;

        SunlightManager manager = _activeSunlightManager;
        if (manager != null && manager.TryGetAnalysisMesh(id, out _))
        {
            if (!ShouldDrawVegetationSelectionWire(e.RhinoObject, id))
                return false;

            if (!_shadowSelectionWireRequestIds.Add(id))
                return false;

            var vegetationRequest = new VegetationSelectionWireRequest(
                id,
                GetSelectionOverlayDisplayTransform(e.RhinoObject),
                color,
                IsSelectionMenuCandidateHighlight(e));

            if (vegetationRequest.AlwaysInFront)
                DrawVegetationSelectionWire(e, vegetationRequest);
            else
                _vegetationSelectionWireRequests.Add(vegetationRequest);
            return true;
        }

        if (mesh.SceneMesh == null)
            return false;

        if (!_shadowSelectionWireRequestIds.Add(id))
            return false;

        var request = new ShadowSelectionWireRequest(
            mesh,
            GetSelectionOverlayDisplayTransform(e.RhinoObject),
            color,
            IsSelectionMenuCandidateHighlight(e));

        if (request.AlwaysInFront)
            DrawShadowSelectionWire(e, request);
        else
            _shadowSelectionWireRequests.Add(request);
        return true;
    }

    /// <summary>
    /// Vegetation gets a conduit wire while it shows a geometry preview or while it is not being
    /// dragged; a plainly dragged vegetation object gets none.
    /// </summary>
    private bool ShouldDrawVegetationSelectionWire(RhinoObject rhinoObject, Guid id)
    {
        if (rhinoObject is not VegetationElement)
            return false;

        return HasActiveVegetationGeometryPreview(id) ||
            !TryGetDynamicTransform(rhinoObject, out _, out _);
    }

    private bool HasActiveVegetationGeometryPreview(Guid id)
    {
        return (_hasTreeDynamicPreviews &&
                VegetationElement.TryGetDynamicPreviewVersion(id, out _)) ||
               (_hasTreeRuntimeGeometryPreviews &&
                VegetationElement.TryGetRuntimeGeometryPreviewVersion(id, out _));
    }

    private static Transform GetAppliedAnalysisDisplayTransform(BaseMesh mesh)
    {
        Transform liveTransform = mesh?.AppliedLiveAnalysisXform ?? Transform.Identity;
        return liveTransform == Transform.Unset
            ? Transform.Identity
            : liveTransform;
    }

    /// <summary>
    /// Objects that are previewing draw their overlay with identity, because their tracking is by
    /// version; otherwise the live dynamic transform is used, or identity when there is none.
    /// </summary>
    private Transform GetSelectionOverlayDisplayTransform(RhinoObject rhinoObject)
    {
        if (rhinoObject == null)
            return Transform.Identity;

        if (_hasTreeDynamicPreviews &&
            VegetationElement.TryGetDynamicPreviewVersion(rhinoObject.Id, out _))
        {
            return Transform.Identity;
        }

        if (_hasTreeRuntimeGeometryPreviews &&
            VegetationElement.TryGetRuntimeGeometryPreviewVersion(rhinoObject.Id, out _))
        {
            return Transform.Identity;
        }

        return TryGetDynamicTransform(rhinoObject, out Transform dynamicTransform, out _)
            ? dynamicTransform
            : Transform.Identity;
    }

    /// <summary>
    /// At most one preview per id per frame; the selection colour is read now because only the
    /// per-object arguments can tell a candidate highlight apart.
    /// </summary>
    private void QueueContextPreviewIfNeeded(
        DrawObjectEventArgs e,
        Guid id,
        BaseMesh mesh,
        Transform displayTransform)
    {
        if (e?.RhinoObject == null || mesh?.SceneMesh == null)
            return;

        if (!_contextPreviewRequestIds.Add(id))
            return;

        bool hasSelection = TryGetSelectionOverlayColor(e, out Color selectionColor);
        _contextPreviewRequests.Add(new ContextPreviewRequest(
            id,
            mesh,
            displayTransform,
            selectionColor,
            hasSelection));
    }

    /// <summary>
    /// The queue and its ids are cleared even when a draw throws, so nothing is drawn again on the
    /// next frame.
    /// </summary>
    private void DrawQueuedContextPreviews(DrawEventArgs e)
    {
        if (_contextPreviewRequests.Count == 0)
            return;

        try
        {
            foreach (ContextPreviewRequest request in _contextPreviewRequests)
            {
                DrawContextPreview(e, request);
            }
        }
        finally
        {
            _contextPreviewRequests.Clear();
            _contextPreviewRequestIds.Clear();
        }
    }

    /// <summary>
    /// Draws context meshes that still have tracked drag transforms but were not queued this frame,
    /// for example on frames where PreDrawObject did not see them being dragged. The object
    /// overload of the colour lookup is used, which cannot detect candidate highlights.
    /// </summary>
    private void DrawTrackedContextPreviews(DrawEventArgs e, SunlightManager manager)
    {
        if (e?.Display is null || manager == null)
            return;

        RhinoDoc doc = RhinoDoc.ActiveDoc;
        if (doc == null)
            return;

        foreach (BaseMesh baseMesh in manager.BaseMeshesCache)
        {
            if (baseMesh == null || manager.TryGetAnalysisMesh(baseMesh.Id, out _))
                continue;

            if (!TryGetTrackedContextDisplayTransform(baseMesh.Id, out Transform displayTransform))
                continue;

            if (!_contextPreviewRequestIds.Add(baseMesh.Id))
                continue;

            RhinoObject rhinoObject = doc.Objects.FindId(baseMesh.Id);
            if (rhinoObject == null)
                continue;

            bool hasSelection = TryGetSelectionOverlayColor(rhinoObject, out Color selectionColor);
            DrawContextPreview(e, new ContextPreviewRequest(
                baseMesh.Id,
                baseMesh,
                displayTransform,
                selectionColor,
                hasSelection));
        }
    }

    /// <summary>
    /// The drawing transform is preferred over the scheduling one, because ScheduleAnalysis clears
    /// the latter.
    /// </summary>
    private bool TryGetTrackedContextDisplayTransform(Guid id, out Transform displayTransform)
    {
        lock (_dynamicStateLock)
        {
            if (_lastDynamicDisplayTransforms.TryGetValue(id, out displayTransform))
                return true;

            if (_currentDynamicTransforms.TryGetValue(id, out displayTransform))
                return true;
        }

        displayTransform = Transform.Identity;
        return false;
    }

    /// <summary>
    /// Vegetation is drawn from its season preview meshes when they exist; any other mesh is drawn
    /// as a wire preview.
    /// </summary>
    private void DrawContextPreview(DrawEventArgs e, ContextPreviewRequest request)
    {
        if (e?.Display is null || request.Mesh?.SceneMesh == null)
            return;

        if (TryDrawVegetationContextPreview(e, request))
            return;

        DrawMeshContextPreview(e, request);
    }

    private bool TryDrawVegetationContextPreview(DrawEventArgs e, ContextPreviewRequest request)
    {
        // The active document's object is looked up by id; anything other than a VegetationElement
        // falls through to the plain mesh preview.
        if (RhinoDoc.ActiveDoc?.Objects.FindId(request.Id) is not VegetationElement vegetation)
            return false;

        if (!vegetation.TryGetActiveSeasonPreviewMeshes(out Mesh branchMesh, out Mesh crownMesh))
            return false;

        // Depth testing and writing are off, so the preview shows through other geometry. Shading
        // happens only in modes that support it and are not Wireframe, and the returned preview
        // meshes are disposed in finally after drawing.
        DisplayPipeline display = e.Display;
        using (new DisplayPipelineClipScope(display))
        {
            display.PushModelTransform(request.DisplayTransform);
            display.PushDepthTesting(false);
            display.PushDepthWriting(false);
            try
            {
                if (display.SupportsShading && !IsWireframeDisplayMode(display.Viewport))
                {
                    if (branchMesh is not null)
                    {
                        VegetationElement.DrawPreviewMeshGlShaded(
                            display,
                            branchMesh,
                            ContextTreeTrunkMaterial.Diffuse);
                    }

                    if (crownMesh is not null)
                    {
                        VegetationElement.DrawPreviewMeshGlShaded(
                            display,
                            crownMesh,
                            ContextTreeCrownMaterial.Diffuse);
                    }
                }

                if (request.HasSelection)
                {
                    if (branchMesh is not null)
                        display.DrawMeshWires(branchMesh, request.SelectionColor, ContextSelectionWireThickness);
                    if (crownMesh is not null)
                        display.DrawMeshWires(crownMesh, request.SelectionColor, ContextSelectionWireThickness);
                }

                return true;
            }
            finally
            {
                display.PopDepthWriting();
                display.PopDepthTesting();
                display.PopModelTransform();
                branchMesh?.Dispose();
                crownMesh?.Dispose();
            }
        }
    }

    /// <summary>
    /// Plain meshes only show a selection wire, drawn with depth off and both faces enabled; an
    /// unselected dragged context mesh draws nothing here.
    /// </summary>
    private static void DrawMeshContextPreview(DrawEventArgs e, ContextPreviewRequest request)
    {
        Mesh mesh = request.Mesh?.SceneMesh;
        if (mesh == null)
            return;

        DisplayPipeline display = e.Display;
        using (new DisplayPipelineClipScope(display))
        {
            display.PushModelTransform(request.Mesh.ComposeDisplayTransform(request.DisplayTransform));
            display.PushDepthTesting(false);
            display.PushDepthWriting(false);
            display.PushCullFaceMode(CullFaceMode.DrawFrontAndBack);

            try
            {
                if (request.HasSelection)
                    display.DrawMeshWires(mesh, request.SelectionColor, ContextSelectionWireThickness);
            }
            finally
            {
                display.PopCullFaceMode();
                display.PopDepthWriting();
                display.PopDepthTesting();
                display.PopModelTransform();
            }
        }
    }

    /// <summary>
    /// An outline is drawn immediately when requested or when it must be in front; otherwise it is
    /// queued so it is drawn after the analysis batch.
    /// </summary>
    private void DrawOrQueueSelectionOverlayIfNeeded(
        DrawObjectEventArgs e,
        AnalysisMesh analysisMesh,
        GLBuffersBase buffers,
        Transform displayTransform,
        bool drawImmediately = false)
    {
        if (!TryGetSelectionOverlayColor(e, out Color selectionOverlayColor))
            return;

        var request = new SelectionOverlayRequest(
            analysisMesh,
            buffers,
            displayTransform,
            selectionOverlayColor,
            IsSelectionMenuCandidateHighlight(e));

        if (drawImmediately || request.AlwaysInFront)
        {
            DrawSelectionOverlay(e, request);
            return;
        }

        _selectionOverlayRequests.Add(request);
    }

    /// <summary>
    /// Priority: selected, then selection-menu candidate, then highlighted, with each state mapped
    /// to its colour from Rhino's appearance settings; none of them gives Color.Empty and false.
    /// </summary>
    private static bool TryGetSelectionOverlayColor(DrawObjectEventArgs e, out Color color)
    {
        if (e.RhinoObject.IsSelected(true) > 0)
        {
            color = AppearanceSettings.SelectedObjectColor;
            return true;
        }

        if (IsSelectionMenuCandidateHighlight(e))
        {
            color = AppearanceSettings.EditCandidateColor;
            return true;
        }

        if (e.RhinoObject.IsHighlighted(true) > 0)
        {
            color = AppearanceSettings.TrackingColor;
            return true;
        }

        color = Color.Empty;
        return false;
    }

    /// <summary>
    /// Used where no per-object draw arguments exist, so only selected and highlighted states are
    /// recognised.
    /// </summary>
    private static bool TryGetSelectionOverlayColor(RhinoObject rhinoObject, out Color color)
    {
        if (rhinoObject?.IsSelected(true) > 0)
        {
            color = AppearanceSettings.SelectedObjectColor;
            return true;
        }

        if (rhinoObject?.IsHighlighted(true) > 0)
        {
            color = AppearanceSettings.TrackingColor;
            return true;
        }

        color = Color.Empty;
        return false;
    }

    /// <summary>
    /// A candidate highlight is the selection-menu candidate pass for an object that is not already
    /// selected.
    /// </summary>
    private static bool IsSelectionMenuCandidateHighlight(DrawObjectEventArgs e)
    {
        return e.Display.InSelectionMenuCandidatePass() && e.RhinoObject.IsSelected(true) <= 0;
    }

    /// <summary>
    /// Finishes the frame in one of three ways: the shadow overlay with context and selection
    /// previews, the batched analysis meshes when pipeline shadows are off, or per-mesh blending
    /// over pipeline shadows. The sun path is drawn last in each case.
    /// </summary>
    protected override void PostDrawObjects(DrawEventArgs e)
    {
        SunlightManager manager = _activeSunlightManager;
        if (manager == null || !manager.Enabled)
        {
            _analysisDrawRequests.Clear();
            return;
        }

        // The mouse value label is turned off during drags and until tracking has cleared, and
        // otherwise follows its display setting.
        bool hasDynamicTrackingState = HasSunlightDynamicTrackingState();
        if (_isDynamicallyDragging || hasDynamicTrackingState)
        {
            SyrarixData.MouseCallback.Enabled = false;
        }
        else
        {
            SyrarixData.MouseCallback.Enabled = SyrarixData.GlobalSettings.DisplayValueLabel.Active;
        }

        bool drawSunPath = ShouldDrawSunPath(manager);

        // If shadow mode is on, update shadow map and do screen overlay shadow
        if (_shadowModeActive)
        {
            // Neither inspect mode nor the main viewport of a page layout gets the shadow overlay
            // or the sun path.
            if (IsInspectGeometryModeActive())
                return;

            if (IsPageSheetViewport(e.Display.Viewport))
                return;

            bool diagramMode = DiagramConduit.ViewportUsesDiagramMode(e.Viewport);

            // Use the current OpenGL matrices to construct shadow map
            float[] cameraToClip = e.Display.GetOpenGLCameraToClip();
            // During a report capture the capture size replaces the viewport size, and both
            // dimensions are at least 1.
            Size shadowRenderSize = GetShadowRenderSize(e.Viewport);
            int renderWidth = shadowRenderSize.Width;
            int renderHeight = shadowRenderSize.Height;
            // The overlay is drawn when the manager updated the shadows for this view or still
            // holds drawable buffers from before. Depth is written when the sun path or diagram
            // mode will draw over the overlay.
            if ((manager.Enabled && manager.UpdateViewShadows(
                    e.RhinoDoc,
                    e.Viewport,
                    cameraToClip,
                    renderWidth,
                    renderHeight)) ||
                (manager.Enabled && HasDrawableShadowOverlay(manager)))
            {
                if (manager.ShadowMapBuffers.VboVertices != 0)
                {
                    DrawShadowOverlay(e, manager.ShadowMapBuffers, drawSunPath || diagramMode);
                }
            }

            // Tracked previews come first, so ids already queued are skipped there and drawn by
            // the queued pass.
            DrawTrackedContextPreviews(e, manager);
            DrawQueuedContextPreviews(e);
            DrawQueuedSelectionOverlays(e);
            if (drawSunPath)
            {
                DrawSunPathVisualization(e, manager);
            }
            return;
        }

        // Without any results only the sun path can be drawn.
        if (!_hasSunlightDisplayResults)
        {
            if (drawSunPath)
                DrawSunPathVisualization(e, manager);
            return;
        }

        // If analysis modes other than shadow mode are turned on
        if (!_shadowsOn) // If Pipeline Shadows aren't on then draw analysis
        {
            try
            {
                // The request list is cleared in finally, so a failed draw does not leave buffers
                // queued for the next frame.
                AppendRuntimeAnalysisMeshDrawRequests(manager);
                long drawBatchStart = SunlightProfiling.Enabled ? Stopwatch.GetTimestamp() : 0L;
                int drawRequestCount = _analysisDrawRequests.Count;
                DrawAnalysisMeshBatch(e, _analysisDrawRequests, false);
                SunlightProfiling.MarkElapsed(
                    "sunlight_conduit_postdraw_batch",
                    drawBatchStart,
                    $"requests={drawRequestCount};blend=false");
            }
            finally
            {
                _analysisDrawRequests.Clear();
            }

            DrawQueuedSelectionOverlays(e);
            if (drawSunPath)
                DrawSunPathVisualization(e, manager);
            return;
        }

        // Otherwise just draw blend it over pipeline shadows
        bool originalPipelineShadowsOn = e.Display.DisplayPipelineAttributes.ShadowsOn;
        // Pipeline-shadow case: each mesh with results is drawn separately with multiplicative
        // blending when shadows are on, using a display transform without any live drag transform.
        foreach (var analysisMesh in manager.AnalysisMeshesCache)
        {
            if (!HasSunlightDisplayResults(analysisMesh))
                continue;

            var buffers = manager.GetMeshBuffers(analysisMesh.Id);
            if (buffers != null)
            {
                Transform displayTransform = Transform.Identity;
                if (manager.TryGetMesh(analysisMesh.Id, out BaseMesh baseMesh))
                {
                    displayTransform = GetObjectDisplayTransform(
                        analysisMesh.Id,
                        baseMesh,
                        false,
                        Transform.Identity);
                }

                DrawOpenGLMesh(e, analysisMesh, buffers, originalPipelineShadowsOn, displayTransform);
            }

            if (SyrarixData.GlobalSettings.DisplayPointCloud.Active)
                AnalysisPointCloudDrawer.Draw(e, analysisMesh);
        }
        DrawQueuedSelectionOverlays(e);

        if (drawSunPath)
            DrawSunPathVisualization(e, manager);
    }

    /// <summary>
    /// Draws the horizon circle and cardinal markers, the faint analemmas and key-date arcs, the
    /// thicker current-day path, and the current sun with its time label and arrow. Depth is tested
    /// but not written, so the chart is hidden behind geometry without hiding anything itself.
    /// </summary>
    private void DrawSunPathVisualization(DrawEventArgs e, SunlightManager manager)
    {
        if (e?.Display is null || manager == null)
            return;

        if (!TryGetSunPathCenter(manager, out Point3d center))
            return;

        double radius = GetSunPathRadiusInDocumentUnits(manager);
        if (radius <= RhinoMath.ZeroTolerance)
            return;

        double arrowLength = GetSunPathArrowLengthInDocumentUnits(manager);
        SunPathGeometryCache geometry = GetSunPathGeometry(manager);
        double projectNorth = SyrarixData.GlobalSettings.ProjectNorth.CurrentValue;
        // World-space points are rebuilt only when the geometry cache, center, radius or project
        // north changed since the last draw.
        EnsureSunPathDisplayGeometry(geometry, center, radius, projectNorth);

        DisplayPipeline display = e.Display;
        using (new DisplayPipelineClipScope(display))
        {
            display.PushDepthTesting(true);
            display.PushDepthWriting(false);
            try
            {
                using (new OpenGL.OpenGLStateScope(false))
                {
                    // LEQUAL lets lines that lie exactly on already-drawn depth values pass the
                    // depth test.
                    OpenGL.GLWrapper.glDepthFunc(OpenGL.GLWrapper.GL_LEQUAL);
                    Color chartColor = manager.SunPathChartColor.Color;
                    DrawSunPathHorizon(display, center, radius, _sunPathDisplayCardinalDirections, chartColor);
                    var analemmaColor = SunPathChartColor(chartColor, SunPathAnalemmaAlpha);
                    var keyDateColor = SunPathChartColor(chartColor, SunPathKeyDateAlpha);
                    DrawSunPathPolylines(display, _sunPathDisplayAnalemmas, analemmaColor, 1);
                    DrawSunPathPolylines(display, _sunPathDisplayKeyDates, keyDateColor, 2);

                    Color sunPathColor = manager.SunPathColor.Color;
                    DrawSunPathPolyline(display, _sunPathDisplayDayPath, sunPathColor, 3);
                    DrawSunPathCurrentSun(display, center, radius, geometry.CurrentSun, arrowLength,
                        FormatSunPathTime(manager.ShadowHour.CurrentValue), sunPathColor);
                }
            }
            finally
            {
                display.PopDepthWriting();
                display.PopDepthTesting();
            }
        }
    }

    /// <summary>
    /// Exact equality is used for center, radius and north, so any change, however small, rebuilds
    /// the polylines, while an unchanged frame reuses the arrays.
    /// </summary>
    private void EnsureSunPathDisplayGeometry(SunPathGeometryCache geometry, Point3d center, double radius, double projectNorth)
    {
        if (ReferenceEquals(_sunPathDisplaySource, geometry) &&
            _sunPathDisplayCenter == center &&
            _sunPathDisplayRadius == radius &&
            _sunPathDisplayProjectNorth == projectNorth)
        {
            return;
        }

        _sunPathDisplayAnalemmas = BuildSunPathPolylines(center, radius, geometry.AnalemmaPaths);
        _sunPathDisplayKeyDates = BuildSunPathPolylines(center, radius, geometry.KeyDatePaths);
        _sunPathDisplayDayPath = BuildSunPathPolyline(center, radius, geometry.DayPath);
        // Unit directions before rotation: +Y, +X, -Y and -X, matching the label order N, E, S and
        // W.
        _sunPathDisplayCardinalDirections = new[]
        {
            SunPathCardinalDirection(0f, 1f, projectNorth),
            SunPathCardinalDirection(1f, 0f, projectNorth),
            SunPathCardinalDirection(0f, -1f, projectNorth),
            SunPathCardinalDirection(-1f, 0f, projectNorth),
        };
        _sunPathDisplaySource = geometry;
        _sunPathDisplayCenter = center;
        _sunPathDisplayRadius = radius;
        _sunPathDisplayProjectNorth = projectNorth;
    }

    private static Point3d[][] BuildSunPathPolylines(Point3d center, double radius, Vector3f[][] paths)
    {
        if (paths == null || paths.Length == 0)
            return Array.Empty<Point3d[]>();

        Point3d[][] polylines = new Point3d[paths.Length][];
        for (int i = 0; i < paths.Length; i++)
        {
            polylines[i] = BuildSunPathPolyline(center, radius, paths[i]);
        }

        return polylines;
    }

    /// <summary>
    /// Fewer than two vectors cannot form a polyline and give an empty array, which the draw
    /// helpers skip.
    /// </summary>
    private static Point3d[] BuildSunPathPolyline(Point3d center, double radius, Vector3f[] vectors)
    {
        if (vectors == null || vectors.Length < 2)
            return Array.Empty<Point3d>();

        var points = new Point3d[vectors.Length];
        for (int i = 0; i < vectors.Length; i++)
        {
            points[i] = SunVectorToPoint(center, radius, vectors[i]);
        }

        return points;
    }

    /// <summary>
    /// Month is clamped to 1–12, day to the month's length and hour to 0–23 before the cache check.
    /// A failed build stores the empty cache but still records the inputs, so the failure is not
    /// retried until an input changes.
    /// </summary>
    private SunPathGeometryCache GetSunPathGeometry(SunlightManager manager)
    {
        double latitude = SyrarixData.GlobalSettings.Latitude;
        double longitude = SyrarixData.GlobalSettings.Longitude;
        double projectNorth = SyrarixData.GlobalSettings.ProjectNorth.CurrentValue;
        int month = Math.Clamp((int)manager.StartMonth.CurrentValue, 1, 12);
        int day = ClampDay(month, (int)manager.StartDay.CurrentValue);
        int hour = Math.Clamp((int)manager.ShadowHour.CurrentValue, 0, 23);

        if (IsSunPathCacheCurrent(latitude, longitude, projectNorth, month, day, hour))
            return _sunPathGeometryCache;

        try
        {
            var dayPath = BuildCurrentDaySunPath(latitude, longitude, projectNorth, month, day);
            var analemmas = BuildAnalemmaSunPaths(latitude, longitude, projectNorth);
            var keyDates = BuildKeyDateSunPaths(latitude, longitude, projectNorth, month, day);
            Vector3f currentSun = Helpers.ApplyProjectNorthRotation(
                Helpers.GenerateSunVectorAtTime(
                    latitude,
                    longitude,
                    month,
                    day,
                    hour,
                    SolarTimeMode.CivilLocalTime),
                projectNorth);

            _sunPathGeometryCache = new SunPathGeometryCache(dayPath, analemmas, keyDates, currentSun);
        }
        catch
        {
            _sunPathGeometryCache = SunPathGeometryCache.Empty;
        }

        _sunPathCacheLatitude = latitude;
        _sunPathCacheLongitude = longitude;
        _sunPathCacheProjectNorth = projectNorth;
        _sunPathCacheMonth = month;
        _sunPathCacheDay = day;
        _sunPathCacheHour = hour;
        return _sunPathGeometryCache;
    }

    /// <summary>
    /// Location and north are compared within 1e-7; month, day and hour must match exactly.
    /// </summary>
    private bool IsSunPathCacheCurrent(
        double latitude,
        double longitude,
        double projectNorth,
        int month,
        int day,
        int hour)
    {
        return Math.Abs(_sunPathCacheLatitude - latitude) < 1e-7 &&
               Math.Abs(_sunPathCacheLongitude - longitude) < 1e-7 &&
               Math.Abs(_sunPathCacheProjectNorth - projectNorth) < 1e-7 &&
               _sunPathCacheMonth == month &&
               _sunPathCacheDay == day &&
               _sunPathCacheHour == hour;
    }

    /// <summary>
    /// Samples the whole day, with minute 1440 rolling over to the next midnight through
    /// AddMinutes. Samples below the horizon are dropped, and a horizon point is inserted wherever
    /// visibility flips between neighbours, so the path starts and ends on the horizon circle.
    /// </summary>
    private static Vector3f[] BuildCurrentDaySunPath(
        double latitude,
        double longitude,
        double projectNorth,
        int month,
        int day)
    {
        // A fixed leap year is used for every date, so ClampDay allows day 29 in February.
        DateTime date = new DateTime(2020, month, day);
        var vectors = new List<Vector3f>();
        Vector3f previous = default;
        bool hasPrevious = false;
        bool previousVisible = false;

        for (int minuteOfDay = 0; minuteOfDay <= 1440; minuteOfDay += SunPathDayStepMinutes)
        {
            Vector3f current = GenerateSunPathVector(latitude, longitude, projectNorth, date, minuteOfDay);
            bool currentVisible = IsVisibleSunVector(current);

            if (hasPrevious && currentVisible != previousVisible)
            {
                vectors.Add(InterpolateHorizonSunVector(previous, current));
            }

            if (currentVisible)
                vectors.Add(current);

            previous = current;
            previousVisible = currentVisible;
            hasPrevious = true;
        }

        return vectors.ToArray();
    }

    /// <summary>
    /// For each whole hour, samples the sun weekly through the year and splits the result into
    /// separate segments at horizon crossings and at jumps longer than the chord limit. Segments
    /// with fewer than two points are discarded.
    /// </summary>
    private static Vector3f[][] BuildAnalemmaSunPaths(double latitude, double longitude, double projectNorth)
    {
        var paths = new List<Vector3f[]>();
        DateTime start = new DateTime(2020, 1, 1);

        for (int hour = 0; hour < 24; hour++)
        {
            var segment = new List<Vector3f>();
            Vector3f previous = default;
            bool hasPrevious = false;
            bool previousVisible = false;

            for (int dayOfYear = 1; dayOfYear <= 366; dayOfYear += SunPathAnalemmaDayStep)
            {
                DateTime date = start.AddDays(dayOfYear - 1);
                Vector3f current = GenerateSunPathVector(latitude, longitude, projectNorth, date, hour * 60);
                bool currentVisible = IsVisibleSunVector(current);

                // Going below the horizon closes the segment at the crossing point, and coming
                // back above it starts a new segment at the crossing point.
                if (hasPrevious && currentVisible != previousVisible)
                {
                    Vector3f horizonPoint = InterpolateHorizonSunVector(previous, current);
                    if (previousVisible)
                    {
                        segment.Add(horizonPoint);
                        AddAnalemmaSegment(paths, segment);
                        segment.Clear();
                    }
                    else
                    {
                        segment.Add(horizonPoint);
                    }
                }

                if (currentVisible)
                {
                    // A long jump between visible samples starts a new segment, so no straight
                    // line is drawn across a gap.
                    if (segment.Count > 0 &&
                        SunVectorChordLength(segment[segment.Count - 1], current) > SunPathAnalemmaMaxChordLength)
                    {
                        AddAnalemmaSegment(paths, segment);
                        segment.Clear();
                    }

                    segment.Add(current);
                }
                else if (!previousVisible)
                {
                    AddAnalemmaSegment(paths, segment);
                    segment.Clear();
                }

                previous = current;
                previousVisible = currentVisible;
                hasPrevious = true;
            }

            AddAnalemmaSegment(paths, segment);
        }

        return paths.ToArray();
    }

    /// <summary>
    /// Each key date's full-day path is added when it has at least two points; the date equal to
    /// the selected one is left out.
    /// </summary>
    private static Vector3f[][] BuildKeyDateSunPaths(
        double latitude,
        double longitude,
        double projectNorth,
        int currentMonth,
        int currentDay)
    {
        var paths = new List<Vector3f[]>(SunPathKeyDates.Length);
        foreach (DateTime keyDate in SunPathKeyDates)
        {
            if (keyDate.Month == currentMonth && keyDate.Day == currentDay)
                continue;

            Vector3f[] path = BuildCurrentDaySunPath(latitude, longitude, projectNorth, keyDate.Month, keyDate.Day);
            if (path.Length > 1)
                paths.Add(path);
        }

        return paths.ToArray();
    }

    /// <summary>
    /// Builds the timestamp from the date plus the minute offset and returns the civil-local-time
    /// sun vector rotated by project north.
    /// </summary>
    private static Vector3f GenerateSunPathVector(
        double latitude,
        double longitude,
        double projectNorth,
        DateTime date,
        int minuteOfDay)
    {
        DateTime time = date.AddMinutes(minuteOfDay);
        Vector3f rawSun = Helpers.GenerateSunVectorAtTime(
            latitude,
            longitude,
            time.Month,
            time.Day,
            time.Hour,
            time.Minute,
            true,
            SolarTimeMode.CivilLocalTime);
        return Helpers.ApplyProjectNorthRotation(rawSun, projectNorth);
    }

    /// <summary>
    /// Finds where the Z component crosses zero by linear interpolation, then projects that point
    /// onto the horizon and normalises it. Start Z 0.2 and end Z -0.1 give t = 0.2 / 0.3 ≈ 0.667.
    /// If Z does not change, the midpoint is used, and a near-zero horizontal length is returned
    /// without normalising.
    /// </summary>
    private static Vector3f InterpolateHorizonSunVector(Vector3f start, Vector3f end)
    {
        double deltaZ = start.Z - end.Z;
        double t = Math.Abs(deltaZ) > 1e-8 ? start.Z / deltaZ : 0.5;
        t = Math.Clamp(t, 0.0, 1.0);

        double x = start.X + (end.X - start.X) * t;
        double y = start.Y + (end.Y - start.Y) * t;
        double length = Math.Sqrt(x * x + y * y);
        if (length <= 1e-8)
            return new Vector3f((float)x, (float)y, 0f);

        return new Vector3f((float)(x / length), (float)(y / length), 0f);
    }

    private static void AddAnalemmaSegment(List<Vector3f[]> paths, List<Vector3f> segment)
    {
        if (segment.Count > 1)
            paths.Add(segment.ToArray());
    }

    /// <summary>
    /// Keeps the day inside the month, so day 31 in April becomes 30 and day 0 becomes 1.
    /// </summary>
    private static int ClampDay(int month, int day)
    {
        return Math.Clamp(day, 1, DateTime.DaysInMonth(2020, month));
    }

    /// <summary>
    /// A vector counts as visible only when it is above the horizon by more than 1e-4; the second
    /// test rejects a vector that is zero in every component.
    /// </summary>
    private static bool IsVisibleSunVector(Vector3f vector)
    {
        return vector.Z > 1e-4f &&
               (Math.Abs(vector.X) > 1e-4f || Math.Abs(vector.Y) > 1e-4f || Math.Abs(vector.Z) > 1e-4f);
    }

    private static double SunVectorChordLength(Vector3f a, Vector3f b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        double dz = a.Z - b.Z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// The horizon circle lies in a world-XY plane through the center.
    /// </summary>
    private static void DrawSunPathHorizon(
        DisplayPipeline display,
        Point3d center,
        double radius,
        Vector3d[] cardinalDirections,
        Color chartColor)
    {
        Plane plane = Plane.WorldXY;
        plane.Origin = center;
        display.DrawCircle(new Circle(plane, radius), SunPathChartColor(chartColor, SunPathHorizonAlpha), 2);
        DrawSunPathCardinalMarkers(display, center, radius, cardinalDirections, chartColor);
    }

    private static void DrawSunPathCardinalMarkers(
        DisplayPipeline display,
        Point3d center,
        double radius,
        Vector3d[] cardinalDirections,
        Color chartColor)
    {
        if (cardinalDirections == null || cardinalDirections.Length != SunPathCardinalLabels.Length)
            return;

        // Markers scale with the radius: for radius 100 the tick runs from 98.25 to 101.75 along
        // each direction, and the label sits at 109 with a height of 6.
        double tickLength = radius * 0.035;
        double labelOffset = radius * 0.09;
        double labelHeight = radius * 0.06;

        for (int i = 0; i < cardinalDirections.Length; i++)
        {
            DrawSunPathCardinalMarker(
                display,
                center,
                radius,
                tickLength,
                labelOffset,
                labelHeight,
                SunPathCardinalLabels[i],
                cardinalDirections[i],
                chartColor);
        }
    }

    private static Vector3d SunPathCardinalDirection(float x, float y, double projectNorth)
    {
        Vector3f direction = Helpers.ApplyProjectNorthRotation(new Vector3f(x, y, 0f), projectNorth);
        return new Vector3d(direction.X, direction.Y, 0.0);
    }

    private static void DrawSunPathCardinalMarker(
        DisplayPipeline display,
        Point3d center,
        double radius,
        double tickLength,
        double labelOffset,
        double labelHeight,
        string label,
        Vector3d direction,
        Color chartColor)
    {
        Point3d tickStart = center + direction * (radius - tickLength * 0.5);
        Point3d tickEnd = center + direction * (radius + tickLength * 0.5);
        Point3d labelPoint = center + direction * (radius + labelOffset);
        var markerColor = SunPathChartColor(chartColor, SunPathHorizonAlpha);
        display.DrawLine(new Line(tickStart, tickEnd), markerColor, 2);

        Plane plane = Plane.WorldXY;
        plane.Origin = labelPoint;
        display.Draw3dText(
            label,
            markerColor,
            plane,
            labelHeight,
            "Arial",
            bold: false,
            italic: false,
            TextHorizontalAlignment.Center,
            TextVerticalAlignment.Middle);
    }

    /// <summary>
    /// The requested alpha is multiplied by the colour's own alpha fraction: alpha 118 stays 118
    /// for an opaque colour and becomes round(118 × 128/255) = 59 for a colour with alpha 128.
    /// </summary>
    private static Color SunPathChartColor(Color color, int alpha)
    {
        int restoredAlpha = (int)Math.Round(alpha * (color.A / 255.0));
        return Color.FromArgb(Math.Clamp(restoredAlpha, 0, 255), color.R, color.G, color.B);
    }

    private static void DrawSunPathPolylines(
        DisplayPipeline display,
        Point3d[][] polylines,
        Color color,
        int thickness)
    {
        if (polylines == null)
            return;

        foreach (Point3d[] polyline in polylines)
        {
            DrawSunPathPolyline(display, polyline, color, thickness);
        }
    }

    private static void DrawSunPathPolyline(
        DisplayPipeline display,
        Point3d[] points,
        Color color,
        int thickness)
    {
        if (points == null || points.Length < 2)
            return;

        display.DrawPolyline(points, color, thickness);
    }

    /// <summary>
    /// Nothing is drawn for a sun at or below the horizon. The sphere radius is 2.5% of the chart
    /// radius but at least 12 model tolerances, so radius 50 with tolerance 0.01 gives 1.25. The
    /// arrow points from the sun toward the opposite direction of the sun vector, with the set
    /// arrow length.
    /// </summary>
    private static void DrawSunPathCurrentSun(
        DisplayPipeline display,
        Point3d center,
        double radius,
        Vector3f currentSun,
        double arrowLength,
        string timeLabel,
        Color color)
    {
        if (!IsVisibleSunVector(currentSun))
            return;

        Point3d sunPoint = SunVectorToPoint(center, radius, currentSun);
        double absTol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? RhinoMath.ZeroTolerance;
        double sphereRadius = Math.Max(radius * 0.025, absTol * 12.0);
        display.DrawSphere(new Sphere(sunPoint, sphereRadius), color, 16);
        DrawSunPathTimeLabel(display, sunPoint, radius, timeLabel, color);

        if (arrowLength <= RhinoMath.ZeroTolerance)
            return;

        var dir = new Vector3d(-currentSun.X, -currentSun.Y, -currentSun.Z);
        if (!dir.Unitize())
            return;

        Point3d arrowTip = sunPoint + dir * arrowLength;
        display.DrawLineArrow(new Line(sunPoint, arrowTip), color, 3, 3.6);
    }

    private static void DrawSunPathTimeLabel(
        DisplayPipeline display,
        Point3d sunPoint,
        double radius,
        string timeLabel,
        Color color)
    {
        // The label is offset diagonally by 4.5% of the radius, or at least 20 tolerances, and
        // drawn as 13-point screen text.
        if (string.IsNullOrWhiteSpace(timeLabel))
            return;

        double absTol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? RhinoMath.ZeroTolerance;
        double offset = Math.Max(radius * 0.045, absTol * 20.0);
        Point3d labelPoint = sunPoint + new Vector3d(offset, offset, offset);
        display.Draw2dText(timeLabel, color, labelPoint, false, 13, "Arial");
    }

    /// <summary>
    /// Rounds hours to whole minutes and wraps them into one day: 13.5 gives 810 minutes and
    /// "13:30", 24.0 gives "00:00", and -0.25 gives -15, which wraps to 1425 and "23:45".
    /// </summary>
    private static string FormatSunPathTime(double hourValue)
    {
        int wholeMinutes = (int)Math.Round(hourValue * 60.0);
        int minutes = ((wholeMinutes % 1440) + 1440) % 1440;
        int hour = minutes / 60;
        int minute = minutes % 60;
        return $"{hour:00}:{minute:00}";
    }

    /// <summary>
    /// Scales the unit sun vector by the radius and adds the center, so all points lie on the dome
    /// around the center.
    /// </summary>
    private static Point3d SunVectorToPoint(Point3d center, double radius, Vector3f vector)
    {
        return new Point3d(
            center.X + vector.X * radius,
            center.Y + vector.Y * radius,
            center.Z + vector.Z * radius);
    }

    /// <summary>
    /// Draws the queued outlines, shadow wires and vegetation wires in that order, and clears all
    /// three queues even if drawing fails.
    /// </summary>
    private void DrawQueuedSelectionOverlays(DrawEventArgs e)
    {
        if (_selectionOverlayRequests.Count == 0 &&
            _shadowSelectionWireRequests.Count == 0 &&
            _vegetationSelectionWireRequests.Count == 0)
        {
            return;
        }

        try
        {
            foreach (SelectionOverlayRequest request in _selectionOverlayRequests)
            {
                DrawSelectionOverlay(e, request);
            }

            foreach (ShadowSelectionWireRequest request in _shadowSelectionWireRequests)
            {
                DrawShadowSelectionWire(e, request);
            }

            foreach (VegetationSelectionWireRequest request in _vegetationSelectionWireRequests)
            {
                DrawVegetationSelectionWire(e, request);
            }
        }
        finally
        {
            _selectionOverlayRequests.Clear();
            _shadowSelectionWireRequests.Clear();
            _vegetationSelectionWireRequests.Clear();
        }
    }

    /// <summary>
    /// Sets projection, depth, texturing and alpha testing once for the whole batch and draws each
    /// valid request; when the composed transform changes, the model transform is pushed again and
    /// the modelview reloaded. Blend mode multiplies with the frame buffer and uses polygon offset.
    /// Point clouds and clip sections follow the meshes.
    /// </summary>
    private void DrawAnalysisMeshBatch(DrawEventArgs e, List<AnalysisDrawRequest> requests, bool blend)
    {
        if (requests == null || requests.Count == 0)
            return;

        DisplayPipeline display = e.Display;
        using (new DisplayPipelineClipScope(display))
        {
            display.PushDepthTesting(true);
            display.PushDepthWriting(true);
            display.PushCullFaceMode(CullFaceMode.DrawFrontAndBack);

            bool modelTransformPushed = false;
            Transform activeModelTransform = Transform.Unset;

            try
            {
                using (new OpenGL.OpenGLStateScope(true))
                {
                    using (new OpenGLClippingPlaneScope(e))
                    {
                        OpenGL.GLWrapper.glMatrixMode(OpenGL.GLWrapper.GL_PROJECTION);
                        OpenGL.GLWrapper.glLoadMatrixf(display.GetOpenGLCameraToClip());

                        if (blend)
                        {
                            OpenGL.GLWrapper.glDepthFunc(OpenGL.GLWrapper.GL_LEQUAL);
                            OpenGL.GLWrapper.glEnable(OpenGL.GLWrapper.GL_POLYGON_OFFSET_FILL);
                            OpenGL.GLWrapper.glPolygonOffset(-1f, -1f);
                            OpenGL.GLWrapper.glEnable(OpenGL.GLWrapper.GL_BLEND);
                            OpenGL.GLWrapper.glBlendFunc(OpenGL.GLWrapper.GL_DST_COLOR, OpenGL.GLWrapper.GL_ZERO);
                        }

                        OpenGL.GLWrapper.glColor4f(1f, 1f, 1f, 1f);
                        OpenGL.GLWrapper.glEnable(OpenGL.GLWrapper.GL_TEXTURE_2D);
                        OpenGL.GLWrapper.glEnable(OpenGL.GLWrapper.GL_ALPHA_TEST);
                        OpenGL.GLWrapper.glAlphaFunc(OpenGL.GLWrapper.GL_GREATER, 0.0f);

                        foreach (AnalysisDrawRequest request in requests)
                        {
                            AnalysisMesh analysisMesh = request.AnalysisMesh;
                            MeshBuffers buffers = request.Buffers;
                            // Requests with missing buffers, an index buffer, indices or a texture
                            // are skipped.
                            if (analysisMesh == null ||
                                buffers == null ||
                                buffers.VaoId == 0 ||
                                buffers.DrawIbo == 0 ||
                                buffers.DrawIndexCount == 0 ||
                                buffers.TextureId == 0)
                            {
                                continue;
                            }

                            Transform requestTransform = analysisMesh.ComposeDisplayTransform(request.DisplayTransform);
                            // Consecutive requests with close transforms share one pushed model
                            // transform, so a pop and push is saved for each of them.
                            if (!modelTransformPushed || !TransformsAreClose(activeModelTransform, requestTransform))
                            {
                                if (modelTransformPushed)
                                    display.PopModelTransform();

                                display.PushModelTransform(requestTransform);
                                modelTransformPushed = true;
                                activeModelTransform = requestTransform;
                                _modelMatrix = display.GetOpenGLWorldToCamera(true);
                                OpenGL.GLWrapper.glMatrixMode(OpenGL.GLWrapper.GL_MODELVIEW);
                                OpenGL.GLWrapper.glLoadMatrixf(_modelMatrix);
                            }

                            DrawAnalysisMeshBuffers(analysisMesh, buffers);
                        }

                        if (modelTransformPushed)
                        {
                            display.PopModelTransform();
                            modelTransformPushed = false;
                        }

                        OpenGL.GLWrapper.glBindVertexArray(0);
                        OpenGL.GLWrapper.glBindTexture(OpenGL.GLWrapper.GL_TEXTURE_2D, 0);
                        OpenGL.GLWrapper.glDisable(OpenGL.GLWrapper.GL_TEXTURE_2D);

                        DrawAnalysisPointClouds(e, requests);
                    }
                }

                // Clip sections are drawn after the GL state scope has been restored.
                DrawAnalysisClipSections(e, requests);
            }
            finally
            {
                if (modelTransformPushed)
                    display.PopModelTransform();

                OpenGL.GLWrapper.glBindVertexArray(0);

                display.PopCullFaceMode();
                display.PopDepthWriting();
                display.PopDepthTesting();
            }
        }
    }

    /// <summary>
    /// Scratch list shared by all instances and reused on every call instead of allocating a new
    /// one.
    /// </summary>
    private static readonly List<DisplayClipPlaneEquation> _clipSectionPlaneScratch = new(6);

    /// <summary>
    /// Does nothing when the viewport has no active clip planes; otherwise draws each textured
    /// request's section at its composed transform.
    /// </summary>
    private static void DrawAnalysisClipSections(DrawEventArgs e, List<AnalysisDrawRequest> requests)
    {
        var clipPlanes = _clipSectionPlaneScratch;
        clipPlanes.Clear();
        DisplayClipPlaneProvider.GetActiveClipPlanes(e?.RhinoDoc, e?.Viewport, clipPlanes);
        if (clipPlanes.Count == 0)
            return;

        foreach (AnalysisDrawRequest request in requests)
        {
            if (request.AnalysisMesh == null ||
                request.Buffers == null ||
                request.Buffers.TextureId == 0)
            {
                continue;
            }

            AnalysisClipSectionDrawer.Draw(
                e,
                request.AnalysisMesh,
                request.AnalysisMesh.ComposeDisplayTransform(request.DisplayTransform),
                clipPlanes);
        }
    }

    /// <summary>
    /// With back results and a back texture, front faces are drawn with the front texture and back
    /// faces with the back texture, using face culling. Meshes that support two-sided results
    /// without a back texture get a flat grey back face. All others are drawn once with both faces.
    /// </summary>
    private static void DrawAnalysisMeshBuffers(AnalysisMesh analysisMesh, MeshBuffers buffers)
    {
        OpenGL.GLWrapper.glBindVertexArray(buffers.VaoId);
        OpenGL.GLWrapper.glBindBuffer(OpenGL.GLWrapper.GL_ELEMENT_ARRAY_BUFFER, buffers.DrawIbo);

        if (analysisMesh.HasBackResults && buffers.BackTextureId != 0)
        {
            OpenGL.GLWrapper.glEnable(OpenGL.GLWrapper.GL_CULL_FACE);
            OpenGL.GLWrapper.glCullFace(OpenGL.GLWrapper.GL_BACK);
            OpenGL.GLWrapper.glBindTexture(OpenGL.GLWrapper.GL_TEXTURE_2D, buffers.TextureId);
            OpenGL.GLWrapper.glDrawElements(
                OpenGL.GLWrapper.GL_TRIANGLES, buffers.DrawIndexCount, OpenGL.GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);

            OpenGL.GLWrapper.glCullFace(OpenGL.GLWrapper.GL_FRONT);
            OpenGL.GLWrapper.glBindTexture(OpenGL.GLWrapper.GL_TEXTURE_2D, buffers.BackTextureId);
            OpenGL.GLWrapper.glDrawElements(
                OpenGL.GLWrapper.GL_TRIANGLES, buffers.DrawIndexCount, OpenGL.GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);

            OpenGL.GLWrapper.glDisable(OpenGL.GLWrapper.GL_CULL_FACE);
            return;
        }

        if (analysisMesh.SupportsTwoSidedResults)
        {
            DrawSingleSidedAnalysisMeshWithInactiveBackFace(buffers);
            return;
        }

        OpenGL.GLWrapper.glBindTexture(OpenGL.GLWrapper.GL_TEXTURE_2D, buffers.TextureId);
        OpenGL.GLWrapper.glDrawElements(
            OpenGL.GLWrapper.GL_TRIANGLES, buffers.DrawIndexCount, OpenGL.GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);
    }

    /// <summary>
    /// The front faces are textured, and the back faces are drawn untextured in the
    /// InactiveBackFaceShade grey. Colour, texturing and culling are restored afterwards so the
    /// next mesh in a batch is unaffected.
    /// </summary>
    private static void DrawSingleSidedAnalysisMeshWithInactiveBackFace(MeshBuffers buffers)
    {
        OpenGL.GLWrapper.glEnable(OpenGL.GLWrapper.GL_CULL_FACE);
        OpenGL.GLWrapper.glCullFace(OpenGL.GLWrapper.GL_BACK);
        OpenGL.GLWrapper.glColor4f(1f, 1f, 1f, 1f);
        OpenGL.GLWrapper.glEnable(OpenGL.GLWrapper.GL_TEXTURE_2D);
        OpenGL.GLWrapper.glBindTexture(OpenGL.GLWrapper.GL_TEXTURE_2D, buffers.TextureId);
        OpenGL.GLWrapper.glDrawElements(
            OpenGL.GLWrapper.GL_TRIANGLES, buffers.DrawIndexCount, OpenGL.GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);

        OpenGL.GLWrapper.glCullFace(OpenGL.GLWrapper.GL_FRONT);
        OpenGL.GLWrapper.glBindTexture(OpenGL.GLWrapper.GL_TEXTURE_2D, 0);
        OpenGL.GLWrapper.glDisable(OpenGL.GLWrapper.GL_TEXTURE_2D);
        OpenGL.GLWrapper.glColor4f(InactiveBackFaceShade, InactiveBackFaceShade, InactiveBackFaceShade, 1f);
        OpenGL.GLWrapper.glDrawElements(
            OpenGL.GLWrapper.GL_TRIANGLES, buffers.DrawIndexCount, OpenGL.GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);

        OpenGL.GLWrapper.glColor4f(1f, 1f, 1f, 1f);
        OpenGL.GLWrapper.glEnable(OpenGL.GLWrapper.GL_TEXTURE_2D);
        OpenGL.GLWrapper.glDisable(OpenGL.GLWrapper.GL_CULL_FACE);
    }

    private static void DrawAnalysisPointCloud(DrawEventArgs e, AnalysisMesh analysisMesh)
    {
        AnalysisPointCloudDrawer.Draw(e, analysisMesh);
    }

    private static void DrawAnalysisPointClouds(DrawEventArgs e, List<AnalysisDrawRequest> requests)
    {
        var analysisMeshes = new List<AnalysisMesh>(requests.Count);
        foreach (AnalysisDrawRequest request in requests)
        {
            if (request.DrawPointCloud && request.AnalysisMesh != null)
                analysisMeshes.Add(request.AnalysisMesh);
        }

        AnalysisPointCloudDrawer.Draw(e, analysisMeshes);
    }

    /// <summary>
    /// Draws the mesh as lines over its triangles in the selection colour, using the non-draw index
    /// buffer. Lines are 2 pixels wide and ignore depth when the overlay must be in front, and 1
    /// pixel wide with LEQUAL depth otherwise.
    /// </summary>
    private void DrawSelectionOverlay(DrawEventArgs e, SelectionOverlayRequest request)
    {
        GLBuffersBase buffers = request.Buffers;
        if (request.AnalysisMesh == null || buffers == null || buffers.VaoId == 0 || buffers.IndexCount == 0)
            return;

        DisplayPipeline display = e.Display;
        using (new DisplayPipelineClipScope(display))
        {
            display.PushModelTransform(request.AnalysisMesh.ComposeDisplayTransform(request.DisplayTransform));
            display.PushDepthTesting(!request.AlwaysInFront);
            display.PushDepthWriting(false);
            display.PushCullFaceMode(CullFaceMode.DrawFrontAndBack);

            try
            {
                using (new OpenGL.OpenGLStateScope(true))
                {
                    using (new OpenGLClippingPlaneScope(e))
                    {
                        float[] projection = display.GetOpenGLCameraToClip();
                        OpenGL.GLWrapper.glMatrixMode(OpenGL.GLWrapper.GL_PROJECTION);
                        OpenGL.GLWrapper.glLoadMatrixf(projection);

                        _modelMatrix = display.GetOpenGLWorldToCamera(true);
                        OpenGL.GLWrapper.glMatrixMode(OpenGL.GLWrapper.GL_MODELVIEW);
                        OpenGL.GLWrapper.glLoadMatrixf(_modelMatrix);

                        OpenGL.GLWrapper.glDepthFunc(OpenGL.GLWrapper.GL_LEQUAL);
                        OpenGL.GLWrapper.glDisable(OpenGL.GLWrapper.GL_TEXTURE_2D);
                        OpenGL.GLWrapper.glPolygonMode(OpenGL.GLWrapper.GL_FRONT_AND_BACK, OpenGL.GLWrapper.GL_LINE);
                        OpenGL.GLWrapper.glLineWidth(request.AlwaysInFront ? 2f : 1f);
                        OpenGL.GLWrapper.glColor4f(
                            request.Color.R / 255f,
                            request.Color.G / 255f,
                            request.Color.B / 255f,
                            1f);

                        OpenGL.GLWrapper.glBindVertexArray(buffers.VaoId);
                        OpenGL.GLWrapper.glBindBuffer(OpenGL.GLWrapper.GL_ELEMENT_ARRAY_BUFFER, buffers.Ibo);
                        OpenGL.GLWrapper.glDrawElements(
                            OpenGL.GLWrapper.GL_TRIANGLES,
                            buffers.IndexCount,
                            OpenGL.GLWrapper.GL_UNSIGNED_INT,
                            IntPtr.Zero);
                    }
                }
            }
            finally
            {
                OpenGL.GLWrapper.glBindVertexArray(0);
                display.PopCullFaceMode();
                display.PopDepthWriting();
                display.PopDepthTesting();
                display.PopModelTransform();
            }
        }
    }

    /// <summary>
    /// Draws the scene mesh's wires at the composed transform; lines are thicker and ignore depth
    /// when the wire must be in front.
    /// </summary>
    private static void DrawShadowSelectionWire(DrawEventArgs e, ShadowSelectionWireRequest request)
    {
        Mesh mesh = request.Mesh?.SceneMesh;
        if (e?.Display is null || mesh is null)
            return;

        DisplayPipeline display = e.Display;
        using (new DisplayPipelineClipScope(display))
        {
            display.PushModelTransform(request.Mesh.ComposeDisplayTransform(request.DisplayTransform));
            display.PushDepthTesting(!request.AlwaysInFront);
            display.PushDepthWriting(false);
            try
            {
                using (new OpenGL.OpenGLStateScope(false))
                {
                    OpenGL.GLWrapper.glDepthFunc(OpenGL.GLWrapper.GL_LEQUAL);
                    OpenGL.GLWrapper.glLineWidth(request.AlwaysInFront ? 2f : 1f);
                        display.DrawMeshWires(mesh, request.Color);
                }
            }
            finally
            {
                display.PopDepthWriting();
                display.PopDepthTesting();
                display.PopModelTransform();
            }
        }
    }

    /// <summary>
    /// Fetches fresh preview meshes for the vegetation, draws their wires and disposes them;
    /// nothing is drawn when the object is gone or has no preview.
    /// </summary>
    private static void DrawVegetationSelectionWire(DrawEventArgs e, VegetationSelectionWireRequest request)
    {
        if (e?.Display is null || RhinoDoc.ActiveDoc?.Objects.FindId(request.Id) is not VegetationElement vegetation)
            return;

        if (!vegetation.TryGetActiveSeasonPreviewMeshes(out Mesh branchMesh, out Mesh crownMesh))
            return;

        DisplayPipeline display = e.Display;
        using (new DisplayPipelineClipScope(display))
        {
            display.PushModelTransform(request.DisplayTransform);
            display.PushDepthTesting(!request.AlwaysInFront);
            display.PushDepthWriting(false);
            try
            {
                if (branchMesh is not null)
                    display.DrawMeshWires(branchMesh, request.Color, ContextSelectionWireThickness);
                if (crownMesh is not null)
                    display.DrawMeshWires(crownMesh, request.Color, ContextSelectionWireThickness);
            }
            finally
            {
                display.PopDepthWriting();
                display.PopDepthTesting();
                display.PopModelTransform();
                branchMesh?.Dispose();
                crownMesh?.Dispose();
            }
        }
    }

    /// <summary>
    /// Identity projection and modelview mean the overlay geometry is given directly in clip space.
    /// Blending uses source alpha, and depth is tested and, when requested, written from the
    /// shader's alpha-derived depth. Nothing is drawn when the texture is missing or the shader is
    /// unavailable.
    /// </summary>
    private void DrawShadowOverlay(DrawEventArgs e, MapTileBuffers buffers, bool writeDepth = false)
    {
        if (buffers == null || buffers.TextureId == 0)
        {
            return;
        }

        if (!EnsureShadowOverlayShader())
        {
            return;
        }

        e.Display.PushDepthTesting(true);
        e.Display.PushDepthWriting(writeDepth);

        try
        {
            using (new OpenGL.OpenGLStateScope(true))
            {
                OpenGL.GLWrapper.glMatrixMode(OpenGL.GLWrapper.GL_PROJECTION);
                OpenGL.GLWrapper.glLoadIdentity();
                OpenGL.GLWrapper.glMatrixMode(OpenGL.GLWrapper.GL_MODELVIEW);
                OpenGL.GLWrapper.glLoadIdentity();

                try
                {
                    OpenGL.GLWrapper.glDepthFunc(OpenGL.GLWrapper.GL_LEQUAL);
                    OpenGL.GLWrapper.glEnable(OpenGL.GLWrapper.GL_BLEND);
                    OpenGL.GLWrapper.glBlendFunc(OpenGL.GLWrapper.GL_SRC_ALPHA, OpenGL.GLWrapper.GL_ONE_MINUS_SRC_ALPHA);
                    OpenGL.GLWrapper.glColor4f(1f, 1f, 1f, 1f);

                    OpenGL.GLWrapper.glEnable(OpenGL.GLWrapper.GL_TEXTURE_2D);
                    OpenGL.GLWrapper.glUseProgram(_shadowOverlayProgram);
                    OpenGL.GLWrapper.glActiveTexture(OpenGL.GLWrapper.GL_TEXTURE0);
                    OpenGL.GLWrapper.glBindTexture(OpenGL.GLWrapper.GL_TEXTURE_2D, buffers.TextureId);
                    OpenGL.GLWrapper.glUniform1i(_shadowOverlayColorTex, 0);

                    OpenGL.GLWrapper.glBindVertexArray(buffers.VaoId);
                    OpenGL.GLWrapper.glBindBuffer(OpenGL.GLWrapper.GL_ELEMENT_ARRAY_BUFFER, buffers.Ibo);
                    OpenGL.GLWrapper.glDrawElements(
                        OpenGL.GLWrapper.GL_TRIANGLES,
                        buffers.IndexCount,
                        OpenGL.GLWrapper.GL_UNSIGNED_INT,
                        IntPtr.Zero);
                }
                finally
                {
                    OpenGL.GLWrapper.glBindVertexArray(0);
                    OpenGL.GLWrapper.glActiveTexture(OpenGL.GLWrapper.GL_TEXTURE0);
                    OpenGL.GLWrapper.glBindTexture(OpenGL.GLWrapper.GL_TEXTURE_2D, 0);
                    OpenGL.GLWrapper.glUseProgram(0);
                }
            }
        }
        finally
        {
            e.Display.PopDepthWriting();
            e.Display.PopDepthTesting();
        }
    }

    private static bool HasDrawableShadowOverlay(SunlightManager manager)
    {
        MapTileBuffers buffers = manager?.ShadowMapBuffers;
        return buffers != null &&
            buffers.VboVertices != 0 &&
            buffers.TextureId != 0;
    }

    /// <summary>
    /// Compiles once; a failed compile or a missing sampler uniform leaves the program at 0. The
    /// attempted flag makes every later call return false without trying again.
    /// </summary>
    private static bool EnsureShadowOverlayShader()
    {
        if (_shadowOverlayProgram != 0)
            return true;
        if (_shadowOverlayShaderAttempted)
            return false;

        _shadowOverlayShaderAttempted = true;
        var program = OpenGL.OpenGLPipeline.CompileProgram(
            ShadowOverlayVertexShader,
            ShadowOverlayFragmentShader);
        if (program == null || program.Id == 0)
            return false;

        _shadowOverlayProgram = program.Id;
        _shadowOverlayColorTex = OpenGL.GLWrapper.glGetUniformLocation(_shadowOverlayProgram, "uShadowTex");
        if (_shadowOverlayColorTex < 0)
        {
            OpenGL.GLWrapper.glDeleteProgram(_shadowOverlayProgram);
            _shadowOverlayProgram = 0;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Draws the hovered value as a dot label, only in the viewport the mouse callback last used
    /// and only while the sunlight manager is enabled and the label is not a terrain label.
    /// </summary>
    protected override void DrawOverlay(DrawEventArgs e)
    {
        if (SyrarixData.AnalysisManagerCollection.SunlightManager?.Enabled != true) return;
        if (SyrarixData.MouseCallback?.IsTerrainValueLabel == true) return;
        if (SyrarixData.MouseCallback.Enabled)
        {
            RhinoView lastView = SyrarixData.MouseCallback.LastView;
            if(lastView is not null && e.Viewport.Id == lastView.ActiveViewport.Id)
            {
                var valueLabel = SyrarixData.MouseCallback.ValueLabel;
                if(valueLabel is not null)
                {
                    var pt = SyrarixData.MouseCallback.GetValueLabelScreenPoint(e.Display.DpiScale);
                    e.Display.DrawDot(pt.X, pt.Y, "  " + valueLabel.Text + "  ", Color.Black, Color.White);
                }
            }
        }
    }

    /// <summary>
    /// True for the main viewport of a page layout, not for detail viewports on it.
    /// </summary>
    private static bool IsPageSheetViewport(RhinoViewport viewport)
    {
        return viewport?.ParentView is RhinoPageView pageView &&
               viewport.Id == pageView.MainViewport.Id;
    }

    private static Size GetShadowRenderSize(RhinoViewport viewport)
    {
        Size? captureSize = syrarix.Exporters.Report.ReportCaptureContext.ViewCaptureSize;
        if (captureSize.HasValue && 
            captureSize.Value.Width > 0 &&
            captureSize.Value.Height > 0)
        {
            return captureSize.Value;
        }

        Size viewportSize = viewport?.Size ?? Size.Empty;
        return new Size(
            Math.Max(1, viewportSize.Width),
            Math.Max(1, viewportSize.Height));
    }

    /// <summary>
    /// Draws one analysis mesh on its own with the same face handling as the batch path. Blend
    /// multiplies it over the frame buffer with a polygon offset, which is how results are shown
    /// over pipeline shadows. The clip section is drawn after the pushed display state is restored.
    /// </summary>
    private void DrawOpenGLMesh(
        DrawEventArgs e,
        AnalysisMesh analysisMesh,
        MeshBuffers buffers,
        bool blend,
        Transform transform)
    {
        DisplayPipeline display = e.Display;
        using (new DisplayPipelineClipScope(display))
        {
            display.PushModelTransform(analysisMesh.ComposeDisplayTransform(transform));
            display.PushDepthTesting(true);
            display.PushDepthWriting(true);
            display.PushCullFaceMode(CullFaceMode.DrawFrontAndBack);
            try
            {
                using (new OpenGL.OpenGLStateScope(true))
                {
                    using (new OpenGLClippingPlaneScope(e))
                    {
                        OpenGL.GLWrapper.glMatrixMode(OpenGL.GLWrapper.GL_PROJECTION);
                        OpenGL.GLWrapper.glLoadMatrixf(display.GetOpenGLCameraToClip());

                        _modelMatrix = display.GetOpenGLWorldToCamera(true);
                        OpenGL.GLWrapper.glMatrixMode(OpenGL.GLWrapper.GL_MODELVIEW);
                        OpenGL.GLWrapper.glLoadMatrixf(_modelMatrix);

                        if (blend)
                        {
                            OpenGL.GLWrapper.glDepthFunc(OpenGL.GLWrapper.GL_LEQUAL);
                            OpenGL.GLWrapper.glEnable(OpenGL.GLWrapper.GL_POLYGON_OFFSET_FILL);
                            OpenGL.GLWrapper.glPolygonOffset(-1f, -1f);
                            OpenGL.GLWrapper.glEnable(OpenGL.GLWrapper.GL_BLEND);
                            OpenGL.GLWrapper.glBlendFunc(OpenGL.GLWrapper.GL_DST_COLOR, OpenGL.GLWrapper.GL_ZERO);
                        }
                        OpenGL.GLWrapper.glColor4f(1f, 1f, 1f, 1f);
                        OpenGL.GLWrapper.glEnable(OpenGL.GLWrapper.GL_TEXTURE_2D);

                        // Enable alpha testing to discard fully transparent fragments
                        // This makes fully transparent areas pass through to whatever is behind
                        OpenGL.GLWrapper.glEnable(OpenGL.GLWrapper.GL_ALPHA_TEST);
                        OpenGL.GLWrapper.glAlphaFunc(OpenGL.GLWrapper.GL_GREATER, 0.0f);

                        OpenGL.GLWrapper.glBindVertexArray(buffers.VaoId);
                        OpenGL.GLWrapper.glBindBuffer(OpenGL.GLWrapper.GL_ELEMENT_ARRAY_BUFFER, buffers.DrawIbo);

                        if (analysisMesh.HasBackResults && buffers.BackTextureId != 0)
                        {
                            OpenGL.GLWrapper.glEnable(OpenGL.GLWrapper.GL_CULL_FACE);
                            OpenGL.GLWrapper.glCullFace(OpenGL.GLWrapper.GL_BACK);
                            OpenGL.GLWrapper.glBindTexture(OpenGL.GLWrapper.GL_TEXTURE_2D, buffers.TextureId);
                            OpenGL.GLWrapper.glDrawElements(OpenGL.GLWrapper.GL_TRIANGLES, buffers.DrawIndexCount, OpenGL.GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);
                            OpenGL.GLWrapper.glCullFace(OpenGL.GLWrapper.GL_FRONT);
                            OpenGL.GLWrapper.glBindTexture(OpenGL.GLWrapper.GL_TEXTURE_2D, buffers.BackTextureId);
                            OpenGL.GLWrapper.glDrawElements(OpenGL.GLWrapper.GL_TRIANGLES, buffers.DrawIndexCount, OpenGL.GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);
                        }
                        else if (analysisMesh.SupportsTwoSidedResults)
                        {
                            DrawSingleSidedAnalysisMeshWithInactiveBackFace(buffers);
                        }
                        else
                        {
                            OpenGL.GLWrapper.glBindTexture(OpenGL.GLWrapper.GL_TEXTURE_2D, buffers.TextureId);
                            OpenGL.GLWrapper.glDrawElements(OpenGL.GLWrapper.GL_TRIANGLES, buffers.DrawIndexCount, OpenGL.GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);
                        }
                    }
                }
            }
            finally
            {
                OpenGL.GLWrapper.glBindVertexArray(0);
                display.PopCullFaceMode();
                display.PopDepthWriting();
                display.PopDepthTesting();
                display.PopModelTransform();
            }
        }
        AnalysisClipSectionDrawer.Draw(e, analysisMesh, transform);
    }
}
