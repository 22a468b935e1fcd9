/*
 * Holds GLSL source strings for the streamline, surface mesh, shadow overlay, grid overlay and
 * flowline arrow programs. Streamline and arrow positions are scaled by uCellSize and moved by
 * uTransform. The surface stages instead draw gl_Vertex directly and use uWorldTransform only to
 * find a world position. Most fragment stages share a cylinder clip that discards fragments
 * outside a vertical cylinder given in world coordinates. The streamline and arrow programs colour
 * by speed from the same uColors table and uMinValue/uMaxValue range.
 */
namespace syrarix
{
    internal class WindShaders
    {
        /// <summary>
        /// The w component of aPosition has two meanings: a speed when uFlowMode is below 0.5, and
        /// a lifetime fade otherwise. Alpha fades along the trail as (1 − progress)^1.5, giving 1
        /// at the head, about 0.35 halfway and 0 at the tail. Colours are interpolated from the
        /// table: with 5 colours and norm 0.6, idx = 2.4, blending entries 2 and 3 by 0.4. With
        /// norm 1, i1 is clamped back to entry 4. gl_ClipVertex is set so that user clip planes
        /// still apply.
        /// </summary>
        public static string StreamlineVertexShader = @"
#version 120
attribute vec4 aPosition; // .xyz = pos, .w = speed
attribute float aTrailProgress; // 0.0 (Head) to 1.0 (Tail)

uniform float uCellSize;
uniform vec4 uColors[256];
uniform int uColorCount;
uniform float uMinValue;
uniform float uMaxValue;
uniform mat4 uTransform;
uniform mat4 uWorldTransform;

// Surface flowlines: anchored streamlines with a per-particle lifetime fade in aPosition.w.
uniform float uFlowMode;   // 0 = velocity-coloured comet fade (emitter), 1 = surface flow (white + lifetime fade)

varying vec4 vColor;
varying vec3 vWorldPos;

void main() {
    vec3 pos = aPosition.xyz * uCellSize;
    vec4 transformedPos = uTransform * vec4(pos, 1.0);
    vWorldPos = (uWorldTransform * transformedPos).xyz;
    gl_ClipVertex = gl_ModelViewMatrix * transformedPos;
    gl_Position = gl_ModelViewProjectionMatrix * transformedPos;

    float comet = pow(1.0 - aTrailProgress, 1.5);
    if (uFlowMode > 0.5) {
        vColor = vec4(1.0, 1.0, 1.0, comet * aPosition.w);
        return;
    }

    float speed = aPosition.w;
    float norm = clamp((speed - uMinValue) / (uMaxValue - uMinValue), 0.0, 1.0);

    // Dynamic Interpolation Logic
    float maxIdx = float(uColorCount - 1);
    float idx = norm * maxIdx;

    int i0 = int(floor(idx));
    int i1 = i0 + 1;

    // Clamp indices
    if(i1 >= uColorCount) i1 = uColorCount - 1;

    float frac = idx - float(i0);

    vec4 c0 = uColors[i0];
    vec4 c1 = uColors[i1];
    vec4 baseColor = mix(c0, c1, frac);

    vColor = vec4(baseColor.rgb, comet);
}";

        /// <summary>
        /// A fragment is dropped when its squared horizontal distance from the centre exceeds
        /// uCylinderRadiusSq or its z lies outside [minZ, maxZ]. With centre (0,0) and radiusSq
        /// 100, (6,8) gives 100 and is kept, while (6,9) gives 117 and is discarded. The other
        /// fragment stages repeat this test.
        /// </summary>
        public static string StreamlineFragmentShader = @"
#version 120
varying vec4 vColor;
varying vec3 vWorldPos;
uniform float uCylinderClipEnabled;
uniform vec4 uCylinderClip; // x=centerX, y=centerY, z=minZ, w=maxZ
uniform float uCylinderRadiusSq;
void main() {
    if (uCylinderClipEnabled > 0.5) {
        vec2 delta = vWorldPos.xy - uCylinderClip.xy;
        if (dot(delta, delta) > uCylinderRadiusSq || vWorldPos.z < uCylinderClip.z || vWorldPos.z > uCylinderClip.w)
            discard;
    }

    gl_FragColor = vColor;
}";

        // Shader for the Surface Mesh (Analysis Mode)
        public static string SurfaceMeshVertexShader = @"
#version 120
uniform mat4 uWorldTransform;
varying vec2 vTexCoord;
varying vec3 vWorldPos;
void main() {
    vec4 world = uWorldTransform * gl_Vertex;
    vWorldPos = world.xyz;
    vTexCoord = gl_MultiTexCoord0.xy;
    gl_ClipVertex = gl_ModelViewMatrix * gl_Vertex;
    gl_Position = gl_ModelViewProjectionMatrix * gl_Vertex;
}";

