/*
 * Stand-in for the product's OptiX/CUDA ray tracer (syrarix.Raytracing.dll, behind OptixManager).
 * The product's native libraries are a device and a renderer and are not rebuilt: this plain
 * stand-in reports one device whose memory is host memory, keeps the attached meshes, answers ray
 * and height queries against them triangle by triangle, and shades nothing: sun, sky, daylight and
 * view analyses give lit, zero or unchanged results of the right sizes, and there is no OpenGL
 * interop.
 */
#include "syrarix_native.h"

#include <math.h>
#include <stdio.h>

typedef struct { bool hit; uint32_t meshId, faceId; float u, v, tfar; } RayHit;

typedef struct {
    bool used;
    uint8_t mask;
    float albedo, evaporativeFraction;
    uint32_t gasSource;
    Mesh *local;
    float *world;                 /* local vertices under the transform */
} Geom;

typedef struct { Geom *geoms; uint32_t count; } Context;
typedef struct { int count; int *ids; } TargetSet;

static _Thread_local char lastError[256];

static int fail(int code, const char *message)
{
    snprintf(lastError, sizeof lastError, "%s", message);
    return code;
}

void device_info(int *deviceIndex, char *name, int nameLength, size_t *freeBytes, size_t *totalBytes)
{
    *deviceIndex = 0;
    if (name && nameLength > 0) snprintf(name, nameLength, "%s", "syrarix stand-in device");
    *totalBytes = (size_t)8 << 30;
    *freeBytes = *totalBytes;
}

EXPORT const char *EW_GetLastRaytracingError(void) { return lastError; }

EXPORT int EW_GetCudaDeviceMemoryInfo(int *deviceIndex, char *name, int nameLength, size_t *freeBytes, size_t *totalBytes)
{
    device_info(deviceIndex, name, nameLength, freeBytes, totalBytes);
    return 0;
}

EXPORT Context *EW_CreateOptixContext(void) { return xcalloc(1, sizeof(Context)); }

static void release_geom(Geom *g)
{
    mesh_free(g->local);
    free(g->world);
    memset(g, 0, sizeof *g);
}

EXPORT void EW_ReleaseOptixContext(Context *c)
{
    if (!c) return;
    for (uint32_t i = 0; i < c->count; i++) release_geom(&c->geoms[i]);
    free(c->geoms);
    free(c);
}

static Geom *find_geom(Context *c, uint32_t id)
{
    return c && id < c->count && c->geoms[id].used ? &c->geoms[id] : NULL;
}

/* Ids are handed out in attach order from 0. */
static uint32_t attach(Context *c, Mesh *copy)
{
    c->geoms = realloc(c->geoms, sizeof(Geom) * (c->count + 1));
    Geom *g = &c->geoms[c->count];
    memset(g, 0, sizeof *g);
    g->used = true;
    g->mask = 0xFF;
    g->gasSource = UINT32_MAX;
    g->local = copy;
    g->world = xdup(copy->vertices, sizeof(float) * 3 * copy->vertexCount);
    return c->count++;
}

static Mesh *geometry_copy(const Mesh *m)
{
    Mesh *g = mesh_new();
    mesh_set(g, m->vertices, m->vertexCount, m->triangles, m->triangleCount);
    return g;
}

EXPORT uint32_t EW_AttachOptixTriangleMesh(Context *c, Mesh *m)
{
    if (!c || !m) return (uint32_t)fail(-1, "No context or mesh to attach.");
    return attach(c, geometry_copy(m));
}

EXPORT uint32_t EW_AttachOptixTriangleMeshWithGeometryCache(Context *c, const float *vertices, uint32_t vertexCount,
                                                           const uint32_t *indices, uint32_t triangleCount)
{
    if (!c) return (uint32_t)fail(-1, "No context.");
    Mesh *g = mesh_new();
    mesh_set(g, vertices, (int)vertexCount, (const int *)indices, (int)triangleCount);
    return attach(c, g);
}

