/*
 * Stand-in for the product's CUDA lattice-Boltzmann wind solver (syrarix.Wind.dll, behind
 * LBMManager). The product's native libraries are a device and a renderer and are not rebuilt:
 * this plain solver keeps its grid size and settings, counts an iteration each time it is asked
 * while running, and moves no air: every speed is zero, a wind comfort study completes all its
 * directions at once (reporting each to the progress callback), UTCI equals the air temperature,
 * and there is no OpenGL interop.
 */
#include "syrarix_native.h"

#include <math.h>
#include <stdio.h>

typedef void (*ProgressCallback)(int completed, int total);
typedef void (*LogCallback)(const char *message);

typedef struct {
    int width, depth, height;
    float cellSize;
    bool running, paused;
    uint64_t iteration;
    float inletVelocity, latticeVelocity;
    int amrLevels;
    uint64_t numSelected;
    int numDirections, progress, warmupSteps;
    bool comfortComplete, utciMode, utciComputed;
    float airTemperature;
    ProgressCallback progressCallback;
    LogCallback logCallback;
    char error[256];
} Lbm;

static char createError[256];

static int grid_cells(float size, float cellsPerMeter, float unitScale)
{
    int n = (int)ceilf(size * unitScale * cellsPerMeter);
    return n > 0 ? n : 1;
}

static void fill(float *values, uint64_t count, float value)
{
    for (uint64_t i = 0; values && i < count; i++) values[i] = value;
}

EXPORT int GetCudaDeviceMemoryInfoLBM(int *deviceIndex, char *name, int nameLength, size_t *freeBytes, size_t *totalBytes)
{
    device_info(deviceIndex, name, nameLength, freeBytes, totalBytes);
    return 0;
}

EXPORT int GetCudaMemoryInfoLBM(size_t *freeBytes, size_t *totalBytes)
{
    int index;
    device_info(&index, NULL, 0, freeBytes, totalBytes);
    return 0;
}

EXPORT Lbm *CreateLBM(float width, float depth, float height, float cellsPerMeter, float unitScale, bool startAveraging)
{
    (void)startAveraging;
    if (!(width > 0 && depth > 0 && height > 0 && cellsPerMeter > 0 && unitScale > 0)) {
        snprintf(createError, sizeof createError, "The domain size, resolution and unit scale must be positive.");
        return NULL;
    }
    Lbm *s = xcalloc(1, sizeof(Lbm));
    s->width = grid_cells(width, cellsPerMeter, unitScale);
    s->depth = grid_cells(depth, cellsPerMeter, unitScale);
    s->height = grid_cells(height, cellsPerMeter, unitScale);
    s->cellSize = 1.0f / cellsPerMeter;
    s->latticeVelocity = 0.05f;
    s->amrLevels = 1;
    return s;
}

EXPORT const char *GetLastCreateErrorLBM(void) { return createError; }
EXPORT const char *GetLastErrorLBM(Lbm *s) { return s->error[0] ? s->error : NULL; }
EXPORT void DestroyLBM(Lbm *s) { free(s); }
EXPORT void InitializeLBM(Lbm *s) { s->iteration = 0; }
EXPORT void StartSimulationLBM(Lbm *s) { s->running = true; s->paused = false; }
EXPORT void StopSimulationLBM(Lbm *s) { s->running = false; }
EXPORT void PauseSimulationLBM(Lbm *s) { s->paused = true; }
EXPORT void ResumeSimulationLBM(Lbm *s) { s->paused = false; }

EXPORT uint64_t GetIterationLBM(Lbm *s)
{
    if (s->running && !s->paused) s->iteration++;
    return s->iteration;
}

EXPORT int GetGridWidthLBM(Lbm *s) { return s->width; }
EXPORT int GetGridHeightLBM(Lbm *s) { return s->height; }
EXPORT int GetGridDepthLBM(Lbm *s) { return s->depth; }
EXPORT float GetCellSizeMetersLBM(Lbm *s) { return s->cellSize; }
EXPORT int GetCurrentRefinementLevelLBM(Lbm *s) { (void)s; return 0; }
EXPORT int GetNumRefinementsLBM(Lbm *s) { (void)s; return 0; }
EXPORT int IsFullyRefinedLBM(Lbm *s) { (void)s; return 1; }
EXPORT float GetLatticeVelocityLBM(Lbm *s) { return s->latticeVelocity; }
EXPORT float GetInletVelocityMpsLBM(Lbm *s) { return s->inletVelocity; }

