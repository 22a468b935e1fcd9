/*
 * Logs assistant turns. BeginTurn records the prompt and compact state and returns an index that
 * each other method takes. Model call indices then order the responses, tool searches, tool calls,
 * tool results, and the final response or error within that turn.
 */
namespace syrarix.Core.AI;

public interface IAssistantInteractionLogger
{
    int BeginTurn(string prompt, IReadOnlyDictionary<string, object> compactState);
    void LogModelResponse(int turnIndex, int modelCallIndex, string text, IReadOnlyList<AssistantTraceFunctionCall> functionCalls);
    void LogToolSearch(int turnIndex, int modelCallIndex, string query, IReadOnlyList<AssistantTraceToolSearchResult> results);
    void LogToolCall(int turnIndex, int modelCallIndex, string modelToolName, string actualToolName, string argsJson);
    void LogToolResult(int turnIndex, int modelCallIndex, string toolName, bool success, object? result, IReadOnlyDictionary<string, object[]>? delta);
    void LogFinalResponse(int turnIndex, int modelCallCount, string text);
    void LogTurnError(int turnIndex, string message);
}
