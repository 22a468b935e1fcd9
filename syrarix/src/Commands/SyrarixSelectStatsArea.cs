/*
 * Restricts an analysis manager's statistics to objects the user picks. Running the command by
 * name passes a null manager, so that path returns Failure without prompting. When Execute is
 * called with a manager, it prompts for surfaces, breps, meshes, block instances, SubDs or
 * extrusions and collects their ids into a set. The set goes to the manager's
 * UpdateStatisticsSelection, matched against four manager types in turn. Any other manager type
 * gets Failure after the selection has been made.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;

namespace syrarix.Commands
{
    public class SyrarixSelectStatsArea : Command
    {
        public override string EnglishName => "syrarixSelectStatsArea";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Fallback or no-manager usage
            return Execute(null);
        }

        internal static Result Execute(AnalysisManager manager = null)
        {
            // Without a manager there is nothing to update, so Failure is returned before the
            // prompt appears.
            if (manager == null) 
            {
                return Result.Failure;
            }

            GetObject go = new GetObject();
            go.SetCommandPrompt("Select objects to restrict statistics area.");
            go.EnablePreSelect(true, true);
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Mesh | Rhino.DocObjects.ObjectType.InstanceReference | Rhino.DocObjects.ObjectType.SubD | Rhino.DocObjects.ObjectType.Extrusion;
            // With group selection off, clicking a grouped object picks only that object and not
            // the rest of its group.
            go.GroupSelect = false;
            go.SubObjectSelect = false;

            var res = go.GetMultiple(1, 0);

            if (res == GetResult.Object)
            {
                // The set drops duplicate ids when one object is referenced more than once in the
                // selection.
                var selectedIds = new HashSet<Guid>();
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var rhObject = go.Object(i)?.Object();
                    if (rhObject != null) selectedIds.Add(rhObject.Id);
                }

                // Update logic specifically per manager type
                var sManager = manager as SunlightManager;
                // The four types are checked one at a time in this order, each through its own
                // UpdateStatisticsSelection. No shared interface is used here.
                if (sManager != null) sManager.UpdateStatisticsSelection(selectedIds);
                else {
                    var eManager = manager as EarthworksManager;
                    if (eManager != null) eManager.UpdateStatisticsSelection(selectedIds);
                    else {
                        var dManager = manager as DaylightManager;
                        if (dManager != null) dManager.UpdateStatisticsSelection(selectedIds);
                        else {
                            var vManager = manager as ViewsManager;
                            if (vManager != null) vManager.UpdateStatisticsSelection(selectedIds);
                            else return Result.Failure;
                        }
                    }
                }
                return Result.Success;
            }
            else if (res == GetResult.Cancel)
            {
                return Result.Cancel;
            }

            return Result.Failure;
        }
    }
}
