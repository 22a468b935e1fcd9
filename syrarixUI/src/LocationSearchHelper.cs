/*
 * Turns free-text search input into location results. Text that parses as a latitude/longitude
 * pair yields a single coordinate location, which a reverse geocode lookup may rename; any other
 * text goes to the geocoder's forward search. Parsing tries three stages in turn: labeled
 * "lat/lon" text, then a plain two-number pair, then a general token scan that accepts hemisphere
 * letters, degree/minute/second marks and punctuation separators. Range checks decide which number
 * is latitude. The class also formats degree/minute/second labels and shortens place names to
 * their first comma-separated part.
 */
using syrarix.Data.Interfaces;
using syrarix.UI.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace syrarix.UI;

public static class LocationSearchHelper
{
    /// <summary>
    /// This matches an optional sign and digits, with either a dot or a comma as the decimal mark,
    /// such as "12,5" or ".5". Because a comma can be a decimal mark here, the comma-or-space pair
    /// form uses the dot-only pattern instead.
    /// </summary>
    private const string FlexibleNumberPattern = @"[+-]?(?:(?:\d+(?:[\.,]\d+)?)|(?:[\.,]\d+))";
    /// <summary>
    /// Only dots count as decimals here, so in "48.1, 11.6" the comma can only be the pair
    /// separator.
    /// </summary>
    private const string DotDecimalNumberPattern = @"[+-]?(?:(?:\d+(?:\.\d+)?)|(?:\.\d+))";
    /// <summary>
    /// Minutes take a prime or apostrophe. Seconds take a double prime, a straight or curly double
    /// quote, or two apostrophes. Seconds can only appear after minutes.
    /// </summary>
    private const string MinutesSecondsPattern = @"(?:\s*(?<minutes>\d+(?:[\.,]\d+)?)\s*[′'’](?:\s*(?<seconds>\d+(?:[\.,]\d+)?)\s*(?:″|""|''|”))?)?";

