/*
 * Stand-in for the product's mesh and terrain kernel (syrarix.Geometry.dll, behind CoreMesh). The
 * product's native libraries are a device and a renderer and are not rebuilt: this plain kernel
 * keeps meshes in memory and hands them back as they were given, builds the simple geometry its
 * callers ask for (grids, polygons, extrusions, disks, boxes), rasterizes sample points, segments
 * canopy crowns, and does the plainest thing elsewhere: repair passes leave the mesh as it is, UVs
 * are flat charts side by side, GeoTIFF and XYZ terrain is decoded in its plainest form, and the
 * LERC and glTF decoders report failure.
 */
#include "syrarix_native.h"

#include <math.h>
#include <stdio.h>

void *xcalloc(size_t count, size_t size)
{
    return calloc(count ? count : 1, size);
}

void *xdup(const void *src, size_t bytes)
{
    if (!src || !bytes) return NULL;
    void *p = malloc(bytes);
    memcpy(p, src, bytes);
    return p;
}

/* ── Mesh storage ─────────────────────────────────────────────────────────────────────────── */

static void free_samples(Mesh *m)
{
    free(m->rawPoints); free(m->rawNormals); free(m->rawWeights); free(m->rawIndices);
    free(m->validPoints); free(m->validNormals); free(m->validWeights); free(m->validIndices);
    m->rawPoints = m->rawNormals = m->rawWeights = NULL; m->rawIndices = NULL;
    m->validPoints = m->validNormals = m->validWeights = NULL; m->validIndices = NULL;
    m->rawCount = m->validCount = 0;
}

static void free_embedded(Mesh *m)
{
    free(m->embeddedKinds); free(m->embeddedBaseFaces); free(m->embeddedStructureFaces);
    m->embeddedKinds = NULL; m->embeddedBaseFaces = m->embeddedStructureFaces = NULL;
    m->embeddedCount = 0;
}

Mesh *mesh_new(void)
{
    return xcalloc(1, sizeof(Mesh));
}

void mesh_free(Mesh *m)
{
    if (!m) return;
    free(m->vertices); free(m->triangles); free(m->normals); free(m->uvs); free(m->rhinoFaces);
    free_samples(m);
    free_embedded(m);
    free(m->batchIds);
    free(m);
}

void mesh_touch(Mesh *m)
{
    free(m->rhinoFaces);
    m->rhinoFaces = NULL;
}

Mesh *mesh_copy(const Mesh *m)
{
    Mesh *c = mesh_new();
    *c = *m;
    c->vertices = xdup(m->vertices, sizeof(float) * 3 * m->vertexCount);
    c->triangles = xdup(m->triangles, sizeof(int) * 3 * m->triangleCount);
    c->normals = xdup(m->normals, sizeof(float) * 3 * m->normalCount);
    c->uvs = xdup(m->uvs, sizeof(float) * 2 * m->uvCount);
    c->rhinoFaces = NULL;
    c->rawPoints = xdup(m->rawPoints, sizeof(float) * 3 * m->rawCount);
    c->rawNormals = xdup(m->rawNormals, sizeof(float) * 3 * m->rawCount);
    c->rawWeights = xdup(m->rawWeights, sizeof(float) * m->rawCount);
    c->rawIndices = xdup(m->rawIndices, sizeof(int) * m->rawCount);
    c->validPoints = xdup(m->validPoints, sizeof(float) * 3 * m->validCount);
    c->validNormals = xdup(m->validNormals, sizeof(float) * 3 * m->validCount);
    c->validWeights = xdup(m->validWeights, sizeof(float) * m->validCount);
    c->validIndices = xdup(m->validIndices, sizeof(int) * m->validCount);
    c->embeddedKinds = xdup(m->embeddedKinds, m->embeddedCount);
    c->embeddedBaseFaces = xdup(m->embeddedBaseFaces, sizeof(int) * m->embeddedCount);
    c->embeddedStructureFaces = xdup(m->embeddedStructureFaces, sizeof(int) * m->embeddedCount);
    c->batchIds = xdup(m->batchIds, sizeof(uint32_t) * m->batchIdCount);
    return c;
}

void mesh_set(Mesh *m, const float *vertices, int vertexCount, const int *triangles, int triangleCount)
{
    free(m->vertices); free(m->triangles); free(m->normals); free(m->uvs);
    m->vertexCount = vertexCount > 0 ? vertexCount : 0;
    m->triangleCount = triangleCount > 0 ? triangleCount : 0;
    m->vertices = xdup(vertices, sizeof(float) * 3 * m->vertexCount);
    m->triangles = xdup(triangles, sizeof(int) * 3 * m->triangleCount);
    m->normals = NULL; m->normalCount = 0;
    m->uvs = NULL; m->uvCount = 0;
    free_samples(m);
    free_embedded(m);
    mesh_touch(m);
}

/* Normals and UVs survive an append only when both meshes carry one per vertex. */
void mesh_append(Mesh *m, const Mesh *o)
{
    int vc = m->vertexCount + o->vertexCount, tc = m->triangleCount + o->triangleCount;
    bool normals = m->normalCount == m->vertexCount && o->normalCount == o->vertexCount && vc > 0;
    bool uvs = m->uvCount == m->vertexCount && o->uvCount == o->vertexCount && vc > 0;
    m->vertices = realloc(m->vertices, sizeof(float) * 3 * (vc ? vc : 1));
    memcpy(m->vertices + 3 * m->vertexCount, o->vertices, sizeof(float) * 3 * o->vertexCount);
    m->triangles = realloc(m->triangles, sizeof(int) * 3 * (tc ? tc : 1));
    for (int i = 0; i < 3 * o->triangleCount; i++)
        m->triangles[3 * m->triangleCount + i] = o->triangles[i] + m->vertexCount;
    if (normals) {
        m->normals = realloc(m->normals, sizeof(float) * 3 * vc);
        memcpy(m->normals + 3 * m->normalCount, o->normals, sizeof(float) * 3 * o->normalCount);
        m->normalCount = vc;
    } else {
        free(m->normals); m->normals = NULL; m->normalCount = 0;
    }
    if (uvs) {
        m->uvs = realloc(m->uvs, sizeof(float) * 2 * vc);
        memcpy(m->uvs + 2 * m->uvCount, o->uvs, sizeof(float) * 2 * o->uvCount);
        m->uvCount = vc;
    } else {
        free(m->uvs); m->uvs = NULL; m->uvCount = 0;
    }
    m->vertexCount = vc;
    m->triangleCount = tc;
    free_embedded(m);
    mesh_touch(m);
}

void mesh_bounds(const Mesh *m, BoundingBox *b)
{
    memset(b, 0, sizeof *b);
    for (int i = 0; i < m->vertexCount; i++) {
        const float *p = m->vertices + 3 * i;
        if (i == 0) { b->min = b->max = (Vector3f){ p[0], p[1], p[2] }; continue; }
        b->min.x = fminf(b->min.x, p[0]); b->min.y = fminf(b->min.y, p[1]); b->min.z = fminf(b->min.z, p[2]);
        b->max.x = fmaxf(b->max.x, p[0]); b->max.y = fmaxf(b->max.y, p[1]); b->max.z = fmaxf(b->max.z, p[2]);
    }
}

static void face_normal(const Mesh *m, int t, float *n)
{
    const int *f = m->triangles + 3 * t;
    const float *a = m->vertices + 3 * f[0], *b = m->vertices + 3 * f[1], *c = m->vertices + 3 * f[2];
    float e1[3] = { b[0] - a[0], b[1] - a[1], b[2] - a[2] }, e2[3] = { c[0] - a[0], c[1] - a[1], c[2] - a[2] };
    n[0] = e1[1] * e2[2] - e1[2] * e2[1];
    n[1] = e1[2] * e2[0] - e1[0] * e2[2];
    n[2] = e1[0] * e2[1] - e1[1] * e2[0];
}