/* Inlet and model settings are taken and have no effect. */
EXPORT void SetSmagorinskyParamLBM(Lbm *s, float value) { (void)s; (void)value; }
EXPORT void SetInletVelocityLBM(Lbm *s, float velocity) { s->inletVelocity = velocity; }
EXPORT void SetInletDirectionRadiansLBM(Lbm *s, float radians) { (void)s; (void)radians; }
EXPORT void SetInletProfileLBM(Lbm *s, float alpha, float zRef) { (void)s; (void)alpha; (void)zRef; }
EXPORT void SetInletProfileTableLBM(Lbm *s, const float *heights, const float *factors, int count)
{
    (void)s; (void)heights; (void)factors; (void)count;
}
EXPORT void SetInletTurbulenceLBM(Lbm *s, const float *heights, const float *sigma, int count, float lengthScale, float largeScaleShare)
{
    (void)s; (void)heights; (void)sigma; (void)count; (void)lengthScale; (void)largeScaleShare;
}
EXPORT void SetInletMeanderLBM(Lbm *s, float amplitudeDeg, float periodSeconds) { (void)s; (void)amplitudeDeg; (void)periodSeconds; }
EXPORT void SetWallModelLBM(Lbm *s, int model, float param) { (void)s; (void)model; (void)param; }
EXPORT void SetPhysicalViscosityLBM(Lbm *s, float nu) { (void)s; (void)nu; }
EXPORT void SetLatticeVelocityLBM(Lbm *s, float u) { s->latticeVelocity = u; }
EXPORT void SetCollisionModelLBM(Lbm *s, int model) { (void)s; (void)model; }
EXPORT void SetNearWallCollisionLBM(Lbm *s, int mode) { (void)s; (void)mode; }
EXPORT void SetHeadlessModeLBM(Lbm *s, int enabled) { (void)s; (void)enabled; }

/* Geometry and probes: every cell stays fluid and every probe valid. */
EXPORT int VoxelizeMeshesLBM(Lbm *s, Mesh **meshes, int meshCount, Vector3f bbMin, Vector3f bbMax, int type)
{
    (void)meshes; (void)bbMin; (void)bbMax; (void)type;
    if (meshCount < 0) { snprintf(s->error, sizeof s->error, "Negative mesh count."); return 1; }
    return 0;
}

EXPORT void GetCellFlagsLBM(Lbm *s, uint8_t *flags, uint64_t count) { (void)s; if (flags) memset(flags, 0, count); }

EXPORT int SetSelectedPointsLBM(Lbm *s, const float *positions, uint64_t count)
{
    if (!positions && count) { snprintf(s->error, sizeof s->error, "No positions."); return 1; }
    s->numSelected = count;
    return 0;
}

EXPORT void SetSelectedPointSurfaceIdsLBM(Lbm *s, const int *ids, uint64_t count) { (void)s; (void)ids; (void)count; }

/* The probes are the cells of the mesh's width x height sample raster. */
EXPORT void SetSelectedPointsFromMeshLBM(Lbm *s, Mesh *mesh, int width, int height)
{
    s->numSelected = mesh && width > 0 && height > 0 ? (uint64_t)width * height : 0;
}

EXPORT void GetSelectedPointStatusesLBM(Lbm *s, uint8_t *statuses, uint64_t count) { (void)s; if (statuses) memset(statuses, 0, count); }
EXPORT uint64_t GetNumSelectedLBM(Lbm *s) { return s->numSelected; }

EXPORT float GetVelocityAtIndexLBM(Lbm *s, int index) { (void)s; (void)index; return 0; }
EXPORT void GetVelocityResultsLBM(Lbm *s, float *results, uint64_t count) { (void)s; fill(results, count, 0); }
EXPORT void GetScalarSpeedResultsLBM(Lbm *s, float *results, uint64_t count) { (void)s; fill(results, count, 0); }
EXPORT void GetSpeedSqResultsLBM(Lbm *s, float *results, uint64_t count) { (void)s; fill(results, count, 0); }
EXPORT void StartAveragingLBM(Lbm *s) { (void)s; }
EXPORT void StopAveragingAndResetLBM(Lbm *s) { (void)s; }

