/*
 * Checks terrain from two sources against the site frame. One is the default provider resolved
 * from the registered catalog, which fetches from the site-data server. The other is a local XYZ
 * grid with no coordinate system. Vertices copies a mesh's packed x, y, z floats out of native
 * memory so the tests can assert on them.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using syrarix.Core.Geometry;
using syrarix.Core.GIS;
using syrarix.Core.GIS.Providers;

namespace syrarix.Tests.GIS;

[Collection(SiteServerCollection.Name)]
public class TerrainImportTests
{
    private static float[] Vertices(CoreMesh mesh)
    {
        var v = new float[mesh.VertexCount * 3];
        Marshal.Copy(mesh.VertexPointer, v, 0, v.Length);
        return v;
    }

    [Fact]
    public async Task DefaultTerrain_MeshesTheSiteRasterAroundTheSite()
    {
        var registry = new GisProviderRegistry();
        DataSourceCatalog.RegisterAll(registry);
        // The test uses the first terrain provider the registry resolves for the site and the
        // country code "KE".
        var provider = registry.ResolveAllTerrainProviders(SiteServer.Lat, SiteServer.Lon, "KE")[0];

        var meshes = await provider.FetchTerrainAsync(SiteServer.Lat, SiteServer.Lon, 200, SiteServer.SiteTransformer(), 1.0, SiteServer.CacheDir());

        Assert.NotEmpty(meshes);
        var v = meshes.SelectMany(Vertices).ToArray();
        var xs = v.Where((_, i) => i % 3 == 0).ToArray();
        var ys = v.Where((_, i) => i % 3 == 1).ToArray();
        var zs = v.Where((_, i) => i % 3 == 2).ToArray();
        // the tiles cover the site, and their heights are the raster's (1660 m with a slope and a hill)
        Assert.True(xs.Min() < -200 && xs.Max() > 200 && ys.Min() < -200 && ys.Max() > 200);
        Assert.InRange(zs.Min(), 1640f, 1700f);
        Assert.InRange(zs.Max(), 1640f, 1700f);
        Assert.True(zs.Max() - zs.Min() > 5);
    }

    [Fact]
    public void LocalXyzDem_IsDecodedOnItsGrid()
    {
        string path = Path.Combine(SiteServer.CacheDir(), "dem.asc");
        var lines = new List<string>();
        for (int row = 0; row < 4; row++)
            for (int col = 0; col < 5; col++)
                lines.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", 100 + 2 * col, 50 - 2 * row, 10 + col + 10 * row));
        File.WriteAllLines(path, lines);

        var mesh = Assert.Single(LocalDemImporter.ReadAsCoreMeshes(new[] { path }, SiteServer.SiteTransformer(), 1.0, null));

        // One vertex per sample, 4 × 5 = 20.
        Assert.Equal(20, mesh.VertexCount);
        var v = Vertices(mesh);
        var zs = v.Where((_, i) => i % 3 == 2).ToArray();
        Assert.Equal(10f, zs.Min());
        Assert.Equal(44f, zs.Max());
        // no CRS: raw coordinates, the grid spanning its samples' cells (x 99..109, y 43..51)
        Assert.Equal(99f, v.Where((_, i) => i % 3 == 0).Min(), 3);
        Assert.Equal(51f, v.Where((_, i) => i % 3 == 1).Max(), 3);
        // the northern row carries the first line's heights
        int north = Array.IndexOf(v.Where((_, i) => i % 3 == 1).ToArray(), v.Where((_, i) => i % 3 == 1).Max());
        Assert.Equal(10f, v[3 * north + 2]);
    }
}
