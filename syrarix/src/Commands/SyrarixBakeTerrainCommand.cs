using System;
using System.IO;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using syrarix.Data;
using syrarix.Core.ModifierStack;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.GIS;
using syrarix.SceneGeneration;
using syrarix.Utils;

namespace syrarix.Commands
{
    /// <summary>
    /// Collapses the current terrain stack and adds the result to the Rhino
    /// document as a standard (non-syrarix) mesh on its own layer.
    /// </summary>
    [CommandStyle(Style.Hidden)]
    public sealed class SyrarixBakeTerrainCommand : Command
    {
        // The layer separator used by Rhino's own full-path layer notation.
        private const string LayerPathSeparator = "::";

        // Where baked output lands. One flat layer keeps bakes findable and
        // trivially hideable without disturbing the syrarix layer hierarchy.
        private const string BakeLayerPath = "syrarix" + LayerPathSeparator + "Baked" + LayerPathSeparator + "Terrain";

        public override string EnglishName => "syrarixBakeTerrain";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!FeatureFlags.TerrainEnabled)
            {
                return Result.Cancel;
            }

            var elementManager = SyrarixData.SceneElementManager;

            if (elementManager == null)
            {
                RhinoApp.WriteLine("No syrarix scene is active in this document.");
                return Result.Nothing;
            }

            var terrains = elementManager.GetElements<TerrainElement>();

            if (terrains == null || terrains.Count == 0)
            {
                RhinoApp.WriteLine("No syrarix terrain found. Add a terrain in the syrarix panel first.");
                return Result.Nothing;
            }

            int layerIndex = EnsureLayer(doc, BakeLayerPath);
            if (layerIndex < 0)
            {
                RhinoApp.WriteLine($"Unable to create the '{BakeLayerPath}' layer.");
                return Result.Failure;
            }

            int baked = 0;

            foreach (var terrain in terrains)
            {
                var coreMesh = terrain.GenerateMesh();

                if (coreMesh == null)
                {
                    RhinoApp.WriteLine($"Terrain '{TerrainName(terrain)}' has no evaluated result to bake.");
                    continue;
                }

                // A land-cover stack bakes to one standard Rhino mesh per
                // marker under the bake layer instead of one undifferentiated
                // mesh.
                if (terrain.LastResult is LandCoverMeshState landCoverBakeState)
                {
                    // Land-cover stacks skip this command's own layer lookup, naming and stage
                    // dump. The baker receives the bake layer path and returns how many meshes it
                    // added.
                    int landCoverBaked = LandCoverBaker.BakeStackResult(
                        doc, landCoverBakeState, terrain.Stack, TerrainName(terrain), BakeLayerPath);

                    RhinoApp.WriteLine($"Baked '{TerrainName(terrain)}' as {landCoverBaked} land-cover meshes under '{BakeLayerPath}'.");
                    // The total counts meshes, so one land-cover terrain can add more than one.
                    baked += landCoverBaked;

                    continue;
                }

                // UVs are carried over only when there is one per vertex.
                bool smoothAware = coreMesh.UVCount == coreMesh.VertexCount;

                var outMesh = coreMesh.ToRhinoMesh(includeUVs: smoothAware);

                // A failed conversion is retried once without UVs, and only when UVs were
                // requested the first time.
                if (outMesh == null && smoothAware)
                {
                    // Geometry without UVs is still a valid bake.
                    outMesh = coreMesh.ToRhinoMesh(includeUVs: false);
                }

                if (outMesh == null)
                {
                    RhinoApp.WriteLine($"Terrain '{TerrainName(terrain)}' could not be converted to a Rhino mesh.");
                    continue;
                }

                var attributes = doc.CreateDefaultAttributes();
                attributes.LayerIndex = layerIndex;
                // The name includes the local time to the second, so repeated bakes of the same
                // terrain stay distinguishable.
                attributes.Name = $"{TerrainName(terrain)} Bake {DateTime.Now:yyyy-MM-dd HH:mm:ss}";

                var id = doc.Objects.AddMesh(outMesh, attributes);

                // If Rhino rejects the mesh, clean it up and try once more
                // with the same attributes.
                if (id == Guid.Empty)
                {
                    // Degenerate faces are culled and the mesh is compacted before the single
                    // retry. The vertex and face counts reported later reflect this cleanup.
                    outMesh.Faces.CullDegenerateFaces();
                    outMesh.Compact();
                    id = doc.Objects.AddMesh(outMesh, attributes);
                }

                if (id == Guid.Empty)
                {
                    RhinoApp.WriteLine($"Rhino rejected the baked mesh for terrain '{TerrainName(terrain)}'.");
                    continue;
                }

                baked++;
                RhinoApp.WriteLine($"Baked '{attributes.Name}': {outMesh.Vertices.Count} vertices, {outMesh.Faces.Count} faces.");

                // Diagnostics: dump the source mesh and the mesh after each
                // modifier stage as Wavefront OBJ, so a chained modifier that
                // corrupts the bake can be bisected.
                DumpModifierStages(terrain);
            }