    private static readonly Regex DotDecimalPairRegex = new(
        $@"^\s*(?<a>{DotDecimalNumberPattern})\s*(?:,|\s+)\s*(?<b>{DotDecimalNumberPattern})\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// This lets comma decimals work in a pair by requiring a semicolon separator, as in "48,1;
    /// 11,6".
    /// </summary>
    private static readonly Regex SemicolonPairRegex = new(
        $@"^\s*(?<a>{FlexibleNumberPattern})\s*;\s*(?<b>{FlexibleNumberPattern})\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Either alternative matches one coordinate: a leading hemisphere letter then a number, or a
    /// number with an optional trailing letter. Both alternatives use the group name "value", so
    /// `Groups["value"]` holds whichever one matched. Because the suffix is optional, every bare
    /// number also counts as a token.
    /// </summary>
    private static readonly Regex CoordinateTokenRegex = new(
        $@"(?ix)
            (?:
                (?<prefix>[NSEW])\s*
                (?<value>{FlexibleNumberPattern})
                \s*(?:°|deg(?:rees?)?)?(?:{MinutesSecondsPattern})?
              |
                (?<value>{FlexibleNumberPattern})
                \s*(?:°|deg(?:rees?)?)?(?:{MinutesSecondsPattern})?\s*
                (?<suffix>[NSEW])?
            )",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// This is used only to blank out label words before ContainsOnlyCoordinateSyntax checks the
    /// characters that remain.
    /// </summary>
    private static readonly Regex CoordinateLabelRegex = new(
        @"\b(?:coordinate|coordinates|coord|coords|lat|latitude|lon|lng|long|longitude)\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Coordinate text skips the forward search and returns exactly one result, whose `Data` is the
    /// LocationResult, so TryGetLocationResult can take it back directly. The origin scope is
    /// disposed when the method returns: after the awaited search, but before the lazy `Select`
    /// projection is enumerated.
    /// </summary>
    public static async Task<IEnumerable<SearchResult>> SearchAsync(
        IGeocodingService geocoder,
        string origin,
        string text,
        CancellationToken token)
    {
        if (TryCreateCoordinateLocation(text, out var coordinates))
        {
            // This updates the same object in place, so the returned label is the place name when
            // the lookup found one, and the formatted degree label otherwise.
            await NameCoordinatesAsync(geocoder, origin, coordinates, token);
            return [new SearchResult { Label = coordinates.Label, Data = coordinates }];
        }

        using var originScope = GeocodingRequestContext.PushOrigin(origin);

        return (await geocoder.SearchAsync(text, token)).Select(r => new SearchResult
        {
            Label = r.Label,
            Data = r
        });
    }

    /// <summary>
    /// The reverse lookup takes longitude before latitude. A blank title leaves the coordinates as
    /// they are. Exceptions are swallowed unless the token has been cancelled, in which case they
    /// propagate to the caller.
    /// </summary>
    private static async Task NameCoordinatesAsync(
        IGeocodingService geocoder,
        string origin,
        LocationResult coordinates,
        CancellationToken token)
    {
        try
        {
            using var originScope = GeocodingRequestContext.PushOrigin(origin);
            var placeName = await geocoder.ReverseSearchAsync(coordinates.Longitude, coordinates.Latitude, token);
            if (string.IsNullOrWhiteSpace(placeName?.Title))
                return;

            // Label and Title both take the place name, and a null country code becomes an empty
            // string.
            coordinates.Label = coordinates.Title = placeName.Title;
            coordinates.CountryCode = placeName.CountryCode ?? string.Empty;
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            // Coordinates are already a complete location; the place name is optional enrichment.
        }
    }

    public static bool TryGetLocationResult(SearchResult searchResult, out LocationResult location)
    {
        if (searchResult.Data is LocationResult locationResult)
        {
            location = locationResult;
            return true;
        }

        // Results that carry no LocationResult still resolve when their label is coordinate text,
        // by building a fresh location from it.
        if (TryCreateCoordinateLocation(searchResult.Label, out location))
            return true;

        location = null!;
        return false;
    }

    public static bool TryCreateCoordinateLocation(string text, out LocationResult location)
    {
        if (TryParseCoordinateQuery(text, out var latitude, out var longitude))
        {
            // For example, 48.1, 11.6 becomes "48°6′0″ N, 11°36′0″ E" and is used as both Label
            // and Title.
            var label = FormatCoordinateLabel(latitude, longitude);
            location = new LocationResult
            {
                Label = label,
                Title = label,
                Latitude = latitude,
                Longitude = longitude,
                CountryCode = string.Empty
            };
            return true;
        }

        location = null!;
        return false;
    }

    /// <summary>
    /// The stages run from strictest to loosest, and the token scan runs only after the two
    /// anchored forms fail. On failure both outputs are 0.
    /// </summary>
    public static bool TryParseCoordinateQuery(string? text, out double latitude, out double longitude)
    {
        latitude = 0;
        longitude = 0;

        if (string.IsNullOrWhiteSpace(text))
            return false;

        var query = text.Trim();
        if (TryParseLabeledCoordinates(query, out latitude, out longitude))
            return true;

        if (TryParseSimplePair(query, out latitude, out longitude))
            return true;

        // Any leftover letter rejects the text. For example, in "Paris 75" the token regex
        // consumes "s 75", but "Pari" remains, so the text is not treated as coordinates.
        if (!ContainsOnlyCoordinateSyntax(query))
            return false;

        // Exactly two tokens are needed. A null list, caused by an unparsable number, minutes or
        // seconds of 60 or more, or conflicting hemisphere letters, also fails.
        var tokens = ExtractCoordinateTokens(query);
        if (tokens is not { Count: 2 })
            return false;

        return TryResolveCoordinateTokens(tokens[0], tokens[1], out latitude, out longitude);
    }

    private static bool TryParseLabeledCoordinates(
        string query,
        out double latitude,
        out double longitude)
    {
        // Both labels must be found with in-range values; a latitude label alone, or a longitude
        // label alone, returns false.
        var hasLatitude = TryReadLabeledCoordinate(
            query,
            @"lat(?:itude)?",
            CoordinateAxis.Latitude,
            out latitude);
        var hasLongitude = TryReadLabeledCoordinate(
            query,
            @"lon(?:gitude)?|lng|long(?:itude)?",
            CoordinateAxis.Longitude,
            out longitude);
        return hasLatitude && hasLongitude;
    }

    private static bool TryReadLabeledCoordinate(
        string query,
        string labelsPattern,
        CoordinateAxis axis,
        out double value)
    {
        value = 0;
        // Only the first occurrence of a label is read. The captured coordinate may carry a
        // leading letter, degree, minute and second marks, and a trailing letter.
        var match = Regex.Match(
            query,
            $@"(?ix)\b(?:{labelsPattern})\b\s*[:=]?\s*(?<coordinate>(?:[NSEW]\s*)?{FlexibleNumberPattern}\s*(?:°|deg(?:rees?)?)?{MinutesSecondsPattern}\s*[NSEW]?)",
            RegexOptions.CultureInvariant);
        if (!match.Success)
            return false;

        // The captured text is re-tokenized with the shared token regex so that it gets the same
        // sign, minute and second handling as the general scan.
        var tokens = ExtractCoordinateTokens(match.Groups["coordinate"].Value);
        if (tokens is not { Count: 1 })
            return false;

        var token = tokens[0];
        // A letter from the other axis, as in "lat 10 E", rejects the value.
        if (token.Direction.HasValue && GetAxis(token.Direction.Value) != axis)
            return false;

        value = token.Value;
        return IsWithinAxisBounds(value, axis);
    }

    private static bool TryParseSimplePair(string query, out double latitude, out double longitude)
    {
        latitude = 0;
        longitude = 0;
        // The dot-decimal comma-or-space form is tried before the semicolon form.
        var match = DotDecimalPairRegex.Match(query);
        if (!match.Success)
            match = SemicolonPairRegex.Match(query);

        if (!match.Success
            || !TryParseCoordinateNumber(match.Groups["a"].Value, out var first)
            || !TryParseCoordinateNumber(match.Groups["b"].Value, out var second))
            return false;

        // Ranges decide placement. In "100, 45" the 100 cannot be a latitude but is a valid
        // longitude, so the result is latitude 45 and longitude 100.
        return TryResolveCoordinateValues(first, second, out latitude, out longitude);
    }

    /// <summary>
    /// This returns null on the first bad token rather than a partial list. Each token's value is
    /// already signed by its hemisphere letter.
    /// </summary>
    private static List<CoordinateToken>? ExtractCoordinateTokens(string query)
    {
        var tokens = new List<CoordinateToken>();
        foreach (Match match in CoordinateTokenRegex.Matches(query))
        {
            if (!TryParseCoordinateNumber(match.Groups["value"].Value, out var value))
                return null;

            if (!TryAddMinutesAndSeconds(match, ref value))
                return null;

            var prefix = GetDirection(match.Groups["prefix"].Value);
            var suffix = GetDirection(match.Groups["suffix"].Value);
            // A token such as "N 10 S" gives two different letters and fails.
            if (prefix is { } prefixDirection
                && suffix is { } suffixDirection
                && prefixDirection != suffixDirection)
                return null;

            var direction = suffix ?? prefix;
            // The letter replaces the number's own sign, so "-10 N" becomes 10 and "10 S" becomes
            // -10.
            if (direction is { } parsedDirection)
                value = ApplyDirection(value, parsedDirection);

            tokens.Add(new CoordinateToken(value, direction));
        }

        return tokens;
    }

    /// <summary>
    /// Minutes/60 and seconds/3600 are added to the absolute degrees. The sign is then restored
    /// from the raw text rather than from `degrees`, so "-0 30'" gives -0.5 even though -0 has no
    /// usable sign. For example, "-12 30'" gives -(12 + 0.5) = -12.5.
    /// </summary>
    private static bool TryAddMinutesAndSeconds(Match match, ref double degrees)
    {
        var minutes = 0d;
        var seconds = 0d;

        if (match.Groups["minutes"].Success)
        {
            if (!TryParseCoordinateNumber(match.Groups["minutes"].Value, out minutes) || minutes >= 60)
                return false;
        }

        if (match.Groups["seconds"].Success)
        {
            if (!TryParseCoordinateNumber(match.Groups["seconds"].Value, out seconds) || seconds >= 60)
                return false;
        }

        var magnitude = Math.Abs(degrees) + minutes / 60 + seconds / 3600;
        degrees = match.Groups["value"].Value.TrimStart().StartsWith('-') ? -magnitude : magnitude;
        return true;
    }

    private static bool ContainsOnlyCoordinateSyntax(string query)
    {
        // Tokens and labels are replaced by spaces, so adjacent pieces cannot merge. Every
        // remaining character must be whitespace or one of the listed separators.
        var withoutTokens = CoordinateTokenRegex.Replace(query, " ");
        var withoutLabels = CoordinateLabelRegex.Replace(withoutTokens, " ");
        foreach (var character in withoutLabels)
        {
            var isSeparator = char.IsWhiteSpace(character)
                || character is '(' or ')' or '+' or ',' or '-' or '/' or ':' or ';' or '=' or '[' or ']' or '{' or '}' or '\\' or '|';
            if (!isSeparator)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Hemisphere letters only set the argument order for TryResolveCoordinateValues, which still
    /// places each value by range. With no letters, the first value is tried as latitude first.
    /// </summary>
    private static bool TryResolveCoordinateTokens(
        CoordinateToken first,
        CoordinateToken second,
        out double latitude,
        out double longitude)
    {
        latitude = 0;
        longitude = 0;

        var firstAxis = first.Direction is { } firstDirection ? GetAxis(firstDirection) : CoordinateAxis.Unknown;
        var secondAxis = second.Direction is { } secondDirection ? GetAxis(secondDirection) : CoordinateAxis.Unknown;
        // Two letters from the same axis, as in "N 10 S 20", are rejected.
        if (firstAxis != CoordinateAxis.Unknown && firstAxis == secondAxis)
            return false;

        if (firstAxis == CoordinateAxis.Latitude)
            return TryResolveCoordinateValues(first.Value, second.Value, out latitude, out longitude);

        if (firstAxis == CoordinateAxis.Longitude)
            return TryResolveCoordinateValues(second.Value, first.Value, out latitude, out longitude);

        if (secondAxis == CoordinateAxis.Latitude)
            return TryResolveCoordinateValues(second.Value, first.Value, out latitude, out longitude);

        return TryResolveCoordinateValues(first.Value, second.Value, out latitude, out longitude);
    }

    /// <summary>
    /// When both orders fit, the first value becomes latitude: "10, 20" gives latitude 10,
    /// longitude 20. A value outside ±180 fails in both orders.
    /// </summary>
    private static bool TryResolveCoordinateValues(
        double first,
        double second,
        out double latitude,
        out double longitude)
    {
        latitude = 0;
        longitude = 0;

        if (IsLatitude(first) && IsLongitude(second))
        {
            latitude = first;
            longitude = second;
            return true;
        }

        if (IsLongitude(first) && IsLatitude(second))
        {
            latitude = second;
            longitude = first;
            return true;
        }

        return false;
    }

    private static bool TryParseCoordinateNumber(string text, out double value)
    {
        // Commas become dots before invariant parsing, so "12,5" reads as 12.5 in any UI culture.
        return double.TryParse(
            text.Trim().Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value);
    }

    private static char? GetDirection(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Only the first non-space character counts, upper-cased. An empty or unmatched group
        // gives null.
        var direction = char.ToUpperInvariant(text.Trim()[0]);
        return direction is 'E' or 'N' or 'S' or 'W' ? direction : null;
    }

    private static double ApplyDirection(double value, char direction)
    {
        return direction is 'S' or 'W' ? -Math.Abs(value) : Math.Abs(value);
    }

    private static CoordinateAxis GetAxis(char direction)
    {
        return direction is 'N' or 'S' ? CoordinateAxis.Latitude : CoordinateAxis.Longitude;
    }

    private static bool IsWithinAxisBounds(double value, CoordinateAxis axis)
    {
        return axis switch
        {
            CoordinateAxis.Latitude => IsLatitude(value),
            CoordinateAxis.Longitude => IsLongitude(value),
            _ => false
        };
    }

    private static bool IsLatitude(double value) => value is >= -90 and <= 90;
    private static bool IsLongitude(double value) => value is >= -180 and <= 180;

    /// <summary>
    /// Coordinate text is returned whole, because its comma separates latitude from longitude.
    /// Other text keeps only the part before the first comma, so "Berlin, Germany" gives "Berlin".
    /// A null input gives an empty string.
    /// </summary>
    public static string LeadingPlaceName(string placeName)
    {
        if (string.IsNullOrWhiteSpace(placeName) || TryParseCoordinateQuery(placeName, out _, out _))
            return placeName?.Trim() ?? string.Empty;

        var comma = placeName.IndexOf(',');
        var value = comma < 0 ? placeName : placeName[..comma];
        return value.Trim();
    }

    public static string FormatCoordinateLabel(double latitude, double longitude)
    {
        return $"{FormatCoordinate(latitude, 'N', 'S')}, {FormatCoordinate(longitude, 'E', 'W')}";
    }

    private static string FormatCoordinate(double value, char positive, char negative)
    {
        var absolute = Math.Abs(value);
        // Rounding to hundredths of an arc-second (360000 per degree) before splitting keeps
        // seconds below 60. For example, 11.6 gives 4176000, which splits into 11°, 36′ and 0″.
        // Seconds print with up to two decimals.
        var totalHundredths = (long)Math.Round(absolute * 360000);
        var degrees = totalHundredths / 360000;
        var minutes = totalHundredths / 6000 % 60;
        var seconds = (totalHundredths % 6000) / 100d;
        var direction = value < 0 ? negative : positive;
        return $"{degrees}°{minutes}′{seconds.ToString("0.##", CultureInfo.InvariantCulture)}″ {direction}";
    }

    private enum CoordinateAxis
    {
        Unknown,
        Latitude,
        Longitude
    }

    /// <summary>
    /// Value is already signed by Direction, and Direction is null when no letter was given.
    /// </summary>
    private readonly record struct CoordinateToken(double Value, char? Direction);
}
