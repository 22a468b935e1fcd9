/*
 * Wraps a native stormwater simulation instance behind a handle, plus a Vector3f struct laid out
 * as three floats. StormwaterManager forwards each call to NativeMethods and turns a nonzero
 * return into an exception that carries LastError text. Setters, readers and snapshot calls take
 * _syncLock. Stepping, GPU colorizing and flowline work take the write side of _renderLock. The
 * interop upload calls try the read side without waiting, so they skip rather than block while a
 * write is running. Dispose takes both locks, tears down the native instance and nulls
 * _renderLock, after which the render-lock methods return without doing anything.
 */
using System;
using System.Runtime.InteropServices;

namespace syrarix.Core.Geometry
{
    /// <summary>
    /// Value-type 3D vector matching native struct Vector3f (12 bytes: 3× float).
    /// </summary>
    public struct Vector3f
    {
        /// <summary>
        /// C# structs use sequential layout by default, so X, Y, Z sit in that memory order;
        /// reordering them changes what native code reads.
        /// </summary>
        public float X, Y, Z;
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    /// <summary>
    /// Central manager for the persistent CUDA Stormwater engine.
    /// Manages a persistent simulation, completely handling GPU memory and OpenGL interop.
    /// </summary>
    public class StormwaterManager : IDisposable
    {
        /// <summary>
        /// Zero means the instance was never created or has been destroyed; nearly every method
        /// checks it before calling native code.
        /// </summary>
        private IntPtr _handle = IntPtr.Zero;
        /// <summary>
        /// The two locks are independent. Step and the GPU render calls take only _renderLock, so
        /// they do not wait on a thread holding _syncLock, and the reverse is also true.
        /// </summary>
        private readonly object _syncLock = new object();

        // Exclusive write lock around all Step operations to serialize GPU execution.
        private System.Threading.ReaderWriterLockSlim? _renderLock = new System.Threading.ReaderWriterLockSlim();

        public StormwaterManager(float[] terrain, int width, int height, float cellSize, float timestep, float roughness)
        {
            // The grid size is stored before any native call, because later methods size buffers
            // and check arrays against it.
            GridWidth = width;
            GridHeight = height;

            _handle = NativeMethods.StormwaterCreate();
            if (_handle == IntPtr.Zero)
            {
                // Creation failed, so there is no handle to release.
                throw new Exception("Failed to create Stormwater instance: " + (LastError ?? "unknown error"));
            }

            // A failed initialize destroys the instance and zeroes the handle before throwing, so
            // the half-built native object is released. The constructor then throws, so no caller
            // receives it.
            int err = NativeMethods.StormwaterInitialize(_handle, terrain, width, height, cellSize, timestep, roughness);
            if (err != 0)
            {
                // The message is read before StormwaterDestroy is called.
                string msg = LastError ?? $"error code {err}";
                NativeMethods.StormwaterDestroy(_handle);
                _handle = IntPtr.Zero;
                throw new Exception("Failed to initialize Stormwater: " + msg);
            }
        }

        public void SetSurfaceTypes(byte[] surfaceTypes)
        {
            lock (_syncLock)
            {
                if (_handle == IntPtr.Zero) throw new InvalidOperationException("Handle is invalid.");
                // One byte per cell is needed, and longer arrays pass the check. For a 100×50
                // grid, 5000 bytes is the minimum.
                if (surfaceTypes == null || surfaceTypes.Length < GridWidth * GridHeight)
                {
                    throw new ArgumentException("Surface type array must match the simulation grid.", nameof(surfaceTypes));
                }

                int err = NativeMethods.StormwaterSetSurfaceTypes(_handle, surfaceTypes, GridWidth, GridHeight);
                if (err != 0)
                {
                    throw new Exception("StormwaterSetSurfaceTypes failed: " + (LastError ?? $"error code {err}"));
                }
            }
        }

        public int GridWidth { get; }
        public int GridHeight { get; }

        public double SimulationTime
        {
            get
            {
                lock (_syncLock)
                {
                    // After disposal this reads as 0 instead of throwing.
                    if (_handle == IntPtr.Zero) return 0;
                    return NativeMethods.StormwaterGetSimulationTime(_handle);
                }
            }
        }

        public int Iteration
        {
            get
            {
                lock (_syncLock)
                {
                    if (_handle == IntPtr.Zero) return 0;
                    return NativeMethods.StormwaterGetIteration(_handle);
                }
            }
        }

