/*
 * Builds, runs and edits a wind solver session for the partial WindManager class.
 * RebuildSolverCore checks the analysis meshes, the domain and a memory budget, then builds a new
 * solver under _solverLock, wires it to the display conduit and starts the refresh timer.
 * OnSimulationTick runs as a System.Timers elapsed handler. It gathers results into locals while
 * holding the lock, then posts metrics, publishes statistics and requests redraws after releasing
 * it. The conduit's per-frame transform events feed three handlers that collect moved analysis
 * meshes and limit how often the grid is rebuilt. The remaining methods ray-pick runtime analysis
 * meshes, keep their selection in step with Rhino's native selection through a deferred idle-time
 * toggle, and widen vertical runtime meshes so they cover the simulation cylinder.
 */
using Eto.Forms;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Data.Statistics;
using syrarix.Utils;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Timers;
using static syrarix.UI.SyrarixPanel;
using Brushes = System.Drawing.Brushes;
using Color = System.Drawing.Color;

namespace syrarix
{
    internal partial class WindManager : AnalysisManager, IWindManager
    {
        /// <summary>
        /// Replaces any running solver with a freshly configured one. Each failed precondition
        /// records an outcome string and returns early. preserveWindComfortMode only has an effect
        /// when wind comfort was already active, and it is forwarded to StopSimulation as
        /// preserveWindComfortResults.
        /// </summary>
        private void RebuildSolverCore(bool preserveWindComfortMode)
        {
            // An empty cache is handled separately from a cache whose entries all lack Rhino
            // meshes. Unlike that later case, this path prints nothing to the command line.
            if (AnalysisMeshesCache.Length == 0)
            {
                RecordSimulationStartOutcome("no-available-analysis-meshes");
                StopSimulationIfActive();
                return;
            }

            // Captured before any stop or clear below, so later branches act on the mode as it was
            // when the rebuild began.
            bool wasWindComfort = WindComfortMode.Active;
            bool restorePreviousWindComfortMode = preserveWindComfortMode && wasWindComfort;
            // Estimated while any previous solver still exists, then handed to the budget check
            // below.
            long solverResidentBytes = EstimateCurrentSolverResidentBytes();
            bool hasAnalysisMesh = false;
            if (AnalysisMeshesCache != null)
            {
                for (int i = 0; i < AnalysisMeshesCache.Length; i++)
                {
                    if (AnalysisMeshesCache[i].RhinoMesh != null)
                    {
                        hasAnalysisMesh = true;
                        break;
                    }
                }
            }
            if (!hasAnalysisMesh)
            {
                RecordSimulationStartOutcome("analysis-mesh-missing");
                StopSimulationIfActive();
                RhinoApp.WriteLine("Wind Analysis Error: Analysis mesh is missing. Use the 'Set analysis' button to define it.");
                return;
            }

            // IsDegenerate returns non-zero for a flat, collapsed or invalid box, so a domain with
            // any zero-length side is rejected here.
            if (SimulationDomain.IsDegenerate(RhinoMath.ZeroTolerance) != 0)
            {
                RecordSimulationStartOutcome("domain-missing");
                StopSimulationIfActive();
                RhinoApp.WriteLine("Wind Analysis Error: Missing simulation domain. Use the 'Set domain' button to define it.");
                return;
            }

            var bounds = SimulationDomain;
            double lenX = bounds.Max.X - bounds.Min.X;
            double lenY = bounds.Max.Y - bounds.Min.Y;
            double lenZ = bounds.Max.Z - bounds.Min.Z;
            // Without an active document the model units are treated as metres.
            double mpu = 1.0;
            if (RhinoDoc.ActiveDoc != null)
            {
                mpu = RhinoMath.MetersPerUnit(RhinoDoc.ActiveDoc.ModelUnitSystem);
            }

            // The resolution is in metres. dxNormalized is cells per metre, and scaleGrid is one
            // voxel in model units. For example, 0.5 m voxels in a millimetre model (mpu 0.001)
            // give dxNormalized 2, scaleGrid 500 and _currentScale 1/500.
            double voxelSizeM = Resolution.CurrentValue;
            double dxNormalized = 1.0 / voxelSizeM;
            double scaleGrid = voxelSizeM / mpu;

            // When the budget is rejected, any running solver is left as it is, unlike the earlier
            // failures, which call StopSimulationIfActive.
            if (!TryBuildWindSolverBudget(
                    lenX,
                    lenY,
                    lenZ,
                    mpu,
                    dxNormalized,
                    voxelSizeM,
                    solverResidentBytes,
                    out WindSolverBudget initialGridBudget))
            {
                RecordSimulationStartOutcome("gpu-budget-rejected");
                return;
            }

            // Invert the solver reset transform so dynamic context can be voxelized in
            // simulation coordinates before the conduit updates the live display mesh.
            var worldToSimulation = Transform.Translation(Point3d.Origin - bounds.Min);
            worldToSimulation.TryGetInverse(out _inverseTranslationXform);

            double inletAngleRad = RhinoMath.ToRadians(AnalysisMeshRotation.CurrentValue);
            // The inlet angle reaches the solver only through SetInletDirection below, so the
            // stored inverse rotation stays identity.
            _inverseRotationXform = Transform.Identity;

            _currentSimulationTransform = worldToSimulation;
            // With RhinoCommon's multiplication order, scene-to-world is applied first and the
            // domain translation second, so the domain minimum corner maps to the origin for
            // voxelization.
            var worldToDomain = worldToSimulation * GetSceneToWorldTransform();
            _currentScale = 1.0 / scaleGrid;

            // The adaptive branch reports the finest-level grid and the number of AMR levels. The
            // uniform branch reports the total cell count.
            if (initialGridBudget.IsAdaptive)
            {
                RhinoApp.WriteLine($"Voxel size (finest): {voxelSizeM:F2}m | Adaptive grid: up to {initialGridBudget.AmrLevelCount} resolution levels, {initialGridBudget.Width} x {initialGridBudget.Depth} x {initialGridBudget.Height} at the finest level");
                if (initialGridBudget.HasGpuMemoryInfo)
                    RhinoApp.WriteLine(FormatAmrCapacityMessage(initialGridBudget));
            }
            else
            {
                RhinoApp.WriteLine($"Voxel size: {voxelSizeM:F2}m | Grid: {initialGridBudget.Width} x {initialGridBudget.Depth} x {initialGridBudget.Height} = {initialGridBudget.TotalCells:N0} cells");
                if (initialGridBudget.HasGpuMemoryInfo)
                    RhinoApp.WriteLine(FormatGpuCapacityMessage(initialGridBudget));
            }

            // Playback is reset in both modes. The flag passed in is false only while recording
            // capture mode is locked.
            ResetRecordingPlayback(!IsRecordingCaptureModeLocked());
            // An existing solver is stopped but its displayed results are kept. When no solver
            // exists but wind comfort was on, its cache and progress UI are cleared directly
            // instead.
            if (_isRunning || _solver != null)
            {
                StopSimulation(
                    clearDisplayedResults: false,
                    preserveWindComfortResults: restorePreviousWindComfortMode,
                    preserveStreamlines: StreamlinesMode.Active);
            }
            else if (wasWindComfort)
            {
                ClearWindComfortAssessmentCache();
                HideWindComfortProgressUi();
            }
            // The emitter grid has to exist before UpdateEmitters runs inside the locked block.
            if (StreamlinesMode.Active)
            {
                EnsureEmitterGrid();
            }
            try
            {
                // The tick and the dynamic-transform handlers also take _solverLock. Because
                // _isRunning is set only after this block, OnSimulationTick returns early until
                // configuration has finished.
                lock (_solverLock)
                {
                    // Transforms collected for a previous solver would otherwise carry over into
                    // the new grid.
                    _dynamicAnalysisMeshTransforms.Clear();
                    _dynamicAnalysisIdsThisFrame.Clear();
                    _dynamicAnalysisFrameDirty = false;

                    // The order matters: build the solver, apply AMR parameters, voxelize the
                    // context, set the inlet and models, then Initialize. Direction, trail length
                    // and colors are set afterwards, and StartSimulation comes only after that.
                    _solver = new syrarix.Core.Geometry.LBMManager(lenX, lenY, lenZ, dxNormalized, mpu, ShouldUseNativeAveragingLocked());
                    _solver.IsAveraging = ShouldUseNativeAveragingLocked();

                    // The result chooses which report is printed. If the budget asked for adaptive
                    // levels but the solver did not activate AMR, the uniform-fallback report is
                    // printed instead.
                    bool solverAmrActive = ApplyAmrParamsToSolverLocked();

                    VoxelizeContextMeshesLocked(worldToDomain);
                    _solver.SetInletVelocity((float)InletVelocity.CurrentValue);
                    _solver.SetWallModel(8, 0.0);
                    _solver.SetCollisionModel(1);
                    _solver.Initialize();

                    if (solverAmrActive)
                        ReportAmrGridLocked(initialGridBudget);
                    else if (initialGridBudget.IsAdaptive)
                        ReportAmrUniformFallbackLocked(initialGridBudget);

                    _solver.SetInletDirection(inletAngleRad);
                    // _activeTrailLength is kept equal to the value handed to the solver.
                    int desiredTrailLen = StreamlinesNodeCount();
                    _solver.SetTrailLength(desiredTrailLen);
                    _activeTrailLength = desiredTrailLen;
                    CreateGrid(_currentScale, lockDimensions: false);
                    GenerateActivePresentationColors();
                    // The solver and the conduit receive the same flat color table, so both
                    // display paths color by the same scale.
                    _solver.SetColors(_colorTableFlat);
                    _conduit.SetColors(_colorTableFlat);
                    _conduit.SetVelocityRange((float)MinVelocity.CurrentValue, (float)MaxVelocity.CurrentValue);
                    _solver.StartSimulation();
                    _conduit.SetSolver(_solver);
                    // These handlers expect a frame to run as FrameStarted, then one Changed call
                    // per transformed mesh, then FrameEnded. The seen-id set is cleared at the
                    // start of a frame and pruned against at its end.
                    _conduit.DynamicTransformChanged += UpdateDynamicAnalysis;
                    _conduit.DynamicTransformFrameStarted += BeginDynamicAnalysisFrame;
                    _conduit.DynamicTransformFrameEnded += EndDynamicAnalysisFrame;
                    UpdateConduitAnalysisMeshes();
                    _conduit.ParticleTransform = Transform.Identity;
                    // The mesh display and streamline drawing are mutually exclusive and are both
                    // driven by StreamlinesMode.
                    _conduit.DrawMesh = !StreamlinesMode.Active;
                    _conduit.DrawStreamlines = StreamlinesMode.Active;
                    _conduit.SetLineThickness((float)StreamlinesThickness.CurrentValue);
                    _conduit.Enabled = true;
                    if (StreamlinesMode.Active)
                    {
                        UpdateEmitters(_currentSimulationTransform, _currentScale);
                    }
                    if (UtciMode.Active)
                    {
                        EnableUtciOnSolver();
                    }
                    SetAnalysisMeshLocked(StreamlinesMode.Active);
                    RefreshAutomaticHelperObjectDisplay();
                    // The flag is cleared before UpdateSurfaceFlowlinesLocked runs again after the
                    // lock is re-taken below.
                    _surfaceFlowlinesActive = false;
                }

                // Setting _isRunning here is what lets OnSimulationTick do work. A pending wind
                // comfort start is picked up by the tick once the solver reports it is at target
                // resolution.
                _isRunning = true;
                _windComfortStartPending = wasWindComfort;
                if (wasWindComfort)
                {
                    ShowWindComfortPreparationUi();
                }

                // Probe convergence is queued only for UTCI mode, after the solver is already
                // running.
                if (UtciMode.Active && !AreRadianceProbesConverged())
                {
                    // Finish any unconverged shortwave bounce probes off the UI thread.
                    QueueProgressiveRadianceProbe();
                }

                lock (_solverLock)
                {
                    // Recording capture clears the managed texture, and live display switches to
                    // the interop texture.
                    if (IsRecordingCaptureModeLocked())
                        _conduit.ClearManagedTexture();
                    else
                        _conduit.UseInteropTexture();

                    UpdateSurfaceFlowlinesLocked();
                }

                UpdateTimerInterval();
                StartSimulationRefreshTimer();
                // Resetting the baseline makes the first ips reading count iterations of the new
                // solver from zero.
                _lastIterationCount = 0;

                _lastMetricTime = DateTime.UtcNow;
                _lastLivePresentationTicks = 0;
                // The running flag is a UI-bound value, so it is set on the UI thread.
                RhinoApp.InvokeOnUiThread(() =>
                {
                    IsSimulationRunning.Active = true;
                });
                RecordSimulationStartOutcome("started");
            }
            catch (Exception ex)
            {
                RecordSimulationStartOutcome("failed: " + ex.Message);
                StopSimulationIfActive();
                RhinoApp.WriteLine("Wind Simulation Error: " + ex.Message);
            }

            // Reached after every path that gets past the budget check, whether it succeeded or
            // failed.
            RhinoDoc.ActiveDoc.RedrawFast();
        }

