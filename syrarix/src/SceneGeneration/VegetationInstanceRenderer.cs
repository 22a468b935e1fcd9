/*
 * Renders vegetation instances with instanced OpenGL draws: a GLSL 120 program, compiled at most
 * once per process, moves each prototype vertex by a per-instance 4x4 matrix read from an instance
 * buffer, and can reshape trunk and crown heights from a prototype profile to a requested one.
 * Each renderer keeps up to 16 variant buffer sets, filled by EnsureUploaded from a draw-data
 * snapshot. The static pooled path runs BeginPooledPass, then PooledPass.Draw per prototype, then
 * Dispose, and keeps two per-prototype buffer dictionaries, one for the main slot and one for the
 * selection slot. Vertex, normal and index buffers come from a reference-counted static table
 * keyed by mesh, so all of these share them. GL names are not deleted on the spot; they are queued
 * to GLResourceManager, whose queue is drained at the start of TryDrawInternal.
 */
using System.Runtime.Versioning;
using syrarix.Utils;

namespace syrarix.SceneGeneration;

/// <summary>
/// Draws a vegetation instance buffer through one instanced OpenGL draw per mesh part and variant. Display-only state.
/// </summary>
internal sealed class VegetationInstanceRenderer : IDisposable
{
    /// <summary>
    /// The numeric values index the two-element _pooledVariants and _pooledStamps arrays, so they
    /// must stay 0 and 1.
    /// </summary>
    public enum PooledSlot { Main = 0, Selection = 1 }
    /// <summary>
    /// Each instance takes 16 floats, read as four vec4 attributes; the shader uses the xyz of the
    /// first three as the linear columns and the fourth as the translation. A 35-float array gives
    /// 2 instances.
    /// </summary>
    private const int TransformFloatCount = 16;
    /// <summary>
    /// Caps the per-renderer variant slots; variants or transform arrays at index 16 or above are
    /// never drawn by TryDrawInternal.
    /// </summary>
    private const int VariantCount = 16;

    /// <summary>
    /// Raw OpenGL enum values passed to GLWrapper, which takes plain uints.
    /// </summary>
    private const uint GlTriangles = 4;
    private const uint GlSrcAlpha = 770;
    private const uint GlOneMinusSrcAlpha = 771;
    private const uint GlFrontAndBack = 1032;
    private const uint GlDepthTest = 2929;
    private const uint GlBlend = 3042;
    private const uint GlTexture2D = 3553;
    private const uint GlUnsignedInt = 5125;
    private const uint GlFloat = 5126;
    private const uint GlLine = 6913;
    private const uint GlFill = 6914;
    private const uint GlArrayBuffer = 34962;
    private const uint GlElementArrayBuffer = 34963;
    private const uint GlStaticDraw = 35044;
    private const uint GlDynamicDraw = 35048;

