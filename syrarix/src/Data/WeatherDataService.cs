using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace syrarix.Data
{
    /// <summary>
    /// Service for downloading and managing weather data
    /// </summary>
    public class WeatherDataService
    {
        /// <summary>
        /// One shared HttpClient serves every call to this service.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        
        /// <summary>
        /// Returns the local path of the climate file, or null when the lookup, download or
        /// unpacking fails, or when the zip holds no .epw entry.
        /// </summary>
        public async Task<string> DownloadAndExtractEpwAsync(double latitude, double longitude)
        {
            try
            {
                // First, get the download URL from the API
                string apiUrl = string.Create(CultureInfo.InvariantCulture, $"{Constants.WeatherApiEndpoint}?lat={latitude}&lon={longitude}");
                // Invariant culture keeps the coordinates in the query with a '.' decimal
                // separator.
                string apiResponse = await _httpClient.GetStringAsync(apiUrl);
                
                // Parse the JSON response
                WeatherDataResponse weatherResponse = JsonSerializer.Deserialize<WeatherDataResponse>(apiResponse);
                
                if (weatherResponse == null || string.IsNullOrEmpty(weatherResponse.DownloadUrl))
                {
                    return null;
                }

                // Extract filename from URL for caching
                string fileName = Path.GetFileName(weatherResponse.DownloadUrl);
                // The cache file name comes from the download URL, so "…/site.zip" looks for
                // "site.epw" in the cache folder.
                string cachedFileName = Path.GetFileNameWithoutExtension(fileName);
                string cachedEpwPath = Path.Combine(Constants.WeatherDataCache, $"{cachedFileName}.epw");
                
                // Check if we already have this EPW file cached locally
                if (File.Exists(cachedEpwPath))
                {
                    // Once a file is cached, later calls still make the lookup request but skip
                    // the download.
                    return cachedEpwPath; // Return cached file, no download needed
                }

                // File not cached, download the zip file
                string tempZipPath = Path.Combine(Constants.WeatherDataCache, fileName);
                byte[] zipData = await _httpClient.GetByteArrayAsync(weatherResponse.DownloadUrl);
                // The zip is first written into the cache folder because ZipFile.OpenRead needs a
                // path.
                await File.WriteAllBytesAsync(tempZipPath, zipData);

                // Extract EPW file from ZIP
                string epwFilePath = null;
                using (ZipArchive archive = ZipFile.OpenRead(tempZipPath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Only the first entry ending in ".epw" (any letter case) is extracted,
                        // and its folder path inside the zip is dropped.
                        if (entry.FullName.EndsWith(".epw", StringComparison.OrdinalIgnoreCase))
                        {
                            string epwFileName = Path.GetFileName(entry.FullName);
                            epwFilePath = Path.Combine(Constants.WeatherDataCache, epwFileName);
                            
                            // Delete existing EPW file if it exists (overwrite with newer version)
                            if (File.Exists(epwFilePath))
                            {
                                // ExtractToFile without overwrite throws if the file already
                                // exists, so any old copy is removed first.
                                File.Delete(epwFilePath);
                            }
                            
                            entry.ExtractToFile(epwFilePath);
                            break; // Take the first EPW file found
                        }
                    }
                }

                // Clean up temp zip file
                if (File.Exists(tempZipPath))
                {
                    // If an exception occurs before this point, the zip file stays in the cache
                    // folder.
                    File.Delete(tempZipPath);
                }

                // Return the EPW file path for caching
                return epwFilePath;
            }
            catch (Exception)
            {
                // Every error, network failures included, comes back as null rather than as an
                // exception.
                return null;
            }
        }
    }
}