static void normalize3(float *n)
{
    float len = sqrtf(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
    if (len > 0) { n[0] /= len; n[1] /= len; n[2] /= len; }
}

/* Area-weighted vertex normals. */
void mesh_compute_normals(Mesh *m)
{
    free(m->normals);
    m->normals = xcalloc((size_t)3 * m->vertexCount, sizeof(float));
    m->normalCount = m->vertexCount;
    for (int t = 0; t < m->triangleCount; t++) {
        float n[3];
        face_normal(m, t, n);
        for (int k = 0; k < 3; k++) {
            float *vn = m->normals + 3 * m->triangles[3 * t + k];
            vn[0] += n[0]; vn[1] += n[1]; vn[2] += n[2];
        }
    }
    for (int i = 0; i < m->vertexCount; i++) normalize3(m->normals + 3 * i);
}

void mesh_transform(float *points, float *normals, int count, const double *x)
{
    for (int i = 0; points && i < count; i++) {
        float *p = points + 3 * i;
        double px = p[0], py = p[1], pz = p[2];
        double w = x[12] * px + x[13] * py + x[14] * pz + x[15];
        if (w == 0) w = 1;
        p[0] = (float)((x[0] * px + x[1] * py + x[2] * pz + x[3]) / w);
        p[1] = (float)((x[4] * px + x[5] * py + x[6] * pz + x[7]) / w);
        p[2] = (float)((x[8] * px + x[9] * py + x[10] * pz + x[11]) / w);
    }
    for (int i = 0; normals && i < count; i++) {
        float *n = normals + 3 * i;
        float nx = n[0], ny = n[1], nz = n[2];
        n[0] = (float)(x[0] * nx + x[1] * ny + x[2] * nz);
        n[1] = (float)(x[4] * nx + x[5] * ny + x[6] * nz);
        n[2] = (float)(x[8] * nx + x[9] * ny + x[10] * nz);
        normalize3(n);
    }
}

/* Keeps the triangles whose flag is set and drops the vertices no kept triangle uses. */
static Mesh *mesh_subset(const Mesh *m, const bool *keep)
{
    int *map = malloc(sizeof(int) * (m->vertexCount ? m->vertexCount : 1));
    for (int i = 0; i < m->vertexCount; i++) map[i] = -1;
    int vc = 0, tc = 0;
    for (int t = 0; t < m->triangleCount; t++) {
        if (!keep[t]) continue;
        tc++;
        for (int k = 0; k < 3; k++) { int v = m->triangles[3 * t + k]; if (map[v] < 0) map[v] = vc++; }
    }
    Mesh *r = mesh_new();
    r->vertexCount = vc; r->triangleCount = tc;
    r->vertices = xcalloc((size_t)3 * vc, sizeof(float));
    r->triangles = xcalloc((size_t)3 * tc, sizeof(int));
    if (m->normalCount == m->vertexCount && vc) { r->normals = xcalloc((size_t)3 * vc, sizeof(float)); r->normalCount = vc; }
    if (m->uvCount == m->vertexCount && vc) { r->uvs = xcalloc((size_t)2 * vc, sizeof(float)); r->uvCount = vc; }
    for (int v = 0; v < m->vertexCount; v++) {
        if (map[v] < 0) continue;
        memcpy(r->vertices + 3 * map[v], m->vertices + 3 * v, sizeof(float) * 3);
        if (r->normals) memcpy(r->normals + 3 * map[v], m->normals + 3 * v, sizeof(float) * 3);
        if (r->uvs) memcpy(r->uvs + 2 * map[v], m->uvs + 2 * v, sizeof(float) * 2);
    }
    for (int t = 0, j = 0; t < m->triangleCount; t++) {
        if (!keep[t]) continue;
        for (int k = 0; k < 3; k++) r->triangles[3 * j + k] = map[m->triangles[3 * t + k]];
        j++;
    }
    free(map);
    return r;
}

/* ── Sample raster ────────────────────────────────────────────────────────────────────────── */

int mesh_raster(Mesh *m, const float *param, int stride, int uCount, int vCount,
                float uStep, float vStep, float uStart, float vStart, bool keepHighest, float minNormalZ)
{
    free_samples(m);
    long cells = (long)uCount * vCount;
    if (!param || cells <= 0 || uStep <= 0 || vStep <= 0) return 0;
    int *slot = malloc(sizeof(int) * cells);
    for (long i = 0; i < cells; i++) slot[i] = -1;
    int n = 0, cap = 0;
    float *pts = NULL, *nrm = NULL, *wts = NULL;
    bool vertexNormals = m->normalCount == m->vertexCount;

    for (int t = 0; t < m->triangleCount; t++) {
        const int *f = m->triangles + 3 * t;
        const float *pa = param + (size_t)stride * f[0], *pb = param + (size_t)stride * f[1], *pc = param + (size_t)stride * f[2];
        float fn[3];
        face_normal(m, t, fn);
        float area3 = 0.5f * sqrtf(fn[0] * fn[0] + fn[1] * fn[1] + fn[2] * fn[2]);
        normalize3(fn);
        if (area3 <= 0 || fn[2] < minNormalZ) continue;
        float d = (pb[0] - pa[0]) * (pc[1] - pa[1]) - (pc[0] - pa[0]) * (pb[1] - pa[1]);
        if (fabsf(d) < 1e-20f) continue;
        float weight = area3 / (0.5f * fabsf(d)) * uStep * vStep;
        float minU = fminf(pa[0], fminf(pb[0], pc[0])), maxU = fmaxf(pa[0], fmaxf(pb[0], pc[0]));
        float minV = fminf(pa[1], fminf(pb[1], pc[1])), maxV = fmaxf(pa[1], fmaxf(pb[1], pc[1]));
        int u0 = (int)fmaxf(0, ceilf((minU - uStart) / uStep)), u1 = (int)fminf(uCount - 1, floorf((maxU - uStart) / uStep));
        int v0 = (int)fmaxf(0, ceilf((minV - vStart) / vStep)), v1 = (int)fminf(vCount - 1, floorf((maxV - vStart) / vStep));
        for (int v = v0; v <= v1; v++) {
            for (int u = u0; u <= u1; u++) {
                float pu = uStart + u * uStep, pv = vStart + v * vStep;
                float l1 = ((pu - pa[0]) * (pc[1] - pa[1]) - (pc[0] - pa[0]) * (pv - pa[1])) / d;
                float l2 = ((pb[0] - pa[0]) * (pv - pa[1]) - (pu - pa[0]) * (pb[1] - pa[1])) / d;
                float l0 = 1 - l1 - l2;
                if (l0 < -1e-6f || l1 < -1e-6f || l2 < -1e-6f) continue;
                float p[3], nn[3];
                for (int k = 0; k < 3; k++) {
                    p[k] = l0 * m->vertices[3 * f[0] + k] + l1 * m->vertices[3 * f[1] + k] + l2 * m->vertices[3 * f[2] + k];
                    nn[k] = vertexNormals
                        ? l0 * m->normals[3 * f[0] + k] + l1 * m->normals[3 * f[1] + k] + l2 * m->normals[3 * f[2] + k]
                        : fn[k];
                }
                normalize3(nn);
                long cell = (long)v * uCount + u;
                int s = slot[cell];
                if (s >= 0 && !(keepHighest && p[2] > pts[3 * s + 2])) continue;
                if (s < 0) {
                    if (n == cap) {
                        cap = cap ? cap * 2 : 256;
                        pts = realloc(pts, sizeof(float) * 3 * cap);
                        nrm = realloc(nrm, sizeof(float) * 3 * cap);
                        wts = realloc(wts, sizeof(float) * cap);
                    }
                    s = slot[cell] = n++;
                }
                memcpy(pts + 3 * s, p, sizeof p);
                memcpy(nrm + 3 * s, nn, sizeof nn);
                wts[s] = weight;
            }
        }
    }

    /* Samples are handed out in cell order. */
    m->rawCount = n;
    m->rawPoints = xcalloc((size_t)3 * n, sizeof(float));
    m->rawNormals = xcalloc((size_t)3 * n, sizeof(float));
    m->rawWeights = xcalloc(n, sizeof(float));
    m->rawIndices = xcalloc(n, sizeof(int));
    for (long cell = 0, j = 0; cell < cells; cell++) {
        int s = slot[cell];
        if (s < 0) continue;
        memcpy(m->rawPoints + 3 * j, pts + 3 * s, sizeof(float) * 3);
        memcpy(m->rawNormals + 3 * j, nrm + 3 * s, sizeof(float) * 3);
        m->rawWeights[j] = wts[s];
        m->rawIndices[j] = (int)cell;
        j++;
    }
    free(slot); free(pts); free(nrm); free(wts);
    m->validCount = n;
    m->validPoints = xdup(m->rawPoints, sizeof(float) * 3 * n);
    m->validNormals = xdup(m->rawNormals, sizeof(float) * 3 * n);
    m->validWeights = xdup(m->rawWeights, sizeof(float) * n);
    m->validIndices = xdup(m->rawIndices, sizeof(int) * n);
    return n;
}

bool ray_triangle(const float *o, const float *d, const float *a, const float *b, const float *c,
                  float tnear, float tfar, float *t, float *u, float *v)
{
    float e1[3] = { b[0] - a[0], b[1] - a[1], b[2] - a[2] }, e2[3] = { c[0] - a[0], c[1] - a[1], c[2] - a[2] };
    float p[3] = { d[1] * e2[2] - d[2] * e2[1], d[2] * e2[0] - d[0] * e2[2], d[0] * e2[1] - d[1] * e2[0] };
    float det = e1[0] * p[0] + e1[1] * p[1] + e1[2] * p[2];
    if (fabsf(det) < 1e-12f) return false;
    float inv = 1.0f / det;
    float s[3] = { o[0] - a[0], o[1] - a[1], o[2] - a[2] };
    float uu = (s[0] * p[0] + s[1] * p[1] + s[2] * p[2]) * inv;
    if (uu < 0 || uu > 1) return false;
    float q[3] = { s[1] * e1[2] - s[2] * e1[1], s[2] * e1[0] - s[0] * e1[2], s[0] * e1[1] - s[1] * e1[0] };
    float vv = (d[0] * q[0] + d[1] * q[1] + d[2] * q[2]) * inv;
    if (vv < 0 || uu + vv > 1) return false;
    float tt = (e2[0] * q[0] + e2[1] * q[1] + e2[2] * q[2]) * inv;
    if (tt <= tnear || tt >= tfar) return false;
    *t = tt; *u = uu; *v = vv;
    return true;
}

/* Highest surface of the mesh at (x, y) below zMax; false where nothing lies under the point. */
static bool mesh_height_at(const Mesh *m, float x, float y, float zMax, float *z)
{
    float o[3] = { x, y, zMax }, d[3] = { 0, 0, -1 }, best = INFINITY, t, u, v;
    for (int i = 0; i < m->triangleCount; i++) {
        const int *f = m->triangles + 3 * i;
        if (ray_triangle(o, d, m->vertices + 3 * f[0], m->vertices + 3 * f[1], m->vertices + 3 * f[2], 0, best, &t, &u, &v))
            best = t;
    }
    if (!isfinite(best)) return false;
    *z = zMax - best;
    return true;
}

/* ── Polygons ─────────────────────────────────────────────────────────────────────────────── */

static float ring_area(const float *xy, int stride, const int *idx, int n)
{
    float a = 0;
    for (int i = 0; i < n; i++) {
        const float *p = xy + (size_t)stride * idx[i], *q = xy + (size_t)stride * idx[(i + 1) % n];
        a += p[0] * q[1] - q[0] * p[1];
    }
    return 0.5f * a;
}

int triangulate_ring(const float *xy, int stride, int count, int *out)
{
    if (count < 3) return 0;
    int *idx = malloc(sizeof(int) * count), n = count, tris = 0;
    for (int i = 0; i < count; i++) idx[i] = i;
    float sign = ring_area(xy, stride, idx, n) >= 0 ? 1.0f : -1.0f;
    while (n > 3) {
        bool clipped = false;
        for (int i = 0; i < n && !clipped; i++) {
            int ia = idx[(i + n - 1) % n], ib = idx[i], ic = idx[(i + 1) % n];
            const float *a = xy + (size_t)stride * ia, *b = xy + (size_t)stride * ib, *c = xy + (size_t)stride * ic;
            float cross = ((b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0])) * sign;
            if (cross <= 0) continue;
            bool inside = false;
            for (int j = 0; j < n && !inside; j++) {
                int ip = idx[j];
                if (ip == ia || ip == ib || ip == ic) continue;
                const float *p = xy + (size_t)stride * ip;
                float d1 = ((b[0] - a[0]) * (p[1] - a[1]) - (b[1] - a[1]) * (p[0] - a[0])) * sign;
                float d2 = ((c[0] - b[0]) * (p[1] - b[1]) - (c[1] - b[1]) * (p[0] - b[0])) * sign;
                float d3 = ((a[0] - c[0]) * (p[1] - c[1]) - (a[1] - c[1]) * (p[0] - c[0])) * sign;
                inside = d1 >= 0 && d2 >= 0 && d3 >= 0;
            }
            if (inside) continue;
            out[3 * tris] = ia; out[3 * tris + 1] = ib; out[3 * tris + 2] = ic; tris++;
            memmove(idx + i, idx + i + 1, sizeof(int) * (n - i - 1));
            n--;
            clipped = true;
        }
        if (!clipped) { /* A ring that is not simple: the rest is closed as a fan. */
            for (int i = 1; i + 1 < n; i++) { out[3 * tris] = idx[0]; out[3 * tris + 1] = idx[i]; out[3 * tris + 2] = idx[i + 1]; tris++; }
            n = 0;
        }
    }
    if (n == 3) { out[3 * tris] = idx[0]; out[3 * tris + 1] = idx[1]; out[3 * tris + 2] = idx[2]; tris++; }
    free(idx);
    return tris;
}