/* Device buffers of a width x height raster, filled with the mesh's current samples. */
static void alloc_buffers(Mesh *m, int w, int h, void **points, void **indices, void **bitmap, void **latent)
{
    size_t n = (size_t)(w > 0 ? w : 0) * (h > 0 ? h : 0);
    *points = xcalloc(3 * n, sizeof(float));
    *indices = xcalloc(n, sizeof(uint32_t));
    *bitmap = xcalloc(n, sizeof(uint32_t));
    *latent = xcalloc(n, sizeof(float));
    size_t count = m && (size_t)m->validCount < n ? (size_t)m->validCount : n;
    if (m && count) {
        memcpy(*points, m->validPoints, sizeof(float) * 3 * count);
        memcpy(*indices, m->validIndices, sizeof(uint32_t) * count);
    }
}

EXPORT uint32_t EW_AttachOptixTriangleMeshWithAlloc(Context *c, Mesh *m, int w, int h,
                                                    void **points, void **indices, void **bitmap, void **latent)
{
    alloc_buffers(m, w, h, points, indices, bitmap, latent);
    return EW_AttachOptixTriangleMesh(c, m);
}

EXPORT void EW_DetachOptixMesh(Context *c, uint32_t id)
{
    Geom *g = find_geom(c, id);
    if (g) release_geom(g);
}

EXPORT void EW_DetachOptixMeshWithDealloc(Context *c, uint32_t id, void *points, void *indices, void *bitmap, void *latent)
{
    EW_DetachOptixMesh(c, id);
    free(points); free(indices); free(bitmap); free(latent);
}

EXPORT void EW_UpdateMeshBuffers(Mesh *m, int w, int h, void **points, void **indices, void **bitmap, void **latent)
{
    free(*points); free(*indices); free(*bitmap); free(*latent);
    alloc_buffers(m, w, h, points, indices, bitmap, latent);
}

EXPORT int EW_SetOptixMeshVisibilityMask(Context *c, uint32_t id, uint8_t mask)
{
    Geom *g = find_geom(c, id);
    if (!g) return fail(1, "Unknown geometry id.");
    g->mask = mask;
    return 0;
}

EXPORT int EW_SetOptixMeshAlbedo(Context *c, uint32_t id, float albedo)
{
    Geom *g = find_geom(c, id);
    if (!g) return fail(1, "Unknown geometry id.");
    g->albedo = albedo;
    return 0;
}

EXPORT int EW_SetOptixMeshEvaporativeFraction(Context *c, uint32_t id, float fraction)
{
    Geom *g = find_geom(c, id);
    if (!g) return fail(1, "Unknown geometry id.");
    g->evaporativeFraction = fraction;
    return 0;
}

EXPORT int EW_SetOptixMeshGasSource(Context *c, uint32_t id, uint32_t sourceId)
{
    Geom *g = find_geom(c, id);
    if (!g) return fail(1, "Unknown geometry id.");
    g->gasSource = sourceId;
    return 0;
}

/* A row-major 3x4 transform; none restores the identity. */
EXPORT int EW_SetOptixMeshTransform(Context *c, uint32_t id, const float *t)
{
    Geom *g = find_geom(c, id);
    if (!g) return fail(1, "Unknown geometry id.");
    memcpy(g->world, g->local->vertices, sizeof(float) * 3 * g->local->vertexCount);
    if (t) {
        double x[16] = { t[0], t[1], t[2], t[3], t[4], t[5], t[6], t[7], t[8], t[9], t[10], t[11], 0, 0, 0, 1 };
        mesh_transform(g->world, NULL, g->local->vertexCount, x);
    }
    return 0;
}

EXPORT TargetSet *EW_Optix_CreateTargetSet(const int *ids, int count)
{
    TargetSet *s = xcalloc(1, sizeof(TargetSet));
    s->count = ids && count > 0 ? count : 0;
    s->ids = xdup(ids, sizeof(int) * s->count);
    return s;
}

