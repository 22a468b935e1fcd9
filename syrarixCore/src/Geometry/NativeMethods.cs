/*
 * Declares the managed entry points into five native libraries as static extern methods, plus the
 * structs and handle wrappers their signatures need. The groups follow one pattern: a Create*,
 * Open* or Parse* export returns an opaque pointer, most later calls in that group take it back as
 * their first argument, and a matching Destroy*, Close*, Release* or Free* export ends it. Only
 * the address of each managed array crosses the boundary, so the caller must size every array for
 * the count the native side is told. Failures come back as result codes, with GetLast*Error
 * exports returning native string pointers. The point-cloud group alone wraps its handles in
 * SafeHandle subclasses that release themselves on dispose or finalization.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace syrarix.Core.Geometry
{
    /// <summary>
    /// P/Invoke declarations of the product's native libraries, one constant per library:
    /// <list type="bullet">
    /// <item><see cref="WindDll"/> (syrarix.Wind.dll): the GPU lattice-Boltzmann wind solver, every *LBM export,
    /// wind comfort and UTCI.</item>
    /// <item><see cref="RaytracingDll"/> (syrarix.Raytracing.dll): the OptiX ray tracer behind OptixManager, every EW_* export.</item>
    /// <item><see cref="StormwaterDll"/> (syrarix.Stormwater.dll): the GPU shallow-water solver, every Stormwater* export.</item>
    /// <item><see cref="PointCloudDll"/> (syrarix.PointCloud.dll): the paged point-cloud asset format, every Jpc* export.</item>
    /// <item><see cref="GeometryDll"/> (syrarix.Geometry.dll): the mesh kernel behind CoreMesh (mesh creation, repair, UVs,
    /// terrain decoding, triangulation, GLB/B3DM parsing, terrain BVH, structure embedding, canopy segmentation).</item>
    /// </list>
    /// All exports use the C calling convention. Pointers returned as IntPtr stay owned by the native side unless a
    /// Free*/Destroy* export is named for them. Strings go in and out as narrow (UTF-8) C strings; a bool parameter or
    /// result is a one-byte C bool. Arrays are passed as pointers to their first element and are written in place.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// The runtime loads this file name on the first call to any export bound to it, not when
        /// the class loads. A missing library then surfaces as DllNotFoundException, and a missing
        /// export as EntryPointNotFoundException.
        /// </summary>
        public const string WindDll = "syrarix.Wind.dll";
        /// <summary>
        /// These are compile-time constants. Changing one retargets every DllImport attribute that
        /// names it, because attribute arguments take the constant's value when compiled.
        /// </summary>
        public const string RaytracingDll = "syrarix.Raytracing.dll";
        /// <summary>
        /// No declaration sets EntryPoint. Each stormwater export is therefore resolved by its
        /// managed method name, so renaming a method here breaks the binding to the native export.
        /// </summary>
        public const string StormwaterDll = "syrarix.Stormwater.dll";
        /// <summary>
        /// Paths passed to the point-cloud exports are marshalled with LPUTF8Str, so non-ASCII
        /// paths reach the native side as UTF-8 bytes.
        /// </summary>
        public const string PointCloudDll = "syrarix.PointCloud.dll";
        /// <summary>
        /// Mesh handles from this library are the IntPtr values passed wherever a wind or
        /// ray-tracing export takes a coreMesh argument.
        /// </summary>
        public const string GeometryDll = "syrarix.Geometry.dll";

        /// <summary>
        /// Aliases CallingConvention.Cdecl so every attribute stays short. On 64-bit Windows the
        /// runtime ignores the convention. On 32-bit x86 a mismatch would unbalance the stack after
        /// each call.
        /// </summary>
        private const CallingConvention Cdecl = CallingConvention.Cdecl;

        // ───────────────────────────── Mesh kernel (syrarix.Geometry.dll) ─────────────────────────────

        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr CreateNativeMesh();
        /// <summary>
        /// Ends a mesh handle. After this call every copy of the IntPtr held elsewhere is dangling
        /// and must not be passed to any mesh export again.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void DestroyNativeMesh(IntPtr mesh);
        /// <summary>
        /// Returns a second mesh handle. The original and the duplicate each need their own
        /// DestroyNativeMesh.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr DuplicateMesh(IntPtr mesh);
        /// <summary>
        /// Returns nothing. The effect of the append can only be checked by reading counts such as
        /// GetVertexCount or GetTriangleCount afterwards.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void AppendMesh(IntPtr mesh, IntPtr other);

        /// <summary>Builds a mesh from float xyz vertices and triangle index triples (Rhino's float vertex layout).</summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern IntPtr CreateMeshFromRhinoFormat(IntPtr vertices, int vertexCount, int[] faces, int faceCount, BoundingBox bbox);

        /// <summary>Fills <paramref name="targetMesh"/> from float xyz vertices and index triples and generates its UV atlas.</summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern void GenerateUVs(IntPtr vertices, int vertexCount, int[] faces, int faceCount, IntPtr targetMesh,
            float padding, [MarshalAs(UnmanagedType.I1)] bool rotate, float angleThresholdDeg, float gridAlignment);

        // Buffers and bounds
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void GetWorldBoundingBox(IntPtr mesh, out BoundingBox bbox);
        /// <summary>
        /// Like GetWorldBoundingBox, this writes into a managed BoundingBox through out, so there
        /// is nothing to free afterwards.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void GetUVBoundingBox(IntPtr mesh, out BoundingBox bbox);
        /// <summary>
        /// The returned pointer carries no length. GetVertexCount is the only bound on how far
        /// Marshal.Copy may read from it.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr GetVertexPointer(IntPtr mesh);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern int GetVertexCount(IntPtr mesh);
        /// <summary>
        /// Each index pointer has its own count export. Size any copy from the count that belongs
        /// to the same pointer, not from the other one.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr GetRhinoIndexPointer(IntPtr mesh);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern int GetRhinoIndexCount(IntPtr mesh);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr GetTriangleIndexPointer(IntPtr mesh);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern int GetTriangleCount(IntPtr mesh);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern int GetEmbeddedFaceKindCount(IntPtr mesh);
        /// <summary>
        /// The IntPtr says nothing about element width. The element type and size are fixed by the
        /// native library and are not visible in this declaration.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr GetEmbeddedFaceKinds(IntPtr mesh);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr GetEmbeddedSourceBaseFaces(IntPtr mesh);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr GetEmbeddedSourceStructureFaces(IntPtr mesh);
        /// <summary>
        /// Normals have their own count export, GetStoredNormalCount, separate from GetVertexCount.
        /// Reads through this pointer are bounded by that count.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr GetNormalPointer(IntPtr mesh);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern int GetStoredNormalCount(IntPtr mesh);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr GetUVPointer(IntPtr mesh);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern int GetUVCount(IntPtr mesh);
        /// <summary>
        /// The float[] is pinned for the call and only its address is passed. The array must hold
        /// at least as many floats as uvCount implies, because the native side cannot see its
        /// length.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void SetUVs(IntPtr mesh, float[] uvs, int uvCount);
        /// <summary>
        /// The native side learns the size only from vertexCount. The normals array must already
        /// cover every entry that count implies.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void SetMeshNormals(IntPtr mesh, float[] normals, int vertexCount);
        /// <summary>
        /// newVertices is a raw pointer with no count. The buffer must hold at least as many
        /// vertices as the mesh has at the time of the call.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void UpdateVertices(IntPtr mesh, IntPtr newVertices);
        /// <summary>
        /// Results come back through two out floats, so no buffer is needed. faceIndex is unsigned,
        /// matching a native 32-bit unsigned index.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void GetInterpolatedUV(IntPtr mesh, uint faceIndex, float u, float v, out float uvU, out float uvV);

        // Sample points (valid points are the texels of the UV raster that land on the mesh)
        /// <summary>Rasterizes the UV atlas on a uCount × vCount grid; returns the number of valid sample points.</summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern int RasterizeUVGrid(IntPtr mesh, int uCount, int vCount, float uStep, float vStep, float uStart, float vStart);
        /// <summary>
        /// Besides the returned count, the three out integers are written by the call. They carry
        /// no input value, so read them only after it returns.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern int RasterizeProjectedVegetationGrid(IntPtr mesh, float spacing, int distributionSeed, float jitter,
            float normalZThreshold, out int minI, out int minJ, out int countJ);
        /// <summary>
        /// Returns the count that bounds the bare pointers handed out by the GetValid* exports
        /// below.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern int GetValidPointCount(IntPtr mesh);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr GetValidPoints(IntPtr mesh);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr GetValidNormals(IntPtr mesh);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr GetValidIndices(IntPtr mesh);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr GetValidAreaWeights(IntPtr mesh);
        /// <summary>
        /// The Unfiltered* exports have their own count. Keep the two counts apart when copying
        /// from the two pointer sets.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern int GetUnfilteredValidPointCount(IntPtr mesh);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr GetUnfilteredValidPoints(IntPtr mesh);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr GetUnfilteredValidNormals(IntPtr mesh);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr GetUnfilteredValidIndices(IntPtr mesh);
        /// <summary>
        /// eligibilityMask is read as one byte per entry for maskLength bytes. The length passed
        /// must not exceed the array's actual length.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern int ApplyValidSampleFilters(IntPtr mesh, float minAngleDeg, float maxAngleDeg, byte[] eligibilityMask, int maskLength);
        /// <summary>
        /// Takes only the mesh. Like ApplyValidSampleFilters, it reports through an int return
        /// value.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern int ResetValidSampleFilters(IntPtr mesh);
        /// <summary>Transforms the valid points by a row-major 4×4 matrix (16 doubles).</summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void ApplyTransformToValidPoints(IntPtr mesh, double[] matrix);
        /// <summary>Transforms the mesh vertices by a row-major 4×4 matrix (16 doubles).</summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void ApplyTransformToMesh(IntPtr mesh, double[] matrix);

        // UV packing
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern void PackAndExport(IntPtr mesh, float padding, [MarshalAs(UnmanagedType.I1)] bool normalize, [MarshalAs(UnmanagedType.I1)] bool rotate);
        /// <summary>
        /// The Aligned variant adds gridAlignment to PackAndExport's parameters. Both bools are
        /// marshalled as one byte, matching a C bool rather than a 4-byte Windows BOOL.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern void PackAndExportAligned(IntPtr mesh, float padding, [MarshalAs(UnmanagedType.I1)] bool normalize, [MarshalAs(UnmanagedType.I1)] bool rotate, float gridAlignment);
        /// <summary>
        /// Works on an existing mesh, whereas GenerateUVs fills a target from raw vertex and face
        /// arrays. The remaining parameters match GenerateUVs one for one and in the same order.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern void GenerateUVsInPlace(IntPtr mesh, float padding, [MarshalAs(UnmanagedType.I1)] bool rotate, float angleThresholdDeg, float gridAlignment);

        // Remeshing, cutting, repair
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern int Remesh(IntPtr mesh, float targetEdgeLength, int iterations, float smoothWeight, int frozenBoundary, float creaseAngleDeg);
        /// <summary>
        /// refineBoundary is an int and crosses as 4 bytes, unlike the one-byte bool parameters of
        /// the UV exports.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern int RefineMesh(IntPtr mesh, float targetEdgeLength, int refineBoundary);
        /// <summary>interior 0 keeps the part inside the polyline, 1 the part outside.</summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr CutMesh(IntPtr mesh, float[] polylineXY, int pointCount, int interior);
        /// <summary>
        /// The sloped cut takes xyz triples, where CutMesh takes xy pairs. A 5-point polyline
        /// therefore needs 15 floats here and 10 for CutMesh. interior has the same meaning as in
        /// CutMesh.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern IntPtr CutMeshSloped(IntPtr mesh, float[] polylineXYZ, int pointCount, float slopeAngleDeg, int interior);
        /// <summary>
        /// Returns nothing. The vertex count after welding has to be read again with
        /// GetVertexCount.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void WeldVertices(IntPtr mesh, float tolerance);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void EnsureOutwardNormals(IntPtr mesh);
        /// <summary>
        /// Of the three orientation calls around it, this is the only one returning an int.
        /// EnsureOutwardNormals and UnifyNormals return void.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern int OrientFacesFromNormals(IntPtr mesh);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void DissolvePlanarFaces(IntPtr mesh, float angleThresholdDeg);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void RemoveDuplicateFaces(IntPtr mesh);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void UnifyNormals(IntPtr mesh);
        /// <summary>
        /// ComputeNormals takes no angle. ComputeCreaseNormals takes creaseAngleDeg in degrees, so
        /// convert radians before calling it.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void ComputeNormals(IntPtr mesh);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void ComputeCreaseNormals(IntPtr mesh, float creaseAngleDeg);
        /// <summary>
        /// Returned as a double even though the other mesh values cross as floats. Callers can
        /// compare its sign against zero.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern double GetSignedVolume(IntPtr mesh);
        /// <summary>
        /// All six counts are out parameters that the call writes. None needs initialising
        /// beforehand, and none is read by the native side.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern void GetMeshDiagnostics(IntPtr mesh, out int degenerateFaces, out int nonManifoldEdges, out int nonManifoldVertices,
            out int isolatedVertices, out int inconsistentWindings, out int invertedNormals);
        /// <summary>
        /// skinnyAngleThreshold is the only input. The four out values are results, and
        /// skinnyTriangles is counted against that threshold.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern void GetTriangleQualityStats(IntPtr mesh, out float minAngleDeg, out float maxAspectRatio, out float avgAspectRatio,
            out int skinnyTriangles, float skinnyAngleThreshold);
        /// <summary>
        /// Returns its int result directly. The face count after removal can also be confirmed with
        /// GetTriangleCount.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern int RemoveDegenerateFaces(IntPtr mesh);
        /// <summary>
        /// The three limits are separate floats received by position. Swapping two of them compiles
        /// without complaint, so keep the declared order.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern int RemoveGarbageTriangles(IntPtr mesh, float maxAspectRatio, float spanMultiplier, float absoluteMaxEdge);
        /// <summary>
        /// rayGridSpacing is a float in the mesh's units. The int result comes back as the return
        /// value rather than through an out parameter.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern int ExtractExteriorShell(IntPtr mesh, float rayGridSpacing);
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern int RemoveOverlappingFaces(IntPtr mesh, float tolerance);
        /// <summary>
        /// Two numbers come back: the int return value and removedFaces through out.
        /// removeEnclosedTwins is an int and crosses as 4 bytes.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern int OrientFacesByVisibility(IntPtr mesh, float rayOffset, float twinDistance, int removeEnclosedTwins, out int removedFaces);
        /// <summary>
        /// Edits the mesh in place. SplitByConnectedComponents takes the same minFaceCount but
        /// returns a handle array instead.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern int FilterConnectedComponents(IntPtr mesh, int minFaceCount);

        // Primitives. Hole arrays: holesXY/holesXYZ hold the hole rings one after another, holeCounts the point count of each.
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr TriangulatePolygon(float[] polyXY, int pointCount, float z);
        /// <summary>
        /// Hole packing example: two holes of 4 and 5 points give holeCounts {4, 5} and holeCount
        /// 2. holesXY then holds (4 + 5) × 2 = 18 floats, with the second ring starting at float 8.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern IntPtr TriangulatePolygonWithHoles(float[] outerXY, int outerCount, float[] holesXY, int[] holeCounts, int holeCount, float z);
        /// <summary>
        /// Uses the same polygon layout as TriangulatePolygon. zBottom and zTop give two heights
        /// where TriangulatePolygon takes one z.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr ExtrudePolygon(float[] polyXY, int pointCount, float zBottom, float zTop);
        /// <summary>
        /// Uses the same hole packing as TriangulatePolygonWithHoles. outerCount counts points, so
        /// outerXY holds twice that many floats.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern IntPtr ExtrudePolygonWithHoles(float[] outerXY, int outerCount, float[] holesXY, int[] holeCounts, int holeCount, float zBottom, float zTop);
        /// <summary>
        /// roofShape is an int code and roofDirection a float. Neither is checked on this side, so
        /// out-of-range values reach the native code unchanged.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern IntPtr CreateBuildingWithRoof(float[] polyXY, int pointCount, float zBottom, float zTop, int roofShape, float roofHeight, float roofDirection);
        /// <summary>
        /// Combines the hole packing of ExtrudePolygonWithHoles with the roof parameters of
        /// CreateBuildingWithRoof, keeping their order.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern IntPtr CreateBuildingWithRoofAndHoles(float[] outerXY, int outerCount, float[] holesXY, int[] holeCounts, int holeCount,
            float zBottom, float zTop, int roofShape, float roofHeight, float roofDirection);
        /// <summary>
        /// pointsXYZ holds 3 × pointCount floats. For example, the 8 corners of a box need 24
        /// floats.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr CreateConvexHull(float[] pointsXYZ, int pointCount);
        /// <summary>
        /// Centre, radius and subdivision level go in as plain values. The result is a new mesh
        /// handle, like the other builders in this group.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr CreateIcoSphere(float cx, float cy, float cz, float radius, int subdivisions);
        /// <summary>
        /// Returns a new mesh handle. The disk lies at the given z, whereas the draped variant
        /// below takes a terrain handle and offsetZ instead.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern IntPtr CreateUniformDiskMesh(float centerX, float centerY, float radius, float targetEdge, float z);
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern IntPtr CreateDrapedTerrainDisk(IntPtr terrain, float centerX, float centerY, float radius, float targetEdge, float offsetZ);
        /// <summary>Crown style and season are the int values of <c>CrownStyle</c> and <c>TreeSeason</c>.</summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern IntPtr CreateTree(float height, float crownWidth, float bulge, float originX, float originY, float originZ,
            int complexity, int seed, float lift, int crownStyle, int season, out int trunkFaceCount);
        /// <summary>
        /// Triangulates a planar 3D ring with holes (outer points, then hole points, as one index space). Writes index triples
        /// into <paramref name="outIndices"/> and returns the number of indices written (≤ 0 on failure).
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern int TriangulateSurface3D(float[] outerXYZ, int outerCount, float[] holesXYZ, int[] holeCounts, int holeCount,
            int[] outIndices, int outCapacity);

        // Terrain. cornersXY holds the raster's corner coordinates; metersToDoc scales elevations into model units.
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr CreateTerrainGrid(float[] elevations, int width, int height, float[] cornersXY);
        /// <summary>
        /// Unlike CreateTerrainGrid, which takes float corners, the encoded-data loaders take
        /// cornersXY as double[] and a metersToDoc scale. length is the number of bytes of lercData
        /// to read.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern IntPtr CreateTerrainFromLerc(byte[] lercData, int length, double[] cornersXY, double metersToDoc);
        /// <summary>
        /// The byte[] is blittable, so the marshaler pins it for the call rather than copying it,
        /// even for large rasters.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern IntPtr CreateTerrainFromGeoTiff(byte[] tiffData, int length, double[] cornersXY, double metersToDoc);
        /// <summary>
        /// The four crop bounds are ints in the order row start, row end, column start, column end.
        /// Passing them in another order still compiles.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern IntPtr CreateTerrainFromGeoTiffCropped(byte[] tiffData, int length, double[] cornersXY, double metersToDoc,
            int cropRowStart, int cropRowEnd, int cropColStart, int cropColEnd);
        /// <summary>Decoders return a row-major float grid freed with <see cref="FreeElevationGrid"/>.</summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr DecodeLercElevations(byte[] lercData, int length, out int width, out int height);
        /// <summary>
        /// Returns the same width and height out pair as DecodeLercElevations. The grid holds width
        /// × height floats, so 256 × 200 gives 51 200 floats, and it is released with
        /// FreeElevationGrid.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr DecodeGeoTiffElevations(byte[] tiffData, int length, out int width, out int height);
        /// <summary>
        /// Takes the same crop bounds as CreateTerrainFromGeoTiffCropped, in the same order, with
        /// width and height describing the cropped grid that comes back.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern IntPtr DecodeGeoTiffElevationsCropped(byte[] tiffData, int length, int cropRowStart, int cropRowEnd, int cropColStart, int cropColEnd,
            out int width, out int height);
        /// <summary>
        /// The origin comes back as doubles through out, so large projected eastings and northings
        /// are not cut down to float precision on the way.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern IntPtr DecodeXyzElevations(byte[] xyzData, int length, double pixelRes, out int width, out int height, out double originE, out double originN);
        /// <summary>
        /// Frees only grids from the Decode* exports. Mesh handles and handle arrays have their own
        /// release exports.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void FreeElevationGrid(IntPtr grid);
        /// <summary>
        /// Reports elevation range and raster size without building a mesh. It can be called before
        /// choosing a crop or a simplification tolerance.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern int GetLercElevationRange(byte[] lercData, int length, out double zMin, out double zMax, out int width, out int height);
        /// <summary>
        /// maxError is a float tolerance. preserveBoundary is an int and crosses as 4 bytes. The
        /// result is a new mesh handle.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern IntPtr SimplifyTerrainGrid(float[] elevations, int width, int height, double[] cornersXY, double metersToDoc, float maxError, int preserveBoundary);
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern IntPtr SimplifyTerrainFromLerc(byte[] lercData, int length, double[] cornersXY, double metersToDoc, float maxError, int preserveBoundary);
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern IntPtr SimplifyTerrainFromGeoTiff(byte[] tiffData, int length, double[] cornersXY, double metersToDoc, float maxError, int preserveBoundary);
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern IntPtr SimplifyTerrainFromGeoTiffCropped(byte[] tiffData, int length, double[] cornersXY, double metersToDoc, float maxError,
            int preserveBoundary, int cropRowStart, int cropRowEnd, int cropColStart, int cropColEnd);
        /// <summary>
        /// Only the address of the handle array reaches the native side. count must not exceed
        /// meshes.Length.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void AlignTerrainTileBoundaries(IntPtr[] meshes, int count, float quantize);
        /// <summary>
        /// The BVH is a native object separate from the mesh and is ended with DestroyTerrainBVH.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr BuildTerrainBVH(IntPtr terrainMesh);
        /// <summary>
        /// Releases only the BVH. The terrain mesh given to BuildTerrainBVH is still ended with
        /// DestroyNativeMesh.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void DestroyTerrainBVH(IntPtr bvh);
        /// <summary>
        /// Edits the mesh in place and returns nothing. The result shows only in the vertex data
        /// read afterwards.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void ProjectMeshOntoTerrain(IntPtr mesh, IntPtr bvh, float rayOriginZ);

        // GLB / B3DM. Handle arrays hold mesh pointers and are freed with FreeHandleArray (the meshes are not).
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr ParseGlb(byte[] data, int length);
        /// <summary>
        /// The result points to count mesh pointers. Read them with Marshal.ReadIntPtr at steps of
        /// IntPtr.Size; on 64-bit the third sits at 2 × 8 = 16 bytes. Then free the array with
        /// FreeHandleArray and end each mesh separately.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr ParseGlbAll(byte[] data, int length, out int count);
        /// <summary>
        /// Returns a single mesh handle, like ParseGlb. The RTC centre and batch IDs are read from
        /// such a handle by the exports below.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr ParseB3dm(byte[] data, int length);
        /// <summary>
        /// MarshalAs I1 makes the return a one-byte C bool. Without it the runtime would read a
        /// 4-byte BOOL and could misread the result.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool GetRtcCenter(IntPtr mesh, out double x, out double y, out double z);
        /// <summary>
        /// Use this count to size the uint[] passed to GetBatchIds.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern int GetBatchIdCount(IntPtr mesh);
        /// <summary>
        /// ids must hold at least count entries. The bool result crosses as one byte.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool GetBatchIds(IntPtr mesh, uint[] ids, int count);
        /// <summary>
        /// Returns a handle array like ParseGlbAll, with count written through out. Each entry is a
        /// separate mesh handle.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr SplitMeshByBatchId(IntPtr mesh, out int count);
        /// <summary>
        /// Takes the same minFaceCount as FilterConnectedComponents but leaves the input mesh as
        /// one handle and returns the parts as a handle array.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr SplitByConnectedComponents(IntPtr mesh, int minFaceCount, out int count);
        /// <summary>
        /// Frees the pointer array only. Each handle read from it stays valid and still needs
        /// DestroyNativeMesh.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void FreeHandleArray(IntPtr handles);

        // Structure embedding (cut and fill of a structure into a terrain). Error text goes into errorBuffer.
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern IntPtr EmbedTerrainStructure(IntPtr baseMesh, IntPtr structure, in EmbedTerrainStructureOptions options,
            out int status, StringBuilder errorBuffer, int errorBufferSize);
        /// <summary>
        /// A session holds the base mesh and structure. The update calls then take only the session
        /// plus options, without passing the meshes again.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern IntPtr CreateTerrainStructureEmbedSession(IntPtr baseMesh, IntPtr structure);
        /// <summary>
        /// options goes by in, so the struct crosses by reference and the native side reads it
        /// through a pointer. errorBuffer's capacity must be at least errorBufferSize, because the
        /// marshaler sizes the native buffer from the builder's capacity.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern IntPtr UpdateTerrainStructureEmbedSession(IntPtr session, in EmbedTerrainStructureOptions options,
            out int status, out int topologyReused, StringBuilder errorBuffer, int errorBufferSize);
        /// <summary>The structure transform is a row-major 4×4 matrix (16 doubles).</summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern IntPtr UpdateTerrainStructureEmbedSessionTransformed(IntPtr session, double[] structureTransformRowMajor, int prepareTopology,
            in EmbedTerrainStructureOptions options, out int status, out int topologyReused, StringBuilder errorBuffer, int errorBufferSize);
        /// <summary>
        /// Pairs with CreateTerrainStructureEmbedSession and ends that session handle.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void DestroyTerrainStructureEmbedSession(IntPtr session);

        // Images and canopy
        /// <summary>Spreads colour of 32-bit pixels into neighbouring transparent pixels, <paramref name="padding"/> times.</summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void DilateImage(IntPtr pixels, int width, int height, int padding);
        /// <summary>
        /// Finds tree crowns in a canopy height raster (one byte per pixel, metres). The tree array is freed with
        /// <see cref="FreeCanopyTrees"/>; <paramref name="compactness"/> is the segmentation scale in m/px. Returns 0 on success.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)]
        public static extern int SegmentCanopyCrowns(byte[] heights, int width, int height, double pixelSizeMeters,
            out IntPtr trees, out int treeCount, out double compactness);
        /// <summary>
        /// Takes the pointer SegmentCanopyCrowns wrote to trees. Copy the treeCount records out
        /// first, then call this once for that pointer.
        /// </summary>
        [DllImport(GeometryDll, CallingConvention = Cdecl)] public static extern void FreeCanopyTrees(IntPtr trees);

        /// <summary>
        /// Sequential layout keeps fields in declaration order, so reordering them breaks the
        /// native read. Ten 4-byte fields give 40 bytes with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct EmbedTerrainStructureOptions
        {
            /// <summary>
            /// All angle fields here are in degrees, as their names state.
            /// </summary>
            public float CutAngleDegrees;
            public float FillAngleDegrees;
            public float SnapTolerance;
            public float CornerAngleStepDegrees;
            public float MaxProjectionDistance;
            /// <summary>
            /// Parallel, FuseToe and FuseSegments are ints placed between floats. Each occupies a
            /// 4-byte slot like its neighbours, so the layout has no gaps.
            /// </summary>
            public int Parallel;
            public int FuseToe;
            public float FuseWidth;
            public int FuseSegments;
            public float FusePinch;
        }

        /// <summary>
        /// 16 bytes in all: two int pixel coordinates, then two floats in metres.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SyrarixCanopyTree
        {
            public int PixelX;
            public int PixelY;
            public float HeightMeters;
            public float CrownWidthMeters;
        }

        /// <summary>Counts reported by a distance-based mesh simplification.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DistanceSimplifyStats
        {
            /// <summary>
            /// 8 bytes, two ints. For example, 1200 triangles in and 300 out means a quarter were
            /// kept.
            /// </summary>
            public int InputTriangles;
            public int OutputTriangles;
        }

        // ───────────────────────────── Wind solver (syrarix.Wind.dll) ─────────────────────────────

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void WindComfortProgressCallback(int completed, int total);

        /// <summary>
        /// The message arrives as UTF-8 and becomes a new managed string on each call, so it can be
        /// kept after the callback returns.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void WindComfortLogCallback([MarshalAs(UnmanagedType.LPUTF8Str)] string message);

        /// <summary>
        /// deviceName is filled into the StringBuilder, whose capacity must be at least
        /// deviceNameLength. Free and total sizes come back as UIntPtr, matching a native size_t on
        /// both 32- and 64-bit.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)]
        public static extern int GetCudaDeviceMemoryInfoLBM(out int deviceIndex, StringBuilder deviceName, int deviceNameLength, out UIntPtr freeBytes, out UIntPtr totalBytes);
        /// <summary>
        /// Returns the same free and total pair, without the device index or name.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern int GetCudaMemoryInfoLBM(out UIntPtr freeBytes, out UIntPtr totalBytes);
        /// <summary>
        /// When creation fails there is no handle yet, which is why the matching error export,
        /// GetLastCreateErrorLBM, takes no argument.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)]
        public static extern IntPtr CreateLBM(float physicalWidth, float physicalDepth, float physicalHeight, float cellsPerMeter, float unitScaleFactor,
            [MarshalAs(UnmanagedType.I1)] bool startAveraging);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern IntPtr GetLastCreateErrorLBM();
        /// <summary>
        /// Returns a pointer to a native C string for this handle. Read it with
        /// Marshal.PtrToStringUTF8 and do not free it.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern IntPtr GetLastErrorLBM(IntPtr handle);
        /// <summary>
        /// After this call, no export in this section may receive the IntPtr again.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void DestroyLBM(IntPtr handle);
        /// <summary>
        /// Separate from StartSimulationLBM. Neither returns a status code.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void InitializeLBM(IntPtr handle);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void StartSimulationLBM(IntPtr handle);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void StopSimulationLBM(IntPtr handle);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void PauseSimulationLBM(IntPtr handle);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void ResumeSimulationLBM(IntPtr handle);
        /// <summary>
        /// The iteration counter is an unsigned 64-bit value, so long runs do not wrap as an int
        /// would after about 2.1 billion steps.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern ulong GetIterationLBM(IntPtr handle);
        /// <summary>
        /// Width, height and depth come from three exports. A per-cell count is their product, so
        /// 256 × 128 × 64 = 2 097 152 cells.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern int GetGridWidthLBM(IntPtr handle);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern int GetGridHeightLBM(IntPtr handle);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern int GetGridDepthLBM(IntPtr handle);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern float GetCellSizeMetersLBM(IntPtr handle);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern int GetCurrentRefinementLevelLBM(IntPtr handle);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern int GetNumRefinementsLBM(IntPtr handle);
        /// <summary>
        /// Returns an int rather than a bool, so test it against zero.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern int IsFullyRefinedLBM(IntPtr handle);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern float GetLatticeVelocityLBM(IntPtr handle);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern float GetInletVelocityMpsLBM(IntPtr handle);

        // Inlet and model settings
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetSmagorinskyParamLBM(IntPtr handle, float value);
        /// <summary>
        /// Speed and direction are set by separate calls.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetInletVelocityLBM(IntPtr handle, float velocity);
        /// <summary>
        /// The direction is in radians. A compass angle in degrees must be converted first, so 90°
        /// becomes π/2 ≈ 1.5708.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetInletDirectionRadiansLBM(IntPtr handle, float radians);
        /// <summary>
        /// alpha and zRefMeters are two scalars. SetInletProfileTableLBM takes two parallel arrays
        /// instead.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetInletProfileLBM(IntPtr handle, float alpha, float zRefMeters);
        /// <summary>
        /// heightsMeters and factors are each read for count entries. For example, three heights
        /// with three factors pass count 3.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetInletProfileTableLBM(IntPtr handle, float[] heightsMeters, float[] factors, int count);
        /// <summary>
        /// heightsMeters and sigmaMps are parallel arrays read for count entries each. The two
        /// trailing floats are scalars.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)]
        public static extern void SetInletTurbulenceLBM(IntPtr handle, float[] heightsMeters, float[] sigmaMps, int count, float lengthScaleMeters, float largeScaleShare);
        /// <summary>
        /// The amplitude here is in degrees, unlike the radians taken by
        /// SetInletDirectionRadiansLBM.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetInletMeanderLBM(IntPtr handle, float amplitudeDeg, float periodSeconds);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetWallModelLBM(IntPtr handle, int model, float param);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetPhysicalViscosityLBM(IntPtr handle, float nuSi);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetLatticeVelocityLBM(IntPtr handle, float uLbMagnitude);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetCollisionModelLBM(IntPtr handle, int model);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetNearWallCollisionLBM(IntPtr handle, int mode);
        /// <summary>
        /// enabled is an int and crosses as 4 bytes, not as a one-byte bool.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetHeadlessModeLBM(IntPtr handle, int enabled);

        // Geometry and probes
        [DllImport(WindDll, CallingConvention = Cdecl)]
        public static extern int VoxelizeMeshesLBM(IntPtr handle, IntPtr[] meshes, int meshCount, Vector3f bbMin, Vector3f bbMax, int type);
        /// <summary>
        /// flags needs count bytes, one per cell. count is a ulong, so cell counts beyond int range
        /// can be expressed.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void GetCellFlagsLBM(IntPtr handle, byte[] flags, ulong count);
        /// <summary>positions: count xyz float triples; returns 0 on success.</summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern int SetSelectedPointsLBM(IntPtr handle, IntPtr positions, ulong count);
        /// <summary>
        /// surfaceIds supplies count ints for the points set by SetSelectedPointsLBM.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetSelectedPointSurfaceIdsLBM(IntPtr handle, int[] surfaceIds, ulong count);
        /// <summary>Takes the valid sample points of a CoreMesh rasterized on a width × height grid.</summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetSelectedPointsFromMeshLBM(IntPtr handle, IntPtr coreMesh, int width, int height);
        /// <summary>
        /// Writes one status byte per entry. Size the array from GetNumSelectedLBM.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void GetSelectedPointStatusesLBM(IntPtr handle, byte[] statuses, ulong count);
        /// <summary>
        /// This is the numSelected of the direction-major index used by GetAllDirectionSpeedsLBM.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern ulong GetNumSelectedLBM(IntPtr handle);

        // Results
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern float GetVelocityAtIndexLBM(IntPtr handle, int index);
        /// <summary>
        /// results must hold count floats. GetVelocityAtIndexLBM above returns one value per call,
        /// whereas this fills the whole array in one call.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void GetVelocityResultsLBM(IntPtr handle, float[] results, ulong count);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void GetScalarSpeedResultsLBM(IntPtr handle, float[] results, ulong count);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void GetSpeedSqResultsLBM(IntPtr handle, float[] results, ulong count);
        /// <summary>
        /// Averaging is switched by this pair and also by the startAveraging argument of CreateLBM.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void StartAveragingLBM(IntPtr handle);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void StopAveragingAndResetLBM(IntPtr handle);

        // Particles and trails. Emitters: position, normal, right as float3, size as float2.
        [DllImport(WindDll, CallingConvention = Cdecl)]
        public static extern void EnableParticlesLBM(IntPtr handle, ulong numParticles, float lifespan, Vector3f position, Vector3f normal, Vector3f right, float[] size);
        /// <summary>
        /// Multi-emitter layout: with emitterCount 2, positions, normals and rights hold 6 floats
        /// each and sizes holds 4. Emitter k starts at float 3k, or 2k in sizes.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)]
        public static extern void EnableParticlesMultiLBM(IntPtr handle, ulong numParticles, float lifespan, float[] positions, float[] normals, float[] rights, float[] sizes, int emitterCount);
        /// <summary>
        /// positions holds numSeeds xyz triples. UpdateParticlesPinnedLBM takes the same arguments.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void EnableParticlesPinnedLBM(IntPtr handle, float[] positions, int numSeeds, float lifespan);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void UpdateParticlesPinnedLBM(IntPtr handle, float[] positions, int numSeeds, float lifespan);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void DisableParticlesLBM(IntPtr handle);
        [DllImport(WindDll, CallingConvention = Cdecl)]
        public static extern void EnableSurfaceParticlesLBM(IntPtr handle, ulong numParticles, float lifespan, int trailLength, int textureWidth, int textureHeight);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetSurfaceFlowParamsLBM(IntPtr handle, float flowSpeed, float traceStep);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void RefreshSurfaceTrailsLBM(IntPtr handle);
        /// <summary>
        /// size is a float[] of two values even for one emitter. Position, normal and right cross
        /// as Vector3f structs by value.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)]
        public static extern void UpdateEmitterLBM(IntPtr handle, Vector3f position, Vector3f normal, Vector3f right, float[] size);
        [DllImport(WindDll, CallingConvention = Cdecl)]
        public static extern void UpdateEmittersLBM(IntPtr handle, float[] positions, float[] normals, float[] rights, float[] sizes, int emitterCount);
        /// <summary>colors: count RGBA float quadruples.</summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetColorsLBM(IntPtr handle, IntPtr colors, int count);
        /// <summary>
        /// newCount is a 64-bit particle count, the same type as numParticles in
        /// EnableParticlesLBM.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void ResizeParticlesLBM(IntPtr handle, ulong newCount);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetTrailLengthLBM(IntPtr handle, int length);

        // Wind comfort. StartWindComfortLBM returns 0 ok, 1 no selected points, 2 grid not refined, 3 bad arguments, 4 GPU allocation failed.
        [DllImport(WindDll, CallingConvention = Cdecl)]
        public static extern int StartWindComfortLBM(IntPtr handle, int numDirections, int warmupSteps, int averagingSteps, float[] weights,
            [MarshalAs(UnmanagedType.I1)] bool headedMode);
        /// <summary>
        /// Returns a native string pointer for the last wind-comfort error. Read it without freeing
        /// it.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern IntPtr GetLastWindComfortErrorLBM(IntPtr handle);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void StopWindComfortLBM(IntPtr handle);
        /// <summary>
        /// Returns an int. Completion can be polled here, with GetWindComfortProgressLBM or the
        /// progress callback reporting how far a run has got.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern int IsWindComfortCompleteLBM(IntPtr handle);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern int GetWindComfortProgressLBM(IntPtr handle);
        /// <summary>
        /// With numSelected probes, the direction-major speed array needs directions × numSelected
        /// floats: 16 × 5000 = 80 000. Direction 2, probe 5 with 100 probes sits at 2 × 100 + 5 =
        /// 205.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern int GetWindComfortNumDirectionsLBM(IntPtr handle);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern float GetComfortSpeedAtIndexLBM(IntPtr handle, int index);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void GetComfortResultsLBM(IntPtr handle, float[] results, ulong count);
        /// <summary>Direction-major: index = direction × numSelected + probe.</summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void GetAllDirectionSpeedsLBM(IntPtr handle, float[] results, ulong count);
        /// <summary>
        /// Writes values into the native comfort results, the reverse direction of the Get* calls.
        /// count bounds how many floats are read.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetComfortResultValuesLBM(IntPtr handle, float[] values, ulong count);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void GetComfortCategoryValuesLBM(IntPtr handle, float[] values, ulong count);
        /// <summary>
        /// speeds and sectors are parallel hourly arrays, each numHours long. A non-leap year of
        /// hours is 8760 entries.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetHourlyWindDataLBM(IntPtr handle, float[] speeds, int[] sectors, int numHours);
        /// <summary>
        /// thresholds crosses as a bare pointer. Its length is not passed, so nothing on this side
        /// checks it against standard.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetComfortStandardLBM(IntPtr handle, int standard, float[] thresholds);
        /// <summary>
        /// Keep a reference to the delegate on the managed side for as long as the native side may
        /// call it. Otherwise the garbage collector can collect it and leave a dangling function
        /// pointer. Passing null sends a null function pointer.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetWindComfortProgressCallbackLBM(IntPtr handle, WindComfortProgressCallback? callback);
        /// <summary>
        /// The same delegate lifetime rule as for the progress callback applies to this log
        /// callback.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetWindComfortLogCallbackLBM(IntPtr handle, WindComfortLogCallback? callback);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern int GetLastWarmupStepsLBM(IntPtr handle);

        // UTCI. Per-probe arrays are float; direction factors are 42 floats per probe.
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void EnableUtciModeLBM(IntPtr handle);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void DisableUtciModeLBM(IntPtr handle);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern int IsUtciModeLBM(IntPtr handle);
        /// <summary>
        /// Six scalars for the whole field, in this order: air temperature, relative humidity, DNI,
        /// DHI, GHI and sun altitude. Per-probe inputs come through the pointer setters below.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)]
        public static extern void SetUtciWeatherParamsLBM(IntPtr handle, float airTemp, float relHumidity, float dni, float dhi, float ghi, float sunAltitude);
        /// <summary>
        /// factors is a raw pointer to count floats. Managed arrays must be pinned, or copied to
        /// native memory, for the duration of the call.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetUtciShadowFactorsLBM(IntPtr handle, IntPtr factors, ulong count);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetUtciSVFLBM(IntPtr handle, IntPtr svf, ulong count);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetUtciGroundIrradianceLBM(IntPtr handle, IntPtr groundIrradiance, ulong count);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetUtciGroundAlbedoLBM(IntPtr handle, IntPtr groundAlbedo, ulong count);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetUtciEvaporativeFractionLBM(IntPtr handle, IntPtr evaporativeFraction, ulong count);
        /// <summary>
        /// Each probe carries 42 floats, so 1000 probes need 42 000 floats at this pointer.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetUtciDirectionFactorsLBM(IntPtr handle, IntPtr directionFactors, ulong numProbes);
        /// <summary>
        /// Takes only the handle. All its inputs must already be stored on it through the SetUtci*
        /// calls.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void ComputeUtciLBM(IntPtr handle);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern float GetUtciAtIndexLBM(IntPtr handle, int index);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void GetUtciResultsLBM(IntPtr handle, float[] results, ulong count);

        // AMR and diagnostics
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern int SetAmrParamsLBM(IntPtr handle, int levelCount);
        /// <summary>
        /// level selects one refinement level. Dimensions, cell size and activeCells come back
        /// through out, with activeCells as a 64-bit count.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)]
        public static extern int GetAmrLevelInfoLBM(IntPtr handle, int level, out int dimX, out int dimY, out int dimZ, out float cellSizeMeters, out ulong activeCells);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern ulong GetCellUpdatesLBM(IntPtr handle);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern ulong GetAmrInterfaceCellCountLBM(IntPtr handle);
        /// <summary>
        /// Takes no handle, so memory can be estimated before CreateLBM from the same size
        /// arguments plus levelCount.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)]
        public static extern ulong EstimateAmrMemoryLBM(float physicalWidth, float physicalDepth, float physicalHeight, float cellsPerMeter, float unitScaleFactor, int levelCount);
        /// <summary>Writes up to capacity timings (ms) and returns how many there are.</summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern int GetKernelTimingsLBM(IntPtr handle, float[] timingsMs, int capacity);
        /// <summary>
        /// levels receives one byte per selected point, up to count.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern int GetSelectedPointLevelsLBM(IntPtr handle, byte[] levels, int count);

        // Display interop (OpenGL)
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void RequestDisplayRefreshLBM(IntPtr handle);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void GenerateTextureOnGPULBM(IntPtr handle, int width, int height, float minValue, float maxValue);
        /// <summary>
        /// textureId is an OpenGL texture name. UnregisterResourcesLBM is the export that releases
        /// GL resources registered on this handle.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void RegisterGLTextureLBM(IntPtr handle, uint textureId);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void UpdateTextureFromInteropLBM(IntPtr handle, int width, int height);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void GenerateTrailsOnGPULBM(IntPtr handle, ulong numParticles, int trailLength);
        /// <summary>
        /// vboId is an OpenGL buffer name, registered on the same handle as the texture.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void RegisterTrailVBOLBM(IntPtr handle, uint vboId);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void UpdateTrailsFromInteropLBM(IntPtr handle, ulong numParticles, int trailLength);
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void UnregisterResourcesLBM(IntPtr handle);

        // ───────────────────────────── Ray tracer (syrarix.Raytracing.dll) ─────────────────────────────
        // Colours are packed 32-bit ARGB. Sample transforms are one row-major 3×4 float matrix per mesh. Result codes: 0 ok.

        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern IntPtr EW_GetLastRaytracingError();
        /// <summary>
        /// Same signature as GetCudaDeviceMemoryInfoLBM, answered by the ray-tracing library
        /// instead. deviceName needs capacity of at least deviceNameLength.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern int EW_GetCudaDeviceMemoryInfo(out int deviceIndex, StringBuilder deviceName, int deviceNameLength, out UIntPtr freeBytes, out UIntPtr totalBytes);
        /// <summary>
        /// Every EW_* call that takes a context needs this handle. EW_ReleaseOptixContext ends it.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern IntPtr EW_CreateOptixContext();
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern void EW_ReleaseOptixContext(IntPtr context);

        // Scene
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern uint EW_AttachOptixTriangleMesh(IntPtr context, IntPtr coreMesh);
        /// <summary>
        /// Takes raw arrays instead of a mesh handle. One quad as two triangles is 12 vertex floats
        /// and 6 uint indices.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern uint EW_AttachOptixTriangleMeshWithGeometryCache(IntPtr context, float[] vertices, uint vertexCount, uint[] indices, uint triangleCount);
        /// <summary>Also allocates the mesh's device buffers for a width × height raster: sample points, valid indices, ARGB bitmap, latent values.</summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern uint EW_AttachOptixTriangleMeshWithAlloc(IntPtr context, IntPtr coreMesh, int width, int height,
            out IntPtr validPoints, out IntPtr validIndices, out IntPtr bitmap, out IntPtr latent);
        /// <summary>
        /// geomId is the uint returned by one of the attach calls.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern void EW_DetachOptixMesh(IntPtr context, uint geomId);
        /// <summary>
        /// Takes the same four buffer pointers EW_AttachOptixTriangleMeshWithAlloc handed out, with
        /// that attach's geomId.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern void EW_DetachOptixMeshWithDealloc(IntPtr context, uint geomId, IntPtr validPoints, IntPtr validIndices, IntPtr bitmap, IntPtr latent);
        /// <summary>
        /// The four pointers are passed by ref, so the native side can replace any of them. Keep
        /// the values written back, not the ones passed in.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern void EW_UpdateMeshBuffers(IntPtr coreMesh, int width, int height, ref IntPtr validPoints, ref IntPtr validIndices, ref IntPtr bitmap, ref IntPtr latent);
        /// <summary>
        /// The mask is a single byte, so it holds at most eight bits.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern int EW_SetOptixMeshVisibilityMask(IntPtr context, uint geomId, byte visibilityMask);
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern int EW_SetOptixMeshAlbedo(IntPtr context, uint geomId, float albedo);
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern int EW_SetOptixMeshEvaporativeFraction(IntPtr context, uint geomId, float evaporativeFraction);
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern int EW_SetOptixMeshGasSource(IntPtr context, uint geomId, uint sourceGeomId);
        /// <summary>
        /// transform12 is one row-major 3×4 matrix, with element (row, col) at row × 4 + col; row
        /// 1, column 3 is index 7. Null marshals as a null pointer.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern int EW_SetOptixMeshTransform(IntPtr context, uint geomId, float[]? transform12);
        /// <summary>
        /// Builds a native set from count ids. That set is passed as targetSet or analysisSet
        /// elsewhere and ended with EW_Optix_DestroyTargetSet.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern IntPtr EW_Optix_CreateTargetSet(int[] ids, int count);
        /// <summary>
        /// ids is nullable, so an update may pass null with count 0. The bool result crosses as one
        /// byte.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool EW_Optix_UpdateTargetSet(IntPtr set, int[]? ids, int count);
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern void EW_Optix_DestroyTargetSet(IntPtr set);

        // Queries
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern RayHit EW_IntersectOptixSingle(IntPtr context, float[] origin, float[] direction, float tnear, float tfar);
        /// <summary>
        /// outFlags receives one byte per point, so it must be at least numPoints long.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern void EW_ComputeReceiverExposureMask_Optix(IntPtr context, float[] points, float[] normals, int numPoints, uint selfInstanceId,
            float rayOffset, float sceneMaxZ, float maxCoverDistance, float interMeshContactDistance, float terrainBurialTolerance,
            float receiverNormalZThreshold, byte[] outFlags);
        /// <summary>
        /// skipInstanceIds is nullable and goes with skipCount 0 when null. outShadows is written
        /// in place.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern void EW_ComputeShadowFactors_Optix(IntPtr context, float[] origins, int numPoints, float[] sunDirection, float selfHitThreshold,
            float[] outShadows, uint selfInstanceId, uint[]? skipInstanceIds, int skipCount);
        /// <summary>
        /// directions holds the ray directions for numDirections. hitCounts is a caller-sized uint
        /// array written in place.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern void EW_ComputeSVF_Optix(IntPtr context, float[] origins, int numPoints, float[] directions, int numDirections, float selfHitThreshold,
            uint[] hitCounts, uint selfInstanceId);
        /// <summary>distances: point-major, -1 for a miss.</summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern void EW_ComputeRayDistances_Optix(IntPtr context, float[] origins, int numPoints, float[] directions, int numDirections,
            float tnear, float tfar, float[] distances);
        /// <summary>
        /// Fills four caller arrays in place: three uint count arrays and albedoSums as floats.
        /// directionFactors is nullable and may be null. EW_ComputeRayDistances_Optix above is
        /// point-major: 100 points × 8 directions is 800 floats, with point 3, direction 5 at 3 × 8
        /// + 5 = 29.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern void EW_ComputeRadianceFactors_Optix(IntPtr context, float[] origins, int numPoints, float[] directions, int numDirections,
            float[] sunDirection, float selfHitThreshold, float shadowBias, uint[] sunlitCounts, uint[] shadedCounts, uint[] upperSkyCounts,
            float[] albedoSums, uint selfInstanceId, float[]? directionFactors);
        /// <summary>Casts rays down on a width × height grid; the heights buffer is a device buffer owned by the caller.</summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern int EW_SampleHeightfield_Optix(IntPtr context, float originX, float originY, int width, int height, float cellSize,
            float rayStartZ, float noDataValue, out IntPtr heights);
        /// <summary>
        /// Adds sourceIds beside heights. Both come back as device pointers through out, so copy
        /// them to host memory with the EW_CopyDevice* exports before indexing them.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern int EW_SampleHeightfieldWithIds_Optix(IntPtr context, float originX, float originY, int width, int height, float cellSize,
            float rayStartZ, float noDataValue, out IntPtr heights, out IntPtr sourceIds);
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern int EW_PrepareVerticalRange_Optix(IntPtr context);
        /// <summary>Returns 0 with a range, 1 when nothing lies in the box, other values on error.</summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern int EW_ComputeVerticalRange_Optix(IntPtr context, float minX, float minY, float maxX, float maxY, out float minZ, out float maxZ);

        // Batched analyses over meshes attached with their device buffers
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern void EW_ComputeSkyComponentBatched_Optix(IntPtr context, IntPtr[] meshes, int numMeshes, Vector3f[] directions, int numDirections,
            IntPtr[] deviceSamplePoints, IntPtr[] deviceValidIndices, uint[]? instanceIds, float unitsScale, float skyDenominatorScale,
            float[]? sampleTransforms, int invertNormals, float[] scores, uint[] meshValidCounts, uint[] validIndicesOut);
        /// <summary>
        /// pixelData, widths, heights and deviceBitmaps carry one entry per mesh. colors is a list
        /// of numColors packed ARGB values.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern void EW_ColorizeSkyComponentBatched_Optix(IntPtr context, IntPtr[] meshes, int numMeshes, Vector3f[] directions, int numDirections,
            IntPtr[] pixelData, int[] widths, int[] heights, uint[] colors, int numColors, IntPtr[] deviceBitmaps, IntPtr[] deviceSamplePoints,
            IntPtr[] deviceValidIndices, IntPtr[]? deviceLatents, uint[]? instanceIds, float unitsScale, float skyDenominatorScale, float[]? sampleTransforms,
            int invertNormals, float gradientMin, float gradientMax, int filterActive, float filterMin, float filterMax, uint mutedColor, uint excludedColor,
            float[]? latentMap, uint[] meshValidCounts, uint[] validIndicesOut);
        /// <summary>
        /// Adds maxBounces and albedo to the sky-component argument list and keeps the rest in the
        /// same order.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern void EW_ComputeDaylightFactorBatched_Optix(IntPtr context, IntPtr[] meshes, int numMeshes, Vector3f[] directions, int numDirections,
            IntPtr[] deviceSamplePoints, IntPtr[] deviceValidIndices, uint[]? instanceIds, float unitsScale, float skyDenominatorScale, int maxBounces,
            float albedo, float[]? sampleTransforms, int invertNormals, float[] scores, uint[] meshValidCounts, uint[] validIndicesOut);
        /// <summary>
        /// targetPoints and targetNormals are Vector3f arrays with numTargets entries each.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern void EW_ComputeViewScoreBatched_Optix(IntPtr context, IntPtr[] meshes, int numMeshes, Vector3f[] targetPoints, Vector3f[] targetNormals,
            int numTargets, float sampleWeight, IntPtr[] deviceSamplePoints, IntPtr[] deviceValidIndices, uint[]? instanceIds, float unitsScale,
            float maxDistance, float[]? sampleTransforms, int invertNormals, float[] solidAngles, uint[] meshValidCounts, uint[] validIndicesOut);
        /// <summary>
        /// Here deviceLatents is not nullable, unlike the other colorize calls. Excluded instances
        /// come as a nullable uint array with its own count.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern void EW_ColorizeCutFillBatched_Optix(IntPtr context, IntPtr[] meshes, int numMeshes, IntPtr[] pixelData, int[] widths, int[] heights,
            uint[] colors, int numColors, float translatedZ, float maxDepth, float noDataValue, IntPtr[] deviceBitmaps, IntPtr[] deviceSamplePoints,
            IntPtr[] deviceValidIndices, IntPtr[] deviceLatents, uint[] meshValidCounts, float[]? latentMap, float[]? sampleTransforms,
            uint[]? excludedInstanceIds, int excludedCount);
        /// <summary>
        /// Every parameter marked nullable may be passed as null. The others expect real arrays or
        /// handles. targetSet is a set from EW_Optix_CreateTargetSet.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern void EW_ColorizeOcclusionMapsBatched_Optix(IntPtr context, IntPtr[] meshes, int numMeshes, Vector3f[] directions, int numDirections,
            float[]? directionWeights, float weightedGradientMax, IntPtr[] pixelData, int[] widths, int[] heights, uint[] colors, int numColors,
            IntPtr[] deviceBitmaps, IntPtr[] deviceSamplePoints, IntPtr[] deviceValidIndices, IntPtr[]? deviceLatents, IntPtr[]? dilationMasks,
            float[]? latentMap, uint[]? instanceIds, float unitsScale, IntPtr targetSet, uint[]? hitCounts, uint[]? meshValidCounts,
            uint[]? validIndicesOut, uint[]? selectedHitCounts, float[]? sampleTransforms, int invertNormals, int selectedHitsAddedOnly,
            byte[]? plantingCategoryLut, int plantingMaxBridgedDarkSteps, int plantingMinMixedLitSteps, uint[]? plantingLitMaskOut,
            uint[]? plantingCoverHitsOut);
        /// <summary>
        /// morningColor and afternoonColor are single packed ARGB values rather than a list of
        /// colours.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern void EW_ColorizeOcclusionMapsBatchedDualColor_Optix(IntPtr context, IntPtr[] meshes, int numMeshes, Vector3f[] directions,
            int numDirections, int numMorningDirections, IntPtr[] pixelData, int[] widths, int[] heights, uint morningColor, uint afternoonColor,
            IntPtr[] deviceBitmaps, IntPtr[] deviceSamplePoints, IntPtr[] deviceValidIndices, uint[]? instanceIds, float unitsScale,
            uint[]? morningHitCounts, uint[]? afternoonHitCounts, uint[]? meshValidCounts, uint[]? validIndicesOut, float[]? sampleTransforms,
            int invertNormals);
        /// <summary>The camera frame is given as origin and axes (3 doubles each) with frustum bounds; pixels are 32-bit ARGB.</summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern void EW_RenderShadowMap_Optix(IntPtr context, double[] origin, double[] xAxis, double[] yAxis, double[] zAxis,
            double left, double right, double bottom, double top, double near, [MarshalAs(UnmanagedType.I1)] bool isParallel, float[] cameraToClip,
            float[] sunDirection, IntPtr pixelBuffer, IntPtr depthBuffer, int width, int height, int defaultColor, int selectedColor,
            IntPtr targetSet, IntPtr analysisSet, float unitsScale, int baseColor, int edgeColor, float creaseThreshold, int doubleSidedReceivers,
            float[]? clipPlanes, int clipPlaneCount, int selectedShadowAddedOnly);

        // Device buffers and display interop. The Try* wrappers read a nonzero result as success.
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern int EW_CopyDeviceBufferToHost(IntPtr deviceSource, float[] hostDestination, int count);
        /// <summary>
        /// A separate uint variant exists because each declaration fixes the managed element type.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern int EW_CopyDeviceUIntBufferToHost(IntPtr deviceSource, uint[] hostDestination, int count);
        /// <summary>
        /// Frees device buffers handed out by the EW_* calls. Memory from EW_AllocDeviceBytes goes
        /// back through EW_FreeDeviceBytes instead.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern void EW_FreeDeviceBuffer(IntPtr devicePtr);
        /// <summary>
        /// byteCount is a ulong, so allocations above 4 GB can be expressed.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern IntPtr EW_AllocDeviceBytes(ulong byteCount);
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern void EW_FreeDeviceBytes(IntPtr devicePtr);
        /// <summary>
        /// Both pointers are raw, so the host memory must stay pinned or be native for the whole
        /// call. byteCount counts bytes: 1000 floats is 4000.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern int EW_CopyDeviceBytesToHost(IntPtr devicePtr, IntPtr hostPtr, ulong byteCount);
        /// <summary>
        /// Host-to-device counterpart of EW_CopyDeviceBytesToHost, with the same byte-count rule.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern int EW_CopyHostBytesToDevice(IntPtr hostPtr, IntPtr devicePtr, ulong byteCount);
        /// <summary>
        /// colorTextureId and depthTextureId are OpenGL texture names of width × height.
        /// EW_UnregisterShadowGLTextures drops the registration from the context.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern int EW_RegisterShadowGLTextures(IntPtr context, uint colorTextureId, uint depthTextureId, int width, int height);
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern void EW_UnregisterShadowGLTextures(IntPtr context);
        /// <summary>Returns > 0 when copied, 0 when skipped, &lt; 0 when interop is unavailable.</summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern int EW_CopyDeviceBitmapToGLTexture(IntPtr deviceBitmap, uint textureId, int width, int height);
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern void EW_UnregisterGLBitmapTexture(uint textureId);
        [DllImport(RaytracingDll, CallingConvention = Cdecl)] public static extern int EW_FillUncoveredBitmapPixels(IntPtr deviceBitmap, int width, int height, uint fillColor);
        /// <summary>
        /// lut holds lutLength packed colours. leaveMissingPixels is an int and crosses as 4 bytes.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern int EW_RecolorBitmapFromLatent(IntPtr deviceLatent, IntPtr deviceBitmap, int width, int height, uint[] lut, int lutLength,
            float gradientMin, float gradientMax, int filterActive, float filterMin, float filterMax, uint mutedColor, uint excludedColor, int leaveMissingPixels);
        /// <summary>
        /// Scalar results come back through five out parameters. populationArea is a double.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern int EW_ComputeEarthworksDepthRange(IntPtr deviceLatent, IntPtr deviceValidIndices, IntPtr deviceSampleAreas, int sampleCount,
            int latentLength, float gradientMin, float gradientMax, int filterActive, float filterStart, float filterEnd,
            out int populationCount, out double populationArea, out int visibleCount, out float minDepth, out float maxDepth);
        /// <summary>
        /// binCounts, binAreas and binVolumes are filled in place as int, double and double
        /// respectively.
        /// </summary>
        [DllImport(RaytracingDll, CallingConvention = Cdecl)]
        public static extern int EW_ComputeEarthworksBins(IntPtr deviceLatent, IntPtr deviceValidIndices, IntPtr deviceSampleAreas, int sampleCount,
            int latentLength, float gradientMin, float gradientMax, int filterActive, float filterStart, float filterEnd, float binSize,
            int negativeBins, int positiveBins, int[] binCounts, double[] binAreas, double[] binVolumes);

        // ───────────────────────────── Stormwater (syrarix.Stormwater.dll) ─────────────────────────────
        // Grids are row-major width × height floats. Result codes: 0 ok.

        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern IntPtr StormwaterCreate();
        /// <summary>
        /// Initialize fixes width and height. Later grid arrays without a length parameter must
        /// hold width × height floats: 200 × 150 = 30 000, with cell (x 3, y 2) at 2 × 200 + 3 =
        /// 403.
        /// </summary>
        [DllImport(StormwaterDll, CallingConvention = Cdecl)]
        public static extern int StormwaterInitialize(IntPtr handle, float[] terrain, int width, int height, float cellSize, float timestep, float roughness);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern void StormwaterDestroy(IntPtr handle);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern IntPtr StormwaterGetLastError();
        /// <summary>
        /// surfaceTypes holds one byte per cell. width and height are passed again alongside it.
        /// </summary>
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterSetSurfaceTypes(IntPtr handle, byte[] surfaceTypes, int width, int height);
        /// <summary>
        /// Simulation time is a double, whereas StormwaterGetIteration returns an int.
        /// </summary>
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern double StormwaterGetSimulationTime(IntPtr handle);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterGetIteration(IntPtr handle);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterStep(IntPtr handle);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterStepN(IntPtr handle, int count);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterIsStepBatchComplete(IntPtr handle);
        /// <summary>
        /// depth has no length parameter, so it must already hold the full width × height grid.
        /// </summary>
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterGetWaterDepth(IntPtr handle, float[] depth);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterGetMaxWaterDepth(IntPtr handle, float[] depth);
        /// <summary>
        /// Host-to-device counterpart of StormwaterGetWaterDepth, with the same grid size.
        /// </summary>
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterUploadWaterDepth(IntPtr handle, float[] depth);
        /// <summary>
        /// qx and qy are two separate grids, each width × height floats.
        /// </summary>
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterGetWaterMomentum(IntPtr handle, float[] qx, float[] qy);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterUploadWaterMomentum(IntPtr handle, float[] qx, float[] qy);
        /// <summary>
        /// validMask holds one byte per cell, and length says how many bytes are read.
        /// </summary>
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterSetStatisticsMask(IntPtr handle, byte[] validMask, int length);
        /// <summary>
        /// histogram must hold bucketCount ints. populationCount comes back through out.
        /// </summary>
        [DllImport(StormwaterDll, CallingConvention = Cdecl)]
        public static extern int StormwaterComputeStatistics(IntPtr handle, int velocityMode, float minDepthMeters, float bucketOrigin, float bucketWidth,
            int bucketCount, float filterGradientMin, float filterGradientMax, int filterActive, float filterStart, float filterEnd,
            int[] histogram, out int populationCount);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterSetOpenBoundaries(IntPtr handle);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterSetDepthRange(IntPtr handle, float maxDepthMeters);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterSetVelocityRange(IntPtr handle, float maxVelocityMps);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterSetRainRate(IntPtr handle, float rateMillimetersPerHour);
        /// <summary>rgba: count RGBA float quadruples.</summary>
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterSetColorTable(IntPtr handle, float[] rgba, int count);
        /// <summary>
        /// Replaces the terrain from a host grid. The FromDevice variant takes a device pointer
        /// instead, and the Region variant writes a sub-rectangle.
        /// </summary>
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterUpdateTerrain(IntPtr handle, float[] terrain, int width, int height);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterUpdateTerrainFromDevice(IntPtr handle, IntPtr deviceTerrain, int width, int height);
        /// <summary>
        /// regionTerrain holds regionWidth × regionHeight floats for the rectangle at (regionX,
        /// regionY). A 10 × 4 region needs 40 floats.
        /// </summary>
        [DllImport(StormwaterDll, CallingConvention = Cdecl)]
        public static extern int StormwaterUpdateTerrainRegion(IntPtr handle, float[] regionTerrain, int regionX, int regionY, int regionWidth, int regionHeight);

        // Snapshots
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterCreateSnapshotBuffer(IntPtr handle, double intervalSeconds, double maxDurationSeconds);
        /// <summary>
        /// Takes the solver handle, not a separate buffer handle, so the snapshot buffer lives on
        /// the solver.
        /// </summary>
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern void StormwaterDestroySnapshotBuffer(IntPtr handle);
        /// <summary>
        /// Bounds the index argument of the three snapshot readers below.
        /// </summary>
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterGetSnapshotCount(IntPtr handle);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern double StormwaterGetSnapshotTime(IntPtr handle, int index);
        /// <summary>
        /// depth must hold the full grid, as for StormwaterGetWaterDepth.
        /// </summary>
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterGetSnapshotDepth(IntPtr handle, int index, float[] depth);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterGetSnapshotMomentum(IntPtr handle, int index, float[] qx, float[] qy);

        // Display interop and flowlines
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern void StormwaterRegisterGLTexture(IntPtr handle, uint textureId);
        /// <summary>
        /// vboId is an OpenGL buffer name. StormwaterUnregisterResources releases both this and the
        /// texture registration.
        /// </summary>
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern void StormwaterRegisterGLVertexBuffer(IntPtr handle, uint vboId);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern void StormwaterColorizeDepthOnGPU(IntPtr handle);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern void StormwaterColorizeVelocityOnGPU(IntPtr handle);
        /// <summary>
        /// cellSize is passed again here rather than read back from the initialized handle.
        /// </summary>
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern void StormwaterComputeVerticesOnGPU(IntPtr handle, float cellSize);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern void StormwaterUpdateTextureFromInterop(IntPtr handle);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern void StormwaterUpdateVertexBufferFromInterop(IntPtr handle);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern void StormwaterUnregisterResources(IntPtr handle);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern void StormwaterEnableFlowlines(IntPtr handle, int particleCount, int trailLength);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern void StormwaterDisableFlowlines(IntPtr handle);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern void StormwaterResizeFlowlines(IntPtr handle, int newCount);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern void StormwaterSetFlowlineTrailLength(IntPtr handle, int trailLength);
        /// <summary>
        /// dtAdvect is its own step argument, separate from the timestep given to
        /// StormwaterInitialize.
        /// </summary>
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern void StormwaterAdvectFlowlines(IntPtr handle, float dtAdvect);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern void StormwaterGenerateFlowlineTrails(IntPtr handle);
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern void StormwaterRespawnFlowlines(IntPtr handle);
        /// <summary>
        /// Returns an int result, unlike the void GL registration calls above.
        /// </summary>
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterRegisterFlowlineVBO(IntPtr handle, uint vboId);
        /// <summary>Returns the number of vertices written, 0 or less when nothing was updated.</summary>
        [DllImport(StormwaterDll, CallingConvention = Cdecl)] public static extern int StormwaterUpdateFlowlineVBOFromInterop(IntPtr handle);

        // ───────────────────────────── Point-cloud assets (syrarix.PointCloud.dll) ─────────────────────────────
        // Jpc* calls returning int give nonzero on success; page reads return the point count read, negative on error.
        // Colours are Rhino colour refs (0x00BBGGRR); visual attributes pack RGB with the class in the high byte.

        public sealed class JpcAssetHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            /// <summary>
            /// base(true) marks the wrapper as owning the pointer, so disposal or finalization
            /// calls ReleaseHandle once.
            /// </summary>
            public JpcAssetHandle() : base(true) { }
            /// <summary>
            /// The runtime skips ReleaseHandle for 0 and -1, which this base class treats as
            /// invalid, so a failed open is never closed.
            /// </summary>
            protected override bool ReleaseHandle()
            {
                // handle is the raw pointer the marshaler stored when JpcOpenAsset returned.
                JpcCloseAsset(handle);
                // JpcCloseAsset returns nothing, so success is reported unconditionally.
                return true;
            }
        }

        /// <summary>
        /// Same ownership pattern as JpcAssetHandle, releasing through JpcDestroyAssetStreamWriter.
        /// </summary>
        public sealed class JpcAssetWriterHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public JpcAssetWriterHandle() : base(true) { }
            protected override bool ReleaseHandle()
            {
                // Runs whether or not JpcFinishAssetStreamWriter was called, so disposal alone
                // also destroys a writer that was never finished.
                JpcDestroyAssetStreamWriter(handle);
                return true;
            }
        }

        /// <summary>
        /// 16 bytes: the GUID as two 64-bit halves, low first.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct JpcGuidC
        {
            public ulong Lo;
            public ulong Hi;
        }

        /// <summary>
        /// 48 bytes: the minimum corner, then the maximum corner, all doubles.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct JpcBoundsC
        {
            public double MinX, MinY, MinZ;
            public double MaxX, MaxY, MaxZ;
        }

        /// <summary>
        /// With default packing: StructSize at 0, TargetPointsPerPage at 4, PointCount at 8,
        /// Spacing at 16 and AssetGuid at 24, for 40 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct JpcGeneratedOptionsC
        {
            public uint StructSize;
            public uint TargetPointsPerPage;
            public ulong PointCount;
            public double Spacing;
            public JpcGuidC AssetGuid;
        }

        /// <summary>
        /// Three uints then a ulong: the runtime pads 4 bytes after SortSpatially so PointCount
        /// lands at 16 and AssetGuid at 24, for 40 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct JpcArrayAssetOptionsC
        {
            public uint StructSize;
            public uint TargetPointsPerPage;
            /// <summary>
            /// SortSpatially is a uint and takes 4 bytes, not a one-byte bool.
            /// </summary>
            public uint SortSpatially;
            public ulong PointCount;
            public JpcGuidC AssetGuid;
        }

        /// <summary>
        /// Three uints, 4 bytes of padding, then the 8-aligned GUID at 16, for 32 bytes in total.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct JpcStreamWriterOptionsC
        {
            public uint StructSize;
            public uint TargetPointsPerPage;
            public uint SortSpatially;
            public JpcGuidC AssetGuid;
        }

        /// <summary>
        /// Offsets: AssetGuid at 0, versions at 16 and 20, four ulongs from 24 to 48, and Bounds at
        /// 56, for 104 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct JpcAssetInfoC
        {
            public JpcGuidC AssetGuid;
            public uint VersionMajor;
            public uint VersionMinor;
            public ulong FeatureFlags;
            public ulong PointCount;
            public ulong PageCount;
            public ulong NodeCount;
            public JpcBoundsC Bounds;
        }

        /// <summary>Positions of a page are stored quantized: world = origin + scale × stored value.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct JpcPageInfoC
        {
            /// <summary>
            /// Layout: four ulongs at 0–31, Bounds at 32–79, origin at 80–103, scale at 104–127,
            /// three stream sizes at 128–151, MinZ at 152, MaxZ at 160, LodLevel at 168 and
            /// GeometricError at 172. That is 176 bytes with no padding.
            /// </summary>
            public ulong PageId;
            public ulong NodeId;
            public ulong FirstPointId;
            public ulong PointCount;
            public JpcBoundsC Bounds;
            /// <summary>
            /// Worked example: origin 500, scale 0.001 and a stored value of 2500 give 500 + 0.001
            /// × 2500 = 502.5.
            /// </summary>
            public double OriginX, OriginY, OriginZ;
            public double ScaleX, ScaleY, ScaleZ;
            public ulong PositionStreamSize;
            public ulong PointIdStreamSize;
            public ulong VisualStreamSize;
            public double MinZ;
            public double MaxZ;
            public uint LodLevel;
            public float GeometricError;
        }

        /// <summary>
        /// Returns a native string pointer as nint. Read it with Marshal.PtrToStringUTF8 and leave
        /// it unfreed.
        /// </summary>
        [DllImport(PointCloudDll, CallingConvention = Cdecl)] public static extern nint JpcGetLastError();
        /// <summary>
        /// The marshaler builds the JpcAssetHandle from the returned pointer. Check IsInvalid
        /// before use, since a zero return gives a handle that never closes.
        /// </summary>
        [DllImport(PointCloudDll, CallingConvention = Cdecl)] public static extern JpcAssetHandle JpcOpenAsset([MarshalAs(UnmanagedType.LPUTF8Str)] string path);
        /// <summary>
        /// Declared with IntPtr so ReleaseHandle can pass its raw field. Holders of a
        /// JpcAssetHandle dispose the handle rather than calling this, so the asset is not closed
        /// twice.
        /// </summary>
        [DllImport(PointCloudDll, CallingConvention = Cdecl)] public static extern void JpcCloseAsset(IntPtr asset);
        /// <summary>
        /// ref passes the options struct by pointer, so the native side can also write into it.
        /// </summary>
        [DllImport(PointCloudDll, CallingConvention = Cdecl)]
        public static extern int JpcCreateGeneratedAsset([MarshalAs(UnmanagedType.LPUTF8Str)] string path, ref JpcGeneratedOptionsC options);
        /// <summary>
        /// There is no count parameter, so the point count comes from options.PointCount. 1000
        /// points need 3000 position doubles, plus 1000 colour refs and 1000 class values.
        /// </summary>
        [DllImport(PointCloudDll, CallingConvention = Cdecl)]
        public static extern int JpcCreateAssetFromXyzRgbClass([MarshalAs(UnmanagedType.LPUTF8Str)] string path, ref JpcArrayAssetOptionsC options,
            double[] positionsXyz, int[] colorRefs, double[] classValues);
        /// <summary>
        /// The marshaler reference-counts a SafeHandle argument for the duration of the call, so
        /// the asset cannot be released while the call runs.
        /// </summary>
        [DllImport(PointCloudDll, CallingConvention = Cdecl)] public static extern int JpcGetAssetInfo(JpcAssetHandle asset, out JpcAssetInfoC info);
        /// <summary>
        /// pageIndex ranges over the asset's pages, of which JpcAssetInfoC.PageCount reports the
        /// total.
        /// </summary>
        [DllImport(PointCloudDll, CallingConvention = Cdecl)] public static extern int JpcGetPageInfo(JpcAssetHandle asset, ulong pageIndex, out JpcPageInfoC info);
        /// <summary>Positions relative to the page origin, xyz floats.</summary>
        [DllImport(PointCloudDll, CallingConvention = Cdecl)]
        public static extern long JpcReadPagePositionsF32(JpcAssetHandle asset, ulong pageIndex, float[] positions, ulong capacity);
        [DllImport(PointCloudDll, CallingConvention = Cdecl)] public static extern long JpcReadPagePointIdsU64(JpcAssetHandle asset, ulong pageIndex, ulong[] ids, ulong capacity);
        /// <summary>
        /// The class sits in the high byte, read as value &gt;&gt; 24. For example, 0x0500FF00
        /// carries class 5.
        /// </summary>
        [DllImport(PointCloudDll, CallingConvention = Cdecl)] public static extern long JpcReadPageVisualAttributes(JpcAssetHandle asset, ulong pageIndex, uint[] values, ulong capacity);
        /// <summary>Every sampleStride-th point of a page: positions relative to the page origin and visual attributes.</summary>
        [DllImport(PointCloudDll, CallingConvention = Cdecl)]
        public static extern long JpcReadPageF32RgbClass(JpcAssetHandle asset, ulong pageIndex, uint sampleStride, float[] positions, uint[] visuals, ulong capacity);
        /// <summary>
        /// Takes the same arguments as JpcReadPageF32RgbClass. With sampleStride 4, a 1000-point
        /// page yields 250 points, needing 750 position floats.
        /// </summary>
        [DllImport(PointCloudDll, CallingConvention = Cdecl)]
        public static extern long JpcReadPageRenderF32RgbClass(JpcAssetHandle asset, ulong pageIndex, uint sampleStride, float[] positions, uint[] visuals, ulong capacity);
        /// <summary>
        /// Returns its handle the way JpcOpenAsset does, so the same IsInvalid check applies.
        /// </summary>
        [DllImport(PointCloudDll, CallingConvention = Cdecl)]
        public static extern JpcAssetWriterHandle JpcCreateAssetStreamWriter([MarshalAs(UnmanagedType.LPUTF8Str)] string path, ref JpcStreamWriterOptionsC options);
        /// <summary>
        /// pointCount sets how many entries are read from each array. colorRefs use 0x00BBGGRR, so
        /// pure red is 0x000000FF and pure blue is 0x00FF0000.
        /// </summary>
        [DllImport(PointCloudDll, CallingConvention = Cdecl)]
        public static extern int JpcAssetStreamWriterAddXyzRgbClass(JpcAssetWriterHandle writer, double[] positionsXyz, int[] colorRefs, double[] classValues, ulong pointCount);
        /// <summary>
        /// Finishing and destroying are separate steps. Disposing the handle afterwards still runs
        /// JpcDestroyAssetStreamWriter.
        /// </summary>
        [DllImport(PointCloudDll, CallingConvention = Cdecl)] public static extern int JpcFinishAssetStreamWriter(JpcAssetWriterHandle writer);
        /// <summary>
        /// Declared with IntPtr for use from ReleaseHandle. Holders of a JpcAssetWriterHandle
        /// dispose it rather than calling this directly.
        /// </summary>
        [DllImport(PointCloudDll, CallingConvention = Cdecl)] public static extern void JpcDestroyAssetStreamWriter(IntPtr writer);
        /// <summary>
        /// Bound to WindDll like the other *LBM exports. safety is an int and crosses as 4 bytes.
        /// </summary>
        [DllImport(WindDll, CallingConvention = Cdecl)] public static extern void SetComfortSafetyModeLBM(IntPtr handle, int safety);
    }
}
