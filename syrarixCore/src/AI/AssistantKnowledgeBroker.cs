/*
 * Routes the assistant's tool calls across a documentation provider, a state provider, a function
 * executor and an optional site-insights callback. The constructor gathers every tool definition
 * into a catalog and a search index. The model is offered only the documentation tools plus a
 * router pair, and reaches the rest by calling search_syrarix_tools and then run_syrarix_tool with
 * a returned name. A caller first tries TryExecuteReadOnlyTool, which answers search,
 * documentation, state and site-insight calls in process. It then falls back to ExecuteAsync,
 * which unwraps a routed call and hands it to the executor.
 */
using System.Text;
using System.Text.Json;
using syrarix.Data;
using syrarix.Data.Interfaces;

#nullable enable

namespace syrarix.Core.AI;

public sealed class AssistantKnowledgeBroker
{
    /// <summary>
    /// Result count for search_syrarix_tools when max_results is missing or unusable;
    /// MaxToolSearchLimit is the upper bound SearchTools clamps any request to.
    /// </summary>
    private const int DefaultToolSearchLimit = 6;
    private const int MaxToolSearchLimit = 10;

    private readonly IAssistantDocsProvider _docsProvider;
    private readonly IAssistantStateProvider _stateProvider;
    private readonly IAssistantFunctionExecutor _functionExecutor;
    /// <summary>
    /// Optional. When this is null, or when it returns null, get_site_insights answers with
    /// available=false instead of failing.
    /// </summary>
    private readonly Func<SiteInsightsSnapshot?>? _siteInsightsAccessor;
    private readonly AssistantToolCatalog _toolCatalog;
    private readonly AssistantToolSearchIndex _toolIndex;
    private readonly IReadOnlyList<ToolDefinition> _modelToolDefinitions;
    private readonly IReadOnlyList<ToolDefinition> _liveToolDefinitions;

    /// <summary>
    /// Builds the catalog from the three providers' tool lists plus the site-insights tool. The
    /// model list holds the documentation tools and the search/run router pair; the live list holds
    /// every catalogued tool and the router pair.
    /// </summary>
    public AssistantKnowledgeBroker(
        IAssistantDocsProvider docsProvider,
        IAssistantStateProvider stateProvider,
        IAssistantFunctionExecutor functionExecutor,
        Func<SiteInsightsSnapshot?>? getSiteInsights = null)
    {
        _docsProvider = docsProvider;
        _stateProvider = stateProvider;
        _functionExecutor = functionExecutor;
        _siteInsightsAccessor = getSiteInsights;

        var documentationTools = docsProvider.GetToolDefinitions();
        _toolCatalog = AssistantToolCatalog.Create(
            documentationTools,
            stateProvider.GetToolDefinitions(),
            functionExecutor.GetToolDefinitions(),
            CreateSiteInsightsToolDefinition(),
            functionExecutor.IsStateChangingTool);
        // The index is built once here from the catalog entries, so search results reflect the
        // tools known at construction.
        _toolIndex = new AssistantToolSearchIndex(_toolCatalog.Entries);

        // One pair of router definitions is shared by both lists, so the model-facing list and the
        // live list describe the router identically.
        var routerTools = new[] { CreateToolSearchToolDefinition(), CreateToolRunToolDefinition() };
        _modelToolDefinitions = documentationTools.Concat(routerTools).ToList();
        _liveToolDefinitions = _toolCatalog.Entries.Select(entry => entry.Tool).Concat(routerTools).ToList();
    }

    public IReadOnlyList<ToolDefinition> ToolDefinitions => _modelToolDefinitions;

    public IReadOnlyList<ToolDefinition> LiveToolDefinitions => _liveToolDefinitions;

    /// <summary>
    /// Lists every catalog entry sorted by source, then by name ignoring case. Entries use the same
    /// shape as search results, with a score of 0 because no query is involved.
    /// </summary>
    public IReadOnlyList<Dictionary<string, object>> GetToolCatalogForDiagnostics()
    {
        return _toolCatalog.Entries
            .OrderBy(entry => entry.Source)
            .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .Select(entry => BuildToolSearchResult(entry, 0))
            .ToList();
    }

