using System.Runtime.InteropServices;
using syrarix.Core.Geometry;
using syrarix.Core.GIS.Providers;

namespace syrarix.Tests.GIS;

[Collection(SiteServerCollection.Name)]
public class OsmImportTests
{
    [Fact]
    public async Task Buildings_OfTheSiteAreExtrudedToTheirTaggedHeights_AndFarOnesLeftOut()
    {
        var meshes = new List<CoreMesh>();
        await new OsmBuildingProvider().StreamBuildingsAsync(SiteServer.Lat, SiteServer.Lon, 150, SiteServer.SiteTransformer(), 1.0,
            SiteServer.CacheDir(), batch => { lock (meshes) meshes.AddRange(batch); });

        // nine buildings within reach of the site; the one 1.3 km away is not asked for
        Assert.Equal(9, meshes.Count);
        var tops = meshes.Select(m =>
        {
            var v = new float[m.VertexCount * 3];
            Marshal.Copy(m.VertexPointer, v, 0, v.Length);
            return v.Where((_, i) => i % 3 == 2).Max();
        }).OrderBy(z => z).ToList();
        Assert.Equal(40f, tops[^1], 3);   // height 8 + 4 × 8
        Assert.All(tops, z => Assert.InRange(z, 6f, 40.01f));
    }

    [Fact]
    public async Task Trees_OfTheSiteComeWithTheirPlaceAndHeight()
    {
        var trees = await new OsmTreeProvider().FetchTreesAsync(SiteServer.Lat, SiteServer.Lon, 300, SiteServer.SiteTransformer(), 1.0, SiteServer.CacheDir());

        Assert.Equal(3, trees.Count);
        Assert.All(trees, t => Assert.InRange(t.Item1.Height, 8.0, 10.0));   // the tagged 9 m, varied a little per tree
        // the mapped tree 100 m west and 100 m north of the site centre
        Assert.Contains(trees, t => Math.Abs(t.Item2 + 100) < 1 && Math.Abs(t.Item3 - 100) < 1);
    }
}
