/*
 * Stand-in for the product's native libraries (the wind and stormwater solvers and the ray tracer
 * on CUDA/OptiX, the point-cloud asset format, the mesh kernel and the Rhino mesh wrapper). They
 * are a device and a renderer and are not rebuilt: this plain library reports one device, keeps
 * meshes, buffers, point clouds and assets in memory and hands them back as they were given, and
 * its kernels do the plainest thing that lets the managed code run to its end.
 *
 * Shared declarations of the stand-in's own parts.
 */
#ifndef SYRARIX_NATIVE_H
#define SYRARIX_NATIVE_H

#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { float x, y, z; } Vector3f;
typedef struct { Vector3f min, max; } BoundingBox;

/* A mesh of the kernel (CoreMesh's native pointer): triangles over float xyz vertices. */
typedef struct Mesh {
    int vertexCount;
    float *vertices;          /* xyz */
    int triangleCount;
    int *triangles;           /* 3 per triangle */
    int normalCount;
    float *normals;           /* xyz per vertex */
    int uvCount;
    float *uvs;               /* uv per vertex */
    int *rhinoFaces;          /* derived: 4 per triangle (a, b, c, c), built on request */

    /* Sample points of the last raster: the unfiltered set and the filtered view of it. */
    int rawCount;
    float *rawPoints, *rawNormals, *rawWeights;
    int *rawIndices;
    int validCount;
    float *validPoints, *validNormals, *validWeights;
    int *validIndices;

    /* Set by structure embedding: one entry per triangle. */
    int embeddedCount;
    uint8_t *embeddedKinds;
    int *embeddedBaseFaces, *embeddedStructureFaces;

    int batchIdCount;
    uint32_t *batchIds;
} Mesh;

Mesh *mesh_new(void);
void mesh_free(Mesh *m);
Mesh *mesh_copy(const Mesh *m);
void mesh_set(Mesh *m, const float *vertices, int vertexCount, const int *triangles, int triangleCount);
void mesh_append(Mesh *m, const Mesh *other);
void mesh_touch(Mesh *m);
void mesh_bounds(const Mesh *m, BoundingBox *bbox);
void mesh_compute_normals(Mesh *m);
void mesh_transform(float *points, float *normals, int count, const double *rowMajor4x4);

/*
 * Rasterizes the triangles over a 2D parameter per vertex (uv, or the xy of the vertices) on a
 * uCount x vCount grid whose cell (u, v) has its centre at start + index * step. Each
 * covered cell gives one sample: the interpolated point and normal, the cell index v * uCount + u
 * and the world area of the cell. Where several triangles cover a cell the highest sample is kept
 * when keepHighest is set, else the first. Triangles whose normal z is below minNormalZ are
 * skipped. The samples become the mesh's unfiltered and valid sets; returns their count.
 */
int mesh_raster(Mesh *m, const float *param, int paramStride, int uCount, int vCount,
                float uStep, float vStep, float uStart, float vStart, bool keepHighest, float minNormalZ);

/* Ray against triangles (Moller-Trumbore); returns true and the distance on a hit in (tnear, tfar). */
bool ray_triangle(const float *o, const float *d, const float *a, const float *b, const float *c,
                  float tnear, float tfar, float *t, float *u, float *v);

/* Ear-clipping triangulation of a simple 2D ring (xy pairs, either winding); returns triangles. */
int triangulate_ring(const float *xy, int stride, int count, int *outTriangles);

/* The one device the stand-in reports (its memory is host memory). */
void device_info(int *deviceIndex, char *name, int nameLength, size_t *freeBytes, size_t *totalBytes);

void *xcalloc(size_t count, size_t size);
void *xdup(const void *src, size_t bytes);

#endif
