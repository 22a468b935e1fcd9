/*
 * Turns live edits to wind direction, inlet speed, streamline settings and wind-comfort options
 * into changes on the running solver. Slider edits are debounced on thread-pool timers, then sent
 * to the UI thread. Under a lock, a version counter is captured, and it is checked again before
 * the change is applied, so a callback made stale by a newer edit, a cancel or a dispose does
 * nothing. Heavier display work runs on background tasks under _solverLock. Each task first
 * re-checks that the same solver is still running. A wind-comfort study is requested by setting a
 * pending flag and is started only once the solver is at target resolution; on completion the
 * speed ratios are assessed against three comfort standards in the background, and the cached
 * values of the selected standard are pushed back to the solver.
 */
namespace syrarix
{
    using syrarix.Data;
    using syrarix.Data.Interfaces;
    using syrarix.Core;
    using syrarix.Core.Geometry;
    using syrarix.SceneGeneration;
    using syrarix.Utils;
    using Rhino;
    using Rhino.Geometry;
    using Rhino.UI;
    using System;
    using System.Collections.Generic;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Threading;

    internal partial class WindManager : AnalysisManager, IWindManager
    {
        /// <summary>
        /// Bumping _resolutionRebuildVersion invalidates any idle handler that has already captured
        /// the old version. The timer is only stopped, not disposed, so a later schedule can reuse
        /// it.
        /// </summary>
        private void CancelPendingResolutionRebuild()
        {
            lock (_resolutionRebuildLock)
            {
                _resolutionEditActive = false;
                _resolutionEditPending = false;
                _resolutionRebuildPending = false;
                _resolutionRebuildVersion++;
                _resolutionRebuildTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// The timer reference is taken and nulled under the lock, so no other path can reschedule
        /// it. It is disposed after the lock is released.
        /// </summary>
        private void DisposeResolutionRebuildTimer()
        {
            System.Threading.Timer timerToDispose;
            lock (_resolutionRebuildLock)
            {
                _resolutionRebuildPending = false;
                _resolutionRebuildVersion++;
                timerToDispose = _resolutionRebuildTimer;
                _resolutionRebuildTimer = null;
            }
            timerToDispose?.Dispose();
        }

        /// <summary>
        /// Timer callback on a thread-pool thread. It reads and clears the pending flag and
        /// captures the version in one locked step, then hands the rebuild to the UI thread. The
        /// rebuild runs there on the next Rhino idle rather than at once.
        /// </summary>
        private void OnResolutionRebuildTimerElapsed(object state)
        {
            int rebuildVersion;
            bool pending;
            lock (_resolutionRebuildLock)
            {
                pending = _resolutionRebuildPending;
                _resolutionRebuildPending = false;
                rebuildVersion = _resolutionRebuildVersion;
            }

            if (!pending || _isDisposed)
                return;

            RhinoApp.InvokeOnUiThread(new Action(() => QueueResolutionRebuildOnIdle(rebuildVersion)));
        }

        /// <summary>
        /// Registers a one-shot Idle handler that unsubscribes itself before doing anything.
        /// Example: version 5 is captured, then CancelPendingResolutionRebuild raises it to 6
        /// before idle; the handler sees 5 ≠ 6 and returns without rebuilding.
        /// </summary>
        private void QueueResolutionRebuildOnIdle(int rebuildVersion)
        {
            if (_isDisposed)
                return;

            EventHandler handler = null;
            handler = (s, e) =>
            {
                RhinoApp.Idle -= handler;

                lock (_resolutionRebuildLock)
                {
                    if (rebuildVersion != _resolutionRebuildVersion)
                        return;
                }

                if (_isDisposed || !_isRunning)
                    return;

                RebuildSolver(WindComfortMode.Active);
            };

            RhinoApp.Idle += handler;
        }

        #region Property Changed Handlers

        /// <summary>
        /// Reacts only to CurrentValue. When the solver is stopped, the managed wind-direction
        /// objects are rotated straight away. When it is running, the change is debounced and
        /// flagged as a direction change.
        /// </summary>
        private void AnalysisMeshRotation_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "CurrentValue")
                return;

            // Runs before the running check, so the averaged results are discarded on both paths.
            ResetAverageCachesForRuntimeParameterChange();

            if (!_isRunning)
            {
                RotateManagedWindDirectionObjectsToCurrentDirection();
                return;
            }

            ScheduleInletParameterUpdate(directionChanged: true);
        }

        /// <summary>
        /// Reference-velocity slider handler. The value is debounced; when the running iteration loop
        /// can consume the parameters without rebuilding, Apply changes the live inlet in place.
        /// </summary>
        private void InletVelocity_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "CurrentValue")
                return;

            // With no running solver there is nothing to update beyond the cleared averages.
            ResetAverageCachesForRuntimeParameterChange();

            if (!_isRunning)
                return;

