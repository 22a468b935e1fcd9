using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Core;
using syrarix.Core.Geometry;
using syrarix.UI.Core;
using syrarix.Data;
using syrarix.Data.Interfaces;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoObject = Rhino.DocObjects.RhinoObject;
using RayHit = syrarix.Core.Geometry.RayHit;
using Mesh = Rhino.Geometry.Mesh;
using Color = System.Drawing.Color;

namespace syrarix
{
    internal partial class WindManager : AnalysisManager, IWindManager
    {
        internal string DescribeSimulationLifecycle()
        {
            var stop = GetSimulationStopDiagnostics();
            // Built with the invariant culture so the millisecond figures always use a dot as the
            // decimal separator, whatever the user's locale.
            return string.Create(CultureInfo.InvariantCulture,
                $"wind: activeModule={SyrarixData.GlobalSettings.ActiveTabName.Text}, armed={Toggle.Active}, microclimateArmed={MicroclimateToggle.Active}, " +
                $"feature={Feature.Active}, microclimateFeature={MicroclimateFeature.Active}, running={_isRunning}, " +
                $"uiRunning={IsSimulationRunning.Active}, solverPresent={_solver != null}, disposed={_isDisposed}, " +
                $"recordingMode={IsRecordingMode.Active}, lastStart={_lastStartOutcome}\n" +
                $"windDomain: {WindDiagnostics.FormatBoundingBox(SimulationDomain)}, registeredAnalysisMeshes={AnalysisMeshesIds.Count()}, " +
                $"availableAnalysisMeshes={AnalysisMeshesCache.Length}\n" +
                $"windStop: generation={stop.Generation}, inProgress={stop.InProgress}, stage={stop.Stage}, " +
                $"elapsedMs={stop.ElapsedMs:0.###}, stageElapsedMs={stop.StageElapsedMs:0.###}, " +
                $"pendingStart={stop.PendingStart}, error={stop.Error}\n" +
                $"windStopTimings: {string.Join("; ", stop.Timings)}");
        }

