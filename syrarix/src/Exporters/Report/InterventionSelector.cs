using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using syrarix.AI;

namespace syrarix.Exporters.Report;

/// <summary>
/// Picks six of the fixed <see cref="ReportResources.InterventionCatalogue"/> entries to illustrate a
/// report section, judged against the site summary the AI service holds for this site.
///
/// <para>Exactly six, never fewer and never more: the side panels have room for no other number, so any
/// shorter answer falls back to the catalogue defaults rather than leaving a panel half empty.</para>
/// </summary>
internal static class InterventionSelector
{
  private enum Aim
  {
    /// <summary>
    /// Each aim has exactly one opposite, as defined in Opposes.
    /// </summary>
    MoreSun, LessSun, WindShelter, MoreAirflow, Warmer, Cooler
  }

  /// <summary>
  /// What each intervention is working toward. These are specific enough to contradict each other —
  /// "buildings are stepped down" and "plant tall trees" cannot both improve a courtyard's daylight —
  /// which is exactly the multi-factor conflict the picker has no other way to see.
  /// </summary>
  private static readonly IReadOnlyDictionary<int, Aim[]> Aims = new Dictionary<int, Aim[]>
  {
    [1]  = new[] { Aim.WindShelter },
    [2]  = new[] { Aim.WindShelter },
    [3]  = new[] { Aim.Warmer },
    [4]  = new[] { Aim.Cooler },
    [5]  = new[] { Aim.LessSun },
    [6]  = new[] { Aim.MoreSun },
    [7]  = new[] { Aim.MoreSun },
    [8]  = new[] { Aim.LessSun },
    [9]  = new[] { Aim.LessSun },
    [10] = new[] { Aim.MoreSun },
    [12] = new[] { Aim.WindShelter },
    [13] = new[] { Aim.MoreAirflow },
    [14] = new[] { Aim.MoreAirflow },
    [15] = new[] { Aim.WindShelter },
    [16] = new[] { Aim.WindShelter, Aim.LessSun },
    [17] = new[] { Aim.MoreAirflow, Aim.MoreSun },
    [18] = new[] { Aim.MoreAirflow },
    [19] = new[] { Aim.MoreAirflow },
    [20] = new[] { Aim.WindShelter },
    [21] = new[] { Aim.LessSun, Aim.Cooler },
    [22] = new[] { Aim.Cooler },
    [23] = new[] { Aim.Cooler },
    [24] = new[] { Aim.WindShelter },
    [26] = new[] { Aim.LessSun, Aim.Cooler },
    [28] = new[] { Aim.MoreSun },
    [29] = new[] { Aim.Cooler },
    [30] = new[] { Aim.Cooler },
    [31] = new[] { Aim.Cooler },
    [32] = new[] { Aim.LessSun },
  };

  /// <summary>How many entries the report can show for each section. Fixed by the panel geometry.</summary>
  internal const int PerSection = 6;

  /// <summary>Ids the model is asked to choose per section. Extras give the opposition check room to
  /// work with: after discarding an entry that fights an earlier pick there must still be six left.</summary>
  private const int CandidatesPerSection = 8;

  /// <summary>
  /// The whole selection, including the model call, must finish within 25 s or the report uses the
  /// catalogue defaults.
  /// </summary>
  private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(25);

  internal enum Section
  {
    Sunlight,
    Wind,
    Microclimate,
    Stormwater,
  }

  /// <summary>
  /// Returns the chosen ids per section. Any section missing from the result keeps its catalogue
  /// defaults, and a total failure returns an empty map — the report is never delayed or degraded by a
  /// failed selection.
  /// </summary>
  internal static IReadOnlyDictionary<Section, int[]> Select(IReadOnlyList<Section> sections)
  {
    // Nothing is asked of the service when there are no sections, and an empty map means defaults
    // everywhere.
    if (sections == null || sections.Count == 0)
      return new Dictionary<Section, int[]>();
    try
    {
      // Cancel the request at the selector's own deadline rather than letting it outlive the export.
      using var cts = new CancellationTokenSource(Timeout);
      // Task.Run keeps the blocking wait off any captured synchronization context, so waiting from
      // the UI thread cannot deadlock on a continuation.
      var picks = Task.Run(() => SelectAsync(sections, cts.Token), cts.Token)
        .GetAwaiter().GetResult();
      RhinoApp.WriteLine(picks.Count == 0
        ? "[Report] interventions: catalogue defaults (no usable selection)"
        : $"[Report] interventions: {picks.Count}/{sections.Count} sections chosen for this site");
      return picks;
    }
    catch (Exception ex)
    {
      // Any failure, including timeout cancellation or malformed JSON, turns into defaults.
      // GetBaseException unwraps aggregate and inner exceptions for the log line.
      RhinoApp.WriteLine($"[Report] interventions: catalogue defaults ({ex.GetBaseException().Message})");
      return new Dictionary<Section, int[]>();
    }
  }

