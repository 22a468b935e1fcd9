using syrarix.Core.AI;

namespace syrarix.Telemetry;

/// <summary>
/// Sums the token usage the assistant reports per call into one summary per purpose, channel and
/// model; the session monitor takes a snapshot when the session ends and resets it.
/// </summary>
internal sealed class AiTokenUsageLogger
{
    public static AiTokenUsageLogger Instance { get; } = new AiTokenUsageLogger();

    readonly object _lock = new object();
    readonly Dictionary<(string Purpose, string Channel, string Model), AiTokenUsageSummary> _summaries = new();

    public void Log(AiTokenUsageEvent usageEvent)
    {
        if (usageEvent?.Usage == null)
            return;

        var usage = usageEvent.Usage;
        var key = (usageEvent.Purpose ?? string.Empty, usageEvent.Channel ?? string.Empty, usageEvent.Model ?? string.Empty);
        lock (_lock)
        {
            if (!_summaries.TryGetValue(key, out var summary))
            {
                summary = new AiTokenUsageSummary { Purpose = key.Item1, Channel = key.Item2, Model = key.Item3 };
                _summaries[key] = summary;
            }

            summary.RequestCount++;
            summary.PromptTokens += usage.PromptTokenCount;
            summary.CachedContentTokens += usage.CachedContentTokenCount;
            summary.CandidatesTokens += usage.CandidatesTokenCount;
            summary.ResponseTokens += usage.ResponseTokenCount;
            summary.ToolUsePromptTokens += usage.ToolUsePromptTokenCount;
            summary.ThoughtsTokens += usage.ThoughtsTokenCount;
            summary.TotalTokens += usage.TotalTokenCount;
        }
    }

    public void Reset()
    {
        lock (_lock)
            _summaries.Clear();
    }

    /// <summary>
    /// Copies, so later calls do not change a snapshot already handed to the uploader.
    /// </summary>
    public List<AiTokenUsageSummary> GetSnapshot()
    {
        lock (_lock)
        {
            return _summaries.Values.Select(s => new AiTokenUsageSummary
            {
                Purpose = s.Purpose,
                Channel = s.Channel,
                Model = s.Model,
                RequestCount = s.RequestCount,
                PromptTokens = s.PromptTokens,
                CachedContentTokens = s.CachedContentTokens,
                CandidatesTokens = s.CandidatesTokens,
                ResponseTokens = s.ResponseTokens,
                ToolUsePromptTokens = s.ToolUsePromptTokens,
                ThoughtsTokens = s.ThoughtsTokens,
                TotalTokens = s.TotalTokens,
            }).ToList();
        }
    }
}
