/*
 * Turns a JSON token-usage object into an immutable snapshot of counters and per-modality token
 * maps, and computes the growth between two snapshots. TryParse reads each field under a camelCase
 * name or a snake_case alias through ReadInt and ReadModalityDetails, clamping negative numbers to
 * zero. DeltaFrom subtracts an earlier snapshot field by field with PositiveDelta and DeltaMap, so
 * a counter that went down yields zero rather than a negative value. All modality maps built here
 * use case-insensitive keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace syrarix.Core.AI;

public sealed record AiTokenUsageSnapshot(
    int PromptTokenCount,
    int CachedContentTokenCount,
    int CandidatesTokenCount,
    int ResponseTokenCount,
    int ToolUsePromptTokenCount,
    int ThoughtsTokenCount,
    int TotalTokenCount,
    IReadOnlyDictionary<string, int> PromptTokensByModality,
    IReadOnlyDictionary<string, int> CacheTokensByModality,
    IReadOnlyDictionary<string, int> CandidatesTokensByModality,
    IReadOnlyDictionary<string, int> ResponseTokensByModality,
    IReadOnlyDictionary<string, int> ToolUsePromptTokensByModality)
{
    /// <summary>
    /// Shared all-zero snapshot whose HasAnyTokens is false; TryParse assigns it to the out
    /// parameter before any check.
    /// </summary>
    public static AiTokenUsageSnapshot Empty { get; } = new(
        0,
        0,
        0,
        0,
        0,
        0,
        0,
        EmptyMap(),
        EmptyMap(),
        EmptyMap(),
        EmptyMap(),
        EmptyMap());

    /// <summary>
    /// True if any scalar counter or any modality map value is positive; negative or zero entries
    /// count as nothing.
    /// </summary>
    public bool HasAnyTokens => PromptTokenCount > 0
        || CachedContentTokenCount > 0
        || CandidatesTokenCount > 0
        || ResponseTokenCount > 0
        || ToolUsePromptTokenCount > 0
        || ThoughtsTokenCount > 0
        || TotalTokenCount > 0
        || PromptTokensByModality.Values.Any(value => value > 0)
        || CacheTokensByModality.Values.Any(value => value > 0)
        || CandidatesTokensByModality.Values.Any(value => value > 0)
        || ResponseTokensByModality.Values.Any(value => value > 0)
        || ToolUsePromptTokensByModality.Values.Any(value => value > 0);

    public static bool TryParse(JsonElement element, out AiTokenUsageSnapshot usage)
    {
        // Assigned first so the out value is defined even when the element is not an object.
        usage = Empty;
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        usage = new AiTokenUsageSnapshot(
            ReadInt(element, "promptTokenCount", "prompt_token_count"),
            ReadInt(element, "cachedContentTokenCount", "cached_content_token_count"),
            ReadInt(element, "candidatesTokenCount", "candidates_token_count"),
            ReadInt(element, "responseTokenCount", "response_token_count"),
            ReadInt(element, "toolUsePromptTokenCount", "tool_use_prompt_token_count"),
            ReadInt(element, "thoughtsTokenCount", "thoughts_token_count"),
            ReadInt(element, "totalTokenCount", "total_token_count"),
            ReadModalityDetails(element, "promptTokensDetails", "prompt_tokens_details"),
            ReadModalityDetails(element, "cacheTokensDetails", "cache_tokens_details"),
            ReadModalityDetails(element, "candidatesTokensDetails", "candidates_tokens_details"),
            ReadModalityDetails(element, "responseTokensDetails", "response_tokens_details"),
            ReadModalityDetails(element, "toolUsePromptTokensDetails", "tool_use_prompt_tokens_details"));
        // An object with no positive counts returns false, yet usage still holds the freshly
        // parsed all-zero snapshot rather than Empty.
        return usage.HasAnyTokens;
    }

    /// <summary>
    /// A null previous returns this same instance, so the first snapshot counts as its own delta.
    /// </summary>
    public AiTokenUsageSnapshot DeltaFrom(AiTokenUsageSnapshot? previous)
    {
        if (previous == null)
        {
            return this;
        }

        return new AiTokenUsageSnapshot(
            PositiveDelta(PromptTokenCount, previous.PromptTokenCount),
            PositiveDelta(CachedContentTokenCount, previous.CachedContentTokenCount),
            PositiveDelta(CandidatesTokenCount, previous.CandidatesTokenCount),
            PositiveDelta(ResponseTokenCount, previous.ResponseTokenCount),
            PositiveDelta(ToolUsePromptTokenCount, previous.ToolUsePromptTokenCount),
            PositiveDelta(ThoughtsTokenCount, previous.ThoughtsTokenCount),
            PositiveDelta(TotalTokenCount, previous.TotalTokenCount),
            DeltaMap(PromptTokensByModality, previous.PromptTokensByModality),
            DeltaMap(CacheTokensByModality, previous.CacheTokensByModality),
            DeltaMap(CandidatesTokensByModality, previous.CandidatesTokensByModality),
            DeltaMap(ResponseTokensByModality, previous.ResponseTokensByModality),
            DeltaMap(ToolUsePromptTokensByModality, previous.ToolUsePromptTokensByModality));
    }

    /// <summary>
    /// For example, current 120 and previous 100 give 20, while current 80 and previous 100 give 0,
    /// not -20.
    /// </summary>
    private static int PositiveDelta(int current, int previous)
        => Math.Max(0, current - previous);

    /// <summary>
    /// Only keys in current are kept: a key missing from previous gets a prior of zero, and a key
    /// found only in previous is dropped. With current TEXT 50, IMAGE 10 and previous TEXT 30, the
    /// result is TEXT 20, IMAGE 10; a zero delta leaves the key out.
    /// </summary>
    private static Dictionary<string, int> DeltaMap(
        IReadOnlyDictionary<string, int> current,
        IReadOnlyDictionary<string, int> previous)
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (modality, value) in current)
        {
            previous.TryGetValue(modality, out var priorValue);
            var delta = PositiveDelta(value, priorValue);
            if (delta > 0)
            {
                result[modality] = delta;
            }
        }

        return result;
    }

    /// <summary>
    /// Tries the names in order and returns the first one that holds a number fitting in an Int32.
    /// A fractional or out-of-range number falls through to the next name, and the result is 0 if
    /// none matches.
    /// </summary>
    private static int ReadInt(JsonElement element, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            if (element.TryGetProperty(propertyName, out var property) &&
                property.ValueKind == JsonValueKind.Number &&
                property.TryGetInt32(out var value))
            {
                return Math.Max(0, value);
            }
        }

        return 0;
    }

    private static IReadOnlyDictionary<string, int> ReadModalityDetails(JsonElement element, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            // Only the first alias whose value is an array is read; once it is found, later
            // aliases are ignored even if the array yields nothing.
            if (!element.TryGetProperty(propertyName, out var details) ||
                details.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var detail in details.EnumerateArray())
            {
                if (detail.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // Trimming and upper-casing make " text " and "TEXT" the same key; entries without
                // a string modality are skipped.
                var modality = ReadString(detail, "modality")?.Trim().ToUpperInvariant() ?? string.Empty;
                var tokenCount = ReadInt(detail, "tokenCount", "token_count");
                if (string.IsNullOrWhiteSpace(modality) || tokenCount <= 0)
                {
                    continue;
                }

                // Repeated modalities in one array are added together.
                result[modality] = result.TryGetValue(modality, out var current)
                    ? current + tokenCount
                    : tokenCount;
            }

            return result;
        }

        // Reached only when no alias names an array.
        return EmptyMap();
    }

    /// <summary>
    /// Returns null when the property is absent or not a JSON string.
    /// </summary>
    private static string? ReadString(JsonElement element, string propertyName)
        => element.TryGetProperty(propertyName, out var property) &&
           property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;

    /// <summary>
    /// Builds a new case-insensitive dictionary on each call, so no two snapshots share one map.
    /// </summary>
    private static Dictionary<string, int> EmptyMap()
        => new(StringComparer.OrdinalIgnoreCase);
}
