/*
 * Sets the sunlight manager's shadow selection from objects the user picks. Execute needs a
 * SunlightManager and gives Failure before prompting for anything else, null included. Each picked
 * object's id goes into the new selection, and ids the manager does not yet hold are wrapped as
 * BaseMesh and added in a single Add call before the selection is written. In append mode the
 * previous selection is merged in; otherwise it is replaced.
 */
using System;
using System.Collections.Generic;
using syrarix.Data;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace syrarix.Commands
{
    public class SyrarixSetSelected : Command
    {
        public override string EnglishName => "syrarixSetSelected";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return Execute();
        }

        internal static Result Execute(AnalysisManager manager = null, bool appendMode = false, bool allowPreselection = false)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select focus objects.");
            // allowPreselection decides whether objects selected before the command are accepted.
            go.EnablePreSelect(allowPreselection, true);
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh | Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Extrusion | Rhino.DocObjects.ObjectType.SubD | Rhino.DocObjects.ObjectType.InstanceReference;
            go.GroupSelect = false;
            go.SubObjectSelect = false;

            SunlightManager sunManager = manager as SunlightManager;
            if (sunManager == null)
                return Result.Failure;

            var getrc = go.GetMultiple(1, 0);
            if (getrc == GetResult.Object)
            {
                var unionIds = new HashSet<Guid>();
                var toAdd = new List<BaseMesh>();
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var objRef = go.Object(i);
                    if (objRef == null) continue;
                    var obj = objRef.Object();
                    if (obj == null) continue;

                    Guid id = obj.Id;
                    unionIds.Add(id);

                    // Known ids only join the selection; unknown ones are also queued so they are
                    // registered before UpdateShadowSelection runs.
                    if (!sunManager.ContainsKey(id))
                    {
                        toAdd.Add(new BaseMesh(id));
                    }
                }
                if (toAdd.Count > 0)
                {
                    sunManager.Add(toAdd, true);
                }
                // For example a previous selection A, B with picks C gives A, B, C in append mode
                // and only C otherwise.
                if (appendMode)
                {
                    unionIds.UnionWith(sunManager.GetShadowSelectionGuids());
                }
                sunManager.UpdateShadowSelection(unionIds);
                return Result.Success;
            }
            else if (getrc == GetResult.Cancel)
                return Result.Cancel;
            return Result.Failure;
        }
    }
}
