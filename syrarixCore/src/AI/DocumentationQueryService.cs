/*
 * Builds an in-memory index of documentation entries from a fixed list of modules at construction,
 * and serves two assistant tools over it: a keyword search and a fetch by id. GetToolDefinitions
 * describes the JSON parameters of both tools. TryExecuteTool dispatches by tool name to builders
 * that parse the JSON arguments and return plain dictionaries. Search scores every indexed
 * document against the whole query and its split terms, then filters, sorts and truncates the
 * results. The index is never modified after the constructor.
 */
namespace syrarix.Core.AI;

public sealed class DocumentationQueryService : syrarix.Data.Interfaces.IAssistantDocsProvider
{
  /// <summary>
  /// Flattened index of every entry from every listed module, in module order and then catalog
  /// order.
  /// </summary>
  private readonly IReadOnlyList<IndexedDoc> _documents;

  public DocumentationQueryService()
  {
    // Each slug becomes the prefix of a composite id such as "wind:<entry id>", and it is the
    // value matched by the search module filter.
    var modules = new[]
    {
      "start",
      "insights",
      "sunlight",
      "wind",
      "microclimate",
      "stormwater",
      "earthworks",
      "views",
      "terrain",
      "tree",
      "carbon",
      "biodiversity"
    };

    _documents = modules
      .SelectMany(module => syrarix.Data.DocumentationCatalog.GetEntries(module).Values.Select(entry => CreateIndexedDoc(module, entry)))
      .ToList();
  }

  /// <summary>
  /// The tool names here must match the switch cases in TryExecuteTool. The limit default and
  /// maximum described here are enforced in BuildSearchResponse.
  /// </summary>
  public IReadOnlyList<syrarix.Data.ToolDefinition> GetToolDefinitions()
  {
    return new[]
    {
      new syrarix.Data.ToolDefinition
      {
        function = new syrarix.Data.FunctionDefinition
        {
          name = "search_syrarix_docs",
          description = "Searches the shared syrarix documentation catalog for workflows, controls, reasons for using operations, and module explanations. Prefer this first for UI and workflow questions.",
          parameters = new
          {
            type = "object",
            properties = new
            {
              query = new { type = "string", description = "The documentation question or keywords to search for." },
              module = new { type = "string", description = "Optional module slug such as start, insights, sunlight, wind, microclimate, stormwater, earthworks, or views." },
              limit = new { type = "number", description = "Optional maximum number of results to return. Default 3, maximum 8." }
            },
            required = new[] { "query" }
          }
        }
      },
      new syrarix.Data.ToolDefinition
      {
        function = new syrarix.Data.FunctionDefinition
        {
          name = "get_syrarix_doc",
          description = "Fetches the full documentation entry after searching. Use when you already know the documentation ids and need the complete explanation.",
          parameters = new
          {
            type = "object",
            properties = new
            {
              ids = new { type = "string", description = "Comma-separated documentation ids in module:id format." }
            },
            required = new[] { "ids" }
          }
        }
      }
    };
  }

  /// <summary>
  /// Returns false and a null response for unknown names. Known tools return true even when nothing
  /// matches, with a count of 0. Malformed JSON arguments throw from the parse in the builders.
  /// </summary>
  public bool TryExecuteTool(string toolName, string jsonArgs, out Dictionary<string, object>? response)
  {
    switch (toolName)
    {
      case "search_syrarix_docs":
        response = BuildSearchResponse(jsonArgs);
        return true;
      case "get_syrarix_doc":
        response = BuildGetResponse(jsonArgs);
        return true;
      default:
        response = null;
        return false;
    }
  }

  private Dictionary<string, object> BuildSearchResponse(string jsonArgs)
  {
    // Blank arguments become an empty object, so every field takes its default: an empty query, no
    // module filter and a limit of 3.
    using var document = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(jsonArgs) ? "{}" : jsonArgs);
    var query = document.RootElement.TryGetProperty("query", out var queryEl) ? queryEl.GetString() ?? string.Empty : string.Empty;
    var module = document.RootElement.TryGetProperty("module", out var moduleEl) ? moduleEl.GetString() : null;
    // Only numeric limits count. For example, 20 becomes 8 and 0 becomes 1, while the string "5"
    // is ignored in favour of 3. GetInt32 throws on a non-integer such as 2.5.
    var limit = document.RootElement.TryGetProperty("limit", out var limitEl) && limitEl.ValueKind == System.Text.Json.JsonValueKind.Number
      ? Math.Clamp(limitEl.GetInt32(), 1, 8)
      : 3;

