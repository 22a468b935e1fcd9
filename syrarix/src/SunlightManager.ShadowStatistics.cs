/*
 * Turns per-pixel shadow results held on each analysis mesh into area-weighted statistic rows, and
 * keeps the ray engine's focus-shadow targets and receivers in step with the scene. Engine output
 * arrives as flat per-point hit-count arrays, concatenated mesh after mesh. The Apply methods walk
 * those arrays with a running offset and unpack them into per-mesh pixel maps, where NaN marks an
 * unsampled pixel. The Build methods then sum each mesh's valid pixels, front and back, by area
 * weight into exclusive categories, and AddAreaStatisticRows turns the sums into percent and
 * normalized rows before a Total row is appended. Selection changes, engine-id changes and mesh
 * removals share the focus set and a pending-sync flag, which SyncPendingShadowTargets consumes.
 */
using Newtonsoft.Json;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using DXGIDevice = Vortice.DXGI.IDXGIDevice;
using Eto.Forms;
using Rhino.UI;
using static Rhino.UI.Dialogs;
using Point3d = Rhino.Geometry.Point3d;
using Rhino.DocObjects;
using Rhino.Commands;
using static Rhino.RhinoMath;

namespace syrarix
{
    internal partial class SunlightManager : AnalysisManager, syrarix.Data.Interfaces.ISunlightManager
    {
        private SunlightConduit _conduit { get; set; }

        /// <summary>
        /// The cast truncates toward zero, so a slider value of 7.9 gives 7 analysis hours.
        /// </summary>
        private int AnalysisHours => (int)MaxSunHours.CurrentValue;

        /// <summary>
        /// Gets the metres-per-model-unit factor as a float, so millimetres give 0.001. It returns
        /// false for a null document or a factor that is non-positive, NaN or infinite.
        /// </summary>
        private static bool TryGetUnitsMultiplier(RhinoDoc doc, out float unitsMultiplier)
        {
            // Set before any early return, so a caller that ignores the result still gets a
            // neutral factor of 1.
            unitsMultiplier = 1f;
            if (doc == null)
            {
                return false;
            }

            var metersPerUnit = RhinoMath.MetersPerUnit(doc.ModelUnitSystem);
            if (metersPerUnit <= 0 || double.IsNaN(metersPerUnit) || double.IsInfinity(metersPerUnit))
            {
                return false;
            }

            unitsMultiplier = (float)metersPerUnit;
            return true;
        }

        /// <summary>
        /// When no document is open, the null active document makes this return false with a
        /// multiplier of 1.
        /// </summary>
        private static bool TryGetActiveUnitsMultiplier(out float unitsMultiplier)
        {
            return TryGetUnitsMultiplier(RhinoDoc.ActiveDoc, out unitsMultiplier);
        }

        public syrarix.Data.Statistics.AnalysisStatisticsResult? LatestStatistics { get; private set; }

        public event EventHandler<syrarix.Data.Statistics.AnalysisStatisticsResult>? StatisticsUpdated;
        public HashSet<Guid> StatisticsSelection { get; private set; }

        /// <summary>
        /// The backing set itself is returned, not a snapshot, so the sequence reflects later
        /// changes to the focus selection.
        /// </summary>
        public IEnumerable<Guid> GetShadowSelectionGuids() => _customShadowGuids;

        /// <summary>
        /// Replaces the focus set rather than merging into it, and the set collapses duplicate ids.
        /// The sync flag stays raised while the manager is disabled, so the engine targets are
        /// resent at the next sync.
        /// </summary>
        public void UpdateShadowSelection(IEnumerable<Guid> newSelection)
        {
            _customShadowGuids.Clear();
            _customShadowGuids.UnionWith(newSelection);
            SelectedObjectCount.CurrentValue = _customShadowGuids.Count;

            _pendingShadowTargetsUpdate = true;
            if (Enabled)
            {
                TriggerAnalysis(new ObjectManagementEventArgs());
            }
        }

