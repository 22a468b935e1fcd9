/*
 * Maps module slugs to read-only dictionaries of documentation entries and answers lookups by slug
 * and entry id. Slugs match without regard to case. TryGetEntry reports a miss with false and a
 * null entry, while GetEntries throws for an unknown slug. Both throw ArgumentException for null,
 * empty or whitespace arguments.
 */
using System;
using System.Collections.Generic;

namespace syrarix.Data;

public static class DocumentationCatalog
{
    public static bool TryGetEntry(string moduleSlug, string id, out DocumentationEntry entry)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleSlug);
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        // Whether the id also matches without regard to case depends on the comparer of the
        // dictionary that CreateEntries returned for that module.
        if (EntriesByModule.TryGetValue(moduleSlug, out IReadOnlyDictionary<string, DocumentationEntry> entries) &&
            entries.TryGetValue(id, out entry))
        {
            return true;
        }

        entry = null;
        return false;
    }

    public static IReadOnlyDictionary<string, DocumentationEntry> GetEntries(string moduleSlug)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleSlug);

        if (EntriesByModule.TryGetValue(moduleSlug, out IReadOnlyDictionary<string, DocumentationEntry> entries))
        {
            return entries;
        }

        // Unlike TryGetEntry, an unknown slug raises an exception here rather than yielding an
        // empty set.
        throw new KeyNotFoundException($"No shared documentation catalog is registered for module '{moduleSlug}'.");
    }

    /// <summary>
    /// The table is built once, no later than the first access. Each slug is paired with the
    /// DocumentationResources member named through nameof, so renaming that member also renames the
    /// string passed to CreateEntries. An exception from any CreateEntries call surfaces as a
    /// TypeInitializationException when the class is used.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, DocumentationEntry>> EntriesByModule =
        new Dictionary<string, IReadOnlyDictionary<string, DocumentationEntry>>(StringComparer.OrdinalIgnoreCase)
        {
            ["start"] = DocumentationResources.CreateEntries(nameof(DocumentationResources.Start)),
            ["insights"] = DocumentationResources.CreateEntries(nameof(DocumentationResources.Insights)),
            ["sunlight"] = DocumentationResources.CreateEntries(nameof(DocumentationResources.Sunlight)),
            ["daylight"] = DocumentationResources.CreateEntries(nameof(DocumentationResources.Daylight)),
            ["wind"] = DocumentationResources.CreateEntries(nameof(DocumentationResources.Wind)),
            ["microclimate"] = DocumentationResources.CreateEntries(nameof(DocumentationResources.Microclimate)),
            ["stormwater"] = DocumentationResources.CreateEntries(nameof(DocumentationResources.Stormwater)),
            ["earthworks"] = DocumentationResources.CreateEntries(nameof(DocumentationResources.Earthworks)),
            ["views"] = DocumentationResources.CreateEntries(nameof(DocumentationResources.Views)),
            ["terrain"] = DocumentationResources.CreateEntries(nameof(DocumentationResources.Terrain)),
            ["tree"] = DocumentationResources.CreateEntries(nameof(DocumentationResources.Tree)),
            ["carbon"] = DocumentationResources.CreateEntries(nameof(DocumentationResources.Carbon)),
            ["biodiversity"] = DocumentationResources.CreateEntries(nameof(DocumentationResources.Biodiversity)),
            ["tutorial"] = DocumentationResources.CreateEntries(nameof(DocumentationResources.Tutorial)),
        };
}
