/*
 * Holds a GLSL 1.20 shader pair for a sweep reveal. The vertex stage passes each vertex's
 * untransformed position through, and the fragment stage draws a solid colour only below a wavy
 * height threshold.
 */
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

using syrarix.Core;
using syrarix.Data;

namespace syrarix
{
    /// <summary>
    /// GLSL shader pair for the Inspect3D Reveal-mode depth-sweep animation.
    /// </summary>
    internal static class InspectShaders
    {
        /// <summary>
        /// Writes gl_ClipVertex in eye space so that any enabled fixed-function user clip planes
        /// still clip this geometry. vWorldPos carries gl_Vertex unchanged.
        /// </summary>
        public static string RevealVertexShader = @"
#version 120

varying vec3 vWorldPos;

void main()
{
    gl_ClipVertex = gl_ModelViewMatrix * gl_Vertex;
    gl_Position = gl_ModelViewProjectionMatrix * gl_Vertex;
    vWorldPos = gl_Vertex.xyz;
}";
        /// <summary>
        /// The wave offsets grow with uObjZRange. For example, at x=0, y=0, z=2 with range 10,
        /// sweepPos = 2 + 0 + 1.2 = 3.2, so that fragment shows only once uRevealZ reaches 3.2.
        /// </summary>
        public static string RevealFragmentShader = @"
#version 120

varying vec3 vWorldPos;

uniform vec3  uColor;
uniform float uRevealZ;
uniform float uObjZMin;
uniform float uObjZRange;

void main()
{
    float sweepPos = vWorldPos.z + sin(vWorldPos.x * 0.7) * 0.15 * uObjZRange
                                 + cos(vWorldPos.y * 0.9) * 0.12 * uObjZRange;

    if (sweepPos > uRevealZ) discard;

    gl_FragColor = vec4(uColor, 1.0);
}";
    }
}
