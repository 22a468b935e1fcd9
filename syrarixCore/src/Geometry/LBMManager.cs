/*
 * Wraps one native wind-solver instance behind an opaque handle: the constructor creates it and
 * Dispose destroys it. Members forward setup, simulation control, particle and trail display,
 * wind-comfort and thermal-comfort runs, and AMR queries to NativeMethods. Many instance members
 * check the handle first and return a default when it is zero, so calls made after Dispose turn
 * into no-ops. A reader-writer lock keeps teardown from running while the handle is in use. Result
 * reads and interop updates take a read lock, often with a short or zero wait, while voxelization,
 * GPU texture and trail generation, and Dispose take the write lock. Static flags record native
 * entry points that the loaded library lacks, so later calls skip them without raising the same
 * exception again.
 */
using System;
using System.Runtime.InteropServices;

namespace syrarix.Core.Geometry
{
    public class LBMManager : IDisposable
    {
        /// <summary>
        /// Fixed speed in lattice units, used only by GetVolumetricTrailNodeSpacingMeters. It is
        /// separate from the value that GetLatticeVelocityLBM reports, which
        /// GetPhysicalSecondsPerIteration uses instead.
        /// </summary>
        private const float DefaultLatticeInletVelocityMagnitude = 0.05f;
        /// <summary>
        /// Initial StringBuilder capacity for the device name. The capacity is passed to the native
        /// call as the buffer size it may write into.
        /// </summary>
        private const int CudaDeviceNameBufferLength = 256;
        /// <summary>
        /// Opaque pointer to the native instance. The constructor throws rather than keep a zero
        /// value, so inside this class a zero handle means Dispose has already destroyed the
        /// instance.
        /// </summary>
        private IntPtr _handle;
        /// <summary>
        /// Managed mirror of the averaging state. The native side is never asked for it, so
        /// ToggleAveraging and ResetAveraging act on whatever this flag holds, including a value
        /// set directly through IsAveraging.
        /// </summary>
        private bool _isAveraging;
        /// <summary>
        /// These static flags are shared by every instance and by the static estimator. Each is set
        /// to true the first time its export raises EntryPointNotFoundException, and no shown code
        /// clears it again, so the matching feature stays off for the life of the process.
        /// </summary>
        private static bool s_setAmrParamsExportMissing;
        private static bool s_amrLevelInfoExportMissing;
        private static bool s_cellUpdatesExportMissing;
        private static bool s_amrInterfaceCellCountExportMissing;
        private static bool s_estimateAmrMemoryExportMissing;
        private static bool s_kernelTimingsExportMissing;
        private static bool s_selectedPointLevelsExportMissing;
        /// <summary>
        /// Failure text that TryEnableAmr returns when the SetAmrParams export is known to be
        /// missing.
        /// </summary>
        private const string AmrExportMissingReason = "the loaded syrarix.Wind.dll predates the AMR exports – update the native wind solver";

        /// <summary>
        /// Device memory snapshot. DeviceIndex -1 with an empty DeviceName means the device is
        /// unknown, which is what the legacy query path produces.
        /// </summary>
        public sealed class CudaMemoryInfo
        {
            public int DeviceIndex { get; set; } = -1;
            public string DeviceName { get; set; } = string.Empty;
            public ulong FreeBytes { get; set; }
            public ulong TotalBytes { get; set; }
        }

        /// <summary>
        /// Static query that needs no solver instance. It tries the newer per-device export first
        /// and falls back to the older free/total export only when the newer entry point is absent.
        /// A missing or wrong-architecture native library yields false instead of an exception.
        /// </summary>
        public static bool TryGetCudaMemoryInfo(out CudaMemoryInfo? info)
        {
            info = null;

            try
            {
                // The StringBuilder is marshalled as an output character buffer, and its capacity
                // is passed alongside it so the native side knows how much room it has for the
                // name.
                var nameBuilder = new System.Text.StringBuilder(CudaDeviceNameBufferLength);
                int result = NativeMethods.GetCudaDeviceMemoryInfoLBM(
                    out int deviceIndex,
                    nameBuilder,
                    nameBuilder.Capacity,
                    out UIntPtr free,
                    out UIntPtr total);

                // A zero total counts as failure even when the call returns 0, so a successful
                // result always reports some device memory.
                if (result != 0 || total == UIntPtr.Zero)
                    return false;

                info = new CudaMemoryInfo
                {
                    DeviceIndex = deviceIndex,
                    DeviceName = nameBuilder.ToString(),
                    FreeBytes = free.ToUInt64(),
                    TotalBytes = total.ToUInt64()
                };
                return true;
            }
            catch (EntryPointNotFoundException)
            {
                // The loaded syrarix.Wind DLL predates this SDK's v2 metadata C API.
                // Keep the old entry point only to avoid a hard crash at startup.
                return TryGetLegacyCudaMemoryInfo(out info);
            }
            catch (DllNotFoundException)
            {
                // The native library could not be loaded at all, so no CUDA information is
                // available.
                return false;
            }
            catch (BadImageFormatException)
            {
                // The DLL was found but cannot be loaded into this process, for example because it
                // was built for a different architecture.
                return false;
            }
        }

        /// <summary>
        /// Flattened overload for callers that only need byte counts. Both values are 0 whenever
        /// the query fails.
        /// </summary>
        public static bool TryGetCudaMemoryInfo(out ulong freeBytes, out ulong totalBytes)
        {
            if (TryGetCudaMemoryInfo(out CudaMemoryInfo? info))
            {
                // A true result always comes with a non-null info, so the null-forgiving operator
                // holds here.
                freeBytes = info!.FreeBytes;
                totalBytes = info.TotalBytes;
                return true;
            }

            freeBytes = 0;
            totalBytes = 0;
            return false;
        }

