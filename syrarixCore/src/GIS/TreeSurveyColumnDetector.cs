using syrarix.Core.Geolocation;
using syrarix.Core.Tabular;
using syrarix.Data;

namespace syrarix.Core.GIS;

/// <summary>
/// Auto-detects what each column of a tree survey CSV is, so an imported file usually needs no
/// manual column mapping. Detection is deliberately conservative: a header match is only accepted
/// when the column's values also look like that field (a column named "X" full of latitudes is not X).
/// </summary>
public static class TreeSurveyColumnDetector
{
    // Header synonyms per role, compared after Normalize(). Order does not matter here; roles are
    // tried across all columns and the first match per role wins (ties go to the leftmost column).
    private static readonly Dictionary<TreeSurveyColumnRole, string[]> HeaderSynonyms = new()
    {
        [TreeSurveyColumnRole.Latitude] = new[] { "lat", "latitude", "latwgs84", "breite" },
        [TreeSurveyColumnRole.Longitude] = new[] { "lon", "lng", "long", "longitude", "lonwgs84", "laenge" },
        [TreeSurveyColumnRole.PositionX] = new[] { "x", "easting", "east", "xcoord", "xcoordinate", "utmx", "rechtswert" },
        [TreeSurveyColumnRole.PositionY] = new[] { "y", "northing", "north", "ycoord", "ycoordinate", "utmy", "hochwert" },
        [TreeSurveyColumnRole.Elevation] = new[] { "z", "elevation", "elev", "altitude", "alt", "groundlevel" },
        [TreeSurveyColumnRole.Species] = new[] { "species", "taxon", "botanicalname", "scientificname", "latinname", "treespecies", "baumart", "genus", "gattung" },
        [TreeSurveyColumnRole.Height] = new[] { "height", "treeheight", "totalheight", "heightm", "hoehe", "hauteur" },
        [TreeSurveyColumnRole.CrownDiameter] = new[] { "crown", "crowndiameter", "crownwidth", "crownspread", "canopy", "canopydiameter", "canopyspread", "spread", "kronendurchmesser" },
        [TreeSurveyColumnRole.TrunkGirth] = new[] { "girth", "circumference", "stammumfang", "trunkgirth", "stemgirth" },
        [TreeSurveyColumnRole.TrunkDiameter] = new[] { "dbh", "trunkdiameter", "stemdiameter", "stammdurchmesser", "diameteratbreastheight" },
        [TreeSurveyColumnRole.Identifier] = new[] { "id", "treeid", "tagid", "tag", "objectid", "fid", "ref", "treenumber", "treeno", "baumnummer" },
    };

    // Roles that may be assigned to at most one column.
    private static readonly HashSet<TreeSurveyColumnRole> ExclusiveRoles = new()
    {
        TreeSurveyColumnRole.PositionX, TreeSurveyColumnRole.PositionY,
        TreeSurveyColumnRole.Latitude, TreeSurveyColumnRole.Longitude,
        TreeSurveyColumnRole.Elevation, TreeSurveyColumnRole.Species, TreeSurveyColumnRole.Height,
        TreeSurveyColumnRole.CrownDiameter, TreeSurveyColumnRole.TrunkGirth, TreeSurveyColumnRole.TrunkDiameter,
        TreeSurveyColumnRole.Identifier,
    };

    public static List<TreeSurveyColumnRole> DetectRoles(DelimitedTable table)
    {
        // One role per column, all starting as Ignore, so the list length always equals
        // ColumnCount.
        List<TreeSurveyColumnRole> roles = Enumerable.Repeat(TreeSurveyColumnRole.Ignore, table.ColumnCount).ToList();
        HashSet<TreeSurveyColumnRole> assigned = new();

        if (table.HasHeaderRow)
        {
            for (int col = 0; col < table.ColumnCount; col++)
            {
                TreeSurveyColumnRole matched = MatchHeader(table.Headers[col]);
                if (matched == TreeSurveyColumnRole.Ignore)
                {
                    continue;
                }
                // A header match must also be backed by the values; otherwise it is demoted or
                // dropped.
                if (!ValuesPlausibleForRole(table, col, matched))
                {
                    TreeSurveyColumnRole demoted = DemoteImplausibleRole(table, col, matched);
                    if (demoted == TreeSurveyColumnRole.Ignore)
                    {
                        continue;
                    }
                    matched = demoted;
                }
                // The exclusivity check runs after demotion, so a demoted column competes for X/Y
                // like any other and loses to an earlier one.
                if (ExclusiveRoles.Contains(matched) && !assigned.Add(matched))
                {
                    continue; // second "x" or "height" column; first one wins, later ones stay Ignore
                }
                roles[col] = matched;
            }
        }

        // No header at all: fall back to position order when the first two columns are clearly numeric,
        // treating them as X/Y. Elevation is picked up only when a third numeric column exists.
        if (!table.HasHeaderRow && table.ColumnCount >= 2 && roles.All(r => r == TreeSurveyColumnRole.Ignore) &&
            IsNumericColumn(table, 0) && IsNumericColumn(table, 1))
        {
            // Reached only with no header and nothing assigned; columns 0 and 1 become X and Y by
            // position.
            roles[0] = TreeSurveyColumnRole.PositionX;
            roles[1] = TreeSurveyColumnRole.PositionY;
            if (table.ColumnCount >= 3 && IsNumericColumn(table, 2))
            {
                roles[2] = TreeSurveyColumnRole.Elevation;
            }
        }

        return roles;
    }

