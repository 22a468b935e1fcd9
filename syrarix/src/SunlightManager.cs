using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Eto.Forms;
using Eto.Drawing;
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Utils;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.DocObjects.Tables;
using Rhino.Render;
using Rhino.UI;
using Vortice.Direct3D;

namespace syrarix
{
    using Vector3f = syrarix.Core.Geometry.Vector3f;
    internal partial class SunlightManager : AnalysisManager, ISunlightManager
    {
        /// <summary>
        /// Sizing constants for GPU memory. The byte values are built from long factors, so 64L *
        /// 1024L * 1024L gives 64 MiB without int overflow.
        /// </summary>
        private const double SunlightGpuHeadroomTotalFraction = 0.03;
        private const long SunlightMinGpuHeadroomBytes = 64L * 1024L * 1024L;
        private const long SunlightDenseResidentGpuBytesPerPixel = 6L;
        private const long SunlightResidentGpuBytesPerValidSample = 16L;
        private const long SunlightTemporaryGpuBytesPerValidSample = 56L;
        private const long SunlightReadbackScratchGpuBytes = 64L * 1024L * 1024L;
        private const string SunlightDebugInfoHeader = "\n\nDebug info:\n";
        private const int SolarDateYear = 2020;
        private const int WeatherDateYear = 2001;
        private const int TregenzaSkyPatchCount = 145;
        private const float ReceiverDownwardConeStartDegrees = 0f;
        private const float ReceiverDownwardConeEndDegrees = 30f;
        private volatile bool _resolutionProgressActive;
        private volatile bool _displayPrewarmRequested;

        private bool _reportShadowHourUnclamped;
        /// <summary>
        /// The setter calls UpdateShadowHourConstraints only when the value actually changes, so
        /// assigning the same value twice does no recomputation.
        /// </summary>
        internal bool ReportShadowHourUnclamped
        {
            get => _reportShadowHourUnclamped;
            set
            {
                if (_reportShadowHourUnclamped == value) return;
                _reportShadowHourUnclamped = value;
                UpdateShadowHourConstraints();
            }
        }

        /// <summary>
        /// Frame budgets and work-item thresholds read by ComputeSeasonalRenderStride. Heavier
        /// analyses get smaller budgets, which means more days per preview frame.
        /// </summary>
        private const int SeasonalPreviewFrameBudget = 96;
        private const int SeasonalHeavyPreviewFrameBudget = 72;
        private const int SeasonalVeryHeavyPreviewFrameBudget = 48;
        private const long SeasonalHeavyWorkItemThreshold = 250_000_000L;
        private const long SeasonalVeryHeavyWorkItemThreshold = 1_500_000_000L;

        /// <summary>
        /// Returns the field itself, not a copy, so callers that add or remove ids change the
        /// manager's own exclusion set.
        /// </summary>
        public HashSet<Guid> CreaseEdgeExcludedIds => _creaseEdgeExcludedIds;
        public override FeatureName FeatureName => FeatureName.Sunlight;

        int _statisticsComputationGeneration;
        private int _counter;
        private Vector3f[] _sunVectors;
        private float[] _sunEnergyWeights;
        private float[] _plantingSolarHours;
        private byte[] _plantingCategoryLut;
        private Vector3f _sunVector;
        private System.Drawing.Color[] _colors;
        private const int _energyGradientStops = 11;
        private const int EnergyColorLutSize = 1024;
        private double _totalClearSkyEnergy;
        private int _numMorningDirections;
        private bool _pendingSunVectorsUpdate;
        private bool _pendingColorsUpdate;
        private bool _recolorizeOnly;
        private List<GradientStop> _baseGradientStops;
        private List<GradientStop> _baseEnergyGradientStops;
        private double _seasonalMaxHours;
        private double _seasonalMaxEnergy;
        private double[] _annualDailyEnergyCache;
        private string _annualDailyEnergyCacheKey;
        private int _seasonalForecastGeneration;
        private bool _applyingSeasonalForecast;
        private string _seasonalRecordingSignature;
        private float[][] _seasonalLatentCache;
        private float[][] _seasonalBackLatentCache;
        private Vector3f[] _seasonalResultSunVectors;
        private float[] _seasonalResultEnergyWeights;
        private System.Drawing.Color[] _seasonalResultColors;
        private double _seasonalResultEnergy;
        private int _scrubRestoreQueued;
        private int _seasonalTotalVectors;
        private List<byte[][]> _daySnapshots;
        private List<byte[][]> _dayBackSnapshots;
        private bool _isScrubbing;
        private bool _isLiveFollowing;
        /// <summary>
        /// These seasonal-run flags are volatile so a write on one thread is seen by readers on
        /// others without a lock. TryRecolorCompletedSeasonalResults relies on
        /// _seasonalAnalysisCompleted and _seasonalAnalysisInProgress to decide whether stored
        /// results can be repainted.
        /// </summary>
        private volatile bool _seasonalAnalysisInProgress;
        private volatile bool _seasonalAnalysisStopRequested;
        private volatile bool _seasonalAnalysisPauseRequested;
        private volatile bool _seasonalAnalysisPaused;
        private volatile bool _seasonalAnalysisCompleted;
        private volatile bool _seasonalAnalysisStartRequested;
        private volatile bool _seasonalResumeRequested;
        private volatile bool _isDisposed;
        private CancellationTokenSource _seasonalAnalysisCts;
        private int _seasonalResumeStartIndex;
        private byte[] _shadowPixelBuffer;
        private float[] _shadowDepthBuffer;
        private float[] _shadowCombinedBuffer;
        private bool _shadowInteropRegistered;
        private bool _shadowInteropUnavailable;
        private int _shadowInteropWidth;
        private int _shadowInteropHeight;
        private bool _resolutionEditActive;
        private bool _resolutionEditPending;
        private bool _rhinoSunSync;
        private bool _snapHoursOnDateChange;
        private bool _updatingTimeBindingConstraints;
        private bool _suppressTimeAnalysis;
        private Stopwatch _stopwatch;
        private const double SeasonalBaselineHoursPerDay = 12d;