        /// <summary>
        /// Sums shaded, sunlit and focus-shadow area over the front and back sides of every mesh,
        /// then emits the rows and a Total row. It returns false and adds nothing when no pixel
        /// carried a usable weight. Focus area is counted on top of the shaded and sunlit pixels
        /// and is left out of the total, so its percent is a share of the whole surface, and the
        /// rows can add up to more than 100.
        /// </summary>
        private bool BuildSingleShadowStats(
            List<syrarix.Data.Statistics.AnalysisStatistic> stats,
            AnalysisMesh[] populationMeshes,
            out int populationValidCount)
        {
            double shadowArea = 0;
            double sunlitArea = 0;
            double selectedArea = 0;
            // The focus row appears only when at least one focus object is selected.
            bool includeSelectedRow = _customShadowGuids.Count > 0;

            populationValidCount = 0;
            foreach (var analysisMesh in populationMeshes)
            {
                var coreMesh = analysisMesh.CoreMesh;
                if (coreMesh == null)
                    continue;

                // Spacing squared is handed to GetFallbackPixelArea, and its result is used only
                // when the mesh's area weights do not line up one-to-one with its valid indices.
                double fallbackArea = AnalysisAreaWeights.GetFallbackPixelArea(analysisMesh, Spacing * Spacing);
                var validIndices = coreMesh.GetValidIndexSpan();
                var areaWeights = coreMesh.GetValidAreaWeightSpan();

                AccumulateSingleShadowStats(
                    analysisMesh.LatentMap,
                    analysisMesh.SelectedShadowMap,
                    validIndices,
                    areaWeights,
                    fallbackArea,
                    includeSelectedRow,
                    ref populationValidCount,
                    ref shadowArea,
                    ref sunlitArea,
                    ref selectedArea);

                // The back side reuses the front's valid indices and weights. A two-sided pixel
                // therefore counts twice in both the area sums and the valid count.
                if (analysisMesh.HasBackResults)
                {
                    AccumulateSingleShadowStats(
                        analysisMesh.BackLatentMap,
                        analysisMesh.BackSelectedShadowMap,
                        validIndices,
                        areaWeights,
                        fallbackArea,
                        includeSelectedRow,
                        ref populationValidCount,
                        ref shadowArea,
                        ref sunlitArea,
                        ref selectedArea);
                }
            }

            double totalArea = shadowArea + sunlitArea;
            // Both checks are needed: pixels can be counted while every weight is positive yet the
            // total still underflows, and an empty population must yield no rows.
            if (populationValidCount == 0 || totalArea <= 0)
                return false;

            var rows = new List<(string label, double area, int argb)>
            {
                ("Shadowed", shadowArea, ShadowColor.Color.ToArgb()),
                ("Sunlit", sunlitArea, NeutralColor.Color.ToArgb())
            };

            if (includeSelectedRow)
            {
                // The label changes with the added-only focus mode, but the area is summed the
                // same way in both modes.
                string selectedLabel = FocusShadowAddedOnly.Active ? "Added focus shadow" : "Focus shadow";
                rows.Add((selectedLabel, selectedArea, SelectedShadowColor.Color.ToArgb()));
            }

            AddAreaStatisticRows(stats, rows, totalArea);
            stats.Add(new syrarix.Data.Statistics.AnalysisStatistic("Total", totalArea, 100.0, 0.0, 0, isTotalRow: true));
            return true;
        }