        /// <summary>
        /// Fallback for libraries that export only the older free/total query. The device index and
        /// name are filled with their unknown defaults. If this export is also missing, the method
        /// returns false rather than throwing.
        /// </summary>
        private static bool TryGetLegacyCudaMemoryInfo(out CudaMemoryInfo? info)
        {
            info = null;

            try
            {
                int result = NativeMethods.GetCudaMemoryInfoLBM(out UIntPtr free, out UIntPtr total);
                if (result != 0 || total == UIntPtr.Zero)
                    return false;

                info = new CudaMemoryInfo
                {
                    DeviceIndex = -1,
                    DeviceName = string.Empty,
                    FreeBytes = free.ToUInt64(),
                    TotalBytes = total.ToUInt64()
                };
                return true;
            }
            catch (DllNotFoundException)
            {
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
        /// Setting this changes only the managed flag and makes no native call. It decides which
        /// branch ToggleAveraging takes next and whether ResetAveraging does anything.
        /// </summary>
        public bool IsAveraging
        {
            get => _isAveraging;
            set => _isAveraging = value;
        }

        /// <summary>
        /// Each of these properties makes a fresh native call on every access. GetCellFlags
        /// therefore reads them once into locals before sizing its buffer.
        /// </summary>
        public int GridWidth => NativeMethods.GetGridWidthLBM(_handle);
        public int GridHeight => NativeMethods.GetGridHeightLBM(_handle);
        public int GridDepth => NativeMethods.GetGridDepthLBM(_handle);
        /// <summary>
        /// Cell edge length in metres. It feeds the trail-spacing and seconds-per-iteration
        /// formulas further down.
        /// </summary>
        public float CellSizeMeters => NativeMethods.GetCellSizeMetersLBM(_handle);
        // Current refinement level and total refinement count reported by the native solver;
        // both are 0 when the handle is invalid.
        public int CurrentRefinementLevel => _handle != IntPtr.Zero ? NativeMethods.GetCurrentRefinementLevelLBM(_handle) : 0;
        public int NumRefinements => _handle != IntPtr.Zero ? NativeMethods.GetNumRefinementsLBM(_handle) : 0;

        // True once the solver has run at the grid's target (finest) resolution.
        // False when the handle is invalid.
        public bool IsAtTargetResolution => _handle != IntPtr.Zero && NativeMethods.IsFullyRefinedLBM(_handle) != 0;

        /// <summary>
        /// Returns null both for a disposed instance and when the native side reports no error.
        /// PtrToStringAnsi copies the text into a managed string, so the result does not depend on
        /// the native buffer staying valid.
        /// </summary>
        public string? LastError
        {
            get
            {
                if (_handle == IntPtr.Zero) return null;
                IntPtr errPtr = NativeMethods.GetLastErrorLBM(_handle);
                return errPtr == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(errPtr);
            }
        }

        /// <summary>
        /// Nullable because Dispose sets it to null. Several methods copy it into a local first, so
        /// a Dispose that runs between their null check and their use of the lock still leaves them
        /// a valid lock object.
        /// </summary>
        private System.Threading.ReaderWriterLockSlim? _renderLock = new System.Threading.ReaderWriterLockSlim();

        /// <summary>
        /// The double arguments are narrowed to float for the native call, in the order width,
        /// depth, height. On failure there is no instance to ask for an error, so the message comes
        /// from the handle-less GetLastCreateErrorLBM.
        /// </summary>
        public LBMManager(double physicalWidth, double physicalDepth, double physicalHeight, double cellsPerMeter = 1.0, double unitScaleFactor = 1.0, bool startAveraging = false)
        {
            _handle = NativeMethods.CreateLBM((float)physicalWidth, (float)physicalDepth, (float)physicalHeight, (float)cellsPerMeter, (float)unitScaleFactor, startAveraging);
            if (_handle == IntPtr.Zero)
            {
                IntPtr errPtr = NativeMethods.GetLastCreateErrorLBM();
                // "unknown error" is used both when the native pointer is null and when the string
                // conversion returns null.
                string errMsg = errPtr != IntPtr.Zero ? Marshal.PtrToStringAnsi(errPtr) ?? "unknown error" : "unknown error";
                throw new Exception("Failed to create LBM instance: " + errMsg);
            }
        }

        /// <summary>
        /// Unlike most members, this one does not check the handle first. It relies on the handle
        /// being non-zero from construction until Dispose.
        /// </summary>
        public void Initialize()
        {
            NativeMethods.InitializeLBM(_handle);
        }

        /// <summary>
        /// Throws on an invalid handle, while stop, pause and resume return quietly. The quiet
        /// StopSimulation matters because Dispose calls it, and it also runs on a second Dispose
        /// after the handle has been zeroed.
        /// </summary>
        public void StartSimulation()
        {
            if (_handle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Handle is invalid.");
            }

            NativeMethods.StartSimulationLBM(_handle);
        }

        public void StopSimulation()
        {
            if (_handle == IntPtr.Zero) return;
            NativeMethods.StopSimulationLBM(_handle);
        }

        public void PauseSimulation()
        {
            if (_handle == IntPtr.Zero) return;
            NativeMethods.PauseSimulationLBM(_handle);
        }

        public void ResumeSimulation()
        {
            if (_handle == IntPtr.Zero) return;
            NativeMethods.ResumeSimulationLBM(_handle);
        }

        /// <summary>
        /// Returns 0 after Dispose, so an iteration count of 0 covers both "not started" and
        /// "disposed".
        /// </summary>
        public ulong GetIteration()
        {
            if (_handle == IntPtr.Zero) return 0;
            return NativeMethods.GetIterationLBM(_handle);
        }


        /// <summary>
        /// Forwards the value to the native Smagorinsky parameter setter as is, with no handle
        /// check and no range check.
        /// </summary>
        public void UpdateSmoothing(float value)
        {
            NativeMethods.SetSmagorinskyParamLBM(_handle, value);
        }

        public void SetInletVelocity(float velocity)
        {
            if (_handle == IntPtr.Zero) return;
            NativeMethods.SetInletVelocityLBM(_handle, velocity);
        }

        /// <summary>
        /// The angle is given in radians and narrowed to float before it is passed on.
        /// </summary>
        public void SetInletDirection(double radians)
        {
            if (_handle == IntPtr.Zero) return;
            NativeMethods.SetInletDirectionRadiansLBM(_handle, (float)radians);
        }

        public void SetInletProfile(double alpha, double zRefMeters)
        {
            if (_handle == IntPtr.Zero) return;
            NativeMethods.SetInletProfileLBM(_handle, (float)alpha, (float)zRefMeters);
        }

        /// <summary>
        /// A null array, or an empty height array, clears the table by sending two empty arrays
        /// with a count of 0. Only after that check is a length mismatch an error. For example,
        /// heights {0, 10, 50} with factors {0.5, 0.8, 1.0} send three float pairs.
        /// </summary>
        public void SetInletProfileTable(double[] heightsMeters, double[] factors)
        {
            if (_handle == IntPtr.Zero) return;
            if (heightsMeters == null || factors == null || heightsMeters.Length == 0)
            {
                NativeMethods.SetInletProfileTableLBM(_handle, Array.Empty<float>(), Array.Empty<float>(), 0);
                return;
            }
            if (heightsMeters.Length != factors.Length)
                throw new ArgumentException("heights and factors must have equal length");
            float[] h = Array.ConvertAll(heightsMeters, v => (float)v);
            float[] f = Array.ConvertAll(factors, v => (float)v);
            NativeMethods.SetInletProfileTableLBM(_handle, h, f, h.Length);
        }

        /// <summary>
        /// The model id and parameter are forwarded unchecked, and the parameter defaults to 0 when
        /// omitted.
        /// </summary>
        public void SetWallModel(int model, double param = 0)
        {
            if (_handle == IntPtr.Zero) return;
            NativeMethods.SetWallModelLBM(_handle, model, (float)param);
        }

        public void SetPhysicalViscosity(double nuSi)
        {
            // A zero or negative viscosity is ignored, so the value previously sent to the native
            // side stays in effect.
            if (_handle == IntPtr.Zero || nuSi <= 0) return;
            NativeMethods.SetPhysicalViscosityLBM(_handle, (float)nuSi);
        }

        // Lock the lattice-space velocity scale (LU magnitude, comparable across cellsPerMeter).
        public void SetLatticeVelocity(double uLbMag)
        {
            // A zero or negative magnitude is ignored. The value set here is what
            // GetPhysicalSecondsPerIteration later reads back through GetLatticeVelocityLBM.
            if (_handle == IntPtr.Zero || uLbMag <= 0) return;
            NativeMethods.SetLatticeVelocityLBM(_handle, (float)uLbMag);
        }

        public void SetCollisionModel(int model)
        {
            if (_handle == IntPtr.Zero) return;
            NativeMethods.SetCollisionModelLBM(_handle, model);
        }

        /// <summary>
        /// Same clearing rule as SetInletProfileTable. A null array or an empty height array sends
        /// a count of 0 with a zero length scale and a zero large-scale share, whatever values were
        /// passed in.
        /// </summary>
        public void SetInletTurbulence(double[] heightsMeters, double[] sigmaMps,
            double lengthScaleMeters, double largeScaleShare = 0)
        {
            if (_handle == IntPtr.Zero) return;
            if (heightsMeters == null || sigmaMps == null || heightsMeters.Length == 0)
            {
                NativeMethods.SetInletTurbulenceLBM(_handle, Array.Empty<float>(),
                    Array.Empty<float>(), 0, 0f, 0f);
                return;
            }
            if (heightsMeters.Length != sigmaMps.Length)
                throw new ArgumentException("heights and sigma must have equal length");
            float[] h = Array.ConvertAll(heightsMeters, v => (float)v);
            float[] s = Array.ConvertAll(sigmaMps, v => (float)v);
            NativeMethods.SetInletTurbulenceLBM(_handle, h, s, h.Length,
                (float)lengthScaleMeters, (float)largeScaleShare);
        }

        /// <summary>
        /// The amplitude is in degrees. The period defaults to 90 seconds.
        /// </summary>
        public void SetInletMeander(double amplitudeDeg, double periodSeconds = 90.0)
        {
            if (_handle == IntPtr.Zero) return;
            NativeMethods.SetInletMeanderLBM(_handle, (float)amplitudeDeg, (float)periodSeconds);
        }

        public void SetNearWallCollision(int mode)
        {
            if (_handle == IntPtr.Zero) return;
            NativeMethods.SetNearWallCollisionLBM(_handle, mode);
        }

        // Headless (compute-only) simulation without an interop/OpenGL context.
        public void SetHeadlessMode(bool enabled)
        {
            // The native setter takes an int flag, so the bool becomes 1 or 0.
            if (_handle == IntPtr.Zero) return;
            NativeMethods.SetHeadlessModeLBM(_handle, enabled ? 1 : 0);
        }

        /// <summary>
        /// Positions are flat xyz triplets, and the array length must equal count times 3 exactly.
        /// For example, count 4 needs exactly 12 floats, and 13 floats throw. A non-zero native
        /// result becomes an exception that carries LastError.
        /// </summary>
        public void SetSelectedPoints(float[] positions, ulong count)
        {
            if (positions == null || positions.Length != (int)count * 3) throw new ArgumentException("Invalid positions array.");
            // The array is pinned because only its raw address goes to the native side, and the
            // garbage collector must not move it during the call. The finally block releases the
            // pin even when the native call fails and the method throws.
            GCHandle handle = GCHandle.Alloc(positions, GCHandleType.Pinned);
            try
            {
                IntPtr ptr = handle.AddrOfPinnedObject();
                int result = NativeMethods.SetSelectedPointsLBM(_handle, ptr, count);
                if (result != 0)
                {
                    throw new Exception("SetSelectedPoints failed: " + (LastError ?? "unknown error"));
                }
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Sends at most the smaller of count and the array length. For example, count 10 with a
        /// 6-element array sends 6 ids. A null array or a non-positive count does nothing.
        /// </summary>
        public void SetSelectedPointSurfaceIds(int[] surfaceIds, int count)
        {
            if (_handle == IntPtr.Zero || surfaceIds == null || count <= 0) return;
            int n = Math.Min(count, surfaceIds.Length);
            if (n <= 0) return;
            NativeMethods.SetSelectedPointSurfaceIdsLBM(_handle, surfaceIds, (ulong)n);
        }

        /// <summary>
        /// Mesh-based overload. The native side derives the selected points from the mesh pointer
        /// and the given width and height.
        /// </summary>
        public void SetSelectedPoints(IntPtr coreMesh, int width, int height)
        {
            NativeMethods.SetSelectedPointsFromMeshLBM(_handle, coreMesh, width, height);
        }

        /// <summary>
        /// Fills a buffer the caller owns, one byte per point, clamped like the surface-id setter.
        /// No lock is taken for this read.
        /// </summary>
        public void FillSelectedPointStatuses(byte[] statuses, int count)
        {
            if (_handle == IntPtr.Zero || statuses == null || count <= 0) return;
            int n = Math.Min(count, statuses.Length);
            if (n <= 0) return;
            NativeMethods.GetSelectedPointStatusesLBM(_handle, statuses, (ulong)n);
        }

        /// <summary>
        /// Snapshot of the per-cell classification of the solver grid, one byte per cell.
        /// Reads take the same render lock VoxelizeMeshes uses.
        ///
        /// Returns an empty array when the handle is invalid.
        /// </summary>
        public byte[] GetCellFlags()
        {
            // A disposed instance gets an empty array before the lock is touched.
            if (_handle == IntPtr.Zero) return Array.Empty<byte>();
            int w = GridWidth, d = GridDepth, h = GridHeight;
            if (w <= 0 || d <= 0 || h <= 0) return Array.Empty<byte>();
            // The cell count is computed in long so large grids cannot wrap around. For example,
            // 2000 by 2000 by 600 gives 2.4e9, which exceeds int.MaxValue, so an empty array is
            // returned because a single byte[] cannot hold it.
            long total = (long)w * d * h;
            if (total <= 0 || total > int.MaxValue) return Array.Empty<byte>();
            // The buffer is allocated before the lock is taken, so the read lock covers only the
            // native copy.
            var buffer = new byte[(int)total];
            var rwLock = _renderLock;
            // Reached only when Dispose finishes between the handle check above and here, because
            // Dispose zeroes the handle before it nulls the lock.
            if (rwLock == null) throw new ObjectDisposedException(nameof(LBMManager));
            rwLock.EnterReadLock();
            try
            {
                // The handle is checked again under the lock because Dispose zeroes it while
                // holding the write lock. If it is now zero, the all-zero buffer is returned
                // unfilled.
                if (_handle != IntPtr.Zero)
                    NativeMethods.GetCellFlagsLBM(_handle, buffer, (ulong)buffer.Length);
            }
            finally
            {
                rwLock.ExitReadLock();
            }
            return buffer;
        }

        /// <summary>
        /// Turning averaging off calls the native stop-and-reset, and turning it on calls the
        /// native start. The managed flag flips only after the native call returns.
        /// </summary>
        public void ToggleAveraging()
        {
            if (_handle == IntPtr.Zero) return;

            if (_isAveraging)
            {
                NativeMethods.StopAveragingAndResetLBM(_handle);
            }
            else
            {
                NativeMethods.StartAveragingLBM(_handle);
            }
            _isAveraging = !_isAveraging;
        }

        /// <summary>
        /// Re-zeroes the running-average accumulators while keeping averaging enabled.
        /// Used when interactive controls change the inlet conditions and the averaged field
        /// should restart from the new solution instead of continuing to mix in warm-up data.
        /// </summary>
        public void ResetAveraging()
        {
            // Does nothing unless the managed flag says averaging is on. It restarts the
            // accumulators by calling the same native start that ToggleAveraging uses.
            if (_handle == IntPtr.Zero || !_isAveraging) return;
            NativeMethods.StartAveragingLBM(_handle);
        }

        /// <summary>
        /// Voxelizes the provided mesh objects into the CUDA solver grid.
        /// </summary>
        /// <param name="meshes">Array of core mesh objects to voxelize.</param>
        /// <param name="type">Voxelization type (0 for CPU, 1 for GPU).</param>
        public void VoxelizeMeshes(CoreMesh[] meshes, int type = 1)
        {
            // A null array throws. An empty array returns before the lock is taken, so nothing is
            // voxelized.
            if (meshes == null) throw new ArgumentNullException(nameof(meshes));
            if (meshes.Length == 0) return; // Nothing to do

            var meshPtrs = new IntPtr[meshes.Length];
            // The extremes start at the opposite ends of the float range, so the first box
            // replaces them. For example, boxes (0,0,0)-(10,5,3) and (-2,1,0)-(4,8,6) combine to
            // (-2,0,0)-(10,8,6).
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;

            for (int i = 0; i < meshes.Length; i++)
            {
                // Only each mesh's native pointer is passed on. The managed CoreMesh objects stay
                // in the caller's array.
                meshPtrs[i] = meshes[i].NativePtr;

                // Combine bounding boxes from all meshes
                var box = meshes[i].BoundingBoxWorld;
                if (box.Min.X < minX) minX = box.Min.X;
                if (box.Min.Y < minY) minY = box.Min.Y;
                if (box.Min.Z < minZ) minZ = box.Min.Z;

                if (box.Max.X > maxX) maxX = box.Max.X;
                if (box.Max.Y > maxY) maxY = box.Max.Y;
                if (box.Max.Z > maxZ) maxZ = box.Max.Z;
            }

            var bbMin = new Vector3f(minX, minY, minZ);
            var bbMax = new Vector3f(maxX, maxY, maxZ);

            var rwLock = _renderLock;
            if (rwLock == null) throw new ObjectDisposedException(nameof(LBMManager));
            // The write lock waits without a timeout until the read-locked fill and texture paths
            // are finished, and keeps them out while the grid is rebuilt.
            rwLock.EnterWriteLock();
            try
            {
                // Checked under the lock because Dispose may have zeroed the handle while this
                // method was waiting for the lock.
                if (_handle == IntPtr.Zero) throw new InvalidOperationException("Handle is invalid.");

                int result = NativeMethods.VoxelizeMeshesLBM(_handle, meshPtrs, meshes.Length, bbMin, bbMax, type);

                if (result != 0)
                {
                    throw new Exception("VoxelizeMeshes failed: " + (LastError ?? "unknown error"));
                }
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Waits up to 10 ms for the read lock. A result of 0 therefore covers both a lock that
        /// could not be taken in time and a real zero reading.
        /// </summary>
        public float GetVelocityAtProbe(int index)
        {
            if (_handle == IntPtr.Zero) return 0;
            float res = 0;

            // Non-blocking read to avoid deadlocks/blocking UI thread
            if (_renderLock.TryEnterReadLock(10))
            {
                try 
                {
                    res = NativeMethods.GetVelocityAtIndexLBM(_handle, index);
                }
                finally 
                {
                    _renderLock.ExitReadLock();
                }
            }
            else
            {
                return 0; // Busy, result might be stale or zero
            }

            return res;
        }

        /// <summary>
        /// Copies at most the smaller of count and the buffer length. If the read lock is not taken
        /// within 10 ms, the buffer is left as it was, holding whatever the caller last put in it,
        /// and nothing reports this.
        /// </summary>
        public void FillVelocityResults(float[] results, int count)
        {
            if (_handle == IntPtr.Zero || results == null || count <= 0) return;

            int n = Math.Min(count, results.Length);
            if (n <= 0) return;

            if (_renderLock.TryEnterReadLock(10))
            {
                try
                {
                    NativeMethods.GetVelocityResultsLBM(_handle, results, (ulong)n);
                }
                finally
                {
                    _renderLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Same clamping and 10 ms lock rule as FillVelocityResults, but it fills scalar speeds.
        /// </summary>
        public void FillScalarSpeedResults(float[] results, int count)
        {
            if (_handle == IntPtr.Zero || results == null || count <= 0) return;

            int n = Math.Min(count, results.Length);
            if (n <= 0) return;

            if (_renderLock.TryEnterReadLock(10))
            {
                try
                {
                    NativeMethods.GetScalarSpeedResultsLBM(_handle, results, (ulong)n);
                }
                finally
                {
                    _renderLock.ExitReadLock();
                }
            }
        }

        // Raw squared speed |u|^2 in LU^2 -- the cheap variant without sqrt or unit conversion.
        public void FillSpeedSqResults(float[] results, int count)
        {
            if (_handle == IntPtr.Zero || results == null || count <= 0) return;

            int n = Math.Min(count, results.Length);
            if (n <= 0) return;

            // Same 10 ms lock wait as the other fill methods. On a timeout the buffer keeps its
            // previous contents.
            if (_renderLock.TryEnterReadLock(10))
            {
                try
                {
                    NativeMethods.GetSpeedSqResultsLBM(_handle, results, (ulong)n);
                }
                finally
                {
                    _renderLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Returns null only for a disposed instance or a non-positive count. If the lock times
        /// out, the fresh array comes back all zeros rather than null.
        /// </summary>
        public float[]? GetVelocityResults(int count)
        {
            if (_handle == IntPtr.Zero || count <= 0) return null;
            var results = new float[count];
            FillVelocityResults(results, count);
            return results;
        }

        /// <summary>
        /// Only X and Y of the size vector are used, and Z is dropped. This matches the two floats
        /// per emitter that ValidateEmitterBuffers requires for the multi-emitter calls.
        /// </summary>
        private static float[] CreateEmitterSizeBuffer(Vector3f size)
        {
            return new[] { size.X, size.Y };
        }

        public void EnableParticles(ulong numParticles, float lifespan, Vector3f position, Vector3f normal, Vector3f right, Vector3f size)
        {
            if (_handle == IntPtr.Zero) return;
            // Single-emitter form. The size vector is reduced to its two-float buffer before it is
            // passed on.
            NativeMethods.EnableParticlesLBM(_handle, numParticles, lifespan, position, normal, right, CreateEmitterSizeBuffer(size));
        }

        /// <summary>
        /// The buffers are validated before the native call, so the native side only ever receives
        /// lengths that match emitterCount.
        /// </summary>
        public void EnableParticles(ulong numParticles, float lifespan, float[] positions, float[] normals, float[] rights, float[] sizes, int emitterCount)
        {
            if (_handle == IntPtr.Zero) return;
            ValidateEmitterBuffers(positions, normals, rights, sizes, emitterCount);
            NativeMethods.EnableParticlesMultiLBM(_handle, numParticles, lifespan, positions, normals, rights, sizes, emitterCount);
        }

        public void EnableParticlesPinned(ulong numSeeds, float lifespan, float[] positions)
        {
            if (_handle == IntPtr.Zero) return;

            // Unlike SetSelectedPoints, a longer buffer is accepted here; only numSeeds times 3
            // floats are required. For example, 5 seeds need at least 15 floats. The seed count is
            // narrowed to int for the native call.
            if (positions == null || positions.Length < (int)numSeeds * 3)
            {
                throw new ArgumentException("Seed position buffer is smaller than numSeeds * 3.", nameof(positions));
            }

            NativeMethods.EnableParticlesPinnedLBM(_handle, positions, (int)numSeeds, lifespan);
        }

        public void UpdateParticlesPinned(ulong numSeeds, float lifespan, float[] positions)
        {
            if (_handle == IntPtr.Zero) return;

            // Same length rule as EnableParticlesPinned, applied to the seeds being updated.
            if (positions == null || positions.Length < (int)numSeeds * 3)
            {
                throw new ArgumentException("Seed position buffer is smaller than numSeeds * 3.", nameof(positions));
            }

            NativeMethods.UpdateParticlesPinnedLBM(_handle, positions, (int)numSeeds, lifespan);
        }

        public void DisableParticles()
        {
            if (_handle == IntPtr.Zero) return;
            NativeMethods.DisableParticlesLBM(_handle);
        }

        /// <summary>
        /// Configures surface mode: builds a dense texture-space surface index from the selected
        /// seed surface and allocates trails in texel space. Must be called while particles are
        /// disabled (before EnableParticles) and after seed setup.
        /// </summary>
        public void EnableSurfaceParticles(ulong numParticles, float lifespan,
            int trailLength, int textureWidth, int textureHeight)
        {
            // The numbers are forwarded unchecked. The handle check is the only guard here.
            if (_handle == IntPtr.Zero) return;
            NativeMethods.EnableSurfaceParticlesLBM(_handle, numParticles, lifespan,
                trailLength, textureWidth, textureHeight);
        }

        /// <summary>
        /// Sets surface-space flow advection + LIC parameters. <paramref name="flowSpeed"/> scales the
        /// averaged tangential velocity into dimensionless texture coords per second; <paramref name="traceStep"/>
        /// is the LIC arc length per iteration in texel units.
        /// </summary>
        public void SetSurfaceFlowParams(float flowSpeed, float traceStep)
        {
            if (_handle == IntPtr.Zero) return;
            NativeMethods.SetSurfaceFlowParamsLBM(_handle, flowSpeed, traceStep);
        }

        /// <summary>
        /// Re-initializes surface-space trails from the current (pinned) seed positions, sampling the
        /// averaged velocity for good initial colors. Call when the settled flow field arrives and
        /// whenever seeds repin (selection/probe/geometry change).
        /// </summary>
        public void RefreshSurfaceTrails()
        {
            if (_handle == IntPtr.Zero) return;
            NativeMethods.RefreshSurfaceTrailsLBM(_handle);
        }

        /// <summary>
        /// Single-emitter update. The size is reduced to the same two-float buffer used by
        /// EnableParticles.
        /// </summary>
        public void UpdateEmitter(Vector3f position, Vector3f normal, Vector3f right, Vector3f size)
        {
            if (_handle == IntPtr.Zero) return;
            NativeMethods.UpdateEmitterLBM(_handle, position, normal, right, CreateEmitterSizeBuffer(size));
        }

        public void UpdateEmitters(float[] positions, float[] normals, float[] rights, float[] sizes, int emitterCount)
        {
            if (_handle == IntPtr.Zero) return;
            ValidateEmitterBuffers(positions, normals, rights, sizes, emitterCount);
            NativeMethods.UpdateEmittersLBM(_handle, positions, normals, rights, sizes, emitterCount);
        }

        /// <summary>
        /// Every length must match emitterCount exactly. For example, 3 emitters need 9 floats each
        /// for positions, normals and right vectors, and 6 floats for sizes. A count of 0 or less
        /// is rejected before any array is checked.
        /// </summary>
        private static void ValidateEmitterBuffers(float[] positions, float[] normals, float[] rights, float[] sizes, int emitterCount)
        {
            if (emitterCount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(emitterCount), "Emitter count must be positive.");
            }

            if (positions == null || positions.Length != emitterCount * 3)
            {
                throw new ArgumentException("Invalid emitter positions array.", nameof(positions));
            }

            if (normals == null || normals.Length != emitterCount * 3)
            {
                throw new ArgumentException("Invalid emitter normals array.", nameof(normals));
            }

            if (rights == null || rights.Length != emitterCount * 3)
            {
                throw new ArgumentException("Invalid emitter right-vectors array.", nameof(rights));
            }

            if (sizes == null || sizes.Length != emitterCount * 2)
            {
                throw new ArgumentException("Invalid emitter sizes array.", nameof(sizes));
            }
        }

        public void SetColors(float[] colors)
        {
            // The colours are RGBA quadruples, so the length must be a non-zero multiple of 4. For
            // example, 12 floats give 3 colours, and 10 floats throw.
            if (colors == null || colors.Length == 0 || colors.Length % 4 != 0)
            {
                throw new ArgumentException("Colors array length must be a multiple of 4 (RGBA) and not empty.");
            }

            int count = colors.Length / 4;
            
            // Pinned for the same reason as in SetSelectedPoints, since only the address reaches
            // the native side, and released in finally.
            GCHandle handle = GCHandle.Alloc(colors, GCHandleType.Pinned);
            try
            {
                IntPtr ptr = handle.AddrOfPinnedObject();
                NativeMethods.SetColorsLBM(_handle, ptr, count);
            }
            finally
            {
                handle.Free();
            }
        }

        public void ResizeParticles(ulong newCount)
        {
            if (_handle == IntPtr.Zero) return;
            // The new count is forwarded as is. Values of 0 and very large counts are left to the
            // native side.
            NativeMethods.ResizeParticlesLBM(_handle, newCount);
        }

        public void SetTrailLength(int length)
        {
            if (_handle == IntPtr.Zero) return;
            // The trail length is forwarded unchecked.
            NativeMethods.SetTrailLengthLBM(_handle, length);
        }

        #region Wind Comfort

        /// <summary>
        /// Launches the multi-direction wind comfort computation on a background thread.
        /// Returns null on success, or an error message on failure.
        /// </summary>
        public string? StartWindComfort(int numDirections, int warmupSteps, int averagingSteps, float[] weights, bool headedMode)
        {
            // Failures are reported as message strings rather than exceptions. The weights array
            // must have exactly one entry per direction; for example, 16 directions need 16
            // weights.
            if (_handle == IntPtr.Zero) return "LBM handle is invalid.";
            if (weights == null || weights.Length != numDirections)
                return $"Weights array length ({weights?.Length}) must equal numDirections ({numDirections}).";

            int result = NativeMethods.StartWindComfortLBM(_handle, numDirections, warmupSteps, averagingSteps, weights, headedMode);
            // Each known native return code is turned into a message. Any code this method does
            // not recognise is reported together with its number.
            switch (result)
            {
                case 0: return null;
                case 1: return "Selected points must be set before starting wind comfort.";
                case 2: return "Grid must be fully refined before starting wind comfort.";
                case 3: return "Invalid arguments (numDirections must be positive).";
                // For code 4, the detail comes from the separate wind-comfort error slot, not from
                // LastError.
                case 4:
                {
                    IntPtr errPtr = NativeMethods.GetLastWindComfortErrorLBM(_handle);
                    string errMsg = errPtr != IntPtr.Zero ? Marshal.PtrToStringAnsi(errPtr) ?? "unknown" : "unknown";
                    return $"GPU allocation failed: {errMsg}";
                }
                default: return $"Unknown error (code {result}).";
            }
        }

        /// <summary>Requests cancellation of the running computation.</summary>
        public void StopWindComfort()
        {
            // Only asks the native side to cancel. It does not wait for the run to stop, so
            // IsWindComfortComplete and the progress value may still change afterwards.
            if (_handle == IntPtr.Zero) return;
            NativeMethods.StopWindComfortLBM(_handle);
        }

        /// <summary>True when all directions have been computed.</summary>
        public bool IsWindComfortComplete
        {
            get
            {
                if (_handle == IntPtr.Zero) return false;
                // The native int is turned into a bool by testing it against zero.
                return NativeMethods.IsWindComfortCompleteLBM(_handle) != 0;
            }
        }

        /// <summary>Number of completed directions.</summary>
        public int WindComfortProgress
        {
            get
            {
                if (_handle == IntPtr.Zero) return 0;
                return NativeMethods.GetWindComfortProgressLBM(_handle);
            }
        }

        /// <summary>Returns the per-probe combined comfort speed.</summary>
        public float GetComfortSpeedAtProbe(int index)
        {
            if (_handle == IntPtr.Zero) return 0;
            return NativeMethods.GetComfortSpeedAtIndexLBM(_handle, index);
        }

        /// <summary>
        /// Returns the combined comfort results as a float array.
        /// Only valid after StartWindComfort completes (IsWindComfortComplete == true).
        /// </summary>
        public float[]? GetComfortResults(int count)
        {
            // Returns null until the run is complete. The count sets both the array size and the
            // number of values asked of the native side. No lock is taken.
            if (_handle == IntPtr.Zero || count <= 0) return null;
            if (NativeMethods.IsWindComfortCompleteLBM(_handle) == 0) return null;
            var results = new float[count];
            NativeMethods.GetComfortResultsLBM(_handle, results, (ulong)count);
            return results;
        }

        // Keep the P/Invoke delegate alive to prevent GC from collecting it while unmanaged code holds the pointer.
        private NativeMethods.WindComfortProgressCallback? _progressCallbackPin;

        /// <summary>
        /// Sets a callback that is invoked after each direction completes.
        /// The callback receives (completedCount, totalCount). Pass null to clear.
        /// </summary>
        public void SetWindComfortProgressCallback(Action<int, int>? callback)
        {
            if (_handle == IntPtr.Zero) return;
            // The wrapper is stored in the field before it is registered, so it is still
            // referenced when native code calls it.
            if (callback != null)
            {
                _progressCallbackPin = (completed, total) => callback(completed, total);
                NativeMethods.SetWindComfortProgressCallbackLBM(_handle, _progressCallbackPin);
            }
            else
            {
                // When clearing, the native side is unregistered before the reference is dropped.
                // Doing it the other way round would let the garbage collector reclaim a delegate
                // the native side still points to.
                NativeMethods.SetWindComfortProgressCallbackLBM(_handle, null);
                _progressCallbackPin = null;
            }
        }

        /// <summary>
        /// Returns all per-direction speeds as a flat array of size numDirections * numSelected.
        /// Index [iDir * numSelected + iProbe]. Only valid after computation completes.
        /// </summary>
        public float[]? GetAllDirectionSpeeds()
        {
            // Both counts are read from the native side, so the size follows the last run. For
            // example, 12 directions and 500 probes give 6000 floats, and probe 7 in direction 3
            // sits at index 3*500+7 = 1507.
            if (_handle == IntPtr.Zero) return null;
            if (NativeMethods.IsWindComfortCompleteLBM(_handle) == 0) return null;
            int nDir = NativeMethods.GetWindComfortNumDirectionsLBM(_handle);
            ulong nSel = NativeMethods.GetNumSelectedLBM(_handle);
            if (nDir <= 0 || nSel == 0) return null;
            // The product is formed in ulong so it cannot wrap. C# accepts a ulong array length
            // directly.
            ulong total = (ulong)nDir * nSel;
            var results = new float[total];
            NativeMethods.GetAllDirectionSpeedsLBM(_handle, results, total);
            return results;
        }

        /// <summary>
        /// Returns the inlet speed [m/s] the wind comfort was computed at.
        /// This is the divisor used by <see cref="GetSpeedRatios"/>.
        /// </summary>
        public float GetInletVelocityMps()
        {
            if (_handle == IntPtr.Zero) return 0f;
            return NativeMethods.GetInletVelocityMpsLBM(_handle);
        }

        /// <summary>
        /// Returns the spacing [m] between particle-trail nodes for the given stride,
        /// using the default lattice inlet velocity magnitude of 0.05.
        /// </summary>
        public double GetVolumetricTrailNodeSpacingMeters(int trailStride)
        {
            // For example, stride 4 with 0.5 m cells gives 4 * 0.05 * 0.5 = 0.1 m. This does not
            // use the lattice velocity currently set in the solver.
            return trailStride * DefaultLatticeInletVelocityMagnitude * CellSizeMeters;
        }

        /// <summary>
        /// Returns the physical-time step represented by one LBM lattice step:
        /// dt_phys = dx_m * u_LB / u_phys, with <see cref="GetInletVelocityMps"/> as u_phys.
        /// </summary>
        public double GetPhysicalSecondsPerIteration()
        {
            if (_handle == IntPtr.Zero) return 0.0;
            float inletVelocityMps = GetInletVelocityMps();
            // Inlet speeds at or below 1e-6 m/s return 0 instead of dividing by a near-zero value.
            // For example, 1 m cells, lattice velocity 0.05 and an inlet of 10 m/s give 0.005 s
            // per iteration.
            if (inletVelocityMps <= 1e-6f) return 0.0;
            return CellSizeMeters * NativeMethods.GetLatticeVelocityLBM(_handle) / inletVelocityMps;
        }

        /// <summary>
        /// Post-processes raw speeds into per-direction speed ratios by dividing each by the
        /// inlet speed. Returns null if speeds aren't available or no inlet was set.
        /// </summary>
        public float[][]? GetSpeedRatios()
        {
            // Relies on GetAllDirectionSpeeds for the handle and completion checks, then reads
            // both counts again to build the jagged array. The inner arrays are indexed by
            // direction, then by probe. For example, a speed of 3 m/s at a 6 m/s inlet gives a
            // ratio of 0.5.
            var speeds = GetAllDirectionSpeeds();
            if (speeds == null) return null;
            float inlet = GetInletVelocityMps();
            if (inlet <= 0f) return null;
            int nDir = NativeMethods.GetWindComfortNumDirectionsLBM(_handle);
            int nSel = (int)NativeMethods.GetNumSelectedLBM(_handle);
            var ratios = new float[nDir][];
            for (int d = 0; d < nDir; d++)
            {
                ratios[d] = new float[nSel];
                int offset = d * nSel;
                for (int p = 0; p < nSel; p++)
                    ratios[d][p] = speeds[offset + p] / inlet;
            }
            return ratios;
        }

        public void SetComfortResultValues(float[] values)
        {
            if (_handle == IntPtr.Zero || values == null) return;
            // The length is taken from the array itself, so the caller does not pass a count.
            NativeMethods.SetComfortResultValuesLBM(_handle, values, (ulong)values.Length);
        }

        /// <summary>Returns the number of directions configured for the last/current computation.</summary>
        public int GetNumDirections()
        {
            if (_handle == IntPtr.Zero) return 0;
            return NativeMethods.GetWindComfortNumDirectionsLBM(_handle);
        }

        /// <summary>Returns the number of selected probe points.</summary>
        public int GetNumSelected()
        {
            if (_handle == IntPtr.Zero) return 0;
            return (int)NativeMethods.GetNumSelectedLBM(_handle);
        }

        // --- Hourly wind data, thresholds, logging ---

        /// <summary>
        /// Uploads hourly wind speed and sector index data for weighted comfort computation.
        /// </summary>
        public void SetHourlyWindData(float[] speeds, int[] sectors, int numHours)
        {
            // A null array makes this a no-op. numHours is forwarded as given alongside the two
            // arrays.
            if (_handle == IntPtr.Zero || speeds == null || sectors == null) return;
            NativeMethods.SetHourlyWindDataLBM(_handle, speeds, sectors, numHours);
        }

        /// <summary>
        /// Sets the comfort standard with its thresholds.
        /// </summary>
        public void SetComfortStandard(int standard, float[] thresholds)
        {
            if (_handle == IntPtr.Zero || thresholds == null) return;
            // Only the array is passed, with no separate length, so the native side determines how
            // many thresholds it reads for the given standard.
            NativeMethods.SetComfortStandardLBM(_handle, standard, thresholds);
        }

        /// <summary>
        /// Keeps the log delegate referenced while it is registered, the same way
        /// _progressCallbackPin does for progress.
        /// </summary>
        private NativeMethods.WindComfortLogCallback? _logCallbackPin;

        /// <summary>
        /// Sets a callback invoked for log messages during wind comfort handling.
        /// </summary>
        public void SetWindComfortLogCallback(Action<string>? callback)
        {
            if (_handle == IntPtr.Zero) return;
            // Same order as the progress callback: the delegate is stored before it is registered,
            // and it is unregistered before it is released.
            if (callback != null)
            {
                _logCallbackPin = msg => callback(msg);
                NativeMethods.SetWindComfortLogCallbackLBM(_handle, _logCallbackPin);
            }
            else
            {
                NativeMethods.SetWindComfortLogCallbackLBM(_handle, null);
                _logCallbackPin = null;
            }
        }

        /// <summary>Returns the warmup step count from the last wind comfort run.</summary>
        public int GetLastWarmupSteps()
        {
            if (_handle == IntPtr.Zero) return 0;
            return NativeMethods.GetLastWarmupStepsLBM(_handle);
        }

        // --- Category export ---

        /// <summary>
        /// Returns the per-probe comfortability category (integer index).
        /// </summary>
        public float[]? GetComfortCategoryValues(int count)
        {
            // Category indices come back as floats. If the lock times out, the array is returned
            // all zeros.
            if (_handle == IntPtr.Zero || count <= 0) return null;
            var values = new float[count];
            FillComfortCategoryValues(values, count);
            return values;
        }

        public void FillComfortCategoryValues(float[] values, int count)
        {
            if (_handle == IntPtr.Zero || values == null || count <= 0) return;
            int n = Math.Min(count, values.Length);
            if (n <= 0) return;
            // Same clamp and 10 ms read-lock wait as the velocity fill methods. On a timeout the
            // buffer is left untouched.
            if (_renderLock.TryEnterReadLock(10))
            {
                try
                {
                    NativeMethods.GetComfortCategoryValuesLBM(_handle, values, (ulong)n);
                }
                finally
                {
                    _renderLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Enables UTCI thermal comfort mode.
        /// </summary>
        public void EnableUtciMode()
        {
            if (_handle == IntPtr.Zero) return;
            // Forwards to the native side. The handle check is the only guard.
            NativeMethods.EnableUtciModeLBM(_handle);
        }

        /// <summary>
        /// Disables UTCI mode.
        /// </summary>
        public void DisableUtciMode()
        {
            if (_handle == IntPtr.Zero) return;
            NativeMethods.DisableUtciModeLBM(_handle);
        }

        /// <summary>
        /// Gets whether UTCI mode is active.
        /// </summary>
        public bool IsUtciMode
        {
            get
            {
                if (_handle == IntPtr.Zero) return false;
                // The native int is turned into a bool by testing it against zero.
                return NativeMethods.IsUtciModeLBM(_handle) != 0;
            }
        }

        /// <summary>
        /// Sets weather parameters for the UTCI model.
        /// </summary>
        public void SetUtciWeatherParams(float airTemp, float relHumidity, float dni, float dhi, float ghi, float sunAltitude)
        {
            if (_handle == IntPtr.Zero) return;
            // The six values are forwarded without unit conversion or range checks.
            NativeMethods.SetUtciWeatherParamsLBM(_handle, airTemp, relHumidity, dni, dhi, ghi, sunAltitude);
        }

        public void SetUtciShadowFactors(float[] factors)
        {
            if (_handle == IntPtr.Zero || factors == null) return;
            // Each UTCI array setter pins its input, passes the address together with the array's
            // own length, and releases the pin in finally, so the native call never sees a moved
            // array.
            System.Runtime.InteropServices.GCHandle handle = System.Runtime.InteropServices.GCHandle.Alloc(factors, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                NativeMethods.SetUtciShadowFactorsLBM(_handle, handle.AddrOfPinnedObject(), (ulong)factors.Length);
            }
            finally { handle.Free(); }
        }

        public void SetUtciSVF(float[] svf)
        {
            if (_handle == IntPtr.Zero || svf == null) return;
            System.Runtime.InteropServices.GCHandle handle = System.Runtime.InteropServices.GCHandle.Alloc(svf, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                NativeMethods.SetUtciSVFLBM(_handle, handle.AddrOfPinnedObject(), (ulong)svf.Length);
            }
            finally { handle.Free(); }
        }

        public void SetUtciGroundIrradiance(float[] groundIrr)
        {
            if (_handle == IntPtr.Zero || groundIrr == null) return;
            System.Runtime.InteropServices.GCHandle handle = System.Runtime.InteropServices.GCHandle.Alloc(groundIrr, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                NativeMethods.SetUtciGroundIrradianceLBM(_handle, handle.AddrOfPinnedObject(), (ulong)groundIrr.Length);
            }
            finally { handle.Free(); }
        }

        public void SetUtciGroundAlbedo(float[] groundAlbedo)
        {
            if (_handle == IntPtr.Zero || groundAlbedo == null) return;
            System.Runtime.InteropServices.GCHandle handle = System.Runtime.InteropServices.GCHandle.Alloc(groundAlbedo, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                NativeMethods.SetUtciGroundAlbedoLBM(_handle, handle.AddrOfPinnedObject(), (ulong)groundAlbedo.Length);
            }
            finally { handle.Free(); }
        }

        public void SetUtciEvaporativeFraction(float[] evaporativeFraction)
        {
            if (_handle == IntPtr.Zero || evaporativeFraction == null) return;
            System.Runtime.InteropServices.GCHandle handle = System.Runtime.InteropServices.GCHandle.Alloc(evaporativeFraction, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                NativeMethods.SetUtciEvaporativeFractionLBM(_handle, handle.AddrOfPinnedObject(), (ulong)evaporativeFraction.Length);
            }
            finally { handle.Free(); }
        }

        public void SetUtciDirectionFactors(float[] dirFactors)
        {
            if (_handle == IntPtr.Zero || dirFactors == null) return;
            // Each probe carries 42 direction factors. The probe count is the length divided by 42
            // with integer division: for example, 4200 floats give 100 probes, and 4210 floats
            // also give 100. Arrays shorter than 42 send nothing.
            int N_DIR = 42; // Must match NUM_DIRECTIONS on C++ side
            if (dirFactors.Length < N_DIR) return;
            ulong numProbes = (ulong)(dirFactors.Length / N_DIR);
            System.Runtime.InteropServices.GCHandle handle = System.Runtime.InteropServices.GCHandle.Alloc(dirFactors, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                NativeMethods.SetUtciDirectionFactorsLBM(_handle, handle.AddrOfPinnedObject(), numProbes);
            }
            finally { handle.Free(); }
        }

        /// <summary>
        /// Executes the GPU UTCI computation.
        /// </summary>
        public void ComputeUtci()
        {
            if (_handle == IntPtr.Zero) return;
            // Runs without taking the render lock.
            NativeMethods.ComputeUtciLBM(_handle);
        }

        /// <summary>
        /// Retrieves a single UTCI result at a probe index.
        /// </summary>
        public float GetUtciAtIndex(int index)
        {
            if (_handle == IntPtr.Zero) return 0f;
            return NativeMethods.GetUtciAtIndexLBM(_handle, index);
        }

        /// <summary>
        /// Same pattern as GetVelocityResults: null only for a disposed instance or a non-positive
        /// count, and all zeros when the lock times out.
        /// </summary>
        public float[]? GetUtciResults(int count)
        {
            if (_handle == IntPtr.Zero || count <= 0) return null;
            var results = new float[count];
            FillUtciResults(results, count);
            return results;
        }

        public void FillUtciResults(float[] results, int count)
        {
            if (_handle == IntPtr.Zero || results == null || count <= 0) return;
            int n = Math.Min(count, results.Length);
            if (n <= 0) return;
            // Same clamp and 10 ms read-lock wait as the other fill methods.
            if (_renderLock.TryEnterReadLock(10))
            {
                try
                {
                    NativeMethods.GetUtciResultsLBM(_handle, results, (ulong)n);
                }
                finally
                {
                    _renderLock.ExitReadLock();
                }
            }
        }

        #endregion

        #region AMR

        /// <summary>
        /// Builds the AMR refinement bundle on the native solver with <paramref name="levelCount"/>
        /// nested levels.
        ///
        /// Returns true when the bundle was built; otherwise <paramref name="failureReason"/>
        /// carries a one-line description.
        /// </summary>
        public bool TryEnableAmr(int levelCount, out string? failureReason)
        {
            // The checks run in order: handle, then level count, then the cached missing-export
            // flag. The native call is made only when all three pass.
            failureReason = null;
            if (_handle == IntPtr.Zero)
            {
                failureReason = "solver handle is invalid";
                return false;
            }
            if (levelCount < 1)
            {
                failureReason = $"invalid level count ({levelCount})";
                return false;
            }
            if (s_setAmrParamsExportMissing)
            {
                failureReason = AmrExportMissingReason;
                return false;
            }

            try
            {
                int result = NativeMethods.SetAmrParamsLBM(_handle, levelCount);
                if (result != 0)
                {
                    // Prefers the solver's own error text and falls back to the numeric return
                    // code.
                    failureReason = "native SetAmrParams rejected the request: " +
                        (LastError ?? $"error code {result}");
                    return false;
                }
                return true;
            }
            catch (EntryPointNotFoundException)
            {
                // Remembers the missing export, so later attempts fail right away without calling
                // into native code.
                s_setAmrParamsExportMissing = true;
                failureReason = AmrExportMissingReason;
                return false;
            }
        }

        /// <summary>
        /// Snapshot of one AMR level: grid dimensions, cell spacing and active cell count.
        /// </summary>
        public sealed class AmrLevelInfo
        {
            public int DimX { get; set; }
            public int DimY { get; set; }
            public int DimZ { get; set; }
            public float CellSizeMeters { get; set; }
            public ulong ActiveCells { get; set; }
        }

        /// <summary>
        /// Grid + activity of AMR level <paramref name="level"/>. False when the native call
        /// fails or the loaded native library predates the AmrLevelInfo export.
        /// </summary>
        public bool TryGetAmrLevelInfo(int level, out AmrLevelInfo info)
        {
            // When false is returned, info is null despite its non-nullable type, so callers must
            // test the return value before using it.
            info = null!;
            // Negative levels are rejected here. Levels that are too high are left for the native
            // call to reject through its return code.
            if (_handle == IntPtr.Zero || level < 0 || s_amrLevelInfoExportMissing) return false;
            try
            {
                int result = NativeMethods.GetAmrLevelInfoLBM(_handle, level,
                    out int dimX, out int dimY, out int dimZ, out float cellSize, out ulong active);
                if (result != 0) return false;
                info = new AmrLevelInfo
                {
                    DimX = dimX,
                    DimY = dimY,
                    DimZ = dimZ,
                    CellSizeMeters = cellSize,
                    ActiveCells = active
                };
                return true;
            }
            catch (EntryPointNotFoundException)
            {
                s_amrLevelInfoExportMissing = true;
                return false;
            }
        }

        /// <summary>
        /// Total LBM cell updates reported by the native solver. False when unavailable.
        /// </summary>
        public bool TryGetCellUpdates(out ulong cellUpdates)
        {
            // The counter is treated as always valid once the export exists. Only a missing export
            // or a disposed instance gives false.
            cellUpdates = 0;
            if (_handle == IntPtr.Zero || s_cellUpdatesExportMissing) return false;
            try
            {
                cellUpdates = NativeMethods.GetCellUpdatesLBM(_handle);
                return true;
            }
            catch (EntryPointNotFoundException)
            {
                s_cellUpdatesExportMissing = true;
                return false;
            }
        }

        /// <summary>
        /// Number of AMR interface cells reported by the native solver. False when unavailable.
        /// </summary>
        public bool TryGetAmrInterfaceCellCount(out ulong interfaceCells)
        {
            // Same pattern as TryGetCellUpdates, but for the AMR interface cell count.
            interfaceCells = 0;
            if (_handle == IntPtr.Zero || s_amrInterfaceCellCountExportMissing) return false;
            try
            {
                interfaceCells = NativeMethods.GetAmrInterfaceCellCountLBM(_handle);
                return true;
            }
            catch (EntryPointNotFoundException)
            {
                s_amrInterfaceCellCountExportMissing = true;
                return false;
            }
        }

        /// <summary>
        /// Estimated total GPU memory (bytes) the bundle would need at
        /// <paramref name="levelCount"/> levels, computed without building anything.
        /// False when the loaded native library does not export the estimate.
        /// </summary>
        public static bool TryEstimateAmrMemory(double physicalWidth, double physicalDepth, double physicalHeight,
            double cellsPerMeter, double unitScaleFactor, int levelCount, out ulong peakBytes)
        {
            peakBytes = 0;
            // The inputs are validated before native code is reached. A non-positive dimension,
            // density or scale, or fewer than one level, returns false without making a native
            // call.
            if (s_estimateAmrMemoryExportMissing || levelCount < 1 ||
                physicalWidth <= 0 || physicalDepth <= 0 || physicalHeight <= 0 ||
                cellsPerMeter <= 0 || unitScaleFactor <= 0)
                return false;

            try
            {
                peakBytes = NativeMethods.EstimateAmrMemoryLBM(
                    (float)physicalWidth, (float)physicalDepth, (float)physicalHeight,
                    (float)cellsPerMeter, (float)unitScaleFactor, levelCount);
                // A zero estimate is reported as unavailable rather than as a real size.
                return peakBytes != 0;
            }
            catch (EntryPointNotFoundException)
            {
                s_estimateAmrMemoryExportMissing = true;
                return false;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (BadImageFormatException)
            {
                return false;
            }
        }

        public bool TryGetKernelTimings(out float[]? timingsMs)
        {
            timingsMs = null;
            if (_handle == IntPtr.Zero || s_kernelTimingsExportMissing) return false;

            try
            {
                // Starts with 32 slots. A returned count larger than the buffer is read as the
                // size needed, which triggers one retry with a buffer of exactly that size.
                var buffer = new float[32];
                int count = NativeMethods.GetKernelTimingsLBM(_handle, buffer, buffer.Length);
                if (count <= 0)
                    return false;

                if (count > buffer.Length)
                {
                    buffer = new float[count];
                    // The second count is clamped to the new buffer. For example, 40 timings make
                    // the first call report 40, and the second call fills a 40-slot buffer.
                    count = Math.Min(NativeMethods.GetKernelTimingsLBM(_handle, buffer, buffer.Length), buffer.Length);
                    if (count <= 0) return false;
                }

                // A range expression on an array copies into a new array. For example, 5 timings
                // in the 32-slot buffer come back as a 5-element array, and a full buffer is
                // returned as it is.
                timingsMs = count == buffer.Length ? buffer : buffer[..count];
                return true;
            }
            catch (EntryPointNotFoundException)
            {
                s_kernelTimingsExportMissing = true;
                return false;
            }
        }

        /// <summary>
        /// Per-selected-point AMR level vector (one byte per point).
        /// False when the native call fails or the loaded native library predates the export.
        /// </summary>
        public bool TryGetSelectedPointLevels(byte[] levels)
        {
            if (_handle == IntPtr.Zero || levels == null || levels.Length == 0 || s_selectedPointLevelsExportMissing)
                return false;
            try
            {
                // The caller's buffer sets the length. True means the native side returned 0 for
                // this buffer.
                return NativeMethods.GetSelectedPointLevelsLBM(_handle, levels, levels.Length) == 0;
            }
            catch (EntryPointNotFoundException)
            {
                s_selectedPointLevelsExportMissing = true;
                return false;
            }
        }

        #endregion
        public void RequestDisplayRefresh()
        {
            if (_handle == IntPtr.Zero) return;
            // Only forwards the request. No lock is taken.
            NativeMethods.RequestDisplayRefreshLBM(_handle);
        }


        /// <summary>
        /// Generates the final render texture on the GPU.
        /// This avoids the need to transfer full grid velocity data to the CPU.
        /// </summary>
        public void GenerateTextureOnGPU(int width, int height, float minValue, float maxValue)
        {
            if (_handle == IntPtr.Zero) return;
             
             // Lock to be safe against de-allocation during generation.
             var rwLock = _renderLock;
             // If Dispose has already nulled the lock, the method does nothing. Otherwise it waits
             // for the write lock with no timeout, keeping interop reads out while the texture is
             // generated.
             if (rwLock != null)
             {
                 rwLock.EnterWriteLock();
                 try
                 {
                     if (_handle != IntPtr.Zero)
                     {
                         NativeMethods.GenerateTextureOnGPULBM(_handle, width, height, minValue, maxValue);
                     }
                 }
                 finally
                 {
                     rwLock.ExitWriteLock();
                 }
             }
        }

        public void RegisterGLTexture(uint textureId)
        {
            if (_handle == IntPtr.Zero) return;
            // The texture id is forwarded without taking the lock.
            NativeMethods.RegisterGLTextureLBM(_handle, textureId);
        }

        public bool UpdateTextureFromInterop(int width, int height)
        {
            if (_handle == IntPtr.Zero) return false;
            var rwLock = _renderLock;
            // A zero timeout means the method never waits. It returns false at once while the
            // write lock is held, for example during texture generation or Dispose.
            if (rwLock != null && rwLock.TryEnterReadLock(0))
            {
                try
                {
                    // Re-check handle inside lock
                    if (_handle != IntPtr.Zero)
                    {
                        NativeMethods.UpdateTextureFromInteropLBM(_handle, width, height);
                        return true;
                    }
                }
                catch (AccessViolationException)
                {
                }
                finally
                {
                    rwLock.ExitReadLock();
                }
            }
            return false;
        }

        #region Particle History (Trails)

        public void GenerateTrailsOnGPU(ulong numParticles, int trailLength)
        {
            // There is no early handle check here. The handle is tested only after the write lock
            // is held.
            var rwLock = _renderLock;
            if (rwLock != null)
            {
                rwLock.EnterWriteLock();
                try
                {
                    if (_handle != IntPtr.Zero)
                    {
                        NativeMethods.GenerateTrailsOnGPULBM(_handle, numParticles, trailLength);
                    }
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }
        }

        public void RegisterTrailVBO(uint vboId)
        {
            if (_handle == IntPtr.Zero) return;
            // The buffer id is forwarded without taking the lock.
            NativeMethods.RegisterTrailVBOLBM(_handle, vboId);
        }

        public bool UpdateTrailsFromInterop(ulong numParticles, int trailLength)
        {
            var rwLock = _renderLock;
            // Same zero-wait read lock and the same false result as UpdateTextureFromInterop.
            if (rwLock != null && rwLock.TryEnterReadLock(0))
            {
                try
                {
                    // Re-check handle inside lock
                    if (_handle != IntPtr.Zero)
                    {
                        NativeMethods.UpdateTrailsFromInteropLBM(_handle, numParticles, trailLength);
                        return true;
                    }
                }
                catch (AccessViolationException)
                {
                }
                finally
                {
                    rwLock.ExitReadLock();
                }
            }
            return false;
        }

        public void UnregisterResources()
        {
            var rwLock = _renderLock;
            // Waits at most 100 ms. On a timeout nothing is unregistered, and Dispose later
            // unregisters under its own lock anyway.
            if (rwLock != null && rwLock.TryEnterWriteLock(100)) // Use try-lock to prevent hanging during dispose
            {
                try
                {
                    if (_handle != IntPtr.Zero)
                    {
                        NativeMethods.UnregisterResourcesLBM(_handle);
                    }
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }
        }

        #endregion

        public void Dispose()
        {
            // Waits for the write lock with no timeout, so in-flight reads and GPU generation
            // finish before the native instance goes away. If the lock object itself has been
            // disposed, the method returns without tearing anything down.
            var rwLock = _renderLock;
            if (rwLock != null)
            {
                try
                {
                    rwLock.EnterWriteLock();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
            try
            {
                // Order under the lock: stop the simulation, unregister the interop resources,
                // destroy the instance, then zero the handle. A second Dispose finds the lock
                // already null and the handle zero, so it does nothing.
                StopSimulation();
                if (_handle != IntPtr.Zero)
                {
                    NativeMethods.UnregisterResourcesLBM(_handle);
                    NativeMethods.DestroyLBM(_handle);
                    _handle = IntPtr.Zero;
                }
            }
            finally
            {
                // IsWriteLockHeld refers to the current thread, so the lock is released only when
                // this call actually acquired it.
                if (rwLock != null && rwLock.IsWriteLockHeld)
                    rwLock.ExitWriteLock();
                // After this, GetCellFlags and VoxelizeMeshes throw ObjectDisposedException if
                // they get past their own handle checks, while the texture and trail methods skip
                // their work.
                _renderLock = null;
            }
        }

        /// <summary>
        /// Switches the comfort category export between the comfort classes and the NEN 8100
        /// safety classes.
        /// </summary>
        public void SetComfortSafetyMode(bool safety)
        {
            if (_handle == IntPtr.Zero) return;
            // The native setter takes an int flag, so the bool becomes 1 or 0.
            NativeMethods.SetComfortSafetyModeLBM(_handle, safety ? 1 : 0);
        }
    }
}