        public string? LastError
        {
            get
            {
                // No handle or lock is used, so the text comes from the native library as a whole,
                // not from this instance.
                IntPtr ptr = NativeMethods.StormwaterGetLastError();
                if (ptr == IntPtr.Zero) return null;
                return Marshal.PtrToStringAnsi(ptr);
            }
        }

        public void Step()
        {
            // A local copy is taken because Dispose sets the field to null. A null lock means the
            // object is disposed, and Step returns quietly.
            var l = _renderLock;
            if (l == null) return;
            // The write lock is exclusive, so interop uploads holding the read side make Step
            // wait, and a running Step makes them skip.
            l.EnterWriteLock();
            try
            {
                // The handle is checked again inside the lock, since Dispose may have run while
                // this thread was waiting.
                if (_handle == IntPtr.Zero) throw new InvalidOperationException("Handle is invalid.");
                int err = NativeMethods.StormwaterStep(_handle);
                if (err != 0)
                {
                    throw new Exception("StormwaterStep failed: " + (LastError ?? "unknown error"));
                }
            }
            finally
            {
                l.ExitWriteLock();
            }
        }

        /// <summary>
        /// Run multiple simulation steps with only one GPU→CPU sync at the end.
        /// Significantly reduces PCIe stall overhead vs calling Step() in a loop.
        /// </summary>
        public void Step(int count)
        {
            var l = _renderLock;
            if (l == null) return;
            l.EnterWriteLock();
            try
            {
                if (_handle == IntPtr.Zero) throw new InvalidOperationException("Handle is invalid.");
                // count goes to native code unchecked; this holds one write lock for the whole
                // batch instead of one per step.
                int err = NativeMethods.StormwaterStepN(_handle, count);
                if (err != 0)
                {
                    throw new Exception("StormwaterStepN failed: " + (LastError ?? "unknown error"));
                }
            }
            finally
            {
                l.ExitWriteLock();
            }
        }

        /// <summary>Non-blocking poll: is the async step batch complete?</summary>
        public bool IsStepBatchComplete
        {
            get
            {
                lock (_syncLock)
                {
                    // Reports complete when disposed or when the native export is missing, so a
                    // caller polling for completion stops waiting.
                    if (_handle == IntPtr.Zero) return true;
                    try
                    {
                        return NativeMethods.StormwaterIsStepBatchComplete(_handle) != 0;
                    }
                    catch (DllNotFoundException) { return true; }
                    catch (EntryPointNotFoundException) { return true; }
                }
            }
        }

        public float[] GetWaterDepth()
        {
            lock (_syncLock)
            {
                if (_handle == IntPtr.Zero) throw new InvalidOperationException("Handle is invalid.");
                // A fresh buffer of GridWidth × GridHeight floats is allocated on every call.
                float[] buffer = new float[GridWidth * GridHeight];
                int err = NativeMethods.StormwaterGetWaterDepth(_handle, buffer);
                if (err != 0)
                {
                    throw new Exception("StormwaterGetWaterDepth failed: " + (LastError ?? "unknown error"));
                }
                return buffer;
            }
        }

        public bool TrySetStatisticsMask(byte[]? validMask)
        {
            lock (_syncLock)
            {
                // Unlike SetSurfaceTypes, the mask length must equal the cell count exactly, and a
                // mismatch returns false instead of throwing.
                if (_handle == IntPtr.Zero || validMask == null || validMask.Length != GridWidth * GridHeight)
                    return false;
                try
                {
                    return NativeMethods.StormwaterSetStatisticsMask(_handle, validMask, validMask.Length) == 0;
                }
                catch (DllNotFoundException) { return false; }
                catch (EntryPointNotFoundException) { return false; }
            }
        }