        /// <summary>
        /// The Interlocked flag lets only one tick run at a time. An overlapping elapsed event
        /// returns at once instead of waiting on the lock. Work that touches the solver happens
        /// inside the lock, and UI posting, statistics publishing and redraw requests happen after
        /// it is released.
        /// </summary>
        private void OnSimulationTick(object sender, ElapsedEventArgs e)
        {
            if (Interlocked.Exchange(ref _simulationTickActive, 1) != 0)
            {
                StutterTrace.Emit("tick.reentrant");
                return;
            }
            long _tickTrace = StutterTrace.Enabled ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
            try
            {
                AnalysisStatisticsResult statistics = null;
                bool publishStatistics = false;
                bool redrawViewports = false;
                bool emitMetric = false;
                double ips = 0;
                double physicalElapsed = 0;
                lock (_solverLock)
                {
                    if (!_isRunning || _solver == null)
                    {
                        return;
                    }

                    // The wind comfort study is deferred until the solver is at target resolution,
                    // so it does not start on a coarse grid.
                    if (WindComfortMode.Active && _windComfortStartPending && _solver.IsAtTargetResolution)
                    {
                        StartWindComfortStudyLocked();
                    }

                    bool finishingThisTick = false;
                    // _windComfortCompletionHandled makes completion run once. finishingThisTick
                    // forces a final live presentation below, bypassing the fps throttle.
                    if (WindComfortMode.Active && !_windComfortStartPending && !_windComfortCompletionHandled
                        && _solver.IsWindComfortComplete)
                    {
                        _windComfortCompletionHandled = true;
                        finishingThisTick = true;
                        OnWindComfortComplete();
                    }

                    // Poll the iteration counter before presentation; recording capture
                    // uses it to decide how many simulation frames to save.
                    ulong iter = _solver.GetIteration();

                    // The surface probe mask covers width × height cells and only applies while
                    // the mesh display (not streamlines) is shown.
                    if (!StreamlinesMode.Active && _gridWidth > 0 && _gridHeight > 0)
                    {
                        RefreshSurfaceProbeMaskFromNativeStatuses(_gridWidth * _gridHeight);
                    }

                    UpdateSurfaceFlowlinesLocked();
                    ReconcileStreamlinesTrailLengthLocked();

                    if (IsRecordingCaptureModeLocked())
                    {
                        // Checked before recording starts. If this tick's capture yields no frame
                        // but a displayed frame appears for the first time, the second branch
                        // follows that frame instead. Neither branch follows a frame while the
                        // user is scrubbing.
                        bool hadDisplayedFrame = _displayedFrame != null;

                        if (EnsureOfflineRecordingStartedLocked())
                        {
                            if (TryCaptureOfflineFrameLocked(iter, out WindFrameSnapshot capturedFrame)
                                && capturedFrame != null && !_isScrubbing)
                            {
                                FollowRecordedFrameLocked(capturedFrame, ref statistics, ref publishStatistics, ref redrawViewports);
                            }
                            else if (!hadDisplayedFrame && _displayedFrame != null && !_isScrubbing)
                            {
                                FollowRecordedFrameLocked(_displayedFrame, ref statistics, ref publishStatistics, ref redrawViewports);
                            }
                        }
                    }
                    else
                    {
                        // The value is clamped to at least 1, so an FPS setting of 0.4 rounds to 0
                        // and is raised to 1.
                        int maxFps = Math.Max(1, (int)Math.Round(FramesPerSecond.CurrentValue));
                        if (finishingThisTick || AnalysisViewportUpdateScheduler.ShouldRunAnalysisPresentation(ref _lastLivePresentationTicks, maxFps))
                        {
                            UpdateLiveDirectPresentationLocked(ref statistics, ref publishStatistics, ref redrawViewports, finishingThisTick);
                        }
                    }

                    DateTime now = DateTime.UtcNow;
                    double timeElapsed = (now - _lastMetricTime).TotalSeconds;
                    // Metrics are refreshed at most every half second. For example, 12,000
                    // iterations against a previous 10,000 over 0.5 s gives 4,000 ips.
                    // physicalElapsed is the total iteration count times the seconds per
                    // iteration.
                    if (timeElapsed >= 0.5)
                    {
                        ulong iterDiff = iter - _lastIterationCount;
                        emitMetric = true;
                        ips = iterDiff / timeElapsed;
                        physicalElapsed = iter * ResolveRecordingSecondsPerIterationLocked();
                        _lastIterationCount = iter;
                        _lastMetricTime = now;
                    }
                }

                // ips and physicalElapsed were copied into locals under the lock, so the UI
                // closure reads no shared solver state.
                if (emitMetric)
                {
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        long _metricTrace = StutterTrace.Enabled ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
                        LiveMetric.CurrentValue = ips;
                        RunElapsedTime.CurrentValue = physicalElapsed;
                        if (StutterTrace.Enabled)
                        {
                            StutterTrace.Emit("metric.ui",
                                (System.Diagnostics.Stopwatch.GetTimestamp() - _metricTrace) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
                        }
                    });
                }

                if (publishStatistics && statistics != null)
                {
                    PublishStatistics(statistics);
                }

                if (redrawViewports)
                {
                    RequestViewportRedraw();
                }
            }
            finally
            {
                if (StutterTrace.Enabled)
                {
                    StutterTrace.Emit("tick",
                        (System.Diagnostics.Stopwatch.GetTimestamp() - _tickTrace) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
                }
                // Runs in the finally block, so the flag is also cleared after the early return
                // inside the lock. Without this, every later tick would be rejected as reentrant.
                Interlocked.Exchange(ref _simulationTickActive, 0);
            }
        }

