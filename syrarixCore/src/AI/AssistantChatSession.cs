/*
 * Runs text chat turns against a Gemini function-calling model. Each turn loops model calls and
 * tool executions until the model answers without tool calls or 15 steps pass. A semaphore lets
 * only one turn at a time touch the shared _chatHistory list. Each turn snapshots the repaired,
 * trimmed history and restores that snapshot if anything throws. The user prompt goes out wrapped
 * with compact state and cross-channel context, and is swapped for the prepared historical prompt
 * once the turn ends. Tool calls try the knowledge broker's read-only path first, then its general
 * executor, and every listener event passes through Options.Dispatch and is dropped after
 * disposal.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using syrarix.Data.Interfaces;

namespace syrarix.Core.AI;

internal sealed class AssistantChatSession : IAIChatSession, IDisposable
{
    /// <summary>
    /// Caps model calls per turn. If all 15 return tool calls, the loop ends and a fixed limit
    /// message is sent in place of a model answer.
    /// </summary>
    private const int MaxToolSteps = 15;
    /// <summary>
    /// Limit passed to GeminiChatHistory.TrimToMaxValidContents for the number of contents kept in
    /// history.
    /// </summary>
    private const int MaxHistoryContents = 24;

    private readonly ChatRuntime _runtime;
    /// <summary>
    /// Holds user text contents, model contents and function-response contents in request order.
    /// ChatAsync changes it only while holding _chatLock.
    /// </summary>
    private readonly List<object> _chatHistory = [];
    /// <summary>
    /// One-slot semaphore, so overlapping ChatAsync calls wait in turn instead of interleaving
    /// edits to _chatHistory.
    /// </summary>
    private readonly SemaphoreSlim _chatLock = new(1, 1);
    /// <summary>
    /// Rolling counter shared by all three progress pools. Each status message advances it,
    /// whichever pool is used.
    /// </summary>
    private int _statusMessageIndex;
    private bool _isDisposed;

    public AssistantChatSession(ChatRuntime runtime)
    {
        _runtime = runtime;
    }

    public event Action<string>? OnAiResponse;

    public event Action? OnResponseComplete;

    public event Action<string>? OnSystemStatus;

    public event Action<string>? OnAiResponseChunk;

    public async Task ChatAsync(string userPrompt)
    {
        // This first check throws straight to the caller. The second check, inside the try after
        // the wait, catches a disposal that happened while this call was queued.
        ThrowIfDisposed();

        await _chatLock.WaitAsync().ConfigureAwait(false);
        // Stays null until repair and trimming finish. An error before that point therefore leaves
        // the history as RestoreHistory found it.
        List<object>? historyCheckpoint = null;
        int traceTurnIndex = 0;

        try
        {
            ThrowIfDisposed();
            _runtime.Options.UserTextPromptReceived?.Invoke();
            NotifyProgress();
            // Repairing and trimming before the checkpoint makes the restore point an already
            // valid, bounded history.
            GeminiChatHistory.RepairForRequest(_chatHistory);
            TrimHistory();
            historyCheckpoint = _chatHistory.ToList();
            var compactState = _runtime.KnowledgeBroker.GetCompactState(userPrompt);
            var traceLogger = _runtime.Options.InteractionLogger;
            // Without an interaction logger the turn index stays 0, and every trace call below is
            // skipped by the null-conditional.
            int turnIndex = traceLogger?.BeginTurn(userPrompt, compactState) ?? 0;
            traceTurnIndex = turnIndex;
            int modelCallCount = 0;
            string historicalPrompt = _runtime.KnowledgeBroker.PrepareUserPrompt(userPrompt);
            var conversationContext = _runtime.ConversationContext.BuildContextBlock(AssistantChannel.Text);
            string contextualPrompt = AssistantPromptContextFormatter.Format(compactState, conversationContext, historicalPrompt);
            _runtime.ConversationContext.AddUserMessage(AssistantChannel.Text, userPrompt);
            // Index of the wrapped user prompt. TrimHistory receives it as the protected start and
            // returns its new position after older entries are removed.
            int currentTurnStart = _chatHistory.Count;
            _chatHistory.Add(ChatRuntime.CreateTextContent("user", contextualPrompt));
            currentTurnStart = TrimHistory(currentTurnStart);

            bool finished = false;
            for (int step = 0; step < MaxToolSteps; step++)
            {
                // Set by the streaming callback only when a non-blank chunk arrives. It decides
                // below whether the final text still needs to be sent as a whole response.
                bool streamedThisStep = false;
                Action<string> chunkCallback = chunk =>
                {
                    if (!string.IsNullOrWhiteSpace(chunk))
                    {
                        streamedThisStep = true;
                    }

                    // Every chunk is forwarded, including blank ones. Only non-blank chunks mark
                    // the step as streamed.
                    NotifyResponseChunk(chunk);
                };

                GeminiChatHistory.RepairForRequest(_chatHistory);
                // Repair may change the list length, so the index is pulled back into range. For
                // example, with 5 entries an index of 7 becomes 4.
                currentTurnStart = Math.Clamp(currentTurnStart, 0, Math.Max(0, _chatHistory.Count - 1));
                if (!GeminiChatHistory.CanSendToGemini(_chatHistory))
                {
                    throw new InvalidOperationException("AI chat history could not be repaired for Gemini function calling.");
                }

                modelCallCount++;
                var response = await _runtime.GenerateContentAsync(
                    purpose: AiTextPurpose.ChatText,
                    contents: _chatHistory,
                    useTools: true,
                    systemInstruction: AssistantProfile.BuildSystemInstruction(AssistantChannel.Text),
                    temperature: 1f,
                    thinkingLevel: _runtime.Options.ChatThinkingLevel,
                    ct: CancellationToken.None,
                    onPartialTextReceived: chunkCallback).ConfigureAwait(false);
                traceLogger?.LogModelResponse(turnIndex, modelCallCount, response.Text.Trim(), BuildTraceFunctionCalls(response.FunctionCalls));
                // Keeps the model's turn, including its function calls, in history ahead of the
                // tool responses added below.
                if (response.ModelContent.HasValue)
                {
                    _chatHistory.Add(response.ModelContent.Value);
                }

                // A reply with no function calls ends the turn. Unstreamed text is sent whole
                // through NotifyResponse, which also records it. Streamed text was already shown,
                // so it is only recorded. If nothing arrived at all, a system notice is sent.
                // Streamed but blank text adds nothing.
                if (response.FunctionCalls.Count == 0)
                {
                    string text = response.Text.Trim();
                    if (!streamedThisStep && !string.IsNullOrWhiteSpace(text))
                    {
                        NotifyResponse(text);
                    }
                    else if (streamedThisStep && !string.IsNullOrWhiteSpace(text))
                    {
                        _runtime.ConversationContext.AddAssistantMessage(AssistantChannel.Text, text);
                    }
                    else if (!streamedThisStep)
                    {
                        NotifySystem("AI returned no response.");
                    }

                    traceLogger?.LogFinalResponse(turnIndex, modelCallCount, text);
                    finished = true;
                    break;
                }

                // The status message pool depends on whether one or several tools were requested.
                NotifyToolProgress(response.FunctionCalls.Count);
                List<(string Name, string? CallId, object Response)> toolOutputs = await ExecuteToolCallsAsync(response.FunctionCalls, turnIndex, modelCallCount).ConfigureAwait(false);
                // All outputs of this step go into a single function-response content, then the
                // next loop step sends them back to the model.
                _chatHistory.Add(ChatRuntime.CreateFunctionResponseContent(toolOutputs));
                currentTurnStart = TrimHistory(currentTurnStart);
            }

            if (!finished)
            {
                NotifyResponse("I reached the tool step limit before I could finish the response.");
                traceLogger?.LogFinalResponse(turnIndex, modelCallCount, "I reached the tool step limit before I could finish the response.");
            }

            // Replaces the wrapped prompt with the prepared historical prompt, so stored history
            // does not keep the state and context block. The method skips the swap if the index is
            // out of range.
            ReplaceCurrentTurnPrompt(currentTurnStart, historicalPrompt);
            TrimHistory();
            NotifyResponseComplete();
        }
        catch (Exception ex)
        {
            // Rolls history back to the checkpoint, dropping the partial turn. The error is logged
            // under the trace turn index and shown as a system status. OnResponseComplete is not
            // raised on this path.
            RestoreHistory(historyCheckpoint);
            _runtime.Options.InteractionLogger?.LogTurnError(traceTurnIndex, ex.Message);
            NotifySystem($"Error: {ex.Message}");
        }
        finally
        {
            _chatLock.Release();
        }
    }

    /// <summary>
    /// Calling Dispose again does nothing. Clearing the events drops listeners, and the Notify
    /// methods also check _isDisposed before dispatching.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        OnAiResponse = null;
        OnResponseComplete = null;
        OnSystemStatus = null;
        OnAiResponseChunk = null;
        _chatLock.Dispose();
    }

    /// <summary>
    /// Runs the calls one after another in the order given. It returns one output per call, in the
    /// same order and carrying the call id, including for calls that throw.
    /// </summary>
    private async Task<List<(string Name, string? CallId, object Response)>> ExecuteToolCallsAsync(
        IReadOnlyList<GeminiFunctionCall> toolCalls,
        int turnIndex,
        int modelCallIndex)
    {
        var outputs = new List<(string Name, string? CallId, object Response)>();
        var traceLogger = _runtime.Options.InteractionLogger;
        foreach (var functionCall in toolCalls)
        {
            string? toolName = functionCall.Name;
            // Missing or blank arguments are treated as an empty JSON object.
            string argsJson = string.IsNullOrWhiteSpace(functionCall.ArgsJson) ? "{}" : functionCall.ArgsJson;
            // For the run_syrarix_tool wrapper, this yields the inner tool name. Interactive
            // checks, state snapshots and trace entries use that name, while execution still
            // receives the model's name.
            string requestedToolName = ResolveRequestedToolName(toolName, argsJson);
            bool isInteractiveViewportTool = AssistantInteractiveToolPolicy.IsInteractiveViewportTool(requestedToolName);
            try
            {
                traceLogger?.LogToolCall(turnIndex, modelCallIndex, toolName, requestedToolName, argsJson);
                // When the broker's read-only path handles the call, its result dictionary goes to
                // the model unchanged. No state snapshots are taken.
                if (_runtime.KnowledgeBroker.TryExecuteReadOnlyTool(toolName, argsJson, out var readOnlyResult))
                {
                    if (IsSearchToolsCall(toolName))
                    {
                        traceLogger?.LogToolSearch(
                            turnIndex,
                            modelCallIndex,
                            ReadSearchQuery(argsJson),
                            BuildSearchResults(readOnlyResult));
                    }
                    else
                    {
                        traceLogger?.LogToolResult(turnIndex, modelCallIndex, requestedToolName, ReadSuccess(readOnlyResult), readOnlyResult, delta: null);
                    }

                    outputs.Add((toolName!, functionCall.Id, readOnlyResult));
                    continue;
                }

                // An interactive viewport tool first posts a user-facing prompt, then runs.
                if (isInteractiveViewportTool)
                {
                    NotifyResponse(AssistantInteractiveToolPolicy.BuildUserPrompt(requestedToolName));
                }

                // Snapshots before and after execution feed only the trace delta. The model
                // receives result and success, plus host_instruction for interactive tools.
                var stateBefore = _runtime.KnowledgeBroker.GetCompactState(requestedToolName);
                var result = await _runtime.KnowledgeBroker.ExecuteAsync(toolName!, argsJson).ConfigureAwait(false);
                var stateAfter = _runtime.KnowledgeBroker.GetCompactState(requestedToolName);
                var stateDelta = AssistantStateDelta.Between(stateBefore, stateAfter);
                var modelResult = new Dictionary<string, object>
                {
                    ["result"] = result.Result,
                    ["success"] = result.Success
                };
                if (isInteractiveViewportTool)
                {
                    modelResult["host_instruction"] = AssistantInteractiveToolPolicy.BuildCompletionInstruction(requestedToolName);
                }
                traceLogger?.LogToolResult(turnIndex, modelCallIndex, requestedToolName, result.Success, result.Result, stateDelta);
                outputs.Add((toolName!, functionCall.Id, modelResult));
            }
            catch (Exception ex)
            {
                // A throwing tool becomes a success-false entry with the error message. The
                // remaining calls still run, and the model gets an output for this call.
                traceLogger?.LogToolResult(turnIndex, modelCallIndex, requestedToolName, success: false, result: ex.Message, delta: null);
                outputs.Add((toolName!, functionCall.Id, new Dictionary<string, object>
                {
                    ["success"] = false,
                    ["error"] = ex.Message
                }));
            }
        }
        return outputs;
    }


    /// <summary>
    /// Turns each call's argument JSON into an object for the trace. Blank or invalid JSON falls
    /// back as ParseJsonOrString describes.
    /// </summary>
    private static IReadOnlyList<AssistantTraceFunctionCall> BuildTraceFunctionCalls(IReadOnlyList<GeminiFunctionCall> functionCalls)
    {
        return functionCalls
            .Select(call => new AssistantTraceFunctionCall(call.Name, ParseJsonOrString(call.ArgsJson)))
            .ToArray();
    }

    private static bool IsSearchToolsCall(string? toolName)
    {
        return string.Equals(AssistantKnowledgeBroker.NormalizeToolName(toolName), "search_syrarix_tools", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns an empty string for malformed JSON, a missing query property or a non-string query.
    /// </summary>
    private static string ReadSearchQuery(string jsonArgs)
    {
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(jsonArgs) ? "{}" : jsonArgs);
            if (doc.RootElement.TryGetProperty("query", out var query) && query.ValueKind == JsonValueKind.String)
            {
                return query.GetString() ?? string.Empty;
            }
        }
        catch (JsonException)
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Only a stored boolean true counts. A string "true", another type or a missing key all give
    /// false.
    /// </summary>
    private static bool ReadSuccess(IReadOnlyDictionary<string, object> response)
    {
        return response.TryGetValue("success", out var success)
            && success is bool value
            && value;
    }

    /// <summary>
    /// Expects a "tools" value that enumerates dictionaries. It skips items of any other shape and
    /// entries whose name is blank.
    /// </summary>
    private static IReadOnlyList<AssistantTraceToolSearchResult> BuildSearchResults(IReadOnlyDictionary<string, object> response)
    {
        if (!response.TryGetValue("tools", out var rawTools)
            || rawTools is not IEnumerable<object> enumerable)
        {
            return Array.Empty<AssistantTraceToolSearchResult>();
        }

        var results = new List<AssistantTraceToolSearchResult>();
        foreach (var item in enumerable)
        {
            if (item is not IReadOnlyDictionary<string, object> entry)
            {
                continue;
            }

            string name = ReadString(entry, "name");
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            results.Add(new AssistantTraceToolSearchResult(
                name,
                ReadDouble(entry, "score"),
                ReadString(entry, "source"),
                ReadBoolean(entry, "state_changing")));
        }

        return results;
    }

    private static string ReadString(IReadOnlyDictionary<string, object> dict, string key)
    {
        if (!dict.TryGetValue(key, out var raw))
        {
            return string.Empty;
        }

        return Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    private static double ReadDouble(IReadOnlyDictionary<string, object> dict, string key)
    {
        if (!dict.TryGetValue(key, out var raw))
        {
            return 0;
        }

        try
        {
            // Values that cannot convert, such as non-numeric text, give 0 through the catch.
            return Convert.ToDouble(raw, CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0;
        }
    }

    private static bool ReadBoolean(IReadOnlyDictionary<string, object> dict, string key)
    {
        return dict.TryGetValue(key, out var raw) && raw is bool value && value;
    }

    /// <summary>
    /// Blank input gives an empty dictionary. Valid JSON is deserialized into a System.Text.Json
    /// object. Invalid JSON is returned as the original string.
    /// </summary>
    private static object ParseJsonOrString(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new Dictionary<string, object>();
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            return JsonSerializer.Deserialize<object>(root.GetRawText()) ?? json;
        }
        catch (JsonException)
        {
            return json;
        }
    }

    private static string ResolveRequestedToolName(string? modelToolName, string jsonArgs)
    {
        string normalizedModelToolName = AssistantKnowledgeBroker.NormalizeToolName(modelToolName);
        // Any name other than the wrapper is returned as normalized.
        if (!string.Equals(normalizedModelToolName, "run_syrarix_tool", StringComparison.OrdinalIgnoreCase))
        {
            return normalizedModelToolName;
        }

        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(jsonArgs) ? "{}" : jsonArgs);
            JsonElement root = doc.RootElement;
            // tool_name wins over name. For example, run_syrarix_tool with
            // {"tool_name":"x","name":"y"} resolves to the normalized "x". Malformed JSON, or
            // neither property present, falls back to the wrapper name.
            if (root.TryGetProperty("tool_name", out var toolNameElement)
                || root.TryGetProperty("name", out toolNameElement))
            {
                return AssistantKnowledgeBroker.NormalizeToolName(toolNameElement.GetString());
            }
        }
        catch (JsonException)
        {
        }

        return normalizedModelToolName;
    }

    private void ReplaceCurrentTurnPrompt(int currentTurnStart, string historicalPrompt)
    {
        if (currentTurnStart < 0 || currentTurnStart >= _chatHistory.Count)
        {
            return;
        }

        _chatHistory[currentTurnStart] = ChatRuntime.CreateTextContent("user", historicalPrompt);
    }

    private void NotifyProgress()
    {
        NotifySystem(NextStatusMessage(AssistantProgressMessages.Thinking));
    }

    private void NotifyToolProgress(int toolCallCount)
    {
        var pool = toolCallCount > 1
            ? AssistantProgressMessages.MultiTool
            : AssistantProgressMessages.SingleTool;

        string message = NextStatusMessage(pool);

        NotifySystem(message);
    }

    /// <summary>
    /// Returns the next message in the pool and advances the shared counter. For example, a counter
    /// of 5 with a pool of 4 picks index 1. Math.Abs keeps the index non-negative if the counter
    /// wraps past int.MaxValue.
    /// </summary>
    private string NextStatusMessage(IReadOnlyList<string> messages)
    {
        if (messages.Count == 0)
        {
            return "Thinking...";
        }

        int index = Math.Abs(_statusMessageIndex++ % messages.Count);
        return messages[index];
    }

    /// <summary>
    /// The default of -1 protects no entry.
    /// </summary>
    private int TrimHistory(int protectedStartIndex = -1)
    {
        return GeminiChatHistory.TrimToMaxValidContents(_chatHistory, MaxHistoryContents, protectedStartIndex);
    }

    /// <summary>
    /// A null checkpoint, when the failure came before the snapshot, leaves the history unchanged.
    /// </summary>
    private void RestoreHistory(List<object>? checkpoint)
    {
        if (checkpoint == null)
        {
            return;
        }

        _chatHistory.Clear();
        _chatHistory.AddRange(checkpoint);
    }

    private void NotifySystem(string message)
    {
        if (_isDisposed)
        {
            return;
        }

        // The handler is read when the dispatched action runs, not when it is queued. A Dispose in
        // between therefore drops the message.
        _runtime.Options.Dispatch(() => OnSystemStatus?.Invoke(message));
    }

    private void NotifyResponse(string message)
    {
        if (_isDisposed)
        {
            return;
        }

        // The same sanitized text is recorded in conversation context and sent to listeners.
        string sanitized = AssistantKnowledgeBroker.SanitizeModelText(message);
        _runtime.ConversationContext.AddAssistantMessage(AssistantChannel.Text, sanitized);
        _runtime.Options.Dispatch(() => OnAiResponse?.Invoke(sanitized));
    }

    private void NotifyResponseChunk(string chunk)
    {
        if (_isDisposed)
        {
            return;
        }

        // Chunks are not recorded in conversation context. The full text is recorded once the step
        // ends.
        string sanitized = AssistantKnowledgeBroker.SanitizeModelText(chunk);
        _runtime.Options.Dispatch(() => OnAiResponseChunk?.Invoke(sanitized));
    }

    private void NotifyResponseComplete()
    {
        if (_isDisposed)
        {
            return;
        }

        _runtime.Options.Dispatch(() => OnResponseComplete?.Invoke());
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);
    }

    /// <summary>
    /// Message pools cycled by NextStatusMessage for the thinking, single-tool and multi-tool
    /// statuses.
    /// </summary>
    private static class AssistantProgressMessages
    {
        public static readonly string[] Thinking =
        [
            "Thinking...",
            "Ruminating...",
            "Exploring...",
            "Working through it..."
        ];

        public static readonly string[] SingleTool =
        [
            "Checking syrarix...",
            "Tuning the dials...",
            "Looking under the hood...",
            "Trying that now..."
        ];

        public static readonly string[] MultiTool =
        [
            "Connecting a few dots...",
            "Checking the moving parts...",
            "Working through the steps...",
            "Lining things up..."
        ];
    }

}
