/*
 * Handles the wind manager's comfort and microclimate display: turning comfort and safety buckets
 * into labels, building color tables, reacting to UI property changes, and feeding UTCI inputs to
 * the solver. Color tables are built from the active gradient as flat RGBA floats and pushed to
 * both the solver and the conduit under _solverLock. For UTCI, the sun vector comes from the
 * project location and slider date, then drives shadow factors and radiance probe batches. Probe
 * results (SVF, sunlit and shaded fractions, albedo, evaporative fraction, direction factors) are
 * cached under _radianceProbeLock and tagged by a generation counter that every invalidation
 * bumps. RefreshUtciSunPosition shows the usual order: update the sun under _solverLock, run the
 * probe batch outside it, then push SVF back under the solver lock.
 */
using System;
using System.Collections.Generic;
using syrarix.Core;
using syrarix.Core.Geometry;
using syrarix.Core.Weather;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Utils;
using Rhino;

namespace syrarix
{
    internal partial class WindManager : AnalysisManager, IWindManager
    {
        // Number of normalized direction-factor channels stored per probe.
        private const int DirectionFactorChannels = MeanRadiantTemperature.DirectionStride;

        private void StopWindComfortStudyLocked(bool restoreStandardPresentation)
        {
            // With no solver there is nothing to stop, so the study's cache and progress UI are
            // left as they are.
            if (_solver is null)
            {
                return;
            }

            // Callbacks are detached right after stopping, so a late progress or log report cannot
            // reach the UI for a study that is over.
            _solver.StopWindComfort();
            _solver.SetWindComfortProgressCallback(null);
            _solver.SetWindComfortLogCallback(null);

            // Per-probe outcomes are study-scoped. Discard them so the next run
            // cannot reuse the previous run's results.
            ClearWindComfortAssessmentCache(false);

            // The progress UI is hidden whether or not the standard view is restored, so a caller
            // passing false only skips the rebuild below.
            HideWindComfortProgressUi();

            if (!restoreStandardPresentation)
            {
                return;
            }

            // The standard palette is regenerated before the solver restarts, and the table is
            // pushed only after Initialize, StartSimulation and any UTCI enable. The restarted
            // solver then ends up holding the table that matches the active mode.
            GenerateActivePresentationColors();
            _solver.Initialize();
            _solver.StartSimulation();
            // Re-enable UTCI on the solver if it was active before the comfort
            // study began.
            if (UtciMode.Active)
            {
                EnableUtciOnSolver();
            }
            _solver.SetColors(_colorTableFlat);
            _conduit.SetColors(_colorTableFlat);
        }

        // Axis legend labels per safety bucket.
        private static string FormatSafetyCategory(WindSafetyCategory category) => category switch
        {
            WindSafetyCategory.NoRisk =>
                "No Risk",
            WindSafetyCategory.LimitedRisk =>
                "Limited Risk",
            _ =>
                "Dangerous"
        };

        // Bucket index shown on axis labels -> display string. Routes through
        // FormatSafetyCategory for the NEN safety display (bucket value equals the
        // enum cast).
        private string FormatComfortBucket(int bucket)
        {
            // In the NEN safety display the bucket number is cast straight to WindSafetyCategory,
            // so bucket 0 prints as "No Risk". Any value that is not NoRisk or LimitedRisk prints
            // as "Dangerous".
            if (IsNenSafetyDisplay)
                return FormatSafetyCategory((WindSafetyCategory)bucket);

            // In every other display the bucket goes through GetComfortCategoryForBucket first, so
            // the label depends on how the active standard maps buckets to categories.
            return FormatComfortCategory(GetComfortCategoryForBucket(bucket));
        }

        // Per-standard labels.
        private string FormatComfortCategory(ComfortCategory cat)
        {
            // The standard is read on each call, so labels follow a standard switch without any
            // cached state.
            ComfortStandard activeStd = GetActiveStandard();
            // Unsafe is checked before the per-standard tables, so it reads the same under every
            // standard. Categories a table does not list, and unknown standards, fall back to the
            // enum name.
            if (cat == ComfortCategory.Unsafe)
                return "Unsafe";
            return activeStd switch
            {
                ComfortStandard.Lawson2001 => cat switch
                {
                    ComfortCategory.A => "A – Sitting",
                    ComfortCategory.B => "B – Standing",
                    ComfortCategory.C => "C – Walking",
                    ComfortCategory.D => "D – Walking Fast",
                    ComfortCategory.E => "E – Uncomfortable",
                    _ => cat.ToString()
                },
                ComfortStandard.LawsonLDDC => cat switch
                {
                    ComfortCategory.A => "A – Frequent Sitting",
                    ComfortCategory.B => "B – Occasional Sitting",
                    ComfortCategory.C => "C – Standing",
                    ComfortCategory.D => "D – Walking",
                    ComfortCategory.E => "E – Uncomfortable",
                    _ => cat.ToString()
                },
                ComfortStandard.NEN8100 => cat switch
                {
                    ComfortCategory.A => "A – Excellent",
                    ComfortCategory.B => "B – Good",
                    ComfortCategory.C => "C – Moderate",
                    ComfortCategory.D => "D – Poor",
                    ComfortCategory.E => "E – Very Poor",
                    _ => cat.ToString()
                },
                _ => cat.ToString()
            };
        }

