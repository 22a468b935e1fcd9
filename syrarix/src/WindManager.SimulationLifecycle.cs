/*
 * Runs the wind simulation's lifecycle: start, pause, resume, and a tracked stop that finishes on
 * a pool thread, with its generation, stage timings, error and any queued start held under
 * _simulationLifecycleLock. A start asked for during a stop is stored and replayed by
 * CompleteQueuedSimulationStop once the stop ends. The same partial class builds the live GPU
 * presentation and managed RGBA pixels from recorded frames, applies adaptive-grid settings, and
 * estimates the surface temperature under a hovered point from material properties, a
 * sun-occlusion ray march and the nearest probe's sky view. Solver work happens under _solverLock,
 * and binding changes are sent to the UI thread.
 */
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
using syrarix.Data.Statistics;
using syrarix.Utils;
using System.ComponentModel;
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
        /// <summary>
        /// Builds a four-line diagnostic text with the invariant culture. It covers arming and
        /// running flags, the domain and analysis mesh counts, the current or last stop, and that
        /// stop's per-stage timings joined with "; ".
        /// </summary>
        internal string DescribeSimulationLifecycle()
        {
            // Every stop field in the text comes from this one returned object rather than from
            // separate reads of the lifecycle fields.
            var stop = GetSimulationStopDiagnostics();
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
        /// Converts a Stopwatch tick difference to milliseconds. For example, with a frequency of
        /// 10,000,000 ticks per second, a difference of 25,000 ticks gives 2.5 ms.
        /// </summary>
        private static double ElapsedMilliseconds(long start, long end)
        {
            // A zero start means the timestamp was never taken. Returning 0 avoids reporting the
            // whole tick count of end as elapsed time.
            if (start == 0L)
                return 0.0;

            return (end - start) * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Returns true when the caller must not start now: the manager is disposed, or a tracked
        /// stop is still running. In the second case the request is stored, 1 for live and 2 for
        /// recording. When no stop is running, any stored request is cleared and false lets the
        /// start go ahead.
        /// </summary>
        private bool DeferSimulationStartUntilStopped(bool recordingRequested)
        {
            lock (_simulationLifecycleLock)
            {
                if (_isDisposed)
                    return true;

                if (_stopInProgress == 0)
                {
                    _pendingSimulationStart = 0;
                    return false;
                }

                // Only one request is kept, so a later start during the same stop overwrites the
                // kind of an earlier one.
                _pendingSimulationStart = recordingRequested ? 2 : 1;
            }

            // Recorded outside the lock because it only writes the outcome field and emits a
            // trace.
            RecordSimulationStartOutcome("waiting-for-stop");
            return true;
        }

        /// <summary>
        /// Drops a stored start, so a stop that completes later does not restart the simulation.
        /// </summary>
        private void ClearPendingSimulationStart()
        {
            lock (_simulationLifecycleLock)
            {
                _pendingSimulationStart = 0;
            }
        }

        /// <summary>
        /// Opens a tracked stop and returns true only for the caller that opened it. If a stop is
        /// already running, it returns false with that stop's generation, and the caller leaves the
        /// teardown to the stop in flight.
        /// </summary>
        private bool TryBeginQueuedSimulationStop(out int generation)
        {
            lock (_simulationLifecycleLock)
            {
                // Cleared even when a stop is already running: a cancel issued after a queued
                // start wins, so the start is not replayed.
                _pendingSimulationStart = 0;
                generation = _stopGeneration;
                if (_stopInProgress != 0)
                    return false;

                _stopInProgress = 1;
                // RunContinuationsAsynchronously keeps code awaiting the stop from running inside
                // TrySetResult on the completing thread.
                _simulationStopCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Each stop gets a new generation, and CompleteQueuedSimulationStop ignores any
                // completion whose generation does not match the current one.
                generation = ++_stopGeneration;
                // Both timestamps start equal, so the first timing entry measures the "queued"
                // stage from the moment the stop began.
                _stopStartedTicks = _stopStageTicks = Stopwatch.GetTimestamp();
                _stopStage = "queued";
                _stopError = string.Empty;
                _stopTimings.Clear();
            }

            StutterTrace.Emit("wind.stop.stage", 0.0, "queued");
            return true;
        }

        /// <summary>
        /// Closes the current stage by appending "stage=N ms" to the timings, then opens the named
        /// stage. Outside a tracked stop it does nothing, so a direct StopSimulation call records
        /// no timings. Example: a stop queued at t0 that reaches "timer" 0.4 ms later adds
        /// "queued=0.4ms".
        /// </summary>
        private void RecordSimulationStopStage(string stage)
        {
            double elapsedMs;

            lock (_simulationLifecycleLock)
            {
                if (_stopInProgress == 0)
                    return;

                var now = Stopwatch.GetTimestamp();
                _stopTimings.Add(FormattableString.Invariant($"{_stopStage}={ElapsedMilliseconds(_stopStageTicks, now):0.###}ms"));
                _stopStage = stage;
                _stopStageTicks = now;
                elapsedMs = ElapsedMilliseconds(_stopStartedTicks, now);
            }

            // The trace is emitted after the lock is released, with the total time since the stop
            // began.
            StutterTrace.Emit("wind.stop.stage", elapsedMs, stage);
        }

        /// <summary>
        /// Written without the lifecycle lock. The value only feeds the lastStart field of
        /// DescribeSimulationLifecycle and the trace.
        /// </summary>
        private void RecordSimulationStartOutcome(string outcome)
        {
            _lastStartOutcome = outcome;
            StutterTrace.Emit("wind.start", 0.0, outcome);
        }

        /// <summary>
        /// Finishes a tracked stop. Under the lock it closes the last stage, stores the total time,
        /// sets the stage to "completed" or "failed", clears the in-progress flag and takes the
        /// stored start. Outside the lock it completes the task with true on success, then either
        /// logs the error or replays the stored start.
        /// </summary>
        private void CompleteQueuedSimulationStop(int generation, Exception? error)
        {
            int pendingStart;
            TaskCompletionSource<bool>? completion;

            lock (_simulationLifecycleLock)
            {
                // A stale generation, or a second call for the same stop after _stopInProgress was
                // cleared, returns here, so each stop completes only once.
                if (generation != _stopGeneration || _stopInProgress == 0)
                    return;

                var now = Stopwatch.GetTimestamp();
                _stopTimings.Add(FormattableString.Invariant($"{_stopStage}={ElapsedMilliseconds(_stopStageTicks, now):0.###}ms"));
                _lastStopElapsedMs = ElapsedMilliseconds(_stopStartedTicks, now);
                _stopStage = error == null ? "completed" : "failed";
                _stopError = error?.Message ?? string.Empty;
                _stopInProgress = 0;
                pendingStart = _pendingSimulationStart;
                _pendingSimulationStart = 0;
                completion = _simulationStopCompletion;
            }

            // The task is completed outside the lock so that continuations never run while the
            // lock is held.
            completion?.TrySetResult(error == null);
            StutterTrace.Emit("wind.stop.complete", _lastStopElapsedMs, _stopStage);

            // After a failure the stored start was already cleared under the lock, so no restart
            // follows the error.
            if (error != null)
            {
                RhinoApp.WriteLine("Wind Simulation Stop Error: " + error.Message);
                return;
            }

            // The simulation counts as armed when either the wind pair or the microclimate pair
            // has both its toggle and its feature active.
            var armed = (Toggle.Active && Feature.Active) || (MicroclimateToggle.Active && MicroclimateFeature.Active);
            if (_isDisposed || pendingStart == 0 || !armed)
                return;

            // If recording mode was switched while the start waited, the stored start no longer
            // matches the mode and is dropped instead of started in the wrong mode.
            if (IsRecordingMode.Active != (pendingStart == 2))
                return;

            // _stopInProgress is now 0, so DeferSimulationStartUntilStopped returns false and the
            // start proceeds.
            StartSimulation(pendingStart == 2);
        }

        /// <summary>
        /// Public live start; it goes through the same deferral as a recording start.
        /// </summary>
        public void StartSimulation()
        {
            StartSimulation(false);
        }

        /// <summary>
        /// Public recording start. Frames are captured only when recording mode is also active.
        /// </summary>
        public void StartRecording()
        {
            StartSimulation(true);
        }

        /// <summary>
        /// Builds a new solver and starts the timer. A start asked for while a stop is still
        /// completing is queued, and CompleteQueuedSimulationStop runs it afterwards.
        /// </summary>
        private void StartSimulation(bool recordingRequested)
        {
            // Returns both when the manager is disposed and when a stop is running; only the
            // second case stores the request.
            if (DeferSimulationStartUntilStopped(recordingRequested))
                return;

            // Recording capture needs recording mode; without it the run is live.
            _recordingCaptureEnabled = recordingRequested && IsRecordingMode.Active;
            // Each run begins with this flag cleared.
            _recordingEntryCreatedForCurrentRun = false;
            // The current comfort-mode state is passed as the preserve flag of the rebuild.
            RebuildSolver(WindComfortMode.Active);
        }

        /// <summary>
        /// Every rebuild, including those from AMR parameter changes, is skipped once the manager
        /// is disposed.
        /// </summary>
        private void RebuildSolver(bool preserveWindComfortMode)
        {
            if (_isDisposed)
                return;

            RebuildSolverCore(preserveWindComfortMode);
        }

        /// <summary>
        /// Does nothing unless a run is active. Once a stop has begun, _isRunning is false, so
        /// pausing becomes a no-op.
        /// </summary>
        public void PauseSimulation()
        {
            if (!_isRunning)
                return;

            // The timer stops first so no tick runs while the solver is held.
            StopSimulationRefreshTimer();
            // The solver is paused under _solverLock so the call cannot overlap other code that
            // holds the solver.
            lock (_solverLock)
            {
                _solver?.PauseSimulation();
            }
            // The paused flag is set only after the solver call. RefreshPausedLivePresentation
            // relies on it to present display changes while no ticks arrive.
            IsPaused.Active = true;
        }

        /// <summary>
        /// Like pausing, resuming needs an active run.
        /// </summary>
        public void ResumeSimulation()
        {
            if (!_isRunning)
                return;

            ResumeSimulationEngine();
        }

        /// <summary>
        /// Order matters: the solver resumes first, the paused flag clears, and the interval is
        /// updated before the timer starts, so the first tick uses the new interval.
        /// </summary>
        private void ResumeSimulationEngine()
        {
            lock (_solverLock)
            {
                _solver?.ResumeSimulation();
            }
            IsPaused.Active = false;
            UpdateTimerInterval();
            StartSimulationRefreshTimer();
        }

        /// <summary>
        /// The public cancel always goes through the tracked, queued stop path.
        /// </summary>
        public void CancelSimulation()
        {
            QueueCancelSimulation();
        }

        /// <summary>
        /// Begins a tracked stop on the calling thread and finishes it on a pool thread;
        /// SimulationStopCompletion reports when it is done. A stop already in flight serves
        /// this request too.
        /// </summary>
        private void QueueCancelSimulation()
        {
            // False means a stop is already running. Its completion serves this request, and no
            // second teardown is started.
            if (!TryBeginQueuedSimulationStop(out int generation))
                return;

            // The timer and the running flag stop right away, so no tick uses the solver while
            // the teardown runs.
            StopSimulationRefreshTimer();
            // Clearing the flag here makes Pause and Resume no-ops while the teardown runs.
            _isRunning = false;
            // StopSimulation runs on a pool thread. Its UI work, and the onStopped call that
            // completes this stop, are sent to the UI thread.
            Task.Run(() =>
            {
                try
                {
                    // The captured generation ties the completion to this stop, so a later stop
                    // cannot be completed by this one.
                    StopSimulation(onStopped: error => CompleteQueuedSimulationStop(generation, error));
                }
                catch (Exception ex)
                {
                    // An exception that escapes StopSimulation's own handling completes the stop
                    // as failed. If onStopped also fires later, the generation check turns that
                    // second call into a no-op.
                    CompleteQueuedSimulationStop(generation, ex);
                }
            });
        }

        /// <summary>
        /// Used outside the queued path. It stops when the run flag is set or a solver still
        /// exists, which includes a solver left over from an earlier run.
        /// </summary>
        private void StopSimulationIfActive()
        {
            if (_isRunning || _solver != null)
                StopSimulation();
        }

        /// <summary>
        /// Stops the timer and disposes the solver. A stopped recording capture is saved and kept
        /// for playback. clearDisplayedResults false keeps the last image and statistics for a
        /// rebuild; preserveWindComfortResults keeps the finished comfort assessment;
        /// preserveStreamlines keeps the emitter particles' state; preserveUiRunningState leaves
        /// the running flag of the UI on for a restart. Binding updates run on the UI thread, and
        /// onStopped is called there, with the error if any.
        /// </summary>
        private void StopSimulation(
            bool clearDisplayedResults = true,
            bool preserveWindComfortResults = false,
            bool preserveStreamlines = false,
            bool preserveUiRunningState = false,
            Action<Exception> onStopped = null)
        {
            // These locals are captured by the UI-thread lambda below, which may run after this
            // method has returned.
            Exception stopError = null;
            bool preservedPlayback = false;
            double latestTimeSeconds = 0.0;
            double playbackDurationSeconds = 0.0;
            try
            {
                // The stage names are recorded only during a tracked stop; otherwise these calls
                // do nothing.
                RecordSimulationStopStage("timer");
                StopSimulationRefreshTimer();
                _isRunning = false;
                // A wind-comfort start that was still pending is dropped along with the run.
                _windComfortStartPending = false;

                RecordSimulationStopStage("solver");
                lock (_solverLock)
                {
                    // A capture with frames is kept for playback and saved below.
                    preservedPlayback = IsRecordingCaptureModeLocked() && _recordedFrames.Count > 0;
                    if (preservedPlayback)
                    {
                        // The last frame's playback time becomes the timeline position shown after
                        // the stop.
                        latestTimeSeconds = _recordedFrames[_recordedFrames.Count - 1].PlaybackTimeSeconds;
                        playbackDurationSeconds = ResolveRecordedPlaybackDurationSecondsLocked(latestTimeSeconds);
                    }

                    // The three dynamic-transform handlers are removed and their per-frame
                    // transform, id and dirty state are cleared.
                    _conduit.DynamicTransformChanged -= UpdateDynamicAnalysis;
                    _conduit.DynamicTransformFrameStarted -= BeginDynamicAnalysisFrame;
                    _conduit.DynamicTransformFrameEnded -= EndDynamicAnalysisFrame;
                    _dynamicAnalysisMeshTransforms.Clear();
                    _dynamicAnalysisIdsThisFrame.Clear();
                    _dynamicAnalysisFrameDirty = false;

                    // Surface flowlines are always turned off. Particles survive only when
                    // preserveStreamlines is set.
                    if (_surfaceFlowlinesActive)
                        DisableSurfaceFlowlinesLocked();
                    if (!preserveStreamlines)
                        DisableParticlesLocked();
                    if (!preserveWindComfortResults)
                        ClearWindComfortAssessmentCache();

                    if (_solver != null)
                    {
                        // Both comfort callbacks are cleared before the solver stops and is
                        // disposed.
                        _solver.SetWindComfortProgressCallback(null);
                        _solver.SetWindComfortLogCallback(null);
                        _solver.StopSimulation();
                        // The conduit keeps the old solver until a new one replaces it when the
                        // last image stays on screen.
                        if (clearDisplayedResults)
                            _conduit.DetachSolver();
                        // The solver is always disposed and nulled. Code elsewhere that checks for
                        // a null solver, such as RefreshConduitProbeLevels, then skips its work.
                        _solver.Dispose();
                        _solver = null;
                    }

                    // A full clear happens only when results are not kept and no playback was
                    // preserved. It resets playback, clears and disables the conduit, and drops
                    // the statistics buffer.
                    if (clearDisplayedResults && !preservedPlayback)
                    {
                        ResetRecordingPlayback(useInteropTexture: true);
                        _conduit.ClearData();
                        _conduit.Enabled = false;
                        _statsFieldBuffer = null;
                    }
                    else if (preservedPlayback && _displayedFrame != null)
                    {
                        // With kept playback the displayed frame is presented again from managed
                        // pixels, because the solver that drew the live texture is gone.
                        UpdateManagedPresentationLocked(_displayedFrame);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is caught so the UI stage below still runs and onStopped is still
                // called.
                stopError = ex;
            }

            RecordSimulationStopStage("ui");
            // All binding changes happen on the UI thread. This stage is recorded before the post,
            // so its timing covers the wait for the UI thread.
            RhinoApp.InvokeOnUiThread(() =>
            {
                try
                {
                    IsPaused.Active = false;
                    if (!preserveUiRunningState)
                        IsSimulationRunning.Active = false;
                    // The live metric resets on every stop path.
                    LiveMetric.CurrentValue = 0;

                    if (preservedPlayback)
                    {
                        // The saved recording is shown from its last frame, scrubbing.
                        RegisterRecordingEntryIfNeeded(latestTimeSeconds, playbackDurationSeconds);
                        // The flag is set only around the timeline write, the same pattern
                        // FollowRecordedFrameLocked uses. Afterwards the view switches to
                        // scrubbing, with live off.
                        _isLiveFollowing = true;
                        TimelinePosition.CurrentValue = latestTimeSeconds;
                        _isLiveFollowing = false;
                        _isScrubbing = true;
                        IsLive.Active = false;
                    }
                    else if (clearDisplayedResults)
                    {
                        ClearStatistics();
                    }

                    // Capture is turned off on every stop path, so a later run has to request
                    // recording again.
                    _recordingCaptureEnabled = false;
                }
                catch (Exception ex)
                {
                    // ??= keeps an error from the solver stage ahead of one raised here.
                    stopError ??= ex;
                }
                finally
                {
                    // The error is logged here only when there is no callback, because
                    // CompleteQueuedSimulationStop logs it itself.
                    if (stopError != null && onStopped == null)
                        RhinoApp.WriteLine("Wind Simulation Stop Error: " + stopError.Message);
                    onStopped?.Invoke(stopError);
                    // A redraw is requested even after an error, so the viewport shows what the
                    // stop left.
                    RequestViewportRedraw();
                }
            });
        }

        /// <summary>
        /// The conduit is marked active before the timer starts, and StopSimulationRefreshTimer
        /// undoes this in reverse order.
        /// </summary>
        private void StartSimulationRefreshTimer()
        {
            _conduit.SetSimulationRefreshActive(true);
            _timer.Start();
        }

        /// <summary>
        /// The timer stops first, so no tick arrives after the conduit is marked inactive.
        /// </summary>
        private void StopSimulationRefreshTimer()
        {
            _timer.Stop();
            _conduit.SetSimulationRefreshActive(false);
        }

        private bool IsOfflineSurfaceRecordingModeLocked()
        {
            // Recording mode records surface frames only; flowlines stay live.
            return IsRecordingMode.Active && !StreamlinesMode.Active;
        }

        /// <summary>
        /// Capture needs both the per-run request flag and offline surface recording mode, which
        /// excludes streamlines.
        /// </summary>
        private bool IsRecordingCaptureModeLocked()
        {
            return _recordingCaptureEnabled && IsOfflineSurfaceRecordingModeLocked();
        }

        /// <summary>
        /// Every redraw request in this partial class goes through this one scheduler call.
        /// </summary>
        private void RequestViewportRedraw()
        {
            AnalysisViewportUpdateScheduler.RequestRedraw(null, false, true);
        }

        /// <summary>
        /// The debouncer is created on first use. Each call within 150 ms restarts its countdown,
        /// so RefreshLiveStatistics runs once on the UI thread after the calls stop.
        /// </summary>
        private void ScheduleLiveStatisticsRefresh()
        {
            (_statsRefreshDebounce ??= new UiDebouncer(150, RefreshLiveStatistics)).Schedule();
        }

        /// <summary>
        /// A paused solver gets no ticks, so a display change is presented once here.
        /// </summary>
        private void RefreshPausedLivePresentation()
        {
            // Only a paused, running simulation needs this; a running unpaused one presents on
            // each tick.
            if (!_isRunning || !IsPaused.Active)
                return;

            AnalysisStatisticsResult statistics = null;
            bool publishStatistics = false;
            bool redrawViewports = false;
            lock (_solverLock)
            {
                // Returns while holding the lock when the managed surface presentation is active,
                // because that path draws from recorded pixels rather than the solver.
                if (_solver == null || ShouldUseManagedSurfacePresentationLocked())
                    return;

                // Passing true as finishingThisTick makes the solver refresh its display buffers
                // before drawing.
                UpdateLiveDirectPresentationLocked(ref statistics, ref publishStatistics, ref redrawViewports, true);
            }

            // Statistics are published and the redraw requested after the solver lock is released.
            if (publishStatistics && statistics != null)
                PublishStatistics(statistics);
            if (redrawViewports)
                RequestViewportRedraw();
        }

        /// <summary>
        /// Live presentation: the solver draws the surface texture (or the streamline trails) on
        /// the device for the conduit, and the statistics are read from the probes. A finishing
        /// tick first asks the solver to refresh its display buffers with the final results.
        /// </summary>
        private void UpdateLiveDirectPresentationLocked(
            ref AnalysisStatisticsResult statistics,
            ref bool publishStatistics,
            ref bool redrawViewports,
            bool finishingThisTick)
        {
            if (_solver == null)
                return;

            // The display-buffer refresh comes before any generation, so the texture and trails
            // use the final results.
            if (finishingThisTick)
                _solver.RequestDisplayRefresh();

            // Trails are drawn in streamlines mode or while surface flowlines are active, but only
            // when at least one particle exists.
            if (StreamlinesMode.Active || _surfaceFlowlinesActive)
            {
                if (_activeParticleCount > 0)
                {
                    _solver.GenerateTrailsOnGPU((ulong)_activeParticleCount, _activeTrailLength);
                    _conduit.MarkTrailFrameReady();
                }
            }

            // The surface texture is skipped in streamlines mode and before a grid size is known.
            // Statistics are built only with the texture.
            if (!StreamlinesMode.Active && _gridWidth > 0 && _gridHeight > 0)
            {
                GetLiveTextureRange(out float minValue, out float maxValue);
                _solver.GenerateTextureOnGPU(_gridWidth, _gridHeight, minValue, maxValue);
                _conduit.MarkTextureFrameReady();

                statistics = BuildLiveStatisticsLocked();
                publishStatistics = statistics != null;
            }

            // A redraw is requested whenever a solver exists, even if neither trails nor a texture
            // were generated.
            redrawViewports = true;
        }

        // The value range the solver maps onto the colour table: UTCI in degrees, comfort
        // classes on 0..1, speed-up as a ratio, velocity in m/s.
        private void GetLiveTextureRange(out float minValue, out float maxValue)
        {
            // UTCI takes precedence over comfort, and comfort over speed-up. For example, with
            // both UtciMode and WindComfortMode active, the UTCI gradient range is used. Speed-up
            // is ignored in streamlines mode.
            if (UtciMode.Active)
            {
                minValue = (float)UtciGradient.MinValue.CurrentValue;
                maxValue = (float)UtciGradient.MaxValue.CurrentValue;
            }
            else if (WindComfortMode.Active)
            {
                minValue = 0f;
                maxValue = 1f;
            }
            else if (SpeedupMode.Active && !StreamlinesMode.Active)
            {
                minValue = (float)MinSpeedup.CurrentValue;
                maxValue = (float)MaxSpeedup.CurrentValue;
            }
            else
            {
                minValue = (float)MinVelocity.CurrentValue;
                maxValue = (float)MaxVelocity.CurrentValue;
            }
        }

        /// <summary>
        /// Shows a newly captured recording frame, following the timeline while live.
        /// </summary>
        private void FollowRecordedFrameLocked(
            WindFrameSnapshot frame,
            ref AnalysisStatisticsResult statistics,
            ref bool publishStatistics,
            ref bool redrawViewports)
        {
            // The frame becomes the displayed one, and its index is the newest captured frame's
            // position in _recordedFrames.
            _displayedFrame = frame;
            _lastDisplayedFrameIndex = _recordedFrames.Count - 1;
            _displayedTimelineFrameIndex = frame.PlaybackFrameIndex;
            UpdateManagedPresentationLocked(frame);
            statistics = BuildRecordedStatistics(frame);
            publishStatistics = statistics != null;
            redrawViewports = true;

            double timeSeconds = frame.PlaybackTimeSeconds;
            // The timeline is moved on the UI thread. The captured time keeps the lambda from
            // reading the frame later.
            RhinoApp.InvokeOnUiThread(() =>
            {
                _isLiveFollowing = true;
                TimelinePosition.CurrentValue = timeSeconds;
                _isLiveFollowing = false;
            });
        }

        /// <summary>
        /// RGBA pixels of a surface frame, coloured with the gradient of its kind over the range
        /// the live display uses. Probes outside the analysis are transparent and excluded probes
        /// take the excluded colour.
        /// </summary>
        private byte[] CreateDisplayPixels(WindFrameSnapshot frame, bool? speedupModeOverride = null)
        {
            int count = frame.Width * frame.Height;
            // An empty array comes back when the frame has no cells, its values cannot be
            // resolved, or fewer values than cells exist.
            if (count <= 0 || !TryGetResolvedFrameValuesLocked(frame, out float[] values) || values.Length < count)
                return Array.Empty<byte>();

            // The override lets a caller force or suppress speed-up colouring regardless of the
            // current mode bindings.
            bool speedup = speedupModeOverride ?? (SpeedupMode.Active && !StreamlinesMode.Active);
            GradientBinding gradient;
            float minValue;
            float maxValue;
            float scale = 1f;
            switch (frame.Kind)
            {
                case RecordedFieldKind.Utci:
                    gradient = UtciGradient;
                    minValue = (float)UtciGradient.MinValue.CurrentValue;
                    maxValue = (float)UtciGradient.MaxValue.CurrentValue;
                    break;
                case RecordedFieldKind.Comfort:
                case RecordedFieldKind.NenComfortAndSafety:
                    gradient = ComfortGradient;
                    minValue = 0f;
                    maxValue = 1f;
                    break;
                default:
                    gradient = speedup ? SpeedupGradient : Gradient;
                    minValue = (float)(speedup ? MinSpeedup.CurrentValue : MinVelocity.CurrentValue);
                    maxValue = (float)(speedup ? MaxSpeedup.CurrentValue : MaxVelocity.CurrentValue);
                    // Speed-up is the probe speed over the inlet speed; no inlet gives zero.
                    if (speedup)
                        scale = InletVelocity.CurrentValue > 0.0 ? 1f / (float)InletVelocity.CurrentValue : 0f;
                    break;
            }

            // The colour table has COLOR_TABLE_SIZE entries and is passed with the gradient's
            // filter range and _mutedColor to ApplyFilter before lookup.
            Color[] colors = gradient.ToArray(COLOR_TABLE_SIZE);
            GradientBinding.ApplyFilter(colors, gradient.FilterStart.CurrentValue, gradient.FilterEnd.CurrentValue, _mutedColor);
            // A range with max at or below min uses a span of 1, which avoids dividing by zero.
            float span = maxValue > minValue ? maxValue - minValue : 1f;
            // A new array is all zeros, so any pixel not written stays fully transparent.
            var pixels = new byte[count * 4];
            for (int i = 0; i < count; i++)
            {
                float value = values[i];
                if (float.IsNaN(value) || float.IsInfinity(value) || !IsSurfaceProbeIncluded(i))
                {
                    // Cells outside every surface stay transparent; excluded probes on a surface
                    // are marked.
                    if (_surfaceRasterProbeMask != null && i < _surfaceRasterProbeMask.Length && _surfaceRasterProbeMask[i])
                        WritePixel(pixels, i, _excludedProbeColor);
                    continue;
                }

                // Example: speed-up with an inlet of 5 m/s gives a scale of 0.2. A probe at 7.5
                // m/s maps to 1.5, and over a 0..2 range t is 0.75. With a 256-entry table the
                // colour index is round(0.75 × 255), which is 191.
                float t = Math.Clamp((value * scale - minValue) / span, 0f, 1f);
                WritePixel(pixels, i, colors[(int)MathF.Round(t * (colors.Length - 1))]);
            }

            return pixels;
        }

        private static void WritePixel(byte[] pixels, int index, Color color)
        {
            // Four bytes per pixel in R, G, B, A order; index 10 writes bytes 40 to 43.
            int p = index * 4;
            pixels[p] = color.R;
            pixels[p + 1] = color.G;
            pixels[p + 2] = color.B;
            pixels[p + 3] = color.A;
        }

        /// <summary>
        /// The display state the managed pixels of a frame depend on.
        /// </summary>
        private int ComputeManagedPresentationStateHash(WindFrameSnapshot frame, long timelineFrameIndex)
        {
            // Seeded with 17 and combined through CombineHash, which multiplies by 31. The hash
            // covers every binding the managed pixels read, so any change to one gives a new
            // value.
            int hash = 17;
            CombineHash(frame.Kind, ref hash);
            CombineHash(timelineFrameIndex, ref hash);
            CombineHash(IsNenSafetyDisplay, ref hash);
            CombineHash(SpeedupMode.Active && !StreamlinesMode.Active, ref hash);
            CombineHash(AverageResults.Active, ref hash);
            CombineHash(InletVelocity.CurrentValue, ref hash);
            CombineHash(MinVelocity.CurrentValue, ref hash);
            CombineHash(MaxVelocity.CurrentValue, ref hash);
            CombineHash(MinSpeedup.CurrentValue, ref hash);
            CombineHash(MaxSpeedup.CurrentValue, ref hash);
            CombineHash(UtciGradient.MinValue.CurrentValue, ref hash);
            CombineHash(UtciGradient.MaxValue.CurrentValue, ref hash);
            // A new colour table is built whenever a gradient or its filter changes.
            CombineHash(_colorTableFlat, ref hash);
            return hash;
        }

        /// <summary>
        /// One level byte per grid cell, passed to the conduit only when the solver fills the
        /// buffer.
        /// </summary>
        private void RefreshConduitProbeLevels()
        {
            if (_solver == null || _gridWidth <= 0 || _gridHeight <= 0)
                return;

            var levels = new byte[_gridWidth * _gridHeight];
            if (_solver.TryGetSelectedPointLevels(levels))
                _conduit.SetProbeLevels(levels, _gridWidth, _gridHeight);
        }

        private void AmrParameter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes to the Active or CurrentValue properties matter; other property
            // notifications are ignored.
            if (e.PropertyName != nameof(BooleanBinding.Active) && e.PropertyName != nameof(NumericalBinding.CurrentValue))
                return;

            // The adaptive grid is fixed when the solver is built, so a running solver is rebuilt.
            if (_isRunning)
                RebuildSolver(WindComfortMode.Active);
        }

        /// <summary>
        /// A change to the display toggle needs only a redraw, not a rebuild.
        /// </summary>
        private void DisplayPointCloud_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BooleanBinding.Active))
                RequestViewportRedraw();
        }

        /// <summary>
        /// Turns the adaptive grid on for the new solver. Returns false when AMR is off or the
        /// solver refuses it, and the solver then runs its uniform grid.
        /// </summary>
        private bool ApplyAmrParamsToSolverLocked()
        {
            // False here, or after a refused request, leaves the new solver on its uniform grid.
            if (_solver == null || !AMRMode.Active)
                return false;

            // The level count binding is truncated from double to int.
            if (_solver.TryEnableAmr((int)AMRLevelCount.CurrentValue, out string? failureReason))
                return true;

            RhinoApp.WriteLine("Wind Simulation: adaptive grid unavailable (" + failureReason + ").");
            return false;
        }

        /// <summary>
        /// Peak memory of the adaptive grid. It fails when the estimate fails or the unsigned byte
        /// count does not fit in a long, leaving peakBytes at 0.
        /// </summary>
        private bool TryEstimateAmrPeakBytes(double simWidth, double simDepth, double simHeight, double cellsPerMeter, double unitScale, out long peakBytes)
        {
            peakBytes = 0L;
            if (!LBMManager.TryEstimateAmrMemory(simWidth, simDepth, simHeight, cellsPerMeter, unitScale, (int)AMRLevelCount.CurrentValue, out ulong bytes) ||
                bytes > long.MaxValue)
                return false;

            peakBytes = (long)bytes;
            return true;
        }

        private void ReportAmrGridLocked(WindSolverBudget budget)
        {
            // Reports one line per level and stops at the first level the solver cannot describe.
            for (int level = 0; level < budget.AmrLevelCount; level++)
            {
                if (!_solver.TryGetAmrLevelInfo(level, out LBMManager.AmrLevelInfo info))
                    break;

                RhinoApp.WriteLine($"Level {level}: {info.DimX} x {info.DimY} x {info.DimZ}, {info.CellSizeMeters:F2}m cells, {info.ActiveCells:N0} active");
            }
        }

        private void ReportAmrUniformFallbackLocked(WindSolverBudget budget)
        {
            RhinoApp.WriteLine($"Adaptive grid not active: uniform grid {_solver.GridWidth} x {_solver.GridDepth} x {_solver.GridHeight} instead of {budget.AmrLevelCount} levels.");
        }

        private static string FormatAmrCapacityMessage(WindSolverBudget budget)
        {
            return $"Adaptive grid needs about {FormatGigabytes(budget.PeakBytes)} of the {FormatGigabytes(budget.GpuBudgetBytes)} available on {FormatGpuDescription(budget)}.";
        }

        private static string BuildAmrGpuLimitMessage(long requiredBytes, long availableBytes)
        {
            return "Requested adaptive wind grid is too large to fit on your GPU.\n\n" +
                   $"It needs about {FormatGigabytes(requiredBytes)} of GPU memory; " +
                   "about " + FormatGigabytes(availableBytes) + " is currently available for the solver.\n\n" +
                   "Increase voxel size, use fewer resolution steps, or reduce the simulation domain.";
        }

        /// <summary>
        /// A blank name shows as "Default material". A matching preset supplies its display name;
        /// otherwise the raw name is shown, followed by the temperature to one decimal.
        /// </summary>
        internal static string FormatMaterialSurfaceTemperature(string? materialName, double surfaceTempC)
        {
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

            // Hits on analysis surfaces, and engine ids with no document object, give no
            // temperature.
            if (IsAnalysisEngineId(hitEngineId) || !TryGetObjectId(hitEngineId, out var objectId))
                return false;

            if (!TryGetContextSurfaceTemperature(objectId, worldPoint, hitEngineId, faceId, pickDirection, out surfaceTempC))
                return false;

            materialName = GetAssignedMaterialName(objectId);
            return true;
        }

        /// <summary>
        /// Combines clamped material properties, the sunlit fraction, the nearest probe's sky view
        /// and environment radiosity, and the face normal when one is found. Returns false for
        /// trees and non-finite results.
        /// </summary>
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

            // Albedo, evaporative fraction and opacity are clamped to 0..1 before use.
            var albedo = Math.Clamp(props.Albedo, 0.0, 1.0);
            var evaporativeFraction = Math.Clamp(props.EvaporativeFraction, 0.0, 1.0);
            var opacity = Math.Clamp(props.Opacity, 0.0, 1.0);

            // The sun vector is refreshed before it is used for both the occlusion trace and the
            // incidence angle.
            UpdateSunVector();
            var hasNormal = TryGetHitFaceNormal(objectId, faceId, pickDirection, out var normal);
            var sunlitFraction = EstimateSunlitFraction(worldPoint, hitEngineId, normal);
            EstimateProbeSurroundings(worldPoint, out var skyViewFactor, out var environmentRadiosity);

            double incidentShortwave;
            double sourceIrradiance;
            // With a normal, the direct term is scaled by the sunlit fraction times the cosine of
            // incidence, which is zero for faces turned away. The sky share comes from the
            // normal's vertical component. Without a normal, global horizontal irradiance is used
            // instead.
            if (hasNormal)
            {
                var rayDirection = new Vector3d(_currentSunVector.X, _currentSunVector.Y, _currentSunVector.Z);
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
            // NaN or infinite temperatures make the call fail rather than show.
            return double.IsFinite(surfaceTempC);
        }

        /// <summary>
        /// Reads the "SyrarixMaterial" user string from the object's attributes. A missing object,
        /// a missing key or a blank value gives null.
        /// </summary>
        private static string? GetAssignedMaterialName(Guid objectId)
        {
            var obj = RhinoDoc.ActiveDoc?.Objects.FindId(objectId);
            if (obj == null)
                return null;

            var dict = obj.Attributes.UserDictionary;
            if (!dict.ContainsKey("SyrarixMaterial"))
                return null;

            var materialName = dict.GetString("SyrarixMaterial");
            return string.IsNullOrWhiteSpace(materialName) ? null : materialName;
        }

        private double EstimateSunlitFraction(Point3d worldPoint, uint hitEngineId, Vector3d faceNormal)
        {
            // A sun at or below the horizon gives no sunlight.
            if (_currentSunVector.Z <= 0f)
                return 0.0;

            var sun = new Vector3d(_currentSunVector.X, _currentSunVector.Y, _currentSunVector.Z);
            if (!sun.Unitize())
                return 0.0;

            // A face turned away from the sun, with a dot product of at most 1e-6, is shaded
            // without tracing.
            if (faceNormal.IsValid && !faceNormal.IsTiny() && faceNormal * sun <= 0.000001)
                return 0.0;

            return TraceSunlitFraction(worldPoint, hitEngineId, faceNormal, sun);
        }

        /// <summary>
        /// Marches a ray toward the sun. Hits on the picked object itself or on analysis surfaces
        /// are stepped past, and any other hit returns 0. The result is 1 when the analysis is
        /// running, no ray manager exists, the ray escapes, 16 steps pass, or an exception is
        /// thrown.
        /// </summary>
        private double TraceSunlitFraction(Point3d worldPoint, uint hitEngineId, Vector3d faceNormal, Vector3d sun)
        {
            if (IsAnalysisRunning || OptixManager == null)
                return 1.0;

            try
            {
                var offsetOrigin = ToScenePoint(worldPoint);
                // The offset is 2 cm in metres, converted to model units. For example, in
                // millimetres (0.001 m per unit) it becomes 20 units.
                var offsetDistanceWorld = 0.02;
                var activeDoc = RhinoDoc.ActiveDoc;
                if (activeDoc is not null)
                {
                    var metersPerUnit = RhinoMath.MetersPerUnit(activeDoc.ModelUnitSystem);
                    if (metersPerUnit > 1.0e-12)
                        offsetDistanceWorld = 0.02 / metersPerUnit;
                }

                // The origin is lifted off the surface along the normal, or along the sun
                // direction without one, so the first hit is not the starting surface.
                if (faceNormal.IsValid && !faceNormal.IsTiny())
                    offsetOrigin += faceNormal * offsetDistanceWorld;
                else
                    offsetOrigin += sun * offsetDistanceWorld;

                var origin = new[] { (float)offsetOrigin.X, (float)offsetOrigin.Y, (float)offsetOrigin.Z };
                var rayDirection = new[] { (float)sun.X, (float)sun.Y, (float)sun.Z };
                var tNear = 0f;

                for (var step = 0; step < 16; step++)
                {
                    RayHit hit = OptixManager.IntersectSingle(origin, rayDirection, tNear, float.PositiveInfinity);
                    if (!hit.hit)
                        return 1.0;

                    if (hit.meshId == hitEngineId || IsAnalysisEngineId(hit.meshId))
                    {
                        // The next search starts past this hit by at least
                        // SurfaceSunOcclusionStep, or by a margin proportional to the hit distance
                        // when that is larger.
                        tNear = hit.tfar + Math.Max(SurfaceSunOcclusionStep, hit.tfar * WindUvRasterHitMargin);
                        continue;
                    }

                    return 0.0;
                }

                return 1.0;
            }
            catch
            {
                return 1.0;
            }
        }

        /// <summary>
        /// A linear scan over all analysis surfaces.
        /// </summary>
        private bool IsAnalysisEngineId(uint engineId)
        {
            for (var i = 0; i < _analysisSurfaceStates.Count; i++)
            {
                if (_analysisSurfaceStates[i].EngineId == engineId)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the picked triangle from the cached mesh's raw buffers: three uint indices per
        /// face and three floats per vertex, with the face and vertex indices checked against the
        /// counts. A degenerate triangle fails Unitize.
        /// </summary>
        private unsafe bool TryGetHitFaceNormal(Guid objectId, uint faceId, Vector3d pickDirection, out Vector3d normal)
        {
            normal = Vector3d.Unset;

            if (!TryGetMesh(objectId, out var cachedMesh) || cachedMesh?.CoreMesh == null)
                return false;

            var coreMesh = cachedMesh.CoreMesh;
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
            if (!normal.Unitize())
                return false;

            // The normal is flipped to face the viewer. For example, with a pick direction of
            // (0,0,-1) and a normal of (0,0,-1), the dot product is 1, so the normal becomes
            // (0,0,1).
            if (pickDirection.IsValid && !pickDirection.IsTiny() && normal * pickDirection > 0.0)
                normal = -normal;

            return true;
        }

        private void EstimateProbeSurroundings(Point3d worldPoint, out double skyViewFactor, out double environmentRadiosity)
        {
            skyViewFactor = 1.0;
            environmentRadiosity = 0.0;

            // TryEnter does not block: if another thread holds the solver lock, the defaults of
            // full sky view and zero radiosity are kept.
            if (!Monitor.TryEnter(_solverLock))
                return;

            try
            {
                var svf = GetCurrentSvf();
                if (svf is null || _probePositionsWorld is null)
                    return;

                if (!TryFindNearestProbeIndexLocked(worldPoint, out var bestIndex, out var bestDistanceSq))
                    return;

                // The probe must lie within the larger of the cell size times the mesh offset
                // constant and the document's absolute tolerance; farther probes are ignored.
                var tolerance = Math.Max(
                    GetCurrentWindCellSizeUnits() * DomainAnalysisMeshOffsetMeters,
                    RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.0);
                if (bestDistanceSq > tolerance * tolerance)
                    return;

                if (bestIndex >= svf.Length)
                    return;

                skyViewFactor = Math.Clamp(svf[bestIndex], 0.0, 1.0);

                // The radiance lock is taken while the solver lock is held, so this path acquires
                // the solver lock first, then the radiance lock.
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
        /// A brute-force nearest search over the probes in the surface mask, three coordinates per
        /// probe, limited to the smaller of the grid size and the stored position count. On a tie
        /// the first probe found is kept.
        /// </summary>
        private bool TryFindNearestProbeIndexLocked(Point3d worldPoint, out int probeIndex, out double bestDistanceSq)
        {
            probeIndex = -1;
            bestDistanceSq = double.MaxValue;
            if (_probePositionsWorld == null || _gridWidth <= 0 || _gridHeight <= 0)
                return false;

            var scenePoint = ToScenePoint(worldPoint);
            var vertexCount = Math.Min(_gridWidth * _gridHeight, _probePositionsWorld.Length / 3);
            for (var i = 0; i < vertexCount; i++)
            {
                if (_surfaceRasterProbeMask != null && (i >= _surfaceRasterProbeMask.Length || !_surfaceRasterProbeMask[i]))
                    continue;

                var baseIdx = i * 3;
                var dx = _probePositionsWorld[baseIdx] - scenePoint.X;
                var dy = _probePositionsWorld[baseIdx + 1] - scenePoint.Y;
                var dz = _probePositionsWorld[baseIdx + 2] - scenePoint.Z;
                var distanceSq = dx * dx + dy * dy + dz * dz;
                if (distanceSq >= bestDistanceSq)
                    continue;

                probeIndex = i;
                bestDistanceSq = distanceSq;
            }

            return probeIndex >= 0;
        }

        private static readonly Color _excludedProbeColor = Color.Black;
        private static readonly float[] FALLBACK_UTCI_STATS_BREAKPOINTS = [-10, 0, 9, 26, 32, 38, 46];
        /// <summary>
        /// A grey with alpha 60, given to ApplyFilter in CreateDisplayPixels.
        /// </summary>
        private static readonly Color _mutedColor = Color.FromArgb(60, 128, 128, 128);
        private static readonly object NativeGumballRefreshLock = new();
        private static readonly HashSet<Guid> PendingNativeGumballRefreshIds = new();
        /// <summary>
        /// Used with the "N" format, it gives whole numbers with space-separated thousands, such as
        /// 12345 shown as "12 345".
        /// </summary>
        private static readonly NumberFormatInfo DomainDimensionFormat = new()
        {
            NumberGroupSeparator = " ",
            NumberGroupSizes = [3],
            NumberDecimalDigits = 0,
        };

        private bool IsUsableAnalysisObject(RhinoObject obj) => obj != null && CanUseAsAnalysisMesh(obj);

        /// <summary>
        /// Multiplies by 31 and adds the value's hash, with null counting as 0. Value types are
        /// boxed before GetHashCode is called.
        /// </summary>
        private static void CombineHash(object? value, ref int accumulator)
        {
            accumulator = (accumulator * 31) + (value?.GetHashCode() ?? 0);
        }

        /// <summary>
        /// An entry counts as registered if its runtime id is in either the analysis mesh map or
        /// the runtime mesh map.
        /// </summary>
        private bool IsRuntimeEntryRegistered(RuntimeAnalysisObjectAddEntry entry) =>
            AnalysisMeshesContainsKey(entry.RuntimeId) || _runtimeAnalysisMeshes.ContainsKey(entry.RuntimeId);

        /// <summary>
        /// A recorded surface frame whose values can be held in memory, at a spill offset, or at a
        /// persisted index; each state has its own Has property. MarkPersisted records the offset
        /// and drops the in-memory array. ValueByteCount uses a long, so a 4096 × 4096 frame gives
        /// 67,108,864 bytes.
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

        /// <summary>
        /// Per analysis surface state, matched by EngineId in IsAnalysisEngineId. It holds the
        /// raster size and atlas position, probe spacing and offsets, valid probe indices and
        /// points, transforms, bounds, and meshes for display and picking.
        /// </summary>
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

        /// <summary>
        /// Grid size, cell limits, device details and memory figures for a solver build. The report
        /// and message helpers above read its level count and byte counts.
        /// </summary>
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

        /// <summary>
        /// The editable state of a runtime analysis mesh. The persisted record stores the same
        /// fields with the mesh as JSON text, and the undo state holds them as init-only values.
        /// </summary>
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

        /// <summary>
        /// One undo step for adding runtime analysis objects, holding all entries added together.
        /// </summary>
        private sealed class RuntimeAnalysisObjectAddUndoState
        {
            public required List<RuntimeAnalysisObjectAddEntry> Entries { get; init; }
        }

        /// <summary>
        /// A trailing-edge debouncer: each Schedule restarts a one-shot timer, and the action runs
        /// on the UI thread once the delay passes with no new call.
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
                        // The period is Timeout.Infinite, so the timer fires once per countdown.
                        _timer = new Timer(OnElapsed, null, _delayMs, Timeout.Infinite);
                        return;
                    }

                    // Changing the due time restarts the countdown, so repeated calls push the
                    // action back.
                    _timer.Change(_delayMs, Timeout.Infinite);
                }
            }

            /// <summary>
            /// Runs on a pool thread. The pending flag is cleared under the gate, and the action is
            /// sent to the UI thread after the lock is released.
            /// </summary>
            private void OnElapsed(object? state)
            {
                lock (_gate)
                {
                    if (!_pending || _disposed)
                        return;

                    _pending = false;
                }

                RhinoApp.InvokeOnUiThread(_action);
            }

            /// <summary>
            /// The timer is disposed outside the gate. A callback already queued finds _disposed
            /// set and does nothing.
            /// </summary>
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
