/*
 * Manages the daylight analysis state that is shared across threads. Display progress is published
 * as immutable snapshots, tagged with a generation, under a publication lock. Non-analysis context
 * meshes get simplified level-of-detail copies that are attached hidden and serve as their engine
 * geometry sources. The UI thread and a worker answer pointer hover queries through a handshake on
 * the hover lock. Spatial daylight autonomy runs can be paused, resumed or restarted by signalling
 * the monitor that the worker waits on.
 */
using Rhino.Geometry;
using syrarix.Utils;
using System;
using System.Linq;
using System.Collections.Generic;
using syrarix.Data;
using System.Diagnostics;
using System.Threading;
using syrarix.Data.Interfaces;
using syrarix.Data.Statistics;
using System.Runtime.InteropServices;
using System.Buffers;
using syrarix.Core.Geometry;
using Transform = Rhino.Geometry.Transform;
using Line = Rhino.Geometry.Line;

namespace syrarix
{
    internal partial class DaylightManager : AnalysisManager, IDaylightManager
    {
        private readonly DaylightConduit _conduit;
        private bool _updatingMetricGradient;
        private bool _updatingPassFailGradient;

        private int _activeAnalysisScope;
        private bool _switchingAnalysisScope;
        private SdaResultCache _sdaCache;
        /// <summary>
        /// Volatile because these flags are read by the worker and the UI without holding a lock.
        /// </summary>
        private volatile bool _displayPrewarmRequested;
        private bool _autonomyHoverRequested;
        private volatile bool _autonomyActive;
        private volatile bool _autonomyPauseRequested;
        private int _autonomyRunSerial;
        private volatile bool _isAutonomyPaused;
        private DaylightHoverQuery _hoverQuery;
        private DaylightHoverQuery _hoverReplyQuery;
        private RayHit _hoverHit;
        private long _hoverValuesVersion;
        private bool _hoverResultsReady;
        internal long LastAutonomyCancelTicks;
        internal long LastAutonomyStudyExitTicks;
        internal long LastAutonomyExitTicks;
        /// <summary>
        /// Records the weather and site inputs that produced _sdaWeatherSteps, so the two can be
        /// compared together.
        /// </summary>
        private (HourlyWeatherData[] data, long hash, double latitude, double longitude, int resolution, int startHour, int endHour, double projectNorth) _sdaWeatherKey;
        private SdaWeatherStep[] _sdaWeatherSteps;
        private DaylightPresentation _pendingPresentation;
        private bool _presentationQueued;
        private int? _shownProgressGeneration;
        private const int DefaultVscDirectionCount = 512;

        private const int ScopeFacade = 0;
        private const int ScopeInterior = 1;

        private const int MetricVerticalSkyComponent = 0;
        private const int MetricDaylightFactor = 1;

        private const int InteriorMetricDaylightFactor = 0;
        private const int InteriorMetricSpatialDaylightAutonomy = 1;
        /// <summary>
        /// A range of 100 to 1000 lux in 50 lux steps covers 19 target values.
        /// </summary>
        private const double SdaTargetLuxMin = 100d;
        private const double SdaTargetLuxMax = 1000d;
        private const double SdaTargetLuxIncrement = 50d;
        private const string VscVariantKey = "daylight:vsc";
        private const string DaylightFactorVariantKey = "daylight:df";
        private const string SpatialDaylightAutonomyVariantKey = "daylight:sda";
        private const byte ExcludedDisplayChannel = 1;
        private const byte ExcludedDisplayAlpha = 255;
        private const byte MutedDisplayChannel = 128;
        private const byte MutedDisplayAlpha = 255;
        private const byte PendingDisplayChannel = 190;
        /// <summary>
        /// Filter states are stored as floats, so they can travel in the same per-sensor float
        /// channel as the metric values.
        /// </summary>
        private const float VscFilterStateValid = 0f;
        private const float VscFilterStateAngleFiltered = 1f;
        private const float VscFilterStateReceiverExcluded = 2f;
        private const string VscAngleFilteredLabel = "Filtered by angle range";
        private const string VscReceiverExcludedLabel = "Excluded from analysis";