        /// <summary>
        /// In each select/add command pair below, the bool passed to Execute is false for the
        /// select variant and true for the add variant. Each command runs through
        /// RunWithRhinoFocus.
        /// </summary>
        [AiTool(
            "Prompts the user to select primary sunlight analysis surfaces in the Rhino viewport. Analysis objects receive and display sunlight results. Interactive.")]
        public void SelectAnalysisObjects() => ExtensionMethods.RunWithRhinoFocus(() => Commands.SyrarixAddAnalysisGeometry.Execute(this, false));

        [AiTool("Prompts the user to add primary sunlight analysis surfaces in the Rhino viewport. Use this for generic add objects/add geometry requests because analysis objects receive and display results. Interactive.")]
        public void AddAnalysisObjects() => ExtensionMethods.RunWithRhinoFocus(() => Commands.SyrarixAddAnalysisGeometry.Execute(this, true));

        [AiTool("Prompts the user to remove selected primary result surfaces from the current sunlight analysis in the Rhino viewport. Interactive.")]
        public void RemoveAnalysisObjects() => ExtensionMethods.RunWithRhinoFocus(() => Commands.SyrarixRemoveGeometry.RemoveAnalysis(this));

        public void ClearAnalysisObjects()
        {
            // Display overrides are cleared while the analysis meshes still exist.
            // RefreshConduitEnabled runs last, so it sees the emptied mesh set.
            ClearAnalysisMeshDisplayOverrides();
            ClearAnalysisMeshes();
            RefreshConduitEnabled();
        }

        [AiTool(
            "Prompts the user to select secondary shading context geometry in the Rhino viewport. Context objects cast shadows or obstruct sunlight but do not display analysis results. Interactive.")]
        public void SelectContextObjects() => ExtensionMethods.RunWithRhinoFocus(() => Commands.SyrarixAddContextGeometry.Execute(this, false));

        [AiTool("Prompts the user to add secondary shading context geometry to the current sunlight analysis. Use only for surrounding buildings, obstructions, or shadow casters that should not show results. Interactive.")]
        public void AddContextObjects() => ExtensionMethods.RunWithRhinoFocus(() => Commands.SyrarixAddContextGeometry.Execute(this, true));

        [AiTool("Prompts the user to remove selected secondary shading context objects from the current sunlight analysis. These objects cast shadows but do not display results. Interactive.")]
        public void RemoveContextObjects() => ExtensionMethods.RunWithRhinoFocus(() => Commands.SyrarixRemoveGeometry.RemoveContext(this));

        public void ClearContextObjects()
        {
            ClearBaseMeshes();
            RefreshConduitEnabled();
        }

        [AiTool("Sets currently selected Rhino objects as sunlight shadow focus objects. Focus objects highlight shadows from specific objects in single-shadow mode and do not replace the primary analysis objects. Interactive.")]
        public void SetSelectedObjects() => ExtensionMethods.RunWithRhinoFocus(() => Commands.SyrarixSetSelected.Execute(this, false));

        [AiTool("Prompts the user to add sunlight shadow focus objects. Use this when the user asks to add focus objects or highlight shadows from a specific object. Interactive.")]
        public void AddSelectedObjects() => ExtensionMethods.RunWithRhinoFocus(() => Commands.SyrarixSetSelected.Execute(this, true));

        [AiTool("Prompts the user to remove selected sunlight shadow focus objects. Focus objects only control highlighted shadows in single-shadow mode. Interactive.")]
        public void RemoveSelectedObjects() => ExtensionMethods.RunWithRhinoFocus(() => Commands.SyrarixRemoveGeometry.RemoveSelected(this));

        /// <summary>
        /// Passing an empty collection replaces the focus selection with nothing, rather than
        /// removing ids one by one.
        /// </summary>
        public void ClearSelectedObjects() => UpdateShadowSelection([]);

        public void SelectStatisticsArea() => ExtensionMethods.RunWithRhinoFocus(() => Commands.SyrarixSelectStatsArea.Execute(this));

        public void ClearStatisticsSelection()
        {
            // Statistics are recomputed immediately with ComputeStatisticsNow instead of being
            // queued, so the shown figures follow the cleared selection straight away.
            StatisticsSelection = null;
            ComputeStatisticsNow();
        }

        internal void UpdateStatisticsSelection(HashSet<Guid> guids)
        {
            StatisticsSelection = guids;
            ComputeStatisticsNow();
        }

        static AnalysisMesh[] GetTwoSidedMeshes(AnalysisMesh[] meshes)
        {
            return meshes.Where(m => m.SupportsTwoSidedResults).ToArray();
        }

        static void ClearBackResults(AnalysisMesh[] meshes)
        {
            if (meshes == null) return;

            foreach (var mesh in meshes)
                mesh.ClearBackResults();
        }