        public bool TryComputeStatistics(
            bool velocityMode,
            float minDepthMeters,
            float bucketOrigin,
            float bucketWidth,
            int bucketCount,
            float filterGradientMin,
            float filterGradientMax,
            bool filterActive,
            float filterStart,
            float filterEnd,
            int[] histogram,
            out int populationCount)
        {
            // Set before the lock, so every early return and every caught exception leaves 0 in
            // the out value.
            populationCount = 0;
            lock (_syncLock)
            {
                // The histogram must hold at least bucketCount entries, and bucketCount must be
                // positive.
                if (_handle == IntPtr.Zero || histogram == null || histogram.Length < bucketCount || bucketCount <= 0)
                    return false;
                try
                {
                    // The booleans are passed to native code as 1 or 0, and only a zero return
                    // counts as success.
                    return NativeMethods.StormwaterComputeStatistics(
                        _handle,
                        velocityMode ? 1 : 0,
                        minDepthMeters,
                        bucketOrigin,
                        bucketWidth,
                        bucketCount,
                        filterGradientMin,
                        filterGradientMax,
                        filterActive ? 1 : 0,
                        filterStart,
                        filterEnd,
                        histogram,
                        out populationCount) == 0;
                }
                catch (DllNotFoundException) { return false; }
                catch (EntryPointNotFoundException) { return false; }
            }
        }

        public void SetOpenBoundaries()
        {
            lock (_syncLock)
            {
                // This setter and those below share one form: under _syncLock, throw on a zero
                // handle, then throw with LastError text on a nonzero return.
                if (_handle == IntPtr.Zero) throw new InvalidOperationException("Handle is invalid.");
                int err = NativeMethods.StormwaterSetOpenBoundaries(_handle);
                if (err != 0)
                {
                    throw new Exception("StormwaterSetOpenBoundaries failed: " + (LastError ?? "unknown error"));
                }
            }
        }

        public void SetDepthRange(float maxDepthMeters)
        {
            lock (_syncLock)
            {
                if (_handle == IntPtr.Zero) throw new InvalidOperationException("Handle is invalid.");
                int err = NativeMethods.StormwaterSetDepthRange(_handle, maxDepthMeters);
                if (err != 0)
                {
                    throw new Exception("StormwaterSetDepthRange failed: " + (LastError ?? "unknown error"));
                }
            }
        }

        public void SetVelocityRange(float maxVelocityMps)
        {
            lock (_syncLock)
            {
                if (_handle == IntPtr.Zero) throw new InvalidOperationException("Handle is invalid.");
                int err = NativeMethods.StormwaterSetVelocityRange(_handle, maxVelocityMps);
                if (err != 0)
                {
                    throw new Exception("StormwaterSetVelocityRange failed: " + (LastError ?? "unknown error"));
                }
            }
        }

        public void SetRainRate(float rateMillimetersPerHour)
        {
            lock (_syncLock)
            {
                if (_handle == IntPtr.Zero) throw new InvalidOperationException("Handle is invalid.");
                int err = NativeMethods.StormwaterSetRainRate(_handle, rateMillimetersPerHour);
                if (err != 0)
                {
                    throw new Exception("StormwaterSetRainRate failed: " + (LastError ?? "unknown error"));
                }
            }
        }

        public void SetColorTable(float[] rgba, int count)
        {
            lock (_syncLock)
            {
                if (_handle == IntPtr.Zero) throw new InvalidOperationException("Handle is invalid.");
                int err = NativeMethods.StormwaterSetColorTable(_handle, rgba, count);
                if (err != 0)
                {
                    throw new Exception("StormwaterSetColorTable failed: " + (LastError ?? "unknown error"));
                }
            }
        }

        public float[] GetMaxWaterDepth()
        {
            lock (_syncLock)
            {
                if (_handle == IntPtr.Zero) throw new InvalidOperationException("Handle is invalid.");
                float[] buffer = new float[GridWidth * GridHeight];
                int err = NativeMethods.StormwaterGetMaxWaterDepth(_handle, buffer);
                if (err != 0)
                {
                    throw new Exception("StormwaterGetMaxWaterDepth failed: " + (LastError ?? "unknown error"));
                }
                return buffer;
            }
        }

        public void UpdateTerrainFromDevice(IntPtr d_terrain)
        {
            lock (_syncLock)
            {
                if (_handle == IntPtr.Zero) throw new InvalidOperationException("Handle is invalid.");
                // d_terrain is passed as a raw pointer together with the stored grid size, so it
                // is expected to already hold GridWidth × GridHeight values.
                int err = NativeMethods.StormwaterUpdateTerrainFromDevice(_handle, d_terrain, GridWidth, GridHeight);
                if (err != 0)
                {
                    throw new Exception("StormwaterUpdateTerrainFromDevice failed: " + (LastError ?? $"error code {err}"));
                }
            }
        }

