/*
 * Chooses report coordinates in a fixed priority: a valid imported site, else the LOCATION header
 * of supplied EPW text, else the analysis location, and throws when the chosen source has none.
 */
using System;
using System.Globalization;
using System.IO;

namespace syrarix.Exporters {
static class ReportLocationResolver {
  internal static (double Lat, double Lon) Resolve(
    (double Lat, double Lon)? importedSite, string localEpwContents,
    (double Lat, double Lon) analysisLocation) {
    if (importedSite.HasValue && Valid(importedSite.Value.Lat, importedSite.Value.Lon))
      return importedSite.Value;
    // Once EPW text is supplied, a bad header throws; the analysis location is not consulted.
    if (localEpwContents != null)
      return TryEpwLocation(localEpwContents, out var location) ? location : throw new InvalidOperationException(
        "The EPW LOCATION header has no valid coordinates. Set a project location or choose an EPW with a valid location before purchasing a Final report.");
    if (Valid(analysisLocation.Lat, analysisLocation.Lon)) return analysisLocation;
    throw new InvalidOperationException("Set the project location before purchasing a Final report.");
  }

  internal static bool TryEpwLocation(string contents, out (double Lat, double Lon) location) {
    location = default;
    using var reader = new StringReader(contents);
    // Only the first line is read, with any byte-order mark stripped;
    // "LOCATION,a,b,c,d,e,51.5,-0.12,0,10" has ten fields and yields latitude 51.5, longitude
    // -0.12.
    var fields = (reader.ReadLine() ?? "").TrimStart('\uFEFF').Split(',');
    if (fields.Length < 10 || !string.Equals(fields[0].Trim(), "LOCATION", StringComparison.OrdinalIgnoreCase)
        || !double.TryParse(fields[6], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
        || !double.TryParse(fields[7], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)
        || !Valid(lat, lon)) return false;
    location = (lat, lon);
    return true;
  }

  /// <summary>
  /// Rejects non-finite or out-of-range values, and also exactly (0, 0).
  /// </summary>
  static bool Valid(double lat, double lon) => double.IsFinite(lat) && double.IsFinite(lon)
    && lat >= -90 && lat <= 90 && lon >= -180 && lon <= 180 && (lat != 0 || lon != 0);
}}
