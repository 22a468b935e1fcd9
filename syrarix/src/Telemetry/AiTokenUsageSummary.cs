/*
 * Holds one session's summed token counts for a single purpose, channel and model.
 * AiTokenUsageLogger creates one per key, adds each call's usage into it and hands out
 * field-by-field copies as snapshots. The JsonPropertyName attributes fix the snake_case keys the
 * serialized telemetry carries.
 */
using System.Text.Json.Serialization;

namespace syrarix.Telemetry;

/// <summary>
/// The assistant's token usage of one session for one purpose, channel and model, as the session
/// telemetry reports it.
/// </summary>
public class AiTokenUsageSummary
{
    [JsonPropertyName("purpose")]
    public string Purpose { get; set; }

    [JsonPropertyName("channel")]
    public string Channel { get; set; }

    [JsonPropertyName("model")]
    public string Model { get; set; }

    /// <summary>
    /// Raised by one for each logged call that reported usage; the token fields are long because
    /// they sum every such call.
    /// </summary>
    [JsonPropertyName("request_count")]
    public int RequestCount { get; set; }

    [JsonPropertyName("prompt_tokens")]
    public long PromptTokens { get; set; }

    [JsonPropertyName("cached_content_tokens")]
    public long CachedContentTokens { get; set; }

    [JsonPropertyName("candidates_tokens")]
    public long CandidatesTokens { get; set; }

    [JsonPropertyName("response_tokens")]
    public long ResponseTokens { get; set; }

    [JsonPropertyName("tool_use_prompt_tokens")]
    public long ToolUsePromptTokens { get; set; }

    [JsonPropertyName("thoughts_tokens")]
    public long ThoughtsTokens { get; set; }

    [JsonPropertyName("total_tokens")]
    public long TotalTokens { get; set; }
}
