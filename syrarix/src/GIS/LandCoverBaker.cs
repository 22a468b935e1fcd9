/*
 * Bakes land-cover meshes as Rhino mesh objects along two paths. Bake adds each non-empty
 * partition piece and then the ground through BakeClassMesh, and afterwards gives the ground a
 * plane-mapped imagery texture. BakeStackResult bakes the per-class meshes of a stack state and
 * takes colours from the layer modifiers. Both paths share one material per class, found by name,
 * so the first bake decides a material's colour. The texture's extent comes from
 * TryGetCompositeExtent, which snaps the terrain corners outward to the tile grid at
 * CompositeZoom.
 */
using System;

using System.Collections.Generic;

using System.Drawing;

using System.IO;

using System.Linq;

using syrarix.Core.Geometry;

using syrarix.Core.Geolocation;

using syrarix.Core.GIS.LandCover;

using syrarix.Core.ModifierStack;

using syrarix.Core.ModifierStack.Geometry;

using syrarix.Data;

using Rhino;

using Rhino.DocObjects;

using Rhino.Geometry;

using syrarix.Data.LandCover;

using syrarix.SceneGeneration;

using syrarix.Utils;



namespace syrarix.GIS;



/// <summary>

/// Bakes land-cover meshes into the document: each class goes to its own sub-layer under

/// the terrain layer, named and coloured for the class and tagged with the class name in

/// user text; the ground mesh carries the whole-site imagery texture.

/// </summary>

internal static class LandCoverBaker

{

    /// <summary>
    /// Parent layer path; each class layer is nested beneath it with the "::" separator.
    /// </summary>
    public const string LayerRoot = "syrarix::Site::Context::Terrain";

    /// <summary>
    /// Material names are this prefix plus the class name; an existing material with that name is
    /// reused rather than recoloured.
    /// </summary>
    public const string MaterialPrefix = "syrarix_landcover_";



    /// <summary>UserText key</summary>

    public const string ClassKey = "LandCoverClass";



    // tile zoom of the whole-site mosaic

    private const int CompositeZoom = 17;



    /// <summary>
    /// Returns the ids of the objects it added: non-empty pieces in partition order, then the
    /// ground last. The ground id is kept even when texturing is skipped or fails.
    /// </summary>
    public static List<Guid> Bake(

        RhinoDoc doc,

        TerrainPartitionResult partition,

        IReadOnlyDictionary<string, string>? terrainMetadata,

        string? satelliteTexturePath,

        string? landUseTexturePath,

        SiteContextFetcher.TextureMode textureMode,

        CoordinateTransformer? transformer,

        double metersToDoc,

        Action<string>? logger)

    {

        var ids = new List<Guid>();

        // With no document or partition nothing is baked and the list is empty.
        if (doc is null || partition is null)

            return ids;



        SiteContextBaker.EnsureLayer(doc, LayerRoot, Color.LightGray);



        // classes first, each on its own sub-layer, then the textured ground

        foreach (var piece in partition.Pieces)

        {

            // Null pieces and meshes without triangles are skipped without logging.
            if (piece?.Mesh is null || piece.Mesh.TriangleCount == 0)

                continue;



            var id = BakeClassMesh(doc, piece.Mesh, piece.Class, logger);

            // Guid.Empty marks a failed conversion or add, so it is not recorded.
            if (id != Guid.Empty)

                ids.Add(id);

        }



        if (partition.Ground is not null && partition.Ground.TriangleCount > 0)

        {

            // The ground goes through the same path as the classes, so it gets the Ground class
            // layer, colour and material.
            var groundId = BakeClassMesh(doc, partition.Ground, LandCoverClass.Ground, logger);

            if (groundId != Guid.Empty)

            {

                ids.Add(groundId);

                // This has to come after the add, because the texture step finds the object by id.
                ApplyGroundTexture(

                    doc, groundId, terrainMetadata, satelliteTexturePath, landUseTexturePath,

                    textureMode, transformer, metersToDoc, logger);

            }

        }



        return ids;

    }



    /// <summary>
    /// Returns Guid.Empty when the mesh cannot be converted; otherwise it returns the result of
    /// AddMesh.
    /// </summary>
    private static Guid BakeClassMesh(

        RhinoDoc doc,

        CoreMesh coreMesh,

        LandCoverClass cls,

        Action<string>? logger)

