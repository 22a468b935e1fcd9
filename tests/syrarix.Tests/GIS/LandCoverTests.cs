/*
 * Builds a land cover partition from hand-made square features in millimetre model units. It
 * checks which classes survive, their imprint order and the hole that is kept. Each square is a
 * flat list of x, y corners.
 */
using syrarix.Core.GIS.LandCover;
using syrarix.Data.LandCover;

namespace syrarix.Tests.GIS;

public class LandCoverTests
{
    private static float[] Square(float x, float y, float side) => new[] { x, y, x + side, y, x + side, y + side, x, y + side };

    [Fact]
    public void Partition_HasOneLayerPerClassInImprintOrder_AndLeavesOutSmallAreasAndZoning()
    {
        var options = LandCoverPipeline.OptionsForModelUnits(1000);   // millimetres: 1 m² is 1e6 mm²
        var hole = Square(2000, 2000, 1000);
        var features = new List<LandCoverFeature>
        {
            new() { Class = LandCoverClass.Green, Outer = Square(0, 0, 10000), Holes = { hole } },
            new() { Class = LandCoverClass.Road, Outer = Square(0, 0, 6000) },
            new() { Class = LandCoverClass.Green, Outer = Square(20000, 0, 500) },     // 0.25 m²
            new() { Class = LandCoverClass.Zoning, Outer = Square(0, 0, 50000) },
            new() { Class = LandCoverClass.Water, Outer = Square(-9000, 0, 3000) },
        };

        var partition = LandCoverPipeline.BuildPartition(features, options);

        Assert.Equal(150000, options.CellSize);
        // Zoning and the small square are gone, and the rest follow imprint order.
        Assert.Equal(new[] { LandCoverClass.Road, LandCoverClass.Water, LandCoverClass.Green }, partition.Layers.Select(l => l.Class));
        var green = Assert.Single(partition.Layers.Single(l => l.Class == LandCoverClass.Green).Polygons);
        // The hole is passed through as the same array object, not a copy.
        Assert.Same(hole, Assert.Single(green.Holes));
        Assert.Equal("Green", partition.Layers[2].Name);
    }
}
