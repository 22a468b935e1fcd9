/*
 * Turns localized text from embedded resource sets into read-only documentation records keyed by
 * id. CreateEntries either finds ids by scanning one module's resource set for keys ending in
 * ".title" or takes the ids it is given. It builds each entry through CreateEntry and passes the
 * array to DocumentationEntrySet.Create. An entry is built from "{id}.title" and "{id}.summary",
 * which are required, plus optional detail, available and tooltip keys. Option guides come from a
 * comma-separated ".options" list of suffixes or, failing that, from numbered ".option.N" keys. A
 * missing or blank required key throws InvalidOperationException, while a missing or blank
 * optional key becomes null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;

namespace syrarix.Data;

/// <summary>
/// Detail, Available and Tooltip are null when their resource is absent or blank, and OptionGuides
/// is null rather than an empty list.
/// </summary>
public sealed record DocumentationEntry(
    string Id,
    string Title,
    string Summary,
    string? Detail = null,
    string? Available = null,
    IReadOnlyList<DocumentationOptionGuide>? OptionGuides = null,
    string? Tooltip = null);

/// <summary>
/// When built from resources, Label and Summary are never blank, while Detail and VisualKind may be
/// null.
/// </summary>
public sealed record DocumentationOptionGuide(
    string Label,
    string Summary,
    string? Detail,
    string? VisualKind);

public static class DocumentationResources {
  // Module resource names: each names the embedded set syrarix.Data.Documentation.<Module>.
  public const string Start = nameof(Start);
  public const string Insights = nameof(Insights);
  public const string Sunlight = nameof(Sunlight);
  public const string Daylight = nameof(Daylight);
  public const string Wind = nameof(Wind);
  public const string Microclimate = nameof(Microclimate);
  public const string Stormwater = nameof(Stormwater);
  public const string Earthworks = nameof(Earthworks);
  public const string Views = nameof(Views);
  public const string Terrain = nameof(Terrain);
  public const string Tree = nameof(Tree);
  public const string Carbon = nameof(Carbon);
  public const string Biodiversity = nameof(Biodiversity);
  public const string Tutorial = nameof(Tutorial);

  /// <summary>
  /// Ids come only from the single resource set returned for the current UI culture. Keys
  /// "shade.title" and "shade.summary" yield the id "shade", and ids are sorted case-insensitively.
  /// </summary>
  public static IReadOnlyDictionary<string, DocumentationEntry> CreateEntries(string moduleResourceName) {
    ArgumentException.ThrowIfNullOrWhiteSpace(moduleResourceName);

    var resources = new ResourceManager(
      $"syrarix.Data.Documentation.{moduleResourceName}",
      typeof(DocumentationResources).Assembly);
    string[] ids = (resources.GetResourceSet(System.Globalization.CultureInfo.CurrentUICulture, true, true)
        ?? throw new InvalidOperationException($"Missing documentation resource set for module '{moduleResourceName}'."))
      .Cast<System.Collections.DictionaryEntry>()
      .Select(entry => entry.Key as string)
      .Where(key => !string.IsNullOrWhiteSpace(key) && key.EndsWith(".title", StringComparison.OrdinalIgnoreCase))
      .Select(key => key![..^".title".Length])
      .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
      .ToArray();
    DocumentationEntry[] entries = ids
      .Select(id => CreateEntry(resources, id))
      .ToArray();

    return DocumentationEntrySet.Create(entries);
  }

  /// <summary>
  /// Ids are used as given, in their given order, with no scan of the resource set, so each id must
  /// have its title and summary keys.
  /// </summary>
  public static IReadOnlyDictionary<string, DocumentationEntry> CreateEntries(string moduleResourceName, params string[] ids) {
    ArgumentException.ThrowIfNullOrWhiteSpace(moduleResourceName);
    ArgumentNullException.ThrowIfNull(ids);

    var resources = new ResourceManager(
      $"syrarix.Data.Documentation.{moduleResourceName}",
      typeof(DocumentationResources).Assembly);
    DocumentationEntry[] entries = ids
      .Select(id => CreateEntry(resources, id))
      .ToArray();

    return DocumentationEntrySet.Create(entries);
  }

  /// <summary>
  /// A non-null optionGuides argument replaces the resource lookup entirely. If it is non-null but
  /// empty, the entry gets null guides and the resources are not consulted.
  /// </summary>
  public static DocumentationEntry CreateEntry(
    ResourceManager resources,
    string id,
    IReadOnlyList<DocumentationOptionGuide>? optionGuides = null) {
    ArgumentNullException.ThrowIfNull(resources);
    ArgumentException.ThrowIfNullOrWhiteSpace(id);

    IReadOnlyList<DocumentationOptionGuide>? resolvedGuides = optionGuides ?? GetOptionGuides(resources, id);

    return new DocumentationEntry(
      Id: id,
      Title: GetRequired(resources, $"{id}.title"),
      Summary: GetRequired(resources, $"{id}.summary"),
      Detail: GetOptional(resources, $"{id}.detail"),
      Available: GetOptional(resources, $"{id}.available"),
      OptionGuides: resolvedGuides is { Count: > 0 } ? resolvedGuides : null,
      Tooltip: GetOptional(resources, $"{id}.tooltip"));
  }

  /// <summary>
  /// An explicit ".options" list takes precedence, and the numbered scheme is tried only when that
  /// key is absent or blank.
  /// </summary>
  private static IReadOnlyList<DocumentationOptionGuide>? GetOptionGuides(ResourceManager resources, string id) {
    string? optionSuffixes = GetOptional(resources, $"{id}.options");

    if (!string.IsNullOrWhiteSpace(optionSuffixes)) {
      // Entries are trimmed and empty ones dropped, so "sun, , shade" gives ["sun", "shade"] and
      // reads keys such as "{id}.option.sun.label". Both label and summary are required for each
      // listed suffix.
      string[] suffixes = optionSuffixes.Split(
        [','],
        StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
      // A value such as "," passes the blank check but leaves no suffixes, and it returns null
      // without falling back to numbered keys.
      if (suffixes.Length == 0) {
        return null;
      }

      var explicitGuides = new List<DocumentationOptionGuide>(suffixes.Length);
      foreach (string suffix in suffixes) {
        string optionPrefix = $"{id}.option.{suffix}";
        explicitGuides.Add(new(
          Label: GetRequired(resources, $"{optionPrefix}.label"),
          Summary: GetRequired(resources, $"{optionPrefix}.summary"),
          Detail: GetOptional(resources, $"{optionPrefix}.detail"),
          VisualKind: GetOptional(resources, $"{optionPrefix}.visual-kind")));
      }

      return explicitGuides;
    }

    var guides = new List<DocumentationOptionGuide>();
    // The scan starts at 0 and stops at the first missing or blank label. With option.0 and
    // option.2 present, only option.0 is read. Once a label exists, its summary is required.
    for (int index = 0; ; index++) {
      string optionPrefix = $"{id}.option.{index}";
      string? label = GetOptional(resources, $"{optionPrefix}.label");
      if (string.IsNullOrWhiteSpace(label)) {
        break;
      }

      guides.Add(new(
        Label: label,
        Summary: GetRequired(resources, $"{optionPrefix}.summary"),
        Detail: GetOptional(resources, $"{optionPrefix}.detail"),
        VisualKind: GetOptional(resources, $"{optionPrefix}.visual-kind")));
    }

    return guides.Count > 0 ? guides : null;
  }

  /// <summary>
  /// Whitespace-only values count as missing, and the exception names the key.
  /// </summary>
  private static string GetRequired(ResourceManager resources, string key) {
    string? value = resources.GetString(key);
    if (!string.IsNullOrWhiteSpace(value)) {
      return value;
    }

    throw new InvalidOperationException($"Missing required documentation resource '{key}'.");
  }

  /// <summary>
  /// Blank values are normalized to null so that callers only need to test for null.
  /// </summary>
  private static string? GetOptional(ResourceManager resources, string key) {
    string? value = resources.GetString(key);
    return string.IsNullOrWhiteSpace(value) ? null : value;
  }
}