        /// <summary>
        /// Builds parallel arrays with one slot per mesh for an occlusion pass. Results are written
        /// into the inactive front or back buffer, and the active buffer stays on screen until
        /// PublishCompletedAnalysisBuffers swaps them. A mesh without that buffer aborts the whole
        /// preparation with an exception. sampleTransforms stays null unless some mesh has a
        /// non-identity LiveAnalysisXform; in that case it holds 12 floats per mesh. For example,
        /// with 3 meshes where only mesh 1 moved, it has 36 floats and only entries 12 to 23 differ
        /// from identity.
        /// </summary>
        static void PrepareOcclusionInputs(
            AnalysisMesh[] meshes,
            bool backSide,
            out CoreMesh[] coreMeshes,
            out byte[][] pixelDatas,
            out int[] widths,
            out int[] heights,
            out IntPtr[] deviceBitmaps,
            out IntPtr[] deviceValidPoints,
            out IntPtr[] deviceValidIndices,
            out uint[] instanceIds,
            out float[] sampleTransforms)
        {
            coreMeshes = new CoreMesh[meshes.Length];
            pixelDatas = new byte[meshes.Length][];
            widths = new int[meshes.Length];
            heights = new int[meshes.Length];
            deviceBitmaps = new IntPtr[meshes.Length];
            deviceValidPoints = new IntPtr[meshes.Length];
            deviceValidIndices = new IntPtr[meshes.Length];
            instanceIds = new uint[meshes.Length];
            sampleTransforms = null;

            for (int i = 0; i < meshes.Length; i++)
            {
                var mesh = meshes[i];
                coreMeshes[i] = mesh.CoreMesh;
                pixelDatas[i] = backSide ? mesh.GetInactiveBackBuffer() : mesh.GetInactiveBuffer();
                if (pixelDatas[i] == null)
                {
                    throw new InvalidOperationException(backSide
                        ? "Back-side analysis buffer is unavailable."
                        : "Front-side analysis buffer is unavailable.");
                }

                widths[i] = mesh.BitmapWidth;
                heights[i] = mesh.BitmapHeight;
                deviceBitmaps[i] = mesh.DeviceBitmapPtr;
                deviceValidPoints[i] = mesh.DeviceSamplePointsPtr;
                deviceValidIndices[i] = mesh.DeviceValidIndicesPtr;
                instanceIds[i] = mesh.EngineId;

                if (mesh.LiveAnalysisXform != Transform.Identity)
                {
                    // The array is allocated on the first moved mesh and pre-filled with
                    // identities, so meshes before and after it still get valid transforms.
                    sampleTransforms ??= CreateIdentitySampleTransforms(meshes.Length);
                    Array.Copy(
                        mesh.ToSceneTransform3x4(mesh.LiveAnalysisXform),
                        0,
                        sampleTransforms,
                        i * 12,
                        12);
                }
            }
        }

        static float[] CreateIdentitySampleTransforms(int meshCount)
        {
            // Holds one 3x4 row-major matrix per mesh. Offsets 0, 5 and 10 are the diagonal (row 0
            // column 0, row 1 column 1, row 2 column 2), and the translation column stays zero.
            // The checked multiply throws rather than wrapping for a huge mesh count.
            float[] transforms = new float[checked(meshCount * 12)];
            for (int i = 0; i < meshCount; i++)
            {
                int offset = i * 12;
                transforms[offset] = 1f;
                transforms[offset + 5] = 1f;
                transforms[offset + 10] = 1f;
            }
            return transforms;
        }

        /// <summary>
        /// Converts per-sample hit counts into a sky-visible count per pixel. The compact arrays
        /// hold every mesh's valid samples back to back, and meshValidCounts[i] says how many
        /// belong to mesh i. validOffset walks through them, and validIndicesOut maps each compact
        /// sample to its pixel in that mesh. ValidPointCount is written only on the front-side
        /// pass, so a later back-side pass does not overwrite it.
        /// </summary>
        static void ApplyExposureLatentMaps(
            AnalysisMesh[] meshes,
            int[] widths,
            int[] heights,
            uint[] meshValidCounts,
            uint[] validIndicesOut,
            uint[] hitCounts,
            int numDirections,
            bool backSide)
        {
            if (meshes == null ||
                widths == null ||
                heights == null ||
                meshValidCounts == null ||
                validIndicesOut == null ||
                hitCounts == null)
                return;
            if (meshValidCounts.Length == 0 || validIndicesOut.Length == 0 || hitCounts.Length == 0)
                return;

            int validOffset = 0;
            for (int i = 0; i < meshes.Length; i++)
            {
                int pixelCount = checked(widths[i] * heights[i]);
                // A meshValidCounts array shorter than meshes gives the remaining meshes zero
                // samples instead of failing.
                int validCount = i < meshValidCounts.Length ? (int)meshValidCounts[i] : 0;
                if (!backSide)
                    meshes[i].ValidPointCount = validCount;

                // A mesh with an empty bitmap still consumes its samples from the offset, so the
                // following meshes stay aligned with the compact arrays.
                if (pixelCount <= 0)
                {
                    validOffset += Math.Max(0, validCount);
                    continue;
                }

                float[] latentMap = backSide ? meshes[i].BackLatentMap : meshes[i].LatentMap;
                // The existing map is reused when its size still matches, which avoids a fresh
                // allocation on every pass.
                if (latentMap == null || latentMap.Length != pixelCount)
                    latentMap = new float[pixelCount];

                // NaN marks pixels that have no valid sample. RecolorBitmapFromLatentMap skips
                // NaN, so those texels stay cleared.
                Array.Fill(latentMap, float.NaN);
                if (validCount <= 0)
                {
                    if (backSide)
                        meshes[i].BackLatentMap = latentMap;
                    else
                        meshes[i].LatentMap = latentMap;
                    validOffset += Math.Max(0, validCount);
                    continue;
                }
                for (int sample = 0; sample < validCount; sample++)
                {
                    int compactIndex = validOffset + sample;
                    // If the compact arrays run short, the rest of this mesh's samples are
                    // dropped. validOffset is still advanced by the full validCount afterwards.
                    if (compactIndex >= validIndicesOut.Length || compactIndex >= hitCounts.Length)
                        break;

                    int pixelIndex = (int)validIndicesOut[compactIndex];
                    // The unsigned comparison rejects negative indices and indices past the end in
                    // a single test.
                    if ((uint)pixelIndex >= (uint)pixelCount)
                        continue;

                    // The hit count is subtracted from the direction total and clamped. With 100
                    // directions and 30 hits the pixel gets 70, and a count above 100 gives 0
                    // rather than a negative value.
                    int skyHits = numDirections - (int)hitCounts[compactIndex];
                    latentMap[pixelIndex] = Math.Clamp(skyHits, 0, numDirections);
                }

                if (backSide)
                    meshes[i].BackLatentMap = latentMap;
                else
                    meshes[i].LatentMap = latentMap;
                validOffset += validCount;
            }
        }

