/*
 * Runs one pass of the sunlight analysis and turns its results into hover and legend text. A pass
 * first checks the feature lock, the generation and the season refresh, and updates receiver
 * eligibility. It then either hands off to the seasonal pipeline or traces the sun directions
 * through OptixManager, first for front faces and then for the back faces of two-sided meshes. The
 * results go into exposure, planting, energy-weighted or shadow statistic maps on each
 * AnalysisMesh, and the buffers are then published. ApplyPendingActions rebuilds sun vectors and
 * colour tables on demand and requests a rerun. The lookup methods turn the map value under a UV,
 * or a clicked colour, back into labels.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using syrarix.Utils;
using syrarix.Core;
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Telemetry;
using Microsoft.Win32;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.UI.Gumball;
using DocObjects = Rhino.DocObjects;
using DocObjRender = Rhino.DocObjects.Custom;
using Color = System.Drawing.Color;
using ColorTranslator = System.Drawing.ColorTranslator;
using System.Diagnostics.CodeAnalysis;
using syrarix.UI.Core;
using Point3d = Rhino.Geometry.Point3d;
using System.Collections.Concurrent;

namespace syrarix
{
    internal partial class SunlightManager : AnalysisManager, ISunlightManager
    {
        /// <summary>
        /// The generation is checked at three points: before any work, after setup and before
        /// publishing. A pass that a newer request has replaced stops there and publishes nothing.
        /// Maps it has already written on the meshes are left in place, but they are not published.
        /// </summary>
        private void PerformAnalysisCore(ObjectManagementEventArgs data, int generation)
        {
            bool profile = SunlightProfiling.Enabled;
            // Timestamps are read only when profiling is enabled; otherwise 0 is passed to the
            // profiling calls, and the disabled path makes no Stopwatch calls.
            long profileStart = profile ? Stopwatch.GetTimestamp() : 0;
            SunlightProfiling.Mark("sunlight_analysis_start", $"generation={generation};analysisMeshChanged={data.AnalysisMeshChanged};baseMeshChanged={data.BaseMeshChanged};hasObjectChanges={data.HasObjectChanges};toggle={Toggle.Active};season={SeasonMode.Active};shadow={ShadowMode.Active};recolorize={_recolorizeOnly}");

            // A locked feature returns before season refresh, eligibility or any map is touched,
            // so the meshes keep whatever they showed before.
            if (!Feature.Active)
            {
                Rhino.RhinoApp.WriteLine("Sunlight feature locked!");
                SunlightProfiling.MarkElapsed("sunlight_analysis_end_locked", profileStart);
                return;
            }
            if (!ShouldContinueAnalysis(generation))
            {
                SunlightProfiling.MarkElapsed("sunlight_analysis_end_superseded_before_start", profileStart);
                return;
            }
            // Season changes to trees are applied before anything else. Any change set they
            // produce is merged into data, so the mesh-change handling below treats it like user
            // edits.
            var seasonRefresh = SceneGeneration.SeasonResolver.ApplyActiveSeasonToAllTrees(false, this);
            if (seasonRefresh != null)
            {
                data = MergeAnalysisArgs(data, seasonRefresh);
            }
            // The recolorize-only request is honoured only when the season refresh changed
            // nothing, and the flag is reset at once so it affects just this pass. When it holds,
            // the seasonal branch below is skipped and the single-period path runs.
            bool recolorizeFtu = _recolorizeOnly && seasonRefresh == null;
            _recolorizeOnly = false;

            if (data.AnalysisMeshChanged)
            {
                UsageLogger.Instance.Log("Sunlight_Perform_AnalysisMeshChange");
            }

            if (data.BaseMeshChanged)
            {
                UsageLogger.Instance.Log("Sunlight_Perform_BaseMeshChange");
            }

            // Pending shadow targets are synced before receiver eligibility is recomputed.
            SyncPendingShadowTargets();

            // When meshes changed, a pass with known object changes dirties coverage only for the
            // changed and deleted ids. Otherwise the whole eligibility state is marked dirty, and
            // the Ensure call below rebuilds it.
            if (data.BaseMeshChanged || data.AnalysisMeshChanged)
            {
                if (data.HasObjectChanges)
                {
                    MarkReceiverCoverageDirty(data.ChangedObjectIds.Concat(data.DeletedObjectIds));
                }
                else
                {
                    MarkReceiverEligibilityDirty(true);
                }
            }
            long receiverEligibilityStart = profile ? Stopwatch.GetTimestamp() : 0;
            EnsureReceiverEligibilityCurrent();
            SunlightProfiling.MarkElapsed("sunlight_analysis_ensure_receiver_eligibility", receiverEligibilityStart);

            // Seasonal analysis runs its own pipeline and returns here, so nothing below runs in
            // seasonal mode unless recolorizeFtu is set.
            if (!recolorizeFtu && IsSeasonalAnalysisModeActive())
            {
                SunlightProfiling.Mark("sunlight_analysis_enter_seasonal", $"generation={generation}");
                PerformSeasonalAnalysis(data, generation);
                SunlightProfiling.MarkElapsed("sunlight_analysis_end_seasonal", profileStart);
                return;
            }

            // Sun vectors are generated lazily. The second null check covers generation that
            // produced no vectors, and the pass ends without touching the maps.
            if (_sunVectors == null)
            {
                long sunVectorStart = profile ? Stopwatch.GetTimestamp() : 0;
                GenerateSunVectors();
                SunlightProfiling.MarkElapsed("sunlight_analysis_generate_sun_vectors", sunVectorStart);
            }
            if (_sunVectors == null)
            {
                SunlightProfiling.MarkElapsed("sunlight_analysis_end_no_sun_vectors", profileStart);
                return;
            }
            // A colour lookup table is needed for the OptiX colouring, so a missing or empty table
            // ends the pass.
            if (_colors == null || _colors.Length == 0)
            {
                SunlightProfiling.MarkElapsed("sunlight_analysis_end_no_colors", profileStart);
                return;
            }

            if (SyrarixData.CommandLineLogging)
            {
                _stopwatch.Restart();
            }

            // The mesh cache is read once into meshesOb, and every later step, including
            // publishing, uses this same array.
            var meshesOb = AnalysisMeshesCache;
            var twoSidedMeshes = DoubleSidedAnalysis.Active ? GetTwoSidedMeshes(meshesOb) : Array.Empty<AnalysisMesh>();
            SunlightProfiling.Mark("sunlight_analysis_mesh_snapshot", $"meshes={meshesOb.Length};twoSided={twoSidedMeshes.Length};sunVectors={_sunVectors.Length};colors={_colors.Length}");
            // With double-sided analysis off, twoSidedMeshes is empty, so back maps from earlier
            // passes are cleared here rather than overwritten.
            if (!DoubleSidedAnalysis.Active)
            {
                ClearBackResults(meshesOb);
            }
            // Without a units multiplier for the active document units the pass ends before any
            // tracing.
            if (!TryGetActiveUnitsMultiplier(out var unitsMultiplier))
            {
                SunlightProfiling.MarkElapsed("sunlight_analysis_end_no_units", profileStart);
                return;
            }
            if (!ShouldContinueAnalysis(generation))
            {
                SunlightProfiling.MarkElapsed("sunlight_analysis_end_superseded_after_setup", profileStart);
                return;
            }
            syrarix.Core.Geometry.Vector3f[] dualColorDirections = null;
            int numMornDirs = 0;
            // Dual colour means shadow mode with multiple colours. Shadow mode without multiple
            // colours traces only the single current sun vector, _sunVector; every other mode
            // traces the whole _sunVectors series.
            bool useDualColor = ShadowMode.Active && MultipleColorsMode.Active;
            if (useDualColor)
            {
                dualColorDirections = GetFilteredDualColorDirections(out numMornDirs);
            }
            var directionsOb = ShadowMode.Active && !MultipleColorsMode.Active
                ? new[] { _sunVector }
                : _sunVectors;
            // In planting mode the direction set is replaced by the one
            // EnsureCurrentPlantingInputs returns.
            if (IsPlantingModeActive) directionsOb = EnsureCurrentPlantingInputs(directionsOb);
            long occlusionStart = profile ? Stopwatch.GetTimestamp() : 0;
            // The out arrays are parallel, with one entry per occlusion mesh, and are passed
            // together to the OptiX call.
            PrepareOcclusionInputs(meshesOb, backSide: false, out var occlusionMeshes,
                                   out var occlusionBuffers, out var widths,
                                   out var heights, out var deviceBitmaps, out var deviceValidPoints,
                                   out var deviceValidIndices, out var instanceIds, out var sampleTransforms);
            SunlightProfiling.MarkElapsed("sunlight_analysis_prepare_occlusion_front", occlusionStart, $"meshes={meshesOb.Length}");

            try
            {
                if (useDualColor)
                {
                    // Clear front map buffers
                    for (int i = 0; i < occlusionBuffers.Length; i++)
                    {
                        // The front buffers are zeroed only in the dual-colour branch; the
                        // single-colour branch passes them to OptiX without clearing them here.
                        Array.Clear(occlusionBuffers[i], 0, occlusionBuffers[i].Length);
                    }
                    OptixManager.ColorizeOcclusionMapsBatchedDualColor(
                        occlusionMeshes,
                        dualColorDirections, numMornDirs,
                        occlusionBuffers, widths, heights,
                        MorningColor.Color, AfternoonColor.Color,
                        deviceBitmaps, deviceValidPoints, deviceValidIndices,
                        out var frontMorn, out var frontAfter,
                        out var frontPointCounts, out var frontValidIndices,
                        instanceIds, unitsMultiplier, false, sampleTransforms);
                    // Dual-colour mode drops each mesh's LatentMap. Display and hover then rely on
                    // the morning and afternoon shadow maps set by ApplyDualShadowStatisticMaps.
                    foreach (var m in meshesOb)
                    {
                        m.LatentMap = null;
                    }
                    ApplyDualShadowStatisticMaps(meshesOb, frontPointCounts, frontValidIndices, frontMorn, frontAfter);

                    // The back pass repeats the front steps on the two-sided meshes with backSide
                    // true, using the same directions and colours.
                    if (twoSidedMeshes.Length != 0)
                    {
                        PrepareOcclusionInputs(twoSidedMeshes, backSide: true, out var occlusionMeshesBack,
                                              out var occlusionBuffersBack, out var widthsBack,
                                              out var heightsBack, out var deviceBitmapsBack,
                                              out var deviceValidPointsBack, out var deviceValidIndicesBack, out var instanceIdsBack,
                                              out var sampleTransformsBack);

                        // Clear back map buffers
                        for (int i = 0; i < occlusionBuffersBack.Length; i++)
                        {
                            Array.Clear(occlusionBuffersBack[i], 0, occlusionBuffersBack[i].Length);
                        }
                        OptixManager.ColorizeOcclusionMapsBatchedDualColor(
                            occlusionMeshesBack,
                            dualColorDirections, numMornDirs,
                            occlusionBuffersBack, widthsBack, heightsBack,
                            MorningColor.Color, AfternoonColor.Color,
                            deviceBitmapsBack, deviceValidPointsBack, deviceValidIndicesBack,
                            out var backMorn, out var backAfter,
                            out var backPointCounts, out var backValidIndices,
                            instanceIdsBack, unitsMultiplier, true, sampleTransformsBack);
                        ApplyDualShadowStatisticMaps(twoSidedMeshes, backPointCounts, backValidIndices, backMorn, backAfter, backSide: true);
                    }
                }
                else
                {
                    // This clears back results in single shadow mode when double-sided analysis is
                    // on but no mesh qualifies as two-sided; the earlier clear only ran when the
                    // option was off.
                    if (ShadowMode.Active && twoSidedMeshes.Length == 0)
                    {
                        ClearBackResults(meshesOb);
                    }

                    // Selected-shadow hit counts are tracked only in shadow mode when custom
                    // shadow objects exist.
                    bool trackSelectedShadows = ShadowMode.Active && _customShadowGuids.Count > 0;
                    bool usePlanting = IsPlantingModeActive && _plantingCategoryLut != null;
                    byte[] plantingLut = usePlanting ? _plantingCategoryLut : null;
                    float[] plantingSolarHours = usePlanting ? _plantingSolarHours : null;
                    // The step length in hours comes from the temporal resolution in minutes; for
                    // example, 15 minutes gives 0.25.
                    float plantingStepHours = (float)(TemporalResolution.CurrentValue / 60.0);
                    // Planting samples use one bit per direction, grouped by 32. The division
                    // rounds up, so 70 directions give (70 + 31) / 32 = 3 words per point, and no
                    // directions give 0.
                    int plantingSampleWords = usePlanting && directionsOb.Length > 0
                        ? (directionsOb.Length + 31) / 32 : 0;
                    int maxBridgeSteps = PlantingClassifier.GetMaxBridgedDarkSteps(plantingStepHours);
                    int plantingMinLitSteps = PlantingClassifier.GetMixedMinLitSteps(plantingStepHours);
                    // Outside planting mode, lit masks from an earlier planting pass are removed,
                    // so hover intervals cannot show stale data.
                    if (!usePlanting) ClearPlantingLitMasks(meshesOb);
                    // Energy weights are used only when the weight array matches the direction
                    // count one for one. If weights are missing, or left from a different
                    // direction set, the pass falls back to plain hit counts.
                    bool useEnergyWeights = !usePlanting && EnergyMode.Active && !ShadowMode.Active && _sunEnergyWeights is not null && _sunEnergyWeights.Length == directionsOb.Length;
                    float weightedMax = (float)GetActiveEnergyGradientMax();

                    // Display candidates are marked from the prepared front buffers before OptiX
                    // fills them, with the two-sided meshes passed along.
                    MarkDeviceBitmapDisplayCandidates(meshesOb, occlusionBuffers, twoSidedMeshes);

                    // The sample buffer holds plantingSampleWords entries per point, and the point
                    // buffer holds one entry per point. Both stay null outside planting mode, and
                    // so do the matching OptiX arguments.
                    var plantingFrontSamples = usePlanting ? CreatePlantingSampleBuffer(widths, heights, plantingSampleWords) : null;
                    var plantingFrontPoints = usePlanting ? CreatePlantingSampleBuffer(widths, heights, 1) : null;
                    long frontOptixStart = profile ? Stopwatch.GetTimestamp() : 0;
                    // Front tracing over all directions. It fills the occlusion buffers with
                    // colours and returns, for each mesh, the weighted exposure, the exposure
                    // totals, the point counts, the valid indices and the selected-shadow hit
                    // counts used in the branches below.
                    OptixManager.ColorizeOcclusionMapsBatched(
                        occlusionMeshes,
                        directionsOb,
                        occlusionBuffers,
                        widths,
                        heights,
                        _colors,
                        deviceBitmaps,
                        deviceValidPoints,
                        deviceValidIndices,
                        null,
                        out var frontWeightedExposure,
                        out var frontExposureTotals,
                        out var frontPointCounts,
                        out var frontValidIndices,
                        out var frontSelectedHitCounts,
                        true,
                        trackSelectedShadows,
                        instanceIds,
                        unitsMultiplier,
                        false,
                        null,
                        sampleTransforms,
                        FocusShadowAddedOnly.Active,
                        useEnergyWeights ? _sunEnergyWeights : null,
                        weightedMax,
                        plantingLut,
                        maxBridgeSteps,
                        plantingMinLitSteps,
                        plantingFrontSamples,
                        plantingFrontPoints);
                    SunlightProfiling.MarkElapsed("sunlight_analysis_optix_front", frontOptixStart, $"meshes={meshesOb.Length};directions={directionsOb.Length};trackSelected={trackSelectedShadows}");

                    long frontExposureStart = profile ? Stopwatch.GetTimestamp() : 0;
                    // Exactly one latent map builder runs: planting categories take precedence,
                    // then energy-weighted exposure, and otherwise raw hit totals with the
                    // direction count passed alongside.
                    if (usePlanting)
                    {
                        ApplyPlantingLatentMaps(meshesOb, widths, heights,
                            frontPointCounts, frontValidIndices, plantingFrontSamples,
                            plantingSampleWords, plantingFrontPoints, plantingLut,
                            plantingSolarHours, plantingStepHours, backSide: false);
                    }
                    else if (useEnergyWeights)
                    {
                        ApplyWeightedExposureLatentMaps(meshesOb, widths, heights,
                            frontPointCounts, frontValidIndices, frontWeightedExposure, backSide: false);
                    }
                    else
                    {
                        ApplyExposureLatentMaps(meshesOb, widths, heights,
                            frontPointCounts, frontValidIndices, frontExposureTotals,
                            directionsOb.Length, backSide: false);
                    }
                    SunlightProfiling.MarkElapsed("sunlight_analysis_apply_exposure_front", frontExposureStart, $"meshes={meshesOb.Length}");

                    // Shadow mode also builds per-mesh shadow statistic maps from the
                    // selected-shadow hit counts. Its back pass passes no energy weights or
                    // planting buffers.
                    if (ShadowMode.Active)
                    {
                        ApplySingleShadowStatisticMaps(meshesOb, frontPointCounts, frontValidIndices, frontSelectedHitCounts);
                        if (twoSidedMeshes.Length != 0)
                        {
                            PrepareOcclusionInputs(twoSidedMeshes, backSide: true, out var occlusionMeshesBack,
                                                  out var occlusionBuffersBack, out var widthsBack,
                                                  out var heightsBack, out var deviceBitmapsBack,
                                                  out var deviceValidPointsBack, out var deviceValidIndicesBack, out var instanceIdsBack,
                                                  out var sampleTransformsBack);
                            MarkBackDeviceBitmapDisplayCandidates(twoSidedMeshes, occlusionBuffersBack, deviceBitmapsBack);
                            // In this back pass the fifth out value, the selected hit counts, is
                            // named backExposureAdded and becomes the back shadow statistics.
                            OptixManager.ColorizeOcclusionMapsBatched(
                                occlusionMeshesBack,
                                directionsOb,
                                occlusionBuffersBack,
                                widthsBack,
                                heightsBack,
                                _colors,
                                deviceBitmapsBack,
                                deviceValidPointsBack,
                                deviceValidIndicesBack,
                                null,
                                out var backWeightedExposure,
                                out var backExposureTotals,
                                out var backPointCounts,
                                out var backValidIndices,
                                out var backExposureAdded,
                                true,
                                 trackSelectedShadows,
                                 instanceIdsBack,
                                 unitsMultiplier,
                                 true,
null,
                                 sampleTransformsBack,
                                 FocusShadowAddedOnly.Active);
                            ApplyExposureLatentMaps(twoSidedMeshes, widthsBack, heightsBack,
                                backPointCounts, backValidIndices, backExposureTotals,
                                directionsOb.Length, backSide: true);
                            ApplySingleShadowStatisticMaps(twoSidedMeshes, backPointCounts, backValidIndices, backExposureAdded, backSide: true);
                        }
                    }
                    else
                    {
                        // Outside shadow mode, shadow statistic maps on the front meshes are
                        // cleared, so only the latent maps describe this pass.
                        ClearShadowStatisticMaps(meshesOb);
                        if (twoSidedMeshes.Length != 0)
                        {
                            PrepareOcclusionInputs(twoSidedMeshes, backSide: true, out var occlusionMeshesBack,
                                                  out var occlusionBuffersBack, out var widthsBack,
                                                  out var heightsBack, out var deviceBitmapsBack,
                                                  out var deviceValidPointsBack, out var deviceValidIndicesBack, out var instanceIdsBack,
                                                  out var sampleTransformsBack);
                            MarkBackDeviceBitmapDisplayCandidates(twoSidedMeshes, occlusionBuffersBack, deviceBitmapsBack);
                            var backPlantingSamples = usePlanting ? CreatePlantingSampleBuffer(widthsBack, heightsBack, plantingSampleWords) : null;
                            var backPlantingPoints = usePlanting ? CreatePlantingSampleBuffer(widthsBack, heightsBack, 1) : null;
                            // The back pass outside shadow mode disables selected-shadow tracking
                            // and the focus flag, and reuses the front energy weights and planting
                            // lookup table. This keeps back values on the same scale as front
                            // ones.
                            OptixManager.ColorizeOcclusionMapsBatched(
                                occlusionMeshesBack,
                                directionsOb,
                                occlusionBuffersBack,
                                widthsBack,
                                heightsBack,
                                _colors,
                                deviceBitmapsBack,
                                deviceValidPointsBack,
                                deviceValidIndicesBack,
                                null,
                                out var backWeightedExposure,
                                out var backExposureTotals,
                                out var backPointCounts,
                                out var backValidIndices,
                                out _,
                                true,
                                 false,
                                instanceIdsBack,
                                unitsMultiplier,
                                true,
null,
                                sampleTransformsBack,
                                false,
                                useEnergyWeights ? _sunEnergyWeights : null,
                                weightedMax,
                                plantingLut,
                                maxBridgeSteps,
                                plantingMinLitSteps,
                                backPlantingSamples,
                                backPlantingPoints);
                            // The same three-way choice as for the front faces, applied to the
                            // back maps.
                            if (usePlanting)
                            {
                                ApplyPlantingLatentMaps(twoSidedMeshes, widthsBack, heightsBack,
                                    backPointCounts, backValidIndices, backPlantingSamples,
                                    plantingSampleWords, backPlantingPoints, plantingLut,
                                    plantingSolarHours, plantingStepHours, backSide: true);
                            }
                            else if (useEnergyWeights)
                            {
                                ApplyWeightedExposureLatentMaps(twoSidedMeshes, widthsBack, heightsBack,
                                    backPointCounts, backValidIndices, backWeightedExposure, backSide: true);
                            }
                            else
                            {
                                ApplyExposureLatentMaps(twoSidedMeshes, widthsBack, heightsBack,
                                    backPointCounts, backValidIndices, backExposureTotals,
                                    directionsOb.Length, backSide: true);
                            }
                        }
                    }
                }
            }
            catch (SEHException e)
            {
                // A native fault from the OptiX calls is logged and not rethrown. Execution
                // continues to the generation check and the publish step with whatever the buffers
                // hold.
                Rhino.RhinoApp.WriteLine(
                    $"[Sunlight] SEHException during analysis: " +
                    $"meshes={meshesOb.Length}, directions={_sunVectors?.Length}. {e.Message}");
            }

            // This is the last check before publishing, so a superseded pass never replaces
            // published buffers.
            if (!ShouldContinueAnalysis(generation))
            {
                SunlightProfiling.MarkElapsed("sunlight_analysis_end_superseded_before_publish", profileStart);
                return;
            }
            long publishStart = profile ? Stopwatch.GetTimestamp() : 0;
            PublishCompletedAnalysisBuffers(meshesOb);
            SunlightProfiling.MarkElapsed("sunlight_analysis_publish_buffers", publishStart, $"meshes={meshesOb.Length}");

            if (SyrarixData.CommandLineLogging)
            {
                _stopwatch.LogTime("Raytracing Optix");
            }

            // The counter counts passes that reached publishing; it is printed only when
            // command-line logging is on.
            _counter++;
            if (SyrarixData.CommandLineLogging)
            {
                _stopwatch.Stop();
                ($"Sunlight analysis call no: {_counter}").Log();
            }

            SunlightProfiling.MarkElapsed("sunlight_analysis_end", profileStart, $"generation={generation};counter={_counter}");
        }

        /// <summary>
        /// UI work is queued through InvokeOnUiThread. QueueStatisticsComputation is called right
        /// after, on the calling thread.
        /// </summary>
        protected override void OnAnalysisCompleted()
        {
            long profileStart = SunlightProfiling.Enabled ? Stopwatch.GetTimestamp() : 0;
            SunlightProfiling.Mark("on_analysis_completed_enter", $"resolutionProgress={_resolutionProgressActive}");
            RhinoApp.InvokeOnUiThread(() =>
            {
                long uiStart = SunlightProfiling.Enabled ? Stopwatch.GetTimestamp() : 0;
                SunlightProfiling.Mark("on_analysis_completed_ui_start");
                RefreshConduitEnabled();
                SunlightProfiling.MarkElapsed("on_analysis_completed_refresh_conduit", uiStart);
                // Planting mode refreshes no gradient. The energy gradient is refreshed in energy
                // mode outside shadow mode, the hours gradient in any other non-shadow mode, and
                // shadow mode refreshes neither.
                if (!IsPlantingModeActive)
                {
                    if (EnergyMode.Active && !ShadowMode.Active)
                    {
                        EnergyGradient.InvokePropertyChange("Refresh");
                    }
                    else if (!ShadowMode.Active)
                    {
                        Gradient.InvokePropertyChange("Refresh");
                    }
                }
                SunlightProfiling.MarkElapsed("on_analysis_completed_refresh_gradient", uiStart);
                long redrawStart = SunlightProfiling.Enabled ? Stopwatch.GetTimestamp() : 0;
                RhinoDoc.ActiveDoc?.RedrawFast();
                SunlightProfiling.MarkElapsed("on_analysis_completed_redraw_fast", redrawStart);
                // The resolution progress indicator is hidden only if one was shown for this run.
                if (_resolutionProgressActive)
                {
                    long progressStart = SunlightProfiling.Enabled ? Stopwatch.GetTimestamp() : 0;
                    HideResolutionProgress();
                    SunlightProfiling.MarkElapsed("on_analysis_completed_hide_progress", progressStart);
                }
                SunlightProfiling.MarkElapsed("on_analysis_completed_ui_end", uiStart);
            });
            QueueStatisticsComputation();
            SunlightProfiling.MarkElapsed("on_analysis_completed_end", profileStart);
        }

        private void RefreshConduitEnabled()
        {
            // && binds tighter than ||, so the conduit runs when the toggle is on and there is
            // something to draw, or whenever a display prewarm is pending, even with the toggle
            // off.
            _conduit.Enabled = Toggle.Active && HasConduitDisplayWork()
                               || ShouldPrewarmDisplayBuffers;
        }

        /// <summary>
        /// Checks run in order: a toggle that is off means no work, an active sun path always
        /// counts, and an empty manager counts as none. Single-shadow-hour mode counts even before
        /// any map exists. Otherwise some mesh must hold a latent map, a morning or afternoon map,
        /// or back results.
        /// </summary>
        private bool HasConduitDisplayWork()
        {
            if (!Toggle.Active) return false;
            if (IsSunPathDisplayActive) return true;
            if (Count == 0) return false;

            if (IsSingleShadowHourMode)
            {
                return true;
            }

            var meshes = AnalysisMeshesCache;
            // The == true comparison turns a null cache into false.
            return meshes?.Any(m => m.LatentMap is not null
                || m.MorningShadowMap is not null
                || m.AfternoonShadowMap is not null
                || m.HasBackResults) == true;
        }

        /// <summary>
        /// True while a display prewarm was requested and some mesh display buffers are not yet prepared.
        /// </summary>
        internal bool ShouldPrewarmDisplayBuffers => _displayPrewarmRequested && HasDisplayBuffersToPrewarm();

        /// <summary>
        /// Once no buffer still needs preparing, the prewarm request is dropped and the conduit
        /// state is recomputed, which may disable it.
        /// </summary>
        internal void RefreshDisplayPrewarmState()
        {
            if (!_displayPrewarmRequested || HasDisplayBuffersToPrewarm()) return;
            _displayPrewarmRequested = false;
            RefreshConduitEnabled();
        }

        private void RequestDisplayPrewarm()
        {
            // Nothing is requested when there are no analysis objects, so the conduit is not
            // enabled for empty scenes.
            if (AnalysisObjectCount.CurrentValue <= 0) return;

            _displayPrewarmRequested = true;
            RefreshConduitEnabled();
            RhinoDoc.ActiveDoc?.RedrawFast();
        }

        /// <summary>
        /// A mesh needs prewarming while its vertex array id or texture id is still 0, or while a
        /// mesh update is pending. Meshes without buffers are skipped.
        /// </summary>
        private bool HasDisplayBuffersToPrewarm()
        {
            foreach (var mesh in AnalysisMeshesCache)
            {
                var buffers = mesh?.MeshBuffers;
                if (buffers is null) continue;
                if (buffers.VaoId == 0 || buffers.TextureId == 0 || buffers.MeshUpdate != UpdateType.None)
                {
                    return true;
                }
            }
            return false;
        }

        private void ClearAnalysisMeshDisplayOverrides()
        {
            foreach (var mesh in AnalysisMeshes)
            {
                mesh.OverrideDisplayAttributes(false);
            }
        }

        /// <summary>
        /// A sun-vector update takes precedence and also rebuilds the colours, clearing both flags.
        /// A colours-only update rebuilds just the lookup table. Either one requests a rerun.
        /// </summary>
        protected override void ApplyPendingActions()
        {
            base.ApplyPendingActions();
            bool changed = false;
            if (_pendingSunVectorsUpdate)
            {
                // In seasonal mode the vectors are not regenerated here, but the colours are still
                // rebuilt and the flag is still cleared.
                if (!IsSeasonalAnalysisModeActive())
                {
                    // Location holds latitude as Item1 and longitude as Item2.
                    var latitude = SyrarixData.GlobalSettings.LocTime.Location.Item1;
                    var longitude = SyrarixData.GlobalSettings.LocTime.Location.Item2;
                    var startMonth = (int)StartMonth.CurrentValue;
                    var startDay = (int)StartDay.CurrentValue;
                    var startHour = (int)StartHour.CurrentValue;
                    var endHour = (int)EndHour.CurrentValue;

                    if (IsPlantingModeActive)
                    {
                        // Planting mode takes its directions, solar hours and morning count from
                        // the planting generator, drops the energy weights and rebuilds the
                        // planting lookups that the pass uses.
                        _sunVectors = GeneratePlantingSunVectors(latitude, longitude, startMonth, startDay,
                            out _plantingSolarHours, out _numMorningDirections);
                        _sunEnergyWeights = null;
                        RebuildPlantingLookups();
                        ComputeEnergy();
                    }
                    else if (EnergyMode.Active && !ShadowMode.Active)
                    {
                        // Energy mode takes the vectors together with per-direction weights, the
                        // clear-sky total and the morning count from one series, so that weight
                        // count and vector count match.
                        var series = GenerateProjectSunEnergySeries(latitude, longitude,
                            startMonth, startDay, startHour, endHour, (int)TemporalResolution.CurrentValue,
                            (int)SkyCondition.CurrentValue, false);
                        _sunVectors = series.Vectors;
                        _sunEnergyWeights = series.Weights;
                        _totalClearSkyEnergy = series.TotalEnergy;
                        _numMorningDirections = series.MorningDirections;
                    }
                    else
                    {
                        _sunVectors = GenerateProjectSunVectors(latitude,
                        longitude,
                        startMonth,
                        startDay,
                        startHour,
                        endHour,
                        out _numMorningDirections,
                        (int)TemporalResolution.CurrentValue);
                        _sunEnergyWeights = null;
                        ComputeEnergy();
                    }
                    UpdateEnergyGradientRange();
                    // The hours gradient is reset on the UI thread to whole numbers from 0 up to
                    // AnalysisHours.
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        Gradient.Decimal.CurrentValue = 0;
                        Gradient.MinValue.CurrentValue = 0;
                        Gradient.MaxValue.CurrentValue = AnalysisHours;
                    });
                }

                GenerateColors();
                _pendingSunVectorsUpdate = false;
                _pendingColorsUpdate = false;
                changed = true;
            }
            else if (_pendingColorsUpdate)
            {
                // The table needs room for every hit count from 0 to the direction count. For
                // example, 48 vectors and an AnalysisHours of 12 give 49 entries.
                var lutSize = _sunVectors != null
                    ? Math.Max(AnalysisHours, _sunVectors.Length + 1)
                    : AnalysisHours;
                if (IsPlantingModeActive)
                {
                    _colors = GeneratePlantingColors();
                }
                else if (EnergyMode.Active && !ShadowMode.Active)
                {
                    _colors = GenerateEnergyValueColors(EnergyColorLutSize, GetActiveEnergyGradientMax());
                }
                else if (SeasonMode.Active && _seasonalMaxHours > 0)
                {
                    _colors = GenerateHoursColors(lutSize, (int)TemporalResolution.CurrentValue, _seasonalMaxHours);
                }
                else
                {
                    _colors = GenerateHoursColors(lutSize, (int)TemporalResolution.CurrentValue,
                        MaxSunHours.CurrentValue);
                }
                _pendingColorsUpdate = false;
                changed = true;
            }

            if (changed)
            {
                MarkAnalysisRerunPending();
            }
        }

        public string LookupSunlightValueAtUV(AnalysisMesh mesh, float u, float v)
            => LookupSunlightValueAtUV(mesh, u, v, false);

        public string LookupSunlightValueAtUV(AnalysisMesh mesh, float u, float v, bool backSide)
        {
            // The back map is used only when asked for and present; otherwise the front map
            // answers.
            var map = backSide && mesh.BackLatentMap is not null ? mesh.BackLatentMap : mesh.LatentMap;
            float latentVal = mesh.LookupLatentValueAtUV(map, u, v);
            // NaN means no sample at this UV, and the caller gets an empty string.
            if (float.IsNaN(latentVal)) return string.Empty;
            if (IsPlantingModeActive)
            {
                // In planting mode the latent value is a category index, not a count.
                return GetPlantingHoverLabel(mesh, (int)latentVal, u, v, backSide);
            }

            if (EnergyMode.Active)
            {
                return SeasonMode.Active
                    ? $"Seasonal radiation: {latentVal:0.##} kWh/m²"
                    : $"Solar radiation: {latentVal:0.##} kWh/m²";
            }

            // Value is sun-hit count; time = hits × timestep length.
            int hitsValue = Math.Max(0, (int)latentVal);
            // The latent value is a hit count. For example, 9 hits at a 10-minute step give 90
            // minutes, or 1.5 hours, which formats as "1h 30m" because steps under an hour force
            // minutes.
            int timestepMin = (int)TemporalResolution.CurrentValue;
            double hours = hitsValue * timestepMin / 60.0;
            bool forceMinutes = timestepMin < 60;
            string timeStr = FormatHoursMinutes(hours, forceMinutes);
            return SeasonMode.Active ? $"{timeStr} of seasonal sunlight" : $"{timeStr} of sunlight";
        }

        public string LookupSunlightValue(Color color)
        {
            if (color.IsEmpty) return "N/A";

            // The first and last positions of the colour in the table are found. Their midpoint
            // stands for the value, since neighbouring entries can share a colour; a colour at
            // entries 10 to 14 reads as 12.
            var index = Array.IndexOf(_colors, color);
            // A colour not in the table, such as a background pixel, yields an empty string.
            if (index < 0) return string.Empty;

            var index2 = Array.LastIndexOf(_colors, color);
            var peak = (index + index2) / 2;

            if (EnergyMode.Active)
            {
                var kwh = EnergyBucketToValue(peak, _colors.Length);
                return SeasonMode.Active
                    ? $"Seasonal radiation: {kwh:0.##} kWh/m²"
                    : $"Solar radiation: {kwh:0.##} kWh/m²";
            }

            // The bucket index is read as a hit count. For example, 12 at a 15-minute step gives 3
            // hours, shown as "3h 00m".
            int stepMin = (int)TemporalResolution.CurrentValue;
            double hours = peak * stepMin / 60.0;
            bool forceMinutes = stepMin < 60;
            string timeStr = FormatHoursMinutes(hours, forceMinutes);
            return SeasonMode.Active ? $"{timeStr} of seasonal sunlight" : $"{timeStr} of sunlight";
        }

        private static string GetPlantingCategoryLabel(int category)
        {
            // Categories 0 to 4 map to the planting labels. Any other value gives an empty string,
            // which callers return unchanged.
            return category switch
            {
                0 => Strings.PlantingSunny_Label,
                1 => Strings.PlantingPartialShade_Label,
                2 => Strings.PlantingShade_Label,
                3 => Strings.PlantingOpenShade_Label,
                4 => Strings.PlantingMixed_Label,
                _ => string.Empty,
            };
        }

        private string GetPlantingHoverLabel(AnalysisMesh mesh, int category, float u, float v, bool backSide)
        {
            var label = GetPlantingCategoryLabel(category);
            if (string.IsNullOrEmpty(label)) return label;

            var map = backSide && mesh.BackPlantingLitMaskMap is not null
                ? mesh.BackPlantingLitMaskMap
                : mesh.PlantingLitMaskMap;
            int words = mesh.PlantingLitMaskWords;
            var solarHours = mesh.PlantingSolarHours;
            // Without a lit mask, a word count or solar hours, only the category label is shown.
            if (map is null || words <= 0 || solarHours is null) return label;
            // The product is computed as a long so large indices cannot overflow. The point's
            // words must lie inside the mask: with 3 words, point 10 needs a length of at least
            // 33.
            if (!mesh.TryGetLatentMapIndexAtUV(u, v, out int pointIndex)
                || (long)(pointIndex + 1) * words > map.Length)
            {
                return label;
            }

            // The point's words are turned into lit intervals in solar hours. Dark gaps are
            // bridged up to the step-based limit, the same limit the pass used for classification.
            var intervals = PlantingClassifier.GetLitIntervals(
                map.AsSpan(pointIndex * words, words),
                solarHours,
                mesh.PlantingStepHours,
                PlantingClassifier.GetMaxBridgedDarkSteps(mesh.PlantingStepHours));
            if (intervals.Count == 0) return label + "\nNo direct sunlight";

            var parts = new string[intervals.Count];
            for (int i = 0; i < intervals.Count; i++)
            {
                // Each interval is written as start–end with an en dash.
                parts[i] = FormatSolarHour(intervals[i].Item1)
                    + "–" + FormatSolarHour(intervals[i].Item2);
            }
            return label + "\nDirect sunlight: " + string.Join(", ", parts);
        }

        private static string FormatSolarHour(float solarHour)
        {
            // Rounds to the nearest 5 minutes and clamps to one day. For example, 13.37 gives
            // 802.2 minutes, which becomes 160 five-minute steps, or 800 minutes, shown as
            // "13:20"; 24.0 shows as "24:00".
            int totalMinutes = (int)(Math.Round(solarHour * 60.0 / 5.0) * 5.0);
            totalMinutes = Math.Clamp(totalMinutes, 0, 1440);
            int hour = totalMinutes / 60;
            int minute = totalMinutes % 60;
            return hour + ":" + minute.ToString("D2");
        }

        private static string FormatHoursMinutes(double hours, bool forceMinutes)
        {
            // Rounds to whole minutes, then to the nearest 10 minutes with Math.Round's default
            // rounding to even. So 2.1 hours gives 126 minutes and shows as "2h 10m", while 125
            // minutes rounds down to 120 and shows as "2h".
            int total = (int)(Math.Round((int)Math.Round(hours * 60) / 10d) * 10d);
            int h = total / 60;
            int m = total % 60;
            if (forceMinutes)
            {
                return $"{h}h {m:D2}m";
            }
            // Without forced minutes, whole hours drop the minutes part and other values show
            // minutes without zero padding.
            return m == 0 ? $"{h}h" : $"{h}h {m}m";
        }

        public string LookupShadowValueAtUV(AnalysisMesh mesh, float u, float v, bool backSide = false)
        {
            var map = backSide && mesh.BackLatentMap is not null ? mesh.BackLatentMap : mesh.LatentMap;
            float latentVal = mesh.LookupLatentValueAtUV(map, u, v);
            if (float.IsNaN(latentVal)) return string.Empty;

            // Latent values above 0.5 count as lit. Anything at or below 0.5 is shadow, labelled
            // as focus shadow only if the selected-shadow map also reads above 0.5.
            if (latentVal > 0.5f)
            {
                return "Sunlit";
            }

            var selectedMap = backSide && mesh.BackSelectedShadowMap is not null
                ? mesh.BackSelectedShadowMap
                : mesh.SelectedShadowMap;
            float selectedVal = mesh.LookupLatentValueAtUV(selectedMap, u, v);
            if (!float.IsNaN(selectedVal) && selectedVal > 0.5f)
            {
                return GetFocusShadowValueLabel();
            }

            // A NaN from the selected map also falls through to plain shadow.
            return "Shadow";
        }

        private string GetFocusShadowValueLabel()
            => FocusShadowAddedOnly.Active ? "Shadow (Added focus)" : "Shadow (Focus)";

        public string LookupDualShadowValueAtUV(AnalysisMesh mesh, float u, float v, bool backSide = false)
        {
            var morningMap = backSide && mesh.BackMorningShadowMap is not null
                ? mesh.BackMorningShadowMap : mesh.MorningShadowMap;
            var afternoonMap = backSide && mesh.BackAfternoonShadowMap is not null
                ? mesh.BackAfternoonShadowMap : mesh.AfternoonShadowMap;

            float morningVal = mesh.LookupLatentValueAtUV(morningMap, u, v);
            float afternoonVal = mesh.LookupLatentValueAtUV(afternoonMap, u, v);

            // Both maps must have a sample. If either is NaN, the result is empty.
            if (float.IsNaN(morningVal) || float.IsNaN(afternoonVal)) return string.Empty;

            // Counts are clamped to how many directions each half holds. With 20 vectors and 8
            // morning ones, the afternoon limit is 12, so a value of 13.6 rounds to 14 and is
            // clamped to 12.
            int morningHits = Math.Clamp((int)Math.Round(morningVal), 0, Math.Max(0, _numMorningDirections));
            int afternoonHits = Math.Clamp((int)Math.Round(afternoonVal), 0,
                Math.Max(0, (_sunVectors?.Length ?? 0) - _numMorningDirections));

            return FormatDualShadowHours(morningHits, afternoonHits);
        }

        private string FormatDualShadowHours(int morningHits, int afternoonHits)
        {
            int timestepMin = (int)TemporalResolution.CurrentValue;
            bool forceMinutes = timestepMin < 60;
            // For example, 6 morning hits at a 30-minute step are 3 hours and show as "3h 00m".
            string morningTime = FormatHoursMinutes(morningHits * timestepMin / 60.0, forceMinutes);
            string afternoonTime = FormatHoursMinutes(afternoonHits * timestepMin / 60.0, forceMinutes);
            return "AM: " + morningTime + ", PM: " + afternoonTime;
        }

        // Blends white with the morning and afternoon colours weighted by their shadow fractions;
        // alpha is the larger of the two fractions.
        private void GetDualShadowBlend(int morningHits, int afternoonHits, int numMorning, int numAfternoon,
                                        out float r, out float g, out float b)
        {
            // Each fraction is capped at 1, and a side with no directions contributes 0.
            float morningShade = numMorning > 0 ? Math.Min((float)morningHits / numMorning, 1f) : 0f;
            float afternoonShade = numAfternoon > 0 ? Math.Min((float)afternoonHits / numAfternoon, 1f) : 0f;
            float totalShade = morningShade + afternoonShade;

            // Without any shade the pixel is plain white.
            if (totalShade <= 0f)
            {
                r = 255f; g = 255f; b = 255f;
                return;
            }

            float alpha = Math.Max(morningShade, afternoonShade);
            // The three weighted averages are the R, G and B channels of the shade colour. For
            // example, 2 of 4 morning hits with no afternoon hits give alpha 0.5, so a red morning
            // colour blends to (255, 127.5, 127.5).
            float morningContrib = (MorningColor.Color.R * morningShade + AfternoonColor.Color.R * afternoonShade) / totalShade;
            float afternoonContrib = (MorningColor.Color.G * morningShade + AfternoonColor.Color.G * afternoonShade) / totalShade;
            float afternoonContrib2 = (MorningColor.Color.B * morningShade + AfternoonColor.Color.B * afternoonShade) / totalShade;

            r = 255 * (1 - alpha) + morningContrib * alpha;
            g = 255 * (1 - alpha) + afternoonContrib * alpha;
            b = 255 * (1 - alpha) + afternoonContrib2 * alpha;
        }

        // Inverts the blend above for a clicked colour by finding the nearest rendered combination.
        public string LookupDualColorValue(Color pixel)
        {
            if (pixel.IsEmpty) return "N/A";

            // The afternoon count is whatever remains of the sun vectors after the morning ones.
            int numMorning = _numMorningDirections;
            int numAfternoon = (_sunVectors?.Length ?? 0) - numMorning;
            if (numMorning + numAfternoon <= 0) return "N/A";

            int bestM = 0, bestA = 0;
            float bestDistance = float.MaxValue;
            // Every pair from 0 to each count is tried, for example 9 × 13 = 117 blends for 8
            // morning and 12 afternoon directions. Because the comparison is strict, ties keep the
            // first pair, with the lowest morning count and then the lowest afternoon count.
            for (int m = 0; m <= numMorning; m++)
            {
                for (int a = 0; a <= numAfternoon; a++)
                {
                    GetDualShadowBlend(m, a, numMorning, numAfternoon, out var r, out var g, out var b);
                    float dr = r - pixel.R, dg = g - pixel.G, db = b - pixel.B;
                    float dist = dr * dr + dg * dg + db * db;
                    if (dist < bestDistance)
                    {
                        bestDistance = dist;
                        bestM = m;
                        bestA = a;
                    }
                }
            }

            return FormatDualShadowHours(bestM, bestA);
        }

        // Rebuilds the dual shadow colour bar with one stop per hour from the start hour:
        // morning colour before noon, afternoon colour after. Windows crossing midnight wrap through 24.
        private void RebuildDualColorGradient()
        {
            if (DualColorGradient == null) return;

            int startHour = (int)StartHour.CurrentValue;
            int endHour = (int)EndHour.CurrentValue;
            // For example, 20 to 4 wraps to 24 + 4 − 20 = 8 stops. Equal start and end hours give
            // 0, and the gradient is left unchanged.
            int count = endHour >= startHour ? endHour - startHour : 24 + endHour - startHour;
            if (count <= 0) return;

            // The morning stops are those before hour 12, counted from the start. From 8 to 18
            // gives 10 stops, with 0–3 in the morning colour and 4–9 in the afternoon colour. If
            // noon comes before the start, the value becomes 0 and every stop takes the afternoon
            // colour.
            int noon = Math.Max(0, Math.Min(12, endHour) - startHour);
            // Notifications stay suppressed until the stops and the value range have both been
            // replaced.
            DualColorGradient.SuppressNotifications();
            DualColorGradient.Stops.Clear();
            for (int i = 0; i < count; i++)
            {
                // Stops are spread evenly from 0 to 1. A single stop sits at 0, because the
                // divisor is clamped to at least 1.
                float location = (float)i / Math.Max(count - 1, 1);
                var color = i < noon ? MorningColor.Color : AfternoonColor.Color;
                DualColorGradient.Stops.Add(new GradientStop(location, color));
            }
            DualColorGradient.MinValue.CurrentValue = startHour;
            // The maximum can exceed 23 for wrapped windows; for example, 20 to 4 ends at 27.
            DualColorGradient.MaxValue.CurrentValue = startHour + count - 1;
            DualColorGradient.ResumeNotifications();
        }
    }
}
