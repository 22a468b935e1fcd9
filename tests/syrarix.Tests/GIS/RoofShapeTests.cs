/*
 * Checks how tagged OSM buildings become massing and roofs. BuildingMassing splits a height into
 * walls and roof, FootprintBox fits an oriented box to a footprint, and OsmGeometryProcessor
 * builds a multipolygon building's mesh. OsmBuildingStructureResolver keeps or cuts buildings
 * against their parts, and SkeletonRoof lifts given skeleton edges into roof triangles. Footprints
 * are written as longitude and latitude around SiteServer's location at 111320 m per degree, and
 * SiteServer.SiteTransformer maps them back to model metres.
 */
using Newtonsoft.Json.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;
using syrarix.Core.GIS;
using syrarix.GIS;

namespace syrarix.Tests.GIS;

public class RoofShapeTests
{
    /// <summary>
    /// Only properties are set; tag values stay strings and Geometry stays null unless a test
    /// assigns it.
    /// </summary>
    private static GeoJsonFeature Building(params (string Key, object Value)[] tags) =>
        new() { Properties = tags.ToDictionary(t => t.Key, t => t.Value) };

    [Fact]
    public void Massing_SplitsTheHeightIntoWallsAndRoofByTheTags()
    {
        // Height 12 with a 3 m roof gives walls to 9 and a top at 12; "gable" normalizes to
        // "gabled", and with no min_height the base is 0.
        var tagged = BuildingMassing.Resolve(Building(("height", "12"), ("roof:shape", "gable"), ("roof:height", "3")), 10f);
        Assert.Equal(("gabled", 0f, 9f, 12f), (tagged.RoofShape, tagged.MinHeight, tagged.WallTop, tagged.RoofTop));

        // no roof height: two roof levels, else a 30° pitch over half the footprint's width
        Assert.Equal(6f, BuildingMassing.Resolve(Building(("height", "12"), ("roof:shape", "hipped"), ("roof:levels", "2")), 10f).RoofTop
            - BuildingMassing.Resolve(Building(("height", "12"), ("roof:shape", "hipped"), ("roof:levels", "2")), 10f).WallTop);
        // The last argument acts as the footprint width here: half of 10 is 5, and 5 × tan 30° ≈
        // 2.887, so the walls end near 9.113; checked to four places.
        Assert.Equal(12 - 5 * Math.Tan(Math.PI / 6), BuildingMassing.Resolve(Building(("height", "12"), ("roof:shape", "pyramid")), 10f).WallTop, 4);

        // a roof never reaches below the part's base; flat and unknown shapes have walls to the top
        var part = BuildingMassing.Resolve(Building(("height", "12"), ("min_height", "10"), ("roof:shape", "gabled"), ("roof:height", "5")), 10f);
        // A 5 m roof on a part from 10 to 12 would put the wall top at 7, below the base, so it is
        // held at 10.
        Assert.Equal((10f, 10f), (part.MinHeight, part.WallTop));
        var odd = BuildingMassing.Resolve(Building(("building:levels", "4"), ("roof:shape", "zigzag")), 10f);
        // Four levels give 12 m, the same 3 m per level that two roof levels gave 6 above, and the
        // unknown shape becomes flat.
        Assert.Equal(("flat", 12f, 12f), (odd.RoofShape, odd.WallTop, odd.RoofTop));
        // Normalization ignores case and maps the lean-to name to skillion.
        Assert.Equal("skillion", BuildingMassing.NormalizeShape("Lean_To"));
    }