EXPORT bool EW_Optix_UpdateTargetSet(TargetSet *s, const int *ids, int count)
{
    if (!s) return false;
    free(s->ids);
    s->count = ids && count > 0 ? count : 0;
    s->ids = xdup(ids, sizeof(int) * s->count);
    return true;
}

EXPORT void EW_Optix_DestroyTargetSet(TargetSet *s)
{
    if (!s) return;
    free(s->ids);
    free(s);
}

/* ── Queries ──────────────────────────────────────────────────────────────────────────────── */

static RayHit cast(Context *c, const float *o, const float *d, float tnear, float tfar)
{
    RayHit best = { .hit = false, .tfar = tfar };
    float t, u, v;
    for (uint32_t id = 0; c && id < c->count; id++) {
        Geom *g = &c->geoms[id];
        if (!g->used || !g->mask) continue;
        for (int i = 0; i < g->local->triangleCount; i++) {
            const int *f = g->local->triangles + 3 * i;
            if (ray_triangle(o, d, g->world + 3 * f[0], g->world + 3 * f[1], g->world + 3 * f[2], tnear, best.tfar, &t, &u, &v))
                best = (RayHit){ true, id, (uint32_t)i, u, v, t };
        }
    }
    return best;
}

EXPORT RayHit EW_IntersectOptixSingle(Context *c, const float *origin, const float *direction, float tnear, float tfar)
{
    return cast(c, origin, direction, tnear, tfar);
}

EXPORT void EW_ComputeRayDistances_Optix(Context *c, const float *origins, int numPoints, const float *directions, int numDirections,
                                         float tnear, float tfar, float *distances)
{
    for (int p = 0; p < numPoints; p++) {
        for (int d = 0; d < numDirections; d++) {
            RayHit hit = cast(c, origins + 3 * p, directions + 3 * d, tnear, tfar);
            distances[(size_t)p * numDirections + d] = hit.hit ? hit.tfar : -1.0f;
        }
    }
}

/* Nothing is shaded: every receiver is exposed (flag 1, eligible), every point is in full sun and no sky ray is blocked. */
EXPORT void EW_ComputeReceiverExposureMask_Optix(Context *c, const float *points, const float *normals, int numPoints, uint32_t selfId,
                                                 float rayOffset, float sceneMaxZ, float maxCoverDistance, float contactDistance,
                                                 float burialTolerance, float normalZThreshold, uint8_t *outFlags)
{
    (void)c; (void)points; (void)normals; (void)selfId; (void)rayOffset; (void)sceneMaxZ; (void)maxCoverDistance;
    (void)contactDistance; (void)burialTolerance; (void)normalZThreshold;
    memset(outFlags, 1, numPoints > 0 ? (size_t)numPoints : 0);
}

EXPORT void EW_ComputeShadowFactors_Optix(Context *c, const float *origins, int numPoints, const float *sunDirection, float selfHitThreshold,
                                          float *outShadows, uint32_t selfId, const uint32_t *skipIds, int skipCount)
{
    (void)c; (void)origins; (void)sunDirection; (void)selfHitThreshold; (void)selfId; (void)skipIds; (void)skipCount;
    for (int i = 0; i < numPoints; i++) outShadows[i] = 1.0f;
}

EXPORT void EW_ComputeSVF_Optix(Context *c, const float *origins, int numPoints, const float *directions, int numDirections,
                                float selfHitThreshold, uint32_t *hitCounts, uint32_t selfId)
{
    (void)c; (void)origins; (void)numPoints; (void)directions; (void)numDirections; (void)selfHitThreshold; (void)hitCounts; (void)selfId;
}

