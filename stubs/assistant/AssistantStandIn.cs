// Stand-in for the assistant's model service (the Gemini-style streamGenerateContent endpoint the
// plug-in's ChatRuntime posts to), the token service the assistant's text and live tokens come from
// (ai/text-token, ai/live-token: a fresh token for the stand-in model, an hour long), the assistant
// trace upload and the session telemetry endpoint, on a loopback port.
// It is no language model: it answers from the request it gets. The user's request is the last user
// text of the contents (after the "[USER REQUEST]" line when the caller marks it). Each offered tool
// whose name the request names is called, one per model step, in the order named, with arguments
// read from the words after its name: `param=value` for a declared parameter (a JSON value, or a bare
// word), and for a required string parameter not given that way, the remaining words. When every
// named tool has answered, or none is named, the reply is text that repeats the request and the tool
// answers. Usage metadata counts words. Telemetry posts are kept and reported. The IP location
// lookup answers the caller's address without coordinates, as a loopback caller has none.
using System.Net;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AssistantStandIn;

public sealed class AssistantServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<string> _telemetry = new();
    private readonly List<JsonObject> _traces = new();
    private readonly List<string> _answers = new();
    private int _leases;

    private AssistantServer(int port)
    {
        Address = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Address.ToString());
    }

    public Uri Address { get; }

    internal static readonly JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Bodies of the telemetry posts received so far.</summary>
    public IReadOnlyList<string> Telemetry { get { lock (_telemetry) return _telemetry.ToList(); } }

    /// <summary>The model's answers so far, one streamed chunk each.</summary>
    public IReadOnlyList<string> Answers { get { lock (_answers) return _answers.ToList(); } }

    /// <summary>Assistant traces uploaded so far.</summary>
    public IReadOnlyList<JsonObject> Traces { get { lock (_traces) return _traces.ToList(); } }

    public event Action<string>? TelemetryReceived;
    public event Action<string>? RequestAnswered;

    /// <summary>
    /// Port 0 takes a free one.
    /// </summary>
    public static AssistantServer Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var server = new AssistantServer(port);
        server._listener.Start();
        _ = Task.Run(server.ServeAsync);
        return server;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = await reader.ReadToEndAsync();
            string path = context.Request.Url!.AbsolutePath;
            if (context.Request.HttpMethod == "POST" && path.StartsWith("/v1beta/models/") && path.EndsWith(":streamGenerateContent"))
            {
                var chunk = StandInModel.Answer(JsonNode.Parse(body)!.AsObject());
                string json = chunk.ToJsonString(Relaxed);
                lock (_answers) _answers.Add(json);
                RequestAnswered?.Invoke(json);
                response.ContentType = "text/event-stream";
                await WriteAsync(response, "data: " + json + "\r\n\r\n");
            }
            else if (context.Request.HttpMethod == "POST" && path == "/telemetry")
            {
                JsonDocument.Parse(body).Dispose();
                lock (_telemetry) _telemetry.Add(body);
                TelemetryReceived?.Invoke(body);
                response.ContentType = "application/json";
                await WriteAsync(response, "{}");
            }
            else if (context.Request.HttpMethod == "POST" && path is "/ai/text-token" or "/ai/live-token")
            {
                // A token for the caller's request, good for an hour, for the stand-in model.
                var tokenRequest = JsonNode.Parse(body)?.AsObject();
                string lease = $"{tokenRequest?["purpose"]?.GetValue<string>() ?? "Live"}-{Interlocked.Increment(ref _leases)}";
                var token = new JsonObject
                {
                    [path == "/ai/text-token" ? "access_token" : "token"] = Convert.ToHexString(Guid.NewGuid().ToByteArray()),
                    ["expires_at"] = DateTimeOffset.UtcNow.AddHours(1).ToString("O"),
                    ["model_id"] = "models/stand-in",
                    ["lease_id"] = lease,
                };
                if (path == "/ai/text-token") token["project_id"] = "stand-in";
                response.ContentType = "application/json";
                await WriteAsync(response, token.ToJsonString());
            }
            else if (context.Request.HttpMethod == "POST" && path == "/assistant/traces")
            {
                var trace = JsonNode.Parse(body)!.AsObject();
                lock (_traces) _traces.Add(trace);
                response.ContentType = "application/json";
                await WriteAsync(response, new JsonObject { ["trace_id"] = (trace["traceId"] ?? trace["TraceId"])?.DeepClone() }.ToJsonString());
            }
            else if (context.Request.HttpMethod == "GET" && path == "/iplocation")
            {
                // A loopback caller has no place on the map: its address, and no coordinates.
                response.ContentType = "application/json";
                await WriteAsync(response, new JsonObject
                {
                    ["ip"] = context.Request.RemoteEndPoint.Address.ToString(),
                    ["latitude"] = 0.0,
                    ["longitude"] = 0.0,
                }.ToJsonString());
            }
            else
            {
                response.StatusCode = 404;
                await WriteAsync(response, "{\"error\":{\"message\":\"No route for " + context.Request.HttpMethod + " " + path + "\"}}");
            }
        }
        catch (Exception ex)
        {
            response.StatusCode = 400;
            await WriteAsync(response, new JsonObject { ["error"] = new JsonObject { ["message"] = ex.Message } }.ToJsonString());
        }
    }

    private static async Task WriteAsync(HttpListenerResponse response, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { }
    }
}