            ScheduleInletParameterUpdate(directionChanged: false);
        }

        /// <summary>
        /// Tries the solver lock without waiting. If the lock is busy, the reset is deferred to a
        /// task that blocks on the lock, so this handler never waits on it.
        /// </summary>
        private void ResetAverageCachesForRuntimeParameterChange()
        {
            if (System.Threading.Monitor.TryEnter(_solverLock))
            {
                try { ResetAverageCachesForRuntimeParameterChangeLocked(); }
                finally { System.Threading.Monitor.Exit(_solverLock); }
            }
            else
            {
                System.Threading.Tasks.Task.Run(() =>
                {
                    lock (_solverLock)
                        ResetAverageCachesForRuntimeParameterChangeLocked();
                });
            }
        }

        /// <summary>
        /// Each call restarts the one-shot timer, so the update fires only once the value has been
        /// still for INLET_PARAM_DEBOUNCE_MS. The direction flag is sticky: after a rotation then a
        /// speed change inside one burst, the update is still applied as a direction change.
        /// </summary>
        private void ScheduleInletParameterUpdate(bool directionChanged)
        {
            if (_isDisposed)
                return;

            lock (_inletParamLock)
            {
                _inletParamPending = true;
                if (directionChanged)
                    _inletParamDirectionChanged = true;
                _inletParamVersion++;
                if (_inletParamTimer == null)
                    _inletParamTimer = new System.Threading.Timer(OnInletParamTimerElapsed, null, INLET_PARAM_DEBOUNCE_MS, Timeout.Infinite);
                else
                    _inletParamTimer.Change(INLET_PARAM_DEBOUNCE_MS, Timeout.Infinite);
            }
        }

        private void OnInletParamTimerElapsed(object state)
        {
            int version;
            lock (_inletParamLock)
            {
                // A cancel or dispose that lands before the timer fires leaves nothing to send.
                if (!_inletParamPending || _isDisposed)
                    return;
                version = _inletParamVersion;
            }

            // The pending flag stays set here; it is consumed on the UI thread, after the version
            // check.
            RhinoApp.InvokeOnUiThread(new Action(() => ApplyPendingInletParameterUpdate(version)));
        }

        /// <summary>
        /// If the slider moved again after the timer fired, the version no longer matches and this
        /// call returns; the newer timer applies the latest values. The flags are cleared before
        /// any work, so edits made during the apply schedule a fresh update.
        /// </summary>
        private void ApplyPendingInletParameterUpdate(int version)
        {
            bool directionChanged;
            lock (_inletParamLock)
            {
                if (version != _inletParamVersion || !_inletParamPending)
                    return;
                _inletParamPending = false;
                directionChanged = _inletParamDirectionChanged;
                _inletParamDirectionChanged = false;
            }

            if (_isDisposed || !_isRunning)
                return;

            // The in-place path is tried first. The full restart only rotates the managed objects
            // when the direction actually changed.
            if (TryApplyInletChangeInPlace(directionChanged))
                return;

            RestartSimulationForRuntimeChange(
                preserveUiRunningState: true,
                beforeRestart: directionChanged ? RotateManagedWindDirectionObjectsToCurrentDirection : null);
        }

        /// <summary>
        /// Reapplies the current wind direction for capture by restarting the live solver with the
        /// managed wind-direction objects rotated to the current direction.
        /// </summary>
        public void ApplyInletDirectionForReportCapture()
        {
            // Drops any debounced update still waiting, so it cannot fire later and restart the
            // solver a second time.
            CancelPendingInletParameterUpdate();

            if (!_isRunning)
            {
                // No live solver: rotating the managed objects alone stages the current direction.
                RotateManagedWindDirectionObjectsToCurrentDirection();
                return;
            }

            RestartSimulationForRuntimeChange(
                preserveUiRunningState: true,
                beforeRestart: RotateManagedWindDirectionObjectsToCurrentDirection);
        }

        /// <summary>
        /// Restarts the running solver and waits until it reports fully refined, or the timeout
        /// elapses.
        /// </summary>
        public bool EnsureSolverAtTargetForReportCapture(TimeSpan timeout)
        {
            // Same cancel as above, so a late debounced update cannot restart the solver during
            // the wait.
            CancelPendingInletParameterUpdate();

            if (!_isRunning || _solver == null)
                return false;

            RestartSimulationForRuntimeChange(true, null);

            // Polls until the solver reports target resolution or the deadline passes. The empty
            // Dispatcher.Invoke at Background priority returns only after queued work of higher
            // priority has run, so UI-thread work keeps moving while this method waits. With no
            // WPF application it only sleeps. Example: a 2 s timeout gives at most about 100
            // sleeps of 20 ms.
            DateTime deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline && !IsSolverAtTargetResolution)
            {
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                }, System.Windows.Threading.DispatcherPriority.Background);
                System.Threading.Thread.Sleep(20);
            }

            return IsSolverAtTargetResolution;
        }

        /// <summary>
        /// When the iteration loop is running in plain analysis mode, parameter changes are
        /// reapplied to the live solver directly (StopSimulation → Initialize → Start).
        /// Otherwise the caller falls back to RestartSimulationForRuntimeChange.
        /// </summary>
        private bool TryApplyInletChangeInPlace(bool directionChanged)
        {
            // Wind-comfort, UTCI and recording modes always use the full restart instead.
            if (WindComfortMode.Active || UtciMode.Active || IsRecordingMode.Active)
                return false;

            lock (_solverLock)
            {
                // Re-checked under the lock, because the solver may have been stopped or replaced
                // since the caller's check.
                if (_solver == null || !_isRunning || IsRecordingCaptureModeLocked())
                    return false;

                // The rotation slider is in degrees; the solver takes radians.
                double inletDirection = RhinoMath.ToRadians(AnalysisMeshRotation.CurrentValue);

                // Rotation decision uses analysis-mesh geometry; cheap check, no allocations.
                bool requiresRuntimeGeometryRotation = directionChanged && HasVerticalRuntimeAnalysisMesh();

                // The simulation is stopped before any parameter, geometry or emitter change, and
                // is started again only after all of them.
                _solver.StopSimulation();

                // Managed objects are rotated while the solver is stopped. The grid is rebuilt
                // after the new direction is set, and the conduit meshes are refreshed from it.
                if (requiresRuntimeGeometryRotation)
                    RotateManagedWindDirectionObjectsToCurrentDirection();

                _solver.SetInletVelocity((float)InletVelocity.CurrentValue);
                _solver.Initialize();
                _solver.SetInletDirection(inletDirection);

                if (requiresRuntimeGeometryRotation)
                {
                    CreateGrid(_currentScale, lockDimensions: false);
                    UpdateConduitAnalysisMeshes();
                }

                // Surface flowlines are reseeded only for a direction change; a speed change keeps
                // their seeds.
                if (directionChanged && _surfaceFlowlinesActive)
                    ReseedSurfaceFlowlinesLocked();

                if (StreamlinesMode.Active)
                    UpdateEmitters(_currentSimulationTransform, _currentScale, reseed: false);

                _solver.StartSimulation();

                // The iteration count restarts at zero. The locked reset variant is used because
                // _solverLock is already held.
                _lastIterationCount = 0;
                ResetAverageCachesForRuntimeParameterChangeLocked();
                return true;
            }
        }

        /// <summary>
        /// Null entries are skipped, and the kind is compared ordinally; an empty collection gives
        /// false.
        /// </summary>
        private bool HasVerticalRuntimeAnalysisMesh()
        {
            foreach (var state in _runtimeAnalysisMeshes.Values)
            {
                if (state != null && string.Equals(state.Kind, RuntimeAnalysisMeshKindVertical, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The version bump invalidates a UI-thread apply that is already queued. The timer is
        /// stopped but kept for reuse.
        /// </summary>
        private void CancelPendingInletParameterUpdate()
        {
            lock (_inletParamLock)
            {
                _inletParamPending = false;
                _inletParamDirectionChanged = false;
                _inletParamVersion++;
                _inletParamTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// The reference is swapped out under the lock and disposed after it, as with the
        /// resolution timer.
        /// </summary>
        private void DisposeInletParameterTimer()
        {
            System.Threading.Timer timerToDispose;
            lock (_inletParamLock)
            {
                _inletParamPending = false;
                _inletParamVersion++;
                timerToDispose = _inletParamTimer;
                _inletParamTimer = null;
            }
            timerToDispose?.Dispose();
        }

        private void StreamlinesMode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_conduit == null) return;
            // Streamlines and wind comfort are mutually exclusive. Turning streamlines on while
            // comfort mode is active is reverted at once, and no display change is made.
            if (StreamlinesMode.Active && WindComfortMode.Active)
            {
                StreamlinesMode.Active = false;
                return;
            }
            // The conduit draws either the analysis mesh or the streamlines, never both.
            _conduit.DrawMesh = !StreamlinesMode.Active;
            _conduit.DrawStreamlines = StreamlinesMode.Active;
            if (StreamlinesMode.Active)
            {
                EnsureEmitterGrid();
                NotifyEmitterListChanged();
            }
            SetAnalysisMeshLocked(StreamlinesMode.Active);
            RefreshAutomaticHelperObjectDisplay();

            // The solver reference is captured here. The task re-checks under the lock that this
            // same instance is still current and running with no stop in progress, so a restart in
            // between makes the task a no-op.
            var solver = _solver;
            if (solver != null && _isRunning && _stopInProgress == 0)
            {
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        lock (_solverLock)
                        {
                            if (!_isRunning || _stopInProgress != 0 || solver != _solver)
                                return;

                            GenerateActivePresentationColors();
                            solver.SetColors(_colorTableFlat);
                            _conduit.SetColors(_colorTableFlat);
                            // Streamline mode disables surface flowlines and sizes the particle
                            // trails; mesh mode disables particles and rebuilds the surface
                            // flowlines.
                            if (StreamlinesMode.Active)
                            {
                                DisableSurfaceFlowlinesLocked();
                                int desired = StreamlinesNodeCount();
                                solver.SetTrailLength(desired);
                                _activeTrailLength = desired;
                                UpdateEmitters(_currentSimulationTransform, _currentScale, reseed: false);
                            }
                            else
                            {
                                DisableParticlesLocked();
                                UpdateSurfaceFlowlinesLocked();
                            }
                        }

                        // Statistics and the paused presentation are refreshed after the solver
                        // lock is released.
                        ScheduleLiveStatisticsRefresh();
                        RefreshPausedLivePresentation();
                    }
                    catch (Exception ex)
                    {
                        // Failures are reported on the UI thread. The simulation is cancelled only
                        // if the solver that failed is still the current one.
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            RhinoApp.WriteLine("Wind flowline mode update failed: " + ex.Message);
                            if (solver == _solver)
                                QueueCancelSimulation();
                        }));
                    }
                });
            }
            // Runs on the calling thread right away, without waiting for the background task.
            if (StreamlinesMode.Active)
                ClearStatistics();
            SyrarixData.EmitterSphereHandleConduit?.RefreshEnabled();
            RhinoDoc.ActiveDoc.RedrawFast();
        }

        /// <summary>
        /// Count changes are debounced by 150 ms. The debouncer is created on first use and reused
        /// after that.
        /// </summary>
        private void StreamlinesCount_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!_isRunning || _solver == null || !StreamlinesMode.Active) return;
            (_streamlineCountDebounce ?? (_streamlineCountDebounce = new UiDebouncer(150, ApplyStreamlinesCountChange))).Schedule();
        }

        private void ApplyStreamlinesCountChange()
        {
            // State is checked again, because the mode or the run may have changed during the
            // debounce.
            if (!_isRunning || _solver == null || !StreamlinesMode.Active) return;
            UpdateEmitters(_currentSimulationTransform, _currentScale, reseed: false);
            AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        /// <summary>
        /// Trail node count is the streamline length divided by the solver's node spacing, rounded,
        /// then clamped to [8, StreamlinesMaxNodes]. Example: length 12 and spacing 0.5 give 24;
        /// length 2 gives 4, which is raised to 8. With no solver or a near-zero spacing it uses
        /// StreamlinesMaxNodes. Math.Clamp throws if StreamlinesMaxNodes is below 8.
        /// </summary>
        private int StreamlinesNodeCount()
        {
            double spacing = _solver?.GetVolumetricTrailNodeSpacingMeters(trailStride: 1) ?? 0.0;
            return System.Math.Clamp(
                spacing > 1e-9 ? (int)System.Math.Round(StreamlinesLength.CurrentValue / spacing) : StreamlinesMaxNodes,
                8,
                StreamlinesMaxNodes);
        }

        /// <summary>
        /// Length changes are applied immediately, without a debounce, and the conduit is told the
        /// new trail length.
        /// </summary>
        private void StreamlinesLength_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!_isRunning || _solver == null || !StreamlinesMode.Active) return;
            int desired = StreamlinesNodeCount();
            _solver.SetTrailLength(desired);
            _activeTrailLength = desired;
            _conduit.SetSimulationState(_activeParticleCount, _activeTrailLength);
            AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        /// <summary>
        /// Acts only once the solver is at target resolution. It writes nothing when the computed
        /// count already matches the active trail length.
        /// </summary>
        private void ReconcileStreamlinesTrailLengthLocked()
        {
            if (_solver == null || !StreamlinesMode.Active || !_solver.IsAtTargetResolution)
                return;

            int desired = StreamlinesNodeCount();
            if (desired == _activeTrailLength)
                return;

            _solver.SetTrailLength(desired);
            _activeTrailLength = desired;
            _conduit?.SetSimulationState(_activeParticleCount, _activeTrailLength);
            AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        private void StreamlinesThickness_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_conduit == null) return;
            _conduit.SetLineThickness((float)StreamlinesThickness.CurrentValue);
            AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        private void SurfaceFlowlineThickness_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_conduit == null) return;
            _conduit.SetSurfaceLineThickness((float)SurfaceFlowlineThickness.CurrentValue);
            AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        /// <summary>
        /// Averaging is synced with the native solver and the recorded averages are dropped. The
        /// presentation state hash is reset so the next presentation update is not taken as
        /// unchanged.
        /// </summary>
        private void AverageResults_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            lock (_solverLock)
            {
                SyncNativeAveragingLocked();
                ResetRecordedAverageCacheLocked();
                _lastManagedPresentationStateHash = 0;
            }

            // A refresh is needed only when there is a displayed frame or a running solver to
            // show. Nothing is redrawn when there is no active document.
            if (_displayedFrame != null || (_solver != null && _isRunning))
            {
                ScheduleLiveStatisticsRefresh();
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                    return;

                doc.RedrawFast();
            }
        }

        #endregion

        #region Wind Comfort Mode

        private void WindComfortMode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the Active property matters. Turning comfort mode on first switches streamlines
            // off, matching the exclusion enforced in the streamlines handler.
            if (e.PropertyName != "Active") return;

            if (WindComfortMode.Active)
            {
                DisableStreamlinesMode();
            }

            // Without a running solver, only the statistics change.
            if (_solver == null || !_isRunning)
            {
                RefreshLiveStatistics();
                return;
            }

            // A paused engine is resumed so the study can make progress.
            if (IsPaused.Active)
                ResumeSimulationEngine();

            ResetRecordingPlayback(useInteropTexture: !IsRecordingCaptureModeLocked());

            lock (_solverLock)
            {
                if (_solver == null) return;

                // Enabling only requests the study. Disabling clears the pending request, stops
                // the study and restores the standard presentation.
                if (WindComfortMode.Active)
                {
                    RequestWindComfortStudyLocked();
                }
                else
                {
                    _windComfortStartPending = false;
                    StopWindComfortStudyLocked(restoreStandardPresentation: true);
                }
            }

            RefreshLiveStatistics();
        }

        private void WindComfortDirections_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Direction-count edits while a study is live are debounced, then re-request the study
            // with the new count.
            if (e.PropertyName != "CurrentValue" || !_isRunning || !WindComfortMode.Active) return;
            (_comfortDirectionsDebounce ?? (_comfortDirectionsDebounce = new UiDebouncer(COMFORT_RESTART_DEBOUNCE_MS, ApplyWindComfortDirectionsChange))).Schedule();
        }

        private void ApplyWindComfortDirectionsChange()
        {
            if (!_isRunning || !WindComfortMode.Active) return;

            // A paused engine is resumed before the study is re-requested.
            if (IsPaused.Active)
                ResumeSimulationEngine();

            lock (_solverLock)
            {
                if (_solver == null) return;
                RequestWindComfortStudyLocked();
            }
        }

        private void WindComfortSeasonMode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Active") return;
            // Any Active change of the season mode re-runs the study, since it changes which
            // weather hours are used.
            RestartWindComfortStudyForWeatherPeriodChange();
        }

        private void WindComfortPeriod_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // _suppressWindComfortPeriodChange lets code update the period without starting a
            // restart. The date bindings are normalized before the debounced restart.
            if (e.PropertyName != "CurrentValue" || _suppressWindComfortPeriodChange) return;

            NormalizeWindComfortDateBindings();
            (_comfortPeriodDebounce ?? (_comfortPeriodDebounce = new UiDebouncer(COMFORT_RESTART_DEBOUNCE_MS, RestartWindComfortStudyForWeatherPeriodChange))).Schedule();
        }

        private void RestartWindComfortStudyForWeatherPeriodChange()
        {
            // Seasons are applied to trees even when comfort mode is off.
            SeasonResolver.ApplyActiveSeasonToAllTrees();

            if (!WindComfortMode.Active)
                return;

            // Stale assessment results are cleared so they are never shown for the new period.
            ClearWindComfortAssessmentCache();

            if (!_isRunning || _solver == null)
            {
                // The new period is already stored in the bindings and becomes active
                // when the next wind-comfort run starts.
                RefreshLiveStatistics();
                return;
            }

            // Resumes a paused engine, then re-requests the study with the new weather period.
            if (IsPaused.Active)
                ResumeSimulationEngine();

            lock (_solverLock)
            {
                if (_solver == null) return;
                RequestWindComfortStudyLocked();
            }

            RefreshLiveStatistics();
        }

        /// <summary>
        /// Runs when the study finishes. Speed ratios are copied under the lock, the progress UI is
        /// hidden, and the assessment runs on a background task. The comfort view is then paused.
        /// The pause is queued separately and can run before the assessment ends. Exceptions on
        /// both paths are ignored, so a failed assessment leaves the cached values unset.
        /// </summary>
        private void OnWindComfortComplete()
        {
            try
            {
                lock (_solverLock)
                {
                    if (_solver == null) return;
                    _cachedSpeedRatios = _solver.GetSpeedRatios();
                }

                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    StatusBar.HideProgressMeter();
                    StatusBar.ClearMessagePane();
                }));

                if (_cachedSpeedRatios != null)
                {
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        try { RunComfortAssessment(); }
                        catch (Exception) { }
                    });
                }

                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    if (_isRunning && WindComfortMode.Active && !IsPaused.Active)
                    {
                        PauseSimulation();
                    }
                }));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the cached ratios into a local once, so a concurrent clear cannot null them
        /// mid-run. All three standards are assessed, so switching standard later only reselects
        /// cached values. Results are stored only after all of them are computed. Category arrays
        /// are sized from the Lawson 2001 result, and the other two are indexed with the same
        /// count. Only the Lawson 2001 statistics are logged.
        /// </summary>
        private void RunComfortAssessment()
        {
            var speedRatios = _cachedSpeedRatios;
            if (speedRatios == null) return;

            HourlyWeatherData[] hourlyData = SyrarixData.GlobalSettings?.HourlyWeatherData;
            hourlyData = GetWindComfortHourlyDataForCurrentPeriod(hourlyData);
            if (hourlyData == null || hourlyData.Length == 0)
                return;

            int probeCount = speedRatios.Length;

            var assessLawson = Core.Weather.WindComfortAssessor.Assess(
                speedRatios, probeCount, hourlyData, ComfortStandard.Lawson2001);

            var assessLddc = Core.Weather.WindComfortAssessor.Assess(
                speedRatios, probeCount, hourlyData, ComfortStandard.LawsonLDDC);

            var assessNen = Core.Weather.WindComfortAssessor.Assess(
                speedRatios, probeCount, hourlyData, ComfortStandard.NEN8100);

            int cc = assessLawson.ProbeCategories.Length;
            float[] vL = new float[cc], vD = new float[cc], vN = new float[cc], vNs = new float[cc];
            for (int j = 0; j < cc; j++)
            {
                vL[j] = Core.Weather.WindComfortAssessor.CategoryToNormalized(assessLawson.ProbeCategories[j], ComfortStandard.Lawson2001);
                vD[j] = Core.Weather.WindComfortAssessor.CategoryToNormalized(assessLddc.ProbeCategories[j], ComfortStandard.LawsonLDDC);
                vN[j] = Core.Weather.WindComfortAssessor.CategoryToNormalized(assessNen.ProbeCategories[j], ComfortStandard.NEN8100);
                // The NEN 8100 safety categories get their own normalized array, shown when NEN
                // safety display is on.
                vNs[j] = Core.Weather.WindComfortAssessor.SafetyCategoryToNormalized(assessNen.SafetyCategories[j]);
            }

            _cachedLawson2001Assessment = assessLawson;
            _cachedLawsonLddcAssessment = assessLddc;
            _cachedNenAssessment = assessNen;
            _cachedLawson2001Values = vL;
            _cachedLawsonLddcValues = vD;
            _cachedNenValues = vN;
            _cachedNenSafetyValues = vNs;

            LogAssessmentStats(assessLawson, ComfortStandard.Lawson2001);
            ApplyActiveComfortAssessment();
        }

        /// <summary>
        /// Outside season mode the full weather set is used. Each day is normalized against its own
        /// month. When the date range matches no hours, it falls back to all hours instead of
        /// returning an empty set.
        /// </summary>
        private HourlyWeatherData[] GetWindComfortHourlyDataForCurrentPeriod(HourlyWeatherData[] hourlyData)
        {
            if (hourlyData == null || hourlyData.Length == 0 || !WindComfortSeasonMode.Active)
                return hourlyData;

            int startMonth = NormalizeWindComfortMonth(StartMonth.CurrentValue);
            int startDay = NormalizeWindComfortDay(StartDay.CurrentValue, startMonth);
            int endMonth = NormalizeWindComfortMonth(EndMonth.CurrentValue);
            int endDay = NormalizeWindComfortDay(EndDay.CurrentValue, endMonth);

            var filtered = Core.Weather.WindRoseAnalyzer.FilterByDateRange(
                hourlyData, startMonth, startDay, endMonth, endDay);

            if (filtered.Length > 0)
                return filtered;

            return hourlyData;
        }

        /// <summary>
        /// Values are pushed only when the solver reports the study complete. New colors go to both
        /// the solver and the conduit. The managed presentation cache is invalidated and rebuilt
        /// for the displayed frame, if there is one.
        /// </summary>
        private void ApplyActiveComfortAssessment()
        {
            var values = GetActiveValues();
            if (values == null) return;

            lock (_solverLock)
            {
                if (_solver == null || !_solver.IsWindComfortComplete) return;
                _solver.SetComfortResultValues(values);
                GenerateActivePresentationColors();
                _solver.SetColors(_colorTableFlat);
                _conduit.SetColors(_colorTableFlat);
                InvalidateManagedPresentationCacheLocked();
                if (_displayedFrame != null)
                    UpdateManagedPresentationLocked(_displayedFrame);
            }

            RefreshPausedLivePresentation();
        }

        private ComfortStandard GetActiveStandard()
        {
            // The toggle value is cast to int, so 1.9 becomes 1 (LDDC). Any value other than 1 or
            // 2 selects Lawson 2001.
            switch ((int)ComfortStandardToggle.CurrentValue)
            {
                case 1: return ComfortStandard.LawsonLDDC;
                case 2: return ComfortStandard.NEN8100;
                default: return ComfortStandard.Lawson2001;
            }
        }

        private WindComfortAssessment GetActiveAssessment()
        {
            switch (GetActiveStandard())
            {
                case ComfortStandard.LawsonLDDC: return _cachedLawsonLddcAssessment;
                case ComfortStandard.NEN8100: return _cachedNenAssessment;
                default: return _cachedLawson2001Assessment;
            }
        }

        private float[] GetActiveValues()
        {
            switch (GetActiveStandard())
            {
                case ComfortStandard.LawsonLDDC: return _cachedLawsonLddcValues;
                // NEN 8100 returns either its safety values or its comfort values, depending on
                // IsNenSafetyDisplay.
                case ComfortStandard.NEN8100: return IsNenSafetyDisplay ? _cachedNenSafetyValues : _cachedNenValues;
                default: return _cachedLawson2001Values;
            }
        }

        private static System.Collections.Generic.List<GradientStop> GetActiveGradientStops(ComfortStandard standard)
        {
            switch (standard)
            {
                case ComfortStandard.LawsonLDDC: return Gradients.LawsonLDDC;
                case ComfortStandard.NEN8100: return Gradients.NEN8100;
                default: return Gradients.Lawson2001;
            }
        }

        private System.Collections.Generic.List<GradientStop> GetActiveGradientStops()
        {
            // Safety display overrides the selected standard's gradient.
            if (IsNenSafetyDisplay)
                return Gradients.NEN8100Safety;
            return GetActiveGradientStops(GetActiveStandard());
        }

        /// <summary>
        /// NEN 8100 has separate comfort and safety slots. A null safetyMode falls back to
        /// NenSafetyMode.Active.
        /// </summary>
        private GradientBinding GetComfortGradientSlot(ComfortStandard standard, bool? safetyMode = null)
        {
            switch (standard)
            {
                case ComfortStandard.LawsonLDDC:
                    return ComfortGradientLddc;
                case ComfortStandard.NEN8100:
                    return (safetyMode ?? NenSafetyMode.Active) ? SafetyGradientNen : ComfortGradientNen;
                default:
                    return ComfortGradientLawson;
            }
        }

        /// <summary>
        /// Copies the working ComfortGradient into the slot of the given standard.
        /// </summary>
        private void SaveComfortGradientToSlot(ComfortStandard standard, bool? safetyMode = null)
        {
            var slot = GetComfortGradientSlot(standard, safetyMode);
            slot.ReadAllValuesFromBinding(ComfortGradient);
        }

        /// <summary>
        /// The slot is upgraded before it is copied back into the working gradient, so the working
        /// gradient always receives the upgraded values.
        /// </summary>
        private void RestoreComfortGradientFromSlot(ComfortStandard standard)
        {
            var slot = GetComfortGradientSlot(standard);
            GradientDefaults.UpgradeLegacyWindComfort(slot);
            ComfortGradient.ReadAllValuesFromBinding(slot);
        }

        /// <summary>
        /// Sends the solver four thresholds for the active standard, along with the standard's
        /// integer value. An unknown standard gets the Lawson 2001 set. The safety flag is pushed
        /// after the thresholds.
        /// </summary>
        private void PushComfortStandard()
        {
            if (_solver == null) return;
            var standard = GetActiveStandard();

            float[] customThresh;
            switch (standard)
            {
                case ComfortStandard.Lawson2001:
                    customThresh = new float[] { 4, 6, 8, 10 };
                    break;
                case ComfortStandard.LawsonLDDC:
                    customThresh = new float[] { 2.5f, 4, 6, 8 };
                    break;
                case ComfortStandard.NEN8100:
                    customThresh = new float[] { 5, 5, 5, 5 };
                    break;
                default:
                    customThresh = new float[] { 4, 6, 8, 10 };
                    break;
            }

            _solver.SetComfortStandard((int)standard, customThresh);
            _solver.SetComfortSafetyMode(IsNenSafetyDisplay);
        }

        /// <summary>
        /// Clearing also resets the completion-handled and start-pending flags, so a new run starts
        /// from scratch. The color table is dropped only on request.
        /// </summary>
        private void ClearWindComfortAssessmentCache(bool invalidateColorTable = false)
        {
            _cachedSpeedRatios = null;
            _cachedLawson2001Assessment = null;
            _cachedLawsonLddcAssessment = null;
            _cachedNenAssessment = null;
            _cachedLawson2001Values = null;
            _cachedLawsonLddcValues = null;
            _cachedNenValues = null;
            _cachedNenSafetyValues = null;
            _windComfortCompletionHandled = false;
            _windComfortStartPending = false;
            if (invalidateColorTable)
                _colorTableFlat = null;
        }

        /// <summary>
        /// Status-bar calls are sent to the UI thread, so these helpers can be called from any
        /// thread.
        /// </summary>
        private void HideWindComfortProgressUi()
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                StatusBar.HideProgressMeter();
                StatusBar.ClearMessagePane();
            }));
        }

        private void ShowWindComfortPreparationUi()
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                StatusBar.ShowProgressMeter(0, 100, "Preparing Wind Comfort Study", true, false);
            }));
        }

        /// <summary>
        /// Does not start the study. It clears old results, shows the preparation meter and sets
        /// the start-pending flag.
        /// </summary>
        private void RequestWindComfortStudyLocked()
        {
            if (_solver == null) return;

            ClearWindComfortAssessmentCache();
            ShowWindComfortPreparationUi();
            _windComfortStartPending = true;
        }

        /// <summary>
        /// Requires the target resolution; otherwise the request stays pending and nothing starts.
        /// </summary>
        private void StartWindComfortStudyLocked()
        {
            if (_solver == null) return;

            if (!_solver.IsAtTargetResolution)
            {
                _windComfortStartPending = true;
                return;
            }

            int directionCount = (int)WindComfortDirections.CurrentValue;
            int gridDepth = _solver.GridDepth;
            // Warmup and averaging sliders are scaled by grid depth. Example: warmup 10 at depth
            // 64 gives 640 steps.
            int warmupSteps = (int)WindComfortWarmup.CurrentValue * gridDepth;
            int averageSteps = (int)WindComfortAveraging.CurrentValue * gridDepth;

            float[] weights;
            HourlyWeatherData[] hourlyData = SyrarixData.GlobalSettings?.HourlyWeatherData;
            hourlyData = GetWindComfortHourlyDataForCurrentPeriod(hourlyData);
            // Weights come from a wind-rose analysis of the filtered weather hours. Without
            // weather data each direction gets an equal share; 8 directions give 0.125 each.
            if (hourlyData != null && hourlyData.Length > 0)
            {
                var directional = Core.Weather.WindRoseAnalyzer.Analyze(hourlyData, directionCount);
                weights = Core.Weather.WindRoseAnalyzer.GetDirectionalWeights(directional);
            }
            else
            {
                weights = new float[directionCount];
                for (int i = 0; i < directionCount; i++)
                    weights[i] = 1.0f / directionCount;
            }

            // Old results are cleared, and both the simulation and any running study are stopped
            // before the new study is configured.
            ClearWindComfortAssessmentCache();
            _solver.StopSimulation();
            _solver.StopWindComfort();

            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                StatusBar.ShowProgressMeter(0, 100, "Wind Comfort Study", true, false);
            }));

            // Percent is completed/total scaled by SurfaceFlowlineSpeedPercentMax, or 0 when total
            // is 0. Each update is sent to the UI thread.
            _solver.SetWindComfortProgressCallback((completed, total) =>
            {
                int pct = total > 0 ? (int)(SurfaceFlowlineSpeedPercentMax * completed / total) : 0;
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    StatusBar.UpdateProgressMeter(
                        $"Wind Comfort {completed}/{total} directions ({pct}%)", pct, true);
                }));
            });

            GenerateActivePresentationColors();
            _solver.SetColors(_colorTableFlat);
            _conduit.SetColors(_colorTableFlat);

            _solver.SetWindComfortLogCallback(msg =>
            {
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    RhinoApp.WriteLine("[WindComfort] " + msg);
                }));
            });

            // An error mentioning "fully refined" (any case) is treated as temporary: the start
            // stays pending and the preparation meter returns. Any other error hides the progress
            // UI and turns comfort mode off.
            string err = _solver.StartWindComfort(directionCount, warmupSteps, averageSteps, weights, headedMode: true);
            if (err != null)
            {
                RhinoApp.WriteLine("Wind Comfort: " + err);
                _solver.SetWindComfortLogCallback(null);
                if (err.Contains("fully refined", StringComparison.OrdinalIgnoreCase))
                {
                    _windComfortStartPending = true;
                    ShowWindComfortPreparationUi();
                }
                else
                {
                    HideWindComfortProgressUi();
                    WindComfortMode.Active = false;
                }
                return;
            }

            // Each hour's speed and nearest sector (out of directionCount) go to the solver. They
            // come from the same filtered hours as the weights.
            if (hourlyData != null && hourlyData.Length > 0)
            {
                int hc = hourlyData.Length;
                float[] ws = new float[hc];
                int[] wd = new int[hc];
                for (int i = 0; i < hc; i++)
                {
                    ws[i] = (float)hourlyData[i].WindSpeed;
                    wd[i] = Core.Weather.WindRoseAnalyzer.NearestSector((float)hourlyData[i].WindDirection, directionCount);
                }
                _solver.SetHourlyWindData(ws, wd, hc);
            }

            // The standard and safety mode are pushed after a successful start.
            PushComfortStandard();
        }

        #endregion
    }
}