    /// <summary>
    /// profilePosition scales the vertex first. With deformation on, trunk vertices (uDrawPart 0)
    /// stretch so the prototype trunk top lands on the requested top. Crown vertices map their
    /// fraction t of the prototype crown span onto the requested span: piecewise around an equator
    /// height for styles 0, 3 and 5, and with a radial factor for styles 1, 2 and 5. Example:
    /// height 10 and lift 0.4 give crownBase 4, crownH 6 and a default trunk top of 5.2. Normals
    /// use c_i*n_i/|c_i|^2, which equals the inverse transpose when the columns are orthogonal.
    /// </summary>
    private const string VertexShader =
        "\r\n" +
        "#version 120\r\n" +
        "attribute vec3 aPosition;\r\n" +
        "attribute vec3 aNormal;\r\n" +
        "attribute vec4 aInstance0;\r\n" +
        "attribute vec4 aInstance1;\r\n" +
        "attribute vec4 aInstance2;\r\n" +
        "attribute vec4 aInstance3;\r\n" +
        "uniform mat4 uWorldToClip;\r\n" +
        "uniform vec2 uPrototypeScale;\r\n" +
        "uniform vec4 uPrototypeProfile;\r\n" +
        "uniform vec4 uRequestedProfile;\r\n" +
        "uniform int uCrownStyle;\r\n" +
        "uniform int uUseProfileDeformation;\r\n" +
        "uniform int uDrawPart;\r\n" +
        "varying vec3 vNormal;\r\n" +
        "\r\n" +
        "float safeDiv(float numerator, float denominator)\r\n" +
        "{\r\n" +
        "    return numerator / max(abs(denominator), 1e-6);\r\n" +
        "}\r\n" +
        "\r\n" +
        "float trunkTop(float height, float lift, float bulge, int style)\r\n" +
        "{\r\n" +
        "    float crownBase = height * lift;\r\n" +
        "    float crownH = max(height - crownBase, 1e-6);\r\n" +
        "    float top = crownBase + crownH * 0.20;\r\n" +
        "\r\n" +
        "    if (style == 4)\r\n" +
        "    {\r\n" +
        "        top = crownBase + crownH * 0.85;\r\n" +
        "    }\r\n" +
        "    else if (style == 3)\r\n" +
        "    {\r\n" +
        "        float topR = 0.15 + (1.0 - bulge) * 0.85;\r\n" +
        "        float botR = 0.15 + bulge * 0.85;\r\n" +
        "        float domeH = crownH / max(topR + botR, 1e-6);\r\n" +
        "        float eqZ = crownBase + domeH * botR;\r\n" +
        "        top = eqZ - domeH * botR * 0.30;\r\n" +
        "    }\r\n" +
        "\r\n" +
        "    return max(top, 1e-6);\r\n" +
        "}\r\n" +
        "\r\n" +
        "float eqTForStyle(int style, float bulge)\r\n" +
        "{\r\n" +
        "    if (style == 3)\r\n" +
        "        return (0.15 + bulge * 0.85) / 1.15;\r\n" +
        "    if (style == 5)\r\n" +
        "        return 0.30 + bulge * 0.20;\r\n" +
        "    return bulge;\r\n" +
        "}\r\n" +
        "\r\n" +
        "float mapPiecewiseZ(\r\n" +
        "    float z,\r\n" +
        "    float base0,\r\n" +
        "    float eq0,\r\n" +
        "    float top0,\r\n" +
        "    float base1,\r\n" +
        "    float eq1,\r\n" +
        "    float top1)\r\n" +
        "{\r\n" +
        "    if (z >= eq0)\r\n" +
        "    {\r\n" +
        "        float t = clamp(safeDiv(z - eq0, top0 - eq0), 0.0, 1.0);\r\n" +
        "        return mix(eq1, top1, t);\r\n" +
        "    }\r\n" +
        "\r\n" +
        "    float t = clamp(safeDiv(z - base0, eq0 - base0), 0.0, 1.0);\r\n" +
        "    return mix(base1, eq1, t);\r\n" +
        "}\r\n" +
        "\r\n" +
        "float columnarTaper(float t, float bulge)\r\n" +
        "{\r\n" +
        "    float denom = max(max(bulge, 1.0 - bulge), 1e-6);\r\n" +
        "    float dist = (t - bulge) / denom;\r\n" +
        "    return max(1.0 - 0.3 * dist * dist, 1e-4);\r\n" +
        "}\r\n" +
        "\r\n" +
        "vec3 profilePosition(vec3 localPosition)\r\n" +
        "{\r\n" +
        "    vec2 prototypeScale = max(abs(uPrototypeScale), vec2(1e-6, 1e-6));\r\n" +
        "    if (uUseProfileDeformation == 0)\r\n" +
        "        return vec3(localPosition.xy * prototypeScale.x, localPosition.z * prototypeScale.y);\r\n" +
        "\r\n" +
        "    float height0 = max(uPrototypeProfile.x, 1e-6);\r\n" +
        "    float lift0 = clamp(uPrototypeProfile.y, 0.0, 0.95);\r\n" +
        "    float bulge0 = clamp(uPrototypeProfile.z, 0.0, 1.0);\r\n" +
        "    float height1 = max(uRequestedProfile.x, 1e-6);\r\n" +
        "    float lift1 = clamp(uRequestedProfile.y, 0.0, 0.95);\r\n" +
        "    float bulge1 = clamp(uRequestedProfile.z, 0.0, 1.0);\r\n" +
        "\r\n" +
        "    float base0 = height0 * lift0;\r\n" +
        "    float base1 = height1 * lift1;\r\n" +
        "    float crownH0 = max(height0 - base0, 1e-6);\r\n" +
        "    float crownH1 = max(height1 - base1, 1e-6);\r\n" +
        "    float radialProfile = 1.0;\r\n" +
        "    float z = localPosition.z * prototypeScale.y;\r\n" +
        "\r\n" +
        "    if (uDrawPart == 1)\r\n" +
        "    {\r\n" +
        "        float t = clamp(safeDiv(localPosition.z - base0, crownH0), 0.0, 1.0);\r\n" +
        "        z = base1 + t * crownH1;\r\n" +
        "\r\n" +
        "        if (uCrownStyle == 0 || uCrownStyle == 3 || uCrownStyle == 5)\r\n" +
        "        {\r\n" +
        "            float eq0 = base0 + crownH0 * eqTForStyle(uCrownStyle, bulge0);\r\n" +
        "            float eq1 = base1 + crownH1 * eqTForStyle(uCrownStyle, bulge1);\r\n" +
        "            z = mapPiecewiseZ(localPosition.z, base0, eq0, height0, base1, eq1, height1);\r\n" +
        "        }\r\n" +
        "\r\n" +
        "        if (uCrownStyle == 1)\r\n" +
        "        {\r\n" +
        "            float e0 = 1.0 + bulge0 * 2.0;\r\n" +
        "            float e1 = 1.0 + bulge1 * 2.0;\r\n" +
        "            radialProfile = pow(max(1.0 - t, 1e-4), (1.0 / e1) - (1.0 / e0));\r\n" +
        "        }\r\n" +
        "        else if (uCrownStyle == 2)\r\n" +
        "        {\r\n" +
        "            radialProfile = columnarTaper(t, bulge1) / columnarTaper(t, bulge0);\r\n" +
        "        }\r\n" +
        "        else if (uCrownStyle == 5)\r\n" +
        "        {\r\n" +
        "            radialProfile = safeDiv(1.2 - bulge1 * 0.3, 1.2 - bulge0 * 0.3);\r\n" +
        "        }\r\n" +
        "    }\r\n" +
        "    else\r\n" +
        "    {\r\n" +
        "        float top0 = trunkTop(height0, lift0, bulge0, uCrownStyle);\r\n" +
        "        float top1 = trunkTop(height1, lift1, bulge1, uCrownStyle);\r\n" +
        "        float t = clamp(safeDiv(localPosition.z, top0), 0.0, 1.0);\r\n" +
        "        z = t * top1;\r\n" +
        "    }\r\n" +
        "\r\n" +
        "    return vec3(localPosition.xy * prototypeScale.x * radialProfile, z);\r\n" +
        "}\r\n" +
        "\r\n" +
        "void main()\r\n" +
        "{\r\n" +
        "    vec2 prototypeScale = max(abs(uPrototypeScale), vec2(1e-6, 1e-6));\r\n" +
        "    vec3 p = profilePosition(aPosition);\r\n" +
        "    vec4 world = vec4(\r\n" +
        "        aInstance0.x * p.x + aInstance1.x * p.y + aInstance2.x * p.z + aInstance3.x,\r\n" +
        "        aInstance0.y * p.x + aInstance1.y * p.y + aInstance2.y * p.z + aInstance3.y,\r\n" +
        "        aInstance0.z * p.x + aInstance1.z * p.y + aInstance2.z * p.z + aInstance3.z,\r\n" +
        "        1.0);\r\n" +
        "\r\n" +
        "    vec3 n = vec3(aNormal.xy / prototypeScale.x, aNormal.z / prototypeScale.y);\r\n" +
        "    vec3 c0 = aInstance0.xyz;\r\n" +
        "    vec3 c1 = aInstance1.xyz;\r\n" +
        "    vec3 c2 = aInstance2.xyz;\r\n" +
        "    vNormal = normalize(\r\n" +
        "        c0 * (n.x / max(dot(c0, c0), 1e-12)) +\r\n" +
        "        c1 * (n.y / max(dot(c1, c1), 1e-12)) +\r\n" +
        "        c2 * (n.z / max(dot(c2, c2), 1e-12)));\r\n" +
        "\r\n" +
        "    gl_Position = uWorldToClip * world;\r\n" +
        "}";

    /// <summary>
    /// Lit shade runs from 0.55 for surfaces facing away from the fixed light up to 1.0 for
    /// surfaces facing it; with lighting off shade is 1. Alpha passes through unchanged, so
    /// blending depends only on uColor.a.
    /// </summary>
    private const string FragmentShader =
        "\r\n" +
        "#version 120\r\n" +
        "uniform vec4 uColor;\r\n" +
        "uniform int uUseLighting;\r\n" +
        "varying vec3 vNormal;\r\n" +
        "\r\n" +
        "void main()\r\n" +
        "{\r\n" +
        "    vec3 n = normalize(vNormal);\r\n" +
        "    vec3 light = normalize(vec3(0.35, 0.45, 0.82));\r\n" +
        "    float shade = uUseLighting != 0 ? 0.55 + 0.45 * max(dot(n, light), 0.0) : 1.0;\r\n" +
        "    gl_FragColor = vec4(uColor.rgb * shade, uColor.a);\r\n" +
        "}";

