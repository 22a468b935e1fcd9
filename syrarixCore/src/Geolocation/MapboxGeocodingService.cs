/*
 * Does forward and reverse geocoding. It sends HTTP requests to a Mapbox-style endpoint when an
 * API key is set and to a Photon endpoint otherwise, then turns the GeoJSON replies into
 * GeocodingResult objects. Concurrent identical calls are merged: each public method builds a
 * normalized key and stores a Lazy task under it in a ConcurrentDictionary. The caller that
 * inserted the entry removes it when the task finishes, so only in-flight requests are shared and
 * finished results are not cached. Failures other than cancellation become a default result for
 * search or null for reverse lookups.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net;
using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace syrarix.Core.Geolocation
{
    public class MapboxGeocodingService
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Holds one entry per in-flight search, keyed "search:{normalized query}:{limit}". An
        /// entry exists only until its task completes, whether it succeeds or fails.
        /// </summary>
        private readonly ConcurrentDictionary<string, Lazy<Task<List<GeocodingResult>>>> _searchRequests = new();
        private readonly ConcurrentDictionary<string, Lazy<Task<GeocodingResult?>>> _reverseRequests = new();
        /// <summary>
        /// An empty, null or whitespace-only key sends every request to Photon. The key is read
        /// when a request starts, not when the service is built.
        /// </summary>
        private string _mapboxApiKey = "";

        /// <summary>The Mapbox geocoding service: a setting, pointing at this machine's site-data server unless changed.</summary>
        public static string MapboxBaseAddress { get; set; } = "http://127.0.0.1:5090/mapbox";

        /// <summary>The Photon geocoder used without a Mapbox key: a setting, pointing at this machine's site-data server unless changed.</summary>
        public static string PhotonBaseAddress { get; set; } = "http://127.0.0.1:5090/photon";

        // Fallback to Photon API if no API key is configured
        private bool IsConfigured => !string.IsNullOrWhiteSpace(_mapboxApiKey);

        /// <summary>
        /// The service owns its own HttpClient, and the User-Agent set here goes out on every
        /// request.
        /// </summary>
        public MapboxGeocodingService()
        {
            _httpClient = new HttpClient();
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("syrarix/1.0");
        }

        public string ApiKey
        {
            set
            {
                // Trimming keeps stray spaces out of the access_token query value. A null value
                // stays null, and IsConfigured treats null as not configured.
                _mapboxApiKey = value?.Trim();
            }
        }

        public async Task<List<GeocodingResult>> SearchAsync(string query, int limit = 5, CancellationToken cancellationToken = default)
        {
            // A blank query makes no network call and gets back a one-element list holding the
            // default result.
            if (string.IsNullOrWhiteSpace(query))
                return [GeocodingConstants.DefaultGeocodingResult];
            cancellationToken.ThrowIfCancellationRequested();

            // Example: "  New   York " and "new york" with limit 5 both give the key "search:new
            // york:5" and share one request. The text actually sent is the trimmed query of
            // whichever caller created the entry, so its casing wins.
            var normalizedQuery = NormalizeQuery(query);
            var requestKey = $"search:{normalizedQuery}:{limit}";
            // The factory runs only for the Lazy that wins GetOrAdd. A losing Lazy is thrown away
            // without its Value being read, so no second request starts.
            var request = new Lazy<Task<List<GeocodingResult>>>(
                () => SearchCoreAsync(query.Trim(), limit),
                LazyThreadSafetyMode.ExecutionAndPublication);
            var cachedRequest = _searchRequests.GetOrAdd(requestKey, request);
            var requestTask = cachedRequest.Value;
            // Only the caller that inserted the entry attaches the removal continuation, so each
            // entry gets exactly one remover.
            if (ReferenceEquals(cachedRequest, request))
            {
                // CancellationToken.None makes the removal run on every completion, including
                // faults, even when the inserting caller has given up.
                _ = requestTask.ContinueWith(
                    task => _searchRequests.TryRemove(requestKey, out _),
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }

            // Cancelling stops only this caller's wait. The shared HTTP request never sees the
            // token and keeps running for the other waiters.
            return await requestTask.WaitAsync(cancellationToken);
        }

        /// <summary>
        /// The key is checked when the shared request starts, so changing ApiKey later does not
        /// affect requests already in flight.
        /// </summary>
        private Task<List<GeocodingResult>> SearchCoreAsync(string query, int limit)
        {
            return IsConfigured
                ? MapboxSearchCoreAsync(query, limit)
                : PhotonSearchCoreAsync(query, limit);
        }

        private async Task<List<GeocodingResult>> MapboxSearchCoreAsync(string query, int limit)
        {
            // The query is URL-encoded because it goes into the path segment before ".json".
            var encodedQuery = WebUtility.UrlEncode(query);
            var requestUrl = $"{MapboxBaseAddress}/geocoding/v5/mapbox.places/{encodedQuery}.json?access_token={_mapboxApiKey}&limit={limit}";

            // A language parameter is added only when detection returns a code.
            var languageCode = GeocodingLanguage.DetectFromQuery(query);
            if (languageCode != null)
                requestUrl += $"&language={languageCode}";

            try
            {
                var response = await _httpClient.GetAsync(requestUrl);
                // A non-success status throws here and is turned into the default result below. A
                // successful reply with no features gives an empty list instead.
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync();
                return ParseGeocodingResponse(json);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return [GeocodingConstants.DefaultGeocodingResult];
            }
        }

        public async Task<GeocodingResult?> ReverseGeocodeAsync(double longitude, double latitude, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Coordinates are rounded to five decimals for the key, so 13.4049999 and 13.40500001
            // both become "13.405" and share one request. The request itself sends the first
            // caller's unrounded values.
            var requestKey = $"reverse:{NormalizeCoordinate(longitude)},{NormalizeCoordinate(latitude)}";
            var request = new Lazy<Task<GeocodingResult?>>(
                () => ReverseGeocodeCoreAsync(longitude, latitude),
                LazyThreadSafetyMode.ExecutionAndPublication);
            var cachedRequest = _reverseRequests.GetOrAdd(requestKey, request);
            var requestTask = cachedRequest.Value;
            if (ReferenceEquals(cachedRequest, request))
            {
                _ = requestTask.ContinueWith(
                    task => _reverseRequests.TryRemove(requestKey, out _),
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }

            return await requestTask.WaitAsync(cancellationToken);
        }

        private Task<GeocodingResult?> ReverseGeocodeCoreAsync(double longitude, double latitude)
        {
            return IsConfigured
                ? MapboxReverseCoreAsync(longitude, latitude)
                : PhotonReverseCoreAsync(longitude, latitude);
        }

        private async Task<GeocodingResult?> MapboxReverseCoreAsync(double longitude, double latitude)
        {
            // Invariant formatting keeps the decimal point a period, because a comma would break
            // the "lon,lat" path segment.
            var lon = longitude.ToString(CultureInfo.InvariantCulture);
            var lat = latitude.ToString(CultureInfo.InvariantCulture);
            var requestUrl = $"{MapboxBaseAddress}/geocoding/v5/mapbox.places/{lon},{lat}.json?access_token={_mapboxApiKey}";

            try
            {
                var response = await _httpClient.GetAsync(requestUrl);
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync();
                var results = ParseGeocodingResponse(json);

                // Prefers the first result whose Id contains "place", then "locality", then the
                // first result. Example: ids ["address.1", "locality.2", "place.3"] give place.3.
                // A null Id makes Contains throw, and the catch returns null.
                if (results.Count > 0)
                {
                    var placeResult = results.Where(r => r.Id.Contains("place")).FirstOrDefault();
                    if (placeResult != null)
                        return placeResult;

                    var localityResult = results.Where(r => r.Id.Contains("locality")).FirstOrDefault();
                    if (localityResult != null)
                        return localityResult;

                    return results[0];
                }

                // A reply with no features gives null, the same as a failure.
                return null;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return null;
            }
        }

        // --- Photon fallback: no API key required ---

        private async Task<List<GeocodingResult>> PhotonSearchCoreAsync(string query, int limit)
        {
            var encodedQuery = WebUtility.UrlEncode(query);
            // Photon is always asked for English labels, and no language detection is done here.
            var requestUrl = $"{PhotonBaseAddress}/api/?q={encodedQuery}&limit={limit}&lang=en";

            try
            {
                var response = await _httpClient.GetAsync(requestUrl);
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                // Search labels start with the feature name and then list the city separately.
                return ParsePhotonResponse(json, preferCityLabel: false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return [GeocodingConstants.DefaultGeocodingResult];
            }
        }

        private async Task<GeocodingResult?> PhotonReverseCoreAsync(double longitude, double latitude)
        {
            var lon = longitude.ToString(CultureInfo.InvariantCulture);
            var lat = latitude.ToString(CultureInfo.InvariantCulture);
            // Reverse lookups send no limit; only the first parsed feature is used.
            var requestUrl = $"{PhotonBaseAddress}/reverse?lon={lon}&lat={lat}&lang=en";

            try
            {
                var response = await _httpClient.GetAsync(requestUrl);
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                // For reverse lookups the label starts with the city, falling back to the name.
                var results = ParsePhotonResponse(json, preferCityLabel: true);
                return results.Count > 0 ? results[0] : null;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return null;
            }
        }

        // Parses a Photon GeoJSON body into GeocodingResult entries.
        internal static List<GeocodingResult> ParsePhotonResponse(string json, bool preferCityLabel)
        {
            var results = new List<GeocodingResult>();
            try
            {
                // Parsing uses dynamic access, so an unexpected shape throws at run time. The
                // empty catch then returns whatever was collected so far.
                dynamic? responseData = JsonConvert.DeserializeObject(json);
                if (responseData == null || responseData.features == null)
                    return results;

                foreach (var feature in responseData.features)
                {
                    var properties = feature.properties;
                    if (properties == null) continue;

                    var name = (string?)properties.name;
                    var city = (string?)properties.city;
                    var state = (string?)properties.state;
                    var country = (string?)properties.country;

                    var firstPart = preferCityLabel ? (city ?? name) : name;

                    var parts = new List<string>();
                    // Blank parts and exact duplicates are skipped. Example: name "Paris", city
                    // "Paris", state "Île-de-France", country "France" give "Paris, Île-de-France,
                    // France".
                    void AddPart(string? part) { if (!string.IsNullOrWhiteSpace(part) && !parts.Contains(part)) parts.Add(part); }
                    AddPart(firstPart);
                    // In city-first mode the city is already the first part, or it is null, so it
                    // is not added again.
                    if (!preferCityLabel)
                        AddPart(city);
                    AddPart(state);
                    AddPart(country);

                    // A feature with no usable label at all is dropped.
                    if (parts.Count == 0)
                        continue;

                    // Text is the first part and Context is the rest. A feature missing osm_key
                    // and osm_value gets the Id "place.unknown".
                    var result = new GeocodingResult
                    {
                        PlaceName = string.Join(", ", parts),
                        Id = ((string?)properties.osm_key ?? "place") + "." + ((string?)properties.osm_value ?? "unknown"),
                        Text = parts[0],
                        Context = string.Join(", ", parts.Skip(1)),
                        City = city,
                        Country = country,
                        CountryCode = (string?)properties.countrycode
                    };

                    // GeoJSON orders coordinates longitude first. Without at least two values the
                    // coordinates are left unset.
                    var coordinates = feature.geometry?.coordinates;
                    if (coordinates != null && coordinates.Count >= 2)
                    {
                        result.Longitude = (double)coordinates[0];
                        result.Latitude = (double)coordinates[1];
                    }

                    results.Add(result);
                }
            }
            catch (Exception)
            {
            }
            return results;
        }

        // NormalizeQuery trims whitespace and lowercases the query (invariant) so
        // semantically equivalent queries share a single in-flight entry in _searchRequests.
        private static string NormalizeQuery(string query)
        {
            // Splitting with empty entries removed also collapses runs of spaces, tabs and line
            // breaks into one space, so "a\t\tb" becomes "a b".
            return string.Join(" ", query.Trim().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                .ToLowerInvariant();
        }

        private static string NormalizeCoordinate(double value)
        {
            // Math.Round here uses banker's rounding on exact midpoints, and the invariant culture
            // keeps the key text the same on every machine.
            return Math.Round(value, 5).ToString(CultureInfo.InvariantCulture);
        }

        private List<GeocodingResult> ParseGeocodingResponse(string json)
        {
            var results = new List<GeocodingResult>();
            try
            {
                dynamic? responseData = JsonConvert.DeserializeObject(json);
                if (responseData == null || responseData.features == null)
                    return results;

                foreach (var feature in responseData.features)
                {
                    // Missing place_name, id or text come through as null from the dynamic object.
                    var result = new GeocodingResult
                    {
                        PlaceName = feature.place_name,
                        Id = feature.id,
                        Text = feature.text
                    };

                    // Mapbox's center is [longitude, latitude]. It is skipped when it has fewer
                    // than two values.
                    if (feature.center != null && feature.center.Count >= 2)
                    {
                        result.Longitude = (double)feature.center[0];
                        result.Latitude = (double)feature.center[1];
                    }

                    if (feature.properties != null && feature.properties.address != null)
                    {
                        result.Address = feature.properties.address;
                    }

                    // Every context text is joined in order into Context. Entries with ids
                    // starting "place." set City, and "country." entries set Country and
                    // CountryCode. A later matching entry overwrites an earlier one. Example:
                    // [{place.1, "Berlin"}, {country.2, "Germany", "de"}] give Context "Berlin,
                    // Germany", City "Berlin" and CountryCode "de".
                    if (feature.context != null)
                    {
                        var components = new List<string>();
                        foreach (var cont in feature.context)
                        {
                            if (cont.text != null)
                                components.Add(cont.text.ToString());

                            // A missing id becomes "", so the StartsWith checks below do not
                            // throw.
                            string cont_id = cont.id?.ToString() ?? "";
                            if (cont_id.StartsWith("place."))
                                result.City = cont.text?.ToString();
                            if (cont_id.StartsWith("country."))
                            {
                                result.Country = cont.text?.ToString();
                                if (cont.short_code != null)
                                {
                                    result.CountryCode = cont.short_code.ToString();
                                }
                            }
                        }
                        result.Context = string.Join(", ", components);
                    }

                    results.Add(result);
                }
            }
            catch (Exception)
            {
            }
            // The result can be partial, because a parse error part-way through keeps the features
            // already added.
            return results;
        }
    }
}
