/*
 * Builds a catalog of tool definitions from documentation, state, action and optional site-insight
 * lists. Each entry is tagged with its source and whether it changes state, and read-only names
 * are recorded. Entries come from AssistantToolSearchIndex.CreateEntry, and a catalog is obtained
 * only through Create.
 */
using syrarix.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace syrarix.Core.AI
{
    /// <summary>
    /// Name is taken from the tool definition's function name and is the key Create deduplicates
    /// on.
    /// </summary>
    internal sealed record AssistantToolCatalogEntry(
        ToolDefinition Tool,
        AssistantToolSource Source,
        bool StateChanging,
        string RetrievalText,
        IReadOnlyList<string> Keywords)
    {
        public string Name => Tool.function.name;
    }

    internal sealed record AssistantToolSearchHit(AssistantToolCatalogEntry Entry, double Score);

    internal sealed class AssistantToolCatalog
    {
        /// <summary>
        /// This is a case-insensitive set of documentation, state and site-insight tool names.
        /// Action tools are never added, whatever their state-changing flag.
        /// </summary>
        private readonly HashSet<string> _readOnlyToolNames;

        private AssistantToolCatalog(
            IReadOnlyList<AssistantToolCatalogEntry> entries,
            HashSet<string> readOnlyToolNames)
        {
            Entries = entries;
            _readOnlyToolNames = readOnlyToolNames;
        }

        public IReadOnlyList<AssistantToolCatalogEntry> Entries { get; }

        /// <summary>
        /// The queried name passes through NormalizeToolName, while stored names were added as
        /// given.
        /// </summary>
        public bool IsReadOnly(string toolName)
        {
            return _readOnlyToolNames.Contains(AssistantKnowledgeBroker.NormalizeToolName(toolName));
        }

        public static AssistantToolCatalog Create(
            IReadOnlyList<ToolDefinition> documentationTools,
            IReadOnlyList<ToolDefinition> stateTools,
            IReadOnlyList<ToolDefinition> actionTools,
            ToolDefinition? siteInsightsTool,
            Func<string, bool> isActionToolStateChanging)
        {
            var readOnlyToolNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var entries = new List<AssistantToolCatalogEntry>();

            foreach (var tool in documentationTools)
            {
                readOnlyToolNames.Add(tool.function.name);
                entries.Add(AssistantToolSearchIndex.CreateEntry(
                    tool,
                    AssistantToolSource.Documentation,
                    stateChanging: false));
            }

            foreach (var tool in stateTools)
            {
                readOnlyToolNames.Add(tool.function.name);
                entries.Add(AssistantToolSearchIndex.CreateEntry(
                    tool,
                    AssistantToolSource.State,
                    stateChanging: false));
            }

            // Only action tools take StateChanging from the caller's predicate.
            foreach (var tool in actionTools)
            {
                entries.Add(AssistantToolSearchIndex.CreateEntry(
                    tool,
                    AssistantToolSource.Action,
                    isActionToolStateChanging(tool.function.name)));
            }

            if (siteInsightsTool != null)
            {
                readOnlyToolNames.Add(siteInsightsTool.function.name);
                entries.Add(AssistantToolSearchIndex.CreateEntry(
                    siteInsightsTool,
                    AssistantToolSource.SiteInsights,
                    stateChanging: false));
            }

            // Among entries whose names match ignoring case, the first one in insertion order is
            // kept. For example, a state tool "GetUser" and an action tool "getuser" leave only
            // the state entry. The read-only set still holds every non-action name.
            var uniqueEntries = entries
                .GroupBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
            return new AssistantToolCatalog(uniqueEntries, readOnlyToolNames);
        }
    }
}