    /// <summary>
    /// One dictionary per PooledSlot, mapping a prototype to its buffers. They are static, so
    /// pooled buffers outlive any renderer instance and are shared by every PooledPass of that
    /// slot.
    /// </summary>
    private static readonly Dictionary<VegetationMeshGeometry, VariantBuffers>[] _pooledVariants = { new(), new() };
    /// <summary>
    /// The content stamp last uploaded for each prototype in a slot; Draw compares it with the
    /// caller's stamp to decide whether to upload again.
    /// </summary>
    private static readonly Dictionary<VegetationMeshGeometry, int>[] _pooledStamps = { new(), new() };
    /// <summary>
    /// Compiled on first need and shared by every renderer and pooled pass; null until EnsureReady
    /// succeeds.
    /// </summary>
    private static ProgramState? _program;
    /// <summary>
    /// Set before compiling, so a failed compile or an invalid program is not retried and
    /// EnsureReady keeps returning false.
    /// </summary>
    private static bool _programAttempted;
    /// <summary>
    /// Slot i holds the buffers for variants[i] and drawData.TransformsByVariant[i]; it is created
    /// lazily and kept when a variant goes empty.
    /// </summary>
    private readonly VariantBuffers?[] _variants = new VariantBuffers?[VariantCount];
    /// <summary>
    /// Identity of the last uploaded transforms array; together with _uploadedDrawDataVersion it
    /// tells EnsureUploaded whether instances must be uploaded again.
    /// </summary>
    private float[][]? _uploadedTransformsByVariant;
    /// <summary>
    /// Reset to 0 by Dispose, along with the array reference, so the next draw uploads everything.
    /// </summary>
    private int _uploadedDrawDataVersion;

    ~VegetationInstanceRenderer()
    {
        // Dispose only queues GL names and takes a lock in SharedMeshBuffers, so no GL call is
        // issued from the finalizer thread.
        Dispose();
    }

    /// <summary>
    /// Returns false without touching GL when drawingSurfaces is false. Uses the built-in colors;
    /// once either color is translucent, blending turns on and depth writing turns off, so
    /// translucent trees do not hide what lies behind them.
    /// </summary>
    public bool TryDraw(Rhino.Display.DrawEventArgs e, VegetationMeshGeometry[] variants, VegetationElement.VegetationInstanceDrawData drawData, bool drawingSurfaces, float opacity = 1f)
    {
        // With opacity 0.5 the 255 alpha becomes 128, which is below 255 and so enables blending.
        var trunkColor = WithOpacity(TrunkColor, opacity);
        var crownColor = WithOpacity(CrownColor, opacity);
        bool useBlend = trunkColor.A < 255 || crownColor.A < 255;
        return drawingSurfaces && TryDrawInternal(e, variants, drawData,
            GlFill,
            depthWriting: !useBlend,
            useLighting: true,
            trunkColor: trunkColor,
            crownColor: crownColor,
            lineWidth: 1f,
            blend: useBlend);
    }

    /// <summary>
    /// Wire path: line polygon mode, no lighting, no depth writing; blending turns on only when
    /// opacity lowers an alpha below 255.
    /// </summary>
    public bool TryDrawWires(Rhino.Display.DrawEventArgs e, VegetationMeshGeometry[] variants, VegetationElement.VegetationInstanceDrawData drawData, System.Drawing.Color trunkColor, System.Drawing.Color crownColor, float lineWidth, float opacity = 1f)
    {
        var tColor = WithOpacity(trunkColor, opacity);
        var cColor = WithOpacity(crownColor, opacity);
        return TryDrawInternal(e, variants, drawData, GlLine, false, false, tColor, cColor, lineWidth, blend: tColor.A < 255 || cColor.A < 255);
    }

    /// <summary>
    /// Draws trunk and crown wires in one color at full opacity.
    /// </summary>
    public bool TryDrawWires(Rhino.Display.DrawEventArgs e, VegetationMeshGeometry[] variants, VegetationElement.VegetationInstanceDrawData drawData, System.Drawing.Color color, float lineWidth)
        => TryDrawWires(e, variants, drawData, color, color, lineWidth);

    /// <summary>
    /// FromArgb with three components yields alpha 255, so at opacity 1 the surface path leaves
    /// blending off.
    /// </summary>
    private static System.Drawing.Color TrunkColor => System.Drawing.Color.FromArgb(152, 128, 92);
    private static System.Drawing.Color CrownColor => System.Drawing.Color.FromArgb(102, 192, 56);

    // Two pooled VAO/VBO-backed buffer sets keep the main and selection passes independent.
    public static System.Drawing.Color PooledTrunkColor => TrunkColor;
    public static System.Drawing.Color PooledCrownColor => CrownColor;
    /// <summary>
    /// Returns null when there is no display, when instancing or the shader program is unavailable,
    /// or when the pass constructor throws. A non-null pass holds pushed display state and must be
    /// disposed to restore it.
    /// </summary>
    public static PooledPass BeginPooledPass(Rhino.Display.DrawEventArgs e, PooledSlot slot, bool fill, bool useLighting, float lineWidth, bool blend = false)
    {
        if (e?.Display == null || !EnsureReady()) return null;
        // A throwing constructor leaves no pass for the caller to dispose, so any state pushed
        // before the throw is not popped here.
        try { return new PooledPass(e, slot, fill, useLighting, lineWidth, blend); } catch { return null; }
    }

    private static System.Drawing.Color WithOpacity(System.Drawing.Color color, float opacity)
    {
        // Opacity is clamped to 0..1 and scales the existing alpha. Example: 255 * 0.5 = 127.5
        // rounds to 128 under the default to-even rounding.
        int alpha = (int)Math.Round((double)(color.A * Math.Clamp(opacity, 0f, 1f)));
        // This overload keeps the RGB of color and replaces only alpha.
        return System.Drawing.Color.FromArgb(Math.Clamp(alpha, 0, 255), color);
    }