    {

        var mesh = coreMesh.ToRhinoMesh(false);

        if (mesh is null)

        {

            logger?.Invoke($"Land cover: could not convert the {LandCoverTaxonomy.GetName(cls)} mesh.");

            return Guid.Empty;

        }



        var name = LandCoverTaxonomy.GetName(cls);

        var color = ToColor(LandCoverTaxonomy.GetColorArgb(cls));

        // EnsureLayer returns the index of the class sub-layer, which is created with the class
        // colour.
        var layerIndex = SiteContextBaker.EnsureLayer(doc, LayerRoot + "::" + name, color);



        var attrs = doc.CreateDefaultAttributes();

        attrs.LayerIndex = layerIndex;

        attrs.Name = "Terrain " + name;

        attrs.ColorSource = ObjectColorSource.ColorFromObject;

        attrs.ObjectColor = color;

        // The material colour comes from the first time this class material was created in the
        // document.
        attrs.MaterialIndex = EnsureClassMaterial(doc, cls, color);

        attrs.MaterialSource = ObjectMaterialSource.MaterialFromObject;

        attrs.UserDictionary.Set(ClassKey, name);

        // Called before AddMesh so that the added object carries these attributes.
        TerrainElement.AttachUserData(attrs);



        return doc.Objects.AddMesh(mesh, attrs);

    }



    /// <summary>

    /// Bakes the per-class meshes of a stack result under the given layer root, coloured

    /// from the layer modifiers where set, else with the class colour. Returns the number

    /// of class objects baked.

    /// </summary>

    public static int BakeStackResult(

        RhinoDoc doc,

        LandCoverMeshState? state,

        syrarix.Core.ModifierStack.ModifierStack? stack,

        string terrainName,

        string? layerRoot)

    {

        // With no state there is nothing to bake, and the count is 0.
        if (doc is null || state is null)

            return 0;



        // Colour overrides by class. A ViewColorArgb of 0 means unset, and a later modifier for
        // the same class replaces an earlier one.
        var colorByClass = new Dictionary<LandCoverClass, Color>();

        if (stack is not null)

        {

            foreach (var modifier in stack.OfType<LandCoverLayerModifier>())

            {

                if (modifier.ViewColorArgb != 0)

                    colorByClass[modifier.Class] = ToColor(modifier.ViewColorArgb);

            }

        }



        var baked = 0;

        // The built meshes are disposed in the finally block, even when adding an object throws.
        var classMeshes = state.BuildClassMeshes();

        try

        {

            // Classes are baked from the highest enum value down; for example, classes 1, 3 and 5
            // are baked as 5, 3, 1.
            foreach (var entry in classMeshes.OrderByDescending(p => (int)p.Key))

            {

                // A mesh that fails to convert is skipped and not counted.
                var mesh = entry.Value.ToRhinoMesh(false);

                if (mesh is null)

                    continue;



                var name = LandCoverTaxonomy.GetName(entry.Key);

                var color = colorByClass.TryGetValue(entry.Key, out var layerColor)

                    ? layerColor

                    : ToColor(LandCoverTaxonomy.GetColorArgb(entry.Key));

                var layerIndex = SiteContextBaker.EnsureLayer(doc, layerRoot + "::" + name, color);



                var attrs = doc.CreateDefaultAttributes();

                attrs.LayerIndex = layerIndex;

                attrs.Name = terrainName + " " + name;

                attrs.ColorSource = ObjectColorSource.ColorFromObject;

                attrs.ObjectColor = color;

                // The material is shared with Bake and never recoloured, so an override colour
                // reaches only the layer and the object colour, not an existing material.
                attrs.MaterialIndex = EnsureClassMaterial(doc, entry.Key, color);

                attrs.MaterialSource = ObjectMaterialSource.MaterialFromObject;

                attrs.UserDictionary.Set(ClassKey, name);



                // Only objects that were really added are counted.
                if (doc.Objects.AddMesh(mesh, attrs) != Guid.Empty)

                    baked++;

            }
        }
        finally
        {
            foreach (var m in classMeshes.Values)

                m.Dispose();
        }

        return baked;

    }



    /// <summary>
    /// Finds the material by name, ignoring deleted materials, and returns its index. Otherwise it
    /// adds a matte material in the given colour and returns the new index.
    /// </summary>
    private static int EnsureClassMaterial(RhinoDoc doc, LandCoverClass cls, Color color)

