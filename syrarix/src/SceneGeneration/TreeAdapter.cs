/*
 * Reads and edits tree objects in the active document for the UI, converting tree sizes between
 * document units and meters. Reads scale height and crown width to meters, and edits scale them
 * back. An edit then replaces the tree: a new object is created on the old layer with the old
 * orientation, and the old object is deleted, so each edit gives the tree a new id. ApplyBatch
 * does the same for many trees, with one selection pass and one redraw.
 */
using syrarix.Core.GIS;
using syrarix.UI;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace syrarix.SceneGeneration;
public class TreeAdapter : ITreeAdapter
{
  /// <summary>
  /// Example: in a millimetre document DocToMeters is 0.001, so a 5000 mm height reads as 5 m. With
  /// no document open, both factors are 1.
  /// </summary>
  private static double DocToMeters => RhinoMath.UnitScale(RhinoDoc.ActiveDoc?.ModelUnitSystem ?? Rhino.UnitSystem.Meters, Rhino.UnitSystem.Meters);
  private static double MetersToDoc => RhinoMath.UnitScale(Rhino.UnitSystem.Meters, RhinoDoc.ActiveDoc?.ModelUnitSystem ?? Rhino.UnitSystem.Meters);

  public IReadOnlyList<(Guid Id, TreeParameters Params)> GetSelectedTrees()
  {
    var doc = RhinoDoc.ActiveDoc;
    if (doc == null) return Array.Empty<(Guid, TreeParameters)>();

    double scale = DocToMeters;
    var result = new List<(Guid Id, TreeParameters Params)>();

    // Lights and grips are excluded, and only selected TreeElement objects are collected.
    foreach (var obj in doc.Objects.GetSelectedObjects(false, false))
    {
      if (obj is TreeElement te)
      {
        var p = te.Parameters;
        p.Height *= scale;
        p.CrownWidth *= scale;
        result.Add((te.Id, p));
      }
    }
    return result;
  }

  public (Guid Id, TreeParameters Params)? GetSelectedTree()
  {
    var trees = GetSelectedTrees();
    // Null unless exactly one tree is selected.
    return trees.Count == 1 ? trees[0] : null;
  }

  public void ApplyParameters(Guid id, TreeParameters newParams, bool redraw = true)
  {
    var doc = RhinoDoc.ActiveDoc;
    if (doc == null) return;
    var obj = doc.Objects.FindId(id);
    if (obj is not TreeElement te) return;

    double scale = MetersToDoc;
    newParams.Height *= scale;
    newParams.CrownWidth *= scale;

    int layerIdx = te.Attributes.LayerIndex;
    Plane orientation = te.Orientation;

    // An edit recreates the tree and deletes the old one, so the id changes. Layer and
    // orientation are carried over from the old object.
    Guid newId = TreeElement.Create(newParams, orientation, doc, layerIdx);

    // An empty id means creation failed; the old tree then stays and nothing is selected.
    if (newId != Guid.Empty)
    {
      doc.Objects.Delete(id, true);
      doc.Objects.Select(newId);
      if (redraw) doc.Views.Redraw();
    }
  }

  public void ApplyBatch(IReadOnlyList<(Guid Id, TreeParameters Params)> updates)
  {
    var doc = RhinoDoc.ActiveDoc;
    if (doc == null || updates.Count == 0) return;

    // The panel's context switching is held off while objects are deleted and selected, then
    // resumed before the single redraw.
    SyrarixPanel.SuppressContextSwitch();

    double scale = MetersToDoc;
    var newIds = new List<Guid>(updates.Count);

    foreach ((var id, TreeParameters p) in updates)
    {
      var obj = doc.Objects.FindId(id);
      if (obj is not TreeElement te) continue;

      var newParams = p;
      newParams.Height *= scale;
      newParams.CrownWidth *= scale;
      int layerIdx = te.Attributes.LayerIndex;
      Plane orientation = te.Orientation;

      Guid newId = TreeElement.Create(newParams, orientation, doc, layerIdx);
      // A failed creation leaves that tree unchanged and keeps it out of the new selection.
      if (newId == Guid.Empty) continue;
      doc.Objects.Delete(id, true);
      newIds.Add(newId);
    }

    foreach (var newId in newIds)
      doc.Objects.Select(newId);

    SyrarixPanel.ResumeContextSwitch();
    doc.Views.Redraw();
  }
}
