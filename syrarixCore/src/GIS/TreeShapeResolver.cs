namespace syrarix.Core.GIS;

/// <summary>
/// Resolves a tree needle crown style from botanical keywords found in a custom species list
/// or an imported survey. The genus is the authoritative token (matched as the first word of the
/// botanical name); the scientific name is substring-matched only for the columnar signature traits
/// that genus alone cannot decide (e.g. <c>Populus nigra 'Italica'</c> vs <c>Populus tremula</c>).
/// </summary>
public static class TreeShapeResolver
{
    /// <summary>Default blob crown bulge, matching the legacy hardcoded value.</summary>
    public const double DefaultBulgeRound = 0.55;

    /// <summary>Default conical (tapering) crown bulge.</summary>
    public const double DefaultBulgeConical = 0.2;

    // Genus-level signal. Deliberately conservative: only genera with a distinctive crown form;
    // every other genus stays on the Blob default.
    private static readonly string[] ConiferKeywords =
    {
        "pinus", "picea", "abies", "cedrus", "larix", "juniperus", "thuja", "tsuga",
        "cupressus", "araucaria", "sequoia", "taxus", "pseudotsuga", "chamaecyparis",
        "cryptomeria", "metasequoia", "taxodium", "podocarpus"
    };

    private static readonly string[] PalmKeywords =
    {
        "phoenix", "washingtonia", "trachycarpus", "cocos", "chamaerops", "livistona",
        "roystonea", "sabal", "syagrus", "butia", "dypsis", "archontophoenix", "arenga",
        "caryota", "jubaea", "bismarckia", "latania", "borassus", "copernicia", "pritchardia"
    };

    private static readonly string[] UmbrellaKeywords =
    {
        "albizia", "delonix", "erythrina", "jacaranda", "acacia", "faidherbia"
    };

    // Scientific-name signatures. Matched by substring on the full name, not by genus.
    private static readonly string[] ColumnarKeywords =
    {
        "populus nigra", "cupressus sempervirens", "taxus baccata"
    };

    /// <summary>
    /// Matches the crown style from an explicit genus plus the scientific name.
    /// Null genus/name is treated as empty.
    /// </summary>
    public static CrownStyle? MatchKeywords(string genus, string scientificName)
    {
        // Null becomes empty and text is lower-cased invariantly, so keyword checks ignore case
        // and culture.
        string lowerGenus = (genus ?? string.Empty).Trim().ToLowerInvariant();
        string lowerFull = (scientificName ?? string.Empty).Trim().ToLowerInvariant();

        // The genus is prepended so a separate genus plus epithet still forms a signature:
        // "Populus" and "nigra 'Italica'" give "populus nigra 'italica'", which contains "populus
        // nigra". From MatchSpeciesText the genus repeats ("populus populus nigra ..."), and the
        // substring still matches.
        string combined = string.IsNullOrEmpty(lowerGenus) ? lowerFull : (lowerGenus + " " + lowerFull).Trim();
        if (!string.IsNullOrEmpty(combined))
        {
            // Columnar is tried before any genus list so it wins: Cupressus sempervirens and Taxus
            // baccata would otherwise resolve to Conical.
            foreach (string kw in ColumnarKeywords)
            {
                if (combined.Contains(kw))
                {
                    return CrownStyle.Columnar;
                }
            }
        }

        // Without a genus only a columnar signature can match; genus lists need a token to
        // compare.
        if (string.IsNullOrEmpty(lowerGenus))
        {
            return null;
        }

        // Exact equality, not substring, so a genus that merely contains a keyword does not match.
        // Palm, Umbrella, then Conical decide only if a genus is ever listed twice.
        foreach (string kw in PalmKeywords)
        {
            if (lowerGenus == kw)
            {
                return CrownStyle.Palm;
            }
        }

        foreach (string kw in UmbrellaKeywords)
        {
            if (lowerGenus == kw)
            {
                return CrownStyle.Umbrella;
            }
        }

        foreach (string kw in ConiferKeywords)
        {
            if (lowerGenus == kw)
            {
                return CrownStyle.Conical;
            }
        }

        return null;
    }

    /// <summary>
    /// Matches the crown style from a single imported species/text value, splitting it into a
    /// genus (first whitespace-separated token) and a scientific name (the full value).
    /// </summary>
    public static CrownStyle? MatchSpeciesText(string speciesText)
    {
        // Null, empty or blank text yields null, which ApplyStyle turns into the Blob reset.
        if (string.IsNullOrWhiteSpace(speciesText))
        {
            return null;
        }

        string trimmed = speciesText.Trim();
        // Only a space splits; a value with no space is used whole as the genus. The text is
        // trimmed, so split is never 0.
        int split = trimmed.IndexOf(' ');
        string genus = split > 0 ? trimmed.Substring(0, split) : trimmed;
        return MatchKeywords(genus, trimmed);
    }

    /// <summary>
    /// Writes the crown style and its matching default <see cref="TreeParameters.Bulge"/> into a
    /// tree definition. A null match resets to the generic blob crown.
    /// </summary>
    public static void ApplyStyle(ref TreeParameters tp, CrownStyle? matched)
    {
        // Only Palm and Umbrella set Lift; Conical and Columnar leave the incoming Lift unchanged.
        if (matched.HasValue)
        {
            switch (matched.Value)
            {
                case CrownStyle.Palm:
                    tp.CrownStyle = CrownStyle.Palm;
                    tp.Bulge = 0.5;
                    tp.Lift = 0.6;
                    return;
                case CrownStyle.Conical:
                    tp.CrownStyle = CrownStyle.Conical;
                    tp.Bulge = DefaultBulgeConical;
                    return;
                case CrownStyle.Umbrella:
                    tp.CrownStyle = CrownStyle.Umbrella;
                    tp.Bulge = 0.8;
                    tp.Lift = 0.3;
                    return;
                case CrownStyle.Columnar:
                    tp.CrownStyle = CrownStyle.Columnar;
                    tp.Bulge = 0.5;
                    return;
            }
        }

        // Reset rather than inherit, so a CSV row with an empty species never keeps a stale
        // shape template left behind from an earlier row or file on a reused tree instance.
        tp.CrownStyle = CrownStyle.Blob;
        tp.Bulge = DefaultBulgeRound;
    }
}
