/*
 * GLSL sources colour a terrain mesh by elevation or by slope. The Slopes compute shader writes
 * one angle per face into storage binding 2. The Fragment shader reads that buffer at
 * gl_PrimitiveID, so the compute pass has to finish before drawing, and the drawn triangle order
 * has to match the Faces index buffer. The Vertex shader feeds raw model z as elevation. Colours
 * come from a palette of stops in binding 3, each holding RGB plus a normalized position in w, and
 * the stops are searched in ascending w order.
 */
namespace syrarix;

static class TerrainAnalysisShaders {
	/// <summary>
	/// Face index is faceBase plus the invocation, so large meshes can be dispatched in chunks.
	/// Writing -1 first means that a face with an out-of-range index, a NaN or infinite vertex, or
	/// zero area keeps -1, and the fragment shader shows such faces grey. The normal is divided by
	/// its largest component before narrowing to float so that huge or tiny cross products stay
	/// finite. The slope is atan(horizontal, |z|) in degrees: normal (1,0,1) gives 45, and a flat
	/// face gives 0.
	/// </summary>
	internal const string Slopes=
		"#version 430\r\n"+
		"layout(local_size_x=128) in;\r\n"+
		"layout(std430,binding=0) readonly buffer Positions { float xyz[]; };\r\n"+
		"layout(std430,binding=1) readonly buffer Faces { uint indices[]; };\r\n"+
		"layout(std430,binding=2) writeonly buffer Slopes { float slopes[]; };\r\n"+
		"uniform int faceCount, faceBase;\r\n"+
		"dvec3 position(uint i) { return dvec3(xyz[i*3u],xyz[i*3u+1u],xyz[i*3u+2u]); }\r\n"+
		"void main() {\r\n"+
		"    uint face=uint(faceBase)+gl_GlobalInvocationID.x;\r\n"+
		"    if(face>=uint(faceCount)) return;\r\n"+
		"    slopes[face]=-1.0; // Degenerate/non-finite faces have no defined slope.\r\n"+
		"    uvec3 ids=uvec3(indices[face*3u],indices[face*3u+1u],indices[face*3u+2u]);\r\n"+
		"    if(any(greaterThanEqual(ids,uvec3(uint(xyz.length())/3u)))) return;\r\n"+
		"    dvec3 a=position(ids.x), b=position(ids.y), c=position(ids.z);\r\n"+
		"    if(any(isnan(a)) || any(isinf(a)) || any(isnan(b)) || any(isinf(b)) || any(isnan(c)) || any(isinf(c))) return;\r\n"+
		"    dvec3 n=cross(b-a,c-a);\r\n"+
		"    double scale=max(abs(n.x),max(abs(n.y),abs(n.z)));\r\n"+
		"    if(!(scale>0.0)) return;\r\n"+
		"    vec3 scaled=vec3(n/scale);\r\n"+
		"    slopes[face]=degrees(atan(length(scaled.xy),abs(scaled.z)));\r\n"+
		"}";
	/// <summary>
	/// Elevation is the untransformed model-space z. gl_ClipVertex is set so that fixed-function
	/// clip planes still apply.
	/// </summary>
	internal const string Vertex=
		"#version 430 compatibility\r\n"+
		"out float elevation;\r\n"+
		"void main() {\r\n"+
		"    elevation=gl_Vertex.z;\r\n"+
		"    gl_ClipVertex=gl_ModelViewMatrix*gl_Vertex;\r\n"+
		"    gl_Position=gl_ModelViewProjectionMatrix*gl_Vertex;\r\n"+
		"}";
	/// <summary>
	/// sampleGradient binary-searches for the first stop whose w exceeds t, then uses the stop
	/// before it. With stops at 0, 0.5 and 1, t=0.7 gives i=1: smooth mode mixes stops 1 and 2 at
	/// 0.4, while stepped mode returns stop 1. At t=1, i=2: stepped mode clamps to stop 1 and
	/// smooth mode returns stop 2. A value outside filterRange keeps its hue but is blended 80%
	/// toward grey. With valueRange 0 to 90, the band bias adds 0.0001/90 to t.
	/// </summary>
	internal const string Fragment=
		"#version 430 compatibility\r\n"+
		"in float elevation;\r\n"+
		"layout(std430,binding=2) readonly buffer Slopes { float slopes[]; };\r\n"+
		"// RGB plus normalized position; exact stop boundaries, no sampled LUT approximation.\r\n"+
		"layout(std430,binding=3) readonly buffer Palette { vec4 stops[]; };\r\n"+
		"uniform int slopeMode, stepped;\r\n"+
		"uniform vec2 valueRange, filterRange;\r\n"+
		"vec3 sampleGradient(float t) {\r\n"+
		"    int count=stops.length();\r\n"+
		"    if(count==1 || t<stops[0].w) return stops[0].rgb;\r\n"+
		"    int low=0, high=count;\r\n"+
		"    while(low<high) {\r\n"+
		"        int mid=low+(high-low)/2;\r\n"+
		"        if(stops[mid].w<=t) low=mid+1; else high=mid;\r\n"+
		"    }\r\n"+
		"    int i=max(0,low-1);\r\n"+
		"    // A stepped gradient's last stop closes the preceding band.\r\n"+
		"    if(stepped!=0) return stops[min(i,count-2)].rgb;\r\n"+
		"    if(i==count-1) return stops[i].rgb;\r\n"+
		"    float width=stops[i+1].w-stops[i].w;\r\n"+
		"    return mix(stops[i].rgb,stops[i+1].rgb,width>0.0 ? clamp((t-stops[i].w)/width,0.0,1.0) : 0.0);\r\n"+
		"}\r\n"+
		"void main() {\r\n"+
		"    float value=slopeMode!=0 ? slopes[gl_PrimitiveID] : elevation;\r\n"+
		"    if(isnan(value) || isinf(value) || (slopeMode!=0 && value<0.0)) {\r\n"+
		"        gl_FragColor=vec4(.55,.55,.55,1); return;\r\n"+
		"    }\r\n"+
		"    float t=valueRange.y>valueRange.x ? clamp((value-valueRange.x)/(valueRange.y-valueRange.x),0.0,1.0) : 0.0;\r\n"+
		"    // Float mesh coordinates can put nominal boundary faces ~0.00007 degrees\r\n"+
		"    // below their class (saved slope.3dm). Bias only band selection by 0.0001°;\r\n"+
		"    // keep measured slopes, filtering and continuous elevation unchanged.\r\n"+
		"    float classT=t;\r\n"+
		"    if(slopeMode!=0 && stepped!=0 && valueRange.y>valueRange.x)\r\n"+
		"        classT=clamp(t+0.0001/(valueRange.y-valueRange.x),0.0,1.0);\r\n"+
		"    vec3 color=sampleGradient(classT);\r\n"+
		"    if(t<filterRange.x || t>filterRange.y) color=mix(color,vec3(.65),.8);\r\n"+
		"    gl_FragColor=vec4(color,1);\r\n"+
		"}";
}
