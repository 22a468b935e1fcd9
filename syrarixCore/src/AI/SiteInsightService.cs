/*
 * Turns a project's site inputs into a streamed narrative climate summary plus optional 2050 and
 * 2075 climate analogs, publishing snapshots as they build up. The constructor subscribes to the
 * state provider's change event and starts a first refresh. Each refresh fingerprints the inputs
 * and skips if they are unchanged. Otherwise it clears the current snapshot, cancels any earlier
 * refresh and waits a debounce before prompting the completion delegate. Streamed chunks become
 * throttled partial snapshots, followed by a summary-only snapshot and then a complete one with
 * analogs.
 */
using System.Text;
using syrarix.Core.Weather;
using syrarix.Data;
using syrarix.Data.Interfaces;

namespace syrarix.Core.AI;

/// <summary>
/// Generates narrative site insights from weather / climate data provider.
/// </summary>
public sealed class SiteInsightService : IDisposable
{
    private readonly IAssistantStateProvider _stateProvider;
    /// <summary>
    /// Takes the prompt, an optional per-chunk callback and a token; RefreshAsync uses the callback
    /// for partial output and the awaited result as the summary text.
    /// </summary>
    private readonly Func<string, Action<string>?, CancellationToken, Task<string>> _completionAsync;
    private readonly object _stateLock = new();
    /// <summary>
    /// Belongs to the latest refresh; each new refresh cancels and replaces it under _stateLock, so
    /// older runs stop at their next cancellation check.
    /// </summary>
    private CancellationTokenSource? _refreshCts;
    /// <summary>
    /// Key of the last inputs that started a refresh, used to skip non-forced refreshes whose
    /// inputs have not changed.
    /// </summary>
    private string _lastFingerprint = string.Empty;

    /// <summary>
    /// Debounce window: state changes arriving within 800 ms of each other cancel the earlier
    /// refresh, so only the last one reaches the model.
    /// </summary>
    private const int DebounceMs = 800;
    /// <summary>
    /// Minimum spacing between partial snapshots; chunks arriving at 0, 30 and 80 ms publish at 0
    /// and 80 ms, while the 30 ms chunk is only buffered.
    /// </summary>
    private const int PartialPublishIntervalMs = 75;

    public SiteInsightService(
        IAssistantStateProvider stateProvider,
        Func<string, Action<string>?, CancellationToken, Task<string>> completionAsync)
    {
        _stateProvider = stateProvider;
        _completionAsync = completionAsync;
        _stateProvider.StateChanged += HandleStateChanged;
        // Starts a fire-and-forget refresh so insights are produced before any state change
        // arrives.
        _ = RefreshAsync(force: false);
    }

    public SiteInsightsSnapshot? CurrentInsights { get; private set; }

    public event Action<SiteInsightsSnapshot>? SiteInsightsChanged;

    /// <summary>
    /// Unsubscribes first so no new refresh can start, then cancels any in-flight refresh under the
    /// same lock that refreshes use.
    /// </summary>
    public void Dispose()
    {
        _stateProvider.StateChanged -= HandleStateChanged;
        lock (_stateLock)
        {
            _refreshCts?.Cancel();
            _refreshCts?.Dispose();
            _refreshCts = null;
        }
    }

    private void HandleStateChanged() => _ = RefreshAsync(force: false);

