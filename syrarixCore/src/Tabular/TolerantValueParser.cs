using System.Globalization;

namespace syrarix.Core.Tabular;

/// <summary>
/// Tolerant parsers for the messy values domain tables are full of: unit suffixes (<c>300m</c>, <c>1.5 ft</c>),
/// comma decimals (<c>1,5</c>), thousands separators (<c>1.234,5</c> / <c>1,234.5</c>), comparators (<c>&gt;40</c>),
/// ranges (<c>30-40</c>) and common missing-value markers (<c>-</c>, <c>n/a</c>, <c>?</c>).
/// </summary>
public static class TolerantValueParser
{
    /// <summary>Cells that mean "no value" across the messy logs / borehole dumps we ingest.</summary>
    private static readonly HashSet<string> MissingTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "", "-", "–", "—", "?", "*", "n/a", "na", "nan", "null", "none", "nil", "unknown"
    };

    /// <summary>Unit suffixes → multiplier to metres / base length unit. Matched longest first so "mm" beats "m".</summary>
    private static readonly (string Suffix, double Factor)[] UnitSuffixes =
    [
        ("mm", 0.001), ("cm", 0.01), ("km", 1000.0),
        ("m", 1.0), ("meters", 1.0), ("metres", 1.0),
        ("ft", 0.3048), ("feet", 0.3048), ("in", 0.0254)
    ];

    /// <summary>
    /// Matching trims the text and ignores case, so " N/A " counts as missing.
    /// </summary>
    public static bool IsMissing(string? text) => text == null || MissingTokens.Contains(text.Trim());

    /// <summary>Parse a length/depth/thickness cell into a double, tolerating unit suffixes and decimal separators.</summary>
    public static bool TryParseLength(string? text, out double value)
    {
        value = 0;
        if (IsMissing(text)) return false;

        // Comparators are stripped before range parsing, so "<30-40" still parses as the midpoint
        // 35.
        string t = StripComparators(text!.Trim());
        if (t.Length == 0) return false;

        // Ranges like "30-40" or "1.5–2" → midpoint
        if (TryParseRange(t, out value)) return true;

        return TryParseSingle(t, out value);
    }

    /// <summary>Parse a coordinate cell — like a length but ranges are rejected (we cannot pick a point honestly).</summary>
    public static bool TryParseCoordinate(string? text, out double value)
    {
        value = 0;
        if (IsMissing(text)) return false;
        string t = StripComparators(text!.Trim());
        // Coordinates accept no unit suffix and no range, only a plain number after separator
        // normalization.
        return double.TryParse(NormalizeDecimalSeparators(t), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               && double.IsFinite(value);
    }

    private static bool TryParseSingle(string t, out double value)
    {
        value = 0;
        (string numeric, double factor) = SplitUnitSuffix(t);
        numeric = NormalizeDecimalSeparators(numeric);
        if (!double.TryParse(numeric, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
            || !double.IsFinite(parsed))
        {
            return false;
        }
        // The factor converts to metres. "1.5 ft" gives 1.5 × 0.3048 = 0.4572.
        value = parsed * factor;
        return true;
    }

    /// <summary>Ranges like "30-40", "1.5–2".</summary>
    private static bool TryParseRange(string t, out double value)
    {
        value = 0;
        char[] separators = ['-', '–', '—'];
        foreach (var sep in separators)
        {
            // The search starts at index 1, so a leading minus is treated as a sign. "-5" is not a
            // range, but "-5-5" gives 0.
            int idx = t.IndexOf(sep, startIndex: 1);   // keep a leading "-" sign, e.g. "-5"
            while (idx > 0 && idx < t.Length - 1)
            {
                // Avoid treating a sign right after an exponent marker as a separator e.g. "1e-5"
                char prev = t[idx - 1];
                // Dashes after e or E are skipped, so "1e-5" is not split. Later dashes are still
                // tried.
                if (prev != 'e' && prev != 'E')
                {
                    string left = t[..idx].Trim();
                    string right = t[(idx + 1)..].Trim();
                    right = StripComparators(right);
                    if (left.Length > 0 && right.Length > 0
                        && TryParseSingle(left, out double a)
                        && TryParseSingle(right, out double b))
                    {
                        // Each side may carry its own unit. "1m-50cm" gives (1 + 0.5) / 2 = 0.75.
                        // A left side without a unit takes the right side's unit, so "30-40cm" gives 0.35.
                        if (SplitUnitSuffix(left).Numeric == left) a *= SplitUnitSuffix(right).Factor;
                        value = (a + b) / 2.0;
                        return true;
                    }
                }
                idx = t.IndexOf(sep, idx + 1);
            }
        }
        return false;
    }

    private static string StripComparators(string t)
    {
        // "ca." is listed before "ca", so the dot is removed too. The loop repeats until no
        // comparator matches, which handles stacked prefixes like "~ >5".
        string[] comparators = ["<=", ">=", "<", ">", "≤", "≥", "~", "±", "ca.", "ca", "approx.", "approx"];
        bool changed = true;
        while (changed)
        {
            changed = false;
            foreach (var c in comparators)
            {
                // A comparator is stripped only when text remains after it, so a lone ">" is left
                // for the numeric parse to reject.
                if (t.StartsWith(c, StringComparison.OrdinalIgnoreCase) && t.Length > c.Length)
                {
                    t = t[c.Length..].TrimStart();
                    changed = true;
                }
            }
        }
        return t;
    }

    private static (string Numeric, double Factor) SplitUnitSuffix(string text)
    {
        // Sorting longest first makes "mm" win over "m". Equal-length suffixes keep the array
        // order.
        foreach (var (suffix, factor) in UnitSuffixes.OrderByDescending(u => u.Suffix.Length))
        {
            if (text.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                && text.Length > suffix.Length)
            {
                string body = text[..^suffix.Length].TrimEnd();
                // A suffix is accepted only after a digit or dot, so "4in" splits but "min" is
                // never read as "mi" plus "n".
                if (body.Length > 0 && (char.IsDigit(body[^1]) || body[^1] == '.'))
                    return (body, factor);
            }
        }
        return (text, 1.0);
    }

    /// <summary>
    /// Make the last separator win: "1.234,5" → "1234.5" and "1,234.5" → "1234.5" and a lone "1,5" → "1.5".
    /// When both "." and "," are present the LAST one is the decimal point and the other is stripped.
    /// </summary>
    private static string NormalizeDecimalSeparators(string text)
    {
        if (!text.Contains(',')) return text;                       // dot decimal already (or integer)
        if (!text.Contains('.')) return text.Replace(',', '.');     // comma decimal only
        // A single comma with a dot earlier is read as the decimal point. "1.234,5" becomes
        // 1234.5.
        if (text.LastIndexOf(',') > text.LastIndexOf('.'))          // mixed, comma decimal: drop the thousands dots
            return text.Replace(".", string.Empty).Replace(',', '.');
        // A string with several commas and no dot becomes several dots, for example "1,234,567",
        // and then fails to parse.
        return text.Replace(",", string.Empty);                     // mixed, dot decimal: drop the thousands commas
    }
}