    /// <summary>
    /// Holds the render state for a run of pooled draws. The constructor pushes scopes and Rhino
    /// state, and Dispose pops them in reverse. Profile deformation is off and prototype scale is
    /// 1, so pooled transforms must already contain any scaling.
    /// </summary>
    internal sealed class PooledPass : IDisposable
    {
        private readonly Rhino.Display.DrawEventArgs _e;
        private readonly PooledSlot _slot;
        private readonly DisplayPipelineClipScope _clipScope;
        private readonly OpenGL.OpenGLStateScope _stateScope;
        private readonly OpenGLClippingPlaneScope _clipPlaneScope;
        /// <summary>
        /// Cached so consecutive draws at the same reference point skip re-pushing the model
        /// transform and re-uploading the matrix.
        /// </summary>
        private Rhino.Geometry.Point3d _referencePoint;
        private bool _hasReferencePoint;
        /// <summary>
        /// True only while a translation pushed by SetReferencePoint is still on the display's
        /// model transform stack.
        /// </summary>
        private bool _pushedReferenceTransform;
        private bool _disposed;
        /// <summary>
        /// Requires _program to be non-null, which BeginPooledPass ensures by calling EnsureReady
        /// first.
        /// </summary>
        internal PooledPass(Rhino.Display.DrawEventArgs e, PooledSlot slot, bool fill, bool useLighting, float lineWidth, bool blend)
        {
            _e = e;
            _slot = slot;
            _clipScope = new DisplayPipelineClipScope(e.Display, true);
            _stateScope = new OpenGL.OpenGLStateScope(true);
            _clipPlaneScope = new OpenGLClippingPlaneScope(e);
            e.Display.PushDepthTesting(true);
            // Depth is written only for filled, opaque passes; wire and blended passes test depth
            // but do not write it.
            e.Display.PushDepthWriting(fill && !blend);
            e.Display.PushCullFaceMode(Rhino.Display.CullFaceMode.DrawFrontAndBack);
            OpenGL.GLWrapper.glUseProgram(_program!.ProgramId);
            // Neutral uniforms: scale 1,1, both profiles at height 1, lift 0, bulge 0, and
            // deformation off, so profilePosition returns the vertex unchanged.
            OpenGL.GLWrapper.glUniform2f(_program.PrototypeScaleLocation, 1f, 1f);
            OpenGL.GLWrapper.glUniform4f(_program.PrototypeProfileLocation, 1f, 0f, 0f, 0f);
            OpenGL.GLWrapper.glUniform4f(_program.RequestedProfileLocation, 1f, 0f, 0f, 0f);
            OpenGL.GLWrapper.glUniform1i(_program.CrownStyleLocation, 0);
            OpenGL.GLWrapper.glUniform1i(_program.UseProfileDeformationLocation, 0);
            OpenGL.GLWrapper.glUniform1i(_program.UseLightingLocation, useLighting ? 1 : 0);
            OpenGL.GLWrapper.glDisable(GlTexture2D);
            OpenGL.GLWrapper.glEnable(GlDepthTest);
            if (blend)
            {
                OpenGL.GLWrapper.glEnable(GlBlend);
                // Standard source-alpha blending; state set here is not restored by Dispose and is
                // left to OpenGLStateScope.
                OpenGL.GLWrapper.glBlendFunc(GlSrcAlpha, GlOneMinusSrcAlpha);
            }
            OpenGL.GLWrapper.glPolygonMode(GlFrontAndBack, fill ? GlFill : GlLine);
            OpenGL.GLWrapper.glLineWidth(Math.Max(1f, lineWidth));
        }

        /// <summary>
        /// Returns false for null input, a non-positive floatCount, zero whole instances, or any
        /// exception. Buffers are cached per prototype within the slot. Example: floatCount 48
        /// gives 3 instances, and a matching stamp with 3 cached instances skips the upload.
        /// </summary>
        public bool Draw(VegetationMeshGeometry prototype, float[] transforms, int floatCount, Rhino.Geometry.Point3d referencePoint, int contentStamp, System.Drawing.Color trunkColor, System.Drawing.Color crownColor)
        {
            if (prototype == null || transforms == null || floatCount <= 0) return false;
            try
            {
                var cache = _pooledVariants[(int)_slot];
                var stamps = _pooledStamps[(int)_slot];
                // Buffers are created the first time a prototype is drawn in this slot.
                if (!cache.TryGetValue(prototype, out var variant)) cache[prototype] = variant = new VariantBuffers();
                // Rebuilds VAOs only when the cached prototype reference differs; for an existing
                // entry keyed by this prototype, this returns at once.
                variant.EnsurePrototypeMeshes(prototype, _program!);
                // The element can receive a new revision while a pool still contains its geometry from the previous one,
                // so the buffer is revalidated by content stamp and instance count.
                if (!stamps.TryGetValue(prototype, out int stamp) || stamp != contentStamp || variant.InstanceCount != floatCount / TransformFloatCount)
                {
                    // UploadInstances clamps floatCount to the array length and drops any trailing
                    // partial matrix from the count.
                    variant.UploadInstances(transforms, floatCount);
                    stamps[prototype] = contentStamp;
                }
                if (variant.InstanceCount <= 0) return false;
                // Set after the upload and before drawing, so uWorldToClip includes this element's
                // translation.
                SetReferencePoint(referencePoint);
                // Deformation is off in pooled passes, so uDrawPart here only separates the trunk
                // and crown draws and their colors.
                DrawPart(variant.Trunk, variant.InstanceCount, trunkColor, 0);
                DrawPart(variant.Crown, variant.InstanceCount, crownColor, 1);
                return true;
            }
            catch
            {
                // Any failure in this draw reports false; the pass itself stays usable and is
                // still restored by Dispose.
                return false;
            }
        }

        /// <summary>
        /// Pops the previous translation, if any, before pushing the new one, so at most one
        /// reference transform is on the stack. uWorldToClip is then re-read because the matrix
        /// includes the model transform.
        /// </summary>
        private void SetReferencePoint(Rhino.Geometry.Point3d referencePoint)
        {
            // An identical point leaves both the stack and the uniform as they are.
            if (_hasReferencePoint && referencePoint == _referencePoint) return;
            if (_pushedReferenceTransform)
            {
                _e.Display.PopModelTransform();
                _pushedReferenceTransform = false;
            }
            _pushedReferenceTransform = PushReferenceTransform(_e.Display, referencePoint);
            // The true argument includes the just-pushed model transform in the world-to-clip
            // matrix.
            OpenGL.GLWrapper.glUniformMatrix4fv(_program!.WorldToClipLocation, 1, false, _e.Display.GetOpenGLWorldToClip(true));
            _referencePoint = referencePoint;
            _hasReferencePoint = true;
        }