EXPORT void EW_ComputeRadianceFactors_Optix(Context *c, const float *origins, int numPoints, const float *directions, int numDirections,
                                            const float *sunDirection, float selfHitThreshold, float shadowBias, uint32_t *sunlitCounts,
                                            uint32_t *shadedCounts, uint32_t *upperSkyCounts, float *albedoSums, uint32_t selfId,
                                            const float *directionFactors)
{
    (void)c; (void)origins; (void)numPoints; (void)directions; (void)numDirections; (void)sunDirection; (void)selfHitThreshold;
    (void)shadowBias; (void)sunlitCounts; (void)shadedCounts; (void)upperSkyCounts; (void)albedoSums; (void)selfId; (void)directionFactors;
}

/* Heights of the highest visible surface at the cell centres, origin + (index + 0.5) * cellSize. */
EXPORT int EW_SampleHeightfieldWithIds_Optix(Context *c, float originX, float originY, int width, int height, float cellSize,
                                             float rayStartZ, float noDataValue, float **heights, uint32_t **sourceIds)
{
    (void)rayStartZ;
    *heights = NULL;
    if (sourceIds) *sourceIds = NULL;
    if (!c || width <= 0 || height <= 0 || cellSize <= 0) return fail(1, "Invalid heightfield request.");
    size_t cells = (size_t)width * height;
    float *z = malloc(sizeof(float) * cells);
    uint32_t *ids = malloc(sizeof(uint32_t) * cells);
    for (size_t i = 0; i < cells; i++) { z[i] = noDataValue; ids[i] = UINT32_MAX; }
    for (uint32_t id = 0; id < c->count; id++) {
        Geom *g = &c->geoms[id];
        if (!g->used || !g->mask) continue;
        Mesh world = { .vertexCount = g->local->vertexCount, .vertices = g->world,
                       .triangleCount = g->local->triangleCount, .triangles = g->local->triangles };
        int n = mesh_raster(&world, g->world, 3, width, height, cellSize, cellSize,
                            originX + 0.5f * cellSize, originY + 0.5f * cellSize, true, -2.0f);
        for (int i = 0; i < n; i++) {
            int cell = world.rawIndices[i];
            float h = world.rawPoints[3 * i + 2];
            if (ids[cell] == UINT32_MAX || h > z[cell]) { z[cell] = h; ids[cell] = id; }
        }
        free(world.rawPoints); free(world.rawNormals); free(world.rawWeights); free(world.rawIndices);
        free(world.validPoints); free(world.validNormals); free(world.validWeights); free(world.validIndices);
    }
    *heights = z;
    if (sourceIds) *sourceIds = ids; else free(ids);
    return 0;
}

EXPORT int EW_SampleHeightfield_Optix(Context *c, float originX, float originY, int width, int height, float cellSize,
                                      float rayStartZ, float noDataValue, float **heights)
{
    return EW_SampleHeightfieldWithIds_Optix(c, originX, originY, width, height, cellSize, rayStartZ, noDataValue, heights, NULL);
}

EXPORT int EW_PrepareVerticalRange_Optix(Context *c) { (void)c; return 0; }

/* The z range of the visible vertices inside the box; 1 when there are none. */
EXPORT int EW_ComputeVerticalRange_Optix(Context *c, float minX, float minY, float maxX, float maxY, float *minZ, float *maxZ)
{
    *minZ = INFINITY; *maxZ = -INFINITY;
    for (uint32_t id = 0; c && id < c->count; id++) {
        Geom *g = &c->geoms[id];
        if (!g->used || !g->mask) continue;
        for (int i = 0; i < g->local->vertexCount; i++) {
            const float *p = g->world + 3 * i;
            if (p[0] < minX || p[0] > maxX || p[1] < minY || p[1] > maxY) continue;
            *minZ = fminf(*minZ, p[2]);
            *maxZ = fmaxf(*maxZ, p[2]);
        }
    }
    if (*minZ > *maxZ) { *minZ = *maxZ = 0; return 1; }
    return 0;
}

/* ── Batched analyses: each mesh's valid samples are counted and listed; the scores stay zero ── */

