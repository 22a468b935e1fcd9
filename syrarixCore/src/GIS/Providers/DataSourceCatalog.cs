/*
 * Constructs one instance of each built-in GIS provider and registers it with a
 * GisProviderRegistry.
 */
namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Registers every built-in GIS data provider with the registry.
/// </summary>
public static class DataSourceCatalog
{
    /// <summary>
    /// Every call creates new provider objects. Each one is cast to the interface it is registered
    /// under (building, terrain, tree or point cloud), and the cast chooses the matching Register
    /// overload.
    /// </summary>
    public static void RegisterAll(GisProviderRegistry registry)
    {
        registry.Register((IBuildingProvider)new OsmBuildingProvider());
        registry.Register((IBuildingProvider)new OvertureBuildingProvider());
        registry.Register((ITerrainProvider)new EsriTerrainProvider());
        registry.Register((ITreeProvider)new MetaCanopyTreeProvider());
        registry.Register((ITreeProvider)new OvertureTreeProvider());
        registry.Register((IBuildingProvider)new SwissBuildingProvider());
        registry.Register((ITerrainProvider)new SwissTerrainProvider());
        // The Danish terrain provider is registered only as a terrain provider; the Danish point
        // cloud provider is a separate object registered on the next line.
        registry.Register((ITerrainProvider)new DanishTerrainProvider());
        registry.Register((IPointCloudProvider)new DanishPointCloudProvider());
        registry.Register((IPointCloudProvider)new UsgsPointCloudProvider());
        registry.Register((ITerrainProvider)new DutchTerrainProvider());
        registry.Register((IBuildingProvider)new DutchBuildingProvider());
        registry.Register((ITerrainProvider)new BadenWuerttembergTerrainProvider());
        registry.Register((ITerrainProvider)new LowerSaxonyTerrainProvider());
        registry.Register((ITerrainProvider)new GermanyTerrainProvider());
        registry.Register((IBuildingProvider)new GermanyBuildingProvider());
        registry.Register((IBuildingProvider)new BadenWuerttembergBuildingProvider());
        registry.Register((IBuildingProvider)new SingaporeBuildingProvider());
        registry.Register((IBuildingProvider)new ViennaBuildingProvider());
        registry.Register((IBuildingProvider)new JapanBuildingProvider());
        registry.Register((IBuildingProvider)new TaiwanBuildingProvider());
        registry.Register((IBuildingProvider)new HongKongBuildingProvider());
        registry.Register((ITerrainProvider)new HongKongTerrainProvider());
        registry.Register((IBuildingProvider)new PolandBuildingProvider());
        registry.Register((IBuildingProvider)new LuxembourgBuildingProvider());
        registry.Register((ITerrainProvider)new LuxembourgTerrainProvider());
        registry.Register((IBuildingProvider)new RotterdamBuildingProvider());
        registry.Register((IBuildingProvider)new PragueBuildingProvider());
        registry.Register((IBuildingProvider)new EstoniaBuildingProvider());
        registry.Register((IBuildingProvider)new BarcelonaBuildingProvider());
        registry.Register((IBuildingProvider)new MadridBuildingProvider());
        registry.Register((IBuildingProvider)new LyonBuildingProvider());
        registry.Register((IBuildingProvider)new NycBuildingProvider());
        registry.Register((IBuildingProvider)new DcBuildingProvider());
        registry.Register((IBuildingProvider)new BostonBuildingProvider());
    }
}