            // Returns Nothing rather than Failure when every terrain was skipped. A missing bake
            // layer is the only Failure case.
            if (baked == 0)
            {
                return Result.Nothing;
            }

            doc.Views.Redraw();

            RhinoApp.WriteLine($"Baked {baked} terrain mesh{(baked == 1 ? "" : "es")} to '{BakeLayerPath}'.");
            return Result.Success;
        }

        private static string TerrainName(TerrainElement terrain)
        {
            var name = terrain?.Definition?.Name;
            // Null, empty or whitespace names fall back to "Terrain", so messages and object names
            // are never blank.
            return string.IsNullOrWhiteSpace(name) ? "Terrain" : name;
        }

        // Writes the source mesh and each stage's output mesh (evaluated
        // through modifier i) as OBJ files, plus each modifier's state as
        // JSON, into a time-stamped folder under the user's Downloads folder.
        private static void DumpModifierStages(TerrainElement terrain)
        {
            // All dump failures are caught and only reported to the command line, so the bake that
            // has already been added stays in place and the loop continues.
            try
            {
                if (terrain?.LastInput == null || terrain.Stack == null || terrain.Stack.Count == 0)
                {
                    return;
                }

                // The folder is stamped to the second. Two terrains dumped within the same second
                // share a folder, and the later files overwrite the earlier ones.
                var dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads", "syrarix_bake_stages", DateTime.Now.ToString("yyyyMMdd_HHmmss"));

                Directory.CreateDirectory(dir);

                var lastInput = terrain.LastInput;
                WriteStageObj(lastInput, System.IO.Path.Combine(dir, "stage_00_source.obj"));

                // Display order (top of the stack list first, as the user sees
                // it) is the reverse of the storage order: storage[Count-1] is
                // the first to evaluate and is the panel's [1].
                int stage = 1;
                // Walks storage from the end so stage numbers match the panel order. With three
                // modifiers, storage[2] is written as stage_01, storage[1] as stage_02 and
                // storage[0] as stage_03. Each stage is fed the previous stage's output, so the
                // iteration order is also the evaluation order.
                for (int m = terrain.Stack.Count - 1; m >= 0; m--)
                {
                    var modifier = terrain.Stack[m];
                    lastInput = modifier.Process(lastInput);

                    // Characters that are invalid in file names are removed from the modifier
                    // name. A nameless modifier falls back to its type name.
                    var safeName = string.Concat((modifier.Name ?? modifier.GetType().Name).Split(System.IO.Path.GetInvalidFileNameChars()));
                    var stagePath = System.IO.Path.Combine(dir, $"stage_{stage:00}_{safeName}");

                    WriteStageObj(lastInput, stagePath + ".obj");

                    if (modifier is ModifierBase mb)
                    {
                        File.WriteAllText(stagePath + ".json", mb.SerializeState());
                    }

                    stage++;
                }

                RhinoApp.WriteLine($"Stage meshes written to {dir}");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Stage dump failed: {ex.Message}");
            }
        }

        private static unsafe void WriteStageObj(IStackDataState state, string path)
        {
            // Only mesh states are written. Any other state, or a mesh that has no vertices,
            // triangles or buffers, produces no file for that stage.
            if (!(state is MeshDataState meshState) || meshState.CoreMesh is not {} coreMesh)
            {
                return;
            }

            var vertexCount = coreMesh.VertexCount;
            var triangleCount = coreMesh.TriangleCount;
            // The vertex buffer is read as packed x,y,z floats, so vertex i sits at offsets 3i,
            // 3i+1 and 3i+2. The index buffer is read as three uints per triangle.
            var vertexPointer = (float*)coreMesh.VertexPointer.ToPointer();
            var indexPointer = (uint*)coreMesh.TriangleIndexPointer.ToPointer();

            if (vertexCount == 0 || triangleCount == 0 || vertexPointer == null || indexPointer == null)
            {
                return;
            }

            var ci = System.Globalization.CultureInfo.InvariantCulture;

            using var writer = new StreamWriter(path);

            for (var i = 0; i < vertexCount; i++)
            {
                // The "R" round-trip format with the invariant culture keeps full float precision
                // and a '.' decimal point whatever the user's locale is.
                writer.WriteLine($"v {vertexPointer[i * 3].ToString("R", ci)} {vertexPointer[i * 3 + 1].ToString("R", ci)} {vertexPointer[i * 3 + 2].ToString("R", ci)}");
            }

            for (var i = 0; i < triangleCount; i++)
            {
                // OBJ face indices are 1-based, so each stored 0-based index is shifted by one. A
                // stored triangle of 0,1,2 is written as "f 1 2 3".
                writer.WriteLine($"f {indexPointer[i * 3] + 1} {indexPointer[i * 3 + 1] + 1} {indexPointer[i * 3 + 2] + 1}");
            }
        }

        private static int EnsureLayer(RhinoDoc doc, string fullPath)
        {
            // A bake layer that already exists is reused, so repeated runs accumulate meshes on
            // the same layer.
            var existing = doc.Layers.FindByFullPath(fullPath, -1);
            if (existing >= 0)
            {
                return existing;
            }

            // Create any missing ancestors first, then the leaf.
            var segments = fullPath.Split(new[] { LayerPathSeparator }, StringSplitOptions.RemoveEmptyEntries);
            var parentId = Guid.Empty;
            var currentPath = string.Empty;
            int layerIndex = -1;

            foreach (var segmentRaw in segments)
            {
                var segment = segmentRaw.Trim();
                // Blank or whitespace segments are skipped. The path is rebuilt from trimmed
                // segments, so stray spaces around "::" do not create extra layers.
                if (string.IsNullOrWhiteSpace(segment))
                {
                    continue;
                }

                currentPath = string.IsNullOrEmpty(currentPath) ? segment : currentPath + LayerPathSeparator + segment;

                // Each ancestor is looked up by its full path before it is created, so an existing
                // parent layer is reused rather than duplicated.
                layerIndex = doc.Layers.FindByFullPath(currentPath, -1);

                if (layerIndex < 0)
                {
                    var layer = new Layer { Name = segment, ParentLayerId = parentId };
                    layerIndex = doc.Layers.Add(layer);

                    if (layerIndex < 0)
                    {
                        // Any failure to add a layer aborts the whole path with -1. Ancestors
                        // created before the failure are left in the document.
                        return -1;
                    }
                }

                // The layer found or created here becomes the parent of the next segment. The
                // index returned at the end is that of the leaf.
                parentId = doc.Layers[layerIndex].Id;
            }

            return layerIndex;
        }
    }
}
