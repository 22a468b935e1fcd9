/*
 * Records an assistant session as a JSON Lines trace, with one compact, short-keyed object per
 * event, and also diffs state snapshots and formats the model prompt. The constructor writes a
 * session entry first. BeginTurn then hands out a turn index that callers pass to the model,
 * search, tool-call, result, final and error methods. Each of those builds a dictionary and sends
 * it to Write, which appends one line under a single lock. AssistantStateDelta flattens nested
 * dictionaries into dotted paths and returns before/after pairs in the same shape LogToolResult
 * accepts. AssistantPromptContextFormatter joins the state, shared context and user request into
 * blank-line-separated sections.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace syrarix.Core.AI;

public sealed record AssistantTraceFunctionCall(string Name, object Args);

/// <summary>
/// LogToolSearch writes each result as a positional array, not an object, so the field order here
/// is the order readers see.
/// </summary>
public sealed record AssistantTraceToolSearchResult(string Name, double Score, string Source, bool StateChanging);

/// <summary>
/// Complete analytical trace for assistant evaluation and improvement.
///
/// COMPLETE RAW INVARIANT: this writer persists semantic native-tool data.  It never receives streams, decoded pixels, overlays,
/// diagnostics, stale action dumps, or hidden runtime state.
/// </summary>
public sealed class AssistantJsonlInteractionLogger : IAssistantInteractionLogger
{
    readonly string _path;
    readonly object _lock = new();
    /// <summary>
    /// Starts at zero and is only changed by Interlocked.Increment, so the first turn is 1 and
    /// TurnCount reports how many turns have begun.
    /// </summary>
    int _turnIndex;
    /// <summary>
    /// Unindented output keeps each serialized entry on one physical line, which the
    /// one-entry-per-line append in Write depends on.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    public string FilePath => _path;
    public int TurnCount => Volatile.Read(ref _turnIndex);

    public AssistantJsonlInteractionLogger(string path, IReadOnlyDictionary<string, object>? sessionMetadata = null)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Trace log path is required.", nameof(path));
        _path = path;
        var directory = Path.GetDirectoryName(path);
        // A bare file name gives an empty directory, so nothing is created and the file is
        // resolved against the current directory.
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

        var sessionEntry = new Dictionary<string, object>
        {
            ["e"] = "s",
            ["utc"] = DateTime.UtcNow
        };
        // Metadata is copied after the defaults, so a metadata key named "e" or "utc" replaces the
        // built-in value.
        if (sessionMetadata is not null) foreach (var kv in sessionMetadata) sessionEntry[kv.Key] = kv.Value;
        Write(sessionEntry);
    }

    public static AssistantJsonlInteractionLogger CreateLocal(string appVersion)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "syrarix", "assistant-traces");
        // The name has one-second resolution, so two loggers created in the same second share one
        // file and both append to it.
        var file = $"assistant-{DateTime.UtcNow:yyyyMMdd-HHmmss}.jsonl";
        return new(Path.Combine(root, file), new Dictionary<string, object> { ["app"] = appVersion });
    }

    public int BeginTurn(string prompt, IReadOnlyDictionary<string, object> compactState)
    {
        // The atomic increment gives concurrent turns distinct indices without taking the write
        // lock.
        var turnIndex = Interlocked.Increment(ref _turnIndex);
        // Full raw user prompt and compact state.
        Write(new Dictionary<string, object>
        {
            ["e"] = "t", // trace event: turn. Short keys keep high-frequency logs small.
            ["i"] = turnIndex,
            ["p"] = prompt,
            ["st"] = compactState
        });
        return turnIndex;
    }

    public void LogModelResponse(
        int turnIndex,
        int modelCallIndex,
        string text,
        IReadOnlyList<AssistantTraceFunctionCall> functionCalls)
    {
        var entry = new Dictionary<string, object>
        {
            ["e"] = "llm", // model text and function calls returned at one model-call boundary.
            ["i"] = turnIndex,
            ["c"] = modelCallIndex
        };
        // Whitespace-only text leaves "txt" out entirely rather than logging an empty string.
        if (!string.IsNullOrWhiteSpace(text)) entry["txt"] = text; // Never truncated: we need the actual reasoning trail.
        if (functionCalls.Count > 0)
        {
            // "fc" appears only when there are calls, and each call becomes {"n": name, "a":
            // args}, with Args serialized as whatever object was passed.
            entry["fc"] = functionCalls.Select(call => new Dictionary<string, object>
            {
                ["n"] = call.Name,
                ["a"] = call.Args
            }).ToArray();
        }
        Write(entry);
    }

    public void LogToolSearch(
        int turnIndex,
        int modelCallIndex,
        string query,
        IReadOnlyList<AssistantTraceToolSearchResult> results)
    {
        Write(new Dictionary<string, object>
        {
            ["e"] = "search", // exact tools.search call: query plus ranked tool names/scores.
            ["i"] = turnIndex,
            ["c"] = modelCallIndex,
            ["q"] = query,
            ["r"] = results
                .Select(result => new object[] { result.Name, result.Score, result.Source, result.StateChanging })
                .ToArray()
        });
    }

    public void LogToolCall(int turnIndex, int modelCallIndex, string modelToolName, string actualToolName, string argsJson)
        // Model-chosen name, actual native tool name, and exact JSON arguments; no hidden defaults.
        => Write(new Dictionary<string, object>
        {
            ["e"] = "call", // native tool invocation.
            ["i"] = turnIndex,
            ["c"] = modelCallIndex,
            ["n"] = modelToolName,
            ["tool"] = actualToolName,
            ["args"] = ParseJsonOrString(argsJson)
        });

    public void LogToolResult(
        int turnIndex,
        int modelCallIndex,
        string toolName,
        bool success,
        object? result,
        IReadOnlyDictionary<string, object[]>? delta)
    {
        var entry = new Dictionary<string, object>
        {
            ["e"] = "result", // raw semantic tool output plus only changed state paths.
            ["i"] = turnIndex,
            ["c"] = modelCallIndex,
            ["tool"] = toolName,
            ["ok"] = success
        };
        if (result is not null) entry["res"] = result; // Exact artifact/state/data payload; raw invariant above governs contents.
        // A null or empty delta leaves "d" out, so only tool results that changed state carry it.
        if (delta is not null && delta.Count > 0) entry["d"] = delta; // {"path":["before","after"]}
        Write(entry);
    }

    public void LogFinalResponse(int turnIndex, int modelCallCount, string text)
        => Write(new Dictionary<string, object> { ["e"] = "final", ["i"] = turnIndex, ["calls"] = modelCallCount, ["txt"] = text });

    public void LogTurnError(int turnIndex, string message)
        => Write(new Dictionary<string, object> { ["e"] = "err", ["i"] = turnIndex, ["msg"] = message });

    void Write(IReadOnlyDictionary<string, object> entry)
    {
        try
        {
            // Serializing before taking the lock means only the file append itself is serialized
            // between threads.
            var line = JsonSerializer.Serialize(entry, JsonOptions);
            // Single lock = no interleaved lines if future tool calls are parallel.
            lock (_lock) File.AppendAllText(_path, line + Environment.NewLine);
        }
        catch { /* Tracing must never alter execution. */ }
    }

    /// <summary>
    /// Blank input logs as {}. Valid JSON is re-parsed so it nests as JSON: "{\"x\":1}" logs as
    /// {"x":1} rather than an escaped string. Invalid JSON such as "abc" logs as the plain string.
    /// </summary>
    static object ParseJsonOrString(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return new Dictionary<string, object>();
        try
        {
            using var doc = JsonDocument.Parse(value);
            // Deserializing the literal "null" yields null, so the fallback logs the original text
            // "null" instead.
            return JsonSerializer.Deserialize<object>(doc.RootElement.GetRawText(), JsonOptions)
                ?? value;
        }
        catch (JsonException) { return value; }
    }
}

