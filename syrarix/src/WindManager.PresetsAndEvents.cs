using Newtonsoft.Json;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Text.Json;
using syrarix.Core;
using syrarix.Telemetry;
using syrarix.Data;
using syrarix.Data.Interfaces;

// ============================================================================
// WIND MANAGER - Real-Time Aerodynamic Analysis
// ============================================================================
// Provides real-time CFD-style wind analysis using particle simulation,
// Streamlines generation, and rich statistics (velocity, pressure, Re, etc).
// Supports fixed and variable mesh resolution with octree-based refinement.
// Updates asynchronously with frame rate control and supports recording mode.
// ============================================================================



namespace syrarix {
    /// <summary>
    /// Wind analysis manager for real-time aerodynamic simulation.
    /// Provides streamlines visualization and rich statistics (velocity, pressure, Re, etc).
    /// Supports adaptive mesh refinement and time averaging.
    /// </summary>
    internal partial class WindManager : AnalysisManager, IWindManager {

        /// <summary>
        /// Presets for Wind keep the existing full Wind settings payload. Microclimate presets use a
        /// separate contract because they cover only microclimate controls and are grouped with other
        /// comfort indices later.
        /// </summary>
        protected override IEnumerable<string> GetPresetBindingNames(string scope) {
            // Scope names are matched without regard to case. Any scope other than "Microclimate",
            // including an unknown one, gets the full wind binding list.
            if (scope.Equals("Microclimate", StringComparison.OrdinalIgnoreCase)) {
                return new[] {
                    "UtciAirTemp",
                    "UtciRelativeHumidity",
                    "UtciDNI",
                    "UtciDHI",
                    "SkyCondition",
                    "UtciMonth",
                    "UtciDay",
                    "UtciHour",
                    "AnalysisMeshRotation",
                    "Resolution",
                    "AverageResults",
                    "MicroclimateShadowOverlay",
                    "MicroclimateShadowOverlayColor",
                    "UtciGradient"
                };
            }

            return new[] {
                "StreamlinesMode", "AverageResults",
                "WindComfortMode", "WindComfortSeasonMode", "WindComfortDirections", "WindComfortWarmup", "WindComfortAveraging",
                "StartMonth", "StartDay", "WindHour", "EndMonth", "EndDay",
                "ComfortStandardToggle", "NenSafetyMode", "ComfortGradient", "ComfortGradientLawson", "ComfortGradientLddc", "ComfortGradientNen", "SafetyGradientNen",
                "Resolution", "AnalysisMeshRotation", "InletVelocity", "StreamlinesThickness", "StreamlinesCount",
                "StreamlinesLength", "Smoothing", "Gradient", "MinVelocity", "MaxVelocity",
                "SpeedupMode", "MinSpeedup", "MaxSpeedup", "SpeedupGradient"
            };
        }

        /// <summary>
        /// Wind Comfort owns one gradient per standard. Save the active standard's editable
        /// gradient immediately before the generic payload is serialized.
        /// </summary>
        protected override void PreparePresetForSave(string scope) {
            if (!scope.Equals("Microclimate", StringComparison.OrdinalIgnoreCase)) {
                // Microclimate presets carry no comfort gradient, so only wind presets save the
                // active standard's gradient into its slot before serialization.
                SaveComfortGradientToSlot(GetActiveStandard());
            }
        }

        /// <summary>
        /// Presets only replace values. Toggle state is owned by the panel buttons and original code
        /// intentionally avoided restoring it, so we mirror that behavior except for local conduit visibility.
        /// </summary>
        protected override void OnPresetApplied(string scope) {
            if (scope.Equals("Microclimate", StringComparison.OrdinalIgnoreCase)) {
                ApplyMicroclimatePresetRuntimeState();
            }
            else {
                // Existing legacy colors can lose their threshold in serialization. Restore them
                // to the standard's known Good/Neutral/Bad breakpoints only before baking colors.
                GradientDefaults.UpgradeLegacyWindComfort(ComfortGradient);
                // The upgraded gradient is written back to the active standard's slot right away.
                // A later standard switch then restores the upgraded colors, not the values from
                // before the upgrade.
                SaveComfortGradientToSlot(GetActiveStandard());
                ApplyWindPresetRuntimeState();
            }

            // Live statistics can be refreshed safely after generic values/range are applied.
            // Full simulation rebuilds are intentionally opt-in via recalculate button/runtime state.
            RefreshLiveStatistics();
            // The base handler runs last, after the runtime state and statistics are already
            // synced to the applied values.
            base.OnPresetApplied(scope);
        }

