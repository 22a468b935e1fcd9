/*
 * Turns the viewport's display-mode shading and lights into uniforms for a small GLSL program that
 * lights the terrain mesh per vertex. Prepare must run before Draw in each frame. It reads the
 * pipeline attributes and enabled lights, converts them to camera space, and packs them into fixed
 * float arrays. It then marks the uniforms dirty. Draw compiles the program on first use and
 * re-sends the uniforms only when dirty, then issues the indexed triangle draw. A compile or link
 * failure is stored in Error. After that, later draws use the fixed-function pipeline instead.
 */
using System.Drawing;
using System.Text;
using Rhino.Display;
using Rhino.Geometry;
using OpenGL;
using static OpenGL.GLWrapper;

namespace syrarix;

/// <summary>
/// Applies Rhino display lights and material to a mesh in syrarix's OpenGL pipeline.
/// </summary>
internal sealed class TerrainMaterialRenderer : IDisposable
{
    /// <summary>
    /// This must match the [32] array size declared in the vertex shader. Each array below stores
    /// one vec4 per light as four consecutive floats, so slot k starts at index k*4.
    /// </summary>
    private const int MaximumLights = 32;
    /// <summary>
    /// Camera-space light positions. For point-like lights w is 1; for directional lights w is 0
    /// and xyz points toward the light.
    /// </summary>
    private readonly float[] _positions = new float[MaximumLights * 4];
    private readonly float[] _colors = new float[MaximumLights * 4];
    /// <summary>
    /// Spot data: xyz is the unit light direction and w is the cosine of the cone angle. Non-spot
    /// lights get w = -2, which fails the shader's w &gt; -1 test, so no cone is applied.
    /// </summary>
    private readonly float[] _spots = new float[MaximumLights * 4];
    /// <summary>
    /// Constant, linear and quadratic attenuation factors in xyz, each clamped to at least 0, with
    /// the spot exponent clamped to 0..128 in w.
    /// </summary>
    private readonly float[] _attenuation = new float[MaximumLights * 4];
    private float _ambientR, _ambientG, _ambientB, _opacity;
    private System.Drawing.Color _overrideColor;
    /// <summary>
    /// _dirty is set by Prepare and Compile so the next Draw re-sends every uniform, and cleared
    /// once they are uploaded.
    /// </summary>
    private bool _customColor, _dirty;
    private uint _program;
    private int _countLocation, _positionsLocation, _colorsLocation, _spotsLocation, _attenuationLocation,
        _ambientLocation, _overrideLocation, _opacityLocation;

    internal int LightCount { get; private set; }
    internal long DrawCount { get; private set; }
    internal string? Error { get; private set; }
    internal bool Shaded { get; private set; }

