/*
 * Stand-in for the product's CUDA shallow-water solver (syrarix.Stormwater.dll, behind the Core
 * StormwaterManager). The product's native libraries are a device and a renderer and are not
 * rebuilt: this plain solver keeps the terrain, water depth and momentum grids it is given, advances
 * its clock by the time step on every step and records snapshots on its interval, but moves no
 * water: depth and momentum stay as they were uploaded (zero at first), and there is no OpenGL
 * interop. Statistics are counted for real over the grids it holds.
 */
#include "syrarix_native.h"

#include <math.h>
#include <stdio.h>

typedef struct {
    double time;
    float *depth, *qx, *qy;
} Snapshot;

typedef struct {
    int width, height;
    size_t cells;
    float cellSize, timestep;
    int iteration;
    double time;
    float *terrain, *depth, *maxDepth, *qx, *qy;
    uint8_t *surfaceTypes, *statisticsMask;
    double snapshotInterval;
    int snapshotCapacity, snapshotCount;
    Snapshot *snapshots;
} Stormwater;

static _Thread_local char lastError[256];

static int fail(int code, const char *message)
{
    snprintf(lastError, sizeof lastError, "%s", message);
    return code;
}

static void clear_snapshots(Stormwater *s)
{
    for (int i = 0; i < s->snapshotCount; i++) { free(s->snapshots[i].depth); free(s->snapshots[i].qx); free(s->snapshots[i].qy); }
    free(s->snapshots);
    s->snapshots = NULL;
    s->snapshotCount = s->snapshotCapacity = 0;
    s->snapshotInterval = 0;
}

static void record_snapshot(Stormwater *s)
{
    if (s->snapshotCount >= s->snapshotCapacity) return;
    Snapshot *snap = &s->snapshots[s->snapshotCount++];
    snap->time = s->time;
    snap->depth = xdup(s->depth, sizeof(float) * s->cells);
    snap->qx = xdup(s->qx, sizeof(float) * s->cells);
    snap->qy = xdup(s->qy, sizeof(float) * s->cells);
}

EXPORT Stormwater *StormwaterCreate(void) { return xcalloc(1, sizeof(Stormwater)); }
EXPORT const char *StormwaterGetLastError(void) { return lastError[0] ? lastError : NULL; }

EXPORT int StormwaterInitialize(Stormwater *s, const float *terrain, int width, int height, float cellSize, float timestep, float roughness)
{
    (void)roughness;
    if (!terrain || width <= 0 || height <= 0 || cellSize <= 0 || timestep <= 0)
        return fail(1, "The terrain grid, cell size and time step must be given and positive.");
    s->width = width; s->height = height; s->cells = (size_t)width * height;
    s->cellSize = cellSize; s->timestep = timestep;
    s->terrain = xdup(terrain, sizeof(float) * s->cells);
    s->depth = xcalloc(s->cells, sizeof(float));
    s->maxDepth = xcalloc(s->cells, sizeof(float));
    s->qx = xcalloc(s->cells, sizeof(float));
    s->qy = xcalloc(s->cells, sizeof(float));
    return 0;
}

EXPORT void StormwaterDestroy(Stormwater *s)
{
    if (!s) return;
    clear_snapshots(s);
    free(s->terrain); free(s->depth); free(s->maxDepth); free(s->qx); free(s->qy);
    free(s->surfaceTypes); free(s->statisticsMask);
    free(s);
}

EXPORT int StormwaterSetSurfaceTypes(Stormwater *s, const uint8_t *types, int width, int height)
{
    if (!types || width != s->width || height != s->height) return fail(1, "Surface types do not match the grid.");
    free(s->surfaceTypes);
    s->surfaceTypes = xdup(types, s->cells);
    return 0;
}

EXPORT double StormwaterGetSimulationTime(Stormwater *s) { return s->time; }
EXPORT int StormwaterGetIteration(Stormwater *s) { return s->iteration; }

EXPORT int StormwaterStepN(Stormwater *s, int count)
{
    if (!s->depth) return fail(1, "The solver is not initialized.");
    for (int i = 0; i < count; i++) {
        s->iteration++;
        s->time += s->timestep;
        for (size_t c = 0; c < s->cells; c++) s->maxDepth[c] = fmaxf(s->maxDepth[c], s->depth[c]);
        if (s->snapshotInterval > 0 && s->time + 1e-6 >= s->snapshotCount * s->snapshotInterval) record_snapshot(s);
    }
    return 0;
}

