/*
 * Stand-in for the product's paged point-cloud asset format (syrarix.PointCloud.dll, behind
 * CorePointCloudAsset and its writer). The product's format is not rebuilt: this plain stand-in
 * writes an asset as one file of its own (a header, the xyz doubles and one visual attribute per
 * point), reads it back whole into memory and hands out its points page by page, in the order they
 * were given, each page relative to the minimum corner of its bounds. Points are not sorted and
 * there are no levels of detail.
 */
#include "syrarix_native.h"

#include <math.h>
#include <stdio.h>

typedef struct { uint64_t lo, hi; } JpcGuid;
typedef struct { double minX, minY, minZ, maxX, maxY, maxZ; } JpcBounds;
typedef struct { uint32_t structSize, targetPointsPerPage; uint64_t pointCount; double spacing; JpcGuid assetGuid; } JpcGeneratedOptions;
typedef struct { uint32_t structSize, targetPointsPerPage, sortSpatially; uint64_t pointCount; JpcGuid assetGuid; } JpcArrayAssetOptions;
typedef struct { uint32_t structSize, targetPointsPerPage, sortSpatially; JpcGuid assetGuid; } JpcStreamWriterOptions;

typedef struct {
    JpcGuid assetGuid;
    uint32_t versionMajor, versionMinor;
    uint64_t featureFlags, pointCount, pageCount, nodeCount;
    JpcBounds bounds;
} JpcAssetInfo;

typedef struct {
    uint64_t pageId, nodeId, firstPointId, pointCount;
    JpcBounds bounds;
    double originX, originY, originZ, scaleX, scaleY, scaleZ;
    uint64_t positionStreamSize, pointIdStreamSize, visualStreamSize;
    double minZ, maxZ;
    uint32_t lodLevel;
    float geometricError;
} JpcPageInfo;

/* An asset in memory, and the file header in front of its arrays. */
typedef struct {
    char magic[8];
    JpcGuid guid;
    uint32_t pointsPerPage, reserved;
    uint64_t count;
} Header;

typedef struct {
    Header header;
    double *xyz;
    uint32_t *visual;
    uint64_t capacity;
    char *path;               /* writers only */
} Asset;

static const char Magic[8] = "SYRJPC01";
static _Thread_local char lastError[512];

static int fail(const char *message, const char *path)
{
    snprintf(lastError, sizeof lastError, "%s%s%s", message, path ? ": " : "", path ? path : "");
    return 0;
}

EXPORT const char *JpcGetLastError(void) { return lastError[0] ? lastError : NULL; }

static Asset *asset_new(JpcGuid guid, uint32_t pointsPerPage)
{
    Asset *a = xcalloc(1, sizeof(Asset));
    memcpy(a->header.magic, Magic, sizeof Magic);
    a->header.guid = guid;
    a->header.pointsPerPage = pointsPerPage ? pointsPerPage : 131072;
    return a;
}

static void asset_free(Asset *a)
{
    if (!a) return;
    free(a->xyz); free(a->visual); free(a->path);
    free(a);
}

/* The visual attribute packs the colour ref's RGB with the class code in the high byte. */
static void asset_add(Asset *a, const double *xyz, const int *colorRefs, const double *classValues, uint64_t count)
{
    if (count == 0) return;
    if (a->header.count + count > a->capacity) {
        a->capacity = (a->header.count + count) * 2;
        a->xyz = realloc(a->xyz, sizeof(double) * 3 * a->capacity);
        a->visual = realloc(a->visual, sizeof(uint32_t) * a->capacity);
    }
    memcpy(a->xyz + 3 * a->header.count, xyz, sizeof(double) * 3 * count);
    for (uint64_t i = 0; i < count; i++) {
        uint32_t color = colorRefs ? (uint32_t)colorRefs[i] & 0x00FFFFFFu : 0x00FFFFFFu;
        uint32_t cls = classValues ? (uint32_t)((int)classValues[i] & 0xFF) : 0;
        a->visual[a->header.count + i] = color | cls << 24;
    }
    a->header.count += count;
}

static int asset_write(const Asset *a, const char *path)
{
    FILE *f = fopen(path, "wb");
    if (!f) return fail("Cannot write the point-cloud asset", path);
    bool ok = fwrite(&a->header, sizeof a->header, 1, f) == 1
           && fwrite(a->xyz, sizeof(double) * 3, a->header.count, f) == a->header.count
           && fwrite(a->visual, sizeof(uint32_t), a->header.count, f) == a->header.count;
    ok = fclose(f) == 0 && ok;
    return ok ? 1 : fail("Cannot write the point-cloud asset", path);
}

