/*
 * Wraps a native OptiX/CUDA ray-tracing library behind one managed class. A context handle is
 * obtained by the constructor or by EnsureInitialized, attach calls load triangle meshes into it
 * and return geometry ids, and per-id setters then adjust visibility, albedo, evaporative
 * fraction, gas source and transform. Analysis entry points check managed arrays, pin host pixel
 * buffers where needed, pack colors into ARGB integers and make one native call that fills
 * caller-visible arrays or device buffers. Calls that change geometry bump SceneVersion. Most
 * native calls, from any instance and from the static buffer, copy and bitmap helpers, share one
 * static lock, and Dispose destroys both id sets before releasing the context.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;

namespace syrarix.Core.Geometry
{
    /// <summary>
    /// C# wrapper for the OptiX 7 CUDA native bridge (raytracing.cu).
    /// Provides managed support for scene BVH compilation and CUDA-accelerated
    /// ray-intersection queries.
    /// </summary>
    public partial class OptixManager : IDisposable
    {
        /// <summary>
        /// Snapshot returned by TryGetCudaMemoryInfo; an instance is only handed out when the
        /// native query succeeded, so the -1 index and empty name defaults are not seen through
        /// that path.
        /// </summary>
        public sealed class CudaMemoryInfo
        {
            public int DeviceIndex { get; set; } = -1;
            public string DeviceName { get; set; } = string.Empty;
            public ulong FreeBytes { get; set; }
            public ulong TotalBytes { get; set; }
        }

        /// <summary>
        /// Used as the whole failure reason when native context creation returns a null handle, and
        /// as the prefix before the exception text when loading or calling the native library
        /// throws.
        /// </summary>
        public const string NvidiaRequirementMessage = "syrarix requires an NVIDIA GPU to run analyses.";
        /// <summary>
        /// Capacity of the StringBuilder given to the native memory query; the builder's Capacity
        /// is also passed as the buffer length, so both stay tied to this one value.
        /// </summary>
        private const int CudaDeviceNameBufferLength = 256;

        /// <summary>
        /// Native context handle; zero before creation succeeds and after Dispose, and
        /// EnsureInitialized treats zero, like the disposed flag, as a reason to create a fresh
        /// context.
        /// </summary>
        private IntPtr _context = IntPtr.Zero;
        /// <summary>
        /// Native id-set handle built by SetIdSet; it stays zero until a non-empty id list is first
        /// supplied, is updated in place afterwards, and is destroyed in Dispose before the context
        /// goes.
        /// </summary>
        private IntPtr _targetSetHandle = IntPtr.Zero;
        private IntPtr _analysisSetHandle = IntPtr.Zero;
        /// <summary>
        /// Set at the end of Dispose and cleared again by EnsureInitialized when it builds a
        /// replacement context, so the flag does not stop later calls.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Monotonic counter changed only through BumpSceneVersion with Interlocked, so concurrent
        /// bumps are never lost even though readers do not take _syncLock.
        /// </summary>
        private long _sceneVersion;
        /// <summary>
        /// Static, so one monitor serializes locked native calls across every instance and every
        /// static helper that locks; Monitor is re-entrant, which lets locked methods call
        /// EnsureInitialized, SetIdSet or the array IntersectSingle overload without deadlocking.
        /// </summary>
        private static readonly object _syncLock = new object();
        /// <summary>
        /// Integer flag rather than bool so Interlocked.Exchange and Volatile.Read can be used; 0
        /// means bitmap interop is allowed, and nothing in this class sets it back to 0 once
        /// DisableBitmapInterop stores 1.
        /// </summary>
        private static int _bitmapInteropDisabled;

        /// <summary>
        /// Read with Volatile so a caller on another thread sees the latest bump; comparing two
        /// reads tells whether any bumping call ran in between, for example 4 then 6 means two such
        /// calls.
        /// </summary>
        public long SceneVersion => Volatile.Read(ref _sceneVersion);

        /// <summary>
        /// Called after attach, both detach overloads, visibility-mask, gas-source and transform
        /// changes; albedo, evaporative-fraction and buffer-reallocation calls do not bump it.
        /// </summary>
        private void BumpSceneVersion()
        {
            Interlocked.Increment(ref _sceneVersion);
        }

        /// <summary>
        /// Builds the exception thrown for a non-zero native result code, appending the native
        /// library's last error text when it reports one; for example operation
        /// "EW_SetOptixMeshAlbedo" with result 2 yields "EW_SetOptixMeshAlbedo failed with code 2."
        /// when no text is available.
        /// </summary>
        private static InvalidOperationException CreateNativeFailureException(string operation, int result)
        {
            IntPtr messagePtr = NativeMethods.EW_GetLastRaytracingError();
            // A zero pointer means no text; otherwise the pointer is read as a null-terminated
            // ANSI string, copied into a managed string before the native buffer can change.
            string? nativeMessage = messagePtr == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(messagePtr);

            // Empty or whitespace-only native text is treated like no text, so the message never
            // ends in a dangling colon.
            if (string.IsNullOrWhiteSpace(nativeMessage))
            {
                return new InvalidOperationException($"{operation} failed with code {result}.");
            }

            return new InvalidOperationException($"{operation} failed with code {result}: {nativeMessage}");
        }

        /// <summary>
        /// Reads the current free and total VRAM for the primary CUDA device from the
        /// OptiX DLL. Returns false when the native library is unavailable or the query fails.
        /// </summary>
        public static bool TryGetCudaMemoryInfo(out CudaMemoryInfo? info)
        {
            // Cleared up front so every false return, including the catch paths, leaves info null.
            info = null;

            try
            {
                // The native side writes the device name into this builder; ToString below reads
                // back only what it wrote.
                var deviceNameBuffer = new System.Text.StringBuilder(CudaDeviceNameBufferLength);
                int result = NativeMethods.EW_GetCudaDeviceMemoryInfo(
                    out int deviceIndex,
                    deviceNameBuffer,
                    deviceNameBuffer.Capacity,
                    out UIntPtr freeBytes,
                    out UIntPtr totalBytes);

                // A zero total is rejected even when the result code is 0, so a caller that gets
                // true can divide by TotalBytes without a zero check.
                if (result != 0 || totalBytes == UIntPtr.Zero)
                {
                    return false;
                }

                info = new CudaMemoryInfo
                {
                    DeviceIndex = deviceIndex,
                    DeviceName = deviceNameBuffer.ToString(),
                    FreeBytes = freeBytes.ToUInt64(),
                    TotalBytes = totalBytes.ToUInt64()
                };

                return true;
            }
            catch (DllNotFoundException)
            {
                // A missing native library, a missing export or a binary of the wrong architecture
                // all turn into a plain false here, so this query can be used as a probe without
                // exception handling at the call site.
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
            catch (BadImageFormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Flattens the snapshot into two numbers; on failure both are 0, so a caller ignoring the
        /// return value sees 0 free of 0 total.
        /// </summary>
        public static bool TryGetCudaMemoryInfo(out ulong freeBytes, out ulong totalBytes)
        {
            if (TryGetCudaMemoryInfo(out var info))
            {
                // The null-forgiving operator is sound here because the true path of the other
                // overload always assigns a new instance before returning.
                freeBytes = info!.FreeBytes;
                totalBytes = info.TotalBytes;
                return true;
            }

            freeBytes = 0;
            totalBytes = 0;
            return false;
        }

        /// <summary>
        /// Pixel count for one bitmap, computed in long so widths and heights near int.MaxValue do
        /// not wrap; for example 1920 × 1080 gives 2,073,600.
        /// </summary>
        private static long GetPixelCount(int width, int height)
        {
            // Zero or negative dimensions throw before multiplying, so a 0 × 100 bitmap is an
            // error rather than an empty buffer; the string given here becomes the parameter name
            // of the exception.
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentOutOfRangeException("Bitmap dimensions must be positive.");
            }

            try
            {
                // The width is widened to long before the multiply, so the product of two positive
                // ints is formed in 64-bit arithmetic.
                return checked((long)width * height);
            }
            catch (OverflowException ex)
            {
                throw new InvalidOperationException("Bitmap dimensions are too large to index safely.", ex);
            }
        }

        /// <summary>
        /// Byte count of a 4-byte-per-pixel bitmap, the length that every pixelData array in the
        /// batch methods must match exactly; 1920 × 1080 gives 2,073,600 × 4 = 8,294,400 bytes.
        /// </summary>
        private static long GetPixelByteCount(int width, int height)
        {
            try
            {
                return checked(GetPixelCount(width, height) * 4);
            }
            catch (OverflowException ex)
            {
                throw new InvalidOperationException("Bitmap buffer is too large to index safely.", ex);
            }
        }

        /// <summary>
        /// Sums the pixel counts of a batch by index; callers check beforehand that heights has as
        /// many entries as widths. Because each entry goes through GetPixelCount, every batch entry
        /// needs positive dimensions even when its pixel data is null. For example 100 × 50 plus
        /// 200 × 100 gives 5,000 + 20,000 = 25,000.
        /// </summary>
        private static long GetTotalPixels(int[] widths, int[] heights)
        {
            long totalPixels = 0;
            try
            {
                for (int i = 0; i < widths.Length; i++)
                {
                    totalPixels = checked(totalPixels + GetPixelCount(widths[i], heights[i]));
                }
            }
            catch (OverflowException ex)
            {
                throw new InvalidOperationException("Batched bitmap buffers are too large to index safely.", ex);
            }

            return totalPixels;
        }

        /// <summary>
        /// Converts a long element count to an array length, throwing with the buffer name for
        /// counts below 0 or above int.MaxValue; 3,000,000,000 elements therefore throws, while
        /// 2,147,483,647 is returned unchanged.
        /// </summary>
        private static int ToManagedArrayLength(long elementCount, string bufferName)
        {
            if (elementCount < 0 || elementCount > int.MaxValue)
            {
                throw new InvalidOperationException(
                    $"{bufferName} requires {elementCount:N0} elements, which exceeds managed array limits.");
            }

            return (int)elementCount;
        }

        /// <summary>
        /// Initializes an OptiX manager and its GPU context.
        /// </summary>
        public OptixManager()
        {
            // Construction fails with InvalidOperationException, carrying the failure reason from
            // TryCreateContext, when no context can be made, so a constructed instance starts with
            // a non-zero handle.
            _context = CreateContextOrThrow();
        }

        /// <summary>
        /// Probes support by creating a throwaway context; on false, failureReason holds the same
        /// text the constructor would have thrown.
        /// </summary>
        public static bool IsSupported(out string failureReason)
        {
            if (!TryCreateContext(out IntPtr context, out failureReason))
            {
                return false;
            }

            // The probe context is released at once, so IsSupported keeps no native resources and
            // does not touch any instance's handle.
            NativeMethods.EW_ReleaseOptixContext(context);
            return true;
        }

        ~OptixManager()
        {
            // Finalizer path runs the same cleanup as Dispose, including taking the static lock
            // and calling the native destroy and release functions.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer is unnecessary, so it is suppressed to avoid
            // a second cleanup pass.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Idempotent under the static lock: it destroys the target set, then the analysis set,
        /// then releases the context, zeroing each handle as it goes; both id sets go before the
        /// context they were used with.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (_syncLock)
            {
                // A second Dispose, or a finalizer run after one, returns here without repeating
                // native calls.
                if (_disposed) return;

                if (_targetSetHandle != IntPtr.Zero)
                {
                    NativeMethods.EW_Optix_DestroyTargetSet(_targetSetHandle);
                    _targetSetHandle = IntPtr.Zero;
                }

                if (_analysisSetHandle != IntPtr.Zero)
                {
                    NativeMethods.EW_Optix_DestroyTargetSet(_analysisSetHandle);
                    _analysisSetHandle = IntPtr.Zero;
                }

                if (_context != IntPtr.Zero)
                {
                    NativeMethods.EW_ReleaseOptixContext(_context);
                    _context = IntPtr.Zero;
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Called first by nearly every instance method under the lock; if the context is zero or
        /// the instance was disposed it creates a new context and clears the disposed flag, so a
        /// method called after Dispose works against a fresh, empty context.
        /// </summary>
        private void EnsureInitialized()
        {
            lock (_syncLock)
            {
                if (!_disposed && _context != IntPtr.Zero)
                {
                    return;
                }

                // If creation fails this throws before _disposed is cleared, leaving the instance
                // still marked disposed with a zero handle.
                _context = CreateContextOrThrow();
                _disposed = false;
            }
        }

        /// <summary>
        /// Throwing counterpart of TryCreateContext; the exception message is exactly the failure
        /// reason, such as NvidiaRequirementMessage alone when the native call returned a null
        /// handle.
        /// </summary>
        private static IntPtr CreateContextOrThrow()
        {
            if (TryCreateContext(out IntPtr context, out string failureReason))
            {
                return context;
            }

            throw new InvalidOperationException(failureReason);
        }

        /// <summary>
        /// Turns every way context creation can fail into a false result with a reason: a null
        /// handle, a missing library, a bad image, a missing export, or a native structured
        /// exception surfacing as SEHException.
        /// </summary>
        private static bool TryCreateContext(out IntPtr context, out string failureReason)
        {
            context = IntPtr.Zero;

            try
            {
                context = NativeMethods.EW_CreateOptixContext();
                if (context != IntPtr.Zero)
                {
                    // Null-forgiving null for the success path; callers read failureReason only
                    // when the result is false.
                    failureReason = null!;
                    return true;
                }

                failureReason = NvidiaRequirementMessage;
                return false;
            }
            catch (DllNotFoundException ex)
            {
                // The exception text is appended after the requirement message with one space
                // between, so the reason names both the requirement and the loader failure.
                failureReason = $"{NvidiaRequirementMessage} {ex.Message}";
                return false;
            }
            catch (BadImageFormatException ex)
            {
                failureReason = $"{NvidiaRequirementMessage} {ex.Message}";
                return false;
            }
            catch (EntryPointNotFoundException ex)
            {
                failureReason = $"{NvidiaRequirementMessage} {ex.Message}";
                return false;
            }
            catch (SEHException ex)
            {
                // A structured exception raised inside native context creation is reported the
                // same way as a missing library, rather than escaping to the caller.
                failureReason = $"{NvidiaRequirementMessage} {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Attaches a CPU-extracted CoreMesh and compiles it onto the GPU.
        /// Marshals packed unmanaged world space positions and triangle indices
        /// straight through the native CUDA BVH builder.
        /// </summary>
        /// <returns>Native OptiX geometry ID.</returns>
        public uint AttachTriangleMesh(CoreMesh mesh)
        {
            lock (_syncLock)
            {
                // The context is ensured before the null check, so attaching a null mesh to a
                // disposed manager still recreates the context before throwing.
                EnsureInitialized();

                if (mesh == null) throw new ArgumentNullException(nameof(mesh));
                // Passes the mesh's own native pointer; the returned id is what DetachMesh and the
                // Set* methods take to address this mesh later.
                uint geomId = NativeMethods.EW_AttachOptixTriangleMesh(_context, mesh.NativePtr);
                BumpSceneVersion();
                return geomId;
            }
        }

        /// <summary>Attaches raw CoreMesh extract vertices and triangle indices directly.</summary>
        public uint AttachTriangleMesh(float[] vertices, uint[] indices)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                // Vertex data is a flat x,y,z stream, so its length must be a positive multiple of
                // 3; for example 9 floats are 3 vertices, while 10 floats throw.
                if (vertices == null || vertices.Length == 0 || vertices.Length % 3 != 0)
                {
                    throw new ArgumentException("Vertices must be a non-empty packed float3 array.", nameof(vertices));
                }

                // Indices are flat triangle triples; 6 indices describe 2 triangles, while 0 or 7
                // indices throw.
                if (indices == null || indices.Length == 0 || indices.Length % 3 != 0)
                {
                    throw new ArgumentException("Indices must be a non-empty packed uint3 array.", nameof(indices));
                }

                // Counts are converted from element counts to vertex and triangle counts before
                // the call: 9 floats and 3 indices become 3 vertices and 1 triangle.
                uint geomId = NativeMethods.EW_AttachOptixTriangleMeshWithGeometryCache(
                    _context,
                    vertices,
                    (uint)(vertices.Length / 3),
                    indices,
                    (uint)(indices.Length / 3));
                BumpSceneVersion();
                return geomId;
            }
        }

        /// <summary>Attaches a CoreMesh and pre-allocates persistent GPU output buffers.</summary>
        public uint AttachTriangleMesh(CoreMesh mesh, int width, int height, out IntPtr validPointsGpu, out IntPtr validIndicesGpu, out IntPtr bitmapGpu, out IntPtr latentGpu)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                if (mesh == null) throw new ArgumentNullException(nameof(mesh));
                // The viewport size is checked here because the native call sizes the four output
                // buffers from it; the string given becomes the parameter name of the exception.
                if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException("Width and height must be positive.");

                // The four device pointers come back through out parameters and are kept by the
                // caller, who must pass the same four values to the buffer-freeing DetachMesh
                // overload or to UpdateDeviceBuffers.
                uint geomId = NativeMethods.EW_AttachOptixTriangleMeshWithAlloc(
                    _context, mesh.NativePtr, width, height,
                    out validPointsGpu, out validIndicesGpu, out bitmapGpu, out latentGpu);
                BumpSceneVersion();
                return geomId;
            }
        }

        /// <summary>Detaches a single tracked surface mesh by its native OptiX geometry ID.</summary>
        public void DetachMesh(uint geomID)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                // This overload detaches by id only; device buffers obtained from the allocating
                // attach overload stay with the caller and are not freed here.
                NativeMethods.EW_DetachOptixMesh(_context, geomID);
                BumpSceneVersion();
            }
        }

        public void SetMeshVisibilityMask(uint geomID, byte visibilityMask)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                // Any non-zero result throws with the native error text, and the scene version is
                // bumped only after a successful change.
                int result = NativeMethods.EW_SetOptixMeshVisibilityMask(_context, geomID, visibilityMask);
                if (result != 0)
                {
                    throw CreateNativeFailureException(nameof(NativeMethods.EW_SetOptixMeshVisibilityMask), result);
                }

                BumpSceneVersion();
            }
        }

        public void SetMeshAlbedo(uint geomID, float albedo)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                // A failed update throws; a successful one leaves SceneVersion unchanged, so
                // readers comparing versions do not see albedo edits.
                int result = NativeMethods.EW_SetOptixMeshAlbedo(_context, geomID, albedo);
                if (result != 0)
                {
                    throw CreateNativeFailureException(nameof(NativeMethods.EW_SetOptixMeshAlbedo), result);
                }
            }
        }

        public void SetMeshEvaporativeFraction(uint geomID, float evaporativeFraction)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                // Same failure handling as the albedo setter; this change also does not bump
                // SceneVersion.
                int result = NativeMethods.EW_SetOptixMeshEvaporativeFraction(_context, geomID, evaporativeFraction);
                if (result != 0)
                {
                    throw CreateNativeFailureException(nameof(NativeMethods.EW_SetOptixMeshEvaporativeFraction), result);
                }
            }
        }

        public void SetMeshGasSource(uint geomID, uint sourceGeomID)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                // Links one geometry id to another as its gas source; failure throws with the
                // native error text, and success bumps SceneVersion.
                int result = NativeMethods.EW_SetOptixMeshGasSource(_context, geomID, sourceGeomID);
                if (result != 0)
                {
                    throw CreateNativeFailureException(nameof(NativeMethods.EW_SetOptixMeshGasSource), result);
                }

                BumpSceneVersion();
            }
        }

        public void SetMeshTransform(uint geomID, float[] transform12)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                // A null transform skips the length check and reaches the native call as null; a
                // non-null one must hold exactly 12 floats, a 3 × 4 row-major matrix per the
                // message.
                if (transform12 != null && transform12.Length != 12)
                {
                    throw new ArgumentException("OptiX mesh transforms must be 3x4 row-major matrices.", nameof(transform12));
                }

                int result = NativeMethods.EW_SetOptixMeshTransform(_context, geomID, transform12);
                if (result != 0)
                {
                    throw CreateNativeFailureException(nameof(NativeMethods.EW_SetOptixMeshTransform), result);
                }

                BumpSceneVersion();
            }
        }

        /// <summary>Detaches a single mesh, freeing its allocated output buffers from VRAM.</summary>
        public void DetachMesh(uint geomID, IntPtr validPointsGpu, IntPtr validIndicesGpu, IntPtr bitmapGpu, IntPtr latentGpu)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                // Detaches the mesh and frees the four buffers handed out by the allocating attach
                // overload in one native call; the caller must not use those pointers afterwards.
                NativeMethods.EW_DetachOptixMeshWithDealloc(_context, geomID, validPointsGpu, validIndicesGpu, bitmapGpu, latentGpu);
                BumpSceneVersion();
            }
        }

        /// <summary>Reallocates device output buffers to match a new viewport resolution without full re-attachment.</summary>
        public (IntPtr pts, IntPtr idx, IntPtr bmp, IntPtr lat) UpdateDeviceBuffers(
            CoreMesh mesh, int width, int height,
            IntPtr oldValidPoints, IntPtr oldValidIndices, IntPtr oldBitmap, IntPtr oldLatent)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                // The old pointers are copied into locals because the native call takes them by
                // reference; the returned tuple holds whatever values the native call left in
                // those slots, which callers should store in place of the old ones.
                IntPtr pts = oldValidPoints;
                IntPtr idx = oldValidIndices;
                IntPtr bmp = oldBitmap;
                IntPtr lat = oldLatent;
                // Only the mesh's native pointer is passed, not the context, and the scene version
                // is not bumped, because only output buffers change size here.
                NativeMethods.EW_UpdateMeshBuffers(mesh.NativePtr, width, height, ref pts, ref idx, ref bmp, ref lat);
                return (pts, idx, bmp, lat);
            }
        }

        /// <summary>Intersects a single ray through the compiled CUDA BVH.</summary>
        /// <param name="origin">Ray origin float3.</param>
        /// <param name="direction">Ray direction float3 (do not need to be normalized).</param>
        /// <param name="tnear">Minimum distance to check.</param>
        /// <param name="tfar">Maximum distance to check.</param>
        public RayHit IntersectSingle(float[] origin, float[] direction, float tnear, float tfar)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                // Both arrays must be exactly three floats, so a four-element homogeneous vector
                // is rejected rather than truncated.
                if (origin == null || origin.Length != 3)
                    throw new ArgumentException("Origin must be a float array of length 3.", nameof(origin));
                if (direction == null || direction.Length != 3)
                    throw new ArgumentException("Direction must be a float array of length 3.", nameof(direction));

                // The RayHit struct is returned by value straight from the native call, with no
                // post-processing here.
                return NativeMethods.EW_IntersectOptixSingle(_context, origin, direction, tnear, tfar);
            }
        }

        /// <summary>Convenience overload using Core3D Vector3f elements.</summary>
        public RayHit IntersectSingle(Vector3f origin, Vector3f direction, float tnear = 0.0f, float tfar = float.PositiveInfinity)
        {
            lock (_syncLock)
            {
                // Repacks the vectors into three-float arrays and delegates to the array overload,
                // which takes the same lock again; Monitor re-entrancy makes that nested lock
                // harmless.
                float[] o = { origin.X, origin.Y, origin.Z };
                float[] d = { direction.X, direction.Y, direction.Z };
                return IntersectSingle(o, d, tnear, tfar);
            }
        }

        /// <summary>
        /// Computes the source-compatible daylight receiver exposure mask on the GPU.
        /// Each output byte is a packed flag bitmask with the same semantics as the
        /// native receiver-selection heuristics.
        /// </summary>
        public byte[] ComputeReceiverExposureMask(
            float[] points,
            float[] normals,
            uint selfInstanceId,
            float rayOffset,
            float sceneMaxZ,
            float maxCoverDistance,
            float interMeshContactDistance,
            float terrainBurialTolerance,
            float receiverNormalZThreshold)
        {
            // Input checks run before taking the lock, so bad arguments fail without waiting on
            // other threads or touching the context.
            if (points == null) throw new ArgumentNullException(nameof(points));
            if (normals == null) throw new ArgumentNullException(nameof(normals));
            // Points and normals are parallel flat xyz streams of equal length; 12 floats each
            // means 4 receivers, while lengths 12 and 9 throw.
            if (points.Length != normals.Length || points.Length % 3 != 0)
            {
                throw new ArgumentException("Points and normals must be equally sized packed xyz arrays.");
            }

            int numPoints = points.Length / 3;
            var outFlags = new byte[numPoints];
            // With zero points the empty flag array is returned without locking, initializing or
            // calling native code.
            if (numPoints == 0)
            {
                return outFlags;
            }

            lock (_syncLock)
            {
                EnsureInitialized();

                // The native call writes one flag byte per point into outFlags in place, so the
                // returned array has numPoints entries.
                NativeMethods.EW_ComputeReceiverExposureMask_Optix(
                    _context,
                    points,
                    normals,
                    numPoints,
                    selfInstanceId,
                    rayOffset,
                    sceneMaxZ,
                    maxCoverDistance,
                    interMeshContactDistance,
                    terrainBurialTolerance,
                    receiverNormalZThreshold,
                    outFlags);
            }

            return outFlags;
        }

        /// <summary>Computes shadow factors (0.0=full shadow, 1.0=full sun) for an array of world space positions along a direction.</summary>
        /// <param name="origins">Array of origin float3 vectors (packed sequence of x,y,z).</param>
        /// <param name="numPoints">Count of packed origin vectors.</param>
        /// <param name="sunDirection">Directional light vector.</param>
        /// <param name="selfHitThreshold">Self-occlusion epsilon to ignore self-intersections.</param>
        /// <param name="selfInstanceId">The geom ID of the mesh to ignore.</param>
        /// <param name="skipInstanceIds">Optional array of instance IDs to skip during occlusion tracking.</param>
        /// <returns>Array of shadow factors in range 0.0 (dark shadow) to 1.0 (lit).</returns>
        public float[] ComputeShadowFactors(float[] origins, int numPoints, Vector3f sunDirection, float selfHitThreshold, uint selfInstanceId, uint[]? skipInstanceIds = null)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                // The sun direction is passed as a three-float array; no length check is made on
                // origins, and the count given to native code is numPoints alone.
                float[] dir = { sunDirection.X, sunDirection.Y, sunDirection.Z };
                // One output float per point, so numPoints sets both the result size and the
                // number of points read from origins.
                var outShadows = new float[numPoints];
                // A null skip list is sent as null with a count of 0, so the native side receives
                // a consistent array-and-length pair.
                int skipCount = skipInstanceIds != null ? skipInstanceIds.Length : 0;

                NativeMethods.EW_ComputeShadowFactors_Optix(
                    _context, origins, numPoints, dir, selfHitThreshold, outShadows,
                    selfInstanceId, skipInstanceIds, skipCount);

                return outShadows;
            }
        }

        /// <summary>Accumulates SVF hit counts across cosine-weighted sub-sky directions.</summary>
        /// <param name="origins">Surface focal points packed into float3 arrays.</param>
        /// <param name="numPoints">Point count.</param>
        /// <param name="directions">Unit sky directions.</param>
        /// <param name="numDirections">Direction count.</param>
        /// <param name="selfHitThreshold">Self-occlusion epsilon.</param>
        /// <param name="hitCounts">Mutable array of blocked ray counters.</param>
        /// <param name="selfInstanceId">Geom ID of the mesh to skip.</param>
        public void AccumulateSVFHits(float[] origins, int numPoints, float[] directions, int numDirections, float selfHitThreshold, uint[] hitCounts, uint selfInstanceId)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                // hitCounts is caller-owned and passed straight through; the wrapper neither
                // allocates, sizes nor clears it, so counts from earlier calls stay in the array
                // unless the caller resets it.
                NativeMethods.EW_ComputeSVF_Optix(
                    _context, origins, numPoints, directions, numDirections, selfHitThreshold, hitCounts, selfInstanceId);
            }
        }

        /// <summary>
        /// Computes ray-hit distances for the current OptiX scene across packed origins and directions.
        /// Returns -1 for rays that miss the scene.
        /// </summary>
        public bool ComputeRayDistances(float[] origins, int numPoints, float[] directions, int numDirections, float tnear, float tfar, float[] distances)
        {
            // Length checks run before locking: origins needs numPoints × 3 floats, directions
            // needs numDirections × 3 floats, and distances needs numPoints × numDirections slots,
            // for example 10 points and 8 directions need 30, 24 and 80.
            if (origins == null || origins.Length < numPoints * 3)
                throw new ArgumentException("Origins must contain numPoints * 3 floats.", nameof(origins));
            if (directions == null || directions.Length < numDirections * 3)
                throw new ArgumentException("Directions must contain numDirections * 3 floats.", nameof(directions));
            if (distances == null || distances.Length < numPoints * numDirections)
                throw new ArgumentException("Distances must contain numPoints * numDirections floats.", nameof(distances));

            lock (_syncLock)
            {
                EnsureInitialized();

                // The batched native export is tried first; if that export is missing, the catch
                // below produces the same output one ray at a time with the single-ray
                // intersection.
                try
                {
                    NativeMethods.EW_ComputeRayDistances_Optix(
                        _context, origins, numPoints, directions, numDirections, tnear, tfar, distances);
                    return true;
                }
                catch (EntryPointNotFoundException)
                {
                    // The two three-float scratch arrays are reused for every ray, so the fallback
                    // allocates only these two arrays however many rays it casts.
                    float[] origin = new float[3];
                    float[] direction = new float[3];

                    for (int pointIndex = 0; pointIndex < numPoints; pointIndex++)
                    {
                        origin[0] = origins[pointIndex * 3 + 0];
                        origin[1] = origins[pointIndex * 3 + 1];
                        origin[2] = origins[pointIndex * 3 + 2];

                        for (int directionIndex = 0; directionIndex < numDirections; directionIndex++)
                        {
                            direction[0] = directions[directionIndex * 3 + 0];
                            direction[1] = directions[directionIndex * 3 + 1];
                            direction[2] = directions[directionIndex * 3 + 2];

                            var hit = NativeMethods.EW_IntersectOptixSingle(_context, origin, direction, tnear, tfar);
                            // Results use point-major layout, index = pointIndex × numDirections +
                            // directionIndex, so with 8 directions point 2, direction 5 lands at
                            // 21; a miss is stored as -1 and a hit as the hit distance.
                            distances[pointIndex * numDirections + directionIndex] = hit.hit ? hit.tfar : -1.0f;
                        }
                    }

                    return true;
                }
                catch (DllNotFoundException)
                {
                    // A missing native library yields false rather than an exception; distances is
                    // then left as the caller supplied it.
                    return false;
                }
            }
        }

        /// <summary>Accumulates GI split Sunlight, Shaded, UpperSky, and Albedo hit buckets on the GPU.</summary>
        public void AccumulateRadianceFactors(float[] origins, int numPoints, float[] directions, int numDirections, float[] sunDir, float selfHitThreshold, float shadowBias, uint[] sunlitCounts, uint[] shadedCounts, uint[] upperSkyCounts, float[] albedoSums, uint selfInstanceId, float[]? dirFactors = null)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                // All four accumulation arrays are caller-owned and passed through unchecked;
                // dirFactors is optional and reaches native code as null when omitted.
                NativeMethods.EW_ComputeRadianceFactors_Optix(
                    _context, origins, numPoints, directions, numDirections, sunDir,
                    selfHitThreshold, shadowBias, sunlitCounts, shadedCounts, upperSkyCounts, albedoSums, selfInstanceId, dirFactors);
            }
        }

        public IntPtr SampleHeightfield(float originX, float originY, int width, int height, float cellSize, float rayStartZ, float noDataValue = -9999.0f)
        {
            lock (_syncLock)
            {
                EnsureInitialized();
                // The native call allocates the height grid and returns it through the out
                // pointer; this class keeps no copy, so the returned device pointer is the
                // caller's to free.
                int result = NativeMethods.EW_SampleHeightfield_Optix(
                    _context,
                    originX,
                    originY,
                    width,
                    height,
                    cellSize,
                    rayStartZ,
                    noDataValue,
                    out IntPtr d_outHeights);

                // Any non-zero result throws with the native error text, and in that case no
                // pointer is returned to the caller.
                if (result != 0)
                {
                    throw CreateNativeFailureException(nameof(NativeMethods.EW_SampleHeightfield_Optix), result);
                }

                return d_outHeights;
            }
        }

        /// <summary>
        /// Immutable pair of device pointers produced by one sampling call; it only carries them
        /// and frees nothing itself.
        /// </summary>
        public readonly struct HeightfieldSample
        {
            public HeightfieldSample(IntPtr terrainDevicePtr, IntPtr sourceIdsDevicePtr)
            {
                TerrainDevicePtr = terrainDevicePtr;
                SourceIdsDevicePtr = sourceIdsDevicePtr;
            }

            public IntPtr TerrainDevicePtr { get; }
            public IntPtr SourceIdsDevicePtr { get; }
        }

        public HeightfieldSample SampleHeightfieldWithSourceIds(float originX, float originY, int width, int height, float cellSize, float rayStartZ, float noDataValue = -9999.0f)
        {
            lock (_syncLock)
            {
                EnsureInitialized();
                // Same sampling as SampleHeightfield, but the native call also returns a per-cell
                // source-id buffer; both pointers are handed to the caller inside the returned
                // struct.
                int result = NativeMethods.EW_SampleHeightfieldWithIds_Optix(
                    _context,
                    originX,
                    originY,
                    width,
                    height,
                    cellSize,
                    rayStartZ,
                    noDataValue,
                    out IntPtr heightsPtr,
                    out IntPtr sourceIdsPtr);

                if (result != 0)
                {
                    throw CreateNativeFailureException(
                        nameof(NativeMethods.EW_SampleHeightfieldWithIds_Optix),
                        result);
                }

                return new HeightfieldSample(heightsPtr, sourceIdsPtr);
            }
        }

        // --- Derived CUDA Reductions ---
        public void PrepareVerticalRangeQueries()
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                // No state here records that preparation ran, so TryComputeVerticalRange does not
                // check it; failure throws with the code only, without the native error text.
                int result = NativeMethods.EW_PrepareVerticalRange_Optix(_context);
                if (result != 0)
                {
                    throw new InvalidOperationException($"EW_PrepareVerticalRange_Optix failed with code {result}.");
                }
            }
        }

        public bool TryComputeVerticalRange(
            float minX,
            float minY,
            float maxX,
            float maxY,
            out float minZ,
            out float maxZ)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                // Computes the minimum and maximum Z for the XY box; the out values are whatever
                // the native call wrote, including on the false path.
                int result = NativeMethods.EW_ComputeVerticalRange_Optix(
                    _context,
                    minX,
                    minY,
                    maxX,
                    maxY,
                    out minZ,
                    out maxZ);

                // Result 1 is the non-exceptional no-range case and returns false; only other
                // non-zero codes are treated as errors.
                if (result == 1)
                {
                    return false;
                }

                if (result != 0)
                {
                    throw new InvalidOperationException(
                        $"EW_ComputeVerticalRange_Optix failed with code {result}.");
                }

                return true;
            }
        }

        // --- Utility GPU Management ---
        public static void CopyDeviceBufferToHost(IntPtr d_src, float[] h_dst)
        {
            // Static and unlocked; the host array's Length is passed as the element count, so the
            // device buffer must hold at least that many floats.
            if (d_src == IntPtr.Zero) throw new ArgumentException("Device pointer is null.", nameof(d_src));
            if (h_dst == null || h_dst.Length == 0) throw new ArgumentException("Host buffer is null or empty.", nameof(h_dst));
            
            int result = NativeMethods.EW_CopyDeviceBufferToHost(d_src, h_dst, h_dst.Length);
            if (result != 0)
                throw new InvalidOperationException($"EW_CopyDeviceBufferToHost failed with code {result}.");
        }

        public static void CopyDeviceBufferToHost(IntPtr d_src, uint[] h_dst)
        {
            // Same contract as the float overload, with the host array's Length again used as the
            // number of uint elements to copy.
            if (d_src == IntPtr.Zero) throw new ArgumentException("Device pointer is null.", nameof(d_src));
            if (h_dst == null || h_dst.Length == 0) throw new ArgumentException("Host buffer is null or empty.", nameof(h_dst));
            
            int result = NativeMethods.EW_CopyDeviceUIntBufferToHost(d_src, h_dst, h_dst.Length);
            if (result != 0)
                throw new InvalidOperationException($"EW_CopyDeviceUIntBufferToHost failed with code {result}.");
        }

        public static void FreeDeviceBuffer(IntPtr d_ptr)
        {
            // A zero pointer is ignored; unlike ReleaseDeviceBuffer, this call takes no lock and
            // does not catch loader errors.
            if (d_ptr != IntPtr.Zero)
                NativeMethods.EW_FreeDeviceBuffer(d_ptr);
        }

        public void ComputeSkyComponentBatched(
            CoreMesh[] meshes,
            Vector3f[] directions,
            IntPtr[] deviceSamplePoints,
            IntPtr[] deviceValidIndices,
            uint[]? instanceIds,
            float unitsMultiplier,
            float skyDenominatorScale,
            bool invertNormals,
            out float[] skyComponentScores,
            out uint[] meshValidCounts,
            out uint[] validIndicesOut,
            float[]? sampleTransforms = null)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                // The direction list must be non-empty, and the per-mesh device arrays, plus
                // instance ids and 3 × 4 transforms when given, must match the mesh count: 5
                // meshes need 5 entries each and 60 transform floats.
                if (meshes == null) throw new ArgumentNullException(nameof(meshes));
                if (directions == null || directions.Length == 0)
                    throw new ArgumentException("Directions array must be non-null and non-empty.", nameof(directions));
                if (deviceSamplePoints == null || deviceValidIndices == null ||
                    deviceSamplePoints.Length != meshes.Length || deviceValidIndices.Length != meshes.Length)
                {
                    throw new ArgumentException("Device sample point and index arrays must match mesh count.");
                }

                if (instanceIds != null && instanceIds.Length != meshes.Length)
                    throw new ArgumentException("Instance IDs must match mesh count.", nameof(instanceIds));

                if (sampleTransforms != null && sampleTransforms.Length != meshes.Length * 12)
                {
                    throw new ArgumentException("Sample transforms must contain one 3x4 matrix per mesh.", nameof(sampleTransforms));
                }

                int numMeshes = meshes.Length;
                meshValidCounts = new uint[numMeshes];
                int totalPoints = 0;
                // Null entries in meshes are allowed: their slot in d_meshes stays zero and they
                // add no sample points to the total.
                var d_meshes = new IntPtr[numMeshes];
                try
                {
                    for (int i = 0; i < numMeshes; i = checked(i + 1))
                    {
                        var mesh = meshes[i];
                        if (mesh != null)
                        {
                            d_meshes[i] = mesh.NativePtr;
                            // Negative valid-point counts are clamped to 0 before summing, so
                            // counts 100, -3 and 250 give a total of 350.
                            int meshPoints = Math.Max(0, mesh.ValidPointCount);
                            totalPoints = checked(totalPoints + meshPoints);
                        }
                    }
                }
                catch (OverflowException ex)
                {
                    // Summing is checked, so a total above int.MaxValue becomes an
                    // InvalidOperationException instead of a wrapped, too-small buffer size.
                    throw new InvalidOperationException(
                        "Daylight output buffers are too large to allocate safely.",
                        ex);
                }

                // meshValidCounts is allocated before this early return, so even an empty result
                // gives a zeroed per-mesh array rather than null.
                if (numMeshes == 0 || totalPoints == 0)
                {
                    skyComponentScores = Array.Empty<float>();
                    validIndicesOut = Array.Empty<uint>();
                    return;
                }

                // Scores and valid indices are sized to the total valid-point count across all
                // meshes, one slot per sample.
                skyComponentScores = new float[totalPoints];
                validIndicesOut = new uint[totalPoints];

                // Unit scale with a floor on the divisor so a zero or negative multiplier cannot
                // divide by zero: a multiplier of 1 gives 0.01, 2 gives 0.005, and 0 gives 0.01 /
                // 0.000001 = 10,000.
                float unitsScale = 0.01f / Math.Max(unitsMultiplier, 0.000001f);

                NativeMethods.EW_ComputeSkyComponentBatched_Optix(
                    _context,
                    d_meshes,
                    numMeshes,
                    directions,
                    directions.Length,
                    deviceSamplePoints,
                    deviceValidIndices,
                    instanceIds,
                    unitsScale,
                    skyDenominatorScale,
                    sampleTransforms,
                    invertNormals ? 1 : 0,
                    skyComponentScores,
                    meshValidCounts,
                    validIndicesOut);
            }
        }

        public void ColorizeSkyComponentBatched(
            CoreMesh[] meshes,
            Vector3f[] directions,
            byte[][] pixelDatas,
            int[] widths,
            int[] heights,
            System.Drawing.Color[] colors,
            IntPtr[] deviceBitmaps,
            IntPtr[] deviceSamplePoints,
            IntPtr[] deviceValidIndices,
            IntPtr[]? deviceLatents,
            uint[]? instanceIds,
            float unitsMultiplier,
            float skyDenominatorScale,
            bool invertNormals,
            float gradientMin,
            float gradientMax,
            bool filterActive,
            float filterMin,
            float filterMax,
            System.Drawing.Color mutedColor,
            System.Drawing.Color excludedColor,
            out float[] latentMap,
            out uint[] meshValidCounts,
            out uint[] validIndicesOut,
            float[]? sampleTransforms = null)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                // Meshes, pixel data, widths and heights are parallel per-mesh arrays and must all
                // have the same count.
                if (meshes == null || pixelDatas == null || meshes.Length != pixelDatas.Length || 
                    widths == null || heights == null || widths.Length != pixelDatas.Length || heights.Length != pixelDatas.Length)
                    throw new ArgumentException("Meshes, pixelDatas, widths, and heights must be non-null and match in count.");
                if (directions == null || directions.Length == 0)
                    throw new ArgumentException("Directions array must be non-null and non-empty.", nameof(directions));
                if (colors == null || colors.Length == 0)
                    throw new ArgumentException("Colors array must be non-null and non-empty.", nameof(colors));
                if (deviceBitmaps == null || deviceSamplePoints == null || deviceValidIndices == null ||
                    deviceBitmaps.Length != meshes.Length || deviceSamplePoints.Length != meshes.Length ||
                    deviceValidIndices.Length != meshes.Length)
                    throw new ArgumentException("Device bitmap, sample point, and index arrays must match mesh count.");
                // Latent and instance-id arrays are optional but, when present, must have one
                // entry per mesh.
                if (deviceLatents != null && deviceLatents.Length != meshes.Length)
                    throw new ArgumentException("Device latent arrays must match mesh count.", nameof(deviceLatents));
                if (instanceIds != null && instanceIds.Length != meshes.Length)
                    throw new ArgumentException("Instance IDs must match mesh count.", nameof(instanceIds));
                if (sampleTransforms != null && sampleTransforms.Length != meshes.Length * 12)
                    throw new ArgumentException("Sample transforms must contain one 3x4 matrix per mesh.", nameof(sampleTransforms));

                int numMeshes = meshes.Length;
                var d_meshes = new IntPtr[numMeshes];
                var h_pixelData = new IntPtr[numMeshes];
                // One pin handle per mesh; entries left default have IsAllocated false, which the
                // finally block relies on when freeing.
                var gcHandles = new System.Runtime.InteropServices.GCHandle[numMeshes];

                meshValidCounts = new uint[numMeshes];
                int totalPoints = 0;

                try
                {
                    for (int i = 0; i < numMeshes; i = checked(i + 1))
                    {
                        var mesh = meshes[i];
                        var pixelData = pixelDatas[i];
                        // Unlike the non-colorizing batch methods, a null mesh here throws instead
                        // of being skipped.
                        if (mesh == null)
                            throw new ArgumentNullException($"Mesh at index {i} is null.");

                        d_meshes[i] = mesh.NativePtr;
                        int meshPoints = Math.Max(0, mesh.ValidPointCount);
                        totalPoints = checked(totalPoints + meshPoints);

                        // Pixel data is optional per mesh; a null entry leaves its host pointer
                        // zero and allocates no pin handle.
                        if (pixelData != null)
                        {
                            long expectedLength = GetPixelByteCount(widths[i], heights[i]);
                            // The buffer must be exactly width × height × 4 bytes, so a 2 × 2
                            // bitmap needs 16 bytes and 15 or 17 throws.
                            if (pixelData.Length != expectedLength)
                                throw new ArgumentException($"Pixel data length mismatch for index {i}.");

                            // Pinning keeps the garbage collector from moving the array while
                            // native code writes through the raw address; every pin is released in
                            // the finally block.
                            gcHandles[i] = System.Runtime.InteropServices.GCHandle.Alloc(pixelData, System.Runtime.InteropServices.GCHandleType.Pinned);
                            h_pixelData[i] = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(pixelData, 0);
                        }
                    }

                    // The pixel total covers every mesh, with or without pixel data, and throws if
                    // the combined latent map would exceed managed array limits.
                    int totalPixels = ToManagedArrayLength(
                        GetTotalPixels(widths, heights),
                        "Daylight sky component latent map");

                    // This early return happens after pinning; the finally block still releases
                    // every handle taken so far.
                    if (numMeshes == 0 || totalPoints == 0)
                    {
                        latentMap = Array.Empty<float>();
                        validIndicesOut = Array.Empty<uint>();
                        return;
                    }

                    // A host latent map is allocated only when device latents were supplied;
                    // otherwise an empty array is returned and null is sent to native code.
                    latentMap = totalPixels > 0 && deviceLatents != null ? new float[totalPixels] : Array.Empty<float>();
                    validIndicesOut = new uint[totalPoints];

                    uint[] colorsUint = new uint[colors.Length];
                    for (int i = 0; i < colors.Length; i = checked(i + 1))
                    {
                        // Colors are sent as packed ARGB bits; Color.ToArgb returns an int, and
                        // the uint cast keeps the bits, so opaque red, -65536, becomes 0xFFFF0000.
                        colorsUint[i] = (uint)colors[i].ToArgb();
                    }

                    float unitsScale = 0.01f / Math.Max(unitsMultiplier, 0.000001f);

                    NativeMethods.EW_ColorizeSkyComponentBatched_Optix(
                        _context,
                        d_meshes,
                        numMeshes,
                        directions,
                        directions.Length,
                        h_pixelData,
                        widths,
                        heights,
                        colorsUint,
                        colorsUint.Length,
                        deviceBitmaps,
                        deviceSamplePoints,
                        deviceValidIndices,
                        deviceLatents,
                        instanceIds,
                        unitsScale,
                        skyDenominatorScale,
                        sampleTransforms,
                        invertNormals ? 1 : 0,
                        gradientMin,
                        gradientMax,
                        filterActive ? 1 : 0,
                        filterMin,
                        filterMax,
                        (uint)mutedColor.ToArgb(),
                        (uint)excludedColor.ToArgb(),
                        latentMap.Length > 0 ? latentMap : null!,
                        meshValidCounts,
                        validIndicesOut);
                }
                catch (OverflowException ex)
                {
                    // Overflows from the checked counters are rethrown as
                    // InvalidOperationException; size problems found by the pixel helpers already
                    // arrive as that type.
                    throw new InvalidOperationException(
                        "Daylight sky component output buffers are too large to allocate safely.",
                        ex);
                }
                finally
                {
                    for (int i = 0; i < gcHandles.Length; i = checked(i + 1))
                    {
                        // Only handles that were actually allocated are freed, so meshes with null
                        // pixel data are skipped without error.
                        if (gcHandles[i].IsAllocated) gcHandles[i].Free();
                    }
                }
            }
        }

        public void ComputeDaylightFactorBatched(
            CoreMesh[] meshes,
            Vector3f[] directions,
            IntPtr[] deviceSamplePoints,
            IntPtr[] deviceValidIndices,
            uint[]? instanceIds,
            float unitsMultiplier,
            float skyDenominatorScale,
            int maxBounces,
            float albedo,
            bool invertNormals,
            out float[] daylightFactorScores,
            out uint[] meshValidCounts,
            out uint[] validIndicesOut,
            float[]? sampleTransforms = null)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                // Validation matches the sky-component batch: a non-empty direction list, per-mesh
                // device arrays of matching length, and optional instance ids and 3 × 4
                // transforms.
                if (meshes == null) throw new ArgumentNullException(nameof(meshes));
                if (directions == null || directions.Length == 0)
                    throw new ArgumentException("Directions array must be non-null and non-empty.", nameof(directions));
                if (deviceSamplePoints == null || deviceValidIndices == null ||
                    deviceSamplePoints.Length != meshes.Length || deviceValidIndices.Length != meshes.Length)
                {
                    throw new ArgumentException("Device sample point and index arrays must match mesh count.");
                }

                if (instanceIds != null && instanceIds.Length != meshes.Length)
                    throw new ArgumentException("Instance IDs must match mesh count.", nameof(instanceIds));

                if (sampleTransforms != null && sampleTransforms.Length != meshes.Length * 12)
                {
                    throw new ArgumentException("Sample transforms must contain one 3x4 matrix per mesh.", nameof(sampleTransforms));
                }

                int numMeshes = meshes.Length;
                meshValidCounts = new uint[numMeshes];
                int totalPoints = 0;
                var d_meshes = new IntPtr[numMeshes];
                try
                {
                    for (int i = 0; i < numMeshes; i = checked(i + 1))
                    {
                        var mesh = meshes[i];
                        // Null mesh entries are skipped, and negative valid-point counts clamp to
                        // 0 before the checked sum.
                        if (mesh != null)
                        {
                            d_meshes[i] = mesh.NativePtr;
                            int meshPoints = Math.Max(0, mesh.ValidPointCount);
                            totalPoints = checked(totalPoints + meshPoints);
                        }
                    }
                }
                catch (OverflowException ex)
                {
                    throw new InvalidOperationException(
                        "Daylight factor output buffers are too large to allocate safely.",
                        ex);
                }

                // meshValidCounts stays a zeroed per-mesh array on this empty path, and both
                // result arrays are returned empty.
                if (numMeshes == 0 || totalPoints == 0)
                {
                    daylightFactorScores = Array.Empty<float>();
                    validIndicesOut = Array.Empty<uint>();
                    return;
                }

                daylightFactorScores = new float[totalPoints];
                validIndicesOut = new uint[totalPoints];

                float unitsScale = 0.01f / Math.Max(unitsMultiplier, 0.000001f);

                // Bounces below 0 are sent as 0, and albedo is clamped to the range 0 to 0.999:
                // 1.2 becomes 0.999 and -0.1 becomes 0.
                NativeMethods.EW_ComputeDaylightFactorBatched_Optix(
                    _context,
                    d_meshes,
                    numMeshes,
                    directions,
                    directions.Length,
                    deviceSamplePoints,
                    deviceValidIndices,
                    instanceIds,
                    unitsScale,
                    skyDenominatorScale,
                    Math.Max(0, maxBounces),
                    Math.Clamp(albedo, 0.0f, 0.999f),
                    sampleTransforms,
                    invertNormals ? 1 : 0,
                    daylightFactorScores,
                    meshValidCounts,
                    validIndicesOut);
            }
        }

        /// <summary>
        /// Computes normalized view-score values for the supplied OptiX-backed target triangles across
        /// the current analysis set. Origins and normals are taken from cached target sample buffers.
        /// </summary>
        public void ComputeViewScoreBatched(
            CoreMesh[] meshes,
            Vector3f[] targetPoints,
            Vector3f[] targetNormals,
            float sampleWeight,
            IntPtr[] deviceSamplePoints,
            IntPtr[] deviceValidIndices,
            uint[]? instanceIds,
            float unitsMultiplier,
            float maxDistance,
            bool invertNormals,
            float[] solidAngles,
            out uint[] meshValidCounts,
            out uint[] validIndicesOut,
            float[]? sampleTransforms = null)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                if (meshes == null) throw new ArgumentNullException(nameof(meshes));
                // Target points must be non-empty, and there must be one normal per target point.
                if (targetPoints == null || targetPoints.Length == 0)
                    throw new ArgumentException("Target point array must be non-null and non-empty.", nameof(targetPoints));
                if (targetNormals == null || targetNormals.Length != targetPoints.Length)
                    throw new ArgumentException("Target normals must match the target point count.", nameof(targetNormals));
                if (deviceSamplePoints == null || deviceValidIndices == null ||
                    deviceSamplePoints.Length != meshes.Length || deviceValidIndices.Length != meshes.Length)
                {
                    throw new ArgumentException("Device sample point and index arrays must match mesh count.");
                }

                if (instanceIds != null && instanceIds.Length != meshes.Length)
                    throw new ArgumentException("Instance IDs must match mesh count.", nameof(instanceIds));

                if (sampleTransforms != null && sampleTransforms.Length != meshes.Length * 12)
                {
                    throw new ArgumentException("Sample transforms must contain one 3x4 matrix per mesh.", nameof(sampleTransforms));
                }

                int numMeshes = meshes.Length;
                meshValidCounts = new uint[numMeshes];
                int totalPoints = 0;
                var d_meshes = new IntPtr[numMeshes];
                try
                {
                    for (int i = 0; i < numMeshes; i = checked(i + 1))
                    {
                        var mesh = meshes[i];
                        if (mesh != null)
                        {
                            d_meshes[i] = mesh.NativePtr;
                            // Null meshes are skipped, and each mesh adds its valid-point count,
                            // clamped at 0, to the checked total.
                            totalPoints = checked(totalPoints + Math.Max(0, mesh.ValidPointCount));
                        }
                    }
                }
                catch (OverflowException ex)
                {
                    throw new InvalidOperationException(
                        "View score output buffers are too large to allocate safely.",
                        ex);
                }

                if (numMeshes == 0 || totalPoints == 0)
                {
                    // With no valid points this returns before checking solidAngles, so any buffer
                    // is accepted in that case.
                    validIndicesOut = Array.Empty<uint>();
                    return;
                }

                // solidAngles must have exactly one entry per valid sample across all meshes, the
                // same total that sizes validIndicesOut.
                if (solidAngles == null || solidAngles.Length != totalPoints)
                    throw new ArgumentException("Solid angle buffer must be sized to the total valid sample count.", nameof(solidAngles));

                validIndicesOut = new uint[totalPoints];

                float unitsScale = 0.01f / Math.Max(unitsMultiplier, 0.000001f);

                // There is no separate score array: the wrapper fills only meshValidCounts and
                // validIndicesOut, and passes solidAngles together with the target arrays.
                NativeMethods.EW_ComputeViewScoreBatched_Optix(
                    _context,
                    d_meshes,
                    numMeshes,
                    targetPoints,
                    targetNormals,
                    targetPoints.Length,
                    sampleWeight,
                    deviceSamplePoints,
                    deviceValidIndices,
                    instanceIds,
                    unitsScale,
                    maxDistance,
                    sampleTransforms,
                    invertNormals ? 1 : 0,
                    solidAngles,
                    meshValidCounts,
                    validIndicesOut);
            }
        }

        /// <summary>
        /// Batched cut/fill entry point. Bakes a grayscale depth-weighted latent map directly
        /// on the GPU and writes sample indices only for texels that received rays so the
        /// CPU never re-evaluates the probe triangles.
        /// </summary>
        public void ColorizeCutFillBatched(
            CoreMesh[] meshes,
            byte[][] pixelDatas,
            int[] widths,
            int[] heights,
            System.Drawing.Color[] colors,
            float translatedZ,
            float maxDepth,
            IntPtr[] deviceBitmaps,
            IntPtr[] deviceSamplePoints,
            IntPtr[] deviceValidIndices,
            IntPtr[] deviceLatents,
            out uint[] meshValidCounts,
            out float[] latentMap,
            uint[]? excludedInstanceIds = null,
            float[]? sampleTransforms = null)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                // Per-mesh arrays must be non-null and parallel in count, and at least one color
                // is required for the ramp.
                if (meshes == null || pixelDatas == null || meshes.Length != pixelDatas.Length || widths == null || heights == null || widths.Length != pixelDatas.Length || heights.Length != pixelDatas.Length)
                    throw new ArgumentException("Meshes, pixelDatas, widths, and heights must be non-null and match in count.");
                if (colors == null || colors.Length == 0)
                    throw new ArgumentException("Colors array must be non-null and non-empty.", nameof(colors));

                int numMeshes = meshes.Length;
                if (sampleTransforms != null && sampleTransforms.Length != numMeshes * 12)
                {
                    throw new ArgumentException("Sample transforms must contain one 3x4 matrix per mesh.", nameof(sampleTransforms));
                }

                var d_meshes = new IntPtr[numMeshes];
                var h_pixelData = new IntPtr[numMeshes];
                var gcHandles = new System.Runtime.InteropServices.GCHandle[numMeshes];

                // The latent size is fixed before any pinning, so an oversized batch throws before
                // any handle needs releasing.
                int totalPixels = ToManagedArrayLength(
                    GetTotalPixels(widths, heights),
                    "Cut/fill latent map");
                // Allocated only when deviceLatents is non-null and there are pixels; otherwise
                // null reaches native code instead of an empty array.
                latentMap = totalPixels > 0 && deviceLatents != null ? new float[totalPixels] : Array.Empty<float>();

                meshValidCounts = new uint[numMeshes];

                try
                {
                    for (int i = 0; i < numMeshes; i = checked(i + 1))
                    {
                        var mesh = meshes[i];
                        var pixelData = pixelDatas[i];
                        // A null mesh throws here, inside the try, so handles pinned for earlier
                        // meshes are still released by the finally block.
                        if (mesh == null) throw new ArgumentNullException($"Mesh at index {i} is null.");

                        d_meshes[i] = mesh.NativePtr;

                        if (pixelData != null)
                        {
                            long expectedLength = GetPixelByteCount(widths[i], heights[i]);
                            if (pixelData.Length != expectedLength)
                                throw new ArgumentException($"Pixel data length mismatch for index {i}.");
                            // Pixel data is pinned only after its length is confirmed to be width
                            // × height × 4 bytes.
                            gcHandles[i] = System.Runtime.InteropServices.GCHandle.Alloc(pixelData, System.Runtime.InteropServices.GCHandleType.Pinned);
                            h_pixelData[i] = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(pixelData, 0);
                        }
                    }

                    uint[] colorsUint = new uint[colors.Length];
                    for (int i = 0; i < colors.Length; i = checked(i + 1)) colorsUint[i] = (uint)colors[i].ToArgb();

                    // There is no zero-point early return: native code is called for any batch
                    // that passes validation, and excluded ids go with their count, 0 when the
                    // list is null.
                    NativeMethods.EW_ColorizeCutFillBatched_Optix(
                        _context,
                        d_meshes,
                        numMeshes,
                        h_pixelData,
                        widths,
                        heights,
                        colorsUint,
                        colorsUint.Length,
                        translatedZ,
                        maxDepth,
                        -9999.0f,
                        deviceBitmaps,
                        deviceSamplePoints,
                        deviceValidIndices,
                        deviceLatents,
                        meshValidCounts,
                        latentMap.Length > 0 ? latentMap : null!,
                        sampleTransforms,
                        excludedInstanceIds,
                        excludedInstanceIds != null ? excludedInstanceIds.Length : 0);
                }
                finally
                {
                    for (int i = 0; i < gcHandles.Length; i = checked(i + 1))
                    {
                        if (gcHandles[i].IsAllocated) gcHandles[i].Free();
                    }
                }
            }
        }

        public void ColorizeOcclusionMapsBatched(
            CoreMesh[] meshes,
            Vector3f[] directions,
            byte[][] pixelDatas,
            int[] widths,
            int[] heights,
            System.Drawing.Color[] colors,
            IntPtr[] deviceBitmaps,
            IntPtr[] deviceSamplePoints,
            IntPtr[] deviceValidIndices,
            IntPtr[]? deviceLatents,
            out float[] latentMap,
            out uint[] hitCounts,
            out uint[] meshValidCounts,
            out uint[] validIndicesOut,
            out uint[] selectedHitCounts,
            bool captureRawStats = false,
            bool trackSelectedHits = false,
            uint[]? instanceIds = null,
            float unitsMultiplier = 1.0f,
            bool invertNormals = false,
            byte[][]? dilationMasks = null,
            float[]? sampleTransforms = null,
            bool selectedHitsAddedOnly = false,
            float[]? directionWeights = null,
            float weightedGradientMax = 0f,
            byte[]? plantingCategoryLut = null,
            int plantingMaxBridgedDarkSteps = 0,
            int plantingMinMixedLitSteps = int.MaxValue,
            uint[]? plantingLitMaskOut = null,
            uint[]? plantingCoverHitsOut = null)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                if (meshes == null || pixelDatas == null || meshes.Length != pixelDatas.Length || widths == null || heights == null || widths.Length != pixelDatas.Length || heights.Length != pixelDatas.Length)
                    throw new ArgumentException("Meshes, pixelDatas, widths, and heights must be non-null and match in count.");
                if (directions == null)
                    throw new ArgumentNullException(nameof(directions));
                if (colors == null || colors.Length == 0)
                    throw new ArgumentException("Colors array must be non-null and non-empty.", nameof(colors));

                int numMeshes = meshes.Length;
                int numDirections = directions.Length;
                // Weighted exposure is switched on simply by supplying directionWeights, which
                // must have one weight per direction.
                bool weightedExposure = directionWeights != null;
                if (weightedExposure && directionWeights!.Length != numDirections)
                    throw new ArgumentException("Direction weights must match the direction count.", nameof(directionWeights));

                bool planting = plantingCategoryLut != null;
                // The planting LUT holds one entry per ordered pair of directions, so 16
                // directions need 256 entries; the check is skipped when there are no directions.
                if (planting && numDirections > 0 && plantingCategoryLut!.Length != (long)numDirections * numDirections)
                    throw new ArgumentException("Planting category LUT must be numDirections² entries.", nameof(plantingCategoryLut));
                // Planting and weighted exposure cannot both be on, so at most one of the two
                // special modes reaches native code.
                if (planting && weightedExposure)
                    throw new ArgumentException("Planting mode cannot be combined with weighted exposure mode.", nameof(plantingCategoryLut));

                var d_meshes = new IntPtr[numMeshes];
                var h_pixelData = new IntPtr[numMeshes];
                // The dilation pointer and handle arrays exist only when masks were supplied, and
                // their count is checked right after.
                var d_dilationMasks = dilationMasks != null ? new IntPtr[numMeshes] : null;
                var gcHandles = new System.Runtime.InteropServices.GCHandle[numMeshes];
                var maskHandles = dilationMasks != null ? new System.Runtime.InteropServices.GCHandle[numMeshes] : null;
                if (dilationMasks != null && dilationMasks.Length != numMeshes)
                {
                    throw new ArgumentException("Dilation masks must match the mesh count.", nameof(dilationMasks));
                }

                if (sampleTransforms != null && sampleTransforms.Length != numMeshes * 12)
                {
                    throw new ArgumentException("Sample transforms must contain one 3x4 matrix per mesh.", nameof(sampleTransforms));
                }

                int totalPixels = ToManagedArrayLength(
                    GetTotalPixels(widths, heights),
                    "Occlusion output buffers");
                // Raw per-pixel outputs are wanted when raw stats, selected-hit tracking or
                // weighted exposure is requested; this decides which result arrays are real and
                // which are empty.
                bool hasRawOutputs = captureRawStats || trackSelectedHits || weightedExposure;
                // Weighted exposure forces a host latent map even without device latents, since
                // that mode returns its result there.
                latentMap = totalPixels > 0 && (deviceLatents != null || weightedExposure)
                    ? new float[totalPixels]
                    : Array.Empty<float>();
                // Hit counts are left empty in weighted mode even when raw outputs are on, so
                // native code gets null for them.
                hitCounts = hasRawOutputs && !weightedExposure && totalPixels > 0 ? new uint[totalPixels] : Array.Empty<uint>();
                validIndicesOut = hasRawOutputs && totalPixels > 0 ? new uint[totalPixels] : Array.Empty<uint>();
                selectedHitCounts = trackSelectedHits && totalPixels > 0 ? new uint[totalPixels] : Array.Empty<uint>();
                // Per-mesh valid counts exist only when raw outputs are requested and there is at
                // least one mesh.
                meshValidCounts = hasRawOutputs && numMeshes > 0 ? new uint[numMeshes] : Array.Empty<uint>();

                try
                {
                    for (int i = 0; i < numMeshes; i = checked(i + 1))
                    {
                        var mesh = meshes[i];
                        var pixelData = pixelDatas[i];
                        if (mesh == null) throw new ArgumentNullException($"Mesh at index {i} is null.");
                        if (pixelData != null)
                        {
                            // Pixel buffers are 4 bytes per pixel; the dilation masks checked
                            // below are 1 byte per pixel, so a 512 × 256 map needs 524,288 and
                            // 131,072 bytes.
                            long expectedLength = GetPixelByteCount(widths[i], heights[i]);
                            if (pixelData.Length != expectedLength)
                                throw new ArgumentException($"Pixel data length mismatch for index {i}.");
                        }

                        if (dilationMasks != null)
                        {
                            var dilationMask = dilationMasks[i];
                            if (dilationMask != null)
                            {
                                // Mask length is checked against plain width × height; a null mask
                                // entry is allowed and its pointer stays zero.
                                long expectedLength = checked((long)widths[i] * heights[i]);
                                if (dilationMask.Length != expectedLength)
                                {
                                    throw new ArgumentException($"Dilation mask length mismatch for index {i}.");
                                }

                                // Masks are pinned like pixel data and released in the same
                                // finally loop through their own handle array.
                                maskHandles![i] = System.Runtime.InteropServices.GCHandle.Alloc(dilationMask, System.Runtime.InteropServices.GCHandleType.Pinned);
                                d_dilationMasks![i] = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(dilationMask, 0);
                            }
                        }

                        d_meshes[i] = mesh.NativePtr;
                        if (pixelData != null)
                        {
                            gcHandles[i] = System.Runtime.InteropServices.GCHandle.Alloc(pixelData, System.Runtime.InteropServices.GCHandleType.Pinned);
                            h_pixelData[i] = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(pixelData, 0);
                        }
                    }

                    uint[] colorsUint = new uint[colors.Length];
                    for (int i = 0; i < colors.Length; i = checked(i + 1)) colorsUint[i] = (uint)colors[i].ToArgb();

                    // Unlike the daylight methods, the multiplier is divided without a floor: a
                    // multiplier of 1 gives 0.01 and 4 gives 0.0025.
                    float unitsScale = 0.01f / unitsMultiplier;

                    NativeMethods.EW_ColorizeOcclusionMapsBatched_Optix(
                        _context,
                        d_meshes,
                        numMeshes,
                        directions,
                        numDirections,
                        weightedExposure ? directionWeights : null,
                        weightedExposure ? weightedGradientMax : 0f,
                        h_pixelData,
                        widths,
                        heights,
                        colorsUint,
                        colorsUint.Length,
                        deviceBitmaps,
                        deviceSamplePoints,
                        deviceValidIndices,
                        deviceLatents,
                        d_dilationMasks,
                        latentMap.Length > 0 ? latentMap : null!,
                        instanceIds,
                        unitsScale,
                        trackSelectedHits ? _targetSetHandle : IntPtr.Zero,
                        hitCounts.Length > 0 ? hitCounts : null!,
                        meshValidCounts.Length > 0 ? meshValidCounts : null!,
                        validIndicesOut.Length > 0 ? validIndicesOut : null!,
                        trackSelectedHits && selectedHitCounts.Length > 0 ? selectedHitCounts : null!,
                        sampleTransforms,
                        invertNormals ? 1 : 0,
                        selectedHitsAddedOnly ? 1 : 0,
                        planting ? plantingCategoryLut : null,
                        plantingMaxBridgedDarkSteps,
                        plantingMinMixedLitSteps,
                        planting ? plantingLitMaskOut : null,
                        planting ? plantingCoverHitsOut : null);
                }
                finally
                {
                    for (int i = 0; i < numMeshes; i = checked(i + 1))
                    {
                        if (gcHandles[i].IsAllocated) gcHandles[i].Free();
                        // Both pixel and mask pins are released per mesh; the mask array may be
                        // null when no masks were given.
                        if (maskHandles != null && maskHandles[i].IsAllocated) maskHandles[i].Free();
                    }
                }
            }
        }

        public void ColorizeOcclusionMapsBatchedDualColor(
            CoreMesh[] meshes,
            Vector3f[] directions,
            int numMorningDirections,
            byte[][] pixelDatas,
            int[] widths,
            int[] heights,
            System.Drawing.Color morningColor,
            System.Drawing.Color afternoonColor,
            IntPtr[] deviceBitmaps,
            IntPtr[] deviceSamplePoints,
            IntPtr[] deviceValidIndices,
            out uint[] morningHitCounts,
            out uint[] afternoonHitCounts,
            out uint[] meshValidCounts,
            out uint[] validIndicesOut,
            uint[]? instanceIds = null,
            float unitsMultiplier = 1.0f,
            bool invertNormals = false,
            float[]? sampleTransforms = null)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                if (meshes == null || pixelDatas == null || meshes.Length != pixelDatas.Length || widths == null || heights == null || widths.Length != pixelDatas.Length || heights.Length != pixelDatas.Length)
                    throw new ArgumentException("Meshes, pixelDatas, widths, and heights must be non-null and match in count.");
                if (directions == null)
                    throw new ArgumentNullException(nameof(directions));

                int numMeshes = meshes.Length;
                int numDirections = directions.Length;

                if (sampleTransforms != null && sampleTransforms.Length != numMeshes * 12)
                {
                    throw new ArgumentException("Sample transforms must contain one 3x4 matrix per mesh.", nameof(sampleTransforms));
                }

                var d_meshes = new IntPtr[numMeshes];
                var h_pixelData = new IntPtr[numMeshes];
                var gcHandles = new System.Runtime.InteropServices.GCHandle[numMeshes];

                int totalPixels = ToManagedArrayLength(
                    GetTotalPixels(widths, heights),
                    "Dual occlusion output buffers");
                // Unlike the single-color path, all three per-pixel arrays are allocated whenever
                // any pixels exist, since both hit-count streams are always produced.
                morningHitCounts = totalPixels > 0 ? new uint[totalPixels] : Array.Empty<uint>();
                afternoonHitCounts = totalPixels > 0 ? new uint[totalPixels] : Array.Empty<uint>();
                validIndicesOut = totalPixels > 0 ? new uint[totalPixels] : Array.Empty<uint>();
                meshValidCounts = numMeshes > 0 ? new uint[numMeshes] : Array.Empty<uint>();

                try
                {
                    for (int i = 0; i < numMeshes; i = checked(i + 1))
                    {
                        var mesh = meshes[i];
                        var pixelData = pixelDatas[i];
                        // Both the mesh and its pixel data are required here, because every mesh
                        // is drawn into a pinned host bitmap.
                        if (mesh == null || pixelData == null) throw new ArgumentNullException($"Mesh or pixelData at index {i} is null.");

                        long expectedLength = GetPixelByteCount(widths[i], heights[i]);
                        if (pixelData.Length != expectedLength)
                            throw new ArgumentException($"Pixel data length mismatch for index {i}.");

                        d_meshes[i] = mesh.NativePtr;
                        gcHandles[i] = System.Runtime.InteropServices.GCHandle.Alloc(pixelData, System.Runtime.InteropServices.GCHandleType.Pinned);
                        h_pixelData[i] = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(pixelData, 0);
                    }

                    // Two ARGB values are sent; numMorningDirections is passed on to native code
                    // as given, with no range check against the direction count.
                    uint morningArgb = (uint)morningColor.ToArgb();
                    uint afternoonArgb = (uint)afternoonColor.ToArgb();
                    // Same floorless unit scale as the single-color occlusion path: a multiplier
                    // of 1 gives 0.01.
                    float unitsScale = 0.01f / unitsMultiplier;

                    NativeMethods.EW_ColorizeOcclusionMapsBatchedDualColor_Optix(
                        _context,
                        d_meshes,
                        numMeshes,
                        directions,
                        numDirections,
                        numMorningDirections,
                        h_pixelData,
                        widths,
                        heights,
                        morningArgb,
                        afternoonArgb,
                        deviceBitmaps,
                        deviceSamplePoints,
                        deviceValidIndices,
                        instanceIds,
                        unitsScale,
                        morningHitCounts.Length > 0 ? morningHitCounts : null!,
                        afternoonHitCounts.Length > 0 ? afternoonHitCounts : null!,
                        meshValidCounts.Length > 0 ? meshValidCounts : null!,
                        validIndicesOut.Length > 0 ? validIndicesOut : null!,
                        sampleTransforms,
                        invertNormals ? 1 : 0);
                }
                finally
                {
                    for (int i = 0; i < numMeshes; i = checked(i + 1))
                    {
                        if (gcHandles[i].IsAllocated) gcHandles[i].Free();
                    }
                }
            }
        }

        /// <summary>
        /// Shared logic for the two id sets; the field is passed by reference so this one method
        /// can create or update either handle.
        /// </summary>
        private void SetIdSet(ref IntPtr handle, int[]? ids, string setName)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                // A null list counts as empty, so passing null clears an existing set through the
                // update call instead of destroying it.
                int count = ids != null ? ids.Length : 0;
                if (handle == IntPtr.Zero)
                {
                    // With no handle yet, an empty list creates nothing and the handle stays zero;
                    // a non-empty list creates the set, and a zero result throws.
                    if (count > 0)
                    {
                        handle = NativeMethods.EW_Optix_CreateTargetSet(ids!, count);
                        if (handle == IntPtr.Zero)
                            throw new InvalidOperationException($"Failed to create OptiX {setName} set.");
                    }
                }
                else
                {
                    // An existing set is updated in place, even to an empty list, and a false
                    // result throws naming the set.
                    if (!NativeMethods.EW_Optix_UpdateTargetSet(handle, ids, count))
                        throw new InvalidOperationException($"Failed to update OptiX {setName} set.");
                }
            }
        }

        public void SetTargetIds(int[]? targetIds)
        {
            // Drives the handle used for selected-hit tracking in occlusion maps and as the
            // selection set in RenderShadowMap.
            SetIdSet(ref _targetSetHandle, targetIds, "target");
        }

        public void SetAnalysisIds(int[]? analysisIds)
        {
            // Drives the second handle passed to RenderShadowMap; it is never passed to the
            // occlusion methods.
            SetIdSet(ref _analysisSetHandle, analysisIds, "analysis");
        }

        public bool RegisterShadowGLTextures(uint colorTextureId, uint depthTextureId, int width, int height)
        {
            lock (_syncLock)
            {
                EnsureInitialized();

                // Any non-zero native result counts as success.
                return NativeMethods.EW_RegisterShadowGLTextures(_context, colorTextureId, depthTextureId, width, height) != 0;
            }
        }

        public void UnregisterShadowGLTextures()
        {
            lock (_syncLock)
            {
                // Does not call EnsureInitialized, so unregistering on a disposed manager is a
                // no-op instead of creating a new context.
                if (_context == IntPtr.Zero) return;
                NativeMethods.EW_UnregisterShadowGLTextures(_context);
            }
        }

        /// <summary>
        /// True until the first DisableBitmapInterop call; after that it stays false for the rest
        /// of the process, since nothing resets the flag.
        /// </summary>
        public static bool BitmapInteropEnabled => Volatile.Read(ref _bitmapInteropDisabled) == 0;

        public static void DisableBitmapInterop()
        {
            // Exchange rather than a plain write, so every thread sees the change at once;
            // repeated calls leave the flag at 1.
            Interlocked.Exchange(ref _bitmapInteropDisabled, 1);
        }

        /// <summary>
        /// Copies a CUDA-allocated BGRA bitmap directly into an externally owned OpenGL texture.
        /// </summary>
        public static bool TryCopyDeviceBitmapToGLTexture(IntPtr deviceBitmap, uint textureId, int width, int height)
        {
            // Cheap guards run before any locking: a disabled interop, a zero pointer or texture
            // id, or a non-positive size returns false at once.
            if (!BitmapInteropEnabled ||
                deviceBitmap == IntPtr.Zero ||
                textureId == 0 ||
                width <= 0 ||
                height <= 0)
            {
                return false;
            }

            // TryEnter instead of lock: if another thread holds the shared lock this returns false
            // immediately, so a copy attempt never blocks behind a long analysis call.
            if (!Monitor.TryEnter(_syncLock))
            {
                return false;
            }

            try
            {
                int result;
                try
                {
                    result = NativeMethods.EW_CopyDeviceBitmapToGLTexture(
                        deviceBitmap,
                        textureId,
                        width,
                        height);
                }
                catch (DllNotFoundException)
                {
                    // A missing library or export turns interop off process-wide, so later calls
                    // return false at the first guard.
                    DisableBitmapInterop();
                    return false;
                }
                catch (EntryPointNotFoundException)
                {
                    DisableBitmapInterop();
                    return false;
                }

                // A negative native result also disables interop for good; 0 only returns false
                // for this call and leaves interop on, and a positive value means the copy
                // succeeded.
                if (result < 0)
                {
                    DisableBitmapInterop();
                }

                return result > 0;
            }
            finally
            {
                Monitor.Exit(_syncLock);
            }
        }

        /// <summary>
        /// Releases the native GL texture registration cache entry for an externally owned texture.
        /// </summary>
        public static void UnregisterGLBitmapTexture(uint textureId)
        {
            // Texture id 0 is ignored, and missing library or export errors are swallowed, so
            // releasing a registration never throws for those reasons.
            if (textureId == 0)
            {
                return;
            }

            lock (_syncLock)
            {
                try
                {
                    NativeMethods.EW_UnregisterGLBitmapTexture(textureId);
                }
                catch (DllNotFoundException)
                {
                }
                catch (EntryPointNotFoundException)
                {
                }
            }
        }

        public static bool TryCopyDeviceBufferToHost(IntPtr devicePtr, IntPtr hostPtr, long byteCount)
        {
            // Zero pointers or a non-positive length return false before locking; after this
            // check, byteCount is positive, so the unchecked conversion to ulong keeps its value.
            if (devicePtr == IntPtr.Zero || hostPtr == IntPtr.Zero || byteCount <= 0)
            {
                return false;
            }

            lock (_syncLock)
            {
                try
                {
                    return NativeMethods.EW_CopyDeviceBytesToHost(
                        devicePtr,
                        hostPtr,
                        unchecked((ulong)byteCount)) != 0;
                }
                catch (DllNotFoundException)
                {
                    return false;
                }
                catch (EntryPointNotFoundException)
                {
                    return false;
                }
            }
        }

        public static bool TryCopyHostBufferToDevice(IntPtr hostPtr, IntPtr devicePtr, long byteCount)
        {
            // Mirror of the device-to-host copy: the same guards, and a non-zero native result
            // counts as success.
            if (hostPtr == IntPtr.Zero || devicePtr == IntPtr.Zero || byteCount <= 0)
            {
                return false;
            }

            lock (_syncLock)
            {
                try
                {
                    return NativeMethods.EW_CopyHostBytesToDevice(
                        hostPtr,
                        devicePtr,
                        unchecked((ulong)byteCount)) != 0;
                }
                catch (DllNotFoundException)
                {
                    return false;
                }
                catch (EntryPointNotFoundException)
                {
                    return false;
                }
            }
        }

        public static bool TryFillUncoveredBitmapPixels(
            IntPtr deviceBitmap,
            int width,
            int height,
            System.Drawing.Color fillColor)
        {
            // Guards reject a zero bitmap pointer or non-positive size; the fill color is sent as
            // packed ARGB bits.
            if (deviceBitmap == IntPtr.Zero || width <= 0 || height <= 0)
            {
                return false;
            }

            lock (_syncLock)
            {
                try
                {
                    return NativeMethods.EW_FillUncoveredBitmapPixels(
                        deviceBitmap,
                        width,
                        height,
                        (uint)fillColor.ToArgb()) != 0;
                }
                catch (DllNotFoundException)
                {
                    return false;
                }
                catch (EntryPointNotFoundException)
                {
                    return false;
                }
            }
        }

        public static bool TryRecolorBitmapFromLatent(
            IntPtr deviceLatent,
            IntPtr deviceBitmap,
            int width,
            int height,
            System.Drawing.Color[] lut,
            float gradientMin,
            float gradientMax,
            bool filterActive,
            float filterMin,
            float filterMax,
            System.Drawing.Color mutedColor,
            System.Drawing.Color excludedColor,
            bool leaveMissingPixels = false)
        {
            if (deviceLatent == IntPtr.Zero || deviceBitmap == IntPtr.Zero || width <= 0 || height <= 0 || lut == null || lut.Length == 0)
            {
                return false;
            }

            // The lookup table is converted to ARGB before taking the lock, so the locked section
            // covers only the native call.
            var lutUint = new uint[lut.Length];
            for (int i = 0; i < lut.Length; i++)
            {
                lutUint[i] = (uint)lut[i].ToArgb();
            }

            lock (_syncLock)
            {
                try
                {
                    // The filter and missing-pixel switches travel as 1 or 0 integers, and the
                    // native result is read as success when non-zero.
                    return NativeMethods.EW_RecolorBitmapFromLatent(
                        deviceLatent,
                        deviceBitmap,
                        width,
                        height,
                        lutUint,
                        lutUint.Length,
                        gradientMin,
                        gradientMax,
                        filterActive ? 1 : 0,
                        filterMin,
                        filterMax,
                        (uint)mutedColor.ToArgb(),
                        (uint)excludedColor.ToArgb(),
                        leaveMissingPixels ? 1 : 0) != 0;
                }
                catch (DllNotFoundException)
                {
                    return false;
                }
                catch (EntryPointNotFoundException)
                {
                    return false;
                }
            }
        }

        public static bool TryComputeEarthworksDepthRange(
            IntPtr deviceLatent,
            IntPtr deviceValidIndices,
            IntPtr deviceSampleAreas,
            int sampleCount,
            int latentLength,
            float gradientMin,
            float gradientMax,
            bool filterActive,
            float filterStart,
            float filterEnd,
            out int populationCount,
            out double populationArea,
            out int visibleCount,
            out float minDepth,
            out float maxDepth)
        {
            // Every out value is zeroed first, so the early false returns report zero counts, area
            // and depths.
            populationCount = 0;
            populationArea = 0;
            visibleCount = 0;
            minDepth = 0f;
            maxDepth = 0f;

            if (deviceLatent == IntPtr.Zero ||
                deviceValidIndices == IntPtr.Zero ||
                deviceSampleAreas == IntPtr.Zero ||
                sampleCount <= 0)
            {
                return false;
            }

            lock (_syncLock)
            {
                try
                {
                    // latentLength is passed through unchecked; only the three pointers and the
                    // sample count are guarded here.
                    return NativeMethods.EW_ComputeEarthworksDepthRange(
                        deviceLatent,
                        deviceValidIndices,
                        deviceSampleAreas,
                        sampleCount,
                        latentLength,
                        gradientMin,
                        gradientMax,
                        filterActive ? 1 : 0,
                        filterStart,
                        filterEnd,
                        out populationCount,
                        out populationArea,
                        out visibleCount,
                        out minDepth,
                        out maxDepth) != 0;
                }
                catch (DllNotFoundException)
                {
                    return false;
                }
                catch (EntryPointNotFoundException)
                {
                    return false;
                }
            }
        }

        public static bool TryComputeEarthworksBins(
            IntPtr deviceLatent,
            IntPtr deviceValidIndices,
            IntPtr deviceSampleAreas,
            int sampleCount,
            int latentLength,
            float gradientMin,
            float gradientMax,
            bool filterActive,
            float filterStart,
            float filterEnd,
            float binSize,
            int negBins,
            int posBins,
            int[] binCounts,
            double[] binAreas,
            double[] binVolumes)
        {
            // The three bin arrays are required but not sized here against negBins and posBins;
            // they reach native code as given.
            if (deviceLatent == IntPtr.Zero ||
                deviceValidIndices == IntPtr.Zero ||
                deviceSampleAreas == IntPtr.Zero ||
                sampleCount <= 0 ||
                binCounts == null ||
                binAreas == null ||
                binVolumes == null)
            {
                return false;
            }

            lock (_syncLock)
            {
                try
                {
                    return NativeMethods.EW_ComputeEarthworksBins(
                        deviceLatent,
                        deviceValidIndices,
                        deviceSampleAreas,
                        sampleCount,
                        latentLength,
                        gradientMin,
                        gradientMax,
                        filterActive ? 1 : 0,
                        filterStart,
                        filterEnd,
                        binSize,
                        negBins,
                        posBins,
                        binCounts,
                        binAreas,
                        binVolumes) != 0;
                }
                catch (DllNotFoundException)
                {
                    return false;
                }
                catch (EntryPointNotFoundException)
                {
                    return false;
                }
            }
        }

        public static IntPtr AllocDeviceBuffer(long byteCount)
        {
            // A non-positive size returns zero without locking; zero is also the result when the
            // library or export is missing.
            if (byteCount <= 0)
            {
                return IntPtr.Zero;
            }

            lock (_syncLock)
            {
                try
                {
                    return NativeMethods.EW_AllocDeviceBytes(unchecked((ulong)byteCount));
                }
                catch (DllNotFoundException)
                {
                    return IntPtr.Zero;
                }
                catch (EntryPointNotFoundException)
                {
                    return IntPtr.Zero;
                }
            }
        }

        public static void ReleaseDeviceBuffer(IntPtr devicePtr)
        {
            // A zero pointer is ignored, and loader errors are swallowed, so releasing never
            // throws for those reasons.
            if (devicePtr == IntPtr.Zero)
            {
                return;
            }

            lock (_syncLock)
            {
                try
                {
                    NativeMethods.EW_FreeDeviceBytes(devicePtr);
                }
                catch (DllNotFoundException)
                {
                }
                catch (EntryPointNotFoundException)
                {
                }
            }
        }

        /// <summary>
        /// Ray-cast shadow map render. API sets pixelBuffer and depthBuffer. GPU handles Lambertian diffuse, hardware depth, 
        /// material coloring, and dynamic selection filtering.
        /// </summary>
        public void RenderShadowMap(
            Vector3f origin, Vector3f xAxis, Vector3f yAxis, Vector3f zAxis,
            double left, double right, double bottom, double top, double near, bool isParallel,
            float[] cameraToClip, Vector3f sunDirection,
            IntPtr pixelBuffer, IntPtr depthBuffer,
            int width, int height,
            int defaultColor, int selectedColor, float unitsMultiplier,
            bool doubleSidedReceivers = false,
            int baseColor = 0,
            int edgeColor = 0,
            float creaseThreshold = 0.94f,
            float[]? clipPlanes = null, int clipPlaneCount = 0,
            bool selectedShadowAddedOnly = false)
        {
            // Floorless unit scale as in the occlusion methods, computed before locking: a
            // multiplier of 1 gives 0.01.
            float unitsScale = 0.01f / unitsMultiplier;

            lock (_syncLock)
            {
                EnsureInitialized();
                if (width <= 0 || height <= 0) throw new ArgumentException("Width and height must be positive integers.");
                // The camera-to-clip matrix needs at least 16 floats; longer arrays are accepted.
                if (cameraToClip == null || cameraToClip.Length < 16) throw new ArgumentException("Camera-to-clip matrix must contain 16 floats.", nameof(cameraToClip));

                // The camera frame goes to native code as double triples while the sun direction
                // goes as floats, matching the array types the native call takes.
                double[] originArr = { origin.X, origin.Y, origin.Z };
                double[] xAxisArr = { xAxis.X, xAxis.Y, xAxis.Z };
                double[] yAxisArr = { yAxis.X, yAxis.Y, yAxis.Z };
                double[] zAxisArr = { zAxis.X, zAxis.Y, zAxis.Z };
                float[] sunArr = { sunDirection.X, sunDirection.Y, sunDirection.Z };

                // Both id-set handles are passed as they stand, so a set that was never given a
                // non-empty list reaches native code as zero; the selection and analysis colors
                // come through the same call.
                NativeMethods.EW_RenderShadowMap_Optix(
                    _context, originArr, xAxisArr, yAxisArr, zAxisArr,
                    left, right, bottom, top, near, isParallel, cameraToClip, sunArr,
                    pixelBuffer, depthBuffer, width, height, defaultColor, selectedColor,
                    _targetSetHandle, _analysisSetHandle, unitsScale,
                    baseColor, edgeColor, creaseThreshold,
                    doubleSidedReceivers ? 1 : 0,
                    clipPlanes, clipPlaneCount,
                    selectedShadowAddedOnly ? 1 : 0);
            }
        }
    }
}
