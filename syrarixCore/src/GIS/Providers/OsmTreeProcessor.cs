/*
 * Derives procedural tree parameters from a GeoJSON feature's tags, and is reused for Overture
 * trees through synthetic features. The id seeds a Random that varies the height, so the same
 * tagged tree always comes out the same. Crown width follows the varied height unless it is
 * tagged. The crown style is chosen from leaf_type first, then from genus and species keywords,
 * then from leaf_cycle, and TreeShapeResolver then applies it.
 */
using System.Globalization;

namespace syrarix.Core.GIS.Providers;

public static class OsmTreeProcessor
{
    /// <summary>
    /// In meters; used when the height tag is absent, non-positive or unparseable.
    /// </summary>
    private const double DefaultHeight = 12.0;
    private const double CrownHeightRatio = 0.6;

    public static TreeParameters? GetTreeParameters(GeoJsonFeature feature)
    {
        var properties = feature.Properties;
        if (properties == null)
        {
            return null;
        }

        var parameters = TreeParameters.Default;

        // 1. Calculate Stable Hash from ID
        long id = 0;
        if (properties.TryGetValue("id", out var idObj))
        {
            // A missing or non-numeric id leaves id at 0, so all such trees share one seed and
            // therefore one height factor.
            long.TryParse(idObj?.ToString(), out id);
        }
        parameters.Seed = id.GetHashCode();

        // 2. Parameter Extraction

        // HEIGHT
        parameters.Height = DefaultHeight;
        if (properties.TryGetValue("height", out var heightObj))
        {
            double h = ParseDimension(heightObj);
            if (h > 0)
            {
                parameters.Height = h;
            }
        }

        // Stable variance 0.9 - 1.1
        var hashRandom = new Random(parameters.Seed);
        // The factor lies in [0.9, 1.1), so an untagged tree ends up between 10.8 and 13.2 m. A
        // Random with the same seed gives the same factor.
        double hVariance = 0.9 + (hashRandom.NextDouble() * 0.2);
        parameters.Height *= hVariance;

        // CROWN WIDTH
        parameters.CrownWidth = parameters.Height * CrownHeightRatio;
        if (properties.TryGetValue("diameter_crown", out var crownObj))
        {
            double dc = ParseDimension(crownObj);
            if (dc > 0)
            {
                parameters.CrownWidth = dc;
            }
        }

        // BULGE
        parameters.Bulge = 0.5;

        // CROWN STYLE
        parameters.CrownStyle = CrownStyle.Blob;
        CrownStyle? crownResult = null; // null = no specific shape determined yet
        bool explicitlyBroadleaf = false;

        // leaf_type decides first: needle gives Conical and palm gives Palm. Broad sets no style;
        // it only blocks the evergreen rule below.
        if (properties.TryGetValue("leaf_type", out object? leafTypeObj) && leafTypeObj != null)
        {
            string leafType = leafTypeObj.ToString()!.ToLowerInvariant();
            if (leafType.Contains("needle"))
            {
                crownResult = CrownStyle.Conical;
            }
            else if (leafType.Contains("palm"))
            {
                crownResult = CrownStyle.Palm;
            }
            else if (leafType.Contains("broad"))
            {
                explicitlyBroadleaf = true;
            }
        }

        string genus = "";
        string species = "";
        if (properties.TryGetValue("genus", out object? genusObj)) genus = genusObj?.ToString()?.Trim().ToLowerInvariant() ?? "";
        if (properties.TryGetValue("species", out object? speciesObj)) species += speciesObj?.ToString();
        // taxon is appended to species, so keyword matching sees both values.
        if (properties.TryGetValue("taxon", out object? taxonObj)) species += " " + taxonObj?.ToString();
        species = species.Trim().ToLowerInvariant();

        if (crownResult == null)
        {
            crownResult = TreeShapeResolver.MatchKeywords(genus, species);
        }

        // The evergreen guess applies only when neither leaf_type nor the keywords decided the
        // style, and the tree is not tagged as broadleaved.
        if (crownResult == null && !explicitlyBroadleaf && properties.TryGetValue("leaf_cycle", out object? leafCycleObj) && leafCycleObj != null)
        {
            if (leafCycleObj.ToString()!.ToLowerInvariant().Contains("evergreen"))
            {
                crownResult = CrownStyle.Conical;
            }
        }

        // crownResult may still be null here; CrownStyle was preset to Blob above.
        TreeShapeResolver.ApplyStyle(ref parameters, crownResult);

        return parameters;
    }

    private static double ParseDimension(object? val)
    {
        if (val == null) return -1.0;
        string s = val.ToString()!.Trim();
        if (string.IsNullOrEmpty(s)) return -1.0;

        // Strips unit words so that "12 m" or "12meters" parse as 12. A return of -1 means no
        // usable value, which callers reject through their > 0 checks.
        s = s.Replace("meters", "").Replace("m", "").Trim();
        if (!double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double dParams))
        {
            return -1.0;
        }
        return dParams;
    }
}
