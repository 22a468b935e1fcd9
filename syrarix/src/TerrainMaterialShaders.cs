/*
 * Shades terrain per vertex with up to 32 lights. The vertex stage accumulates separate front and
 * back lighting from the signed diffuse term. The fragment stage picks one of them with
 * gl_FrontFacing, so each side of a surface is lit only by lights on that side.
 */
namespace syrarix;

static class TerrainMaterialShaders {
    /// <summary>
    /// A zero or infinite normal falls back to (0,0,1). Light positions are compared with eye-space
    /// vertices, so they must be in eye space. A w above 0.5 marks a light as positional, with
    /// weight 1/(c + l·d + q·d²). For a spot light, lightSpot.w holds the cone cosine cutoff, where
    /// -1 or below disables the cone, and lightAttenuation.w holds the exponent. An overrideColor
    /// alpha of 1 fully replaces the vertex colour.
    /// </summary>
    internal const string Vertex=
        "#version 330 compatibility\r\n"+
        "uniform int lightCount;\r\n"+
        "uniform vec4 lightPosition[32], lightColor[32], lightSpot[32], lightAttenuation[32];\r\n"+
        "uniform vec3 ambient;\r\n"+
        "uniform vec4 overrideColor;\r\n"+
        "uniform float opacity;\r\n"+
        "out vec4 frontColor, backColor;\r\n"+
        "void main() {\r\n"+
        "    vec4 camera=gl_ModelViewMatrix*gl_Vertex;\r\n"+
        "    gl_ClipVertex=camera;\r\n"+
        "    gl_Position=gl_ModelViewProjectionMatrix*gl_Vertex;\r\n"+
        "    vec3 n=gl_NormalMatrix*gl_Normal;\r\n"+
        "    float n2=dot(n,n);\r\n"+
        "    n=n2>1e-20 && !isinf(n2) ? n*inversesqrt(n2) : vec3(0,0,1);\r\n"+
        "    vec3 front=ambient, back=ambient;\r\n"+
        "    for(int i=0;i<lightCount;++i) {\r\n"+
        "        bool positional=lightPosition[i].w>0.5;\r\n"+
        "        vec3 delta=lightPosition[i].xyz-(positional ? camera.xyz : vec3(0));\r\n"+
        "        float distance2=dot(delta,delta);\r\n"+
        "        if(!(distance2>1e-20) || isinf(distance2)) continue;\r\n"+
        "        float distance=sqrt(distance2);\r\n"+
        "        vec3 l=delta/distance;\r\n"+
        "        float weight=1.0;\r\n"+
        "        if(positional) {\r\n"+
        "            vec3 a=lightAttenuation[i].xyz;\r\n"+
        "            float divisor=dot(a,vec3(1,distance,distance2));\r\n"+
        "            weight=divisor>0.0 ? 1.0/divisor : 0.0;\r\n"+
        "        }\r\n"+
        "        if(lightSpot[i].w>-1.0) {\r\n"+
        "            float cone=dot(-l,lightSpot[i].xyz);\r\n"+
        "            weight*=cone>=lightSpot[i].w ? pow(max(cone,0.0),lightAttenuation[i].w) : 0.0;\r\n"+
        "        }\r\n"+
        "        float diffuse=dot(n,l);\r\n"+
        "        front+=lightColor[i].rgb*(weight*max(diffuse,0.0));\r\n"+
        "        back+=lightColor[i].rgb*(weight*max(-diffuse,0.0));\r\n"+
        "    }\r\n"+
        "    vec3 base=mix(gl_Color.rgb,overrideColor.rgb,overrideColor.a);\r\n"+
        "    frontColor=vec4(base*clamp(front,0.0,1.0),gl_Color.a*opacity);\r\n"+
        "    backColor=vec4(base*clamp(back,0.0,1.0),gl_Color.a*opacity);\r\n"+
        "}";
    /// <summary>
    /// Back faces take backColor, which is lit by lights behind the normal.
    /// </summary>
    internal const string Fragment=
        "#version 330 compatibility\r\n"+
        "in vec4 frontColor, backColor;\r\n"+
        "out vec4 result;\r\n"+
        "void main() { result=gl_FrontFacing ? frontColor : backColor; }";
}