        /// <summary>
        /// Allocates one lit-mask buffer covering every sample of every mesh for planting classification.
        /// <paramref name="wordsPerSample"/> is the number of mask words per sample.
        /// </summary>
        static uint[] CreatePlantingSampleBuffer(
            int[] widths,
            int[] heights,
            int wordsPerSample = 1)
        {
            // Sized from full width times height, not from valid counts, and summed in long.
            // Negative products count as zero. For example, widths {4,2}, heights {3,5} and two
            // words per sample give (12+10)*2 = 44 words. A zero total returns the shared empty
            // array.
            long totalSamples = 0;
            for (int i = 0; i < widths.Length; i++)
                totalSamples += Math.Max(0L, (long)widths[i] * heights[i]);

            long totalLength = checked(totalSamples * Math.Max(0, wordsPerSample));
            return totalLength > 0 ? new uint[totalLength] : Array.Empty<uint>();
        }

        /// <summary>
        /// Classifies each valid sample for planting from its lit-mask words and stores the
        /// category as the pixel's latent value. It also copies the sample's mask into a
        /// pixel-indexed mask map on the mesh. The same compact-offset walk as the exposure helpers
        /// keeps samples aligned with meshes. The mask words, solar hours and step hours are stored
        /// on each mesh, so later code can read the per-pixel masks.
        /// </summary>
        static void ApplyPlantingLatentMaps(
            AnalysisMesh[] meshes,
            int[] widths,
            int[] heights,
            uint[] meshValidCounts,
            uint[] validIndicesOut,
            uint[] litMask,
            int maskWords,
            uint[] coverHits,
            byte[] categoryLut,
            float[] solarHours,
            float stepHours,
            bool backSide)
        {
            if (meshes == null ||
                widths == null ||
                heights == null ||
                meshValidCounts == null ||
                validIndicesOut == null ||
                litMask == null ||
                coverHits == null)
                return;
            // coverHits and litMask are not length-checked here. Each sample is checked against
            // them inside the loop instead.
            if (meshValidCounts.Length == 0 || validIndicesOut.Length == 0)
                return;

            // sunCount tells the classifier how many mask bits are meaningful. A null solarHours
            // gives zero.
            int sunCount = solarHours != null ? solarHours.Length : 0;
            // Both classifier thresholds depend only on stepHours, so they are computed once for
            // the whole call rather than per sample.
            int maxBridgedDarkSteps =
                syrarix.Core.PlantingClassifier.GetMaxBridgedDarkSteps(stepHours);
            int mixedMinLitSteps =
                syrarix.Core.PlantingClassifier.GetMixedMinLitSteps(stepHours);

            int validOffset = 0;
            for (int i = 0; i < meshes.Length; i++)
            {
                int pixelCount = checked(widths[i] * heights[i]);
                int validCount = i < meshValidCounts.Length ? (int)meshValidCounts[i] : 0;
                if (!backSide)
                    meshes[i].ValidPointCount = validCount;

                if (pixelCount <= 0)
                {
                    validOffset += Math.Max(0, validCount);
                    continue;
                }

                float[] latentMap = backSide ? meshes[i].BackLatentMap : meshes[i].LatentMap;
                if (latentMap == null || latentMap.Length != pixelCount)
                    latentMap = new float[pixelCount];

                Array.Fill(latentMap, float.NaN);
                // The mask map stores maskWords words per pixel. A reused map is cleared, so
                // pixels without a valid sample end up with no lit bits.
                int maskLength = checked(pixelCount * Math.Max(0, maskWords));
                uint[] maskMap = backSide ? meshes[i].BackPlantingLitMaskMap : meshes[i].PlantingLitMaskMap;
                if (maskMap == null || maskMap.Length != maskLength)
                    maskMap = maskLength > 0 ? new uint[maskLength] : Array.Empty<uint>();
                else
                    Array.Clear(maskMap);

                for (int sample = 0; sample < validCount; sample++)
                {
                    int compactIndex = validOffset + sample;
                    // The long cast keeps the end-of-mask check from overflowing. For example,
                    // compactIndex 9 with 2 words per sample needs litMask to hold at least 20
                    // words.
                    if (compactIndex >= validIndicesOut.Length ||
                        compactIndex >= coverHits.Length ||
                        (maskWords > 0 && (long)(compactIndex + 1) * maskWords > litMask.Length))
                        break;

                    int pixelIndex = (int)validIndicesOut[compactIndex];
                    if ((uint)pixelIndex >= (uint)pixelCount)
                        continue;

                    // Category 2 is the default used when there are no mask words, because the
                    // classifier is then never called.
                    byte category = 2;
                    bool anySun = false;
                    if (maskWords > 0)
                    {
                        var mask = litMask.AsSpan(compactIndex * maskWords, maskWords);
                        category = syrarix.Core.PlantingClassifier.ClassifyLitMask(
                            mask,
                            sunCount,
                            categoryLut,
                            maxBridgedDarkSteps,
                            mixedMinLitSteps);
                        anySun = syrarix.Core.PlantingClassifier.HasAnySun(mask, sunCount);
                        mask.CopyTo(maskMap.AsSpan(pixelIndex * maskWords, maskWords));
                    }

                    // A sample still in category 2 that has no sun and a zero cover count is moved
                    // to category 3.
                    if (category == 2 &&
                        !anySun &&
                        coverHits[compactIndex] == 0)
                    {
                        category = 3;
                    }

                    latentMap[pixelIndex] = category;
                }

                if (backSide)
                {
                    meshes[i].BackLatentMap = latentMap;
                    meshes[i].BackPlantingLitMaskMap = maskMap;
                }
                else
                {
                    meshes[i].LatentMap = latentMap;
                    meshes[i].PlantingLitMaskMap = maskMap;
                }
                // These values are set on every mesh on both passes. All meshes share the same
                // solarHours array reference.
                meshes[i].PlantingLitMaskWords = maskWords;
                meshes[i].PlantingSolarHours = solarHours;
                meshes[i].PlantingStepHours = stepHours;

                validOffset += validCount;
            }
        }

