/*
 * Contours on the terrain are produced in two ways. The Lines fragment shader draws them per pixel
 * from world z. The Sections compute shader extracts per-face segments into a buffer, using an
 * atomic counter with an overflow flag. Both skip levels that touch plateau boundaries marked in
 * binding 7. Elevation labels pass through several stages: a visibility point pass over anchors
 * (binding 3) into binding 4; gap passes that rasterise label rectangles into the per-pixel gaps
 * buffer (binding 5) and record outcomes in binding 6; ResolveLabels between declutter rounds; and
 * finally Text, which samples a glyph atlas. Lines reads the gaps buffer so that a contour is cut
 * where its own level's label sits.
 */
namespace syrarix;
/// <summary>
/// GPU shaders for terrain contour lines and their elevation labels. The
/// fragment stage uses the native triangle ID to read the face's heights and
/// its plateau mask.
/// </summary>
static class TerrainContourShaders {
/// <summary>
/// Passes the untransformed model position on as world, which Lines uses for both its level and its
/// per-pixel z derivative.
/// </summary>
internal const string Vertex=
"#version 330 compatibility\r\n"+
"out vec3 world;\r\n"+
"void main() {\r\n"+
"    world = gl_Vertex.xyz;\r\n"+
"    gl_ClipVertex = gl_ModelViewMatrix * gl_Vertex;\r\n"+
"    gl_Position = gl_ModelViewProjectionMatrix * gl_Vertex;\r\n"+
"}";
/// <summary>
/// dz is the z change across one pixel, so thickness is measured in pixels. With interval 1,
/// thickness 2 and dz 0.1, the line is fully opaque within 0.05 of a level and fades out by 0.15.
/// The second smoothstep fades contours once levels come closer than 2 pixels apart and removes
/// them below 0.8. A face owns only levels in (low, high]. A level equal to high is drawn only if
/// at least two vertices reach it, so a single peak vertex adds no line. The gap key is the level
/// index's float bits plus one, so an empty gap pixel (zero) never matches.
/// </summary>
internal const string Lines=
"#version 430 compatibility\r\n"+
"in vec3 world;\r\n"+
"uniform float interval, thickness;\r\n"+
"uniform float plateauTolerance;\r\n"+
"uniform int faceOffset;\r\n"+
"layout(std430,binding=7) readonly buffer PlateauMasks { uint plateauMasks[]; };\r\n"+
"uniform vec4 color;\r\n"+
"layout(std430,binding=0) readonly buffer Positions { float xyz[]; };\r\n"+
"layout(std430,binding=1) readonly buffer Faces { uint indices[]; };\r\n"+
"layout(std430,binding=5) readonly buffer Gaps { uint gaps[]; };\r\n"+
"uniform ivec4 viewport;\r\n"+
"uniform int gapEnabled;\r\n"+
"void main() {\r\n"+
"    float dz = fwidth(world.z);\r\n"+
"    if(gapEnabled!=0) {\r\n"+
"        ivec2 pixel=ivec2(gl_FragCoord.xy)-viewport.xy;\r\n"+
"        if(all(greaterThanEqual(pixel,ivec2(0))) && all(lessThan(pixel,viewport.zw))) {\r\n"+
"            uint key=floatBitsToUint(floor(world.z/interval+.5))+1u;\r\n"+
"            if(gaps[pixel.y*viewport.z+pixel.x]==key) discard;\r\n"+
"        }\r\n"+
"    }\r\n"+
"    // Match the section extractor. Plateau ownership is classified across the\r\n"+
"    // whole terrain; both the upper and lower flat boundaries are excluded.\r\n"+
"    uint f=uint(gl_PrimitiveID)*3u;\r\n"+
"    float za=xyz[indices[f]*3u+2u],zb=xyz[indices[f+1u]*3u+2u],zc=xyz[indices[f+2u]*3u+2u];\r\n"+
"    float level=floor(world.z/interval+.5)*interval;\r\n"+
"    float low=min(za,min(zb,zc)),high=max(za,max(zb,zc));\r\n"+
"    if(level==high && int(za==high)+int(zb==high)+int(zc==high)<2) discard;\r\n"+
"    uint mask=plateauMasks[uint(faceOffset)+uint(gl_PrimitiveID)];\r\n"+
"    if(level<=low || level>high || ((mask&2u)!=0u && abs(level-high)<=plateauTolerance) ||\r\n"+
"       ((mask&1u)!=0u && abs(level-low)<=plateauTolerance)) discard;\r\n"+
"    // A coplanar face is not a finite contour line.\r\n"+
"    if (dz < 1e-7) discard;\r\n"+
"    float distance = abs(fract(world.z / interval + .5) - .5) * interval;\r\n"+
"    float alpha = 1.0 - smoothstep(max(0.0, thickness * .5 - .5) * dz,\r\n"+
"                                  (thickness * .5 + .5) * dz, distance);\r\n"+
"    alpha *= smoothstep(.8, 2.0, interval / dz);\r\n"+
"    if (alpha < .01) discard;\r\n"+
"    gl_FragColor = vec4(color.rgb, color.a * alpha);\r\n"+
"}";
/// <summary>
/// Each face counts the levels above its low z up to its high z. For low 2.3, high 5.0 and interval
/// 1, first is 3 and n is 3, giving levels 3, 4 and 5. More than 65536 levels sets overflow
/// instead. Out-of-range invocations still reach every barrier, because the group reserves one
/// contiguous range: each invocation first takes its local offset in shared memory, and then a
/// single atomicAdd on count runs per group. Writes stop at the 2,000,000-slot capacity. Each slot
/// holds three vec4s: two crossing points as (x, y, level, 1) and the unit face normal. The
/// half-open crossing test and the low-to-high interpolation give two faces that share an edge the
/// same point.
/// </summary>
internal const string Sections=
"#version 430\r\n"+
"layout(local_size_x=128) in;\r\n"+
"layout(std430,binding=0) readonly buffer Positions { float xyz[]; };\r\n"+
"layout(std430,binding=1) readonly buffer Faces { uint indices[]; };\r\n"+
"layout(std430,binding=2) buffer Counter { uint count; uint overflow; };\r\n"+
"layout(std430,binding=3) writeonly buffer Sections { vec4 sections[]; };\r\n"+
"uniform int faceCount, writeSections;\r\n"+
"uniform int faceOffset;\r\n"+
"uniform float plateauTolerance;\r\n"+
"layout(std430,binding=7) readonly buffer PlateauMasks { uint plateauMasks[]; };\r\n"+
"uniform float interval;\r\n"+
"uniform double inverseInterval;\r\n"+
"const uint capacity=2000000u;\r\n"+
"shared uint groupCount, groupStart;\r\n"+
"dvec3 position(uint i) { return dvec3(xyz[i*3],xyz[i*3+1],xyz[i*3+2]); }\r\n"+
"void main() {\r\n"+
"    uint face=gl_GlobalInvocationID.x;\r\n"+
"    if(gl_LocalInvocationIndex==0u) groupCount=0u;\r\n"+
"    barrier();\r\n"+
"    dvec3 p[3]; double first=0; uint levels=0u;\r\n"+
"    if(face<uint(faceCount)) {\r\n"+
"        bool valid=true;\r\n"+
"        for(int i=0;i<3;++i) { p[i]=position(indices[face*3+i]); if(any(isnan(p[i])) || any(isinf(p[i]))) valid=false; }\r\n"+
"        if(valid) {\r\n"+
"            double low=min(p[0].z,min(p[1].z,p[2].z)),high=max(p[0].z,max(p[1].z,p[2].z));\r\n"+
"            if(high>low) {\r\n"+
"                first=floor(low*inverseInterval)+1.0;\r\n"+
"                double n=max(0.0,floor(high*inverseInterval)-first+1.0);\r\n"+
"                if(isinf(n) || isnan(n) || n>65536.0) atomicOr(overflow,1u);\r\n"+
"                else levels=uint(n);\r\n"+
"            }\r\n"+
"        }\r\n"+
"    }\r\n"+
"    uint localStart=atomicAdd(groupCount,levels);\r\n"+
"    barrier();\r\n"+
"    if(gl_LocalInvocationIndex==0u) {\r\n"+
"        groupStart=atomicAdd(count,groupCount);\r\n"+
"        if(groupStart>capacity || groupCount>capacity || groupStart+groupCount>capacity) atomicOr(overflow,1u);\r\n"+
"    }\r\n"+
"    barrier();\r\n"+
"    if(writeSections==0 || levels==0u) return;\r\n"+
"    dvec3 normal=cross(p[1]-p[0],p[2]-p[0]);\r\n"+
"    double normalLength=length(normal);\r\n"+
"    for(uint k=0u;k<levels;++k) {\r\n"+
"        uint slot=groupStart+localStart+k;\r\n"+
"        if(slot>=capacity) break;\r\n"+
"        double level=(first+double(k))*interval;\r\n"+
"        dvec3 hits[2]; int hitCount=0;\r\n"+
"        uint mask=plateauMasks[uint(faceOffset)+face];\r\n"+
"        double low=min(p[0].z,min(p[1].z,p[2].z)),high=max(p[0].z,max(p[1].z,p[2].z));\r\n"+
"        if(((mask&2u)!=0u && abs(level-high)<=plateauTolerance) ||\r\n"+
"           ((mask&1u)!=0u && abs(level-low)<=plateauTolerance)) {\r\n"+
"            sections[slot*3]=vec4(0); sections[slot*3+1]=vec4(0); sections[slot*3+2]=vec4(0);\r\n"+
"            continue;\r\n"+
"        }\r\n"+
"        for(int edge=0;edge<3;++edge) {\r\n"+
"            dvec3 a=p[edge],b=p[(edge+1)%3];\r\n"+
"            if((a.z<level && b.z>=level) || (b.z<level && a.z>=level)) {\r\n"+
"                if(a.z>b.z) {dvec3 t=a;a=b;b=t;}\r\n"+
"                if(hitCount<2) hits[hitCount++]=mix(a,b,(level-a.z)/(b.z-a.z));\r\n"+
"            }\r\n"+
"        }\r\n"+
"        // Tangencies occupy a zero-length slot and are discarded by the joiner.\r\n"+
"        // Count and write therefore use the same cheap, bounded level enumeration.\r\n"+
"        if(hitCount!=2 || normalLength<=0) {\r\n"+
"            sections[slot*3]=vec4(0); sections[slot*3+1]=vec4(0); sections[slot*3+2]=vec4(0);\r\n"+
"        } else {\r\n"+
"            sections[slot*3]=vec4(vec2(hits[0].xy),float(level),1);\r\n"+
"            sections[slot*3+1]=vec4(vec2(hits[1].xy),float(level),1);\r\n"+
"            sections[slot*3+2]=vec4(vec3(normal/normalLength),0);\r\n"+
"        }\r\n"+
"    }\r\n"+
"}";

/// <summary>
/// Draws one point per label anchor, three vec4s apart. Depth is pulled toward the camera by 2e-6·w
/// so that an anchor lying on the terrain surface is not hidden by that surface. The projected
/// label height in pixels is |P[1][1]·size/w|·viewportHeight/2. Labels under 3 pixels, or behind
/// the eye, are moved outside the clip volume.
/// </summary>
internal const string VisibilityVertex=
"#version 430 compatibility\r\n"+
"layout(std430,binding=3) readonly buffer Anchors { vec4 anchors[]; };\r\n"+
"flat out int anchorIndex;\r\n"+
"uniform float size, viewportHeight;\r\n"+
"void main() {\r\n"+
"    vec4 camera=gl_ModelViewMatrix*vec4(anchors[gl_VertexID*3].xyz,1);\r\n"+
"    gl_ClipVertex=camera; gl_Position=gl_ProjectionMatrix*camera;\r\n"+
"    gl_Position.z-=gl_Position.w*2e-6;\r\n"+
"    gl_PointSize=1; anchorIndex=gl_VertexID;\r\n"+
"    float pixels=abs(gl_ProjectionMatrix[1][1]*size/gl_Position.w)*viewportHeight*.5;\r\n"+
"    if(pixels<3 || gl_Position.w<=0) gl_Position=vec4(2,2,2,1);\r\n"+
"}";
/// <summary>
/// Early fragment tests run the depth test before the write. As a result, only anchors not hidden
/// by terrain set their visible flag, so the buffer has to be cleared beforehand.
/// </summary>
internal const string VisibilityFragment=
"#version 430 compatibility\r\n"+
"layout(early_fragment_tests) in;\r\n"+
"layout(std430,binding=4) buffer Visibility { uint visible[]; };\r\n"+
"flat in int anchorIndex;\r\n"+
"void main() { atomicExchange(visible[anchorIndex],1); }";
/// <summary>
/// number holds the value scaled by 10^decimalPlaces, its digit count, and a sign flag. Glyph ids
/// 0–9 are digits, 10 is the point, 11 is minus and 12 is the unit. For value 1234, digits 4, one
/// decimal place and no sign, slots 0–5 give 1, 2, 3, point, 4, m. Slot 4 first becomes i=3, then
/// takes 1234/1 % 10 = 4.
/// </summary>
const string NumberLayout=
"uniform float advances[16];\r\n"+
"uniform int decimalPlaces;\r\n"+
"int glyphAt(int slot,ivec3 number) {\r\n"+
"    int value=number.x,digits=number.y,sign=number.z;\r\n"+
"    if(slot==digits+sign+1) return 12; // m\r\n"+
"    if(sign==1 && slot==0) return 11; // minus\r\n"+
"    int i=slot-sign;\r\n"+
"    if(i==digits-decimalPlaces) return 10;\r\n"+
"    if(i>digits-decimalPlaces) --i;\r\n"+
"    int power=1;\r\n"+
"    for(int n=0;n<digits-1-i && n<9;++n) power*=10;\r\n"+
"    return (value/power)%10;\r\n"+
"}";
/// <summary>
/// Six vertices form two triangles per label, so the label id is gl_VertexID/6. A label is
/// collapsed when it is not visible, when it is not accepted once declutterReady is set, and
/// otherwise when it is already blocked, or already accepted during selectionPass 2. The normal is
/// flipped upward, and the tangent is flipped whenever it projects leftward on screen, or downward
/// when it projects vertically, so text stays upright. Elevation 123.45 with one decimal place
/// gives value 1235 and digits 4, which reads 123.5. Width is the sum of glyph advances in
/// multiples of size. levelKey uses the same formula as Lines.
/// </summary>
internal const string LabelVertex=
"#version 430 compatibility\r\n"+
"layout(std430,binding=3) readonly buffer Anchors { vec4 anchors[]; };\r\n"+
"layout(std430,binding=4) readonly buffer Visibility { uint visible[]; };\r\n"+
"out vec2 uv;\r\n"+
"flat out uint labelId;\r\n"+
"layout(std430,binding=6) readonly buffer Rejections { uint rejected[]; };\r\n"+
"uniform int declutterReady;\r\n"+
"flat out ivec3 number;\r\n"+
"flat out uint levelKey;\r\n"+
"uniform float size, unitsPerMeter, interval, atlasHeight;\r\n"+
"uniform int gapPass, selectionPass;"+NumberLayout+"void main() {\r\n"+
"    int id=gl_VertexID/6;\r\n"+
"    labelId=uint(id);\r\n"+
"    uint state=rejected[id];\r\n"+
"    if(visible[id]==0 || (declutterReady!=0 && state!=2u) ||\r\n"+
"       (declutterReady==0 && ((state&1u)!=0u || (selectionPass==2 && state==2u)))) {\r\n"+
"        uv=vec2(0); number=ivec3(0); levelKey=0u; gl_ClipVertex=vec4(0); gl_Position=vec4(2,2,2,1); return;\r\n"+
"    }\r\n"+
"    vec3 anchor=anchors[id*3].xyz;\r\n"+
"    vec3 tangent=anchors[id*3+1].xyz, normal=anchors[id*3+2].xyz;\r\n"+
"    if(normal.z<0 || (normal.z==0 && normal.y<0)) normal=-normal;\r\n"+
"    vec3 across=normalize(cross(normal,tangent));\r\n"+
"    vec4 center=gl_ModelViewProjectionMatrix*vec4(anchor,1);\r\n"+
"    vec4 right=gl_ModelViewProjectionMatrix*vec4(anchor+tangent,1);\r\n"+
"    // Keep text readable while its baseline stays on the projected contour tangent.\r\n"+
"    if(right.x*center.w-center.x*right.w<0) { tangent=-tangent; across=-across; }\r\n"+
"    vec4 up=gl_ModelViewProjectionMatrix*vec4(anchor+across,1);\r\n"+
"    if(abs(right.x*center.w-center.x*right.w)<1e-7 && right.y*center.w-center.y*right.w<0) { tangent=-tangent; across=-across; }\r\n"+
"    int scale=decimalPlaces==2?100:10;\r\n"+
"    int value=int(min(999999990.0,floor(abs(anchor.z/unitsPerMeter)*scale+.5)));\r\n"+
"    int digits=decimalPlaces+1;\r\n"+
"    for(int n=value;n>=scale*10;n/=10) ++digits;\r\n"+
"    int sign=anchor.z<0 && value!=0?1:0;\r\n"+
"    number=ivec3(value,digits,sign);\r\n"+
"    int chars=digits+sign+2; float width=0;\r\n"+
"    for(int i=0;i<chars;++i) width+=advances[glyphAt(i,number)];\r\n"+
"    const vec2 corners[6]=vec2[6](vec2(0,0),vec2(1,0),vec2(0,1),vec2(0,1),vec2(1,0),vec2(1,1));\r\n"+
"    vec2 corner=corners[gl_VertexID%6];\r\n"+
"    // Clearing a line needs padding; deciding whether two texts collide does\r\n"+
"    // not. Using the padded gap here used to hide entire neighbouring contours.\r\n"+
"    float padding=gapPass==1?.22:0;\r\n"+
"    float height=gapPass==1?1.3:(gapPass==2?1.0:atlasHeight);\r\n"+
"    uv=vec2(corner.x*(width+padding*2)-padding,corner.y);\r\n"+
"    vec3 point=anchor+tangent*(uv.x-width*.5)*size+across*(.5-corner.y)*height*size;\r\n"+
"    gl_ClipVertex=gl_ModelViewMatrix*vec4(point,1);\r\n"+
"    gl_Position=gl_ModelViewProjectionMatrix*vec4(point,1);\r\n"+
"    gl_Position.z-=gl_Position.w*2e-6;\r\n"+
"    levelKey=floatBitsToUint(floor(anchor.z/interval+.5))+1u;\r\n"+
"    if(center.w<=0) gl_Position=vec4(2,2,2,1);\r\n"+
"}";
/// <summary>
/// gaps must be zeroed before mode 1. In mode 1, each pixel keeps the highest priority covering it,
/// and an accepted label writes 0xffffffff, which beats every candidate. In mode 2, each label
/// inspects its pixels: an accepted owner sets bit 1 (blocked), and any other owner sets bit 4
/// (lost). Any other gapMode writes the label's levelKey for Lines to cut against. Priorities stay
/// within 1 to 0x100000, clear of both zero and the sentinel.
/// </summary>
internal const string GapFragment=
"#version 430 compatibility\r\n"+
"layout(std430,binding=5) buffer Gaps { uint gaps[]; };\r\n"+
"flat in uint levelKey, labelId;\r\n"+
"layout(std430,binding=6) buffer Rejections { uint rejected[]; };\r\n"+
"uniform int gapMode;\r\n"+
"uniform ivec4 viewport;\r\n"+
"uint priority(uint id) {\r\n"+
"    // Bijective on the 20-bit label budget; zero and the accepted sentinel\r\n"+
"    // remain reserved. No two candidates can share a priority.\r\n"+
"    id^=id>>10; id=(id*0x7feb3u)&0xfffffu; id^=id>>9;\r\n"+
"    return id+1u;\r\n"+
"}\r\n"+
"void main() {\r\n"+
"    ivec2 pixel=ivec2(gl_FragCoord.xy)-viewport.xy;\r\n"+
"    if(all(greaterThanEqual(pixel,ivec2(0))) && all(lessThan(pixel,viewport.zw))) {\r\n"+
"        int index=pixel.y*viewport.z+pixel.x;\r\n"+
"        if(gapMode==1) atomicMax(gaps[index],rejected[labelId]==2u?0xffffffffu:priority(labelId));\r\n"+
"        else if(gapMode==2) {\r\n"+
"            uint owner=gaps[index];\r\n"+
"            if(owner==0xffffffffu) atomicOr(rejected[labelId],1u);\r\n"+
"            else if(owner!=priority(labelId)) atomicOr(rejected[labelId],4u);\r\n"+
"        }\r\n"+
"        else atomicExchange(gaps[index],levelKey);\r\n"+
"    }\r\n"+
"}";
/// <summary>
/// Runs after a mode-2 round. Any state with bit 1 becomes 1, so a state of 5 also ends blocked. A
/// state of exactly 4 returns to 0 to compete again. Everything else becomes 2, so a label that was
/// neither blocked nor beaten is accepted.
/// </summary>
internal const string ResolveLabels=
"#version 430\r\n"+
"layout(local_size_x=128) in;\r\n"+
"layout(std430,binding=6) buffer Rejections { uint rejected[]; };\r\n"+
"uniform int count;\r\n"+
"void main() {\r\n"+
"    uint id=gl_GlobalInvocationID.x;\r\n"+
"    if(id>=uint(count)) return;\r\n"+
"    uint state=rejected[id];\r\n"+
"    // 0 undecided; 1 blocked by an accepted label; 2 accepted; 4 lost this round.\r\n"+
"    rejected[id]=(state&1u)!=0u?1u:(state==4u?0u:2u);\r\n"+
"}";
/// <summary>
/// The loop walks glyph advances until uv.x falls inside one, and the last glyph takes any
/// remainder. The atlas holds 16 cells, each 128 texels wide with a 4-texel left inset, and
/// capHeight converts the in-glyph offset to texels. Gradients come from the continuous uv rather
/// than sampleUv, whose x jumps between atlas cells at glyph boundaries.
/// </summary>
internal const string Text=
"#version 430 compatibility\r\n"+
"in vec2 uv;\r\n"+
"flat in ivec3 number;\r\n"+
"uniform sampler2D atlas;\r\n"+
"uniform vec4 color;\r\n"+
"uniform float capHeight;"+NumberLayout+
"void main() {\r\n"+
"    int chars=number.y+number.z+2;\r\n"+
"    float start=0; int glyph=12;\r\n"+
"    for(int i=0;i<chars;++i) {\r\n"+
"        glyph=glyphAt(i,number);\r\n"+
"        float advance=advances[glyph];\r\n"+
"        if(uv.x<start+advance || i==chars-1) break;\r\n"+
"        start+=advance;\r\n"+
"    }\r\n"+
"    float local=(uv.x-start)*capHeight;\r\n"+
"    vec2 sampleUv=vec2((float(glyph)*128.0+4.0+local)/(128.0*16.0),uv.y);\r\n"+
"    vec2 dx=vec2(dFdx(uv.x)*capHeight/(128.0*16.0),dFdx(uv.y));\r\n"+
"    vec2 dy=vec2(dFdy(uv.x)*capHeight/(128.0*16.0),dFdy(uv.y));\r\n"+
"    float alpha=textureGrad(atlas,sampleUv,dx,dy).a;\r\n"+
"    if(alpha<.01) discard;\r\n"+
"    gl_FragColor=vec4(color.rgb,alpha*color.a);\r\n"+
"}";
}