        /// <summary>
        /// Every call marks the id as seen this frame, but the frame is marked dirty only for a new
        /// id or a changed transform. An unchanged drag position therefore only keeps its entry
        /// alive during pruning.
        /// </summary>
        private void UpdateDynamicAnalysis(Guid analysisId, Transform dynamicXform)
        {
            if (!_isRunning || _solver == null || AnalysisMeshesCache.Length == 0)
            {
                return;
            }
            lock (_solverLock)
            {
                _dynamicAnalysisIdsThisFrame.Add(analysisId);
                if (!_dynamicAnalysisMeshTransforms.TryGetValue(analysisId, out Transform existingXform) || existingXform != dynamicXform)
                {
                    _dynamicAnalysisMeshTransforms[analysisId] = dynamicXform;
                    _dynamicAnalysisFrameDirty = true;
                }
            }
        }

        /// <summary>
        /// The seen-id set is emptied at the start of each overlay frame. The lock is skipped when
        /// the set is already empty.
        /// </summary>
        private void BeginDynamicAnalysisFrame()
        {
            if (!_isRunning)
            {
                return;
            }
            if (_dynamicAnalysisIdsThisFrame.Count == 0)
            {
                return;
            }
            lock (_solverLock)
            {
                _dynamicAnalysisIdsThisFrame.Clear();
            }
        }