        /// <summary>
        /// Classifies each valid pixel by its latent value: at or below 0.5 it is shaded, above 0.5
        /// it is sunlit. For example, a pixel with latent 0.3 and weight 0.25 adds 0.25 to
        /// shadowArea. Accumulation goes into the caller's ref totals, so front and back calls add
        /// to one running sum.
        /// </summary>
        private static void AccumulateSingleShadowStats(
            float[]? latent,
            float[]? selectedMap,
            ReadOnlySpan<int> validIndices,
            ReadOnlySpan<float> areaWeights,
            double fallbackArea,
            bool includeSelectedRow,
            ref int populationValidCount,
            ref double shadowArea,
            ref double sunlitArea,
            ref double selectedArea)
        {
            if (latent == null || latent.Length == 0 || validIndices.Length == 0)
                return;

            // A non-positive or float-overflowing fallback becomes 0, and the weight check below
            // then rejects it. So without usable per-pixel weights and without a valid fallback,
            // no pixel is counted.
            float fallbackWeight = fallbackArea > 0 && fallbackArea <= float.MaxValue
                ? (float)fallbackArea
                : 0f;
            // Weights run parallel to validIndices and are indexed by i, not by pixel index. If
            // the lengths differ at all, every pixel uses the fallback.
            bool hasWeights = areaWeights.Length == validIndices.Length;

            for (int i = 0; i < validIndices.Length; i++)
            {
                int pixelIndex = validIndices[i];
                // The unsigned cast rejects negative and too-large indices in one comparison. A
                // NaN entry marks a pixel the engine did not sample.
                if ((uint)pixelIndex >= (uint)latent.Length || float.IsNaN(latent[pixelIndex]))
                    continue;

                float weight = hasWeights ? areaWeights[i] : fallbackWeight;
                if (float.IsNaN(weight) || float.IsInfinity(weight) || weight <= 0f)
                    continue;

                populationValidCount++;

                if (latent[pixelIndex] <= 0.5f)
                    shadowArea += weight;
                else
                    sunlitArea += weight;

                // A missing, shorter or NaN focus map counts as not focus-shadowed. The pixel
                // still counts toward shaded or sunlit.
                if (includeSelectedRow &&
                    selectedMap != null &&
                    pixelIndex < selectedMap.Length &&
                    !float.IsNaN(selectedMap[pixelIndex]) &&
                    selectedMap[pixelIndex] > 0.5f)
                {
                    selectedArea += weight;
                }
            }
        }

        /// <summary>
        /// Splits each valid pixel into four exclusive classes by whether it was shadowed in the
        /// morning, in the afternoon, in both or in neither. Because the total is the sum of all
        /// four, the percentages add up to 100.
        /// </summary>
        private bool BuildDualShadowStats(
            List<syrarix.Data.Statistics.AnalysisStatistic> stats,
            AnalysisMesh[] populationMeshes,
            out int populationValidCount)
        {
            double neverShadowedArea = 0;
            double morningOnlyArea = 0;
            double afternoonOnlyArea = 0;
            double bothArea = 0;

            populationValidCount = 0;
            foreach (var analysisMesh in populationMeshes)
            {
                var coreMesh = analysisMesh.CoreMesh;
                if (coreMesh == null)
                    continue;

                double fallbackArea = AnalysisAreaWeights.GetFallbackPixelArea(analysisMesh, Spacing * Spacing);
                var validIndices = coreMesh.GetValidIndexSpan();
                var areaWeights = coreMesh.GetValidAreaWeightSpan();

                AccumulateDualShadowStats(
                    analysisMesh.MorningShadowMap,
                    analysisMesh.AfternoonShadowMap,
                    validIndices,
                    areaWeights,
                    fallbackArea,
                    ref populationValidCount,
                    ref neverShadowedArea,
                    ref morningOnlyArea,
                    ref afternoonOnlyArea,
                    ref bothArea);

                if (analysisMesh.HasBackResults)
                {
                    AccumulateDualShadowStats(
                        analysisMesh.BackMorningShadowMap,
                        analysisMesh.BackAfternoonShadowMap,
                        validIndices,
                        areaWeights,
                        fallbackArea,
                        ref populationValidCount,
                        ref neverShadowedArea,
                        ref morningOnlyArea,
                        ref afternoonOnlyArea,
                        ref bothArea);
                }
            }

            double totalArea = neverShadowedArea + morningOnlyArea + afternoonOnlyArea + bothArea;
            if (populationValidCount == 0 || totalArea <= 0)
                return false;

            var rows = new List<(string label, double area, int argb)>
            {
                ("Never shadowed", neverShadowedArea, NeutralColor.Color.ToArgb()),
                ("AM only", morningOnlyArea, MorningColor.Color.ToArgb()),
                ("PM only", afternoonOnlyArea, AfternoonColor.Color.ToArgb()),
                ("AM + PM", bothArea, BlendColors(MorningColor.Color, AfternoonColor.Color).ToArgb())
            };

            AddAreaStatisticRows(stats, rows, totalArea);
            stats.Add(new syrarix.Data.Statistics.AnalysisStatistic("Total", totalArea, 100.0, 0.0, 0, isTotalRow: true));
            return true;
        }