static void list_samples(Mesh **meshes, int numMeshes, uint32_t *meshValidCounts, uint32_t *validIndicesOut)
{
    size_t offset = 0;
    for (int i = 0; i < numMeshes; i++) {
        Mesh *m = meshes[i];
        int n = m ? m->validCount : 0;
        if (meshValidCounts) meshValidCounts[i] = (uint32_t)n;
        for (int k = 0; validIndicesOut && k < n; k++) validIndicesOut[offset + k] = (uint32_t)m->validIndices[k];
        offset += (size_t)n;
    }
}

static size_t total_pixels(int numMeshes, const int *widths, const int *heights)
{
    size_t total = 0;
    for (int i = 0; i < numMeshes; i++) total += (size_t)widths[i] * heights[i];
    return total;
}

EXPORT void EW_ComputeSkyComponentBatched_Optix(Context *c, Mesh **meshes, int numMeshes, const Vector3f *directions, int numDirections,
                                                void **samplePoints, void **validIndices, const uint32_t *instanceIds, float unitsScale,
                                                float skyDenominatorScale, const float *sampleTransforms, int invertNormals, float *scores,
                                                uint32_t *meshValidCounts, uint32_t *validIndicesOut)
{
    (void)c; (void)directions; (void)numDirections; (void)samplePoints; (void)validIndices; (void)instanceIds; (void)unitsScale;
    (void)skyDenominatorScale; (void)sampleTransforms; (void)invertNormals; (void)scores;
    list_samples(meshes, numMeshes, meshValidCounts, validIndicesOut);
}

EXPORT void EW_ColorizeSkyComponentBatched_Optix(Context *c, Mesh **meshes, int numMeshes, const Vector3f *directions, int numDirections,
                                                 void **pixelData, const int *widths, const int *heights, const uint32_t *colors, int numColors,
                                                 void **bitmaps, void **samplePoints, void **validIndices, void **latents,
                                                 const uint32_t *instanceIds, float unitsScale, float skyDenominatorScale,
                                                 const float *sampleTransforms, int invertNormals, float gradientMin, float gradientMax,
                                                 int filterActive, float filterMin, float filterMax, uint32_t mutedColor, uint32_t excludedColor,
                                                 float *latentMap, uint32_t *meshValidCounts, uint32_t *validIndicesOut)
{
    (void)c; (void)directions; (void)numDirections; (void)pixelData; (void)colors; (void)numColors; (void)bitmaps; (void)samplePoints;
    (void)validIndices; (void)latents; (void)instanceIds; (void)unitsScale; (void)skyDenominatorScale; (void)sampleTransforms;
    (void)invertNormals; (void)gradientMin; (void)gradientMax; (void)filterActive; (void)filterMin; (void)filterMax; (void)mutedColor;
    (void)excludedColor;
    if (latentMap) memset(latentMap, 0, sizeof(float) * total_pixels(numMeshes, widths, heights));
    list_samples(meshes, numMeshes, meshValidCounts, validIndicesOut);
}

EXPORT void EW_ComputeDaylightFactorBatched_Optix(Context *c, Mesh **meshes, int numMeshes, const Vector3f *directions, int numDirections,
                                                  void **samplePoints, void **validIndices, const uint32_t *instanceIds, float unitsScale,
                                                  float skyDenominatorScale, int maxBounces, float albedo, const float *sampleTransforms,
                                                  int invertNormals, float *scores, uint32_t *meshValidCounts, uint32_t *validIndicesOut)
{
    (void)c; (void)directions; (void)numDirections; (void)samplePoints; (void)validIndices; (void)instanceIds; (void)unitsScale;
    (void)skyDenominatorScale; (void)maxBounces; (void)albedo; (void)sampleTransforms; (void)invertNormals; (void)scores;
    list_samples(meshes, numMeshes, meshValidCounts, validIndicesOut);
}