        private void LogAssessmentStats(WindComfortAssessment assessment, ComfortStandard standard)
        {
            // Just compute; not shown in output
            int[] counts = new int[Enum.GetValues(typeof(ComfortCategory)).Length];
            foreach (var cat in assessment.ProbeCategories) counts[(int)cat]++;
            foreach (ComfortCategory cat in Enum.GetValues(typeof(ComfortCategory)))
                _ = counts[(int)cat]; // suppress unused warning
        }

        /// <summary>
        /// Builds the comfort lookup table: COLOR_TABLE_SIZE colors sampled from the comfort
        /// gradient, with entries outside the gradient's filter range replaced by the muted color.
        /// </summary>
        private void GenerateComfortColors()
        {
            var g = ComfortGradient;
            var colors = g.ToArray(COLOR_TABLE_SIZE);
            GradientBinding.ApplyFilter(colors,
                g.FilterStart.CurrentValue,
                g.FilterEnd.CurrentValue,
                _mutedColor);

            // Every color takes four floats (R, G, B, A) in 0–1. For example, entry 2 with bytes
            // (255, 128, 0, 255) fills indices 8–11 with 1, 0.502, 0, 1.
            _colorTableFlat = new float[colors.Length * 4];
            for (int i = 0; i < colors.Length; i++)
            {
                _colorTableFlat[i * 4] = colors[i].R / 255f;
                _colorTableFlat[i * 4 + 1] = colors[i].G / 255f;
                _colorTableFlat[i * 4 + 2] = colors[i].B / 255f;
                _colorTableFlat[i * 4 + 3] = colors[i].A / 255f;
            }
        }

        private void ComfortStandardToggle_PropertyChanged(object sender,
            global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the value change matters here. Other property notifications from the toggle are
            // ignored, so the save and restore below run once per switch.
            if (e.PropertyName != "CurrentValue") return;

            // The stored index is still the previous standard's, mapped 1 to LawsonLDDC, 2 to
            // NEN8100 and anything else to Lawson2001. Saving must happen before the index is
            // overwritten, or the edited gradient would be filed under the new standard.
            ComfortStandard prevStandard = _previousComfortStandardIndex switch
            {
                1 => ComfortStandard.LawsonLDDC,
                2 => ComfortStandard.NEN8100,
                _ => ComfortStandard.Lawson2001
            };
            SaveComfortGradientToSlot(prevStandard);

            // The index is recorded before ApplyComfortDisplaySelection runs, so the next switch
            // knows which slot to save into.
            _previousComfortStandardIndex = (int)ComfortStandardToggle.CurrentValue;
            ApplyComfortDisplaySelection();
        }

        private void NenSafetyMode_PropertyChanged(object sender,
            global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the Active flag matters, and only while NEN8100 is the active standard, because
            // the safety view is a mode of that standard alone.
            if (e.PropertyName != "Active") return;
            if (GetActiveStandard() != ComfortStandard.NEN8100) return;

            // The gradient is saved under the negated new Active value, meaning the mode that was
            // on until this change. ApplyComfortDisplaySelection then restores the slot for the
            // mode now shown.
            SaveComfortGradientToSlot(ComfortStandard.NEN8100, !NenSafetyMode.Active);
            ApplyComfortDisplaySelection();
        }

