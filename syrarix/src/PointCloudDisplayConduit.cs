/*
 * Draws point cloud objects of the active Rhino document with its own GLSL program instead of the
 * host's drawing, coloring each by per-point RGB, an elevation gradient or a class code.
 * Per-object appearances live in a dictionary keyed by object id, filled by SetActiveAppearance or
 * from appearances persisted on the document's objects. The conduit is enabled only while that
 * dictionary is non-empty and the panel is visible. Each frame, PreDrawObjects reloads appearances
 * when the document changes and compiles the shader, PreDrawObject hides matching objects and
 * queues them, and PostDrawObjects draws the queue, preferring a paged asset renderer and falling
 * back to GPU buffers uploaded from the Rhino point cloud. Buffers and renderers are cached per id
 * and released on delete, replace, document close or reload.
 */
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.SceneGeneration;
using syrarix.Utils;
using OpenGL;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using static OpenGL.GLWrapper;

namespace syrarix;

internal sealed class PointCloudDisplayConduit : DisplayConduit, IDisposable
{
    /// <summary>
    /// Width of the lookup texture for both gradients and classes; 256 entries cover every class
    /// code 0 to 255, matching the fragment shader's division by 256.
    /// </summary>
    const int TextureSampleCount = 256;
    /// <summary>
    /// Point sizes are in model units; NormalizePointSizeMeters maps invalid input to this default
    /// and clamps the rest into the min to max range, e.g. 10 becomes 5.
    /// </summary>
    const float DefaultPointSizeMeters = 0.5f;
    const float MinPointSizeMeters = 0.1f;
    const float MaxPointSizeMeters = 5f;
    /// <summary>
    /// Pixel limits for the on-screen size the vertex shader computes, so a near point never
    /// exceeds 24 pixels and a far one stays at least 1.
    /// </summary>
    const float MinPointSizePixels = 1f;
    const float MaxPointSizePixels = 24f;

    /// <summary>
    /// Positions arrive relative to the origin uniforms, which are added back to get world
    /// coordinates for the gradient and sampling; class code is vertex alpha times 255.
    /// stratifiedKeep cuts space into cubes of uSamplingSpacing and keeps a point lying in any of
    /// three per-cube random square windows, one per axis plane, each sized to cover about a third
    /// of the keep fraction. E.g. keep 0.75 gives radius 0.5*sqrt(0.25)=0.25, side 0.5, area 0.25
    /// per plane. Keep near 1 or spacing near 0 keeps everything.
    /// </summary>
    const string VertexShader = @"
#version 120
uniform float uMinZ;
uniform float uMaxZ;
uniform float uOriginX;
uniform float uOriginY;
uniform float uOriginZ;
uniform float uPointSizeMeters;
uniform float uViewportHeight;
uniform float uMinPointSizePixels;
uniform float uMaxPointSizePixels;
uniform float uSamplingKeepProbability;
uniform float uSamplingSpacing;
varying float vGradientT;
varying float vClassCode;
varying float vVisible;
varying vec4 vRgbColor;

vec2 hash23(vec3 p)
{
    return fract(sin(vec2(
        dot(p, vec3(127.1, 311.7, 74.7)),
        dot(p, vec3(269.5, 183.3, 246.1)))) * 43758.5453123);
}

float inJitterWindow(vec2 local, vec2 target, float radius)
{
    vec2 delta = abs(local - target);
    return step(max(delta.x, delta.y), radius);
}

float stratifiedKeep(vec3 world)
{
    float keep = clamp(uSamplingKeepProbability, 0.0, 1.0);
    float spacing = max(uSamplingSpacing, 0.0);
    if (keep >= 0.999 || spacing <= 0.000001)
        return 1.0;

    vec3 scaled = world / spacing;
    vec3 cell = floor(scaled);
    vec3 local = fract(scaled);

    float radius = clamp(0.5 * sqrt(max(keep / 3.0, 0.000001)), 0.01, 0.49);
    float xy = inJitterWindow(local.xy, hash23(cell + vec3(11.0, 17.0, 23.0)), radius);
    float xz = inJitterWindow(local.xz, hash23(cell + vec3(31.0, 37.0, 41.0)), radius);
    float yz = inJitterWindow(local.yz, hash23(cell + vec3(43.0, 47.0, 53.0)), radius);
    return min(1.0, xy + xz + yz);
}

float pointSizePixels()
{
    vec4 eye = gl_ModelViewMatrix * gl_Vertex;
    float pixelsPerUnit = abs(gl_ProjectionMatrix[1][1]) * max(uViewportHeight, 1.0) * 0.5;

    if (abs(gl_ProjectionMatrix[3][3]) < 0.5)
        pixelsPerUnit = pixelsPerUnit / max(-eye.z, 0.001);

    return clamp(uPointSizeMeters * pixelsPerUnit, uMinPointSizePixels, uMaxPointSizePixels);
}

void main()
{
    gl_Position = ftransform();
    float range = max(uMaxZ - uMinZ, 0.000001);
    vGradientT = clamp((gl_Vertex.z + uOriginZ - uMinZ) / range, 0.0, 1.0);
    vClassCode = gl_Color.a * 255.0;
    vRgbColor = gl_Color;
    vec3 world = gl_Vertex.xyz + vec3(uOriginX, uOriginY, uOriginZ);
    vVisible = stratifiedKeep(world);
    gl_PointSize = pointSizePixels();
}";