        private DaylightDisplaySnapshot _latestDaylightDisplay;
        /// <summary>
        /// Bumped on every snapshot publish, so readers can tell a new snapshot from one they have
        /// already shown.
        /// </summary>
        private long _daylightDisplaySequence;
        private long _displayedDaylightSequence;
        private long _lastDaylightDisplayTicks;
        private int _daylightAppearanceVersion;
        private volatile bool _daylightDisposed;
        private DaylightDisplayPacer _daylightDisplayTimer;
        private long _daylightDisplayPacerEpoch;
        private string _lastDaylightDisplayError;

        internal DaylightSpatialDisplayProgress LatestDaylightSpatialProgress {
            get {
                // Volatile.Read lets readers take the latest snapshot without locking; snapshots
                // are replaced whole and never mutated. Null is returned when nothing has been
                // published or the snapshot belongs to a run that is no longer current.
                DaylightDisplaySnapshot snapshot = Volatile.Read(ref _latestDaylightDisplay);
                return snapshot is null || !IsDaylightDisplayGenerationCurrent(snapshot.Generation)
                    ? null
                    : snapshot.SpatialProgress;
            }
        }

        /// <summary>
        /// Replaces the latest snapshot with one that carries new progress and the same frames.
        /// Under the lock, a stale generation is dropped. Frames are kept only if the current
        /// snapshot is from the same generation; otherwise an empty array is used, so frames from
        /// an older run are never paired with new progress.
        /// </summary>
        private void PublishSpatialDisplayProgress(
            DaylightSpatialDisplayProgress progress,
            int generation)
        {
            lock (_daylightDisplayPublicationLock) {
                if (!IsDaylightDisplayGenerationCurrent(generation)) {
                    return;
                }
                DaylightDisplaySnapshot current = Volatile.Read(
                    ref _latestDaylightDisplay);
                DaylightDisplayFrame[] frames =
                    current is not null
                    && current.Generation == generation
                        ? current.Frames
                        : Array.Empty<DaylightDisplayFrame>();
                var quality = new DaylightDisplayQuality(
                    progress.Samples,
                    progress.BounceCap,
                    progress.ComputedSensors,
                    progress.TotalSensors,
                    WholeYearPerResolvedSensor: true);
                // The write happens inside the lock, so two publishers cannot interleave their
                // reads of the current frames with their writes.
                Volatile.Write(
                    ref _latestDaylightDisplay,
                    new DaylightDisplaySnapshot(
                        generation,
                        Interlocked.Increment(ref _daylightDisplaySequence),
                        frames,
                        quality,
                        progress));
            }
        }

        /// <summary>
        /// Builds the status text for the sDA run, or just "sDA" when no current progress exists.
        /// For example, level 0 of 3, 64 samples, cap 2, weather 10/20 and 500/1000 sensors, with
        /// no interval, gives "sDA refinement 1/3, 64 paths, cap 2, weather 10/20, computed
        /// 500/1000". An interval start is appended after the cap as ", Mar 4 09:00".
        /// </summary>
        private string AnnualProgressLabel()
        {
            DaylightSpatialDisplayProgress progress = LatestDaylightSpatialProgress;
            if (progress is null) {
                return "sDA";
            }
            string interval = progress.LastWeatherIntervalStart is { } start
                ? $", {start:MMM d HH:mm}"
                : string.Empty;
            return "sDA refinement " +
                $"{progress.LevelIndex + 1}/{progress.TotalLevels}, " +
                $"{progress.Samples} paths, cap {progress.BounceCap}{interval}, " +
                $"weather {progress.CompletedWeather}/{progress.TotalWeather}, " +
                $"computed {progress.ComputedSensors}/{progress.TotalSensors}";
        }

        /// <summary>
        /// Lists only the entries whose LOD was actually attached; entries marked uint.MaxValue
        /// fell back to the source geometry. The list is copied under the lock, so callers get a
        /// stable array.
        /// </summary>
        internal (Guid Id, int Source, int Lod, double Ms)[] ContextLodStatistics {
            get {
                lock (_contextLodLock) {
                    return _contextLods
                        .Where(p => p.Value.LodEngineId != uint.MaxValue)
                        .Select(p => (p.Key, p.Value.SourceTriangles, p.Value.LodTriangles, p.Value.Milliseconds))
                        .ToArray();
                }
            }
        }