  private static async Task<IReadOnlyDictionary<Section, int[]>> SelectAsync(
    IReadOnlyList<Section> sections, CancellationToken ct)
  {
    var result = new Dictionary<Section, int[]>();
    var catalogue = ReportResources.InterventionCatalogue;
    if (catalogue.Count == 0) return result;
    var ai = SyrarixAIService.Instance;
    if (ai == null) return result;
    var raw = await ai.GetCompletionAsync(BuildPrompt(sections, catalogue), ct)
      .ConfigureAwait(false);
    if (string.IsNullOrWhiteSpace(raw)) return result;
    // Parsing can throw on a reply that is not JSON; the exception reaches Select's catch and all
    // sections fall back.
    using var doc = JsonDocument.Parse(ExtractJsonObject(raw));
    foreach (var section in sections)
    {
      // A missing or non-array section is skipped and keeps its defaults, while the other sections
      // can still be used.
      if (!doc.RootElement.TryGetProperty(Key(section), out var arr) ||
          arr.ValueKind != JsonValueKind.Array)
        continue;
      var keep = new List<int>(PerSection);
      var skipped = new List<int>();
      foreach (var el in arr.EnumerateArray())
      {
        // Candidates after the first six that fit are ignored, so spares are only used when
        // earlier ids were dropped.
        if (keep.Count == PerSection) break;
        // Non-integer or fractional numbers are ignored rather than rounded.
        if (el.ValueKind != JsonValueKind.Number || !el.TryGetInt32(out var id)) continue;
        // Unknown ids and duplicates are dropped silently and are not logged as skipped.
        if (!catalogue.ContainsKey(id) || keep.Contains(id)) continue;
        // The catalogue holds contradictory measures and the model cannot be relied on to keep them
        // apart, so the opposition is decided here, in code: the first entry stands and anything
        // fighting it is left out.
        if (OpposesAny(id, keep)) { skipped.Add(id); continue; }
        keep.Add(id);
      }
      if (skipped.Count > 0)
        RhinoApp.WriteLine($"[Report] interventions: {Key(section)} skipped {string.Join(", ", skipped)} (against an earlier pick)");
      // Exactly six or nothing — a shorter answer would leave a side panel half empty, so the caller
      // falls back to the catalogue defaults instead.
      if (keep.Count == PerSection) result[section] = keep.ToArray();
    }
    return result;
  }

  private static string AimLabel(Aim aim) => aim switch
  {
    Aim.MoreSun => "more sun",
    Aim.LessSun => "less sun",
    Aim.WindShelter => "wind shelter",
    Aim.MoreAirflow => "more airflow",
    Aim.Warmer => "warmer",
    _ => "cooler"
  };

  /// <summary>
  /// Symmetric, so the order of picks only decides which of two clashing entries survives.
  /// </summary>
  private static bool Opposes(Aim a, Aim b) => (a, b) switch
  {
    (Aim.MoreSun, Aim.LessSun) or (Aim.LessSun, Aim.MoreSun) => true,
    (Aim.WindShelter, Aim.MoreAirflow) or (Aim.MoreAirflow, Aim.WindShelter) => true,
    (Aim.Warmer, Aim.Cooler) or (Aim.Cooler, Aim.Warmer) => true,
    _ => false
  };

  /// <summary>
  /// Ids with no aims, such as 11, 25 and 27, never oppose anything.
  /// </summary>
  private static Aim[] AimsOf(int id) => Aims.TryGetValue(id, out var a) ? a : Array.Empty<Aim>();

  private static bool OpposesAny(int id, IEnumerable<int> chosen) =>
    AimsOf(id).Any(a => chosen.SelectMany(AimsOf).Any(b => Opposes(a, b)));

