/*
 * Stand-in for the product's Rhino mesh wrapper (RhinoMeshWrapper.dll, declared in
 * syrarix/src/Utils/NativeMethods.cs). The product's native libraries are not rebuilt: here a pointer to Rhino
 * geometry is the Rhino stand-in's plain struct (below), and this library reads those structs and
 * builds new ones, malloc'ing them and their arrays for the managed side to free.
 */
#include "syrarix_native.h"

typedef struct {
    int32_t kind;             /* 1 = mesh, 2 = point cloud */
    int32_t vertexCount;      /* vertices or points */
    float *vertices;          /* xyz, or NULL */
    double *verticesDouble;   /* xyz, or NULL */
    int32_t faceCount;
    int32_t *faces;           /* 4 per face (a, b, c, d; d == c for a triangle), or NULL */
    float *normals;           /* xyz per vertex, or NULL */
    float *uvs;               /* uv per vertex, or NULL */
    int32_t *colors;          /* ARGB per vertex or point, or NULL */
    double *values;           /* one per point, or NULL */
} RhinoNativeGeometry;

static RhinoNativeGeometry *geometry_new(int kind)
{
    RhinoNativeGeometry *g = xcalloc(1, sizeof *g);
    g->kind = kind;
    return g;
}

/* A Rhino mesh's capacity is not its count: the new mesh is empty. */
EXPORT RhinoNativeGeometry *SetMeshArrayCapacity(int vertexCount, int faceCount)
{
    (void)vertexCount; (void)faceCount;
    return geometry_new(1);
}

EXPORT int32_t *GetFaceArray(RhinoNativeGeometry *g) { return g ? g->faces : NULL; }
EXPORT int32_t *GetVertexColorsArray(RhinoNativeGeometry *g) { return g ? g->colors : NULL; }
EXPORT float *GetNormalsArray(RhinoNativeGeometry *g) { return g ? g->normals : NULL; }
EXPORT float *GetUVsArray(RhinoNativeGeometry *g) { return g ? g->uvs : NULL; }

/* The precision that is missing is made from the other and kept in the struct. */
EXPORT float *GetVertexArray(RhinoNativeGeometry *g)
{
    if (!g) return NULL;
    if (!g->vertices && g->verticesDouble && g->vertexCount > 0) {
        g->vertices = malloc(sizeof(float) * 3 * g->vertexCount);
        for (int i = 0; i < 3 * g->vertexCount; i++) g->vertices[i] = (float)g->verticesDouble[i];
    }
    return g->vertices;
}

EXPORT double *GetVertexArrayDouble(RhinoNativeGeometry *g)
{
    if (!g) return NULL;
    if (!g->verticesDouble && g->vertices && g->vertexCount > 0) {
        g->verticesDouble = malloc(sizeof(double) * 3 * g->vertexCount);
        for (int i = 0; i < 3 * g->vertexCount; i++) g->verticesDouble[i] = g->vertices[i];
    }
    return g->verticesDouble;
}

/* xform: a Rhino Transform, 16 doubles row by row; each uv is taken as the point (u, v, 0). */
EXPORT void TransformUVs(RhinoNativeGeometry *g, const double *x)
{
    if (!g || !g->uvs || !x) return;
    for (int i = 0; i < g->vertexCount; i++) {
        float *uv = g->uvs + 2 * i;
        double u = uv[0], v = uv[1], w = x[12] * u + x[13] * v + x[15];
        if (w == 0) w = 1;
        uv[0] = (float)((x[0] * u + x[1] * v + x[3]) / w);
        uv[1] = (float)((x[4] * u + x[5] * v + x[7]) / w);
    }
}

/* uvs: one float pair per vertex of the mesh (a CoreMesh UV buffer). */
EXPORT void SetMeshTextureCoordinates(RhinoNativeGeometry *g, const float *uvs)
{
    if (!g || !uvs || g->vertexCount <= 0) return;
    if (!g->uvs) g->uvs = malloc(sizeof(float) * 2 * g->vertexCount);
    memcpy(g->uvs, uvs, sizeof(float) * 2 * g->vertexCount);
}

static void *append_array(void *dst, const void *src, size_t dstBytes, size_t srcBytes, bool keep)
{
    if (!keep) { free(dst); return NULL; }
    dst = realloc(dst, dstBytes + srcBytes ? dstBytes + srcBytes : 1);
    memcpy((char *)dst + dstBytes, src, srcBytes);
    return dst;
}