        internal double LastContextLodMilliseconds { get; private set; }
        /// <summary>
        /// Exposes the cached refine decision without its cache key.
        /// </summary>
        internal (bool Refined, long Triangles)? ContextRefineDecision =>
            _contextRefineDecision is var (_, refined, triangles) ? (refined, triangles) : null;
        private (long Key, bool Refined, long Triangles)? _contextRefineDecision;

        // The simplified context mesh backing one mesh, or null when the
        // source surface is in use.
        internal CoreMesh GetContextLodGeometry(Guid id)
        {
            lock (_contextLodLock) {
                return _contextLods.TryGetValue(id, out ContextLod entry) ? entry.LodGeometry : null;
            }
        }

        // Non-analysis meshes only.
        protected override void OnMeshAttached(BaseMesh mesh, uint engineId)
        {
            // Any entry left for this id is dropped without pointing the engine mesh back at
            // itself.
            if (mesh is not AnalysisMesh)
                ReleaseContextLod(mesh.Id, restoreSource: false);
        }

        protected override void OnMeshDetaching(BaseMesh mesh)
        {
            // On detach, the source mesh is pointed back at its own geometry before the LOD is
            // removed.
            if (mesh is not AnalysisMesh)
                ReleaseContextLod(mesh.Id, restoreSource: true);
        }

        /// <summary>
        /// The entry is removed under the lock, but the native calls run outside it. An entry with
        /// LodEngineId uint.MaxValue never attached anything, so there is nothing to undo. When
        /// restoring, the source is redirected to itself before the LOD is detached, so it never
        /// references a detached mesh.
        /// </summary>
        private void ReleaseContextLod(Guid id, bool restoreSource)
        {
            ContextLod entry;
            lock (_contextLodLock) {
                if (!_contextLods.Remove(id, out entry))
                    return;
            }
            if (entry.LodEngineId == uint.MaxValue)
                return;
            if (restoreSource)
                OptixManager.SetMeshGasSource(entry.EngineId, entry.EngineId);
            OptixManager.DetachMesh(entry.LodEngineId);
            entry.LodGeometry?.Dispose();
        }

