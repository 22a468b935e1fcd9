/*
 * Writes imported site data into a Rhino document under a fixed layer tree rooted at
 * syrarix::Site, split into Plot and Context branches for terrain, buildings, trees and point
 * clouds. Each document edit runs inside a delegate passed to SiteImportUi.Invoke, and layers are
 * found by full path, with missing ones created through EnsureLayer. InitializeLayers sets the
 * intended colors, gray for context, whereas the bake methods create a missing layer in black, so
 * it belongs first. Terrain meshes get textured materials chosen from their user dictionary,
 * context buildings share one gray material, and the terrain and building layer queries let other
 * code recognize baked objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using syrarix.Core.Geometry;
using syrarix.Core.GIS;
using syrarix.Data;
using syrarix.SceneGeneration;

namespace syrarix.GIS;

internal static class SiteContextBaker
{
    /// <summary>
    /// Chooses which branches InitializeLayers creates; trees come with the buildings modes and the
    /// point-cloud layer only with Composite.
    /// </summary>
    internal enum BakerMode { TerrainOnly, BuildingsOnly, Composite }

    // Layer Names
    const string LayerNameContextTerrain = "syrarix::Site::Context::Terrain";
    const string LayerNamePlotTerrain = "syrarix::Site::Plot::Terrain";
    const string LayerNameContextBuildings = "syrarix::Site::Context::Buildings";
    const string LayerNamePlotBuildings = "syrarix::Site::Plot::Buildings";
    const string LayerNameContextTrees = "syrarix::Site::Context::Trees";
    const string LayerNamePlotTrees = "syrarix::Site::Plot::Trees";
    const string LayerNameContextPointClouds = "syrarix::Site::Context::Point Clouds";

    // Group Prefixes (using Underscore to avoid "::" path interpretation)
    const string GroupPrefixPlot = "Site_Plot";
    const string GroupPrefixContext = "Site_Context";

    static readonly Color ColorContext = Color.LightGray;
    static readonly Color ColorDefault = Color.Black;

    public static void InitializeLayers(RhinoDoc doc, BakerMode mode)
    {
        SiteImportUi.Invoke(doc, () =>
        {
            // Create Root Structure
            EnsureLayer(doc, "syrarix", ColorDefault);
            EnsureLayer(doc, "syrarix::Site", ColorDefault);
            EnsureLayer(doc, "syrarix::Site::Plot", ColorDefault);
            EnsureLayer(doc, "syrarix::Site::Context", ColorDefault);

            if (mode == BakerMode.TerrainOnly || mode == BakerMode.Composite)
            {
                EnsureLayer(doc, LayerNamePlotTerrain, ColorDefault);
                EnsureLayer(doc, LayerNameContextTerrain, ColorContext);
            }

            if (mode == BakerMode.BuildingsOnly || mode == BakerMode.Composite)
            {
                EnsureLayer(doc, LayerNamePlotBuildings, ColorDefault);
                EnsureLayer(doc, LayerNameContextBuildings, ColorContext);
                EnsureLayer(doc, LayerNamePlotTrees, ColorDefault);
                EnsureLayer(doc, LayerNameContextTrees, ColorContext);
            }

            if (mode == BakerMode.Composite)
                EnsureLayer(doc, LayerNameContextPointClouds, ColorContext);
        });
    }

    public static List<Guid> BakeTerrain(RhinoDoc doc, List<Mesh> meshes, bool isPlot)
    {
        // The list is filled inside the delegate, so it holds the new ids only once Invoke has run
        // it; meshes that fail to add are left out.
        var bakedIds = new List<Guid>();
        if (meshes == null || meshes.Count == 0) return bakedIds;

        var layerName = isPlot ? LayerNamePlotTerrain : LayerNameContextTerrain;
        SiteImportUi.Invoke(doc, () =>
        {
            var layerIndex = doc.Layers.FindByFullPath(layerName, -1);
            // A layer created here is black, not the context gray that InitializeLayers gives.
            if (layerIndex == -1) layerIndex = EnsureLayer(doc, layerName, ColorDefault);

            var attributes = doc.CreateDefaultAttributes();
            attributes.LayerIndex = layerIndex;

            foreach (var mesh in meshes)
            {
                if (mesh == null) continue;

                // Each mesh gets its own copy of the shared attributes, so terrain user data and
                // texture keys do not carry over between meshes.
                var meshAttrs = attributes.Duplicate();
                TerrainElement.AttachUserData(meshAttrs);

                // Propagate Texture Attributes
                if (mesh.UserDictionary.ContainsKey("TextureType"))
                    meshAttrs.UserDictionary.Set("TextureType", mesh.UserDictionary.GetString("TextureType"));
                if (mesh.UserDictionary.ContainsKey("TexturePath_LandUse"))
                    meshAttrs.UserDictionary.Set("TexturePath_LandUse", mesh.UserDictionary.GetString("TexturePath_LandUse"));
                if (mesh.UserDictionary.ContainsKey("TexturePath_Satellite"))
                    meshAttrs.UserDictionary.Set("TexturePath_Satellite", mesh.UserDictionary.GetString("TexturePath_Satellite"));

                var id = doc.Objects.AddMesh(mesh, meshAttrs);
                if (id != Guid.Empty)
                {
                    bakedIds.Add(id);
                }

                // Material assignment
                string? texPath = null;
                if (mesh.UserDictionary.ContainsKey("TextureType"))
                {
                    var tType = mesh.UserDictionary.GetString("TextureType");
                    var pathKey = $"TexturePath_{tType}";
                    if (mesh.UserDictionary.ContainsKey(pathKey)) texPath = mesh.UserDictionary.GetString(pathKey);
                }
                if (string.IsNullOrEmpty(texPath) && mesh.UserDictionary.ContainsKey("TexturePath"))
                    texPath = mesh.UserDictionary.GetString("TexturePath");

                if (!string.IsNullOrEmpty(texPath))
                    ApplyTextureMaterial(doc, id, texPath);
            }
        });

        return bakedIds;
    }

    /// <summary>
    /// True only for objects that carry terrain user data and also sit on one of the two imported
    /// terrain layers, so terrain elsewhere does not count.
    /// </summary>
    internal static bool IsImportedTerrainObject(RhinoDoc doc, RhinoObject? obj)
    {
        if (doc == null || obj?.Attributes is null)
            return false;

        if (!TerrainElement.IsTerrainObject(obj))
            return false;

        return IsImportedTerrainLayer(doc, obj.Attributes.LayerIndex);
    }

    internal static bool IsImportedTerrainLayer(RhinoDoc doc, int layerIndex)
    {
        // The negative check matters: FindByFullPath returns -1 for a missing layer, and an index
        // of -1 would otherwise match it.
        if (doc == null || layerIndex < 0)
            return false;

        var plotTerrainLayer = doc.Layers.FindByFullPath(LayerNamePlotTerrain, -1);
        var contextTerrainLayer = doc.Layers.FindByFullPath(LayerNameContextTerrain, -1);

        return layerIndex == plotTerrainLayer || layerIndex == contextTerrainLayer;
    }

    internal static List<int> GetImportedBuildingLayerIndices(RhinoDoc doc)
    {
        // Returns zero, one or two indices, plot before context, listing only layers that exist.
        var indices = new List<int>(2);
        if (doc == null)
            return indices;

        var plotBuildingLayer = doc.Layers.FindByFullPath(LayerNamePlotBuildings, -1);
        if (plotBuildingLayer >= 0)
            indices.Add(plotBuildingLayer);

        var contextBuildingLayer = doc.Layers.FindByFullPath(LayerNameContextBuildings, -1);
        if (contextBuildingLayer >= 0)
            indices.Add(contextBuildingLayer);

        return indices;
    }

    public static void BakeBuildings(RhinoDoc doc, IEnumerable<Mesh> meshes, bool isPlot, CancellationToken token = default)
    {
        if (meshes == null) return;

        var layerName = isPlot ? LayerNamePlotBuildings : LayerNameContextBuildings;
        // Context buildings get a shared gray material set on the object; plot buildings get no
        // material override.
        var materialName = isPlot ? null : "syrarix_ContextGeometry";

        SiteImportUi.Invoke(doc, () =>
        {
            var layerIndex = doc.Layers.FindByFullPath(layerName, -1);
            if (layerIndex == -1) layerIndex = EnsureLayer(doc, layerName, ColorDefault);

            var attributes = doc.CreateDefaultAttributes();
            attributes.LayerIndex = layerIndex;

            if (materialName != null)
            {
                var matIndex = EnsureMaterial(doc, materialName, Color.FromArgb(168, 168, 168));
                attributes.MaterialIndex = matIndex;
                attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
            }

            foreach (var mesh in meshes)
            {
                if (mesh == null) continue;

                var attrs = attributes.Duplicate();
                attrs.Name = GetMeshName(mesh);

                // Cancellation is checked once per mesh, so a cancelled bake leaves the meshes
                // added so far in the document.
                token.ThrowIfCancellationRequested();

                doc.Objects.AddMesh(mesh, attrs);
            }
        }, token);
    }

    public static void AssignImportedBuildings(RhinoDoc doc, IEnumerable<Guid> objectIds, bool isPlot)
    {
        if (doc == null || objectIds == null)
            return;

        SiteImportUi.Invoke(doc, () =>
        {
            var layerName = isPlot ? LayerNamePlotBuildings : LayerNameContextBuildings;
            var layerIndex = doc.Layers.FindByFullPath(layerName, -1);
            if (layerIndex == -1)
                layerIndex = EnsureLayer(doc, layerName, ColorDefault);

            // -1 marks plot buildings, whose existing material settings are left untouched;
            // context buildings are switched to the shared gray material.
            var materialIndex = isPlot ? -1 : EnsureMaterial(doc, "syrarix_ContextGeometry", Color.FromArgb(168, 168, 168));

            foreach (var id in objectIds)
            {
                var obj = doc.Objects.FindId(id);
                // Ids that no longer resolve to an object are skipped without notice.
                if (obj == null) continue;

                var attrs = obj.Attributes.Duplicate();
                attrs.LayerIndex = layerIndex;

                if (materialIndex >= 0)
                {
                    attrs.MaterialIndex = materialIndex;
                    attrs.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                }

                doc.Objects.ModifyAttributes(id, attrs, true);
            }
        });
    }

    public static void BakeTrees(RhinoDoc doc, IEnumerable<(TreeParameters Params, Point3d Location)> trees, bool isPlot = false)
    {
        if (trees == null) return;
        SiteImportUi.Invoke(doc, () =>
        {
            var layerName = isPlot ? LayerNamePlotTrees : LayerNameContextTrees;
            var layerIndex = doc.Layers.FindByFullPath(layerName, -1);
            if (layerIndex == -1) layerIndex = EnsureLayer(doc, layerName, ColorDefault);

            // Trees become points through VegetationElement, and the ids it returns are not
            // collected here.
            foreach (var (p, loc) in trees)
                VegetationElement.CreatePoint(p, loc, doc, layerIndex);
        });
    }

    public static void BakeTrees(
        RhinoDoc doc,
        IEnumerable<(TreeParameters Params, Point3d Location, IReadOnlyDictionary<string, string> Metadata)> trees,
        bool isPlot = false)
    {
        if (trees == null) return;

        SiteImportUi.Invoke(doc, () =>
        {
            var layerName = isPlot ? LayerNamePlotTrees : LayerNameContextTrees;
            var layerIndex = doc.Layers.FindByFullPath(layerName, -1);
            if (layerIndex == -1) layerIndex = EnsureLayer(doc, layerName, ColorDefault);

            foreach (var (p, loc, metadata) in trees)
            {
                var id = VegetationElement.CreatePoint(p, loc, doc, layerIndex);
                // Metadata is written only when the point was created and there is something to
                // write; each pair becomes a user string on the new object, replacing any value
                // under the same key.
                if (id == Guid.Empty || metadata == null || metadata.Count == 0) continue;

                if (doc.Objects.FindId(id) is not { } obj) continue;

                foreach (var kvp in metadata)
                    obj.Attributes.SetUserString(kvp.Key, kvp.Value);

                // CommitChanges pushes the edited attributes back to the document object.
                obj.CommitChanges();
            }
        });
    }

    public static void BakePointCloud(
        RhinoDoc doc,
        PointCloud pointCloud,
        string name,
        bool redraw = true,
        string? assetPath = null,
        CorePointCloudAssetInfo? assetInfo = null,
        long[]? classificationCounts = null,
        CancellationToken token = default)
    {
        // Missing or empty clouds return before any layer is created.
        if (doc == null || pointCloud == null || pointCloud.Count == 0) return;

        SiteImportUi.Invoke(doc, () =>
        {
            var layerName = LayerNameContextPointClouds;
            var layerIndex = doc.Layers.FindByFullPath(layerName, -1);
            if (layerIndex == -1) layerIndex = EnsureLayer(doc, layerName, ColorContext);

            var attributes = doc.CreateDefaultAttributes();
            attributes.LayerIndex = layerIndex;
            attributes.Name = string.IsNullOrWhiteSpace(name) ? "Point Cloud" : name;

            // Asset metadata needs both the asset info and a non-blank path; otherwise the cloud
            // is added with only its name and layer.
            if (assetInfo.HasValue && !string.IsNullOrWhiteSpace(assetPath))
                PointCloudAdapter.AttachAssetMetadata(attributes, assetPath, assetInfo.Value, classificationCounts);

            doc.Objects.AddPointCloud(pointCloud, attributes);
            // The display conduit, when present, reloads document appearances with force after the
            // add.
            SyrarixData.PointCloudDisplayConduit?.LoadDocumentAppearances(doc, force: true);
            if (redraw)
                doc.Views.Redraw();
        }, token);
    }

    // Helpers

    internal static int EnsureLayer(RhinoDoc doc, string fullPath, Color defaultColor)
    {
        return SiteImportUi.Invoke(doc, () =>
        {
            var idx = doc.Layers.FindByFullPath(fullPath, -1);
            if (idx != -1) return idx;

            // Walks the path one level at a time, so syrarix::Site::Plot::Terrain checks syrarix,
            // then syrarix::Site, and so on; missing levels are created under the previous level,
            // intermediate ones black and only the last in defaultColor, while existing layers
            // keep their colors.
            var parts = fullPath.Split(["::"], StringSplitOptions.RemoveEmptyEntries);
            var parentId = Guid.Empty;
            var currentIdx = -1;
            var currentFullPath = "";

            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                var color = (i == parts.Length - 1) ? defaultColor : Color.Black;
                currentFullPath = currentFullPath == "" ? part : currentFullPath + "::" + part;
                var exists = doc.Layers.FindByFullPath(currentFullPath, -1);

                if (exists == -1)
                {
                    var newLayer = new Rhino.DocObjects.Layer
                    {
                        Name = part,
                        ParentLayerId = parentId,
                        Color = color
                    };
                    exists = doc.Layers.Add(newLayer);
                    // Failing to add a level throws rather than returning -1, since the following
                    // levels would have no parent.
                    if (exists < 0)
                        throw new InvalidOperationException($"Unable to create layer '{currentFullPath}'.");
                }

                currentIdx = exists;
                // Each level's id becomes the parent of the next, because ParentLayerId takes a
                // Guid rather than an index.
                parentId = doc.Layers[exists].Id;
            }

            return currentIdx;
        });
    }

    /// <summary>
    /// Returns the index of the named group, adding the group when it is missing.
    /// </summary>
    static int EnsureGroup(RhinoDoc doc, string name)
    {
        var group = doc.Groups.FindName(name);
        return group == null ? doc.Groups.Add(name) : group.Index;
    }

    /// <summary>
    /// Finds the material by name, skipping deleted ones; an existing material keeps its color, so
    /// the color only applies on creation.
    /// </summary>
    static int EnsureMaterial(RhinoDoc doc, string name, Color color)
    {
        var idx = doc.Materials.Find(name, true);
        if (idx != -1) return idx;

        var mat = new Rhino.DocObjects.Material
        {
            Name = name,
            DiffuseColor = color
        };
        return doc.Materials.Add(mat);
    }

    /// <summary>
    /// Materials are shared by name: every terrain tile with the same tile id, and every file with
    /// the same base name, reuses one material.
    /// </summary>
    static void ApplyTextureMaterial(RhinoDoc doc, Guid objId, string texturePath)
    {
        var fileName = System.IO.Path.GetFileNameWithoutExtension(texturePath);
        string materialName;

        // Extract tile identifier if present (e.g., "14_27" from "name_tile_14_27")
        var tileIndex = fileName.IndexOf("tile_", StringComparison.OrdinalIgnoreCase);
        if (tileIndex >= 0)
        {
            // The 5 skips the length of "tile_"; "name_tile_14_27" gives
            // "syrarix_terrain_tile_14_27".
            var tileId = fileName.Substring(tileIndex + 5); // Extract "14_27"
            materialName = $"syrarix_terrain_tile_{tileId}";
        }
        else
        {
            materialName = $"syrarix_{fileName}";
        }

        var matIndex = doc.Materials.Find(materialName, true);

        if (matIndex == -1)
        {
            var mat = new Rhino.DocObjects.Material { Name = materialName };
            mat.SetBitmapTexture(texturePath);
            mat.DiffuseColor = Color.White;
            matIndex = doc.Materials.Add(mat);
        }
        else
        {
            // Verify texture path matches
            var existingMat = doc.Materials[matIndex];
            var tex = existingMat.GetBitmapTexture();
            // Repointing the texture changes the shared material, so every object already using it
            // shows the new image.
            if (tex == null || !tex.FileName.Equals(texturePath, StringComparison.OrdinalIgnoreCase))
            {
                existingMat.SetBitmapTexture(texturePath);
                existingMat.CommitChanges();
            }
        }

        var obj = doc.Objects.FindId(objId);
        // The object may be missing, for example when AddMesh returned Guid.Empty; the material is
        // then created or updated but not assigned.
        if (obj != null && matIndex >= 0)
        {
            obj.Attributes.MaterialIndex = matIndex;
            obj.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
            obj.CommitChanges();
        }
    }

    static void AddToGroup(RhinoDoc doc, Guid objId, int groupIndex)
    {
        // A negative group index is ignored.
        if (groupIndex < 0) return;
        var obj = doc.Objects.FindId(objId);
        if (obj != null)
        {
            obj.Attributes.AddToGroup(groupIndex);
            obj.CommitChanges();
        }
    }

    static string GetMeshName(Mesh mesh)
    {
        var name = "Building";
        // The name is Building followed by the OsmID value when the mesh has one, and plain
        // Building otherwise.
        if (mesh.UserDictionary != null && mesh.UserDictionary.ContainsKey("OsmID"))
        {
            name += $" {mesh.UserDictionary.GetString("OsmID")}";
        }
        return name;
    }
}
