namespace syrarix.Core.Geolocation;

/// <summary>One place found by forward or reverse geocoding.</summary>
public class GeocodingResult
{
    public string PlaceName { get; set; } = string.Empty;
    /// <summary>Feature id such as "place.123" (Mapbox) or "place.city" (Photon key and value).</summary>
    public string Id { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string Context { get; set; } = string.Empty;
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? Country { get; set; }
    public string? CountryCode { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
}

public static class GeocodingConstants
{
    /// <summary>The single entry answered for a blank query or a failed search.</summary>
    public static GeocodingResult DefaultGeocodingResult => new()
    {
        PlaceName = "No results found",
        Id = "none",
        Text = "No results found"
    };
}

/// <summary>Picks the Mapbox response language from the script a query is written in.</summary>
public static class GeocodingLanguage
{
    /// <summary>An ISO 639-1 code for a non-Latin script, or null to let the service choose.</summary>
    public static string? DetectFromQuery(string query)
    {
        if (string.IsNullOrEmpty(query))
            return null;
        bool han = false;
        foreach (char c in query)
        {
            if (c is >= '\u3040' and <= '\u30FF') return "ja";
            if (c is >= '\uAC00' and <= '\uD7AF' or >= '\u1100' and <= '\u11FF') return "ko";
            if (c is >= '\u0400' and <= '\u04FF') return "ru";
            if (c is >= '\u0370' and <= '\u03FF') return "el";
            if (c is >= '\u0590' and <= '\u05FF') return "he";
            if (c is >= '\u0600' and <= '\u06FF') return "ar";
            if (c is >= '\u0900' and <= '\u097F') return "hi";
            if (c is >= '\u0E00' and <= '\u0E7F') return "th";
            if (c is >= '\u4E00' and <= '\u9FFF') han = true;
        }
        return han ? "zh" : null;
    }
}
