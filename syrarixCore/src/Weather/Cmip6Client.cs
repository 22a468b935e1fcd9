/*
 * Downloads a CMIP6 monthly temperature projection for a one-degree tile around a site from the
 * climate data store and returns the path of the resulting NetCDF file. A call first looks for a
 * cached .nc file in a folder named from the scenario and the rounded coordinates. Otherwise it
 * submits a retrieve job, takes the link at once or polls until one appears, streams the file to a
 * temporary name, then either extracts it as a ZIP or renames it to .nc. Job submission, polling
 * and link extraction are shared helpers, used in that order.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using syrarix.Data;

namespace syrarix.Core.Weather;

public class Cmip6Client
{
    private readonly HttpClient _httpClient;
    private const string BaseUrl = "https://cds.climate.copernicus.eu/api/retrieve/v1";

    /// <summary>
    /// Every request carries the API key header; the 60-minute timeout covers long waits on a
    /// single request, such as a large download.
    /// </summary>
    public Cmip6Client(string apiKey)
    {
        _httpClient = new HttpClient();
        _httpClient.DefaultRequestHeaders.Add("PRIVATE-TOKEN", apiKey);
        _httpClient.Timeout = TimeSpan.FromMinutes(60);
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "Syrarix-Weather-Client/1.0");
    }

    /// <summary>
    /// Backwards-compatible overload: downloads the scenario at index 1 of <see cref="ClimateProjectionScenarios"/>.
    /// </summary>
    public async Task<string> DownloadAsync(double lat, double lon, string cacheDirectory, CancellationToken ct = default) =>
        await DownloadAsync(lat, lon, ClimateProjectionScenarios.GetId(1), cacheDirectory, ct);

    /// <summary>
    /// Downloads a specific CMIP6 experiment. <paramref name="experiment"/> is normalized
    /// through <see cref="ClimateProjectionScenarios"/> before use.
    /// </summary>
    public async Task<string> DownloadAsync(double lat, double lon, string experiment, string cacheDirectory, CancellationToken ct = default)
    {
        // Round-trips the experiment through its scenario index, so the id that is sent and cached
        // is the one the scenario table returns for that index.
        experiment = ClimateProjectionScenarios.GetId(ClimateProjectionScenarios.GetIndex(experiment));
        var cacheToken = ClimateProjectionScenarios.GetCacheToken(experiment);
        // Invariant formatting keeps a dot as the decimal separator; F2 rounds, so 40.7128 becomes
        // 40.71 and nearby sites share one cache folder.
        string baseName = FormattableString.Invariant($"CMIP6_{cacheToken}_{lat:F2}_{lon:F2}");
        string targetFolder = Path.Combine(cacheDirectory, baseName);
        string zipPath = Path.Combine(targetFolder, baseName + ".zip");
        
        // 1. CACHE CHECK: If folder exists AND has the NC file, return immediately
        if (Directory.Exists(targetFolder))
        {
            // Any .nc file at the top level of the folder counts as a finished download; its
            // contents are not checked.
            var existingFiles = Directory.GetFiles(targetFolder, "*.nc");
            if (existingFiles.Length > 0)
            {
                return existingFiles[0];
            }
        }

        Directory.CreateDirectory(targetFolder);

        // Request a ±1° tile around the site.
        // Request CDS 'area' order: [north, west, south, east]
        var payload = new
        {
            inputs = new
            {
                origin = "cmip6",
                experiment = experiment,
                domain = "global",
                period = "2015-2100",
                variable = "monthly_temperature",
                bias_adjustment = "no_bias_adjustment",
                area = new[] { lat + 1, lon - 1, lat - 1, lon + 1 }
            }
        };

        ct.ThrowIfCancellationRequested();
        const string requestUrl = "https://cds.climate.copernicus.eu/api/retrieve/v1/processes/multi-origin-c3s-atlas/execution";
        string downloadUrl = await SubmitAndMonitorJob(requestUrl, payload, ct);
        ct.ThrowIfCancellationRequested();

        // The .download extension does not match *.nc, so an interrupted download is never taken
        // as a cache hit.
        var tempPath = Path.Combine(targetFolder, baseName + ".download");
        // ResponseHeadersRead lets the body stream to disk instead of being buffered whole in
        // memory first.
        using (var response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            using (var stream = await response.Content.ReadAsStreamAsync())
            using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
            {
                await stream.CopyToAsync(fileStream, 81920, ct);
            }
        }

        string? finalNcPath = null;

        // CMIP6 data often comes as a ZIP from CDS.
        if (IsZipFile(tempPath))
        {
            // Overwrite replaces a zip left behind by an earlier call.
            File.Move(tempPath, zipPath, true);
            try
            {
                ZipFile.ExtractToDirectory(zipPath, targetFolder, overwriteFiles: true);
            }
            catch (Exception)
            {
                // Drop partly extracted files so they are not taken as a cache, then report the error
                foreach (var partialNc in Directory.GetFiles(targetFolder, "*.nc", SearchOption.AllDirectories))
                    File.Delete(partialNc);
                // Rethrow keeps the original exception and its stack trace.
                throw;
            }
            // A zip that cannot be deleted is left behind; the extracted files stay usable
            try { File.Delete(zipPath); } catch (Exception) { } // Clean up zip
            // Searching subdirectories also finds files the archive placed in nested folders; a
            // null result leads to the exception below.
            finalNcPath = Directory.GetFiles(targetFolder, "*.nc", SearchOption.AllDirectories).FirstOrDefault();
        }
        else
        {
            // Already an NC file (or not a zip)
            var ncPath = Path.Combine(targetFolder, baseName + ".nc");
            File.Move(tempPath, ncPath, true);
            finalNcPath = ncPath;
        }

        // Throws when no .nc file turned up; extraction errors are rethrown above.
        return finalNcPath ?? throw new Exception("CMIP6 download produced no .nc file.");
    }

    /// <summary>
    /// Reads the first four bytes; a file shorter than that, or one that cannot be opened, counts
    /// as not a ZIP and is kept as .nc.
    /// </summary>
    private static bool IsZipFile(string path)
    {
        try
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                if (stream.Length < 4) return false;
                byte[] buffer = new byte[4];
                stream.Read(buffer, 0, 4);
                // ZIP magic number: 50 4B 03 04
                return buffer[0] == 0x50 && buffer[1] == 0x4B && buffer[2] == 0x03 && buffer[3] == 0x04;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Posts the request asking the server to wait up to 60 seconds; HTTP 200 means the result link
    /// is already in the body, while other success codes carry a jobID to poll.
    /// </summary>
    private async Task<string> SubmitAndMonitorJob(string url, object payload, CancellationToken ct)
    {
        var jsonContent = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Content = jsonContent;
        request.Headers.Add("Prefer", "wait=60"); 

        var response = await _httpClient.SendAsync(request, ct);
        string responseText = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
            throw new Exception($"CMIP6 CDS Request Failed [{response.StatusCode}]: {responseText}");

        // A success body that is not JSON makes Parse throw.
        var doc = JsonDocument.Parse(responseText);
        if (response.StatusCode == System.Net.HttpStatusCode.OK)
            return ExtractHref(doc.RootElement) ?? throw new Exception("URL missing in immediate CMIP6 response: " + responseText);

        if (!doc.RootElement.TryGetProperty("jobID", out var jobIdProp))
            throw new Exception("No jobID in CMIP6 response: " + responseText);

        string jobId = jobIdProp.GetString()!;
        return await PollJobUntilComplete(jobId, ct);
    }

    /// <summary>
    /// Polls every 3 seconds until the job reports successful, failed or dismissed; any other
    /// status loops again. Up to 10 request exceptions are tolerated in total, the counter never
    /// resets, and the eleventh is rethrown.
    /// </summary>
    private async Task<string> PollJobUntilComplete(string jobId, CancellationToken ct)
    {
        string monitorUrl = "https://cds.climate.copernicus.eu/api/retrieve/v1/jobs/" + jobId;
        int errorCount = 0;

        while (true)
        {
            await Task.Delay(3000, ct); 
            ct.ThrowIfCancellationRequested();

            HttpResponseMessage res;
            try
            {
                res = await _httpClient.GetAsync(monitorUrl, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation, including the HttpClient timeout's TaskCanceledException, is
                // rethrown at once and is not counted as a transient error.
                throw;
            }
            catch (Exception)
            {
                if (++errorCount > 10) throw;
                continue;
            }

            string jsonContent = await res.Content.ReadAsStringAsync();
            var doc = JsonDocument.Parse(jsonContent);
            var root = doc.RootElement;
            // GetProperty throws when the body has no status field, which ends the poll.
            var status = root.GetProperty("status").GetString();

            if (status == "successful")
            {
                string? directLink = ExtractHref(root);
                if (directLink != null) return directLink;

                // When the job status carries no link, the separate results endpoint is queried
                // once.
                var resultsRes = await _httpClient.GetAsync(monitorUrl + "/results", ct);
                var resContent = await resultsRes.Content.ReadAsStringAsync();
                var resultsDoc = JsonDocument.Parse(resContent);
                return ExtractHref(resultsDoc.RootElement) ?? 
                       throw new Exception("CMIP6 job finished but no asset URL found. Response: " + resContent);
            }

            if (status == "failed" || status == "dismissed")
            {
                var errorMsg = jsonContent;
                // A message property replaces the raw JSON as the error text.
                if (root.TryGetProperty("message", out var msgProp)) errorMsg = msgProp.GetString() ?? "";
                throw new Exception($"CMIP6 job {status}: {errorMsg}");
            }
        }
    }

    /// <summary>
    /// Looks for asset.value.href on the root first, then under a results property.
    /// </summary>
    private string? ExtractHref(JsonElement root)
    {
        if (TryGetLink(root, out var link)) return link;
        if (root.TryGetProperty("results", out var results) && TryGetLink(results, out link)) return link;
        return null;
    }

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