/* Drops a closing point that repeats the first. */
static int open_ring(const float *xy, int stride, int count)
{
    if (count > 3 && xy[0] == xy[(size_t)stride * (count - 1)] && xy[1] == xy[(size_t)stride * (count - 1) + 1]) count--;
    return count;
}

/* A flat cap at z, counter-clockwise seen from above when up is set; holes are not cut. */
static Mesh *polygon_cap(const float *xy, int count, float z, bool up)
{
    count = open_ring(xy, 2, count);
    if (count < 3) return NULL;
    int *tris = malloc(sizeof(int) * 3 * count);
    int tc = triangulate_ring(xy, 2, count, tris);
    float *v = malloc(sizeof(float) * 3 * count);
    for (int i = 0; i < count; i++) { v[3 * i] = xy[2 * i]; v[3 * i + 1] = xy[2 * i + 1]; v[3 * i + 2] = z; }
    for (int t = 0; t < tc; t++) {
        int *f = tris + 3 * t;
        const float *a = xy + 2 * f[0], *b = xy + 2 * f[1], *c = xy + 2 * f[2];
        float cross = (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]);
        if ((cross > 0) != up) { int s = f[1]; f[1] = f[2]; f[2] = s; }
    }
    Mesh *m = mesh_new();
    mesh_set(m, v, count, tris, tc);
    free(v); free(tris);
    return m;
}

static Mesh *extrude(const float *xy, int count, float zBottom, float zTop)
{
    count = open_ring(xy, 2, count);
    Mesh *m = polygon_cap(xy, count, zBottom, false);
    if (!m) return NULL;
    Mesh *top = polygon_cap(xy, count, zTop, true);
    mesh_append(m, top);
    mesh_free(top);
    int *idx = malloc(sizeof(int) * count);
    for (int i = 0; i < count; i++) idx[i] = i;
    bool ccw = ring_area(xy, 2, idx, count) >= 0;
    free(idx);
    float *v = malloc(sizeof(float) * 12 * count);
    int *t = malloc(sizeof(int) * 6 * count);
    for (int i = 0; i < count; i++) {
        int a = ccw ? i : (i + 1) % count, b = ccw ? (i + 1) % count : i;
        float q[12] = { xy[2 * a], xy[2 * a + 1], zBottom, xy[2 * b], xy[2 * b + 1], zBottom,
                        xy[2 * b], xy[2 * b + 1], zTop, xy[2 * a], xy[2 * a + 1], zTop };
        memcpy(v + 12 * i, q, sizeof q);
        int f[6] = { 4 * i, 4 * i + 1, 4 * i + 2, 4 * i, 4 * i + 2, 4 * i + 3 };
        memcpy(t + 6 * i, f, sizeof f);
    }
    Mesh *walls = mesh_new();
    mesh_set(walls, v, 4 * count, t, 2 * count);
    mesh_append(m, walls);
    mesh_free(walls);
    free(v); free(t);
    return m;
}

static bool point_in_polygon(float x, float y, const float *poly, int stride, int n)
{
    bool in = false;
    for (int i = 0, j = n - 1; i < n; j = i++) {
        const float *a = poly + (size_t)stride * i, *b = poly + (size_t)stride * j;
        if ((a[1] > y) != (b[1] > y) && x < (b[0] - a[0]) * (y - a[1]) / (b[1] - a[1]) + a[0]) in = !in;
    }
    return in;
}

/* Keeps the triangles whose centroid lies inside (interior 0) or outside (1) the polygon. */
static Mesh *cut(const Mesh *m, const float *poly, int stride, int n, int interior)
{
    if (!m || !poly || n < 3) return NULL;
    bool *keep = xcalloc(m->triangleCount, sizeof(bool));
    for (int t = 0; t < m->triangleCount; t++) {
        float cx = 0, cy = 0;
        for (int k = 0; k < 3; k++) { cx += m->vertices[3 * m->triangles[3 * t + k]] / 3; cy += m->vertices[3 * m->triangles[3 * t + k] + 1] / 3; }
        keep[t] = point_in_polygon(cx, cy, poly, stride, n) == (interior == 0);
    }
    Mesh *r = mesh_subset(m, keep);
    free(keep);
    return r;
}

static Mesh *box_mesh(float x0, float y0, float z0, float x1, float y1, float z1)
{
    float sq[8] = { x0, y0, x1, y0, x1, y1, x0, y1 };
    return extrude(sq, 4, z0, z1);
}

static Mesh *icosahedron(float cx, float cy, float cz, float r)
{
    const float p = 0.5257311f, q = 0.8506508f;
    float v[36] = { -p, q, 0, p, q, 0, -p, -q, 0, p, -q, 0, 0, -p, q, 0, p, q,
                    0, -p, -q, 0, p, -q, q, 0, -p, q, 0, p, -q, 0, -p, -q, 0, p };
    int f[60] = { 0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
                  3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1 };
    for (int i = 0; i < 12; i++) { v[3 * i] = cx + r * v[3 * i]; v[3 * i + 1] = cy + r * v[3 * i + 1]; v[3 * i + 2] = cz + r * v[3 * i + 2]; }
    Mesh *m = mesh_new();
    mesh_set(m, v, 12, f, 20);
    return m;
}

static Mesh *disk(float cx, float cy, float radius, float targetEdge, float z)
{
    if (radius <= 0) return NULL;
    int segments = targetEdge > 0 ? (int)ceilf(6.2831853f * radius / targetEdge) : 32;
    if (segments < 8) segments = 8;
    if (segments > 1024) segments = 1024;
    float *v = malloc(sizeof(float) * 3 * (segments + 1));
    int *t = malloc(sizeof(int) * 3 * segments);
    v[0] = cx; v[1] = cy; v[2] = z;
    for (int i = 0; i < segments; i++) {
        float a = 6.2831853f * i / segments;
        v[3 * (i + 1)] = cx + radius * cosf(a); v[3 * (i + 1) + 1] = cy + radius * sinf(a); v[3 * (i + 1) + 2] = z;
        t[3 * i] = 0; t[3 * i + 1] = i + 1; t[3 * i + 2] = (i + 1) % segments + 1;
    }
    Mesh *m = mesh_new();
    mesh_set(m, v, segments + 1, t, segments);
    free(v); free(t);
    return m;
}

/* A width x height grid, row 0 along the north edge; corners are NW, NE, SW, SE xy pairs. */
static Mesh *terrain_grid(const float *elevations, int width, int height, const double *corners, double zScale)
{
    if (!elevations || !corners || width < 2 || height < 2) return NULL;
    float *v = malloc(sizeof(float) * 3 * width * height);
    int *t = malloc(sizeof(int) * 6 * (width - 1) * (height - 1));
    for (int r = 0; r < height; r++) {
        double s = (double)r / (height - 1);
        for (int c = 0; c < width; c++) {
            double q = (double)c / (width - 1);
            double tx = corners[0] + q * (corners[2] - corners[0]), ty = corners[1] + q * (corners[3] - corners[1]);
            double bx = corners[4] + q * (corners[6] - corners[4]), by = corners[5] + q * (corners[7] - corners[5]);
            float *p = v + 3 * (r * width + c);
            p[0] = (float)(tx + s * (bx - tx)); p[1] = (float)(ty + s * (by - ty));
            p[2] = (float)(elevations[r * width + c] * zScale);
        }
    }
    int tc = 0;
    for (int r = 0; r + 1 < height; r++) {
        for (int c = 0; c + 1 < width; c++) {
            int a = r * width + c, b = a + 1, d = a + width, e = d + 1;
            int f[6] = { a, d, e, a, e, b };
            memcpy(t + 3 * tc, f, sizeof f);
            tc += 2;
        }
    }
    Mesh *m = mesh_new();
    mesh_set(m, v, width * height, t, tc);
    free(v); free(t);
    return m;
}

