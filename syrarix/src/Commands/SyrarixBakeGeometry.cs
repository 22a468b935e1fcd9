/*
 * Bakes the results of the plugin's analyses (sunlight, daylight, wind, microclimate, earthworks,
 * stormwater, views or another manager) into the Rhino document as textured meshes on a nested
 * results layer. Execute prompts for objects and an analysis type, and BakeAnalysis serves callers
 * that already know the target; both resolve a BakeSelection and pass it to BakeToDocument.
 * BakeToDocument collects bake items from the matching manager, writes each texture to a temporary
 * PNG used by a render material, adds the meshes, optionally adds legend and statistics
 * annotations, and selects what it added. For sunlight targets that are not currently shown, the
 * manager's modes are switched for the bake and restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;
using syrarix.Data;
using syrarix.Utils;
using syrarix.Exporters;
using syrarix.Data.Statistics;
using syrarix.Core;

namespace syrarix.Commands
{
    public class SyrarixBakeGeometry : Command
    {
        /// <summary>
        /// Root of the layer path every bake goes under; together with the next constant and a
        /// per-analysis name it forms paths such as syrarix::Analysis::Wind.
        /// </summary>
        private const string SyrarixLayerName = "syrarix";
        /// <summary>
        /// Second path level, also returned as the fallback name when a layer name or a manager's
        /// type name is blank.
        /// </summary>
        private const string AnalysisLayerName = "Analysis";
        private const string SunlightLayerName = "Sunlight";
        private const string DaylightLayerName = "Daylight";
        private const string WindLayerName = "Wind";
        private const string MicroclimateLayerName = "Microclimate";
        private const string EarthworksLayerName = "Earthworks";
        private const string StormwaterLayerName = "Stormwater";
        private const string ViewsLayerName = "Views";
        /// <summary>
        /// Rhino's separator between levels of a full layer path; used both to build paths and, in
        /// SanitizeLayerName, to keep result names from adding extra levels.
        /// </summary>
        private const string LayerPathSeparator = "::";

        public override string EnglishName => "syrarixBakeGeometry";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return Execute(doc);
        }

        /// <summary>
        /// A non-null manager fixes the analysis to that manager's current display, so no
        /// analysis-type option is offered; with no manager the default comes from whichever
        /// analysis is on, or sun hours if none is.
        /// </summary>
        internal Result Execute(RhinoDoc doc, AnalysisManager manager = null)
        {
            syrarix.Telemetry.UsageLogger.Instance.Log("BakeGeometryCmd");

            var go = new GetObject();
            go.SetCommandPrompt(Strings.Bake_Cmd_Prompt);
            // Objects selected before the command runs are not taken, so the object set always
            // comes from this prompt.
            go.EnablePreSelect(false, true);
            // Pressing Enter without picking anything returns Nothing, which bakes every result of
            // the chosen analysis.
            go.AcceptNothing(true);
            go.GeometryFilter = ObjectType.Surface |
                ObjectType.Brep |
                ObjectType.Mesh |
                ObjectType.InstanceReference |
                ObjectType.SubD |
                ObjectType.Extrusion;
            go.GroupSelect = true;
            go.SubObjectSelect = false;

            IReadOnlyList<AnalysisBakeTargetOption> targets = AnalysisBakeTargets.All;
            var activeTarget = GetActiveTarget();
            // defaultTarget decides which entry the option list starts on, so it matches the
            // analysis currently shown when there is one.
            var defaultTarget = manager == null ? GetDefaultCommandTarget(activeTarget) : CreateSelection(manager).Target;
            string[] optionNames = GetCommandOptionNames();
            int analysisTypeOptionIndex = manager == null ? go.AddOptionList(Strings.AnalysisType_Cmd_Option, optionNames, FindTargetOptionIndex(defaultTarget)) : 0;
            // The current display mode is used only when the default target is exactly the active
            // one; otherwise the bake applies the target's own mode overrides.
            var selected = manager == null ? CreateSelection(defaultTarget, useCurrentDisplayMode: activeTarget.HasValue && defaultTarget == activeTarget.Value) : CreateSelection(manager);

            GetResult result;
            while (true)
            {
                // A minimum of one and a maximum of zero lets the user pick any number of objects;
                // the loop keeps prompting while the user changes options.
                result = go.GetMultiple(1, 0);
                if (result != GetResult.Option)
                {
                    break;
                }

                var option = go.Option();
                if (option.Index == analysisTypeOptionIndex)
                {
                    // The list index is clamped into the targets list, and a newly chosen type
                    // always gets a selection that applies its own modes rather than the current
                    // display.
                    var selectedOption = targets[Math.Clamp(option.CurrentListOptionIndex, 0, targets.Count - 1)];
                    selected = CreateSelection(selectedOption.Kind);
                }
            }

            if (result == GetResult.Nothing)
            {
                // Nothing picked means no object filter, so all results of the selection are
                // baked.
                return BakeToDocument(doc, selected, null, out _);
            }

            if (result == GetResult.Object)
            {
                // Only the ids of the picked objects are kept; CreateBakeItems uses them to drop
                // items whose source is not among them.
                var selectedObjectIds = new HashSet<Guid>();
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var objRef = go.Object(i);
                    if (objRef != null)
                    {
                        selectedObjectIds.Add(objRef.ObjectId);
                    }
                }

                return BakeToDocument(doc, selected, selectedObjectIds, out string layerFullPath);
            }

            if (result == GetResult.Cancel)
            {
                return Result.Cancel;
            }

            // Any other prompt result ends the command without baking and reports success.
            return Result.Success;
        }

        /// <summary>
        /// Entry point for callers that name a target directly; Active, after normalization, bakes
        /// whatever analysis is shown with its current modes, and any other target builds a
        /// selection that applies that target's modes. Fails with a message when nothing is active.
        /// </summary>
        internal static Result BakeAnalysis(RhinoDoc doc, AnalysisBakeTargetKind target, out string layerFullPath, bool addLegend = false, bool addStats = false)
        {
            var selected = GetActiveSelection();
            layerFullPath = null;
            target = AnalysisBakeTargets.Normalize(target);
            if (target != AnalysisBakeTargetKind.Active)
            {
                selected = CreateSelection(target);
            }

            if (selected == null)
            {
                RhinoApp.WriteLine("syrarix bake: turn on an analysis to bake its results into the drawing.");
                return Result.Failure;
            }

            return BakeToDocument(doc, selected, null, out layerFullPath, addLegend, addStats);
        }

        /// <summary>
        /// Adds the selection's bake items to the document and reports success only when at least
        /// one object was added. layerFullPath is set once items exist, so callers can find the
        /// results layer; statistics are collected only when a legend or statistics are requested.
        /// </summary>
        private static Result BakeToDocument(RhinoDoc doc, BakeSelection selected, HashSet<Guid> selectedObjectIds, out string layerFullPath, bool addLegend = false, bool addStats = false)
        {
            layerFullPath = null;
            if (doc == null || selected?.Manager == null)
            {
                return Result.Failure;
            }

            AnalysisStatisticsResult statistics = null;
            // The callback stores whatever statistics the manager reports during item creation; it
            // is null when no annotations are requested, so managers skip producing them.
            var items = CreateBakeItems(selected, selectedObjectIds, (addLegend || addStats) ? (result => statistics = result) : null);
            if (items.Count == 0)
            {
                RhinoApp.WriteLine("syrarix bake: turn on an analysis and make sure it has results before baking to the drawing.");
                return Result.Failure;
            }

            layerFullPath = GetAnalysisResultsLayerPath(selected);
            var layer = EnsureLayer(doc, layerFullPath);
            var bakedObjectIds = new List<Guid>();
            int skipped = 0;
            // One render material per texture key within a bake, so items that share a texture
            // share a material and a PNG file.
            var materialCache = new Dictionary<AnalysisBakeTexture, RenderMaterial>();

            foreach (var item in items)
            {
                var objectId = AddBakeItemToDocument(item, doc, layer.Index, materialCache);
                if (objectId != Guid.Empty)
                {
                    bakedObjectIds.Add(objectId);
                }
                else
                {
                    // Items that are invalid or fail to be added are counted, not fatal; the count
                    // is reported once at the end.
                    skipped++;
                }
            }

            if (bakedObjectIds.Count > 0 && (addLegend || addStats))
            {
                // Annotations need a descriptor for the target; when the factory returns none, the
                // meshes are baked without legend or statistics.
                var descriptor = AnalysisDescriptorFactory.ForBakeTarget(selected.Target, statistics?.Items);
                if (descriptor != null)
                {
                    // The annotations are placed from the combined bounding box of all meshes
                    // baked in this run.
                    var contentBBox = BoundingBox.Empty;
                    foreach (var id in bakedObjectIds)
                    {
                        contentBBox.Union(doc.Objects.FindId(id).Geometry.GetBoundingBox(accurate: true));
                    }

                    var annotationItems = AnalysisBakeAnnotations.CreateItems(contentBBox, descriptor, addLegend, addStats);
                    foreach (var annotation in annotationItems)
                    {
                        using (annotation)
                        {
                            // Each annotation goes on its own child layer named after it, under
                            // the results layer.
                            var annotationLayer = EnsureLayer(doc, layerFullPath + LayerPathSeparator + annotation.Name);
                            var annotationIds = annotation.AddToDocument(doc, annotationLayer.Index);
                            bakedObjectIds.AddRange(annotationIds);
                            // Annotation objects that were not added count toward the same skipped
                            // total as meshes.
                            skipped += annotation.Objects.Count - annotationIds.Count;
                        }
                    }
                }
            }

            if (bakedObjectIds.Count > 0)
            {
                // Selecting the new objects, annotations included, leaves the bake ready for the
                // user to move or inspect.
                doc.Objects.Select(bakedObjectIds);
            }

            if (skipped > 0)
            {
                RhinoApp.WriteLine($"syrarix bake: skipped {skipped} analysis mesh{(skipped == 1 ? string.Empty : "es")} that could not be added to the document.");
            }

            doc.RedrawFast();

            return bakedObjectIds.Count > 0 ? Result.Success : Result.Failure;
        }

        /// <summary>
        /// Builds the bake items for the selection's kind, reports statistics where the kind
        /// supports it, names every item after the selection, and then applies the object filter. A
        /// manager of the wrong type for its kind yields an empty list, which BakeToDocument
        /// reports as having no results.
        /// </summary>
        private static List<AnalysisBakeItem> CreateBakeItems(BakeSelection selected, HashSet<Guid> selectedObjectIds, Action<AnalysisStatisticsResult> onStatistics = null)
        {
            List<AnalysisBakeItem> items;
            switch (selected.Kind)
            {
                case BakeAnalysisKind.Sunlight:
                    items = selected.Manager is SunlightManager sunlight
                        ? CreateSunlightBakeItems(sunlight, selected, onStatistics)
                        : new List<AnalysisBakeItem>();
                    break;
                case BakeAnalysisKind.Wind:
                    items = (selected.Manager as WindManager)?.CreateBakeItems(
                        false,
                        selected.UseCurrentDisplayMode ? null : GetWindComfortModeOverride(selected.Target),
                        selected.UseCurrentDisplayMode ? null : GetWindSpeedupModeOverride(selected.Target),
                        onStatistics) ?? new List<AnalysisBakeItem>();
                    break;
                case BakeAnalysisKind.Microclimate:
                    // Microclimate uses the wind manager with the first argument true and no mode
                    // overrides.
                    items = (selected.Manager as WindManager)?.CreateBakeItems(true, onStatistics: onStatistics) ?? new List<AnalysisBakeItem>();
                    break;
                case BakeAnalysisKind.Stormwater:
                    items = (selected.Manager as StormwaterManager)?.CreateBakeItems(
                        selected.UseCurrentDisplayMode ? null : GetStormwaterVelocityModeOverride(selected.Target),
                        onStatistics) ?? new List<AnalysisBakeItem>();
                    break;
                default:
                    // Daylight, earthworks, views and custom selections all bake the manager's
                    // analysis meshes directly.
                    items = CreateAnalysisMeshBakeItems(selected.Manager);
                    break;
            }

            // Earthworks and daylight report statistics here because their items come from the
            // generic mesh path, which has no statistics callback.
            if (selected.Manager is EarthworksManager earthworksManager && onStatistics != null)
            {
                onStatistics(earthworksManager.LatestStatistics);
            }

            if (selected.Manager is DaylightManager daylightManager && onStatistics != null)
            {
                onStatistics(daylightManager.CaptureBakeStatistics());
            }

            // Names are replaced after creation, so every item carries the selection's full name
            // even when the manager assigned a shorter one.
            items = RenameBakeItems(items, GetBakeObjectName(selected));

            if (selectedObjectIds == null || selectedObjectIds.Count == 0)
            {
                return items;
            }

            var selectedItems = new List<AnalysisBakeItem>();
            foreach (var item in items)
            {
                // Items with an empty source id are not tied to a picked object and are always
                // kept.
                if (item.SourceId == Guid.Empty || selectedObjectIds.Contains(item.SourceId))
                {
                    selectedItems.Add(item);
                }
            }

            return selectedItems;
        }

        /// <summary>
        /// Bakes a sunlight target, changing the manager's modes when the target is not what is
        /// displayed. The state is captured before anything changes, and the finally block restores
        /// it on every path through the try, including exceptions.
        /// </summary>
        private static List<AnalysisBakeItem> CreateSunlightBakeItems(SunlightManager manager, BakeSelection selected, Action<AnalysisStatisticsResult> onStatistics = null)
        {
            if (manager == null)
            {
                return new List<AnalysisBakeItem>();
            }

            if (selected.UseCurrentDisplayMode)
            {
                return CreateCurrentSunlightBakeItems(manager, selected.Target, onStatistics);
            }

            var originalState = new SunlightBakeState(manager);
            // Waiting for any running analysis first keeps the following mode check and the
            // captured results consistent.
            manager.WaitForAnalysisIdle();

            if (manager.Toggle.Active && IsSunlightBakeTargetActive(manager, selected.Target))
            {
                // When the target is already on screen, the current results are baked without
                // changing or restoring anything.
                return CreateCurrentSunlightBakeItems(manager, selected.Target, onStatistics);
            }

            try
            {
                if (!manager.Toggle.Active)
                {
                    // With the toggle off, the target's modes are set before the toggle is
                    // switched on, so it comes on with those modes already in place.
                    ApplySunlightBakeTarget(manager, selected.Target);
                }

                if (!manager.Toggle.Active)
                {
                    manager.Toggle.Active = true;
                }

                // The modes are set again once the toggle is on, then a fresh analysis is run and
                // awaited so the captured meshes match the target.
                ApplySunlightBakeTarget(manager, selected.Target);
                manager.TriggerAnalysis(new ObjectManagementEventArgs());
                manager.WaitForAnalysisIdle();

                return CreateCurrentSunlightBakeItems(manager, selected.Target, onStatistics);
            }
            finally
            {
                RestoreSunlightBakeState(manager, originalState);
            }
        }

        /// <summary>
        /// Reports statistics first, then bakes either the single-shadow bitmaps built by this
        /// class or the manager's own analysis meshes for every other sunlight target.
        /// </summary>
        private static List<AnalysisBakeItem> CreateCurrentSunlightBakeItems(SunlightManager manager, AnalysisBakeTargetKind target, Action<AnalysisStatisticsResult> onStatistics = null)
        {
            onStatistics?.Invoke(manager.CaptureBakeStatistics());

            return target == AnalysisBakeTargetKind.ShadowsSingle
                ? CreateSingleShadowBakeItems(manager)
                : CreateAnalysisMeshBakeItems(manager);
        }

        /// <summary>
        /// Single-shadow textures are drawn from the latent map at the current spacing, or at a
        /// finer spacing when SingleShadowBakeSpacing says one is finer. The display spacing is
        /// always put back, and if the finer pass produces no items the capture is repeated at the
        /// display spacing.
        /// </summary>
        private static List<AnalysisBakeItem> CreateSingleShadowBakeItems(SunlightManager manager)
        {
            if (manager == null || manager.Count == 0)
            {
                return new List<AnalysisBakeItem>();
            }

            manager.WaitForAnalysisIdle();
            float displaySpacingMeters = manager.SpacingMeters;
            float bakeSpacingMeters = GetSingleShadowBakeSpacingMeters(manager);
            if (!SingleShadowBakeSpacing.IsFiner(bakeSpacingMeters, displaySpacingMeters))
            {
                return CaptureSingleShadowBakeItems(manager);
            }

            try
            {
                // Changing the spacing makes the manager recompute its meshes, so the capture
                // waits for that to finish.
                manager.Spacing = bakeSpacingMeters;
                manager.WaitForAnalysisIdle();
                var items = CaptureSingleShadowBakeItems(manager);
                if (items.Count > 0)
                {
                    return items;
                }
            }
            finally
            {
                // Restores the display spacing whether the finer pass succeeded, came back empty
                // or threw.
                manager.Spacing = displaySpacingMeters;
            }

            // Reached only when the finer pass gave no items; the wait lets the meshes rebuilt at
            // display spacing settle before capturing again.
            manager.WaitForAnalysisIdle();
            return CaptureSingleShadowBakeItems(manager);
        }

        /// <summary>
        /// Gathers the bitmap size of every mesh that has a non-empty bitmap and lets
        /// SingleShadowBakeSpacing pick a spacing from the display spacing and the AnalysisMesh
        /// bitmap limits.
        /// </summary>
        private static float GetSingleShadowBakeSpacingMeters(SunlightManager manager)
        {
            var bitmapSizes = new List<(int Width, int Height)>();
            foreach (var mesh in manager.AnalysisMeshes)
            {
                if (mesh != null && mesh.BitmapWidth > 0 && mesh.BitmapHeight > 0)
                {
                    bitmapSizes.Add((mesh.BitmapWidth, mesh.BitmapHeight));
                }
            }

            return SingleShadowBakeSpacing.ComputeMeters(manager.SpacingMeters, bitmapSizes, AnalysisMesh.MaxBitmapDimension, AnalysisMesh.MaxBitmapPixelCount);
        }

        /// <summary>
        /// One item per analysis mesh that has a Rhino mesh, a non-empty shadow bitmap and a valid
        /// duplicate; each item owns a copy of the mesh and its own BGRA pixel buffer.
        /// </summary>
        private static List<AnalysisBakeItem> CaptureSingleShadowBakeItems(SunlightManager manager)
        {
            var items = new List<AnalysisBakeItem>();

            foreach (var analysisMesh in manager.AnalysisMeshes)
            {
                if (analysisMesh?.RhinoMesh == null)
                {
                    continue;
                }

                var texturePixels = CreateSingleShadowPixels(analysisMesh, manager);
                if (texturePixels.Length == 0)
                {
                    continue;
                }

                var mesh = analysisMesh.RhinoMesh.DuplicateMesh();
                if (mesh == null || !mesh.IsValid)
                {
                    continue;
                }

                var texture = new AnalysisBakeTexture(analysisMesh.Id, texturePixels, analysisMesh.BitmapWidth, analysisMesh.BitmapHeight, AnalysisBakePixelOrder.Bgra32);
                items.Add(new AnalysisBakeItem(analysisMesh.Id, mesh, texture, GetBakeObjectName(manager)));
            }

            return items;
        }

        /// <summary>
        /// Draws the single-shadow bitmap as BGRA bytes from the mesh's latent map, with pixels
        /// that are missing or NaN drawn in the neutral color. Values above 0.5 in the
        /// selected-shadow map get the selected-shadow color, otherwise latent values of 0.5 or
        /// less get the shadow color and higher values the neutral color. An empty array is
        /// returned when the size or map is missing.
        /// </summary>
        private static byte[] CreateSingleShadowPixels(AnalysisMesh analysisMesh, SunlightManager manager)
        {
            int width = analysisMesh.BitmapWidth;
            int height = analysisMesh.BitmapHeight;
            var latentMap = analysisMesh.LatentMap;
            if (width <= 0 || height <= 0 || latentMap == null || latentMap.Length == 0)
            {
                return Array.Empty<byte>();
            }

            var selectedShadowMap = analysisMesh.SelectedShadowMap;
            // Four bytes per pixel, rows written top to bottom; a 3 by 2 bitmap gives 24 bytes.
            var pixels = new byte[width * height * 4];
            // All three colors are forced opaque so the baked texture has no transparent cells.
            var shadedColor = MakeOpaque(manager.NeutralColor.Color);
            var singleShadowColor = MakeOpaque(manager.ShadowColor.Color);
            var highlightedColor = MakeOpaque(manager.SelectedShadowColor.Color);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // The latent map is read column by column with rows counted from the bottom:
                    // for height 2, pixel x=1, y=0 reads index 1*2 + (2-1-0) = 3.
                    int bitmapIndex = (x * height) + (height - 1 - y);
                    Color color = shadedColor;
                    if (bitmapIndex >= 0 && bitmapIndex < latentMap.Length)
                    {
                        var averageHeight = latentMap[bitmapIndex];
                        if (!float.IsNaN(averageHeight))
                        {
                            var isSelected = selectedShadowMap != null &&
                                bitmapIndex < selectedShadowMap.Length &&
                                !float.IsNaN(selectedShadowMap[bitmapIndex]) &&
                                selectedShadowMap[bitmapIndex] > 0.5f;
                            color = isSelected
                                ? highlightedColor
                                : averageHeight <= 0.5f
                                    ? singleShadowColor
                                    : shadedColor;
                        }
                    }

                    // The output index is row-major: pixel x=1, y=1 in a 3-wide bitmap starts at
                    // byte ((1*3)+1)*4 = 16.
                    WriteBgraPixel(pixels, ((y * width) + x) * 4, color);
                }
            }

            return pixels;
        }

        private static Color MakeOpaque(Color color)
        {
            // Keeps the color's RGB and sets alpha to 255.
            return Color.FromArgb(255, color.R, color.G, color.B);
        }

        /// <summary>
        /// Writes one pixel in B, G, R, A byte order starting at offset; the caller must leave room
        /// for four bytes.
        /// </summary>
        private static void WriteBgraPixel(byte[] pixels, int offset, Color color)
        {
            pixels[offset] = color.B;
            pixels[offset + 1] = color.G;
            pixels[offset + 2] = color.R;
            pixels[offset + 3] = color.A;
        }

        /// <summary>
        /// Tells whether the manager's current modes already show the target: shadow mode takes
        /// precedence over energy, and every target not listed counts as sun hours, meaning neither
        /// shadow nor energy mode is on.
        /// </summary>
        private static bool IsSunlightBakeTargetActive(SunlightManager manager, AnalysisBakeTargetKind target)
        {
            switch (target)
            {
                case AnalysisBakeTargetKind.Energy:
                    return !manager.ShadowMode.Active && manager.EnergyMode.Active;
                case AnalysisBakeTargetKind.ShadowsSingle:
                    return manager.ShadowMode.Active && !manager.MultipleColorsMode.Active;
                case AnalysisBakeTargetKind.ShadowsMultiple:
                    return manager.ShadowMode.Active && manager.MultipleColorsMode.Active;
                default:
                    return !manager.ShadowMode.Active && !manager.EnergyMode.Active;
            }
        }

        /// <summary>
        /// Sets the three sunlight mode switches to the combination that shows the target; this is
        /// the inverse of IsSunlightBakeTargetActive and the default again means sun hours.
        /// </summary>
        private static void ApplySunlightBakeTarget(SunlightManager manager, AnalysisBakeTargetKind target)
        {
            switch (target)
            {
                case AnalysisBakeTargetKind.Energy:
                    manager.ShadowMode.Active = false;
                    manager.MultipleColorsMode.Active = false;
                    manager.EnergyMode.Active = true;
                    break;
                case AnalysisBakeTargetKind.ShadowsSingle:
                    manager.EnergyMode.Active = false;
                    manager.ShadowMode.Active = true;
                    manager.MultipleColorsMode.Active = false;
                    break;
                case AnalysisBakeTargetKind.ShadowsMultiple:
                    manager.EnergyMode.Active = false;
                    manager.ShadowMode.Active = true;
                    manager.MultipleColorsMode.Active = true;
                    break;
                default:
                    manager.ShadowMode.Active = false;
                    manager.MultipleColorsMode.Active = false;
                    manager.EnergyMode.Active = false;
                    break;
            }
        }

        /// <summary>
        /// Puts back the state captured before the bake. If the analysis was off, it is switched
        /// off and the modes are restored without reanalysis; if it was on, the modes and toggle
        /// are restored and the analysis is rerun and awaited only when something differs, so an
        /// unchanged display is not recomputed.
        /// </summary>
        private static void RestoreSunlightBakeState(SunlightManager manager, SunlightBakeState state)
        {
            if (!state.ToggleActive)
            {
                manager.Toggle.Active = false;
                manager.ShadowMode.Active = state.ShadowMode;
                manager.MultipleColorsMode.Active = state.MultipleColorsMode;
                manager.EnergyMode.Active = state.EnergyMode;
                return;
            }

            bool changedMode = manager.ShadowMode.Active != state.ShadowMode ||
                               manager.MultipleColorsMode.Active != state.MultipleColorsMode ||
                               manager.EnergyMode.Active != state.EnergyMode ||
                               !manager.Toggle.Active;
            manager.ShadowMode.Active = state.ShadowMode;
            manager.MultipleColorsMode.Active = state.MultipleColorsMode;
            manager.EnergyMode.Active = state.EnergyMode;
            manager.Toggle.Active = true;
            if (changedMode)
            {
                manager.TriggerAnalysis(new ObjectManagementEventArgs());
                manager.WaitForAnalysisIdle();
            }
        }

        /// <summary>
        /// Comfort target forces comfort on, direction and speedup force it off, and any other
        /// target leaves it unchanged.
        /// </summary>
        private static bool? GetWindComfortModeOverride(AnalysisBakeTargetKind target)
        {
            switch (target)
            {
                case AnalysisBakeTargetKind.WindComfort:
                    return true;
                case AnalysisBakeTargetKind.WindDirection:
                case AnalysisBakeTargetKind.WindSpeedup:
                    return false;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Speedup target forces speedup on, direction and comfort force it off, and any other
        /// target leaves it unchanged.
        /// </summary>
        private static bool? GetWindSpeedupModeOverride(AnalysisBakeTargetKind target)
        {
            switch (target)
            {
                case AnalysisBakeTargetKind.WindSpeedup:
                    return true;
                case AnalysisBakeTargetKind.WindDirection:
                case AnalysisBakeTargetKind.WindComfort:
                    return false;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Depth forces velocity mode off, velocity forces it on, and other targets leave it
        /// unchanged.
        /// </summary>
        private static bool? GetStormwaterVelocityModeOverride(AnalysisBakeTargetKind target)
        {
            switch (target)
            {
                case AnalysisBakeTargetKind.StormwaterDepth:
                    return false;
                case AnalysisBakeTargetKind.StormwaterVelocity:
                    return true;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns new items that keep each source id, mesh and texture but carry the given name; a
        /// null list becomes an empty list, and a blank name leaves the items as they are.
        /// </summary>
        private static List<AnalysisBakeItem> RenameBakeItems(List<AnalysisBakeItem> items, string name)
        {
            if (items == null || items.Count == 0 || string.IsNullOrWhiteSpace(name))
            {
                return items ?? new List<AnalysisBakeItem>();
            }

            var renamedItems = new List<AnalysisBakeItem>(items.Count);
            foreach (var item in items)
            {
                renamedItems.Add(new AnalysisBakeItem(item.SourceId, item.Mesh, item.Texture, name));
            }

            return renamedItems;
        }

        /// <summary>
        /// Bakes each analysis mesh of the manager with its current bitmap. Daylight meshes whose
        /// latent map has no finite value are skipped, and their pixels come from the daylight
        /// manager's exact copy; other managers refresh the host bitmap and the buffer is copied so
        /// the item owns its pixels.
        /// </summary>
        private static List<AnalysisBakeItem> CreateAnalysisMeshBakeItems(AnalysisManager manager)
        {
            var items = new List<AnalysisBakeItem>();
            if (manager == null || manager.Count == 0)
            {
                return items;
            }

            foreach (var analysisMesh in manager.AnalysisMeshes)
            {
                if (analysisMesh?.RhinoMesh == null)
                {
                    continue;
                }

                var isDaylight = manager is DaylightManager;
                if (isDaylight)
                {
                    var latentMap = analysisMesh.LatentMap;
                    if (latentMap == null || !Array.Exists(latentMap, float.IsFinite))
                    {
                        continue;
                    }

                }

                var mesh = analysisMesh.RhinoMesh.DuplicateMesh();
                if (mesh == null || !mesh.IsValid)
                {
                    continue;
                }

                if (!isDaylight)
                {
                    analysisMesh.EnsureHostBitmapCurrent();
                }
                var texture = new AnalysisBakeTexture(
                    analysisMesh.Id,
                    isDaylight
                        ? ((DaylightManager)manager).CopyExactDaylightPixels(analysisMesh, false)
                        : ClonePixelBuffer(analysisMesh.BitmapPixels),
                    analysisMesh.BitmapWidth,
                    analysisMesh.BitmapHeight,
                    AnalysisBakePixelOrder.Bgra32);
                items.Add(new AnalysisBakeItem(analysisMesh.Id, mesh, texture, GetBakeObjectName(manager)));
            }

            return items;
        }

        /// <summary>
        /// Returns a separate copy of the pixel bytes, or an empty array for null or empty input.
        /// </summary>
        private static byte[] ClonePixelBuffer(byte[] pixels)
        {
            if (pixels == null || pixels.Length == 0)
            {
                return Array.Empty<byte>();
            }

            var clone = new byte[pixels.Length];
            Buffer.BlockCopy(pixels, 0, clone, 0, pixels.Length);
            return clone;
        }

        /// <summary>
        /// Adds one item as a mesh on the given layer with the Rendered display mode override, so
        /// its texture material is visible in any viewport mode, and returns the new id or
        /// Guid.Empty when the item is invalid or any step fails.
        /// </summary>
        private static Guid AddBakeItemToDocument(AnalysisBakeItem item, RhinoDoc doc, int layerIndex, Dictionary<AnalysisBakeTexture, RenderMaterial> materialCache)
        {
            if (item == null || !item.IsValid)
            {
                return Guid.Empty;
            }

            // The item's mesh is duplicated again so the document gets its own instance.
            var mesh = item.Mesh.DuplicateMesh();
            if (mesh == null || !mesh.IsValid)
            {
                return Guid.Empty;
            }

            var attributes = doc.CreateDefaultAttributes();
            attributes.LayerIndex = layerIndex;
            attributes.Name = item.Name;
            attributes.SetDisplayModeOverride(DisplayModeDescription.GetDisplayMode(DisplayModeDescription.RenderedId));

            var objectId = doc.Objects.AddMesh(mesh, attributes);
            if (objectId == Guid.Empty)
            {
                return Guid.Empty;
            }

            var rhinoObject = doc.Objects.FindId(objectId);
            if (rhinoObject == null)
            {
                return Guid.Empty;
            }

            // The first item with a given texture creates the material, writes its PNG and adds it
            // to the document; later items with the same key reuse it.
            if (!materialCache.TryGetValue(item.Texture, out var renderMaterial))
            {
                renderMaterial = CreateDocumentRenderMaterial(doc, item.Texture);
                doc.RenderMaterials.Add(renderMaterial);
                materialCache[item.Texture] = renderMaterial;
            }

            rhinoObject.RenderMaterial = renderMaterial;
            // Commits the material assignment to the document object.
            rhinoObject.CommitChanges();

            return objectId;
        }

        /// <summary>
        /// Builds a basic render material whose diffuse texture is the PNG just written. Nearest
        /// magnification and the disabled filter parameter keep every analysis cell a sharp block,
        /// and the repeat of -1 in V mirrors the bitmap vertically on the mesh's texture
        /// coordinates.
        /// </summary>
        private static RenderMaterial CreateDocumentRenderMaterial(RhinoDoc doc, AnalysisBakeTexture texture)
        {
            var bitmapPath = CreateTempMapPathWithTimestamp(texture.Id);
            SaveTextureToPng(texture, bitmapPath);

            var docTexture = new Texture
            {
                TextureType = TextureType.Bitmap,
                FileName = bitmapPath,
                MagFilter = TextureFilter.Nearest
            };

            var material = new Material();
            material.SetTexture(docTexture, TextureType.Bitmap);

            var renderMaterial = RenderMaterial.CreateBasicMaterial(material, doc);
            var renderTexture = renderMaterial.GetTextureFromUsage(RenderMaterial.StandardChildSlots.Diffuse);
            renderTexture.SetRepeat(new Vector3d(1, -1, 1), RenderContent.ChangeContexts.Program);
            renderTexture.SetParameter("filter", false);

            return renderMaterial;
        }

        /// <summary>
        /// Writes the texture as a PNG at the given path, creating the temp directory first. The
        /// pixel array is pinned so the bitmap can wrap it directly with a stride of width*4; the
        /// bitmap is disposed inside the try, so the pin is released only after the file is saved.
        /// </summary>
        private static void SaveTextureToPng(AnalysisBakeTexture texture, string bitmapPath)
        {
            Directory.CreateDirectory(Constants.TempDirectoryPath);

            // GDI bitmaps expect BGRA data; RGBA sources are converted first.
            byte[] pixels = texture.PixelOrder == AnalysisBakePixelOrder.Rgba32
                ? ConvertRgbaToBgra(texture.Pixels, texture.Width, texture.Height)
                : texture.Pixels;
            var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                var scan0 = Marshal.UnsafeAddrOfPinnedArrayElement(pixels, 0);
                using (var bitmap = new Bitmap(texture.Width, texture.Height, texture.Width * 4, PixelFormat.Format32bppArgb, scan0))
                {
                    bitmap.Save(bitmapPath, ImageFormat.Png);
                }
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Swaps the first and third byte of each pixel and keeps green and alpha; the input must
        /// hold at least width*height*4 bytes.
        /// </summary>
        private static byte[] ConvertRgbaToBgra(byte[] rgba, int width, int height)
        {
            int pixelCount = width * height;
            var bgra = new byte[pixelCount * 4];
            for (int i = 0; i < pixelCount; i++)
            {
                int index = i * 4;
                bgra[index] = rgba[index + 2];
                bgra[index + 1] = rgba[index + 1];
                bgra[index + 2] = rgba[index];
                bgra[index + 3] = rgba[index + 3];
            }

            return bgra;
        }

        /// <summary>
        /// Builds a unique PNG path in the temp directory from the texture id, a timestamp to
        /// hundredths of a second and eight random hex digits, so bakes within the same hundredth
        /// still get different files.
        /// </summary>
        private static string CreateTempMapPathWithTimestamp(Guid objectId)
        {
            var now = DateTime.Now;
            string timestamp = now.ToString("yyMMdd_HHmmssff", CultureInfo.InvariantCulture);
            string guidHex = objectId.ToString("N");
            string randomId = Guid.NewGuid().ToString("N").Substring(0, 8);

            string fileName = $"CAT_{guidHex}_{timestamp}_{randomId}.png";
            return Path.Combine(Constants.TempDirectoryPath, fileName);
        }

        /// <summary>
        /// Selection for whatever analysis is on, using its current display; null when none is on.
        /// </summary>
        private static BakeSelection GetActiveSelection()
        {
            var target = GetActiveTarget();
            return target.HasValue ? CreateSelection(target.Value, useCurrentDisplayMode: true) : null;
        }

        /// <summary>
        /// Order of preference: the passed target, then the analysis currently on, then sun hours.
        /// </summary>
        private static AnalysisBakeTargetKind GetDefaultCommandTarget(AnalysisBakeTargetKind? activeTarget = null)
        {
            return activeTarget ?? GetActiveTarget() ?? AnalysisBakeTargetKind.SunHours;
        }

        /// <summary>
        /// Checks the analyses in a fixed order and returns the first one that is on: sunlight,
        /// daylight, microclimate, wind, earthworks, stormwater, views. Microclimate is checked
        /// before the wind toggle because both use the wind manager. Null when no collection exists
        /// or nothing is on.
        /// </summary>
        private static AnalysisBakeTargetKind? GetActiveTarget()
        {
            var collection = SyrarixData.AnalysisManagerCollection;
            if (collection == null)
            {
                return null;
            }

            if (collection.SunlightManager?.Toggle.Active ?? false)
            {
                return GetSunlightTarget(collection.SunlightManager);
            }

            if (collection.DaylightManager?.Toggle.Active ?? false)
            {
                return AnalysisBakeTargetKind.Daylight;
            }

            var wind = collection.WindManager;
            if (wind?.MicroclimateToggle.Active == true)
            {
                return AnalysisBakeTargetKind.Microclimate;
            }

            if (wind?.Toggle.Active == true)
            {
                return GetWindTarget(wind);
            }

            if (collection.EarthworksManager?.Toggle.Active ?? false)
            {
                return AnalysisBakeTargetKind.Earthworks;
            }

            if (collection.StormwaterManager?.Toggle.Active ?? false)
            {
                return GetStormwaterTarget(collection.StormwaterManager);
            }

            return collection.ViewsManager?.Toggle.Active ?? false
                ? AnalysisBakeTargetKind.Views
                : null;
        }

        /// <summary>
        /// Option names are in the same order as AnalysisBakeTargets.All, so a list index maps
        /// straight back to a target.
        /// </summary>
        private static string[] GetCommandOptionNames()
        {
            var targets = AnalysisBakeTargets.All;
            var names = new string[targets.Count];
            for (int i = 0; i < targets.Count; i++)
            {
                names[i] = targets[i].CommandName;
            }

            return names;
        }

        /// <summary>
        /// Position of the target in the option list, or 0 when it is not listed.
        /// </summary>
        private static int FindTargetOptionIndex(AnalysisBakeTargetKind target)
        {
            var targets = AnalysisBakeTargets.All;
            for (int i = 0; i < targets.Count; i++)
            {
                if (targets[i].Kind == target)
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// Turns a target into a selection bound to the manager that computes it; Active resolves
        /// to the live display. Without a manager collection the selection has a null manager,
        /// which BakeToDocument rejects. Targets outside the known kinds fall back to the sunlight
        /// manager as Custom.
        /// </summary>
        private static BakeSelection CreateSelection(AnalysisBakeTargetKind target, bool useCurrentDisplayMode = false)
        {
            target = AnalysisBakeTargets.Normalize(target);
            if (target == AnalysisBakeTargetKind.Active)
            {
                return GetActiveSelection();
            }

            var collection = SyrarixData.AnalysisManagerCollection;
            if (collection == null)
            {
                return new BakeSelection(target, GetKind(target), null, useCurrentDisplayMode);
            }

            var kind = GetKind(target);
            return kind switch
            {
                BakeAnalysisKind.Sunlight => new BakeSelection(target, kind, collection.SunlightManager, useCurrentDisplayMode),
                BakeAnalysisKind.Daylight => new BakeSelection(target, kind, collection.DaylightManager, useCurrentDisplayMode),
                BakeAnalysisKind.Wind => new BakeSelection(target, kind, collection.WindManager, useCurrentDisplayMode),
                BakeAnalysisKind.Microclimate => new BakeSelection(target, kind, collection.WindManager, useCurrentDisplayMode),
                BakeAnalysisKind.Earthworks => new BakeSelection(target, kind, collection.EarthworksManager, useCurrentDisplayMode),
                BakeAnalysisKind.Stormwater => new BakeSelection(target, kind, collection.StormwaterManager, useCurrentDisplayMode),
                BakeAnalysisKind.Views => new BakeSelection(target, kind, collection.ViewsManager, useCurrentDisplayMode),
                _ => new BakeSelection(target, BakeAnalysisKind.Custom, collection.SunlightManager, useCurrentDisplayMode)
            };
        }

        /// <summary>
        /// Derives the target from which manager the instance is, compared by reference, and reads
        /// its current modes; an unknown manager becomes an Active, Custom selection. Every result
        /// keeps the current display mode.
        /// </summary>
        private static BakeSelection CreateSelection(AnalysisManager manager)
        {
            var collection = SyrarixData.AnalysisManagerCollection;
            if (collection == null)
            {
                return new BakeSelection(AnalysisBakeTargetKind.Active, BakeAnalysisKind.Custom, manager, useCurrentDisplayMode: true);
            }

            if (ReferenceEquals(manager, collection.SunlightManager))
            {
                return new BakeSelection(GetSunlightTarget(collection.SunlightManager), BakeAnalysisKind.Sunlight, manager, useCurrentDisplayMode: true);
            }

            if (ReferenceEquals(manager, collection.DaylightManager))
            {
                return new BakeSelection(AnalysisBakeTargetKind.Daylight, BakeAnalysisKind.Daylight, manager, useCurrentDisplayMode: true);
            }

            if (ReferenceEquals(manager, collection.WindManager))
            {
                var target = collection.WindManager.MicroclimateToggle.Active
                    ? AnalysisBakeTargetKind.Microclimate
                    : GetWindTarget(collection.WindManager);
                return new BakeSelection(target, GetKind(target), manager, useCurrentDisplayMode: true);
            }

            if (ReferenceEquals(manager, collection.EarthworksManager))
            {
                return new BakeSelection(AnalysisBakeTargetKind.Earthworks, BakeAnalysisKind.Earthworks, manager, useCurrentDisplayMode: true);
            }

            if (ReferenceEquals(manager, collection.StormwaterManager))
            {
                var target = GetStormwaterTarget(collection.StormwaterManager);
                return new BakeSelection(target, BakeAnalysisKind.Stormwater, manager, useCurrentDisplayMode: true);
            }

            if (ReferenceEquals(manager, collection.ViewsManager))
            {
                return new BakeSelection(AnalysisBakeTargetKind.Views, BakeAnalysisKind.Views, manager, useCurrentDisplayMode: true);
            }

            return new BakeSelection(AnalysisBakeTargetKind.Active, BakeAnalysisKind.Custom, manager, useCurrentDisplayMode: true);
        }

        /// <summary>
        /// Groups targets by the manager that computes them: the four sunlight targets map to
        /// Sunlight, the three wind targets to Wind, both stormwater targets to Stormwater, and
        /// anything else to Custom.
        /// </summary>
        private static BakeAnalysisKind GetKind(AnalysisBakeTargetKind target)
        {
            return target switch
            {
                AnalysisBakeTargetKind.SunHours => BakeAnalysisKind.Sunlight,
                AnalysisBakeTargetKind.Daylight => BakeAnalysisKind.Daylight,
                AnalysisBakeTargetKind.Energy => BakeAnalysisKind.Sunlight,
                AnalysisBakeTargetKind.ShadowsSingle => BakeAnalysisKind.Sunlight,
                AnalysisBakeTargetKind.ShadowsMultiple => BakeAnalysisKind.Sunlight,
                AnalysisBakeTargetKind.WindDirection => BakeAnalysisKind.Wind,
                AnalysisBakeTargetKind.WindSpeedup => BakeAnalysisKind.Wind,
                AnalysisBakeTargetKind.WindComfort => BakeAnalysisKind.Wind,
                AnalysisBakeTargetKind.Microclimate => BakeAnalysisKind.Microclimate,
                AnalysisBakeTargetKind.Earthworks => BakeAnalysisKind.Earthworks,
                AnalysisBakeTargetKind.StormwaterDepth => BakeAnalysisKind.Stormwater,
                AnalysisBakeTargetKind.StormwaterVelocity => BakeAnalysisKind.Stormwater,
                AnalysisBakeTargetKind.Views => BakeAnalysisKind.Views,
                _ => BakeAnalysisKind.Custom
            };
        }

        /// <summary>
        /// Reads the displayed sunlight target: shadow mode decides single or multiple shadows from
        /// the colors switch, otherwise energy mode decides between energy and sun hours; null
        /// gives sun hours.
        /// </summary>
        private static AnalysisBakeTargetKind GetSunlightTarget(SunlightManager manager)
        {
            if (manager == null)
            {
                return AnalysisBakeTargetKind.SunHours;
            }

            if (manager.ShadowMode.Active)
            {
                return manager.MultipleColorsMode.Active
                    ? AnalysisBakeTargetKind.ShadowsMultiple
                    : AnalysisBakeTargetKind.ShadowsSingle;
            }

            return manager.EnergyMode.Active
                ? AnalysisBakeTargetKind.Energy
                : AnalysisBakeTargetKind.SunHours;
        }

        /// <summary>
        /// Comfort mode takes precedence; speedup counts only while streamlines are off; everything
        /// else, including a null manager, is direction.
        /// </summary>
        private static AnalysisBakeTargetKind GetWindTarget(WindManager manager)
        {
            if (manager == null)
            {
                return AnalysisBakeTargetKind.WindDirection;
            }

            if (manager.WindComfortMode.Active)
            {
                return AnalysisBakeTargetKind.WindComfort;
            }

            if (manager.SpeedupMode.Active && !manager.StreamlinesMode.Active)
            {
                return AnalysisBakeTargetKind.WindSpeedup;
            }

            return AnalysisBakeTargetKind.WindDirection;
        }

        private static AnalysisBakeTargetKind GetStormwaterTarget(StormwaterManager manager)
        {
            return manager?.VelocityMode.Active == true
                ? AnalysisBakeTargetKind.StormwaterVelocity
                : AnalysisBakeTargetKind.StormwaterDepth;
        }

        /// <summary>
        /// Full path of the results layer: root, Analysis, the analysis name and, when one exists,
        /// a name describing the current result settings.
        /// </summary>
        private static string GetAnalysisResultsLayerPath(BakeSelection selected)
        {
            string analysisLayerName = GetAnalysisLayerName(selected);
            string bakeLayerName = GetBakeLayerName(selected);
            return string.IsNullOrWhiteSpace(bakeLayerName)
                ? string.Join(LayerPathSeparator, SyrarixLayerName, AnalysisLayerName, analysisLayerName)
                : string.Join(LayerPathSeparator, SyrarixLayerName, AnalysisLayerName, analysisLayerName, bakeLayerName);
        }

        /// <summary>
        /// Describes the current result settings for the layer and object name; null for managers
        /// with no specific naming, which leaves the path at three levels.
        /// </summary>
        private static string GetBakeLayerName(BakeSelection selected)
        {
            switch (selected.Manager)
            {
                case SunlightManager sunlightManager:
                    return GetSunlightBakeLayerName(sunlightManager, selected.Target);
                case DaylightManager daylightManager:
                    return SanitizeLayerName(daylightManager.ResultName);
                case WindManager windManager:
                    return selected.Kind == BakeAnalysisKind.Microclimate
                        ? GetMicroclimateBakeLayerName(windManager)
                        : GetWindBakeLayerName(windManager, selected.Target);
                case StormwaterManager stormwaterManager:
                    return GetStormwaterBakeLayerName(stormwaterManager, selected.Target);
                case EarthworksManager:
                    return "Cut Fill";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Single shadows name the start day and shadow hour; the other targets name a day or time
        /// range from FormatSunlightDateTimeRange.
        /// </summary>
        private static string GetSunlightBakeLayerName(SunlightManager manager, AnalysisBakeTargetKind target)
        {
            string startDate = FormatMonthDay(manager.StartMonth.CurrentValue, manager.StartDay.CurrentValue);
            if (target == AnalysisBakeTargetKind.ShadowsSingle)
            {
                return "Shadows Single " + startDate + " " + FormatHour(manager.ShadowHour.CurrentValue);
            }

            string dateTimeRange = FormatSunlightDateTimeRange(manager, startDate);
            return target switch
            {
                AnalysisBakeTargetKind.Energy => "Energy " + dateTimeRange,
                AnalysisBakeTargetKind.ShadowsMultiple => "Shadows Multiple " + dateTimeRange,
                _ => "Sun Hours " + dateTimeRange
            };
        }

        /// <summary>
        /// Season mode with shadows off gives a day range, otherwise the start day with an hour
        /// range; equal ends collapse to a single day or hour.
        /// </summary>
        private static string FormatSunlightDateTimeRange(SunlightManager manager, string startDate)
        {
            if (manager.SeasonMode.Active && !manager.ShadowMode.Active)
            {
                string endDate = FormatMonthDay(manager.EndMonth.CurrentValue, manager.EndDay.CurrentValue);
                return startDate == endDate ? startDate : startDate + " to " + endDate;
            }

            string time = FormatHour(manager.StartHour.CurrentValue);
            string endTime = FormatHour(manager.EndHour.CurrentValue);
            return time == endTime ? $"{startDate} {time}" : $"{startDate} {time} to {endTime}";
        }

        private static string GetWindBakeLayerName(WindManager manager, AnalysisBakeTargetKind target)
        {
            if (target == AnalysisBakeTargetKind.WindComfort)
            {
                // The direction count is rounded and kept at least 1.
                int directions = Math.Max(1, (int)Math.Round(manager.WindComfortDirections.CurrentValue));
                return $"Comfort {directions} Directions {GetWindComfortStandardName(manager)}";
            }

            // Other wind targets are named by the analysis mesh rotation.
            string direction = FormatWindDirection(manager.AnalysisMeshRotation.CurrentValue);
            return target == AnalysisBakeTargetKind.WindSpeedup
                ? "Speedup " + direction
                : "Direction " + direction;
        }

        /// <summary>
        /// Named by the day and hour set for the microclimate analysis.
        /// </summary>
        private static string GetMicroclimateBakeLayerName(WindManager manager)
        {
            return "UTCI " +
                FormatMonthDay(manager.UtciMonth.CurrentValue, manager.UtciDay.CurrentValue) +
                " " +
                FormatHour(manager.UtciHour.CurrentValue);
        }

        private static string GetStormwaterBakeLayerName(StormwaterManager manager, AnalysisBakeTargetKind target)
        {
            // Velocity is named when it is the target or when the target is neither depth nor
            // velocity and velocity mode is on.
            bool velocity = target == AnalysisBakeTargetKind.StormwaterVelocity ||
                            (target != AnalysisBakeTargetKind.StormwaterDepth && manager.VelocityMode.Active);
            return (velocity ? "Velocity" : "Depth") + " " + FormatStormwaterTime(manager);
        }

        /// <summary>
        /// Toggle value 1 and 2 select the names below; any other value gives the last name.
        /// </summary>
        private static string GetWindComfortStandardName(WindManager manager)
        {
            int standard = (int)manager.ComfortStandardToggle.CurrentValue;
            return standard switch
            {
                1 => "LDDC",
                2 => "NEN 8100",
                _ => "Lawson"
            };
        }

        /// <summary>
        /// Names the angle when it is within half a degree of one of eight 45-degree sectors,
        /// otherwise prints it. For -30, normalized is 330, 330/45 rounds to 7, delta is 15, giving
        /// 330 deg; for 359.8, index 8 wraps to 0 and the wrap-around delta is 0.2, giving North.
        /// </summary>
        private static string FormatWindDirection(double degrees)
        {
            string[] names = new[] { "North", "North East", "East", "South East", "South", "South West", "West", "North West" };
            // The double modulo maps negative angles into 0 up to 360.
            double normalized = ((degrees % 360.0) + 360.0) % 360.0;
            int index = (int)Math.Round(normalized / 45.0) % names.Length;
            double centerDegrees = index * 45.0;
            double deltaDegrees = Math.Abs(normalized - centerDegrees);
            deltaDegrees = Math.Min(deltaDegrees, 360.0 - deltaDegrees);
            return deltaDegrees <= 0.5
                ? names[index]
                : $"{normalized:0.#} deg";
        }

        /// <summary>
        /// Live when there is no manager or live mode is on; otherwise the timeline position in
        /// minutes, clamped at zero and shown with at most one decimal.
        /// </summary>
        private static string FormatStormwaterTime(StormwaterManager manager)
        {
            if (manager == null)
            {
                return "Live";
            }

            if (manager.IsLive.Active)
            {
                return "Live";
            }

            double minutes = Math.Max(0.0, manager.TimelinePosition.CurrentValue);
            return $"{minutes:0.#} min";
        }

        /// <summary>
        /// Month is rounded and clamped to 1..12, day is rounded, kept at least 1 and capped by the
        /// month's length in a leap year, so month 2 with day 31 gives day 29; formatted as
        /// abbreviated month and day in invariant culture.
        /// </summary>
        private static string FormatMonthDay(double monthValue, double dayValue)
        {
            int month = Math.Max(1, Math.Min(12, (int)Math.Round(monthValue)));
            int day = Math.Max(1, (int)Math.Round(dayValue));
            day = Math.Min(day, DateTime.DaysInMonth(2000, month));
            return new DateTime(2000, month, day).ToString("MMM d", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rounds to a whole hour and wraps it into 0..23 as two digits: 24.6 gives 01 and -1 gives
        /// 23.
        /// </summary>
        private static string FormatHour(double hourValue)
        {
            int hour = (int)Math.Round(hourValue);
            hour = ((hour % 24) + 24) % 24;
            return hour.ToString("00", CultureInfo.InvariantCulture);
        }

        private static string GetAnalysisLayerName(BakeSelection selected)
        {
            return selected.Kind switch
            {
                BakeAnalysisKind.Sunlight => SunlightLayerName,
                BakeAnalysisKind.Daylight => DaylightLayerName,
                BakeAnalysisKind.Wind => WindLayerName,
                BakeAnalysisKind.Microclimate => MicroclimateLayerName,
                BakeAnalysisKind.Earthworks => EarthworksLayerName,
                BakeAnalysisKind.Stormwater => StormwaterLayerName,
                BakeAnalysisKind.Views => ViewsLayerName,
                _ => GetFallbackAnalysisLayerName(selected.Manager)
            };
        }

        /// <summary>
        /// Uses the manager's type name without a trailing Manager suffix, so a type named XManager
        /// gives X; a null manager gives Analysis.
        /// </summary>
        private static string GetFallbackAnalysisLayerName(AnalysisManager manager)
        {
            string typeName = manager?.GetType().Name;
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return AnalysisLayerName;
            }

            const string suffix = "Manager";
            if (typeName.EndsWith(suffix, StringComparison.Ordinal))
            {
                typeName = typeName.Substring(0, typeName.Length - suffix.Length);
            }

            return SanitizeLayerName(typeName);
        }

        /// <summary>
        /// Object name shared by all items of a bake: syrarix followed by the analysis name and,
        /// when present, the result settings name.
        /// </summary>
        private static string GetBakeObjectName(BakeSelection selected)
        {
            if (selected == null)
            {
                return null;
            }

            string analysisLayerName = GetAnalysisLayerName(selected);
            string bakeLayerName = GetBakeLayerName(selected);
            string layerName = string.IsNullOrWhiteSpace(bakeLayerName)
                ? analysisLayerName
                : analysisLayerName + " " + bakeLayerName;
            return "syrarix " + layerName;
        }

        /// <summary>
        /// Name given by the capture helpers before RenameBakeItems replaces it with the
        /// selection's name.
        /// </summary>
        private static string GetBakeObjectName(AnalysisManager manager)
        {
            return "syrarix " + GetFallbackAnalysisLayerName(manager);
        }

        /// <summary>
        /// Replaces separators with spaces so a name stays one layer level; blank input becomes
        /// Analysis.
        /// </summary>
        private static string SanitizeLayerName(string layerName)
        {
            if (string.IsNullOrWhiteSpace(layerName))
            {
                return AnalysisLayerName;
            }

            return layerName.Replace(LayerPathSeparator, " ").Trim();
        }

        /// <summary>
        /// Returns the layer at the full path, creating each missing level under its parent. Empty
        /// or blank segments are skipped. Throws when a level cannot be added, or when the path has
        /// no usable segments.
        /// </summary>
        private static Layer EnsureLayer(RhinoDoc doc, string fullPath)
        {
            int existingIndex = doc.Layers.FindByFullPath(fullPath, -1);
            if (existingIndex >= 0)
            {
                return doc.Layers[existingIndex];
            }

            string[] parts = fullPath.Split(new[] { LayerPathSeparator }, StringSplitOptions.RemoveEmptyEntries);
            Guid parentId = Guid.Empty;
            string currentPath = string.Empty;
            int currentIndex = -1;

            foreach (var part in parts)
            {
                var layerName = part.Trim();
                if (string.IsNullOrWhiteSpace(layerName))
                {
                    continue;
                }

                // Each level is looked up by its own full path, so existing parents are reused and
                // only missing levels are added.
                currentPath = string.IsNullOrEmpty(currentPath) ? layerName : currentPath + LayerPathSeparator + layerName;
                currentIndex = doc.Layers.FindByFullPath(currentPath, -1);
                if (currentIndex < 0)
                {
                    var layer = new Layer
                    {
                        Name = layerName,
                        ParentLayerId = parentId
                    };
                    currentIndex = doc.Layers.Add(layer);
                    if (currentIndex < 0)
                    {
                        throw new InvalidOperationException("Unable to create layer '" + currentPath + "'.");
                    }
                }

                // The layer just found or added becomes the parent of the next level.
                parentId = doc.Layers[currentIndex].Id;
            }

            if (currentIndex < 0)
            {
                throw new InvalidOperationException("Unable to resolve layer '" + fullPath + "'.");
            }

            return doc.Layers[currentIndex];
        }

        /// <summary>
        /// Immutable result of resolving what to bake: the requested target, its manager kind, the
        /// manager (possibly null) and whether the display is left as it is or the target's modes
        /// are applied.
        /// </summary>
        private sealed class BakeSelection
        {
            internal BakeSelection(AnalysisBakeTargetKind target, BakeAnalysisKind kind, AnalysisManager manager, bool useCurrentDisplayMode = false)
            {
                Target = target;
                Kind = kind;
                Manager = manager;
                UseCurrentDisplayMode = useCurrentDisplayMode;
            }

            internal AnalysisBakeTargetKind Target { get; }
            internal BakeAnalysisKind Kind { get; }
            internal AnalysisManager Manager { get; }
            internal bool UseCurrentDisplayMode { get; }
        }

        /// <summary>
        /// Snapshot of the sunlight toggle and three mode switches, taken before a bake changes
        /// them and used by RestoreSunlightBakeState.
        /// </summary>
        private sealed class SunlightBakeState
        {
            internal SunlightBakeState(SunlightManager manager)
            {
                ToggleActive = manager.Toggle.Active;
                ShadowMode = manager.ShadowMode.Active;
                MultipleColorsMode = manager.MultipleColorsMode.Active;
                EnergyMode = manager.EnergyMode.Active;
            }

            internal bool ToggleActive { get; }
            internal bool ShadowMode { get; }
            internal bool MultipleColorsMode { get; }
            internal bool EnergyMode { get; }
        }

        /// <summary>
        /// Which manager a target uses; Custom covers Active and unknown targets, which name their
        /// layer after the manager type.
        /// </summary>
        private enum BakeAnalysisKind
        {
            Sunlight,
            Daylight,
            Wind,
            Microclimate,
            Earthworks,
            Stormwater,
            Views,
            Custom
        }
    }
}
