/*
 * Adapts a Mapbox geocoding service to IGeocodingService by converting its GeocodingResult values
 * into LocationResult. Both searches first log a throttled usage event tagged with the ambient
 * request origin, unless the request context suppresses logging. They then delegate to the core
 * service and map through one shared converter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Core.Geolocation;
using syrarix.Data.Interfaces;
using syrarix.Telemetry;

namespace syrarix
{
    public class MapBoxAdapter : IGeocodingService
    {
        private readonly MapboxGeocodingService _coreService;

        public MapBoxAdapter(MapboxGeocodingService coreService)
        {
            _coreService = coreService;
        }

        public async Task<IEnumerable<LocationResult>> SearchAsync(string query, CancellationToken token)
        {
            if (!GeocodingRequestContext.IsUsageLoggingSuppressed)
            {
                UsageLogger.Instance.LogThrottled($"Geocoding_Search_{GeocodingRequestContext.Origin}");
            }
            var results = await _coreService.SearchAsync(query, 5, token);
            // The array is sized from results.Count, so each returned match fills one slot in
            // order.
            var list = new LocationResult[results.Count];
            int i = 0;
            foreach (var r in results)
            {
                list[i++] = ToLocationResult(r);
            }
            return list;
        }

        public async Task<LocationResult> ReverseSearchAsync(double longitude, double latitude, CancellationToken token)
        {
            if (!GeocodingRequestContext.IsUsageLoggingSuppressed)
            {
                UsageLogger.Instance.LogThrottled($"Geocoding_Reverse_{GeocodingRequestContext.Origin}");
            }
            var result = await _coreService.ReverseGeocodeAsync(longitude, latitude, token);
            // A null reverse result becomes an empty label at 0,0 instead of null.
            if (result == null)
            {
                return new LocationResult { Label = string.Empty, Latitude = 0, Longitude = 0 };
            }
            return ToLocationResult(result);
        }

        /// <summary>
        /// Title joins only non-blank City and Country with ", ". For example, City "Lyon" with a
        /// blank Country gives "Lyon", and both blank gives an empty string.
        /// </summary>
        private static LocationResult ToLocationResult(GeocodingResult r)
        {
            return new LocationResult
            {
                Label = r.PlaceName,
                Latitude = r.Latitude,
                Longitude = r.Longitude,
                CountryCode = r.CountryCode,
                Title = string.Join(", ", new[] { r.City, r.Country }.Where(part => !string.IsNullOrWhiteSpace(part)))
            };
        }
    }
}