        /// <summary>
        /// Texels with zero alpha are discarded rather than drawn, so they leave both colour and
        /// depth unchanged.
        /// </summary>
        public static string SurfaceMeshFragmentShader = @"
#version 120
uniform sampler2D uTexture;
uniform float uCylinderClipEnabled;
uniform vec4 uCylinderClip; // x=centerX, y=centerY, z=minZ, w=maxZ
uniform float uCylinderRadiusSq;
varying vec2 vTexCoord;
varying vec3 vWorldPos;
void main() {
    if (uCylinderClipEnabled > 0.5) {
        vec2 delta = vWorldPos.xy - uCylinderClip.xy;
        if (dot(delta, delta) > uCylinderRadiusSq || vWorldPos.z < uCylinderClip.z || vWorldPos.z > uCylinderClip.w)
            discard;
    }

    vec4 color = texture2D(uTexture, vTexCoord);
    if (color.a <= 0.0)
        discard;

    gl_FragColor = color;
}";

        /// <summary>
        /// The world position here feeds only the fragment cylinder clip; gl_Position still uses
        /// the fixed-function matrices on the raw vertex.
        /// </summary>
        public static string ShadowOverlayVertexShader = @"
#version 120
uniform mat4 uWorldTransform;
varying vec2 vTexCoord;
varying vec3 vWorldPos;
void main() {
    vec4 world = uWorldTransform * gl_Vertex;
    vWorldPos = world.xyz;
    gl_ClipVertex = gl_ModelViewMatrix * gl_Vertex;
    gl_Position = gl_ModelViewProjectionMatrix * gl_Vertex;
    vTexCoord = gl_MultiTexCoord0.xy;
}";

        /// <summary>
        /// Only the texture's alpha is read, and it is scaled by the uniform alpha: a texel alpha
        /// of 0.5 with uShadowColor.a 0.6 gives 0.3.
        /// </summary>
        public static string ShadowOverlayFragmentShader = @"
#version 120
uniform sampler2D uShadowTex;
uniform vec4 uShadowColor;
uniform float uCylinderClipEnabled;
uniform vec4 uCylinderClip; // x=centerX, y=centerY, z=minZ, w=maxZ
uniform float uCylinderRadiusSq;
varying vec2 vTexCoord;
varying vec3 vWorldPos;
void main() {
    if (uCylinderClipEnabled > 0.5) {
        vec2 delta = vWorldPos.xy - uCylinderClip.xy;
        if (dot(delta, delta) > uCylinderRadiusSq || vWorldPos.z < uCylinderClip.z || vWorldPos.z > uCylinderClip.w)
            discard;
    }

    float shadowAlpha = texture2D(uShadowTex, vTexCoord).a;
    gl_FragColor = vec4(uShadowColor.rgb, shadowAlpha * uShadowColor.a);
}";

        // A white line grid over the surface; a per-texel level map coarsens the
        // spacing by powers of two.
        public static string GridOverlayVertexShader = @"
#version 120
uniform mat4 uWorldTransform;
varying vec2 vUv;
varying vec3 vWorldPos;
void main() {
    vec4 world = uWorldTransform * gl_Vertex;
    vWorldPos = world.xyz;
    vUv = gl_MultiTexCoord0.xy;
    gl_ClipVertex = gl_ModelViewMatrix * gl_Vertex;
    gl_Position = gl_ModelViewProjectionMatrix * gl_Vertex;
}";

        /// <summary>
        /// The level is stored in the red channel as a normalized byte and rounded back to an
        /// integer: a stored 2/255 gives level 2 and scale 4, so lines fall every 4 base cells.
        /// abs(fract(cell) − 0.5) reaches 0.5 on cell borders, and smoothstep fades intensity in
        /// over the antialias width below that.
        /// </summary>
        public static string GridOverlayFragmentShader = @"
#version 120
uniform vec2 uGridDims;
uniform float uOpacity;
uniform sampler2D uLevelTex;
uniform float uCylinderClipEnabled;
uniform vec4 uCylinderClip; // x=centerX, y=centerY, z=minZ, w=maxZ
uniform float uCylinderRadiusSq;
varying vec2 vUv;
varying vec3 vWorldPos;
void main() {
    if (uCylinderClipEnabled > 0.5) {
        vec2 delta = vWorldPos.xy - uCylinderClip.xy;
        if (dot(delta, delta) > uCylinderRadiusSq || vWorldPos.z < uCylinderClip.z || vWorldPos.z > uCylinderClip.w)
            discard;
    }

    float level = floor(texture2D(uLevelTex, vUv).r * 255.0 + 0.5);
    float scale = exp2(level);
    vec2 cell = vUv * uGridDims / scale;
    vec2 dist = abs(fract(cell) - 0.5);
    // Antialias width from the CONTINUOUS base frequency, then scaled: fwidth of the
    // per-fragment 'cell' itself spikes where the sampled level jumps and would smear
    // a line along every level transition.
    vec2 width = fwidth(vUv * uGridDims) / scale;
    vec2 line = smoothstep(0.5 - width, vec2(0.5), dist);
    float intensity = max(line.x, line.y);
    if (intensity <= 0.0)
        discard;
    gl_FragColor = vec4(1.0, 1.0, 1.0, intensity * uOpacity);
}";