EXPORT int StormwaterStep(Stormwater *s) { return StormwaterStepN(s, 1); }
EXPORT int StormwaterIsStepBatchComplete(Stormwater *s) { (void)s; return 1; }

static int copy_out(const float *src, float *dst, size_t cells)
{
    if (!src || !dst) return fail(1, "The solver is not initialized or no buffer was given.");
    memcpy(dst, src, sizeof(float) * cells);
    return 0;
}

EXPORT int StormwaterGetWaterDepth(Stormwater *s, float *depth) { return copy_out(s->depth, depth, s->cells); }
EXPORT int StormwaterGetMaxWaterDepth(Stormwater *s, float *depth) { return copy_out(s->maxDepth, depth, s->cells); }
EXPORT int StormwaterUploadWaterDepth(Stormwater *s, const float *depth) { return copy_out(depth, s->depth, s->cells); }

EXPORT int StormwaterGetWaterMomentum(Stormwater *s, float *qx, float *qy)
{
    int err = copy_out(s->qx, qx, s->cells);
    return err ? err : copy_out(s->qy, qy, s->cells);
}

EXPORT int StormwaterUploadWaterMomentum(Stormwater *s, const float *qx, const float *qy)
{
    int err = copy_out(qx, s->qx, s->cells);
    return err ? err : copy_out(qy, s->qy, s->cells);
}

EXPORT int StormwaterSetStatisticsMask(Stormwater *s, const uint8_t *mask, int length)
{
    if (!mask || (size_t)length != s->cells) return fail(1, "The statistics mask does not match the grid.");
    free(s->statisticsMask);
    s->statisticsMask = xdup(mask, s->cells);
    return 0;
}

/*
 * Histogram of depth (or speed |q| / depth) over the wet cells in the mask: bucket
 * floor((value - origin) / width), clamped to the bucket range. Cells outside the filter, when
 * it is active, are not counted.
 */
EXPORT int StormwaterComputeStatistics(Stormwater *s, int velocityMode, float minDepth, float bucketOrigin, float bucketWidth, int bucketCount,
                                       float gradientMin, float gradientMax, int filterActive, float filterStart, float filterEnd,
                                       int *histogram, int *populationCount)
{
    (void)gradientMin; (void)gradientMax;
    *populationCount = 0;
    if (!s->depth || !histogram || bucketCount <= 0 || bucketWidth <= 0) return fail(1, "Invalid statistics request.");
    memset(histogram, 0, sizeof(int) * bucketCount);
    for (size_t c = 0; c < s->cells; c++) {
        if (s->statisticsMask && !s->statisticsMask[c]) continue;
        float d = s->depth[c];
        if (d < minDepth || d <= 0) continue;
        float value = velocityMode ? sqrtf(s->qx[c] * s->qx[c] + s->qy[c] * s->qy[c]) / d : d;
        if (filterActive && (value < filterStart || value > filterEnd)) continue;
        int b = (int)floorf((value - bucketOrigin) / bucketWidth);
        b = b < 0 ? 0 : (b >= bucketCount ? bucketCount - 1 : b);
        histogram[b]++;
        (*populationCount)++;
    }
    return 0;
}

EXPORT int StormwaterSetOpenBoundaries(Stormwater *s) { (void)s; return 0; }
/* The rain and the colour ranges are taken and have no effect. */
EXPORT int StormwaterSetDepthRange(Stormwater *s, float maxDepth) { (void)s; (void)maxDepth; return 0; }
EXPORT int StormwaterSetVelocityRange(Stormwater *s, float maxVelocity) { (void)s; (void)maxVelocity; return 0; }
EXPORT int StormwaterSetRainRate(Stormwater *s, float rate) { (void)s; (void)rate; return 0; }
EXPORT int StormwaterSetColorTable(Stormwater *s, const float *rgba, int count) { (void)s; (void)rgba; (void)count; return 0; }

EXPORT int StormwaterUpdateTerrain(Stormwater *s, const float *terrain, int width, int height)
{
    if (!s->terrain || width != s->width || height != s->height) return fail(1, "The terrain does not match the grid.");
    return copy_out(terrain, s->terrain, s->cells);
}

EXPORT int StormwaterUpdateTerrainFromDevice(Stormwater *s, const float *deviceTerrain, int width, int height)
{
    return StormwaterUpdateTerrain(s, deviceTerrain, width, height);
}

