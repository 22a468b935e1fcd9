/*
 * Lists tools, marks which ones change state, and runs a tool asynchronously by name with JSON
 * arguments and an optional cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace syrarix.Data.Interfaces;

public interface IAssistantFunctionExecutor
{
    IReadOnlyList<ToolDefinition> GetToolDefinitions();

    bool IsStateChangingTool(string toolName);

    Task<FunctionExecutionResult> ExecuteAsync(string toolName, string jsonArgs, CancellationToken cancellationToken = default);
}