        public void UpdateTerrain(float[] terrain)
        {
            lock (_syncLock)
            {
                if (_handle == IntPtr.Zero) throw new InvalidOperationException("Handle is invalid.");
                int err = NativeMethods.StormwaterUpdateTerrain(_handle, terrain, GridWidth, GridHeight);
                if (err != 0)
                {
                    throw new Exception("StormwaterUpdateTerrain failed: " + (LastError ?? $"error code {err}"));
                }
            }
        }

        public void UpdateTerrainRegion(float[] regionTerrain, int regionX, int regionY, int regionW, int regionH)
        {
            lock (_syncLock)
            {
                if (_handle == IntPtr.Zero) throw new InvalidOperationException("Handle is invalid.");
                // The region bounds go to native code as given, and the returned error code is the
                // only check.
                int err = NativeMethods.StormwaterUpdateTerrainRegion(_handle, regionTerrain, regionX, regionY, regionW, regionH);
                if (err != 0)
                {
                    throw new Exception("StormwaterUpdateTerrainRegion failed: " + (LastError ?? $"error code {err}"));
                }
            }
        }

        public void RegisterGLTexture(uint texID)
        {
            // Registration does not take the compute lock.
            if (_handle != IntPtr.Zero)
                NativeMethods.StormwaterRegisterGLTexture(_handle, texID);
        }

        /// <summary>
        /// The native return value is ignored, as in RegisterGLTexture.
        /// </summary>
        public void RegisterGLVertexBuffer(uint vboID)
        {
            if (_handle != IntPtr.Zero)
                NativeMethods.StormwaterRegisterGLVertexBuffer(_handle, vboID);
        }

        public void ColorizeDepthOnGPU()
        {
            // The handle is checked before locking to skip waiting on a disposed object, and again
            // inside, because Dispose can zero it during the wait.
            if (_handle == IntPtr.Zero) return;
            var l = _renderLock;
            if (l == null) return;
            l.EnterWriteLock();
            try
            {
                if (_handle != IntPtr.Zero)
                    NativeMethods.StormwaterColorizeDepthOnGPU(_handle);
            }
            finally { l.ExitWriteLock(); }
        }

        public void ColorizeVelocityOnGPU()
        {
            if (_handle == IntPtr.Zero) return;
            var l = _renderLock;
            if (l == null) return;
            l.EnterWriteLock();
            try
            {
                if (_handle != IntPtr.Zero)
                    NativeMethods.StormwaterColorizeVelocityOnGPU(_handle);
            }
            finally { l.ExitWriteLock(); }
        }

        public void ComputeVerticesOnGPU(float cellSize)
        {
            if (_handle == IntPtr.Zero) return;
            var l = _renderLock;
            if (l == null) return;
            l.EnterWriteLock();
            try
            {
                if (_handle != IntPtr.Zero)
                    NativeMethods.StormwaterComputeVerticesOnGPU(_handle, cellSize);
            }
            finally { l.ExitWriteLock(); }
        }

        public bool UpdateTextureFromInterop()
        {
            if (_handle == IntPtr.Zero) return false;
            var l = _renderLock;
            // A zero timeout makes this a try: if a Step or other write holder is busy, false
            // comes back at once and the caller can retry on a later frame.
            if (l != null && l.TryEnterReadLock(0))
            {
                try
                {
                    if (_handle != IntPtr.Zero)
                    {
                        NativeMethods.StormwaterUpdateTextureFromInterop(_handle);
                        // True is returned only when the native upload was actually called.
                        return true;
                    }
                }
                catch (AccessViolationException) { }
                finally { l.ExitReadLock(); }
            }
            return false;
        }

        public bool UpdateVertexBufferFromInterop()
        {
            if (_handle == IntPtr.Zero) return false;
            var l = _renderLock;
            if (l != null && l.TryEnterReadLock(0))
            {
                try
                {
                    if (_handle != IntPtr.Zero)
                    {
                        NativeMethods.StormwaterUpdateVertexBufferFromInterop(_handle);
                        return true;
                    }
                }
                catch (AccessViolationException) { }
                finally { l.ExitReadLock(); }
            }
            return false;
        }