        /// <summary>
        /// Drops the per-pixel lit masks and their metadata from each mesh. Latent maps and
        /// PlantingStepHours are left as they are, and null meshes are skipped.
        /// </summary>
        static void ClearPlantingLitMasks(AnalysisMesh[] meshes)
        {
            if (meshes == null)
                return;
            foreach (var mesh in meshes)
            {
                if (mesh == null)
                    continue;
                mesh.PlantingLitMaskMap = null;
                mesh.BackPlantingLitMaskMap = null;
                mesh.PlantingLitMaskWords = 0;
                mesh.PlantingSolarHours = null;
            }
        }

        /// <summary>
        /// Same compact-to-pixel scatter as ApplyExposureLatentMaps, but it stores float exposure
        /// values instead of counts. NaN, infinite and negative inputs are written as 0, so a
        /// sampled pixel never carries NaN. Unsampled pixels do keep NaN.
        /// </summary>
        static void ApplyWeightedExposureLatentMaps(
            AnalysisMesh[] meshes,
            int[] widths,
            int[] heights,
            uint[] meshValidCounts,
            uint[] validIndicesOut,
            float[] exposureValues,
            bool backSide)
        {
            if (meshes == null ||
                widths == null ||
                heights == null ||
                meshValidCounts == null ||
                validIndicesOut == null ||
                exposureValues == null)
                return;
            if (meshValidCounts.Length == 0 || validIndicesOut.Length == 0 || exposureValues.Length == 0)
                return;

            int validOffset = 0;
            for (int i = 0; i < meshes.Length; i++)
            {
                int pixelCount = checked(widths[i] * heights[i]);
                int validCount = i < meshValidCounts.Length ? (int)meshValidCounts[i] : 0;
                if (!backSide)
                    meshes[i].ValidPointCount = validCount;

                if (pixelCount <= 0)
                {
                    validOffset += Math.Max(0, validCount);
                    continue;
                }

                float[] latentMap = backSide ? meshes[i].BackLatentMap : meshes[i].LatentMap;
                if (latentMap == null || latentMap.Length != pixelCount)
                    latentMap = new float[pixelCount];

                Array.Fill(latentMap, float.NaN);
                for (int sample = 0; sample < validCount; sample++)
                {
                    int compactIndex = validOffset + sample;
                    if (compactIndex >= validIndicesOut.Length || compactIndex >= exposureValues.Length)
                        break;

                    int pixelIndex = (int)validIndicesOut[compactIndex];
                    if ((uint)pixelIndex >= (uint)pixelCount)
                        continue;

                    float value = exposureValues[compactIndex];
                    if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
                        value = 0f;
                    latentMap[pixelIndex] = value;
                }

                if (backSide)
                    meshes[i].BackLatentMap = latentMap;
                else
                    meshes[i].LatentMap = latentMap;
                validOffset += validCount;
            }
        }