/* ── Exports: creation and buffers ────────────────────────────────────────────────────────── */

EXPORT Mesh *CreateNativeMesh(void) { return mesh_new(); }
EXPORT void DestroyNativeMesh(Mesh *m) { mesh_free(m); }
EXPORT Mesh *DuplicateMesh(Mesh *m) { return m ? mesh_copy(m) : NULL; }
EXPORT void AppendMesh(Mesh *m, Mesh *other) { if (m && other) mesh_append(m, other); }

EXPORT Mesh *CreateMeshFromRhinoFormat(const float *vertices, int vertexCount, const int *faces, int faceCount, BoundingBox bbox)
{
    (void)bbox;
    if (!vertices || vertexCount <= 0 || !faces || faceCount <= 0) return NULL;
    Mesh *m = mesh_new();
    mesh_set(m, vertices, vertexCount, faces, faceCount);
    return m;
}

EXPORT void GetWorldBoundingBox(Mesh *m, BoundingBox *bbox) { mesh_bounds(m, bbox); }

EXPORT void GetUVBoundingBox(Mesh *m, BoundingBox *b)
{
    memset(b, 0, sizeof *b);
    for (int i = 0; i < m->uvCount; i++) {
        const float *p = m->uvs + 2 * i;
        if (i == 0) { b->min.x = b->max.x = p[0]; b->min.y = b->max.y = p[1]; continue; }
        b->min.x = fminf(b->min.x, p[0]); b->min.y = fminf(b->min.y, p[1]);
        b->max.x = fmaxf(b->max.x, p[0]); b->max.y = fmaxf(b->max.y, p[1]);
    }
}

EXPORT float *GetVertexPointer(Mesh *m) { return m->vertices; }
EXPORT int GetVertexCount(Mesh *m) { return m->vertexCount; }
EXPORT int *GetTriangleIndexPointer(Mesh *m) { return m->triangles; }
EXPORT int GetTriangleCount(Mesh *m) { return m->triangleCount; }

/* Rhino's face layout, four indices a face (d == c for a triangle); the count is the face count. */
EXPORT int *GetRhinoIndexPointer(Mesh *m)
{
    if (!m->rhinoFaces && m->triangleCount > 0) {
        m->rhinoFaces = malloc(sizeof(int) * 4 * m->triangleCount);
        for (int t = 0; t < m->triangleCount; t++) {
            memcpy(m->rhinoFaces + 4 * t, m->triangles + 3 * t, sizeof(int) * 3);
            m->rhinoFaces[4 * t + 3] = m->triangles[3 * t + 2];
        }
    }
    return m->rhinoFaces;
}
EXPORT int GetRhinoIndexCount(Mesh *m) { return m->triangleCount; }

EXPORT int GetEmbeddedFaceKindCount(Mesh *m) { return m->embeddedCount; }
EXPORT uint8_t *GetEmbeddedFaceKinds(Mesh *m) { return m->embeddedKinds; }
EXPORT int *GetEmbeddedSourceBaseFaces(Mesh *m) { return m->embeddedBaseFaces; }
EXPORT int *GetEmbeddedSourceStructureFaces(Mesh *m) { return m->embeddedStructureFaces; }

/* Normals are built on first request when the mesh has none. */
EXPORT float *GetNormalPointer(Mesh *m)
{
    if (m->normalCount != m->vertexCount) mesh_compute_normals(m);
    return m->normals;
}
EXPORT int GetStoredNormalCount(Mesh *m) { return m->normalCount; }
EXPORT float *GetUVPointer(Mesh *m) { return m->uvs; }
EXPORT int GetUVCount(Mesh *m) { return m->uvCount; }

EXPORT void SetUVs(Mesh *m, const float *uvs, int uvCount)
{
    free(m->uvs);
    m->uvCount = uvs && uvCount > 0 ? uvCount : 0;
    m->uvs = xdup(uvs, sizeof(float) * 2 * m->uvCount);
}

EXPORT void SetMeshNormals(Mesh *m, const float *normals, int vertexCount)
{
    free(m->normals);
    m->normalCount = normals && vertexCount > 0 ? vertexCount : 0;
    m->normals = xdup(normals, sizeof(float) * 3 * m->normalCount);
}

EXPORT void UpdateVertices(Mesh *m, const float *vertices)
{
    if (vertices && m->vertexCount > 0) memcpy(m->vertices, vertices, sizeof(float) * 3 * m->vertexCount);
}

EXPORT void GetInterpolatedUV(Mesh *m, uint32_t face, float u, float v, float *uvU, float *uvV)
{
    *uvU = *uvV = 0;
    if ((int)face >= m->triangleCount || m->uvCount != m->vertexCount || !m->uvs) return;
    const int *f = m->triangles + 3 * face;
    float w = 1 - u - v;
    *uvU = w * m->uvs[2 * f[0]] + u * m->uvs[2 * f[1]] + v * m->uvs[2 * f[2]];
    *uvV = w * m->uvs[2 * f[0] + 1] + u * m->uvs[2 * f[1] + 1] + v * m->uvs[2 * f[2] + 1];
}

/* ── Exports: UVs ─────────────────────────────────────────────────────────────────────────── */

/*
 * The plainest atlas: faces gather into charts, each grown from a seed face over shared vertices
 * while a face turns less than angleThresholdDeg from the seed, and projected onto the plane of
 * the two axes its summed normal leans least along, in model units. Charts lie side by side along
 * u, padding apart, so no two overlap; a vertex several charts share is copied into each.
 */
EXPORT void GenerateUVsInPlace(Mesh *m, float padding, bool rotate, float angleThresholdDeg, float gridAlignment)
{
    (void)rotate; (void)gridAlignment;
    int vc = m->vertexCount, tc = m->triangleCount, nv = 0, tail = 0;
    bool normals = m->normalCount == vc;
    float cosMax = cosf(angleThresholdDeg * 0.01745329f), offset = 0;
    int *first = xcalloc((size_t)vc + 1, sizeof(int)), *faces = xcalloc((size_t)3 * tc, sizeof(int));
    for (int i = 0; i < 3 * tc; i++) first[m->triangles[i] + 1]++;
    for (int v = 0; v < vc; v++) first[v + 1] += first[v];
    int *fill = xdup(first, sizeof(int) * vc);
    for (int i = 0; i < 3 * tc; i++) faces[fill[m->triangles[i]]++] = i / 3;
    int *chart = malloc(sizeof(int) * (tc ? tc : 1)), *order = xcalloc(tc, sizeof(int));
    int *stamp = malloc(sizeof(int) * (vc ? vc : 1)), *map = xcalloc(vc, sizeof(int));
    float *fn = xcalloc((size_t)3 * tc, sizeof(float));
    for (int t = 0; t < tc; t++) { chart[t] = -1; face_normal(m, t, fn + 3 * t); }
    for (int v = 0; v < vc; v++) stamp[v] = -1;
    float *verts = xcalloc((size_t)9 * tc, sizeof(float)), *uvs = xcalloc((size_t)6 * tc, sizeof(float));
    float *nrms = normals ? xcalloc((size_t)9 * tc, sizeof(float)) : NULL;
    for (int seed = 0, id = 0; seed < tc; seed++) {
        if (chart[seed] >= 0) continue;
        int begin = tail;
        const float *s = fn + 3 * seed;
        float sl = sqrtf(s[0] * s[0] + s[1] * s[1] + s[2] * s[2]), sum[3] = { 0, 0, 0 };
        chart[seed] = id; order[tail++] = seed;
        for (int q = begin; q < tail; q++)
            for (int k = 0; k < 3; k++) {
                int v = m->triangles[3 * order[q] + k];
                for (int j = first[v]; j < first[v + 1]; j++) {
                    int g = faces[j];
                    const float *n = fn + 3 * g;
                    if (chart[g] >= 0 || n[0] * s[0] + n[1] * s[1] + n[2] * s[2]
                        <= cosMax * sl * sqrtf(n[0] * n[0] + n[1] * n[1] + n[2] * n[2])) continue;
                    chart[g] = id; order[tail++] = g;
                }
            }
        for (int q = begin; q < tail; q++)
            for (int k = 0; k < 3; k++) sum[k] += fn[3 * order[q] + k];
        float ax = fabsf(sum[0]), ay = fabsf(sum[1]), az = fabsf(sum[2]);
        int drop = ax >= ay && ax >= az ? 0 : (ay >= az ? 1 : 2);
        int a = drop == 0 ? 1 : 0, c = drop == 2 ? 1 : 2, chartStart = nv;
        float mnA = INFINITY, mxA = -INFINITY, mnC = INFINITY;
        for (int q = begin; q < tail; q++)
            for (int k = 0; k < 3; k++) {
                int v = m->triangles[3 * order[q] + k];
                if (stamp[v] != id) {
                    stamp[v] = id; map[v] = nv;
                    memcpy(verts + 3 * nv, m->vertices + 3 * v, sizeof(float) * 3);
                    if (nrms) memcpy(nrms + 3 * nv, m->normals + 3 * v, sizeof(float) * 3);
                    const float *p = m->vertices + 3 * v;
                    mnA = fminf(mnA, p[a]); mxA = fmaxf(mxA, p[a]); mnC = fminf(mnC, p[c]);
                    uvs[2 * nv] = p[a]; uvs[2 * nv++ + 1] = p[c];
                }
                m->triangles[3 * order[q] + k] = map[v];
            }
        for (int i = chartStart; i < nv; i++) {
            uvs[2 * i] += offset + padding - mnA;
            uvs[2 * i + 1] += padding - mnC;
        }
        offset += mxA - mnA + padding;
        id++;
    }
    free(first); free(faces); free(fill); free(chart); free(order); free(stamp); free(map); free(fn);
    free(m->vertices); free(m->normals); free(m->uvs);
    m->vertices = realloc(verts, sizeof(float) * 3 * (nv ? nv : 1));
    m->normals = nrms ? realloc(nrms, sizeof(float) * 3 * (nv ? nv : 1)) : NULL;
    m->uvs = realloc(uvs, sizeof(float) * 2 * (nv ? nv : 1));
    m->vertexCount = m->uvCount = nv;
    m->normalCount = normals ? nv : 0;
    mesh_touch(m);
}

