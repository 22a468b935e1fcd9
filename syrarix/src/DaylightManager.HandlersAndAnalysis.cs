/*
 * Connects the daylight setting bindings to handlers, and runs a daylight analysis pass over the
 * cached analysis meshes. Handlers either retune the gradient and recolour stored results, or drop
 * _sdaCache and call TriggerAnalysis. Which they do depends on whether the change only relabels
 * existing values or needs new sampling. PerformAnalysis checks the feature lock and the run
 * generation, then prepares display publication, deferred optics and context detail. It then
 * dispatches to the vertical sky component path (facade scope), daylight factor or spatial
 * daylight autonomy. ShouldContinueAnalysis is polled between stages to service hover queries,
 * hold a paused autonomy run, and abandon a superseded generation.
 */
using Eto.Drawing;
using Newtonsoft.Json;
using Rhino;
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI;
using syrarix.UI.Core;
using syrarix.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Buffer = System.Buffer;

namespace syrarix
{
    internal partial class DaylightManager : AnalysisManager, IDaylightManager
    {
        /// <summary>
        /// _activeAnalysisScope is captured before any handler is attached, so the handlers that
        /// compare it against 1 see a value from the first notification. Each subscription here has
        /// a matching removal in DisposeEventHandlers, and adding one requires adding the other.
        /// Several bindings share one handler: the two angle bindings, Bounces with
        /// InteriorSamples, and the SDA bindings.
        /// </summary>
        protected override void InitializeEventHandlers()
        {
            NormalizeTransportBindings();
            _activeAnalysisScope = RequestedScope();
            Toggle.PropertyChanged += Toggle_PropertyChanged;
            Scope.PropertyChanged += Scope_PropertyChanged;
            InteriorMetric.PropertyChanged += InteriorMetric_PropertyChanged;
            Gradient.PropertyChanged += Gradient_PropertyChanged;
            SdaPassFailMode.PropertyChanged += SdaPassFailMode_PropertyChanged;
            SdaPassFailGradient.PropertyChanged += SdaPassFailGradient_PropertyChanged;
            Resolution.PropertyChanged += Resolution_PropertyChanged;
            DoubleSidedAnalysis.PropertyChanged += DoubleSidedAnalysis_PropertyChanged;
            MinNormalAngle.PropertyChanged += AngleRange_PropertyChanged;
            MaxNormalAngle.PropertyChanged += AngleRange_PropertyChanged;
            ReceiverCoverDistance.PropertyChanged += ReceiverCoverDistance_PropertyChanged;
            VscDirectionCount.PropertyChanged += VscDirectionCount_PropertyChanged;
            Bounces.PropertyChanged += DaylightFactorSettings_PropertyChanged;
            InteriorSamples.PropertyChanged += DaylightFactorSettings_PropertyChanged;
            SdaTargetIlluminance.PropertyChanged += SdaSettings_PropertyChanged;
            SdaTargetTime.PropertyChanged += SdaSettings_PropertyChanged;
            SdaStartHour.PropertyChanged += SdaSettings_PropertyChanged;
            SdaEndHour.PropertyChanged += SdaSettings_PropertyChanged;
            TemporalResolution.PropertyChanged += SdaSettings_PropertyChanged;
            // ProjectNorth is optional, so it is only subscribed when present;
            // DisposeEventHandlers repeats the same null check before removing the handler.
            if (SyrarixData.GlobalSettings.ProjectNorth is not null)
                SyrarixData.GlobalSettings.ProjectNorth.PropertyChanged += SdaSettings_PropertyChanged;
            // GlobalSettings is shared across managers, and its event keeps a reference to this
            // manager until the handler is removed in DisposeEventHandlers.
            SyrarixData.GlobalSettings.WeatherDataChanged += WeatherDataChanged;
            syrarix.Telemetry.UsageLogger.Instance.Register(this);
        }