    /// <summary>
    /// Discards points the vertex shader dropped and sprite corners outside the unit circle, then
    /// shades the sprite as a lit half sphere with a darker rim. Mode 0 uses the vertex RGB, mode 1
    /// samples the texture at the elevation fraction, and mode 2 samples the center of the texel
    /// for the rounded class code, e.g. code 5 reads at 5.5/256. Shading scales only RGB; alpha
    /// passes through from the color.
    /// </summary>
    const string FragmentShader = @"
#version 120
uniform sampler2D uColorTexture;
uniform int uMode;
varying float vGradientT;
varying float vClassCode;
varying float vVisible;
varying vec4 vRgbColor;

void main()
{
    if (vVisible < 0.5)
        discard;

    vec2 sprite = gl_PointCoord * 2.0 - 1.0;
    float r2 = dot(sprite, sprite);
    if (r2 > 1.0)
        discard;

    float nz = sqrt(max(0.0, 1.0 - r2));
    vec3 normal = normalize(vec3(sprite.x, -sprite.y, nz));
    vec3 light = normalize(vec3(-0.35, 0.45, 0.82));
    float shade = 0.58 + 0.46 * max(dot(normal, light), 0.0);
    float rim = smoothstep(0.72, 1.0, sqrt(r2));
    shade *= 1.0 - 0.24 * rim;

    vec4 color;
    if (uMode == 0)
    {
        color = vec4(vRgbColor.rgb, 1.0);
    }
    else
    {
        float t = vGradientT;
        if (uMode == 2)
            t = (clamp(floor(vClassCode + 0.5), 0.0, 255.0) + 0.5) / 256.0;

        color = texture2D(uColorTexture, vec2(t, 0.5));
    }

    gl_FragColor = vec4(clamp(color.rgb * shade, 0.0, 1.0), color.a);
}";

    /// <summary>
    /// Immutable snapshot of one object's display settings, including the 256-entry BGRA lookup
    /// table built up front so drawing only has to upload it.
    /// </summary>
    private sealed class PointCloudAppearance
    {
        public PointCloudDisplayMode Mode { get; private init; }
        public byte[] TexturePixels { get; private init; }
        public double MinZ { get; private init; }
        public double MaxZ { get; private init; }
        public double PrecisionSpacing { get; private init; }
        public float PointSizeMeters { get; private init; }
        /// <summary>
        /// Taken from the conduit's incrementing counter; caches compare it with the version they
        /// last uploaded to decide whether to send a new texture.
        /// </summary>
        public int Version { get; private init; }

        public static PointCloudAppearance Create(
            PointCloudDisplayMode mode,
            GradientBinding gradient,
            IReadOnlyDictionary<int, Color> classColors,
            double precisionSpacing,
            double pointSize,
            int version)
        {
            // Class mode uses a class-indexed table and no elevation range; MinZ and MaxZ stay NaN
            // so drawing falls back to the data's own Z bounds, as it also does when the gradient
            // lacks a min or max value.
            bool usesClasses = mode == PointCloudDisplayMode.Class;
            return new PointCloudAppearance
            {
                Mode = mode,
                TexturePixels = usesClasses
                    ? CreateClassPixels(classColors)
                    : CreateGradientPixels(gradient),
                MinZ = usesClasses ? double.NaN : gradient?.MinValue?.CurrentValue ?? double.NaN,
                MaxZ = usesClasses ? double.NaN : gradient?.MaxValue?.CurrentValue ?? double.NaN,
                PrecisionSpacing = double.IsFinite(precisionSpacing) && precisionSpacing > 0 ? precisionSpacing : 0,
                PointSizeMeters = NormalizePointSizeMeters(pointSize),
                Version = version
            };
        }
    }

    /// <summary>
    /// Per-frame record captured in PreDrawObject so PostDrawObjects can draw without looking
    /// objects up again; drawing checks AssetMetadata for null to decide whether to try the asset
    /// renderer.
    /// </summary>
    private readonly struct DrawRequest
    {
        public DrawRequest(Guid id, uint runtimeSerialNumber, PointCloud pointCloud, PointCloudAppearance appearance, Color fallbackColor, PointCloudAdapter.PointCloudAssetMetadata assetMetadata)
        {
            Id = id;
            RuntimeSerialNumber = runtimeSerialNumber;
            PointCloud = pointCloud;
            Appearance = appearance;
            FallbackColor = fallbackColor;
            AssetMetadata = assetMetadata;
        }

        public Guid Id { get; }
        public uint RuntimeSerialNumber { get; }
        public PointCloud PointCloud { get; }
        public PointCloudAppearance Appearance { get; }
        public Color FallbackColor { get; }
        public PointCloudAdapter.PointCloudAssetMetadata AssetMetadata { get; }
    }

