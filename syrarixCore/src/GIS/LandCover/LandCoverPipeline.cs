using syrarix.Core.Geometry;
using syrarix.Data.LandCover;

namespace syrarix.Core.GIS.LandCover;

/// <summary>
/// Turns mapped land-cover features into the layers the terrain stack imprints, or into one flat
/// mesh per class.
/// </summary>
public static class LandCoverPipeline
{
    /// <summary>The options for a model whose document unit is 1/metersToDoc metres.</summary>
    public static LandCoverCompileOptions OptionsForModelUnits(double metersToDoc) => new()
    {
        CellSize = 150.0 * metersToDoc,
        MinimumFeatureArea = 1.0 * metersToDoc * metersToDoc,
        LineWidth = 6.0 * metersToDoc,
    };

    /// <summary>
    /// One layer per class that has a polygon of at least the minimum area, in imprint order;
    /// classes outside the imprint order (zoning, none) are left out.
    /// </summary>
    public static LandCoverPartition BuildPartition(IReadOnlyList<LandCoverFeature> features, LandCoverCompileOptions options)
    {
        var partition = new LandCoverPartition();
        if (features == null) return partition;
        foreach (var cls in LandCoverTaxonomy.ImprintOrder)
        {
            var layer = new LandCoverLayer { Class = cls };
            foreach (var f in features)
            {
                if (f == null || f.Class != cls || f.Outer == null || f.Outer.Length < 6) continue;
                if (Math.Abs(SignedArea(f.Outer)) < options.MinimumFeatureArea) continue;
                layer.Polygons.Add(new LandCoverPolygonData { Outer = f.Outer, Holes = f.Holes ?? new List<float[]>() });
            }
            if (layer.Polygons.Count > 0) partition.Layers.Add(layer);
        }
        return partition;
    }

    /// <summary>
    /// The site's plan cut into one flat mesh per class (at z = 0, holes cut); a single result,
    /// or none when no polygon is left.
    /// </summary>
    public static List<TerrainPartitionResult> PartitionTerrain(IReadOnlyList<LandCoverFeature> features, LandCoverCompileOptions options)
    {
        var results = new List<TerrainPartitionResult>();
        var result = new TerrainPartitionResult();
        foreach (var layer in BuildPartition(features, options).Layers)
        {
            CoreMesh? mesh = null;
            foreach (var polygon in layer.Polygons)
            {
                var holes = polygon.Holes.Where(h => h != null && h.Length >= 6).ToList();
                var cap = CoreMesh.TriangulateCapWithHoles(polygon.Outer, holes.SelectMany(h => h).ToArray(), holes.Select(h => h.Length / 2).ToArray(), 0f);
                if (cap == null) continue;
                if (mesh == null) mesh = cap;
                else { mesh.Append(cap); cap.Dispose(); }
            }
            if (mesh != null) result.Pieces.Add(new LandCoverPiece { Class = layer.Class, Mesh = mesh });
        }
        if (result.Pieces.Count > 0) results.Add(result);
        return results;
    }

    internal static double SignedArea(float[] xy)
    {
        double s = 0;
        int n = xy.Length / 2;
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            s += (double)xy[2 * i] * xy[2 * j + 1] - (double)xy[2 * j] * xy[2 * i + 1];
        }
        return s / 2;
    }
}