        // The context LOD is derived from the live non-analysis meshes.
        private void RefreshContextLods(AnalysisMesh[] analysisMeshes, int sunHours)
        {
            // Timing is stored in the finally block, so early returns still update
            // LastContextLodMilliseconds.
            Stopwatch stopwatch = Stopwatch.StartNew();
            try {
                var settings = DaylightContextLodSettings.Resolve();
                var bases = BaseMeshesCache;
                var present = new HashSet<Guid>(bases.Select(m => m.Id));
                // Contexts toggled off or removed drop their simplified mesh
                // immediately, without waiting for the next region refresh.
                Guid[] goneIds;
                lock (_contextLodLock)
                    goneIds = _contextLods.Keys.Where(id => !present.Contains(id)).ToArray();
                foreach (Guid gone in goneIds)
                    ReleaseContextLod(gone, restoreSource: true);
                // Pruning runs before this check, so turning LOD settings off or clearing the
                // analysis meshes still releases stale entries.
                if (settings == null || analysisMeshes.Length == 0)
                    return;

                Point3d origin = SceneOriginWorld;
                // Converts world boxes into scene-local boxes relative to the current scene
                // origin.
                syrarix.Core.Geometry.BoundingBox Scene(BoundingBox box) => Local(box, origin);
                var union = BoundingBox.Empty;
                foreach (AnalysisMesh mesh in analysisMeshes)
                    union.Union(mesh.WorldBoundingBox);
                // An invalid union means none of the analysis meshes contributed a valid box.
                if (!union.IsValid)
                    return;
                var localUnion = Scene(union);
                float metersPerUnit = GetModelUnitsMultiplier();
                var region = settings.Region(localUnion, metersPerUnit);

                var coresAndXforms = new List<(float[] Vertices, uint[] Triangles)>();
                // A 17/31 rolling hash over mesh ids, taken in id order so array order does not
                // matter, and over every vertex's float bits, so any vertex move changes it.
                // Overflow wraps in C#'s default unchecked context.
                long key = 17;
                foreach (AnalysisMesh mesh in analysisMeshes.OrderBy(m => m.Id)) {
                    if (mesh.CoreMesh == null)
                        continue;
                    (float[] Vertices, uint[] Triangles) core = mesh.CoreMesh.CopyPackedGeometry();
                    coresAndXforms.Add(core);
                    key = key * 31 + mesh.Id.GetHashCode();
                    foreach (float coordinate in core.Vertices)
                        key = key * 31 + BitConverter.SingleToInt32Bits(coordinate);
                }
                // Reference points are gathered only when refinement has a positive minimum edge
                // length.
                float[] points = settings.RefineMinimumEdgeMeters > 0
                    ? settings.ReferencePoints(coresAndXforms, metersPerUnit)
                    : Array.Empty<float>();

                // Extends the surfaces key with sun hours and two region coordinates (Min.X and
                // Max.Y), so changes to either force a new refine decision.
                long regionKey = ((key * 31 + sunHours) * 31 + region.Min.X.GetHashCode()) * 31 + region.Max.Y.GetHashCode();
                bool refine = false;
                // At least one xyz triple is needed before an estimate is attempted.
                if (points.Length >= 3) {
                    if (_contextRefineDecision is var (cachedKey, cachedRefine, _) && cachedKey == regionKey) {
                        refine = cachedRefine;
                    } else {
                        // The decision changes the simplified geometry itself,
                        // so rebuilt LODs cannot carry over as-is.
                        Guid[] staleIds;
                        lock (_contextLodLock)
                            staleIds = _contextLods
                                .Where(p => p.Value.Refined).Select(p => p.Key).ToArray();
                        foreach (Guid stale in staleIds)
                            ReleaseContextLod(stale, restoreSource: true);
                        // Unrefined LODs are built first; refinement is then chosen only when the
                        // estimate reports that the atlas does not fit.
                        UpdateContextLods(bases, settings, region, localUnion, key, false, null, metersPerUnit, Scene);
                        var (triangles, fits) = EstimateAtlas(points, sunHours);
                        refine = !fits;
                        _contextRefineDecision = (regionKey, refine, triangles);
                    }
                }

                using NearPointSet refinement = refine ? new NearPointSet(points) : null;
                // When refine stays false right after the decision, the entries built above
                // already match, so nothing is rebuilt here.
                UpdateContextLods(bases, settings, region, localUnion, key, refine, refinement, metersPerUnit, Scene);
            } finally {
                LastContextLodMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
            }
        }

        /// <summary>
        /// Packs the flat xyz floats into vectors; a trailing partial triple is dropped by the
        /// integer division. The third argument is 1e-5 divided by meters per unit, clamped below
        /// at 1e-6. For example, 0.001 gives 0.01, and 0 gives 10. Cancellation still propagates.
        /// </summary>
        private (long Triangles, bool Fits) EstimateAtlas(float[] points, int sunHours)
        {
            try {
                var positions = new syrarix.Core.Geometry.Vector3f[points.Length / 3];
                for (int i = 0; i < positions.Length; i++)
                    positions[i] = new syrarix.Core.Geometry.Vector3f(points[i * 3], points[i * 3 + 1], points[i * 3 + 2]);
                return OptixManager.EstimateDaylightTexelFit(
                    positions,
                    0f,
                    1e-5f / Math.Max(GetModelUnitsMultiplier(), 1e-6f),
                    sunHours);
            } catch (Exception e) when (e is not OperationCanceledException) {
                // Never block the simulation behind a native failure.
                return (0, true);
            }
        }

