/*
 * Interactive removal helpers for Syrarix managers. Most of them copy the ids a manager currently
 * tracks (analysis meshes, base meshes, view sources, wind emitters or focus geometry) into a set
 * and return Nothing before prompting if that set is empty. They then let the user pick objects
 * and keep only the picks found in that set. The analysis and context paths pass the filtered ids
 * to overloads that can also be called directly; these dedupe and recheck membership before
 * Remove, while the other paths call their manager's own removal method. RemoveSelected instead
 * subtracts the picks from the shadow selection, and in all of them a cancelled prompt gives
 * Cancel and other non-object prompt results give Failure.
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
    public class SyrarixRemoveGeometry : Command
    {
        public override string EnglishName => "syrarixRemoveGeometry";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The command runs only the analysis-mesh path with default arguments, so it acts on
            // the sunlight manager.
            return RemoveAnalysis();
        }

        internal static Result RemoveAnalysis(AnalysisManager manager = null)
        {
            AnalysisManager mgr = manager ?? Data.SyrarixData.AnalysisManagerCollection.SunlightManager;
            // The tracked analysis-mesh ids are copied into a set before prompting; if there are
            // none the method returns Nothing without asking the user to pick anything.
            var trackedIds = new System.Collections.Generic.HashSet<Guid>(mgr.AnalysisMeshesIds);
            if (trackedIds.Count == 0)
                return Result.Nothing;

            var go = new GetObject();
            go.SetCommandPrompt("Select analysis objects to remove");
            go.EnablePreSelect(true, true);
            // Meshes, surfaces, Breps, extrusions, SubDs and block instances can be picked; only
            // picks whose ids are in trackedIds survive the loop below.
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh | Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Extrusion | Rhino.DocObjects.ObjectType.SubD | Rhino.DocObjects.ObjectType.InstanceReference;
            // With group selection on, picking one member of a group picks the whole group, and
            // the id filter below then drops the untracked members.
            go.GroupSelect = true;
            go.SubObjectSelect = false;
            // At least one object is required and there is no upper limit on how many.
            var getresult = go.GetMultiple(1, 0);
            if (getresult == GetResult.Object)
            {
                var ids = new System.Collections.Generic.List<Guid>();
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    // Both the reference and its object are checked for null, so a pick that
                    // yields no object is skipped rather than throwing.
                    var obj = go.Object(i)?.Object();
                    if (obj != null && trackedIds.Contains(obj.Id))
                    {
                        ids.Add(obj.Id);
                    }
                }
                // If every pick was untracked the result is Nothing, not Failure.
                if (ids.Count == 0)
                    return Result.Nothing;

                return RemoveAnalysis(mgr, ids);
            }
            if (getresult == GetResult.Cancel)
                return Result.Cancel;
            return Result.Failure;
        }

        /// <summary>
        /// Also callable directly with ids from any source: Distinct drops duplicates and
        /// AnalysisMeshesContainsKey drops ids the manager does not hold as analysis meshes. For
        /// example ids A, A, B with only A tracked become uniqueIds A, and input with no tracked
        /// ids returns Nothing.
        /// </summary>
        internal static Result RemoveAnalysis(AnalysisManager selectedManager, IEnumerable<Guid> ids)
        {
            var uniqueIds = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.Distinct(ids), selectedManager.AnalysisMeshesContainsKey));
            if (uniqueIds.Length == 0)
                return Result.Nothing;

            // Display overrides are switched off while each mesh is still held by the manager,
            // before Remove runs; ids for which GetAnalysisMesh returns null are skipped.
            if (selectedManager.UsesAnalysisMeshDisplayOverride)
            {
                foreach (var id in uniqueIds)
                {
                    selectedManager.GetAnalysisMesh(id)?.OverrideDisplayAttributes(false);
                }
            }
            if (selectedManager is WindManager)
            {
                // Remove without triggering, then refresh the wind domain membership
                // before triggering the analysis once.
                selectedManager.Remove(uniqueIds, false);
                // The returned flag reports whether the base meshes changed and is passed on as
                // BaseMeshChanged, so the single analysis run sees both changes.
                var baseMeshChanged = SyrarixData.ObjectEventManager.RefreshWindSimulationDomainMembership(false);
                selectedManager.TriggerAnalysis(new ObjectManagementEventArgs
                {
                    AnalysisMeshChanged = true,
                    BaseMeshChanged = baseMeshChanged
                });
            }
            else
                selectedManager.Remove(uniqueIds, true);

            return Result.Success;
        }

        /// <summary>
        /// Remove Context (Base Meshes) from the specified or sun manager.
        /// </summary>
        internal static Result RemoveContext(AnalysisManager manager = null)
        {
            AnalysisManager mgr = manager ?? Data.SyrarixData.AnalysisManagerCollection.SunlightManager;
            // Same flow as RemoveAnalysis, but against the manager's base-mesh ids.
            var trackedIds = new System.Collections.Generic.HashSet<Guid>(mgr.BaseMeshesIds);
            if (trackedIds.Count == 0)
                return Result.Nothing;

            var go = new GetObject();
            go.SetCommandPrompt("Select context objects to remove");
            go.EnablePreSelect(true, true);
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh | Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Extrusion | Rhino.DocObjects.ObjectType.SubD | Rhino.DocObjects.ObjectType.InstanceReference;
            go.GroupSelect = true;
            go.SubObjectSelect = false;
            var getresult = go.GetMultiple(1, 0);
            if (getresult == GetResult.Object)
            {
                var ids = new System.Collections.Generic.List<Guid>();
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var obj = go.Object(i)?.Object();
                    if (obj != null && trackedIds.Contains(obj.Id))
                    {
                        ids.Add(obj.Id);
                    }
                }
                if (ids.Count == 0)
                    return Result.Nothing;

                return RemoveContext(mgr, ids);
            }
            if (getresult == GetResult.Cancel)
                return Result.Cancel;
            return Result.Failure;
        }

        /// <summary>
        /// Dedupes and filters by BaseMeshesContainsKey just like the analysis overload, but has no
        /// display-override step and no wind-specific refresh; Remove is always called with true.
        /// </summary>
        internal static Result RemoveContext(AnalysisManager selectedManager, IEnumerable<Guid> ids)
        {
            var uniqueIds = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.Distinct(ids), selectedManager.BaseMeshesContainsKey));
            if (uniqueIds.Length == 0)
                return Result.Nothing;
            selectedManager.Remove(uniqueIds, true);
            return Result.Success;
        }

        /// <summary>
        /// Remove view sources from the specified or views manager.
        /// </summary>
        internal static Result RemoveSources(ViewsManager manager = null)
        {
            // Defaults to the views manager when none is passed; its emitter ids are the view
            // sources that can be removed.
            ViewsManager sunManager = manager ?? SyrarixData.AnalysisManagerCollection.ViewsManager;
            var trackedIds = new System.Collections.Generic.HashSet<Guid>(sunManager.GetEmitterIds());
            if (trackedIds.Count == 0)
                return Result.Nothing;

            var go = new GetObject();
            go.SetCommandPrompt("Select view sources to remove");
            go.EnablePreSelect(true, true);
            // Only points and curves can be picked, and group selection is off, so only directly
            // picked objects count.
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Point | Rhino.DocObjects.ObjectType.Curve;
            go.GroupSelect = false;
            go.SubObjectSelect = false;
            var getresult = go.GetMultiple(1, 0);
            if (getresult == GetResult.Object)
            {
                var ids = new System.Collections.Generic.List<Guid>();
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var obj = go.Object(i)?.Object();
                    if (obj != null && trackedIds.Contains(obj.Id))
                    {
                        ids.Add(obj.Id);
                    }
                }
                if (ids.Count == 0)
                    return Result.Nothing;

                sunManager.RemoveSources(ids);
                return Result.Success;
            }
            if (getresult == GetResult.Cancel)
                return Result.Cancel;
            return Result.Failure;
        }

        /// <summary>
        /// Remove Emitters (wind curves) from the wind manager.
        /// </summary>
        internal static Result RemoveEmitters(WindManager manager = null)
        {
            WindManager windMgr = manager ?? SyrarixData.AnalysisManagerCollection.WindManager;
            var trackedIds = new System.Collections.Generic.HashSet<Guid>(windMgr.GetEmitterIds());
            if (trackedIds.Count == 0)
                return Result.Nothing;

            var go = new GetObject();
            go.SetCommandPrompt("Select emitter curves to remove");
            go.EnablePreSelect(true, true);
            // Only curves can be picked, and group selection is off.
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            go.GroupSelect = false;
            go.SubObjectSelect = false;
            var getresult = go.GetMultiple(1, 0);
            if (getresult == GetResult.Object)
            {
                var ids = new System.Collections.Generic.List<Guid>();
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var obj = go.Object(i)?.Object();
                    if (obj != null && trackedIds.Contains(obj.Id))
                    {
                        ids.Add(obj.Id);
                    }
                }
                if (ids.Count == 0)
                    return Result.Nothing;

                windMgr.RemoveEmitters(ids, true);
                return Result.Success;
            }
            if (getresult == GetResult.Cancel)
                return Result.Cancel;
            return Result.Failure;
        }

        /// <summary>
        /// Unlike the other helpers there is no default manager: a null viewsManager returns
        /// Failure before any prompt.
        /// </summary>
        internal static Result RemoveFocus(ViewsManager viewsManager)
        {
            if (viewsManager == null)
                return Result.Failure;

            // The focus selection is the tracked set here, so only picks already in it are passed
            // to RemoveFocusGeometry.
            var trackedIds = new System.Collections.Generic.HashSet<Guid>(viewsManager.GetFocusSelectionGuids());
            if (trackedIds.Count == 0)
                return Result.Nothing;

            var go = new GetObject();
            go.SetCommandPrompt("Select focus objects to remove");
            go.EnablePreSelect(true, true);
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh | Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Extrusion | Rhino.DocObjects.ObjectType.SubD | Rhino.DocObjects.ObjectType.InstanceReference;
            go.GroupSelect = false;
            go.SubObjectSelect = false;
            var getresult = go.GetMultiple(1, 0);
            if (getresult == GetResult.Object)
            {
                var ids = new System.Collections.Generic.List<Guid>();
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var obj = go.Object(i)?.Object();
                    if (obj != null && trackedIds.Contains(obj.Id))
                    {
                        ids.Add(obj.Id);
                    }
                }
                if (ids.Count == 0)
                    return Result.Nothing;

                viewsManager.RemoveFocusGeometry(ids);
                return Result.Success;
            }
            if (getresult == GetResult.Cancel)
                return Result.Cancel;
            return Result.Failure;
        }

        /// <summary>
        /// Works the other way round from the other helpers: instead of passing the picked ids to a
        /// removal call, it subtracts them from the current shadow selection and writes the
        /// remainder back. A null manager gives Failure and an empty selection gives Nothing before
        /// prompting.
        /// </summary>
        internal static Result RemoveSelected(SunlightManager sunManager)
        {
            if (sunManager == null)
                return Result.Failure;

            var trackedIds = new System.Collections.Generic.HashSet<Guid>(sunManager.GetShadowSelectionGuids());
            if (trackedIds.Count == 0)
                return Result.Nothing;

            var go = new GetObject();
            go.SetCommandPrompt("Select focus objects to remove");
            go.EnablePreSelect(true, true);
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh | Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Extrusion | Rhino.DocObjects.ObjectType.SubD | Rhino.DocObjects.ObjectType.InstanceReference;
            go.GroupSelect = false;
            go.SubObjectSelect = false;
            var getresult = go.GetMultiple(1, 0);
            if (getresult == GetResult.Object)
            {
                // Picked ids are removed from the snapshot with no tracking check, since removing
                // an absent id from a HashSet does nothing. For example selection A, B, C with
                // picks B and D gives A, C; picks that match nothing still give Success and write
                // back the unchanged set.
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var obj = go.Object(i)?.Object();
                    if (obj != null)
                    {
                        trackedIds.Remove(obj.Id);
                    }
                }
                sunManager.UpdateShadowSelection(trackedIds);
                return Result.Success;
            }
            if (getresult == GetResult.Cancel)
                return Result.Cancel;
            return Result.Failure;
        }
    }
}
