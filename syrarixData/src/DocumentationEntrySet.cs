/*
 * Builds an id-keyed, read-only lookup of documentation entries, matching ids without regard to
 * case, from either an argument list or any sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace syrarix.Data;

public static class DocumentationEntrySet
{
    public static IReadOnlyDictionary<string, DocumentationEntry> Create(params DocumentationEntry[] entries)
    {
        // ToDictionary throws on a null id, or on two ids that are equal when case is ignored.
        return entries.ToDictionary(entry => entry.Id, StringComparer.OrdinalIgnoreCase);
    }

    public static IReadOnlyDictionary<string, DocumentationEntry> Create(IEnumerable<DocumentationEntry> entries)
    {
        return entries.ToDictionary(entry => entry.Id, StringComparer.OrdinalIgnoreCase);
    }
}