        private void ApplyWindPresetRuntimeState() {
            // Streamlines and comfort mode are not kept on together. When a preset turns both on,
            // comfort wins and streamlines are switched off, before any color, conduit or lock
            // decision reads StreamlinesMode.
            if (StreamlinesMode.Active && WindComfortMode.Active) {
                StreamlinesMode.Active = false;
            }

            // Keep mesh/conduit ranges aligned with preset threshold bindings.
            if (Gradient.MinValue.CurrentValue != MinVelocity.CurrentValue) {
                // The change checks keep the gradient from raising PropertyChanged when the values
                // already match. That avoids extra Gradient_PropertyChanged work during preset
                // apply.
                Gradient.MinValue.CurrentValue = MinVelocity.CurrentValue;
            }
            if (Gradient.MaxValue.CurrentValue != MaxVelocity.CurrentValue) {
                Gradient.MaxValue.CurrentValue = MaxVelocity.CurrentValue;
            }
            // Speedup is a separate overlay on top of an existing wind velocity sim.
            // Sync its independent range onto the speedup gradient when active.
            if (SpeedupMode.Active) {
                SpeedupGradient.MinValue.CurrentValue = MinSpeedup.CurrentValue;
                SpeedupGradient.MaxValue.CurrentValue = MaxSpeedup.CurrentValue;
            }

            // Only one color table is built. Comfort takes priority over speedup, and speedup
            // colors are used only when streamlines are off. Every other combination falls back to
            // velocity colors.
            if (WindComfortMode.Active) {
                GenerateComfortColors();
            } else if (SpeedupMode.Active && !StreamlinesMode.Active) {
                GenerateSpeedupColors();
            } else {
                GenerateColors();
            }

            // The conduit can be null when no display has been attached. In that case the bindings
            // and colors above still update, and only the drawing step is skipped.
            if (_conduit != null) {
                // The mesh and the streamlines are never drawn together; one follows the other.
                _conduit.DrawMesh = !StreamlinesMode.Active;
                _conduit.DrawStreamlines = StreamlinesMode.Active;
                _conduit.SetLineThickness((float)StreamlinesThickness.CurrentValue);
                _conduit.SetVelocityRange((float)MinVelocity.CurrentValue, (float)MaxVelocity.CurrentValue);
                _conduit.SetColors(_colorTableFlat);
            }

            // The analysis mesh stays locked exactly while streamlines are on, and is unlocked
            // otherwise.
            SetAnalysisMeshLocked(StreamlinesMode.Active);

            // A running solver is rebuilt because the simulation mode may have changed. When
            // nothing is running, only the emitter grid and the helper-object display are
            // prepared, so applying a preset never starts a simulation.
            if (_isRunning) {
                // Simulation mode boundaries changed (normal/comfort/streamline), so rebuild safely.
                RebuildSolver(WindComfortMode.Active);
            } else {
                if (StreamlinesMode.Active) {
                    EnsureEmitterGrid();
                }
                RefreshAutomaticHelperObjectDisplay();
            }
        }

        private void ApplyMicroclimatePresetRuntimeState() {
            // The sun vector is updated first so the UTCI colors and any later rebuild use the
            // preset's month, day and hour.
            UpdateSunVector();
            GenerateUtciColors();

            // The conduit is changed only when the microclimate view is on. Applying a
            // microclimate preset with the view off leaves the wind display as it is.
            if (_conduit != null && MicroclimateToggle.Active) {
                _conduit.DrawMesh = true;
                _conduit.DrawStreamlines = false;
                _conduit.SetLineThickness((float)StreamlinesThickness.CurrentValue);
                _conduit.SetColors(_colorTableFlat);

                // There are three overlay cases. Overlay off clears it. Overlay on with shadow
                // factors already computed redraws it with the new color. Overlay on without
                // factors only stores the color for the first update.
                if (!MicroclimateShadowOverlay.Active) {
                    _conduit.ClearShadowOverlay();
                }
                else if (_displayShadowFactors != null) {
                    _conduit.UpdateShadowOverlay(_displayShadowFactors, _gridWidth, _gridHeight, MicroclimateShadowOverlayColor.Color);
                }
                else {
                    _conduit.SetShadowColor(MicroclimateShadowOverlayColor.Color);
                }
            }

            if (_isRunning) {
                RebuildSolver(WindComfortMode.Active);
            }

            RefreshAutomaticHelperObjectDisplay();
        }