/* Particles and trails: there is nothing to carry them. */
EXPORT void EnableParticlesLBM(Lbm *s, uint64_t n, float life, Vector3f p, Vector3f nrm, Vector3f r, const float *size)
{
    (void)s; (void)n; (void)life; (void)p; (void)nrm; (void)r; (void)size;
}
EXPORT void EnableParticlesMultiLBM(Lbm *s, uint64_t n, float life, const float *p, const float *nrm, const float *r, const float *size, int count)
{
    (void)s; (void)n; (void)life; (void)p; (void)nrm; (void)r; (void)size; (void)count;
}
EXPORT void EnableParticlesPinnedLBM(Lbm *s, const float *p, int seeds, float life) { (void)s; (void)p; (void)seeds; (void)life; }
EXPORT void UpdateParticlesPinnedLBM(Lbm *s, const float *p, int seeds, float life) { (void)s; (void)p; (void)seeds; (void)life; }
EXPORT void DisableParticlesLBM(Lbm *s) { (void)s; }
EXPORT void EnableSurfaceParticlesLBM(Lbm *s, uint64_t n, float life, int trail, int w, int h)
{
    (void)s; (void)n; (void)life; (void)trail; (void)w; (void)h;
}
EXPORT void SetSurfaceFlowParamsLBM(Lbm *s, float speed, float step) { (void)s; (void)speed; (void)step; }
EXPORT void RefreshSurfaceTrailsLBM(Lbm *s) { (void)s; }
EXPORT void UpdateEmitterLBM(Lbm *s, Vector3f p, Vector3f nrm, Vector3f r, const float *size) { (void)s; (void)p; (void)nrm; (void)r; (void)size; }
EXPORT void UpdateEmittersLBM(Lbm *s, const float *p, const float *nrm, const float *r, const float *size, int count)
{
    (void)s; (void)p; (void)nrm; (void)r; (void)size; (void)count;
}
EXPORT void SetColorsLBM(Lbm *s, const float *colors, int count) { (void)s; (void)colors; (void)count; }
EXPORT void ResizeParticlesLBM(Lbm *s, uint64_t n) { (void)s; (void)n; }
EXPORT void SetTrailLengthLBM(Lbm *s, int length) { (void)s; (void)length; }

/* ── Wind comfort ─────────────────────────────────────────────────────────────────────────── */

EXPORT int StartWindComfortLBM(Lbm *s, int numDirections, int warmupSteps, int averagingSteps, const float *weights, bool headedMode)
{
    (void)averagingSteps; (void)weights; (void)headedMode;
    if (s->numSelected == 0) return 1;
    if (numDirections <= 0) return 3;
    s->numDirections = numDirections;
    s->warmupSteps = warmupSteps;
    s->comfortComplete = false;
    for (s->progress = 0; s->progress < numDirections;) {
        s->progress++;
        if (s->logCallback) {
            char message[96];
            snprintf(message, sizeof message, "Direction %d of %d done.", s->progress, numDirections);
            s->logCallback(message);
        }
        if (s->progressCallback) s->progressCallback(s->progress, numDirections);
    }
    s->comfortComplete = true;
    return 0;
}

EXPORT const char *GetLastWindComfortErrorLBM(Lbm *s) { return s->error; }
EXPORT void StopWindComfortLBM(Lbm *s) { (void)s; }
EXPORT int IsWindComfortCompleteLBM(Lbm *s) { return s->comfortComplete; }
EXPORT int GetWindComfortProgressLBM(Lbm *s) { return s->progress; }
EXPORT int GetWindComfortNumDirectionsLBM(Lbm *s) { return s->numDirections; }
EXPORT float GetComfortSpeedAtIndexLBM(Lbm *s, int index) { (void)s; (void)index; return 0; }
EXPORT void GetComfortResultsLBM(Lbm *s, float *results, uint64_t count) { (void)s; fill(results, count, 0); }
EXPORT void GetAllDirectionSpeedsLBM(Lbm *s, float *results, uint64_t count) { (void)s; fill(results, count, 0); }
EXPORT void SetComfortResultValuesLBM(Lbm *s, const float *values, uint64_t count) { (void)s; (void)values; (void)count; }
EXPORT void GetComfortCategoryValuesLBM(Lbm *s, float *values, uint64_t count) { (void)s; fill(values, count, 0); }
EXPORT void SetHourlyWindDataLBM(Lbm *s, const float *speeds, const int *sectors, int hours) { (void)s; (void)speeds; (void)sectors; (void)hours; }
EXPORT void SetComfortStandardLBM(Lbm *s, int standard, const float *thresholds) { (void)s; (void)standard; (void)thresholds; }
EXPORT void SetWindComfortProgressCallbackLBM(Lbm *s, ProgressCallback callback) { s->progressCallback = callback; }
EXPORT void SetWindComfortLogCallbackLBM(Lbm *s, LogCallback callback) { s->logCallback = callback; }
EXPORT int GetLastWarmupStepsLBM(Lbm *s) { return s->warmupSteps; }

/* ── UTCI ─────────────────────────────────────────────────────────────────────────────────── */

EXPORT void EnableUtciModeLBM(Lbm *s) { s->utciMode = true; }
EXPORT void DisableUtciModeLBM(Lbm *s) { s->utciMode = false; }
EXPORT int IsUtciModeLBM(Lbm *s) { return s->utciMode; }

