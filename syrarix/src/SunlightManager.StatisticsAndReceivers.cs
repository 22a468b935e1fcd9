/*
 * Turns per-sample sunlight results into area-weighted histograms and statistic lists, and keeps
 * per-mesh receiver eligibility masks current. Statistics runs share a generation counter: each
 * new run or clear increments it, and a run only stores its result in LatestStatistics and raises
 * StatisticsUpdated on the Rhino UI thread if its generation is still current, so results from
 * superseded background runs are dropped. Receiver coverage changes are recorded as dirty flags
 * and dirty ids under one lock. Later, EnsureReceiverEligibilityCurrent rebuilds the masks either
 * incrementally by bounding-box overlap or for every mesh, applies them, and re-uploads device
 * buffers. The rest are spacing-change and mesh-registration hooks, plus helpers that send bitmaps
 * with device pointers to device-side display instead of host pixel arrays.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Linq;
using syrarix.Core.Geometry;
using syrarix.UI.Core;
using syrarix.Utils;
using syrarix.Data.Interfaces;
using syrarix.Data.Statistics;
using Newtonsoft.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using SkiaSharp;
using Mesh = Rhino.Geometry.Mesh;

namespace syrarix;

internal partial class SunlightManager : AnalysisManager, ISunlightManager
{
    /// <summary>
    /// Nulls the host pixel array for every mesh that has a device bitmap pointer, walking only the
    /// shorter of the two arrays.
    /// </summary>
    private static void SkipHostBitmapReadbackWherePossible(AnalysisMesh[] analysisMeshes, byte[][] pixelDatas)
    {
        if (analysisMeshes is null || pixelDatas is null)
        {
            return;
        }

        for (var index = 0; index < analysisMeshes.Length && index < pixelDatas.Length; index++)
        {
            var analysisMesh = analysisMeshes[index];
            // A null mesh also clears its slot, because the lifted comparison of a null IntPtr?
            // against IntPtr.Zero is true.
            if (analysisMesh?.DeviceBitmapPtr != IntPtr.Zero)
            {
                pixelDatas[index] = null;
            }
        }
    }

    /// <summary>
    /// Only runs when bitmap interop is enabled. Each chosen mesh loses its host pixel array and is
    /// flagged for device display. A mesh is skipped if it is null, still waits for a geometry
    /// display update, or has no device bitmap. pixelDatas is indexed in parallel with
    /// analysisMeshes, so it must be at least as long.
    /// </summary>
    private static void MarkDeviceBitmapDisplayCandidates(
        AnalysisMesh[] analysisMeshes,
        byte[][] pixelDatas,
        AnalysisMesh[] twoSidedMeshes)
    {
        if (!OptixManager.BitmapInteropEnabled)
        {
            return;
        }

        for (var index = 0; index < analysisMeshes.Length; index++)
        {
            var analysisMesh = analysisMeshes[index];
            if (analysisMesh is null || analysisMesh.HasPendingGeometryDisplayUpdate || analysisMesh.DeviceBitmapPtr == IntPtr.Zero)
            {
                continue;
            }

            // For a two-sided mesh, the back display buffers must be prepared first; if that
            // fails, the mesh keeps its host pixel data and is not marked.
            if (Array.IndexOf(twoSidedMeshes, analysisMesh) >= 0 && !analysisMesh.EnsureBackDeviceDisplayBuffers())
            {
                continue;
            }

            pixelDatas[index] = null;
            analysisMesh.MarkDeviceBitmapDisplayPending();
        }
    }

    /// <summary>
    /// Depends on MarkDeviceBitmapDisplayCandidates having run first, because only meshes already
    /// flagged PendingDeviceBitmapDisplay are taken. Both output arrays are indexed in parallel
    /// with twoSidedMeshes. For each taken mesh the back pixel array is nulled and its back device
    /// pointer is recorded.
    /// </summary>
    private static void MarkBackDeviceBitmapDisplayCandidates(
        AnalysisMesh[] twoSidedMeshes,
        byte[][] backPixelDatas,
        IntPtr[] backDeviceBitmaps)
    {
        for (var index = 0; index < twoSidedMeshes.Length; index++)
        {
            var analysisMesh = twoSidedMeshes[index];
            if (analysisMesh is null || !analysisMesh.PendingDeviceBitmapDisplay || analysisMesh.BackDeviceBitmapPtr == IntPtr.Zero)
            {
                continue;
            }

            backPixelDatas[index] = null;
            backDeviceBitmaps[index] = analysisMesh.BackDeviceBitmapPtr;
            analysisMesh.MarkBackDeviceBitmapDisplayPending();
        }
    }

    /// <summary>
    /// Asks the viewport scheduler for a value-label refresh, passing false.
    /// </summary>
    private static void RedrawViewportAndValueLabel()
    {
        AnalysisViewportUpdateScheduler.RequestValueLabelRefresh(false);
    }

    /// <summary>
    /// A generation of 0 means the caller is unconditional and always counts as current. Any other
    /// value must equal the shared counter, which is read with Volatile because background tasks
    /// and the UI thread both touch it.
    /// </summary>
    private bool IsStatisticsGenerationCurrent(int expectedGeneration)
    {
        return expectedGeneration == 0 || expectedGeneration == Volatile.Read(ref _statisticsComputationGeneration);
    }

    /// <summary>
    /// The generation is checked twice: once before LatestStatistics is nulled, and again on the UI
    /// thread, because a newer run may have started before the queued callback executes.
    /// </summary>
    private void ClearStatistics(int expectedGeneration = 0)
    {
        if (!IsStatisticsGenerationCurrent(expectedGeneration))
        {
            return;
        }

        LatestStatistics = null;

        RhinoApp.InvokeOnUiThread((Delegate)new Action(() =>
        {
            if (IsStatisticsGenerationCurrent(expectedGeneration))
            {
                StatisticsUpdated?.Invoke(this, null);
            }
        }));
    }

    /// <summary>
    /// Incrementing first makes any in-flight computation stale, so its later publish check fails
    /// and it cannot overwrite the cleared state.
    /// </summary>
    private void ClearStatisticsAndInvalidate()
    {
        var generation = Interlocked.Increment(ref _statisticsComputationGeneration);
        ClearStatistics(generation);
    }

    /// <summary>
    /// Each queued run takes a fresh generation. For example, if runs take 5 and then 6, run 5
    /// returns at its start check when it begins after 6 was issued, and it discards its result if
    /// 6 was issued while it was computing.
    /// </summary>
    private void QueueStatisticsComputation()
    {
        var generation = Interlocked.Increment(ref _statisticsComputationGeneration);
        Task.Run(() =>
        {
            if (_isDisposed || !IsStatisticsGenerationCurrent(generation))
            {
                return;
            }

            // The timestamp stays 0 when profiling is off, so no clock read happens on that path.
            var profilingStart = SunlightProfiling.Enabled ? Stopwatch.GetTimestamp() : 0L;
            ComputeStatistics(generation);
            SunlightProfiling.MarkElapsed("on_analysis_completed_compute_statistics_async", profilingStart);
        });
    }

    /// <summary>
    /// Runs synchronously on the calling thread and returns whatever ComputeStatistics left in
    /// LatestStatistics, which is null when it cleared instead.
    /// </summary>
    internal AnalysisStatisticsResult CaptureBakeStatistics()
    {
        ComputeStatisticsNow();
        return LatestStatistics;
    }

    /// <summary>
    /// The increment invalidates pending asynchronous runs. The computation then runs with
    /// generation 0, so it publishes unconditionally.
    /// </summary>
    private void ComputeStatisticsNow()
    {
        Interlocked.Increment(ref _statisticsComputationGeneration);
        ComputeStatistics();
    }

    /// <summary>
    /// Picks the meshes, chooses a mode branch that fills the statistic list and counts, then
    /// packages and publishes an AnalysisStatisticsResult. Every early exit goes through
    /// ClearStatistics with the same generation, so a stale run cannot clear newer results either.
    /// </summary>
    private void ComputeStatistics(int expectedGeneration = 0)
    {
        // Works on one snapshot of the mesh cache for the whole computation.
        var allMeshes = AnalysisMeshesCache;
        if (allMeshes is null || allMeshes.Length == 0)
        {
            ClearStatistics(expectedGeneration);
            return;
        }

        if (!HasValidStatisticsSourceForCurrentMode(allMeshes))
        {
            ClearStatistics(expectedGeneration);
            return;
        }

        // A non-null StatisticsSelection limits statistics to meshes whose Id it contains. An
        // empty selection therefore yields no meshes and clears.
        var meshes = StatisticsSelection is not null
            ? allMeshes.Where(m => StatisticsSelection.Contains(m.Id)).ToArray()
            : allMeshes;

        if (meshes.Length == 0)
        {
            ClearStatistics(expectedGeneration);
            return;
        }

        var statistics = new List<AnalysisStatistic>();
        var bucketValues = Array.Empty<int>();
        var populationBucketCount = 0;
        var populationValidCount = 0;
        string note = null;

        // Mode precedence: shadow overrides planting, and both override season. The energy flag is
        // independent and only changes how the non-shadow, non-planting branch buckets values.
        var shadowModeActive = ShadowMode.Active;
        var multipleColorsModeActive = MultipleColorsMode.Active;

        var energyModeActive = EnergyMode.Active;
        var plantingModeActive = PlantingMode.Active && !shadowModeActive;
        var seasonModeActive = SeasonMode.Active && !shadowModeActive && !plantingModeActive;
        var statisticsVariantKey = GetStatisticsVariantKey(
            shadowModeActive,
            multipleColorsModeActive,
            energyModeActive,
            seasonModeActive,
            plantingModeActive);

        // The shadow and planting builders fill only the statistic list and the valid count, so
        // bucketValues stays empty and populationBucketCount stays 0 in the result.
        if (shadowModeActive)
        {
            var shadowStatsBuilt = multipleColorsModeActive
                ? BuildDualShadowStats(statistics, meshes, out populationValidCount)
                : BuildSingleShadowStats(statistics, meshes, out populationValidCount);
            if (!shadowStatsBuilt)
            {
                ClearStatistics(expectedGeneration);
                return;
            }
        }
        else if (plantingModeActive)
        {
            if (!BuildPlantingStats(statistics, meshes, out populationValidCount))
            {
                ClearStatistics(expectedGeneration);
                return;
            }
        }
        else
        {
            // In the hours and energy branch, the bucket count equals the number of legend colors,
            // so without colors there is nothing to bin.
            if (_colors is null || _colors.Length == 0)
            {
                ClearStatistics(expectedGeneration);
                return;
            }

            populationBucketCount = _colors.Length;
            bucketValues = new int[populationBucketCount];
            var areaValues = new double[populationBucketCount];
            var totalUnitArea = 0.0;
            var displayedUnitArea = 0.0;

            var filterActive = energyModeActive
                ? EnergyGradient.IsFilterActive
                : Gradient.IsFilterActive;
            // Minutes per hours bucket, used by the filter to turn a bucket index into hours.
            var minuteStep = TemporalResolution.CurrentValue;

            // The filter only limits the displayed histograms. The valid count and the full-model
            // area still include filtered-out samples.
            note = filterActive
                ? "Legend filter active. Percentages still refer to the full model."
                : null;

            foreach (var mesh in meshes)
            {
                var core = mesh.CoreMesh;
                if (core is null)
                {
                    continue;
                }

                // Per-sample area used when the mesh has no usable area weights, with Spacing
                // squared passed in as the default (a spacing of 0.5 gives 0.25).
                var fallbackUnitArea = AnalysisAreaWeights.GetFallbackPixelArea(mesh, Spacing * Spacing);
                var validIndexSpan = core.GetValidIndexSpan();
                var validAreaSpan = core.GetValidAreaWeightSpan();
                AccumulateSunlightStats(
                    mesh.LatentMap,
                    validIndexSpan,
                    validAreaSpan,
                    fallbackUnitArea,
                    populationBucketCount,
                    filterActive,
                    energyModeActive,
                    minuteStep,
                    bucketValues,
                    areaValues,
                    ref populationValidCount,
                    ref displayedUnitArea,
                    ref totalUnitArea);

                // Back-face results go into the same histograms with the same indices and weights,
                // so a two-sided mesh adds its sample area twice.
                if (mesh.HasBackResults)
                {
                    AccumulateSunlightStats(
                        mesh.BackLatentMap,
                        validIndexSpan,
                        validAreaSpan,
                        fallbackUnitArea,
                        populationBucketCount,
                        filterActive,
                        energyModeActive,
                        minuteStep,
                        bucketValues,
                        areaValues,
                        ref populationValidCount,
                        ref displayedUnitArea,
                        ref totalUnitArea);
                }
            }

            // No finite, positively weighted sample was found on any selected mesh.
            if (populationValidCount == 0)
            {
                ClearStatistics(expectedGeneration);
                return;
            }

            if (energyModeActive)
            {
                BuildEnergyStats(statistics, areaValues, totalUnitArea, displayedUnitArea);
            }
            else
            {
                BuildSunHoursStats(statistics, areaValues, totalUnitArea, displayedUnitArea);
            }
        }

        // Also covers builders that succeeded but produced no entries.
        if (statistics.Count == 0)
        {
            ClearStatistics(expectedGeneration);
            return;
        }

        var result = new AnalysisStatisticsResult(
            statistics.AsReadOnly(),
            bucketValues,
            populationValidCount,
            populationBucketCount,
            note,
            statisticsVariantKey);

        // Checked after all the work, so a run superseded while computing never replaces newer
        // statistics.
        if (!IsStatisticsGenerationCurrent(expectedGeneration))
        {
            return;
        }

        LatestStatistics = result;

        // Re-checked on the UI thread because the generation can advance between queuing this
        // callback and running it.
        RhinoApp.InvokeOnUiThread((Delegate)new Action(() =>
        {
            if (IsStatisticsGenerationCurrent(expectedGeneration))
            {
                StatisticsUpdated?.Invoke(this, result);
            }
        }));
    }

    /// <summary>
    /// Outside seasonal analysis any cached results are accepted; in seasonal mode a current
    /// seasonal cache is required.
    /// </summary>
    private bool HasValidStatisticsSourceForCurrentMode(AnalysisMesh[] meshes)
    {
        if (!IsSeasonalAnalysisModeActive())
        {
            return true;
        }

        return HasCurrentSeasonalStatisticsSource(meshes);
    }

    /// <summary>
    /// Requires a completed, current seasonal recording and a latent cache aligned index by index
    /// with the meshes passed in. One mesh whose latent length matches its cached entry is enough
    /// to return true.
    /// </summary>
    private bool HasCurrentSeasonalStatisticsSource(AnalysisMesh[] meshes)
    {
        if (!_seasonalAnalysisCompleted || !IsSeasonalRecordingCurrent())
        {
            return false;
        }

        if (meshes is null || meshes.Length == 0 || _seasonalLatentCache is null || _seasonalLatentCache.Length != meshes.Length)
        {
            return false;
        }

        for (var i = 0; i < meshes.Length; i++)
        {
            var analysisMesh = meshes[i];
            var cachedLatent = _seasonalLatentCache[i];
            if (analysisMesh?.LatentMap is not null && cachedLatent is not null && analysisMesh.LatentMap.Length == cachedLatent.Length)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Adds one latent map to the histograms. Every finite sample with a positive weight counts
    /// toward populationValidCount and populationArea. Only samples that pass the legend filter
    /// reach the displayed histograms and displayedArea. areaWeights is indexed by position in
    /// validIndices, not by sample index.
    /// </summary>
    private void AccumulateSunlightStats(
        float[] latent,
        ReadOnlySpan<int> validIndices,
        ReadOnlySpan<float> areaWeights,
        double fallbackArea,
        int bucketCount,
        bool filterActive,
        bool energyModeActive,
        double minuteStep,
        int[] displayedHistogram,
        double[] displayedAreaHistogram,
        ref int populationValidCount,
        ref double populationArea,
        ref double displayedArea)
    {
        if (latent is null || latent.Length == 0 || validIndices.Length == 0 || bucketCount <= 0)
        {
            return;
        }

        // The fallback is used only when the weight span does not match the index span. A
        // non-positive fallback, or one too large for float, becomes 0, and every sample that
        // would use it is then skipped.
        var fallbackWeight = fallbackArea > 0.0 && fallbackArea <= float.MaxValue
            ? (float)fallbackArea
            : 0f;
        var hasSampleWeights = areaWeights.Length == validIndices.Length;

        for (var validIndex = 0; validIndex < validIndices.Length; validIndex++)
        {
            var i = validIndices[validIndex];
            // The unsigned cast rejects negative and too-large indices with one comparison.
            if ((uint)i >= (uint)latent.Length)
            {
                continue;
            }

            var outcome = latent[i];
            // NaN marks a sample with no result.
            if (float.IsNaN(outcome))
            {
                continue;
            }

            var sampleWeight = hasSampleWeights ? areaWeights[validIndex] : fallbackWeight;
            if (float.IsNaN(sampleWeight) || float.IsInfinity(sampleWeight) || sampleWeight <= 0f)
            {
                continue;
            }

            // Hours values are truncated and clamped. With 12 buckets, 7.9 goes to bucket 7, -1
            // goes to 0 and 15 goes to 11. Energy values are rounded against the gradient maximum
            // by EnergyValueToBucket.
            var bucket = energyModeActive
                ? EnergyValueToBucket(outcome, bucketCount)
                : Math.Clamp((int)outcome, 0, bucketCount - 1);

            // Counted before the filter test, so percentages keep referring to the whole model.
            populationValidCount++;
            populationArea += sampleWeight;

            var passesFilter = true;
            if (filterActive)
            {
                // Energy is filtered on its raw value. Hours are filtered on the bucket converted
                // to hours: bucket 8 with a 30-minute step gives 8 × 30 / 60 = 4.0.
                var matchValue = energyModeActive
                    ? outcome
                    : bucket * minuteStep / 60.0;
                passesFilter = energyModeActive
                    ? EnergyGradient.IsValueInFilter(matchValue)
                    : Gradient.IsValueInFilter(matchValue);
            }

            if (!passesFilter)
            {
                continue;
            }

            displayedHistogram[bucket]++;
            displayedAreaHistogram[bucket] += sampleWeight;
            displayedArea += sampleWeight;
        }
    }

    /// <summary>
    /// Key precedence follows the mode precedence in ComputeStatistics. The season flag is already
    /// false there when shadow or planting is active.
    /// </summary>
    private static string GetStatisticsVariantKey(
        bool shadowModeActive,
        bool multipleColorsModeActive,
        bool energyModeActive,
        bool seasonModeActive,
        bool plantingModeActive)
    {
        if (shadowModeActive)
        {
            return multipleColorsModeActive
                ? "sunlight:shadow:dual"
                : "sunlight:shadow:single";
        }

        if (plantingModeActive)
        {
            return "sunlight:planting";
        }

        if (seasonModeActive)
        {
            return energyModeActive
                ? "sunlight:season:energy"
                : "sunlight:season:hours";
        }

        return energyModeActive
            ? "sunlight:energy"
            : "sunlight:hours";
    }

    /// <summary>
    /// The last bucket sits exactly at the gradient maximum: a maximum of 1200 with 5 buckets gives
    /// a width of 1200 / 4 = 300.
    /// </summary>
    private double GetEnergyBucketWidth(int bucketCount)
    {
        if (bucketCount <= 1)
        {
            return GetActiveEnergyGradientMax();
        }

        return GetActiveEnergyGradientMax() / (bucketCount - 1);
    }

    /// <summary>
    /// Rounds to the nearest bucket, with the maximum floored at 1e-6 to avoid division by zero.
    /// With a maximum of 1200 and 5 buckets, 450 gives 1.5, and Math.Round's default to-even
    /// rounding turns that into 2. Values above the maximum clamp to the last bucket, and
    /// non-positive or non-finite values go to 0.
    /// </summary>
    private int EnergyValueToBucket(double energy, int bucketCount)
    {
        if (bucketCount <= 1)
        {
            return 0;
        }

        if (double.IsNaN(energy) || double.IsInfinity(energy) || energy <= 0.0)
        {
            return 0;
        }

        return Math.Clamp(
            (int)Math.Round(energy / Math.Max(GetActiveEnergyGradientMax(), 1e-6) * (bucketCount - 1)),
            0,
            bucketCount - 1);
    }

    /// <summary>
    /// Inverse of EnergyValueToBucket on the same width: bucket 2 of 5 with a maximum of 1200 gives
    /// 600. Out-of-range buckets are clamped first.
    /// </summary>
    private double EnergyBucketToValue(int bucket, int bucketCount)
    {
        if (bucketCount <= 1)
        {
            return 0.0;
        }

        var width = GetEnergyBucketWidth(bucketCount);
        return Math.Clamp(bucket, 0, bucketCount - 1) * width;
    }

    /// <summary>
    /// Only rejects non-positive or non-finite spacing, and reports it as a grid-limit warning. An
    /// accepted value clears any earlier warning.
    /// </summary>
    protected override bool TryValidateSpacingChange(float value, out string failureMessage)
    {
        failureMessage = null;
        if (value <= 0f || float.IsNaN(value) || float.IsInfinity(value))
        {
            failureMessage = "Sunlight resolution must be a finite value greater than zero.";
            ReportSunlightGridLimit(failureMessage, "invalid-spacing");
            return false;
        }

        ResetSunlightGridLimitWarning();
        return true;
    }

    /// <summary>
    /// Records the rejection for profiling and hides the progress indicator shown by the queued or
    /// starting hooks.
    /// </summary>
    protected override void OnSpacingChangeRejected(string failureMessage)
    {
        SunlightProfiling.Mark("spacing_rejected", failureMessage);
        HideResolutionProgress();
    }

    /// <summary>
    /// The queued, starting and applied hooks always log a profiling mark but show progress text
    /// only while the manager is enabled.
    /// </summary>
    protected override void OnSpacingChangeQueued(float value)
    {
        SunlightProfiling.Mark("spacing_queued_hook", $"value={value:R};enabled={Enabled}");
        if (!Enabled)
        {
            return;
        }

        ShowResolutionProgress("Waiting to update analysis resolution");
    }

    protected override void OnSpacingChangeStarting(float value)
    {
        SunlightProfiling.Mark("spacing_starting_hook", $"value={value:R};enabled={Enabled}");
        if (!Enabled)
        {
            return;
        }

        ShowResolutionProgress("Updating analysis resolution");
    }

    protected override void OnSpacingChangeApplied(float value)
    {
        SunlightProfiling.Mark("spacing_applied_hook", $"value={value:R};enabled={Enabled}");
        if (!Enabled)
        {
            return;
        }

        ShowResolutionProgress("Running sunlight analysis");
    }

    /// <summary>
    /// A null mesh passes. A mesh whose grid load cannot be estimated fails with a fixed message.
    /// Otherwise the sunlight budget check decides and writes its own failure message, using a
    /// resolution of 0 when Resolution is null.
    /// </summary>
    protected override bool TryValidateAnalysisMeshRegistration(AnalysisMesh analysisMesh, out string failureMessage)
    {
        failureMessage = null;
        if (analysisMesh is null)
        {
            return true;
        }

        if (!TryGetRegisteredGridLoad(
                analysisMesh,
                out var faces,
                out var estimatedSamples,
                out var hasExactSampleCount))
        {
            failureMessage = "Requested sunlight analysis grid is too large to index safely.";
            return false;
        }

        var analysisResolution = Resolution?.CurrentValue ?? 0d;
        if (!TryValidateSunlightGpuBudget(
                faces,
                estimatedSamples,
                hasExactSampleCount,
                analysisResolution,
                out failureMessage,
                out _))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Before the acceleration structure is built, sample filters are applied with no coverage
    /// mask, because masks are only built later by the eligibility pass.
    /// </summary>
    protected override void PrepareAnalysisMeshForBvh(AnalysisMesh analysisMesh)
    {
        ApplyReceiverEligibilityMask(analysisMesh, null);
    }

    /// <summary>
    /// The visibility mask is taken from the object's properties, not from the mesh geometry.
    /// </summary>
    protected override byte GetOptixVisibilityMask(BaseMesh mesh)
    {
        return ReceiverEligibilityFilter.GetOptixVisibilityMask(GetObjectProperties(mesh.Id));
    }

    /// <summary>
    /// A coverage-dirty mark means every mask will be rebuilt, so the per-id dirty list is cleared
    /// as redundant.
    /// </summary>
    private void MarkReceiverEligibilityDirty(bool coverageDirty)
    {
        lock (_receiverEligibilityLock)
        {
            _receiverEligibilityDirty = true;
            if (coverageDirty)
            {
                _receiverCoverageDirty = true;
                _receiverCoverageDirtyIds.Clear();
            }
        }
    }

    /// <summary>
    /// Records which objects changed so masks can be rebuilt incrementally. A null list forces a
    /// full rebuild, and a list that is empty after dropping Guid.Empty changes nothing.
    /// </summary>
    private void MarkReceiverCoverageDirty(IEnumerable<Guid> ids)
    {
        if (ids is null)
        {
            MarkReceiverEligibilityDirty(true);
            return;
        }

        var normalizedIds = ids
            .Where(id => id != Guid.Empty)
            .ToArray();
        if (normalizedIds.Length == 0)
        {
            return;
        }

        lock (_receiverEligibilityLock)
        {
            // A full rebuild is already pending and covers these ids, so only the apply step needs
            // flagging.
            if (_receiverCoverageDirty)
            {
                _receiverEligibilityDirty = true;
                return;
            }

            // Any terrain id, whether remembered from earlier or from current properties,
            // escalates to a full rebuild.
            if (normalizedIds.Any(id => _receiverTerrainIds.Contains(id) || GetObjectProperties(id).IsTerrain))
            {
                _receiverEligibilityDirty = true;
                _receiverCoverageDirty = true;
                _receiverCoverageDirtyIds.Clear();
                return;
            }

            var queuedAnyCoverageChange = false;
            foreach (var id in normalizedIds)
            {
                // Cached bounds let a mesh that has been removed or stopped participating still be
                // queued, so the area it used to cover is rebuilt. Ids with neither cached bounds
                // nor a current participating mesh are ignored.
                if (_receiverCoverageBounds.ContainsKey(id) ||
                    (TryGetMesh(id, out var mesh) && IsReceiverCoverageParticipant(mesh)))
                {
                    _receiverCoverageDirtyIds.Add(id);
                    queuedAnyCoverageChange = true;
                }
            }

            if (queuedAnyCoverageChange)
            {
                _receiverEligibilityDirty = true;
            }
        }
    }

    /// <summary>
    /// A cover distance of 0 or less, or a tree object, resets sample filters instead of applying
    /// them. A null mask is passed through unchanged, as PrepareAnalysisMeshForBvh does.
    /// </summary>
    private void ApplyReceiverEligibilityMask(AnalysisMesh analysisMesh, byte[] receiverEligibilityMask)
    {
        if (analysisMesh?.CoreMesh is null)
        {
            return;
        }

        if (ReceiverCoverDistance.CurrentValue <= 0.0 ||
            GetObjectProperties(analysisMesh.Id).IsTree)
        {
            analysisMesh.ResetValidSampleFilters();
            return;
        }

        analysisMesh.ApplyValidSampleFilters(
            0f,
            ReceiverDownwardConeEndDegrees,
            receiverEligibilityMask);
    }

    /// <summary>
    /// The tolerance is 0.25% of the spacing, floored at 1e-6; a spacing of 0.5 gives 0.00125.
    /// Passing dirtyBounds and previousMask lets the filter reuse the earlier mask outside the
    /// changed regions.
    /// </summary>
    private byte[] BuildReceiverEligibilityMask(
        AnalysisMesh analysisMesh,
        float sceneMaxZ,
        IReadOnlyList<BoundingBox> dirtyBounds = null,
        byte[] previousMask = null)
    {
        return ReceiverEligibilityFilter.BuildMask(
            OptixManager,
            analysisMesh,
            GetObjectProperties(analysisMesh.Id),
            Math.Max(Spacing * 0.0025f, 1e-06f),
            sceneMaxZ,
            GetReceiverCoverDistanceInSceneUnits(),
            GetReceiverInterMeshContactDistanceInSceneUnits(),
            GetReceiverTerrainBurialToleranceInSceneUnits(),
            dirtyBounds,
            previousMask,
            "Sunlight");
    }

    /// <summary>
    /// Negative cover distances are clamped to 0 before being converted from meters to document
    /// units.
    /// </summary>
    private float GetReceiverCoverDistanceInSceneUnits()
    {
        return (float)ConvertMetersToDocumentUnitsOrDefault(Math.Max(0.0, ReceiverCoverDistance.CurrentValue));
    }

    /// <summary>
    /// The contact distance (0.1 m) and terrain burial tolerance (0.05 m) are fixed and converted
    /// from meters like the cover distance.
    /// </summary>
    private float GetReceiverInterMeshContactDistanceInSceneUnits()
    {
        return (float)ConvertMetersToDocumentUnitsOrDefault(0.1);
    }

    private float GetReceiverTerrainBurialToleranceInSceneUnits()
    {
        return (float)ConvertMetersToDocumentUnitsOrDefault(0.05);
    }

    private bool IsReceiverCoverageParticipant(BaseMesh mesh)
    {
        return mesh is not null && ReceiverEligibilityFilter.IsCoverageParticipant(GetObjectProperties(mesh.Id));
    }

    /// <summary>
    /// The largest of the cover distance, contact distance, burial tolerance and twice the spacing
    /// (at least 0.0001). In meters, with a cover distance of 2 and a spacing of 0.5, that is
    /// max(2, 0.1, 0.05, 1.0) = 2.
    /// </summary>
    private double GetReceiverCoverageInfluenceDistance()
    {
        var coverDistance = GetReceiverCoverDistanceInSceneUnits();
        var contactDistance = GetReceiverInterMeshContactDistanceInSceneUnits();
        var terrainBurialTolerance = GetReceiverTerrainBurialToleranceInSceneUnits();
        var gridPadding = Math.Max(Spacing * 2f, 0.0001f);
        return Math.Max(coverDistance, Math.Max(contactDistance, Math.Max(terrainBurialTolerance, gridPadding)));
    }

    /// <summary>
    /// Refreshes the terrain-id set and the cached coverage bounds for each given mesh. A mesh that
    /// no longer participates, or whose bounds cannot be computed, has its cached bounds removed.
    /// </summary>
    private void UpdateReceiverCoverageBounds(IEnumerable<BaseMesh> meshes)
    {
        if (meshes is null)
        {
            return;
        }

        foreach (var mesh in meshes)
        {
            if (mesh is null)
            {
                continue;
            }

            var properties = GetObjectProperties(mesh.Id);
            if (properties.IsTerrain)
            {
                _receiverTerrainIds.Add(mesh.Id);
            }
            else
            {
                _receiverTerrainIds.Remove(mesh.Id);
            }

            if (ReceiverEligibilityFilter.IsCoverageParticipant(properties) &&
                ReceiverEligibilityFilter.TryGetCoverageBounds(mesh, out var bounds))
            {
                _receiverCoverageBounds[mesh.Id] = bounds;
            }
            else
            {
                _receiverCoverageBounds.Remove(mesh.Id);
            }
        }
    }

    /// <summary>
    /// Only ids that are no longer registered are forgotten; bounds for live meshes stay cached.
    /// </summary>
    private void RemoveReceiverCoverageBounds(IEnumerable<Guid> ids)
    {
        if (ids is null)
        {
            return;
        }

        foreach (var id in ids)
        {
            if (!ContainsKey(id))
            {
                _receiverCoverageBounds.Remove(id);
                _receiverTerrainIds.Remove(id);
            }
        }
    }

    /// <summary>
    /// Returns false when any dirty id has neither cached nor current bounds; the caller then
    /// rebuilds every mask. Otherwise it collects the inflated old and new bounds of each dirty id,
    /// so both the area an object left and the area it now covers count. A participating analysis
    /// mesh is affected if it is itself dirty or its padded bounds intersect any dirty region.
    /// </summary>
    private bool TryGetReceiverCoverageRebuildSet(
        AnalysisMesh[] analysisMeshes,
        IReadOnlyCollection<Guid> dirtyIds,
        out HashSet<Guid> affectedAnalysisIds,
        out List<BoundingBox> dirtyBounds)
    {
        affectedAnalysisIds = new HashSet<Guid>();
        dirtyBounds = new List<BoundingBox>();
        if (analysisMeshes is null || analysisMeshes.Length == 0 || dirtyIds is null || dirtyIds.Count == 0)
        {
            return true;
        }

        // Reuses the caller's set when it already is a HashSet, avoiding a copy.
        var dirtyIdSet = dirtyIds as HashSet<Guid> ?? new HashSet<Guid>(dirtyIds);
        var influenceDistance = GetReceiverCoverageInfluenceDistance();
        foreach (var id in dirtyIdSet)
        {
            var boundsKnown = false;

            if (_receiverCoverageBounds.TryGetValue(id, out var previousBounds) && previousBounds.IsValid)
            {
                dirtyBounds.Add(ReceiverEligibilityFilter.InflateBounds(previousBounds, influenceDistance));
                boundsKnown = true;
            }

            if (TryGetMesh(id, out var currentMesh) &&
                IsReceiverCoverageParticipant(currentMesh) &&
                ReceiverEligibilityFilter.TryGetCoverageBounds(currentMesh, out var currentBounds))
            {
                dirtyBounds.Add(ReceiverEligibilityFilter.InflateBounds(currentBounds, influenceDistance));
                boundsKnown = true;
            }

            if (!boundsKnown)
            {
                return false;
            }
        }

        if (dirtyBounds.Count == 0)
        {
            return true;
        }

        foreach (var analysisMesh in analysisMeshes)
        {
            if (analysisMesh?.CoreMesh is null || !IsReceiverCoverageParticipant(analysisMesh))
            {
                continue;
            }

            if (dirtyIdSet.Contains(analysisMesh.Id))
            {
                affectedAnalysisIds.Add(analysisMesh.Id);
                continue;
            }

            // Prefers the mesh's current bounds and falls back to the cached ones. A mesh with
            // neither is left out of the rebuild.
            if (!ReceiverEligibilityFilter.TryGetCoverageBounds(analysisMesh, out var analysisBounds) &&
                !_receiverCoverageBounds.TryGetValue(analysisMesh.Id, out analysisBounds))
            {
                continue;
            }

            // Both boxes are inflated by the influence distance, so meshes up to about twice that
            // distance apart are treated as interacting.
            var paddedAnalysisBounds = ReceiverEligibilityFilter.InflateBounds(analysisBounds, influenceDistance);
            if (dirtyBounds.Any(dirtyBoundsItem => ReceiverEligibilityFilter.BoundsIntersect(dirtyBoundsItem, paddedAnalysisBounds)))
            {
                affectedAnalysisIds.Add(analysisMesh.Id);
            }
        }

        return true;
    }

    /// <summary>
    /// Full rebuild: every participating analysis mesh gets a new mask against a common scene top
    /// height. The bounds and terrain caches are then rebuilt from base and analysis meshes, so
    /// later incremental passes compare against the current geometry.
    /// </summary>
    private void RebuildReceiverCoverageMasks(AnalysisMesh[] analysisMeshes)
    {
        _receiverEligibilityMasks.Clear();
        if (analysisMeshes is null || analysisMeshes.Length == 0)
        {
            return;
        }

        var sceneMaxZ = ReceiverEligibilityFilter.GetAttachedSceneMaxZ(BaseMeshesCache, analysisMeshes);
        foreach (var analysisMesh in analysisMeshes)
        {
            if (analysisMesh?.CoreMesh is null || !IsReceiverCoverageParticipant(analysisMesh))
            {
                continue;
            }

            _receiverEligibilityMasks[analysisMesh.Id] = BuildReceiverEligibilityMask(analysisMesh, sceneMaxZ);
        }

        _receiverCoverageBounds.Clear();
        _receiverTerrainIds.Clear();
        UpdateReceiverCoverageBounds(BaseMeshesCache.Cast<BaseMesh>().Concat(analysisMeshes));
    }

    /// <summary>
    /// Returns false only when the affected set cannot be worked out. If nothing is affected, it
    /// only prunes cache entries for deleted ids. Otherwise it rebuilds the affected masks from
    /// their previous masks and the dirty regions, refreshes cached bounds for dirty and affected
    /// meshes, and then prunes deleted ids.
    /// </summary>
    private bool TryRebuildReceiverCoverageMasks(
        AnalysisMesh[] analysisMeshes,
        IReadOnlyCollection<Guid> dirtyIds,
        out HashSet<Guid> affectedAnalysisIds)
    {
        affectedAnalysisIds = null;
        if (!TryGetReceiverCoverageRebuildSet(analysisMeshes, dirtyIds, out affectedAnalysisIds, out var dirtyBounds))
        {
            return false;
        }

        var dirtyIdSet = dirtyIds as HashSet<Guid> ?? new HashSet<Guid>(dirtyIds);
        if (affectedAnalysisIds.Count == 0)
        {
            RemoveReceiverCoverageBounds(dirtyIdSet);
            return true;
        }

        var sceneMaxZ = ReceiverEligibilityFilter.GetAttachedSceneMaxZ(BaseMeshesCache, analysisMeshes);
        foreach (var analysisMesh in analysisMeshes)
        {
            if (analysisMesh?.CoreMesh is null ||
                !IsReceiverCoverageParticipant(analysisMesh) ||
                !affectedAnalysisIds.Contains(analysisMesh.Id))
            {
                continue;
            }

            _receiverEligibilityMasks.TryGetValue(analysisMesh.Id, out var previousMask);
            _receiverEligibilityMasks[analysisMesh.Id] = BuildReceiverEligibilityMask(
                analysisMesh,
                sceneMaxZ,
                dirtyBounds,
                previousMask);
        }

        // Copied to a local because an out parameter cannot be captured by the lambda below.
        var affectedIds = affectedAnalysisIds;
        UpdateReceiverCoverageBounds(BaseMeshesCache.Cast<BaseMesh>()
            .Concat(analysisMeshes)
            .Where(mesh => dirtyIdSet.Contains(mesh.Id) || affectedIds.Contains(mesh.Id)));
        RemoveReceiverCoverageBounds(dirtyIdSet);
        return true;
    }

    /// <summary>
    /// Takes the eligibility lock so dirty marks cannot change while the core runs; the core itself
    /// assumes the lock is held.
    /// </summary>
    private void EnsureReceiverEligibilityCurrent()
    {
        lock (_receiverEligibilityLock)
        {
            EnsureReceiverEligibilityCurrentCore();
        }
    }

    /// <summary>
    /// Does nothing when nothing is dirty, and drops all masks and caches when there are no
    /// analysis meshes. Otherwise it runs a full or incremental mask rebuild, applies masks, and
    /// re-uploads device buffers. Dirty state is cleared only after all meshes are processed.
    /// </summary>
    private void EnsureReceiverEligibilityCurrentCore()
    {
        var profilingEnabled = SunlightProfiling.Enabled;
        var eligibilityStart = profilingEnabled ? Stopwatch.GetTimestamp() : 0L;
        if (!_receiverEligibilityDirty && !_receiverCoverageDirty && _receiverCoverageDirtyIds.Count == 0)
        {
            return;
        }

        SunlightProfiling.Mark(
            "receiver_eligibility_start",
            $"dirty={_receiverEligibilityDirty};coverageDirty={_receiverCoverageDirty};dirtyIds={_receiverCoverageDirtyIds.Count}");

        var analysisMeshes = AnalysisMeshesCache;
        if (analysisMeshes is null || analysisMeshes.Length == 0)
        {
            _receiverEligibilityDirty = false;
            _receiverCoverageDirty = false;
            _receiverCoverageDirtyIds.Clear();
            _receiverEligibilityMasks.Clear();
            _receiverCoverageBounds.Clear();
            _receiverTerrainIds.Clear();
            SunlightProfiling.MarkElapsed("receiver_eligibility_end_empty", eligibilityStart);
            return;
        }

        // Eligibility dirty with no coverage change, for example after
        // MarkReceiverEligibilityDirty(false), re-applies the existing masks to every mesh without
        // rebuilding any.
        var applyAll = _receiverEligibilityDirty && !_receiverCoverageDirty && _receiverCoverageDirtyIds.Count == 0;
        HashSet<Guid> affectedAnalysisIds = null;
        if (_receiverCoverageDirty)
        {
            var rebuildStart = profilingEnabled ? Stopwatch.GetTimestamp() : 0L;
            RebuildReceiverCoverageMasks(analysisMeshes);
            SunlightProfiling.MarkElapsed("receiver_eligibility_rebuild_all_masks", rebuildStart, $"meshes={analysisMeshes.Length}");
            applyAll = true;
        }
        else if (_receiverCoverageDirtyIds.Count > 0)
        {
            var dirtyIds = _receiverCoverageDirtyIds.ToArray();
            var rebuildStart = profilingEnabled ? Stopwatch.GetTimestamp() : 0L;
            // If the incremental rebuild cannot bound a change, every mask is rebuilt and applied
            // instead.
            if (!TryRebuildReceiverCoverageMasks(analysisMeshes, dirtyIds, out affectedAnalysisIds))
            {
                RebuildReceiverCoverageMasks(analysisMeshes);
                applyAll = true;
            }
            SunlightProfiling.MarkElapsed(
                "receiver_eligibility_rebuild_dirty_masks",
                rebuildStart,
                $"meshes={analysisMeshes.Length};dirtyIds={dirtyIds.Length};affected={affectedAnalysisIds?.Count ?? -1};applyAll={applyAll}");
        }

        var maskApplyTicks = 0L;
        var gpuUpdateTicks = 0L;
        var updatedMeshCount = 0;
        foreach (var analysisMesh in analysisMeshes)
        {
            // After a successful incremental rebuild, only the affected meshes are re-applied and
            // uploaded.
            if (!applyAll && affectedAnalysisIds is not null && !affectedAnalysisIds.Contains(analysisMesh.Id))
            {
                continue;
            }

            // A mesh without a stored mask gets null, which ApplyReceiverEligibilityMask passes
            // straight to the sample filters.
            _receiverEligibilityMasks.TryGetValue(analysisMesh.Id, out var receiverEligibilityMask);
            var applyStart = profilingEnabled ? Stopwatch.GetTimestamp() : 0L;
            ApplyReceiverEligibilityMask(analysisMesh, receiverEligibilityMask);
            if (profilingEnabled)
            {
                maskApplyTicks += Stopwatch.GetTimestamp() - applyStart;
            }

            // Meshes whose EngineId is uint.MaxValue have their filters applied on the host but
            // get no device buffer update.
            if (analysisMesh.EngineId == uint.MaxValue)
            {
                continue;
            }

            var gpuStart = profilingEnabled ? Stopwatch.GetTimestamp() : 0L;
            // The device update returns replacement pointers, which are stored under the mesh's
            // DeviceBufferSync lock so other users of those pointers never see a partial swap.
            lock (analysisMesh.DeviceBufferSync)
            {
                (analysisMesh.DeviceSamplePointsPtr, analysisMesh.DeviceValidIndicesPtr, analysisMesh.DeviceBitmapPtr, analysisMesh.DeviceLatentPtr) = OptixManager.UpdateDeviceBuffers(
                    analysisMesh.CoreMesh,
                    analysisMesh.BitmapWidth,
                    analysisMesh.BitmapHeight,
                    analysisMesh.DeviceSamplePointsPtr,
                    analysisMesh.DeviceValidIndicesPtr,
                    analysisMesh.DeviceBitmapPtr,
                    analysisMesh.DeviceLatentPtr);
            }

            if (profilingEnabled)
            {
                gpuUpdateTicks += Stopwatch.GetTimestamp() - gpuStart;
            }

            updatedMeshCount++;
        }

        if (profilingEnabled)
        {
            SunlightProfiling.Mark(
                "receiver_eligibility_apply_totals",
                $"meshes={updatedMeshCount};applyMs={SunlightProfiling.TicksToMs(maskApplyTicks):0.000};gpuMs={SunlightProfiling.TicksToMs(gpuUpdateTicks):0.000}");
        }

        // Cleared last, so an early return or exception above leaves the work marked dirty.
        _receiverEligibilityDirty = false;
        _receiverCoverageDirty = false;
        _receiverCoverageDirtyIds.Clear();
        SunlightProfiling.MarkElapsed(
            "receiver_eligibility_end",
            eligibilityStart,
            $"meshes={analysisMeshes.Length};processed={updatedMeshCount}");
    }

    /// <summary>
    /// Only grid-limit exceptions cancel the rest of a registration batch.
    /// </summary>
    protected override bool ShouldCancelMeshRegistrationBatch(Exception ex)
    {
        return TryGetGridLimitException(ex, out _);
    }

    /// <summary>
    /// Every registration batch forces a full coverage rebuild and clears any earlier grid-limit
    /// warning before new meshes are validated.
    /// </summary>
    protected override void OnMeshRegistrationStarting()
    {
        MarkReceiverEligibilityDirty(true);
        ResetSunlightGridLimitWarning();
    }
}