        /// <summary>
        /// Wires generic events and keeps live statistics in sync when the
        /// module is loaded.
        /// </summary>
        protected override void InitializeEventHandlers() {
            // Snapshot the initial standard so ComfortStandardToggle_PropertyChanged
            // always has a valid "previous" index when it first fires.
            _previousComfortStandardIndex = (int)ComfortStandardToggle.CurrentValue;

            // Load the gradient for the initially selected standard.
            RestoreComfortGradientFromSlot(GetActiveStandard());

            Toggle.PropertyChanged += IsWindActive_PropertyChanged; // Map
            SyrarixData.GlobalSettings.DisplayPointCloud.PropertyChanged += DisplayPointCloud_PropertyChanged; // Listen for point cloud color mode changes
            Gradient.PropertyChanged += Gradient_PropertyChanged; // Map
            Gradient.FilterStart.PropertyChanged += Filter_PropertyChanged; // Map
            Gradient.FilterEnd.PropertyChanged += Filter_PropertyChanged; // Map
            MinVelocity.PropertyChanged += VelocityRange_PropertyChanged; // Listen for global min velocity changes
            MaxVelocity.PropertyChanged += VelocityRange_PropertyChanged; // Listen for global max velocity changes
            Resolution.PropertyChanged += Resolution_PropertyChanged; // Listen for mesh resolution changes
            AMRMode.PropertyChanged += AmrParameter_PropertyChanged; // Rebuild solver when AMR turns on/off
            AMRLevelCount.PropertyChanged += AmrParameter_PropertyChanged; // Rebuild solver when AMR depth changes
            IsRecordingMode.PropertyChanged += IsRecordingMode_PropertyChanged; // Hide widgets when entering recording mode
            AverageResults.PropertyChanged += AverageResults_PropertyChanged; // Reset buffers when toggled
            WindComfortMode.PropertyChanged += WindComfortMode_PropertyChanged;
            WindComfortSeasonMode.PropertyChanged += WindComfortSeasonMode_PropertyChanged;
            WindComfortDirections.PropertyChanged += WindComfortDirections_PropertyChanged;
            StartMonth.PropertyChanged += WindComfortPeriod_PropertyChanged;
            StartDay.PropertyChanged += WindComfortPeriod_PropertyChanged;
            EndMonth.PropertyChanged += WindComfortPeriod_PropertyChanged;
            EndDay.PropertyChanged += WindComfortPeriod_PropertyChanged;
            ComfortStandardToggle.PropertyChanged += ComfortStandardToggle_PropertyChanged;
            NenSafetyMode.PropertyChanged += NenSafetyMode_PropertyChanged;
            ComfortGradient.PropertyChanged += ComfortGradient_PropertyChanged;
            ComfortGradient.FilterStart.PropertyChanged += ComfortFilter_PropertyChanged;
            ComfortGradient.FilterEnd.PropertyChanged += ComfortFilter_PropertyChanged;
            FramesPerSecond.PropertyChanged += FramesPerSecond_PropertyChanged; // Throttle simulation rate based on FPS
            AnalysisMeshRotation.PropertyChanged += AnalysisMeshRotation_PropertyChanged;
            InletVelocity.PropertyChanged += InletVelocity_PropertyChanged; // Live-update _parameterTable[0]
            Smoothing.PropertyChanged += Smoothing_PropertyChanged; // Live-update smoothing parameter
            StreamlinesMode.PropertyChanged += StreamlinesMode_PropertyChanged; // Swap mesh for streamlines + rebuild sim
            SurfaceFlowlines.PropertyChanged += SurfaceFlowlines_PropertyChanged;
            SurfaceFlowlineSpeed.PropertyChanged += SurfaceFlowlineParams_PropertyChanged;
            SurfaceFlowlineLength.PropertyChanged += SurfaceFlowlineLength_PropertyChanged;
            SurfaceFlowlineThickness.PropertyChanged += SurfaceFlowlineThickness_PropertyChanged;
            SurfaceFlowlineCount.PropertyChanged += SurfaceFlowlineCount_PropertyChanged;
            StreamlinesCount.PropertyChanged += StreamlinesCount_PropertyChanged; // Lazy spawn / despawn emitter particles
            EmitterGridWidth.PropertyChanged += EmitterGridParam_PropertyChanged;
            EmitterGridHeight.PropertyChanged += EmitterGridParam_PropertyChanged;
            EmitterGridSpacing.PropertyChanged += EmitterGridParam_PropertyChanged;
            StreamlinesThickness.PropertyChanged += StreamlinesThickness_PropertyChanged; // Live-update conduit line width
            StreamlinesLength.PropertyChanged += StreamlinesLength_PropertyChanged; // Reseed active steps for trail length
            UtciMode.PropertyChanged += UtciMode_PropertyChanged;
            UtciAirTemp.PropertyChanged += UtciWeatherParam_PropertyChanged;
            UtciRelativeHumidity.PropertyChanged += UtciWeatherParam_PropertyChanged;
            UtciDNI.PropertyChanged += UtciWeatherParam_PropertyChanged;
            UtciDHI.PropertyChanged += UtciWeatherParam_PropertyChanged;
            SkyCondition.PropertyChanged += UtciWeatherParam_PropertyChanged;
            UtciMonth.PropertyChanged += UtciDateTime_PropertyChanged;
            UtciDay.PropertyChanged += UtciDateTime_PropertyChanged;
            UtciHour.PropertyChanged += UtciDateTime_PropertyChanged;
            // ProjectNorth may be missing from the global settings. Disposal uses the same null
            // check so that attach and detach stay paired.
            if (SyrarixData.GlobalSettings?.ProjectNorth != null) {
                SyrarixData.GlobalSettings.ProjectNorth.PropertyChanged += ProjectNorth_PropertyChanged;
            }

            // ── Speedup Mode (constant velocity+cloudtemp on all cells) ──
            SpeedupMode.PropertyChanged += SpeedupMode_PropertyChanged;
            SpeedupGradient.PropertyChanged += SpeedupGradient_PropertyChanged;
            SpeedupGradient.FilterStart.PropertyChanged += SpeedupFilter_PropertyChanged;
            SpeedupGradient.FilterEnd.PropertyChanged += SpeedupFilter_PropertyChanged;
            MinSpeedup.PropertyChanged += SpeedupRange_PropertyChanged;
            MaxSpeedup.PropertyChanged += SpeedupRange_PropertyChanged;

            // ── Microclimate Mode (snapshot UTCI) ──
            MicroclimateToggle.PropertyChanged += MicroclimateToggle_PropertyChanged;
            UtciGradient.PropertyChanged += UtciGradient_PropertyChanged;
            UtciGradient.FilterStart.PropertyChanged += UtciGradientFilter_PropertyChanged;
            UtciGradient.FilterEnd.PropertyChanged += UtciGradientFilter_PropertyChanged;
            MicroclimateShadowOverlay.PropertyChanged += ShadowOverlay_PropertyChanged;
            MicroclimateShadowOverlayColor.PropertyChanged += ShadowOverlayColor_PropertyChanged;
            TimelinePosition.PropertyChanged += TimelinePosition_PropertyChanged;
            IsLive.PropertyChanged += IsLive_PropertyChanged;

            // Listen for place-morph replacements and re-sync the spawn marker.
            RhinoDoc.ReplaceRhinoObject += OnReplaceRhinoObjectForEmitter;

            // Register module-level UI interaction logging
            UsageLogger.Instance.Register(this);
        }

