/*
 * A two-stage compute pass marks non-flat faces whose horizontal edge borders a flat face, writing
 * bit 1 when that edge lies at the face's low z and bit 2 when it lies at its high z. Stage 0
 * writes each face's mask, 3 for a flat face and 0 otherwise. It also pushes a non-flat face's
 * horizontal edge onto a hash-bucket linked list, with heads in binding 3 and entries in binding
 * 4. Stage 1 lets every flat, non-zero-area face look up its three edges and OR the stored edge's
 * bits into that face's mask in binding 7. Stage 0 must complete for all faces, with heads zeroed,
 * before stage 1 runs.
 */
namespace syrarix;
static class TerrainContourPlateauShader{
/// <summary>
/// Links are entry index plus one, so a zero head or zero next pointer ends a list. The bucket XORs
/// both endpoint hashes, so an edge is found whatever its direction. Only xy is hashed because
/// samePoint needs exact xy but allows z to differ by up to the tolerance. The heads buffer needs
/// hashMask+1 elements. Each face's entry slot is its id plus faceOffset.
/// </summary>
internal const string Compute=
"#version 430\r\n"+
"layout(local_size_x=128) in;\r\n"+
"layout(std430,binding=0) readonly buffer Positions { float xyz[]; };\r\n"+
"layout(std430,binding=1) readonly buffer Faces { uint indices[]; };\r\n"+
"layout(std430,binding=3) buffer Heads { uint heads[]; };\r\n"+
"struct Edge { vec3 a; uint next; vec3 b; uint mask; };\r\n"+
"layout(std430,binding=4) buffer Entries { Edge entries[]; };\r\n"+
"layout(std430,binding=7) buffer Masks { uint masks[]; };\r\n"+
"uniform int stage, faceCount, faceOffset;\r\n"+
"uniform int hashMask;\r\n"+
"uniform float tolerance;\r\n"+
"vec3 point(uint i) { return vec3(xyz[i*3],xyz[i*3+1],xyz[i*3+2]); }\r\n"+
"uint mixBits(uint h) { h^=h>>16; h*=0x7feb352du; h^=h>>15; h*=0x846ca68bu; return h^(h>>16); }\r\n"+
"uint pointHash(vec2 p) {\r\n"+
"    // Canonicalise signed zero, which compares equal geometrically.\r\n"+
"    uvec2 k=floatBitsToUint(vec2(p.x==0?0:p.x,p.y==0?0:p.y));\r\n"+
"    return mixBits(k.x^mixBits(k.y));\r\n"+
"}\r\n"+
"uint bucket(vec3 a, vec3 b) { return (pointHash(a.xy)^pointHash(b.xy))&uint(hashMask); }\r\n"+
"bool samePoint(vec3 a, vec3 b) { return all(equal(a.xy,b.xy)) && abs(a.z-b.z)<=tolerance; }\r\n"+
"void markFlatEdge(vec3 a, vec3 b) {\r\n"+
"    uint link=heads[bucket(a,b)];\r\n"+
"    while(link!=0u) {\r\n"+
"        Edge e=entries[link-1u];\r\n"+
"        if((samePoint(a,e.a) && samePoint(b,e.b)) || (samePoint(a,e.b) && samePoint(b,e.a)))\r\n"+
"            atomicOr(masks[link-1u],e.mask);\r\n"+
"        link=e.next;\r\n"+
"    }\r\n"+
"}\r\n"+
"void main() {\r\n"+
"    uint id=gl_GlobalInvocationID.x;\r\n"+
"    if(id>=uint(faceCount)) return;\r\n"+
"    uvec3 f=uvec3(indices[id*3u],indices[id*3u+1u],indices[id*3u+2u]);\r\n"+
"    vec3 p[3]=vec3[3](point(f.x),point(f.y),point(f.z));\r\n"+
"    float low=min(p[0].z,min(p[1].z,p[2].z)), high=max(p[0].z,max(p[1].z,p[2].z));\r\n"+
"    if(stage==0) {\r\n"+
"        uint entry=id+uint(faceOffset);\r\n"+
"        masks[entry]=high-low<=tolerance?3u:0u;\r\n"+
"        if(high-low<=tolerance) return;\r\n"+
"        // A non-flat triangle has at most one horizontal edge.\r\n"+
"        for(int edge=0;edge<3;++edge) {\r\n"+
"            vec3 a=p[edge],b=p[(edge+1)%3];\r\n"+
"            if(abs(a.z-b.z)>tolerance) continue;\r\n"+
"            uint mask=(abs(a.z-low)<=tolerance?1u:0u)|(abs(a.z-high)<=tolerance?2u:0u);\r\n"+
"            uint previous=atomicExchange(heads[bucket(a,b)],entry+1u);\r\n"+
"            entries[entry]=Edge(a,previous,b,mask);\r\n"+
"            break;\r\n"+
"        }\r\n"+
"        return;\r\n"+
"    }\r\n"+
"    if(high-low<=tolerance && length(cross(p[1]-p[0],p[2]-p[0]))>0)\r\n"+
"        for(int edge=0;edge<3;++edge) markFlatEdge(p[edge],p[(edge+1)%3]);\r\n"+
"}";
}