EXPORT void EW_ComputeViewScoreBatched_Optix(Context *c, Mesh **meshes, int numMeshes, const Vector3f *targetPoints, const Vector3f *targetNormals,
                                             int numTargets, float sampleWeight, void **samplePoints, void **validIndices,
                                             const uint32_t *instanceIds, float unitsScale, float maxDistance, const float *sampleTransforms,
                                             int invertNormals, float *solidAngles, uint32_t *meshValidCounts, uint32_t *validIndicesOut)
{
    (void)c; (void)targetPoints; (void)targetNormals; (void)numTargets; (void)sampleWeight; (void)samplePoints; (void)validIndices;
    (void)instanceIds; (void)unitsScale; (void)maxDistance; (void)sampleTransforms; (void)invertNormals; (void)solidAngles;
    list_samples(meshes, numMeshes, meshValidCounts, validIndicesOut);
}

EXPORT void EW_ColorizeCutFillBatched_Optix(Context *c, Mesh **meshes, int numMeshes, void **pixelData, const int *widths, const int *heights,
                                            const uint32_t *colors, int numColors, float translatedZ, float maxDepth, float noDataValue,
                                            void **bitmaps, void **samplePoints, void **validIndices, void **latents, uint32_t *meshValidCounts,
                                            float *latentMap, const float *sampleTransforms, const uint32_t *excludedIds, int excludedCount)
{
    (void)c; (void)pixelData; (void)colors; (void)numColors; (void)translatedZ; (void)maxDepth; (void)noDataValue; (void)bitmaps;
    (void)samplePoints; (void)validIndices; (void)latents; (void)sampleTransforms; (void)excludedIds; (void)excludedCount;
    if (latentMap) memset(latentMap, 0, sizeof(float) * total_pixels(numMeshes, widths, heights));
    list_samples(meshes, numMeshes, meshValidCounts, NULL);
}

EXPORT void EW_ColorizeOcclusionMapsBatched_Optix(Context *c, Mesh **meshes, int numMeshes, const Vector3f *directions, int numDirections,
                                                  const float *directionWeights, float weightedGradientMax, void **pixelData, const int *widths,
                                                  const int *heights, const uint32_t *colors, int numColors, void **bitmaps, void **samplePoints,
                                                  void **validIndices, void **latents, void **dilationMasks, float *latentMap,
                                                  const uint32_t *instanceIds, float unitsScale, void *targetSet, uint32_t *hitCounts,
                                                  uint32_t *meshValidCounts, uint32_t *validIndicesOut, uint32_t *selectedHitCounts,
                                                  const float *sampleTransforms, int invertNormals, int selectedHitsAddedOnly,
                                                  const uint8_t *plantingCategoryLut, int plantingMaxBridgedDarkSteps, int plantingMinMixedLitSteps,
                                                  uint32_t *plantingLitMaskOut, uint32_t *plantingCoverHitsOut)
{
    (void)c; (void)directions; (void)numDirections; (void)directionWeights; (void)weightedGradientMax; (void)pixelData; (void)colors;
    (void)numColors; (void)bitmaps; (void)samplePoints; (void)validIndices; (void)latents; (void)dilationMasks; (void)instanceIds;
    (void)unitsScale; (void)targetSet; (void)hitCounts; (void)selectedHitCounts; (void)sampleTransforms; (void)invertNormals;
    (void)selectedHitsAddedOnly; (void)plantingCategoryLut; (void)plantingMaxBridgedDarkSteps; (void)plantingMinMixedLitSteps;
    (void)plantingLitMaskOut; (void)plantingCoverHitsOut;
    if (latentMap) memset(latentMap, 0, sizeof(float) * total_pixels(numMeshes, widths, heights));
    list_samples(meshes, numMeshes, meshValidCounts, validIndicesOut);
}