    var rawResults = Search(query, module, limit);
    var results = rawResults
      .Select(result => new Dictionary<string, object>
      {
        ["id"] = result.CompositeId,
        ["type"] = "documentation",
        ["title"] = result.Title,
        ["summary"] = result.Summary,
        ["module"] = result.Module,
        ["body_excerpt"] = BuildExcerpt(result.Body, query),
        ["body"] = rawResults.Count <= 2 ? result.Body : string.Empty,
        ["tags"] = result.Tags.ToArray(),
        ["related_ids"] = Array.Empty<string>(),
        ["source_files"] = Array.Empty<string>()
      })
      .Cast<object>()
      .ToList();

    return new Dictionary<string, object>
    {
      ["success"] = true,
      ["query"] = query,
      ["module_filter"] = module ?? string.Empty,
      ["count"] = results.Count,
      ["detail_level"] = rawResults.Count <= 2 ? "full" : "excerpt",
      ["results"] = results
    };
  }

  private Dictionary<string, object> BuildGetResponse(string jsonArgs)
  {
    using var document = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(jsonArgs) ? "{}" : jsonArgs);
    var ids = document.RootElement.TryGetProperty("ids", out var idsEl) ? idsEl.GetString() ?? string.Empty : string.Empty;
    var requested = ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    // Ids match case-insensitively, so "Wind:X" finds "wind:x". Unknown ids are dropped, a
    // repeated id yields one entry, and the output is sorted by module then title rather than by
    // request order.
    var results = _documents
      .Where(document => requested.Contains(document.CompositeId, StringComparer.OrdinalIgnoreCase))
      .OrderBy(document => document.Module, StringComparer.OrdinalIgnoreCase)
      .ThenBy(document => document.Title, StringComparer.OrdinalIgnoreCase)
      .Select(result => new Dictionary<string, object>
      {
        ["id"] = result.CompositeId,
        ["type"] = "documentation",
        ["title"] = result.Title,
        ["summary"] = result.Summary,
        ["body"] = result.Body,
        ["module"] = result.Module,
        ["tags"] = result.Tags.ToArray(),
        ["related_ids"] = Array.Empty<string>(),
        ["source_files"] = Array.Empty<string>()
      })
      .Cast<object>()
      .ToList();

    return new Dictionary<string, object>
    {
      ["success"] = true,
      ["count"] = results.Count,
      ["entries"] = results
    };
  }

  /// <summary>
  /// Trims and lowercases the module filter, scores each document, and sorts by score descending
  /// with module and title as tie-breakers. It then takes at most limit results.
  /// </summary>
  private List<IndexedDoc> Search(string query, string? module, int limit)
  {
    var terms = SplitTerms(query);
    var normalizedModule = string.IsNullOrWhiteSpace(module) ? null : module.Trim().ToLowerInvariant();

    return _documents
      .Where(document => normalizedModule == null || document.Module.Equals(normalizedModule, StringComparison.OrdinalIgnoreCase))
      .Select(document => new
      {
        Document = document,
        Score = Score(document, query, terms)
      })
      .Where(result => result.Score > 0 || string.IsNullOrWhiteSpace(query))
      .OrderByDescending(result => result.Score)
      .ThenBy(result => result.Document.Module, StringComparer.OrdinalIgnoreCase)
      .ThenBy(result => result.Document.Title, StringComparer.OrdinalIgnoreCase)
      .Take(limit)
      .Select(result => result.Document)
      .ToList();
  }

  /// <summary>
  /// The body joins the Detail, Availability, Options and Tooltip sections, each only when
  /// non-empty. A blank line and a heading separate a section from earlier text. The Availability
  /// heading is also skipped when Detail is empty, while Options and Tooltip always get their
  /// headings.
  /// </summary>
  private static IndexedDoc CreateIndexedDoc(string module, syrarix.Data.DocumentationEntry entry)
  {
    var builder = new System.Text.StringBuilder();

    if (!string.IsNullOrWhiteSpace(entry.Detail))
    {
      builder.AppendLine(entry.Detail.Trim());
    }

    if (!string.IsNullOrWhiteSpace(entry.Available))
    {
      if (builder.Length > 0)
      {
        builder.AppendLine().AppendLine("Availability");
      }
      builder.AppendLine(entry.Available.Trim());
    }

    if (entry.OptionGuides != null && entry.OptionGuides.Count > 0)
    {
      if (builder.Length > 0)
      {
        builder.AppendLine();
      }
      builder.AppendLine("Options");
      foreach (var option in entry.OptionGuides)
      {
        builder.Append("- ").Append(option.Label).Append(": ").Append(option.Summary);
        if (!string.IsNullOrWhiteSpace(option.Detail))
        {
          builder.Append(" ").Append(option.Detail.Trim());
        }
        builder.AppendLine();
      }
    }

    if (!string.IsNullOrWhiteSpace(entry.Tooltip))
    {
      if (builder.Length > 0)
      {
        builder.AppendLine();
      }
      builder.AppendLine("Tooltip");
      builder.AppendLine(entry.Tooltip.Trim());
    }

    // Tags are the lowercase words of the module, id, title and summary, deduplicated and sorted.
    // Body words are not tagged.
    var tags = SplitTerms($"{module} {entry.Id} {entry.Title} {entry.Summary}")
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .OrderBy(tag => tag, StringComparer.OrdinalIgnoreCase)
      .ToArray();

    return new IndexedDoc(
      $"{module}:{entry.Id}",
      module,
      entry.Id,
      entry.Title,
      entry.Summary,
      builder.ToString().Trim(),
      tags);
  }

  /// <summary>
  /// Phrase bonuses compare the whole query, then each split term adds its own points, so a
  /// document earns both. Repeated query words count again. For example, query "wind" against id
  /// "wind:speed" and title "Wind speed" gets 60 for the title containing the query, 24 for the id
  /// term and 20 for the title term. It also gets 10 for the tag "wind", for at least 114.
  /// </summary>
  private static int Score(IndexedDoc document, string query, IReadOnlyList<string> terms)
  {
    if (string.IsNullOrWhiteSpace(query))
    {
      return 1;
    }

    var score = 0;

    if (document.CompositeId.Equals(query, StringComparison.OrdinalIgnoreCase))
    {
      score += 120;
    }

    if (document.Title.Equals(query, StringComparison.OrdinalIgnoreCase))
    {
      score += 100;
    }

    if (document.Title.Contains(query, StringComparison.OrdinalIgnoreCase))
    {
      score += 60;
    }

    if (document.Summary.Contains(query, StringComparison.OrdinalIgnoreCase))
    {
      score += 35;
    }

    if (document.Body.Contains(query, StringComparison.OrdinalIgnoreCase))
    {
      score += 20;
    }

    foreach (var term in terms)
    {
      if (document.CompositeId.Contains(term, StringComparison.OrdinalIgnoreCase)) score += 24;
      if (document.Title.Contains(term, StringComparison.OrdinalIgnoreCase)) score += 20;
      if (document.Summary.Contains(term, StringComparison.OrdinalIgnoreCase)) score += 12;
      if (document.Body.Contains(term, StringComparison.OrdinalIgnoreCase)) score += 6;
      if (document.Tags.Any(tag => tag.Contains(term, StringComparison.OrdinalIgnoreCase))) score += 10;
    }

    return score;
  }

  /// <summary>
  /// Collapses line breaks to spaces and returns short bodies whole. Otherwise it cuts a window of
  /// maxLength characters starting a third of the window before the first query term, of three or
  /// more characters, that occurs. Example: a term at index 1000 in a 2000-character body gives a
  /// window from 860 to 1280, with "..." on both ends.
  /// </summary>
  private static string BuildExcerpt(string body, string query, int maxLength = 420)
  {
    if (string.IsNullOrWhiteSpace(body))
    {
      return string.Empty;
    }

    var normalized = body.Replace("\r", " ").Replace("\n", " ").Trim();
    if (normalized.Length <= maxLength)
    {
      return normalized;
    }

    foreach (var term in SplitTerms(query).Where(term => term.Length >= 3))
    {
      var index = normalized.IndexOf(term, StringComparison.OrdinalIgnoreCase);
      if (index >= 0)
      {
        var start = Math.Max(0, index - (maxLength / 3));
        // Near the end of the body, the window shifts back so it still holds maxLength characters.
        if (start + maxLength > normalized.Length)
        {
          start = Math.Max(0, normalized.Length - maxLength);
        }

        var excerpt = normalized.Substring(start, Math.Min(maxLength, normalized.Length - start)).Trim();
        if (start > 0)
        {
          excerpt = "..." + excerpt;
        }
        if (start + maxLength < normalized.Length)
        {
          excerpt += "...";
        }

        return excerpt;
      }
    }

    // When no usable term occurs, the opening maxLength characters are used instead.
    return normalized.Substring(0, Math.Min(maxLength, normalized.Length)).TrimEnd() + "...";
  }

  /// <summary>
  /// Splits on whitespace and common punctuation, so "wind:speed" and "wind-speed" both break into
  /// two words. A null input yields no terms.
  /// </summary>
  private static string[] SplitTerms(string text)
  {
    return (text ?? string.Empty)
      .ToLowerInvariant()
      .Split(new[] { ' ', '\t', '\r', '\n', '-', '_', '/', '.', ',', ':', ';', '(', ')', '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
  }

  /// <summary>
  /// CompositeId is "module:entryId", and both tools expose it as id.
  /// </summary>
  private sealed record IndexedDoc(
    string CompositeId,
    string Module,
    string EntryId,
    string Title,
    string Summary,
    string Body,
    IReadOnlyList<string> Tags);
}