EXPORT int StormwaterUpdateTerrainRegion(Stormwater *s, const float *region, int x, int y, int w, int h)
{
    if (!s->terrain || !region || x < 0 || y < 0 || w < 0 || h < 0 || x + w > s->width || y + h > s->height)
        return fail(1, "The terrain region lies outside the grid.");
    for (int r = 0; r < h; r++) memcpy(s->terrain + (size_t)(y + r) * s->width + x, region + (size_t)r * w, sizeof(float) * w);
    return 0;
}

/* ── Snapshots: one at time 0, then one each interval, up to the duration ─────────────────── */

EXPORT int StormwaterCreateSnapshotBuffer(Stormwater *s, double interval, double maxDuration)
{
    if (!s->depth || interval <= 0 || maxDuration < 0) return fail(1, "Invalid snapshot interval or duration.");
    clear_snapshots(s);
    s->snapshotInterval = interval;
    s->snapshotCapacity = (int)floor(maxDuration / interval) + 1;
    s->snapshots = xcalloc(s->snapshotCapacity, sizeof(Snapshot));
    record_snapshot(s);
    return 0;
}

EXPORT void StormwaterDestroySnapshotBuffer(Stormwater *s) { clear_snapshots(s); }
EXPORT int StormwaterGetSnapshotCount(Stormwater *s) { return s->snapshotCount; }
EXPORT double StormwaterGetSnapshotTime(Stormwater *s, int i) { return i >= 0 && i < s->snapshotCount ? s->snapshots[i].time : -1.0; }

EXPORT int StormwaterGetSnapshotDepth(Stormwater *s, int i, float *depth)
{
    if (i < 0 || i >= s->snapshotCount) return fail(1, "No such snapshot.");
    return copy_out(s->snapshots[i].depth, depth, s->cells);
}

EXPORT int StormwaterGetSnapshotMomentum(Stormwater *s, int i, float *qx, float *qy)
{
    if (i < 0 || i >= s->snapshotCount) return fail(1, "No such snapshot.");
    int err = copy_out(s->snapshots[i].qx, qx, s->cells);
    return err ? err : copy_out(s->snapshots[i].qy, qy, s->cells);
}

/* ── Display interop and flowlines: none ──────────────────────────────────────────────────── */

EXPORT void StormwaterRegisterGLTexture(Stormwater *s, uint32_t texture) { (void)s; (void)texture; }
EXPORT void StormwaterRegisterGLVertexBuffer(Stormwater *s, uint32_t vbo) { (void)s; (void)vbo; }
EXPORT void StormwaterColorizeDepthOnGPU(Stormwater *s) { (void)s; }
EXPORT void StormwaterColorizeVelocityOnGPU(Stormwater *s) { (void)s; }
EXPORT void StormwaterComputeVerticesOnGPU(Stormwater *s, float cellSize) { (void)s; (void)cellSize; }
EXPORT void StormwaterUpdateTextureFromInterop(Stormwater *s) { (void)s; }
EXPORT void StormwaterUpdateVertexBufferFromInterop(Stormwater *s) { (void)s; }
EXPORT void StormwaterUnregisterResources(Stormwater *s) { (void)s; }
EXPORT void StormwaterEnableFlowlines(Stormwater *s, int particles, int trail) { (void)s; (void)particles; (void)trail; }
EXPORT void StormwaterDisableFlowlines(Stormwater *s) { (void)s; }
EXPORT void StormwaterResizeFlowlines(Stormwater *s, int count) { (void)s; (void)count; }
EXPORT void StormwaterSetFlowlineTrailLength(Stormwater *s, int trail) { (void)s; (void)trail; }
EXPORT void StormwaterAdvectFlowlines(Stormwater *s, float dt) { (void)s; (void)dt; }
EXPORT void StormwaterGenerateFlowlineTrails(Stormwater *s) { (void)s; }
EXPORT void StormwaterRespawnFlowlines(Stormwater *s) { (void)s; }
EXPORT int StormwaterRegisterFlowlineVBO(Stormwater *s, uint32_t vbo) { (void)s; (void)vbo; return fail(1, "There is no OpenGL interop on the stand-in device."); }
EXPORT int StormwaterUpdateFlowlineVBOFromInterop(Stormwater *s) { (void)s; return 0; }