    /// <summary>
    /// Returns true only when the call could be answered without the executor. A false result means
    /// the caller must fall back to ExecuteAsync. A malformed run_syrarix_tool call still returns
    /// true, carrying the error response, so it never reaches the executor.
    /// </summary>
    public bool TryExecuteReadOnlyTool(string toolName, string jsonArgs, out Dictionary<string, object> response)
    {
        var normalizedToolName = NormalizeToolName(toolName);
        // Tool search is answered entirely here and always returns true; malformed JSON just
        // yields an empty query and the default limit.
        if (string.Equals(normalizedToolName, AssistantProfile.SearchToolsToolName, StringComparison.OrdinalIgnoreCase))
        {
            response = SearchTools(jsonArgs);
            return true;
        }

        if (string.Equals(normalizedToolName, AssistantProfile.RunToolToolName, StringComparison.OrdinalIgnoreCase))
        {
            if (!TryReadToolInvocation(jsonArgs, out var targetToolName, out var targetToolArgs, out response))
            {
                return true;
            }

            // The target name is normalized again because the model may also pass a prefixed name
            // inside the arguments, for example "default_api.get_project_context".
            targetToolName = NormalizeToolName(targetToolName);
            if (TryExecuteRoutableReadOnlyTool(targetToolName, targetToolArgs, out var targetResponse))
            {
                // The target's response is wrapped with success=true and the tool name. Any
                // success=false inside the target's own response stays nested under "response".
                response = BuildToolRunResponse(targetToolName, targetResponse);
                return true;
            }

            // The target was not read-only here. Returning false lets the caller dispatch the same
            // run_syrarix_tool call through ExecuteAsync.
            response = null!;
            return false;
        }

        // A documentation, state or site-insight tool called directly by its own name is also
        // answered here.
        if (TryExecuteRoutableReadOnlyTool(normalizedToolName, jsonArgs, out response))
        {
            return true;
        }

        // False means response is unset, so callers must not read it.
        response = null!;
        return false;
    }

