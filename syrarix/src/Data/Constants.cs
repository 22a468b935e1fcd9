using System;
using System.IO;

namespace syrarix.Data
{
    /// <summary>
    /// Where the plug-in keeps its files and caches, the services it talks to and the keys and
    /// account details it sends. Endpoints and keys are settings: each is read from its
    /// environment variable, and the endpoints default to this machine.
    /// </summary>
    internal static class Constants
    {
        private static string Directory(string root, string name) =>
            System.IO.Directory.CreateDirectory(Path.Combine(root, name)).FullName;

        private static string Setting(string variable, string fallback) =>
            Environment.GetEnvironmentVariable(variable) is { Length: > 0 } value ? value : fallback;

        #region Paths and caches
        /// <summary>The plug-in's per-user folder (licence store, instance tracker, exports state).</summary>
        public static string LocalAppDataPath =>
            Directory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "syrarix");

        /// <summary>Scratch files: captures, report pages, recordings, exports.</summary>
        public static string TempDirectoryPath => Directory(Path.GetTempPath(), "syrarix");

        public static string SessionLocalCachePath => Directory(LocalAppDataPath, "Sessions");
        public static string WeatherDataCache => Directory(LocalAppDataPath, "WeatherData");
        public static string Cmip6DataCache => Directory(LocalAppDataPath, "Cmip6");

        public static string TempOsmCache => Directory(TempDirectoryPath, "OsmCache");
        public static string TempEsriCache => Directory(TempDirectoryPath, "EsriCache");
        public static string TempSwissCache => Directory(TempDirectoryPath, "SwissCache");
        public static string TempDanishCache => Directory(TempDirectoryPath, "DanishCache");
        public static string TempGermanCache => Directory(TempDirectoryPath, "GermanCache");
        public static string TempMapTilesCache => Directory(TempDirectoryPath, "MapTilesCache");
        public static string TempTerrainCache => Directory(TempDirectoryPath, "TerrainCache");
        public static string TempBuildingCache => Directory(TempDirectoryPath, "BuildingCache");
        #endregion

        #region Endpoints and keys
        /// <summary>Where session telemetry is posted.</summary>
        public static string TelemetryURL { get; set; } =
            Setting("SYRARIX_TELEMETRY_URL", "http://127.0.0.1:5080/telemetry");

        /// <summary>The weather file service (answers an EPW archive for ?lat=&amp;lon=).</summary>
        public static string WeatherApiEndpoint { get; set; } =
            Setting("SYRARIX_WEATHER_API_ENDPOINT", "http://127.0.0.1:5080/weather");

        /// <summary>The report payment service (entitlement and redeem requests are posted under it).</summary>
        public static string ReportPaymentEndpoint { get; set; } =
            Setting("SYRARIX_REPORT_PAYMENT_URL", "http://127.0.0.1:5080/report-payment/");

        /// <summary>The map tile service key; empty when none is set.</summary>
        public static string ApiKey { get; set; } = Setting("SYRARIX_MAP_API_KEY", string.Empty);

        /// <summary>The Copernicus climate data store key; empty turns the projections off.</summary>
        public static string CdsApiKey { get; set; } = Setting("SYRARIX_CDS_API_KEY", string.Empty);
        #endregion

        #region Account (set on sign-in; null before)
        public static string UserEmail { get; set; }
        public static string LicenseId { get; set; }
        public static string LicenseType { get; set; }
        public static string HardwareId { get; set; }
        #endregion

        #region Services of the assistant, the weather command, the site textures and updates
        /// <summary>The assistant's model service: text over HTTP, live voice over a WebSocket on the same host.</summary>
        public static string AssistantServiceAddress { get; set; } =
            Setting("SYRARIX_ASSISTANT_SERVICE", "http://127.0.0.1:5080");

        /// <summary>The IP location lookup (answers the caller's address and coordinates).</summary>
        public static string IpLocationUrl { get; set; } =
            Setting("SYRARIX_IP_LOCATION_URL", "http://127.0.0.1:5080/iplocation");

        /// <summary>The Copernicus climate data store's retrieve API.</summary>
        public static string CdsApiUrl { get; set; } =
            Setting("SYRARIX_CDS_API_URL", "http://127.0.0.1:5082/api/retrieve/v1");

        /// <summary>Map tiles of the site textures; {z}, {x}, {y} and {key} are filled in.</summary>
        public static string SatelliteTileUrl { get; set; } =
            Setting("SYRARIX_SATELLITE_TILE_URL", "http://127.0.0.1:5090/tiles/satellite/{z}/{x}/{y}.png?key={key}");
        public static string LandUseTileUrl { get; set; } =
            Setting("SYRARIX_LAND_USE_TILE_URL", "http://127.0.0.1:5090/tiles/landuse/{z}/{x}/{y}.png?key={key}");

        /// <summary>The package registry's list of the plug-in's versions.</summary>
        public static string PackageVersionsUrl { get; set; } =
            Setting("SYRARIX_PACKAGE_VERSIONS_URL", "http://127.0.0.1:5080/packages/syrarix");

        /// <summary>The Miro REST API (version 2) the board export uploads to.</summary>
        public static string MiroApiEndpoint { get; set; } =
            Setting("SYRARIX_MIRO_API_URL", "http://127.0.0.1:5080/miro/v2/");
        #endregion
    }
}
