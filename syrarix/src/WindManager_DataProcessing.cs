/*
 * Feeds the wind and microclimate solver with per-cell inputs derived from the scene, and keeps
 * the solver in step with UI, geometry and lifecycle events. Ground albedo and evaporative
 * fraction come from the first material found along a fixed search order. Direction factors and
 * evaporative fractions reuse the combined per-surface arrays when those are long enough.
 * Optical-property edits are coalesced into one Rhino idle callback, while date and geometry
 * changes recompute sun, shadows and sky view factor, push them under _solverLock, and hand
 * unconverged radiance probes to a background loop that quits once its captured generation or
 * solver goes stale. The remaining members mirror slider ranges into gradient bars, persist domain
 * and emitter state, and report shutdown progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.FileIO;
using System.Windows.Controls;

using syrarix.UI.Controls;
using syrarix.Utils;
using syrarix.Data;
using syrarix.SceneGeneration;
using syrarix.Data.Interfaces;
using syrarix.Core.Geometry;
using syrarix.Telemetry;

namespace syrarix
{
    internal partial class WindManager : AnalysisManager, IWindManager
    {
        /// <summary>
        /// Builds a fresh per-cell direction-factor array with a fixed stride of 54 floats per
        /// cell. For example, a 100 by 50 grid has 5000 cells and so 270000 floats. The array is
        /// filled from the first source that applies: the combined array if it holds at least that
        /// many values, then the single surface's radiance probe computer when exactly one analysis
        /// surface exists. Otherwise it is returned all zeros. The caller always gets its own
        /// array, so later writes to it cannot reach the cached combined data.
        /// </summary>
        private float[] ComputeDirectionFactorsLocked()
        {
            int cellCount = _gridWidth * _gridHeight;
            int stride = 54;
            float[] factors = new float[cellCount * stride];

            // A longer combined array is accepted and only its leading factors.Length values are
            // copied, so stale extra entries from a larger earlier grid are ignored.
            if (_currentCombinedDirFactors != null && _currentCombinedDirFactors.Length >= factors.Length)
            {
                Array.Copy(_currentCombinedDirFactors, factors, factors.Length);
                return factors;
            }

            // With zero or several surfaces and no combined array there is no single probe
            // computer to read from, so the zero-filled array falls through to the final return.
            if (_analysisSurfaceStates.Count == 1)
            {
                _radianceProbeComputer.CopyNormalizedDirectionFactors(factors, cellCount);
                return factors;
            }

            return factors;
        }

        /// <summary>
        /// Returns one evaporative fraction per grid cell. The combined per-surface values are
        /// copied when at least cellCount of them exist. Otherwise every cell gets the same ground
        /// fallback resolved for the first analysis surface, or for Guid.Empty when there are no
        /// surfaces.
        /// </summary>
        private float[] ComputeGroundEvaporativeFractionLocked()
        {
            int cellCount = _gridWidth * _gridHeight;
            float[] evaporativeFractions = new float[cellCount];
            Guid activeSurfaceId = _analysisSurfaceStates.Count > 0 ? _analysisSurfaceStates[0].Id : Guid.Empty;
            // Resolved before the combined-array check, so the ground search runs even when its
            // result ends up unused. The out value is always assigned, because
            // TryResolveExplicitGround starts from the defaults.
            TryResolveExplicitGround(activeSurfaceId, out _, out float fallbackEvaporativeFraction);

            if (_currentCombinedEvaporativeFractions != null &&
                _currentCombinedEvaporativeFractions.Length >= cellCount)
            {
                Array.Copy(_currentCombinedEvaporativeFractions, evaporativeFractions, cellCount);
                return evaporativeFractions;
            }

            for (int index = 0; index < cellCount; index++)
            {
                evaporativeFractions[index] = fallbackEvaporativeFraction;
            }

            return evaporativeFractions;
        }

        /// <summary>
        /// Picks the albedo for one probe. An explicit ground material always wins. Otherwise the
        /// probe's averaged hit albedo is used, but only when its ray hit some surface at least
        /// once. A null computer or zero hits falls back, which avoids averaging over no samples.
        /// </summary>
        private static float ResolveProbeAlbedo(RadianceProbeComputer computer, int index, float fallbackAlbedo, bool hasExplicitGround)
        {
            if (hasExplicitGround)
            {
                return fallbackAlbedo;
            }

            return computer != null && computer.TotalSurfaceHits(index) > 0u
                ? computer.AverageAlbedo(index)
                : fallbackAlbedo;
        }

        /// <summary>
        /// Searches for a ground material in a fixed priority order: the analysis surface itself,
        /// then base meshes that are terrain objects, then other analysis meshes that are terrain,
        /// and last any terrain object in the active document. It returns true at the first object
        /// whose properties report HasMaterial. The outputs are seeded from
        /// DefaultMaterialProperties first, so they hold clamped defaults even when the method
        /// returns false.
        /// </summary>
        private bool TryResolveExplicitGround(Guid analysisSurfaceId, out float albedo, out float evaporativeFraction)
        {
            CopyGroundRadiativeProperties(DefaultMaterialProperties, out albedo, out evaporativeFraction);

            if (analysisSurfaceId != Guid.Empty)
            {
                ObjectProperties analysisProperties = GetObjectProperties(analysisSurfaceId);
                if (analysisProperties.HasMaterial)
                {
                    CopyGroundRadiativeProperties(analysisProperties, out albedo, out evaporativeFraction);
                    return true;
                }
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;

            // IsGroundMaterialSource returns false when doc is null, so with no active document
            // this loop and the next one skip everything.
            foreach (BaseMesh baseMesh in BaseMeshes)
            {
                if (baseMesh != null && IsGroundMaterialSource(doc, baseMesh.Id))
                {
                    ObjectProperties properties = GetObjectProperties(baseMesh.Id);
                    if (properties.HasMaterial)
                    {
                        CopyGroundRadiativeProperties(properties, out albedo, out evaporativeFraction);
                        return true;
                    }
                }
            }

            foreach (AnalysisMesh analysisMesh in AnalysisMeshes)
            {
                // The analysis surface was already checked at the top, so it is skipped here
                // rather than looked up twice.
                if (analysisMesh == null || analysisMesh.Id == analysisSurfaceId || !IsGroundMaterialSource(doc, analysisMesh.Id))
                {
                    continue;
                }

                ObjectProperties properties = GetObjectProperties(analysisMesh.Id);
                if (properties.HasMaterial)
                {
                    CopyGroundRadiativeProperties(properties, out albedo, out evaporativeFraction);
                    return true;
                }
            }

            // The broadest search walks every document object. It only runs when the narrower mesh
            // lists found nothing.
            if (doc != null)
            {
                foreach (RhinoObject rObj in doc.Objects)
                {
                    if (rObj != null && TerrainElement.IsTerrainObject(rObj))
                    {
                        ObjectProperties properties = GetObjectProperties(rObj.Id);
                        if (properties.HasMaterial)
                        {
                            CopyGroundRadiativeProperties(properties, out albedo, out evaporativeFraction);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Clamps both values into 0 to 1 before they reach the solver. For example, an albedo of
        /// 1.3 becomes 1.0 and an evaporative fraction of -0.2 becomes 0.0.
        /// </summary>
        private static void CopyGroundRadiativeProperties(
            ObjectProperties props,
            out float albedo,
            out float evaporativeFraction)
        {
            albedo = (float)Math.Clamp(props.Albedo, 0.0, 1.0);
            evaporativeFraction = (float)Math.Clamp(props.EvaporativeFraction, 0.0, 1.0);
        }

        /// <summary>
        /// Requires the id to resolve to a live document object that TerrainElement classifies as
        /// terrain. Ids that are missing from the document, or a null document, give false.
        /// </summary>
        private static bool IsGroundMaterialSource(RhinoDoc doc, Guid id)
        {
            RhinoObject rhinoObject = doc?.Objects.FindId(id);
            return rhinoObject != null && TerrainElement.IsTerrainObject(rhinoObject);
        }

        /// <summary>
        /// Uploads the four ground and surface radiance inputs in one pass. Every call in this
        /// document is made while _solverLock is held, so the four setters land together between
        /// solver steps. It does nothing when no solver exists.
        /// </summary>
        private void ApplyUtciSurfaceRadianceToSolver()
        {
            if (_solver == null)
            {
                return;
            }

            _solver.SetUtciGroundIrradiance(ComputeGroundIrradiance());
            _solver.SetUtciGroundAlbedo(ComputeGroundAlbedo());
            _solver.SetUtciEvaporativeFraction(ComputeGroundEvaporativeFraction());
            _solver.SetUtciDirectionFactors(ComputeDirectionFactors());
        }

        private void PushGroundIrradiance()
        {
            lock (_solverLock)
            {
                ApplyUtciSurfaceRadianceToSolver();
            }
        }

        /// <summary>
        /// Material edits are not applied at once. They are queued for the next idle tick, so a
        /// burst of edits produces a single refresh.
        /// </summary>
        protected override void OnOpticalPropertiesChanged(Guid id)
        {
            ScheduleOpticalPropertiesRefresh();
        }

        /// <summary>
        /// Runs a queued refresh synchronously instead of waiting for idle. It cancels the idle
        /// subscription first, so the same refresh cannot run a second time afterwards.
        /// </summary>
        internal override void FlushPendingOpticalPropertiesRefresh()
        {
            if (!_opticalPropertiesRefreshPending) return;
            CancelPendingOpticalPropertiesRefresh();
            RunOpticalPropertiesRefresh();
        }

        /// <summary>
        /// The pending flag ensures the idle handler is subscribed at most once, however many edits
        /// arrive. Probe geometry is invalidated immediately, so the later refresh recomputes the
        /// probes instead of reusing cached results.
        /// </summary>
        private void ScheduleOpticalPropertiesRefresh()
        {
            if (!UtciMode.Active || _solver == null) return;
            if (_opticalPropertiesRefreshPending) return;
            _opticalPropertiesRefreshPending = true;
            InvalidateRadianceProbeGeometry();
            RhinoApp.Idle += OnOpticalPropertiesIdle;
        }

        /// <summary>
        /// Unsubscribes before doing any work, so the handler fires only once per schedule. A
        /// manager that was disposed in the meantime, or a refresh already flushed elsewhere, makes
        /// it return without work.
        /// </summary>
        private void OnOpticalPropertiesIdle(object sender, EventArgs e)
        {
            RhinoApp.Idle -= OnOpticalPropertiesIdle;
            if (!_opticalPropertiesRefreshPending || _isDisposed) return;
            _opticalPropertiesRefreshPending = false;
            RunOpticalPropertiesRefresh();
        }

        private void CancelPendingOpticalPropertiesRefresh()
        {
            if (!_opticalPropertiesRefreshPending) return;
            RhinoApp.Idle -= OnOpticalPropertiesIdle;
            _opticalPropertiesRefreshPending = false;
        }

        /// <summary>
        /// The sky view factor batch is computed before the lock is taken, so _solverLock is held
        /// only for the uploads. _solver is checked again inside the lock because it may have been
        /// cleared while the batch was being computed.
        /// </summary>
        private void RunOpticalPropertiesRefresh()
        {
            if (!UtciMode.Active || _solver == null) return;
            float[] svf = ComputeRadianceProbeBatch();
            lock (_solverLock)
            {
                if (_solver != null)
                {
                    _solver.SetUtciSVF(svf);
                    ApplyUtciSurfaceRadianceToSolver();
                }
            }
            // Probes that have not converged after this batch are refined in the background, but
            // only while the simulation is running.
            if (_isRunning && !AreRadianceProbesConverged()) QueueProgressiveRadianceProbe();
            RefreshPausedLivePresentation();
            RequestViewportRedraw();
        }

        /// <summary>
        /// Captures the current radiance generation and solver instance for the worker. If either
        /// changes later, for example through geometry invalidation or a restart, the worker
        /// detects it and stops instead of writing stale data into a different solver.
        /// </summary>
        private void QueueProgressiveRadianceProbe()
        {
            int gen = GetRadianceGeneration();
            LBMManager solver = _solver;
            Task.Run(() => RunProgressiveRadianceProbe(gen, solver));
        }

        /// <summary>
        /// Repeats batch computation until the probes converge or any guard fails: simulation
        /// stopped, solver replaced, UTCI mode off, or generation advanced. A failed batch also
        /// ends the loop.
        /// </summary>
        private void RunProgressiveRadianceProbe(int gen, LBMManager solver)
        {
            while (_isRunning && solver == _solver && UtciMode.Active && GetRadianceGeneration() == gen && !AreRadianceProbesConverged())
            {
                if (!TryComputeRadianceProbeBatch(gen, out float[] svf)) break;
                // The generation is checked again after the expensive batch, so results computed
                // against geometry that changed mid-batch are dropped before the lock is taken.
                if (GetRadianceGeneration() != gen) break;

                lock (_solverLock)
                {
                    // Rechecks every guard under the lock, and also skips the upload while a stop
                    // is in progress. Between the outer check and this point another thread may
                    // have stopped or replaced the solver.
                    if (_isRunning && _stopInProgress == 0 && solver == _solver &&
                        GetRadianceGeneration() == gen)
                    {
                        _solver.SetUtciSVF(svf);
                        ApplyUtciSurfaceRadianceToSolver();
                    }
                }
            }
            RefreshPausedLivePresentation();
        }

        /// <summary>
        /// Sets the day slider's upper bound for the selected UTCI month and pulls the current day
        /// down into range. Months 4, 6, 9 and 11 get 30 days, month 2 gets 29, and all others get
        /// 31. For example, switching to month 2 with day 31 sets max 29 and then day 29.
        /// </summary>
        private void SetMaxValueForMonths()
        {
            // Suppress UtciDateTime_PropertyChanged so the intermediate month state
            // (e.g. month=2, day still =31 before we clamp it) never reaches the solver.
            UtciDay.PropertyChanged -= UtciDateTime_PropertyChanged;
            try
            {
                var v = UtciMonth.CurrentValue;
                if (v == 4 || v == 6 || v == 9 || v == 11)
                {
                    UtciDay.MaxValue = 30;
                    if (UtciDay.CurrentValue > UtciDay.MaxValue)
                        UtciDay.CurrentValue = UtciDay.MaxValue;
                }
                else if (v == 2)
                {
                    UtciDay.MaxValue = 29; // Feb leap year(29 days)
                    if (UtciDay.CurrentValue > UtciDay.MaxValue)
                        UtciDay.CurrentValue = UtciDay.MaxValue;
                }
                else
                {
                    UtciDay.MaxValue = 31;
                    if (UtciDay.CurrentValue > UtciDay.MaxValue)
                        UtciDay.CurrentValue = UtciDay.MaxValue;
                }
            }
            finally
            {
                // Reattached in finally, so an exception while clamping cannot leave the day
                // slider permanently disconnected from the solver.
                UtciDay.PropertyChanged += UtciDateTime_PropertyChanged;
            }

        }

        private void NormalizeWindComfortDateBindings()
        {
            NormalizeWindComfortDateBinding(StartMonth, StartDay);
            NormalizeWindComfortDateBinding(EndMonth, EndDay);
        }

        /// <summary>
        /// Rounds and clamps a month/day pair, then writes it back.
        /// _suppressWindComfortPeriodChange is set for the duration and then restored to its
        /// previous value rather than to false, so nested calls keep an outer suppression in place.
        /// </summary>
        private void NormalizeWindComfortDateBinding(NumericalBinding monthBinding, NumericalBinding dayBinding)
        {
            if (monthBinding == null || dayBinding == null)
            {
                return;
            }

            bool previousSuppressionState = _suppressWindComfortPeriodChange;
            _suppressWindComfortPeriodChange = true;
            try
            {
                // The month is normalized first because the valid day range depends on it. For
                // example, month 2.5 rounds away from zero to 3, and a day of 31.4 then rounds to
                // 31, which fits March.
                int month = NormalizeWindComfortMonth(monthBinding.CurrentValue);
                int maxDay = DateTime.DaysInMonth(WindComfortDateYear, month);
                int day = NormalizeWindComfortDay(dayBinding.CurrentValue, month);

                monthBinding.CurrentValue = month;
                // MaxValue is updated before the day is assigned, so the new day is written
                // against the new month's bound and not the previous month's.
                dayBinding.MaxValue = maxDay;
                dayBinding.CurrentValue = day;
            }
            finally
            {
                _suppressWindComfortPeriodChange = previousSuppressionState;
            }
        }

        /// <summary>
        /// Non-finite input maps to January, and finite values round half away from zero and then
        /// clamp. For example, 0.4 becomes 1, 12.5 becomes 13 and then 12, and -3 becomes 1.
        /// </summary>
        private static int NormalizeWindComfortMonth(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 1;
            }

            return Math.Clamp((int)Math.Round(value, MidpointRounding.AwayFromZero), 1, 12);
        }

        /// <summary>
        /// Clamps the day to the length of the given month in WindComfortDateYear, so February's
        /// limit follows whether that year is a leap year. NaN and infinities become day 1.
        /// </summary>
        private static int NormalizeWindComfortDay(double value, int month)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 1;
            }

            return Math.Clamp(
                (int)Math.Round(value, MidpointRounding.AwayFromZero),
                1,
                DateTime.DaysInMonth(WindComfortDateYear, month));
        }

        /// <summary>
        /// Limits the UTCI hour slider to the daylight span of the selected date at the project
        /// location. Whole hours from 0 up to OFFLINE_PLAYBACK_FRAME_RATE minus 1 are sampled, and
        /// the first and last hours with the sun above the horizon become the bounds. For example,
        /// sun up from hour 6 to hour 19 gives 6 to 19, and a current hour of 21 then drops to 19.
        /// Hours in between are all allowed, even if some sample inside the span were below the
        /// horizon.
        /// </summary>
        private void UpdateShadowHourConstraints()
        {
            double lat = SyrarixData.GlobalSettings.LocTime.Location.Item1;
            double lon = SyrarixData.GlobalSettings.LocTime.Location.Item2;
            int month = (int)UtciMonth.CurrentValue;
            int day = (int)UtciDay.CurrentValue;
            int minHour = -1;
            int maxHour = -1;

            // Scan the hours of the day to find the bounding range of daylight.
            for (int h = 0; h < OFFLINE_PLAYBACK_FRAME_RATE; h++)
            {
                var sun = GenerateProjectSunVectorAtTime(lat, lon, month, day, h);
                // Only a positive Z counts as daylight, so an hour whose sun vector sits exactly
                // on the horizon is treated as night.
                if (sun.Z > 0f)
                {
                    if (minHour == -1) minHour = h;
                    maxHour = h;
                }
            }

            if (minHour == -1)
            {
                // Sun never comes up on a high-latitude winter outlier day, default to full range
                minHour = 0;
                maxHour = 23;
            }

            UtciHour.MinValue = minHour;
            UtciHour.MaxValue = maxHour;

            // Clamp the current value if it fell outside the new start-end valid range.
            if (UtciHour.CurrentValue < minHour)
            {
                UtciHour.CurrentValue = minHour;
            }
            else if (UtciHour.CurrentValue > maxHour)
            {
                UtciHour.CurrentValue = maxHour;
            }
        }

        /// <summary>
        /// Handles changes to the UTCI month, day and hour. Tree seasons follow every CurrentValue
        /// change even when no simulation runs, but the solver work only happens while a solver is
        /// running in UTCI mode. The order matters: the day range is re-bounded for a new month,
        /// the hour range is re-bounded for the new date, and only then is the sun vector rebuilt
        /// and shadows recomputed.
        /// </summary>
        private void UtciDateTime_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentValue")
            {
                SeasonResolver.ApplyActiveSeasonToAllTrees();
            }

            if (_solver == null || !_isRunning || !UtciMode.Active) return;
            if (sender == UtciMonth)
            {
                SetMaxValueForMonths();
            }
            UpdateShadowHourConstraints();
            lock (_solverLock)
            {
                if (_solver == null) return;
                // The sun vector is updated before ComputeShadowFactors, because the shadows are
                // cast from it. The same factors are stored for display and pushed to the solver,
                // so the overlay and the simulation agree.
                UpdateSunVector();
                float[] sf = ComputeShadowFactors();
                _displayShadowFactors = sf;
                _solver.SetUtciShadowFactors(sf);
                PushUtciWeatherParams();
            }

            // The overlay is refreshed outside the lock from the stored _displayShadowFactors,
            // which were just assigned above.
            if (MicroclimateShadowOverlay.Active && _displayShadowFactors != null)
            {
                _conduit.UpdateShadowOverlay(
                    _displayShadowFactors,
                    _gridWidth,
                    _gridHeight,
                    MicroclimateShadowOverlayColor.Color);
            }
            RequestViewportRedraw();
            // A new sun position changes radiance, so cached probe results for the old position
            // are invalidated before the sky view factor batch is recomputed.
            InvalidateRadianceProbeSunPosition();
            float[] svf = ComputeRadianceProbeBatch();
            lock (_solverLock)
            {
                if (_solver != null)
                {
                    _solver.SetUtciSVF(svf);
                    ApplyUtciSurfaceRadianceToSolver();
                }
            }
            if (!AreRadianceProbesConverged()) QueueProgressiveRadianceProbe();
            RefreshLiveStatistics();
            RefreshPausedLivePresentation();
        }

        /// <summary>
        /// Pushes the velocity range to the display conduit and mirrors it into the gradient bar.
        /// Each gradient value is written only when it differs, so an unchanged value is not
        /// reassigned.
        /// </summary>
        private void VelocityRange_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_conduit != null)
            {
                _conduit.SetVelocityRange((float)MinVelocity.CurrentValue, (float)MaxVelocity.CurrentValue);
            }

            // Keep gradient slider in sync
            if (Gradient.MinValue.CurrentValue != MinVelocity.CurrentValue)
            {
                Gradient.MinValue.CurrentValue = MinVelocity.CurrentValue;
            }
            if (Gradient.MaxValue.CurrentValue != MaxVelocity.CurrentValue)
            {
                Gradient.MaxValue.CurrentValue = MaxVelocity.CurrentValue;
            }

            ScheduleLiveStatisticsRefresh();
            AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        /// <summary>
        /// Chooses the colour scheme. Speedup colours are used only when speedup mode is on and
        /// streamlines mode is off; every other combination regenerates the standard table. The
        /// standard table is also pushed to both solver and conduit under _solverLock while a
        /// simulation is running.
        /// </summary>
        private void SpeedupMode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Regenerate colors when switching modes
            if (SpeedupMode.Active && !StreamlinesMode.Active)
            {
                GenerateSpeedupColors();
            }
            else
            {
                GenerateColors();
                if (_isRunning && _solver != null)
                {
                    lock (_solverLock)
                    {
                        if (_solver != null) 
                        {
                            _solver.SetColors(_colorTableFlat);
                            _conduit.SetColors(_colorTableFlat);
                        }
                    }
                }
            }

            // Whenever speedup mode is on, the gradient bar is aligned with the speedup sliders,
            // including when streamlines mode kept the standard colours.
            if (SpeedupMode.Active)
            {
                // Sync gradient bar with current slider values
                SpeedupGradient.MinValue.CurrentValue = MinSpeedup.CurrentValue;
                SpeedupGradient.MaxValue.CurrentValue = MaxSpeedup.CurrentValue;
            }
            
            RefreshLiveStatistics();
            RhinoDoc.ActiveDoc?.RedrawFast();
        }

        /// <summary>
        /// A MinValue or MaxValue notification from the gradient bar is copied back into the
        /// matching speedup slider and returns straight away, without rebuilding colours. Any other
        /// property change rebuilds speedup colours, but only when speedup mode is on and
        /// streamlines mode is off.
        /// </summary>
        private void SpeedupGradient_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "MinValue" || e.PropertyName == "MinValue")
            {
                MinSpeedup.CurrentValue = SpeedupGradient.MinValue.CurrentValue;
                return;
            }
            else if (e.PropertyName == "MaxValue" || e.PropertyName == "MaxValue")
            {
                MaxSpeedup.CurrentValue = SpeedupGradient.MaxValue.CurrentValue;
                return;
            }

            if (!SpeedupMode.Active || StreamlinesMode.Active)
            {
                return;
            }

            GenerateSpeedupColors();
            lock (_solverLock)
            {
                // The cached presentation is invalidated under _solverLock after the new colour
                // table exists, so the next draw rebuilds it with the new colours.
                InvalidateManagedPresentationCacheLocked();
            }
            ScheduleLiveStatisticsRefresh();
            AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        /// <summary>
        /// Filter changes rebuild speedup colours and the presentation cache under the same
        /// conditions as gradient edits, and are ignored outside speedup-only display.
        /// </summary>
        private void SpeedupFilter_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!SpeedupMode.Active || StreamlinesMode.Active) return;

            GenerateSpeedupColors();
            lock (_solverLock)
            {
                InvalidateManagedPresentationCacheLocked();
            }
            ScheduleLiveStatisticsRefresh();
            AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        /// <summary>
        /// Mirrors the speedup sliders into the gradient bar, writing each value only when it
        /// differs, and then schedules a statistics refresh and a redraw.
        /// </summary>
        private void SpeedupRange_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Keep gradient slider in sync
            if (SpeedupGradient.MinValue.CurrentValue != MinSpeedup.CurrentValue)
            {
                SpeedupGradient.MinValue.CurrentValue = MinSpeedup.CurrentValue;
            }
            if (SpeedupGradient.MaxValue.CurrentValue != MaxSpeedup.CurrentValue)
            {
                SpeedupGradient.MaxValue.CurrentValue = MaxSpeedup.CurrentValue;
            }

            ScheduleLiveStatisticsRefresh();
            AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        protected override void OnEngineIdChanged(Guid id)
        {
            SyncDocumentBackedRuntimeAnalysisMeshState(id);
        }

        /// <summary>
        /// Recomputes the stored orientation of a runtime analysis mesh after its engine id
        /// changes. Only document-backed states are handled. A missing or null state, or a snapshot
        /// with no vertices or faces, leaves the orientation unchanged. The previous orientation is
        /// passed into the resolver along with the snapshot.
        /// </summary>
        private void SyncDocumentBackedRuntimeAnalysisMeshState(Guid id)
        {
            if (!_runtimeAnalysisMeshes.TryGetValue(id, out RuntimeAnalysisMeshState state) ||
                state == null ||
                !state.DocumentBacked)
            {
                return;
            }

            Mesh snapshot = GetRuntimeAnalysisMeshSnapshot(state);
            if (snapshot == null || snapshot.Vertices.Count == 0 || snapshot.Faces.Count == 0)
            {
                return;
            }

            state.OrientationDegrees = ResolveRuntimeAnalysisMeshOrientation(
                state.Kind,
                snapshot,
                state.OrientationDegrees);
        }

        /// <summary>
        /// Drops every piece of per-mesh state for the removed ids. Copying the ids into a HashSet
        /// removes duplicates and makes the Contains checks in RemoveAll constant time.
        /// </summary>
        protected override void OnMeshesRemoved(IReadOnlyCollection<Guid> ids)
        {
            if (ids == null || ids.Count == 0)
            {
                return;
            }

            var removedIds = new HashSet<Guid>(ids);
            foreach (Guid id in removedIds)
            {
                _runtimeAnalysisMeshes.Remove(id);
                _selectedRuntimeAnalysisMeshIds.Remove(id);
            }
            _conduit?.SetRuntimeAnalysisSelection(_selectedRuntimeAnalysisMeshIds);

            bool stopOnEmptySolver = false;
            if (UtciMode.Active)
            {
                InvalidateRadianceProbeGeometry();
            }

            // _radianceProbeLock is taken inside _solverLock here, so code that needs both locks
            // should take them in this order.
            lock (_solverLock)
            {
                _dynamicAnalysisIdsThisFrame.ExceptWith(removedIds);
                foreach (Guid removedId in removedIds)
                {
                    _dynamicAnalysisMeshTransforms.Remove(removedId);
                }

                lock (_radianceProbeLock)
                {
                    foreach (Guid removedId in removedIds)
                    {
                        _surfaceRadianceProbeComputers.Remove(removedId);
                    }
                }

                int removedCount = _analysisSurfaceStates.RemoveAll(surface => removedIds.Contains(surface.Id));
                // Returning here exits the lock and also skips the conduit and redraw updates
                // below, because no analysis surface was affected.
                if (removedCount == 0)
                {
                    return;
                }
                else if (_analysisSurfaceStates.Count == 0)
                {
                    // With no surfaces left, probe masks, positions and areas are cleared. A stop
                    // is requested when a simulation was running or a solver still exists, but the
                    // stop is called only after the lock is released.
                    ClearSurfaceProbeMasks();
                    _probePositionsWorld = null;
                    _probeAreaSqM = null;
                    stopOnEmptySolver = _isRunning || _solver != null;
                }
                else if (_solver != null && _conduit != null && _gridWidth > 0 && _gridHeight > 0)
                {
                    UpdateDynamicAnalysisPreviewLocked();
                    ReseedSurfaceFlowlinesLocked();
                }
            }

            if (stopOnEmptySolver)
            {
                StopSimulation(true);
            }
            else
            {
                UpdateConduitAnalysisMeshes();
                InvalidateRadianceProbeGeometry();
                RequestViewportRedraw();
            }
        }

        /// <summary>
        /// Routes an object-management event into solver updates. A domain change restarts the
        /// simulation and ignores the other flags. Otherwise a simulation is started if needed, and
        /// then analysis mesh, base mesh and emitter changes are handled in that order, each only
        /// when its flag is set. A null argument is replaced by an empty event, which triggers no
        /// change branch.
        /// </summary>
        protected override void PerformAnalysis(ObjectManagementEventArgs data)
        {
            // Ensure the analysis feature is available
            if (MicroclimateToggle.Active ? !MicroclimateFeature.Active : !Feature.Active)
            {
                Rhino.RhinoApp.WriteLine("Analysis feature locked!");
                return;
            }
            if (data == null) data = new ObjectManagementEventArgs();
            if (data.DomainChanged)
            {
                UsageLogger.Instance.Log("Wind_Perform_DomainChange");
                StartSimulation();
                return;
            }
            // Ensures a live solver before the change branches below, which assume one when they
            // regrid or revoxelize.
            if (!_isRunning || _solver == null) StartSimulation();

            // Recreate voxel grid if analysis mesh changed
            if (data.AnalysisMeshChanged)
            {
                UsageLogger.Instance.Log("Wind_Perform_AnalysisMeshChange");

                // At least one cached analysis entry must carry a Rhino mesh. Otherwise the
                // simulation is stopped and the user is told to define one.
                var hasAnalysisMesh = false;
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
                    StopSimulation(true);
                    Rhino.RhinoApp.WriteLine("Wind Analysis Error: Missing analysis mesh. Use the 'Set analysis' button to define it.");
                    return;
                }

                if (UtciMode.Active)
                {
                    InvalidateRadianceProbeGeometry();
                }

                // Capture the current grid before re-gridding so the old flow can be
                // carried onto the new grid by nearest-neighbour resampling.
                byte[] oldPixelBuffer  = Array.Empty<byte>();
                // The old grid size and surface ids are recorded before CreateGrid replaces them,
                // because they decide below whether the old pixels may be reused.
                int oldBufW = 0, oldBufH = 0;
                int oldSurfaceCount = _analysisSurfaceStates.Count;
                int oldGridW = _gridWidth, oldGridH = _gridHeight;
                Guid[] oldIds = new Guid[oldSurfaceCount];
                for (int i = 0; i < oldSurfaceCount; i++)
                    oldIds[i] = _analysisSurfaceStates[i].Id;

                lock (_solverLock)
                {
                    TryCaptureCurrentLiveSurfacePixelsLocked(out oldPixelBuffer, out oldBufW, out oldBufH);
                    ResetRecordingPlayback(!IsRecordingCaptureModeLocked());
                    _dynamicAnalysisMeshTransforms.Clear();
                    _dynamicAnalysisIdsThisFrame.Clear();
                    _dynamicAnalysisFrameDirty = false;
                    if (_solver != null)
                    {
                        // Context meshes are revoxelized only when some analysis mesh had been
                        // voxelized before, and that happens before CreateGrid rebuilds the grid
                        // at the current scale.
                        if (AnyAnalysisMeshWasPreviouslyVoxelized())
                        {
                            RevoxelizeContextMeshesLocked();
                        }

                        CreateGrid(_currentScale, false);
                        ReseedSurfaceFlowlinesLocked();
                    }
                    if (_conduit != null)
                    {
                        UpdateConduitAnalysisMeshes();

                        // Seed the new grid buffer from the old flow only when the surface
                        // set and grid dimensions are unchanged.
                        bool surfaceSetUnchanged = oldIds.Length == _analysisSurfaceStates.Count;
                        for (int i = 0; surfaceSetUnchanged && i < _analysisSurfaceStates.Count; i++)
                        {
                            bool found = false;
                            for (int j = 0; j < oldIds.Length; j++)
                            {
                                if (oldIds[j] == _analysisSurfaceStates[i].Id) { found = true; break; }
                            }
                            if (!found) surfaceSetUnchanged = false;
                        }
                        // The old texture is carried over only when pixels were captured, the grid
                        // is non-empty, and both the surface set and the grid dimensions match.
                        // _deferInteropTextureResume is set only when a non-empty texture was
                        // actually applied.
                        if (oldPixelBuffer.Length > 0 &&
                            _gridWidth > 0 && _gridHeight > 0 &&
                            oldSurfaceCount == _analysisSurfaceStates.Count &&
                            oldGridW == _gridWidth && oldGridH == _gridHeight &&
                            surfaceSetUnchanged)
                        {
                            byte[] newTexture = ResizeTexturePixelsNearest(
                                oldPixelBuffer, oldBufW, oldBufH, _gridWidth, _gridHeight);
                            if (newTexture.Length > 0)
                            {
                                _conduit.SetManagedTexture(newTexture, _gridWidth, _gridHeight);
                                _deferInteropTextureResume = true;
                            }
                        }
                    }
                }

                // The UTCI inputs depend on the new grid, so sun, shadows and sky view factor are
                // rebuilt after regridding. Shadows are computed outside the lock and then pushed
                // under it.
                if (UtciMode.Active && _solver != null)
                {
                    UpdateSunVector();
                    float[] sf = ComputeShadowFactors();
                    _displayShadowFactors = sf;
                    lock (_solverLock)
                    {
                        if (_solver != null) _solver.SetUtciShadowFactors(sf);
                    }

                    if (MicroclimateShadowOverlay.Active)
                    {
                        _conduit.UpdateShadowOverlay(
                            _displayShadowFactors,
                            _gridWidth,
                            _gridHeight,
                            MicroclimateShadowOverlayColor.Color);
                    }

                    InvalidateRadianceProbeGeometry();
                    float[] svf = ComputeRadianceProbeBatch();
                    lock (_solverLock)
                    {
                        if (_solver != null)
                        {
                            _solver.SetUtciSVF(svf);
                            ApplyUtciSurfaceRadianceToSolver();
                        }
                    }
                    if (!AreRadianceProbesConverged()) QueueProgressiveRadianceProbe();
                }
            }

            // Revoxelize when base mesh changed.
            if (data.BaseMeshChanged)
            {
                UsageLogger.Instance.Log("Wind_Perform_BaseMeshChange");
                if (UtciMode.Active)
                {
                    InvalidateRadianceProbeGeometry();
                }
                if (_solver != null)
                {
                    lock (_solverLock)
                    {
                        if (_solver != null)
                        {
                            // Pixels are captured before revoxelizing. They are reapplied only
                            // when the capture succeeded, is non-empty, and its size still equals
                            // the grid size after revoxelization.
                            bool texturePrepared = TryCaptureCurrentLiveSurfacePixelsLocked(
                                out byte[] capturedPixels, out int capturedWidth, out int capturedHeight);
                            RevoxelizeContextMeshesLocked();
                            UpdateDynamicAnalysisPreviewLocked();

                            if (texturePrepared && capturedPixels.Length != 0 && capturedWidth == _gridWidth && capturedHeight == _gridHeight)
                            {
                                _conduit.SetManagedTexture(capturedPixels, _gridWidth, _gridHeight);
                                _deferInteropTextureResume = true;
                            }
                        }
                    }
                }

                // This UTCI rebuild runs whether or not a solver exists, and its solver uploads
                // are guarded by null checks inside the lock.
                if (UtciMode.Active)
                {
                    UpdateSunVector();
                    float[] sf = ComputeShadowFactors();
                    _displayShadowFactors = sf;
                    lock (_solverLock)
                    {
                        if (_solver != null) _solver.SetUtciShadowFactors(sf);
                    }

                    if (MicroclimateShadowOverlay.Active)
                    {
                        _conduit.UpdateShadowOverlay(
                            _displayShadowFactors,
                            _gridWidth,
                            _gridHeight,
                            MicroclimateShadowOverlayColor.Color);
                    }

                    // Base mesh (context/building) changed — recompute SVF.
                    InvalidateRadianceProbeGeometry();
                    float[] svf = ComputeRadianceProbeBatch();
                    lock (_solverLock)
                    {
                        if (_solver != null)
                        {
                            _solver.SetUtciSVF(svf);
                            ApplyUtciSurfaceRadianceToSolver();
                        }
                    }
                    if (!AreRadianceProbesConverged()) QueueProgressiveRadianceProbe();
                }
            }


            // Update emitters when emitter mesh changed
            if (data.EmitterChanged)
            {
                UsageLogger.Instance.Log("Wind_Perform_EmitterChange");
                // Emitter rectangles are always refreshed. Solver emitters are updated only when a
                // solver exists and streamlines mode is on.
                RefreshEmitterRectangles();
                if (_solver != null && StreamlinesMode.Active)
                {
                    UpdateEmitters(_currentSimulationTransform, _currentScale, false);
                }
            }

            RhinoDoc.ActiveDoc?.RedrawFast();
        }


        /// <summary>
        /// The comfort gradient is saved to its slot before writing. The domain box and then the
        /// emitter id are written to the archive, and ReadSpecificState must read them back in the
        /// same order.
        /// </summary>
        protected override void WriteSpecificState(BinaryArchiveWriter archive)
        {
            SaveComfortGradientToSlot(GetActiveStandard());
            archive.WriteBoundingBox(SimulationDomain);
            archive.WriteGuid(EmitterId);
        }
        /// <summary>
        /// Only runtime meshes that are not document-backed are left out of the archive. Ids that
        /// are not runtime-tracked, and document-backed runtime meshes, are written.
        /// </summary>
        protected override bool ShouldWriteAnalysisMeshId(Guid id)
        {
            return !_runtimeAnalysisMeshes.TryGetValue(id, out RuntimeAnalysisMeshState state) ||
                state.DocumentBacked;
        }

        /// <summary>
        /// Runtime mesh state, selection and pending JSON are reset before reading, so nothing from
        /// the previously loaded state survives into the new one. The domain box is read first,
        /// matching the write order, and the domain count and clip are refreshed from it.
        /// </summary>
        protected override void ReadSpecificState(BinaryArchiveReader archive)
        {
            _runtimeAnalysisMeshes.Clear();
            _selectedRuntimeAnalysisMeshIds.Clear();
            _pendingRuntimeAnalysisMeshesJson = null;
            _runtimeDomainAnalysisMeshVisible = true;
            SimulationDomain = archive.ReadBoundingBox();
            RefreshDomainObjectCount();
            UpdateConduitDomainClip();
            EmitterId = archive.ReadGuid();
        }

        /// <summary>
        /// Runs after state is loaded. The dates are normalized first, and emitters are rebuilt
        /// from the single persisted EmitterId when no emitter ids are known yet. When emitters
        /// exist but no rotation has been applied, marked by NaN, they are rotated once by the
        /// current mesh rotation normalized to a signed angle, and then the baseline is recorded so
        /// the same rotation is not applied again.
        /// </summary>
        protected override void InitSpecificState()
        {
            NormalizeWindComfortDateBindings();
            // Restore emitter rectangles from ids (mesh may have been loaded)
            if ((_emitterIds.Count == 0) && EmitterId != Guid.Empty)
                RestoreEmitterIds(new[] { EmitterId });
            else RefreshEmitterRectangles();
            if (_emitterIds.Count == 0)
            {
                SyncEmitterRotationBaseline();
            }
            else if (double.IsNaN(_appliedEmitterRotationDegrees))
            {
                double degrees = NormalizeSignedAngleDegrees(AnalysisMeshRotation.CurrentValue);
                if (RotateEmitterObjectsByDelta(_emitterIds, degrees))
                {
                    RefreshEmitterRectangles();
                }
                SyncEmitterRotationBaseline();
            }

            RestoreRuntimeAnalysisMeshesFromPersistedState();
            RefreshAutomaticHelperObjectDisplay();
        }

        /// <summary>
        /// Hands out the task of the current stop, read under the lifecycle lock. When no stop is
        /// tracked it returns an already completed true, so awaiting it never blocks.
        /// </summary>
        internal Task<bool> SimulationStopCompletion
        {
            get
            {
                lock (_simulationLifecycleLock)
                {
                    return _simulationStopCompletion?.Task ?? Task.FromResult(true);
                }
            }
        }

        /// <summary>
        /// Requests cancellation, then waits for the stop to finish. A false result is turned into
        /// an exception so that callers do not treat a failed cleanup as done.
        /// ConfigureAwait(false) lets the wait resume without the captured context.
        /// </summary>
        protected override async Task StopModuleResourcesAsync()
        {
            QueueCancelSimulation();
            if (!await SimulationStopCompletion.ConfigureAwait(false))
            {
                throw new InvalidOperationException("Wind/Microclimate cleanup did not complete successfully.");
            }
        }

        /// <summary>
        /// Takes a consistent snapshot of the stop state under the lifecycle lock. While a stop is
        /// running, the elapsed times are measured from the start and stage timestamps up to now.
        /// Otherwise the last total is reported and the stage time is 0. The timings are copied
        /// into a new array, so later entries do not change a snapshot already returned.
        /// </summary>
        internal SimulationStopDiagnostics GetSimulationStopDiagnostics()
        {
            lock (_simulationLifecycleLock)
            {
                long now = Stopwatch.GetTimestamp();
                bool inProgress = _stopInProgress != 0;
                return new SimulationStopDiagnostics(
                    _stopGeneration,
                    inProgress,
                    _stopStage,
                    inProgress ? ElapsedMilliseconds(_stopStartedTicks, now) : _lastStopElapsedMs,
                    inProgress ? ElapsedMilliseconds(_stopStageTicks, now) : 0.0,
                    _pendingSimulationStart,
                    _stopError,
                    _stopTimings.ToArray());
            }
        }
    }
}
