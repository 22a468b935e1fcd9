using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.Data;
using syrarix.Utils;
using System;

namespace syrarix.Commands
{
    /// <summary>
    /// Command to select a closed curve for slope cutting.
    /// Uses the pending SlopeCutModifier.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public class SyrarixPickSlopeCutCurveCommand : Command
    {
        public override string EnglishName => "syrarixPickSlopeCutCurve";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Kill Switch: Guard clause for terrain features
            if (!FeatureFlags.TerrainEnabled)
            {
                return Result.Cancel;
            }

            // Select a closed curve
            var goGeom = new GetObject();
            goGeom.SetCommandPrompt("Select a closed curve for slope cutting");
            goGeom.EnablePreSelect(true, true);
            goGeom.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            goGeom.SubObjectSelect = false;
            goGeom.Get();
            if (goGeom.CommandResult() != Result.Success)
                return goGeom.CommandResult();

            var guid = goGeom.Object(0).ObjectId;

            // Sample the curve XYZ
            var samples = CurveHelper.SampleClosedCurveXYZ(guid);
            if (samples == null)
            {
                RhinoApp.WriteLine("Failed to sample curve. Ensure it is a valid closed curve.");
                return Result.Failure;
            }

            // Get the pending SlopeCutModifier from TerrainAdapter
            var adapter = SyrarixData.TerrainAdapter;
            // Shares the PendingCutModifier slot with the hole cut; a CutHoleModifier waiting
            // there is refused.
            if (adapter?.PendingCutModifier is SlopeCutModifier cutModifier)
            {
                cutModifier.SetPolyline(samples, guid);
                // Track the bound curve for proper lifecycle cleanup
                SyrarixData.SceneElementManager?.TrackCurve(guid, cutModifier, adapter.SelectedMeshId);
                adapter.PendingCutModifier = null; // Clear pending flag
            }
            else
            {
                RhinoApp.WriteLine("No pending SlopeCutModifier. Use the UI button to add one first.");
                return Result.Failure;
            }

            return Result.Success;
        }
    }
}