EXPORT void EW_ColorizeOcclusionMapsBatchedDualColor_Optix(Context *c, Mesh **meshes, int numMeshes, const Vector3f *directions, int numDirections,
                                                           int numMorningDirections, void **pixelData, const int *widths, const int *heights,
                                                           uint32_t morningColor, uint32_t afternoonColor, void **bitmaps, void **samplePoints,
                                                           void **validIndices, const uint32_t *instanceIds, float unitsScale,
                                                           uint32_t *morningHitCounts, uint32_t *afternoonHitCounts, uint32_t *meshValidCounts,
                                                           uint32_t *validIndicesOut, const float *sampleTransforms, int invertNormals)
{
    (void)c; (void)directions; (void)numDirections; (void)numMorningDirections; (void)pixelData; (void)widths; (void)heights;
    (void)morningColor; (void)afternoonColor; (void)bitmaps; (void)samplePoints; (void)validIndices; (void)instanceIds; (void)unitsScale;
    (void)morningHitCounts; (void)afternoonHitCounts; (void)sampleTransforms; (void)invertNormals;
    list_samples(meshes, numMeshes, meshValidCounts, validIndicesOut);
}

EXPORT void EW_RenderShadowMap_Optix(Context *c, const double *origin, const double *xAxis, const double *yAxis, const double *zAxis,
                                     double left, double right, double bottom, double top, double nearPlane, bool isParallel,
                                     const float *cameraToClip, const float *sunDirection, void *pixels, void *depth, int width, int height,
                                     int defaultColor, int selectedColor, void *targetSet, void *analysisSet, float unitsScale, int baseColor,
                                     int edgeColor, float creaseThreshold, int doubleSidedReceivers, const float *clipPlanes,
                                     int clipPlaneCount, int selectedShadowAddedOnly)
{
    (void)c; (void)origin; (void)xAxis; (void)yAxis; (void)zAxis; (void)left; (void)right; (void)bottom; (void)top; (void)nearPlane;
    (void)isParallel; (void)cameraToClip; (void)sunDirection; (void)pixels; (void)depth; (void)width; (void)height; (void)defaultColor;
    (void)selectedColor; (void)targetSet; (void)analysisSet; (void)unitsScale; (void)baseColor; (void)edgeColor; (void)creaseThreshold;
    (void)doubleSidedReceivers; (void)clipPlanes; (void)clipPlaneCount; (void)selectedShadowAddedOnly;
}

/* ── Device memory (host memory here) and display interop (none) ──────────────────────────── */

EXPORT int EW_CopyDeviceBufferToHost(const float *src, float *dst, int count)
{
    if (!src || !dst || count < 0) return fail(1, "Invalid buffer copy.");
    memcpy(dst, src, sizeof(float) * count);
    return 0;
}

EXPORT int EW_CopyDeviceUIntBufferToHost(const uint32_t *src, uint32_t *dst, int count)
{
    if (!src || !dst || count < 0) return fail(1, "Invalid buffer copy.");
    memcpy(dst, src, sizeof(uint32_t) * count);
    return 0;
}

EXPORT void EW_FreeDeviceBuffer(void *p) { free(p); }
EXPORT void *EW_AllocDeviceBytes(uint64_t bytes) { return xcalloc(bytes, 1); }
EXPORT void EW_FreeDeviceBytes(void *p) { free(p); }

EXPORT int EW_CopyDeviceBytesToHost(const void *device, void *host, uint64_t bytes)
{
    if (!device || !host) return 0;
    memcpy(host, device, bytes);
    return 1;
}

EXPORT int EW_CopyHostBytesToDevice(const void *host, void *device, uint64_t bytes)
{
    if (!device || !host) return 0;
    memcpy(device, host, bytes);
    return 1;
}

EXPORT int EW_RegisterShadowGLTextures(Context *c, uint32_t color, uint32_t depth, int width, int height)
{
    (void)c; (void)color; (void)depth; (void)width; (void)height;
    return 0;
}

EXPORT void EW_UnregisterShadowGLTextures(Context *c) { (void)c; }