EXPORT void GenerateUVs(const float *vertices, int vertexCount, const int *faces, int faceCount, Mesh *target,
                        float padding, bool rotate, float angleThresholdDeg, float gridAlignment)
{
    if (!target) return;
    mesh_set(target, vertices, vertexCount, faces, faceCount);
    GenerateUVsInPlace(target, padding, rotate, angleThresholdDeg, gridAlignment);
}

static int chart_root(int *root, int v)
{
    while (root[v] != v) v = root[v] = root[root[v]];
    return v;
}

/* The charts (faces joined by shared vertices) keep their shape and scale, in model units, as the
 * callers read them (normalize leaves them so): they are laid again side by side along u in the
 * order of their vertices, padding apart, each chart's corner on the gridAlignment grid when that
 * is positive. */
EXPORT void PackAndExportAligned(Mesh *m, float padding, bool normalize, bool rotate, float gridAlignment)
{
    (void)normalize; (void)rotate;
    int vc = m->uvCount;
    if (vc == 0 || vc != m->vertexCount) return;
    int *root = malloc(sizeof(int) * vc);
    float *box = malloc(sizeof(float) * 4 * vc), offset = padding;
    float v0 = gridAlignment > 0 ? ceilf(padding / gridAlignment) * gridAlignment : padding;
    for (int v = 0; v < vc; v++) { root[v] = v; box[4 * v] = box[4 * v + 1] = INFINITY; box[4 * v + 2] = -INFINITY; box[4 * v + 3] = 0; }
    for (int i = 0; i < 3 * m->triangleCount; i++)
        root[chart_root(root, m->triangles[i])] = chart_root(root, m->triangles[i - i % 3]);
    for (int v = 0; v < vc; v++) {
        float *b = box + 4 * chart_root(root, v);
        b[0] = fminf(b[0], m->uvs[2 * v]); b[1] = fminf(b[1], m->uvs[2 * v + 1]); b[2] = fmaxf(b[2], m->uvs[2 * v]);
    }
    for (int v = 0; v < vc; v++) {
        float *b = box + 4 * chart_root(root, v);
        if (!b[3]) { /* the chart's first vertex places it; b[2] and b[1] then hold its shift */
            float u = gridAlignment > 0 ? ceilf(offset / gridAlignment) * gridAlignment : offset;
            offset = u + b[2] - b[0] + padding;
            b[2] = u - b[0]; b[1] = v0 - b[1]; b[3] = 1;
        }
        m->uvs[2 * v] += b[2]; m->uvs[2 * v + 1] += b[1];
    }
    free(root); free(box);
}

EXPORT void PackAndExport(Mesh *m, float padding, bool normalize, bool rotate)
{
    PackAndExportAligned(m, padding, normalize, rotate, 0);
}

/* ── Exports: sample points ───────────────────────────────────────────────────────────────── */

EXPORT int RasterizeUVGrid(Mesh *m, int uCount, int vCount, float uStep, float vStep, float uStart, float vStart)
{
    if (m->uvCount != m->vertexCount) { free_samples(m); return 0; }
    return mesh_raster(m, m->uvs, 2, uCount, vCount, uStep, vStep, uStart, vStart, false, -2.0f);
}

/* Top-down: one anchor per spacing cell, the highest surface facing up at least normalZThreshold. */
EXPORT int RasterizeProjectedVegetationGrid(Mesh *m, float spacing, int seed, float jitter, float normalZThreshold,
                                            int *minI, int *minJ, int *countJ)
{
    (void)seed; (void)jitter;
    *minI = *minJ = *countJ = 0;
    if (spacing <= 0 || m->vertexCount == 0) { free_samples(m); return 0; }
    BoundingBox b;
    mesh_bounds(m, &b);
    int i0 = (int)floorf(b.min.y / spacing), j0 = (int)floorf(b.min.x / spacing);
    int rows = (int)floorf(b.max.y / spacing) - i0 + 1, cols = (int)floorf(b.max.x / spacing) - j0 + 1;
    *minI = i0; *minJ = j0; *countJ = cols;
    return mesh_raster(m, m->vertices, 3, cols, rows, spacing, spacing, (j0 + 0.5f) * spacing, (i0 + 0.5f) * spacing,
                       true, normalZThreshold);
}

EXPORT int GetValidPointCount(Mesh *m) { return m->validCount; }
EXPORT float *GetValidPoints(Mesh *m) { return m->validPoints; }
EXPORT float *GetValidNormals(Mesh *m) { return m->validNormals; }
EXPORT int *GetValidIndices(Mesh *m) { return m->validIndices; }
EXPORT float *GetValidAreaWeights(Mesh *m) { return m->validWeights; }
EXPORT int GetUnfilteredValidPointCount(Mesh *m) { return m->rawCount; }
EXPORT float *GetUnfilteredValidPoints(Mesh *m) { return m->rawPoints; }
EXPORT float *GetUnfilteredValidNormals(Mesh *m) { return m->rawNormals; }
EXPORT int *GetUnfilteredValidIndices(Mesh *m) { return m->rawIndices; }

/* Keeps the unfiltered samples whose normal lies within [min, max] degrees of up and whose mask byte is set. */
EXPORT int ApplyValidSampleFilters(Mesh *m, float minAngleDeg, float maxAngleDeg, const uint8_t *mask, int maskLength)
{
    int n = 0;
    for (int i = 0; i < m->rawCount; i++) {
        float nz = fmaxf(-1.0f, fminf(1.0f, m->rawNormals[3 * i + 2]));
        float angle = acosf(nz) * 57.29578f;
        if (angle < minAngleDeg || angle > maxAngleDeg) continue;
        if (mask && maskLength > 0 && (i >= maskLength || !mask[i])) continue;
        memcpy(m->validPoints + 3 * n, m->rawPoints + 3 * i, sizeof(float) * 3);
        memcpy(m->validNormals + 3 * n, m->rawNormals + 3 * i, sizeof(float) * 3);
        m->validWeights[n] = m->rawWeights[i];
        m->validIndices[n] = m->rawIndices[i];
        n++;
    }
    m->validCount = n;
    return n;
}

EXPORT int ResetValidSampleFilters(Mesh *m)
{
    return ApplyValidSampleFilters(m, -1.0f, 181.0f, NULL, 0);
}

EXPORT void ApplyTransformToValidPoints(Mesh *m, const double *matrix)
{
    if (matrix) mesh_transform(m->validPoints, m->validNormals, m->validCount, matrix);
}

EXPORT void ApplyTransformToMesh(Mesh *m, const double *matrix)
{
    if (!matrix) return;
    mesh_transform(m->vertices, m->normalCount == m->vertexCount ? m->normals : NULL, m->vertexCount, matrix);
}

/* ── Exports: remeshing, cutting, repair (the mesh is left as it is unless noted) ─────────── */

EXPORT int Remesh(Mesh *m, float targetEdgeLength, int iterations, float smoothWeight, int frozenBoundary, float creaseAngleDeg)
{
    (void)m; (void)targetEdgeLength; (void)iterations; (void)smoothWeight; (void)frozenBoundary; (void)creaseAngleDeg;
    return 1;
}

EXPORT int RefineMesh(Mesh *m, float targetEdgeLength, int refineBoundary)
{
    (void)m; (void)targetEdgeLength; (void)refineBoundary;
    return 1;
}

EXPORT Mesh *CutMesh(Mesh *m, const float *polylineXY, int pointCount, int interior)
{
    return cut(m, polylineXY, 2, polylineXY ? open_ring(polylineXY, 2, pointCount) : 0, interior);
}

EXPORT Mesh *CutMeshSloped(Mesh *m, const float *polylineXYZ, int pointCount, float slopeAngleDeg, int interior)
{
    (void)slopeAngleDeg;
    return cut(m, polylineXYZ, 3, polylineXYZ ? open_ring(polylineXYZ, 3, pointCount) : 0, interior);
}

EXPORT void WeldVertices(Mesh *m, float tolerance) { (void)m; (void)tolerance; }
EXPORT void EnsureOutwardNormals(Mesh *m) { (void)m; }
EXPORT int OrientFacesFromNormals(Mesh *m) { (void)m; return 0; }
EXPORT void DissolvePlanarFaces(Mesh *m, float angleThresholdDeg) { (void)m; (void)angleThresholdDeg; }
EXPORT void RemoveDuplicateFaces(Mesh *m) { (void)m; }
EXPORT void UnifyNormals(Mesh *m) { (void)m; }
EXPORT void ComputeNormals(Mesh *m) { mesh_compute_normals(m); }
EXPORT void ComputeCreaseNormals(Mesh *m, float creaseAngleDeg) { (void)creaseAngleDeg; mesh_compute_normals(m); }