        /// <summary>
        /// Detaches all wind-specific event handlers before the base class runs.
        /// </summary>
        protected override void DisposeEventHandlers() {
            // Unsubscribe UI events
            Toggle.PropertyChanged -= IsWindActive_PropertyChanged;
            SyrarixData.GlobalSettings.DisplayPointCloud.PropertyChanged -= DisplayPointCloud_PropertyChanged;
            Gradient.PropertyChanged -= Gradient_PropertyChanged;
            Gradient.FilterStart.PropertyChanged -= Filter_PropertyChanged;
            Gradient.FilterEnd.PropertyChanged -= Filter_PropertyChanged;
            MinVelocity.PropertyChanged -= VelocityRange_PropertyChanged;
            MaxVelocity.PropertyChanged -= VelocityRange_PropertyChanged;
            Resolution.PropertyChanged -= Resolution_PropertyChanged;
            AMRMode.PropertyChanged -= AmrParameter_PropertyChanged;
            AMRLevelCount.PropertyChanged -= AmrParameter_PropertyChanged;
            IsRecordingMode.PropertyChanged -= IsRecordingMode_PropertyChanged;
            AverageResults.PropertyChanged -= AverageResults_PropertyChanged;
            WindComfortMode.PropertyChanged -= WindComfortMode_PropertyChanged;
            WindComfortSeasonMode.PropertyChanged -= WindComfortSeasonMode_PropertyChanged;
            WindComfortDirections.PropertyChanged -= WindComfortDirections_PropertyChanged;
            StartMonth.PropertyChanged -= WindComfortPeriod_PropertyChanged;
            StartDay.PropertyChanged -= WindComfortPeriod_PropertyChanged;
            EndMonth.PropertyChanged -= WindComfortPeriod_PropertyChanged;
            EndDay.PropertyChanged -= WindComfortPeriod_PropertyChanged;
            ComfortStandardToggle.PropertyChanged -= ComfortStandardToggle_PropertyChanged;
            NenSafetyMode.PropertyChanged -= NenSafetyMode_PropertyChanged;
            ComfortGradient.PropertyChanged -= ComfortGradient_PropertyChanged;
            ComfortGradient.FilterStart.PropertyChanged -= ComfortFilter_PropertyChanged;
            ComfortGradient.FilterEnd.PropertyChanged -= ComfortFilter_PropertyChanged;
            FramesPerSecond.PropertyChanged -= FramesPerSecond_PropertyChanged;
            AnalysisMeshRotation.PropertyChanged -= AnalysisMeshRotation_PropertyChanged;
            InletVelocity.PropertyChanged -= InletVelocity_PropertyChanged;
            Smoothing.PropertyChanged -= Smoothing_PropertyChanged;
            StreamlinesMode.PropertyChanged -= StreamlinesMode_PropertyChanged;
            SurfaceFlowlines.PropertyChanged -= SurfaceFlowlines_PropertyChanged;
            SurfaceFlowlineSpeed.PropertyChanged -= SurfaceFlowlineParams_PropertyChanged;
            SurfaceFlowlineLength.PropertyChanged -= SurfaceFlowlineLength_PropertyChanged;
            SurfaceFlowlineThickness.PropertyChanged -= SurfaceFlowlineThickness_PropertyChanged;
            SurfaceFlowlineCount.PropertyChanged -= SurfaceFlowlineCount_PropertyChanged;
            StreamlinesCount.PropertyChanged -= StreamlinesCount_PropertyChanged;
            EmitterGridWidth.PropertyChanged -= EmitterGridParam_PropertyChanged;
            EmitterGridHeight.PropertyChanged -= EmitterGridParam_PropertyChanged;
            EmitterGridSpacing.PropertyChanged -= EmitterGridParam_PropertyChanged;
            StreamlinesThickness.PropertyChanged -= StreamlinesThickness_PropertyChanged;
            StreamlinesLength.PropertyChanged -= StreamlinesLength_PropertyChanged;
            UtciMode.PropertyChanged -= UtciMode_PropertyChanged;
            UtciAirTemp.PropertyChanged -= UtciWeatherParam_PropertyChanged;
            UtciRelativeHumidity.PropertyChanged -= UtciWeatherParam_PropertyChanged;
            UtciDNI.PropertyChanged -= UtciWeatherParam_PropertyChanged;
            UtciDHI.PropertyChanged -= UtciWeatherParam_PropertyChanged;
            SkyCondition.PropertyChanged -= UtciWeatherParam_PropertyChanged;
            UtciMonth.PropertyChanged -= UtciDateTime_PropertyChanged;
            UtciDay.PropertyChanged -= UtciDateTime_PropertyChanged;
            UtciHour.PropertyChanged -= UtciDateTime_PropertyChanged;
            if (SyrarixData.GlobalSettings?.ProjectNorth != null) {
                SyrarixData.GlobalSettings.ProjectNorth.PropertyChanged -= ProjectNorth_PropertyChanged;
            }

            // Speedup
            SpeedupMode.PropertyChanged -= SpeedupMode_PropertyChanged;
            SpeedupGradient.PropertyChanged -= SpeedupGradient_PropertyChanged;
            SpeedupGradient.FilterStart.PropertyChanged -= SpeedupFilter_PropertyChanged;
            SpeedupGradient.FilterEnd.PropertyChanged -= SpeedupFilter_PropertyChanged;
            MinSpeedup.PropertyChanged -= SpeedupRange_PropertyChanged;
            MaxSpeedup.PropertyChanged -= SpeedupRange_PropertyChanged;

            // Microclimate
            MicroclimateToggle.PropertyChanged -= MicroclimateToggle_PropertyChanged;
            UtciGradient.PropertyChanged -= UtciGradient_PropertyChanged;
            UtciGradient.FilterStart.PropertyChanged -= UtciGradientFilter_PropertyChanged;
            UtciGradient.FilterEnd.PropertyChanged -= UtciGradientFilter_PropertyChanged;
            MicroclimateShadowOverlay.PropertyChanged -= ShadowOverlay_PropertyChanged;
            MicroclimateShadowOverlayColor.PropertyChanged -= ShadowOverlayColor_PropertyChanged;
            TimelinePosition.PropertyChanged -= TimelinePosition_PropertyChanged;
            IsLive.PropertyChanged -= IsLive_PropertyChanged;

            RhinoDoc.ReplaceRhinoObject -= OnReplaceRhinoObjectForEmitter;

            // Unsubscribe UTCI/CTSI gradient sample invalidation hooks
            lock (_gradientSampleCacheLock) {
                foreach (var gb in _gradientSampleSubscribed) {
                    gb.PropertyChanged -= OnGradientSampleCacheInvalidated;
                }
                _gradientSampleSubscribed.Clear();
                _gradientSampleCache.Clear();
            }

            // Unregister module-level UI interaction logging
            UsageLogger.Instance.Unregister(this);
        }
        