        /// <summary>
        /// Accumulating form of ApplyExposureLatentMaps for multi-pass runs. The map is only
        /// recreated, filled with NaN, when it is missing or the wrong size; otherwise earlier sums
        /// are kept. Callers therefore reset with ClearCumulativeLatentMaps before the first pass.
        /// For example, a pixel that got 40 sky hits and then 25 ends at 65.
        /// </summary>
        static void AddExposureLatentMaps(
            AnalysisMesh[] meshes,
            int[] widths,
            int[] heights,
            uint[] meshValidCounts,
            uint[] validIndicesOut,
            uint[] hitCounts,
            int numDirections,
            bool backSide)
        {
            if (meshes == null ||
                widths == null ||
                heights == null ||
                meshValidCounts == null ||
                validIndicesOut == null ||
                hitCounts == null)
                return;
            if (meshValidCounts.Length == 0 || validIndicesOut.Length == 0 || hitCounts.Length == 0)
                return;

            int validOffset = 0;
            for (int i = 0; i < meshes.Length; i++)
            {
                int pixelCount = checked(widths[i] * heights[i]);
                int validCount = i < meshValidCounts.Length ? (int)meshValidCounts[i] : 0;
                if (!backSide)
                    meshes[i].ValidPointCount = validCount;

                if (pixelCount <= 0)
                {
                    validOffset += Math.Max(0, validCount);
                    continue;
                }

                float[] latentMap = backSide ? meshes[i].BackLatentMap : meshes[i].LatentMap;
                if (latentMap == null || latentMap.Length != pixelCount)
                {
                    latentMap = new float[pixelCount];
                    Array.Fill(latentMap, float.NaN);
                }

                for (int sample = 0; sample < validCount; sample++)
                {
                    int compactIndex = validOffset + sample;
                    if (compactIndex >= validIndicesOut.Length || compactIndex >= hitCounts.Length)
                        break;

                    int pixelIndex = (int)validIndicesOut[compactIndex];
                    if ((uint)pixelIndex >= (uint)pixelCount)
                        continue;

                    int skyHits = Math.Clamp(
                        numDirections - (int)hitCounts[compactIndex],
                        0,
                        numDirections);

                    float existing = latentMap[pixelIndex];
                    // A pixel still at NaN takes the new count as its first value. Otherwise the
                    // count is added to the running total.
                    latentMap[pixelIndex] = float.IsNaN(existing) || float.IsInfinity(existing)
                        ? skyHits
                        : existing + skyHits;
                }

                if (backSide)
                    meshes[i].BackLatentMap = latentMap;
                else
                    meshes[i].LatentMap = latentMap;
                validOffset += validCount;
            }
        }

        /// <summary>
        /// Accumulating form of ApplyWeightedExposureLatentMaps. Inputs are sanitised to
        /// non-negative finite values, and each one either starts a NaN pixel or adds to its
        /// running sum. Values of 1.5 then 2.0 give 3.5.
        /// </summary>
        static void AddWeightedExposureLatentMaps(
            AnalysisMesh[] meshes,
            int[] widths,
            int[] heights,
            uint[] meshValidCounts,
            uint[] validIndicesOut,
            float[] exposureValues,
            bool backSide)
        {
            if (meshes == null ||
                widths == null ||
                heights == null ||
                meshValidCounts == null ||
                validIndicesOut == null ||
                exposureValues == null)
                return;
            if (meshValidCounts.Length == 0 || validIndicesOut.Length == 0 || exposureValues.Length == 0)
                return;

            int validOffset = 0;
            for (int i = 0; i < meshes.Length; i++)
            {
                int pixelCount = checked(widths[i] * heights[i]);
                int validCount = i < meshValidCounts.Length ? (int)meshValidCounts[i] : 0;
                if (!backSide)
                    meshes[i].ValidPointCount = validCount;

                if (pixelCount <= 0)
                {
                    validOffset += Math.Max(0, validCount);
                    continue;
                }

                float[] latentMap = backSide ? meshes[i].BackLatentMap : meshes[i].LatentMap;
                if (latentMap == null || latentMap.Length != pixelCount)
                {
                    latentMap = new float[pixelCount];
                    Array.Fill(latentMap, float.NaN);
                }

                for (int sample = 0; sample < validCount; sample++)
                {
                    int compactIndex = validOffset + sample;
                    if (compactIndex >= validIndicesOut.Length || compactIndex >= exposureValues.Length)
                        break;

                    int pixelIndex = (int)validIndicesOut[compactIndex];
                    if ((uint)pixelIndex >= (uint)pixelCount)
                        continue;

                    float value = exposureValues[compactIndex];
                    if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
                        value = 0f;

                    float existing = latentMap[pixelIndex];
                    latentMap[pixelIndex] = float.IsNaN(existing) || float.IsInfinity(existing)
                        ? value
                        : existing + value;
                }

                if (backSide)
                    meshes[i].BackLatentMap = latentMap;
                else
                    meshes[i].LatentMap = latentMap;
                validOffset += validCount;
            }
        }

        /// <summary>
        /// Starts a cumulative run by giving each mesh a fresh NaN-filled front map. A mesh also
        /// gets a back map, and has back results turned on, only when includeBack is set, the mesh
        /// is two-sided and back pixels exist. Null and zero-size meshes are skipped and keep their
        /// old maps.
        /// </summary>
        static void ClearCumulativeLatentMaps(AnalysisMesh[] meshes, bool includeBack)
        {
            if (meshes == null)
                return;
            foreach (var mesh in meshes)
            {
                if (mesh == null || mesh.BitmapWidth <= 0 || mesh.BitmapHeight <= 0)
                    continue;
                int count = checked(mesh.BitmapWidth * mesh.BitmapHeight);
                mesh.LatentMap = new float[count];
                Array.Fill(mesh.LatentMap, float.NaN);
                if (includeBack && mesh.SupportsTwoSidedResults && mesh.BackBitmapPixels != null)
                {
                    mesh.BackLatentMap = new float[count];
                    Array.Fill(mesh.BackLatentMap, float.NaN);
                    mesh.BackResultsEnabled = true;
                }
            }
        }