EXPORT double GetSignedVolume(Mesh *m)
{
    double volume = 0;
    for (int t = 0; t < m->triangleCount; t++) {
        const float *a = m->vertices + 3 * m->triangles[3 * t], *b = m->vertices + 3 * m->triangles[3 * t + 1],
                    *c = m->vertices + 3 * m->triangles[3 * t + 2];
        volume += (double)a[0] * (b[1] * c[2] - b[2] * c[1]) - (double)a[1] * (b[0] * c[2] - b[2] * c[0])
                + (double)a[2] * (b[0] * c[1] - b[1] * c[0]);
    }
    return volume / 6.0;
}

EXPORT void GetMeshDiagnostics(Mesh *m, int *degenerate, int *nonManifoldEdges, int *nonManifoldVertices,
                               int *isolatedVertices, int *inconsistentWindings, int *invertedNormals)
{
    (void)m;
    *degenerate = *nonManifoldEdges = *nonManifoldVertices = *isolatedVertices = *inconsistentWindings = *invertedNormals = 0;
}

EXPORT void GetTriangleQualityStats(Mesh *m, float *minAngleDeg, float *maxAspect, float *avgAspect, int *skinny, float skinnyAngle)
{
    *minAngleDeg = 0; *maxAspect = 0; *avgAspect = 0; *skinny = 0;
    float minAngle = 180;
    double sumAspect = 0;
    for (int t = 0; t < m->triangleCount; t++) {
        float l[3];
        for (int k = 0; k < 3; k++) {
            const float *p = m->vertices + 3 * m->triangles[3 * t + k], *q = m->vertices + 3 * m->triangles[3 * t + (k + 1) % 3];
            l[k] = sqrtf((q[0] - p[0]) * (q[0] - p[0]) + (q[1] - p[1]) * (q[1] - p[1]) + (q[2] - p[2]) * (q[2] - p[2]));
        }
        float triMin = 180;
        for (int k = 0; k < 3; k++) {
            float a = l[k], b = l[(k + 1) % 3], c = l[(k + 2) % 3];
            float cosAngle = a > 0 && b > 0 ? (a * a + b * b - c * c) / (2 * a * b) : 1;
            triMin = fminf(triMin, acosf(fmaxf(-1, fminf(1, cosAngle))) * 57.29578f);
        }
        float longest = fmaxf(l[0], fmaxf(l[1], l[2])), shortest = fminf(l[0], fminf(l[1], l[2]));
        float aspect = shortest > 0 ? longest / shortest : 0;
        minAngle = fminf(minAngle, triMin);
        *maxAspect = fmaxf(*maxAspect, aspect);
        sumAspect += aspect;
        if (triMin < skinnyAngle) (*skinny)++;
    }
    if (m->triangleCount > 0) { *minAngleDeg = minAngle; *avgAspect = (float)(sumAspect / m->triangleCount); }
}

/* Removes zero-area triangles; returns how many went. */
EXPORT int RemoveDegenerateFaces(Mesh *m)
{
    int kept = 0;
    for (int t = 0; t < m->triangleCount; t++) {
        float n[3];
        face_normal(m, t, n);
        if (n[0] == 0 && n[1] == 0 && n[2] == 0) continue;
        memmove(m->triangles + 3 * kept, m->triangles + 3 * t, sizeof(int) * 3);
        kept++;
    }
    int removed = m->triangleCount - kept;
    if (removed) { m->triangleCount = kept; free_embedded(m); mesh_touch(m); }
    return removed;
}

EXPORT int RemoveGarbageTriangles(Mesh *m, float maxAspect, float spanMultiplier, float absoluteMaxEdge)
{
    (void)m; (void)maxAspect; (void)spanMultiplier; (void)absoluteMaxEdge;
    return 0;
}

EXPORT int ExtractExteriorShell(Mesh *m, float rayGridSpacing) { (void)m; (void)rayGridSpacing; return 0; }
EXPORT int RemoveOverlappingFaces(Mesh *m, float tolerance) { (void)m; (void)tolerance; return 0; }

EXPORT int OrientFacesByVisibility(Mesh *m, float rayOffset, float twinDistance, int removeEnclosedTwins, int *removedFaces)
{
    (void)m; (void)rayOffset; (void)twinDistance; (void)removeEnclosedTwins;
    *removedFaces = 0;
    return 0;
}

EXPORT int FilterConnectedComponents(Mesh *m, int minFaceCount) { (void)m; (void)minFaceCount; return 0; }

/* ── Exports: primitives (holes are not cut; roofs are flat) ──────────────────────────────── */

EXPORT Mesh *TriangulatePolygon(const float *polyXY, int pointCount, float z)
{
    return polyXY ? polygon_cap(polyXY, pointCount, z, true) : NULL;
}

EXPORT Mesh *TriangulatePolygonWithHoles(const float *outerXY, int outerCount, const float *holesXY, const int *holeCounts, int holeCount, float z)
{
    (void)holesXY; (void)holeCounts; (void)holeCount;
    return TriangulatePolygon(outerXY, outerCount, z);
}

EXPORT Mesh *ExtrudePolygon(const float *polyXY, int pointCount, float zBottom, float zTop)
{
    return polyXY ? extrude(polyXY, pointCount, zBottom, zTop) : NULL;
}

EXPORT Mesh *ExtrudePolygonWithHoles(const float *outerXY, int outerCount, const float *holesXY, const int *holeCounts, int holeCount,
                                     float zBottom, float zTop)
{
    (void)holesXY; (void)holeCounts; (void)holeCount;
    return ExtrudePolygon(outerXY, outerCount, zBottom, zTop);
}

EXPORT Mesh *CreateBuildingWithRoof(const float *polyXY, int pointCount, float zBottom, float zTop, int roofShape, float roofHeight, float roofDirection)
{
    (void)roofShape; (void)roofHeight; (void)roofDirection;
    return ExtrudePolygon(polyXY, pointCount, zBottom, zTop);
}

EXPORT Mesh *CreateBuildingWithRoofAndHoles(const float *outerXY, int outerCount, const float *holesXY, const int *holeCounts, int holeCount,
                                            float zBottom, float zTop, int roofShape, float roofHeight, float roofDirection)
{
    (void)holesXY; (void)holeCounts; (void)holeCount;
    return CreateBuildingWithRoof(outerXY, outerCount, zBottom, zTop, roofShape, roofHeight, roofDirection);
}

/* The hull of the points is stood in for by their bounding box. */
EXPORT Mesh *CreateConvexHull(const float *pointsXYZ, int pointCount)
{
    if (!pointsXYZ || pointCount < 4) return NULL;
    Mesh tmp = { .vertexCount = pointCount, .vertices = (float *)pointsXYZ };
    BoundingBox b;
    mesh_bounds(&tmp, &b);
    return box_mesh(b.min.x, b.min.y, b.min.z, b.max.x, b.max.y, b.max.z);
}

EXPORT Mesh *CreateIcoSphere(float cx, float cy, float cz, float radius, int subdivisions)
{
    (void)subdivisions;
    return radius > 0 ? icosahedron(cx, cy, cz, radius) : NULL;
}

EXPORT Mesh *CreateUniformDiskMesh(float cx, float cy, float radius, float targetEdge, float z)
{
    return disk(cx, cy, radius, targetEdge, z);
}

EXPORT Mesh *CreateDrapedTerrainDisk(Mesh *terrain, float cx, float cy, float radius, float targetEdge, float offsetZ)
{
    Mesh *m = disk(cx, cy, radius, targetEdge, 0);
    if (!m || !terrain) return m;
    BoundingBox b;
    mesh_bounds(terrain, &b);
    for (int i = 0; i < m->vertexCount; i++) {
        float *p = m->vertices + 3 * i, z = b.min.z;
        mesh_height_at(terrain, p[0], p[1], b.max.z + 1, &z);
        p[2] = z + offsetZ;
    }
    return m;
}

/* A box trunk and an icosahedron crown. */
EXPORT Mesh *CreateTree(float height, float crownWidth, float bulge, float x, float y, float z,
                        int complexity, int seed, float lift, int crownStyle, int season, int *trunkFaceCount)
{
    (void)bulge; (void)complexity; (void)seed; (void)crownStyle; (void)season;
    *trunkFaceCount = 0;
    if (height <= 0) return NULL;
    float radius = crownWidth > 0 ? crownWidth / 2 : height / 4;
    float trunkTop = z + fmaxf(height * fmaxf(lift, 0.1f), height - 2 * radius);
    float half = fmaxf(radius * 0.1f, 0.05f);
    Mesh *m = box_mesh(x - half, y - half, z, x + half, y + half, trunkTop);
    *trunkFaceCount = m->triangleCount;
    Mesh *crown = icosahedron(x, y, z + height - radius, radius);
    mesh_append(m, crown);
    mesh_free(crown);
    return m;
}

/* Triangulates the outer ring in its best-fit plane; returns the number of indices written. */
EXPORT int TriangulateSurface3D(const float *outerXYZ, int outerCount, const float *holesXYZ, const int *holeCounts, int holeCount,
                                int *outIndices, int outCapacity)
{
    (void)holesXYZ; (void)holeCounts; (void)holeCount;
    if (!outerXYZ || !outIndices) return 0;
    int n = open_ring(outerXYZ, 3, outerCount);
    if (n < 3 || 3 * (n - 2) > outCapacity) return 0;
    float nn[3] = { 0, 0, 0 };
    for (int i = 0; i < n; i++) {
        const float *p = outerXYZ + 3 * i, *q = outerXYZ + 3 * ((i + 1) % n);
        nn[0] += (p[1] - q[1]) * (p[2] + q[2]);
        nn[1] += (p[2] - q[2]) * (p[0] + q[0]);
        nn[2] += (p[0] - q[0]) * (p[1] + q[1]);
    }
    int drop = fabsf(nn[0]) >= fabsf(nn[1]) && fabsf(nn[0]) >= fabsf(nn[2]) ? 0 : (fabsf(nn[1]) >= fabsf(nn[2]) ? 1 : 2);
    float *xy = malloc(sizeof(float) * 2 * n);
    for (int i = 0; i < n; i++) {
        xy[2 * i] = outerXYZ[3 * i + (drop == 0 ? 1 : 0)];
        xy[2 * i + 1] = outerXYZ[3 * i + (drop == 2 ? 1 : 2)];
    }
    int tc = triangulate_ring(xy, 2, n, outIndices);
    free(xy);
    return 3 * tc;
}

