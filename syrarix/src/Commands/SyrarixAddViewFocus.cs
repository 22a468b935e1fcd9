using syrarix.Data;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;

namespace syrarix.Commands
{
    /// <summary>
    /// Command to select and add meshes as view focus (target) objects
    /// </summary>
    public class SyrarixAddViewFocus : Command
    {   
        public override string EnglishName => "syrarixAddViewFocus";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return Execute();
        }

        /// <summary>
        /// Without a ViewsManager it uses the shared views manager. appendMode keeps the existing
        /// focus selection, and allowPreselection lets objects picked before the prompt count.
        /// </summary>
        internal static Result Execute(AnalysisManager manager = null, bool appendMode = false, bool allowPreselection = false)
        {               
            GetObject go = new GetObject();
            go.SetCommandPrompt("Select focus (target) objects.");
            go.EnablePreSelect(allowPreselection, true);

            // use bit masks to restrict geometry filters     
            ObjectType geometryFilter = 
                ObjectType.MeshType |
                ObjectType.Brep |
                ObjectType.Surface |
                ObjectType.Extrusion |
                ObjectType.SubD |
                ObjectType.InstanceReference;
            go.GeometryFilter = geometryFilter;

            go.GroupSelect = false;
            go.SubObjectSelect = false;

            // Falls back to the shared views manager when no manager or a non-views manager is
            // passed, so the menu command works without arguments.
            ViewsManager viewsManager = manager as ViewsManager ?? SyrarixData.AnalysisManagerCollection.ViewsManager;
            if (viewsManager == null) return Result.Failure;

            // get user input
            GetResult get_rc = go.GetMultiple(1, 0);
            // GetMultiple(1, 0) needs at least one object and sets no upper limit. Cancel maps to
            // Cancel; any other non-object result is Failure.
            if (get_rc != GetResult.Object) return get_rc == GetResult.Cancel ? Result.Cancel : Result.Failure;        
            
            // get selection        
            List<BaseMesh> baseMeshes = new List<BaseMesh>();            
            // Every picked id is collected, including ones already registered, so the focus
            // selection covers the whole pick.
            HashSet<Guid> selectionIds = new HashSet<Guid>();

            for (int i = 0; i < go.ObjectCount; i++)
            {
                RhinoObject obj = go.Object(i)?.Object();
                if (obj == null) continue;
                
                Guid id = obj.Id;
                selectionIds.Add(id);

                // only use if not already present     
                if (viewsManager.ContainsKey(id)) continue;
                     
                // Only ids not yet in the manager become base meshes, so re-picking an object
                // never registers it twice.
                baseMeshes.Add(new BaseMesh(id));
            }
            
            // add to context geometry
            if (baseMeshes.Count > 0)
            {
                viewsManager.Add(baseMeshes, true);
            }

            if (appendMode)
            {
                // Append merges this pick with the current focus set; without it, only this pick
                // stays selected.
                selectionIds.UnionWith(viewsManager.GetFocusSelectionGuids());
            }

            viewsManager.UpdateFocusSelection(selectionIds);
            return Result.Success;
        }
    }
}
