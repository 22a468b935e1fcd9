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
    /// Command to select a closed curve for mesh cutting operations.
    /// Uses the pending CutHoleModifier.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public class SyrarixPickCutCurveCommand : Command
    {
        public override string EnglishName => "syrarixPickCutCurve";

        /// <summary>
        /// Binds a closed curve to the cut-hole modifier the UI left pending; without a pending one
        /// the command fails and changes nothing.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Kill Switch: Guard clause for terrain features
            if (!FeatureFlags.TerrainEnabled)
            {
                return Result.Cancel;
            }

            // Select a closed curve
            var goGeom = new GetObject();
            goGeom.SetCommandPrompt("Select a closed curve for mesh cutting");
            goGeom.EnablePreSelect(true, true);
            goGeom.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            goGeom.SubObjectSelect = false;
            goGeom.Get();
            if (goGeom.CommandResult() != Result.Success)
                return goGeom.CommandResult();

            // Only one object is picked, so index 0 is the whole selection.
            var guid = goGeom.Object(0).ObjectId;

            // Sample the curve
            var samples = CurveHelper.SampleClosedCurveXY(guid);
            // A null from sampling means the curve could not be used as a closed XY outline; the
            // pending modifier is kept so the user can retry.
            if (samples == null)
            {
                RhinoApp.WriteLine("Failed to sample curve. Ensure it is a valid closed curve.");
                return Result.Failure;
            }

            // Get the pending CutHoleModifier from TerrainAdapter
            var adapter = SyrarixData.TerrainAdapter;
            // The pending slot can also hold a different modifier type, such as a slope cut; only
            // a CutHoleModifier is accepted here.
            if (adapter?.PendingCutModifier is CutHoleModifier cutModifier)
            {
                cutModifier.SetPolyline(samples, guid);
                // Track the bound curve for proper lifecycle cleanup
                SyrarixData.SceneElementManager?.TrackCurve(guid, cutModifier, adapter.SelectedMeshId);
                // Cleared only after binding and tracking, so the same pending modifier is never
                // bound twice.
                adapter.PendingCutModifier = null; // Clear pending flag
            }
            else
            {
                RhinoApp.WriteLine("No pending CutHoleModifier. Use the UI button to add one first.");
                return Result.Failure;
            }

            return Result.Success;
        }
    }
}