        /// <summary>
        /// Prunes transforms that were not offered this frame, then decides whether to rebuild the
        /// grid now or only refresh the conduit meshes. _dynamicAnalysisFrameDirty stays set until
        /// a rebuild happens, so a deferred change is still applied at a later frame end.
        /// </summary>
        private void EndDynamicAnalysisFrame()
        {
            if (!_isRunning || _solver == null || AnalysisMeshesCache.Length == 0)
            {
                return;
            }
            // Returns only when nothing changed and there are no entries left to prune.
            if (!_dynamicAnalysisFrameDirty && _dynamicAnalysisMeshTransforms.Count == 0)
            {
                return;
            }

            lock (_solverLock)
            {
                bool staleEntryRemoved = false;

                // Prune every entry the overlay did not offer this frame. The
                // overlay surfaces all live transformed meshes (clips, gumballs,
                // dragged copies alike), so an untouched entry marks an object
                // that is gone, that AMR stopped selecting, or that moved onto a
                // native delta — and would otherwise keep driving the grid.
                if (_dynamicAnalysisMeshTransforms.Count > 0)
                {
                    RhinoDoc doc = RhinoDoc.ActiveDoc;
                    var staleIds = new List<Guid>();
                    // Runtime analysis meshes and domain analysis meshes keep their transforms
                    // even when they were not offered this frame.
                    foreach (var pair in _dynamicAnalysisMeshTransforms)
                    {
                        if (IsRuntimeAnalysisMesh(pair.Key))
                        {
                            continue;
                        }
                        if (IsDomainAnalysisMeshId(doc, pair.Key))
                        {
                            continue;
                        }
                        if (!_dynamicAnalysisIdsThisFrame.Contains(pair.Key))
                        {
                            staleIds.Add(pair.Key);
                        }
                    }

                    for (int i = 0; i < staleIds.Count; i++)
                    {
                        _dynamicAnalysisMeshTransforms.Remove(staleIds[i]);
                        staleEntryRemoved = true;
                    }
                }

                // No new transforms and nothing pruned, so neither the grid nor the conduit needs
                // updating.
                if (!_dynamicAnalysisFrameDirty && !staleEntryRemoved)
                {
                    return;
                }

                int maxAnalysisFps = Math.Max(1, (int)Math.Round(FramesPerSecond.CurrentValue));

                // The FPS scheduler limits how often the grid is rebuilt. When it declines, only
                // the conduit meshes move and the dirty flag stays set. Pruning a stale entry
                // skips this throttle.
                if (!staleEntryRemoved && !AnalysisViewportUpdateScheduler.ShouldRunAnalysisPresentation(ref _lastDynamicAnalysisPreviewTicks, maxAnalysisFps))
                {
                    UpdateConduitAnalysisMeshes();
                    return;
                }

                // Skip rebuilding intermediate frames while the motion continues.
                // The conduit keeps every live mesh transform, so skipping the grid
                // update does not leave attached analysis behind; modest reduction
                // while more is genuinely coming. A stale entry must always be
                // pruned so the grid reseeds to exactly the visible analysis.
                if (!staleEntryRemoved && _lastDynamicPreviewCostMs > 0
                    && (System.Diagnostics.Stopwatch.GetTimestamp() - _lastDynamicPreviewEndTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency
                        < 3 * _lastDynamicPreviewCostMs)
                {
                    UpdateConduitAnalysisMeshes();
                    return;
                }

                // The measured cost drives the backoff above. A rebuild taking 20 ms blocks the
                // next one until 60 ms after it ended, unless a stale entry has to be pruned.
                long _tickTrace = System.Diagnostics.Stopwatch.GetTimestamp();

                // Recorded playback frames no longer match the moved geometry, so they are reset
                // before the preview rebuild.
                ResetRecordingPlayback(!IsRecordingCaptureModeLocked());
                UpdateDynamicAnalysisPreviewLocked();
                UpdateConduitAnalysisMeshes();
                _dynamicAnalysisFrameDirty = false;
                long _tickEnd = System.Diagnostics.Stopwatch.GetTimestamp();
                _lastDynamicPreviewEndTicks = _tickEnd;
                _lastDynamicPreviewCostMs = (_tickEnd - _tickTrace) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                if (StutterTrace.Enabled)
                {
                    StutterTrace.Emit("drag.endframe", _lastDynamicPreviewCostMs);
                }
            }
        }

        /// <summary>
        /// Convenience overload that discards the pick distance and hit point.
        /// </summary>
        internal bool TryPickRuntimeAnalysisMesh(RhinoViewport viewport, System.Drawing.Point screenPoint, out Guid analysisMeshId)
        {
            return TryPickRuntimeAnalysisMesh(viewport, screenPoint, out analysisMeshId, out _);
        }

        internal bool TryPickRuntimeAnalysisMesh(RhinoViewport viewport, System.Drawing.Point screenPoint, out Guid analysisMeshId, out double pickDistance)
        {
            return TryPickRuntimeAnalysisMesh(viewport, screenPoint, out analysisMeshId, out pickDistance, out _);
        }

        /// <summary>
        /// Returns the nearest visible runtime analysis surface under the screen point. Picking
        /// only works while the conduit is enabled and showing the mesh display. All out values
        /// keep their empty, infinite or Unset defaults when nothing is hit.
        /// </summary>
        internal bool TryPickRuntimeAnalysisMesh(RhinoViewport viewport, System.Drawing.Point screenPoint, out Guid analysisMeshId, out double pickDistance, out Point3d hitPoint)
        {
            analysisMeshId = Guid.Empty;
            pickDistance = double.PositiveInfinity;
            hitPoint = Point3d.Unset;
            if (viewport == null || _runtimeAnalysisMeshes.Count == 0 || StreamlinesMode.Active || _analysisSurfaceStates.Count == 0 || _conduit?.Enabled != true)
            {
                return false;
            }

            if (!viewport.GetFrustumLine(screenPoint.X, screenPoint.Y, out Line pickLine) || viewport.ParentView == null)
            {
                return false;
            }

            // The ray starts at the frustum-line end nearer the camera and points toward the other
            // end. Unitize fails only when both ends coincide.
            Point3d rayOrigin = GetPickDistanceOrigin(viewport, pickLine);
            Vector3d rayDirection = (pickLine.From.DistanceTo(rayOrigin) >= pickLine.To.DistanceTo(rayOrigin) ? pickLine.From : pickLine.To) - rayOrigin;
            if (!rayDirection.Unitize())
            {
                return false;
            }

            Ray3d pickRay = new Ray3d(rayOrigin, rayDirection);
            double bestPickDistance = double.PositiveInfinity;
            Guid bestAnalysisMeshId = Guid.Empty;
            Point3d bestHitPoint = Point3d.Unset;
            lock (_solverLock)
            {
                foreach (WindAnalysisSurfaceState surface in _analysisSurfaceStates)
                {
                    if (surface?.DisplayMesh == null || !IsRuntimeAnalysisMesh(surface.Id) || !IsRuntimeAnalysisMeshVisibleForDisplay(surface.Id))
                    {
                        continue;
                    }

                    // The world-space pick mesh is cached on the surface state and rebuilt only
                    // when the display mesh or its transform changes.
                    Mesh worldPickMesh = GetOrBuildSurfacePickMesh(surface);
                    if (worldPickMesh == null)
                    {
                        continue;
                    }

                    BoundingBox meshBounds = surface.PickMeshBounds;
                    // Quick cull against the whole frustum line. Surfaces with invalid cached
                    // bounds skip the cull and go straight to the exact ray test.
                    if (meshBounds.IsValid && !Intersection.LineBox(pickLine, surface.PickMeshBounds, RhinoMath.ZeroTolerance, out _))
                    {
                        continue;
                    }

                    // MeshRay returns a negative value when there is no hit, and NaN is guarded as
                    // well. Because the direction is unit length, the parameter is already a
                    // distance.
                    double rayDistance = Intersection.MeshRay(worldPickMesh, pickRay);
                    if (double.IsNaN(rayDistance) || rayDistance < 0)
                    {
                        continue;
                    }

                    double distance = rayOrigin.DistanceTo(pickRay.PointAt(rayDistance));
                    // The strict comparison means a tie keeps the surface enumerated first.
                    if (distance < bestPickDistance)
                    {
                        bestPickDistance = distance;
                        bestAnalysisMeshId = surface.Id;
                        bestHitPoint = pickRay.PointAt(rayDistance);
                    }
                }
            }

            if (bestAnalysisMeshId == Guid.Empty)
            {
                return false;
            }

            analysisMeshId = bestAnalysisMeshId;
            pickDistance = bestPickDistance;
            hitPoint = bestHitPoint;
            return true;
        }

        /// <summary>
        /// Keeps one world-space copy of the display mesh per surface. The copy is reused only
        /// while the same mesh instance (compared by reference) and the same transform are in
        /// place. A rebuild disposes the old copy and refreshes the cached bounds. Callers hold
        /// _solverLock while this mutates the surface state.
        /// </summary>
        private static Mesh GetOrBuildSurfacePickMesh(WindAnalysisSurfaceState surface)
        {
            Mesh sourceMesh = surface.DisplayMesh;
            if (sourceMesh == null)
            {
                return null;
            }

            if (surface.PickMesh != null && ReferenceEquals(surface.PickMeshSource, sourceMesh) && surface.PickMeshTransform == surface.DisplayTransform)
            {
                return surface.PickMesh;
            }

            Mesh worldPickMesh = sourceMesh.DuplicateMesh();
            if (worldPickMesh == null)
            {
                return null;
            }

            // Identity and Unset transforms are skipped, so the copy stays in the display mesh's
            // own coordinates.
            if (surface.DisplayTransform != Transform.Identity && surface.DisplayTransform != Transform.Unset)
            {
                worldPickMesh.Transform(surface.DisplayTransform);
            }

            surface.PickMesh?.Dispose();
            surface.PickMesh = worldPickMesh;
            surface.PickMeshSource = sourceMesh;
            surface.PickMeshTransform = surface.DisplayTransform;
            surface.PickMeshBounds = worldPickMesh.GetBoundingBox(false);
            return worldPickMesh;
        }

        /// <summary>
        /// Picks whichever frustum-line end lies nearer the camera. Without a viewport or a valid
        /// camera location it falls back to pickLine.To.
        /// </summary>
        private static Point3d GetPickDistanceOrigin(RhinoViewport viewport, Line pickLine)
        {
            if (viewport != null)
            {
                Point3d cameraLocation = viewport.CameraLocation;
                if (cameraLocation.IsValid)
                {
                    return pickLine.From.DistanceTo(cameraLocation) <= pickLine.To.DistanceTo(cameraLocation)
                        ? pickLine.From
                        : pickLine.To;
                }
            }

            return pickLine.To;
        }

        internal bool HasRuntimeAnalysisMeshSelection => _selectedRuntimeAnalysisMeshIds.Count > 0;

        /// <summary>
        /// Enforces single selection. A runtime id replaces the native and runtime selections,
        /// while any other id clears both. The conduit and the panel are then updated, and the
        /// panel receives Guid.Empty when nothing is selected.
        /// </summary>
        internal void SelectRuntimeAnalysisMesh(Guid analysisMeshId)
        {
            _selectedRuntimeAnalysisMeshIds.Clear();

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (IsRuntimeAnalysisMesh(analysisMeshId))
            {
                // Single-select semantics, Rhino-native: drop any prior native
                // selection before selecting the new document-backed mesh, so
                // clicking another mesh replaces rather than adds to selection.
                doc?.Objects.UnselectAll(false);
                _selectedRuntimeAnalysisMeshIds.Add(analysisMeshId);
                if (IsDocumentBackedRuntimeAnalysisMesh(analysisMeshId))
                {
                    doc?.Objects.Select(analysisMeshId, true, true);
                    // Rhino will not reliably raise gumball start/end for this
                    // kind of object (one still sitting in the selection, as
                    // when it was inserted via "Attach to wind analysis"), so
                    // TryBeginRuntimeAnalysisMeshGumball's gate would block
                    // every first attempt. After the click settles, toggling
                    // the object's native selection makes Rhino raise a real
                    // deselect -> select pair — exactly what the gate and
                    // activation already expect.
                    ScheduleNativeGumballRefresh(analysisMeshId);
                }
            }
            else
            {
                doc?.Objects.UnselectAll(false);
            }

            _conduit?.SetRuntimeAnalysisSelection(_selectedRuntimeAnalysisMeshIds);
            // Reflect the click in the tree panel / Properties selection UI.
            SyrarixData.RuntimeAnalysisMeshMouseCallback?.SyncSelectedRuntimeAnalysisMesh(
                _selectedRuntimeAnalysisMeshIds.Count > 0 ? analysisMeshId : Guid.Empty);
            RequestViewportRedraw();
        }

        /// <summary>
        /// Batches ids and subscribes to Idle only once until the handler runs. The flag prevents a
        /// second subscription from firing the handler twice. The subscription itself happens
        /// outside the lock.
        /// </summary>
        private static void ScheduleNativeGumballRefresh(Guid id)
        {
            if (id == Guid.Empty)
            {
                return;
            }

            lock (NativeGumballRefreshLock)
            {
                PendingNativeGumballRefreshIds.Add(id);
                if (_nativeGumballRefreshScheduled)
                {
                    return;
                }

                _nativeGumballRefreshScheduled = true;
            }

            RhinoApp.Idle += RefreshNativeGumballsOnIdle;
        }

        private static void RefreshNativeGumballsOnIdle(object sender, EventArgs e)
        {
            // Unsubscribing first makes the handler run once per scheduled batch.
            RhinoApp.Idle -= RefreshNativeGumballsOnIdle;

            Guid[] pendingIds;
            lock (NativeGumballRefreshLock)
            {
                // Snapshot-and-clear under the lock, so ids scheduled while this batch runs start
                // a new Idle round.
                pendingIds = PendingNativeGumballRefreshIds.ToArray();
                PendingNativeGumballRefreshIds.Clear();
                _nativeGumballRefreshScheduled = false;
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null || pendingIds.Length == 0)
            {
                return;
            }

            bool refreshed = false;
            // Keep the panel from switching context while the native selection
            // is toggled off and on again.
            UI.SyrarixPanel.SuppressContextSwitch();
            try
            {
                for (int i = 0; i < pendingIds.Length; i++)
                {
                    Guid id = pendingIds[i];
                    RhinoObject rhinoObject = doc.Objects.FindId(id);
                    // Objects that were deleted or deselected since the click are left alone.
                    if (rhinoObject == null || rhinoObject.IsSelected(false) == 0)
                    {
                        continue;
                    }

                    // Deselecting and then reselecting produces the native deselect/select pair
                    // that the gumball activation relies on.
                    doc.Objects.Select(id, false);
                    doc.Objects.Select(id, true, true);
                    refreshed = true;
                }
            }
            finally
            {
                UI.SyrarixPanel.ResumeContextSwitch();
            }

            if (refreshed)
            {
                doc.RedrawFast();
            }
        }

        /// <summary>
        /// Document-backed meshes use the cached world box, or the Rhino object's own geometry box
        /// when the cache is invalid. Runtime-only meshes use their own mesh. The return value
        /// reports whether the resulting box is valid.
        /// </summary>
        internal bool TryGetRuntimeAnalysisMeshBoundingBox(Guid analysisMeshId, out BoundingBox bbox)
        {
            bbox = BoundingBox.Empty;
            if (!_runtimeAnalysisMeshes.TryGetValue(analysisMeshId, out RuntimeAnalysisMeshState state) || state == null)
            {
                return false;
            }

            if (state.DocumentBacked)
            {
                if (TryGetAnalysisMesh(analysisMeshId, out AnalysisMesh analysisMesh))
                {
                    bbox = analysisMesh.WorldBoundingBox;
                }

                if (!bbox.IsValid)
                {
                    // The mesh cache is deliberately not kept live per tick; ask
                    // Rhino for the object's own bounding box (cheap geometry
                    // query, no scene-wide bake) rather than folding the whole
                    // document bounds in, so sibling analysis/context objects
                    // can't make this mesh look taller than it actually is.
                    bbox = RhinoDoc.ActiveDoc?.Objects.FindId(analysisMeshId)?.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
                }
            }
            else
            {
                bbox = state.Mesh?.GetBoundingBox(false) ?? BoundingBox.Empty;
            }

            return bbox.IsValid;
        }

        /// <summary>
        /// Only acts on vertical runtime meshes whose current shape falls short of a freshly built
        /// full-span mesh. The mesh is replaced, and its dynamic transform and seen-id are dropped
        /// so an old drag transform is not applied to the new geometry.
        /// </summary>
        internal bool EnsureVerticalRuntimeAnalysisMeshFullDomainSpan(Guid analysisMeshId)
        {
            if (!_runtimeAnalysisMeshes.TryGetValue(analysisMeshId, out RuntimeAnalysisMeshState state) || state?.Mesh == null)
            {
                return false;
            }

            if (!string.Equals(state.Kind, RuntimeAnalysisMeshKindVertical, StringComparison.Ordinal)
                || !TryCreateFullSpanVerticalRuntimeAnalysisMesh(
                    analysisMeshId,
                    Transform.Identity,
                    out Mesh fullSpanMesh)
                || !ShouldReplaceWithFullSpanVerticalRuntimeAnalysisMesh(state, fullSpanMesh))
            {
                return false;
            }

            state.Mesh = fullSpanMesh;
            RefreshRuntimeAnalysisMeshOrientation(state);
            _dynamicAnalysisMeshTransforms.Remove(analysisMeshId);
            _dynamicAnalysisIdsThisFrame.Remove(analysisMeshId);

            bool documentMeshReplaced = false;
            // If the BVH replacement succeeds immediately, the grid and surface flowlines are
            // rebuilt under the lock. Otherwise a deferred refresh is queued and, further down, a
            // full analysis is triggered with AnalysisMeshChanged.
            if (TryGetAnalysisMesh(analysisMeshId, out AnalysisMesh analysisMesh))
            {
                analysisMesh.SetRuntimeWorldMesh(state.Mesh);
                documentMeshReplaced = TryRefreshAndReplaceInBVHNow(analysisMeshId, true, true);
                if (!documentMeshReplaced)
                {
                    RefreshAndReplaceInBVH(analysisMeshId, true, true);
                }
            }

            lock (_solverLock)
            {
                if (documentMeshReplaced && _solver != null)
                {
                    CreateGrid(_currentScale, lockDimensions: false);
                    ReseedSurfaceFlowlinesLocked();
                }

                if (TryGetAnalysisSurfaceState(analysisMeshId, out WindAnalysisSurfaceState surface))
                {
                    RestoreRuntimeAnalysisSurfaceDisplayMesh(surface);
                }
            }

            UpdateConduitAnalysisMeshes();
            if (!documentMeshReplaced)
            {
                TriggerAnalysis(new ObjectManagementEventArgs
                {
                    AnalysisMeshChanged = true,
                    ChangedObjectIds = new[] { analysisMeshId }
                });
            }
            RequestViewportRedraw();
            return true;
        }

        /// <summary>
        /// Replaces the mesh when it is narrower than the target radial width or its height differs
        /// from the vertical section height, with a tolerance of at least half the generated target
        /// edge. The target is 2r + 1, so for radius 50 it is 101. With no document the edge is
        /// 50/32 = 1.5625 and the tolerance about 0.78, so a width of 99 falls below 100.22 and
        /// triggers replacement.
        /// </summary>
        private bool ShouldReplaceWithFullSpanVerticalRuntimeAnalysisMesh(RuntimeAnalysisMeshState state, Mesh fullSpanMesh)
        {
            if (state?.Mesh == null || fullSpanMesh == null)
            {
                return false;
            }

            if (!TryGetSimulationCylinder(out Point3d cylinderCenter, out double cylinderRadius, out double domainMinZ, out double domainMaxZ)
                || !TryGetVerticalRuntimeAnalysisMeshNormal(state, out Vector3d normal))
            {
                return false;
            }

            // The radial axis is horizontal and perpendicular to the mesh normal. A vertical
            // normal makes it zero, so no replacement happens.
            Vector3d radialAxis = Vector3d.CrossProduct(Vector3d.ZAxis, normal);
            if (!radialAxis.Unitize())
            {
                return false;
            }

            double currentRadialWidth = GetRuntimeAnalysisMeshHalfExtentAlongAxis(state.Mesh, radialAxis, Transform.Identity) * 2.0;
            double targetRadialWidth = Math.Max(cylinderRadius * 2.0, (cylinderRadius + 0.5) * 2.0);

            BoundingBox currentBounds = state.Mesh.GetBoundingBox(false);
            // An invalid box counts as zero height, which forces replacement unless the section
            // height is itself within tolerance of zero.
            double currentZExtent = currentBounds.IsValid ? currentBounds.Max.Z - currentBounds.Min.Z : 0.0;

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            GetVerticalSectionSpan(doc, domainMinZ, domainMaxZ, out double sectionHeight, out double sectionCenterZ);
            double generationTargetEdge = doc != null
                ? GetGeneratedAnalysisMeshTargetEdge(doc, cylinderRadius)
                : Math.Max(cylinderRadius / 32.0, RhinoMath.ZeroTolerance);
            double tolerance = Math.Max(doc?.ModelAbsoluteTolerance ?? RhinoMath.ZeroTolerance, generationTargetEdge * 0.5);
            return currentRadialWidth < targetRadialWidth - tolerance
                || Math.Abs(currentZExtent - sectionHeight) > tolerance;
        }
    }
}