        /// <summary>
        /// For each attached context mesh that has geometry and no managed geometry source, the LOD
        /// is rebuilt when any of these change: the engine id, the core mesh instance (compared by
        /// reference), the surfaces key, or the refine flag. It is also rebuilt when the stored
        /// region no longer contains the sensor box.
        /// </summary>
        private void UpdateContextLods(
            BaseMesh[] bases, DaylightContextLodSettings settings,
            syrarix.Core.Geometry.BoundingBox region, syrarix.Core.Geometry.BoundingBox sensors, long surfacesKey,
            bool refine, NearPointSet pointSet, float metersPerUnit,
            Func<BoundingBox, syrarix.Core.Geometry.BoundingBox> scene)
        {
            foreach (BaseMesh mesh in bases) {
                if (mesh.CoreMesh is not { } core || mesh.EngineId == uint.MaxValue)
                    continue;
                if (HasManagedGasSource(mesh))
                    continue;
                ContextLod entry;
                lock (_contextLodLock)
                    _contextLods.TryGetValue(mesh.Id, out entry);
                if (entry == null || entry.EngineId != mesh.EngineId || !ReferenceEquals(entry.Source, core)
                    || entry.SurfacesKey != surfacesKey || entry.Refined != refine
                    || !DaylightContextLodSettings.Contains(entry.Region, sensors)) {
                    if (entry != null)
                        ReleaseContextLod(mesh.Id, restoreSource: true);
                    entry = new ContextLod {
                        EngineId = mesh.EngineId,
                        Source = core,
                        Region = region,
                        SurfacesKey = surfacesKey,
                        Refined = refine,
                        SourceTriangles = core.TriangleCount
                    };
                    // LODs are built only for untransformed meshes. The entry is stored either
                    // way, so the mesh is not revisited until one of the conditions above changes.
                    if (mesh.AppliedLiveAnalysisXform == Transform.Unset || mesh.AppliedLiveAnalysisXform == Transform.Identity)
                        BuildContextLod(mesh, core, entry, settings, region, refine ? pointSet : null, metersPerUnit, scene);
                    lock (_contextLodLock)
                        _contextLods[mesh.Id] = entry;
                }
            }
        }

        /// <summary>
        /// Simplifies the mesh when it qualifies, then optionally refines near the points, starting
        /// from the simplified mesh or the source. The result is attached hidden and made the
        /// source mesh's geometry source.
        /// </summary>
        private void BuildContextLod(
            BaseMesh mesh, syrarix.Core.Geometry.CoreMesh core, ContextLod entry,
            DaylightContextLodSettings settings, syrarix.Core.Geometry.BoundingBox region, NearPointSet pointSet,
            float metersPerUnit, Func<BoundingBox, syrarix.Core.Geometry.BoundingBox> scene)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            syrarix.Core.Geometry.CoreMesh lod = null;
            uint lodId = uint.MaxValue;
            syrarix.Core.Geometry.NativeMethods.DistanceSimplifyStats stats = default;
            try {
                if (settings.Qualifies(core.TriangleCount, scene(mesh.WorldBoundingBox), region, metersPerUnit))
                    lod = settings.Simplify(core, region, metersPerUnit, ref stats);
                if (pointSet != null) {
                    var refined = settings.Refine(lod ?? core, pointSet, metersPerUnit, out int inserted);
                    // A refined mesh replaces the simplified one, which is disposed.
                    if (refined != null) {
                        lod?.Dispose();
                        lod = refined;
                    }
                }
                if (lod == null)
                    return;   // degenerate; context geometry stands
                lodId = OptixManager.AttachTriangleMesh(lod);
                // If the attach fails, the finally block disposes the unused LOD.
                if (lodId == uint.MaxValue)
                    return;
                // The LOD only feeds the sensor pass; hiding it keeps it out
                // of display and metric raycasts.
                OptixManager.SetMeshVisibilityMask(lodId, 0);
                // Redirects the source mesh's acceleration structure to the LOD.
                OptixManager.SetMeshGasSource(mesh.EngineId, lodId);
                entry.LodEngineId = lodId;
                entry.LodGeometry = lod;
                entry.LodTriangles = lod.TriangleCount;
                lod = null;   // ownership passed to the entry
            } catch (Exception) {
                // Simplification is advisory; the context surface stays.
                if (lodId != uint.MaxValue) {
                    OptixManager.SetMeshGasSource(mesh.EngineId, mesh.EngineId);
                    OptixManager.DetachMesh(lodId);
                }
                entry.LodEngineId = uint.MaxValue;
            } finally {
                lod?.Dispose();
                entry.Milliseconds = stopwatch.Elapsed.TotalMilliseconds;
            }
        }