    public static TreeSurveyPositionMode SuggestPositionMode(IReadOnlyList<TreeSurveyColumnRole> roles)
    {
        // Projected wins when both an X/Y pair and a lat/lon pair exist; CreateSuggestedPlan may
        // fall back to Geographic later.
        if (roles.Contains(TreeSurveyColumnRole.PositionX) && roles.Contains(TreeSurveyColumnRole.PositionY))
        {
            return TreeSurveyPositionMode.ProjectedCrs;
        }
        if (roles.Contains(TreeSurveyColumnRole.Latitude) && roles.Contains(TreeSurveyColumnRole.Longitude))
        {
            return TreeSurveyPositionMode.GeographicColumns;
        }
        return TreeSurveyPositionMode.ModelCoordinates;
    }

    private static TreeSurveyColumnRole MatchHeader(string header)
    {
        string normalized = Normalize(header);
        if (normalized.Length == 0)
        {
            return TreeSurveyColumnRole.Ignore;
        }
        // The first role whose synonym list contains the normalized header wins.
        foreach (KeyValuePair<TreeSurveyColumnRole, string[]> entry in HeaderSynonyms)
        {
            if (entry.Value.Contains(normalized))
            {
                return entry.Key;
            }
        }
        return TreeSurveyColumnRole.Ignore;
    }

    private static bool ValuesPlausibleForRole(DelimitedTable table, int col, TreeSurveyColumnRole role)
    {
        switch (role)
        {
            case TreeSurveyColumnRole.Latitude:
                // A column of values like 48.1 passes; projected values like 5400000 fail the
                // range and go to DemoteImplausibleRole.
                return NumericValuesWithin(table, col, -90d, 90d);
            case TreeSurveyColumnRole.Longitude:
                return NumericValuesWithin(table, col, -180d, 180d);
            case TreeSurveyColumnRole.PositionX:
            case TreeSurveyColumnRole.PositionY:
            case TreeSurveyColumnRole.Elevation:
                return IsNumericColumn(table, col);
            case TreeSurveyColumnRole.Height:
            case TreeSurveyColumnRole.CrownDiameter:
            case TreeSurveyColumnRole.TrunkGirth:
            case TreeSurveyColumnRole.TrunkDiameter:
                // Accepts plain numbers ("12.5") and unit strings ("4,5 m") alike.
                return HasParseableLengths(table, col);
            default:
                return true;
        }
    }

    // A "Latitude"-named column whose values are nowhere near -90..90 is not a latitude; reuse such
    // columns as a plain X/Y pair instead so a mis-named degrees column doesn't silently break the import.
    private static TreeSurveyColumnRole DemoteImplausibleRole(DelimitedTable table, int col, TreeSurveyColumnRole role)
    {
        if (role == TreeSurveyColumnRole.Latitude && IsNumericColumn(table, col))
        {
            return TreeSurveyColumnRole.PositionY;
        }
        if (role == TreeSurveyColumnRole.Longitude && IsNumericColumn(table, col))
        {
            return TreeSurveyColumnRole.PositionX;
        }
        return TreeSurveyColumnRole.Ignore;
    }

    private static bool IsNumericColumn(DelimitedTable table, int col)
    {
        (double parsedFraction, _, _) = SampleStats(table, col, TolerantValueParser.TryParseCoordinate);
        // At least 60% of non-empty cells must parse, e.g. 6 of 10; empty cells do not count
        // against the column.
        return parsedFraction >= 0.6;
    }

    private static bool HasParseableLengths(DelimitedTable table, int col)
    {
        (double parsedFraction, _, _) = SampleStats(table, col, TolerantValueParser.TryParseLength);
        // A lower bar than coordinates: 3 of 10 parseable lengths are enough for a size column.
        return parsedFraction >= 0.3;
    }

    private static bool NumericValuesWithin(DelimitedTable table, int col, double min, double max)
    {
        (double parsedFraction, double minValue, double maxValue) = SampleStats(table, col, TolerantValueParser.TryParseCoordinate);
        // Min and max cover only parsed values, so unparsed cells cannot break the range check.
        return parsedFraction >= 0.6 && minValue >= min && maxValue <= max;
    }

    // Fraction of non-empty sample values that parse, plus the min/max over those that parsed.
    private delegate bool ValueParser(string text, out double value);

    private static (double parsedFraction, double min, double max) SampleStats(DelimitedTable table, int col, ValueParser parser)
    {
        int nonEmpty = 0;
        int parsed = 0;
        double min = double.MaxValue;
        double max = double.MinValue;
        foreach (string[] row in table.Rows)
        {
            // Rows shorter than the column index are read as an empty cell.
            string text = col < row.Length ? row[col] : string.Empty;
            if (TolerantValueParser.IsMissing(text))
            {
                continue;
            }
            nonEmpty++;
            if (parser(text, out double value))
            {
                parsed++;
                min = Math.Min(min, value);
                max = Math.Max(max, value);
            }
        }
        // With no non-empty cells the fraction is 0, so the column fails every plausibility check.
        return nonEmpty == 0 ? (0d, 0d, 0d) : ((double)parsed / nonEmpty, min, max);
    }

    private static string Normalize(string header)
    {
        // Only letters and digits survive, so "Lat_WGS84" and "lat wgs84" both become "latwgs84".
        return new string((header ?? string.Empty).Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    }
}
