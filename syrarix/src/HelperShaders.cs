/*
 * Holds GLSL 1.20 source for a stroke shader pair; the vertex stage passes texture coordinates and
 * color through, and the fragment stage fades alpha across the stroke and shimmers it over time.
 */
namespace syrarix;

internal static class HelperShaders
{
    /// <summary>
    /// Sets gl_ClipVertex so user clip planes apply to the stroke.
    /// </summary>
    public static string SiteImportStrokeVertexShader = @"
#version 120

varying vec2 vStrokeUv;
varying vec4 vStrokeColor;

void main()
{
    gl_ClipVertex = gl_ModelViewMatrix * gl_Vertex;
    gl_Position = gl_ModelViewProjectionMatrix * gl_Vertex;
    vStrokeUv = gl_MultiTexCoord0.xy;
    vStrokeColor = gl_Color;
}";

    /// <summary>
    /// V of 0.5 gives full alpha and V of 0 or 1 gives zero, while the shimmer scales alpha between
    /// 0.88 and 1.0 in eight waves along U.
    /// </summary>
    public static string SiteImportStrokeFragmentShader = @"
#version 120

varying vec2 vStrokeUv;
varying vec4 vStrokeColor;

uniform float uTime;

void main()
{
    float edge = abs(vStrokeUv.y * 2.0 - 1.0);
    float edgeFade = pow(clamp(1.0 - edge, 0.0, 1.0), 1.35);
    float shimmer = 0.94 + 0.06 * sin((vStrokeUv.x - uTime * 0.12) * 6.2831853 * 8.0);

    gl_FragColor = vec4(vStrokeColor.rgb, vStrokeColor.a * edgeFade * shimmer);
}";
}
