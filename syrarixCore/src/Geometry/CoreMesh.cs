using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;


namespace syrarix.Core.Geometry
{
    /// <summary>
    /// Represents a 3D mesh (Vertex-Indexed) completely off-loaded to native unmanaged C++ memory.
    /// This allows fast interop with Grasshopper/Rhino without allocating C# List&lt;Point3d&gt; GC arrays.
    /// </summary>
    public class CoreMesh : IDisposable
    {
        /// <summary>Roof shape codes taken by <see cref="CreateBuildingWithRoof"/> and the native kernel.</summary>
        public static class RoofType
        {
            public const int Flat = 0;
            public const int Gabled = 1;
            public const int Hipped = 2;
            public const int Pyramidal = 3;
            public const int Dome = 4;
            public const int Cone = 5;
        }

        private IntPtr _nativePtr;
        private bool _disposed;

        public IntPtr NativePtr => _nativePtr;

        /// <summary>XYZ world coordinate range — no collision with UV range.</summary>
        public BoundingBox BoundingBoxWorld
        {
            get
            {
                if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
                NativeMethods.GetWorldBoundingBox(_nativePtr, out BoundingBox bbox);
                return bbox;
            }
        }

        /// <summary>UV coordinate range only.</summary>
        public BoundingBox BoundingBoxUV
        {
            get
            {
                if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
                NativeMethods.GetUVBoundingBox(_nativePtr, out BoundingBox bbox);
                return bbox;
            }
        }

        // --- Raw Unmanaged Data Access for GH ---

        /// <summary>
        /// Gets the raw unmanaged memory pointer for the vertices array.
        /// Length is VertexCount * sizeof(float) * 3. Vertex format: [X, Y, Z, X, Y, Z, ...]
        /// </summary>
        public IntPtr VertexPointer
        {
            get
            {
                if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
                return NativeMethods.GetVertexPointer(_nativePtr);
            }
        }

        public int VertexCount
        {
            get
            {
                if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
                return NativeMethods.GetVertexCount(_nativePtr);
            }
        }

        /// <summary>
        /// The Rhino-compliant index array for Mesh.Vertices.Set(verts, indices).
        /// Preserves Quads. Quad indices are packed as valid Quads (4 ints), Triangles as (3 ints).
        /// Format: [v0, v1, v2, v3, v0, v1, v2, ...]
        /// </summary>
        public IntPtr RhinoIndexPointer
        {
            get
            {
                if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
                return NativeMethods.GetRhinoIndexPointer(_nativePtr);
            }
        }

        /// <summary>
        /// Total number of 32-bit integers in the RhinoIndexPointer array.
        /// e.g. 4 Quads + 2 Tris = (4*4 + 2*3) = 22 Integers
        /// </summary>
        public int RhinoIndexCount
        {
            get
            {
                if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
                return NativeMethods.GetRhinoIndexCount(_nativePtr);
            }
        }

        /// <summary>
        /// The unbroken dense triangle index array.
        /// Every grid cell is strictly represented by two triangles, ensuring 0 data loss 
        /// for analytical algorithms like Ray Tracing and Laplacian smoothers.
        /// </summary>
        public IntPtr TriangleIndexPointer
        {
            get
            {
                if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
                return NativeMethods.GetTriangleIndexPointer(_nativePtr);
            }
        }

        public int TriangleCount
        {
            get
            {
                if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
                return NativeMethods.GetTriangleCount(_nativePtr);
            }
        }

        public EmbeddedFaceKind[] EmbeddedFaceKinds
        {
            get
            {
                if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
                // The kind array and both source-face arrays share this one count, so all three
                // line up per embedded face.
                int count = NativeMethods.GetEmbeddedFaceKindCount(_nativePtr);
                IntPtr ptr = NativeMethods.GetEmbeddedFaceKinds(_nativePtr);
                if (count <= 0 || ptr == IntPtr.Zero)
                    return Array.Empty<EmbeddedFaceKind>();

                // Native kinds are one byte each; they are copied as bytes and then cast so the
                // enum's underlying type does not have to match the native width.
                byte[] raw = new byte[count];
                System.Runtime.InteropServices.Marshal.Copy(ptr, raw, 0, count);
                EmbeddedFaceKind[] kinds = new EmbeddedFaceKind[count];
                for (int i = 0; i < count; i++) kinds[i] = (EmbeddedFaceKind)raw[i];
                return kinds;
            }
        }

        public int[] EmbeddedSourceBaseFaces => CopyEmbeddedSourceFaces(NativeMethods.GetEmbeddedSourceBaseFaces);

        public int[] EmbeddedSourceStructureFaces => CopyEmbeddedSourceFaces(NativeMethods.GetEmbeddedSourceStructureFaces);

        private int[] CopyEmbeddedSourceFaces(Func<IntPtr, IntPtr> pointerGetter)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            // The source-face arrays use the embedded-face-kind count as their length, so index i
            // in each array refers to the same embedded face.
            int count = NativeMethods.GetEmbeddedFaceKindCount(_nativePtr);
            IntPtr ptr = pointerGetter(_nativePtr);
            if (count <= 0 || ptr == IntPtr.Zero) return Array.Empty<int>();

            int[] values = new int[count];
            System.Runtime.InteropServices.Marshal.Copy(ptr, values, 0, count);
            return values;
        }

        /// <summary>
        /// Stored per-vertex unit normals pointer.
        /// Format: [nx, ny, nz, nx, ny, nz, ...].
        /// </summary>
        public IntPtr NormalPointer
        {
            get
            {
                if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
                return NativeMethods.GetNormalPointer(_nativePtr);
            }
        }

        /// <summary>Number of stored normals (should equal VertexCount).</summary>
        public int StoredNormalCount
        {
            get
            {
                if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
                return NativeMethods.GetStoredNormalCount(_nativePtr);
            }
        }

