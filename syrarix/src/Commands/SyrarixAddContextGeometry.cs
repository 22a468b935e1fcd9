/*
 * Moves picked Rhino objects into an analysis manager's base meshes. Execute collects the picks or
 * the current selection and passes them to AddObjects. AddObjects clears existing base meshes
 * unless appending, turns any picked analysis mesh into a base mesh, and adds the batch with
 * analysis triggered. If clearing removed base meshes but nothing new was added, analysis is still
 * triggered with BaseMeshChanged set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using syrarix.Data;
using syrarix.Telemetry;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Input;
using Rhino.Input.Custom;

namespace syrarix.Commands
{
    public class SyrarixAddContextGeometry : Command
    {
        private const ObjectType SupportedObjectTypes = ObjectType.Brep | ObjectType.Extrusion | ObjectType.Surface | ObjectType.SubD | ObjectType.InstanceReference | ObjectType.Mesh;

        public override string EnglishName => "syrarixAddContextGeometry";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return Execute();
        }

        /// <summary>
        /// The manager and preselection rules match SyrarixAddAnalysisGeometry. The difference is
        /// that picked objects become base meshes, not analysis meshes.
        /// </summary>
        internal static Result Execute(AnalysisManager manager = null, bool appendMode = false, bool allowPreselection = false)
        {
            UsageLogger.Instance.Log("AddContextGeometryCmd");

            // Defaults to the sunlight manager. The list option below can switch it only when no
            // manager was supplied.
            var selectedManager = manager ?? SyrarixData.AnalysisManagerCollection.SunlightManager;
            if (allowPreselection && TryAddPreselectedObjects(selectedManager, appendMode))
                return Result.Success;

            var go = new GetObject();
            go.SetCommandPrompt(Strings.Context_Cmd_Prompt);
            go.EnablePreSelect(allowPreselection, true);
            go.GeometryFilter = SupportedObjectTypes;
            go.GroupSelect = true;
            go.SubObjectSelect = false;

            string[] options = {Strings.Sunlight_Label, Strings.Daylight_Label, Strings.Wind_Label, Strings.Earthworks_Label, Strings.Views_Label};
            var listOptionIndex = manager == null ? go.AddOptionList(Strings.AnalysisType_Cmd_Option, options, 0) : 0;

            GetResult gr;
            while (true)
            {
                gr = go.GetMultiple(1, 0);
                if (gr != GetResult.Option)
                    break;

                var op = go.Option();
                if (op.Index == listOptionIndex)
                    switch (op.CurrentListOptionIndex)
                    {
                        case 0:
                            selectedManager = SyrarixData.AnalysisManagerCollection.SunlightManager;
                            break;
                        case 1:
                            selectedManager = SyrarixData.AnalysisManagerCollection.DaylightManager;
                            break;
                        case 2:
                            selectedManager = SyrarixData.AnalysisManagerCollection.WindManager;
                            break;
                        case 3:
                            selectedManager = SyrarixData.AnalysisManagerCollection.EarthworksManager;
                            break;
                        case 4:
                            selectedManager = SyrarixData.AnalysisManagerCollection.ViewsManager;
                            break;
                    }
            }

            if (gr == GetResult.Object)
            {
                var objects = new List<RhinoObject>();
                for (var i = 0; i < go.ObjectCount; i++)
                {
                    var rhObj = go.Object(i)?.Object();
                    if (rhObj != null)
                        objects.Add(rhObj);
                }

                // Success is returned even if AddObjects adds nothing, for example when every pick
                // is already a daylight analysis mesh.
                AddObjects(selectedManager, objects, appendMode);
                return Result.Success;
            }

            if (gr == GetResult.Cancel)
                return Result.Cancel;

            return Result.Failure;
        }

        private static bool TryAddPreselectedObjects(AnalysisManager selectedManager, bool appendMode)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return false;

            // Candidates are filtered by type only. Unlike the analysis-geometry preselection,
            // there is no CanUseAsAnalysisMesh check here.
            var candidates = doc.Objects
                .GetSelectedObjects(false, false)
                .Where(IsSupportedObject)
                .ToArray();

            if (candidates.Length == 0)
                return false;

            AddObjects(selectedManager, candidates, appendMode);
            return true;
        }

        internal static void AddObjects(AnalysisManager selectedManager, IReadOnlyList<RhinoObject> objects, bool appendMode)
        {
            // Recorded before clearing: this is true only in replace mode when base meshes
            // existed, so their removal alone can still trigger analysis if the batch ends up
            // empty.
            var clearedBaseMeshes = !appendMode && selectedManager.BaseMeshesIds.Any();
            if (!appendMode)
                selectedManager.ClearBaseMeshes(false);

            var baseMeshes = new List<BaseMesh>();
            foreach (var rhObj in objects)
            {
                var id = rhObj.Id;

                // A daylight manager keeps objects that are already its analysis meshes; they are
                // skipped instead of becoming base meshes.
                if (selectedManager is DaylightManager daylightManager && daylightManager.AnalysisMeshesContainsKey(id))
                    continue;

                // A known id with no analysis mesh is skipped. A known analysis mesh is converted:
                // its display override is reset when the manager is Enabled, then it is removed so
                // the same id can be added as a BaseMesh.
                if (selectedManager.ContainsKey(id))
                {
                    if (selectedManager.GetAnalysisMesh(id) == null)
                        continue;

                    if (selectedManager.Enabled)
                        selectedManager.GetAnalysisMesh(id).OverrideDisplayAttributes(false);

                    selectedManager.Remove(id, false);
                }

                baseMeshes.Add(new BaseMesh(id));
            }

            // Add always receives true here, whatever the caller passed. Example: in replace mode
            // with three existing base meshes and a single pick that is a daylight analysis mesh,
            // baseMeshes ends up empty, so the else branch triggers analysis with BaseMeshChanged.
            if (baseMeshes.Count > 0)
                selectedManager.Add(baseMeshes, true);
            else if (clearedBaseMeshes)
                selectedManager.TriggerAnalysis(new ObjectManagementEventArgs {BaseMeshChanged = true});
        }

        private static bool IsSupportedObject(RhinoObject rhinoObject)
        {
            return rhinoObject != null && (rhinoObject.ObjectType & SupportedObjectTypes) != 0;
        }
    }
}
