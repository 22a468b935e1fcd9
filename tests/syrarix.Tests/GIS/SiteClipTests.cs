/*
 * Checks how building meshes are clipped to the largest of several site outlines. A mesh wholly
 * inside it comes back as the same instance, and one wholly outside gives null. One across its
 * edge gives a new, smaller mesh that keeps the source's metadata.
 */
using syrarix.Core.Geometry;

namespace syrarix.Tests.GIS;

public class SiteClipTests
{
    /// <summary>
    /// Extrudes an axis-aligned square, with its corner at (x, y), from height 0 to 10; the
    /// null-forgiving operator holds because these squares are valid polygons.
    /// </summary>
    private static CoreMesh Block(float x, float y, float side) =>
        CoreMesh.ExtrudePolygon(new[] { x, y, x + side, y, x + side, y + side, x, y + side }, 0, 10)!;

    [Fact]
    public void BuildingsAreClippedToTheLargestSiteOutline_InsideKeptWhole_OutsideDropped_AcrossCut()
    {
        // the terrain's outline (given closed) and a small one elsewhere, which does not count
        var outlines = new[] { new float[] { 500, 500, 520, 500, 520, 520 }, new float[] { -100, -100, 100, -100, 100, 100, -100, 100, -100, -100 } };
        var inside = Block(-10, -10, 20);
        Assert.Same(inside, CoreMeshBoundaryClipper.ClipToBoundary(inside, outlines));
        Assert.Null(CoreMeshBoundaryClipper.ClipToBoundary(Block(505, 505, 5), outlines));

        // Spans x 80 to 120, so the large outline's edge at x = 100 cuts it in half.
        var across = Block(80, -10, 40);
        across.Metadata["Provider"] = "osm";
        var cut = CoreMeshBoundaryClipper.ClipToBoundary(across, outlines);
        Assert.NotNull(cut);
        Assert.NotSame(across, cut);
        Assert.InRange(cut!.TriangleCount, 1, across.TriangleCount - 1);
        Assert.Equal("osm", cut.Metadata["Provider"]);
    }
}