/// <summary>
/// Builds the one streamed chunk that answers a streamGenerateContent request.
/// </summary>
public static class StandInModel
{
    public static JsonObject Answer(JsonObject request)
    {
        var contents = request["contents"]?.AsArray() ?? new JsonArray();
        var tools = (request["tools"]?.AsArray() ?? new JsonArray())
            .SelectMany(t => t?["functionDeclarations"]?.AsArray() ?? new JsonArray())
            .Where(d => d?["name"] != null)
            .ToDictionary(d => d!["name"]!.GetValue<string>(), d => d!, StringComparer.Ordinal);

        // The turn starts at the last user entry holding text; calls and answers after it belong to it.
        int turnStart = -1;
        for (int i = contents.Count - 1; i >= 0 && turnStart < 0; i--)
            if (Role(contents[i]) == "user" && Parts(contents[i]).Any(p => p?["text"] != null)) turnStart = i;
        string userText = turnStart < 0 ? string.Empty : string.Join("\n", Parts(contents[turnStart]).Select(p => p?["text"]?.GetValue<string>()).Where(t => t != null));
        int marker = userText.LastIndexOf("[USER REQUEST]", StringComparison.Ordinal);
        string requestText = (marker >= 0 ? userText[(marker + "[USER REQUEST]".Length)..] : userText).Trim();

        var turn = contents.Skip(turnStart + 1).ToList();
        int callsMade = turn.Where(c => Role(c) == "model").SelectMany(Parts).Count(p => p?["functionCall"] != null);
        var answers = turn.Where(c => Role(c) == "user").SelectMany(Parts)
            .Select(p => p?["functionResponse"]).Where(r => r != null).ToList();

        var named = NamedTools(requestText, tools.Keys);
        var parts = new JsonArray();
        if (callsMade < named.Count)
        {
            var (name, words) = named[callsMade];
            parts.Add(new JsonObject
            {
                ["functionCall"] = new JsonObject
                {
                    ["name"] = name,
                    ["id"] = $"call-{callsMade + 1}",
                    ["args"] = Arguments(tools[name]["parameters"], words),
                }
            });
        }
        else
        {
            var text = new StringBuilder($"Request: {requestText}");
            foreach (var answer in answers)
                text.Append($"\n{answer!["name"]}: {answer["response"]?.ToJsonString(AssistantServer.Relaxed)}");
            if (named.Count == 0)
                text.Append($"\nNo tool named; offered: {string.Join(", ", tools.Keys)}.");
            parts.Add(new JsonObject { ["text"] = text.ToString() });
        }

        int promptWords = Words(request["contents"]?.ToJsonString() ?? string.Empty);
        int replyWords = Words(parts.ToJsonString());
        return new JsonObject
        {
            ["candidates"] = new JsonArray(new JsonObject
            {
                ["content"] = new JsonObject { ["role"] = "model", ["parts"] = parts },
                ["finishReason"] = "STOP",
            }),
            ["usageMetadata"] = new JsonObject
            {
                ["promptTokenCount"] = promptWords,
                ["candidatesTokenCount"] = replyWords,
                ["totalTokenCount"] = promptWords + replyWords,
            },
        };
    }

