/*
 * Lists assistant tools and runs one by name with JSON arguments, returning success and an out
 * reply.
 */
using System.Collections.Generic;

namespace syrarix.Data.Interfaces;

public interface IAssistantDocsProvider
{
    IReadOnlyList<ToolDefinition> GetToolDefinitions();

    bool TryExecuteTool(string toolName, string jsonArgs, out Dictionary<string, object> response);
}