        public void UnregisterResources()
        {
            var l = _renderLock;
            // Waits up to 100 ms for the read lock. On timeout nothing is unregistered and no
            // error is reported.
            if (l != null && l.TryEnterReadLock(100))
            {
                try
                {
                    if (_handle != IntPtr.Zero)
                        NativeMethods.StormwaterUnregisterResources(_handle);
                }
                finally { l.ExitReadLock(); }
            }
        }

        // --- Flowlines ---

        public void EnableFlowlines(int particleCount, int trailLength)
        {
            // Like the other flowline calls, this takes the write lock and does nothing once
            // disposed.
            var l = _renderLock;
            if (l == null) return;
            l.EnterWriteLock();
            try
            {
                if (_handle != IntPtr.Zero)
                    NativeMethods.StormwaterEnableFlowlines(_handle, particleCount, trailLength);
            }
            finally { l.ExitWriteLock(); }
        }

        public void DisableFlowlines()
        {
            var l = _renderLock;
            if (l == null) return;
            l.EnterWriteLock();
            try
            {
                if (_handle != IntPtr.Zero)
                    NativeMethods.StormwaterDisableFlowlines(_handle);
            }
            finally { l.ExitWriteLock(); }
        }

        public void ResizeFlowlines(int newCount)
        {
            var l = _renderLock;
            if (l == null) return;
            l.EnterWriteLock();
            try
            {
                if (_handle != IntPtr.Zero)
                    NativeMethods.StormwaterResizeFlowlines(_handle, newCount);
            }
            finally { l.ExitWriteLock(); }
        }

        public void SetFlowlineTrailLength(int trailLength)
        {
            var l = _renderLock;
            if (l == null) return;
            l.EnterWriteLock();
            try
            {
                if (_handle != IntPtr.Zero)
                    NativeMethods.StormwaterSetFlowlineTrailLength(_handle, trailLength);
            }
            finally { l.ExitWriteLock(); }
        }

        public void AdvectFlowlines(float dtAdvect)
        {
            var l = _renderLock;
            if (l == null) return;
            l.EnterWriteLock();
            try
            {
                if (_handle != IntPtr.Zero)
                    NativeMethods.StormwaterAdvectFlowlines(_handle, dtAdvect);
            }
            finally { l.ExitWriteLock(); }
        }

        public void GenerateFlowlineTrails()
        {
            var l = _renderLock;
            if (l == null) return;
            l.EnterWriteLock();
            try
            {
                if (_handle != IntPtr.Zero)
                    NativeMethods.StormwaterGenerateFlowlineTrails(_handle);
            }
            finally { l.ExitWriteLock(); }
        }

        public bool RegisterFlowlineVBO(uint vboID)
        {
            // No lock is taken here; the result reports only whether native code returned zero.
            if (_handle == IntPtr.Zero) return false;
            int err = NativeMethods.StormwaterRegisterFlowlineVBO(_handle, vboID);
            return err == 0;
        }

        public bool UpdateFlowlineVBOFromInterop()
        {
            if (_handle == IntPtr.Zero) return false;
            var l = _renderLock;
            if (l != null && l.TryEnterReadLock(0))
            {
                try
                {
                    if (_handle != IntPtr.Zero)
                        return NativeMethods.StormwaterUpdateFlowlineVBOFromInterop(_handle) > 0;
                }
                catch (AccessViolationException) { }
                finally { l.ExitReadLock(); }
            }
            return false;
        }

        // ---- Snapshot / time-scrub API ----

        public void CreateSnapshotBuffer(double intervalSeconds, double maxDurationSeconds)
        {
            lock (_syncLock)
            {
                if (_handle == IntPtr.Zero) throw new InvalidOperationException("Handle is invalid.");
                // The interval and maximum duration are passed through unchanged.
                int err = NativeMethods.StormwaterCreateSnapshotBuffer(_handle, intervalSeconds, maxDurationSeconds);
                if (err != 0)
                    throw new Exception("StormwaterCreateSnapshotBuffer failed: " + (LastError ?? $"error code {err}"));
            }
        }

        public int SnapshotCount
        {
            get
            {
                lock (_syncLock)
                {
                    if (_handle == IntPtr.Zero) return 0;
                    return NativeMethods.StormwaterGetSnapshotCount(_handle);
                }
            }
        }

        public double GetSnapshotTime(int index)
        {
            lock (_syncLock)
            {
                // -1.0 marks a disposed instance; the index itself is passed to native code
                // unchecked.
                if (_handle == IntPtr.Zero) return -1.0;
                return NativeMethods.StormwaterGetSnapshotTime(_handle, index);
            }
        }