        /// <summary>
        /// The maps hold raw hit counts stored as floats, so the 0.5 threshold means one hit or
        /// more counts as shadowed. For example, morning 3 and afternoon 0 lands in
        /// morningOnlyArea.
        /// </summary>
        private static void AccumulateDualShadowStats(
            float[]? morningMap,
            float[]? afternoonMap,
            ReadOnlySpan<int> validIndices,
            ReadOnlySpan<float> areaWeights,
            double fallbackArea,
            ref int populationValidCount,
            ref double neverShadowedArea,
            ref double morningOnlyArea,
            ref double afternoonOnlyArea,
            ref double bothArea)
        {
            if (morningMap == null || afternoonMap == null || validIndices.Length == 0)
                return;

            // Indexing both maps needs a pixel index below the shorter length.
            int mapLength = Math.Min(morningMap.Length, afternoonMap.Length);
            float fallbackWeight = fallbackArea > 0 && fallbackArea <= float.MaxValue
                ? (float)fallbackArea
                : 0f;
            bool hasWeights = areaWeights.Length == validIndices.Length;

            for (int i = 0; i < validIndices.Length; i++)
            {
                int pixelIndex = validIndices[i];
                // A pixel is skipped if either period is unsampled, so partially sampled pixels
                // never reach any class.
                if ((uint)pixelIndex >= (uint)mapLength ||
                    float.IsNaN(morningMap[pixelIndex]) ||
                    float.IsNaN(afternoonMap[pixelIndex]))
                {
                    continue;
                }

                float weight = hasWeights ? areaWeights[i] : fallbackWeight;
                if (float.IsNaN(weight) || float.IsInfinity(weight) || weight <= 0f)
                    continue;

                populationValidCount++;

                bool morn = morningMap[pixelIndex] > 0.5f;
                bool aft = afternoonMap[pixelIndex] > 0.5f;
                if (morn && aft)
                    bothArea += weight;
                else if (morn)
                    morningOnlyArea += weight;
                else if (aft)
                    afternoonOnlyArea += weight;
                else
                    neverShadowedArea += weight;
            }
        }

        /// <summary>
        /// Sums area into five planting classes indexed by the latent value. The rows are listed in
        /// display order, not index order: 0 sunny, 4 mixed, 1 partial shade, 2 shade, 3 open
        /// shade.
        /// </summary>
        private bool BuildPlantingStats(
            List<syrarix.Data.Statistics.AnalysisStatistic> stats,
            AnalysisMesh[] populationMeshes,
            out int populationValidCount)
        {
            double[] areaByCategory = new double[5];
            populationValidCount = 0;

            foreach (var analysisMesh in populationMeshes)
            {
                var coreMesh = analysisMesh.CoreMesh;
                if (coreMesh == null)
                    continue;

                double fallbackArea = AnalysisAreaWeights.GetFallbackPixelArea(analysisMesh, Spacing * Spacing);
                var validIndices = coreMesh.GetValidIndexSpan();
                var areaWeights = coreMesh.GetValidAreaWeightSpan();

                AccumulatePlantingStats(analysisMesh.LatentMap, validIndices, areaWeights, fallbackArea, areaByCategory, ref populationValidCount);
                if (analysisMesh.HasBackResults)
                {
                    AccumulatePlantingStats(analysisMesh.BackLatentMap, validIndices, areaWeights, fallbackArea, areaByCategory, ref populationValidCount);
                }
            }

            // The total comes from the class sums rather than a separate running sum, so it always
            // matches the rows.
            double totalArea = 0;
            for (int i = 0; i < areaByCategory.Length; i++) totalArea += areaByCategory[i];
            if (populationValidCount == 0 || totalArea <= 0)
                return false;

            var rows = new List<(string label, double area, int argb)>
            {
                (syrarix.Data.Strings.PlantingSunny_Label, areaByCategory[0], PlantingSunnyColor.Color.ToArgb()),
                (syrarix.Data.Strings.PlantingMixed_Label, areaByCategory[4], PlantingMixedColor.Color.ToArgb()),
                (syrarix.Data.Strings.PlantingPartialShade_Label, areaByCategory[1], PlantingPartialShadeColor.Color.ToArgb()),
                (syrarix.Data.Strings.PlantingShade_Label, areaByCategory[2], PlantingShadeColor.Color.ToArgb()),
                (syrarix.Data.Strings.PlantingOpenShade_Label, areaByCategory[3], PlantingOpenShadeColor.Color.ToArgb())
            };

            AddAreaStatisticRows(stats, rows, totalArea);
            stats.Add(new syrarix.Data.Statistics.AnalysisStatistic("Total", totalArea, 100.0, 0.0, 0, isTotalRow: true));
            return true;
        }