        /// <summary>
        /// These are null until an sDA cache exists.
        /// </summary>
        internal AutonomyTiming LastAutonomyTiming { get; private set; }
        internal DaylightCountProvenance LastFrontAutonomyProvenance => _sdaCache?.FrontProvenance;
        internal DaylightCountProvenance LastBackAutonomyProvenance => _sdaCache?.BackProvenance;
        internal DaylightCountCompletionStatistics LastFrontAutonomyCompletionStatistics =>
            _sdaCache?.FrontCompletionStatistics;
        internal DaylightCountCompletionStatistics LastBackAutonomyCompletionStatistics =>
            _sdaCache?.BackCompletionStatistics;
        internal int AutonomyEnvironmentBatchSize { get; set; }

        /// <summary>
        /// Starts a new hover generation. The previous reply is cleared so a stale label is not
        /// shown, but the pending query is kept so the pointer is re-queried once results are
        /// ready.
        /// </summary>
        private void BeginHoverQueries(int generation)
        {
            lock (_hoverLock) {
                _hoverGeneration = generation;
                _hoverReplyQuery = null;
                _hoverResultsReady = false;
            }
            AnalysisViewportUpdateScheduler.RequestValueLabelRefresh();
        }

        private void ClearHoverQueries()
        {
            lock (_hoverLock) {
                _hoverQuery = _hoverReplyQuery = null;
                _hoverResultsReady = false;
            }
            AnalysisViewportUpdateScheduler.RequestValueLabelRefresh();
        }

        /// <summary>
        /// Incrementing the version makes ServiceHoverQuery recompute even for an unchanged query,
        /// because values behind it changed.
        /// </summary>
        private void PublishHoverResults(bool requestRefresh = true)
        {
            lock (_hoverLock) {
                _hoverValuesVersion++;
                _hoverResultsReady = true;
            }
            if (requestRefresh)
                AnalysisViewportUpdateScheduler.RequestValueLabelRefresh();
        }

        /// <summary>
        /// Bumps the version without marking results ready, then wakes the worker to re-answer the
        /// current query.
        /// </summary>
        private void RefreshHoverLabel()
        {
            lock (_hoverLock) {
                _hoverValuesVersion++;
            }
            WakeHoverWorker();
            AnalysisViewportUpdateScheduler.RequestValueLabelRefresh();
        }

        /// <summary>
        /// Returns false only when no analysis is running. Otherwise it returns true, even when no
        /// reply exists yet; in that case hit is an empty miss. A new query is recorded when the
        /// screen point or ray differs. A reply is returned only if results are ready and the
        /// generation is negative or still current.
        /// </summary>
        internal bool TryGetPublishedHover(
            Line line,
            Guid viewportId,
            System.Drawing.Point screenPoint,
            bool preferAnalysis,
            IReadOnlyList<DisplayClipPlaneEquation> clips,
            out RayHit hit,
            out string label,
            out DaylightHoverQuery replyQuery)
        {
            hit = new RayHit { hit = false, tfar = float.MaxValue };
            label = string.Empty;
            replyQuery = null;
            if (!IsAnalysisRunning)
                return false;
            bool wake = false;
            lock (_hoverLock) {
                if (_hoverQuery == null || _hoverQuery.ScreenPoint != screenPoint
                    || !_hoverQuery.Matches(line, viewportId, preferAnalysis, clips)) {
                    _hoverQuery = new DaylightHoverQuery(line, viewportId, screenPoint, preferAnalysis, clips);
                    wake = true;
                }
                if (_hoverResultsReady && _hoverReplyQuery != null
                    && (_hoverGeneration < 0 || IsAnalysisRunCurrent(_hoverGeneration))) {
                    hit = _hoverHit;
                    label = _hoverLabel;
                    replyQuery = _hoverReplyQuery;
                }
            }
            // The worker is woken outside _hoverLock, so this thread never holds both locks at
            // once.
            if (wake)
                WakeHoverWorker();
            return true;
        }