internal static class AssistantStateDelta
    {
        /// <summary>
        /// Example: before {a:{b:1}} and after {a:{b:2},c:"x"} flatten to {"a.b":1} and
        /// {"a.b":2,"c":"x"}, giving {"a.b":[1,2],"c":["","x"]}. A path missing on one side is
        /// compared as null and stored as an empty string.
        /// </summary>
        public static IReadOnlyDictionary<string, object[]> Between(IReadOnlyDictionary<string, object> before, IReadOnlyDictionary<string, object> after)
        {
            var left = Flatten(before);
            var right = Flatten(after);
            var result = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
            // Taking the case-insensitive union of both key sets and sorting it gives a
            // deterministic path order in the logged delta.
            foreach (var key in left.Keys.Concat(right.Keys).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(key => key, StringComparer.OrdinalIgnoreCase))
            {
                left.TryGetValue(key, out var beforeValue);
                right.TryGetValue(key, out var afterValue);
                if (!JsonEquals(beforeValue, afterValue)) result[key] = new[] { beforeValue ?? string.Empty, afterValue ?? string.Empty };
            }
            return result;
        }

        static Dictionary<string, object> Flatten(IReadOnlyDictionary<string, object> state)
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in state) Flatten(kv.Key, kv.Value, result);
            return result;
        }

        static void Flatten(string path, object value, Dictionary<string, object> result)
        {
            // Both dictionary interfaces are tested because a value may implement only one of
            // them. An empty nested dictionary adds no paths, so it never shows up in a diff.
            if (value is IReadOnlyDictionary<string, object> readOnly) { foreach (var child in readOnly) Flatten(path + "." + child.Key, child.Value, result); return; }
            if (value is IDictionary<string, object> dictionary) { foreach (var child in dictionary) Flatten(path + "." + child.Key, child.Value, result); return; }
            // The result uses a case-insensitive comparer, so paths that differ only in case
            // collapse and the last one written wins.
            result[path] = value;
        }

        /// <summary>
        /// Comparing serialized JSON treats boxed numbers, arrays and other objects as equal by
        /// content instead of by reference.
        /// </summary>
        static bool JsonEquals(object left, object right)
            => string.Equals(JsonSerializer.Serialize(left), JsonSerializer.Serialize(right), StringComparison.Ordinal);
    }

    internal static class AssistantPromptContextFormatter
    {
        /// <summary>
        /// Sections appear in the order state, shared context, request, and the request section is
        /// always present even when the prompt is empty.
        /// </summary>
        public static string Format(IReadOnlyDictionary<string, object> compactState, string sharedContext, string userPrompt)
        {
            var sections = new List<string>();
            if (compactState.Count > 0) sections.Add(FormatCompactState(compactState));
            if (!string.IsNullOrWhiteSpace(sharedContext)) sections.Add(sharedContext.Trim());
            sections.Add("[USER REQUEST]" + Environment.NewLine + userPrompt);
            return string.Join(Environment.NewLine + Environment.NewLine, sections);
        }

        static string FormatCompactState(IReadOnlyDictionary<string, object> state)
        {
            var lines = new List<string>(state.Count + 1) { "[CURRENT SYRARIX STATE]" };
            foreach (var kv in state) lines.Add($"{kv.Key}={FormatValue(kv.Value)}");
            return string.Join(Environment.NewLine, lines);
        }

        static string FormatValue(object? value)
        {
            if (value is null) return string.Empty;
            if (value is string str) return str;
            // Covariance lets string[] or List<string> match here, so ["a","b"] formats as "a,b".
            // Arrays of value types such as int[] fall through to the non-generic branch.
            if (value is IEnumerable<object?> sequence) return string.Join(",", sequence.Select(FormatValue));
            if (value is System.Collections.IEnumerable enumerable && value is not string)
            {
                var items = new List<string>();
                foreach (var item in enumerable) items.Add(FormatValue(item));
                return string.Join(",", items);
            }
            // Invariant culture keeps 1.5 as "1.5" whatever the machine's locale is.
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