        /// <summary>
        /// Removes the same handlers attached in InitializeEventHandlers, including the conditional
        /// ProjectNorth subscription and the usage logger registration.
        /// </summary>
        protected override void DisposeEventHandlers()
        {
            Toggle.PropertyChanged -= Toggle_PropertyChanged;
            Scope.PropertyChanged -= Scope_PropertyChanged;
            InteriorMetric.PropertyChanged -= InteriorMetric_PropertyChanged;
            Gradient.PropertyChanged -= Gradient_PropertyChanged;
            SdaPassFailMode.PropertyChanged -= SdaPassFailMode_PropertyChanged;
            SdaPassFailGradient.PropertyChanged -= SdaPassFailGradient_PropertyChanged;
            Resolution.PropertyChanged -= Resolution_PropertyChanged;
            DoubleSidedAnalysis.PropertyChanged -= DoubleSidedAnalysis_PropertyChanged;
            MinNormalAngle.PropertyChanged -= AngleRange_PropertyChanged;
            MaxNormalAngle.PropertyChanged -= AngleRange_PropertyChanged;
            ReceiverCoverDistance.PropertyChanged -= ReceiverCoverDistance_PropertyChanged;
            VscDirectionCount.PropertyChanged -= VscDirectionCount_PropertyChanged;
            Bounces.PropertyChanged -= DaylightFactorSettings_PropertyChanged;
            InteriorSamples.PropertyChanged -= DaylightFactorSettings_PropertyChanged;
            SdaTargetIlluminance.PropertyChanged -= SdaSettings_PropertyChanged;
            SdaTargetTime.PropertyChanged -= SdaSettings_PropertyChanged;
            SdaStartHour.PropertyChanged -= SdaSettings_PropertyChanged;
            SdaEndHour.PropertyChanged -= SdaSettings_PropertyChanged;
            TemporalResolution.PropertyChanged -= SdaSettings_PropertyChanged;
            if (SyrarixData.GlobalSettings.ProjectNorth is not null)
                SyrarixData.GlobalSettings.ProjectNorth.PropertyChanged -= SdaSettings_PropertyChanged;
            SyrarixData.GlobalSettings.WeatherDataChanged -= WeatherDataChanged;
            syrarix.Telemetry.UsageLogger.Instance.Unregister(this);
        }

        public override void Dispose()
        {
            // A shutting-down manager must not publish after disposal
            _daylightDisposed = true;
            // The SDA cache is dropped before the timer, queued work and hover queries are torn
            // down, so nothing started during teardown can reuse cached autonomy results.
            _sdaCache = null;
            StopDaylightDisplayTimer();
            CancelQueuedAnalysisWork();
            ClearHoverQueries();
            ClearDaylightDisplayPublication();
            // The deferred optics list is shared with FlushDeferredDaylightOpticalProperties, so
            // it is cleared under the same lock.
            lock (_deferredDaylightOpticsLock)
                _deferredDaylightOptics.Clear();
            // Disabling the conduit stops the viewport drawing this manager's results before the
            // base class disposes.
            _conduit.Enabled = false;
            base.Dispose();
        }