EXPORT void SetUtciWeatherParamsLBM(Lbm *s, float airTemp, float relHumidity, float dni, float dhi, float ghi, float sunAltitude)
{
    (void)relHumidity; (void)dni; (void)dhi; (void)ghi; (void)sunAltitude;
    s->airTemperature = airTemp;
}

EXPORT void SetUtciShadowFactorsLBM(Lbm *s, const float *v, uint64_t n) { (void)s; (void)v; (void)n; }
EXPORT void SetUtciSVFLBM(Lbm *s, const float *v, uint64_t n) { (void)s; (void)v; (void)n; }
EXPORT void SetUtciGroundIrradianceLBM(Lbm *s, const float *v, uint64_t n) { (void)s; (void)v; (void)n; }
EXPORT void SetUtciGroundAlbedoLBM(Lbm *s, const float *v, uint64_t n) { (void)s; (void)v; (void)n; }
EXPORT void SetUtciEvaporativeFractionLBM(Lbm *s, const float *v, uint64_t n) { (void)s; (void)v; (void)n; }
EXPORT void SetUtciDirectionFactorsLBM(Lbm *s, const float *v, uint64_t n) { (void)s; (void)v; (void)n; }
EXPORT void ComputeUtciLBM(Lbm *s) { s->utciComputed = true; }
EXPORT float GetUtciAtIndexLBM(Lbm *s, int index) { (void)index; return s->utciComputed ? s->airTemperature : 0; }
EXPORT void GetUtciResultsLBM(Lbm *s, float *results, uint64_t count) { fill(results, count, s->utciComputed ? s->airTemperature : 0); }

/* ── AMR and diagnostics: one level, the grid itself ──────────────────────────────────────── */

EXPORT int SetAmrParamsLBM(Lbm *s, int levelCount) { s->amrLevels = levelCount; return 0; }

EXPORT int GetAmrLevelInfoLBM(Lbm *s, int level, int *dimX, int *dimY, int *dimZ, float *cellSize, uint64_t *activeCells)
{
    *dimX = *dimY = *dimZ = 0; *cellSize = 0; *activeCells = 0;
    if (level != 0) return 1;
    *dimX = s->width; *dimY = s->depth; *dimZ = s->height; *cellSize = s->cellSize;
    *activeCells = (uint64_t)s->width * s->depth * s->height;
    return 0;
}

EXPORT uint64_t GetCellUpdatesLBM(Lbm *s) { return s->iteration * (uint64_t)s->width * s->depth * s->height; }
EXPORT uint64_t GetAmrInterfaceCellCountLBM(Lbm *s) { (void)s; return 0; }

/* Nineteen distributions twice over, in floats, for each cell of each level. */
EXPORT uint64_t EstimateAmrMemoryLBM(float width, float depth, float height, float cellsPerMeter, float unitScale, int levelCount)
{
    uint64_t cells = (uint64_t)grid_cells(width, cellsPerMeter, unitScale) * grid_cells(depth, cellsPerMeter, unitScale)
                   * grid_cells(height, cellsPerMeter, unitScale);
    return cells * (uint64_t)(levelCount > 0 ? levelCount : 1) * 19 * 2 * sizeof(float);
}

EXPORT int GetKernelTimingsLBM(Lbm *s, float *timings, int capacity) { (void)s; (void)timings; (void)capacity; return 0; }
EXPORT int GetSelectedPointLevelsLBM(Lbm *s, uint8_t *levels, int count) { (void)s; if (levels && count > 0) memset(levels, 0, count); return 0; }

/* ── Display interop: none ────────────────────────────────────────────────────────────────── */

EXPORT void RequestDisplayRefreshLBM(Lbm *s) { (void)s; }
EXPORT void GenerateTextureOnGPULBM(Lbm *s, int w, int h, float minValue, float maxValue) { (void)s; (void)w; (void)h; (void)minValue; (void)maxValue; }
EXPORT void RegisterGLTextureLBM(Lbm *s, uint32_t texture) { (void)s; (void)texture; }
EXPORT void UpdateTextureFromInteropLBM(Lbm *s, int w, int h) { (void)s; (void)w; (void)h; }
EXPORT void GenerateTrailsOnGPULBM(Lbm *s, uint64_t n, int trail) { (void)s; (void)n; (void)trail; }
EXPORT void RegisterTrailVBOLBM(Lbm *s, uint32_t vbo) { (void)s; (void)vbo; }
EXPORT void UpdateTrailsFromInteropLBM(Lbm *s, uint64_t n, int trail) { (void)s; (void)n; (void)trail; }
EXPORT void UnregisterResourcesLBM(Lbm *s) { (void)s; }

/* The comfort export's safety mode is taken and has no effect: every category value is zero. */
EXPORT void SetComfortSafetyModeLBM(Lbm *s, int safety) { (void)s; (void)safety; }
