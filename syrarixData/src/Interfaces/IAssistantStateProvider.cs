/*
 * Supplies assistant-facing snapshots of the project, site inputs and settings, signals changes
 * through StateChanged, and carries the same tool listing and Try-style execution signatures as
 * IAssistantDocsProvider.
 */
using System.Collections.Generic;

namespace syrarix.Data.Interfaces;

public interface IAssistantStateProvider
{
    event System.Action StateChanged;

    ProjectContextSnapshot GetProjectContext();

    SiteInputSnapshot GetSiteInputs();

    string GetStateDescription();

    Dictionary<string, object> GetCurrentSettings();

    Dictionary<string, object> GetCompactState(string focusHint);

    IReadOnlyList<ToolDefinition> GetToolDefinitions();

    bool TryExecuteTool(string toolName, string jsonArgs, out Dictionary<string, object> response);
}