        /// <summary>
        /// Lazily creates normal and triangle buffers needed by high-throughput viewport paths.
        /// This keeps normal solver calls cheap while ensuring the first draw has all render arrays.
        /// </summary>
        public void EnsureRenderData()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            // These getters are called only for their side effect: they build the render buffers
            // lazily on first access, and the returned pointers are discarded.
            NativeMethods.GetVertexPointer(_nativePtr);
            NativeMethods.GetTriangleIndexPointer(_nativePtr);
            NativeMethods.GetNormalPointer(_nativePtr);
        }

        // --- UV & Advanced Geometry Interface ---

        public IntPtr UVPointer
        {
            get
            {
                if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
                return NativeMethods.GetUVPointer(_nativePtr);
            }
        }

        public int UVCount
        {
            get
            {
                if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
                return NativeMethods.GetUVCount(_nativePtr);
            }
        }


        /// <summary>
        /// Number of valid sample points currently held by the native mesh.
        /// </summary>
        public int ValidPointCount
        {
            get
            {
                if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
                return NativeMethods.GetValidPointCount(_nativePtr);
            }
        }

        public void SetUVs(float[] uvs)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            // The count sent is pairs of floats, e.g. 10 floats give 5 UVs; a null array throws
            // NullReferenceException here before the native call.
            NativeMethods.SetUVs(_nativePtr, uvs, uvs.Length / 2);
        }

        /// <summary>
        /// Returns the unmanaged memory pointer of valid points (No data copy, O(1)).
        /// Short-lived use immediately; do not free.
        /// Format: [X, Y, Z, X, Y, Z, ...]
        /// </summary>
        public IntPtr GetValidPointsPointer()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            return NativeMethods.GetValidPoints(_nativePtr);
        }

        /// <summary>
        /// Returns valid point coordinates as a managed float array.
        /// After ApplyValidSampleFilters, returns intersection with the current SlotMask.
        /// </summary>
        public float[] GetValidPoints()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            // ValidPointCount throws the same disposed exception, so this early check only makes
            // the failure point clear.
            int count = ValidPointCount;
            if (count <= 0) return System.Array.Empty<float>();
            IntPtr ptr = NativeMethods.GetValidPoints(_nativePtr);
            if (ptr == IntPtr.Zero) return System.Array.Empty<float>();
            // Three floats per valid point, e.g. 100 points copy 300 floats.
            var result = new float[count * 3];
            System.Runtime.InteropServices.Marshal.Copy(ptr, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// Returns valid normals as a managed float array.
        /// After ApplyValidSampleFilters, returns intersection with the current SlotMask.
        /// </summary>
        public float[] GetValidNormals()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            int count = ValidPointCount;
            if (count <= 0) return System.Array.Empty<float>();
            IntPtr ptr = NativeMethods.GetValidNormals(_nativePtr);
            if (ptr == IntPtr.Zero) return System.Array.Empty<float>();
            var result = new float[count * 3];
            System.Runtime.InteropServices.Marshal.Copy(ptr, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// Returns the raw native normal buffer without copying. Valid until CoreMesh is disposed.
        /// </summary>
        public unsafe ReadOnlySpan<float> GetValidNormalSpan()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            int count = ValidPointCount;
            if (count <= 0) return ReadOnlySpan<float>.Empty;
            IntPtr ptr = NativeMethods.GetValidNormals(_nativePtr);
            // The span points straight into native memory; it is invalid after Dispose or after
            // any call that changes the native valid-point buffers, such as
            // ApplyValidSampleFilters or ResetValidSampleFilters.
            return ptr != IntPtr.Zero ? new ReadOnlySpan<float>((void*)ptr, count * 3) : ReadOnlySpan<float>.Empty;
        }

        /// <summary>
        /// Returns original GH mesh vertex indices for valid points.
        /// Useful when passing results to Grasshopper gate/filter components.
        /// Format: [i0, i1, i2, ...]
        /// </summary>
        public int[] GetValidIndices()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            int count = ValidPointCount;
            if (count <= 0) return System.Array.Empty<int>();
            IntPtr ptr = NativeMethods.GetValidIndices(_nativePtr);
            if (ptr == IntPtr.Zero) return System.Array.Empty<int>();
            var result = new int[count];
            Marshal.Copy(ptr, result, 0, count);
            return result;
        }

        /// <summary>
        /// Returns the raw native valid-index buffer without copying. Valid until CoreMesh is disposed.
        /// Indices reference the original mesh vertex ordering.
        /// </summary>
        public unsafe ReadOnlySpan<int> GetValidIndexSpan()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            int count = ValidPointCount;
            if (count <= 0) return ReadOnlySpan<int>.Empty;
            IntPtr ptr = NativeMethods.GetValidIndices(_nativePtr);
            // The span aliases native memory and must not outlive the mesh or a later filter
            // change.
            return ptr != IntPtr.Zero ? new ReadOnlySpan<int>((void*)ptr, count) : ReadOnlySpan<int>.Empty;
        }

        /// <summary>
        /// Returns area weights for valid points.
        /// </summary>
        public float[] GetValidAreaWeights()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            int count = ValidPointCount;
            if (count <= 0) return System.Array.Empty<float>();
            IntPtr ptr = NativeMethods.GetValidAreaWeights(_nativePtr);
            if (ptr == IntPtr.Zero) return System.Array.Empty<float>();
            var result = new float[count];
            Marshal.Copy(ptr, result, 0, count);
            return result;
        }

        /// <summary>
        /// Returns the raw native valid area-weight buffer without copying. Valid until Dispose.
        /// </summary>
        public unsafe ReadOnlySpan<float> GetValidAreaWeightSpan()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            int count = ValidPointCount;
            if (count <= 0) return ReadOnlySpan<float>.Empty;
            IntPtr ptr = NativeMethods.GetValidAreaWeights(_nativePtr);
            // The span aliases native memory; one float per valid point, e.g. 100 points give a
            // span of length 100.
            return ptr != IntPtr.Zero ? new ReadOnlySpan<float>((void*)ptr, count) : ReadOnlySpan<float>.Empty;
        }

        // --- Projected-grid void-fill candidate generation ---

        /// <summary>
        /// Quantizes the (projected-footprint) valid anchors onto a view-aligned square grid
        /// of <paramref name="spacing"/>, optionally with deterministic per-bucket jitter, and
        /// keeps at most one anchor per occupied bucket.
        /// </summary>
        public int RasterizeProjectedVegetationGrid(float spacing, int distributionSeed, float jitter, float normalZThreshold,
                                                    out int minI, out int minJ, out int countJ)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            return NativeMethods.RasterizeProjectedVegetationGrid(
                _nativePtr, spacing, distributionSeed, jitter, normalZThreshold, out minI, out minJ, out countJ);
        }

        // --- Unfiltered getters (pre-filter anchors, for diagnostics) ---

        public float[] GetUnfilteredValidPoints()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            // The unfiltered getters use their own count, which can differ from ValidPointCount
            // after ApplyValidSampleFilters.
            int count = NativeMethods.GetUnfilteredValidPointCount(_nativePtr);
            if (count <= 0) return System.Array.Empty<float>();
            IntPtr ptr = NativeMethods.GetUnfilteredValidPoints(_nativePtr);
            if (ptr == IntPtr.Zero) return System.Array.Empty<float>();
            var result = new float[count * 3];
            Marshal.Copy(ptr, result, 0, result.Length);
            return result;
        }

        public float[] GetUnfilteredValidNormals()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            int count = NativeMethods.GetUnfilteredValidPointCount(_nativePtr);
            if (count <= 0) return System.Array.Empty<float>();
            IntPtr ptr = NativeMethods.GetUnfilteredValidNormals(_nativePtr);
            if (ptr == IntPtr.Zero) return System.Array.Empty<float>();
            var result = new float[count * 3];
            Marshal.Copy(ptr, result, 0, result.Length);
            return result;
        }

        public int[] GetUnfilteredValidIndices()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            int count = NativeMethods.GetUnfilteredValidPointCount(_nativePtr);
            if (count <= 0) return System.Array.Empty<int>();
            IntPtr ptr = NativeMethods.GetUnfilteredValidIndices(_nativePtr);
            if (ptr == IntPtr.Zero) return System.Array.Empty<int>();
            var result = new int[count];
            Marshal.Copy(ptr, result, 0, count);
            return result;
        }

        public int ApplyValidSampleFilters(float minAngleDeg, float maxAngleDeg, byte[] eligibilityMask)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            // A null mask is passed with length 0, so the native side can tell "no mask" from a
            // mask it should index.
            int maskLen = eligibilityMask != null ? eligibilityMask.Length : 0;
            return NativeMethods.ApplyValidSampleFilters(_nativePtr, minAngleDeg, maxAngleDeg, eligibilityMask, maskLen);
        }

        /// <summary>
        /// Removes the SlotMask set via ApplyValidSampleFilters.
        /// Instead of clearing or re-running the whole pipeline, reverts to the original SampleObject output.
        /// </summary>
        /// <returns>Restored SampleObject point count.</returns>
        public int ResetValidSampleFilters()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            return NativeMethods.ResetValidSampleFilters(_nativePtr);
        }

        public CoreMesh(IntPtr ptr)
        {
            // A zero pointer is turned away so that every live instance wraps a real native mesh;
            // factories check for zero first and return null instead.
            if (ptr == IntPtr.Zero)
                throw new ArgumentException("Invalid native pointer.");
            _nativePtr = ptr;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Native memory is released on both the Dispose and finalizer paths, since it is unmanaged
        /// and needs no managed objects to free it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // The pointer is zeroed after destruction so a second Dispose or the finalizer
                // never frees it twice.
                if (_nativePtr != IntPtr.Zero)
                {
                    NativeMethods.DestroyNativeMesh(_nativePtr);
                    _nativePtr = IntPtr.Zero;
                }
                _disposed = true;
            }
        }

        ~CoreMesh()
        {
            Dispose(false);
        }

        /// <summary>
        /// Performs a Barycentric UV lookup for a specific point on the mesh surface.
        /// </summary>
        /// <param name="faceIndex">The index of the triangle face.</param>
        /// <param name="u">First barycentric weight.</param>
        /// <param name="v">Second barycentric weight.</param>
        /// <param name="uvU">Output U coordinate.</param>
        /// <param name="uvV">Output V coordinate.</param>
        public void GetUVAtFace(uint faceIndex, float u, float v, out float uvU, out float uvV)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));

            NativeMethods.GetInterpolatedUV(_nativePtr, faceIndex, u, v, out uvU, out uvV);
        }

        /// <summary>
        /// Packs the mesh UVs into a canonical [0, 1] unit atlas tile.
        /// Uses the grid-aligned packer when <paramref name="gridAlignment"/> is positive.
        /// </summary>
        /// <param name="padding">The padding between UV islands.</param>
        /// <param name="rotate">Enable 90-degree rotation for tighter packing.</param>
        public void PackUVs(float padding, bool rotate = true, float gridAlignment = 0f)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));

            // Only a positive alignment picks the grid-aligned packer; zero or negative falls back
            // to the plain packer. The third argument is always true on both paths.
            if (gridAlignment > 0f)
            {
                NativeMethods.PackAndExportAligned(_nativePtr, padding, true, rotate, gridAlignment);
            }
            else
            {
                NativeMethods.PackAndExport(_nativePtr, padding, true, rotate);
            }
        }

        /// <summary>
        /// Generates UVs in place, splitting faces by <paramref name="angleThresholdDeg"/>.
        /// </summary>
        public void GenerateUVs(float padding, bool rotate = true, float angleThresholdDeg = 30.0f, float gridAlignment = 0f)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            NativeMethods.GenerateUVsInPlace(_nativePtr, padding, rotate, angleThresholdDeg, gridAlignment);
        }

        /// <summary>
        /// Replaces the vertices of this Native Mesh from the provided pointer array directly.
        /// </summary>
        public void UpdateVertices(IntPtr newVerts)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            if (newVerts == IntPtr.Zero) throw new ArgumentException("Invalid vertex pointer.");

            NativeMethods.UpdateVertices(_nativePtr, newVerts);
        }

        /// <summary>
        /// Apply 4x4 Transformation to Valid Points (Fast, Safe for Statistics).
        /// </summary>
        public void ApplyMeshTransform(double[] matrix)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            NativeMethods.ApplyTransformToValidPoints(_nativePtr, matrix);
        }

        /// <summary>
        /// Apply 4x4 Transformation directly to internal Triangle Mesh Vertices (Geometry transformation).
        /// </summary>
        public void Transform(double[] matrix)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            NativeMethods.ApplyTransformToMesh(_nativePtr, matrix);
        }

        /// <summary>
        /// Duplicates this CoreMesh in native memory (deep copy),
        /// so other pipeline branches can be processed independently.
        /// </summary>
        public CoreMesh Duplicate()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            IntPtr newPtr = NativeMethods.DuplicateMesh(_nativePtr);
            // A zero pointer from a failed copy makes the constructor throw ArgumentException,
            // unlike the static factories that return null.
            return new CoreMesh(newPtr);
        }

        /// <summary>
        /// Creates a flat disk mesh at height <paramref name="z"/>.
        /// </summary>
        public static CoreMesh? CreateUniformDisk(float centerX, float centerY, float radius, float targetEdge, float z)
        {
            IntPtr ptr = NativeMethods.CreateUniformDiskMesh(centerX, centerY, radius, targetEdge, z);
            return ptr != IntPtr.Zero ? new CoreMesh(ptr) : null;
        }

        /// <summary>
        /// Creates a disk mesh draped onto <paramref name="terrain"/>, offset up by
        /// <paramref name="offsetZ"/>.
        /// </summary>
        public static CoreMesh? CreateDrapedTerrainDisk(
            CoreMesh terrain, float centerX, float centerY, float radius, float targetEdge, float offsetZ)
        {
            if (terrain == null) throw new ArgumentNullException(nameof(terrain));
            if (terrain._disposed || terrain._nativePtr == IntPtr.Zero)
                throw new ObjectDisposedException(nameof(CoreMesh));
            IntPtr ptr = NativeMethods.CreateDrapedTerrainDisk(
                terrain._nativePtr, centerX, centerY, radius, targetEdge, offsetZ);
            return ptr != IntPtr.Zero ? new CoreMesh(ptr) : null;
        }

        public bool Remesh(float targetEdgeLength, int iterations = 3, float smoothWeight = 0.5f, bool frozenBoundary = false, float creaseAngleDeg = 0f)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            // The native result is an int; nonzero means the remesh succeeded.
            return NativeMethods.Remesh(_nativePtr, targetEdgeLength, iterations, smoothWeight,
                frozenBoundary ? 1 : 0,
                creaseAngleDeg) != 0;
        }

        public bool Refine(float targetEdgeLength, bool refineBoundary = true)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            // Nonzero from the native side means the refine succeeded.
            return NativeMethods.RefineMesh(_nativePtr, targetEdgeLength, refineBoundary ? 1 : 0) != 0;
        }

        // --- Cut utilities ---

        /// <summary>C++에서 swap 완료된 SoA mesh. NativePtr 소유권 이전 (Dispose 시 C++ 해제).</summary>
        public CoreMesh? CutMesh(float[] polylineXY, bool interior = true)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            // An odd-length array drops its last value, e.g. 7 floats give 3 XY pairs.
            int polyPairs = polylineXY.Length / 2;
            // The flag is inverted: interior = true sends 0 and interior = false sends 1, so the
            // native side must read 0 as "keep inside".
            int interiorFlag = interior ? 0 : 1;
            IntPtr resultPtr = NativeMethods.CutMesh(_nativePtr, polylineXY, polyPairs, interiorFlag);
            return resultPtr == IntPtr.Zero ? null : new CoreMesh(resultPtr);
        }

        /// <summary>C++에서 swap 완료된 SoA mesh. NativePtr 소유권 이전 (Dispose 시 C++ 해제).</summary>
        public CoreMesh? CutMeshSloped(float[] polylineXYZ, float slopeAngleDeg, bool interior = true)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            // Trailing values that don't make a full XYZ triple are dropped, e.g. 10 floats give 3
            // points.
            int polyPts = polylineXYZ.Length / 3;
            // Same inverted flag as CutMesh: interior = true sends 0.
            int interiorFlag = interior ? 0 : 1;
            IntPtr resultPtr = NativeMethods.CutMeshSloped(_nativePtr, polylineXYZ, polyPts, slopeAngleDeg, interiorFlag);
            return resultPtr == IntPtr.Zero ? null : new CoreMesh(resultPtr);
        }

        // ── Structure embedding ─────────────────────────────────────────────

        public CoreMesh EmbedStructure(CoreMesh structure, TerrainStructureEmbeddingOptions? options = null)
        {
            // The out result is non-null whenever TryEmbedStructure returns true, so returning it
            // here is sound.
            if (!TryEmbedStructure(structure, out var result, out var status, out var message, options))
                throw new InvalidOperationException($"Terrain structure embedding failed ({status}): {message}");
            return result;
        }

        public TerrainStructureEmbeddingSession CreateEmbeddingSession(CoreMesh structure)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            if (structure is null) throw new ArgumentNullException(nameof(structure));
            // The session keeps references to both meshes; neither must be disposed while the
            // session is in use.
            return new TerrainStructureEmbeddingSession(this, structure);
        }

        public bool TryEmbedStructure(
            CoreMesh structure,
            out CoreMesh? result,
            out EmbedStructureStatus status,
            out string errorMessage,
            TerrainStructureEmbeddingOptions? options = null)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            if (structure is null) throw new ArgumentNullException(nameof(structure));
            if (structure._disposed || structure._nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(structure));
            // A null options argument falls back to default settings, so callers can leave it out.
            options ??= new TerrainStructureEmbeddingOptions();

            var nativeOptions = new NativeMethods.EmbedTerrainStructureOptions
            {
                CutAngleDegrees = options.CutAngleDegrees,
                FillAngleDegrees = options.FillAngleDegrees,
                SnapTolerance = options.SnapTolerance,
                CornerAngleStepDegrees = options.CornerAngleStepDegrees,
                MaxProjectionDistance = options.MaxProjectionDistance,
                Parallel = options.Parallel ? 1 : 0,
                FuseToe = options.FuseToe ? 1 : 0,
                FuseWidth = options.FuseWidth,
                FuseSegments = options.FuseSegments,
                FusePinch = options.FusePinch
            };

            // The builder capacity is passed as the buffer size, so the native side can write at
            // most 2048 characters of error text; a longer message is cut off.
            var errorBuilder = new StringBuilder(2048);
            IntPtr resultPtr = NativeMethods.EmbedTerrainStructure(
                _nativePtr,
                structure._nativePtr,
                in nativeOptions,
                out int nativeStatus,
                errorBuilder,
                errorBuilder.Capacity);

            // The native status is narrowed to a byte before the enum cast, so only its low 8 bits
            // pick the status; the message is read even when no mesh comes back.
            status = (EmbedStructureStatus)(byte)nativeStatus;
            errorMessage = errorBuilder.ToString();
            if (resultPtr == IntPtr.Zero)
            {
                result = null;
                return false;
            }

            // The returned mesh owns its own native memory; the terrain and structure inputs stay
            // owned by their callers.
            result = new CoreMesh(resultPtr);
            return true;
        }

        private Dictionary<string, string>? _metadata;
        public (double X, double Y, double Z)? RtcCenter { get; private set; }
        /// <summary>
        /// Set only by ParseB3dm; meshes from any other source leave both this and RtcCenter null.
        /// </summary>
        public uint[]? BatchIds { get; private set; }

        /// <summary>
        /// 메시에 붙는 문자열 키/값 메타데이터 저장소 (최초 접근 시 생성).
        /// </summary>
        public Dictionary<string, string> Metadata => _metadata ??= new Dictionary<string, string>();

        // ── Mesh merge ──────────────────────────────────────────────────────

        /// <summary>Append another CoreMesh's vertices and faces into this mesh (in-place).</summary>
        public void Append(CoreMesh other)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            // A disposed other fails here with ArgumentNullException, because disposal zeroes its
            // pointer.
            if (other == null || other._nativePtr == IntPtr.Zero) throw new ArgumentNullException(nameof(other));
            NativeMethods.AppendMesh(_nativePtr, other._nativePtr);
        }

        // ── Seam cleanup ────────────────────────────────────────────────────

        /// <summary>
        /// Welds vertices within <paramref name="tolerance"/> to fix open boundary edges
        /// at tile seams. Call after all cutters are applied for the best seam cleanup.
        /// </summary>
        public void WeldVertices(float tolerance)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            NativeMethods.WeldVertices(_nativePtr, tolerance);
        }

        /// <summary>
        /// Ensures every triangle's normal points outward.
        /// Call after all cutters are applied, before ComputeNormals.
        /// </summary>
        public void EnsureOutwardNormals()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            NativeMethods.EnsureOutwardNormals(_nativePtr);
        }

        /// <summary>
        /// Repairs inconsistent per-face triangle and quad winding from the surrounding connected
        /// component. Returns the number of repaired faces.
        /// </summary>
        public int OrientFacesFromNormals()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            return NativeMethods.OrientFacesFromNormals(_nativePtr);
        }

        /// <summary>
        /// Dissolves triangle pairs whose normals are within <paramref name="angleThresholdDeg"/>,
        /// removing coplanar diagonals.
        /// </summary>
        public void DissolvePlanarFaces(float angleThresholdDeg = 2.0f)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            NativeMethods.DissolvePlanarFaces(_nativePtr, angleThresholdDeg);
        }

        /// <summary>
        /// Removes duplicate triangles.
        /// </summary>
        public void RemoveDuplicateFaces()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            NativeMethods.RemoveDuplicateFaces(_nativePtr);
        }

        /// <summary>
        /// Makes face winding consistent so normals point outward.
        /// Call once, typically at the end of a pipeline.
        /// </summary>
        public void UnifyNormals()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            NativeMethods.UnifyNormals(_nativePtr);
        }

        public void ComputeNormals()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            NativeMethods.ComputeNormals(_nativePtr);
        }

        public void SetNormals(float[] normals)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            // One XYZ triplet per vertex is required, e.g. 500 vertices need 1500 floats; null
            // fails the same check.
            if (normals is null || normals.Length != VertexCount * 3)
                throw new ArgumentException("Normals must contain one XYZ triplet per vertex.", nameof(normals));
            NativeMethods.SetMeshNormals(_nativePtr, normals, VertexCount);
        }

        /// <summary>
        /// Replaces vertex normals with dihedral-angle-threshold smoothing.
        /// Edges sharper than <paramref name="creaseAngleDeg"/> stay faceted; flatter edges blend smoothly.
        /// </summary>
        public void ComputeCreaseNormals(float creaseAngleDeg = 10f)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            NativeMethods.ComputeCreaseNormals(_nativePtr, creaseAngleDeg);
        }

        // ── Diagnostics ─────────────────────────────────────────────────────

        /// <summary>Computes signed volume of the closed mesh (positive = outward normals).</summary>
        public double SignedVolume
        {
            get
            {
                if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
                return NativeMethods.GetSignedVolume(_nativePtr);
            }
        }

        /// <summary>
        /// Runs topological diagnostics. Returns counts of each problem type.
        /// </summary>
        public MeshDiagnostics GetDiagnostics()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            NativeMethods.GetMeshDiagnostics(_nativePtr,
                out int dd, out int ne, out int nv, out int iv, out int iw, out int inn);
            return new MeshDiagnostics
            {
                DegenerateFaces = dd,
                NonManifoldEdges = ne,
                NonManifoldVertices = nv,
                IsolatedVertices = iv,
                InconsistentWindings = iw,
                InvertedNormals = inn
            };
        }

        /// <summary>
        /// Computes per-triangle quality statistics.
        /// </summary>
        public MeshQualityStats GetQualityStats(float skinnyAngleThreshold = 15.0f)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            NativeMethods.GetTriangleQualityStats(_nativePtr,
                out float minAngle, out float maxAspect, out float avgAspect,
                out int skinny, skinnyAngleThreshold);
            return new MeshQualityStats
            {
                MinAngleDeg = minAngle,
                MaxAspectRatio = maxAspect,
                AvgAspectRatio = avgAspect,
                SkinnyTriangleCount = skinny
            };
        }

        // ── Post-tile garbage removal ───────────────────────────────────────

        /// <summary>
        /// Removes degenerate (zero-area) triangles.
        /// </summary>
        public int RemoveDegenerateFaces()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            return NativeMethods.RemoveDegenerateFaces(_nativePtr);
        }

        /// <summary>
        /// Removes triangles with extreme aspect ratio or abnormally large edge length.
        /// Call after merge or simplification when tiny sliver slabs remain.
        /// </summary>
        public int RemoveGarbageTriangles(float maxAspectRatio = 100.0f, float spanMultiplier = 10.0f, float absoluteMaxEdge = 0.0f)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            return NativeMethods.RemoveGarbageTriangles(_nativePtr, maxAspectRatio, spanMultiplier, absoluteMaxEdge);
        }

        /// <summary>
        /// Removes interior triangles after merge, keeping the exterior shell.
        /// Call after RemoveDegenerateFaces on a merged structure mesh.
        /// </summary>
        public int ExtractExteriorShell(float rayGridSpacing = 0.5f)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            return NativeMethods.ExtractExteriorShell(_nativePtr, rayGridSpacing);
        }

        /// <summary>
        /// Merge cleanup for multi-node structure meshes.
        /// Removes overlapping faces within <paramref name="tolerance"/>.
        /// </summary>
        public int RemoveOverlappingFaces(float tolerance = 0.01f)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            return NativeMethods.RemoveOverlappingFaces(_nativePtr, tolerance);
        }

        /// <summary>
        /// Visibility-based orientation for merged structure/overlay meshes.
        /// Optionally removes enclosed twin faces; the removed count is returned in <paramref name="removedFaces"/>.
        /// </summary>
        public int OrientFacesByVisibility(float rayOffset, float twinDistance, bool removeEnclosedTwins, out int removedFaces)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            return NativeMethods.OrientFacesByVisibility(_nativePtr, rayOffset, twinDistance, removeEnclosedTwins ? 1 : 0, out removedFaces);
        }

        /// <summary>
        /// Removes connected components with fewer than <paramref name="minFaceCount"/> faces.
        /// </summary>
        public int FilterConnectedComponents(int minFaceCount = 0)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            return NativeMethods.FilterConnectedComponents(_nativePtr, minFaceCount);
        }

        // ── Cap generation ──────────────────────────────────────────────────
        public static CoreMesh? TriangulateCap(float[] polyXY, float z)
        {
            // Trailing unpaired values are dropped, e.g. 9 floats give 4 XY points; a null array
            // throws here.
            int polyPairs = polyXY.Length / 2;
            IntPtr ptr = NativeMethods.TriangulatePolygon(polyXY, polyPairs, z);
            return ptr == IntPtr.Zero ? null : new CoreMesh(ptr);
        }

        public static CoreMesh? TriangulateCapWithHoles(float[] outerXY, float[] holesXY, int[] holeCounts, float z)
        {
            int outerPairs = outerXY.Length / 2;
            // holeCounts gives the point count of each hole in order inside holesXY, so its sum
            // should match holesXY.Length / 2.
            IntPtr ptr = NativeMethods.TriangulatePolygonWithHoles(outerXY, outerPairs, holesXY, holeCounts, holeCounts.Length, z);
            return ptr == IntPtr.Zero ? null : new CoreMesh(ptr);
        }

        // ── Primitive generation ────────────────────────────────────────────

        public static CoreMesh? ExtrudePolygon(float[] polyXY, float zBottom, float zTop)
        {
            int polyPairs = polyXY.Length / 2;
            IntPtr ptr = NativeMethods.ExtrudePolygon(polyXY, polyPairs, zBottom, zTop);
            return ptr == IntPtr.Zero ? null : new CoreMesh(ptr);
        }

        public static CoreMesh? ExtrudePolygonWithHoles(float[] outerXY, float[] holesXY, int[] holeCounts, float zBottom, float zTop)
        {
            int outerPairs = outerXY.Length / 2;
            // The hole layout is the same as for TriangulateCapWithHoles: holeCounts lists the
            // points per hole within holesXY.
            IntPtr ptr = NativeMethods.ExtrudePolygonWithHoles(outerXY, outerPairs, holesXY, holeCounts, holeCounts.Length, zBottom, zTop);
            return ptr == IntPtr.Zero ? null : new CoreMesh(ptr);
        }

        /// <summary>
        /// Creates a building solid (walls + floor + roof).
        /// roofShape selects the roof type; roofDirection defaults to -1.
        /// </summary>
        public static CoreMesh? CreateBuildingWithRoof(float[] polyXY, float zBottom, float zTop,
            int roofShape, float roofHeight, float roofDirection = -1f)
        {
            IntPtr ptr = NativeMethods.CreateBuildingWithRoof(
                polyXY, polyXY.Length / 2, zBottom, zTop, roofShape, roofHeight, roofDirection);
            return ptr == IntPtr.Zero ? null : new CoreMesh(ptr);
        }

        /// <summary>
        /// Creates a building solid with hole support.
        /// Same roofShape/roofDirection semantics as CreateBuildingWithRoof.
        /// </summary>
        public static CoreMesh? CreateBuildingWithRoofAndHoles(float[] outerXY, float[] holesXY, int[] holeCounts,
            float zBottom, float zTop, int roofShape, float roofHeight, float roofDirection = -1f)
        {
            IntPtr ptr = NativeMethods.CreateBuildingWithRoofAndHoles(
                outerXY, outerXY.Length / 2, holesXY, holeCounts, holeCounts.Length, zBottom, zTop, roofShape, roofHeight, roofDirection);
            return ptr == IntPtr.Zero ? null : new CoreMesh(ptr);
        }

        public static CoreMesh? CreateConvexHull(float[] pointsXYZ)
        {
            // Trailing values that don't make a full XYZ triple are dropped.
            IntPtr ptr = NativeMethods.CreateConvexHull(pointsXYZ, pointsXYZ.Length / 3);
            return ptr == IntPtr.Zero ? null : new CoreMesh(ptr);
        }

        public static CoreMesh? CreateIcoSphere(float cx, float cy, float cz, float radius, int subdivisions = 1)
        {
            IntPtr ptr = NativeMethods.CreateIcoSphere(cx, cy, cz, radius, subdivisions);
            return ptr == IntPtr.Zero ? null : new CoreMesh(ptr);
        }

        public static CoreMesh? CreateTerrainGrid(float[] elevations, int width, int height, float[] cornersXY)
        {
            // The elevations array should hold width * height samples; its length is not checked
            // here before the native call.
            IntPtr ptr = NativeMethods.CreateTerrainGrid(elevations, width, height, cornersXY);
            return ptr == IntPtr.Zero ? null : new CoreMesh(ptr);
        }

        // ── GLB parsing ─────────────────────────────────────────────────────

        public static CoreMesh? ParseGlb(byte[] data)
        {
            IntPtr ptr = NativeMethods.ParseGlb(data, data.Length);
            return ptr == IntPtr.Zero ? null : new CoreMesh(ptr);
        }

        public static CoreMesh? ParseB3dm(byte[] data)
        {
            IntPtr ptr = NativeMethods.ParseB3dm(data, data.Length);
            if (ptr == IntPtr.Zero) return null;
            var mesh = new CoreMesh(ptr);
            // RTC center and batch IDs are read from the native handle after it is wrapped, so if
            // either read throws, the mesh still frees its memory through the finalizer.
            if (NativeMethods.GetRtcCenter(ptr, out double cx, out double cy, out double cz))
            {
                mesh.RtcCenter = (cx, cy, cz);
            }
            int batchCount = NativeMethods.GetBatchIdCount(ptr);
            // A zero or negative count leaves BatchIds null, so callers must tell "no batch table"
            // apart from an empty one by null.
            if (batchCount > 0)
            {
                uint[] ids = new uint[batchCount];
                // BatchIds is set only when the native copy reports success, so a partial array is
                // never exposed.
                if (NativeMethods.GetBatchIds(ptr, ids, batchCount))
                {
                    mesh.BatchIds = ids;
                }
            }
            return mesh;
        }

        public void ProjectOntoTerrain(TerrainBVH bvh, float rayOriginZ = 100000.0f)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            // A null BVH and a BVH with a zero handle both report ArgumentNullException.
            if (bvh == null || bvh.Handle == IntPtr.Zero) throw new ArgumentNullException(nameof(bvh));
            NativeMethods.ProjectMeshOntoTerrain(_nativePtr, bvh.Handle, rayOriginZ);
        }

        // ── Tree creation ────────────────────────────────────────────────────

        public static CoreMesh? CreateTree(GIS.TreeParameters p, float originX, float originY, float originZ, out int trunkFaceCount)
        {
            // Double parameters are narrowed to float and the enums are passed as their int
            // values, so the native side must use the same enum numbering.
            IntPtr ptr = NativeMethods.CreateTree(
                (float)p.Height, (float)p.CrownWidth, (float)p.Bulge,
                originX, originY, originZ,
                p.Complexity, p.Seed, (float)p.Lift,
                (int)p.CrownStyle, (int)p.Season,
                out trunkFaceCount);
            return ptr == IntPtr.Zero ? null : new CoreMesh(ptr);
        }

        public static CoreMesh? CreateTerrainFromLerc(byte[] lercData, double[] cornersXY, double metersToDoc)
        {
            IntPtr ptr = NativeMethods.CreateTerrainFromLerc(lercData, lercData.Length, cornersXY, metersToDoc);
            return ptr == IntPtr.Zero ? null : new CoreMesh(ptr);
        }

        public static CoreMesh? CreateTerrainFromGeoTiff(byte[] tiffData, double[] cornersXY, double metersToDoc)
        {
            IntPtr ptr = NativeMethods.CreateTerrainFromGeoTiff(tiffData, tiffData.Length, cornersXY, metersToDoc);
            return ptr == IntPtr.Zero ? null : new CoreMesh(ptr);
        }

        public static CoreMesh? CreateTerrainFromGeoTiffCropped(byte[] tiffData, double[] cornersXY, double metersToDoc,
            int cropRowStart, int cropRowEnd, int cropColStart, int cropColEnd)
        {
            IntPtr ptr = NativeMethods.CreateTerrainFromGeoTiffCropped(tiffData, tiffData.Length, cornersXY, metersToDoc,
                cropRowStart, cropRowEnd, cropColStart, cropColEnd);
            return ptr == IntPtr.Zero ? null : new CoreMesh(ptr);
        }

        /// <summary>decode-only: LERC 래스터의 원본 표고 그리드를 반환.</summary>
        public static float[] DecodeLercElevations(byte[] lercData, out int width, out int height)
        {
            width = height = 0;
            IntPtr ptr = NativeMethods.DecodeLercElevations(lercData, lercData.Length, out width, out height);
            // Returns null despite the non-nullable return type when decoding fails; width and
            // height are then whatever the native call wrote.
            if (ptr == IntPtr.Zero) return null;
            try
            {
                // The grid is row-major width * height floats, e.g. a 256 x 256 raster copies
                // 65536 values; the copy must finish before the native buffer is freed.
                var result = new float[width * height];
                System.Runtime.InteropServices.Marshal.Copy(ptr, result, 0, result.Length);
                return result;
            }
            finally { NativeMethods.FreeElevationGrid(ptr); }
        }

        /// <summary>decode-only: GeoTIFF 표고 그리드 반환(width/height 출력).</summary>
        public static float[] DecodeGeoTiffElevations(byte[] tiffData, out int width, out int height)
        {
            width = height = 0;
            IntPtr ptr = NativeMethods.DecodeGeoTiffElevations(tiffData, tiffData.Length, out width, out height);
            // Returns null on failure even though the signature is non-nullable.
            if (ptr == IntPtr.Zero) return null;
            try
            {
                var result = new float[width * height];
                System.Runtime.InteropServices.Marshal.Copy(ptr, result, 0, result.Length);
                return result;
            }
            finally { NativeMethods.FreeElevationGrid(ptr); }
        }
        public static float[] DecodeGeoTiffElevationsCropped(byte[] tiffData,
            int cropRowStart, int cropRowEnd, int cropColStart, int cropColEnd, out int width, out int height)
        {
            width = height = 0;
            IntPtr ptr = NativeMethods.DecodeGeoTiffElevationsCropped(tiffData, tiffData.Length,
                cropRowStart, cropRowEnd, cropColStart, cropColEnd, out width, out height);
            // Returns null on failure even though the signature is non-nullable; width and height
            // are the cropped size.
            if (ptr == IntPtr.Zero) return null;
            try
            {
                var result = new float[width * height];
                System.Runtime.InteropServices.Marshal.Copy(ptr, result, 0, result.Length);
                return result;
            }
            finally { NativeMethods.FreeElevationGrid(ptr); }
        }

        /// <summary>decode-only: ASCII XYZ 터레인 데이터를 규칙 격자 표고로 복원.
        /// pixelRes는 격자 간격, originE/N은 격자 원점 좌표.</summary>
        public static float[] DecodeXyzElevations(byte[] xyzData, double pixelRes,
            out int width, out int height, out double originE, out double originN)
        {
            // Outputs are zeroed first so they have defined values even if the native call leaves
            // them unset.
            width = height = 0; originE = originN = 0;
            IntPtr ptr = NativeMethods.DecodeXyzElevations(xyzData, xyzData.Length, pixelRes,
                out width, out height, out originE, out originN);
            // Returns null on failure; the origin outputs are only meaningful when a grid comes
            // back.
            if (ptr == IntPtr.Zero) return null;
            try
            {
                var result = new float[width * height];
                System.Runtime.InteropServices.Marshal.Copy(ptr, result, 0, result.Length);
                return result;
            }
            finally { NativeMethods.FreeElevationGrid(ptr); }
        }

        /// <summary>Reads the elevation range and raster size of a LERC blob without
        /// returning the decoded grid.
        /// Returns false (out-params zeroed) for null or empty data.</summary>
        public static bool GetLercElevationRange(byte[] lercData, out double zMin, out double zMax,
            out int width, out int height)
        {
            zMin = zMax = 0;
            width = height = 0;
            // Null or empty data is turned away here before it reaches the native decoder.
            if (lercData == null || lercData.Length == 0) return false;
            // The native side returns an int; any nonzero value means success.
            return NativeMethods.GetLercElevationRange(lercData, lercData.Length, out zMin, out zMax, out width, out height) != 0;
        }

        public static CoreMesh? SimplifyTerrainGrid(float[] elevations, int width, int height,
            double[] cornersXY, double metersToDoc, float maxError = 0.1f, bool preserveBoundary = true)
        {
            // A true flag is sent as 1 and false as 0.
            IntPtr ptr = NativeMethods.SimplifyTerrainGrid(elevations, width, height, cornersXY, metersToDoc,
                maxError, preserveBoundary ? 1 : 0);
            return ptr == IntPtr.Zero ? null : new CoreMesh(ptr);
        }

        public static CoreMesh? SimplifyTerrainFromLerc(byte[] lercData, double[] cornersXY, double metersToDoc,
            float maxError = 0.1f, bool preserveBoundary = true)
        {
            IntPtr ptr = NativeMethods.SimplifyTerrainFromLerc(lercData, lercData.Length, cornersXY, metersToDoc,
                maxError, preserveBoundary ? 1 : 0);
            return ptr == IntPtr.Zero ? null : new CoreMesh(ptr);
        }

        public static CoreMesh? SimplifyTerrainFromGeoTiff(byte[] tiffData, double[] cornersXY, double metersToDoc,
            float maxError = 0.1f, bool preserveBoundary = true)
        {
            IntPtr ptr = NativeMethods.SimplifyTerrainFromGeoTiff(tiffData, tiffData.Length, cornersXY, metersToDoc,
                maxError, preserveBoundary ? 1 : 0);
            return ptr == IntPtr.Zero ? null : new CoreMesh(ptr);
        }

        public static CoreMesh? SimplifyTerrainFromGeoTiffCropped(byte[] tiffData, double[] cornersXY, double metersToDoc,
            float maxError, int cropRowStart, int cropRowEnd, int cropColStart, int cropColEnd, bool preserveBoundary = true)
        {
            // preserveBoundary comes before the crop bounds in the native argument order, unlike
            // in this method's parameter list.
            IntPtr ptr = NativeMethods.SimplifyTerrainFromGeoTiffCropped(tiffData, tiffData.Length, cornersXY, metersToDoc,
                maxError, preserveBoundary ? 1 : 0, cropRowStart, cropRowEnd, cropColStart, cropColEnd);
            return ptr == IntPtr.Zero ? null : new CoreMesh(ptr);
        }

        /// <summary>
        /// Aligns shared vertex positions across multiple terrain tiles.
        /// Call after creating all tiles, before merging. Fixes open seams at tile boundaries.
        /// </summary>
        public static void AlignTerrainTileBoundaries(List<CoreMesh> meshes, float quantize = 0.0001f)
        {
            // Fewer than two tiles have no shared boundaries, so the call is skipped.
            if (meshes == null || meshes.Count < 2) return;
            var ptrs = new IntPtr[meshes.Count];
            // NativePtr is read without a disposed check, so a disposed tile passes a zero pointer
            // to the native call.
            for (int i = 0; i < meshes.Count; i++) ptrs[i] = meshes[i].NativePtr;
            NativeMethods.AlignTerrainTileBoundaries(ptrs, meshes.Count, quantize);
        }

        /// <summary>
        /// Parse GLB data returning ALL mesh objects inside (empty list if none found).
        /// </summary>
        public static List<CoreMesh> ParseGlbAll(byte[] data)
        {
            IntPtr arrPtr = NativeMethods.ParseGlbAll(data, data.Length, out int count);
            // The list is sized before the null check, so a negative count from native code would
            // throw here; on a null array or zero count an empty list is returned, never null.
            var list = new List<CoreMesh>(count);
            if (arrPtr == IntPtr.Zero || count <= 0) return list;
            try
            {
                for (int i = 0; i < count; i++)
                {
                    // The native result is an array of pointer-sized handles; the offset grows by
                    // IntPtr.Size, so it reads 8-byte slots on 64-bit and 4-byte slots on 32-bit.
                    IntPtr p = System.Runtime.InteropServices.Marshal.ReadIntPtr(arrPtr, i * IntPtr.Size);
                    // Null handles are skipped, so the list can hold fewer meshes than count; each
                    // kept handle is now owned by its CoreMesh and is freed when that mesh is
                    // disposed.
                    if (p != IntPtr.Zero) list.Add(new CoreMesh(p));
                }
            }
            finally
            {
                // Only the handle array is freed here, not the meshes it points to, since those
                // now belong to the CoreMesh wrappers created above.
                NativeMethods.FreeHandleArray(arrPtr);
            }
            return list;
        }

        /// <summary>
        /// Splits a mesh into multiple components based on their per-vertex BatchId.
        /// Creates a new CoreMesh for each batch ID found.
        /// </summary>
        public List<CoreMesh>? SplitByBatchId()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            IntPtr arrPtr = NativeMethods.SplitMeshByBatchId(_nativePtr, out int count);
            // Unlike ParseGlbAll, this returns null rather than an empty list when nothing is
            // produced.
            if (arrPtr == IntPtr.Zero || count <= 0) return null;
            var list = new List<CoreMesh>(count);
            try
            {
                for (int i = 0; i < count; i++)
                {
                    IntPtr p = System.Runtime.InteropServices.Marshal.ReadIntPtr(arrPtr, i * IntPtr.Size);
                    if (p != IntPtr.Zero) list.Add(new CoreMesh(p));
                }
            }
            finally
            {
                NativeMethods.FreeHandleArray(arrPtr);
            }
            return list;
        }

        /// <summary>
        /// Splits a mesh into its connected components, each returned as a new CoreMesh.
        /// Useful for isolating individual tree volumes or building blocks from a merged mesh.
        /// </summary>
        public List<CoreMesh>? SplitByConnectedComponents(int minFaceCount = 0)
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            IntPtr arrPtr = NativeMethods.SplitByConnectedComponents(_nativePtr, minFaceCount, out int count);
            // Returns null, not an empty list, when the native split yields no handles.
            if (arrPtr == IntPtr.Zero || count <= 0) return null;
            var list = new List<CoreMesh>(count);
            try
            {
                for (int i = 0; i < count; i++)
                {
                    IntPtr p = System.Runtime.InteropServices.Marshal.ReadIntPtr(arrPtr, i * IntPtr.Size);
                    if (p != IntPtr.Zero) list.Add(new CoreMesh(p));
                }
            }
            finally
            {
                NativeMethods.FreeHandleArray(arrPtr);
            }
            return list;
        }
        /// <summary>
        /// Copies the vertices (xyz per vertex) and the dense triangle indices (three per triangle)
        /// out of the native mesh.
        /// </summary>
        public (float[] Vertices, uint[] Triangles) CopyPackedGeometry()
        {
            if (_disposed || _nativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(CoreMesh));
            var vertices = new float[VertexCount * 3];
            var triangles = new int[TriangleCount * 3];
            if (vertices.Length > 0) System.Runtime.InteropServices.Marshal.Copy(VertexPointer, vertices, 0, vertices.Length);
            if (triangles.Length > 0) System.Runtime.InteropServices.Marshal.Copy(TriangleIndexPointer, triangles, 0, triangles.Length);
            return (vertices, Array.ConvertAll(triangles, index => (uint)index));
        }
    }
}