        /// <summary>
        /// Override main shutdown to clean up wind-specific resources (timers, locks, conduit).
        /// </summary>
        public override void Dispose() {
            // The flag is set first so callbacks still pending from the timers and debouncers
            // below can see the shutdown before those are torn down.
            _isDisposed = true;
            ClearPendingSimulationStart();
            CancelPendingOpticalPropertiesRefresh();
            DisposeResolutionRebuildTimer();
            DisposeInletParameterTimer();
            _statsRefreshDebounce?.Dispose();
            _streamlineCountDebounce?.Dispose();
            _surfaceFlowCountDebounce?.Dispose();
            _comfortDirectionsDebounce?.Dispose();
            _comfortPeriodDebounce?.Dispose();
            // The base Dispose that follows handles the rest of the teardown.
            StopSimulation();
            // Recording playback is reset under the solver lock so it cannot run at the same time
            // as a solver step. The particle system is kept here.
            lock (_solverLock) {
                ResetRecordingPlayback(useInteropTexture: false);
            }

            // Release mesh lock
            SetAnalysisMeshLocked(false);

            base.Dispose();
        }
        /// <summary>
        /// Sets the wind comfort study period in one step. A null end month or end day leaves that
        /// end value as it is. The study restarts only when at least one of the four stored values
        /// ends up different, so repeating the current range costs nothing.
        /// </summary>
        public void SetDateRange(int startMonth, int startDay, int? endMonth = null, int? endDay = null) {
            int previousStartMonth = (int)StartMonth.CurrentValue;
            int previousStartDay = (int)StartDay.CurrentValue;
            int previousEndMonth = (int)EndMonth.CurrentValue;
            int previousEndDay = (int)EndDay.CurrentValue;

            // Per-field change handlers stay quiet while the four values are written. Otherwise
            // each assignment would start its own debounced period restart on a half-updated
            // range. The finally block always clears the flag, even if a write or the
            // normalization throws.
            _suppressWindComfortPeriodChange = true;
            try {
                StartMonth.CurrentValue = startMonth;
                if (endMonth.HasValue) EndMonth.CurrentValue = endMonth.Value;
                // Months are normalized before days are written, so the day limits come from the
                // new months. For example, moving from March 31 to February 31 has the day checked
                // against February, not March. The second pass then normalizes the days that were
                // just written.
                NormalizeWindComfortDateBindings();
                StartDay.CurrentValue = startDay;
                if (endDay.HasValue) EndDay.CurrentValue = endDay.Value;
                NormalizeWindComfortDateBindings();
            }
            finally {
                _suppressWindComfortPeriodChange = false;
            }

            // Compares the values after normalization, not the requested arguments. A request that
            // normalization brings back to the old range counts as no change.
            bool changed = previousStartMonth != (int)StartMonth.CurrentValue ||
                           previousStartDay != (int)StartDay.CurrentValue ||
                           previousEndMonth != (int)EndMonth.CurrentValue ||
                           previousEndDay != (int)EndDay.CurrentValue;

            if (changed) {
                // Runs the restart once for the whole range. The suppressed period handlers never
                // ran for these writes.
                RestartWindComfortStudyForWeatherPeriodChange();
            }
        }
    }
}