    /// <summary>
    /// Shader program and uniform locations are static and shared by every conduit instance;
    /// _shaderAttempted stops compilation from running more than once, even after a failure.
    /// </summary>
    private static bool _shaderAttempted;
    private static uint _programId;
    private static int _uColorTexture;
    private static int _uMinZ;
    private static int _uMaxZ;
    private static int _uOriginX;
    private static int _uOriginY;
    private static int _uOriginZ;
    private static int _uPointSizeMeters;
    private static int _uViewportHeight;
    private static int _uMinPointSizePixels;
    private static int _uMaxPointSizePixels;
    private static int _uMode;
    private static int _uSamplingKeepProbability;
    private static int _uSamplingSpacing;
    /// <summary>
    /// 1 while a redraw is posted to the UI thread and has not yet run; changed only through
    /// Interlocked.
    /// </summary>
    private static int _redrawQueued;

    /// <summary>
    /// Guards _appearances, _replacingIds and the release of cached buffers and renderers from the
    /// document event handlers and public methods.
    /// </summary>
    private readonly object _stateLock = new();
    private readonly Dictionary<Guid, PointCloudAppearance> _appearances = new();
    private readonly Dictionary<Guid, PointCloudBuffers> _buffersById = new();
    private readonly Dictionary<Guid, JpcPointCloudRenderer> _assetRenderersById = new();
    /// <summary>
    /// Rebuilt every frame: PreDrawObjects clears both, PreDrawObject fills them, PostDrawObjects
    /// consumes the list; _queuedIds keeps one request per object.
    /// </summary>
    private readonly List<DrawRequest> _drawRequests = new();
    private readonly HashSet<Guid> _queuedIds = new();
    /// <summary>
    /// Ids whose replace event has been seen and whose following delete event must keep the
    /// appearance.
    /// </summary>
    private readonly HashSet<Guid> _replacingIds = new();

    private int _appearanceVersion;
    /// <summary>
    /// Runtime serial of the document whose persisted appearances are loaded; ClearActiveAppearance
    /// sets it to 0, so a document with a nonzero serial is reloaded on the next frame.
    /// </summary>
    private uint _loadedDocumentSerialNumber;
    /// <summary>
    /// Decided in PreDrawObjects for the whole frame: true only when OpenGL is available and the
    /// shader program compiled.
    /// </summary>
    private bool _canCustomDraw;
    private bool _disposed;

    public PointCloudDisplayConduit()
    {
        // Static host events; Dispose unsubscribes all three.
        Rhino.RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
        Rhino.RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;
        Rhino.RhinoDoc.CloseDocument += OnDocumentClosed;
    }

    /// <summary>
    /// Gives every non-empty id the same settings, each with a fresh version so cached textures
    /// refresh, then recomputes Enabled.
    /// </summary>
    public void SetActiveAppearance(
        IReadOnlyList<Guid> ids,
        PointCloudDisplayMode mode,
        GradientBinding elevationGradient,
        IReadOnlyDictionary<int, Color> classColors,
        double precisionSpacing,
        double pointSize)
    {
        if (_disposed || ids == null)
        {
            return;
        }

        lock (_stateLock)
        {
            foreach (Guid id in ids.Where(id => id != Guid.Empty))
            {
                // With RGB mode, no valid spacing, the default size and no asset file, the id gets
                // no appearance at all, so PreDrawObject leaves the object to the host's own
                // drawing.
                if (mode == PointCloudDisplayMode.Rgb &&
                    (!double.IsFinite(precisionSpacing) || precisionSpacing <= 0) &&
                    Math.Abs(NormalizePointSizeMeters(pointSize) - DefaultPointSizeMeters) <= 1e-6 &&
                    !HasAssetBackedPointCloud(id))
                {
                    _appearances.Remove(id);
                    continue;
                }

                _appearances[id] = PointCloudAppearance.Create(
                    mode,
                    elevationGradient,
                    classColors,
                    precisionSpacing,
                    pointSize,
                    ++_appearanceVersion);
            }

            RefreshEnabled();
        }
    }

    /// <summary>
    /// Drops every appearance and frees every cached buffer and asset renderer, leaving the conduit
    /// disabled until appearances are set or reloaded.
    /// </summary>
    public void ClearActiveAppearance()
    {
        lock (_stateLock)
        {
            _appearances.Clear();
            foreach (PointCloudBuffers buffers in _buffersById.Values)
            {
                buffers.Cleanup();
            }

            _buffersById.Clear();
            foreach (JpcPointCloudRenderer renderer in _assetRenderersById.Values)
            {
                renderer.Dispose();
            }

            _assetRenderersById.Clear();
            _loadedDocumentSerialNumber = 0;
            RefreshEnabled();
        }
    }

    /// <summary>
    /// force reloads even when the document's serial matches the one already loaded.
    /// </summary>
    public void LoadDocumentAppearances(RhinoDoc doc, bool force = false)
    {
        if (_disposed)
        {
            return;
        }

        EnsureDocumentAppearances(doc, force);
    }

