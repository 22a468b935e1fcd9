/*
 * Registers the whole DataSourceCatalog in a fresh GisProviderRegistry and checks that each
 * TestLocations entry resolves to its expected building provider. Further checks cover the tree
 * and point-cloud lookups. The Danish test declines in confirmDownload, so it checks only the
 * offered tile plan and that nothing was written to disk.
 */
using syrarix.Core.GIS.Providers;
using syrarix.Core.GIS.Testing;

namespace syrarix.Tests.Core;

public class ProviderCatalogTests
{
    [Fact]
    public void Catalog_ResolvesEachTestLocationToItsProvider()
    {
        var registry = new GisProviderRegistry();
        DataSourceCatalog.RegisterAll(registry);

        foreach (var location in TestLocations.All)
            Assert.Equal((location.Name, location.ExpectedProviderId), (location.Name, registry.ResolveBuildingProvider(location.Lat, location.Lon, location.CountryCode)?.Coverage.ProviderId));

        Assert.Contains(registry.ResolveAllTreeProviders(-33.87, 151.21, "AU"), p => p.Coverage.ProviderId == "meta-canopy-trees");
        Assert.Equal("dk-dhm-pointcloud", Assert.Single(registry.ResolveAllPointCloudProviders(55.68, 12.57, "DK")).Coverage.ProviderId);
        // The same point tagged SE gets no provider, so the country code takes part in the choice.
        Assert.Empty(registry.ResolveAllPointCloudProviders(55.68, 12.57, "SE"));
    }

    [Fact]
    public async Task DanishPointCloud_OffersTheKilometreTilesOfTheArea_AndDownloadsNothingWhenDeclined()
    {
        string dir = Directory.CreateTempSubdirectory("syrarix-dk").FullName;
        PointCloudDownloadInfo? offered = null;
        // 700 m around central Copenhagen. Returning false declines the download.
        var files = await new DanishPointCloudProvider().FetchPointCloudFilesAsync(55.6761, 12.5683, 700, dir,
            confirmDownload: (info, _) => { offered = info; return Task.FromResult(false); });

        Assert.Empty(files);
        Assert.Equal(25832, offered!.SourceProjectionEpsgCode);
        var clip = offered.ClipBounds!.Value;
        Assert.InRange(clip.MaxX - clip.MinX, 1400, 1500);            // the 1.4 km square, a little wider once turned into UTM 32N
        // Counts the 1 km grid cells the box touches: ceil(max/1000) − floor(min/1000) along each
        // axis, multiplied.
        int tiles = (int)(Math.Ceiling(clip.MaxX / 1000) - Math.Floor(clip.MinX / 1000)) * (int)(Math.Ceiling(clip.MaxY / 1000) - Math.Floor(clip.MinY / 1000));
        Assert.Equal($"{tiles} LAZ tile(s) of 1 km²", offered.RequestedSizeLabel);
        Assert.Empty(Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories));
        Directory.Delete(dir, true);
    }
}