        private static void AccumulatePlantingStats(
            float[]? latent,
            ReadOnlySpan<int> validIndices,
            ReadOnlySpan<float> areaWeights,
            double fallbackArea,
            double[] categoryAreas,
            ref int populationValidCount)
        {
            // A non-null but empty latent array is handled by the bounds check below, which skips
            // every pixel.
            if (latent == null || validIndices.Length == 0)
                return;

            float fallbackWeight = fallbackArea > 0 && fallbackArea <= float.MaxValue
                ? (float)fallbackArea
                : 0f;
            bool hasWeights = areaWeights.Length == validIndices.Length;

            for (int i = 0; i < validIndices.Length; i++)
            {
                int pixelIndex = validIndices[i];
                if ((uint)pixelIndex >= (uint)latent.Length)
                    continue;

                float classValue = latent[pixelIndex];
                if (float.IsNaN(classValue))
                    continue;

                float weight = hasWeights ? areaWeights[i] : fallbackWeight;
                if (float.IsNaN(weight) || float.IsInfinity(weight) || weight <= 0f)
                    continue;

                populationValidCount++;
                // The cast truncates toward zero and the clamp folds stray values into the end
                // classes. So 2.7 becomes class 2, 7 becomes class 4 and -1.5 becomes class 0.
                int category = (int)classValue;
                category = Math.Clamp(category, 0, categoryAreas.Length - 1);
                categoryAreas[category] += weight;
            }
        }

        /// <summary>
        /// Adds one statistic per row with its percent of totalArea and its area relative to the
        /// largest row. Rows of 30 and 10 with a total of 40 give 75 and 25 percent, normalized 1
        /// and about 0.333.
        /// </summary>
        private static void AddAreaStatisticRows(
            List<syrarix.Data.Statistics.AnalysisStatistic> stats,
            IReadOnlyList<(string label, double area, int argb)> rows,
            double totalArea)
        {
            double maxArea = rows.Count > 0 ? rows.Max(r => r.area) : 0.0;
            foreach (var row in rows)
            {
                double percent = totalArea > 0 ? 100.0 * row.area / totalArea : 0.0;
                double normalized = maxArea > 0 ? row.area / maxArea : 0.0;
                stats.Add(new syrarix.Data.Statistics.AnalysisStatistic(row.label, row.area, percent, normalized, row.argb));
            }
        }

        /// <summary>
        /// Integer division truncates each averaged channel, so red 255 and 0 blend to 127.
        /// </summary>
        private static Color BlendColors(Color a, Color b)
        {
            return Color.FromArgb((a.A + b.A) / 2, (a.R + b.R) / 2, (a.G + b.G) / 2, (a.B + b.B) / 2);
        }

        /// <summary>
        /// Picks the palette entry for the middle of an hour range. The midpoint is converted to
        /// minutes and divided by the temporal step. For example, 2 to 4 hours gives 180 minutes,
        /// which with a 15-minute step is index 12. The index is clamped to the palette, and an
        /// entry equal to the muted colour is reported as gray.
        /// </summary>
        private int SampleColorForHourRange(double hourLow, double hourHigh)
        {
            if (_colors == null || _colors.Length == 0)
                return Color.Gray.ToArgb();

            double hourMid = (hourLow + hourHigh) / 2.0;
            double timeStep = TemporalResolution.CurrentValue;
            // The hour is converted to minutes because TemporalResolution is used here as the
            // palette step in minutes.
            int hourIndex = (int)((hourMid * 60) / timeStep);
            hourIndex = Math.Clamp(hourIndex, 0, _colors.Length - 1);

            var color = _colors[hourIndex];
            if (color.A == _mutedColor.A && color.R == _mutedColor.R && color.G == _mutedColor.G && color.B == _mutedColor.B)
                return Color.Gray.ToArgb();

            return color.ToArgb();
        }

