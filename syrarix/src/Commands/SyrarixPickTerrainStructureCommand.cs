/*
 * Attaches a picked open mesh to the pending EmbedStructureModifier. The pick is checked in this
 * order: it must not be the base terrain mesh, it must be a mesh, it must be open, and it must
 * have exactly one naked-edge loop. The mesh is then converted to a CoreMesh. Any previously
 * tracked structure is untracked, the new structure is set and tracked, the pending modifier is
 * cleared, and a terrain refresh is triggered. On cancel or a failed check, the pending modifier
 * stays set, so the user can retry.
 */
using System;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Utils;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace syrarix.Commands;

/// <summary>
/// Selects the external open mesh structure that will be embedded into the
/// pending terrain structure modifier.
/// </summary>
[CommandStyle(Style.ScriptRunner)]
public sealed class SyrarixPickTerrainStructureCommand : Command
{
    public override string EnglishName => "syrarixPickTerrainStructure";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!FeatureFlags.TerrainEnabled)
            return Result.Cancel;

        ITerrainAdapter adapter = SyrarixData.TerrainAdapter;
        if (adapter?.PendingStructureModifier is not EmbedStructureModifier modifier)
        {
            RhinoApp.WriteLine("No pending Embed Structure modifier. Add or edit one in Terrain first.");
            return Result.Failure;
        }

        var go = new GetObject
        {
            GeometryFilter = ObjectType.Mesh,
            SubObjectSelect = false
        };
        go.SetCommandPrompt("Select an open structure mesh to embed into the terrain");
        // Preselected objects are not accepted, so the structure is always picked interactively.
        go.EnablePreSelect(false, true);
        go.Get();
        if (go.CommandResult() != Result.Success)
            return go.CommandResult();

        ObjRef picked = go.Object(0);
        // Picking the terrain mesh itself is refused before any geometry is read.
        if (picked.ObjectId == adapter.SelectedMeshId)
        {
            RhinoApp.WriteLine("The structure must be different from the base terrain mesh.");
            return Result.Failure;
        }

        Rhino.Geometry.Mesh rhinoMesh = picked.Mesh();
        if (rhinoMesh == null)
        {
            RhinoApp.WriteLine("The selected object is not a mesh.");
            return Result.Failure;
        }
        if (rhinoMesh.IsClosed)
        {
            RhinoApp.WriteLine("The structure mesh must be open and have one boundary loop.");
            return Result.Failure;
        }

        // Each naked-edge polyline is one open boundary loop. A dish-shaped mesh has one and
        // passes; a tube or a mesh with a hole has two and is rejected.
        Rhino.Geometry.Polyline[] boundaries = rhinoMesh.GetNakedEdges();
        if (boundaries == null || boundaries.Length != 1)
        {
            RhinoApp.WriteLine("The structure mesh must have exactly one open boundary loop.");
            return Result.Failure;
        }

        // Setting coreMesh to null after SetStructure hands ownership to the modifier. The finally
        // block then disposes the mesh only if conversion succeeded but SetStructure was never
        // reached or threw.
        Core.Geometry.CoreMesh coreMesh = null;
        try
        {
            coreMesh = rhinoMesh.ToCoreMesh();
            // Guid.Empty means no structure was attached before, so there is nothing to untrack.
            if (modifier.StructureObjectId != Guid.Empty)
                SyrarixData.SceneElementManager?.UntrackStructure(modifier.StructureObjectId);

            modifier.SetStructure(coreMesh, picked.ObjectId);
            coreMesh = null;
            SyrarixData.SceneElementManager?.TrackStructure(picked.ObjectId, modifier, adapter.SelectedMeshId);
            adapter.PendingStructureModifier = null;
            // The refresh is triggered after the pending modifier is cleared and the new structure
            // is tracked.
            adapter.TriggerRefresh();
            return Result.Success;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"Could not load the structure mesh: {ex.Message}");
            return Result.Failure;
        }
        finally
        {
            coreMesh?.Dispose();
        }
    }
}