        static bool HasBackResultData(AnalysisMesh analysisMesh)
        {
            // Back results count as present when the mesh is two-sided and any one of the four
            // back maps is non-null.
            return analysisMesh != null &&
                   analysisMesh.SupportsTwoSidedResults &&
                   (analysisMesh.BackLatentMap != null ||
                    analysisMesh.BackSelectedShadowMap != null ||
                    analysisMesh.BackMorningShadowMap != null ||
                    analysisMesh.BackAfternoonShadowMap != null);
        }

        /// <summary>
        /// Makes freshly computed results visible. When results are pending as a device bitmap,
        /// only the display commits run, and they are skipped when updateDisplay is false.
        /// Otherwise the host buffers are swapped, so the inactive buffer written during the pass
        /// becomes active, and the host copy is marked authoritative before pending updates commit.
        /// BackResultsEnabled is recomputed on both paths, so stale back results are hidden when no
        /// back data was produced.
        /// </summary>
        static void PublishCompletedAnalysisBuffers(AnalysisMesh[] analysisMeshes, bool updateDisplay = true)
        {
            foreach (var analysisMesh in analysisMeshes)
            {
                if (analysisMesh.PendingDeviceBitmapDisplay)
                {
                    if (analysisMesh.PendingBackDeviceBitmapDisplay && HasBackResultData(analysisMesh))
                    {
                        analysisMesh.BackResultsEnabled = true;
                        if (updateDisplay)
                            analysisMesh.CommitBackDeviceBitmapDisplay();
                    }
                    else
                    {
                        analysisMesh.BackResultsEnabled = false;
                    }

                    if (updateDisplay)
                        analysisMesh.CommitDeviceBitmapDisplay();
                    // Skips the host swap, because the device bitmap already holds these results.
                    continue;
                }

                analysisMesh.SwapBuffers();
                if (HasBackResultData(analysisMesh))
                {
                    analysisMesh.SwapBackBuffers();
                    analysisMesh.BackResultsEnabled = true;
                }
                else
                {
                    analysisMesh.BackResultsEnabled = false;
                }
                analysisMesh.MarkHostBitmapAuthoritative();

                analysisMesh.CommitPendingUpdates(updateDisplay);
            }
        }

        // Render enough days per frame to stay at or below the frame budget,
        // and use fewer frames for unusually heavy analysis surfaces.
        static int ComputeSeasonalRenderStride(
            int daysCount,
            int totalVectorCount,
            AnalysisMesh[] analysisMeshes)
            {
            if (daysCount <= 1)
                return 1;

            long analysisPixelVectorCount = 0;
            if (analysisMeshes != null)
            {
                foreach (var mesh in analysisMeshes)
                {
                    if (mesh != null)
                        analysisPixelVectorCount += Math.Max(0L, (long)mesh.BitmapWidth * mesh.BitmapHeight);
                }
            }

            // A zero or negative vector count is treated as 1, so the work estimate falls back to
            // the pixel count.
            int vectorsPerDay = Math.Max(1, totalVectorCount);
            // Saturates at long.MaxValue instead of overflowing, which puts extreme inputs in the
            // very-heavy tier.
            long analysisWorkItems = analysisPixelVectorCount > long.MaxValue / vectorsPerDay
                ? long.MaxValue
                : analysisPixelVectorCount * vectorsPerDay;
            int frameBudget = SeasonalPreviewFrameBudget;
            if (analysisWorkItems >= SeasonalVeryHeavyWorkItemThreshold)
                frameBudget = SeasonalVeryHeavyPreviewFrameBudget;
            else if (analysisWorkItems >= SeasonalHeavyWorkItemThreshold)
                frameBudget = SeasonalHeavyPreviewFrameBudget;

            if (daysCount <= frameBudget)
                return 1;

            // For example, a 2000x1000 bitmap with 200 vectors gives 400,000,000 work items. That
            // passes the heavy threshold, so the budget is 72, and 365 days give ceil(365/72) = 6
            // days per frame.
            return Math.Max(1, (int)Math.Ceiling(daysCount / (double)frameBudget));
        }

        /// <summary>
        /// Copies each mesh's current host bitmap into new arrays, so later passes that rewrite the
        /// live buffers leave the snapshot unchanged. Host copies are brought up to date first,
        /// since results may exist only on the device. A back entry stays null when the mesh has no
        /// back results.
        /// </summary>
        static void CaptureSeasonalBitmapSnapshot(
            AnalysisMesh[] analysisMeshes,
            out byte[][] snapshot,
            out byte[][] backSnapshot)
        {
            snapshot = new byte[analysisMeshes.Length][];
            backSnapshot = new byte[analysisMeshes.Length][];
            for (int i = 0; i < analysisMeshes.Length; i++)
            {
                analysisMeshes[i].EnsureHostBitmapCurrent();
                analysisMeshes[i].EnsureHostBackBitmapCurrent();
                var mesh = analysisMeshes[i].BitmapPixels;
                snapshot[i] = new byte[mesh.Length];
                Buffer.BlockCopy(mesh, 0, snapshot[i], 0, mesh.Length);
                var backMesh = analysisMeshes[i].HasBackResults ? analysisMeshes[i].BackBitmapPixels : null;
                if (backMesh != null)
                {
                    backSnapshot[i] = new byte[backMesh.Length];
                    Buffer.BlockCopy(backMesh, 0, backSnapshot[i], 0, backMesh.Length);
                }
            }
        }

