/*
 * Exercises AssistantService chat sessions and AssistantKnowledgeBroker against a LoopbackServer
 * that plays the model's streaming endpoint. Docs and State are inert providers, while Executor
 * records each tool call and always answers "hour=10". CreateService points the service at the
 * loopback address and supplies a fixed access token, model name and lease id, so the tests can
 * check the request path, the bearer header and usage events. Server replies are built as
 * server-sent events with Event and Parts.
 */
using System.Text;
using System.Text.Json;
using syrarix.Core.AI;
using syrarix.Data;
using syrarix.Data.Interfaces;

namespace syrarix.Tests.Core;

public class AssistantTests
{
    /// <summary>
    /// Offers no tools and refuses every execution, so every tool the model can reach comes from
    /// Executor.
    /// </summary>
    private sealed class Docs : IAssistantDocsProvider
    {
        public IReadOnlyList<ToolDefinition> GetToolDefinitions() => Array.Empty<ToolDefinition>();
        public bool TryExecuteTool(string toolName, string jsonArgs, out Dictionary<string, object> response) { response = null!; return false; }
    }

    private sealed class State : IAssistantStateProvider
    {
        public event Action StateChanged { add { } remove { } }
        /// <summary>
        /// Fixed project context. GetCompactState reports the sunlight module, which the first
        /// request's state block is built from.
        /// </summary>
        public ProjectContextSnapshot GetProjectContext() => new(52.5, 13.4, "Berlin", false, 2025);
        public SiteInputSnapshot GetSiteInputs() => new(GetProjectContext(), null!, null!, null!, null!);
        public string GetStateDescription() => "";
        public Dictionary<string, object> GetCurrentSettings() => new();
        public Dictionary<string, object> GetCompactState(string focusHint) => new() { ["module"] = "sunlight" };
        public IReadOnlyList<ToolDefinition> GetToolDefinitions() => Array.Empty<ToolDefinition>();
        public bool TryExecuteTool(string toolName, string jsonArgs, out Dictionary<string, object> response) { response = null!; return false; }
    }

    private sealed class Executor : IAssistantFunctionExecutor
    {
        public List<(string Name, string Args)> Calls { get; } = new();
        public IReadOnlyList<ToolDefinition> GetToolDefinitions() => new[]
        {
            new ToolDefinition { function = new FunctionDefinition { name = "set_hour", description = "Sets the analysis hour of the day.", parameters = new { type = "object" } } }
        };
        /// <summary>
        /// Every tool counts as state changing.
        /// </summary>
        public bool IsStateChangingTool(string toolName) => true;
        public Task<FunctionExecutionResult> ExecuteAsync(string toolName, string jsonArgs, CancellationToken cancellationToken = default)
        {
            Calls.Add((toolName, jsonArgs));
            // The result is fixed whatever the arguments are. Assertions on "hour=10" therefore
            // check that the text is passed through, and the recorded Calls check the arguments.
            return Task.FromResult(new FunctionExecutionResult(true, "hour=10"));
        }
    }

    /// <summary>
    /// One server-sent event: a "data: " line holding the JSON chunk, ended by a blank line (CRLF
    /// CRLF).
    /// </summary>
    private static string Event(object chunk) => "data: " + JsonSerializer.Serialize(chunk) + "\r\n\r\n";

    /// <summary>
    /// Wraps the parts in candidates[0].content with role "model", the shape of one streamed chunk.
    /// </summary>
    private static object Parts(params object[] parts) => new { candidates = new[] { new { content = new { role = "model", parts } } } };

    /// <summary>
    /// usage is optional. When it is null, the `?.` drops each usage event.
    /// </summary>
    private static AssistantService CreateService(LoopbackServer server, Executor executor, List<AiTokenUsageEvent>? usage = null) =>
        new(new Docs(), new State(), executor, new AssistantServiceOptions
        {
            ServiceAddress = new Uri(server.Address),
            TextAccessTokenProvider = (_, _, _) => Task.FromResult(new GeminiTextAccessToken("tok", DateTimeOffset.UtcNow.AddHours(1), "proj", "models/gemini-test", "lease-1")),
            TokenUsageReceived = e => usage?.Add(e)
        });

