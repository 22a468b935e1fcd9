/*
 * Every request goes through GenerateContentAsync. It asks the options' token provider for a model
 * id and access token, builds the JSON body from the caller's content entries, posts it to the
 * streaming endpoint and folds the event stream into a GeminiGenerateResponse. The static helpers
 * build the user text and function-response entries that a caller appends to the history next to
 * the returned ModelContent, and CreateSession hands this runtime to a session. Token usage is
 * reported through the options' callback once the stream ends. One HttpClient is shared by all
 * instances.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using syrarix.Data.Interfaces;

namespace syrarix.Core.AI;

/// <summary>
/// The text side of the assistant: sends Gemini-style content lists to the model service named by
/// <see cref="AssistantServiceOptions.ServiceAddress"/> and reads the streamed reply (server-sent
/// events) into text, function calls and the model's own content entry for the history.
/// </summary>
internal sealed class ChatRuntime
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    internal ChatRuntime(AssistantKnowledgeBroker knowledgeBroker, AssistantServiceOptions options, AssistantConversationContext conversationContext)
    {
        KnowledgeBroker = knowledgeBroker;
        Options = options;
        ConversationContext = conversationContext;
    }

    public AssistantKnowledgeBroker KnowledgeBroker { get; }

    public AssistantServiceOptions Options { get; }

    public AssistantConversationContext ConversationContext { get; }

    public IAIChatSession CreateSession() => new AssistantChatSession(this);

    public Task<string> GetCompletionAsync(string prompt, CancellationToken cancellationToken) =>
        GetCompletionAsync(prompt, null, cancellationToken);

    /// <summary>
    /// One stateless prompt without tools or system instruction; chunks stream to
    /// <paramref name="onPartialTextReceived"/> and the whole text is returned.
    /// </summary>
    public async Task<string> GetCompletionAsync(string prompt, Action<string>? onPartialTextReceived, CancellationToken cancellationToken)
    {
        // The prompt goes out as a single user entry with a fixed temperature of 1 and the chat
        // thinking level, tagged with the insights purpose.
        var response = await GenerateContentAsync(
            AiTextPurpose.InsightsText,
            new object[] { CreateTextContent("user", prompt) },
            useTools: false,
            systemInstruction: null,
            temperature: 1f,
            thinkingLevel: Options.ChatThinkingLevel,
            ct: cancellationToken,
            onPartialTextReceived: onPartialTextReceived).ConfigureAwait(false);
        return response.Text;
    }

    internal async Task<GeminiGenerateResponse> GenerateContentAsync(
        AiTextPurpose purpose,
        IReadOnlyList<object> contents,
        bool useTools,
        string? systemInstruction,
        float temperature,
        string? thinkingLevel,
        CancellationToken ct,
        Action<string>? onPartialTextReceived = null)
    {
        // Checked before any network work; without a provider no request can be authorised.
        if (Options.TextAccessTokenProvider is null)
        {
            throw new InvalidOperationException("AI text access token provider is not configured.");
        }

        var token = await Options.TextAccessTokenProvider(purpose, false, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token.ModelId))
        {
            throw new InvalidOperationException("AI text token response did not include a model.");
        }

        string modelId = token.ModelId.Trim();
        // Dropped case-insensitively so the path is not doubled: a model id "models/abc" becomes
        // "abc".
        if (modelId.StartsWith("models/", StringComparison.OrdinalIgnoreCase))
        {
            modelId = modelId["models/".Length..];
        }

        var generationConfig = new Dictionary<string, object> { ["temperature"] = temperature };
        // Serialized as a thinkingConfig object holding thinkingLevel; left out entirely when no
        // level is given.
        if (!string.IsNullOrWhiteSpace(thinkingLevel))
        {
            generationConfig["thinkingConfig"] = new { thinkingLevel };
        }

        var body = new Dictionary<string, object>
        {
            ["contents"] = contents,
            ["generationConfig"] = generationConfig
        };
        if (!string.IsNullOrWhiteSpace(systemInstruction))
        {
            body["systemInstruction"] = new { parts = new[] { new { text = systemInstruction } } };
        }

        // Each broker tool definition contributes its function's name, description and parameters
        // to one functionDeclarations list inside a single tools entry.
        if (useTools)
        {
            var declarations = KnowledgeBroker.ToolDefinitions.Select(t => new
            {
                name = t.function.name,
                description = t.function.description,
                parameters = t.function.parameters
            }).ToArray();
            body["tools"] = new object[] { new { functionDeclarations = declarations } };
        }

        // The trailing slash is trimmed so the path joins with exactly one slash. The model id is
        // escaped for the path, and alt=sse asks for server-sent events.
        string url = Options.ServiceAddress.ToString().TrimEnd('/') + "/v1beta/models/" + Uri.EscapeDataString(modelId) + ":streamGenerateContent?alt=sse";
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
        // The project header is added only when the token names a project.
        if (!string.IsNullOrWhiteSpace(token.ProjectId))
        {
            request.Headers.Add("x-goog-user-project", token.ProjectId);
        }

        // ResponseHeadersRead returns once the headers arrive, so parts can be read and forwarded
        // while the reply is still being generated.
        using var httpResponse = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!httpResponse.IsSuccessStatusCode)
        {
            // The status code and the service's error message, or the raw body, go into the
            // exception.
            string error = await httpResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new InvalidOperationException($"AI request failed ({(int)httpResponse.StatusCode}): {ReadErrorMessage(error)}");
        }

        var text = new StringBuilder();
        var modelParts = new List<JsonElement>();
        var functionCalls = new List<GeminiFunctionCall>();
        AiTokenUsageSnapshot? usage = null;

        using var stream = await httpResponse.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        string? line;
        while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) != null)
        {
            // Each event is one "data:" line holding a partial GenerateContentResponse.
            if (!line.StartsWith("data:", StringComparison.Ordinal))
            {
                continue;
            }

            // line[5..] drops the data: prefix; a line that is not valid JSON makes Parse throw
            // out of this method.
            using var chunk = JsonDocument.Parse(line[5..].Trim());
            if (chunk.RootElement.TryGetProperty("usageMetadata", out var metadata) &&
                AiTokenUsageSnapshot.TryParse(metadata, out var chunkUsage))
            {
                // Later chunks overwrite earlier ones, so the last usageMetadata in the stream is
                // the one reported.
                usage = chunkUsage;
            }

            // Only the first candidate is read; chunks without parts are skipped.
            if (!chunk.RootElement.TryGetProperty("candidates", out var candidates) ||
                candidates.ValueKind != JsonValueKind.Array || candidates.GetArrayLength() == 0 ||
                !candidates[0].TryGetProperty("content", out var content) ||
                !content.TryGetProperty("parts", out var parts))
            {
                continue;
            }

            foreach (var part in parts.EnumerateArray())
            {
                // Thought summaries are neither shown nor sent back; every other part, with its
                // thought signature, is kept for the history.
                if (part.TryGetProperty("thought", out var thought) && thought.ValueKind == JsonValueKind.True)
                {
                    continue;
                }

                // Cloned because the element belongs to the chunk's JsonDocument, which is
                // disposed at the end of this loop iteration.
                modelParts.Add(part.Clone());
                if (part.TryGetProperty("text", out var textElement))
                {
                    string chunkText = textElement.GetString() ?? string.Empty;
                    text.Append(chunkText);
                    // Empty text parts are not forwarded to the callback.
                    if (chunkText.Length > 0)
                    {
                        onPartialTextReceived?.Invoke(chunkText);
                    }
                }

                if (part.TryGetProperty("functionCall", out var call))
                {
                    // A missing name or id becomes an empty string, and missing args become "{}".
                    functionCalls.Add(new GeminiFunctionCall(
                        call.TryGetProperty("name", out var name) ? name.GetString() ?? string.Empty : string.Empty,
                        call.TryGetProperty("id", out var id) ? id.GetString() ?? string.Empty : string.Empty,
                        call.TryGetProperty("args", out var args) ? args.GetRawText() : "{}"));
                }
            }
        }

        // Reported only when some token count is present; any purpose other than ChatText is
        // labelled insights_text.
        if (usage is { HasAnyTokens: true })
        {
            Options.TokenUsageReceived?.Invoke(new AiTokenUsageEvent(
                purpose == AiTextPurpose.ChatText ? "chat_text" : "insights_text",
                "text",
                modelId,
                token.LeaseId,
                usage));
        }

        // Null when every part was a thought or no parts arrived, so nothing empty is appended to
        // the history.
        JsonElement? modelContent = modelParts.Count > 0
            ? JsonSerializer.SerializeToElement(new { role = "model", parts = modelParts })
            : null;
        return new GeminiGenerateResponse(text.ToString(), functionCalls, modelContent);
    }

    internal static JsonElement CreateTextContent(string role, string text) =>
        JsonSerializer.SerializeToElement(new { role, parts = new[] { new { text } } });

    /// <summary>
    /// One user entry holding a functionResponse part per tool result; the call id is written only
    /// when there is one, so results match their calls by id or else by name.
    /// </summary>
    internal static JsonElement CreateFunctionResponseContent(IEnumerable<(string Name, string? CallId, object Response)> responses)
    {
        // Results keep their input order; an empty input gives a user entry with an empty parts
        // array.
        var parts = responses.Select(response =>
        {
            var functionResponse = new Dictionary<string, object?>
            {
                ["name"] = response.Name,
                ["response"] = response.Response
            };
            if (!string.IsNullOrWhiteSpace(response.CallId))
            {
                functionResponse["id"] = response.CallId;
            }

            return new Dictionary<string, object?> { ["functionResponse"] = functionResponse };
        }).ToList();
        return JsonSerializer.SerializeToElement(new { role = "user", parts });
    }

    /// <summary>
    /// Falls back to the raw body when the body is not JSON or lacks a string error.message.
    /// </summary>
    private static string ReadErrorMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var error) &&
                error.TryGetProperty("message", out var message) &&
                message.ValueKind == JsonValueKind.String)
            {
                return message.GetString() ?? body;
            }
        }
        catch (JsonException)
        {
        }

        return body;
    }
}

/// <summary>
/// One model reply: its visible text, the function calls it asked for, and its content entry to
/// append to the history (null when the reply had no parts).
/// </summary>
internal sealed record GeminiGenerateResponse(
    string Text,
    IReadOnlyList<GeminiFunctionCall> FunctionCalls,
    JsonElement? ModelContent);