        /// <summary>
        /// Same sampling as the hour version, but the energy midpoint is mapped to a bucket by
        /// EnergyValueToBucket using the palette length.
        /// </summary>
        private int SampleEnergyColor(double energyLow, double energyHigh)
        {
            if (_colors == null || _colors.Length == 0)
                return Color.Gray.ToArgb();

            double energyMid = (energyLow + energyHigh) / 2.0;
            int energyIndex = EnergyValueToBucket(energyMid, _colors.Length);

            // The palette is indexed directly with the returned bucket.
            var color = _colors[energyIndex];
            if (color.A == _mutedColor.A && color.R == _mutedColor.R && color.G == _mutedColor.G && color.B == _mutedColor.B)
                return Color.Gray.ToArgb();

            return color.ToArgb();
        }

        /// <summary>
        /// Turns focus object ids into engine ids and replaces the engine's whole target list. Ids
        /// no longer held by the manager are skipped, and an empty selection sends an empty array.
        /// </summary>
        private void SyncShadowTargets()
        {
            var newTargetIds = new List<int>();
            foreach (var guid in _customShadowGuids)
            {
                if (ContainsKey(guid))
                    newTargetIds.Add((int)this[guid].EngineId);
            }
            var targetsArray = newTargetIds.ToArray();
            OptixManager.SetTargetIds(targetsArray);
        }

        /// <summary>
        /// Clearing the flag only after the sync means repeated calls do no work until a selection,
        /// engine-id or removal change raises the flag again.
        /// </summary>
        private void SyncPendingShadowTargets()
        {
            if (!_pendingShadowTargetsUpdate)
                return;

            SyncShadowTargets();
            _pendingShadowTargetsUpdate = false;
        }

        /// <summary>
        /// The receiver ids are sorted before the comparison, so a change in cache order alone does
        /// not resend the same set to the engine.
        /// </summary>
        private void SyncShadowAnalysisReceivers()
        {
            var receiverIds = AnalysisMeshesCache
                .Select(mesh => (int)mesh.EngineId)
                .OrderBy(id => id)
                .ToArray();

            if (_shadowAnalysisEngineIds.SequenceEqual(receiverIds))
                return;

            _shadowAnalysisEngineIds = receiverIds;
            OptixManager.SetAnalysisIds(receiverIds);
        }

        /// <summary>
        /// NaN is the "not sampled" marker, and every accumulator skips it. Pixels that received no
        /// engine point stay out of the statistics.
        /// </summary>
        private static float[] CreateInvalidShadowMap(int pixelCount)
        {
            var map = new float[pixelCount];
            for (int i = 0; i < map.Length; i++)
                map[i] = float.NaN;
            return map;
        }

        /// <summary>
        /// Returns how many points from offset every array can supply, capped at the mesh's valid
        /// count, or 0 if any array is null. For example, offset 100 with a valid count of 50 and
        /// arrays of length 130 and 200 gives min(50, 30, 100) = 30.
        /// </summary>
        private static int GetAvailablePointCount(int offset, int meshValidCount, params uint[][] arrays)
        {
            int count = meshValidCount;
            foreach (var array in arrays)
            {
                if (array == null)
                    return 0;

                count = Math.Min(count, Math.Max(0, array.Length - offset));
            }

            return Math.Max(0, count);
        }

        /// <summary>
        /// Null maps make the accumulators skip their parts, so clearing here removes focus and
        /// morning/afternoon data from later statistics.
        /// </summary>
        private void ClearShadowStatisticMaps(IEnumerable<AnalysisMesh> analysisMeshes)
        {
            foreach (var mesh in analysisMeshes)
            {
                mesh.SelectedShadowMap = null;
                mesh.BackSelectedShadowMap = null;
                mesh.MorningShadowMap = null;
                mesh.AfternoonShadowMap = null;
                mesh.BackMorningShadowMap = null;
                mesh.BackAfternoonShadowMap = null;
            }
        }