    private static string? Role(JsonNode? content) => content?["role"]?.GetValue<string>();

    private static IEnumerable<JsonNode?> Parts(JsonNode? content) => content?["parts"]?.AsArray() ?? new JsonArray();

    private static int Words(string text) => Regex.Matches(text, @"\w+").Count;

    /// <summary>
    /// Offered tool names as they occur in the text, each with the words up to the next one.
    /// </summary>
    private static List<(string Name, string Words)> NamedTools(string text, IEnumerable<string> names)
    {
        var found = names
            .SelectMany(n => Regex.Matches(text, $@"(?<![\w]){Regex.Escape(n)}(?![\w])").Select(m => (Name: n, m.Index, End: m.Index + m.Length)))
            .OrderBy(f => f.Index).ToList();
        return found.Select((f, i) => (f.Name, text[f.End..(i + 1 < found.Count ? found[i + 1].Index : text.Length)].Trim())).ToList();
    }

    /// <summary>
    /// `param=value` pairs for declared parameters, typed by the schema; a required string
    /// parameter left out takes the words that no pair used.
    /// </summary>
    private static JsonObject Arguments(JsonNode? schema, string words)
    {
        var args = new JsonObject();
        var properties = schema?["properties"]?.AsObject();
        if (properties == null) return args;

        string rest = words;
        foreach (var (name, property) in properties)
        {
            var match = Regex.Match(rest, $@"(?<![\w]){Regex.Escape(name)}\s*[=:]\s*");
            if (!match.Success) continue;
            int start = match.Index + match.Length;
            int end = ValueEnd(rest, start);
            args[name] = Value(rest[start..end], property?["type"]?.GetValue<string>());
            rest = rest[..match.Index] + rest[end..];
        }

        rest = rest.Trim();
        var required = schema?["required"]?.AsArray().Select(r => r!.GetValue<string>()) ?? Enumerable.Empty<string>();
        foreach (var name in required)
        {
            if (args.ContainsKey(name) || rest.Length == 0 || properties[name]?["type"]?.GetValue<string>() != "string") continue;
            args[name] = rest;
            rest = string.Empty;
        }
        return args;
    }

    /// <summary>
    /// A value runs to its closing bracket or quote when it opens with one, else to the next space.
    /// </summary>
    private static int ValueEnd(string text, int start)
    {
        if (start >= text.Length) return start;
        char open = text[start];
        if (open is '{' or '[' or '"')
        {
            int depth = 0;
            bool quoted = false;
            for (int i = start; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted) { if (c == '\\') i++; else if (c == '"') { quoted = false; if (depth == 0) return i + 1; } continue; }
                if (c == '"') quoted = true;
                else if (c is '{' or '[') depth++;
                else if (c is '}' or ']' && --depth == 0) return i + 1;
            }
            return text.Length;
        }
        int space = text.IndexOfAny(new[] { ' ', '\t', '\n', '\r' }, start);
        return space < 0 ? text.Length : space;
    }

    /// <summary>
    /// A JSON value; an object typed on a command line that dropped its quotes ({year:2060}) has
    /// its names quoted again; anything else is kept as text.
    /// </summary>
    private static JsonNode? Value(string raw, string? type)
    {
        foreach (var text in new[] { raw, Regex.Replace(raw, @"([{,]\s*)([A-Za-z_]\w*)\s*:", "$1\"$2\":") })
        {
            try
            {
                var node = JsonNode.Parse(text);
                if (type == "string" && node is JsonValue value && value.GetValueKind() != JsonValueKind.String)
                    return raw;
                return node;
            }
            catch (JsonException)
            {
            }
        }
        return raw;
    }
}
