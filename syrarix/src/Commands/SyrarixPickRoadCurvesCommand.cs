/*
 * Binds picked road centreline curves to the CorridorModifier that the terrain adapter holds as
 * pending. Open and closed curves are both accepted. Each curve is sampled in XYZ with its closed
 * flag, has its stored road attributes read, is moved onto the roads layer, and is tracked against
 * the selected mesh. After SetCurves, the modifier's per-curve data is written back onto the
 * document objects. The pending modifier is cleared on cancel, when no curve could be sampled, and
 * on success.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.Data;
using syrarix.GIS;
using syrarix.Utils;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace syrarix.Commands;

/// <summary>
/// Select road centreline curves for the pending CorridorModifier.
/// </summary>
[CommandStyle(Style.ScriptRunner)]
public class SyrarixPickRoadCurvesCommand : Command
{
    /// <summary>
    /// Uses Rhino's "::" full-path form, so Roads is a nested sub-layer. EnsureLayer is given a
    /// dark grey colour for it.
    /// </summary>
    public const string RoadLayer = "syrarix::Site::Roads";

    public override string EnglishName => "syrarixPickRoadCurves";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!FeatureFlags.TerrainEnabled)
            return Result.Cancel;

        var adapter = SyrarixData.TerrainAdapter;
        if (adapter?.PendingCorridorModifier is not CorridorModifier modifier)
        {
            RhinoApp.WriteLine("No pending road modifier. Use the Roads card to add centrelines.");
            return Result.Failure;
        }

        // The using declaration disposes the GetObject when RunCommand returns.
        using var go = new GetObject();
        go.SetCommandPrompt("Select road centreline curves");
        go.EnablePreSelect(true, true);
        go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
        go.SubObjectSelect = false;
        go.GetMultiple(1, 0);
        if (go.CommandResult() != Result.Success)
        {
            adapter.PendingCorridorModifier = null;
            return go.CommandResult();
        }

        int layerIndex = SiteContextBaker.EnsureLayer(doc, RoadLayer, Color.FromArgb(255, 70, 70, 75));
        var samples = new List<(Guid id, double[] points, bool closed, CorridorCurveData attributes)>();
        for (int i = 0; i < go.ObjectCount; i++)
        {
            var obj = go.Object(i).Object();
            if (obj == null)
                continue;
            // Curves that cannot be sampled are skipped before any move or tracking, so no
            // rejected curve changes layer.
            double[] pts = CurveHelper.SampleCurveXYZ(obj.Id, null, out bool closed);
            if (pts == null)
                continue;
            // Read receives both the document object and the modifier's current entry for the same
            // id, which may be absent for a curve not yet in the modifier.
            var attrs = RoadCurveAttributes.Read(obj, modifier.GetCurve(obj.Id));
            if (layerIndex >= 0 && obj.Attributes.LayerIndex != layerIndex)
            {
                obj.Attributes.LayerIndex = layerIndex;
                obj.CommitChanges();
            }
            samples.Add((obj.Id, pts, closed, attrs));
            SyrarixData.SceneElementManager?.TrackCurve(obj.Id, modifier, adapter.SelectedMeshId);
        }

        if (samples.Count == 0)
        {
            RhinoApp.WriteLine("None of the selected curves could be sampled as centrelines.");
            adapter.PendingCorridorModifier = null;
            return Result.Failure;
        }

        // Attributes are written back only after SetCurves, so the document stores the modifier's
        // resulting entries rather than the values Read produced.
        modifier.SetCurves(samples);
        foreach (var s in samples)
        {
            // Item1 is the id element of the sample tuple.
            var id = s.Item1;
            RoadCurveAttributes.Write(doc, id, modifier.GetCurve(id));
        }
        adapter.PendingCorridorModifier = null;
        RhinoApp.WriteLine($"Added {samples.Count} centreline(s) to the road network.");
        return Result.Success;
    }
}