static uint64_t page_count(const Asset *a)
{
    return (a->header.count + a->header.pointsPerPage - 1) / a->header.pointsPerPage;
}

static JpcBounds bounds_of(const Asset *a, uint64_t first, uint64_t count)
{
    JpcBounds b = { 0, 0, 0, 0, 0, 0 };
    for (uint64_t i = 0; i < count; i++) {
        const double *p = a->xyz + 3 * (first + i);
        if (i == 0) { b = (JpcBounds){ p[0], p[1], p[2], p[0], p[1], p[2] }; continue; }
        b.minX = fmin(b.minX, p[0]); b.minY = fmin(b.minY, p[1]); b.minZ = fmin(b.minZ, p[2]);
        b.maxX = fmax(b.maxX, p[0]); b.maxY = fmax(b.maxY, p[1]); b.maxZ = fmax(b.maxZ, p[2]);
    }
    return b;
}

/* ── Creating assets ──────────────────────────────────────────────────────────────────────── */

/* A square grid of pointCount white points at the given spacing on z = 0. */
EXPORT int JpcCreateGeneratedAsset(const char *path, const JpcGeneratedOptions *o)
{
    if (!path || !o) return fail("No path or options", NULL);
    Asset *a = asset_new(o->assetGuid, o->targetPointsPerPage);
    uint64_t side = (uint64_t)ceil(sqrt((double)o->pointCount));
    double xyz[3];
    for (uint64_t i = 0; i < o->pointCount; i++) {
        xyz[0] = (double)(i % side) * o->spacing; xyz[1] = (double)(i / side) * o->spacing; xyz[2] = 0;
        asset_add(a, xyz, NULL, NULL, 1);
    }
    int ok = asset_write(a, path);
    asset_free(a);
    return ok;
}

EXPORT int JpcCreateAssetFromXyzRgbClass(const char *path, const JpcArrayAssetOptions *o, const double *xyz, const int *colorRefs,
                                         const double *classValues)
{
    if (!path || !o || (!xyz && o->pointCount)) return fail("No path, options or points", NULL);
    Asset *a = asset_new(o->assetGuid, o->targetPointsPerPage);
    asset_add(a, xyz, colorRefs, classValues, o->pointCount);
    int ok = asset_write(a, path);
    asset_free(a);
    return ok;
}

EXPORT Asset *JpcCreateAssetStreamWriter(const char *path, const JpcStreamWriterOptions *o)
{
    if (!path || !o) { fail("No path or options", NULL); return NULL; }
    Asset *w = asset_new(o->assetGuid, o->targetPointsPerPage);
    w->path = xdup(path, strlen(path) + 1);
    return w;
}

EXPORT int JpcAssetStreamWriterAddXyzRgbClass(Asset *w, const double *xyz, const int *colorRefs, const double *classValues, uint64_t count)
{
    if (!w || !xyz) return fail("No writer or points", NULL);
    asset_add(w, xyz, colorRefs, classValues, count);
    return 1;
}

EXPORT int JpcFinishAssetStreamWriter(Asset *w)
{
    if (!w) return fail("No writer", NULL);
    return asset_write(w, w->path);
}

EXPORT void JpcDestroyAssetStreamWriter(Asset *w) { asset_free(w); }

/* ── Reading assets ───────────────────────────────────────────────────────────────────────── */

EXPORT Asset *JpcOpenAsset(const char *path)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) { fail("Cannot open the point-cloud asset", path); return NULL; }
    Asset *a = xcalloc(1, sizeof(Asset));
    bool ok = fread(&a->header, sizeof a->header, 1, f) == 1 && memcmp(a->header.magic, Magic, sizeof Magic) == 0
           && a->header.pointsPerPage > 0 && a->header.count < ((uint64_t)1 << 40);
    if (ok) {
        a->xyz = xcalloc(3 * a->header.count, sizeof(double));
        a->visual = xcalloc(a->header.count, sizeof(uint32_t));
        ok = fread(a->xyz, sizeof(double) * 3, a->header.count, f) == a->header.count
          && fread(a->visual, sizeof(uint32_t), a->header.count, f) == a->header.count;
    }
    fclose(f);
    if (!ok) { asset_free(a); fail("Not a point-cloud asset, or a truncated one", path); return NULL; }
    return a;
}