/* ── Exports: terrain ─────────────────────────────────────────────────────────────────────── */

EXPORT Mesh *CreateTerrainGrid(const float *elevations, int width, int height, const float *cornersXY)
{
    if (!cornersXY) return NULL;
    double corners[8];
    for (int i = 0; i < 8; i++) corners[i] = cornersXY[i];
    return terrain_grid(elevations, width, height, corners, 1.0);
}

/* The grid is kept whole: nothing is simplified. */
EXPORT Mesh *SimplifyTerrainGrid(const float *elevations, int width, int height, const double *cornersXY, double metersToDoc,
                                 float maxError, int preserveBoundary)
{
    (void)maxError; (void)preserveBoundary;
    return terrain_grid(elevations, width, height, cornersXY, metersToDoc);
}

/* GeoTIFF: the plainest form is decoded, one band of uncompressed 32-bit floats in strips, either
 * byte order; any other form reports failure. XYZ: "x y z" text lines on a regular grid. The LERC
 * and glTF decoders are not part of the stand-in: they report failure. */
static uint32_t tiff_u(const uint8_t *d, int n, int le, int at, int bytes)
{
    if (at < 0 || at + bytes > n) return 0;
    uint32_t v = 0;
    for (int i = 0; i < bytes; i++) v |= (uint32_t)d[at + (le ? i : bytes - 1 - i)] << (8 * i);
    return v;
}

static float *decode_tiff(const uint8_t *d, int n, int *w, int *h)
{
    *w = *h = 0;
    if (!d || n < 8 || !((d[0] == 'I' && d[1] == 'I') || (d[0] == 'M' && d[1] == 'M'))) return NULL;
    int le = d[0] == 'I';
    if (tiff_u(d, n, le, 2, 2) != 42) return NULL;
    int ifd = (int)tiff_u(d, n, le, 4, 4), count = (int)tiff_u(d, n, le, ifd, 2);
    uint32_t width = 0, height = 0, bits = 0, compression = 1, format = 1, rowsPerStrip = 0, strips = 0;
    int offsetsAt = 0, offsetsType = 4;
    for (int i = 0; i < count; i++) {
        int e = ifd + 2 + 12 * i, type = (int)tiff_u(d, n, le, e + 2, 2), cnt = (int)tiff_u(d, n, le, e + 4, 4);
        uint32_t tag = tiff_u(d, n, le, e, 2), value = tiff_u(d, n, le, e + 8, type == 3 ? 2 : 4);
        switch (tag) {
        case 256: width = value; break;
        case 257: height = value; break;
        case 258: bits = value; break;
        case 259: compression = value; break;
        case 278: rowsPerStrip = value; break;
        case 339: format = value; break;
        case 273:
            strips = (uint32_t)cnt; offsetsType = type;
            offsetsAt = cnt * (type == 3 ? 2 : 4) <= 4 ? e + 8 : (int)tiff_u(d, n, le, e + 8, 4);
            break;
        }
    }
    if (!width || !height || bits != 32 || compression != 1 || format != 3 || !strips) return NULL;
    if (!rowsPerStrip || rowsPerStrip > height) rowsPerStrip = height;
    float *grid = malloc(sizeof(float) * width * height);
    for (uint32_t s = 0; s < strips; s++) {
        int at = (int)tiff_u(d, n, le, offsetsAt + (int)s * (offsetsType == 3 ? 2 : 4), offsetsType == 3 ? 2 : 4);
        for (uint32_t r = s * rowsPerStrip; r < height && r < (s + 1) * rowsPerStrip; r++)
            for (uint32_t c = 0; c < width; c++, at += 4) {
                if (at + 4 > n) { free(grid); return NULL; }
                uint32_t u = tiff_u(d, n, le, at, 4);
                memcpy(grid + r * width + c, &u, 4);
            }
    }
    *w = (int)width; *h = (int)height;
    return grid;
}

/* Rows r0..r1 and columns c0..c1 (ends excluded), clamped to the raster. */
static float *crop_grid(float *grid, int w, int h, int r0, int r1, int c0, int c1, int *cw, int *ch)
{
    *cw = *ch = 0;
    if (!grid) return NULL;
    r0 = r0 < 0 ? 0 : r0; c0 = c0 < 0 ? 0 : c0;
    r1 = r1 > h ? h : r1; c1 = c1 > w ? w : c1;
    if (r1 <= r0 || c1 <= c0) { free(grid); return NULL; }
    float *out = malloc(sizeof(float) * (r1 - r0) * (c1 - c0));
    for (int r = r0; r < r1; r++) memcpy(out + (r - r0) * (c1 - c0), grid + r * w + c0, sizeof(float) * (c1 - c0));
    free(grid);
    *cw = c1 - c0; *ch = r1 - r0;
    return out;
}

static Mesh *tiff_terrain(const uint8_t *d, int n, const double *c, double s, int crop, int r0, int r1, int c0, int c1)
{
    int w, h;
    float *grid = decode_tiff(d, n, &w, &h);
    if (crop) grid = crop_grid(grid, w, h, r0, r1, c0, c1, &w, &h);
    Mesh *m = grid ? terrain_grid(grid, w, h, c, s) : NULL;
    free(grid);
    return m;
}

EXPORT Mesh *CreateTerrainFromLerc(const uint8_t *d, int n, const double *c, double s) { (void)d; (void)n; (void)c; (void)s; return NULL; }
EXPORT Mesh *CreateTerrainFromGeoTiff(const uint8_t *d, int n, const double *c, double s) { return tiff_terrain(d, n, c, s, 0, 0, 0, 0, 0); }
EXPORT Mesh *CreateTerrainFromGeoTiffCropped(const uint8_t *d, int n, const double *c, double s, int r0, int r1, int c0, int c1)
{
    return tiff_terrain(d, n, c, s, 1, r0, r1, c0, c1);
}
EXPORT float *DecodeLercElevations(const uint8_t *d, int n, int *w, int *h) { (void)d; (void)n; *w = *h = 0; return NULL; }
EXPORT float *DecodeGeoTiffElevations(const uint8_t *d, int n, int *w, int *h) { return decode_tiff(d, n, w, h); }
EXPORT float *DecodeGeoTiffElevationsCropped(const uint8_t *d, int n, int r0, int r1, int c0, int c1, int *w, int *h)
{
    float *grid = decode_tiff(d, n, w, h);
    return crop_grid(grid, *w, *h, r0, r1, c0, c1, w, h);
}
/* The grid spans the points' extent at the given spacing, row 0 at the north; the origin returned
 * is its outer south-west corner (west and south edges, half a spacing beyond the outer samples),
 * as its callers read it. Cells no point falls on take the mean height. */
EXPORT float *DecodeXyzElevations(const uint8_t *d, int n, double res, int *w, int *h, double *west, double *south)
{
    *w = *h = 0; *west = *south = 0;
    if (!d || n <= 0 || !(res > 0)) return NULL;
    char *text = malloc((size_t)n + 1);
    memcpy(text, d, (size_t)n); text[n] = 0;
    for (char *p = text; *p; p++) if (*p == ',' || *p == ';' || *p == '\t') *p = ' ';
    int cap = 1024, count = 0;
    double *pts = malloc(sizeof(double) * 3 * cap);
    for (char *line = strtok(text, "\r\n"); line; line = strtok(NULL, "\r\n")) {
        double x, y, z;
        if (sscanf(line, "%lf %lf %lf", &x, &y, &z) != 3) continue;
        if (count == cap) { cap *= 2; pts = realloc(pts, sizeof(double) * 3 * cap); }
        pts[3 * count] = x; pts[3 * count + 1] = y; pts[3 * count + 2] = z;
        count++;
    }
    free(text);
    if (count < 4) { free(pts); return NULL; }
    double minX = pts[0], maxX = pts[0], minY = pts[1], maxY = pts[1], sum = 0;
    for (int i = 0; i < count; i++) {
        minX = fmin(minX, pts[3 * i]); maxX = fmax(maxX, pts[3 * i]);
        minY = fmin(minY, pts[3 * i + 1]); maxY = fmax(maxY, pts[3 * i + 1]);
        sum += pts[3 * i + 2];
    }
    int gw = (int)llround((maxX - minX) / res) + 1, gh = (int)llround((maxY - minY) / res) + 1;
    if (gw < 2 || gh < 2 || (double)gw * gh > 1e8) { free(pts); return NULL; }
    float *grid = malloc(sizeof(float) * gw * gh);
    for (int i = 0; i < gw * gh; i++) grid[i] = NAN;
    for (int i = 0; i < count; i++) {
        int c = (int)llround((pts[3 * i] - minX) / res), r = (int)llround((maxY - pts[3 * i + 1]) / res);
        grid[r * gw + c] = (float)pts[3 * i + 2];
    }
    for (int i = 0; i < gw * gh; i++) if (isnan(grid[i])) grid[i] = (float)(sum / count);
    free(pts);
    *w = gw; *h = gh; *west = minX - res / 2; *south = minY - res / 2;
    return grid;
}
EXPORT void FreeElevationGrid(float *grid) { free(grid); }
EXPORT int GetLercElevationRange(const uint8_t *d, int n, double *zMin, double *zMax, int *w, int *h)
{
    (void)d; (void)n;
    *zMin = *zMax = 0; *w = *h = 0;
    return 0;
}
EXPORT Mesh *SimplifyTerrainFromLerc(const uint8_t *d, int n, const double *c, double s, float e, int p)
{
    (void)d; (void)n; (void)c; (void)s; (void)e; (void)p;
    return NULL;
}
/* As SimplifyTerrainGrid, the grid is kept whole. */
EXPORT Mesh *SimplifyTerrainFromGeoTiff(const uint8_t *d, int n, const double *c, double s, float e, int p)
{
    (void)e; (void)p;
    return tiff_terrain(d, n, c, s, 0, 0, 0, 0, 0);
}
EXPORT Mesh *SimplifyTerrainFromGeoTiffCropped(const uint8_t *d, int n, const double *c, double s, float e, int p, int r0, int r1, int c0, int c1)
{
    (void)e; (void)p;
    return tiff_terrain(d, n, c, s, 1, r0, r1, c0, c1);
}
EXPORT Mesh *ParseGlb(const uint8_t *data, int length) { (void)data; (void)length; return NULL; }
EXPORT Mesh **ParseGlbAll(const uint8_t *data, int length, int *count) { (void)data; (void)length; *count = 0; return NULL; }
EXPORT Mesh *ParseB3dm(const uint8_t *data, int length) { (void)data; (void)length; return NULL; }