        /// <summary>
        /// Uses the same monitor that the paused autonomy worker waits on, so a paused run still
        /// wakes up to answer hover queries.
        /// </summary>
        private void WakeHoverWorker()
        {
            lock (_autonomyPauseLock) {
                _autonomyHoverRequested = true;
                Monitor.PulseAll(_autonomyPauseLock);
            }
        }

        /// <summary>
        /// Takes the query and version under the lock and skips work already answered for that
        /// pair. The raycast runs outside the lock. The generation is checked again before storing,
        /// because the run may have changed during the raycast. Any failure yields an empty hit and
        /// label.
        /// </summary>
        private void ServiceHoverQuery(int generation)
        {
            DaylightHoverQuery query;
            long version;
            RayHit bestHit;
            string label;
            lock (_hoverLock) {
                if (!_hoverResultsReady || _hoverGeneration != generation || _hoverQuery is null)
                    return;
                query = _hoverQuery;
                version = _hoverValuesVersion;
                if (ReferenceEquals(query, _hoverReplyQuery) && version == _hoverReplyVersion)
                    return;
            }
            try {
                bestHit = AnalysisViewportHitTester.IntersectVisibleHit(
                    this,
                    query.Line,
                    query.PreferAnalysis,
                    query.Clips,
                    true);
                label = ValueLabelMouseCallback.FormatDaylightHit(this, bestHit, -query.Line.Direction);
            } catch (Exception) {
                bestHit = new RayHit { hit = false, tfar = float.MaxValue };
                label = string.Empty;
            }
            lock (_hoverLock) {
                if (!_hoverResultsReady || _hoverGeneration != generation || (generation >= 0 && !IsAnalysisRunCurrent(generation)))
                    return;
                _hoverHit = bestHit;
                _hoverLabel = label;
                _hoverReplyQuery = query;
                _hoverReplyVersion = version;
            }
            AnalysisViewportUpdateScheduler.RequestValueLabelRefresh();
        }

        /// <summary>
        /// Has no effect unless a run is active; the flag is set under the lock that the worker
        /// waits on.
        /// </summary>
        public void PauseAutonomyAnalysis()
        {
            lock (_autonomyPauseLock) {
                if (!_autonomyActive)
                    return;
                _autonomyPauseRequested = true;
            }
            IsAutonomyPlaying.Active = false;
        }

        /// <summary>
        /// Clears the pause and wakes waiters. With no active run, it starts a new analysis only
        /// when the feature is enabled, the metric is sDA and nothing is already running. It always
        /// returns true.
        /// </summary>
        public bool ResumeAutonomyAnalysis()
        {
            lock (_autonomyPauseLock) {
                _autonomyPauseRequested = false;
                Monitor.PulseAll(_autonomyPauseLock);
            }
            if (_autonomyActive)
                IsAutonomyPlaying.Active = true;
            else if (Enabled && IsSpatialDaylightAutonomyMetric() && !IsAnalysisRunning)
                TriggerAnalysis(new ObjectManagementEventArgs());
            return true;
        }

        /// <summary>
        /// Progress is reset after triggering, so the bar starts from zero for the new run.
        /// </summary>
        public void RestartAutonomyAnalysis()
        {
            if (!Enabled || !IsSpatialDaylightAutonomyMetric())
                return;
            TriggerAnalysis(new ObjectManagementEventArgs());
            AutonomyProgress.CurrentValue = 0d;
            AnalysisViewportUpdateScheduler.RequestValueLabelRefresh();
        }

        public AnalysisStatisticsResult LatestStatistics { get; private set; }
        public event EventHandler<AnalysisStatisticsResult> StatisticsUpdated;
        public HashSet<Guid> StatisticsSelection { get; private set; }

        public override FeatureName FeatureName => FeatureName.Daylight;

        public override bool Enabled => Toggle.Active;

        internal override bool UsesAnalysisMeshDisplayOverride => false;
        internal string LastDaylightError { get; private set; }
        internal DaylightProgressiveResult LastDaylightProgressive {
            get; private set;
        }
        internal bool IsAutonomyPaused => _isAutonomyPaused;
        protected override bool SuppressSupersededCompletion => true;

    }
}