        /// <summary>
        /// Unpacks the concatenated per-point focus hit counts into one pixel map per mesh. A pixel
        /// becomes 1 if any focus object blocked it, 0 if none did, and NaN if no point landed
        /// there. The maps from the other mode on the same side are nulled so stale data is not
        /// reused.
        /// </summary>
        private void ApplySingleShadowStatisticMaps(
            AnalysisMesh[] analysisMeshes,
            uint[] meshValidCounts,
            uint[] validIndices,
            uint[] selectedHitCounts,
            bool backSide = false)
        {
            int offset = 0;
            // With no focus selection or no hit counts, every mesh on this side gets a null focus
            // map.
            bool hasSelectedBlockers = _customShadowGuids.Count > 0 && selectedHitCounts != null && selectedHitCounts.Length > 0;
            for (int meshIndex = 0; meshIndex < analysisMeshes.Length; meshIndex++)
            {
                var mesh = analysisMeshes[meshIndex];
                if (backSide)
                {
                    mesh.BackMorningShadowMap = null;
                    mesh.BackAfternoonShadowMap = null;
                }
                else
                {
                    mesh.MorningShadowMap = null;
                    mesh.AfternoonShadowMap = null;
                }

                int pixelCount = mesh.BitmapWidth * mesh.BitmapHeight;
                // Meshes beyond the counts array are treated as having no points.
                int meshValidCount = meshIndex < meshValidCounts.Length ? (int)meshValidCounts[meshIndex] : 0;
                // Only the front pass records the valid point count, so a back pass cannot
                // overwrite it.
                if (!backSide)
                    mesh.ValidPointCount = meshValidCount;

                if (!hasSelectedBlockers || pixelCount <= 0 || meshValidCount <= 0)
                {
                    if (backSide)
                        mesh.BackSelectedShadowMap = null;
                    else
                        mesh.SelectedShadowMap = null;

                    // The offset must still advance for a skipped mesh, or every later mesh would
                    // read another mesh's points.
                    offset += meshValidCount;
                    continue;
                }

                var selectedMap = CreateInvalidShadowMap(pixelCount);
                int count = GetAvailablePointCount(offset, meshValidCount, validIndices, selectedHitCounts);
                for (int i = 0; i < count; i++)
                {
                    int pixelIdx = (int)validIndices[offset + i];
                    if ((uint)pixelIdx >= (uint)pixelCount)
                        continue;

                    // Only zero versus non-zero matters, and the accumulator then reads values
                    // above 0.5 as focus-shadowed.
                    selectedMap[pixelIdx] = selectedHitCounts[offset + i] > 0 ? 1f : 0f;
                }

                if (backSide)
                    mesh.BackSelectedShadowMap = selectedMap;
                else
                    mesh.SelectedShadowMap = selectedMap;
                offset += meshValidCount;
            }
        }

