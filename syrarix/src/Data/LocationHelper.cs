using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace syrarix.Data
{
    /// <summary>
    /// Asks the IP location service where this machine is: its public address and coordinates.
    /// </summary>
    public class LocationHelper
    {
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Coordinates are 0 when the service gives none; failures throw.
        /// </summary>
        public async Task<(double latitude, double longitude, string ip)> GetUserLocationAsync()
        {
            using var document = JsonDocument.Parse(await _httpClient.GetStringAsync(Constants.IpLocationUrl));
            var root = document.RootElement;
            double Read(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : 0.0;
            string ip = root.TryGetProperty("ip", out var address) ? address.GetString() : null;
            return (Read("latitude"), Read("longitude"), ip);
        }
    }
}