    /// <summary>
    /// Collects shading state for the coming draws. When shading is off it only resets Shaded and
    /// LightCount, and Draw then does nothing. Ambient-style lights add into the ambient colour and
    /// take no slot. Other lights fill slots until MaximumLights is reached; any further ones are
    /// skipped. The loop still visits later lights so their ambient contributions are kept.
    /// </summary>
    internal void Prepare(DisplayPipeline pipeline)
    {
        var attributes = pipeline.DisplayPipelineAttributes;
        // LightCount is reset here so a frame without shading never reuses the previous frame's
        // lights.
        Shaded = pipeline.SupportsShading && attributes.ShadingEnabled;
        LightCount = 0;
        if (!Shaded)
            return;

        var ambient = attributes.AmbientLightingColor;
        _ambientR = ambient.R / 255f;
        _ambientG = ambient.G / 255f;
        _ambientB = ambient.B / 255f;
        _customColor = attributes.UseCustomObjectColor;
        _overrideColor = attributes.FrontDiffuse;
        // Opacity stays 1 unless the display mode overrides object transparency. For example, a
        // front material transparency of 0.25 gives an opacity of 0.75. NaN or infinite values are
        // first turned into 0 by Finite.
        _opacity = attributes.DisableTransparency || !attributes.FrontOverrideObjectTransparency
            ? 1f
            : 1f - Math.Clamp(Finite(attributes.FrontMaterialTransparency), 0f, 1f);

        // The shader does its lighting in camera space (gl_ModelViewMatrix * gl_Vertex), so lights
        // given in world coordinates are moved into camera space with this transform.
        var world = pipeline.Viewport.GetTransform(Rhino.DocObjects.CoordinateSystem.World,
            Rhino.DocObjects.CoordinateSystem.Camera);
        var lights = pipeline.GetLights();
        try
        {
            foreach (var light in lights)
            {
                if (!light.IsEnabled)
                    continue;
                // Negative or non-finite intensities become 0, so such a light takes a slot but
                // contributes nothing.
                float intensity = Math.Max(0f, Finite(light.Intensity));
                var diffuse = light.Diffuse;
                if (light.LightStyle == Rhino.Geometry.LightStyle.Ambient)
                {
                    _ambientR += diffuse.R / 255f * intensity;
                    _ambientG += diffuse.G / 255f * intensity;
                    _ambientB += diffuse.B / 255f * intensity;
                    continue;
                }
                // Once all 32 slots are used, later non-ambient lights are skipped. The loop goes
                // on so later ambient lights are still added.
                if (LightCount == MaximumLights)
                    continue;

                var direction = light.Direction;
                var location = light.Location;
                // Linear and rectangular lights are shortened to a single point light at their
                // centre: half the length vector, plus half the width vector for rectangles, is
                // added to the location.
                if (light.IsLinearLight || light.IsRectangularLight)
                    location += 0.5 * light.Length;
                if (light.IsRectangularLight)
                    location += 0.5 * light.Width;
                if (light.CoordinateSystem == Rhino.DocObjects.CoordinateSystem.World)
                {
                    direction.Transform(world);
                    location.Transform(world);
                }
                bool directional = light.IsDirectionalLight;
                // Directional and spot lights need a unit direction. A zero-length direction makes
                // Unitize fail, and that light is dropped rather than filling a slot with a
                // useless vector.
                if (!location.IsValid || !direction.IsValid || ((directional || light.IsSpotLight) && !direction.Unitize()))
                    continue;

                // Post-increment claims the next slot. For the third accepted light, LightCount
                // goes from 2 to 3 and i is 8.
                int i = LightCount++ * 4;
                Set(_positions, i, directional ? -direction.X : location.X, directional ? -direction.Y : location.Y,
                    directional ? -direction.Z : location.Z, directional ? 0 : 1);
                Set(_colors, i, diffuse.R / 255f * intensity, diffuse.G / 255f * intensity, diffuse.B / 255f * intensity, 0);
                Set(_spots, i, direction.X, direction.Y, direction.Z,
                    light.IsSpotLight ? Math.Cos(light.SpotAngleRadians) : -2);
                var attenuation = light.AttenuationVector;
                Set(_attenuation, i, Math.Max(0, attenuation.X), Math.Max(0, attenuation.Y), Math.Max(0, attenuation.Z),
                    light.IsSpotLight ? Math.Clamp(Finite(light.SpotExponent), 0f, 128f) : 0);
            }
        }
        finally
        {
            // Every light from GetLights is disposed here, including the skipped ones, even if the
            // loop throws.
            foreach (var light in lights)
                light.Dispose();
        }
        // Forces Draw to upload the new light set, even when the program was already compiled.
        _dirty = true;
    }