    {

        var materialName = MaterialPrefix + LandCoverTaxonomy.GetName(cls);

        var existing = doc.Materials.Find(materialName, true);

        if (existing >= 0)

            return existing;



        var material = new Material

        {

            Name = materialName,

            DiffuseColor = color,

            Reflectivity = 0.0,

            Shine = 0.0

        };

        return doc.Materials.Add(material);

    }



    private static void ApplyGroundTexture(

        RhinoDoc doc,

        Guid groundId,

        IReadOnlyDictionary<string, string>? terrainMetadata,

        string? satelliteTexturePath,

        string? landUseTexturePath,

        SiteContextFetcher.TextureMode textureMode,

        CoordinateTransformer? transformer,

        double metersToDoc,

        Action<string>? logger)

    {

        // geographic coordinates to model space in document units

        Point3d ToModel(double lon, double lat)

        {

            // ToModel is only called after the transformer null check below. WorldToModel output
            // is scaled by metersToDoc, for example 1000 when the document unit is millimetres.
            var v = transformer!.WorldToModel(new syrarix.Core.Geometry.Vector3d(lon, lat, 0.0));

            return new Point3d(v.X * metersToDoc, v.Y * metersToDoc, 0.0);

        }



        // If the ground object is gone, nothing changes.
        var rhinoObject = doc.Objects.FindId(groundId);

        if (rhinoObject is null)

            return;



        // The whole-site texture matching the texture mode, mapped over the composite extent.

        var texturePath = textureMode == SiteContextFetcher.TextureMode.LandUse

            ? landUseTexturePath

            : satelliteTexturePath;

        // When the file for the chosen mode is missing, the ground keeps its flat class material.
        if (string.IsNullOrEmpty(texturePath) || !File.Exists(texturePath))

            return;



        if (transformer is null || !TryGetCompositeExtent(

                terrainMetadata, out var west, out var east, out var south, out var north))

        {

            return;

        }



        try

        {

            // Plane over the whole-site mosaic: origin = SW corner, x toward east, y toward north.

            var origin = ToModel(west, south);

            // The x axis runs from SW to SE and the y axis from SW to NW. The Plane constructor
            // keeps only the part of y that is perpendicular to x.
            var xAxis = ToModel(east, south) - origin;

            var yAxis = ToModel(west, north) - origin;

            var plane = new Plane(origin, xAxis, yAxis);

            // The u and v intervals span the full axis lengths, so the texture's 0..1 range covers
            // the whole mosaic; the z interval takes in any terrain height within ±10000 units.
            var textureMapping = Rhino.Render.TextureMapping.CreatePlaneMapping(

                plane,

                new Interval(0.0, xAxis.Length),

                new Interval(0.0, yAxis.Length),

                new Interval(-10000, 10000));



            // class materials are not textured; only the ground carries imagery

            var materialIndex = doc.Materials.Find(MaterialPrefix + "Ground", true);

            // Without a ground material, the texture is not applied.
            if (materialIndex < 0)

                return;



            var material = doc.Materials[materialIndex];

            // This changes the shared ground material, so every object using it shows the imagery.
            material.SetBitmapTexture(texturePath);

            // A white diffuse colour keeps the bitmap from being tinted by the class colour.
            material.DiffuseColor = Color.White;

            material.CommitChanges();



            rhinoObject.Attributes.MaterialIndex = materialIndex;

            rhinoObject.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;

            // Stores the mode, and whichever texture paths are present, in user text on the ground
            // object.
            rhinoObject.Attributes.UserDictionary.Set("TextureType", textureMode.ToString());

            if (!string.IsNullOrEmpty(landUseTexturePath))

                rhinoObject.Attributes.UserDictionary.Set(

                    "TexturePath_LandUse", landUseTexturePath);

            if (!string.IsNullOrEmpty(satelliteTexturePath))

                rhinoObject.Attributes.UserDictionary.Set(

                    "TexturePath_Satellite", satelliteTexturePath);



            rhinoObject.CommitChanges();

            // The mapping is set on channel 1 after the attribute changes have been committed.
            rhinoObject.SetTextureMapping(1, textureMapping);
        }
        catch (Exception ex)
        {
            // Any failure is only logged; the ground object stays in the document.
            logger?.Invoke($"Land cover: ground texture mapping failed: {ex.Message}");
        }

    }



    /// <summary>

    /// The geographic extent of the whole-site mosaic, read back from the terrain

    /// metadata corners and snapped outward to the tile grid of the composite zoom.

    /// False when the metadata lacks the TerrainNw/Ne/Sw/Se corners.

    /// </summary>

