/*
 * Bridges the panel UI and the Rhino document's vegetation objects. It reads selected elements and
 * line or area generators into meter-based info records. It also writes parameter, distribution,
 * porosity, transparency, visibility, name and season edits back onto those objects. Lengths cross
 * this boundary in meters and are converted with DocToMeters and MetersToDoc on every read and
 * write. A committing edit runs inside a Rhino undo record and adds a custom undo event; its
 * handler first captures the current committed state as a redo event, then re-applies the stored
 * values with recordUndo false and force true. Non-committing edits take a preview path instead:
 * distribution changes are queued and flushed on a scheduled redraw, and parameter drags build
 * temporary geometry until EndDynamicPreview or a committed apply clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using syrarix.Commands;
using syrarix.Core.GIS;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI;
using syrarix.Utils;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace syrarix.SceneGeneration
{
    /// <summary>
    /// Every public method resolves RhinoDoc.ActiveDoc when it is called and returns nothing, or
    /// does nothing, when no document is open. Instance state only tracks dynamic and distribution
    /// previews, so a preview must be started and then ended or committed through the same
    /// instance.
    /// </summary>
    public class VegetationAdapter : IVegetationAdapter<TreeParameters, TreeSeason>
    {
        /// <summary>
        /// Placement captured when a dynamic preview starts, so VegetationElement.Build can produce
        /// preview geometry with the element's orientation and layer without reading the document
        /// object on every drag update.
        /// </summary>
        private readonly struct DynamicPreviewState
        {
            public DynamicPreviewState(Plane orientation, int layerIndex)
            {
                Orientation = orientation;
                LayerIndex = layerIndex;
            }

            public Plane Orientation { get; }
            public int LayerIndex { get; }
        }

        /// <summary>
        /// Tag for parameter undo events; each entry pairs an element id with its committed
        /// parameters converted to meters, the same units ApplyBatch expects as input.
        /// </summary>
        private sealed class VegetationParameterUndoState
        {
            public (Guid Id, TreeParameters Parameters)[] Updates;
        }

        /// <summary>
        /// Tag for distribution undo events; SpacingMeters is already converted out of model units
        /// so ApplyDistribution can take it directly, while jitter and the scale bounds are
        /// unitless and kept as stored.
        /// </summary>
        private sealed class VegetationDistributionUndoState
        {
            public Guid Id;
            public double SpacingMeters;
            public double Jitter;
            public double ScaleMin;
            public double ScaleMax;
        }

        /// <summary>
        /// Per-element placement for the current dynamic preview; the keys are the elements being
        /// previewed, and ClearDynamicPreview ends the preview once this dictionary is empty.
        /// </summary>
        private readonly Dictionary<Guid, DynamicPreviewState> _dynamicPreviewStates = new();
        /// <summary>
        /// Newest distribution preview per element, with spacing already in model units; a later
        /// preview for the same id overwrites the earlier one, so only the latest values reach
        /// FlushDistributionPreviews.
        /// </summary>
        private readonly Dictionary<Guid, (double spacing, double jitter, double scaleMin, double scaleMax)> _pendingDistributionPreviews = new();

        /// <summary>
        /// True while at least one element holds a preview state; PreviewDynamicBatch starts a
        /// preview lazily when this is false.
        /// </summary>
        private bool _dynamicPreviewActive;
        /// <summary>
        /// Static, so all adapter instances share one idle redraw subscription; it stays true from
        /// ScheduleIdleRedraw until RedrawOnIdle runs.
        /// </summary>
        private static bool _idleRedrawScheduled;

        // Consistent coordinate setup: Panel handles UI Meter and Rhino Model Unit conversions (DocToMeters/MetersToDoc).
        // by routing all transactions (RhinoObject to/from user window) down to exact Meter format.
        private static double DocToMeters => RhinoMath.UnitScale(RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Meters, UnitSystem.Meters);
        /// <summary>
        /// Inverse factor of DocToMeters: for a millimeter document it is 1000, so a 5 m spacing
        /// becomes 5000 model units. With no active document both factors fall back to 1.
        /// </summary>
        private static double MetersToDoc => RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Meters);

        /// <summary>
        /// Reads the current selection into meter-based records. Only Height, CrownWidth and
        /// Spacing are scaled; Jitter, ScaleMin, ScaleMax and Count are returned as stored. In a
        /// millimeter document a tree 12000 units tall is reported as 12 m. Selected objects that
        /// are not vegetation are skipped.
        /// </summary>
        public IReadOnlyList<VegetationSelectionInfo<TreeParameters>> GetSelectedVegetation()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
                return Array.Empty<VegetationSelectionInfo<TreeParameters>>();

            double scaleToMeters = DocToMeters;
            var results = new List<VegetationSelectionInfo<TreeParameters>>();
            // The two false arguments leave lights and grips out of the selected objects.
            foreach (var obj in doc.Objects.GetSelectedObjects(false, false))
            {
                if (TryGetRegisteredVegetation(obj, out var vegetation) &&
                    vegetation is not null)
                {
                    var docParameters = vegetation.Parameters;
                    docParameters.Height *= scaleToMeters;
                    docParameters.CrownWidth *= scaleToMeters;
                    // The reported season comes from the element's ActiveSeason rather than from
                    // its stored parameters.
                    docParameters.Season = vegetation.ActiveSeason;
                    results.Add(new VegetationSelectionInfo<TreeParameters>(
                        vegetation.Id,
                        docParameters,
                        ToDataMode(vegetation.Mode),
                        vegetation.Spacing * scaleToMeters,
                        vegetation.Jitter,
                        vegetation.ScaleMin,
                        vegetation.ScaleMax,
                        vegetation.Count));
                }
            }

            return results;
        }

        /// <summary>
        /// Succeeds only when the object is itself a VegetationElement; null or any other object
        /// gives false with a null out value.
        /// </summary>
        private static bool TryGetRegisteredVegetation(RhinoObject obj, out VegetationElement vegetation)
        {
            vegetation = null;
            if (obj is null)
                return false;

            vegetation = obj as VegetationElement;
            return vegetation is not null;
        }

        /// <summary>
        /// Returns the single selected vegetation, or null when none or more than one is selected,
        /// so callers can tell a single-item edit from a multi-selection.
        /// </summary>
        public VegetationSelectionInfo<TreeParameters>? GetSelectedVegetationItem()
        {
            var selected = GetSelectedVegetation();
            return selected.Count == 1 ? selected[0] : null;
        }

        /// <summary>
        /// Lists the object's user strings as key/value pairs. A missing object, or one without
        /// user strings, returns an empty list. Empty keys are skipped, and null values come back
        /// as empty strings.
        /// </summary>
        public IReadOnlyList<KeyValuePair<string, string>> GetAttributes(Guid id)
        {
            var obj = RhinoDoc.ActiveDoc?.Objects.FindId(id);
            var attributes = obj?.Attributes.GetUserStrings();

            if (attributes is null || attributes.Count == 0)
                return Array.Empty<KeyValuePair<string, string>>();

            var items = new List<KeyValuePair<string, string>>(attributes.Count);
            foreach (string key in attributes.AllKeys)
            {
                if (string.IsNullOrEmpty(key))
                    continue;

                items.Add(new KeyValuePair<string, string>(key, attributes[key] ?? string.Empty));
            }

            return items;
        }

        /// <summary>
        /// Lists every line and area generator in the document, not just the selected ones;
        /// point-mode elements are left out. Hidden and locked objects are enumerated too, so a
        /// hidden generator still appears with its visibility flag false.
        /// </summary>
        public IReadOnlyList<VegetationGeneratorInfo<TreeParameters>> GetVegetationGenerators()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
                return Array.Empty<VegetationGeneratorInfo<TreeParameters>>();

            double scaleToMeters = DocToMeters;
            var selectedIds = new HashSet<Guid>();
            foreach (var selected in doc.Objects.GetSelectedObjects(false, false))
            {
                selectedIds.Add(selected.Id);
            }

            var settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = true,
                HiddenObjects = true,
                DeletedObjects = false,
                IncludeGrips = false,
                IncludeLights = false,
                IncludePhantoms = false,
                ReferenceObjects = false
            };

            var generators = new List<VegetationGeneratorInfo<TreeParameters>>();
            int lineCount = 0;
            int areaCount = 0;
            foreach (var obj in doc.Objects.GetObjectList(settings))
            {
                if (obj is not VegetationElement vegetation || vegetation.Mode == VegetationPlacementMode.Point)
                    continue;

                var docParameters = vegetation.Parameters;
                docParameters.Height *= scaleToMeters;
                docParameters.CrownWidth *= scaleToMeters;
                docParameters.Season = vegetation.ActiveSeason;
                // Counters run separately per mode and advance for every generator, named or not:
                // an unnamed line that follows one named line is labelled "Line #2".
                int index = vegetation.Mode == VegetationPlacementMode.Line ? ++lineCount : ++areaCount;
                string label = !string.IsNullOrWhiteSpace(obj.Name)
                    ? obj.Name
                    : BuildGeneratorName(vegetation.Mode, index);

                // A generator is flagged as missing a source when any non-empty source id no
                // longer resolves in the document; empty ids are ignored, and the scan stops at
                // the first missing one.
                bool isMissingSource = false;
                IReadOnlyList<Guid> sourceIds = vegetation.SourceObjectIds;
                for (int i = 0; i < sourceIds.Count; i++)
                {
                    Guid sourceId = sourceIds[i];
                    if (sourceId == Guid.Empty)
                        continue;

                    if (doc.Objects.FindId(sourceId) == null)
                    {
                        isMissingSource = true;
                        break;
                    }
                }

                generators.Add(new VegetationGeneratorInfo<TreeParameters>(
                    vegetation.Id,
                    label,
                    docParameters,
                    ToDataMode(vegetation.Mode),
                    vegetation.Spacing * scaleToMeters,
                    vegetation.Jitter,
                    vegetation.ScaleMin,
                    vegetation.ScaleMax,
                    vegetation.Count,
                    obj.Visible,
                    isMissingSource));
            }

            return generators;
        }

        /// <summary>
        /// Runs the add-vegetation command as a script with Rhino focus, leaving the choice of mode
        /// to the command.
        /// </summary>
        public void TriggerAddVegetationCommand()
        {
            ExtensionMethods.RunScriptWithRhinoFocus("_syrarixAddVegetation", false);
        }

        /// <summary>
        /// Line, Area and Point run SyrarixAddVegetation.Execute directly for that mode; any other
        /// value falls back to the script command.
        /// </summary>
        public void TriggerAddVegetationCommand(VegetationMode mode)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
                return;

            if (mode == VegetationMode.Line)
            {
                ExtensionMethods.RunWithRhinoFocus(() => SyrarixAddVegetation.Execute(doc, VegetationMode.Line), true);
                return;
            }

            if (mode == VegetationMode.Area)
            {
                ExtensionMethods.RunWithRhinoFocus(() => SyrarixAddVegetation.Execute(doc, VegetationMode.Area), true);
                return;
            }

            if (mode == VegetationMode.Point)
            {
                ExtensionMethods.RunWithRhinoFocus(() => SyrarixAddVegetation.Execute(doc, VegetationMode.Point), true);
                return;
            }

            TriggerAddVegetationCommand();
        }

        /// <summary>
        /// Starts the add-vegetation command only when the selection holds at least one usable
        /// source: a curve, a point, or a surface, brep, mesh, block instance, SubD or extrusion.
        /// Existing vegetation elements do not count. When nothing qualifies, it returns false
        /// without running anything.
        /// </summary>
        public bool TryAddVegetationFromSelection()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
                return false;

            bool hasSelection = false;
            foreach (var obj in doc.Objects.GetSelectedObjects(false, false))
            {
                if (obj is null || obj is VegetationElement)
                    continue;

                // A single bitwise AND matches any of the listed surface-like object types at
                // once.
                if (obj.Geometry is Curve || obj.ObjectType == ObjectType.Point ||
                    (obj.ObjectType & (ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.InstanceReference | ObjectType.SubD | ObjectType.Extrusion)) != 0)
                {
                    hasSelection = true;
                    break;
                }
            }

            if (!hasSelection)
                return false;

            TriggerAddVegetationCommand();
            return true;
        }

        /// <summary>
        /// Makes the given object the only selection; the immediate fast redraw is followed by one
        /// more on the next idle event.
        /// </summary>
        public void SelectVegetation(Guid id)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null || id == Guid.Empty)
                return;

            doc.Objects.UnselectAll();
            doc.Objects.Select(id, true, true);
            doc.RedrawFast();
            ScheduleIdleRedraw();
        }

        public void ZoomVegetation(Guid id)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null || id == Guid.Empty)
                return;

            // A missing object or geometry yields BoundingBox.Empty, which is invalid, so the view
            // stays as it is.
            BoundingBox bbox = doc.Objects.FindId(id)?.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
            if (bbox.IsValid)
            {
                doc.Views.ActiveView.ActiveViewport.ZoomBoundingBox(bbox);
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Shows or hides the object in one call and redraws; the id is not checked to be
        /// vegetation.
        /// </summary>
        public void SetVegetationVisibility(Guid id, bool visible)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null || id == Guid.Empty)
                return;

            if (visible)
            {
                doc.Objects.Show(id, true);
            }
            else
            {
                doc.Objects.Hide(id, true);
            }

            doc.Views.Redraw();
        }

        /// <summary>
        /// Trims the name and treats null as empty. When the result equals the current name, it
        /// returns before opening an undo record, so an unchanged name leaves no undo step.
        /// </summary>
        public void RenameVegetation(Guid id, string name)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null || id == Guid.Empty)
                return;

            var obj = doc.Objects.FindId(id);
            if (obj is not VegetationElement)
                return;

            string normalized = name?.Trim() ?? string.Empty;
            if (string.Equals(obj.Attributes.Name ?? string.Empty, normalized, StringComparison.Ordinal))
                return;

            uint undoRecord = doc.BeginUndoRecord("Rename Vegetation");
            try
            {
                obj.Attributes.Name = normalized;
                obj.CommitChanges();
            }
            finally
            {
                doc.EndUndoRecord(undoRecord);
            }
        }

        /// <summary>
        /// Deletes the object inside its own undo record; as with visibility, any object id is
        /// accepted.
        /// </summary>
        public void DeleteVegetation(Guid id)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null || id == Guid.Empty)
                return;

            uint undoRecord = doc.BeginUndoRecord("Delete Vegetation");
            try
            {
                doc.Objects.Delete(id, true);
                doc.Views.Redraw();
            }
            finally
            {
                if (undoRecord != 0)
                    doc.EndUndoRecord(undoRecord);
            }
        }

        /// <summary>
        /// Single-item wrapper over ApplyBatch that always records undo and commits; the parameters
        /// are expected in meters.
        /// </summary>
        public void ApplyParameters(Guid id, TreeParameters newParams, bool redraw = true)
        {
            ApplyBatch(
                [(id, newParams)],
                redraw,
                recordUndo: true,
                commitPersistentData: true);
        }

        /// <summary>
        /// Changes only spacing, in meters, by passing the element's current jitter and scale
        /// bounds back into ApplyDistribution; ids that are not vegetation are ignored.
        /// </summary>
        public void ApplySpacing(Guid id, double spacing, bool redraw = true)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc?.Objects.FindId(id) is not VegetationElement vegetation)
                return;

            // Preserve jitter and scale distribution while only changing spacing.
            ApplyDistribution(id, spacing, vegetation.Jitter, vegetation.ScaleMin, vegetation.ScaleMax, redraw);
        }

        /// <summary>
        /// Updates a line or area element's spacing (in meters), jitter and scale range. When
        /// recordUndo and commitPersistentData are both false, the values are only queued for a
        /// preview redraw. Otherwise the element is updated at once, and an undo event keeps its
        /// previous committed distribution; committed edits also refresh scene registration and
        /// analysis geometry. Point-mode elements, empty ids and a spacing of zero or less are
        /// ignored.
        /// </summary>
        public void ApplyDistribution(
            Guid id,
            double spacing,
            double jitter,
            double scaleMin,
            double scaleMax,
            bool redraw = true,
            bool recordUndo = true,
            bool commitPersistentData = true,
            bool force = false)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null || id == Guid.Empty || spacing <= 0)
                return;

            if (doc.Objects.FindId(id) is not VegetationElement vegetation || vegetation.Mode == VegetationPlacementMode.Point)
                return;

            double spacingDoc = spacing * MetersToDoc;
            // Jitter is clamped to the range 0 to 1, so -0.2 becomes 0 and 1.5 becomes 1; the
            // scale bounds are normalized in place before comparison.
            jitter = Math.Max(0.0, Math.Min(1.0, jitter));
            VegetationPlacementFactory.NormalizeScaleRange(ref scaleMin, ref scaleMax);

            // Unless force is set, an update equal to the stored values within fixed tolerances
            // returns before any undo record opens; the undo handlers pass force so re-applying a
            // stored state is never skipped.
            if (!force &&
                Math.Abs(vegetation.Spacing - spacingDoc) <= 2.3283064365386963e-10 &&
                Math.Abs(vegetation.Jitter - jitter) <= 0.000000001 &&
                Math.Abs(vegetation.ScaleMin - scaleMin) <= 0.000000001 &&
                Math.Abs(vegetation.ScaleMax - scaleMax) <= 0.000000001)
                return;

            // Preview path: repeated drag updates within one redraw cycle collapse into the newest
            // entry for each id.
            if (!recordUndo && !commitPersistentData)
            {
                _pendingDistributionPreviews[id] = (spacingDoc, jitter, scaleMin, scaleMax);
                AnalysisViewportUpdateScheduler.RequestRedraw(FlushDistributionPreviews, false, false);
                return;
            }

            // A committing update drops any preview still queued for this id, so a later flush
            // cannot overwrite the committed values with stale ones.
            _pendingDistributionPreviews.Remove(id);

            using var distributionSample = VegetationPerformanceLog.Begin("vegetation distribution update");
            // Only the first eight hex digits of the id are logged, which is enough to tell
            // samples apart.
            VegetationPerformanceLog.SetMetric("id", id.ToString("N")[..8]);
            VegetationPerformanceLog.SetMetric("mode", vegetation.Mode);
            VegetationPerformanceLog.SetMetric("spacingMeters", spacing);
            VegetationPerformanceLog.SetMetric("spacingDoc", spacingDoc);
            VegetationPerformanceLog.SetMetric("jitter", jitter);
            VegetationPerformanceLog.SetMetric("recordUndo", recordUndo);
            VegetationPerformanceLog.SetMetric("commitPersistentData", commitPersistentData);
            uint undoRecord = 0;
            if (recordUndo)
            {
                using (VegetationPerformanceLog.Measure("adapter: begin undo record"))
                    undoRecord = doc.BeginUndoRecord("Edit Vegetation Distribution");
            }
            try
            {
                // The previous committed distribution is read before the update so undo can
                // restore it; its spacing is converted to meters to match ApplyDistribution's
                // input.
                VegetationDistributionUndoState distributionUndoState = null;
                if (recordUndo &&
                    commitPersistentData &&
                    vegetation.TryGetCommittedDistribution(
                        out double commitSpacingDoc,
                        out double commitJitter,
                        out double commitScaleMin,
                        out double commitScaleMax))
                {
                    distributionUndoState = new VegetationDistributionUndoState
                    {
                        Id = id,
                        SpacingMeters = commitSpacingDoc * DocToMeters,
                        Jitter = commitJitter,
                        ScaleMin = commitScaleMin,
                        ScaleMax = commitScaleMax
                    };
                }

                bool changed;
                using (VegetationPerformanceLog.Measure("adapter: update runtime distribution"))
                    changed = vegetation.UpdateDistributionRuntimeFromTrackedSource(
                        doc,
                        spacingDoc,
                        jitter,
                        scaleMin,
                        scaleMax,
                        commitPersistentData);
                // When the runtime reports no change, no undo event or refresh follows, though the
                // finally block still closes any open undo record.
                if (!changed)
                    return;

                if (distributionUndoState != null)
                    doc.AddCustomUndoEvent("Edit Vegetation Distribution", OnDistributionUndo, distributionUndoState);

                SyrarixData.DiagramConduit?.MarkObjectsDirty(new[] { id });

                // Scene registration and analysis geometry are refreshed only for committed edits;
                // previews leave them untouched.
                if (commitPersistentData)
                {
                    using (VegetationPerformanceLog.Measure("adapter: register restored vegetation"))
                    {
                        SyrarixData.SceneElementManager?.RegisterCustomSceneObject(vegetation);
                    }
                    using (VegetationPerformanceLog.Measure("adapter: refresh analysis geometry"))
                    {
                        SeasonResolver.RefreshAnalysisGeometry(new[] { id });
                    }
                }
                if (redraw)
                {
                    VegetationElement.RequestDrawProfile(id);
                    using (VegetationPerformanceLog.Measure("adapter: redraw views"))
                    {
                        doc.RedrawFast();
                    }
                }
            }
            finally
            {
                if (undoRecord != 0)
                {
                    using (VegetationPerformanceLog.Measure("adapter: end undo record"))
                        doc.EndUndoRecord(undoRecord);
                }
            }
        }

        /// <summary>
        /// Runs on the scheduled redraw and applies each queued preview without committing. The
        /// queue is copied and cleared first, so entries added while the loop runs go to the next
        /// flush rather than into the collection being read. Elements deleted or switched to point
        /// mode since queuing are skipped.
        /// </summary>
        private void FlushDistributionPreviews()
        {
            if (_pendingDistributionPreviews.Count == 0)
                return;

            var pending = _pendingDistributionPreviews.ToArray();
            _pendingDistributionPreviews.Clear();

            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
                return;

            using var sample = VegetationPerformanceLog.Begin("vegetation distribution preview");
            foreach (var pair in pending)
            {
                if (doc.Objects.FindId(pair.Key) is VegetationElement vegetation &&
                    vegetation.Mode != VegetationPlacementMode.Point)
                {
                    vegetation.UpdateDistributionRuntimeFromTrackedSource(
                        doc,
                        pair.Value.spacing,
                        pair.Value.jitter,
                        pair.Value.scaleMin,
                        pair.Value.scaleMax,
                        commitPersistentData: false);
                }
            }
        }

        /// <summary>
        /// Starts a dynamic preview for the ids of the baseline selection.
        /// </summary>
        public void BeginDynamicPreview(IReadOnlyList<VegetationSelectionInfo<TreeParameters>> baseline)
        {
            BeginDynamicPreview(GetIds(baseline));
        }

        /// <summary>
        /// Shows parameter changes as temporary geometry without changing the elements themselves.
        /// When no preview is active, one is started for the batch's ids, and ids without a stored
        /// state are skipped. Each update is converted to model units with the active season before
        /// its preview geometry is built.
        /// </summary>
        public void PreviewDynamicBatch(IReadOnlyList<(Guid Id, TreeParameters NewParams)> updates)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null || updates.Count == 0)
                return;

            if (!_dynamicPreviewActive)
                BeginDynamicPreview(GetIds(updates));

            if (!_dynamicPreviewActive)
                return;

            var activeSeason = SeasonResolver.DeriveActiveSeason();
            foreach (var (id, incomingParameters) in updates)
            {
                if (!_dynamicPreviewStates.TryGetValue(id, out var state))
                    continue;

                var docParameters = ToDocumentParameters(incomingParameters, activeSeason);
                var preview = VegetationElement.Build(docParameters, state.Orientation, state.LayerIndex);
                // A null build result leaves any earlier preview for that id in place.
                if (preview is not null)
                {
                    VegetationElement.SetDynamicPreview(id, preview);
                }
            }

            doc.Views.Redraw();
        }

        /// <summary>
        /// Clears every stored preview state and redraws; it returns early when nothing is active
        /// or stored.
        /// </summary>
        public void EndDynamicPreview()
        {
            if (!_dynamicPreviewActive && _dynamicPreviewStates.Count == 0)
                return;

            ClearDynamicPreview(_dynamicPreviewStates.Keys, true);
        }

        /// <summary>
        /// Applies parameter sets given in meters to many elements in one undo record. Porosity or
        /// transparency changes with unchanged mesh fields go through the element's setters; every
        /// other change goes through the runtime update, which also resolves the season. Undo state
        /// is captured only when both recording and committing. A committed apply also clears the
        /// previews of the changed ids and refreshes scene and analysis data.
        /// </summary>
        public void ApplyBatch(
            IReadOnlyList<(Guid Id, TreeParameters NewParams)> updates,
            bool redraw = true,
            bool recordUndo = true,
            bool commitPersistentData = true,
            bool force = false)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null || updates.Count == 0)
                return;

            // Context switching stays suspended for the whole batch and is resumed in the finally
            // block, including after the early returns.
            SyrarixPanel.SuppressContextSwitch();

            uint undoRecord = 0;
            if (recordUndo)
                undoRecord = doc.BeginUndoRecord("Edit Vegetations");

            try
            {
                using var applySample = VegetationPerformanceLog.Begin("vegetation parameter update");
                VegetationPerformanceLog.SetMetric("count", updates.Count);
                VegetationPerformanceLog.SetMetric("recordUndo", recordUndo);
                VegetationPerformanceLog.SetMetric("commitPersistentData", commitPersistentData);

                var activeSeason = SeasonResolver.DeriveActiveSeason();
                // Captured before any change, so undo restores the committed values as they were
                // before this batch.
                VegetationParameterUndoState undoState =
                    recordUndo && commitPersistentData ? CaptureParameterUndoState(doc, GetIds(updates)) : null;

                var changedIds = new List<Guid>(updates.Count);
                foreach (var (id, incomingParameters) in updates)
                {
                    if (doc.Objects.FindId(id) is not VegetationElement vegetation)
                        continue;

                    var docParameters = ToDocumentParameters(incomingParameters, activeSeason);

                    // The first test ignores season, so a transparency-only change takes this path
                    // even when the active season differs. The second test requires the same
                    // season and a porosity or transparency difference.
                    if (IsOnlyTransparencyChange(vegetation.Parameters, docParameters) ||
                        IsOnlyNonGeometricChange(vegetation.Parameters, docParameters))
                    {
                        bool changed = false;
                        // Each setter runs only for a field that differs beyond the tolerance, and
                        // its result decides whether the id counts as changed.
                        if (Math.Abs(vegetation.Parameters.Porosity - docParameters.Porosity) > 0.000000001)
                            changed |= vegetation.SetPorosity(docParameters.Porosity);
                        if (Math.Abs(vegetation.Parameters.Transparency - docParameters.Transparency) > 0.000000001)
                            changed |= vegetation.SetTransparency(docParameters.Transparency, commitPersistentData);

                        if (changed)
                        {
                            if (commitPersistentData)
                                vegetation.CommitChanges();
                            changedIds.Add(id);
                        }
                        continue;
                    }

                    bool applied;
                    using (VegetationPerformanceLog.Measure("adapter: update runtime parameters"))
                    {
                        // Instance draw data is refreshed for line and area elements, but for
                        // point elements only in single-item batches: one point tree refreshes,
                        // while three point trees in one batch do not.
                        bool refreshInstanceDrawData = vegetation.Mode != VegetationPlacementMode.Point || updates.Count <= 1;
                        applied = ApplyRuntimeParameters(vegetation, docParameters, activeSeason, commitPersistentData, force, refreshInstanceDrawData);
                    }
                    if (applied)
                        changedIds.Add(id);
                }

                // With nothing changed, no undo event is added and no refresh runs; the finally
                // block still closes the record and resumes context switching.
                if (changedIds.Count == 0)
                    return;

                if (undoState is not null)
                    doc.AddCustomUndoEvent("Edit Vegetations", OnParameterUndo, undoState);

                VegetationPerformanceLog.SetMetric("runtime", changedIds.Count);

                if (commitPersistentData)
                    SyrarixData.DiagramConduit?.MarkObjectsDirty(changedIds);

                if (commitPersistentData)
                {
                    using (VegetationPerformanceLog.Measure("adapter: register runtime vegetation"))
                    {
                        // The ids are resolved again because registration takes the elements
                        // themselves; ids deleted in the meantime are dropped.
                        var runtimeIds = new List<ICustomRhinoSceneElement>(changedIds.Count);
                        for (int i = 0; i < changedIds.Count; i++)
                        {
                            if (doc.Objects.FindId(changedIds[i]) is VegetationElement vegetation)
                                runtimeIds.Add(vegetation);
                        }

                        SyrarixData.SceneElementManager?.RegisterCustomSceneObjects(runtimeIds);
                    }
                    // Committed values replace any preview for these ids, without an extra redraw
                    // here.
                    ClearDynamicPreview(changedIds, false);
                    SeasonResolver.RefreshAnalysisGeometry(changedIds);
                }
                
                if (redraw)
                {
                    for (int i = 0; i < changedIds.Count; i++)
                    {
                        VegetationElement.RequestDrawProfile(changedIds[i]);
                    }
                    doc.RedrawFast();
                    ScheduleIdleRedraw();
                }
            }
            finally
            {
                if (undoRecord != 0)
                    doc.EndUndoRecord(undoRecord);
                SyrarixPanel.ResumeContextSwitch();
            }
        }

        /// <summary>
        /// Sets porosity on many elements; this path always records undo and commits. Elements
        /// whose setter reports no change are left out. For the rest, wind simulation domain
        /// membership and analysis geometry are refreshed.
        /// </summary>
        public void ApplyPorosityBatch(IReadOnlyList<(Guid Id, double NewPorosity)> updates)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null || updates.Count == 0)
                return;

            SyrarixPanel.SuppressContextSwitch();
            uint undoRecord = doc.BeginUndoRecord("Edit Vegetation Porosity");
            try
            {
                var undoState = CaptureParameterUndoState(doc, GetIds(updates));
                var changedIds = new List<Guid>(updates.Count);
                foreach (var (id, porosity) in updates)
                {
                    if (doc.Objects.FindId(id) is not VegetationElement vegetation ||
                        !vegetation.SetPorosity(porosity))
                        continue;

                    vegetation.CommitChanges();
                    changedIds.Add(id);
                }

                if (changedIds.Count == 0)
                    return;

                if (undoState is not null)
                    doc.AddCustomUndoEvent("Edit Vegetation Porosity", OnParameterUndo, undoState);

                ClearDynamicPreview(changedIds, false);
                SyrarixData.ObjectEventManager?.RefreshWindSimulationDomainMembership(false);
                SeasonResolver.RefreshAnalysisGeometry(changedIds);
                doc.Views.Redraw();
            }
            finally
            {
                if (undoRecord != 0)
                    doc.EndUndoRecord(undoRecord);
                SyrarixPanel.ResumeContextSwitch();
            }
        }

        /// <summary>
        /// Sets transparency on many elements. Undo, context suspension and preview clearing happen
        /// only when both recordUndo and commitPersistentData are set. Otherwise only the active
        /// view is redrawn, or every view with a fast redraw when there is no active view.
        /// </summary>
        public void ApplyTransparencyBatch(IReadOnlyList<(Guid Id, double NewTransparency)> updates, bool recordUndo = true, bool commitPersistentData = true)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null || updates.Count == 0)
                return;

            uint undoRecord = 0;
            VegetationParameterUndoState undoState = null;
            if (recordUndo && commitPersistentData)
            {
                SyrarixPanel.SuppressContextSwitch();
                undoRecord = doc.BeginUndoRecord("Edit Vegetation Opacity");
                undoState = CaptureParameterUndoState(doc, GetIds(updates));
            }

            try
            {
                var changedIds = new List<Guid>(updates.Count);
                foreach (var (id, transparency) in updates)
                {
                    if (doc.Objects.FindId(id) is not VegetationElement vegetation ||
                        !vegetation.SetTransparency(transparency, commitPersistentData))
                        continue;

                    if (commitPersistentData)
                        vegetation.CommitChanges();
                    changedIds.Add(id);
                }

                if (changedIds.Count == 0)
                    return;

                if (undoState is not null)
                    doc.AddCustomUndoEvent("Edit Vegetation Opacity", OnParameterUndo, undoState);

                if (commitPersistentData)
                {
                    ClearDynamicPreview(changedIds, false);
                    doc.RedrawFast();
                    ScheduleIdleRedraw();
                }
                else
                {
                    var activeView = doc.Views?.ActiveView;
                    if (activeView is not null)
                        activeView.Redraw();
                    else
                        doc.RedrawFast();
                }
            }
            finally
            {
                if (undoRecord != 0)
                    doc.EndUndoRecord(undoRecord);
                // Uses the same condition as the suspension above, so each suspend is matched by
                // exactly one resume.
                if (recordUndo && commitPersistentData)
                    SyrarixPanel.ResumeContextSwitch();
            }
        }

        /// <summary>
        /// Converts model-unit Height and CrownWidth to meters; in a centimeter document a height
        /// of 500 becomes 5.
        /// </summary>
        private static TreeParameters ToMetersParameters(TreeParameters docParameters)
        {
            double scaleToMeters = DocToMeters;
            docParameters.Height *= scaleToMeters;
            docParameters.CrownWidth *= scaleToMeters;
            return docParameters;
        }

        /// <summary>
        /// Reads committed parameters, in meters, for each id that still resolves to vegetation. It
        /// returns null when none resolve, and callers treat null as no undo event to add.
        /// </summary>
        private static VegetationParameterUndoState CaptureParameterUndoState(RhinoDoc doc, IEnumerable<Guid> ids)
        {
            var updates = new List<(Guid Id, TreeParameters Parameters)>();
            foreach (var id in ids)
            {
                if (doc.Objects.FindId(id) is not VegetationElement vegetation)
                    continue;

                updates.Add((id, ToMetersParameters(vegetation.CommittedParameters)));
            }

            return updates.Count > 0 ? new VegetationParameterUndoState { Updates = updates.ToArray() } : null;
        }

        /// <summary>
        /// Restores stored parameters on undo. It first captures the current committed values as a
        /// new event, so the following redo brings them back. Then it applies the stored values
        /// with recordUndo false, so no nested record opens, and force true, so they apply even
        /// when they match the runtime state.
        /// </summary>
        private void OnParameterUndo(object sender, CustomUndoEventArgs e)
        {
            if (e.Tag is not VegetationParameterUndoState state || state.Updates is null || state.Updates.Length == 0)
                return;

            var doc = e.Document;
            if (doc is null)
                return;

            var redoState = CaptureParameterUndoState(doc, state.Updates.Select(u => u.Id));
            if (redoState is not null)
                doc.AddCustomUndoEvent("Edit Vegetations", OnParameterUndo, redoState);

            ApplyBatch(state.Updates.Select(u => (u.Id, u.Parameters)).ToList(), true, recordUndo: false, force: true);
        }

        /// <summary>
        /// Distribution counterpart of OnParameterUndo: it adds the current committed distribution
        /// as the redo event, then re-applies the stored one in meters with recordUndo false and
        /// force true. If the element is gone, no redo event is added and ApplyDistribution returns
        /// without changes.
        /// </summary>
        private void OnDistributionUndo(object sender, CustomUndoEventArgs e)
        {
            if (e.Tag is not VegetationDistributionUndoState state)
                return;

            var doc = e.Document;
            if (doc is null)
                return;

            if (doc.Objects.FindId(state.Id) is VegetationElement vegetation &&
                vegetation.TryGetCommittedDistribution(
                    out double redoSpacingDoc,
                    out double redoJitter,
                    out double redoScaleMin,
                    out double redoScaleMax))
            {
                doc.AddCustomUndoEvent("Edit Vegetation Distribution", OnDistributionUndo, new VegetationDistributionUndoState
                {
                    Id = state.Id,
                    SpacingMeters = redoSpacingDoc * DocToMeters,
                    Jitter = redoJitter,
                    ScaleMin = redoScaleMin,
                    ScaleMax = redoScaleMax
                });
            }

            ApplyDistribution(state.Id, state.SpacingMeters, state.Jitter, state.ScaleMin, state.ScaleMax, true, recordUndo: false, force: true);
        }

        private void ClearDynamicPreview(IEnumerable<Guid> ids, bool redraw)
        {
            // The ids are copied first because EndDynamicPreview passes the dictionary's own Keys,
            // and removing entries while enumerating that collection would throw.
            var idList = new List<Guid>(ids);
            VegetationElement.ClearDynamicTransforms(idList);
            VegetationElement.ClearDynamicPreviews(idList);
            foreach (var id in idList)
                _dynamicPreviewStates.Remove(id);

            // The preview ends only when no element keeps a state; clearing some ids leaves it
            // active for the rest.
            if (_dynamicPreviewStates.Count == 0)
                _dynamicPreviewActive = false;

            if (redraw)
                RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Replaces earlier preview states with fresh ones for the given ids, clearing their
        /// transforms and previews first. Ids that no longer resolve to vegetation get no state,
        /// and the preview stays inactive when none resolve.
        /// </summary>
        private void BeginDynamicPreview(IEnumerable<Guid> ids)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null || ids is null) return;

            var idList = new List<Guid>(ids);
            if (idList.Count == 0) return;

            // States from any previous preview are all discarded, not only those for these ids.
            _dynamicPreviewStates.Clear();
            VegetationElement.ClearDynamicTransforms(idList);
            VegetationElement.ClearDynamicPreviews(idList);

            foreach (var id in idList)
            {
                if (doc.Objects.FindId(id) is VegetationElement vegetation)
                {
                    _dynamicPreviewStates[id] = new DynamicPreviewState(vegetation.Orientation, vegetation.Attributes.LayerIndex);
                }
            }

            _dynamicPreviewActive = _dynamicPreviewStates.Count > 0;
        }

        /// <summary>
        /// Lazy id projection; the items are read only when the consumer iterates, as when
        /// BeginDynamicPreview copies the ids into a list.
        /// </summary>
        private static IEnumerable<Guid> GetIds(IReadOnlyList<VegetationSelectionInfo<TreeParameters>> items)
        {
            for (int i = 0; i < items.Count; i++)
                yield return items[i].Id;
        }

        private static IEnumerable<Guid> GetIds(IReadOnlyList<(Guid Id, TreeParameters Parameters)> items)
        {
            for (int i = 0; i < items.Count; i++)
                yield return items[i].Id;
        }

        private static IEnumerable<Guid> GetIds(IReadOnlyList<(Guid Id, double Value)> items)
        {
            for (int i = 0; i < items.Count; i++)
                yield return items[i].Id;
        }

        /// <summary>
        /// Subscribes RedrawOnIdle at most once until it runs, so a burst of edits produces a
        /// single idle redraw.
        /// </summary>
        private static void ScheduleIdleRedraw()
        {
            if (_idleRedrawScheduled)
                return;

            _idleRedrawScheduled = true;
            RhinoApp.Idle += RedrawOnIdle;
        }

        private static void RedrawOnIdle(object sender, EventArgs e)
        {
            // Unsubscribing first makes the handler one-shot, and resetting the flag lets the next
            // edit schedule again.
            RhinoApp.Idle -= RedrawOnIdle;
            _idleRedrawScheduled = false;

            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
                return;

            doc.RedrawFast();
        }

        /// <summary>
        /// Converts meter inputs to model units and sets the season to the active one; in a
        /// millimeter document a 3 m crown width becomes 3000.
        /// </summary>
        private static TreeParameters ToDocumentParameters(TreeParameters parameters, TreeSeason activeSeason)
        {
            double scaleToDoc = MetersToDoc;
            parameters.Height *= scaleToDoc;
            parameters.CrownWidth *= scaleToDoc;
            parameters.Season = activeSeason;
            return parameters;
        }

        /// <summary>
        /// Compares the mesh-shaping fields with exact equality, without the tolerance used for
        /// porosity and transparency.
        /// </summary>
        private static bool SameMeshParameters(TreeParameters current, TreeParameters next)
        {
            return current.Height == next.Height &&
                   current.CrownWidth == next.CrownWidth &&
                   current.Bulge == next.Bulge &&
                   current.Seed == next.Seed &&
                   current.Complexity == next.Complexity &&
                   current.Lift == next.Lift &&
                   current.CrownStyle == next.CrownStyle;
        }

        /// <summary>
        /// True when the mesh fields and season match and porosity or transparency differs beyond
        /// 1e-9; identical parameters give false.
        /// </summary>
        private static bool IsOnlyNonGeometricChange(TreeParameters current, TreeParameters next)
        {
            return SameMeshParameters(current, next) &&
                   current.Season == next.Season &&
                   (Math.Abs(current.Porosity - next.Porosity) > 0.000000001 ||
                    Math.Abs(current.Transparency - next.Transparency) > 0.000000001);
        }

        /// <summary>
        /// True when the mesh fields match, porosity is unchanged within 1e-9 and transparency
        /// differs; season is not compared.
        /// </summary>
        private static bool IsOnlyTransparencyChange(TreeParameters current, TreeParameters next)
        {
            return SameMeshParameters(current, next) &&
                   Math.Abs(current.Porosity - next.Porosity) <= 0.000000001 &&
                   Math.Abs(current.Transparency - next.Transparency) > 0.000000001;
        }

        /// <summary>
        /// An element's season override wins over the active season. Both setters always run
        /// because |= evaluates its right side, and the result is true when either reports a
        /// change.
        /// </summary>
        private static bool ApplyRuntimeParameters(
            VegetationElement vegetation,
            TreeParameters parameters,
            TreeSeason activeSeason,
            bool commitPersistentData,
            bool force,
            bool refreshInstanceDrawData)
        {
            if (vegetation is null)
                return false;

            var incomingSeason = VegetationElement.GetSeasonOverride(vegetation) ?? activeSeason;
            bool changed = vegetation.SetActiveSeasonRuntime(incomingSeason, force);
            changed |= vegetation.UpdateParametersRuntime(parameters, commitPersistentData, force, refreshInstanceDrawData);
            return changed;
        }

        /// <summary>
        /// Line and Area map one to one; any other placement mode is reported as Point.
        /// </summary>
        private static VegetationMode ToDataMode(VegetationPlacementMode mode)
        {
            return mode switch
            {
                VegetationPlacementMode.Line => VegetationMode.Line,
                VegetationPlacementMode.Area => VegetationMode.Area,
                _ => VegetationMode.Point
            };
        }

        /// <summary>
        /// Fallback label for unnamed generators; any mode besides Line and Area gets the generic
        /// prefix.
        /// </summary>
        private static string BuildGeneratorName(VegetationPlacementMode mode, int index)
        {
            return mode switch
            {
                VegetationPlacementMode.Line => $"Line #{index}",
                VegetationPlacementMode.Area => $"Area #{index}",
                _ => $"Vegetation #{index}"
            };
        }
        
        /// <summary>
        /// Stores the override, which may be null, on each id that is vegetation, then re-applies
        /// seasons to all trees, all within one undo record.
        /// </summary>
        public void SetSeasonOverride(IReadOnlyList<Guid> ids, TreeSeason? season)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null || ids is null || ids.Count == 0) return;
            uint undoRecord = doc.BeginUndoRecord("Set Vegetation Season");
            try
            {
                foreach (var id in ids)
                {
                    if (doc.Objects.FindId(id) is VegetationElement v)
                        VegetationElement.SetSeasonOverride(v, season);
                }
                // Overrides are stored first, then the resolved season is applied to every tree.
                // The season change is then covered only by this undo record.
                SeasonResolver.ApplyActiveSeasonToAllTrees();
            }
            finally
            {
                if (undoRecord != 0)
                    doc.EndUndoRecord(undoRecord);
            }
        }

        /// <summary>
        /// Returns one entry per requested id, in the same order; ids that are not vegetation, and
        /// every id when no document is open, give null.
        /// </summary>
        public IReadOnlyList<TreeSeason?> GetSeasonOverrides(IReadOnlyList<Guid> ids)
        {
            if (ids == null || ids.Count == 0) return Array.Empty<TreeSeason?>();
            var doc = RhinoDoc.ActiveDoc;
            var result = new TreeSeason?[ids.Count];
            for (int i = 0; i < ids.Count; i++)
            {
                if (doc?.Objects.FindId(ids[i]) is VegetationElement v)
                    result[i] = VegetationElement.GetSeasonOverride(v);
            }
            return result;
        }
    }
}