EXPORT void JpcCloseAsset(Asset *a) { asset_free(a); }

EXPORT int JpcGetAssetInfo(Asset *a, JpcAssetInfo *info)
{
    memset(info, 0, sizeof *info);
    if (!a) return fail("No asset", NULL);
    info->assetGuid = a->header.guid;
    info->versionMajor = 1;
    info->pointCount = a->header.count;
    info->pageCount = info->nodeCount = page_count(a);
    info->bounds = bounds_of(a, 0, a->header.count);
    return 1;
}

static bool page_range(const Asset *a, uint64_t page, uint64_t *first, uint64_t *count)
{
    if (!a || page >= page_count(a)) { fail("No such page", NULL); return false; }
    *first = page * a->header.pointsPerPage;
    *count = a->header.count - *first < a->header.pointsPerPage ? a->header.count - *first : a->header.pointsPerPage;
    return true;
}

EXPORT int JpcGetPageInfo(Asset *a, uint64_t page, JpcPageInfo *info)
{
    memset(info, 0, sizeof *info);
    uint64_t first, count;
    if (!page_range(a, page, &first, &count)) return 0;
    info->pageId = info->nodeId = page;
    info->firstPointId = first;
    info->pointCount = count;
    info->bounds = bounds_of(a, first, count);
    info->originX = info->bounds.minX; info->originY = info->bounds.minY; info->originZ = info->bounds.minZ;
    info->scaleX = info->scaleY = info->scaleZ = 1;
    info->positionStreamSize = count * 3 * sizeof(float);
    info->pointIdStreamSize = count * sizeof(uint64_t);
    info->visualStreamSize = count * sizeof(uint32_t);
    info->minZ = info->bounds.minZ;
    info->maxZ = info->bounds.maxZ;
    return 1;
}

/* Every stride-th point of a page: positions relative to the page origin, and visual attributes. */
static int64_t read_sampled(Asset *a, uint64_t page, uint32_t stride, float *positions, uint32_t *visuals, uint64_t capacity)
{
    uint64_t first, count;
    if (!page_range(a, page, &first, &count)) return -1;
    if (stride == 0) stride = 1;
    uint64_t n = (count + stride - 1) / stride;
    if (n > capacity) { fail("The buffer is too small for the page", NULL); return -1; }
    JpcBounds b = bounds_of(a, first, count);
    for (uint64_t i = 0; i < n; i++) {
        const double *p = a->xyz + 3 * (first + i * stride);
        if (positions) {
            positions[3 * i] = (float)(p[0] - b.minX);
            positions[3 * i + 1] = (float)(p[1] - b.minY);
            positions[3 * i + 2] = (float)(p[2] - b.minZ);
        }
        if (visuals) visuals[i] = a->visual[first + i * stride];
    }
    return (int64_t)n;
}

EXPORT int64_t JpcReadPagePositionsF32(Asset *a, uint64_t page, float *positions, uint64_t capacity)
{
    return read_sampled(a, page, 1, positions, NULL, capacity / 3);
}

EXPORT int64_t JpcReadPageVisualAttributes(Asset *a, uint64_t page, uint32_t *values, uint64_t capacity)
{
    return read_sampled(a, page, 1, NULL, values, capacity);
}

EXPORT int64_t JpcReadPagePointIdsU64(Asset *a, uint64_t page, uint64_t *ids, uint64_t capacity)
{
    uint64_t first, count;
    if (!page_range(a, page, &first, &count)) return -1;
    if (count > capacity) { fail("The buffer is too small for the page", NULL); return -1; }
    for (uint64_t i = 0; i < count; i++) ids[i] = first + i;
    return (int64_t)count;
}

EXPORT int64_t JpcReadPageF32RgbClass(Asset *a, uint64_t page, uint32_t stride, float *positions, uint32_t *visuals, uint64_t capacity)
{
    return read_sampled(a, page, stride, positions, visuals, capacity);
}

EXPORT int64_t JpcReadPageRenderF32RgbClass(Asset *a, uint64_t page, uint32_t stride, float *positions, uint32_t *visuals, uint64_t capacity)
{
    return read_sampled(a, page, stride, positions, visuals, capacity);
}