EXPORT int EW_CopyDeviceBitmapToGLTexture(const void *bitmap, uint32_t texture, int width, int height)
{
    (void)bitmap; (void)texture; (void)width; (void)height;
    return fail(-1, "There is no OpenGL interop on the stand-in device.");
}

EXPORT void EW_UnregisterGLBitmapTexture(uint32_t texture) { (void)texture; }

/* Pixels nothing was drawn on (alpha 0) take the fill colour. */
EXPORT int EW_FillUncoveredBitmapPixels(uint32_t *bitmap, int width, int height, uint32_t fillColor)
{
    if (!bitmap || width <= 0 || height <= 0) return 0;
    for (size_t i = 0; i < (size_t)width * height; i++)
        if ((bitmap[i] >> 24) == 0) bitmap[i] = fillColor;
    return 1;
}

EXPORT int EW_RecolorBitmapFromLatent(const float *latent, uint32_t *bitmap, int width, int height, const uint32_t *lut, int lutLength,
                                      float gradientMin, float gradientMax, int filterActive, float filterMin, float filterMax,
                                      uint32_t mutedColor, uint32_t excludedColor, int leaveMissingPixels)
{
    (void)lut; (void)lutLength; (void)gradientMin; (void)gradientMax; (void)filterActive; (void)filterMin; (void)filterMax;
    (void)mutedColor; (void)excludedColor; (void)leaveMissingPixels;
    return latent && bitmap && width > 0 && height > 0;
}

static bool in_filter(float d, int filterActive, float start, float end)
{
    return !filterActive || (d >= start && d <= end);
}

/* Statistics of the sampled depths: latent[validIndices[i]] with area sampleAreas[i]. */
EXPORT int EW_ComputeEarthworksDepthRange(const float *latent, const uint32_t *validIndices, const float *areas, int sampleCount,
                                          int latentLength, float gradientMin, float gradientMax, int filterActive, float filterStart,
                                          float filterEnd, int *populationCount, double *populationArea, int *visibleCount,
                                          float *minDepth, float *maxDepth)
{
    (void)gradientMin; (void)gradientMax;
    *populationCount = 0; *populationArea = 0; *visibleCount = 0; *minDepth = 0; *maxDepth = 0;
    if (!latent || !validIndices || !areas) return 0;
    bool any = false;
    for (int i = 0; i < sampleCount; i++) {
        if ((int)validIndices[i] >= latentLength) continue;
        float d = latent[validIndices[i]];
        (*populationCount)++;
        *populationArea += areas[i];
        if (in_filter(d, filterActive, filterStart, filterEnd)) (*visibleCount)++;
        *minDepth = any ? fminf(*minDepth, d) : d;
        *maxDepth = any ? fmaxf(*maxDepth, d) : d;
        any = true;
    }
    return 1;
}

EXPORT int EW_ComputeEarthworksBins(const float *latent, const uint32_t *validIndices, const float *areas, int sampleCount, int latentLength,
                                    float gradientMin, float gradientMax, int filterActive, float filterStart, float filterEnd, float binSize,
                                    int negativeBins, int positiveBins, int *binCounts, double *binAreas, double *binVolumes)
{
    (void)gradientMin; (void)gradientMax;
    if (!latent || !validIndices || !areas || binSize <= 0) return 0;
    int bins = negativeBins + positiveBins;
    for (int i = 0; i < sampleCount && bins > 0; i++) {
        if ((int)validIndices[i] >= latentLength) continue;
        float d = latent[validIndices[i]];
        if (!in_filter(d, filterActive, filterStart, filterEnd)) continue;
        int b = negativeBins + (int)floorf(d / binSize);
        b = b < 0 ? 0 : (b >= bins ? bins - 1 : b);
        binCounts[b]++;
        binAreas[b] += areas[i];
        binVolumes[b] += (double)areas[i] * d;
    }
    return 1;
}
