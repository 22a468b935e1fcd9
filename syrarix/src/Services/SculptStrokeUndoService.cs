/*
 * Saves a sculpt modifier's stroke list as a Rhino custom undo event and swaps it back in when the
 * user undoes or redoes. Record opens an undo record on the active document and stores the terrain
 * id, sculpt id and current strokes in a Payload. Restore finds that modifier again, registers an
 * inverse event holding its present strokes, then applies the saved strokes through the
 * initialized sculpt tool or directly on the modifier.
 */
using Eto.Forms;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.Data;
using syrarix.SceneGeneration;
using Rhino;
using Rhino.Commands;
using System.Collections.Immutable;

namespace syrarix.Services;

/// <summary>
/// Records sculpt strokes as Rhino custom undo events.
/// </summary>
internal static class SculptStrokeUndoService
{
    internal static void Record(Guid terrainId, SculptModifier modifier, string description)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        var record = doc.BeginUndoRecord(description);
        // A zero record number means no undo record could be opened, so no event is added and the
        // stroke leaves no undo step.
        if (record == 0) return;

        var payload = new Payload(terrainId, modifier.SculptId, modifier.Strokes);
        doc.AddCustomUndoEvent(description, Restore, payload);
        doc.EndUndoRecord(record);
    }

    private static void Restore(object? sender, CustomUndoEventArgs e)
    {
        if (e.Tag is not Payload payload)
        {
            return;
        }

        var terrain = SyrarixData.SceneElementManager?.GetElement<TerrainElement>(payload.TerrainId);
        var sculpt = terrain?.Stack.OfType<SculptModifier>().FirstOrDefault(m => m.SculptId == payload.SculptId);
        if (sculpt == null)
        {
            return;
        }

        // Registering the current strokes before overwriting them keeps the step reversible:
        // undoing creates a redo event with the later strokes, and redoing creates an undo event
        // again.
        e.Document.AddCustomUndoEvent(e.ActionDescription, Restore,
            new Payload(payload.TerrainId, payload.SculptId, sculpt.Strokes));

        // If a sculpt tool is initialized it receives the history; otherwise the strokes are
        // written straight onto the modifier.
        var tool = SyrarixData.InitializedSculptTool;
        if (tool != null)
        {
            tool.RestoreSculptHistory(sculpt, payload.History);
        }
        else
        {
            sculpt.Strokes = payload.History;
        }
    }


    private sealed record Payload(Guid TerrainId, Guid SculptId, ImmutableArray<SculptStroke> History);
}
