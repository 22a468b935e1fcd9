using System;
using System.Globalization;
using Rhino;
using syrarix.Data;
using syrarix.License;
using InvalidOperationException = System.InvalidOperationException;

namespace syrarix.Exporters
{
    /// <summary>
    /// The per-project identity used by report export: a GUID minted on first
    /// use and stored in the Rhino document, plus the project's
    /// latitude/longitude. Both are persisted as document strings (writing
    /// them marks the document modified); the project name isn't persisted --
    /// it's passed in on each read.
    /// </summary>
    internal static class ReportProjectLocation
    {
        private const string Section = "syrarix.report.project";

        /// <summary>
        /// Mints the id first so a project with stored coordinates always has an id. "R" with the
        /// invariant culture writes the exact double with a '.' decimal separator, so Read parses
        /// it back unchanged.
        /// </summary>
        internal static void SaveImport(RhinoDoc doc, double latitude, double longitude)
        {
            GetId(doc);
            doc.Strings.SetString(Section, "latitude", latitude.ToString("R", CultureInfo.InvariantCulture));
            doc.Strings.SetString(Section, "longitude", longitude.ToString("R", CultureInfo.InvariantCulture));
            doc.Modified = true;
        }

        private static string GetId(RhinoDoc doc)
        {
            var value = doc.Strings.GetValue(Section, "id");
            // A missing or unparsable id is replaced with a fresh GUID in "N" form, which is 32
            // hex digits without dashes.
            if (!Guid.TryParse(value, out var parsed))
            {
                parsed = Guid.NewGuid();
                value = parsed.ToString("N");
                doc.Strings.SetString(Section, "id", value);
                doc.Modified = true;
            }
            return value;
        }

        /// <summary>
        /// Reads the project's state from the live document, resolving
        /// coordinates through <see cref="ReportLocationResolver"/> from the
        /// stored coords, the saved EPW and the session's location. Mints the
        /// id on first use. Throws <see cref="InvalidOperationException"/> while
        /// the saved EPW is still being restored and no coords are stored.
        /// </summary>
        internal static ReportProject Read(RhinoDoc doc, string name)
        {
            // '&' rather than '&&' runs both parses. Coordinates count as stored only when both
            // latitude and longitude parse.
            var hasStored = double.TryParse(doc.Strings.GetValue(Section, "latitude"),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var storedLat)
                & double.TryParse(doc.Strings.GetValue(Section, "longitude"),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var storedLon);

            // Without stored coordinates a still-restoring EPW would resolve a
            // moment later, so ask for a retry instead of failing.
            var locTime = SyrarixData.GlobalSettings.LocTime;
            if (!hasStored && locTime.HasPendingEmbeddedWeatherRestore)
                throw new InvalidOperationException(
                    "The saved EPW is still loading. Please try exporting again shortly.");

            var epwPath = locTime.TryGetLocalEpwForPersistence(out _, out var localEpwPath) ? localEpwPath : null;
            // The tuple is only a placeholder; Resolve receives null when nothing is stored.
            var stored = hasStored ? (storedLat, storedLon) : default((double, double));
            var (latitude, longitude) = ReportLocationResolver.Resolve(
                hasStored ? stored : null,
                epwPath,
                (SyrarixData.GlobalSettings.Latitude, SyrarixData.GlobalSettings.Longitude));
            // A null name becomes an empty string. GetId may write the id here, which marks the
            // document modified.
            return new ReportProject(GetId(doc), name ?? "", latitude, longitude);
        }
    }
}
