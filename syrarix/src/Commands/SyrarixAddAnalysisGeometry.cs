/*
 * Registers picked Rhino objects with an analysis manager. The manager comes from the argument or
 * a command-line list option, and defaults to sunlight. Execute either uses the current selection
 * through TryAddPreselectedObjects, which hands off to AddObjects, or runs a GetObject loop and
 * converts the picks itself. Wind managers receive the raw objects through
 * SetRuntimeAnalysisObjects. Every other manager gets new AnalysisMesh entries built with its
 * Spacing, and outside append mode its existing analysis meshes are reset and cleared first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using syrarix.Data;
using syrarix.Telemetry;
using syrarix.UI;
using syrarix.Utils;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace syrarix.Commands
{
    public class SyrarixAddAnalysisGeometry : Command
    {
        /// <summary>
        /// Used by both the GetObject geometry filter and IsSupportedObject, so interactive picks
        /// and preselected objects pass the same type test.
        /// </summary>
        private const ObjectType SupportedObjectTypes = ObjectType.Brep | ObjectType.Extrusion | ObjectType.Surface | ObjectType.SubD | ObjectType.InstanceReference | ObjectType.Mesh;

        public override string EnglishName => "syrarixAddAnalysisGeometry";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return Execute(triggerAnalysis: true);
        }

        /// <summary>
        /// Returns Success after registering objects, Cancel when the user cancels the pick, and
        /// Failure for any other get result. When a manager is supplied, no list option is offered,
        /// so the target manager stays fixed for the whole pick.
        /// </summary>
        internal static Result Execute(AnalysisManager manager = null, bool appendMode = false, bool allowPreselection = false, bool triggerAnalysis = true)
        {
            UsageLogger.Instance.Log("AddAnalysisGeometryCmd");

            var selectedManager = manager ?? SyrarixData.AnalysisManagerCollection.SunlightManager;
            // When preselection succeeds, the prompt is skipped entirely. If nothing usable is
            // selected, control falls through to interactive picking.
            if (allowPreselection && TryAddPreselectedObjects(selectedManager, appendMode, triggerAnalysis))
                return Result.Success;

            var go = new GetObject();
            go.SetCommandPrompt(Strings.Analysis_Cmd_Prompt);
            go.EnablePreSelect(allowPreselection, true);
            go.GeometryFilter = SupportedObjectTypes;
            go.GroupSelect = true;
            go.SubObjectSelect = false;

            string[] options = {Strings.Sunlight_Label, Strings.Daylight_Label, Strings.Wind_Label, Strings.Earthworks_Label, Strings.Views_Label};
            // Without a supplied manager, the list is added with Sunlight as the initial choice.
            // Each label's position maps to the manager assigned in the switch below.
            var listOptionIndex = manager == null ? go.AddOptionList(Strings.AnalysisType_Cmd_Option, options, 0) : 0;

            GetResult gr;
            while (true)
            {
                // The minimum is one object and the maximum is 0, which GetMultiple treats as no
                // upper limit. Choosing a list option returns Option and restarts the pick with
                // the newly chosen manager.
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
                // Wind analysis takes the picked Rhino objects themselves rather than AnalysisMesh
                // entries. It returns before the clearing and the progress meter below.
                if (selectedManager is WindManager windManager)
                {
                    var wasAdded = new List<RhinoObject>();
                    for (var i = 0; i < go.ObjectCount; i++)
                    {
                        var o = go.Object(i)?.Object();
                        if (o != null)
                            wasAdded.Add(o);
                    }
                    windManager.SetRuntimeAnalysisObjects(wasAdded, appendMode, triggerAnalysis);
                    return Result.Success;
                }

                // In replace mode, each existing analysis mesh gets
                // OverrideDisplayAttributes(false) before the manager's analysis meshes are
                // cleared. Append mode keeps them.
                if (!appendMode)
                {
                    foreach (var analysisMesh in selectedManager.AnalysisMeshes)
                        analysisMesh.OverrideDisplayAttributes(false);
                    selectedManager.ClearAnalysisMeshes(false);
                }

                var analysisMeshes = new List<AnalysisMesh>();
                var objCount = go.ObjectCount;

                StatusBar.ShowProgressMeter(0, 100, Strings.Processing_Info, true, false);
                // Starts at -1, below any percentage, and is carried by ref through every
                // StatusBarUpdatePercentage call in the loop.
                var previousPercentage = -1;

                for (var i = 0; i < objCount; i++)
                {
                    var objRef = go.Object(i);
                    var rhObj = objRef?.Object();
                    // Null or rejected objects are skipped without an error. The continue also
                    // skips the progress update for that index.
                    if (rhObj == null || !selectedManager.CanUseAsAnalysisMesh(rhObj))
                        continue;

                    var id = rhObj.Id;

                    // An id the manager already knows is re-added only when it holds no analysis
                    // mesh for it: the old entry is removed and a fresh AnalysisMesh replaces it.
                    // Ids that already have an analysis mesh are left alone, so picking them again
                    // creates no duplicates.
                    if (selectedManager.ContainsKey(id))
                    {
                        if (selectedManager.GetAnalysisMesh(id) == null)
                        {
                            selectedManager.Remove(id, false);
                            var analysisMesh = new AnalysisMesh(id, selectedManager.Spacing);
                            analysisMeshes.Add(analysisMesh);
                        }
                    }
                    else
                    {
                        var analysisMesh = new AnalysisMesh(id, selectedManager.Spacing);
                        analysisMeshes.Add(analysisMesh);
                    }

                    ExtensionMethods.StatusBarUpdatePercentage(i, objCount, ref previousPercentage, "Processing", "");
                }

                // Add is called once for the whole batch, and not at all when every pick was
                // skipped or already present.
                if (analysisMeshes.Count > 0)
                    selectedManager.Add(analysisMeshes, triggerAnalysis);

                StatusBar.HideProgressMeter();
                StatusBar.ClearMessagePane();
                return Result.Success;
            }

            if (gr == GetResult.Cancel)
                return Result.Cancel;

            return Result.Failure;
        }

        /// <summary>
        /// Takes the active document's current selection and keeps only supported types that the
        /// manager accepts. Returns false when there is no document or no candidate, so Execute
        /// prompts instead.
        /// </summary>
        private static bool TryAddPreselectedObjects(AnalysisManager selectedManager, bool appendMode, bool triggerAnalysis)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return false;

            var candidates = doc.Objects
                .GetSelectedObjects(false, false)
                .Where(IsSupportedObject)
                .Where(selectedManager.CanUseAsAnalysisMesh)
                .ToArray();

            if (candidates.Length == 0)
                return false;

            AddObjects(selectedManager, candidates, appendMode, triggerAnalysis);
            return true;
        }

        /// <summary>
        /// Non-interactive version of the registration logic. For wind, Failure is returned only
        /// when SetRuntimeAnalysisObjects reports nothing set and some object is not already an
        /// analysis mesh; for example, re-adding two registered objects yields 0 but still Success.
        /// This method does not call CanUseAsAnalysisMesh itself; TryAddPreselectedObjects filters
        /// before calling it.
        /// </summary>
        internal static Result AddObjects(AnalysisManager selectedManager, IReadOnlyList<RhinoObject> objects, bool appendMode, bool triggerAnalysis = true)
        {
            if (selectedManager is WindManager windManager)
            {
                if (windManager.SetRuntimeAnalysisObjects(objects, appendMode, triggerAnalysis) <= 0
                    && !objects.All(obj => windManager.AnalysisMeshesContainsKey(obj.Id)))
                {
                    return Result.Failure;
                }

                return Result.Success;
            }

            if (!appendMode)
            {
                foreach (var analysisMesh in selectedManager.AnalysisMeshes)
                    analysisMesh.OverrideDisplayAttributes(false);
                selectedManager.ClearAnalysisMeshes(false);
            }

            var analysisMeshes = new List<AnalysisMesh>();
            foreach (var rhObj in objects)
            {
                var id = rhObj.Id;
                // Uses the same de-duplication as the interactive loop: existing analysis meshes
                // are kept, and other known ids are removed and recreated as analysis meshes.
                if (selectedManager.ContainsKey(id))
                {
                    if (selectedManager.GetAnalysisMesh(id) != null)
                        continue;

                    selectedManager.Remove(id, false);
                }

                analysisMeshes.Add(new AnalysisMesh(id, selectedManager.Spacing));
            }

            if (analysisMeshes.Count > 0)
                selectedManager.Add(analysisMeshes, triggerAnalysis);

            return Result.Success;
        }

        private static bool IsSupportedObject(RhinoObject rhinoObject)
        {
            return rhinoObject != null && (rhinoObject.ObjectType & SupportedObjectTypes) != 0;
        }
    }
}
