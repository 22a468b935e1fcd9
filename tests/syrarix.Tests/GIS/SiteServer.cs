/*
 * Runs the site-data server on a free loopback port for one xunit collection and points the static
 * provider and tile addresses at it. The earlier values are saved in field initializers, which run
 * before the constructor overwrites them, and Dispose puts them back. SiteTransformer gives tests
 * the site's model frame, and CacheDir gives them a fresh temporary folder.
 */
using System.Net;
using System.Net.Sockets;
using SiteData;
using syrarix.Core.Geolocation;
using syrarix.Core.GIS;
using syrarix.Core.GIS.Providers;
using syrarix.Data;

namespace syrarix.Tests.GIS;

/// <summary>
/// The site-data server on a free loopback port, with the GIS address settings pointed at it for
/// the tests of its collection, which run one at a time; the settings are put back afterwards.
/// </summary>
[CollectionDefinition(Name)]
public sealed class SiteServerCollection : ICollectionFixture<SiteServer>
{
    public const string Name = "site server";
}

public sealed class SiteServer : IDisposable
{
    public const double Lat = -1.2864, Lon = 36.8172;

    private readonly string _esri = EsriTerrainProvider.BaseAddress;
    private readonly List<string> _overpass = OverpassSmartClient.DefaultEndpoints;
    private readonly (string, string, string, string) _others = (OvertureParquetBuildingClient.BaseAddress, MetaCanopyHeightReader.BaseUrl, Constants.SatelliteTileUrl, Constants.LandUseTileUrl);
    private readonly SiteDataServer _server;

    public SiteServer()
    {
        // Binding to port 0 lets the system pick a free port; the probe then stops so the server
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new SiteDataServer(port);
        EsriTerrainProvider.BaseAddress = _server.Address + "/esri/tile/";
        OverpassSmartClient.DefaultEndpoints = new List<string> { _server.Address + "/overpass/api" };
        OvertureParquetBuildingClient.BaseAddress = _server.Address + "/overture/release";
        MetaCanopyHeightReader.BaseUrl = _server.Address + "/canopy/";
        Constants.SatelliteTileUrl = _server.Address + "/tiles/satellite/{z}/{x}/{y}.png?key={key}";
        Constants.LandUseTileUrl = _server.Address + "/tiles/landuse/{z}/{x}/{y}.png?key={key}";
    }

    /// <summary>The site's model frame: UTM 37S, origin at the site, metres.</summary>
    public static CoordinateTransformer SiteTransformer()
    {
        var t = new CoordinateTransformer();
        t.UpdateUtmSettings(37, false);
        // The origin is the site's own projected position, given longitude first as x, so the site
        // maps to model coordinates (0, 0).
        t.OriginPoint = t.WorldToProjected(new syrarix.Core.Geometry.Vector3d(Lon, Lat, 0));
        return t;
    }

    /// <summary>
    /// Each call creates a new temporary subdirectory, so files written by different tests never
    /// share a folder.
    /// </summary>
    public static string CacheDir() => Directory.CreateTempSubdirectory("syrarix-gis").FullName;

    public void Dispose()
    {
        EsriTerrainProvider.BaseAddress = _esri;
        OverpassSmartClient.DefaultEndpoints = _overpass;
        (OvertureParquetBuildingClient.BaseAddress, MetaCanopyHeightReader.BaseUrl, Constants.SatelliteTileUrl, Constants.LandUseTileUrl) = _others;
        _server.Dispose();
    }
}
