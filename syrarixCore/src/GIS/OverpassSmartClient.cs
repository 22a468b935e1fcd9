using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace syrarix.Core.GIS
{
    public class OverpassSmartClient
    {
        private static readonly object _lock = new object();
        private static readonly Dictionary<string, (OverpassStatus Status, DateTime CheckedAt)> _statusCache = new Dictionary<string, (OverpassStatus, DateTime)>();
        private static int _rotationCounter = 0;
        private const int SpreadTopN = 3; // How many top servers to rotate within

        private static readonly HttpClient _httpClient;

        static OverpassSmartClient()
        {
            var handler = new HttpClientHandler() { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
            _httpClient = new HttpClient(handler);
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "SyrarixOSMClient");
            // Need long timeout for big queries
            _httpClient.Timeout = TimeSpan.FromSeconds(120);
        }

        /// <summary>
        /// The Overpass servers queried, best first: a setting, pointing at this machine's
        /// site-data server unless changed.
        /// </summary>
        public static List<string> DefaultEndpoints { get; set; } = new List<string> { "http://127.0.0.1:5090/overpass/api" };

        private readonly List<string> _endpoints = new List<string>(DefaultEndpoints);

        /// <summary>
        /// Executes an Overpass query intelligently across available mirrors.
        /// 1. Ensures /status endpoints are fresh.
        /// 2. Moves dead servers to the end of the list.
        /// 3. Balances the top servers using round-robin and latency to avoid 429 bans on "king" servers.
        /// 4. Falls back sequentially on transient errors.
        /// </summary>
        /// <param name="overpassQuery">The Overpass QL string.</param>
        /// <param name="resultValidator">Optional predicate to validate the result string. If returns false, it tries the next server. E.g. `resultString => resultString.Contains("building")`</param>
        /// <param name="ignoreBaseUrl">Optional mirror to exclude (e.g. the one that failed on other adapters to avoid cross-contamination).</param>
        /// <returns>A tuple containing the JSON result string and the base URL that successfully served the response.</returns>
        public async Task<(string result, string baseUrl)> ExecuteQueryWithSmartBalancing(string overpassQuery, Func<string, bool>? resultValidator = null, string? ignoreBaseUrl = null, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            // 1. Maintain statuses (refresh if stale)
            await EnsureStatusesAndRemoveDeadServers();

            List<string> sortedServers;
            int topCount;
            
            lock(_lock)
            {
                // Nothing removes entries from this list here, so this guard only fires if the
                // list starts empty.
                if (_endpoints.Count == 0) throw new Exception("All Overpass mirrors are currently throttled or down.");

                IEnumerable<string> candidates = _endpoints.AsEnumerable();
                // The exclusion applies only when more than one mirror exists, so a single mirror
                // is still tried even if it is the excluded one.
                if (!string.IsNullOrEmpty(ignoreBaseUrl) && _endpoints.Count > 1)
                {
                    candidates = candidates.Where(u => u != ignoreBaseUrl);
                }

                // Sort by Wait Time, then Probe Latency
                sortedServers = candidates
                         .OrderBy(url => GetTier(url)) // custom tier logic
                         .ThenBy(url => _statusCache.TryGetValue(url, out var s) ? (s.Status.WaitTimeSeconds * 10000 + s.Status.ProbeLatencyMs) : 0)
                         .ToList();

                // Tie detection for the top tier
                topCount = 0;
                int minTier = sortedServers.Count > 0 ? GetTier(sortedServers[0]) : 0;
                // Counts how many leading servers share the best tier, so rotation never promotes
                // a worse-tier server into the first slots.
                while(topCount < sortedServers.Count && GetTier(sortedServers[topCount]) == minTier)
                {
                    topCount++;
                }
            }

            // 3. Round-robin rotation among the equally healthy top servers
            int actualSpread = Math.Min(SpreadTopN, topCount);
            if (actualSpread > 1)
            {
                // Masking with int.MaxValue keeps the index non-negative after the shared counter
                // wraps past int.MaxValue; e.g. three top servers give indexes 0, 1, 2, 0 on
                // successive calls.
                int rotationIndex = (Interlocked.Increment(ref _rotationCounter) & int.MaxValue) % actualSpread;
                if (rotationIndex > 0)
                {
                    var topSlice = sortedServers.Take(actualSpread).ToList();
                    // Rotates only the top slice and keeps the rest in sorted order as the
                    // fallback tail; e.g. [A,B,C,D] with index 1 becomes [B,C,A,D].
                    sortedServers = topSlice
                        .Skip(rotationIndex)
                        .Concat(topSlice.Take(rotationIndex))
                        .Concat(sortedServers.Skip(actualSpread))
                        .ToList();
                }
            }

            var errors = new List<string>();

            // 4. Try servers sequentially
            foreach (var baseUrl in sortedServers)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var result = await ExecuteSingleRequest(baseUrl, overpassQuery, resultValidator, ct);
                    return (result, baseUrl);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw; // User cancelled, don't try other servers
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[OverpassSmartClient] Candidate {baseUrl} failed: {ex.Message}");
                    errors.Add($"{baseUrl}: {ex.Message}");
                }
            }

            // Only the first three errors go into the message to keep it short.
            throw new Exception($"All mirrors failed. Errors: {string.Join("; ", errors.Take(3))}...");
        }

        private async Task<string> ExecuteSingleRequest(string baseUrl, string query, Func<string, bool>? resultValidator, CancellationToken ct)
        {
            var url = baseUrl + "/interpreter";
            var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["data"] = query
            });

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The per-attempt cap sits below the 120 s client timeout, so a stalled mirror yields
            // to the next one before the shared client gives up.
            cts.CancelAfter(TimeSpan.FromSeconds(90)); // 90 sec cap per individual mirror attempt

            try
            {
                var response = await _httpClient.PostAsync(url, content, cts.Token);
                if (response.IsSuccessStatusCode)
                {
                    var responseString = await response.Content.ReadAsStringAsync(cts.Token);

                    // Basic checks
                    if (!string.IsNullOrWhiteSpace(responseString) && responseString.TrimStart().StartsWith("<"))
                    {
                        throw new Exception($"Invalid content type (HTML) from {baseUrl}: {responseString.Substring(0, Math.Min(50, responseString.Length))}");
                    }

                    if (resultValidator != null && !resultValidator(responseString))
                    {
                        throw new Exception($"Response failed validation from {baseUrl}");
                    }

                    return responseString;
                }

                 if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                 {
                     throw new Exception($"Rate limit (429) on {baseUrl}");
                 }

                 throw new Exception($"HTTP {response.StatusCode} from {baseUrl}");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Convert parent token cancellation to dedicated OperationCanceledException
                throw new OperationCanceledException(ct);
            }
            catch (TaskCanceledException)
            {
                throw new Exception($"Timeout on {baseUrl}");
            }
        }

        private async Task EnsureStatusesAndRemoveDeadServers()
        {
            bool needsRefresh = false;
            lock (_lock)
            {
                // Refresh statuses if cache is empty or older than 5 mins (300 seconds)
                if (_statusCache.Count == 0 || _statusCache.Values.All(x => (DateTime.Now - x.CheckedAt).TotalSeconds > 300))
                {
                    needsRefresh = true;
                }
            }

            if (!needsRefresh) return;

            List<string> serversCopy;
            // Works on a copy so the probes run outside the lock while the endpoint list stays
            // guarded.
            lock (_lock) { serversCopy = _endpoints.ToList(); }

            var newStatusesTasks = serversCopy.Select(async url =>
            {
                var status = await GetServerStatus(url);
                return (url, status);
            });

            // Probes run in parallel, so a refresh takes about as long as the slowest probe, which
            // is capped at 3 s.
            var results = await Task.WhenAll(newStatusesTasks);

            lock (_lock)
            {
                foreach (var res in results)
                {
                    _statusCache[res.url] = (res.status, DateTime.Now);
                }
            }
        }

        private async Task<OverpassStatus> GetServerStatus(string baseUrl)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // On a failed probe or timeout, the server is marked unavailable with int.MaxValue
                // latency, which puts it in tier 4.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                var statusText = await _httpClient.GetStringAsync(baseUrl + "/status", cts.Token);
                var status = ParseStatus(baseUrl, statusText);
                status.ProbeLatencyMs = (int)sw.ElapsedMilliseconds;
                return status;
            }
            catch
            {
                return new OverpassStatus { BaseUrl = baseUrl, IsAvailable = false, ProbeLatencyMs = int.MaxValue };
            }
        }

        private OverpassStatus ParseStatus(string baseUrl, string statusText)
        {
            var status = new OverpassStatus { BaseUrl = baseUrl, IsAvailable = true };
            
            var slotMatch = Regex.Match(statusText, @"(\d+) slots available now");
            if (slotMatch.Success) status.FreeSlots = int.Parse(slotMatch.Groups[1].Value);

            // If either pattern is missing, FreeSlots or WaitTimeSeconds stays 0, and a zero wait
            // counts as ready in GetTier.
            var waitMatch = Regex.Match(statusText, @"Slot available after: .+, in (\d+) seconds");
            if (waitMatch.Success) status.WaitTimeSeconds = int.Parse(waitMatch.Groups[1].Value);

            return status;
        }

        // Tier order: 1 = ready, 2 = unknown, 3 = long wait, 4 = unavailable
        internal static int GetTier(string url)
        {
            // Reads the shared cache without taking the lock itself, so callers must already hold
            // _lock.
            if (_statusCache.TryGetValue(url, out var entry))
            {
                if (!entry.Status.IsAvailable) return 4;
                // A wait of 5 s or less still counts as ready (tier 1).
                if (entry.Status.WaitTimeSeconds > 5) return 3;
                return 1;
            }
            return 2;
        }

        /// <summary>
        /// Parsed result of a mirror's /status probe; IsAvailable is false only when the probe
        /// failed.
        /// </summary>
        private class OverpassStatus
        {
            public string? BaseUrl { get; set; }
            public bool IsAvailable { get; set; }
            public int FreeSlots { get; set; }
            public int WaitTimeSeconds { get; set; }
            public int ProbeLatencyMs { get; set; }
        }
    }
}
