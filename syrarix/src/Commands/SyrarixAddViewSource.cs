/*
 * Lets the user pick point or curve objects and hands their IDs to the views manager as
 * view-analysis sources, adding to the current set or replacing it depending on appendMode. The
 * manager is resolved before prompting, so a missing manager returns Failure without showing a
 * prompt. Cancelling the pick returns Cancel, and any other non-object result returns Failure.
 */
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
    /// Command to select and add points or curves as View analysis source
    /// </summary>
    public class SyrarixAddViewSource : Command    
    {
        public override string EnglishName => "syrarixAddViewSource";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return Execute();
        }

        internal static Result Execute(AnalysisManager manager = null, bool appendMode = false, bool allowPreselection = false)
        {
            ViewsManager viewsManager = manager as ViewsManager ?? SyrarixData.AnalysisManagerCollection.ViewsManager;
            if (viewsManager == null) return Result.Failure;

            GetObject go = new GetObject();
            go.SetCommandPrompt("Select points or curves defining view sources");
            go.EnablePreSelect(allowPreselection, true);

            // use bit masks to restrict geometry filters     
            ObjectType geometryFilter = ObjectType.Point | ObjectType.Curve ;
            go.GeometryFilter = geometryFilter;

            go.GroupSelect = false;
            go.SubObjectSelect = false;

            // GetMultiple(1, 0) requires at least one object and sets no upper limit.
            GetResult get_rc = go.GetMultiple(1, 0);
            if (get_rc != GetResult.Object) return get_rc == GetResult.Cancel ? Result.Cancel : Result.Failure;

            List<Guid> sourceIds = new List<Guid>(go.ObjectCount);
            for (int i = 0; i < go.ObjectCount; i++)
            {
                RhinoObject obj = go.Object(i)?.Object();
                if (obj != null) sourceIds.Add(obj.Id);
            }
            // Covers the case where every picked reference failed to resolve to a document object,
            // so SetSourceObjects is never called with an empty list.
            if (sourceIds.Count == 0) return Result.Failure;

            viewsManager.SetSourceObjects(sourceIds, appendMode);

            return Result.Success;
        }
    }
}
