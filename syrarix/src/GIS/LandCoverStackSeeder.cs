using System;

using System.Collections.Generic;

using System.Drawing;

using System.Linq;

using syrarix.Core.Geometry;

using syrarix.Core.GIS.LandCover;

using syrarix.Core.ModifierStack;

using syrarix.Core.ModifierStack.Geometry;

using syrarix.Data;

using syrarix.Utils;

using Rhino;

using Rhino.DocObjects;

using Rhino.Geometry;

using syrarix.Data.LandCover;

using syrarix.SceneGeneration;



namespace syrarix.GIS;



/// <summary>

/// Turns a baked site terrain into a stack-driven terrain element: one layer modifier per

/// land-cover layer, with the layer's boundary curves laid down on their own sub-layer and

/// tracked to the element.

/// </summary>

internal static class LandCoverStackSeeder

{

    public const string CurveLayerRoot = "syrarix::Site::Land cover";



    /// <summary>

    /// Seeds the stack from the just-baked mesh and the classification partition.

    /// Returns the registered element, or null when nothing could be registered.

    /// </summary>

    public static TerrainElement? Seed(

        RhinoDoc doc,

        IReadOnlyList<Guid> bakedIds,

        LandCoverPartition partition,

        double cellSize,

        Action<string>? logger)

    {

        if (doc is null || bakedIds is null || bakedIds.Count == 0 || partition is null)

            return null;



        var manager = SyrarixData.SceneElementManager;

        if (manager is null)

        {

            logger?.Invoke("Land cover: no scene element manager is active.");

            return null;

        }



        // the ground: the baked mesh with the most faces, read back from the document

        var groundId = Guid.Empty;

        Mesh? ground = null;

        foreach (var id in bakedIds)

        {

            var mesh = doc.Objects.FindId(id)?.Geometry as Mesh;

            if (mesh is null)

                continue;

            // The mesh with the most faces is taken as the ground; on a tie the first one found is
            // kept.
            if (ground is null || mesh.Faces.Count > ground.Faces.Count)

            {

                ground = mesh;

                groundId = id;

            }

        }



        if (ground is null)

        {

            logger?.Invoke("Land cover: no baked terrain mesh to register.");

            return null;

        }



        var terrain = manager.RegisterElement<TerrainElement>(groundId);

        terrain.Definition.Name = "Site terrain";

        // hidden until the stack result is published

        terrain.Definition.IsVisible = false;

        // The document mesh is copied into the element's input before any modifier runs.
        terrain.LastInput = new MeshDataState(ground.ToCoreMesh());



        // one curve sub-layer per land-cover layer, each curve tracked to the terrain element

        SiteContextBaker.EnsureLayer(doc, CurveLayerRoot, Color.Gray);



        var modifiers = new List<IModifier>();

        var curveCount = 0;

        foreach (var layer in partition.Layers)

        {

            var modifier = LandCoverLayerModifier.FromLayer(layer, cellSize);

            // The curve sub-layer exists before any ring is added, so every curve of a layer lands
            // on it.
            var curveLayer = EnsureCurveLayer(doc, modifier);



            var rings = new List<KeyValuePair<Guid, float[]>>();



            foreach (var polygon in layer.Polygons)

            {

                AddCurve(doc, curveLayer, polygon.Outer, rings);

                foreach (var hole in polygon.Holes)

                    AddCurve(doc, curveLayer, hole, rings);

            }



            // the polygons now come from the rings of the baked curves

            modifier.Polygons = new List<LandCoverPolygonData>();

            modifier.SetRings(rings);

            curveCount += rings.Count;

            modifiers.Add(modifier);

        }



        // replace the stack once instead of adding modifiers one by one

        terrain.Stack.ReplaceAll(modifiers);

        // Curves are tracked only after the stack is replaced, using the modifiers the stack now
        // holds.
        foreach (var m in terrain.Stack.OfType<LandCoverLayerModifier>())

        foreach (var curveId in m.CurveObjectIds)

            manager.TrackCurve(curveId, m, terrain.ElementId);



        logger?.Invoke(

            $"Land cover: terrain element seeded with {terrain.Stack.Count} layer modifiers and {curveCount} tracked curves " +

            $"({string.Join(", ", terrain.Stack.OfType<LandCoverLayerModifier>().Select(m => m.Name))}).");

        return terrain;
    }



    /// <summary>

    /// The per-layer sub-layer under the shared root, named and coloured for its class.

    /// </summary>

    public static int EnsureCurveLayer(RhinoDoc doc, LandCoverLayerModifier modifier)

    {

        var argb = modifier.ViewColorArgb != 0

            ? modifier.ViewColorArgb

            : LandCoverTaxonomy.GetColorArgb(modifier.Class);

        var color = Color.FromArgb(

            (int)(argb >> 24) & 0xFF,

            (int)(argb >> 16) & 0xFF,

            (int)(argb >> 8) & 0xFF,

            (int)argb & 0xFF);



        // The root layer is made sure of here too, so this also works when called outside Seed.
        SiteContextBaker.EnsureLayer(doc, CurveLayerRoot, Color.Gray);

        return SiteContextBaker.EnsureLayer(doc, CurveLayerRoot + "::" + modifier.Name, color);

    }



    private static void AddCurve(RhinoDoc doc, int layerIndex, float[] xy, List<KeyValuePair<Guid, float[]>> rings)

    {

        // At least three points, six floats, are needed for a closed ring; shorter input adds no
        // curve.
        if (xy is null || xy.Length < 6)

            return;



        var count = xy.Length / 2;

        var points = new Point3d[count + 1];

        for (var i = 0; i < count; i++)

            points[i] = new Point3d(xy[i * 2], xy[i * 2 + 1], 0.0);

        // The first point is repeated at the end so the polyline closes.
        points[count] = points[0];



        var curve = new PolylineCurve(points);

        if (!curve.IsValid || !curve.IsClosed)

            return;



        var attrs = doc.CreateDefaultAttributes();

        attrs.LayerIndex = layerIndex;

        var id = doc.Objects.AddCurve(curve, attrs);

        // Only rings whose curve was added are recorded; each keeps its source coordinates with
        // the curve id.
        if (id != Guid.Empty)

            rings.Add(new KeyValuePair<Guid, float[]>(id, xy));

    }



    /// <summary>

    /// Shows the terrain element, publishes the stack result mesh, logs the per-class

    /// triangle counts and refreshes the views.

    /// </summary>

    public static void Publish(TerrainElement? terrain, CoreMesh? result, Action<string>? logger)

    {

        if (terrain is null)

            return;



        var manager = SyrarixData.SceneElementManager;

        // Shown before the mesh is published, matching the hidden state set when the element was
        // seeded.
        terrain.Definition.IsVisible = true;

        if (result is not null && manager is not null)

            manager.PublishTerrainMesh(terrain, result);



        if (terrain.LastResult is LandCoverMeshState state)

        {

            var perClass = string.Join(", ", state.Classes.Select(c => $"{LandCoverTaxonomy.GetName(c)}={state.TriangleCountByClass[c]}"));

            logger?.Invoke($"Land cover: stack result {state.CoreMesh.TriangleCount} triangles, {perClass}.");

        }



        (SyrarixData.TerrainAdapter as TerrainAdapter)?.TriggerRefresh();

        RhinoDoc.ActiveDoc?.Views.Redraw();
    }
}