    [Fact]
    public async Task Chat_RunsTheToolTheModelAsksFor_AndStreamsTheAnswer()
    {
        int call = 0;
        // call++ counts requests. The first is answered with a run_syrarix_tool call for set_hour
        // (hour 10) that carries a thought signature. The second streams the text in two events,
        // and the last of them carries usageMetadata totalling 16 tokens.
        using var server = new LoopbackServer((_, _) => (200, "text/event-stream", Encoding.UTF8.GetBytes(call++ == 0
            ? Event(Parts(new { functionCall = new { name = "run_syrarix_tool", id = "c1", args = new { tool_name = "set_hour", arguments = new { hour = 10 } } }, thoughtSignature = "sig" }))
            : Event(Parts(new { text = "The hour " })) + Event(new { candidates = new[] { new { content = new { role = "model", parts = new[] { new { text = "is 10." } } } } }, usageMetadata = new { promptTokenCount = 12, candidatesTokenCount = 4, totalTokenCount = 16 } }))));
        var executor = new Executor();
        var usage = new List<AiTokenUsageEvent>();
        using var service = CreateService(server, executor, usage);
        using var session = service.CreateChatSession();
        var chunks = new List<string>();
        bool complete = false;
        session.OnAiResponseChunk += chunks.Add;
        session.OnResponseComplete += () => complete = true;

        await session.ChatAsync("set the hour to 10");

        // The arguments object from the model reaches the executor as compact JSON text.
        Assert.Equal(("set_hour", "{\"hour\":10}"), Assert.Single(executor.Calls));
        Assert.Equal("The hour is 10.", string.Concat(chunks));
        Assert.True(complete);
        // Two requests: one turn in which the model asks for the tool, and one that carries the
        // tool's result.
        Assert.Equal(2, server.Requests.Count);
        Assert.All(server.Requests, r => Assert.Equal(("POST", "/v1beta/models/gemini-test:streamGenerateContent?alt=sse", "Bearer tok"), (r.Method, r.PathAndQuery, r.Authorization)));

        // The model sees the router tools only; the action tool is reached through search and run.
        using var first = JsonDocument.Parse(server.Requests[0].Body);
        // Names are read from the first tools entry's functionDeclarations, in order.
        var declared = first.RootElement.GetProperty("tools")[0].GetProperty("functionDeclarations").EnumerateArray().Select(d => d.GetProperty("name").GetString()).ToList();
        Assert.Equal(new[] { "search_syrarix_tools", "run_syrarix_tool" }, declared);
        Assert.Contains("[CURRENT SYRARIX STATE]", first.RootElement.GetProperty("contents")[0].GetProperty("parts")[0].GetProperty("text").GetString());

        // The second request carries the model's call, signature included, and the result under its id.
        using var second = JsonDocument.Parse(server.Requests[1].Body);
        var contents = second.RootElement.GetProperty("contents");
        // contents[0] is the user message, [1] the model's call with its signature echoed back,
        // and [2] the function response.
        Assert.Equal("sig", contents[1].GetProperty("parts")[0].GetProperty("thoughtSignature").GetString());
        var reply = contents[2].GetProperty("parts")[0].GetProperty("functionResponse");
        Assert.Equal("c1", reply.GetProperty("id").GetString());
        Assert.True(reply.GetProperty("response").GetProperty("success").GetBoolean());

        // One usage event, from the final chunk. The model is reported without the "models/"
        // prefix of the token's model name.
        var used = Assert.Single(usage);
        Assert.Equal(("chat_text", "text", "gemini-test", "lease-1", 16), (used.Purpose, used.Channel, used.Model, used.LeaseId, used.Usage.TotalTokenCount));
    }

    [Fact]
    public async Task Chat_AFailedTurnIsReportedAndLeavesNoHistory()
    {
        int call = 0;
        // The first request fails with 403 and a JSON error body. Later requests succeed.
        using var server = new LoopbackServer((_, _) => call++ == 0
            ? (403, "application/json", Encoding.UTF8.GetBytes("{\"error\":{\"message\":\"quota exceeded\"}}"))
            : (200, "text/event-stream", Encoding.UTF8.GetBytes(Event(Parts(new { text = "Hello." })))));
        using var service = CreateService(server, new Executor());
        using var session = service.CreateChatSession();
        var status = new List<string>();
        var answers = new List<string>();
        session.OnSystemStatus += status.Add;
        session.OnAiResponseChunk += answers.Add;

        await session.ChatAsync("first");
        await session.ChatAsync("second");

        // The status text combines the HTTP status with error.message from the body.
        Assert.Contains("Error: AI request failed (403): quota exceeded", status);
        Assert.Equal("Hello.", string.Concat(answers));
        using var retry = JsonDocument.Parse(server.Requests[1].Body);
        // The retry holds only the second user message, so the failed turn left nothing in the
        // history.
        Assert.Equal(1, retry.RootElement.GetProperty("contents").GetArrayLength());
    }

    [Fact]
    public async Task Broker_SearchesAndRunsTools_AndRejectsARunWithoutAName()
    {
        var executor = new Executor();
        var broker = new AssistantKnowledgeBroker(new Docs(), new State(), executor);

        // The "default_api." prefix on the tool name is accepted, and the query "analysis hour"
        // matches set_hour's description.
        Assert.True(broker.TryExecuteReadOnlyTool("default_api.search_syrarix_tools", "{\"query\":\"analysis hour\"}", out var search));
        var found = Assert.Single((IEnumerable<object>)search["tools"]);
        Assert.Equal("set_hour", ((IReadOnlyDictionary<string, object>)found)["name"]);
        Assert.Contains(broker.LiveToolDefinitions, t => t.function.name == "set_hour");

        // A run without a tool name is answered in process and never reaches the executor.
        Assert.True(broker.TryExecuteReadOnlyTool("run_syrarix_tool", "{\"arguments\":{}}", out var rejected));
        Assert.False((bool)rejected["success"]);
        Assert.Empty(executor.Calls);

        // Here the arguments arrive as a JSON string, not an object. Either way the executor
        // receives {"hour":7}.
        var ran = await broker.ExecuteAsync("run_syrarix_tool", "{\"tool_name\":\"set_hour\",\"arguments\":\"{\\\"hour\\\":7}\"}");
        // The result is the executor's text prefixed with "Tool set_hour: ". It reads "hour=10"
        // although 7 was sent, because Executor's answer is fixed.
        Assert.Equal((true, "Tool set_hour: hour=10"), (ran.Success, ran.Result));
        Assert.Equal(("set_hour", "{\"hour\":7}"), executor.Calls[0]);
        // The emoji, a surrogate pair, is removed and the plain text is kept.
        Assert.Equal("Hi", AssistantKnowledgeBroker.SanitizeModelText("Hi\U0001F600"));
    }
}
