using System.Text.Json;
using Rhino;
using syrarix.AI;
using syrarix.Data;
using syrarix.Telemetry;

namespace syrarix.Tests.AI;

/// <summary>The assistant as the plug-in joins it: a prompt typed on the command line, the model's tool call run on the document, the session's telemetry.</summary>
[Collection(AssistantHostCollection.Name)]
public class AssistantTests
{
    [Fact]
    public void Typed_prompt_runs_the_named_tool_on_the_document_and_the_model_replies_with_its_result()
    {
        AssistantHost.LoadPlugIn();
        using var tokens = AssistantHost.UseTokenService();
        var sun = RhinoDoc.ActiveDoc.Lights.Sun;
        // The server's answer list keeps growing across tests, so this test's answers are found
        // from this starting count rather than from index zero.
        int answers = AssistantHost.Server.Answers.Count;

        AssistantHost.Run("syrarixAICommand \"run_syrarix_tool tool_name=set_location arguments={latitude:48.85,longitude:2.35}\"");

        // Two new answers are waited for, and the reply checked below is the second of them, at
        // answers + 1.
        Assert.True(AssistantHost.PumpUntil(() => AssistantHost.Server.Answers.Count >= answers + 2));
        Assert.Equal(48.85, sun.Latitude, 6);
        Assert.Equal(2.35, sun.Longitude, 6);
        var reply = JsonDocument.Parse(AssistantHost.Server.Answers[answers + 1]).RootElement
            .GetProperty("candidates")[0].GetProperty("content").GetProperty("parts")[0].GetProperty("text").GetString();
        Assert.Contains("run_syrarix_tool: {\"result\":\"Tool set_location:", reply);
        Assert.Contains("\"success\":true", reply);
    }

    [Fact]
    public void Ending_the_session_posts_its_interactions_and_token_usage_and_uploads_the_assistants_trace()
    {
        AssistantHost.LoadPlugIn();
        using var tokens = AssistantHost.UseTokenService();
        SessionMonitor.Instance.Start();
        AssistantHost.Run("syrarixAICommand \"search_syrarix_tools sun\"");
        // The logger must have counted two requests before the session stops, which matches the
        // request_count of 2 checked on the posted usage.
        Assert.True(AssistantHost.PumpUntil(() => AiTokenUsageLogger.Instance.GetSnapshot().Sum(s => s.RequestCount) >= 2));
        string id = SessionMonitor.Instance.Session.SessionId.ToString();
        // Posted returns null until a telemetry post carrying this session's id arrives, so the
        // pump below can poll it.
        string Posted() => AssistantHost.Server.Telemetry.FirstOrDefault(t => t.Contains(id));

        // Stopping the session is what sends the telemetry and the trace; both only show up once
        // the queue is pumped.
        SessionMonitor.Instance.Stop();

        Assert.True(AssistantHost.PumpUntil(() => Posted() != null && AssistantHost.Server.Traces.Count > 0));
        var session = JsonDocument.Parse(Posted()).RootElement;
        Assert.True(session.GetProperty("interactions").GetProperty("AI_TextPrompt").GetInt32() >= 1);
        // Assert.Single requires the usage to come as a single entry for this purpose and model.
        var usage = Assert.Single(session.GetProperty("ai_token_usage").EnumerateArray());
        Assert.Equal(("chat_text", "stand-in", 2), (usage.GetProperty("purpose").GetString(), usage.GetProperty("model").GetString(), usage.GetProperty("request_count").GetInt32()));
        Assert.True(usage.GetProperty("total_tokens").GetInt64() > 0);
        // The trace is tied to the session by its session uuid and must record at least one turn.
        Assert.Contains(AssistantHost.Server.Traces, t => t["turnCount"]?.GetValue<int>() > 0 && t["sessionUuid"]?.GetValue<string>() == session.GetProperty("session_uuid").GetString());
        // The monitor is started again so that later tests in the collection find a running
        // session.
        SessionMonitor.Instance.Start();
    }

    [Fact]
    public async Task Tools_run_on_the_ui_thread_and_failures_come_back_as_unsuccessful_results()
    {
        AssistantHost.LoadPlugIn();
        var executor = new RhinoAssistantFunctionExecutor();
        var year = SyrarixData.GlobalSettings.ProjectionYear;

        // The year is held to the binding's range, not the one the description quotes.
        var set = executor.ExecuteAsync("set_design_year", "{\"year\":2100}");
        Assert.True(AssistantHost.PumpUntil(() => set.IsCompleted));
        Assert.True((await set).Success);
        // A year of 2100 lies above the binding's maximum, so the stored value ends up at
        // MaxValue.
        Assert.Equal(year.MaxValue, year.CurrentValue);

        // A call with no year and a call naming an unregistered tool both come back as
        // unsuccessful results, not exceptions, and neither changes the year.
        var missing = executor.ExecuteAsync("set_design_year", "{}");
        var unknown = executor.ExecuteAsync("set_weather", "{}");
        Assert.True(AssistantHost.PumpUntil(() => missing.IsCompleted && unknown.IsCompleted));
        Assert.False((await missing).Success);
        Assert.StartsWith("Error: ", (await missing).Result);
        Assert.Equal("Error: Unknown AI tool 'set_weather'.", (await unknown).Result);
        Assert.Equal(year.MaxValue, year.CurrentValue);

        // A call cancelled before it is dispatched never reaches the document.
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // The token is already cancelled, so the call throws an OperationCanceledException or a
        // subclass of it instead of returning a result.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => executor.ExecuteAsync("set_design_year", "{\"year\":2030}", cancelled.Token));
        AssistantHost.PumpUntil(() => true);
        Assert.Equal(year.MaxValue, year.CurrentValue);
    }

    [Fact]
    public void Interactive_tool_names_route_by_module_prefix_and_action()
    {
        AssistantHost.LoadPlugIn();
        // Leading and trailing spaces and letter case do not matter, but a name needs both a known
        // module prefix and an action after the underscore; null is refused and leaves the
        // delegate null.
        Assert.True(RhinoAssistantInteractiveCommandRegistry.TryCreate(" Wind_AddAnalysisObjects ", out _));
        Assert.True(RhinoAssistantInteractiveCommandRegistry.TryCreate("wind_setdomain", out _));
        Assert.True(RhinoAssistantInteractiveCommandRegistry.TryCreate("sunlight_addfocusobjects", out _));
        Assert.False(RhinoAssistantInteractiveCommandRegistry.TryCreate("_addanalysisobjects", out _));
        Assert.False(RhinoAssistantInteractiveCommandRegistry.TryCreate("wind_", out _));
        Assert.False(RhinoAssistantInteractiveCommandRegistry.TryCreate("stormwater_addanalysisobjects", out _));
        Assert.False(RhinoAssistantInteractiveCommandRegistry.TryCreate(null, out var execute));
        Assert.Null(execute);
    }
}
