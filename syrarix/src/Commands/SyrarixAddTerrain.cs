/*
 * Registers one picked Rhino object as terrain. Execute checks the preselection, gets one
 * mesh-like object, extracts its render mesh and rejects objects already registered with the scene
 * element manager. The new terrain element then gets user data on the Rhino object and the
 * converted mesh as its last input, and its generated mesh is published when one results.
 */
using System;
using System.Linq;
using global::Rhino;
using global::Rhino.Commands;
using global::Rhino.DocObjects;
using global::Rhino.Geometry;
using global::Rhino.Input;
using global::Rhino.Input.Custom;
using syrarix.Core.Geometry;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.Data;
using syrarix.SceneGeneration;
using syrarix.Utils;

namespace syrarix.Commands
{
    /// <summary>
    /// The SyrarixAddTerrain command takes a selected object, converts it to a mesh
    /// and registers it as terrain geometry, then publishes the generated terrain mesh.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public class SyrarixAddTerrain : Command
    {
        /// <summary>
        /// English command name as exposed in the Rhino command list.
        /// </summary>
        public override string EnglishName => "syrarixAddTerrain";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // When the terrain flag is off, the command cancels before any prompt.
            if (!FeatureFlags.TerrainEnabled)
                return Result.Cancel;

            return Execute();
        }

        internal static Result Execute()
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select geometry for the terrain (mesh, brep, extrusion, subd or surface)");
            go.GeometryFilter = ObjectType.Brep | ObjectType.Mesh | ObjectType.Extrusion | ObjectType.SubD | ObjectType.Surface | ObjectType.InstanceReference;

            var activeDoc = RhinoDoc.ActiveDoc;
            var selection = activeDoc?.Objects.GetSelectedObjects(false, false);
            // With more than one object preselected, the selection is cleared and preselection
            // disabled so the user picks afresh; zero or one preselected object leaves
            // preselection on.
            if (selection is not null && selection.Count() > 1)
            {
                activeDoc!.Objects.UnselectAll();
                activeDoc.Views.Redraw();
                go.EnablePreSelect(false, true);
            }
            else
            {
                go.EnablePreSelect(true, true);
            }

            go.Get();
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            var manager = SyrarixData.SceneElementManager;
            // Only the first picked object is used.
            var objectId = go.Object(0).ObjectId;
            var rhinoObject = activeDoc?.Objects.FindId(objectId);
            var mesh = rhinoObject?.ExtractRenderMesh();
            // Null here also covers a missing active document or an unknown id, so every such case
            // reports the same failure.
            if (mesh is null)
            {
                RhinoApp.WriteLine("Could not extract a mesh from the selected object.");
                return Result.Failure;
            }

            // This duplicate check runs after mesh extraction, so a registered object without a
            // render mesh reports the mesh error instead.
            if (manager.IsRegistered(objectId))
            {
                RhinoApp.WriteLine("Object is already part of the terrain geometry.");
                return Result.Failure;
            }

            var terrain = manager.RegisterElement<TerrainElement>(objectId);
            TerrainElement.AttachUserData(rhinoObject!);
            // The input is stored before GenerateMesh is called.
            var input = new MeshDataState(mesh.ToCoreMesh());
            terrain.LastInput = input;
            SyrarixData.TerrainAdapter?.TriggerRefresh();
            CoreMesh? result = terrain.GenerateMesh();
            // The success message prints even when no mesh was generated and nothing was
            // published.
            if (result is not null)
                manager.PublishTerrainMesh(terrain, result);
            RhinoApp.WriteLine("Added 1 mesh to terrain geometry!");
            return Result.Success;
        }
    }
}
