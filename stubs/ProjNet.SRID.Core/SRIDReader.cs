// Stand-in for the SRIDReader of the ProjNet.SRID.Core package (not served by any registry here):
// only the members syrarix calls. It reads "code;WKT" lines from SRID.csv, a catalogue of EPSG
// definitions (geographic systems, the UTM series, national grids, US state planes) written as
// WKT1 by PROJ's projinfo, and parses them with ProjNET.
using System.Reflection;
using ProjNet.CoordinateSystems;

namespace ProjNet.SRID.Core;

public static class SRIDReader
{
    /// <summary>One catalogue entry: EPSG code and WKT text.</summary>
    public struct WktString
    {
        public int WktId;
        public string Wkt;
    }

    private static readonly CoordinateSystemFactory Factory = new();

    /// <summary>
    /// Enumerates the catalogue. An empty file name reads the embedded SRID.csv; otherwise the
    /// named file, in the same "code;WKT" form.
    /// </summary>
    public static IEnumerable<WktString> GetSrids(string filename)
    {
        using TextReader reader = string.IsNullOrEmpty(filename)
            ? new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("ProjNet.SRID.Core.SRID.csv")!)
            : new StreamReader(filename);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            int split = line.IndexOf(';');
            if (split <= 0 || !int.TryParse(line.AsSpan(0, split), out int code))
                continue;
            yield return new WktString { WktId = code, Wkt = line.Substring(split + 1) };
        }
    }

    /// <summary>The coordinate system with the given EPSG code, or null when the catalogue lacks it.</summary>
    public static CoordinateSystem? GetCSbyID(int id)
    {
        foreach (var wkt in GetSrids(string.Empty))
        {
            if (wkt.WktId == id)
                return Factory.CreateFromWkt(wkt.Wkt) as CoordinateSystem;
        }
        return null;
    }
}