    public async Task<FunctionExecutionResult> ExecuteAsync(string toolName, string jsonArgs, CancellationToken cancellationToken = default)
    {
        var normalizedToolName = NormalizeToolName(toolName);
        if (string.Equals(normalizedToolName, AssistantProfile.RunToolToolName, StringComparison.OrdinalIgnoreCase))
        {
            if (!TryReadToolInvocation(jsonArgs, out var targetToolName, out var targetToolArgs, out var errorResponse))
            {
                // Reuses the same error text the read-only path would return for a malformed
                // router call.
                return new FunctionExecutionResult(false, errorResponse["error"].ToString() ?? "Invalid tool call.");
            }

            targetToolName = NormalizeToolName(targetToolName);
            // Only the target runs; the router call never reaches the executor under its own name.
            var targetResult = await _functionExecutor.ExecuteAsync(targetToolName, targetToolArgs, cancellationToken).ConfigureAwait(false);
            // Success comes from the target, and the text is prefixed with the target's name, so a
            // result "done" from tool x becomes "Tool x: done".
            return new FunctionExecutionResult(targetResult.Success, $"Tool {targetToolName}: {targetResult.Result}");
        }

        // Any other name, including a read-only one, is passed to the executor after
        // normalization.
        return await _functionExecutor.ExecuteAsync(normalizedToolName, jsonArgs, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// run_syrarix_tool always counts as state changing because its target is unknown until the
    /// arguments are parsed. The catalog's read-only flag wins over the executor's answer.
    /// </summary>
    public bool IsStateChangingTool(string toolName)
    {
        var normalizedToolName = NormalizeToolName(toolName);
        if (string.Equals(normalizedToolName, AssistantProfile.RunToolToolName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (_toolCatalog.IsReadOnly(normalizedToolName))
        {
            return false;
        }

        return _functionExecutor.IsStateChangingTool(normalizedToolName);
    }

    /// <summary>
    /// Returns the prompt unchanged; nothing is added to it here.
    /// </summary>
    public string PrepareUserPrompt(string userPrompt)
    {
        return userPrompt;
    }

    /// <summary>
    /// focusHint is passed straight to the state provider, which decides what it means.
    /// </summary>
    public Dictionary<string, object> GetCompactState(string? focusHint)
    {
        return _stateProvider.GetCompactState(focusHint);
    }

    /// <summary>
    /// Trims the name, keeps only the text after the last colon when something follows it, then
    /// drops a leading "default_api." ignoring case. For example, "
    /// functions:default_api.get_project_context " becomes "get_project_context", while "abc:" is
    /// kept whole. Casing is preserved, so callers either compare ignoring case or lowercase the
    /// result. Null or blank input gives an empty string.
    /// </summary>
    internal static string NormalizeToolName(string? toolName)
    {
        if (string.IsNullOrWhiteSpace(toolName))
        {
            return string.Empty;
        }

        var normalized = toolName.Trim();
        var separatorIndex = normalized.LastIndexOf(':');
        if (separatorIndex >= 0 && separatorIndex < normalized.Length - 1)
        {
            normalized = normalized[(separatorIndex + 1)..];
        }

        if (normalized.StartsWith("default_api.", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized["default_api.".Length..];
        }

        return normalized;
    }

    public static string SanitizeModelText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            // Null and empty inputs come back as they are.
            return text!;
        }

        var builder = new StringBuilder(text.Length);
        // Walking runes rather than chars keeps a surrogate pair together, so a code point above
        // U+FFFF is tested and dropped as one value.
        foreach (var rune in text.EnumerateRunes())
        {
            var value = rune.Value;
            // The ranges cover Unicode emoji, pictograph, dingbat and symbol blocks, plus the
            // variation selectors, zero-width joiner and combining keycap mark used inside emoji
            // sequences. For example, "Done" followed by a space and U+2705 becomes "Done "
            // because U+2705 falls in 0x2700 to 0x27BF.
            var isDisallowedDecoration =
                (value >= 0x1F1E6 && value <= 0x1F1FF) ||
                (value >= 0x1F300 && value <= 0x1F5FF) ||
                (value >= 0x1F600 && value <= 0x1F64F) ||
                (value >= 0x1F680 && value <= 0x1F6FF) ||
                (value >= 0x1F700 && value <= 0x1F77F) ||
                (value >= 0x1F780 && value <= 0x1F7FF) ||
                (value >= 0x1F800 && value <= 0x1F8FF) ||
                (value >= 0x1F900 && value <= 0x1F9FF) ||
                (value >= 0x1FA70 && value <= 0x1FAFF) ||
                (value >= 0x2600 && value <= 0x26FF) ||
                (value >= 0x2700 && value <= 0x27BF) ||
                (value >= 0xFE00 && value <= 0xFE0F) ||
                value == 0x200D ||
                value == 0x20E3;

            if (!isDisallowedDecoration)
            {
                builder.Append(rune.ToString());
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Providers are asked in a fixed order, documentation first and then state, and the first one
    /// that claims the name answers. Site insights are handled here rather than by a provider, and
    /// only after both providers decline.
    /// </summary>
    private bool TryExecuteRoutableReadOnlyTool(string toolName, string jsonArgs, out Dictionary<string, object> response)
    {
        if (_docsProvider.TryExecuteTool(toolName, jsonArgs, out response))
        {
            return true;
        }

        if (_stateProvider.TryExecuteTool(toolName, jsonArgs, out response))
        {
            return true;
        }

        if (string.Equals(toolName, AssistantProfile.GetSiteInsightsToolName, StringComparison.OrdinalIgnoreCase))
        {
            response = BuildSiteInsightsResponse();
            return true;
        }

        response = null!;
        return false;
    }

    private Dictionary<string, object> SearchTools(string jsonArgs)
    {
        var query = ReadStringArg(jsonArgs, "query") ?? string.Empty;
        // Clamped to 1 through 10: 25 gives 10, while 0 or -3 gives 1. A missing, fractional or
        // non-numeric value gives 6, because ReadIntArg only accepts whole Int32 numbers.
        var maxResults = Math.Clamp(ReadIntArg(jsonArgs, "max_results") ?? DefaultToolSearchLimit, 1, MaxToolSearchLimit);
        var matches = _toolIndex.Search(query, maxResults)
            .Select(match => BuildToolSearchResult(match.Entry, match.Score))
            .Cast<object>()
            .ToList();

        return new Dictionary<string, object>
        {
            ["success"] = true,
            ["query"] = query,
            ["count"] = matches.Count,
            ["tools"] = matches
        };
    }

    /// <summary>
    /// Shared by search results and diagnostics. Source is the enum name in lowercase, and score is
    /// rounded to four places, so 0.123456 becomes 0.1235.
    /// </summary>
    private static Dictionary<string, object> BuildToolSearchResult(AssistantToolCatalogEntry entry, double score)
    {
        return new Dictionary<string, object>
        {
            ["name"] = entry.Tool.function.name,
            ["description"] = entry.Tool.function.description,
            ["keywords"] = entry.Keywords,
            ["parameters"] = entry.Tool.function.parameters,
            ["state_changing"] = entry.StateChanging,
            ["source"] = entry.Source.ToString().ToLowerInvariant(),
            ["score"] = Math.Round(score, 4)
        };
    }

    /// <summary>
    /// Accepts tool_name or name for the target, and arguments or args for its input; the first
    /// spelling found wins. Arguments given as a JSON string are taken as already-serialized text,
    /// while an object or any other value is passed as its raw JSON. Missing arguments become "{}".
    /// </summary>
    private static bool TryReadToolInvocation(string jsonArgs, out string toolName, out string toolArgs, out Dictionary<string, object> errorResponse)
    {
        toolName = string.Empty;
        toolArgs = "{}";
        errorResponse = new Dictionary<string, object>();

        try
        {
            // Blank input parses as an empty object, which then fails the name check below.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(jsonArgs) ? "{}" : jsonArgs);
            var root = document.RootElement;
            toolName = ReadString(root, "tool_name", "name")?.Trim() ?? string.Empty;
            if (root.TryGetProperty("arguments", out var argumentsElement) ||
                root.TryGetProperty("args", out argumentsElement))
            {
                toolArgs = argumentsElement.ValueKind == JsonValueKind.String
                    ? argumentsElement.GetString() ?? "{}"
                    : argumentsElement.GetRawText();
            }

            // A parsed document without a non-blank name falls through to the same error as
            // unparseable JSON.
            if (!string.IsNullOrWhiteSpace(toolName))
            {
                return true;
            }
        }
        catch (JsonException)
        {
            // Handled below as an invalid run_syrarix_tool invocation.
        }

        errorResponse = new Dictionary<string, object>
        {
            ["success"] = false,
            ["error"] = "run_syrarix_tool requires a tool_name and optional arguments object."
        };
        return false;
    }

    /// <summary>
    /// Any JSON parse error gives null, so the caller uses its default.
    /// </summary>
    private static string? ReadStringArg(string jsonArgs, string propertyName)
    {
        try
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(jsonArgs) ? "{}" : jsonArgs);
            return ReadString(document.RootElement, propertyName);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static int? ReadIntArg(string jsonArgs, string propertyName)
    {
        try
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(jsonArgs) ? "{}" : jsonArgs);
            if (document.RootElement.TryGetProperty(propertyName, out var value) &&
                value.ValueKind == JsonValueKind.Number &&
                value.TryGetInt32(out var number))
            {
                return number;
            }
        }
        catch (JsonException)
        {
            // Use default below.
        }

        return null;
    }

    /// <summary>
    /// Properties are tried in the order given. One that exists but is not a string is skipped
    /// rather than returned.
    /// </summary>
    private static string? ReadString(JsonElement element, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            if (element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }
        }

        return null;
    }

    private static Dictionary<string, object> BuildToolRunResponse(string toolName, object response)
    {
        return new Dictionary<string, object>
        {
            ["success"] = true,
            ["tool"] = toolName,
            ["response"] = response
        };
    }

    private Dictionary<string, object> BuildSiteInsightsResponse()
    {
        // The accessor runs on every call, so each response reflects the latest snapshot.
        var snapshot = _siteInsightsAccessor?.Invoke();
        if (snapshot is null)
        {
            return new Dictionary<string, object>
            {
                ["success"] = false,
                ["available"] = false,
                ["reason"] = "Site insights are not ready yet."
            };
        }

        return new Dictionary<string, object>
        {
            ["success"] = true,
            ["available"] = true,
            ["is_complete"] = snapshot.IsComplete,
            ["generated_at_utc"] = snapshot.GeneratedAtUtc,
            ["summary"] = snapshot.Summary ?? string.Empty,
            ["climate_analog_2050"] = BuildAnalogResponse(snapshot.ClimateAnalog2050),
            ["climate_analog_2075"] = BuildAnalogResponse(snapshot.ClimateAnalog2075)
        };
    }

    private static object BuildAnalogResponse(ClimateAnalogResult? analog)
    {
        if (analog is null)
        {
            return new Dictionary<string, object>
            {
                ["available"] = false
            };
        }

        return new Dictionary<string, object>
        {
            ["available"] = true,
            ["city"] = analog.CityName ?? string.Empty,
            ["latitude"] = analog.Latitude,
            ["longitude"] = analog.Longitude,
            ["no_analog_exists"] = analog.NoAnalogExists
        };
    }

    /// <summary>
    /// Declares an empty parameter object, so the model calls this tool with no arguments.
    /// </summary>
    private static ToolDefinition CreateSiteInsightsToolDefinition()
    {
        return new ToolDefinition
        {
            function = new FunctionDefinition
            {
                name = AssistantProfile.GetSiteInsightsToolName,
                description = "Returns the cached site-specific insight summary and climate analog outputs generated for the current project. Use this when the user asks for insight text that was already prepared for the project.",
                parameters = new
                {
                    type = "object",
                    properties = new { },
                    required = Array.Empty<string>()
                }
            }
        };
    }

    /// <summary>
    /// The router descriptions name the other router tool literally rather than through the
    /// AssistantProfile constants.
    /// </summary>
    private static ToolDefinition CreateToolSearchToolDefinition()
    {
        return new ToolDefinition
        {
            function = new FunctionDefinition
            {
                name = AssistantProfile.SearchToolsToolName,
                description = "Searches syrarix's available project, state, and action tools. Use this before running a project or analysis tool through run_syrarix_tool.",
                parameters = new
                {
                    type = "object",
                    properties = new
                    {
                        query = new
                        {
                            type = "string",
                            description = "Plain-language search query, for example project context, current settings, run an analysis, change a control, or filter results."
                        },
                        max_results = new
                        {
                            type = "number",
                            description = "Optional result count from 1 to 10."
                        }
                    },
                    required = new[] { "query" }
                }
            }
        };
    }

    private static ToolDefinition CreateToolRunToolDefinition()
    {
        return new ToolDefinition
        {
            function = new FunctionDefinition
            {
                name = AssistantProfile.RunToolToolName,
                description = "Runs one syrarix tool by exact name after search_syrarix_tools has returned its schema. Pass arguments as a JSON object that matches the returned parameters.",
                parameters = new
                {
                    type = "object",
                    properties = new
                    {
                        tool_name = new
                        {
                            type = "string",
                            description = "Exact tool name returned by search_syrarix_tools."
                        },
                        arguments = new
                        {
                            type = "object",
                            description = "Arguments object matching the searched tool schema."
                        }
                    },
                    required = new[] { "tool_name", "arguments" }
                }
            }
        };
    }
}
