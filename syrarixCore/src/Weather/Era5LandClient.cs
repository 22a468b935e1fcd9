/*
 * Downloads an ERA5-Land point time series as CSV from the climate data store and returns the
 * folder holding the extracted files. The cache folder is named from the date range and the
 * rounded coordinates, and any .csv already in it skips the request. Otherwise the job is
 * submitted, the immediate link is taken or the job is polled, and the archive is streamed to a
 * temporary file, renamed, extracted and deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.IO.Compression;

namespace syrarix.Core.Weather;

public class Era5LandClient
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// The climate data store's retrieve API; a setting of the host points it elsewhere.
    /// </summary>
    public static string BaseAddress { get; set; } = "https://cds.climate.copernicus.eu/api/retrieve/v1";

    /// <summary>
    /// Each request sends the API key header; the 60-minute timeout applies to every single
    /// request, including the download.
    /// </summary>
    public Era5LandClient(string apiKey)
    {
        _httpClient = new HttpClient();
        _httpClient.DefaultRequestHeaders.Add("PRIVATE-TOKEN", apiKey);
        _httpClient.Timeout = TimeSpan.FromMinutes(60);
        // Identify ourselves to be polite
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "Syrarix-Weather-Client/1.0");
    }

    public async Task<string> DownloadAsync(double lat, double lon, DateTime start, DateTime end, string[] variables, string rootOutputFolder)
    {
        // Split any comma- or space-separated entries and drop duplicates
        var cleanVariables = variables
            .SelectMany(v => v.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            .Distinct()
            .ToArray();

        // Invariant culture keeps dots in the coordinates; F2 rounds them, so 51.4779 becomes
        // 51.48 and close sites share a folder.
        string folderSuffix = FormattableString.Invariant($"ERA5_Land_{start:yyyyMMdd}-{end:yyyyMMdd}_{lat:F2}_{lon:F2}");
        string targetFolder = Path.Combine(rootOutputFolder, folderSuffix);
        string zipPath = Path.Combine(targetFolder, folderSuffix + ".zip");
        
        // CACHE CHECK: If folder exists AND has the CSV content, return immediately
        if (Directory.Exists(targetFolder))
        {
            var existingFiles = Directory.GetFiles(targetFolder);
            if (existingFiles.Length > 0)
            {
                // A folder holding only non-CSV files, such as a zip left by a failed extraction,
                // is not a cache hit and is downloaded again.
                if (existingFiles.Any(f => f.EndsWith(".csv")))
                {
                    return targetFolder;
                }
            }
        }

        Directory.CreateDirectory(targetFolder);

        // Start and end dates form one range string inside a single-element date array.
        string dateRange = $"{start:yyyy-MM-dd}/{end:yyyy-MM-dd}";

        // The @ prefix makes data_format a verbatim identifier, and the serializer writes it as
        // data_format.
        var payload = new
        {
            inputs = new
            {
                variable = cleanVariables,
                location = new { latitude = lat, longitude = lon },
                date = new[] { dateRange },
                @data_format = "csv"
            }
        };

        // BaseAddress is read on each call, so changing it affects later downloads.
        string requestUrl = BaseAddress + "/processes/reanalysis-era5-land-timeseries/execution";
        string downloadUrl = await SubmitAndMonitorJob(requestUrl, payload);
        
        // Writing to .tmp and then moving means zipPath appears only after the full body has been
        // copied.
        string tempPath = zipPath + ".tmp";
        using (var stream = await _httpClient.GetStreamAsync(downloadUrl))
        using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
        {
            await stream.CopyToAsync(fileStream);
        }
        File.Move(tempPath, zipPath, true);

        try
        {
            ZipFile.ExtractToDirectory(zipPath, targetFolder, overwriteFiles: true);
            File.Delete(zipPath); // CLEANUP: This is the ONLY deletion point
        }
        catch (Exception ex)
        {
            // The wrapping exception keeps the original as its inner exception; the zip stays on
            // disk when extraction or deletion fails.
            throw new Exception($"Failed to extract/delete zip: {ex.Message}", ex);
        }

        return targetFolder;
    }

    private async Task<string> SubmitAndMonitorJob(string url, object payload)
    {
        var jsonContent = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

        var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Content = jsonContent;
        request.Headers.Add("Prefer", "wait=60");

        var response = await _httpClient.SendAsync(request);
        string responseText = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
            throw new Exception($"CDS Request Failed [{response.StatusCode}]: {responseText}");

        var doc = JsonDocument.Parse(responseText);
        
        // Handle "Instant" success (HTTP 200)
        if (response.StatusCode == System.Net.HttpStatusCode.OK)
        {
            return ExtractHref(doc.RootElement) ?? throw new Exception("URL missing in immediate response");
        }

        // Handle Polling (HTTP 201/202)
        var jobId = doc.RootElement.GetProperty("jobID").GetString();
        return await PollJobUntilComplete(jobId!);
    }

    /// <summary>
    /// Polls every 2 seconds until a final status; statuses other than successful, failed or
    /// dismissed loop again. Up to 5 failed requests of any kind are tolerated in total, and the
    /// sixth is rethrown.
    /// </summary>
    private async Task<string> PollJobUntilComplete(string jobId)
    {
        string monitorUrl = BaseAddress + "/jobs/" + jobId;
        int errorCount = 0;

        while (true)
        {
            await Task.Delay(2000);

            HttpResponseMessage res;
            try
            {
                res = await _httpClient.GetAsync(monitorUrl);
            }
            catch
            {
                if (++errorCount > 5) throw;
                continue;
            }

            string jsonContent = await res.Content.ReadAsStringAsync();
            var doc = JsonDocument.Parse(jsonContent);
            var root = doc.RootElement;
            // A body without a status field makes GetProperty throw, which ends polling.
            var status = root.GetProperty("status").GetString();

            if (status == "successful")
            {
                // Direct link check
                string? directLink = ExtractHref(root);
                if (directLink != null) return directLink;

                // Sub-request check (Results might be in a different endpoint)
                var resultsRes = await _httpClient.GetAsync(monitorUrl + "/results");
                // When the job status carries no link, the results endpoint is read once.
                var resultsDoc = JsonDocument.Parse(await resultsRes.Content.ReadAsStringAsync());
                return ExtractHref(resultsDoc.RootElement) ?? throw new Exception("Job finished but no asset found.");
            }

            if (status == "failed" || status == "dismissed")
            {
                // Used only when the failed job has no message property.
                string errorMessage = "Unknown error";
                if (root.TryGetProperty("message", out var errProp))
                    errorMessage = errProp.GetString()!;
                
                throw new Exception($"Job failed: {errorMessage}");
            }
        }
    }

    private string? ExtractHref(JsonElement root)
    {
        // 1. Try getting from "asset"
        if (TryGetLink(root, out var link)) return link;

        // 2. Try getting from "results"
        if (root.TryGetProperty("results", out var results))
        {
            if (TryGetLink(results, out link)) return link;
        }

        return null;
    }

    /// <summary>
    /// Returns true only when the path asset.value.href exists; the link is that property's string
    /// value.
    /// </summary>
    private bool TryGetLink(JsonElement obj, out string? link)
    {
        link = null;
        if (obj.TryGetProperty("asset", out var asset) &&
            asset.TryGetProperty("value", out var val) &&
            val.TryGetProperty("href", out var href))
        {
            link = href.GetString();
            return true;
        }
        return false;
    }
}