    /// <summary>
    /// When force is true the fingerprint check is bypassed; every caller shown passes false.
    /// </summary>
    private async Task RefreshAsync(bool force)
    {
        var inputs = _stateProvider.GetSiteInputs();
        var fingerprint = BuildFingerprint(inputs);
        if (!force && string.Equals(fingerprint, _lastFingerprint, StringComparison.Ordinal))
        {
            return;
        }

        _lastFingerprint = fingerprint;
        // Publishing null clears CurrentInsights and tells listeners that the previous analysis no
        // longer matches the inputs.
        Publish(null);

        CancellationToken token;
        lock (_stateLock)
        {
            // Cancelling here makes an older refresh abandon its delay or return at one of its
            // IsCancellationRequested checks.
            _refreshCts?.Cancel();
            _refreshCts?.Dispose();
            _refreshCts = new CancellationTokenSource();
            token = _refreshCts.Token;
        }

        try
        {
            await Task.Delay(DebounceMs, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Without daily weather no prompt is built, and the null snapshot published above remains
        // current.
        if (inputs.WeatherData is not { Length: > 0 })
        {
            return;
        }

        try
        {
            var prompt = BuildSummaryPrompt(inputs);
            var streamedSummary = new StringBuilder();
            var lastPartialPublishUtc = DateTime.MinValue;
            var summaryStream = await _completionAsync(
                prompt,
                chunk =>
                {
                    // Chunks from a superseded run are dropped, so its text never appears in a
                    // partial snapshot.
                    if (token.IsCancellationRequested || string.IsNullOrEmpty(chunk))
                    {
                        return;
                    }

                    streamedSummary.Append(chunk);
                    var nowUtc = DateTime.UtcNow;
                    if ((nowUtc - lastPartialPublishUtc).TotalMilliseconds < PartialPublishIntervalMs)
                    {
                        return;
                    }

                    lastPartialPublishUtc = nowUtc;
                    Publish(new SiteInsightsSnapshot(
                        streamedSummary.ToString(),
                        null,
                        null,
                        nowUtc,
                        IsComplete: false));
                },
                token).ConfigureAwait(false);

            // An empty or whitespace model result is replaced by a fixed message rather than
            // published blank.
            var climateSummary = string.IsNullOrWhiteSpace(summaryStream)
                ? "Site analysis is temporarily unavailable. Please try changing the location or design year to refresh the analysis."
                : summaryStream;

            // Checked after the await so that a superseded run cannot overwrite snapshots from the
            // newer run.
            if (token.IsCancellationRequested)
            {
                return;
            }

            // Publishes the finished summary while analogs are still being looked up, still marked
            // incomplete.
            Publish(new SiteInsightsSnapshot(
                climateSummary,
                null,
                null,
                DateTime.UtcNow,
                IsComplete: false));

            ClimateAnalogResult? analog2050 = null;
            ClimateAnalogResult? analog2075 = null;

            // Analogs need both projection series; if either is missing, or no matcher loads, both
            // stay null and the final snapshot carries only the summary.
            if (inputs.Projection2050Data is { Length: > 0 } && inputs.Projection2075Data is { Length: > 0 })
            {
                var matcher = ClimateAnalogMatcher.TryLoadEmbedded();
                if (matcher != null)
                {
                    var project = inputs.Project;
                    analog2050 = matcher.FindAnalog(
                        project.Latitude,
                        project.Longitude,
                        inputs.Projection2050Data,
                        excludeCityName: null);
                    // When a real 2050 analog was found, its city is excluded, so the two horizons
                    // name different cities.
                    analog2075 = matcher.FindAnalog(
                        project.Latitude,
                        project.Longitude,
                        inputs.Projection2075Data,
                        excludeCityName: analog2050 is { NoAnalogExists: false } ? analog2050.CityName : null);
                }
            }

            if (token.IsCancellationRequested)
            {
                return;
            }

            Publish(new SiteInsightsSnapshot(
                climateSummary ?? string.Empty,
                analog2050,
                analog2075,
                DateTime.UtcNow,
                IsComplete: true));
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer location inputs snapshot.
        }
        catch (Exception)
        {
            // Any other failure, such as from the completion delegate or the matcher, ends in a
            // complete snapshot holding the fallback message.
            Publish(new SiteInsightsSnapshot(
                "Site analysis is temporarily unavailable. Please try changing the location or design year to refresh the analysis.",
                null,
                null,
                DateTime.UtcNow,
                IsComplete: true));
        }
    }

    /// <summary>
    /// Updates CurrentInsights and raises the event synchronously on whichever thread the refresh
    /// is running on.
    /// </summary>
    private void Publish(SiteInsightsSnapshot? snapshot)
    {
        CurrentInsights = snapshot;
        SiteInsightsChanged?.Invoke(snapshot!);
    }

    /// <summary>
    /// Latitude 51.50721 and 51.50724 both format as 51.5072 here, so a move that small, or new
    /// data with the same series lengths, produces the same key and no refresh.
    /// </summary>
    private static string BuildFingerprint(SiteInputSnapshot inputs)
        => string.Join(
            "|",
            inputs.Project.Latitude.ToString("F4"),
            inputs.Project.Longitude.ToString("F4"),
            inputs.Project.ProjectionYear,
            inputs.WeatherData?.Length ?? 0,
            inputs.Projection2050Data?.Length ?? 0,
            inputs.Projection2075Data?.Length ?? 0);

    /// <summary>
    /// Builds project context, one line per season that has data, then fixed instructions on the
    /// content and format of the answer.
    /// </summary>
    private static string BuildSummaryPrompt(SiteInputSnapshot inputs)
    {
        var sb = new StringBuilder();
        var project = inputs.Project;
        // Null weather becomes an empty array, which yields no season lines.
        var seasons = BuildSeasonalSummaries(inputs.WeatherData ?? Array.Empty<DailyWeather>(), project.IsSouthernHemisphere);

        sb.AppendLine("You are an expert architectural consultant analyzing site conditions for a building or landscape project.");
        sb.AppendLine();
        sb.AppendLine("Project context:");
        sb.AppendLine($"- Location: {project.LocationName ?? "Unknown"}");
        sb.AppendLine($"- Latitude: {project.Latitude:F4}");
        sb.AppendLine($"- Longitude: {project.Longitude:F4}");
        sb.AppendLine($"- Active design year: {project.ProjectionYear}");
        sb.AppendLine();
        sb.AppendLine("Climate data summary:");
        foreach (var season in seasons)
        {
            sb.AppendLine(season);
        }
        sb.AppendLine();
        sb.AppendLine("Based on this data, provide:\r\n" +
            "1. A brief 2-3 sentence summary of the site's climatic character.\r\n" +
            "2. Exactly 3 actionable design points focused on site-responsive opportunities and risks.\r\n\r\n" +
            "Tone instructions:\r\n" +
            "- Use natural, professional, and engaging language.\r\n" +
            "- Avoid excessive jargon, but keep the advice credible and specific.\r\n" +
            "- Ground the answer in the provided climate facts. Do not be generic.\r\n\r\n" +
            "Format the output exactly as:\r\n" +
            "[Text]\r\n\r\n" +
            "**Key Strategies**:\r\n\r\n" +
            "1. [Point 1]\r\n\r\n" +
            "2. [Point 2]\r\n\r\n" +
            "3. [Point 3]");

        return sb.ToString();
    }

    private static IReadOnlyList<string> BuildSeasonalSummaries(DailyWeather[] weatherData, bool isSouthernHemisphere)
    {
        if (weatherData.Length == 0)
        {
            return Array.Empty<string>();
        }

        string[] seasonOrder = ["Winter", "Spring", "Summer", "Autumn"];
        // Groups days by season name so that each season's statistics are computed across all of
        // its days.
        var grouped = weatherData
            .GroupBy(day => ResolveSeason(day.Date.Month, isSouthernHemisphere))
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);

        var summaries = new List<string>();
        foreach (var season in seasonOrder)
        {
            // Seasons without days are skipped; output always follows the fixed Winter-to-Autumn
            // order whatever the hemisphere.
            if (!grouped.TryGetValue(season, out var days) || days.Length == 0)
            {
                continue;
            }

            var avgTemp = days.Average(day => day.AvgTemp);
            var minTemp = days.Min(day => day.MinTemp);
            var maxTemp = days.Max(day => day.MaxTemp);
            var avgWind = days.Average(day => day.AvgWindSpeed);
            var maxWind = days.Max(day => day.MaxWindSpeed);
            var totalPrecip = days.Sum(day => day.Precipitation);
            var dominantWind = ResolveDominantWind(days.Select(day => day.PredominantWindDirection));

            summaries.Add(
                $"- {season}: Temp {minTemp:F0}°C to {maxTemp:F0}°C (avg {avgTemp:F0}°C). " +
                $"Wind avg {avgWind:F1} m/s, gusts {maxWind:F1} m/s, dominant from {dominantWind}. " +
                $"Precipitation {totalPrecip:F0} mm.");
        }

        return summaries;
    }

    /// <summary>
    /// Maps months by meteorological season: March to May, June to August, September to November,
    /// with December to February as the remainder. The southern hemisphere is shifted by half a
    /// year, so month 7 gives Summer in the north and Winter in the south.
    /// </summary>
    private static string ResolveSeason(int month, bool isSouthernHemisphere)
    {
        if (isSouthernHemisphere)
        {
            if (month is >= 3 and <= 5) return "Autumn";
            if (month is >= 6 and <= 8) return "Winter";
            if (month is >= 9 and <= 11) return "Spring";
            return "Summer";
        }

        if (month is >= 3 and <= 5) return "Spring";
        if (month is >= 6 and <= 8) return "Summer";
        if (month is >= 9 and <= 11) return "Autumn";
        return "Winter";
    }

    /// <summary>
    /// Bins each bearing in degrees into eight 45-degree sectors centred on the compass points and
    /// returns the most frequent one. Bearings 350 and 10 both give N, and 45 gives NE. On a tie,
    /// the sector seen first wins, because GroupBy keeps first-appearance order and
    /// OrderByDescending is stable. Empty input returns N.
    /// </summary>
    private static string ResolveDominantWind(IEnumerable<double> directions)
    {
        return directions
            .Select(direction => direction switch
            {
                >= 337.5 or < 22.5 => "N",
                >= 22.5 and < 67.5 => "NE",
                >= 67.5 and < 112.5 => "E",
                >= 112.5 and < 157.5 => "SE",
                >= 157.5 and < 202.5 => "S",
                >= 202.5 and < 247.5 => "SW",
                >= 247.5 and < 292.5 => "W",
                _ => "NW"
            })
            .GroupBy(value => value)
            .OrderByDescending(group => group.Count())
            .Select(group => group.Key)
            .FirstOrDefault() ?? "N";
    }
}
