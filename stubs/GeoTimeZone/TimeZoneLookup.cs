// Stand-in for the GeoTimeZone package (not served by any registry here): only the members
// syrarix calls. Without the zone boundary polygons it picks the IANA zone whose principal
// location in the tz database's zone1970.tab (public domain, shipped beside this file) lies
// nearest to the point; far out at sea it answers the nautical Etc/GMT zone of the longitude.
using System.Globalization;
using System.Reflection;

namespace GeoTimeZone;

public sealed class TimeZoneResult
{
    public TimeZoneResult(string result, IList<string> alternateResults)
    {
        Result = result;
        AlternateResults = alternateResults;
    }

    public string Result { get; }
    public IList<string> AlternateResults { get; }
}

public static class TimeZoneLookup
{
    private const double SeaDistanceKm = 1500;
    private static readonly Lazy<(string Zone, double Lat, double Lon)[]> Zones = new(Load);

    public static TimeZoneResult GetTimeZone(double latitude, double longitude)
    {
        var ranked = Zones.Value
            .Select(z => (z.Zone, Km: DistanceKm(latitude, longitude, z.Lat, z.Lon)))
            .OrderBy(z => z.Km)
            .Take(3)
            .ToList();
        if (ranked.Count == 0 || ranked[0].Km > SeaDistanceKm)
        {
            // Nautical zones: Etc/GMT-N is N hours east of Greenwich.
            int hours = (int)Math.Round(longitude / 15.0);
            string zone = hours == 0 ? "Etc/UTC" : $"Etc/GMT{(hours > 0 ? "-" : "+")}{Math.Abs(hours)}";
            return new TimeZoneResult(zone, new List<string>());
        }
        return new TimeZoneResult(ranked[0].Zone, ranked.Skip(1).Select(z => z.Zone).ToList());
    }

    private static (string, double, double)[] Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("GeoTimeZone.zone1970.tab")!;
        using var reader = new StreamReader(stream);
        var zones = new List<(string, double, double)>();
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (line.StartsWith('#')) continue;
            string[] fields = line.Split('\t');
            if (fields.Length < 3) continue;
            // ISO 6709 coordinates: +DDMM+DDDMM or +DDMMSS+DDDMMSS.
            string coords = fields[1];
            int split = coords.IndexOfAny(new[] { '+', '-' }, 1);
            zones.Add((fields[2], ParseIso6709(coords[..split], 2), ParseIso6709(coords[split..], 3)));
        }
        return zones.ToArray();
    }

    private static double ParseIso6709(string value, int degreeDigits)
    {
        double sign = value[0] == '-' ? -1 : 1;
        string digits = value[1..];
        double degrees = int.Parse(digits[..degreeDigits], CultureInfo.InvariantCulture);
        double minutes = int.Parse(digits.Substring(degreeDigits, 2), CultureInfo.InvariantCulture);
        double seconds = digits.Length > degreeDigits + 2 ? int.Parse(digits[(degreeDigits + 2)..], CultureInfo.InvariantCulture) : 0;
        return sign * (degrees + minutes / 60.0 + seconds / 3600.0);
    }

    private static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
    {
        const double R = 6371.0;
        double p1 = lat1 * Math.PI / 180, p2 = lat2 * Math.PI / 180;
        double dp = p2 - p1, dl = (lon2 - lon1) * Math.PI / 180;
        double a = Math.Sin(dp / 2) * Math.Sin(dp / 2) + Math.Cos(p1) * Math.Cos(p2) * Math.Sin(dl / 2) * Math.Sin(dl / 2);
        return 2 * R * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }
}
