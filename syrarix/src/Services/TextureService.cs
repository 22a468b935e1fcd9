using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using syrarix.Data;

namespace syrarix.GIS
{
    /// <summary>
    /// Fetches web-mercator map tiles, land use or satellite imagery, into a cache folder and hands
    /// back the file of each tile.
    /// </summary>
    public class TextureService
    {
        public enum TextureMode { LandUse, Satellite }

        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };

        /// <summary>
        /// A cached tile is reused. Null when the service has no tile there; other failures throw.
        /// </summary>
        public async Task<string> FetchTileAsync(int x, int y, int zoom, TextureMode mode, string cacheDir, string apiKey, CancellationToken token)
        {
            var path = Path.Combine(cacheDir, mode.ToString(), zoom.ToString(CultureInfo.InvariantCulture), $"{x}_{y}.png");
            if (File.Exists(path))
                return path;

            var template = mode == TextureMode.LandUse ? Constants.LandUseTileUrl : Constants.SatelliteTileUrl;
            var url = template
                .Replace("{z}", zoom.ToString(CultureInfo.InvariantCulture))
                .Replace("{x}", x.ToString(CultureInfo.InvariantCulture))
                .Replace("{y}", y.ToString(CultureInfo.InvariantCulture))
                .Replace("{key}", Uri.EscapeDataString(apiKey ?? string.Empty));
            using var response = await _httpClient.GetAsync(url, token);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            response.EnsureSuccessStatusCode();

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            await File.WriteAllBytesAsync(path, await response.Content.ReadAsByteArrayAsync(token), token);
            return path;
        }
    }
}