        /// <summary>
        /// Unpacks the concatenated morning and afternoon hit counts into per-mesh pixel maps,
        /// storing the raw counts as floats with NaN for unsampled pixels. The front pass also
        /// nulls both focus maps, because the single-shadow data no longer applies.
        /// </summary>
        private void ApplyDualShadowStatisticMaps(
            AnalysisMesh[] analysisMeshes,
            uint[] meshValidCounts,
            uint[] validIndices,
            uint[] morningHitCounts,
            uint[] afternoonHitCounts,
            bool backSide = false)
        {
            int offset = 0;
            for (int meshIndex = 0; meshIndex < analysisMeshes.Length; meshIndex++)
            {
                var mesh = analysisMeshes[meshIndex];
                if (!backSide)
                {
                    mesh.SelectedShadowMap = null;
                    mesh.BackSelectedShadowMap = null;
                }

                int pixelCount = mesh.BitmapWidth * mesh.BitmapHeight;
                int meshValidCount = meshIndex < meshValidCounts.Length ? (int)meshValidCounts[meshIndex] : 0;
                if (!backSide)
                    mesh.ValidPointCount = meshValidCount;

                if (pixelCount <= 0 || meshValidCount <= 0)
                {
                    if (backSide)
                    {
                        mesh.BackMorningShadowMap = null;
                        mesh.BackAfternoonShadowMap = null;
                        // An empty back side also turns back results off for this mesh.
                        mesh.BackResultsEnabled = false;
                    }
                    else
                    {
                        mesh.MorningShadowMap = null;
                        mesh.AfternoonShadowMap = null;
                        // An empty front side nulls the back focus map as well.
                        mesh.BackSelectedShadowMap = null;
                    }

                    offset += meshValidCount;
                    continue;
                }

                var morningMap = CreateInvalidShadowMap(pixelCount);
                var afternoonMap = CreateInvalidShadowMap(pixelCount);

                int count = GetAvailablePointCount(offset, meshValidCount, validIndices, morningHitCounts, afternoonHitCounts);
                for (int i = 0; i < count; i++)
                {
                    int pixelIdx = (int)validIndices[offset + i];
                    if ((uint)pixelIdx >= (uint)pixelCount)
                        continue;

                    // Counts are stored unscaled, and the accumulator thresholds them at 0.5.
                    morningMap[pixelIdx] = morningHitCounts[offset + i];
                    afternoonMap[pixelIdx] = afternoonHitCounts[offset + i];
                }

                if (backSide)
                {
                    mesh.BackMorningShadowMap = morningMap;
                    mesh.BackAfternoonShadowMap = afternoonMap;
                }
                else
                {
                    mesh.MorningShadowMap = morningMap;
                    mesh.AfternoonShadowMap = afternoonMap;
                }

                // Advancing by the full valid count keeps alignment even when fewer points were
                // available.
                offset += meshValidCount;
            }
        }

        /// <summary>
        /// For non-tree objects, receiver coverage is marked dirty unless the mesh is found and has
        /// a pending dynamic transform. Independently, a focus object's new engine id requires the
        /// engine target list to be resent.
        /// </summary>
        protected override void OnEngineIdChanged(Guid id)
        {
            if (!GetObjectProperties(id).IsTree)
            {
                if (!TryGetMesh(id, out var mesh) || !HasPendingDynamicTransform(mesh))
                {
                    MarkReceiverCoverageDirty(new[] { id });
                }
            }

            if (_customShadowGuids.Contains(id))
            {
                _pendingShadowTargetsUpdate = true;
            }
        }

        /// <summary>
        /// True when the mesh is dynamic, has a set Xform, or has a non-identity dynamic transform.
        /// </summary>
        private static bool HasPendingDynamicTransform(BaseMesh mesh)
        {
            return mesh != null &&
                   (mesh.IsDynamic ||
                    mesh.Xform != Transform.Unset ||
                    mesh.DynamicXform != Transform.Identity);
        }

        /// <summary>
        /// Removed meshes mark coverage dirty and lose their eligibility masks. They are also
        /// dropped from the focus set. The count and the sync flag change only if a focus id was
        /// actually removed, and no analysis is triggered here.
        /// </summary>
        protected override void OnMeshesRemoved(IReadOnlyCollection<Guid> ids)
        {
            if (ids != null && ids.Count > 0)
            {
                MarkReceiverCoverageDirty(ids);

                foreach (var id in ids)
                    _receiverEligibilityMasks.Remove(id);
            }

            if (ids == null || ids.Count == 0 || _customShadowGuids.Count == 0)
                return;

            int before = _customShadowGuids.Count;
            _customShadowGuids.ExceptWith(ids);
            if (_customShadowGuids.Count == before)
                return;

            SelectedObjectCount.CurrentValue = _customShadowGuids.Count;
            _pendingShadowTargetsUpdate = true;
        }

        /// <summary>
        /// The analysis display is drawn through this manager's own conduit.
        /// </summary>
        protected override DisplayConduit AnalysisConduit => _conduit;
        internal override bool UsesAnalysisMeshDisplayOverride => false;
        protected override bool SuppressSupersededCompletion => true;
    }
}
