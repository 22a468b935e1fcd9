/*
 * Binds user-picked closed curves to the land-cover layer modifier that the terrain adapter holds
 * as pending. Each pick is sampled in XY, and curves that fail sampling are dropped. The remaining
 * curves are moved onto the layer's document layer, tracked by the scene element manager against
 * the selected mesh, and handed to the layer as rings. Once the pending check passes, the pending
 * modifier is cleared on every exit: success, cancel, or no usable curve.
 */
using System;
using System.Collections.Generic;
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
/// Selects closed outline curves for the pending land-cover layer.
/// The picks are added to the layer being edited and moved onto the
/// layer's curve layer in the document.
/// </summary>
[CommandStyle(Style.ScriptRunner)]
public class SyrarixPickLandCoverCurvesCommand : Command
{
    public override string EnglishName => "syrarixPickLandCoverCurves";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!FeatureFlags.TerrainEnabled)
            return Result.Cancel;

        var adapter = SyrarixData.TerrainAdapter;
        if (adapter?.PendingLandCoverModifier is not LandCoverLayerModifier layer)
        {
            RhinoApp.WriteLine("No pending land-cover layer. Use the layer card to add curves.");
            return Result.Failure;
        }

        var go = new GetObject();
        go.SetCommandPrompt($"Select closed curves for the layer '{layer.Name}'");
        go.EnablePreSelect(true, true);
        go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
        // The closed-curve filter rejects open curves at pick time. Sampling can still return
        // null, so it is checked again below.
        go.GeometryAttributeFilter = GeometryAttributeFilter.ClosedCurve;
        go.SubObjectSelect = false;
        // Requires at least one curve; a maximum of 0 means there is no upper limit.
        go.GetMultiple(1, 0);
        if (go.CommandResult() != Result.Success)
        {
            adapter.PendingLandCoverModifier = null;
            return go.CommandResult();
        }

        // The sampled pairs and ids are filled in the same order and only for curves that sampled
        // successfully.
        var sampled = new List<KeyValuePair<Guid, float[]>>();
        var ids = new List<Guid>();
        for (int i = 0; i < go.ObjectCount; i++)
        {
            var id = go.Object(i).ObjectId;
            var samples = CurveHelper.SampleClosedCurveXY(id);
            if (samples == null)
                continue;
            sampled.Add(new KeyValuePair<Guid, float[]>(id, samples));
            ids.Add(id);
        }

        if (ids.Count == 0)
        {
            RhinoApp.WriteLine("None of the selected curves could be sampled as closed outlines.");
            adapter.PendingLandCoverModifier = null;
            return Result.Failure;
        }

        // Park the outlines on the layer's curve layer.
        int layerIndex = LandCoverStackSeeder.EnsureCurveLayer(doc, layer);
        foreach (var id in ids)
        {
            var obj = doc.Objects.FindId(id);
            if (obj == null)
                continue;
            // With a negative layer index the move is skipped and the curves stay on their current
            // layer. Curves already on the layer are not recommitted.
            if (layerIndex >= 0 && obj.Attributes.LayerIndex != layerIndex)
            {
                obj.Attributes.LayerIndex = layerIndex;
                obj.CommitChanges();
            }
            // Each curve is tracked against the layer modifier and the selected terrain mesh,
            // which ties the curve's lifecycle to that modifier.
            SyrarixData.SceneElementManager?.TrackCurve(id, layer, adapter.SelectedMeshId);
        }

        // The rings are applied only after every surviving curve has been moved and tracked.
        layer.SetRings(sampled);
        adapter.PendingLandCoverModifier = null;
        RhinoApp.WriteLine($"Added {ids.Count} curve(s) to the land-cover layer '{layer.Name}'.");
        return Result.Success;
    }
}