        // Applies the current comfort display settings (the active standard's
        // palette when in comfort mode) to the solver, conduit, and
        // presentation. Called from the standard toggle and the NEN safety toggle.
        private void ApplyComfortDisplaySelection()
        {
            lock (_solverLock)
            {
                // The flag makes ComfortGradient_PropertyChanged and ComfortFilter_PropertyChanged
                // return early while RestoreComfortGradientFromSlot edits the gradient. That
                // avoids rebuilding colors on every edited property. The finally block clears it
                // even if a step throws.
                _changingComfortDisplay = true;
                try
                {
                    PushComfortStandard();
                    RestoreComfortGradientFromSlot(GetActiveStandard());

                    // UTCI's gradient and comfort assessment share
                    // _colorTableFlat and the solver's color buffer, so a switch
                    // between them has to re-sync both. The solver may not have
                    // been constructed yet; otherwise assign _colorTableFlat
                    // and rebuild the active standard's palette.
                    InvalidateManagedPresentationCacheLocked();

                    // Comfort colors are rebuilt only in comfort mode with UTCI off. In the other
                    // modes the shared table belongs to another palette and must not be
                    // overwritten.
                    if (WindComfortMode.Active && !UtciMode.Active)
                    {
                        GenerateComfortColors();
                        _solver?.SetColors(_colorTableFlat);
                        _conduit.SetColors(_colorTableFlat);
                        float[] activeValues = GetActiveValues();
                        // Stored comfort results are re-sent only after a completed study with
                        // active values present, so the solver recolors finished results instead
                        // of waiting for a new run.
                        if (_solver?.IsWindComfortComplete == true && activeValues != null)
                        {
                            _solver.SetComfortResultValues(activeValues);
                        }
                    }

                    // The managed presentation is rebuilt for the frame on screen, if any, while
                    // still under the lock that guards the cache invalidated above.
                    if (_displayedFrame is not null)
                        UpdateManagedPresentationLocked(_displayedFrame);
                }
                finally
                {
                    _changingComfortDisplay = false;
                }
            }

            // Statistics, paused presentation and redraw run after the lock is released, since
            // they do not need solver state held across the update.
            RefreshLiveStatistics();
            if (!ShouldUseManagedSurfacePresentationLocked())
                RefreshPausedLivePresentation();

            AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        private void ComfortGradient_PropertyChanged(object sender,
            global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Skipped while ApplyComfortDisplaySelection is restoring a saved gradient, and
            // outside comfort mode, where this gradient is not the one displayed.
            if (_changingComfortDisplay) return;
            if (!WindComfortMode.Active) return;
            // UTCI owns the palette here; don't overwrite the shared buffers
            // from the wind comfort gradient.
            if (UtciMode.Active) return;
            // The table is built before taking the lock. Only the cache invalidation and the
            // solver and conduit pushes happen under _solverLock.
            GenerateComfortColors();
            lock (_solverLock)
            {
                InvalidateManagedPresentationCacheLocked();
                // With no solver yet, the conduit is not updated either. The new table stays in
                // _colorTableFlat until a later push.
                if (_solver is not null)
                {
                    _solver.SetColors(_colorTableFlat);
                    _conduit.SetColors(_colorTableFlat);
                }
            }
            RefreshLiveStatistics();
            RefreshPausedLivePresentation();
            AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        private void ComfortFilter_PropertyChanged(object sender,
            global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Follows the same guards as the gradient handler, but it only refreshes statistics
            // and redraws, without RefreshPausedLivePresentation.
            if (_changingComfortDisplay) return;
            if (!WindComfortMode.Active) return;
            // UTCI owns the palette here; don't overwrite the shared buffers
            // from the wind comfort filter.
            if (UtciMode.Active) return;
            GenerateComfortColors();
            lock (_solverLock)
            {
                InvalidateManagedPresentationCacheLocked();
                if (_solver is not null)
                {
                    _solver.SetColors(_colorTableFlat);
                    _conduit.SetColors(_colorTableFlat);
                }
            }
            RefreshLiveStatistics();
            AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        // ── Event handlers ───────────────────────────────────────────────

        private void Smoothing_PropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The early return only fires when the manager is stopped and the solver is null; if
            // it is running with a null solver, the lock line below skips the update.
            if (!_isRunning && _solver is null) return;
            // Slider: Smoothing 1–100 → tauBase 0.75–4.0
            float timeSmoothing = (float)Smoothing.CurrentValue;
            // The slider maps linearly onto 0.75–4.0. For example, 1 gives 0.75, 100 gives 4.0,
            // and 50.5 gives 0.75 + 49.5 / 99 × 3.25 = 2.375.
            float tauBase = 0.75f + (timeSmoothing - 1f) / 99f * (4f - 0.75f);
            lock (_solverLock) { _solver?.UpdateSmoothing(tauBase); }
        }

        private void FramesPerSecond_PropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the timer interval changes; the solver and colors are untouched.
            UpdateTimerInterval();
        }

        private void Gradient_PropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Min and max edits are mirrored into MinVelocity and MaxVelocity, and the handler
            // returns without rebuilding colors. Any other gradient property falls through to the
            // recolor below.
            if (e.PropertyName == "MinValue" || e.PropertyName == "MinValue")
            {
                MinVelocity.CurrentValue = Gradient.MinValue.CurrentValue;
                return;
            }
            else if (e.PropertyName == "MaxValue" || e.PropertyName == "MaxValue")
            {
                MaxVelocity.CurrentValue = Gradient.MaxValue.CurrentValue;
                return;
            }
            // UTCI owns the palette while UtciMode is active; don't overwrite
            // it from a wind-only gradient slider.
            if (UtciMode.Active) return;
            // In speed-up mode without streamlines this gradient is not the one shown, so its
            // changes are ignored.
            if (SpeedupMode.Active && !StreamlinesMode.Active)
                return;
            GenerateColors();
            lock (_solverLock)
            {
                InvalidateManagedPresentationCacheLocked();
                if (_solver is not null)
                {
                    _solver.SetColors(_colorTableFlat);
                    _conduit.SetColors(_colorTableFlat);
                }
            }
            // Statistics are scheduled here, not refreshed at once, which suits rapid slider
            // drags.
            ScheduleLiveStatisticsRefresh();
            AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        private void Filter_PropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (UtciMode.Active) return;
            if (SpeedupMode.Active && !StreamlinesMode.Active)
                return;
            // Comfort mode is excluded as well, because ComfortFilter_PropertyChanged handles
            // filtering for the comfort palette.
            if (WindComfortMode.Active) return;
            GenerateColors();
            lock (_solverLock)
            {
                InvalidateManagedPresentationCacheLocked();
                if (_solver is not null)
                {
                    _solver.SetColors(_colorTableFlat);
                    _conduit.SetColors(_colorTableFlat);
                }
            }
            ScheduleLiveStatisticsRefresh();
            AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        private void UtciGradient_PropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            // UTCI colors are rebuilt only while UTCI is shown. The solver and conduit are not
            // called here; only the managed presentation cache is invalidated under the lock.
            if (!UtciMode.Active) return;
            GenerateUtciColors();
            lock (_solverLock)
            {
                InvalidateManagedPresentationCacheLocked();
            }
            ScheduleLiveStatisticsRefresh();
            RefreshPausedLivePresentation();
            AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        private void UtciGradientFilter_PropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!UtciMode.Active) return;
            GenerateUtciColors();
            lock (_solverLock)
            {
                InvalidateManagedPresentationCacheLocked();
            }
            ScheduleLiveStatisticsRefresh();
            RefreshPausedLivePresentation();
            AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        private void UtciMode_PropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Every change bumps the version. The queued work below compares against it, so only
            // the most recent toggle is applied when several arrive quickly.
            int version = System.Threading.Interlocked.Increment(ref _utciModeUpdateVersion);
            LBMManager solver = _solver;
            // With no running solver, or while a stop is in progress, only colors and statistics
            // are updated. The solver picks up the mode when it is next set up.
            if (solver is null || !_isRunning || _stopInProgress != 0)
            {
                GenerateActivePresentationColors();
                RefreshLiveStatistics();
                return;
            }