/* Per-vertex arrays survive only where both meshes have them. */
EXPORT void FastAppendMesh(RhinoNativeGeometry *src, RhinoNativeGeometry *dst)
{
    if (!src || !dst) return;
    GetVertexArray(src); GetVertexArray(dst);
    GetVertexArrayDouble(src); GetVertexArrayDouble(dst);
    size_t dv = dst->vertexCount, sv = src->vertexCount;
    bool any = dv + sv > 0;
    dst->vertices = append_array(dst->vertices, src->vertices, 12 * dv, 12 * sv, any && (dv == 0 || dst->vertices) && (sv == 0 || src->vertices));
    dst->verticesDouble = append_array(dst->verticesDouble, src->verticesDouble, 24 * dv, 24 * sv,
                                       any && (dv == 0 || dst->verticesDouble) && (sv == 0 || src->verticesDouble));
    dst->normals = append_array(dst->normals, src->normals, 12 * dv, 12 * sv, dst->normals && src->normals);
    dst->uvs = append_array(dst->uvs, src->uvs, 8 * dv, 8 * sv, dst->uvs && src->uvs);
    dst->colors = append_array(dst->colors, src->colors, 4 * dv, 4 * sv, dst->colors && src->colors);
    dst->values = append_array(dst->values, src->values, 8 * dv, 8 * sv, dst->values && src->values);
    size_t df = dst->faceCount, sf = src->faceCount;
    dst->faces = append_array(dst->faces, src->faces, 16 * df, 16 * sf, df + sf > 0);
    for (size_t i = 4 * df; i < 4 * (df + sf); i++) dst->faces[i] += (int32_t)dv;
    dst->vertexCount += (int32_t)sv;
    dst->faceCount += (int32_t)sf;
}

/* The new mesh keeps every vertex and the chosen faces. */
EXPORT RhinoNativeGeometry *CreateMeshFromSelectedFaces(RhinoNativeGeometry *src, const int *faceIndices, int count)
{
    if (!src) return NULL;
    RhinoNativeGeometry *g = geometry_new(1);
    size_t vc = src->vertexCount > 0 ? (size_t)src->vertexCount : 0;
    g->vertexCount = (int32_t)vc;
    g->vertices = xdup(src->vertices, sizeof(float) * 3 * vc);
    g->verticesDouble = xdup(src->verticesDouble, sizeof(double) * 3 * vc);
    g->normals = xdup(src->normals, sizeof(float) * 3 * vc);
    g->uvs = xdup(src->uvs, sizeof(float) * 2 * vc);
    g->colors = xdup(src->colors, sizeof(int32_t) * vc);
    g->faces = xcalloc((size_t)4 * (count > 0 ? count : 0), sizeof(int32_t));
    for (int i = 0; i < count; i++) {
        int f = faceIndices[i];
        if (f < 0 || f >= src->faceCount) continue;
        memcpy(g->faces + 4 * g->faceCount++, src->faces + 4 * f, sizeof(int32_t) * 4);
    }
    return g;
}

/* faces: four indices a face (Rhino's layout, as CoreMesh's Rhino index buffer holds them). */
EXPORT RhinoNativeGeometry *CreateMeshFromArrays(const void *vertices, int vertexCount, int32_t verticesAreFloat, const int32_t *faces,
                                                 int faceCount, const float *normals, const float *texCoords, const int32_t *colors)
{
    if (!vertices || vertexCount <= 0) return NULL;
    RhinoNativeGeometry *g = geometry_new(1);
    g->vertexCount = vertexCount;
    if (verticesAreFloat) g->vertices = xdup(vertices, sizeof(float) * 3 * vertexCount);
    else g->verticesDouble = xdup(vertices, sizeof(double) * 3 * vertexCount);
    g->faceCount = faces && faceCount > 0 ? faceCount : 0;
    g->faces = xdup(faces, sizeof(int32_t) * 4 * g->faceCount);
    g->normals = xdup(normals, sizeof(float) * 3 * vertexCount);
    g->uvs = xdup(texCoords, sizeof(float) * 2 * vertexCount);
    g->colors = xdup(colors, sizeof(int32_t) * vertexCount);
    return g;
}

/* colorRefs are Rhino colour refs (0x00BBGGRR, -1 for none); the struct holds ARGB. */
EXPORT RhinoNativeGeometry *CreatePointCloudFromArrays(const double *points, int count, const int *colorRefs, const double *values)
{
    if (!points || count <= 0) return NULL;
    RhinoNativeGeometry *g = geometry_new(2);
    g->vertexCount = count;
    g->verticesDouble = xdup(points, sizeof(double) * 3 * count);
    g->values = xdup(values, sizeof(double) * count);
    if (colorRefs) {
        g->colors = malloc(sizeof(int32_t) * count);
        for (int i = 0; i < count; i++) {
            uint32_t ref = (uint32_t)colorRefs[i];
            g->colors[i] = colorRefs[i] < 0 ? 0
                : (int32_t)(0xFF000000u | (ref & 0xFF) << 16 | (ref & 0xFF00) | (ref >> 16 & 0xFF));
        }
    }
    return g;
}
