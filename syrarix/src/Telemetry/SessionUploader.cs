/*
 * Sends session telemetry as JSON by HTTP POST to Constants.TelemetryURL and keeps a file cache
 * for sessions that fail to send. PrepareSessionDataAsJSON maps a SessionInfo to TelemetryData,
 * whose snake_case names apply because serialization uses System.Text.Json. UploadSessionAsync
 * writes the payload to {SessionId}.json in the cache folder when the POST fails or throws.
 * UploadSessionLocalCacheAsync later posts each cached file and deletes it on success.
 */
using System.IO;
using syrarix.Data;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text.Json.Serialization;


namespace syrarix.Telemetry;

/// <summary>
/// Wire shape of one session record; the JsonPropertyName attributes fix its field names.
/// </summary>
internal class TelemetryData
{
    [JsonPropertyName("session_uuid")]
    public string SessionUuid { get; set; }

    [JsonPropertyName("start_time")]
    public DateTime StartTime { get; set; }

    [JsonPropertyName("end_time")]
    public DateTime EndTime { get; set; }

    [JsonPropertyName("duration_seconds")]
    public int DurationSeconds { get; set; }

    [JsonPropertyName("location_raw")]
    public string LocationRaw { get; set; }

    [JsonPropertyName("country")]
    public string Country { get; set; }

    [JsonPropertyName("city")]
    public string City { get; set; }

    [JsonPropertyName("interactions")]
    public Dictionary<string, int> Interactions { get; set; }

    [JsonPropertyName("ai_token_usage")]
    public List<AiTokenUsageSummary> AiTokenUsage { get; set; }

    [JsonPropertyName("plugin_version")]
    public string PluginVersion { get; set; }

    [JsonPropertyName("rhino_version")]
    public string RhinoVersion { get; set; }

    [JsonPropertyName("user_email")]
    public string UserEmail { get; set; }

    [JsonPropertyName("license_id")]
    public string LicenseId { get; set; }

    [JsonPropertyName("license_type")]
    public string LicenseType { get; set; }

    [JsonPropertyName("hardware_id")]
    public string HardwareId { get; set; }
}

public static class SessionUploader
{
    /// <summary>
    /// One HttpClient shared by every upload in the process.
    /// </summary>
    private static readonly HttpClient _client = new HttpClient();

    public static string PrepareSessionDataAsJSON(SessionInfo session)
    {

        // Identity fields become empty strings when null. Location fields and collections pass
        // through unchanged, so they can serialize as null.
        var telemetryData = new TelemetryData
        {
            SessionUuid = session.SessionId.ToString(),
            StartTime = session.StartTime,
            EndTime = session.EndTime,
            DurationSeconds = session.DurationSeconds,
            LocationRaw = session.Location,
            Country = session.Country,
            City = session.City,
            Interactions = session.Interactions,
            AiTokenUsage = session.AiTokenUsage,
            PluginVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3),
            RhinoVersion = Rhino.RhinoApp.Version.ToString(),
            UserEmail = session.UserEmail ?? string.Empty,
            LicenseId = session.LicenseId ?? string.Empty,
            LicenseType = session.LicenseType ?? string.Empty,
            HardwareId = session.HardwareId ?? string.Empty
        };

        return System.Text.Json.JsonSerializer.Serialize(telemetryData);
    }

    /// <summary>
    /// Upload the session data to the server.
    /// </summary>
    public static async Task UploadSessionAsync(SessionInfo session)
    {
        // The JSON is built before the try, so the same text is both posted and cached on failure.
        var jsonSessionData = PrepareSessionDataAsJSON(session);

        try
        {
            using var content = new StringContent(jsonSessionData, System.Text.Encoding.UTF8, "application/json");
            var response = await _client.PostAsync(Constants.TelemetryURL, content);

            // A non-success status is logged with the response body, and the payload is cached for
            // a later resend.
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                Rhino.RhinoApp.WriteLine($"Telemetry upload failed: {response.StatusCode} - {body}");
                // The file is named after the session id, so caching the same session again
                // overwrites its earlier file.
                var path = Path.Combine(Constants.SessionLocalCachePath, $"{session.SessionId}.json");
                File.WriteAllText(path, jsonSessionData);
            }
        }
        catch (Exception)
        {
            // Network or other exceptions also cache the payload.
            var path = Path.Combine(Constants.SessionLocalCachePath, $"{session.SessionId}.json");
            File.WriteAllText(path, jsonSessionData);
        }
    }

    /// <summary>
    /// Yields each .json file in the cache folder with its full text, reading lazily as the caller
    /// enumerates.
    /// </summary>
    private static IEnumerable<(string file, string jsonPayload)> GetEntireLocalCache()
    {
        var files = Directory.GetFiles(Constants.SessionLocalCachePath, "*.json");
        foreach (var file in files)
        {
            var jsonPayload = File.ReadAllText(file);
            yield return (file, jsonPayload);
        }
    }

    public static async Task UploadSessionLocalCacheAsync()
    {
        // ToList reads every cached file before the first POST.
        var files = GetEntireLocalCache().ToList();

        foreach (var (file, jsonPayload) in files)
        {
            try
            {
                using var content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json");
                var response = await _client.PostAsync(Constants.TelemetryURL, content);

                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        // Only a successful POST deletes the file. If deletion fails, the failure
                        // is logged and the file stays, so it is sent again next time.
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        Rhino.RhinoApp.WriteLine("Failed to delete cache file: " + ex.Message);
                    }
                }
                else
                {
                    // The first rejected or failed post stops the loop, leaving that file and all
                    // later ones cached.
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }
        }
    }
}