        public float[] GetSnapshotDepth(int index)
        {
            lock (_syncLock)
            {
                if (_handle == IntPtr.Zero) throw new InvalidOperationException("Handle is invalid.");
                // Each snapshot read allocates a full-grid buffer of GridWidth × GridHeight
                // floats.
                float[] buffer = new float[GridWidth * GridHeight];
                int err = NativeMethods.StormwaterGetSnapshotDepth(_handle, index, buffer);
                if (err != 0)
                    throw new Exception("StormwaterGetSnapshotDepth failed: " + (LastError ?? $"error code {err}"));
                return buffer;
            }
        }

        public void GetSnapshotMomentum(int index, float[] outQx, float[] outQy)
        {
            lock (_syncLock)
            {
                if (_handle == IntPtr.Zero) throw new InvalidOperationException("Handle is invalid.");
                // outQx and outQy are caller-owned arrays filled by native code, and their sizes
                // are not checked here.
                int err = NativeMethods.StormwaterGetSnapshotMomentum(_handle, index, outQx, outQy);
                if (err != 0)
                    throw new Exception("StormwaterGetSnapshotMomentum failed: " + (LastError ?? $"error code {err}"));
            }
        }

        public void UploadWaterDepth(float[] depthBuffer)
        {
            // This method and the two momentum methods below take neither lock. Callers must keep
            // them from overlapping Step or Dispose.
            if (_handle == IntPtr.Zero) throw new InvalidOperationException("Handle is invalid.");
            int err = NativeMethods.StormwaterUploadWaterDepth(_handle, depthBuffer);
            if (err != 0)
                throw new Exception("StormwaterUploadWaterDepth failed: " + (LastError ?? $"error code {err}"));
        }

        public void GetWaterMomentum(float[] outQx, float[] outQy)
        {
            if (_handle == IntPtr.Zero) throw new InvalidOperationException("Handle is invalid.");
            int err = NativeMethods.StormwaterGetWaterMomentum(_handle, outQx, outQy);
            if (err != 0)
                throw new Exception("StormwaterGetWaterMomentum failed: " + (LastError ?? $"error code {err}"));
        }

        public void UploadWaterMomentum(float[] qxBuffer, float[] qyBuffer)
        {
            if (_handle == IntPtr.Zero) throw new InvalidOperationException("Handle is invalid.");
            int err = NativeMethods.StormwaterUploadWaterMomentum(_handle, qxBuffer, qyBuffer);
            if (err != 0)
                throw new Exception("StormwaterUploadWaterMomentum failed: " + (LastError ?? $"error code {err}"));
        }

        public void RespawnFlowlines()
        {
            var l = _renderLock;
            if (l == null) return;
            l.EnterWriteLock();
            try
            {
                if (_handle != IntPtr.Zero)
                    NativeMethods.StormwaterRespawnFlowlines(_handle);
            }
            finally { l.ExitWriteLock(); }
        }

        public void DestroySnapshotBuffer()
        {
            lock (_syncLock)
            {
                if (_handle != IntPtr.Zero)
                    NativeMethods.StormwaterDestroySnapshotBuffer(_handle);
            }
        }

        public void Dispose()
        {
            // The write lock is taken first, so any running Step, colorize or flowline call
            // finishes before teardown. If the lock itself was disposed, Dispose returns without
            // teardown.
            var l = _renderLock;
            if (l != null)
            {
                try { l.EnterWriteLock(); }
                catch (ObjectDisposedException) { return; }
            }
            try
            {
                lock (_syncLock)
                {
                    if (_handle != IntPtr.Zero)
                    {
                        // GL resources are unregistered before the instance is destroyed. The
                        // handle is zeroed so a second Dispose skips this block.
                        NativeMethods.StormwaterUnregisterResources(_handle);
                        NativeMethods.StormwaterDestroy(_handle);
                        _handle = IntPtr.Zero;
                    }
                }
            }
            finally
            {
                // Releases the write lock only if this thread holds it. Nulling _renderLock then
                // makes later render-lock calls return early, and makes a repeated Dispose skip
                // locking.
                if (l != null && l.IsWriteLockHeld)
                    l.ExitWriteLock();
                _renderLock = null;
            }
        }
    }
}