EXPORT void AlignTerrainTileBoundaries(Mesh **meshes, int count, float quantize) { (void)meshes; (void)count; (void)quantize; }

/* The "BVH" is a copy of the terrain searched triangle by triangle. */
EXPORT Mesh *BuildTerrainBVH(Mesh *terrain) { return terrain && terrain->triangleCount > 0 ? mesh_copy(terrain) : NULL; }
EXPORT void DestroyTerrainBVH(Mesh *bvh) { mesh_free(bvh); }

EXPORT void ProjectMeshOntoTerrain(Mesh *m, Mesh *bvh, float rayOriginZ)
{
    for (int i = 0; bvh && i < m->vertexCount; i++) {
        float *p = m->vertices + 3 * i;
        mesh_height_at(bvh, p[0], p[1], rayOriginZ, &p[2]);
    }
}

EXPORT bool GetRtcCenter(Mesh *m, double *x, double *y, double *z) { (void)m; *x = *y = *z = 0; return false; }
EXPORT int GetBatchIdCount(Mesh *m) { return m->batchIdCount; }

EXPORT bool GetBatchIds(Mesh *m, uint32_t *ids, int count)
{
    if (!ids || count != m->batchIdCount || count <= 0) return false;
    memcpy(ids, m->batchIds, sizeof(uint32_t) * count);
    return true;
}

EXPORT Mesh **SplitMeshByBatchId(Mesh *m, int *count) { (void)m; *count = 0; return NULL; }

/* The mesh is handed back as one component. */
EXPORT Mesh **SplitByConnectedComponents(Mesh *m, int minFaceCount, int *count)
{
    *count = 0;
    if (m->triangleCount == 0 || m->triangleCount < minFaceCount) return NULL;
    Mesh **handles = malloc(sizeof(Mesh *));
    handles[0] = mesh_copy(m);
    *count = 1;
    return handles;
}

EXPORT void FreeHandleArray(void *handles) { free(handles); }

/* ── Exports: structure embedding (the structure is set on the terrain, nothing is cut or filled) ── */

typedef struct {
    float cutAngleDegrees, fillAngleDegrees, snapTolerance, cornerAngleStepDegrees, maxProjectionDistance;
    int parallel, fuseToe;
    float fuseWidth;
    int fuseSegments;
    float fusePinch;
} EmbedTerrainStructureOptions;

typedef struct { Mesh *base, *structure; int updates; } EmbedSession;

static Mesh *embed(const Mesh *base, const Mesh *structure, const double *transform, int *status, char *error, int errorSize)
{
    if (error && errorSize > 0) error[0] = 0;
    if (!base || base->triangleCount == 0) { *status = 1; if (error && errorSize > 0) snprintf(error, errorSize, "The base mesh is empty."); return NULL; }
    if (!structure || structure->triangleCount == 0) { *status = 2; if (error && errorSize > 0) snprintf(error, errorSize, "The structure mesh is empty."); return NULL; }
    *status = 0;
    Mesh *r = mesh_copy(base), *s = mesh_copy(structure);
    if (transform) mesh_transform(s->vertices, NULL, s->vertexCount, transform);
    mesh_append(r, s);
    mesh_free(s);
    r->embeddedCount = r->triangleCount;
    r->embeddedKinds = xcalloc(r->triangleCount, 1);
    r->embeddedBaseFaces = xcalloc(r->triangleCount, sizeof(int));
    r->embeddedStructureFaces = xcalloc(r->triangleCount, sizeof(int));
    for (int t = 0; t < r->triangleCount; t++) {
        bool fromBase = t < base->triangleCount;
        r->embeddedKinds[t] = fromBase ? 0 : 1;
        r->embeddedBaseFaces[t] = fromBase ? t : -1;
        r->embeddedStructureFaces[t] = fromBase ? -1 : t - base->triangleCount;
    }
    return r;
}

EXPORT Mesh *EmbedTerrainStructure(Mesh *base, Mesh *structure, const EmbedTerrainStructureOptions *options,
                                   int *status, char *error, int errorSize)
{
    (void)options;
    return embed(base, structure, NULL, status, error, errorSize);
}

EXPORT EmbedSession *CreateTerrainStructureEmbedSession(Mesh *base, Mesh *structure)
{
    if (!base || !structure) return NULL;
    EmbedSession *s = xcalloc(1, sizeof(EmbedSession));
    s->base = mesh_copy(base);
    s->structure = mesh_copy(structure);
    return s;
}

EXPORT Mesh *UpdateTerrainStructureEmbedSessionTransformed(EmbedSession *s, const double *transform, int prepareTopology,
                                                            const EmbedTerrainStructureOptions *options, int *status, int *topologyReused,
                                                            char *error, int errorSize)
{
    (void)prepareTopology; (void)options;
    *topologyReused = s->updates++ > 0;
    return embed(s->base, s->structure, transform, status, error, errorSize);
}

EXPORT Mesh *UpdateTerrainStructureEmbedSession(EmbedSession *s, const EmbedTerrainStructureOptions *options, int *status,
                                                int *topologyReused, char *error, int errorSize)
{
    return UpdateTerrainStructureEmbedSessionTransformed(s, NULL, 1, options, status, topologyReused, error, errorSize);
}

EXPORT void DestroyTerrainStructureEmbedSession(EmbedSession *s)
{
    if (!s) return;
    mesh_free(s->base);
    mesh_free(s->structure);
    free(s);
}

/* ── Exports: images and canopy ───────────────────────────────────────────────────────────── */

EXPORT void DilateImage(void *pixels, int width, int height, int padding) { (void)pixels; (void)width; (void)height; (void)padding; }

typedef struct { int pixelX, pixelY; float heightMeters, crownWidthMeters; } CanopyTree;

#define MIN_TREE_HEIGHT 3

/* Crowns grow from their tops down: the pixels at least MIN_TREE_HEIGHT metres high are visited
 * from the highest down (in raster order within a height); each joins the crown of its highest
 * neighbour already visited, and one with none is a local maximum that tops a new crown. A crown
 * is its top's pixel and height, and the width of a disk of its pixels' area; the compactness is
 * the scale segmented at, in metres a pixel. */
EXPORT int SegmentCanopyCrowns(const uint8_t *heights, int width, int height, double pixelSizeMeters,
                               void **trees, int *treeCount, double *compactness)
{
    int n = width * height, start[257] = { 0 }, crowns = 0, cap = 0;
    int *label = malloc(sizeof(int) * n), *order = malloc(sizeof(int) * n), *area = NULL;
    CanopyTree *out = NULL;
    for (int p = 0; p < n; p++) { label[p] = -1; start[255 - heights[p] + 1]++; }
    for (int h = 0; h < 256; h++) start[h + 1] += start[h];
    for (int p = 0; p < n; p++) order[start[255 - heights[p]]++] = p;
    for (int k = 0; k < n && heights[order[k]] >= MIN_TREE_HEIGHT; k++) {
        int p = order[k], x = p % width, y = p / width, best = -1;
        for (int q = 0; q < 9; q++) {
            int qx = x + q % 3 - 1, qy = y + q / 3 - 1, i = qy * width + qx;
            if (qx >= 0 && qx < width && qy >= 0 && qy < height && label[i] >= 0 && (best < 0 || heights[i] > heights[best])) best = i;
        }
        if (best >= 0) label[p] = label[best];
        else {
            if (crowns == cap) { cap = cap ? 2 * cap : 64; out = realloc(out, sizeof *out * cap); area = realloc(area, sizeof(int) * cap); }
            out[crowns] = (CanopyTree){ x, y, heights[p], 0 };
            area[crowns] = 0;
            label[p] = crowns++;
        }
        area[label[p]]++;
    }
    for (int c = 0; c < crowns; c++) out[c].crownWidthMeters = (float)(2 * pixelSizeMeters * sqrt(area[c] / 3.14159265));
    free(label); free(order); free(area);
    *trees = out; *treeCount = crowns; *compactness = pixelSizeMeters;
    return 0;
}

EXPORT void FreeCanopyTrees(void *trees) { free(trees); }