        /// <summary>
        /// Reacts only to the Active property. Switching off cancels queued work and frees OptiX
        /// daylight storage on the thread pool. Both directions clear mesh display overrides,
        /// refresh the conduit and update the active collection. Switching on re-runs the analysis
        /// only when analysis meshes are cached.
        /// </summary>
        private void Toggle_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(Toggle.Active))
                return;
            if (!Toggle.Active)
            {
                CancelQueuedAnalysisWork();
                // OptixManager is read once, so the instance that passed the null check is the one
                // whose release method is queued.
                var optixManager = OptixManager;
                // Free the surface memory off the UI thread
                if (optixManager is not null)
                    Task.Run(optixManager.ReleaseDaylightStorage);
            }
            ClearAnalysisMeshDisplayOverrides();
            RefreshConduitEnabled();
            SyrarixData.AnalysisManagerCollection.UpdateActiveCollection(this);
            // The property pattern fails for both a null cache and an empty array, so neither
            // starts an analysis.
            if (Toggle.Active && AnalysisMeshesCache is { Length: > 0 })
                TriggerAnalysis(new ObjectManagementEventArgs());
        }

        private void Scope_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(Scope.CurrentValue))
                return;
            // The newly requested scope is passed through ActivateAnalysisScope rather than
            // assigned directly to _activeAnalysisScope.
            ActivateAnalysisScope(RequestedScope());
        }

        private void InteriorMetric_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(InteriorMetric.CurrentValue))
                return;
            // The interior metric only matters while _activeAnalysisScope is 1; in any other scope
            // the change is ignored.
            if (_activeAnalysisScope != 1)
                return;
            // Switching metric invalidates cached autonomy results, rebuilds the pass/fail
            // gradient and default gradient, and clears statistics. The re-run that follows flags
            // AnalysisMeshChanged.
            _sdaCache = null;
            ConfigureSdaPassFailGradient();
            ApplyDefaultGradientForMetric();
            ClearStatistics();
            if (Toggle.Active)
                TriggerAnalysis(new ObjectManagementEventArgs { AnalysisMeshChanged = true });
        }

        private void Gradient_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!Toggle.Active)
                return;
            // ApplyDefaultGradientForMetric rewrites the gradient stops on a metric change; that recolouring is skipped here
            if (_updatingMetricGradient)
                return;
            // AnalysisGradient.Refresh is not a colour change
            if (e.PropertyName == "Refresh")
                return;
            // A colour change needs no new sampling: stored values are recoloured, statistics
            // recomputed and a redraw requested.
            RecolorExistingDaylightResults();
            ComputeStatistics();
            AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        private void SdaPassFailMode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // nameof(Toggle.Active) is simply the string "Active", which here matches the
            // pass/fail mode binding's own Active property.
            if (e.PropertyName != nameof(Toggle.Active))
                return;
            // The pass/fail gradient is reconfigured even when the analysis is off or the metric
            // is not SDA, so it is current when those become true.
            ConfigureSdaPassFailGradient();
            if (!Toggle.Active || !IsSpatialDaylightAutonomyMetric())
                return;
            RecolorExistingDaylightResults();
            ComputeStatistics();
            RefreshHoverLabel();
            // Redraws the active document directly rather than through
            // AnalysisViewportUpdateScheduler.
            RhinoDoc.ActiveDoc?.RedrawFast();
        }

        private void SdaPassFailGradient_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Changes written by this manager itself must not be handled again
            if (!Toggle.Active || _updatingPassFailGradient || !IsSdaPassFailDisplayActive())
                return;
            // A Refresh notification is not a settings change
            if (e.PropertyName == "Refresh")
                return;
            // The gradient is reconfigured before recolouring so the recolour uses the updated
            // thresholds.
            ConfigureSdaPassFailGradient();
            RecolorExistingDaylightResults();
            // Refresh once so the new thresholds reach the viewport
            Gradient.InvokePropertyChange("Refresh");
            ComputeStatistics();
            AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        /// <summary>
        /// Only Spacing is updated here; no analysis is triggered by this handler. For example, a
        /// Resolution value of 0.5 sets Spacing to 0.5f.
        /// </summary>
        private void Resolution_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Sample spacing follows the resolution setting
            if (e.PropertyName == nameof(Resolution.CurrentValue))
                Spacing = (float)Resolution.CurrentValue;
        }

        /// <summary>
        /// Shared by MinNormalAngle and MaxNormalAngle; nameof(MinNormalAngle.CurrentValue) is just
        /// "CurrentValue", so changes from either binding pass the filter. Only the facade scope
        /// re-runs.
        /// </summary>
        private void AngleRange_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MinNormalAngle.CurrentValue) && Toggle.Active && IsFacadeScopeActive())
                TriggerAnalysis(new ObjectManagementEventArgs());
        }

        private void DoubleSidedAnalysis_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Unlike the angle handler, this re-runs in every scope, because both the facade and
            // interior paths read DoubleSidedAnalysis.
            if (e.PropertyName == nameof(DoubleSidedAnalysis.Active) && Toggle.Active)
                TriggerAnalysis(new ObjectManagementEventArgs());
        }

        private void ReceiverCoverDistance_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The receiver cover distance re-runs with AnalysisMeshChanged set, unlike the
            // direction count and angle handlers, which pass default event arguments.
            if (e.PropertyName == nameof(ReceiverCoverDistance.CurrentValue) && Toggle.Active && IsFacadeScopeActive())
                TriggerAnalysis(new ObjectManagementEventArgs { AnalysisMeshChanged = true });
        }

        private void VscDirectionCount_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The direction count feeds GetVscDirectionCount in the vertical sky component path,
            // so only the facade scope re-runs.
            if (e.PropertyName == nameof(VscDirectionCount.CurrentValue) && Toggle.Active && IsFacadeScopeActive())
                TriggerAnalysis(new ObjectManagementEventArgs());
        }

        private void DaylightFactorSettings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Shared by Bounces and InteriorSamples; only scope 1 with the analysis on reacts, and
            // any cached autonomy results are discarded before re-running.
            if (e.PropertyName != nameof(NumericalBinding.CurrentValue) || !Toggle.Active || _activeAnalysisScope != 1)
                return;
            _sdaCache = null;
            TriggerAnalysis(new ObjectManagementEventArgs());
        }

        private void SdaSettings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Shared by the SDA bindings and, when present, ProjectNorth; the sender decides
            // whether results are relabelled, served from cache or recomputed. Only the spatial
            // daylight autonomy metric reacts.
            if (e.PropertyName != nameof(NumericalBinding.CurrentValue) || !Toggle.Active || !IsSpatialDaylightAutonomyMetric())
                return;
            // A pass / fail threshold only re-labels the stored values, so retune and
            // recolour the existing results instead of recomputing
            if (sender == SdaTargetTime)
            {
                ConfigureSdaPassFailGradient();
                // Recolouring only applies while the pass/fail display is on, but statistics and
                // the hover label are refreshed either way.
                if (SdaPassFailMode.Active)
                    RecolorExistingDaylightResults();
                ComputeStatistics();
                RefreshHoverLabel();
                AnalysisViewportUpdateScheduler.RequestRedraw();
                return;
            }
            // A target illuminance change is served from the cached results when possible
            if (sender == SdaTargetIlluminance && TryApplyCachedSdaResultsForCurrentTarget())
                return;
            // Start hour, end hour, temporal resolution and project north all reach this point, so
            // each of them forces a full recomputation.
            _sdaCache = null;
            TriggerAnalysis(new ObjectManagementEventArgs());
        }

        private void WeatherDataChanged()
        {
            // Weather data only feeds the autonomy metric, so other metrics and scopes ignore it.
            if (!Toggle.Active || !IsSpatialDaylightAutonomyMetric())
                return;
            _sdaCache = null;
            TriggerAnalysis(new ObjectManagementEventArgs());
        }

        /// <summary>
        /// The checks are ordered: analysis meshes outside the facade scope return 128 before any
        /// optical properties are read. In the facade scope, analysis meshes fall through to the
        /// property checks like any other mesh.
        /// </summary>
        protected override byte GetOptixVisibilityMask(BaseMesh mesh)
        {
            // Outside the facade scope analysis meshes are complex-context receivers
            if (!IsFacadeScopeActive() && mesh is AnalysisMesh)
                return 128;

            // Transmitting surfaces are not visible in the facade scope
            var properties = GetObjectProperties(mesh.Id);
            if (IsFacadeScopeActive() && properties.TransmitsDaylight)
                return 0;

            // Any mesh not handled by the two cases above gets its mask from
            // ReceiverEligibilityFilter using its optical properties.
            return ReceiverEligibilityFilter.GetOptixVisibilityMask(properties);
        }

        protected override void ApplyOptixDaylightMaterial(BaseMesh mesh, uint engineId)
        {
            // Validate signals an invalid material with ArgumentOutOfRangeException. Only that
            // exception type is caught; any other exception propagates to the caller.
            var material = ResolveDaylightMaterial(mesh.Id);
            try
            {
                material.Validate();
            }
            catch (ArgumentOutOfRangeException)
            {
                // An invalid material falls back to a black diffuse surface
                OptixManager.SetDaylightMaterial(engineId, DaylightMaterial.Diffuse(0f));
                return;
            }
            OptixManager.SetDaylightMaterial(engineId, material);
        }

        /// <summary>
        /// In interior scopes only base meshes use object optical properties; analysis meshes count
        /// only in the facade scope.
        /// </summary>
        protected override bool UsesObjectOpticalProperties(Guid id) =>
            // In the facade scope the analysis meshes use optical properties as well
            BaseMeshesContainsKey(id) || (IsFacadeScopeActive() && AnalysisMeshesContainsKey(id));

        protected override void OnOpticalPropertiesChanged(Guid id)
        {
            // Any optical property change invalidates cached autonomy results, even while the
            // analysis is off, so a later run cannot reuse them.
            _sdaCache = null;
            if (Toggle.Active)
                TriggerAnalysis(new ObjectManagementEventArgs());
        }

        /// <summary>
        /// Precedence matters: the DiffuseTransmitter model is checked first, so a surface flagged
        /// TransmitsDaylight with that model still becomes a diffuse transmitter. Thin glass uses
        /// transmittance alone and ignores reflectivity, and everything else is diffuse with its
        /// reflectivity.
        /// </summary>
        internal DaylightMaterial ResolveDaylightMaterial(Guid objectId)
        {
            var properties = GetObjectProperties(objectId);
            if (properties.DaylightModel == DaylightOpticalModel.DiffuseTransmitter)
                return DaylightMaterial.DiffuseTransmitter((float)properties.Reflectivity, (float)properties.VisibleTransmittance);
            if (properties.TransmitsDaylight || properties.DaylightModel == DaylightOpticalModel.ThinGlass)
                return DaylightMaterial.ThinGlass((float)properties.VisibleTransmittance);

            return DaylightMaterial.Diffuse((float)properties.Reflectivity);
        }

        /// <summary>
        /// Reads the reflectivity of the "Default" preset material, and throws
        /// InvalidOperationException when that preset cannot be found.
        /// </summary>
        private static float ResolveBounceReflectivity()
        {
            var bounce = AssetPresetCache.FindMaterial("Default")
                ?? throw new InvalidOperationException("The Default daylight material is missing.");
            return (float)bounce.Reflectivity;
        }

        protected override void HandleMeshRegistrationFailure(BaseMesh mesh, Exception ex)
        {
            // After base handling, the failure message is stored by mesh id, overwriting any
            // earlier message for the same mesh.
            base.HandleMeshRegistrationFailure(mesh, ex);
            lock (_failedInteriorGeometry)
                _failedInteriorGeometry[mesh.Id] = ex.Message;
            // Only the interior scopes depend on the context geometry
            if (!IsFacadeScopeActive())
            {
                // In interior scopes the failure is surfaced as LastDaylightError and current
                // results are cleared. In the facade scope it is only recorded, because
                // ValidateInteriorMaterials runs only for interior scopes.
                LastDaylightError = $"Interior geometry could not be registered ({mesh.Id}): {ex.Message}. Repair and re-add it, or clear the context selection.";
                _sdaCache = null;
                ClearDaylightResults(AnalysisMeshesCache, false);
            }
        }

        private void ValidateInteriorMaterials()
        {
            // Ids that ContainsKey reports as registered again are snapshotted with ToArray before
            // removal, so the key collection is not changed while it is being enumerated.
            lock (_failedInteriorGeometry)
            {
                // A mesh that is registered again no longer blocks the analysis
                foreach (var id in _failedInteriorGeometry.Keys.Where(ContainsKey).ToArray())
                    _failedInteriorGeometry.Remove(id);
                if (_failedInteriorGeometry.Count > 0)
                    throw new InvalidOperationException($"Interior daylight has {_failedInteriorGeometry.Count} geometry registration failure(s). Repair and re-add the failed geometry, or clear the context selection. No partial study will be published.");
            }
            // Every base mesh material is validated; an ArgumentOutOfRangeException from Validate
            // reaches PerformAnalysis's catch and aborts the run with its message.
            foreach (var mesh in BaseMeshesCache)
                ResolveDaylightMaterial(mesh.Id).Validate();
        }

        protected override void PerformAnalysis(ObjectManagementEventArgs data)
        {
            // Generation -1 makes ShouldContinueAnalysis skip the currency check, so this overload
            // is never abandoned as superseded.
            PerformAnalysis(data, -1);
        }

        /// <summary>
        /// Raw Stopwatch timestamps; divide differences by Stopwatch.Frequency to get seconds.
        /// LastAutonomyCoreTicks has its setter here but is not assigned in this method.
        /// </summary>
        internal long LastAnalysisEntryTicks { get; private set; }
        internal long LastAutonomyCoreTicks { get; private set; }

        protected override void PerformAnalysis(ObjectManagementEventArgs data, int generation)
        {
            // Diagnostic timestamp
            LastAnalysisEntryTicks = Stopwatch.GetTimestamp();
            // The entry timestamp is recorded even when the feature is locked and the method
            // returns straight away.
            if (!Feature.Active)
            {
                RhinoApp.WriteLine("Daylight feature locked!");
                return;
            }
            if (!ShouldContinueAnalysis(generation))
                return;
            // The cache is read once into a local, so every stage and the catch block work on the
            // same array.
            var analysisMeshes = AnalysisMeshesCache;
            if (analysisMeshes is null || analysisMeshes.Length == 0)
                return;
            try
            {
                LastDaylightError = null;
                LastDaylightProgressive = null;
                // Display publication starts before context detail is refreshed; the finally block
                // stops the display timer on every exit, including the early returns.
                BeginDaylightDisplayPublication(generation);
                FlushDeferredDaylightOpticalProperties();
                // Context detail follows the number of time steps with direct sun (none in the facade scope)
                RefreshContextLods(analysisMeshes, IsFacadeScopeActive() ? 0 : BuildSdaWeatherTimeline().Count(step => step.Environment.BeamNormalIlluminance > 0f));
                if (!ShouldContinueAnalysis(generation))
                    return;
                BeginHoverQueries(generation);
                // Material and registration validation runs before any interior metric, so a
                // failure aborts through the catch block before sampling starts.
                if (!IsFacadeScopeActive())
                    ValidateInteriorMaterials();
                if (IsFacadeScopeActive())
                    PerformVerticalSkyComponentAnalysis(analysisMeshes, generation, ShouldUseDynamicVscPreview(data));
                else
                {
                    if (IsDaylightFactorMetric())
                        PerformDaylightFactorAnalysis(analysisMeshes, generation);
                    else
                        PerformSpatialDaylightAutonomyAnalysis(analysisMeshes, generation);
                }
                // Hover results are only published by a run that is still current.
                if (ShouldContinueAnalysis(generation))
                    PublishHoverResults(requestRefresh: true);
            }
            catch (Exception ex)
            {
                // An exception from a superseded run is discarded silently. A current run records
                // the message, drops the autonomy cache and clears results. It then writes the
                // message to the command line on the UI thread.
                if (!ShouldContinueAnalysis(generation))
                    return;
                LastDaylightError = ex.Message;
                _sdaCache = null;
                ClearDaylightResults(analysisMeshes, false);
                RhinoApp.InvokeOnUiThread(() => RhinoApp.WriteLine($"Daylight analysis failed: {ex.Message}"));
            }
            finally
            {
                StopDaylightDisplayTimer();
            }
        }

        /// <summary>
        /// Loops while the run is current (or generation is negative), servicing hover queries on
        /// each pass. When no autonomy run is active or no pause is requested, it clears the pause
        /// flags and returns. A paused run marks itself paused and waits up to 50 ms per iteration.
        /// A hover request skips the wait, so the next iteration services it. When the generation
        /// stops being current, the loop ends and false is returned.
        /// </summary>
        private bool ShouldContinueAnalysis(int generation)
        {
            while (generation < 0 || IsAnalysisRunCurrent(generation))
            {
                ServiceHoverQuery(generation);
                lock (_autonomyPauseLock)
                {
                    // Without an active, paused run the pause flags are reset
                    if (!_autonomyActive || !_autonomyPauseRequested)
                    {
                        _autonomyHoverRequested = false;
                        _isAutonomyPaused = false;
                        return generation < 0 || IsAnalysisRunCurrent(generation);
                    }
                    _isAutonomyPaused = true;
                    // A waiting hover is serviced straight away
                    if (_autonomyHoverRequested)
                    {
                        _autonomyHoverRequested = false;
                        continue;
                    }
                    // Bounded so the service point above is reassessed regularly even without a pulse
                    Monitor.Wait(_autonomyPauseLock, 50);
                }
            }
            _isAutonomyPaused = false;
            return false;
        }

        /// <summary>
        /// A dynamic transform change may reuse the sky component buffers of the previous pass.
        /// </summary>
        private static bool ShouldUseDynamicVscPreview(ObjectManagementEventArgs data) =>
            data?.DynamicTransformChanged == true;

        private void PerformVerticalSkyComponentAnalysis(AnalysisMesh[] analysisMeshes, int generation, bool dynamicPreview)
        {
            // A dynamic transform preview reuses the current valid sample count when the sky
            // component buffers can be reused; otherwise filters are reapplied and buffers
            // rebuilt, with true passed for this path.
            var validSampleCount = dynamicPreview && CanReuseSkyComponentBuffers(analysisMeshes)
                ? GetCurrentValidSampleCount(analysisMeshes)
                : ApplySampleFiltersAndUpdateBuffers(analysisMeshes, true);
            if (!ShouldContinueAnalysis(generation))
                return;
            // With no valid samples, results are cleared with the flag set to true, unlike the
            // daylight factor path, which passes false.
            if (validSampleCount == 0)
            {
                ClearDaylightResults(analysisMeshes, true);
                return;
            }

            var sky = CieSkyModel.CreateDefaultVscSky(SyrarixData.GlobalSettings.Latitude, SyrarixData.GlobalSettings.Longitude);
            var directions = DaylightSkySampler.GenerateUpperHemisphereDirections(GetVscDirectionCount());
            var denominator = DaylightSkySampler.ComputeHorizontalIlluminanceDenominator(directions, sky);
            // A denominator at or below 1e-6 would make the scale factor 100f / denominator blow
            // up, so the pass returns without clearing existing results.
            if (denominator <= 1e-6f)
                return;

            BuildSkyComponentInputs(
                analysisMeshes,
                out var coreMeshes,
                out var deviceValidPoints,
                out var deviceValidIndices,
                out var instanceIds,
                out var sampleTransforms);
            BuildSkyComponentColorizeInputs(
                analysisMeshes,
                false,
                out var pixelDatas,
                out var widths,
                out var heights,
                out var deviceBitmaps,
                out var deviceLatents);
            var meshUnitsMult = GetModelUnitsMultiplier();
            // Only meshes that support two-sided results get a back pass. With double-sided
            // analysis off, back results are cleared on every analysis mesh so stale back values
            // are not displayed.
            var backMeshes = DoubleSidedAnalysis.Active ? analysisMeshes.Where(m => m.SupportsTwoSidedResults).ToArray() : Array.Empty<AnalysisMesh>();
            if (!DoubleSidedAnalysis.Active)
                foreach (var disabledBackMesh in analysisMeshes)
                    disabledBackMesh.ClearBackResults();
            MarkDeviceBitmapDisplayCandidates(analysisMeshes, pixelDatas, backMeshes);
            // The scale passed is 100f / denominator, for example 0.005 for a denominator of
            // 20000. The same directions and scale are reused for the back pass.
            ColorizeSkyComponentNative(
                coreMeshes,
                directions,
                pixelDatas,
                widths,
                heights,
                deviceBitmaps,
                deviceValidPoints,
                deviceValidIndices,
                deviceLatents,
                instanceIds,
                meshUnitsMult,
                100f / denominator,
                false,
                out var meshValidCountsFront,
                out var validIndicesFront,
                out var latentMapFront,
                sampleTransforms);
            // Checked after the native call and before results are written, so a superseded run
            // does not overwrite newer results.
            if (!ShouldContinueAnalysis(generation))
                return;
            // Fill the cells between the sample nodes so the preview shows the results over the whole analysis region
            FillUncoveredDeviceBitmaps(analysisMeshes);
            ApplyNativeDaylightResults(analysisMeshes, latentMapFront, meshValidCountsFront, false);

            if (backMeshes.Length == 0)
                return;

            // The back pass repeats the input and colorize building on the back meshes only, with
            // the back flag true and its own buffers.
            BuildSkyComponentInputs(
                backMeshes,
                out var backCoreMeshes,
                out var backDeviceValidPoints,
                out var backDeviceValidIndices,
                out var backInstanceIds,
                out var backSampleTransforms);
            BuildSkyComponentColorizeInputs(
                backMeshes,
                true,
                out var backPixelDatas,
                out var backWidths,
                out var backHeights,
                out var backDeviceBitmaps,
                out var backDeviceLatents);
            MarkBackDeviceBitmapDisplayCandidates(backMeshes, backPixelDatas, backDeviceBitmaps, backDeviceLatents);
            ColorizeSkyComponentNative(
                backCoreMeshes,
                directions,
                backPixelDatas,
                backWidths,
                backHeights,
                backDeviceBitmaps,
                backDeviceValidPoints,
                backDeviceValidIndices,
                backDeviceLatents,
                backInstanceIds,
                meshUnitsMult,
                100f / denominator,
                true,
                out var meshValidCountsBack,
                out var validIndicesBack,
                out var latentMapBack,
                backSampleTransforms);
            if (!ShouldContinueAnalysis(generation))
                return;
            FillUncoveredDeviceBitmaps(backMeshes, true);
            ApplyNativeDaylightResults(backMeshes, latentMapBack, meshValidCountsBack, true);
        }

        private void PerformDaylightFactorAnalysis(AnalysisMesh[] analysisMeshes, int generation)
        {
            // Sample filters run with false here, unlike the true used by the vertical sky
            // component path.
            var validSampleCount = ApplySampleFiltersAndUpdateBuffers(analysisMeshes, false);
            if (!ShouldContinueAnalysis(generation))
                return;
            if (validSampleCount == 0)
            {
                ClearDaylightResults(analysisMeshes, false);
                return;
            }
            // The same back-mesh selection and clearing rule as the vertical sky component path
            // applies here.
            var backMeshes = DoubleSidedAnalysis.Active ? analysisMeshes.Where(m => m.SupportsTwoSidedResults).ToArray() : Array.Empty<AnalysisMesh>();
            if (!DoubleSidedAnalysis.Active)
                foreach (var disabledBackMesh in analysisMeshes)
                    disabledBackMesh.ClearBackResults();

            ShowDaylightProgress("Daylight Factor", generation);
            // sides is 2 when any back mesh exists, otherwise 1. ReconstructSides receives the
            // side index (0 for front, 1 for back) together with this total.
            var sides = backMeshes.Length > 0 ? 2 : 1;
            try
            {
                ReconstructSides(analysisMeshes, false, 0, sides, generation);
                if (backMeshes.Length > 0)
                    ReconstructSides(backMeshes, true, 1, sides, generation);

                // 100 is published only after every side completes; the finally block hides the
                // progress display whether reconstruction finished or threw.
                PublishDaylightProgress("Daylight Factor", 100, generation);
            }
            finally
            {
                HideDaylightProgress(generation);
            }
        }

        private void PerformSpatialDaylightAutonomyAnalysis(AnalysisMesh[] analysisMeshes, int generation)
        {
            // Each autonomy run increments _autonomyRunSerial atomically. The active and pause
            // flags are set under _autonomyPauseLock, the lock ShouldContinueAnalysis reads them
            // under.
            Interlocked.Increment(ref _autonomyRunSerial);
            lock (_autonomyPauseLock)
            {
                _autonomyPauseRequested = false;
                _autonomyActive = true;
            }
            // Announce the run before the first results are accumulated
            QueueDaylightPresentation(generation);
            try
            {
                PerformSpatialDaylightAutonomyAnalysisCore(analysisMeshes, generation);
            }
            finally
            {
                // The finally block resets all three pause flags even when the core throws, so a
                // later ShouldContinueAnalysis does not hold the worker waiting for a run that has
                // ended.
                lock (_autonomyPauseLock)
                {
                    _autonomyActive = false;
                    _autonomyPauseRequested = false;
                    _isAutonomyPaused = false;
                }
                LastAutonomyExitTicks = Stopwatch.GetTimestamp();
                // Exiting the analysis restores the ordinary presentation cadence
                QueueDaylightPresentation(generation, resetAutonomy: false);
            }
        }
    }
}