        /// <summary>
        /// With a count palette (energy mode off, or shadow mode on), the value is rounded to an
        /// index and clamped, so 7.6 selects colour 8. Energy mode hands the value to
        /// EnergyValueToBucket. An empty palette always yields bucket 0.
        /// </summary>
        int GetColorBucketForLatentValue(float value)
        {
            if (_colors == null || _colors.Length == 0)
                return 0;

            if (!EnergyMode.Active || ShadowMode.Active)
            {
                return Math.Clamp((int)Math.Round(value), 0, _colors.Length - 1);
            }

            return EnergyValueToBucket(value, _colors.Length);
        }

        /// <summary>
        /// Repaints a front or back bitmap from its latent map using the current palette, with no
        /// new occlusion. The latent map is column-major with y flipped, while the bitmap is
        /// row-major BGRA at 4 bytes per pixel. For example, width 3 and height 2 put index 3 at x
        /// = 1, y = 2 - 1 - 1 = 0, which is byte offset 4. It returns false without touching
        /// anything when inputs are missing or the buffer is too small.
        /// </summary>
        bool RecolorBitmapFromLatentMap(AnalysisMesh mesh, bool backSide)
        {
            if (mesh == null || _colors == null || _colors.Length == 0)
                return false;

            float[] latentMap = backSide ? mesh.BackLatentMap : mesh.LatentMap;
            byte[] bitmapBuffer = backSide ? mesh.BackBitmapPixels : mesh.BitmapPixels;
            int width = mesh.BitmapWidth;
            int height = mesh.BitmapHeight;
            if (latentMap == null || bitmapBuffer == null || width <= 0 || height <= 0)
                return false;

            int pixelCount = checked(width * height);
            if (bitmapBuffer.Length < pixelCount * 4)
                return false;

            // Reset every texel; only valid latent values are written back below.
            Array.Clear(bitmapBuffer);

            // A latent map shorter than the bitmap leaves the remaining texels cleared.
            int count = Math.Min(latentMap.Length, pixelCount);
            for (int index = 0; index < count; index++)
            {
                float value = latentMap[index];
                if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
                    continue;

                int bucket = GetColorBucketForLatentValue(value);
                System.Drawing.Color color = _colors[Math.Clamp(bucket, 0, _colors.Length - 1)];
                int x = index / height;
                int y = height - 1 - index % height;
                int bitmapOffset = (y * width + x) * 4;
                if ((uint)(bitmapOffset + 3) < (uint)bitmapBuffer.Length)
                {
                    bitmapBuffer[bitmapOffset + 0] = color.B;
                    bitmapBuffer[bitmapOffset + 1] = color.G;
                    bitmapBuffer[bitmapOffset + 2] = color.R;
                    bitmapBuffer[bitmapOffset + 3] = color.A;
                }
            }

            // A successful back-side repaint turns back results on, so the recoloured back face is
            // shown.
            if (backSide)
                mesh.BackResultsEnabled = true;
            return true;
        }

        /// <summary>
        /// Repaints finished seasonal results when the palette changes, instead of rerunning the
        /// season. It proceeds only when Toggle and season mode are active, shadow mode is off, and
        /// a seasonal run has completed and is not running. It returns false when nothing was
        /// repainted, so the caller can choose another path. On success it records the palette
        /// used, then refreshes display and queues statistics.
        /// </summary>
        bool TryRecolorCompletedSeasonalResults()
        {
            if (!Toggle.Active || !SeasonMode.Active || ShadowMode.Active)
                return false;
            if (!_seasonalAnalysisCompleted || _seasonalAnalysisInProgress)
                return false;

            var meshes = AnalysisMeshesCache;
            if (meshes == null || meshes.Length == 0)
                return false;

            bool changed = false;
            foreach (var mesh in meshes)
            {
                if (mesh == null || mesh.LatentMap == null)
                    continue;

                changed |= RecolorBitmapFromLatentMap(mesh, false);
                if (mesh.HasBackResults && mesh.BackLatentMap != null)
                    changed |= RecolorBitmapFromLatentMap(mesh, true);
                // Commits every visited mesh, including one whose repaint returned false.
                mesh.CommitCurrentBitmapDisplayUpdate();
            }

            if (!changed)
                return false;

            // The palette used for the repaint is kept as the seasonal result palette.
            _seasonalResultColors = _colors;
            RefreshConduitEnabled();
            RedrawViewportAndValueLabel();
            QueueStatisticsComputation();
            return true;
        }

        /// <summary>
        /// Preview repaint used while a seasonal run is in progress, with none of the mode or
        /// completion checks. A back map is repainted when includeBack is set and the map exists,
        /// and only meshes whose bitmap actually changed are committed.
        /// </summary>
        void RecolorSeasonalPreviewFromLatents(AnalysisMesh[] analysisMeshes, bool includeBack)
        {
            if (analysisMeshes == null)
                return;

            foreach (var mesh in analysisMeshes)
            {
                if (mesh == null)
                    continue;

                bool changed = RecolorBitmapFromLatentMap(mesh, false);
                if (includeBack && mesh.BackLatentMap != null)
                    changed |= RecolorBitmapFromLatentMap(mesh, true);

                if (changed)
                    mesh.CommitCurrentBitmapDisplayUpdate();
            }
        }
    }
}