  private static string Key(Section s) => s switch
  {
    Section.Sunlight => "sunlight",
    Section.Wind => "wind",
    Section.Microclimate => "microclimate",
    Section.Stormwater => "stormwater",
    _ => s.ToString().ToLowerInvariant()
  };

  private static string BuildPrompt(IReadOnlyList<Section> sections,
    IReadOnlyDictionary<int, string> catalogue)
  {
    var sb = new StringBuilder();
    sb.AppendLine("You are choosing which design interventions to illustrate in an environmental");
    sb.AppendLine("analysis report for a specific site. Pick from this fixed catalogue only.");
    sb.AppendLine();
    sb.AppendLine("CATALOGUE (id: what the intervention does [what it aims for])");
    foreach (var kvp in catalogue.OrderBy(e => e.Key))
    {
      sb.Append(kvp.Key).Append(": ").Append(kvp.Value);
      var aims = AimsOf(kvp.Key);
      if (aims.Length > 0)
      {
        sb.Append(" [").Append(string.Join(", ", aims.Select(AimLabel))).Append(']');
      }
      sb.AppendLine();
    }
    sb.AppendLine();
    sb.AppendLine("SITE CONTEXT");
    // The site summary is read separately from SelectAsync's instance, so it may be absent even
    // when the service exists.
    var summary = SyrarixAIService.Instance?.SiteInsights?.Summary;
    sb.AppendLine(string.IsNullOrWhiteSpace(summary)
      ? "No site summary is available. Choose the most broadly applicable interventions."
      : summary.Trim());
    sb.AppendLine();
    sb.AppendLine("TASK");
    sb.Append("For each section below choose ").Append(CandidatesPerSection)
      .AppendLine(" catalogue ids that address that section's");
    sb.Append("concern for THIS site, best first. The report shows ").Append(PerSection)
      .AppendLine(" of them together as one set of");
    sb.Append("recommendations. ").Append(PerSection).Append(" is a must: at least the first ")
      .Append(PerSection).AppendLine(" ids must fit together, or the");
    // With 8 candidates and 6 shown, this gives 2 spares.
    sb.Append("section is discarded; the remaining ")
      .Append(CandidatesPerSection - PerSection).AppendLine(" are spares that must fit with them too. To fit together:");
    sb.AppendLine("- First decide, from the site context, which way this site needs to go for the");
    sb.AppendLine("  section's concern. A cool or windy site usually wants more sun, wind shelter and");
    sb.AppendLine("  warmth; a hot one wants less sun, more airflow and cooling.");
    sb.AppendLine("- Then pick only entries that pull that way. Never put opposite aims in one section:");
    sb.AppendLine("  'more sun' with 'less sun', 'wind shelter' with 'more airflow', 'warmer' with 'cooler'.");
    sb.AppendLine("  Example of what NOT to do: stepping buildings down to let sun into a courtyard next");
    sb.AppendLine("  to planting trees that shade the facades.");
    sb.AppendLine("- Entries without an aim in brackets fit either way.");
    sb.AppendLine("No id twice within a section. Ids may recur across sections when genuinely warranted,");
    sb.AppendLine("but prefer breadth over the report.");
    sb.AppendLine();
    sb.AppendLine("Sections:");
    foreach (var s in sections) sb.Append("- ").AppendLine(Key(s));
    sb.AppendLine();
    sb.AppendLine("Reply with a JSON object only — no prose, no code fence. Shape:");
    sb.Append('{');
    // The example shape lists 8 ids to match CandidatesPerSection; for two sections it renders
    // {"sunlight": [1, …, 8], "wind": [1, …, 8]}.
    sb.Append(string.Join(", ", sections.Select(s => $"\"{Key(s)}\": [1, 2, 3, 4, 5, 6, 7, 8]")));
    sb.AppendLine("}");
    return sb.ToString();
  }

  private static string ExtractJsonObject(string reply)
  {
    // Taking the first '{' to the last '}' removes prose or code fences around the object. A reply
    // with no object becomes "{}", which yields no picks.
    var start = reply.IndexOf('{');
    var end = reply.LastIndexOf('}');
    return start >= 0 && end > start ? reply.Substring(start, end - start + 1) : "{}";
  }
}