    /// <summary>
    /// Draws the index buffer with the lighting program. It uses whatever vertex array and element
    /// buffer are bound at the time of the call, and only reads IndexCount from buffers. It does
    /// nothing unless the last Prepare found shading enabled. After an error it still draws, but
    /// with program 0.
    /// </summary>
    internal void Draw(TerrainMeshBuffers buffers)
    {
        if (!Shaded)
            return;
        // Once Error is set, compiling is never retried, so a broken shader is reported only once.
        if (Error is null)
        {
            try
            {
                // The program is created lazily because a GL context is current here, during
                // drawing. Compile also sets _dirty, so a new program always gets its uniforms.
                if (_program == 0)
                    Compile();
                GLWrapper.glUseProgram(_program);
                if (_dirty)
                {
                    GLWrapper.glUniform1i(_countLocation, LightCount);
                    GLWrapper.glUniform4fv(_positionsLocation, LightCount, _positions);
                    GLWrapper.glUniform4fv(_colorsLocation, LightCount, _colors);
                    GLWrapper.glUniform4fv(_spotsLocation, LightCount, _spots);
                    GLWrapper.glUniform4fv(_attenuationLocation, LightCount, _attenuation);
                    GLWrapper.glUniform3f(_ambientLocation, _ambientR, _ambientG, _ambientB);
                    GLWrapper.glUniform4f(_overrideLocation, _overrideColor.R / 255f, _overrideColor.G / 255f,
                        _overrideColor.B / 255f, _customColor ? 1 : 0);
                    GLWrapper.glUniform1f(_opacityLocation, _opacity);
                    _dirty = false;
                }
            }
            catch (Exception ex)
            {
                // An exception from Compile or from any uniform call lands here. The program is
                // unbound so the draw below falls back to fixed-function rendering.
                Error = ex.Message;
                Rhino.RhinoApp.WriteLine("syrarix: terrain shading unavailable: " + Error);
                GLWrapper.glUseProgram(0);
            }
        }
        // Alpha blending is turned on only for partial opacity; the shader writes gl_Color.a *
        // opacity as the alpha.
        if (_opacity < 1f)
        {
            GLWrapper.glEnable(GL_BLEND);
            GLWrapper.glBlendFunc(GL_SRC_ALPHA, GL_ONE_MINUS_SRC_ALPHA);
        }
        GLWrapper.glPolygonMode(GL_FRONT_AND_BACK, GL_FILL);
        // Each index is a 32-bit int, matching the GL_UNSIGNED_INT format used here and in the
        // terrain index upload.
        GLWrapper.glDrawElements(GL_TRIANGLES, buffers.IndexCount, GL_UNSIGNED_INT, IntPtr.Zero);
        DrawCount++;
        GLWrapper.glUseProgram(0);
    }

    private void Compile()
    {
        // Per-vertex two-sided lighting. The normal is renormalized, with (0,0,1) used when it is
        // zero or infinite. Each light adds color * weight * max(±N·L, 0) to the front and back
        // sums. Positional lights are weighted by 1/(a.x + a.y·d + a.z·d²); for example a =
        // (1,0,0) gives weight 1 at any distance. Spot lights are then scaled by pow(cone,
        // exponent) inside the cone and by 0 outside. The base color is the vertex color, or the
        // override color when overrideColor.a is 1.
        const string Vertex = """
            #version 330 compatibility
            uniform int lightCount;
            uniform vec4 lightPosition[32], lightColor[32], lightSpot[32], lightAttenuation[32];
            uniform vec3 ambient;
            uniform vec4 overrideColor;
            uniform float opacity;
            out vec4 frontColor, backColor;
            void main() {
                vec4 camera=gl_ModelViewMatrix*gl_Vertex;
                gl_ClipVertex=camera;
                gl_Position=gl_ModelViewProjectionMatrix*gl_Vertex;
                vec3 n=gl_NormalMatrix*gl_Normal;
                float n2=dot(n,n);
                n=n2>1e-20 && !isinf(n2) ? n*inversesqrt(n2) : vec3(0,0,1);
                vec3 front=ambient, back=ambient;
                for(int i=0;i<lightCount;++i) {
                    bool positional=lightPosition[i].w>0.5;
                    vec3 delta=lightPosition[i].xyz-(positional ? camera.xyz : vec3(0));
                    float distance2=dot(delta,delta);
                    if(!(distance2>1e-20) || isinf(distance2)) continue;
                    float distance=sqrt(distance2);
                    vec3 l=delta/distance;
                    float weight=1.0;
                    if(positional) {
                        vec3 a=lightAttenuation[i].xyz;
                        float divisor=dot(a,vec3(1,distance,distance2));
                        weight=divisor>0.0 ? 1.0/divisor : 0.0;
                    }
                    if(lightSpot[i].w>-1.0) {
                        float cone=dot(-l,lightSpot[i].xyz);
                        weight*=cone>=lightSpot[i].w ? pow(max(cone,0.0),lightAttenuation[i].w) : 0.0;
                    }
                    float diffuse=dot(n,l);
                    front+=lightColor[i].rgb*(weight*max(diffuse,0.0));
                    back+=lightColor[i].rgb*(weight*max(-diffuse,0.0));
                }
                vec3 base=mix(gl_Color.rgb,overrideColor.rgb,overrideColor.a);
                frontColor=vec4(base*clamp(front,0.0,1.0),gl_Color.a*opacity);
                backColor=vec4(base*clamp(back,0.0,1.0),gl_Color.a*opacity);
            }
            """;
        // Picks the lit color computed for the side of the triangle being rasterized.
        const string Fragment = """
            #version 330 compatibility
            in vec4 frontColor, backColor;
            out vec4 result;
            void main() { result=gl_FrontFacing ? frontColor : backColor; }
            """;

        // Shader handles start at 0 so the finally block deletes only those that were actually
        // created.
        uint program = GLWrapper.glCreateProgram();
        uint vertex = 0, fragment = 0;
        try
        {
            vertex = CompileShader(GL_VERTEX_SHADER, Vertex);
            fragment = CompileShader(GL_FRAGMENT_SHADER, Fragment);
            GLWrapper.glAttachShader(program, vertex);
            GLWrapper.glAttachShader(program, fragment);
            GLWrapper.glLinkProgram(program);
            // A link failure is raised with the driver's log, up to 4096 characters. Draw catches
            // it and stores it in Error.
            GLWrapper.glGetProgramiv(program, GL_LINK_STATUS, out int linked);
            if (linked == 0)
            {
                var log = new StringBuilder(4096);
                GLWrapper.glGetProgramInfoLog(program, log.Capacity, out _, log);
                throw new InvalidOperationException("Terrain material shader: " + log);
            }
            _countLocation = GLWrapper.glGetUniformLocation(program, "lightCount");
            _positionsLocation = GLWrapper.glGetUniformLocation(program, "lightPosition");
            _colorsLocation = GLWrapper.glGetUniformLocation(program, "lightColor");
            _spotsLocation = GLWrapper.glGetUniformLocation(program, "lightSpot");
            _attenuationLocation = GLWrapper.glGetUniformLocation(program, "lightAttenuation");
            _ambientLocation = GLWrapper.glGetUniformLocation(program, "ambient");
            _overrideLocation = GLWrapper.glGetUniformLocation(program, "overrideColor");
            _opacityLocation = GLWrapper.glGetUniformLocation(program, "opacity");
            // _program is assigned only after linking and uniform lookup succeed, so a failed
            // Compile leaves it at 0.
            _program = program;
            _dirty = true;
        }
        catch
        {
            // The half-built program is deleted before the exception is passed up to Draw.
            GLWrapper.glDeleteProgram(program);
            throw;
        }
        finally
        {
            // Deleting the shaders after linking is allowed; the linked program keeps working
            // without them.
            if (vertex != 0) GLWrapper.glDeleteShader(vertex);
            if (fragment != 0) GLWrapper.glDeleteShader(fragment);
        }
    }