            // Switching the solver is moved off the calling thread. Enabling UTCI traces shadows
            // and radiance probes, which can take a while.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    lock (_solverLock)
                    {
                        // Re-checked under the lock, because the manager may have been disposed,
                        // stopped, toggled again or given a new solver while the task waited.
                        if (_isDisposed || !_isRunning || _stopInProgress != 0 ||
                            version != System.Threading.Volatile.Read(ref _utciModeUpdateVersion) ||
                            !ReferenceEquals(solver, _solver))
                        {
                            return;
                        }

                        // Recording playback is reset so frames captured under the old mode are
                        // not replayed with the new palette.
                        ResetRecordingPlayback(!IsRecordingCaptureModeLocked());
                        if (UtciMode.Active)
                        {
                            EnableUtciOnSolver();
                        }
                        else
                        {
                            solver.DisableUtciMode();
                        }

                        GenerateActivePresentationColors();
                        solver.SetColors(_colorTableFlat);
                        _conduit.SetColors(_colorTableFlat);
                    }

                    ScheduleLiveStatisticsRefresh();
                    RefreshPausedLivePresentation();
                }
                catch (Exception ex)
                {
                    // Failures are reported on the Rhino UI thread. The simulation is cancelled
                    // only if the solver that failed is still the current one, so a replaced
                    // solver is not cancelled by mistake.
                    RhinoApp.InvokeOnUiThread((System.Action)(() =>
                    {
                        RhinoApp.WriteLine($"Microclimate mode update failed: {ex.Message}");
                        if (ReferenceEquals(solver, _solver))
                        {
                            QueueCancelSimulation();
                        }
                    }));
                }
            });
        }

        private void UtciWeatherParam_PropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A quick check outside the lock avoids locking when UTCI is off. The solver is
            // re-checked inside because it can be cleared in between.
            if (_solver == null || !_isRunning || !UtciMode.Active) return;
            lock (_solverLock)
            {
                if (_solver == null) return;
                PushUtciWeatherParams();
            }
            ScheduleLiveStatisticsRefresh();
            RefreshPausedLivePresentation();
        }

        private void EnableUtciOnSolver()
        {
            // The body uses _solver without a null check, so it needs a live solver. The order
            // matters: the sun vector must be current before shadow factors and weather
            // parameters, which both read _currentSunVector.
            _solver.EnableUtciMode();
            UpdateSunVector();
            float[] shadowFactors = ComputeShadowFactors();
            // The same shadow array is kept for the overlay, so the conduit can redraw it without
            // tracing again.
            _displayShadowFactors = shadowFactors;
            _solver.SetUtciShadowFactors(shadowFactors);
            if (MicroclimateShadowOverlay.Active)
                _conduit.UpdateShadowOverlay(_displayShadowFactors, _gridWidth, _gridHeight, MicroclimateShadowOverlayColor.Color);
            // Geometry is invalidated before the batch, so every probe computer retraces the
            // current surfaces instead of reusing cached rays.
            InvalidateRadianceProbeGeometry();
            float[] probeSvf = ComputeRadianceProbeBatch();
            _solver.SetUtciSVF(probeSvf);
            PushGroundIrradiance();
            // If the batch has not converged, more passes are queued to refine the SVF after this
            // call returns.
            if (!AreRadianceProbesConverged()) QueueProgressiveRadianceProbe();
            PushUtciWeatherParams();
        }

        private void PushUtciWeatherParams()
        {
            // With a unit vector, the arcsine of the vertical component is the altitude in
            // radians. For example, Z = 0.5 gives 0.5236 (30°). A sun at or below the horizon is
            // sent as 0.
            float sunAlt = _currentSunVector.Z > 0
                ? (float)Math.Asin(_currentSunVector.Z)
                : 0f;
            _solver.SetUtciWeatherParams(
                (float)UtciAirTemp.CurrentValue,
                (float)UtciRelativeHumidity.CurrentValue,
                (float)UtciDNI.CurrentValue,
                (float)UtciDHI.CurrentValue,
                (float)GlobalHorizontalIrradiance,
                sunAlt);
        }

        /// <summary>
        /// Derived from the DNI and DHI sliders and the vertical sun component, so it changes
        /// whenever the sun vector or either slider changes.
        /// </summary>
        private double GlobalHorizontalIrradiance =>
            MeanRadiantTemperature.GlobalHorizontalIrradiance(
                UtciDNI.CurrentValue, UtciDHI.CurrentValue, _currentSunVector.Z);

        private void UpdateSunVector()
        {
            // Latitude and longitude come from the global location tuple. Month, day and hour come
            // from the UTCI sliders, truncated to whole numbers.
            double lat = SyrarixData.GlobalSettings.LocTime.Location.Item1;
            double lon = SyrarixData.GlobalSettings.LocTime.Location.Item2;
            int month = (int)UtciMonth.CurrentValue;
            int day = (int)UtciDay.CurrentValue;
            int hour = (int)UtciHour.CurrentValue;
            _currentSunVector = GenerateProjectSunVectorAtTime(lat, lon, month, day, hour);
        }

        private Core.Geometry.Vector3f GenerateProjectSunVectorAtTime(
            double latitude,
            double longitude,
            int month,
            int day,
            int hour)
        {
            // The sun direction is computed in local standard time, then rotated by the
            // project-north angle so it lines up with the model's axes.
            var sunVec = Helpers.GenerateSunVectorAtTime(latitude, longitude, month, day, hour, SolarTimeMode.LocalStandardTime);
            return Helpers.ApplyProjectNorthRotation(sunVec, ProjectNorthDegrees);
        }

        private void ProjectNorth_PropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only value changes trigger a refresh; other notifications from the project-north
            // setting are ignored.
            if (e.PropertyName != "CurrentValue") return;
            RefreshUtciSunPosition();
        }

        // Full sun-position refresh. Recomputes the UTCI sun vector (which
        // applies the project-north rotation), re-runs the shadow factors,
        // pushes the new direction to the solver, recomputes the SVF probe batch,
        // and reapplies the surface radiance so the Mean Radiant Temperature
        // field reflects the new sun geometry.
        private void RefreshUtciSunPosition()
        {
            // Returns early unless UTCI is running on a live solver, so project-north or date
            // edits while stopped only affect the next enable.
            if (_solver == null || !_isRunning || !UtciMode.Active) return;
            lock (_solverLock)
            {
                if (_solver == null) return;
                UpdateSunVector();
                float[] shadowFactors = ComputeShadowFactors();
                _displayShadowFactors = shadowFactors;
                _solver.SetUtciShadowFactors(shadowFactors);
                PushUtciWeatherParams();
            }
            // The overlay is updated outside the solver lock, from the shadow array stored under
            // it.
            if (MicroclimateShadowOverlay.Active && _displayShadowFactors is not null)
                _conduit.UpdateShadowOverlay(_displayShadowFactors, _gridWidth, _gridHeight,
                    MicroclimateShadowOverlayColor.Color);
            RequestViewportRedraw();
            AnalysisViewportUpdateScheduler.RequestValueLabelRefresh();
            // Only the sun-dependent probe state is reset here; the geometry stays. The batch
            // below runs outside _solverLock, which keeps the solver free during tracing.
            InvalidateRadianceProbeSunPosition();
            float[] probeSvf = ComputeRadianceProbeBatch();
            lock (_solverLock)
            {
                // The solver is re-checked, because it may have been cleared while the batch ran
                // unlocked.
                if (_solver is not null)
                {
                    _solver.SetUtciSVF(probeSvf);
                    ApplyUtciSurfaceRadianceToSolver();
                }
            }
            if (!AreRadianceProbesConverged()) QueueProgressiveRadianceProbe();
            RefreshLiveStatistics();
            RefreshPausedLivePresentation();
        }

        private float[] GetCurrentSvf()
        {
            lock (_radianceProbeLock)
            {
                // With one surface or none, the single shared computer holds the SVF. With more,
                // the merged array is used, which is null after an invalidation until the next
                // batch.
                if (_analysisSurfaceStates.Count <= 1)
                    return _radianceProbeComputer.CurrentSvf;
                return _currentCombinedSvf;
            }
        }

        private void InvalidateRadianceProbeGeometry()
        {
            lock (_radianceProbeLock)
            {
                // Bumping the generation makes any TryComputeRadianceProbeBatch call that captured
                // the old value return false, so results for stale geometry are dropped.
                _radianceGeneration++;
                _radianceProbeComputer.InvalidateGeometry();
                _currentCombinedSvf = null;
                _currentCombinedSunlitFractions = null;
                _currentCombinedShadedFractions = null;
                _currentCombinedAlbedos = null;
                _currentCombinedEvaporativeFractions = null;
                _currentCombinedDirFactors = null;

                // Computers for surfaces no longer analyzed are collected and removed after the
                // loop, since the dictionary cannot be changed while it is being enumerated.
                HashSet<Guid> currentSurfaceIds = new();
                for (int i = 0; i < _analysisSurfaceStates.Count; i++)
                    currentSurfaceIds.Add(_analysisSurfaceStates[i].Id);

                List<Guid> stale = new();
                foreach (var entry in _surfaceRadianceProbeComputers)
                {
                    if (!currentSurfaceIds.Contains(entry.Key))
                        stale.Add(entry.Key);
                    else
                        entry.Value.InvalidateGeometry();
                }

                for (int i = 0; i < stale.Count; i++)
                    _surfaceRadianceProbeComputers.Remove(stale[i]);
            }
        }

        private void InvalidateRadianceProbeSunPosition()
        {
            lock (_radianceProbeLock)
            {
                // Same generation bump and cache reset as the geometry path, but each computer
                // keeps its geometry and only drops its sun-dependent state.
                _radianceGeneration++;
                _radianceProbeComputer.InvalidateSunPosition();
                _currentCombinedSvf = null;
                _currentCombinedSunlitFractions = null;
                _currentCombinedShadedFractions = null;
                _currentCombinedAlbedos = null;
                _currentCombinedEvaporativeFractions = null;
                _currentCombinedDirFactors = null;

                foreach (RadianceProbeComputer rp in _surfaceRadianceProbeComputers.Values)
                    rp.InvalidateSunPosition();
            }
        }

        private bool AreRadianceProbesConverged()
        {
            lock (_radianceProbeLock)
            {
                // No surfaces counts as converged and one surface uses the shared computer. With
                // several, a surface without a computer yet counts as not converged.
                if (_analysisSurfaceStates.Count == 0) return true;
                if (_analysisSurfaceStates.Count == 1) return _radianceProbeComputer.IsConverged;
                for (int i = 0; i < _analysisSurfaceStates.Count; i++)
                {
                    if (!_surfaceRadianceProbeComputers.TryGetValue(_analysisSurfaceStates[i].Id, out RadianceProbeComputer rp) ||
                        !rp.IsConverged)
                        return false;
                }

                return true;
            }
        }

        private int GetRadianceGeneration()
        {
            // Callers read this before a batch and pass it to TryComputeRadianceProbeBatch to
            // detect an invalidation in between.
            lock (_radianceProbeLock) return _radianceGeneration;
        }

        private bool TryComputeRadianceProbeBatch(int generation, out float[] svf)
        {
            lock (_radianceProbeLock)
            {
                // If the generation moved on since the caller read it, nothing is computed and an
                // empty array is returned, so the caller can discard this attempt.
                if (_radianceGeneration != generation)
                {
                    svf = Array.Empty<float>();
                    return false;
                }

                svf = ComputeRadianceProbeBatchLocked();
                return true;
            }
        }

        private RadianceProbeComputer GetSurfaceRadianceProbeComputer(Guid id)
        {
            // Creates a computer on first use for a surface id. It is not locked itself; it is
            // called inside ComputeRadianceProbeBatchLocked under _radianceProbeLock.
            if (!_surfaceRadianceProbeComputers.TryGetValue(id, out RadianceProbeComputer rp))
            {
                rp = new RadianceProbeComputer();
                _surfaceRadianceProbeComputers.Add(id, rp);
            }

            return rp;
        }

        private bool TryExtractSurfaceProbeOrigins(WindAnalysisSurfaceState surface,
            out float[] origins, out int[] atlasIndices, out int count)
        {
            origins = Array.Empty<float>();
            atlasIndices = Array.Empty<int>();
            count = 0;

            // Fails with empty arrays when the surface is missing, probe positions are absent or
            // the surface has no valid cells.
            if (surface is null || _probePositionsWorld is null || surface.ValidCount <= 0)
                return false;

            origins = new float[surface.ValidCount * 3];
            atlasIndices = new int[surface.ValidCount];
            for (int i = 0; i < surface.ValidCount; i++)
            {
                // Raster indices that do not map to a probe are skipped, so the output is packed
                // tighter than ValidCount.
                if (!TryMapRasterIndexToProbeIndex(surface, surface.ValidIndices[i], out int atlasIndex))
                    continue;

                int sourceOffset = atlasIndex * 3;
                int targetOffset = count * 3;
                origins[targetOffset] = _probePositionsWorld[sourceOffset];
                origins[targetOffset + 1] = _probePositionsWorld[sourceOffset + 1];
                origins[targetOffset + 2] = _probePositionsWorld[sourceOffset + 2];
                atlasIndices[count] = atlasIndex;
                count++;
            }

            if (count == 0)
            {
                origins = Array.Empty<float>();
                atlasIndices = Array.Empty<int>();
                return false;
            }

            // Trims to the mapped cells. For example, ValidCount 5 with two misses leaves count 3,
            // so origins shrink to 9 floats and atlasIndices to 3.
            if (count < surface.ValidCount)
            {
                Array.Resize(ref origins, count * 3);
                Array.Resize(ref atlasIndices, count);
            }

            return true;
        }

        private float[] ComputeShadowFactors()
        {
            // One factor per grid cell, all starting at 0. With the sun at or below the horizon,
            // no probes or no surfaces, every cell stays 0.
            float[] result = new float[_gridWidth * _gridHeight];
            if (_probePositionsWorld == null || _currentSunVector.Z <= 0 || _analysisSurfaceStates.Count == 0)
                return result;

            // The 0.01 m ray offset is converted to model units. In a millimetre model (0.001
            // metres per unit) it becomes 10 units.
            float gridAlt = 0.01f;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc is not null)
                gridAlt /= (float)RhinoMath.MetersPerUnit(doc.ModelUnitSystem);

            // The engine ids of all analyzed surfaces are passed with each trace together with the
            // current surface's id.
            uint[] surfaceIds = new uint[_analysisSurfaceStates.Count];
            for (int i = 0; i < _analysisSurfaceStates.Count; i++)
                surfaceIds[i] = _analysisSurfaceStates[i].EngineId;

            for (int surfaceIndex = 0; surfaceIndex < _analysisSurfaceStates.Count; surfaceIndex++)
            {
                WindAnalysisSurfaceState current = _analysisSurfaceStates[surfaceIndex];
                if (!TryExtractSurfaceProbeOrigins(current, out float[] origins, out int[] atlasIndices, out int count))
                    continue;

                float[] shadowFactors = OptixManager.ComputeShadowFactors(origins,
                    count, _currentSunVector, gridAlt, current.EngineId, surfaceIds);
                // Only cells that mapped to a probe get a traced value. Cells outside every
                // surface keep 0.
                for (int i = 0; i < count && i < shadowFactors.Length; i++)
                    result[atlasIndices[i]] = shadowFactors[i];
            }

            return result;
        }

        private float[] ComputeRadianceProbeBatch()
        {
            lock (_radianceProbeLock)
            {
                return ComputeRadianceProbeBatchLocked();
            }
        }

        private float[] ComputeRadianceProbeBatchLocked()
        {
            // N cells start at SVF 1, so cells no surface covers read as open sky.
            int N = _gridWidth * _gridHeight;
            float[] result = new float[N];
            for (int i = 0; i < N; i++) result[i] = 1f;
            if (_probePositionsWorld is null || N == 0 || _analysisSurfaceStates.Count == 0) return result;

            // Clearance and outdoor depth are both 0.01 m, converted to model units the same way
            // as the shadow offset.
            float clearance = 0.01f;
            float outdoorDepth = 0.01f;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc is not null)
            {
                float mpu = (float)RhinoMath.MetersPerUnit(doc.ModelUnitSystem);
                clearance /= mpu;
                outdoorDepth /= mpu;
            }
            float[] dir = new float[] { _currentSunVector.X, _currentSunVector.Y, _currentSunVector.Z };

            // A single surface traces the full probe position array with the shared computer,
            // without extracting per-surface origins. Every combined array is then filled from
            // that computer.
            if (_analysisSurfaceStates.Count == 1)
            {
                _currentCombinedSvf = _radianceProbeComputer.RunBatch(OptixManager,
                    _probePositionsWorld, N, clearance, outdoorDepth,
                    dir, _analysisSurfaceStates[0].EngineId);
                _currentCombinedSunlitFractions = new float[N];
                _currentCombinedShadedFractions = new float[N];
                _currentCombinedAlbedos = new float[N];
                _currentCombinedEvaporativeFractions = new float[N];
                _currentCombinedDirFactors = new float[N * DirectionFactorChannels];
                bool explicitAlbedo = TryResolveExplicitGround(_analysisSurfaceStates[0].Id,
                    out float singleAlbedo, out float singleEvaporativeFraction);
                // In this path the direction factors are copied for all N probes in one call, at
                // DirectionFactorChannels floats per probe.
                _radianceProbeComputer.CopyNormalizedDirectionFactors(
                    _currentCombinedDirFactors, N);
                for (int i = 0; i < N; i++)
                {
                    _currentCombinedSunlitFractions[i] = _radianceProbeComputer.SunlitFraction(i);
                    _currentCombinedShadedFractions[i] = _radianceProbeComputer.ShadedFraction(i);
                    _currentCombinedAlbedos[i] = ResolveProbeAlbedo(
                        _radianceProbeComputer,
                        i,
                        singleAlbedo,
                        explicitAlbedo);
                    _currentCombinedEvaporativeFractions[i] = singleEvaporativeFraction;
                }
                return _currentCombinedSvf;
            }

            float[] combinedSvf = new float[N];
            float[] combinedSunlitFractions = new float[N];
            float[] combinedShadedFractions = new float[N];
            float[] combinedAlbedos = new float[N];
            float[] combinedEvaporativeFractions = new float[N];
            float[] combinedDirFactors = new float[N * DirectionFactorChannels];
            // In the multi-surface path, cells no surface covers get the default material albedo
            // clamped to 0–1. Their sunlit and shaded fractions and direction factors stay 0.
            float compAlbedo = (float)
                Math.Clamp(AnalysisManager.DefaultMaterialProperties.Albedo, 0.0, 1.0);

            for (int i = 0; i < N; i++)
            {
                combinedSvf[i] = 1f;
                combinedAlbedos[i] = compAlbedo;
            }

            for (int surfaceIndex = 0; surfaceIndex < _analysisSurfaceStates.Count; surfaceIndex++)
            {
                WindAnalysisSurfaceState current = _analysisSurfaceStates[surfaceIndex];
                if (!TryExtractSurfaceProbeOrigins(current, out float[] origins, out int[] atlasIndices, out int count))
                    continue;

                // Each surface gets its own computer, traced from its own packed origins. Results
                // are written back into the full grid through atlasIndices.
                RadianceProbeComputer rp = GetSurfaceRadianceProbeComputer(current.Id);
                float[] localSvf = rp.RunBatch(OptixManager, origins, count,
                    clearance, outdoorDepth, dir, current.EngineId);
                bool explicitAlbedo = TryResolveExplicitGround(current.Id, out float compositeAlbedo,
                    out float compositeEvaporativeFraction);
                for (int i = 0; i < count && i < localSvf.Length; i++)
                {
                    int atlasIndex = atlasIndices[i];
                    combinedSvf[atlasIndex] = localSvf[i];
                    combinedSunlitFractions[atlasIndex] = rp.SunlitFraction(i);
                    combinedShadedFractions[atlasIndex] = rp.ShadedFraction(i);
                    combinedAlbedos[atlasIndex] = ResolveProbeAlbedo(rp, i, compositeAlbedo, explicitAlbedo);
                    combinedEvaporativeFractions[atlasIndex] = compositeEvaporativeFraction;
                    // Direction factors for packed probe i land at atlasIndex ×
                    // DirectionFactorChannels, keeping the grid layout of the single-surface path.
                    rp.CopyNormalizedDirectionFactors(i, combinedDirFactors, atlasIndex * DirectionFactorChannels);
                }
            }

            // The merged arrays are published together at the end, while the lock is still held,
            // so readers never see a mix of old and new results.
            _currentCombinedSvf = combinedSvf;
            _currentCombinedSunlitFractions = combinedSunlitFractions;
            _currentCombinedShadedFractions = combinedShadedFractions;
            _currentCombinedAlbedos = combinedAlbedos;
            _currentCombinedEvaporativeFractions = combinedEvaporativeFractions;
            _currentCombinedDirFactors = combinedDirFactors;

            return combinedSvf;
        }

        /// <summary>
        /// Computes per-cell ground irradiance using sunlit/shaded fraction from
        /// the probes: G = (S_sunlit × GHI + S_shaded × DHI) / (S_sunlit + S_shaded).
        /// Falls back to GHI when no surface is analyzed or a cell has no fractions.
        /// </summary>
        private float[] ComputeGroundIrradiance()
        {
            // Takes _radianceProbeLock, the lock the batch and invalidations hold, so the
            // fractions read are not swapped out midway.
            lock (_radianceProbeLock) { return ComputeGroundIrradianceLocked(); }
        }

        private float[] ComputeGroundIrradianceLocked()
        {
            int N = _gridWidth * _gridHeight;
            // This first local holds the global horizontal irradiance, and the second holds the
            // DHI slider value.
            float dni = (float)GlobalHorizontalIrradiance;
            float dhi = (float)UtciDHI.CurrentValue;
            float[] result = new float[N];
            // With no analyzed surface, every cell gets the global horizontal value.
            if (_analysisSurfaceStates.Count == 0)
            {
                for (int i = 0; i < N; i++)
                    result[i] = dni;
                return result;
            }

            for (int i = 0; i < N; i++)
            {
                float sl;
                float sh;
                if (_analysisSurfaceStates.Count <= 1)
                {
                    sl = _radianceProbeComputer.SunlitFraction(i);
                    sh = _radianceProbeComputer.ShadedFraction(i);
                }
                else
                {
                    // With several surfaces, the merged arrays are read with bounds and null
                    // checks. A cell missing from them counts as zero sunlit and zero shaded.
                    sl = _currentCombinedSunlitFractions != null && i < _currentCombinedSunlitFractions.Length
                        ? _currentCombinedSunlitFractions[i]
                        : 0f;
                    sh = _currentCombinedShadedFractions != null && i < _currentCombinedShadedFractions.Length
                        ? _currentCombinedShadedFractions[i]
                        : 0f;
                }
                float denom = sl + sh;
                // For example, sunlit 0.6 and shaded 0.4 with 800 global and 100 diffuse give (480
                // + 40) / 1 = 520. A zero sum falls back to the global value.
                result[i] = denom > 0 ? (sl * dni + sh * dhi) / denom : dni;
            }
            return result;
        }

        /// <summary>
        /// Returns per-probe ground albedo, taken from the combined probe results
        /// when available.
        /// </summary>
        private float[] ComputeGroundAlbedo()
        {
            lock (_radianceProbeLock) { return ComputeGroundAlbedoLocked(); }
        }

        private float[] ComputeGroundAlbedoLocked()
        {
            int N = _gridWidth * _gridHeight;
            float[] result = new float[N];

            // Default albedo
            Guid firstId = _analysisSurfaceStates.Count > 0 ? _analysisSurfaceStates[0].Id : Guid.Empty;
            TryResolveExplicitGround(firstId, out float albedo, out _);
            // The merged array from the last batch wins whenever it covers all N cells, in both
            // the single- and multi-surface cases.
            if (_currentCombinedAlbedos is not null && _currentCombinedAlbedos.Length >= N)
            {
                Array.Copy(_currentCombinedAlbedos, result, N);
                return result;
            }

            // Without a merged array, a single surface resolves each probe from the shared
            // computer. Several surfaces get one uniform value from the first surface.
            if (_analysisSurfaceStates.Count == 1)
            {
                bool explicitAlbedo = TryResolveExplicitGround(firstId,
                    out float singleAlbedo, out float singleEvaporativeFraction);
                for (int i = 0; i < N; i++)
                    result[i] = ResolveProbeAlbedo(_radianceProbeComputer, i, singleAlbedo, explicitAlbedo);
            }
            else
            {
                for (int i = 0; i < N; i++)
                    result[i] = albedo;
            }

            return result;
        }

        /// <summary>
        /// Per-probe evaporative ground fraction.
        /// </summary>
        private float[] ComputeGroundEvaporativeFraction()
        {
            // Takes _radianceProbeLock, the lock that guards the batch results and their
            // invalidation, for a consistent read of the merged arrays.
            lock (_radianceProbeLock) { return ComputeGroundEvaporativeFractionLocked(); }
        }

        private float[] ComputeDirectionFactors()
        {
            // Takes _radianceProbeLock, so the direction factors read match one batch run rather
            // than a half-replaced set.
            lock (_radianceProbeLock) { return ComputeDirectionFactorsLocked(); }
        }
    }
}