        /// <summary>
        /// Converts a Stopwatch tick span to milliseconds. A start of 0 means no timestamp was
        /// taken, so it yields 0 rather than a huge span. For example, with a Frequency of
        /// 10,000,000 ticks per second, a span of 25,000 ticks gives 2.5 ms.
        /// </summary>
        private static double ElapsedMilliseconds(long start, long end)
        {
            if (start == 0L)
                return 0.0;

            return (end - start) * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Returns true when the caller must not start now. A disposed manager also returns true,
        /// but it queues nothing.
        /// </summary>
        private bool DeferSimulationStartUntilStopped(bool recordingRequested)
        {
            lock (_simulationLifecycleLock)
            {
                if (_isDisposed)
                    return true;

                // With no stop in flight, any stale queued start is dropped and the caller may
                // start straight away.
                if (_stopInProgress == 0)
                {
                    _pendingSimulationStart = 0;
                    return false;
                }

                // The pending start is encoded as 2 for a recording start, 1 for a plain start and
                // 0 for none. CompleteQueuedSimulationStop decodes the same values.
                _pendingSimulationStart = recordingRequested ? 2 : 1;
            }

            RecordSimulationStartOutcome("waiting-for-stop");
            return true;
        }

        private void ClearPendingSimulationStart()
        {
            lock (_simulationLifecycleLock)
            {
                _pendingSimulationStart = 0;
            }
        }

        private bool TryBeginQueuedSimulationStop(out int generation)
        {
            lock (_simulationLifecycleLock)
            {
                // A new stop request always cancels a queued start, even when a stop is already
                // running and this call returns false.
                _pendingSimulationStart = 0;
                // When a stop is already in progress, the out value is the current generation
                // rather than a new one.
                generation = _stopGeneration;
                if (_stopInProgress != 0)
                    return false;

                _stopInProgress = 1;
                // RunContinuationsAsynchronously keeps awaiters from running inline inside
                // TrySetResult, which is called on the completing thread.
                _simulationStopCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Each stop gets a fresh generation, so a completion carrying an older number is
                // ignored.
                generation = ++_stopGeneration;
                // The stop start and the first stage start share one timestamp, so the first
                // stage's timing is measured from the stop start.
                _stopStartedTicks = _stopStageTicks = Stopwatch.GetTimestamp();
                _stopStage = "queued";
                _stopError = string.Empty;
                _stopTimings.Clear();
            }

            StutterTrace.Emit("wind.stop.stage", 0.0, "queued");
            return true;
        }

        private void RecordSimulationStopStage(string stage)
        {
            double elapsedMs;

            lock (_simulationLifecycleLock)
            {
                // Stage changes that arrive after the stop has completed are dropped, so the
                // timing list is not changed after completion.
                if (_stopInProgress == 0)
                    return;

                var now = Stopwatch.GetTimestamp();
                // Logs how long the stage that is ending took before switching to the new stage.
                _stopTimings.Add(FormattableString.Invariant($"{_stopStage}={ElapsedMilliseconds(_stopStageTicks, now):0.###}ms"));
                _stopStage = stage;
                _stopStageTicks = now;
                elapsedMs = ElapsedMilliseconds(_stopStartedTicks, now);
            }

            // The trace is emitted outside the lock, so tracing never runs while the lifecycle
            // lock is held.
            StutterTrace.Emit("wind.stop.stage", elapsedMs, stage);
        }

        private void RecordSimulationStartOutcome(string outcome)
        {
            _lastStartOutcome = outcome;
            StutterTrace.Emit("wind.start", 0.0, outcome);
        }

        private void CompleteQueuedSimulationStop(int generation, Exception? error)
        {
            int pendingStart;
            TaskCompletionSource<bool>? completion;

            lock (_simulationLifecycleLock)
            {
                // Ignores completions from a superseded generation, and duplicate completions once
                // _stopInProgress is already 0.
                if (generation != _stopGeneration || _stopInProgress == 0)
                    return;

                var now = Stopwatch.GetTimestamp();
                _stopTimings.Add(FormattableString.Invariant($"{_stopStage}={ElapsedMilliseconds(_stopStageTicks, now):0.###}ms"));
                _lastStopElapsedMs = ElapsedMilliseconds(_stopStartedTicks, now);
                _stopStage = error == null ? "completed" : "failed";
                _stopError = error?.Message ?? string.Empty;
                _stopInProgress = 0;
                // The queued start is read and cleared in the same critical section that ends the
                // stop, so a start is consumed only once.
                pendingStart = _pendingSimulationStart;
                _pendingSimulationStart = 0;
                completion = _simulationStopCompletion;
            }

            // The completion and the restart happen outside the lock. StartSimulation can re-enter
            // the lifecycle methods that take this lock.
            completion?.TrySetResult(error == null);
            StutterTrace.Emit("wind.stop.complete", _lastStopElapsedMs, _stopStage);

            if (error != null)
            {
                // A failed stop never triggers the queued start.
                RhinoApp.WriteLine("Wind Simulation Stop Error: " + error.Message);
                return;
            }

            // A restart needs either the wind pair or the microclimate pair to be both toggled and
            // enabled.
            var armed = (Toggle.Active && Feature.Active) || (MicroclimateToggle.Active && MicroclimateFeature.Active);
            if (_isDisposed || pendingStart == 0 || !armed)
                return;

            // The queued start is dropped if the recording mode changed while waiting, since it
            // would no longer match what was asked for.
            if (IsRecordingMode.Active != (pendingStart == 2))
                return;

            StartSimulation(pendingStart == 2);
        }

        internal static string FormatMaterialSurfaceTemperature(string? materialName, double surfaceTempC)
        {
            // A blank name falls back to "Default material". A preset display name replaces the
            // raw name when one is found. For example, 23.46 °C formats as "Default material: 23.5
            // °C".
            var display = string.IsNullOrWhiteSpace(materialName) ? "Default material" : materialName!;
            display = AssetPresetCache.FindMaterial(display)?.DisplayName ?? display;
            return $"{display}: {surfaceTempC:0.0} °C";
        }

        internal bool TryGetHoverSurfaceTemperature(
            Point3d worldPoint,
            uint hitEngineId,
            uint faceId,
            Vector3d pickDirection,
            out double surfaceTempC,
            out string? materialName)
        {
            surfaceTempC = 0.0;
            materialName = null;

            // Hits on analysis surfaces are excluded, so only context geometry reports a surface
            // temperature.
            if (IsAnalysisEngineId(hitEngineId) || !TryGetObjectId(hitEngineId, out var objectId))
                return false;

            if (!TryGetContextSurfaceTemperature(objectId, worldPoint, hitEngineId, faceId, pickDirection, out surfaceTempC))
                return false;

            materialName = GetAssignedMaterialName(objectId);
            return true;
        }

        internal bool TryGetContextSurfaceTemperature(
            Guid objectId,
            Point3d worldPoint,
            uint hitEngineId,
            uint faceId,
            Vector3d pickDirection,
            out double surfaceTempC)
        {
            surfaceTempC = 0.0;
            if (objectId == Guid.Empty || !worldPoint.IsValid)
                return false;

            var props = GetObjectProperties(objectId);
            if (props.IsTree)
                return false;

            // The material properties are clamped to [0, 1] before they enter the energy balance.
            var albedo = Math.Clamp(props.Albedo, 0.0, 1.0);
            var evaporativeFraction = Math.Clamp(props.EvaporativeFraction, 0.0, 1.0);
            var opacity = Math.Clamp(props.Opacity, 0.0, 1.0);

            // The sun vector is refreshed first because both the shadow trace and cosTheta below
            // read _currentSunVector.
            UpdateSunVector();
            var hasNormal = TryGetHitFaceNormal(objectId, faceId, pickDirection, out var normal);
            var sunlitFraction = EstimateSunlitFraction(worldPoint, hitEngineId, normal);
            EstimateProbeSurroundings(worldPoint, out var skyViewFactor, out var environmentRadiosity);

            double incidentShortwave;
            double sourceIrradiance;
            // With a face normal, the direct beam is weighted by the incidence angle and the sky
            // share depends on the face tilt. Without a normal, the horizontal-irradiance model is
            // used and the full sky view factor is used as the source term.
            if (hasNormal)
            {
                var rayDirection = new Vector3d(_currentSunVector.X, _currentSunVector.Y, _currentSunVector.Z);
                // Faces turned away from the sun get cosTheta 0, and so receive no direct beam.
                var cosTheta = rayDirection.Unitize() ? Math.Max(0.0, normal * rayDirection) : 0.0;
                var skyShare = Core.Weather.MeanRadiantTemperature.SkyShare(normal.Z);
                sourceIrradiance = skyShare * skyViewFactor;
                incidentShortwave = Core.Weather.MeanRadiantTemperature.SurfaceIrradiance(
                    UtciDNI.CurrentValue,
                    UtciDHI.CurrentValue,
                    sunlitFraction * cosTheta,
                    skyShare,
                    skyViewFactor,
                    environmentRadiosity);
            }
            else
            {
                sourceIrradiance = skyViewFactor;
                incidentShortwave = Core.Weather.MeanRadiantTemperature.IncidentShortwave(
                    GlobalHorizontalIrradiance,
                    UtciDHI.CurrentValue,
                    sunlitFraction);
            }

            surfaceTempC = Core.Weather.MeanRadiantTemperature.SurfaceTemperature(
                UtciAirTemp.CurrentValue,
                sourceIrradiance,
                incidentShortwave,
                albedo,
                evaporativeFraction,
                UtciRelativeHumidity.CurrentValue,
                opacity);
            // A NaN or infinite result reports failure, although the value is still written to the
            // out parameter.
            return double.IsFinite(surfaceTempC);
        }

        private static string? GetAssignedMaterialName(Guid objectId)
        {
            var obj = RhinoDoc.ActiveDoc?.Objects.FindId(objectId);
            if (obj == null)
                return null;

            var dict = obj.Attributes.UserDictionary;
            if (!dict.ContainsKey("SyrarixMaterial"))
                return null;

            var materialName = dict.GetString("SyrarixMaterial");
            // An empty or whitespace-only stored name is treated as no assignment.
            return string.IsNullOrWhiteSpace(materialName) ? null : materialName;
        }

        private double EstimateSunlitFraction(Point3d worldPoint, uint hitEngineId, Vector3d faceNormal)
        {
            // The sun at or below the horizon means full shadow.
            if (_currentSunVector.Z <= 0f)
                return 0.0;

            var sun = new Vector3d(_currentSunVector.X, _currentSunVector.Y, _currentSunVector.Z);
            if (!sun.Unitize())
                return 0.0;

            // A valid normal facing away from the sun, allowing a tolerance of 1e-6, is in shade
            // without tracing. An unset normal skips this test.
            if (faceNormal.IsValid && !faceNormal.IsTiny() && faceNormal * sun <= 0.000001)
                return 0.0;

            return TraceSunlitFraction(worldPoint, hitEngineId, faceNormal, sun);
        }

        private double TraceSunlitFraction(Point3d worldPoint, uint hitEngineId, Vector3d faceNormal, Vector3d sun)
        {
            // With no tracer available, or while an analysis is running, the point is assumed
            // fully sunlit.
            if (IsAnalysisRunning || OptixManager == null)
                return 1.0;

            try
            {
                var offsetOrigin = ToScenePoint(worldPoint);
                // The ray origin is lifted by 2 cm, expressed in model units, so the ray does not
                // hit its own surface. For example, in millimetres metersPerUnit is 0.001, so the
                // offset is 20 units.
                var offsetDistanceWorld = 0.02;
                var activeDoc = RhinoDoc.ActiveDoc;
                if (activeDoc is not null)
                {
                    var metersPerUnit = RhinoMath.MetersPerUnit(activeDoc.ModelUnitSystem);
                    if (metersPerUnit > 1.0e-12)
                        offsetDistanceWorld = 0.02 / metersPerUnit;
                }

                // The offset follows the face normal when there is one; otherwise it is taken
                // along the sun direction.
                if (faceNormal.IsValid && !faceNormal.IsTiny())
                    offsetOrigin += faceNormal * offsetDistanceWorld;
                else
                    offsetOrigin += sun * offsetDistanceWorld;

                var origin = new[] { (float)offsetOrigin.X, (float)offsetOrigin.Y, (float)offsetOrigin.Z };
                var rayDirection = new[] { (float)sun.X, (float)sun.Y, (float)sun.Z };
                var tNear = 0f;

                // Up to 16 hits are stepped through. Hits on the face's own mesh and on analysis
                // surfaces do not cast shade. Running out of steps counts as sunlit.
                for (var step = 0; step < 16; step++)
                {
                    RayHit hit = OptixManager.IntersectSingle(origin, rayDirection, tNear, float.PositiveInfinity);
                    if (!hit.hit)
                        return 1.0;

                    if (hit.meshId == hitEngineId || IsAnalysisEngineId(hit.meshId))
                    {
                        // Each step advances past the hit by at least a fixed step, or by a share
                        // of the hit distance, so the same hit is not found again.
                        tNear = hit.tfar + Math.Max(SurfaceSunOcclusionStep, hit.tfar * WindUvRasterHitMargin);
                        continue;
                    }

                    // The first hit on any other mesh blocks the sun completely, so the fraction
                    // is binary: 0 or 1.
                    return 0.0;
                }

                return 1.0;
            }
            catch
            {
                return 1.0;
            }
        }

        private bool IsAnalysisEngineId(uint engineId)
        {
            // A linear scan over the registered analysis surfaces.
            for (var i = 0; i < _analysisSurfaceStates.Count; i++)
            {
                if (_analysisSurfaceStates[i].EngineId == engineId)
                    return true;
            }

            return false;
        }

        private unsafe bool TryGetHitFaceNormal(Guid objectId, uint faceId, Vector3d pickDirection, out Vector3d normal)
        {
            normal = Vector3d.Unset;

            if (!TryGetMesh(objectId, out var cachedMesh) || cachedMesh?.CoreMesh == null)
                return false;

            var coreMesh = cachedMesh.CoreMesh;
            // Face and vertex indices are bounds-checked before the native buffers are read. The
            // layout is 3 uint indices per triangle and 3 floats per vertex.
            if (faceId >= (uint)coreMesh.TriangleCount)
                return false;

            var indexPointer = coreMesh.TriangleIndexPointer;
            var vertexPointer = coreMesh.VertexPointer;
            if (indexPointer == IntPtr.Zero || vertexPointer == IntPtr.Zero)
                return false;

            var indices = (uint*)indexPointer;
            var vertices = (float*)vertexPointer;
            var base3 = faceId * 3;
            var i0 = indices[base3];
            var i1 = indices[base3 + 1];
            var i2 = indices[base3 + 2];
            var vertexCount = coreMesh.VertexCount;
            if (i0 >= (uint)vertexCount || i1 >= (uint)vertexCount || i2 >= (uint)vertexCount)
                return false;

            var v0 = new Vector3d(vertices[i0 * 3], vertices[i0 * 3 + 1], vertices[i0 * 3 + 2]);
            var v1 = new Vector3d(vertices[i1 * 3], vertices[i1 * 3 + 1], vertices[i1 * 3 + 2]);
            var v2 = new Vector3d(vertices[i2 * 3], vertices[i2 * 3 + 1], vertices[i2 * 3 + 2]);

            normal = Vector3d.CrossProduct(v1 - v0, v2 - v0);
            // A degenerate triangle has no direction to unitize, so it fails here.
            if (!normal.Unitize())
                return false;

            // The normal is flipped to face against the pick ray, so it points toward the side the
            // viewer sees.
            if (pickDirection.IsValid && !pickDirection.IsTiny() && normal * pickDirection > 0.0)
                normal = -normal;

            return true;
        }

        private void EstimateProbeSurroundings(Point3d worldPoint, out double skyViewFactor, out double environmentRadiosity)
        {
            // The defaults are an open sky and no reflected light, and they are used whenever a
            // probe cannot be matched.
            skyViewFactor = 1.0;
            environmentRadiosity = 0.0;

            // TryEnter keeps the hover from blocking while the solver holds the lock. The defaults
            // apply in that case.
            if (!Monitor.TryEnter(_solverLock))
                return;

            try
            {
                var svf = GetCurrentSvf();
                if (svf is null || _probePositionsWorld is null)
                    return;

                if (!TryFindNearestProbeIndexLocked(worldPoint, out var bestIndex, out var bestDistanceSq))
                    return;

                // A probe counts only when it lies within the larger of the cell-based offset and
                // the document tolerance.
                var tolerance = Math.Max(
                    GetCurrentWindCellSizeUnits() * DomainAnalysisMeshOffsetMeters,
                    RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.0);
                if (bestDistanceSq > tolerance * tolerance)
                    return;

                if (bestIndex >= svf.Length)
                    return;

                skyViewFactor = Math.Clamp(svf[bestIndex], 0.0, 1.0);

                // The radiance lock is taken inside the solver lock. Any other code that takes
                // both should keep this order.
                lock (_radianceProbeLock)
                {
                    var dirAtPoint = _currentCombinedDirFactors;
                    var albedoArray = _currentCombinedAlbedos;
                    if (dirAtPoint == null || albedoArray == null || bestIndex >= albedoArray.Length)
                        return;

                    environmentRadiosity = Core.Weather.MeanRadiantTemperature.EnvironmentRadiosity(
                        dirAtPoint,
                        bestIndex,
                        UtciDNI.CurrentValue,
                        UtciDHI.CurrentValue,
                        GlobalHorizontalIrradiance,
                        skyViewFactor,
                        albedoArray[bestIndex]);
                }
            }
            finally
            {
                Monitor.Exit(_solverLock);
            }
        }

        /// <summary>
        /// Must be called with _solverLock held. It returns the closest unmasked probe by squared
        /// distance in scene coordinates.
        /// </summary>
        private bool TryFindNearestProbeIndexLocked(Point3d worldPoint, out int probeIndex, out double bestDistanceSq)
        {
            probeIndex = -1;
            bestDistanceSq = double.MaxValue;
            if (_probePositionsWorld == null || _gridWidth <= 0 || _gridHeight <= 0)
                return false;

            var scenePoint = ToScenePoint(worldPoint);
            // The count is capped by both the grid size and the stored positions, at 3 floats per
            // probe.
            var vertexCount = Math.Min(_gridWidth * _gridHeight, _probePositionsWorld.Length / 3);
            for (var i = 0; i < vertexCount; i++)
            {
                // When a mask exists, probes outside it, or beyond its length, are skipped.
                if (_surfaceRasterProbeMask != null && (i >= _surfaceRasterProbeMask.Length || !_surfaceRasterProbeMask[i]))
                    continue;

                var baseIdx = i * 3;
                var dx = _probePositionsWorld[baseIdx] - scenePoint.X;
                var dy = _probePositionsWorld[baseIdx + 1] - scenePoint.Y;
                var dz = _probePositionsWorld[baseIdx + 2] - scenePoint.Z;
                var distanceSq = dx * dx + dy * dy + dz * dz;
                // The comparison is strict, so on equal distances the lower index wins.
                if (distanceSq >= bestDistanceSq)
                    continue;

                probeIndex = i;
                bestDistanceSq = distanceSq;
            }

            return probeIndex >= 0;
        }

        private static readonly Color _excludedProbeColor = Color.Black;
        private static readonly float[] FALLBACK_UTCI_STATS_BREAKPOINTS = [-10, 0, 9, 26, 32, 38, 46];
        private static readonly Color _mutedColor = Color.FromArgb(60, 128, 128, 128);
        private static readonly object NativeGumballRefreshLock = new();
        private static readonly HashSet<Guid> PendingNativeGumballRefreshIds = new();
        /// <summary>
        /// Groups thousands with a space and shows no decimals. For example, 12345 formats as "12
        /// 345".
        /// </summary>
        private static readonly NumberFormatInfo DomainDimensionFormat = new()
        {
            NumberGroupSeparator = " ",
            NumberGroupSizes = [3],
            NumberDecimalDigits = 0,
        };

        private bool IsUsableAnalysisObject(RhinoObject obj) => obj != null && CanUseAsAnalysisMesh(obj);

        private static void CombineHash(object? value, ref ge accumulator)
        {
            // Multiply-by-31 accumulation. A null value contributes 0, so the order of values
            // affects the result.
            accumulator.hash = (accumulator.hash * 31) + (value?.GetHashCode() ?? 0);
        }

        private bool IsRuntimeEntryRegistered(RuntimeAnalysisObjectAddEntry entry) =>
            AnalysisMeshesContainsKey(entry.RuntimeId) || _runtimeAnalysisMeshes.ContainsKey(entry.RuntimeId);

        /// <summary>
        /// Values live either in memory or at a spill offset. Persisting releases the in-memory
        /// array.
        /// </summary>
        private sealed class WindFrameSnapshot
        {
            private float[]? _values;

            public required ulong Iteration { get; init; }
            public double CaptureTimeSeconds { get; init; }
            public long PlaybackFrameIndex { get; init; }
            public double PlaybackTimeSeconds { get; init; }
            public RecordedFieldKind Kind { get; init; }
            public int Width { get; init; }
            public int Height { get; init; }
            public int PersistedFrameIndex { get; init; } = -1;
            public long SpillOffsetBytes { get; private set; } = -1L;
            public bool HasValuesInMemory => _values != null;
            public bool HasSpilledValues => SpillOffsetBytes >= 0L;
            public bool HasPersistedRecordingValues => PersistedFrameIndex >= 0;
            public int ValueCount => Width * Height;
            /// <summary>
            /// Computed in long so that large frames do not overflow. For example, 1024 × 1024
            /// values take 4,194,304 bytes.
            /// </summary>
            public long ValueByteCount => ValueCount * (long)sizeof(float);

            public void SetValues(float[] values) => _values = values;

            public bool TryGetValues(out float[]? values)
            {
                values = _values;
                return values != null;
            }

            public void MarkPersisted(long spillOffsetBytes)
            {
                SpillOffsetBytes = spillOffsetBytes;
                _values = null;
            }

            public void ReleaseValues() => _values = null;
        }

        private sealed class WindAnalysisSurfaceState
        {
            public required Guid Id { get; init; }
            public required uint EngineId { get; init; }
            public required AnalysisMesh SourceMesh { get; init; }
            public int GridWidth { get; set; }
            public int GridHeight { get; set; }
            public int AtlasX { get; set; }
            public int AtlasY { get; set; }
            public float ProbeAreaSqM { get; set; }
            public float UStep { get; set; }
            public float VStep { get; set; }
            public float RasterUOffset { get; set; }
            public float RasterVOffset { get; set; }
            public double GridOffsetXUnits { get; set; }
            public double GridOffsetYUnits { get; set; }
            public double GridOffsetZUnits { get; set; }
            public bool UsesPreviewDisplayMesh { get; set; }
            public Mesh? DisplayMesh { get; set; }
            public int ValidCount { get; set; }
            public BoundingBox LocalUvBoundingBox { get; set; } = BoundingBox.Empty;
            public BoundingBox SourceUvBoundingBox { get; set; } = BoundingBox.Empty;
            public Transform AnalysisTransform { get; set; } = Transform.Identity;
            public Transform DisplayTransform { get; set; } = Transform.Identity;
            public BoundingBox BaseWorldBoundingBox { get; set; } = BoundingBox.Empty;
            public BoundingBox WorldBoundingBox { get; set; } = BoundingBox.Empty;
            public int[] ValidIndices { get; set; } = [];
            public float[] ValidPoints { get; set; } = [];
            public float[] ValidAreaSqM { get; set; } = [];
            public float[]? GridOffsetReferencePoints { get; set; }
            public int GridOffsetReferenceCount { get; set; }
            public int GridOffsetReferenceIndex { get; set; } = -1;
            public Transform GridOffsetReferenceSceneToWorld { get; set; } = Transform.Unset;
            public Transform GridOffsetReferenceSimulation { get; set; } = Transform.Unset;
            public Mesh? PickMesh { get; set; }
            public Mesh? PickMeshSource { get; set; }
            public Transform PickMeshTransform { get; set; } = Transform.Unset;
            public BoundingBox PickMeshBounds { get; set; } = BoundingBox.Empty;
        }

        private sealed class WindSolverBudget
        {
            public int Width { get; set; }
            public int Depth { get; set; }
            public int Height { get; set; }
            public long TotalCells { get; set; }
            public long MaxSafeCells { get; set; }
            public long GpuMaxCells { get; set; }
            public bool HasGpuMemoryInfo { get; set; }
            public int CudaDeviceIndex { get; set; } = -1;
            public string CudaDeviceName { get; set; } = string.Empty;
            public double SuggestedResolutionMeters { get; set; }
            public bool DenseCountValid { get; set; } = true;
            public bool IsAdaptive { get; set; }
            public int AmrLevelCount { get; set; }
            public long PeakBytes { get; set; }
            public long GpuBudgetBytes { get; set; }
        }

        private sealed class TerrainMeshCandidate
        {
            public required RhinoObject RhinoObject { get; init; }
            public required Mesh Mesh { get; init; }
            public required double Score { get; init; }
        }

        private sealed class RuntimeAnalysisMeshState
        {
            public required Guid Id { get; init; }
            public Guid SourceObjectId { get; set; }
            public string? Kind { get; set; }
            public Mesh? Mesh { get; set; }
            public double? OrientationDegrees { get; set; }
            public bool IsVisible { get; set; } = true;
            public bool DocumentBacked { get; set; }
            public double? GroundOffset { get; set; }
        }

        private sealed class RuntimeAnalysisMeshPersistedRecord
        {
            public Guid Id { get; set; }
            public Guid SourceObjectId { get; set; }
            public string? Kind { get; set; }
            public double? OrientationDegrees { get; set; }
            public string? MeshJson { get; set; }
            public bool IsVisible { get; set; } = true;
            public bool DocumentBacked { get; set; }
            public double? GroundOffset { get; set; }
        }

        private sealed class RuntimeAnalysisMeshUndoState
        {
            public required Guid Id { get; init; }
            public Guid SourceObjectId { get; init; }
            public string? Kind { get; init; }
            public Mesh? Mesh { get; init; }
            public double? OrientationDegrees { get; init; }
            public bool IsVisible { get; init; } = true;
            public bool DocumentBacked { get; init; }
            public double? GroundOffset { get; init; }
        }

        private sealed class RuntimeAnalysisObjectAddEntry
        {
            public required Guid RuntimeId { get; init; }
            public Guid SourceObjectId { get; init; }
            public string? Kind { get; init; }
            public Mesh? Mesh { get; init; }
            public double? OrientationDegrees { get; init; }
            public bool DocumentBacked { get; init; }
        }

        private sealed class RuntimeAnalysisObjectAddUndoState
        {
            public required List<RuntimeAnalysisObjectAddEntry> Entries { get; init; }
        }

        /// <summary>
        /// Collapses bursts of Schedule calls into one action, run on the UI thread once the delay
        /// passes after the last call.
        /// </summary>
        private sealed class UiDebouncer : IDisposable
        {
            private readonly int _delayMs;
            private readonly Action _action;
            private Timer? _timer;
            private bool _pending;
            private bool _disposed;
            private readonly object _gate = new();

            public UiDebouncer(int delayMs, Action action)
            {
                _delayMs = delayMs;
                _action = action;
            }

            public void Schedule()
            {
                lock (_gate)
                {
                    if (_disposed)
                        return;

                    _pending = true;
                    if (_timer == null)
                    {
                        _timer = new Timer(OnElapsed, null, _delayMs, Timeout.Infinite);
                        return;
                    }

                    // A repeat call restarts the delay rather than adding a second run.
                    _timer.Change(_delayMs, Timeout.Infinite);
                }
            }

            private void OnElapsed(object? state)
            {
                lock (_gate)
                {
                    if (!_pending || _disposed)
                        return;

                    _pending = false;
                }

                // The action runs outside _gate, so it may call Schedule again without
                // deadlocking.
                RhinoApp.InvokeOnUiThread(_action);
            }

            public void Dispose()
            {
                Timer? timer;
                lock (_gate)
                {
                    _disposed = true;
                    _pending = false;
                    timer = _timer;
                    _timer = null;
                }

                // The timer is disposed outside the lock. A callback already running then sees
                // _disposed set and does nothing.
                timer?.Dispose();
            }
        }

        internal sealed partial class EmitterGrid
        {
            public double Along;
            public double Lateral;
            public double Height;
        }
    }
}