    /// <summary>
    /// Compiles one shader stage and returns its handle. On failure it deletes the shader itself
    /// and throws with the compile log, so the caller never receives a handle for a failed shader.
    /// </summary>
    private static uint CompileShader(uint kind, string source)
    {
        uint shader = GLWrapper.glCreateShader(kind);
        GLWrapper.glShaderSource(shader, 1, [source], [source.Length]);
        GLWrapper.glCompileShader(shader);
        GLWrapper.glGetShaderiv(shader, GL_COMPILE_STATUS, out int compiled);
        if (compiled != 0)
            return shader;
        var log = new StringBuilder(4096);
        GLWrapper.glGetShaderInfoLog(shader, log.Capacity, out _, log);
        GLWrapper.glDeleteShader(shader);
        throw new InvalidOperationException("Terrain material shader: " + log);
    }

    /// <summary>
    /// The value is cast to float before the check, so a finite double outside float range becomes
    /// infinity and is mapped to 0, like NaN.
    /// </summary>
    private static float Finite(double value) => float.IsFinite((float)value) ? (float)value : 0f;

    private static void Set(float[] data, int i, double x, double y, double z, double w)
    {
        data[i] = Finite(x);
        data[i + 1] = Finite(y);
        data[i + 2] = Finite(z);
        data[i + 3] = Finite(w);
    }

    /// <summary>
    /// Program deletion is queued with GLResourceManager rather than done here. Resetting _program
    /// to 0 means a later Draw would compile a new program.
    /// </summary>
    public void Dispose()
    {
        if (_program != 0)
            GLResourceManager.ProgramsToDelete.Enqueue(_program);
        _program = 0;
    }
}