    internal static bool TryGetCompositeExtent(
        IReadOnlyDictionary<string, string>? meta,

        out double west,
        out double east,
        out double south,
        out double north)

    {

        // The outputs are zeroed first, so a false return leaves all four at 0.
        west = east = south = north = 0.0;

        if (meta is null)

            return false;



        var ci = System.Globalization.CultureInfo.InvariantCulture;

        // All eight corner keys must be present.
        if (!meta.TryGetValue("TerrainNwLon", out var nwLonS)

            || !meta.TryGetValue("TerrainNwLat", out var nwLatS)

            || !meta.TryGetValue("TerrainNeLon", out var neLonS)

            || !meta.TryGetValue("TerrainNeLat", out var neLatS)

            || !meta.TryGetValue("TerrainSwLon", out var swLonS)

            || !meta.TryGetValue("TerrainSwLat", out var swLatS)

            || !meta.TryGetValue("TerrainSeLon", out var seLonS)

            || !meta.TryGetValue("TerrainSeLat", out var seLatS))

        {

            return false;

        }



        // Values are parsed with the invariant culture; a malformed value throws FormatException.
        var nwLon = double.Parse(nwLonS, ci);

        var nwLat = double.Parse(nwLatS, ci);

        var neLon = double.Parse(neLonS, ci);

        var neLat = double.Parse(neLatS, ci);

        var swLon = double.Parse(swLonS, ci);

        var swLat = double.Parse(swLatS, ci);

        var seLon = double.Parse(seLonS, ci);

        var seLat = double.Parse(seLatS, ci);



        // Takes the bounding box of the four corners, so a rotated quad is still covered.
        var lonMin = Math.Min(Math.Min(nwLon, swLon), Math.Min(neLon, seLon));

        var lonMax = Math.Max(Math.Max(nwLon, swLon), Math.Max(neLon, seLon));

        var latMin = Math.Min(Math.Min(nwLat, neLat), Math.Min(swLat, seLat));

        var latMax = Math.Max(Math.Max(nwLat, neLat), Math.Max(swLat, seLat));



        // Snap the corner extent outward to the tile grid at the composite zoom.

        const int z = CompositeZoom;

        // At zoom 17 there are n = 131072 tiles per axis.
        var n = 1 << z;

        // Tile x formula: longitude 0 gives 180/360 × 131072 = 65536.
        var xMin = (int)Math.Floor((lonMin + 180.0) / 360.0 * n);

        var xMax = (int)Math.Floor((lonMax + 180.0) / 360.0 * n);

        // Tile y grows toward the south, so the northern latitude gives yMin and the southern
        // latitude gives yMax. At latitude 0 the Mercator term is log(1) = 0, so y = 65536.
        var latRadMax = latMin * Math.PI / 180.0;

        var latRadMin = latMax * Math.PI / 180.0;

        var yMin = (int)Math.Floor((1.0 - Math.Log(Math.Tan(latRadMin) + 1.0 / Math.Cos(latRadMin)) / Math.PI) / 2.0 * n);

        var yMax = (int)Math.Floor((1.0 - Math.Log(Math.Tan(latRadMax) + 1.0 / Math.Cos(latRadMax)) / Math.PI) / 2.0 * n);



        west = xMin / (double)n * 360.0 - 180.0;

        // Adding 1 takes the far edge of the last tile. For lonMax 0.001, xMax is 65536, so east =
        // 65537/131072 × 360 − 180 ≈ 0.002747.
        east = (xMax + 1) / (double)n * 360.0 - 180.0;

        // Inverse Web Mercator turns a tile row edge back into a latitude; south again uses the
        // row past yMax.
        north = Math.Atan(Math.Sinh(Math.PI * (1.0 - 2.0 * yMin / n))) * 180.0 / Math.PI;

        south = Math.Atan(Math.Sinh(Math.PI * (1.0 - 2.0 * (yMax + 1) / n))) * 180.0 / Math.PI;

        return true;

    }



    /// <summary>
    /// Unpacks 0xAARRGGBB; for example, 0xFF00FF00 gives alpha 255, red 0, green 255 and blue 0.
    /// </summary>
    private static Color ToColor(uint argb)

    {

        var a = (int)(argb >> 24) & 0xFF;

        var r = (int)(argb >> 16) & 0xFF;

        var g = (int)(argb >> 8) & 0xFF;

        var b = (int)argb & 0xFF;

        return Color.FromArgb(a, r, g, b);

    }

}