    [Fact]
    public void FootprintBox_FollowsTheLongSideOfATurnedRectangle()
    {
        // A 20 × 8 rectangle turned 0.5 rad about the origin; the box must recover its sides
        // without being told the angle.
        double c = Math.Cos(0.5), s = Math.Sin(0.5);
        var pts = new[] { (0.0, 0.0), (20.0, 0.0), (20.0, 8.0), (0.0, 8.0) }.Select(p => (p.Item1 * c - p.Item2 * s, p.Item1 * s + p.Item2 * c)).ToList();
        var box = FootprintBox.Of(pts);
        Assert.Equal((20.0, 8.0), (Math.Round(box.Length, 6), Math.Round(box.Width, 6)));
        // The box's X axis should be the turned unit X (c, s), so its dot product with (c, s) has
        // magnitude 1 whichever way it points.
        Assert.Equal(1.0, Math.Abs(box.AxisX * c + box.AxisY * s), 6);
        // The rectangle's centre (10, 4), turned by the same angle.
        Assert.Equal(10 * c - 4 * s, box.CenterX, 6);
        Assert.Equal(10 * s + 4 * c, box.CenterY, 6);
    }

    [Fact]
    public void MultipolygonBuilding_WithARoofDirection_IsBuiltWithItsRoof()
    {
        // a 20 m square as the one polygon of a multipolygon, its skillion roof falling to the east
        double d = 20 / 111320.0;
        // d is 20 m in degrees, so the unit square becomes a 20 m square east and north of the
        // site.
        var ring = new JArray(new[] { (0, 0), (1, 0), (1, 1), (0, 1), (0, 0) }
            .Select(p => new JArray(SiteServer.Lon + p.Item1 * d, SiteServer.Lat + p.Item2 * d)));
        var feature = Building(("height", "12"), ("roof:shape", "skillion"), ("roof:height", "3"), ("roof:direction", "90"));
        // MultiPolygon nesting is polygons, then rings, then points: one polygon with a single
        // outer ring.
        feature.Geometry = new GeoJsonGeometry { Type = GeoJsonGeometry.TypeMultiPolygon, Coordinates = new JArray { new JArray { ring } } };

        var meshes = new List<Mesh>();
        OsmGeometryProcessor.ProcessFeature(0.01, feature, 1.0, SiteServer.SiteTransformer(), new ObjectAttributes(), meshes.Add);

        var mesh = Assert.Single(meshes);
        var box = mesh.GetBoundingBox(true);
        Assert.Equal((0, 12), (Math.Round(box.Min.Z, 3), Math.Round(box.Max.Z, 3)));
        // the roof's high edge is the west one
        Assert.All(mesh.Vertices.Where(v => v.Z > 11.9), v => Assert.True(v.X < box.Center.X));
    }

    // a ring of points given in metres east and north of the site
    private static JArray Ring(params (int X, int Y)[] pts) =>
        new(pts.Select(p => new JArray(SiteServer.Lon + p.X / 111320.0, SiteServer.Lat + p.Y / 111320.0)));

    [Fact]
    public void MultipolygonBuilding_WithTwoCourtyards_IsKeptByTheStructureResolver()
    {
        // a 30 m square with two 5 m courtyards, the one polygon of a multipolygon
        var feature = Building(("height", "12"));
        feature.Geometry = new GeoJsonGeometry
        {
            Type = GeoJsonGeometry.TypeMultiPolygon,
            Coordinates = new JArray { new JArray {
                // The first ring is the outer shell; the next two are the courtyards.
                Ring((0, 0), (30, 0), (30, 30), (0, 30), (0, 0)),
                Ring((5, 5), (5, 10), (10, 10), (10, 5), (5, 5)),
                Ring((20, 20), (20, 25), (25, 25), (25, 20), (20, 20)) } }
        };

        var (final, residuals) = OsmBuildingStructureResolver.ResolveBatch(new List<GeoJsonFeature> { feature }, SiteServer.SiteTransformer(), 0.01);

        // Assert.Same requires the very same feature object back, not a rebuilt one.
        Assert.Same(feature, Assert.Single(final));
        Assert.Empty(residuals);
    }

