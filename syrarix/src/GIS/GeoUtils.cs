using syrarix.Data;

namespace syrarix.GIS
{
    internal static class GeoUtils
    {
        /// <summary>
        /// The ISO country code the provider registry resolves against: the project location's,
        /// set by the location search. Empty when no location was searched; the registry then
        /// resolves by coverage area alone.
        /// </summary>
        internal static string GetCountryCode(double lat, double lon)
        {
            return SyrarixData.GlobalSettings?.LocTime?.CountryCode ?? string.Empty;
        }
    }
}
