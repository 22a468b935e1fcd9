/*
 * Computes a spatial daylight autonomy score for each sensor: the percentage of weather-timeline
 * minutes in which that sensor meets a target illuminance. The core method builds the weather
 * timeline and sensor inputs, then prepares front sensors and, when two-sided analysis is active,
 * back sensors. It then fills per-target pass counters in one of two ways: a direct batched count
 * per side, or a tiled study that solves one stride level at a time while publishing partial
 * displays. Each stage checks the analysis generation. Timing marks go to the LastAutonomy*
 * members. Finished scores are stored in _sdaCache, so a later target change can reapply them
 * without another run. A separate progressive batch solver drives the device environment
 * computation, with an optional irradiance atlas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using Rhino;
using Rhino.Geometry;
using syrarix.Core.Geometry;
using syrarix.Data.Interfaces;
using syrarix.Utils;

namespace syrarix
{
    internal partial class DaylightManager : AnalysisManager, IDaylightManager
    {
        /// <summary>
        /// Every exit path leaves _sdaCache null except a finished run whose generation is still
        /// current. The return inside the try still runs the finally, so timing is recorded and
        /// progress hidden even when sensors are empty or the run is cancelled.
        /// </summary>
        private void PerformSpatialDaylightAutonomyAnalysisCore(AnalysisMesh[] analysisMeshes, int generation)
        {
            // These are reset first so a cancelled or failing run never leaves the timing or cache
            // of a previous run behind.
            LastAutonomyTiming = null;
            _sdaCache = null;
            LastAutonomyCoreTicks = Stopwatch.GetTimestamp();
            var startup = Stopwatch.StartNew();
            var startupMarks = new List<(string, double)>();
            LastAutonomyStartup = Array.Empty<(string, double)>();
            // Each mark stores the cumulative milliseconds since startup and republishes a fresh
            // array copy, so readers of LastAutonomyStartup never see the list while it is being
            // appended.
            void Mark(string name)
            {
                startupMarks.Add((name, startup.Elapsed.TotalMilliseconds));
                LastAutonomyStartup = startupMarks.ToArray();
            }
            var timeSteps = BuildSdaWeatherTimeline();
            Mark("weather");
            // With no weather steps there is nothing to count, so results are cleared and the
            // display conduit is switched off on the UI thread.
            if (timeSteps.Length == 0)
            {
                ClearDaylightResults(analysisMeshes);
                RhinoApp.InvokeOnUiThread(() => _conduit.Enabled = false);
                return;
            }

            var totalSamples = ApplySampleFiltersAndUpdateBuffers(analysisMeshes, false);
            Mark("filters");
            // A superseded generation returns without clearing, leaving the newer run to own the
            // meshes.
            if (!ShouldContinueAnalysis(generation)) return;
            if (totalSamples == 0)
            {
                ClearDaylightResults(analysisMeshes);
                return;
            }
            BuildSkyComponentInputs(analysisMeshes, out var coreMeshes, out var validPoints, out var validIndicesFixedBuffer, out var uniqueIds, out var sampleTransforms);
            var unitsMultiplier = GetModelUnitsMultiplier();
            var albedo = ResolveBounceReflectivity();
            var targetLuxValues = BuildSdaTargetLuxValues();
            // Back-side meshes are used only when two-sided analysis is active and the mesh
            // supports it; otherwise any earlier back results are cleared below.
            var backAnalysisMeshes = DoubleSidedAnalysis.Active
                ? analysisMeshes.Where(m => m.SupportsTwoSidedResults).ToArray()
                : Array.Empty<AnalysisMesh>();
            if (!DoubleSidedAnalysis.Active)
                foreach (var mesh in analysisMeshes) mesh.ClearBackResults();
            // These defaults are empty rather than null so the cache built after the try can read
            // them whether or not a back side or sensors exist.
            var meshValidCounts = Array.Empty<uint>();
            var validIndices = Array.Empty<uint>();
            var backCoreMeshes = Array.Empty<CoreMesh>();
            var backValidPoints = Array.Empty<nint>();
            var backValidIndicesFixedBuffer = Array.Empty<nint>();
            var backUniqueIds = Array.Empty<uint>();
            float[] backSampleTransforms = null;
            var backMeshValidCounts = Array.Empty<uint>();
            var backValidIndices = Array.Empty<uint>();
            if (backAnalysisMeshes.Length != 0)
                BuildSkyComponentInputs(backAnalysisMeshes, out backCoreMeshes, out backValidPoints, out backValidIndicesFixedBuffer, out backUniqueIds, out backSampleTransforms);

            // These accumulate raw Stopwatch ticks and are converted to seconds in the finally by
            // dividing by Stopwatch.Frequency.
            double skyTicks = 0, countTicks = 0, publicationTicks = 0;
            int environmentBatchSize = Math.Clamp(AutonomyEnvironmentBatchSize, 0, 8760);
            var frontCountsByTarget = Array.Empty<int[]>();
            var backCountsByTarget = Array.Empty<int[]>();
            // The summed minutes are the denominator of every score. With 2190 total minutes, a
            // sensor with 1314 passing minutes scores 60.
            int totalMinutes = timeSteps.Sum(step => step.DurationMinutes);
            DaylightCountProvenance frontProvenance = null;
            DaylightCountProvenance backProvenance = null;
            DaylightCountCompletionStatistics frontCompletionStatistics = null;
            DaylightCountCompletionStatistics backCompletionStatistics = null;
            long lastPublishTicks = 0;

            // BuildSdaTargetLuxValues returns a single value, so this resolves to index 0.
            var targetIndex = GetSdaTargetIndex(targetLuxValues);
            // Samples are clamped to 256 through 1,048,576 and bounces are rounded and floored at
            // zero, so 3.6 becomes 4 and -2 becomes 0.
            var settings = new DaylightRunSettings(
                (int)Math.Clamp(InteriorSamples.CurrentValue, 256, 1_048_576),
                Math.Max(0, (int)Math.Round(Bounces.CurrentValue)));
            var environments = timeSteps.Select(s => s.Environment).ToArray();
            var durations = timeSteps.Select(s => (double)s.DurationMinutes).ToArray();
            var thresholds = targetLuxValues.Select(v => (float)v).ToArray();
            ShowDaylightProgress("sDA", generation);
            try
            {
                var frontSensors = OptixManager.PrepareDaylightSensors(coreMeshes, validPoints, validIndicesFixedBuffer, uniqueIds, sampleTransforms);
                var backSensors = backAnalysisMeshes.Length == 0
                    ? null
                    : OptixManager.PrepareDaylightSensors(backCoreMeshes, backValidPoints, backValidIndicesFixedBuffer, backUniqueIds, backSampleTransforms, true);
                // A back sensor set with no points is treated as absent, so every later back
                // branch keyed on null skips it.
                if (backSensors?.Points.Length == 0) backSensors = null;
                Mark("sensors");

                // Valid counts and indices are captured before the empty check so the cache
                // describes the sensor order the counters use.
                meshValidCounts = frontSensors.MeshCounts;
                validIndices = frontSensors.ValidIndices;
                if (backSensors != null)
                {
                    backMeshValidCounts = backSensors.MeshCounts;
                    backValidIndices = backSensors.ValidIndices;
                }
                if (frontSensors.Points.Length == 0)
                {
                    ClearDaylightResults(analysisMeshes);
                    return;
                }

                // Settings the retained annual transport cannot handle fall back to a direct
                // batched count per side. Otherwise the tiled spatial study runs level by level.
                if (!DaylightAnnualTransport.SupportsRetained(settings))
                {
                    // The counters are indexed [target][sensor] and start at zero.
                    frontCountsByTarget = CreateSdaPassCounters(thresholds.Length, frontSensors.Points.Length);
                    backCountsByTarget = CreateSdaPassCounters(thresholds.Length, backSensors?.Points.Length ?? 0);
                    InitializeSpatialExactLatents(analysisMeshes, false, generation);
                    InitializeSpatialExactLatents(backAnalysisMeshes, true, generation);
                    int done = 0, total = frontSensors.Points.Length + (backSensors?.Points.Length ?? 0);
                    // Runs one side to completion, filling that side's counters in place. A null
                    // side returns at once, which is how the back call is skipped.
                    void DirectProgress(OptixManager.DaylightSensors sensors, AnalysisMesh[] meshes, int[][] counts, bool back)
                    {
                        if (sensors == null) return;
                        // The completed count of the earlier side is snapshotted so this side's
                        // progress adds to it rather than restarting at zero.
                        int sideComplete = done;
                        float[][] partialScores = BuildSdaScoreCache(counts, timeSteps.Length);
                        var previewTargetIndex = GetSdaTargetIndex(targetLuxValues);
                        using var runCancellation = new CancellationTokenSource();
                        var progress = new Progress<DaylightProgress>(value =>
                        {
                            // Progress from a superseded generation is dropped.
                            if (!ShouldContinueAnalysis(generation)) return;
                            // With 1000 front and 500 back sensors, 400 completed rays on the
                            // front side gives done 400 and a label of round(100·400/1500) = 27.
                            // Math.Max keeps the division defined when total is zero.
                            done = sideComplete + value.CompletedRaysPerTarget;
                            PublishSpatialDisplayProgress(new SpatialDisplayState(
                                thresholds.Length, frontSensors.Points.Length, backSensors?.Points.Length ?? 0,
                                settings.Samples, settings.MaxBounces, timeSteps.Length, totalMinutes)
                                .Describe(new DaylightCountProgress(value.CompletedRaysPerTarget, value.TotalRaysPerTarget,
                                    value.CompletedStrides, value.TotalStrides, (uint)value.CurrentFrontierStride,
                                    value.ActiveTilesByWeather), back), generation);
                            QueueDaylightPresentation(generation, "sDA",
                                (int)Math.Round(100d * done / Math.Max(total, 1)), hasPreview: true);
                        });
                        ComputeDaylightCountsBatched(meshes, sensors.Points, sensors.Directions, sensors.Normals,
                            sensors.ValidIndices, sensors.Provenance, environments, durations, unitsMultiplier,
                            thresholds, albedo, DoubleSidedAnalysis.Active, counts, -1, settings,
                            out _, out _, out _, out _, out _, previewTargetIndex, partialScores, false,
                            out _, out _, generation, null, out _, out _, out _, environmentBatchSize, progress, runCancellation.Token);
                        done = sideComplete + frontSensors.Points.Length;
                    }
                    DirectProgress(frontSensors, analysisMeshes, frontCountsByTarget, false);
                    DirectProgress(backSensors, backAnalysisMeshes, backCountsByTarget, true);
                }
                else
                {
                    // Each plan supplies the strides that drive the level loop and the sensors
                    // solved at each stride.
                    var frontPlan = CreateSpatialDisplayPlan(analysisMeshes, frontSensors);
                    var backPlan = backSensors == null ? null : CreateSpatialDisplayPlan(backAnalysisMeshes, backSensors);
                    Mark("plans");
                    CheckDaylightCancellation();
                    var display = new SpatialDisplayState(thresholds.Length,
                        frontSensors.Points.Length, backSensors?.Points.Length ?? 0, settings.Samples,
                        settings.MaxBounces, timeSteps.Length, totalMinutes);
                    // These alias the display state's own counters, so the cache built after the
                    // try reads exactly what the studies filled.
                    frontCountsByTarget = display.FrontCounts;
                    backCountsByTarget = display.BackCounts;
                    var allSensors = display.FrontSolved.Length + display.BackSolved.Length;
                    DaylightAnnualSpatialProgress lastProgress = null;
                    bool lastBackSide = false;
                    using var runCancellation = new CancellationTokenSource();
                    // Fires every 10 ms from the first tick. The using disposes it when this
                    // branch ends, stopping republishing before the cache is built.
                    using var publishTimer = new Timer(_ => RepublishCurrentSpatialProgressIfIdle(), null, 10, 10);

                    var frontTiles = new List<DaylightCountTileSchedule>();
                    var backTiles = new List<DaylightCountTileSchedule>();
                    // A side without sensors yields a null study, which is why both studies are
                    // advanced with the null-conditional operator.
                    using var frontStudy = CreateTileAdmittedSpatialStudy(frontSensors, analysisMeshes,
                        frontPlan, false);
                    using var backStudy = CreateTileAdmittedSpatialStudy(backSensors, backAnalysisMeshes,
                        backPlan, true);
                    Mark("studies");
                    InitializeSpatialExactLatents(analysisMeshes, false, generation);
                    InitializeSpatialExactLatents(backAnalysisMeshes, true, generation);
                    // Levels follow the front plan's strides. The back plan is queried for the
                    // same stride and contributes zero sensors when absent.
                    foreach (var stride in frontPlan.Strides)
                    {
                        CheckDaylightCancellation();
                        display.BeginLevel(stride, frontPlan.GetLevelSensorIndices(stride).Count,
                            backPlan?.GetLevelSensorIndices(stride).Count ?? 0);
                        // The label is published before the level's work so the new stride shows
                        // while it runs.
                        PublishSpatialDisplayProgress(display.Describe(null, false), generation);
                        QueueDaylightPresentation(generation, "sDA",
                            (int)Math.Round(100d * (display.FrontCompletedSensors + display.BackCompletedSensors) / allSensors));
                        // skyTicks spans the whole block, including the drains whose time is also
                        // counted separately in publicationTicks.
                        var skyStart = Stopwatch.GetTimestamp();
                        try
                        {
                            // AdvanceLevel reports through HandleProgress. A cancellation thrown
                            // there or between steps unwinds the loop, and the finally below still
                            // records the sky time.
                            frontStudy?.AdvanceLevel(stride);
                            CheckDaylightCancellation();
                            DrainSpatialContinuations(frontSensors, analysisMeshes, frontPlan, false);
                            backStudy?.AdvanceLevel(stride);
                            CheckDaylightCancellation();
                            if (backSensors != null)
                                DrainSpatialContinuations(backSensors, backAnalysisMeshes, backPlan, true);
                        }
                        finally { skyTicks += Stopwatch.GetTimestamp() - skyStart; }
                        display.CompleteLevel();
                        // The study record is replaced after every level and skips null studies,
                        // so it reflects all tiles submitted so far even if a later level is
                        // cancelled.
                        LastAutonomyStudies = new[] { (false, frontStudy, frontTiles), (true, backStudy, backTiles) }
                            .Where(r => r.Item2 != null).Select(r => (r.Item1, r.Item2.TexelStatistics, r.Item2.Diagnostics, r.Item2.Startup, r.Item3.ToArray())).ToArray();
                        // CompletedWeather counts finished time steps, so a value of 3 names
                        // timeSteps[2]. Zero or no progress gives null and a duration of 0.
                        var currentState = lastProgress?.CompletedWeather > 0 ? timeSteps[lastProgress.CompletedWeather - 1] : null;
                        PublishSpatialDisplayProgress(display.Describe(lastProgress, lastBackSide) with
                        {
                            LastWeatherIntervalStart = currentState?.IntervalStart,
                            LastWeatherDurationMinutes = currentState?.DurationMinutes ?? 0
                        }, generation);
                        QueueDaylightPresentation(generation, "sDA",
                            (int)Math.Round(100d * (display.FrontCompletedSensors + display.BackCompletedSensors) / allSensors),
                            hasPreview: true);
                    }
                    Mark("levels");

                    // A stale generation throws OperationCanceledException. This unwinds the
                    // study, the level loop and the outer try, so no cache is written.
                    void CheckDaylightCancellation()
                    {
                        if (!ShouldContinueAnalysis(generation))
                            throw new OperationCanceledException();
                    }

                    // The timer keeps the progress label current while a level runs and the UI
                    // has time to spare.
                    void RepublishCurrentSpatialProgressIfIdle()
                    {
                        // The timer yields while the viewport scheduler holds UI priority and
                        // stops presenting once the generation is no longer current.
                        if (!AnalysisViewportUpdateScheduler.IsUiPriorityActive && IsDaylightDisplayGenerationCurrent(generation))
                            QueueDaylightPresentation(generation, "sDA");
                    }

                    // One side's study, null without sensors. Each finished tile fills that side's
                    // counters and progress; every submitted tile is kept for the study record.
                    DaylightAnnualSpatialStudy CreateTileAdmittedSpatialStudy(OptixManager.DaylightSensors sensors,
                        AnalysisMesh[] meshes, DaylightSpatialSamplePlan plan, bool backSide)
                    {
                        if (sensors == null || sensors.Points.Length == 0)
                            return null;
                        // The side's tile list is captured here so the submittedTile callback
                        // appends to the right side.
                        var tiles = backSide ? backTiles : frontTiles;
                        void HandleProgress(DaylightAnnualSpatialProgress progress)
                        {
                            // The check runs first, so a stale generation aborts the study from
                            // inside its own callback.
                            CheckDaylightCancellation();
                            // Level-complete reports are not fed to the display; the level loop
                            // closes each level with CompleteLevel instead.
                            if (progress.IsLevelComplete) return;
                            var tick = Stopwatch.GetTimestamp();
                            display.Accept(progress, backSide);
                            // countTicks measures only the time spent merging progress into the
                            // counters.
                            countTicks += Stopwatch.GetTimestamp() - tick;
                            // Kept for the label published after the level ends, which needs the
                            // last weather step reached and which side reported it.
                            lastProgress = progress;
                            lastBackSide = backSide;
                            PublishSpatialDisplayProgress(display.Describe(progress, backSide), generation);
                        }
                        // The threshold scales inversely with the units multiplier: 1e-5 / 0.001
                        // gives 0.01. The 1e-6 floor keeps a zero or negative multiplier from
                        // dividing by zero. The provenance and completion callbacks store per-side
                        // values for the cache.
                        return new DaylightAnnualSpatialStudy(OptixManager, sensors.Points, sensors.Normals, environments,
                            durations, thresholds, settings, plan, HandleProgress, runCancellation.Token,
                            lightTransmittance: albedo,
                            transmittanceThreshold: 1e-5f / Math.Max(unitsMultiplier, 1e-6f),
                            selfIds: sensors.SelfIds, faceIds: sensors.FaceIds,
                            checkCancellation: CheckDaylightCancellation,
                            maximumEnvironments: environmentBatchSize,
                            provenance: value => { if (backSide) backProvenance = value; else frontProvenance = value; },
                            completionStatistics: value => { if (backSide) backCompletionStatistics = value; else frontCompletionStatistics = value; },
                            submittedTile: (_, tile) => tiles.Add(tile));
                    }

                    // Shows the counts of the sensors this side has solved so far; the others
                    // borrow their nearest solved neighbour.
                    void DrainSpatialContinuations(OptixManager.DaylightSensors sensors, AnalysisMesh[] meshes,
                        DaylightSpatialSamplePlan plan, bool backSide)
                    {
                        // The elapsed time is added to publicationTicks even when applying results
                        // throws.
                        var start = Stopwatch.GetTimestamp();
                        try
                        {
                            // Only the counters of the resolved target index are shown, paired
                            // with that side's solved flags and the current stride.
                            ApplySpatialSdaResults(meshes, (backSide ? display.BackCounts : display.FrontCounts)[targetIndex],
                                backSide ? display.BackSolved : display.FrontSolved, totalMinutes, sensors, plan,
                                display.Stride, backSide, generation);
                            PublishHoverResults(false);
                        }
                        finally { publicationTicks += Stopwatch.GetTimestamp() - start; }
                    }
                }
                Mark("released");
                // Reached only when neither branch threw or returned early. It reports the front
                // side's scores for the current target.
                LastDaylightProgressive = new DaylightProgressiveResult(BuildSdaScores(frontCountsByTarget[targetIndex], totalMinutes), settings.Samples, settings);
            }
            finally
            {
                // Timing is recorded on every exit, including cancellation and the empty-sensor
                // return. Seconds are the ticks divided by Stopwatch.Frequency.
                LastAutonomyStudyExitTicks = Stopwatch.GetTimestamp();
                LastAutonomyTiming = new AutonomyTiming(0, skyTicks / Stopwatch.Frequency, countTicks / Stopwatch.Frequency, timeSteps.Length, publicationTicks / Stopwatch.Frequency);
                HideDaylightProgress(generation);
            }
            // A run superseded during the final steps still publishes no cache.
            if (!ShouldContinueAnalysis(generation)) return;

            // Scores are kept for every target and both sides, together with the sensor ordering
            // they index, so TryApplyCachedSdaResultsForCurrentTarget can redisplay them. The back
            // entry is empty when no mesh had a back side.
            _sdaCache = new SdaResultCache
            {
                TargetLuxValues = targetLuxValues,
                FrontScoresByTarget = BuildSdaScoreCache(frontCountsByTarget, totalMinutes),
                FrontMeshValidCounts = meshValidCounts,
                FrontValidIndices = validIndices,
                BackScoresByTarget = backAnalysisMeshes.Length != 0
                    ? BuildSdaScoreCache(backCountsByTarget, totalMinutes)
                    : Array.Empty<float[]>(),
                BackMeshValidCounts = backMeshValidCounts,
                BackValidIndices = backValidIndices,
                FrontProvenance = frontProvenance,
                BackProvenance = backProvenance,
                FrontCompletionStatistics = frontCompletionStatistics,
                BackCompletionStatistics = backCompletionStatistics
            };
            Mark("cached");
        }

        /// <summary>
        /// Each DaylightProgressive.Solve request becomes one device batch over the given
        /// environments. The result, the progress snapshots and the out arrays come from the latest
        /// batch, and LastDaylightProgressive tracks both progress and the final result.
        /// </summary>
        private DaylightProgressiveResult ComputeProgressiveDaylightBatch(
            CoreMesh[] coreMeshes, nint[] deviceValidPoints, nint[] deviceValidIndices, uint[] instanceIds,
            float[] sampleTransforms, float unitsMultiplier, DaylightEnvironment[] environments,
            float albedo, bool invertNormals, int generation, bool factor,
            out uint[] meshValidCounts, out uint[] validIndices,
            Action<float[], uint[], uint[]> preview = null)
        {
            // Both arrays stay empty until the first batch; the lambda reassigns them after each
            // request.
            uint[] counts = Array.Empty<uint>(), indices = Array.Empty<uint>();
            // At least one point is assumed, so meshes with no valid points still produce a batch
            // size.
            int batchSize = DaylightProgressive.DirectionBatchSize(
                Math.Max(1, coreMeshes.Sum(m => m.ValidPointCount)), environments.Length);
            var settings = new DaylightRunSettings(
                (int)Math.Clamp(InteriorSamples.CurrentValue, 256, 1_048_576),
                Math.Max(0, (int)Math.Round(Bounces.CurrentValue)));
            // The atlas may be null, in which case the batches run without it. The using disposes
            // it after Solve returns.
            using var atlas = CreateIrradianceAtlas(coreMeshes, sampleTransforms, environments, settings,
                unitsMultiplier);
            var result = DaylightProgressive.Solve(request =>
            {
                if (!ShouldContinueAnalysis(generation)) throw new OperationCanceledException();
                // Without the factor option each direction is weighted by π over the request's
                // direction count, so 256 directions give about 0.01227 each.
                var skyScale = factor
                    ? ComputeDaylightFactorSkyScale(request.Count)
                    : (float)Math.PI / request.Count;
                OptixManager.ComputeDaylightEnvironmentsBatched(coreMeshes, request.Directions(), deviceValidPoints,
                    deviceValidIndices, instanceIds, unitsMultiplier, skyScale, request.MaxBounces, albedo,
                    invertNormals, out var batch, out var c, out var i, sampleTransforms, environments,
                    request.Seed, (uint)request.Start, atlas);
                // The first batch fixes the sensor ordering. Any later batch with different counts
                // or indices throws, since values accumulated by position would otherwise mix
                // sensors.
                if (counts.Length != 0 && (!counts.SequenceEqual(c) || !indices.SequenceEqual(i)))
                    throw new InvalidOperationException("Daylight sensor ordering changed during the study.");
                counts = c; indices = i;
                // Checked again after the device call so a batch finishing after supersession is
                // not handed to the solver.
                if (!ShouldContinueAnalysis(generation)) throw new OperationCanceledException();
                return batch;
            }, settings, batchSize, progress =>
            {
                LastDaylightProgressive = progress;
                // The preview receives the latest ordering alongside the values so callers can map
                // values to sensors.
                preview?.Invoke(progress.Values, counts, indices);
            });
            LastDaylightProgressive = result;
            meshValidCounts = counts; validIndices = indices;
            return result;
        }

        private OptixManager.DaylightIrradianceAtlas CreateIrradianceAtlas(CoreMesh[] coreMeshes,
            float[] sampleTransforms, DaylightEnvironment[] environments, DaylightRunSettings settings,
            float unitsMultiplier)
        {
            // This uses the same formula as the transmittance threshold in the spatial study.
            float filterRadius = 1e-5f / Math.Max(unitsMultiplier, 1e-6f);
            var irradianceSettings = DaylightIrradianceSettings.Resolve(0, filterRadius);
            // An atlas is built only for one to eight environments with resolvable irradiance
            // settings; any other case returns null.
            if (irradianceSettings == null || environments == null || environments.Length < 1
                || environments.Length > 8) return null;
            try
            {
                var positions = OptixManager.DaylightSensorPositions(coreMeshes, sampleTransforms);
                // An empty position set also returns null. The seed is derived from the run seed
                // by a fixed XOR, so it differs from the run seed itself.
                return positions.Length == 0 ? null : OptixManager.CreateDaylightIrradianceAtlas(positions,
                    environments, settings.Samples, irradianceSettings, filterRadius,
                    settings.Seed ^ 0x51ED270Bu);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not ObjectDisposedException)
            {
                // The exact path remains available when device/native atlas
                // construction is unavailable or exceeds the current limits.
                RhinoApp.WriteLine("syrarix: daylight irradiance atlas unavailable (" + ex.Message + "); connecting every vertex exactly.");
                return null;
            }
        }

        /// <summary>
        /// Returns a zeroed [target][sensor] jagged array; zero targets give an empty outer array.
        /// </summary>
        private static int[][] CreateSdaPassCounters(int targetCount, int scoreCount)
        {
            var counts = new int[targetCount][];
            for (int t = 0; t < targetCount; t++) counts[t] = new int[scoreCount];
            return counts;
        }

        /// <summary>
        /// Scores for sensors at or beyond completedSensors are shown as NaN. The default
        /// int.MaxValue masks none, and a negative value clamps to 0 and masks all. With 5 scores
        /// and completedSensors 3, indices 3 and 4 become NaN.
        /// </summary>
        private void ApplySdaResults(AnalysisMesh[] analysisMeshes, int[] passCounts, int processedSteps,
            uint[] meshValidCounts, uint[] validIndices, bool backSide, bool allowDeviceDisplay,
            int generation = -1, int completedSensors = int.MaxValue)
        {
            var scores = BuildSdaScores(passCounts, processedSteps);
            for (int i = Math.Max(0, completedSensors); i < scores.Length; i++)
                scores[i] = float.NaN;
            ApplyDaylightResults(analysisMeshes, scores, meshValidCounts, validIndices, backSide,
                1f, false, generation);
        }

        /// <summary>
        /// Builds one score array per target, each by the same scaling as BuildSdaScores.
        /// </summary>
        private static float[][] BuildSdaScoreCache(int[][] passCountsByTarget, int processedSteps)
        {
            var scores = new float[passCountsByTarget.Length][];
            for (int t = 0; t < passCountsByTarget.Length; t++)
                scores[t] = BuildSdaScores(passCountsByTarget[t], processedSteps);
            return scores;
        }

        private static float[] BuildSdaScores(int[] passCounts, int processedSteps)
        {
            var scores = new float[passCounts.Length];
            // Zero processed steps make every score 0 instead of dividing by zero. Otherwise 1314
            // passes over 2190 steps gives 1314 × 100/2190 = 60.
            float multiplier = processedSteps > 0 ? 100f / processedSteps : 0f;
            for (int i = 0; i < scores.Length; i++)
                scores[i] = passCounts[i] * multiplier;
            return scores;
        }

        /// <summary>
        /// Always a single target, clamped into the configured lux range.
        /// </summary>
        private double[] BuildSdaTargetLuxValues() =>
            new[] { Math.Clamp(SdaTargetIlluminance.CurrentValue, SdaTargetLuxMin, SdaTargetLuxMax) };

        /// <summary>
        /// Returns the index nearest the current target by absolute difference. Because of the
        /// &gt;= test, a tie keeps the earlier index; null or empty input gives 0.
        /// </summary>
        private int GetSdaTargetIndex(double[] targetLuxValues)
        {
            if (targetLuxValues == null || targetLuxValues.Length == 0) return 0;

            var current = SdaTargetIlluminance.CurrentValue;
            var bestIndex = 0;
            var bestDistance = double.MaxValue;
            for (int i = 0; i < targetLuxValues.Length; i++)
            {
                var distance = Math.Abs(targetLuxValues[i] - current);
                if (distance >= bestDistance) continue;
                bestIndex = i;
                bestDistance = distance;
            }
            return bestIndex;
        }

        private bool TryApplyCachedSdaResultsForCurrentTarget()
        {
            // Returns false and changes nothing unless a cache exists, the sDA metric is active
            // and analysis meshes are present.
            if (_sdaCache == null || !IsSpatialDaylightAutonomyMetric()) return false;
            var analysisMeshes = AnalysisMeshesCache;
            if (analysisMeshes == null || analysisMeshes.Length == 0) return false;

            var targetIndex = GetSdaTargetIndex(_sdaCache.TargetLuxValues);
            // The unsigned cast rejects negative and too-large indices in one comparison.
            if ((uint)targetIndex >= (uint)_sdaCache.FrontScoresByTarget.Length) return false;
            // Exact equality is required, so nearest-target matching alone never reuses a cache. A
            // cached 300 lux with a current 350 returns false. A current value outside the clamp
            // range also fails, because the cache holds the clamped value.
            if (_sdaCache.TargetLuxValues[targetIndex] != SdaTargetIlluminance.CurrentValue) return false;

            ApplyDaylightResults(analysisMeshes, _sdaCache.FrontScoresByTarget[targetIndex],
                _sdaCache.FrontMeshValidCounts, _sdaCache.FrontValidIndices, false, 1f, true);
            if (_sdaCache.HasBackScores)
            {
                // Back meshes are reselected from the current mesh cache by the same two-sided
                // filter the run used.
                var backAnalysisMeshes = analysisMeshes.Where(m => m.SupportsTwoSidedResults).ToArray();
                if (backAnalysisMeshes.Length != 0 && (uint)targetIndex < (uint)_sdaCache.BackScoresByTarget.Length)
                    ApplyDaylightResults(backAnalysisMeshes, _sdaCache.BackScoresByTarget[targetIndex],
                        _sdaCache.BackMeshValidCounts, _sdaCache.BackValidIndices, true, 1f, true);
            }
            // After applying, the display, gradient, statistics and hover data are refreshed and
            // the active document is redrawn.
            RefreshConduitEnabled(true, true);
            Gradient.InvokePropertyChange("Refresh");
            ComputeStatistics();
            PublishHoverResults(true);
            RhinoDoc.ActiveDoc?.RedrawFast();
            return true;
        }

        /// <summary>
        /// Projects the weather timeline to environment and duration pairs, dropping the other step
        /// fields.
        /// </summary>
        private (DaylightEnvironment Environment, int DurationMinutes)[] BuildSdaTimeSteps() =>
            BuildSdaWeatherTimeline().Select(step => (step.Environment, step.DurationMinutes)).ToArray();
    }
}