    [Fact]
    public void CourtyardBuilding_WithAGroundPartAlongOneSide_KeepsItsCourtyardInTheResidual()
    {
        // a 40 m square with a 10 m courtyard; a ground-level part covers its southern 8 m
        var shell = Building(("id", "1"), ("height", "10"));
        shell.Geometry = new GeoJsonGeometry { Type = GeoJsonGeometry.TypePolygon, Coordinates = new JArray {
            Ring((0, 0), (40, 0), (40, 40), (0, 40), (0, 0)), Ring((25, 25), (25, 35), (35, 35), (35, 25), (25, 25)) } };
        var part = Building(("id", "2"), ("building:part", "yes"), ("height", "10"));
        part.Geometry = new GeoJsonGeometry { Type = GeoJsonGeometry.TypePolygon, Coordinates = new JArray { Ring((0, 0), (40, 0), (40, 8), (0, 8), (0, 0)) } };

        var (_, residuals) = OsmBuildingStructureResolver.ResolveBatch(new List<GeoJsonFeature> { shell, part }, SiteServer.SiteTransformer(), 0.01);

        var residual = Assert.Single(residuals);
        // The courtyard is 10 m wide in X, so some residual curve must keep that width, within
        // half a metre.
        Assert.Contains(residual.ResidualCurves, c => Math.Abs(c.GetBoundingBox(true).Diagonal.X - 10) < 0.5);
    }

    [Theory]
    [InlineData("hipped", 6, 15.0)]
    [InlineData("gabled", 4, 15.0)]
    public void SkeletonRoof_LiftsTheRidgeAndTriangulatesEachPlane(string shape, int triangles, double ridgeZ)
    {
        // A 20 × 10 rectangle; both skeletons below put the ridge on y = 5.
        var ring = new List<(double x, double y)> { (0, 0), (20, 0), (20, 10), (0, 10) };
        var skeleton = shape == "hipped"
            ? new List<((double, double), (double, double))> { ((5, 5), (15, 5)), ((0, 0), (5, 5)), ((0, 10), (5, 5)), ((20, 0), (15, 5)), ((20, 10), (15, 5)) }
            : new List<((double, double), (double, double))> { ((0, 5), (20, 5)) };

        // Eaves at 10 plus a 5 m rise puts the ridge at 15.
        var roof = SkeletonRoof.Build(new List<IReadOnlyList<(double x, double y)>> { ring }, skeleton, shape, 10, 5, 0.01);

        Assert.NotNull(roof);
        // Three indices per triangle: hipped gives two trapezoids of two triangles plus two end
        // triangles, 6 in all; gabled gives two rectangles of two, 4 in all.
        Assert.Equal(triangles, roof!.Triangles.Count / 3);
        // Exact comparison holds because every input coordinate is exact.
        Assert.All(roof.Vertices.Where(v => v.Y == 5), v => Assert.Equal(ridgeZ, v.Z));
        Assert.All(roof.Vertices.Where(v => v.Y != 5), v => Assert.Equal(10.0, v.Z));
        for (int i = 0; i < roof.Triangles.Count; i += 3)
        {
            var (a, b, c) = (roof.Vertices[roof.Triangles[i]], roof.Vertices[roof.Triangles[i + 1]], roof.Vertices[roof.Triangles[i + 2]]);
            // A positive 2D cross product means counter-clockwise seen from above, so the face's
            // normal points up.
            Assert.True((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X) > 0, "every roof face faces up");
        }
        // the faces cover the footprint once
        double area = 0;
        for (int i = 0; i < roof.Triangles.Count; i += 3)
        {
            var (a, b, c) = (roof.Vertices[roof.Triangles[i]], roof.Vertices[roof.Triangles[i + 1]], roof.Vertices[roof.Triangles[i + 2]]);
            area += ((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X)) / 2;
        }
        // With every face positive, the signed areas sum to 20 × 10 = 200 only if they cover the
        // footprint without overlap or gap.
        Assert.Equal(200, area, 6);
    }
}
