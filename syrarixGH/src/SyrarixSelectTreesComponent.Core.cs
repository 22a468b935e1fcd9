/*
 * A Grasshopper component with no inputs that holds an ordered list of tree object ids, chosen
 * from the right-click menu, and reports each tree's properties as eleven parallel output lists
 * read through GrasshopperVegetationBridge. The id list is saved to and restored from the
 * definition file. While the component sits in a loaded document, it subscribes to static Rhino
 * document events. When a watched object is replaced, deleted, undeleted or has its attributes
 * changed, it schedules one delayed re-solve. The set of watched ids is rebuilt at the start of
 * every solve, so the events follow whatever the last solution referenced.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using GH_IO.Serialization;
using Rhino;
using Rhino.DocObjects;

namespace syrarix.GH
{
    public class SyrarixSelectTreesComponent : GH_Component
    {
        /// <summary>
        /// Delay passed to ScheduleSolution. Further events that arrive while a refresh is pending
        /// are dropped, so a burst of edits leads to a single re-solve.
        /// </summary>
        private const int RefreshDelayMs = 50;

        /// <summary>
        /// Ids in pick order, which sets the order of every output list. The list may hold ids that
        /// no longer exist in the model and is not deduplicated.
        /// </summary>
        private readonly List<Guid> _treeIds = new List<Guid>();
        /// <summary>
        /// Hash set copy of _treeIds taken at each solve, giving the event handlers a fast
        /// membership test on every Rhino object event.
        /// </summary>
        private HashSet<Guid> _watchedIds = new HashSet<Guid>();

        /// <summary>
        /// Guards against subscribing to the static Rhino events twice, which would run each
        /// handler twice per event.
        /// </summary>
        private bool _docEventsHooked;
        /// <summary>
        /// True from scheduling a refresh until its callback runs.
        /// </summary>
        private bool _refreshScheduled;

        public SyrarixSelectTreesComponent()
            : base("Select Trees",
                  "SelTrees",
                  "References individual syrarix trees from the model. Right-click the component and " +
                  "choose 'Select syrarix trees' to pick trees in the viewport. Outputs update automatically " +
                  "when the referenced trees are moved, edited or deleted.",
                  "syrarix",
                  "Vegetation")
        {
        }

        /// <summary>
        /// Grasshopper identifies this component type in saved files by this value, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3C1F5E82-9A47-4D06-8E91-2B7C4A65D0E3");

        protected override Bitmap Icon => SyrarixComponentIcons.SelectTrees;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
        }

        /// <summary>
        /// Output indices 0 to 10 follow this registration order and must match the indices used in
        /// SetDataList in SolveInstance.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Location", "P", "Tree location in model units.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Height", "H", "Total tree height in meters.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Diameter", "D", "Crown diameter in meters.", GH_ParamAccess.list);
            pManager.AddTextParameter("Type", "T", "Tree type: Deciduous, Conifer, Columnar, Umbrella, Palm or Bush.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Lift", "L", "Crown base height as a fraction of total height (0 to 0.7).", GH_ParamAccess.list);
            pManager.AddNumberParameter("Bulge", "B", "Position of the crown's widest point along its height (0 to 1).", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Complexity", "C", "Number of points used to generate the crown.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Porosity", "Po", "Fraction of the crown silhouette that is open space (0 to 1).", GH_ParamAccess.list);
            pManager.AddNumberParameter("Opacity", "O", "Viewport opacity (0 to 1, 1 is fully opaque).", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Seed", "S", "Random seed used to generate the crown.", GH_ParamAccess.list);
            pManager.AddTextParameter("Season", "Se", "Season override: Auto, Summer or Winter.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Taken before the empty check, so clearing the selection also stops reacting to
            // events.
            _watchedIds = new HashSet<Guid>(_treeIds);

            if (_treeIds.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Right-click the component and choose 'Select syrarix trees' to reference trees from the model.");
                return;
            }

            var locations = new List<Rhino.Geometry.Point3d>(_treeIds.Count);
            var heights = new List<double>(_treeIds.Count);
            var diameters = new List<double>(_treeIds.Count);
            var types = new List<string>(_treeIds.Count);
            var lifts = new List<double>(_treeIds.Count);
            var bulges = new List<double>(_treeIds.Count);
            var complexities = new List<int>(_treeIds.Count);
            var porosities = new List<double>(_treeIds.Count);
            var opacities = new List<double>(_treeIds.Count);
            var seeds = new List<int>(_treeIds.Count);
            var seasons = new List<string>(_treeIds.Count);

            // Trees that cannot be found are skipped. The outputs stay aligned with each other but
            // not with _treeIds. For example, with three ids where the second was deleted, each
            // list gets two items and the warning reports 1.
            int missing = 0;
            foreach (var id in _treeIds)
            {
                if (!GrasshopperVegetationBridge.TryGetTree(id, out var info))
                {
                    missing++;
                    continue;
                }

                var p = info.Parameters;
                locations.Add(info.Location);
                heights.Add(p.Height);
                diameters.Add(p.CrownWidth);
                types.Add(GrasshopperVegetationBridge.GetTreeTypeName(p.CrownStyle));
                lifts.Add(p.Lift);
                bulges.Add(p.Bulge);
                complexities.Add(p.Complexity);
                porosities.Add(p.Porosity);
                // Reported as the complement of the stored transparency, so Transparency 0.25
                // gives Opacity 0.75.
                opacities.Add(1.0 - p.Transparency);
                seeds.Add(p.Seed);
                // A tree without a season override is reported as "Auto".
                seasons.Add(info.SeasonOverride?.ToString() ?? "Auto");
            }

            if (missing > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{missing} referenced tree(s) could not be found in the model.");

            DA.SetDataList(0, locations);
            DA.SetDataList(1, heights);
            DA.SetDataList(2, diameters);
            DA.SetDataList(3, types);
            DA.SetDataList(4, lifts);
            DA.SetDataList(5, bulges);
            DA.SetDataList(6, complexities);
            DA.SetDataList(7, porosities);
            DA.SetDataList(8, opacities);
            DA.SetDataList(9, seeds);
            DA.SetDataList(10, seasons);
        }

        // --- Right-click context menu --------------------------------------------------

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "Select one syrarix tree", (_, _) => PickTrees(single: true));
            Menu_AppendItem(menu, "Select syrarix trees", (_, _) => PickTrees(single: false));
            Menu_AppendItem(menu, "Select all syrarix trees", (_, _) =>
                ReferenceTrees(GrasshopperVegetationBridge.GetAllTreeIds()));
            Menu_AppendSeparator(menu);
            // Enabled only when at least one tree is referenced.
            Menu_AppendItem(menu, "Clear selection", (_, _) => ClearSelection(), _treeIds.Count > 0);
        }

        /// <summary>
        /// Exceptions from the interactive pick are caught and written to the Rhino command line,
        /// so a failed pick leaves the current selection untouched.
        /// </summary>
        private void PickTrees(bool single)
        {
            try
            {
                ReferenceTrees(GrasshopperVegetationBridge.PickTrees(single));
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[syrarix] Tree selection failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A null or empty result, such as a pick that returned nothing, keeps the previous
        /// selection. A non-empty result replaces the list rather than adding to it.
        /// </summary>
        private void ReferenceTrees(Guid[] ids)
        {
            if (ids == null || ids.Length == 0)
                return;

            // Recorded before the list changes, so undo restores the earlier references.
            RecordUndoEvent("Select syrarix trees");
            _treeIds.Clear();
            _treeIds.AddRange(ids);
            // Passing true requests an immediate recompute of the document.
            ExpireSolution(true);
        }

        private void ClearSelection()
        {
            if (_treeIds.Count == 0)
                return;

            RecordUndoEvent("Clear syrarix tree selection");
            _treeIds.Clear();
            ExpireSolution(true);
        }

        // --- Persistence ---------------------------------------------------------------

        public override bool Write(GH_IWriter writer)
        {
            // Ids are stored as a count plus indexed entries under a single key. Read expects
            // exactly this layout.
            if (!base.Write(writer))
                return false;

            writer.SetInt32("SyrarixTreeCount", _treeIds.Count);
            for (int i = 0; i < _treeIds.Count; i++)
                writer.SetGuid("SyrarixTreeId", i, _treeIds[i]);

            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            if (!base.Read(reader))
                return false;

            // Cleared first so a read never merges with earlier state. A file without the count
            // key yields an empty selection, and empty guids are skipped.
            _treeIds.Clear();
            int count = 0;
            if (reader.TryGetInt32("SyrarixTreeCount", ref count))
            {
                for (int i = 0; i < count; i++)
                {
                    var id = Guid.Empty;
                    if (reader.TryGetGuid("SyrarixTreeId", i, ref id) && id != Guid.Empty)
                        _treeIds.Add(id);
                }
            }

            return true;
        }

        // --- Content updates -----------------------------------------------------------

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            HookDocEvents();
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            UnhookDocEvents();
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Subscribes while the document is loaded or open and unsubscribes when it closes or
        /// unloads. The flag makes repeated calls harmless.
        /// </summary>
        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            if (context == GH_DocumentContext.Close || context == GH_DocumentContext.Unloaded)
                UnhookDocEvents();
            else if (context == GH_DocumentContext.Loaded || context == GH_DocumentContext.Open)
                HookDocEvents();

            base.DocumentContextChanged(document, context);
        }

        /// <summary>
        /// RhinoDoc events are static, so they keep this component referenced and firing until
        /// UnhookDocEvents runs.
        /// </summary>
        private void HookDocEvents()
        {
            if (_docEventsHooked)
                return;

            _docEventsHooked = true;
            RhinoDoc.ReplaceRhinoObject += OnReplaceObject;
            RhinoDoc.DeleteRhinoObject += OnObjectEvent;
            RhinoDoc.UndeleteRhinoObject += OnObjectEvent;
            RhinoDoc.ModifyObjectAttributes += OnModifyAttributes;
        }

        private void UnhookDocEvents()
        {
            if (!_docEventsHooked)
                return;

            _docEventsHooked = false;
            RhinoDoc.ReplaceRhinoObject -= OnReplaceObject;
            RhinoDoc.DeleteRhinoObject -= OnObjectEvent;
            RhinoDoc.UndeleteRhinoObject -= OnObjectEvent;
            RhinoDoc.ModifyObjectAttributes -= OnModifyAttributes;
        }

        /// <summary>
        /// Rhino raises these events for every object, so filtering happens in NotifyTreeChanged.
        /// </summary>
        private void OnModifyAttributes(object sender, RhinoModifyObjectAttributesEventArgs e)
            => NotifyTreeChanged(e.RhinoObject.Id);

        private void OnReplaceObject(object sender, RhinoReplaceObjectEventArgs e)
            => NotifyTreeChanged(e.ObjectId);

        private void OnObjectEvent(object sender, RhinoObjectEventArgs e)
            => NotifyTreeChanged(e.ObjectId);

        /// <summary>
        /// Ignores ids outside the last solve's snapshot, and ignores everything while a refresh is
        /// already pending. Without a Grasshopper document there is nothing to schedule on.
        /// </summary>
        private void NotifyTreeChanged(Guid id)
        {
            if (_refreshScheduled || !_watchedIds.Contains(id))
                return;

            var doc = OnPingDocument();
            if (doc == null)
                return;

            _refreshScheduled = true;
            // The callback runs before the scheduled solution. It clears the flag so later edits
            // can schedule again. It then expires the component without recomputing, because the
            // scheduled solution that follows performs the recompute.
            doc.ScheduleSolution(RefreshDelayMs, _ =>
            {
                _refreshScheduled = false;
                ExpireSolution(false);
            });
        }
    }
}