        /// <summary>
        /// Idempotent through _disposed. GL bindings are reset first, Rhino pushes are popped in
        /// reverse order of the constructor, then the reference transform, then the scopes in
        /// reverse construction order.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            OpenGL.GLWrapper.glPolygonMode(GlFrontAndBack, GlFill);
            OpenGL.GLWrapper.glLineWidth(1f);
            OpenGL.GLWrapper.glBindVertexArray(0);
            OpenGL.GLWrapper.glBindBuffer(GlArrayBuffer, 0);
            OpenGL.GLWrapper.glBindBuffer(GlElementArrayBuffer, 0);
            OpenGL.GLWrapper.glUseProgram(0);
            _e.Display.PopCullFaceMode();
            _e.Display.PopDepthWriting();
            _e.Display.PopDepthTesting();
            if (_pushedReferenceTransform)
            {
                _e.Display.PopModelTransform();
                _pushedReferenceTransform = false;
            }
            _clipPlaneScope.Dispose();
            _stateScope.Dispose();
            _clipScope.Dispose();
        }
    }

    /// <summary>
    /// Queues every variant's GL names for deletion and clears the snapshot markers. The static
    /// program, pools and shared mesh entries held by other users are not affected.
    /// </summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);
        for (int i = 0; i < _variants.Length; i++)
        {
            _variants[i]?.Dispose();
            _variants[i] = null;
        }
        _uploadedTransformsByVariant = null;
        _uploadedDrawDataVersion = 0;
    }

    /// <summary>
    /// Returns false for a missing display, variants or transforms, zero placements, an unavailable
    /// program, or any exception. Order: drain deletions, upload, clip scope, reference
    /// translation, state scopes, Rhino pushes, uniforms, per-variant draws, then restoration in
    /// finally blocks.
    /// </summary>
    private bool TryDrawInternal(Rhino.Display.DrawEventArgs e, VegetationMeshGeometry[] variants, VegetationElement.VegetationInstanceDrawData drawData, uint polygonMode, bool depthWriting, bool useLighting, System.Drawing.Color trunkColor, System.Drawing.Color crownColor, float lineWidth, bool blend = false)
    {
        if (e?.Display == null || variants == null || drawData?.TransformsByVariant == null || drawData.PlacementCount <= 0)
            return false;
        if (!EnsureReady())
            return false;

        try
        {
            // Names queued by Dispose and finalizers are deleted here, where a GL context is
            // current.
            GLResourceManager.DeletePendingResources();
            EnsureUploaded(variants, drawData);
            using (new DisplayPipelineClipScope(e.Display, true))
            {
                // Instance matrices are drawn relative to drawData.ReferencePoint; the translation
                // is pushed only for a valid point that is not the origin.
                bool pushedReferenceTransform = PushReferenceTransform(e.Display, drawData.ReferencePoint);
                try
                {
                    using (new OpenGL.OpenGLStateScope(true))
                    using (new OpenGLClippingPlaneScope(e))
                    {
                        // Preserve Rhino's depth state and active clipping planes; do not permanently alter OpenGL state.
                        e.Display.PushDepthTesting(true);
                        e.Display.PushDepthWriting(depthWriting);
                        e.Display.PushCullFaceMode(Rhino.Display.CullFaceMode.DrawFrontAndBack);
                        try
                        {
                            OpenGL.GLWrapper.glUseProgram(_program!.ProgramId);
                            // Read after the push above, so the matrix includes the reference
                            // translation.
                            OpenGL.GLWrapper.glUniformMatrix4fv(_program.WorldToClipLocation, 1, false, e.Display.GetOpenGLWorldToClip(true));
                            // When scales are baked into the transforms, the uniform is 1 so scale
                            // is not applied twice; an invalid scale also falls back to 1.
                            OpenGL.GLWrapper.glUniform2f(_program.PrototypeScaleLocation,
                                drawData.ScalesBakedIntoTransforms ? 1f : SanitizeScale(drawData.PrototypeScaleXy),
                                drawData.ScalesBakedIntoTransforms ? 1f : SanitizeScale(drawData.PrototypeScaleZ));
                            // Height is sanitized here; lift and bulge are passed as given and
                            // clamped in the shader to 0..0.95 and 0..1.
                            OpenGL.GLWrapper.glUniform4f(_program.PrototypeProfileLocation,
                                SanitizeScale(drawData.PrototypeHeight),
                                (float)drawData.PrototypeLift,
                                (float)drawData.PrototypeBulge,
                                0f);
                            OpenGL.GLWrapper.glUniform4f(_program.RequestedProfileLocation,
                                SanitizeScale(drawData.RequestedHeight),
                                (float)drawData.RequestedLift,
                                (float)drawData.RequestedBulge,
                                0f);
                            // Selects the shader's crown branch; only styles 0 to 5 have special
                            // handling, and any other value uses the defaults.
                            OpenGL.GLWrapper.glUniform1i(_program.CrownStyleLocation, drawData.CrownStyle);
                            OpenGL.GLWrapper.glUniform1i(_program.UseProfileDeformationLocation, drawData.UseProfileDeformation ? 1 : 0);
                            OpenGL.GLWrapper.glUniform1i(_program.UseLightingLocation, useLighting ? 1 : 0);

                            OpenGL.GLWrapper.glDisable(GlTexture2D);
                            OpenGL.GLWrapper.glEnable(GlDepthTest);
                            if (blend) { OpenGL.GLWrapper.glEnable(GlBlend); OpenGL.GLWrapper.glBlendFunc(GlSrcAlpha, GlOneMinusSrcAlpha); }
                            OpenGL.GLWrapper.glPolygonMode(GlFrontAndBack, polygonMode);
                            OpenGL.GLWrapper.glLineWidth(Math.Max(1f, lineWidth));

                            // Draws slots in index order; slots with no buffers or zero instances
                            // are skipped, trunk before crown.
                            for (int i = 0; i < VariantCount; i++)
                            {
                                VariantBuffers variant = _variants[i];
                                if (variant == null || variant.InstanceCount <= 0) continue;
                                DrawPart(variant.Trunk, variant.InstanceCount, trunkColor, 0);
                                DrawPart(variant.Crown, variant.InstanceCount, crownColor, 1);
                            }
                        }
                        finally
                        {
                            // Runs even when a GL call throws, so polygon mode, bindings, the
                            // program and the pushed Rhino state are always restored.
                            OpenGL.GLWrapper.glPolygonMode(GlFrontAndBack, GlFill);
                            OpenGL.GLWrapper.glLineWidth(1f);
                            OpenGL.GLWrapper.glBindVertexArray(0);
                            OpenGL.GLWrapper.glBindBuffer(GlArrayBuffer, 0);
                            OpenGL.GLWrapper.glBindBuffer(GlElementArrayBuffer, 0);
                            OpenGL.GLWrapper.glUseProgram(0);
                            e.Display.PopCullFaceMode();
                            e.Display.PopDepthWriting();
                            e.Display.PopDepthTesting();
                        }
                    }
                }
                finally
                {
                    // Popped only when this call pushed, keeping the model transform stack
                    // balanced.
                    if (pushedReferenceTransform)
                        e.Display.PopModelTransform();
                }
            }
            return true;
        }
        catch
        {
            // Instancing is display-only; a failed GL call reports false to the caller.
            return false;
        }
    }

    /// <summary>
    /// Checks instancing support on every call, but compiles only once. Returns true only when a
    /// valid program is cached.
    /// </summary>
    private static bool EnsureReady()
    {
        if (!OpenGL.GLWrapper.EnsureInstancedRenderingSupport())
            return false;

        if (_program != null)
            return true;
        if (_programAttempted)
            return false;

        _programAttempted = true;
        // The null third argument is passed as is to CompileProgram; the vertex and fragment
        // sources are the constants above.
        var program = OpenGL.OpenGLPipeline.CompileProgram(VertexShader, FragmentShader, null);
        if (program == null || program.Id == 0)
            return false;

        var state = new ProgramState(program.Id);
        // Any attribute or uniform with location -1 makes the program unusable, so it is deleted
        // and false is returned; _programAttempted blocks a retry.
        if (!state.IsValid)
        {
            OpenGL.GLWrapper.glDeleteProgram(program.Id);
            return false;
        }

        _program = state;
        return true;
    }

    /// <summary>
    /// Re-uploads every populated slot when the transforms array reference or Version changed.
    /// Otherwise it uploads only slots whose count is 0. Slots without a prototype or transforms
    /// keep their buffers but get count 0. Example: the same snapshot with the same version uploads
    /// nothing.
    /// </summary>
    private void EnsureUploaded(VegetationMeshGeometry[] variants, VegetationElement.VegetationInstanceDrawData drawData)
    {
        // A new array or a bumped Version counts as changed; the same array edited in place needs
        // a new Version to be uploaded.
        bool transformsChanged = !ReferenceEquals(_uploadedTransformsByVariant, drawData.TransformsByVariant) || _uploadedDrawDataVersion != drawData.Version;
        for (int i = 0; i < VariantCount; i++)
        {
            VegetationMeshGeometry prototype = i < variants.Length ? variants[i] : null;
            float[] transforms = i < drawData.TransformsByVariant.Length ? drawData.TransformsByVariant[i] : null;
            if (prototype == null || transforms == null || transforms.Length == 0)
            {
                // Hides the slot without freeing its buffers, so they are reused when the variant
                // returns.
                _variants[i]?.SetInstanceCount(0);
                continue;
            }

            VariantBuffers buffers = _variants[i] ??= new VariantBuffers();
            buffers.EnsurePrototypeMeshes(prototype, _program);
            // A count of 0 covers freshly created buffers and slots hidden by an earlier pass.
            if (transformsChanged || buffers.InstanceCount <= 0)
                buffers.UploadInstances(transforms);
        }

        // Recorded after the loop, so every slot of this snapshot was visited before the snapshot
        // is marked uploaded.
        if (transformsChanged)
        {
            _uploadedTransformsByVariant = drawData.TransformsByVariant;
            _uploadedDrawDataVersion = drawData.Version;
        }
    }

    /// <summary>
    /// !(scale &gt; 0) rejects zero, negatives and NaN; infinity is rejected too. Example: -2 gives
    /// 1f, 0.5 gives 0.5f.
    /// </summary>
    private static float SanitizeScale(double scale)
    {
        if (!(scale > 0.0) || double.IsNaN(scale) || double.IsInfinity(scale))
            return 1f;
        return (float)scale;
    }

    /// <summary>
    /// Returns whether a push happened, so callers pop exactly once. The origin is skipped because
    /// the translation would be the identity.
    /// </summary>
    private static bool PushReferenceTransform(Rhino.Display.DisplayPipeline display, Rhino.Geometry.Point3d referencePoint)
    {
        if (display == null || !referencePoint.IsValid || (referencePoint.X == 0.0 && referencePoint.Y == 0.0 && referencePoint.Z == 0.0))
            return false;

        display.PushModelTransform(Rhino.Geometry.Transform.Translation(referencePoint.X, referencePoint.Y, referencePoint.Z));
        return true;
    }

    /// <summary>
    /// Skips parts that are null (no mesh, or an empty one), have no indices, or have no instances.
    /// Color bytes are normalized, so 128 becomes about 0.502.
    /// </summary>
    private static void DrawPart(PrototypeBuffers part, int instanceCount, System.Drawing.Color color, int drawPart)
    {
        if (part == null || part.IndexCount <= 0 || instanceCount <= 0)
            return;

        // Tells the shader whether to apply the trunk or the crown profile mapping.
        OpenGL.GLWrapper.glUniform1i(_program.DrawPartLocation, drawPart);
        OpenGL.GLWrapper.glUniform4f(_program.ColorLocation, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
        OpenGL.GLWrapper.glBindVertexArray(part.VaoId);
        OpenGL.GLWrapper.glBindBuffer(GlElementArrayBuffer, part.Ibo);
        OpenGL.GLWrapper.glDrawElementsInstanced(
            GlTriangles,
            part.IndexCount,
            GlUnsignedInt,
            IntPtr.Zero,
            instanceCount);
    }

    /// <summary>
    /// Looks up every attribute and uniform location once per program; IsValid requires all of them
    /// to be non-negative.
    /// </summary>
    private sealed class ProgramState
    {
        public ProgramState(uint programId)
        {
            ProgramId = programId;
            PositionLocation = OpenGL.GLWrapper.glGetAttribLocation(programId, "aPosition");
            NormalLocation = OpenGL.GLWrapper.glGetAttribLocation(programId, "aNormal");
            Instance0Location = OpenGL.GLWrapper.glGetAttribLocation(programId, "aInstance0");
            Instance1Location = OpenGL.GLWrapper.glGetAttribLocation(programId, "aInstance1");
            Instance2Location = OpenGL.GLWrapper.glGetAttribLocation(programId, "aInstance2");
            Instance3Location = OpenGL.GLWrapper.glGetAttribLocation(programId, "aInstance3");
            WorldToClipLocation = OpenGL.GLWrapper.glGetUniformLocation(programId, "uWorldToClip");
            PrototypeScaleLocation = OpenGL.GLWrapper.glGetUniformLocation(programId, "uPrototypeScale");
            PrototypeProfileLocation = OpenGL.GLWrapper.glGetUniformLocation(programId, "uPrototypeProfile");
            RequestedProfileLocation = OpenGL.GLWrapper.glGetUniformLocation(programId, "uRequestedProfile");
            CrownStyleLocation = OpenGL.GLWrapper.glGetUniformLocation(programId, "uCrownStyle");
            UseProfileDeformationLocation = OpenGL.GLWrapper.glGetUniformLocation(programId, "uUseProfileDeformation");
            DrawPartLocation = OpenGL.GLWrapper.glGetUniformLocation(programId, "uDrawPart");
            ColorLocation = OpenGL.GLWrapper.glGetUniformLocation(programId, "uColor");
            UseLightingLocation = OpenGL.GLWrapper.glGetUniformLocation(programId, "uUseLighting");
        }

        public uint ProgramId { get; }
        public int PositionLocation { get; }
        public int NormalLocation { get; }
        public int Instance0Location { get; }
        public int Instance1Location { get; }
        public int Instance2Location { get; }
        public int Instance3Location { get; }
        public int WorldToClipLocation { get; }
        public int PrototypeScaleLocation { get; }
        public int PrototypeProfileLocation { get; }
        public int RequestedProfileLocation { get; }
        public int CrownStyleLocation { get; }
        public int UseProfileDeformationLocation { get; }
        public int DrawPartLocation { get; }
        public int ColorLocation { get; }
        public int UseLightingLocation { get; }
        public bool IsValid =>
            PositionLocation >= 0 &&
            NormalLocation >= 0 &&
            Instance0Location >= 0 &&
            Instance1Location >= 0 &&
            Instance2Location >= 0 &&
            Instance3Location >= 0 &&
            WorldToClipLocation >= 0 &&
            PrototypeScaleLocation >= 0 &&
            PrototypeProfileLocation >= 0 &&
            RequestedProfileLocation >= 0 &&
            CrownStyleLocation >= 0 &&
            UseProfileDeformationLocation >= 0 &&
            DrawPartLocation >= 0 &&
            ColorLocation >= 0 &&
            UseLightingLocation >= 0;
    }

    /// <summary>
    /// One instance VBO is shared by the trunk and crown VAOs, so both parts draw the same
    /// instances. The prototype reference decides when the VAOs must be rebuilt.
    /// </summary>
    private sealed class VariantBuffers : IDisposable
    {
        private uint _instanceVbo;
        /// <summary>
        /// Size in floats of the GL buffer store, grown only by glBufferData.
        /// </summary>
        private int _instanceFloatCapacity;
        /// <summary>
        /// Compared by reference in EnsurePrototypeMeshes.
        /// </summary>
        private VegetationMeshGeometry _prototype;

        public PrototypeBuffers Trunk { get; private set; }
        public PrototypeBuffers Crown { get; private set; }
        public int InstanceCount { get; private set; }

        /// <summary>
        /// Returns if the same prototype is already set. Otherwise it disposes the old part
        /// buffers, which queues their VAOs and releases their shared mesh references, then builds
        /// new VAOs. A part stays null when its mesh is missing or empty.
        /// </summary>
        public void EnsurePrototypeMeshes(VegetationMeshGeometry prototype, ProgramState program)
        {
            if (ReferenceEquals(_prototype, prototype))
                return;

            Trunk?.Dispose();
            Crown?.Dispose();
            Trunk = null;
            Crown = null;
            _prototype = prototype;
            // Created before the VAOs because ConfigureVao records the instance VBO binding inside
            // each VAO.
            EnsureInstanceVbo();

            if (prototype.Trunk != null)
                Trunk = PrototypeBuffers.Create(prototype.Trunk, _instanceVbo, program);

            if (prototype.Crown != null)
                Crown = PrototypeBuffers.Create(prototype.Crown, _instanceVbo, program);
        }

        public void UploadInstances(float[] transforms)
            => UploadInstances(transforms, transforms.Length);

        /// <summary>
        /// The instance count is floored. Example: floatCount 50 gives 3 instances, while the
        /// upload covers all 50 floats.
        /// </summary>
        public void UploadInstances(float[] transforms, int floatCount)
        {
            EnsureInstanceVbo();
            floatCount = Math.Min(floatCount, transforms.Length);
            InstanceCount = floatCount / TransformFloatCount;
            // With zero instances the buffer keeps its old data, but the count of 0 keeps draws
            // from reading it.
            if (InstanceCount <= 0)
                return;

            OpenGL.GLWrapper.glBindBuffer(GlArrayBuffer, _instanceVbo);
            unsafe
            {
                fixed (float* ptr = transforms)
                {
                    IntPtr byteCount = (IntPtr)(floatCount * sizeof(float));
                    // Reallocate only when the data exceeds the current capacity; otherwise update the existing store in place.
                    if (floatCount > _instanceFloatCapacity)
                    {
                        // Grows the store to exactly floatCount floats; a later, smaller upload
                        // keeps this capacity.
                        OpenGL.GLWrapper.glBufferData(GlArrayBuffer, byteCount, (IntPtr)ptr, GlDynamicDraw);
                        _instanceFloatCapacity = floatCount;
                    }
                    else
                    {
                        // Writes from offset 0; floats beyond floatCount keep their old contents,
                        // outside the drawn instance range.
                        OpenGL.GLWrapper.glBufferSubData(GlArrayBuffer, IntPtr.Zero, byteCount, (IntPtr)ptr);
                    }
                }
            }
            OpenGL.GLWrapper.glBindBuffer(GlArrayBuffer, 0);
        }

        /// <summary>
        /// Negative values become 0; the buffers are not touched.
        /// </summary>
        public void SetInstanceCount(int instanceCount)
        {
            InstanceCount = Math.Max(0, instanceCount);
        }

        /// <summary>
        /// The object can be used again afterwards: the null prototype forces a VAO rebuild and
        /// EnsureInstanceVbo creates a new buffer.
        /// </summary>
        public void Dispose()
        {
            Trunk?.Dispose();
            Crown?.Dispose();
            Trunk = null;
            Crown = null;
            _prototype = null;

            if (_instanceVbo != 0)
            {
                GLResourceManager.BuffersToDelete.Enqueue(_instanceVbo);
                _instanceVbo = 0;
            }
            _instanceFloatCapacity = 0;
            InstanceCount = 0;
        }

        private void EnsureInstanceVbo()
        {
            if (_instanceVbo != 0)
                return;

            // A fresh name has no store yet; capacity 0 makes the next upload use glBufferData.
            OpenGL.GLWrapper.glGenBuffers(1, out uint[] buffer);
            _instanceVbo = buffer[0];
        }
    }

    /// <summary>
    /// Owns one VAO and borrows the vertex, normal and index buffers from SharedMeshBuffers for one
    /// mesh.
    /// </summary>
    private sealed class PrototypeBuffers : IDisposable
    {
        private Rhino.Geometry.Mesh _sharedMesh;

        public uint VaoId { get; private set; }
        public uint VboVertices { get; private set; }
        public uint VboNormals { get; private set; }
        public uint Ibo { get; private set; }
        public int IndexCount { get; private set; }

        /// <summary>
        /// Returns null for a null or empty mesh, or when the acquire fails. On success it holds
        /// one shared reference, which Dispose releases.
        /// </summary>
        public static PrototypeBuffers Create(Rhino.Geometry.Mesh mesh, uint instanceVbo, ProgramState program)
        {
            if (mesh == null || mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
                return null;

            if (!SharedMeshBuffers.TryAcquire(mesh, out uint vboVertices, out uint vboNormals, out uint ibo, out int indexCount))
                return null;

            var buffers = new PrototypeBuffers
            {
                _sharedMesh = mesh,
                VboVertices = vboVertices,
                VboNormals = vboNormals,
                Ibo = ibo,
                IndexCount = indexCount
            };
            buffers.ConfigureVao(instanceVbo, program);
            return buffers;
        }

        /// <summary>
        /// Zeroes every field, so a second call queues and releases nothing.
        /// </summary>
        public void Dispose()
        {
            if (VaoId != 0)
            {
                GLResourceManager.VaosToDelete.Enqueue(VaoId);
                VaoId = 0;
            }

            if (_sharedMesh != null)
            {
                SharedMeshBuffers.Release(_sharedMesh);
                _sharedMesh = null;
            }

            VboVertices = 0;
            VboNormals = 0;
            Ibo = 0;
            IndexCount = 0;
        }

        /// <summary>
        /// The VAO records positions and normals (3 tightly packed floats each) from the shared
        /// VBOs, four per-instance attributes from instanceVbo, and the element buffer.
        /// </summary>
        private void ConfigureVao(uint instanceVbo, ProgramState program)
        {
            OpenGL.GLWrapper.glGenVertexArrays(1, out uint[] arrays);
            VaoId = arrays[0];
            OpenGL.GLWrapper.glBindVertexArray(VaoId);

            OpenGL.GLWrapper.glBindBuffer(GlArrayBuffer, VboVertices);
            OpenGL.GLWrapper.glEnableVertexAttribArray((uint)program.PositionLocation);
            OpenGL.GLWrapper.glVertexAttribPointer((uint)program.PositionLocation, 3, GlFloat, 0, 0, IntPtr.Zero);

            OpenGL.GLWrapper.glBindBuffer(GlArrayBuffer, VboNormals);
            OpenGL.GLWrapper.glEnableVertexAttribArray((uint)program.NormalLocation);
            OpenGL.GLWrapper.glVertexAttribPointer((uint)program.NormalLocation, 3, GlFloat, 0, 0, IntPtr.Zero);

            OpenGL.GLWrapper.glBindBuffer(GlArrayBuffer, instanceVbo);
            // Offsets 0, 16, 32 and 48 bytes select the four columns within each 64-byte instance.
            ConfigureInstanceAttribute(program.Instance0Location, 0 * sizeof(float));
            ConfigureInstanceAttribute(program.Instance1Location, 4 * sizeof(float));
            ConfigureInstanceAttribute(program.Instance2Location, 8 * sizeof(float));
            ConfigureInstanceAttribute(program.Instance3Location, 12 * sizeof(float));

            OpenGL.GLWrapper.glBindBuffer(GlElementArrayBuffer, Ibo);
            // The VAO is unbound before the element buffer binding is cleared; clearing it while
            // the VAO is bound would remove the index buffer from the VAO.
            OpenGL.GLWrapper.glBindVertexArray(0);
            OpenGL.GLWrapper.glBindBuffer(GlArrayBuffer, 0);
            OpenGL.GLWrapper.glBindBuffer(GlElementArrayBuffer, 0);
        }

        /// <summary>
        /// Stride is 16 floats (64 bytes), and divisor 1 moves the attribute forward once per
        /// instance instead of once per vertex.
        /// </summary>
        private static void ConfigureInstanceAttribute(int location, int offsetBytes)
        {
            uint attribute = (uint)location;
            OpenGL.GLWrapper.glEnableVertexAttribArray(attribute);
            OpenGL.GLWrapper.glVertexAttribPointer(attribute, 4, GlFloat, 0, TransformFloatCount * sizeof(float), offsetBytes);
            OpenGL.GLWrapper.glVertexAttribDivisor(attribute, 1);
        }
    }

    /// <summary>
    /// Static and keyed by mesh reference, so a mesh shared across variants, pools and renderers is
    /// uploaded once. Access is locked on the entry dictionary, because finalizers may release.
    /// </summary>
    private static class SharedMeshBuffers
    {
        /// <summary>
        /// One entry per mesh key, holding its GL names and a reference count; every access happens
        /// under a lock on this dictionary.
        /// </summary>
        private static readonly Dictionary<Rhino.Geometry.Mesh, Entry> _entries = new();

        /// <summary>
        /// A hit increments the count and returns the stored names. A miss uploads three static
        /// buffers and records a count of 1. Returns false with zeroed outputs when the mesh yields
        /// no faces.
        /// </summary>
        public static bool TryAcquire(Rhino.Geometry.Mesh mesh, out uint vboVertices, out uint vboNormals, out uint ibo, out int indexCount)
        {
            vboVertices = 0;
            vboNormals = 0;
            ibo = 0;
            indexCount = 0;

            lock (_entries)
            {
                if (_entries.TryGetValue(mesh, out Entry entry))
                {
                    entry.RefCount++;
                    vboVertices = entry.VboVertices;
                    vboNormals = entry.VboNormals;
                    ibo = entry.Ibo;
                    indexCount = entry.IndexCount;
                    return true;
                }

                // The VAO reads one normal per vertex, so normals are recomputed whenever the two
                // counts differ.
                if (mesh.Normals.Count != mesh.Vertices.Count)
                    mesh.Normals.ComputeNormals();

                // With true, quads are split into triangles, giving three indices per triangle;
                // one quad gives 6 indices, which is what GL_TRIANGLES draws expect.
                var faces = mesh.Faces.ToIntArray(true);
                if (faces == null || faces.Length == 0)
                    return false;

                entry = new Entry { RefCount = 1, IndexCount = faces.Length };

                OpenGL.GLWrapper.glGenBuffers(1, out uint[] vertices);
                entry.VboVertices = vertices[0];
                OpenGL.GLWrapper.glBindBuffer(GlArrayBuffer, entry.VboVertices);
                // Three floats per vertex, matching the 3-component position attribute.
                OpenGL.GLWrapper.glBufferData(GlArrayBuffer, mesh.Vertices.Count * 3 * sizeof(float), mesh.GetVertexArrayPointer(), GlStaticDraw);

                OpenGL.GLWrapper.glGenBuffers(1, out uint[] normals);
                entry.VboNormals = normals[0];
                OpenGL.GLWrapper.glBindBuffer(GlArrayBuffer, entry.VboNormals);
                OpenGL.GLWrapper.glBufferData(GlArrayBuffer, mesh.Normals.Count * 3 * sizeof(float), mesh.GetNormalsArrayPointer(), GlStaticDraw);

                OpenGL.GLWrapper.glGenBuffers(1, out uint[] indices);
                entry.Ibo = indices[0];
                OpenGL.GLWrapper.glBindBuffer(GlElementArrayBuffer, entry.Ibo);
                unsafe
                {
                    fixed (int* ptr = faces)
                        OpenGL.GLWrapper.glBufferData(GlElementArrayBuffer, faces.Length * sizeof(int), (IntPtr)ptr, GlStaticDraw);
                }

                _entries[mesh] = entry;
                vboVertices = entry.VboVertices;
                vboNormals = entry.VboNormals;
                ibo = entry.Ibo;
                indexCount = entry.IndexCount;
                return true;
            }
        }

        /// <summary>
        /// Ignores null and unknown meshes. At a count of zero the entry is removed and its three
        /// buffers are queued for deletion on the next drain.
        /// </summary>
        public static void Release(Rhino.Geometry.Mesh mesh)
        {
            if (mesh == null)
                return;

            lock (_entries)
            {
                if (!_entries.TryGetValue(mesh, out Entry entry))
                    return;

                if (--entry.RefCount > 0)
                    return;

                _entries.Remove(mesh);
                GLResourceManager.BuffersToDelete.Enqueue(entry.VboVertices);
                GLResourceManager.BuffersToDelete.Enqueue(entry.VboNormals);
                GLResourceManager.BuffersToDelete.Enqueue(entry.Ibo);
            }
        }

        /// <summary>
        /// A class rather than a struct, so the increment and decrement of RefCount change the
        /// stored entry itself.
        /// </summary>
        private sealed class Entry
        {
            public uint VboVertices;
            public uint VboNormals;
            public uint Ibo;
            public int IndexCount;
            public int RefCount;
        }
    }
}