        // Geometry-shader chevron arrows along comet segments: line[0] = head (rider),
        // line[1] = next sample toward the trail tail. Flow direction = head - next (tail->head).
        // Requires GL 3.2+ (#version 150 compatibility).
        // Vertex stage forwards world position + speed; the geometry shader emits the final clip positions.
        public static string FlowlineArrowVertexShader = @"
#version 150 compatibility
in vec4 aPosition; // .xyz = physical pos, .w = speed
uniform float uCellSize;
uniform mat4 uTransform;
out vec4 vWorldSpeed; // xyz = world pos, w = speed

void main() {
    vec4 world = uTransform * vec4(aPosition.xyz * uCellSize, 1.0);
    vWorldSpeed = vec4(world.xyz, aPosition.w);
    // Placeholder — geometry shader emits the final clip positions.
    gl_Position = gl_ModelViewProjectionMatrix * world;
}";

        // Geometry shader: emits a 3-vertex chevron line_strip per input segment
        // (left wing -> forward tip -> right wing), perpendicular to the head's flow direction,
        // colored by head speed with the same uColors LUT as the streamlines.
        public static string FlowlineArrowGeometryShader = @"
#version 150 compatibility
layout(lines) in;
layout(line_strip, max_vertices = 3) out;

in vec4 vWorldSpeed[];
out vec4 vColor;

uniform float uArrowSize;
uniform vec4 uColors[256];
uniform int uColorCount;
uniform float uMinValue;
uniform float uMaxValue;

vec4 speedColor(float speed) {
    float norm = clamp((speed - uMinValue) / max(uMaxValue - uMinValue, 1e-6), 0.0, 1.0);
    float maxIdx = float(max(uColorCount - 1, 0));
    float idx = norm * maxIdx;
    int i0 = int(floor(idx));
    int i1 = min(i0 + 1, max(uColorCount - 1, 0));
    float frac = idx - float(i0);
    return vec4(mix(uColors[i0].rgb, uColors[i1].rgb, frac), 1.0);
}

void emitWorld(vec3 world, vec4 color) {
    vec4 clip = gl_ModelViewProjectionMatrix * vec4(world, 1.0);
    gl_Position = clip;
    gl_ClipVertex = gl_ModelViewMatrix * vec4(world, 1.0);
    vColor = color;
    EmitVertex();
}

void main() {
    // Input line is head (0) -> next/tailward sample (1); flow points toward head.
    vec3 head = vWorldSpeed[0].xyz;
    vec3 next = vWorldSpeed[1].xyz;
    vec3 flow = head - next;
    float flowLen = length(flow);
    if (flowLen < 1e-4)
        return;

    vec3 dir = flow / flowLen;
    vec3 perp = cross(dir, vec3(0.0, 0.0, 1.0));
    float perpLen = length(perp);
    if (perpLen < 1e-4) {
        perp = cross(dir, vec3(0.0, 1.0, 0.0));
        perpLen = length(perp);
    }
    if (perpLen < 1e-4)
        return;
    perp /= perpLen;

    float size = max(uArrowSize, min(flowLen * 2.0, uArrowSize * 2.0));
    vec4 color = speedColor(vWorldSpeed[0].w);

    // Chevron: left wing -> tip (ahead of head) -> right wing.
    vec3 tip = head + dir * size;
    vec3 left = head - dir * (size * 0.4) + perp * (size * 0.55);
    vec3 right = head - dir * (size * 0.4) - perp * (size * 0.55);

    emitWorld(left, color);
    emitWorld(tip, color);
    emitWorld(right, color);
    EndPrimitive();
}";

        /// <summary>
        /// Draws the chevrons built by the geometry stage. For size s, the tip lies at head + s·dir
        /// and the wings at head − 0.4s·dir ± 0.55s·perp. The size is max(uArrowSize, min(2·length,
        /// 2·uArrowSize)): with uArrowSize 1 and segment length 0.8, s = 1.6. Fully transparent
        /// colours are discarded.
        /// </summary>
        public static string FlowlineArrowFragmentShader = @"
#version 150 compatibility
in vec4 vColor;
void main() {
    if (vColor.a <= 0.0)
        discard;
    gl_FragColor = vColor;
}";
    }
}