    /// <summary>
    /// Unsubscribes before clearing so no handler runs against released state; repeated calls
    /// return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        Rhino.RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
        Rhino.RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;
        Rhino.RhinoDoc.CloseDocument -= OnDocumentClosed;
        ClearActiveAppearance();
        _disposed = true;
    }

    /// <summary>
    /// Grows the scene box to include clouds this conduit draws. Ids are copied under the lock and
    /// objects looked up outside it; valid stored asset bounds are used instead of the Rhino
    /// cloud's own box.
    /// </summary>
    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        Guid[] ids;
        lock (_stateLock)
        {
            if (_appearances.Count == 0)
            {
                return;
            }

            ids = _appearances.Keys.ToArray();
        }

        RhinoDoc doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        foreach (Guid id in ids)
        {
            RhinoObject rhinoObject = doc.Objects.FindId(id);
            if (rhinoObject?.Geometry is not PointCloud pointCloud)
            {
                continue;
            }

            BoundingBox bounds = PointCloudAdapter.TryReadAssetMetadata(rhinoObject, out PointCloudAdapter.PointCloudAssetMetadata metadata) &&
                metadata.Bounds.IsValid
                ? metadata.Bounds
                : pointCloud.GetBoundingBox(false);
            if (bounds.IsValid)
            {
                e.IncludeBoundingBox(bounds);
            }
        }
    }

    /// <summary>
    /// Runs once per frame before any object draws, so requests from the previous frame are
    /// discarded and custom drawing is switched off for the frame when GL or the shader is
    /// unavailable.
    /// </summary>
    protected override void PreDrawObjects(DrawEventArgs e)
    {
        if (!GLWrapper.Initialized)
        {
            GLWrapper.Initialize();
        }

        EnsureDocumentAppearances(e.RhinoDoc);
        GLResourceManager.DeletePendingResources();

        _drawRequests.Clear();
        _queuedIds.Clear();
        _canCustomDraw = GLWrapper.IsAvailable;
        if (_canCustomDraw)
        {
            EnsureShader();
            _canCustomDraw = _programId != 0;
        }
    }

    /// <summary>
    /// Hides and queues an object only when it is a point cloud with an appearance, is not being
    /// moved with a dynamic transform, and custom drawing works; in every other case the host draws
    /// it normally.
    /// </summary>
    protected override void PreDrawObject(DrawObjectEventArgs e)
    {
        base.PreDrawObject(e);

        if (e.Display.DrawingGrips)
        {
            return;
        }

        RhinoObject rhinoObject = e.RhinoObject;
        if (rhinoObject?.Geometry is not PointCloud pointCloud)
        {
            return;
        }

        PointCloudAppearance appearance;
        lock (_stateLock)
        {
            if (!_appearances.TryGetValue(rhinoObject.Id, out appearance))
            {
                return;
            }
        }

        if (rhinoObject.HasDynamicTransform)
        {
            return;
        }

        if (!_canCustomDraw)
        {
            return;
        }

        // Hidden even when already queued, so a second pass over the same object in this frame
        // does not draw it natively as well.
        e.DrawObject = false;

        if (!_queuedIds.Add(rhinoObject.Id))
        {
            return;
        }

        // The return value is ignored; only the out metadata is kept, and its null check later
        // decides whether the asset renderer is tried.
        PointCloudAdapter.TryReadAssetMetadata(rhinoObject, out PointCloudAdapter.PointCloudAssetMetadata assetMetadata);
        _drawRequests.Add(new DrawRequest(
            rhinoObject.Id,
            rhinoObject.RuntimeSerialNumber,
            pointCloud,
            appearance,
            GetObjectFallbackColor(rhinoObject),
            assetMetadata));
    }

    /// <summary>
    /// Skips when nothing was queued or the GL context became unavailable after PreDrawObjects.
    /// </summary>
    protected override void PostDrawObjects(DrawEventArgs e)
    {
        if (_drawRequests.Count == 0 || !_canCustomDraw || !GLWrapper.IsAvailable)
        {
            return;
        }

        DrawPointClouds(e);
    }

    /// <summary>
    /// Sets shared GL state once, then draws each request; an asset-backed request whose renderer
    /// cannot draw falls back to the Rhino point cloud's own points.
    /// </summary>
    private void DrawPointClouds(DrawEventArgs e)
    {
        DisplayPipeline display = e.Display;

        // The using scopes restore clipping and GL state when the method exits, and the depth
        // push/pop pairs stay balanced in finally even if a draw throws.
        using var depthClip = new DisplayPipelineClipScope(display, true);

        display.PushDepthTesting(true);
        display.PushDepthWriting(true);

        try
        {
            using var state = new OpenGLStateScope(true);
            using var viewClip = new OpenGLClippingPlaneScope(e);

            GLWrapper.glMatrixMode(GL_PROJECTION);
            // Projection comes from the host camera so custom points line up with native geometry;
            // LEQUAL lets a point at equal depth to what is already drawn still pass.
            GLWrapper.glLoadMatrixf(display.GetOpenGLCameraToClip());
            GLWrapper.glDepthFunc((uint)GL_LEQUAL);
            // Program point size lets the vertex shader set gl_PointSize, and point sprites give
            // the fragment shader gl_PointCoord for the round cutout.
            GLWrapper.glEnable(GL_VERTEX_PROGRAM_POINT_SIZE);
            GLWrapper.glEnable(GL_POINT_SPRITE);
            GLWrapper.glPointSize(1.0f);
            GLWrapper.glEnable(GL_TEXTURE_2D);
            GLWrapper.glUseProgram(_programId);
            // Sampler reads texture unit 0, which DrawPointBuffer activates before binding each
            // texture.
            GLWrapper.glUniform1i(_uColorTexture, 0);

            foreach (DrawRequest request in _drawRequests)
            {
                if (request.AssetMetadata != null && DrawAssetPointCloud(e, request))
                {
                    continue;
                }

                DrawRhinoPointCloud(display, e.Viewport, request);
            }

            GLWrapper.glBindTexture(GL_TEXTURE_2D, 0);
            GLWrapper.glUseProgram(0);
            GLWrapper.glDisable(GL_TEXTURE_2D);
        }
        finally
        {
            GLWrapper.glBindVertexArray(0);
            GLWrapper.glBindTexture(GL_TEXTURE_2D, 0);
            display.PopDepthWriting();
            display.PopDepthTesting();
        }
    }

    /// <summary>
    /// Returns false only when the renderer cannot be created or opened or has no texture, so the
    /// caller falls back; true with zero pages draws nothing and also skips the fallback.
    /// </summary>
    private bool DrawAssetPointCloud(DrawEventArgs e, DrawRequest request)
    {
        JpcPointCloudRenderer renderer = GetOrCreateAssetRenderer(request);
        if (renderer == null || !renderer.EnsureOpen())
        {
            return false;
        }

        renderer.UpdateGradientTexture(request.Appearance.TexturePixels, request.Appearance.Version);
        if (renderer.TextureId == 0)
        {
            return false;
        }

        // Finite appearance limits win; a max not above min is replaced by the asset bounds, e.g.
        // min 10 and max 10 use the bounds' MaxZ.
        double minZ = double.IsFinite(request.Appearance.MinZ) ? request.Appearance.MinZ : renderer.Info.Bounds.MinZ;
        double maxZ = double.IsFinite(request.Appearance.MaxZ) && request.Appearance.MaxZ > minZ
            ? request.Appearance.MaxZ
            : renderer.Info.Bounds.MaxZ;

        IReadOnlyList<JpcPointCloudPageBuffers> pages = renderer.GetDrawPages(e.Viewport);
        if (pages.Count == 0)
        {
            return true;
        }

        // One keep probability for all pages, derived by the renderer from the requested spacing.
        float keepProbability = renderer.GetKeepProbability(request.Appearance.PrecisionSpacing);
        foreach (JpcPointCloudPageBuffers page in pages)
        {
            if (page.VaoId == 0 || page.PointCount == 0)
            {
                continue;
            }

            DrawPointBuffer(
                e.Display,
                e.Viewport,
                page.Origin,
                page.VaoId,
                page.PointCount,
                renderer.TextureId,
                minZ,
                maxZ,
                request.Appearance,
                keepProbability);
        }

        return true;
    }

    /// <summary>
    /// Uploads or reuses GPU buffers for the Rhino point cloud and skips drawing when the VAO,
    /// points or texture is missing.
    /// </summary>
    private void DrawRhinoPointCloud(DisplayPipeline pipeline, RhinoViewport viewport, DrawRequest request)
    {
        if (request.PointCloud == null)
        {
            return;
        }

        PointCloudBuffers buffers = GetOrUploadBuffers(request);
        if (buffers == null || buffers.VaoId == 0 || buffers.PointCount == 0 || buffers.TextureId == 0)
        {
            return;
        }

        // Same limit rule as the asset path, falling back to the min and max Z recorded in the
        // buffers.
        double minZ = double.IsFinite(request.Appearance.MinZ) ? request.Appearance.MinZ : buffers.MinZ;
        double maxZ = double.IsFinite(request.Appearance.MaxZ) && request.Appearance.MaxZ > minZ
            ? request.Appearance.MaxZ
            : buffers.MaxZ;

        DrawPointBuffer(
            pipeline,
            viewport,
            buffers.Origin,
            buffers.VaoId,
            buffers.PointCount,
            buffers.TextureId,
            minZ,
            maxZ,
            request.Appearance,
            buffers.GetKeepProbability(request.Appearance.PrecisionSpacing));
    }

    /// <summary>
    /// Draws one VAO of points whose positions are relative to origin. The origin is pushed as a
    /// model translation before the modelview matrix is read with the model transform included, and
    /// also passed as uniforms so the shader can rebuild world coordinates.
    /// </summary>
    private void DrawPointBuffer(
        DisplayPipeline pipeline,
        RhinoViewport viewport,
        Point3d origin,
        uint vaoId,
        int pointCount,
        uint textureId,
        double minZ,
        double maxZ,
        PointCloudAppearance appearance,
        float keepProbability)
    {
        // The 1e-6 floor keeps uMaxZ above uMinZ; e.g. min 5 and max 3 draw with max 5.000001, so
        // every point clamps to one end of the gradient.
        double range = Math.Max(maxZ - minZ, 0.000001);

        pipeline.PushModelTransform(Transform.Translation(origin.X, origin.Y, origin.Z));
        try
        {
            GLWrapper.glMatrixMode(GL_MODELVIEW);
            GLWrapper.glLoadMatrixf(pipeline.GetOpenGLWorldToCamera(true));

            GLWrapper.glUniform1f(_uMinZ, (float)minZ);
            GLWrapper.glUniform1f(_uMaxZ, (float)(minZ + range));
            GLWrapper.glUniform1f(_uOriginX, (float)origin.X);
            GLWrapper.glUniform1f(_uOriginY, (float)origin.Y);
            GLWrapper.glUniform1f(_uOriginZ, (float)origin.Z);
            GLWrapper.glPointSize(1.0f);
            GLWrapper.glUniform1f(_uPointSizeMeters, appearance.PointSizeMeters);
            // Height feeds the shader's pixels per unit: with |P[1][1]| 2 and height 800 that is
            // 800, divided by eye depth under perspective, so size 0.5 at depth 10 gives 40
            // pixels, clamped to 24.
            GLWrapper.glUniform1f(_uViewportHeight, Math.Max(1f, viewport?.Size.Height ?? 1));
            GLWrapper.glUniform1f(_uMinPointSizePixels, MinPointSizePixels);
            GLWrapper.glUniform1f(_uMaxPointSizePixels, MaxPointSizePixels);
            GLWrapper.glUniform1f(_uSamplingKeepProbability, keepProbability);
            // Non-finite spacing becomes 0, which the shader treats as keeping every point.
            GLWrapper.glUniform1f(_uSamplingSpacing, double.IsFinite(appearance.PrecisionSpacing)
                ? (float)appearance.PrecisionSpacing
                : 0f);
            // Integer codes must match the fragment shader: 0 RGB, 2 class lookup, anything else
            // elevation gradient.
            GLWrapper.glUniform1i(_uMode, appearance.Mode switch
            {
                PointCloudDisplayMode.Rgb => 0,
                PointCloudDisplayMode.Class => 2,
                _ => 1
            });

            GLWrapper.glActiveTexture(GL_TEXTURE0);
            GLWrapper.glBindTexture(GL_TEXTURE_2D, textureId);
            GLWrapper.glBindVertexArray(vaoId);
            GLWrapper.glDrawArrays(GL_POINTS, 0, pointCount);
        }
        finally
        {
            // Runs even on exceptions, so the next request or the host never sees this VAO bound
            // and the model transform push stays balanced.
            GLWrapper.glBindVertexArray(0);
            pipeline.PopModelTransform();
        }
    }

    /// <summary>
    /// Creates the cache entry on first use and re-uploads when the runtime serial or point count
    /// changed, the VAO is missing, or the fallback color changed; that color is compared only for
    /// clouds without per-point colors.
    /// </summary>
    private PointCloudBuffers GetOrUploadBuffers(DrawRequest request)
    {
        if (!_buffersById.TryGetValue(request.Id, out PointCloudBuffers buffers))
        {
            buffers = new PointCloudBuffers();
            _buffersById[request.Id] = buffers;
        }

        bool geometryChanged =
            buffers.UploadedRuntimeSerialNumber != request.RuntimeSerialNumber ||
            buffers.PointCount != request.PointCloud.Count ||
            (!request.PointCloud.ContainsColors && buffers.UploadedFallbackColor.ToArgb() != request.FallbackColor.ToArgb()) ||
            buffers.VaoId == 0;
        if (geometryChanged)
        {
            buffers.Upload(request.PointCloud, request.RuntimeSerialNumber, request.FallbackColor);
        }

        // An empty upload returns without a texture; the caller then skips drawing since
        // PointCount is 0.
        if (buffers.PointCount == 0)
        {
            return buffers;
        }

        // Texture is sent when the appearance version differs from the uploaded one or none
        // exists, e.g. after SetActiveAppearance bumps the version.
        if (buffers.UploadedGradientVersion != request.Appearance.Version || buffers.TextureId == 0)
        {
            buffers.UpdateGradientTexture(request.Appearance.TexturePixels, request.Appearance.Version);
        }

        return buffers;
    }

    /// <summary>
    /// Returns null without an asset path. An existing renderer is kept when its path matches
    /// ignoring case, otherwise disposed and replaced; the redraw callback is set on every reuse.
    /// </summary>
    private JpcPointCloudRenderer GetOrCreateAssetRenderer(DrawRequest request)
    {
        if (request.AssetMetadata == null || string.IsNullOrWhiteSpace(request.AssetMetadata.AssetPath))
        {
            return null;
        }

        if (_assetRenderersById.TryGetValue(request.Id, out JpcPointCloudRenderer existing))
        {
            if (string.Equals(existing.AssetPath, request.AssetMetadata.AssetPath, StringComparison.OrdinalIgnoreCase))
            {
                existing.RequestRedraw = RequestViewportRedraw;
                return existing;
            }

            existing.Dispose();
        }

        var renderer = new JpcPointCloudRenderer(request.AssetMetadata.AssetPath)
        {
            RequestRedraw = RequestViewportRedraw
        };
        _assetRenderersById[request.Id] = renderer;
        return renderer;
    }

    /// <summary>
    /// Coalesces redraw requests from any thread: only the call that flips the flag from 0 to 1
    /// posts work to the UI thread. The flag is cleared before RedrawFast so a request made during
    /// that redraw posts another.
    /// </summary>
    private static void RequestViewportRedraw()
    {
        if (Interlocked.Exchange(ref _redrawQueued, 1) == 1)
        {
            return;
        }

        RhinoApp.InvokeOnUiThread(new Action(() =>
        {
            Interlocked.Exchange(ref _redrawQueued, 0);
            RhinoDoc.ActiveDoc?.RedrawFast();
        }));
    }

    /// <summary>
    /// Reads persisted appearances from every point cloud object outside the lock, then swaps them
    /// in at once, replacing all previous ones, and frees caches for ids no longer present. Each
    /// loaded appearance takes a new version, so surviving buffers re-upload their textures.
    /// </summary>
    private void EnsureDocumentAppearances(RhinoDoc doc, bool force = false)
    {
        if (doc == null || (!force && _loadedDocumentSerialNumber == doc.RuntimeSerialNumber))
        {
            return;
        }

        var loaded = new Dictionary<Guid, PointCloudAppearance>();
        foreach (RhinoObject rhinoObject in doc.Objects)
        {
            if (rhinoObject?.Geometry is not PointCloud)
            {
                continue;
            }

            if (PointCloudAdapter.TryReadPersistedAppearance(rhinoObject, out PointCloudAdapter.PersistedPointCloudAppearance appearance))
            {
                loaded[rhinoObject.Id] = PointCloudAppearance.Create(
                    appearance.Mode,
                    appearance.ElevationGradient,
                    appearance.ClassColors,
                    appearance.PrecisionSpacing,
                    appearance.PointSize,
                    ++_appearanceVersion);
            }
        }

        lock (_stateLock)
        {
            _appearances.Clear();
            foreach (var pair in loaded)
            {
                _appearances[pair.Key] = pair.Value;
            }

            ReleaseInactiveBuffers(new HashSet<Guid>(_appearances.Keys));
            ReleaseInactiveAssetRenderers(new HashSet<Guid>(_appearances.Keys));
            _loadedDocumentSerialNumber = doc.RuntimeSerialNumber;
            RefreshEnabled();
        }
    }

    private void ReleaseInactiveBuffers(HashSet<Guid> activeIds)
    {
        // ToList snapshots the ids first, since ReleaseBuffer removes from the dictionary being
        // filtered.
        foreach (Guid id in _buffersById.Keys.Where(id => !activeIds.Contains(id)).ToList())
        {
            ReleaseBuffer(id);
        }
    }

    private void ReleaseInactiveAssetRenderers(HashSet<Guid> activeIds)
    {
        foreach (Guid id in _assetRenderersById.Keys.Where(id => !activeIds.Contains(id)).ToList())
        {
            ReleaseAssetRenderer(id);
        }
    }

    /// <summary>
    /// Frees GPU objects before dropping the entry; unknown ids are ignored.
    /// </summary>
    private void ReleaseBuffer(Guid id)
    {
        if (!_buffersById.TryGetValue(id, out PointCloudBuffers buffers))
        {
            return;
        }

        buffers.Cleanup();
        _buffersById.Remove(id);
    }

    private void ReleaseAssetRenderer(Guid id)
    {
        if (!_assetRenderersById.TryGetValue(id, out JpcPointCloudRenderer renderer))
        {
            return;
        }

        renderer.Dispose();
        _assetRenderersById.Remove(id);
    }

    private void OnObjectDeleted(object sender, RhinoObjectEventArgs e)
    {
        if (e == null)
        {
            return;
        }

        // The host raises a delete for the old object during a replace; that object keeps its
        // appearance.
        bool replacing;
        lock (_stateLock)
        {
            replacing = _replacingIds.Remove(e.ObjectId);
        }

        // A plain delete removes the appearance too; in both cases cached GPU state for the id is
        // released.
        RemoveObjectState(e.ObjectId, !replacing);
    }

    /// <summary>
    /// Marks the old id so the delete event raised for it keeps the appearance, and releases cached
    /// buffers and renderer so the replacement is uploaded fresh on the next draw.
    /// </summary>
    private void OnObjectReplaced(object sender, RhinoReplaceObjectEventArgs e)
    {
        if (e == null)
        {
            return;
        }

        // Falls back to the event's ObjectId when no old object is given; an empty id is not
        // marked, and RemoveObjectState ignores it.
        Guid replacedId = e.OldRhinoObject?.Id ?? e.ObjectId;
        if (replacedId != Guid.Empty)
        {
            lock (_stateLock)
            {
                _replacingIds.Add(replacedId);
            }
        }

        RemoveObjectState(replacedId, removeAppearance: false);
    }

    /// <summary>
    /// Closing any document clears all state, so the next frame reloads appearances from whichever
    /// document is drawn.
    /// </summary>
    private void OnDocumentClosed(object sender, DocumentEventArgs e)
    {
        ClearActiveAppearance();
    }

    private void RemoveObjectState(Guid id, bool removeAppearance)
    {
        if (id == Guid.Empty)
        {
            return;
        }

        lock (_stateLock)
        {
            if (removeAppearance)
            {
                _appearances.Remove(id);
            }

            ReleaseBuffer(id);
            ReleaseAssetRenderer(id);
            RefreshEnabled();
        }
    }

    /// <summary>
    /// Uses the active document rather than a passed one.
    /// </summary>
    private static bool HasAssetBackedPointCloud(Guid id)
    {
        RhinoObject rhinoObject = RhinoDoc.ActiveDoc?.Objects.FindId(id);
        return PointCloudAdapter.HasAssetMetadata(rhinoObject);
    }

    /// <summary>
    /// Color for points when the cloud has no colors; gray when the object or its attributes are
    /// null, and zero alpha is raised to 255 keeping RGB.
    /// </summary>
    private static Color GetObjectFallbackColor(RhinoObject rhinoObject)
    {
        Color color = rhinoObject?.Attributes?.DrawColor(RhinoDoc.ActiveDoc) ?? Color.Gray;
        if (color.A == 0)
        {
            return Color.FromArgb(255, color.R, color.G, color.B);
        }

        return color;
    }

    /// <summary>
    /// The conduit runs only while the panel is visible and at least one appearance exists; called
    /// after each change to _appearances.
    /// </summary>
    internal void RefreshEnabled()
    {
        Enabled = SyrarixData.IsSyrarixPanelVisible && _appearances.Count > 0;
    }

    /// <summary>
    /// The flag is set before compiling, so a failed compile leaves _programId 0 and PreDrawObjects
    /// keeps custom drawing off, letting the host draw every object.
    /// </summary>
    private static void EnsureShader()
    {
        if (_programId != 0 || _shaderAttempted)
        {
            return;
        }

        _shaderAttempted = true;

        ShaderProgram program = OpenGLPipeline.CompileProgram(VertexShader, FragmentShader, null);
        if (program == null || program.Id == 0)
        {
            return;
        }

        _programId = program.Id;
        // Locations are looked up once and reused; an inactive uniform yields -1, and OpenGL
        // ignores glUniform calls at that location.
        _uColorTexture = GLWrapper.glGetUniformLocation(_programId, "uColorTexture");
        _uMinZ = GLWrapper.glGetUniformLocation(_programId, "uMinZ");
        _uMaxZ = GLWrapper.glGetUniformLocation(_programId, "uMaxZ");
        _uOriginX = GLWrapper.glGetUniformLocation(_programId, "uOriginX");
        _uOriginY = GLWrapper.glGetUniformLocation(_programId, "uOriginY");
        _uOriginZ = GLWrapper.glGetUniformLocation(_programId, "uOriginZ");
        _uPointSizeMeters = GLWrapper.glGetUniformLocation(_programId, "uPointSizeMeters");
        _uViewportHeight = GLWrapper.glGetUniformLocation(_programId, "uViewportHeight");
        _uMinPointSizePixels = GLWrapper.glGetUniformLocation(_programId, "uMinPointSizePixels");
        _uMaxPointSizePixels = GLWrapper.glGetUniformLocation(_programId, "uMaxPointSizePixels");
        _uMode = GLWrapper.glGetUniformLocation(_programId, "uMode");
        _uSamplingKeepProbability = GLWrapper.glGetUniformLocation(_programId, "uSamplingKeepProbability");
        _uSamplingSpacing = GLWrapper.glGetUniformLocation(_programId, "uSamplingSpacing");
    }

    private static float NormalizePointSizeMeters(double pointSize)
    {
        if (!double.IsFinite(pointSize) || pointSize <= 0)
        {
            return DefaultPointSizeMeters;
        }

        return (float)Math.Clamp(pointSize, MinPointSizeMeters, MaxPointSizeMeters);
    }

    /// <summary>
    /// Uses the built-in elevation gradient when none is given, it has no stops, or it samples to
    /// no colors; otherwise the gradient's own 256 samples.
    /// </summary>
    private static byte[] CreateGradientPixels(GradientBinding gradient)
    {
        if (gradient == null || gradient.Stops.Count == 0)
        {
            return CreateDefaultGradientPixels();
        }

        Color[] colors = gradient.ToArray(TextureSampleCount);
        if (colors == null || colors.Length == 0)
        {
            return CreateDefaultGradientPixels();
        }

        return ToBgraPixels(colors);
    }

    /// <summary>
    /// Entry i holds the color for class code i: a configured color when present, else the default
    /// for that code, so the table always has 256 entries.
    /// </summary>
    private static byte[] CreateClassPixels(IReadOnlyDictionary<int, Color> classColors)
    {
        var colors = new Color[TextureSampleCount];
        for (int i = 0; i < colors.Length; i++)
        {
            colors[i] = classColors != null && classColors.TryGetValue(i, out Color color)
                ? color
                : PointCloudClassColors.GetDefaultColor(i);
        }

        return ToBgraPixels(colors);
    }

    private static byte[] CreateDefaultGradientPixels()
    {
        return ToBgraPixels(GradientDefaults.CreatePointCloudElevation().ToArray(TextureSampleCount));
    }

    /// <summary>
    /// Packs 4 bytes per color in B, G, R, A order; zero alpha becomes 255 so those entries are not
    /// transparent. E.g. red with alpha 0 packs to 0, 0, 255, 255.
    /// </summary>
    private static byte[] ToBgraPixels(IReadOnlyList<Color> colors)
    {
        byte[] pixels = new byte[colors.Count * 4];
        for (int i = 0; i < colors.Count; i++)
        {
            Color color = colors[i];
            int offset = i * 4;
            pixels[offset] = color.B;
            pixels[offset + 1] = color.G;
            pixels[offset + 2] = color.R;
            pixels[offset + 3] = color.A == 0 ? (byte)255 : color.A;
        }

        return pixels;
    }
}
