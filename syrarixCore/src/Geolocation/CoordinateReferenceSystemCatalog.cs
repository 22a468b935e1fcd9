/*
 * Builds and searches a catalog of coordinate reference systems read from ProjNet's SRID list, and
 * suggests systems that suit a site's latitude and longitude. The full list is parsed once,
 * lazily, into info records. Each record's name comes from the WKT header and its region is
 * guessed from name keywords and code ranges. Search scores each record against the query text, an
 * optional EPSG code and the site's inferred region, and lower scores rank first.
 * GetRecommendedPresets gathers candidate codes from the UTM zone, region-specific tables and US
 * state bounds, then resolves each through GetByCode and keeps only projected systems.
 */
using System.Globalization;
using ProjNet.CoordinateSystems;
using ProjNet.SRID.Core;
using System.Text.RegularExpressions;

namespace syrarix.Core.Geolocation;

public static class CoordinateReferenceSystemCatalog
{
    /// <summary>
    /// Parsing every SRID entry happens on the first read of All, and Lazy's default thread-safe
    /// mode runs LoadAll once even under concurrent first access; GetByCode and Search both read
    /// All, so either call can trigger the full load.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<CoordinateReferenceSystemInfo>> _all =
        new(LoadAll);

    /// <summary>
    /// Requires the WKT to start with PROJCS[ or GEOGCS[ followed at once by a quoted name, which
    /// becomes the name group; WKT with any other root or with leading whitespace fails the match,
    /// and CreateInfo drops it.
    /// </summary>
    private static readonly Regex NameRegex = new(
        "^(PROJCS|GEOGCS)\\[\"(?<name>[^\"]+)\"",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static IReadOnlyList<CoordinateReferenceSystemInfo> All => _all.Value;

    /// <summary>
    /// Returns true only when the code resolves to a projected system; a geographic system still
    /// sets info but returns false.
    /// </summary>
    public static bool TryGetProjected(int epsgCode, out CoordinateReferenceSystemInfo info)
    {
        info = GetByCode(epsgCode);
        return info is { IsProjected: true };
    }

    public static CoordinateReferenceSystemInfo? GetByCode(int epsgCode)
    {
        // Linear scan of the loaded catalog; codes found there never reach SRIDReader.
        var cached = All.FirstOrDefault(c => c.EpsgCode == epsgCode);
        if (cached is not null)
        {
            return cached;
        }

        // Codes absent from the catalog are looked up one by one; the resulting record is built
        // fresh on each call and is not added to All, and any exception from the lookup or parsing
        // yields null.
        try
        {
            var crs = SRIDReader.GetCSbyID(epsgCode);
            return crs is null ? null : CreateInfo(epsgCode, crs.WKT);
        }
        catch
        {
            return null;
        }
    }

    public static IEnumerable<CoordinateReferenceSystemInfo> Search(
        string query,
        double latitude,
        double longitude,
        int maxResults = 40,
        bool projectedOnly = true)
    {
        // A null or blank query falls back to the site presets, so the result depends only on
        // location.
        var normalizedQuery = query?.Trim() ?? string.Empty;
        if (normalizedQuery.Length == 0)
        {
            return GetRecommendedPresets(latitude, longitude).Take(maxResults);
        }

        // Example: query "EPSG:7856 mga" gives terms ["7856", "mga"] and exactEpsg 7856; query
        // "mga 56" gives terms ["mga", "56"] and no exact code, since its digits neither fill the
        // query nor follow an epsg prefix.
        var terms = Tokenize(normalizedQuery);
        var exactEpsg = TryExtractEpsgCode(normalizedQuery);
        var siteRegion = InferSiteRegion(latitude, longitude);
        var results = new List<(CoordinateReferenceSystemInfo Info, int Score)>();
        var normalizedLower = normalizedQuery.ToLowerInvariant();

        // The exact code gets score -1000, so it sorts ahead of every scored entry, which can go
        // no lower than 5 + 0 - 5 - 8 = -8; with projectedOnly it is included only if projected.
        if (exactEpsg.HasValue)
        {
            var exact = projectedOnly
                ? (TryGetProjected(exactEpsg.Value, out var exactInfo) ? exactInfo : null)
                : GetByCode(exactEpsg.Value);

            if (exact is not null)
            {
                results.Add((exact, -1000));
            }
        }

        foreach (var info in All)
        {
            if (projectedOnly && !info.IsProjected)
            {
                continue;
            }

            // Skipped so the exact entry is not scored a second time, because the -1000 entry
            // already represents it.
            if (exactEpsg.HasValue && info.EpsgCode == exactEpsg.Value)
            {
                continue;
            }

            var searchText = info.SearchText;
            var epsgText = info.EpsgCode.ToString(CultureInfo.InvariantCulture);
            var score = int.MaxValue;

            // Lower scores rank higher. An EPSG code that starts with the queried code scores 5
            // (query 2835 matches 28350-28358). The whole query appearing in SearchText scores 10,
            // and every token appearing somewhere scores 20. Anything else is excluded.
            if (exactEpsg.HasValue
                && epsgText.StartsWith(exactEpsg.Value.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
            {
                score = 5;
            }
            else if (searchText.Contains(normalizedLower, StringComparison.Ordinal))
            {
                score = 10;
            }
            else if (terms.Count > 0 && terms.All(term => searchText.Contains(term, StringComparison.Ordinal)))
            {
                score = 20;
            }
            else
            {
                continue;
            }

            // Worked example at a Sydney site (Australia) with query "mga 56": a record "GDA2020 /
            // MGA zone 56" with code 7856 misses the whole-phrase test but contains both tokens,
            // so it starts at 20. Rank 3 for the 7846-7859 range and -5 for matching the site
            // region give 18.
            score += GetCommonUseRank(info);

            if (string.Equals(info.Region, siteRegion, StringComparison.Ordinal))
            {
                score -= 5;
            }

            // Rewards queries that name a region, such as "etrs eu" boosting Europe records; each
            // term is compared against the lower-cased region.
            if (terms.Any(term => RegionMatchesTerm(info.Region, term)))
            {
                score -= 8;
            }

            // Only reached when projectedOnly is false; a geographic match scores at least 5 + 0 -
            // 13 + 200 = 192, while a projected match scores at most 20 + 30 = 50, so geographic
            // systems sort after every projected match.
            if (!info.IsProjected)
            {
                score += 200;
            }

            results.Add((info, score));
        }

        // Grouping by code keeps one row per EPSG code with its best score; ties then fall back to
        // region and name, so the order is repeatable before truncation to maxResults.
        return results
            .GroupBy(r => r.Info.EpsgCode)
            .Select(g => g.OrderBy(r => r.Score).First())
            .OrderBy(r => r.Score)
            .ThenBy(r => r.Info.Region)
            .ThenBy(r => r.Info.Name)
            .Take(maxResults)
            .Select(r => r.Info)
            .ToList();
    }

    /// <summary>
    /// Curated default CRS suggestions for the current site, with a deterministic UTM zone when no
    /// country-specific CRS is available.
    /// </summary>
    public static IReadOnlyList<CoordinateReferenceSystemInfo> GetRecommendedPresets(double latitude, double longitude)
    {
        // Example: Sydney at -33.9, 151.2 gives zone 56 and region Australia, with candidates
        // 32756, 3857, 7856, 28356 and 3577 in that order.
        var utmZone = CalculateUtmZone(latitude, longitude);
        var siteRegion = InferSiteRegion(latitude, longitude);

        // The auto UTM code and 3857 always come first; Distinct below keeps first occurrences, so
        // this list order is the output order.
        var preferredEpsgCodes = new List<int>
        {
            GetAutoUtmEpsgCode(latitude, longitude),
            3857
        };

        switch (siteRegion)
        {
            case "Australia":
                AddIfInRange(preferredEpsgCodes, 7800 + utmZone, 7846, 7859); // GDA2020 / MGA
                AddIfInRange(preferredEpsgCodes, 28300 + utmZone, 28348, 28358); // GDA94 / MGA
                preferredEpsgCodes.Add(3577); // Australian Albers
                break;
            case "Europe":
                // Zones outside 28-38 are dropped: at longitude -20 the zone is 27, so 25827 is
                // not added.
                AddIfInRange(preferredEpsgCodes, 25800 + utmZone, 25828, 25838); // ETRS89 / UTM
                preferredEpsgCodes.Add(3035); // ETRS89-extended / LAEA Europe
                preferredEpsgCodes.Add(3034); // ETRS89-extended / LCC Europe
                if (IsGermany(latitude, longitude))
                {
                    AddGermanyLocalSystems(preferredEpsgCodes, longitude);
                }
                if (IsPoland(latitude, longitude))
                {
                    AddPolandLocalSystems(preferredEpsgCodes, longitude);
                }
                if (IsBelgium(latitude, longitude))
                {
                    preferredEpsgCodes.Add(3812);  // Belge Lambert 2008
                    preferredEpsgCodes.Add(31370); // Belgian Lambert 72
                }
                break;
            case "United States":
                preferredEpsgCodes.Add(5070); // USA Contiguous Albers Equal Area Conic
                // The United States box spans longitudes -170 to -50, which gives zones 2-22, all
                // inside the allowed range.
                AddIfInRange(preferredEpsgCodes, 26900 + utmZone, 26901, 26923); // NAD83 / UTM
                AddUnitedStatesLocalSystems(preferredEpsgCodes, latitude, longitude);
                break;
            case "Asia":
                if (IsSingapore(latitude, longitude))
                {
                    preferredEpsgCodes.Add(3414); // SVY21
                }
                if (IsHongKong(latitude, longitude))
                {
                    preferredEpsgCodes.Add(2326); // HK80 local grid
                }
                if (IsJapan(latitude, longitude))
                {
                    preferredEpsgCodes.Add(6677); // JGD2011 zone 9
                    preferredEpsgCodes.Add(6691); // JGD2011
                }
                break;
        }

        // Each code is resolved through GetByCode, which may consult SRIDReader; unresolvable or
        // geographic codes are silently dropped, and Cast only narrows the nullable type after the
        // filter.
        return preferredEpsgCodes
            .Distinct()
            .Select(GetByCode)
            .Where(info => info?.IsProjected == true)
            .Cast<CoordinateReferenceSystemInfo>()
            .ToList();
    }

    /// <summary>
    /// Bounds are inclusive; this guards against zones that yield codes outside the listed series.
    /// </summary>
    private static void AddIfInRange(List<int> codes, int code, int min, int max)
    {
        if (code >= min && code <= max)
        {
            codes.Add(code);
        }
    }

    /// <summary>
    /// Adds the German local systems, including the Gauss-Krüger zone derived from the 3° meridian strip:
    /// zone 2 ≈ 6°E, … zone 5 ≈ 15°E.
    /// </summary>
    private static void AddGermanyLocalSystems(List<int> codes, double longitude)
    {
        codes.Add(4839);
        codes.Add(5243);

        // Math.Round uses banker's rounding: longitude 11.6 gives 3.87 → 4 → 31468, while 7.5
        // gives 2.5 → 2; the clamp to 2-5 keeps both code series in range.
        var gkZone = (int)Math.Round(longitude / 3.0);
        gkZone = Math.Max(2, Math.Min(5, gkZone));
        AddIfInRange(codes, 31464 + gkZone, 31466, 31469); // DHDN Gauss-Krüger (zone 2–5)
        AddIfInRange(codes, 5674 + gkZone, 5676, 5679);
    }

    /// <summary>
    /// Adds the mainland Poland systems: 2180 and the zone code (2176–2179) for the site's longitude.
    /// </summary>
    private static void AddPolandLocalSystems(List<int> codes, double longitude)
    {
        codes.Add(2180);
        // Longitude 21.0 gives 7 → 2178, while 16.5 gives 5.5, which rounds to even 6 → 2177; the
        // clamp to 5-8 keeps the code inside 2176-2179.
        var zone = (int)Math.Round(longitude / 3.0); // CS2000 zone at the site's local meridian strip
        zone = Math.Max(5, Math.Min(8, zone));
        AddIfInRange(codes, 2171 + zone, 2176, 2179);
    }

    /// <summary>
    /// Maps coordinates to likely state-plane candidates by matching NAD83 PROJCS entries
    /// against the names of the states whose bounds contain the site.
    /// </summary>
    private static void AddUnitedStatesLocalSystems(List<int> codes, double latitude, double longitude)
    {
        // States are tried smallest box first, with up to six codes each and twelve overall.
        // Example: 40.7, -74.0 lies in both the New Jersey and New York boxes, and New Jersey's
        // smaller area puts its codes first.
        var candidates = InferUnitedStatesStates(latitude, longitude)
            .SelectMany(stateName => FindUnitedStatesStatePlaneCodes(stateName, 6))
            .Distinct()
            .Take(12);

        foreach (var code in candidates)
        {
            codes.Add(code);
        }
    }

    private static IEnumerable<int> FindUnitedStatesStatePlaneCodes(string stateName, int maxResults)
    {
        if (string.IsNullOrWhiteSpace(stateName))
        {
            return Enumerable.Empty<int>();
        }

        var terms = Tokenize(stateName);
        // Padding both phrases with spaces makes StartsWith a whole-word prefix test: " virginia "
        // does not match a zone starting " west virginia ", and " kansas " does not match "
        // arkansas ".
        var statePhrase = " " + string.Join(' ', terms) + " ";
        return All
            .Where(info => info.IsProjected && info.Region == "United States")
            .Where(info =>
            {
                // Names are normalised to lower-case words so "NAD83" and the state name tokens
                // match regardless of punctuation; the state name must open the part after the slash.
                var name = NormalizeSearchText(info.Name);
                // With no slash, IndexOf returns -1 and the slice starts at 0, so the whole name
                // is tested.
                var slash = info.Name.IndexOf('/');
                var zoneName = " " + NormalizeSearchText(info.Name[(slash + 1)..]).Trim() + " ";
                return zoneName.StartsWith(statePhrase, StringComparison.Ordinal)
                    && name.Contains("nad83", StringComparison.Ordinal)
                    && !name.Contains("deprecated", StringComparison.Ordinal);
            })
            .OrderBy(info => info.Name.Contains("(2011)", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(info => info.Name.Contains("ftUS", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ThenBy(info => info.EpsgCode)
            .Take(maxResults)
            .Select(info => info.EpsgCode)
            .ToList();
    }

    public static int GetAutoUtmEpsgCode(double latitude, double longitude)
    {
        var utmZone = CalculateUtmZone(latitude, longitude);
        // Latitude 0 counts as northern. Example: -33.9, 151.2 → zone 56 → 32756.
        return (latitude >= 0 ? 32600 : 32700) + utmZone;
    }

    public static int CalculateUtmZoneFromLongitude(double longitude)
    {
        // Example: longitude 151.2 gives floor(331.2 / 6) + 1 = 56, and longitude 180 gives 61,
        // which is clamped to 60; values far outside ±180 clamp to 1 or 60.
        var standardZone = (int)Math.Floor((longitude + 180.0) / 6.0) + 1;
        return Math.Max(1, Math.Min(60, standardZone));
    }

    public static int CalculateUtmZone(double latitude, double longitude)
    {
        // Overrides the 6° grid for two latitude bands: 60, 5 would be zone 31 by longitude alone
        // but returns 32, and in the 72-84 band the zones widen to 31, 33, 35 and 37.
        if (latitude >= 56d && latitude < 64d && longitude >= 3d && longitude < 12d)
        {
            return 32;
        }

        if (latitude >= 72d && latitude < 84d && longitude >= 0d && longitude < 42d)
        {
            if (longitude < 9d)
            {
                return 31;
            }

            if (longitude < 21d)
            {
                return 33;
            }

            if (longitude < 33d)
            {
                return 35;
            }

            return 37;
        }

        return CalculateUtmZoneFromLongitude(longitude);
    }

    private static IReadOnlyList<CoordinateReferenceSystemInfo> LoadAll()
    {
        var results = new List<CoordinateReferenceSystemInfo>();
        // Entries whose WKT is blank or lacks a PROJCS or GEOGCS header are skipped.
        foreach (var wkt in SRIDReader.GetSrids(string.Empty))
        {
            var info = CreateInfo(wkt.WktId, wkt.Wkt);
            if (info is not null)
            {
                results.Add(info);
            }
        }

        return results;
    }

    private static CoordinateReferenceSystemInfo? CreateInfo(int epsgCode, string wkt)
    {
        if (string.IsNullOrWhiteSpace(wkt))
        {
            return null;
        }

        var match = NameRegex.Match(wkt);
        if (!match.Success)
        {
            return null;
        }

        // Whether a system is projected is decided by the WKT root keyword, not by its name.
        var isProjected = wkt.StartsWith("PROJCS", StringComparison.OrdinalIgnoreCase);
        var isGeographic = wkt.StartsWith("GEOGCS", StringComparison.OrdinalIgnoreCase);
        if (!isProjected && !isGeographic)
        {
            return null;
        }

        var name = match.Groups["name"].Value.Trim();
        return new CoordinateReferenceSystemInfo
        {
            EpsgCode = epsgCode,
            Name = name,
            Wkt = wkt,
            Region = InferRegion(epsgCode, name),
            IsProjected = isProjected
        };
    }

    /// <summary>
    /// Rules are tried in order and the first hit wins, so a name containing both "etrs" and "wgs
    /// 84" is Europe; WGS 84 names and codes 32601-32760 fall to Global only after the regional
    /// keywords miss, and everything else is Other.
    /// </summary>
    private static string InferRegion(int epsgCode, string name)
    {
        var lower = name.ToLowerInvariant();

        if (lower.Contains("gda") || lower.Contains("mga") || lower.Contains("australia"))
        {
            return "Australia";
        }

        if (lower.Contains("etrs") || lower.Contains("europe")
            || lower.Contains("osgb") || lower.Contains("rd new")
            || epsgCode is >= 25800 and <= 25899
            || epsgCode is 3034 or 3035)
        {
            return "Europe";
        }

        if (lower.Contains("nad83") || lower.Contains("nad27") || lower.Contains("stateplane")
            || lower.Contains("state plane") || lower.Contains("conus")
            || epsgCode is >= 26901 and <= 26923)
        {
            return "United States";
        }

        if (lower.Contains("jgd") || lower.Contains("japan") || lower.Contains("hong kong")
            || lower.Contains("singapore") || lower.Contains("svy21")
            || lower.Contains("cgcs2000") || lower.Contains("korea")
            || lower.Contains("india") || lower.Contains("taiwan") || lower.Contains("china"))
        {
            return "Asia";
        }

        if (lower.Contains("wgs 84") || lower.Contains("pseudo-mercator")
            || epsgCode is >= 32601 and <= 32760)
        {
            return "Global";
        }

        return "Other";
    }

    /// <summary>
    /// Boxes are checked in order, so overlaps go to the earlier region: 50, 45 is Europe, not
    /// Asia. A point in no box is Global, which no preset case handles, leaving only the auto UTM
    /// code and 3857 as preset candidates.
    /// </summary>
    private static string InferSiteRegion(double latitude, double longitude)
    {
        if (IsAustralia(latitude, longitude))
        {
            return "Australia";
        }

        if (latitude >= 34 && latitude <= 72 && longitude >= -25 && longitude <= 45)
        {
            return "Europe";
        }

        if (latitude >= 18 && latitude <= 72 && longitude >= -170 && longitude <= -50)
        {
            return "United States";
        }

        if (latitude >= -10 && latitude <= 70 && longitude >= 45 && longitude <= 155)
        {
            return "Asia";
        }

        return "Global";
    }

    private static bool IsAustralia(double latitude, double longitude)
        => latitude >= -45 && latitude <= -9 && longitude >= 110 && longitude <= 155;

    private static bool IsGermany(double latitude, double longitude)
        => latitude is >= 47.0 and <= 55.2 && longitude is >= 5.5 and <= 15.5;

    private static bool IsPoland(double latitude, double longitude)
        => latitude is >= 49.0 and <= 55.1 && longitude is >= 14.0 and <= 24.5;

    private static bool IsBelgium(double latitude, double longitude)
        => latitude is >= 49.4 and <= 51.6 && longitude is >= 2.4 and <= 6.6;

    private static bool IsSingapore(double latitude, double longitude)
        => latitude is >= 1.0 and <= 1.6 && longitude is >= 103.5 and <= 104.1;

    private static bool IsHongKong(double latitude, double longitude)
        => latitude is >= 22.1 and <= 22.6 && longitude is >= 113.8 and <= 114.5;

    private static bool IsJapan(double latitude, double longitude)
        => latitude is >= 24 and <= 46 && longitude is >= 122 and <= 146;

    /// <summary>
    /// The rank is added to the match score, so lower means preferred: 0 for a short list of codes,
    /// 3 for the UTM-style series, 10 for other regions and 30 for Other.
    /// </summary>
    private static int GetCommonUseRank(CoordinateReferenceSystemInfo info)
    {
        if (info.EpsgCode is 3857 or 3035 or 3414 or 2326 or 5070)
        {
            return 0;
        }

        if (info.EpsgCode is >= 32601 and <= 32760 // WGS 84 / UTM
            || info.EpsgCode is >= 25828 and <= 25838 // ETRS89 / UTM
            || info.EpsgCode is >= 28348 and <= 28358 // GDA94 / MGA
            || info.EpsgCode is >= 7846 and <= 7859 // GDA2020 / MGA
            || info.EpsgCode is >= 26901 and <= 26923) // NAD83 / UTM
        {
            return 3;
        }

        return info.Region == "Other" ? 30 : 10;
    }

    /// <summary>
    /// The term is already lower-case from Tokenize; besides substring matches such as "austr", a
    /// few short aliases map to their regions.
    /// </summary>
    private static bool RegionMatchesTerm(string region, string term)
    {
        region = region.ToLowerInvariant();
        return region.Contains(term, StringComparison.Ordinal)
            || (term == "eu" && region == "europe")
            || (term == "us" && region == "united states")
            || (term == "usa" && region == "united states")
            || (term == "aus" && region == "australia");
    }

    private static int? TryExtractEpsgCode(string query)
    {
        // Takes a run of 3–6 digits that is the whole query or follows an "epsg:" prefix; a 7+
        // digit run after the prefix still yields its first 6 digits.
        var match = Regex.Match(query, @"(?i)(?:epsg\s*:?\s*(?<code>\d{3,6})|^(?<code>\d{3,6})$)");
        // Example: "EPSG:28356" and "28356" both give 28356, while "12" and "zone 56" give null.
        return match.Success && int.TryParse(match.Groups["code"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code)
            ? code
            : null;
    }

    private static IReadOnlyList<string> Tokenize(string query)
    {
        // Lower-cases the query, splits it on every non-alphanumeric run and drops the literal
        // token epsg: "EPSG:7856 MGA" → ["7856", "mga"].
        return Regex.Matches(query.ToLowerInvariant(), @"[a-z0-9]+")
            .Select(m => m.Value)
            .Where(t => t != "epsg")
            .ToList();
    }

    /// <summary>
    /// Collapses each run of non-alphanumerics to one space, and null becomes empty: "NAD83 / Texas
    /// North (ftUS)" → "nad83 texas north ftus ".
    /// </summary>
    private static string NormalizeSearchText(string value)
        => Regex.Replace(value?.ToLowerInvariant() ?? string.Empty, @"[^a-z0-9]+", " ");

    /// <summary>
    /// Rectangular bounds in degrees that overlap, so a site can fall in several states.
    /// </summary>
    private static readonly (string Name, double MinLat, double MaxLat, double MinLon, double MaxLon)[] UnitedStatesStateBounds =
    [
        ("Alabama", 30.1, 35.1, -88.6, -84.8),
        ("Alaska", 51.0, 72.0, -180.0, -129.0),
        ("Arizona", 31.2, 37.1, -115.0, -109.0),
        ("Arkansas", 33.0, 36.6, -94.7, -89.6),
        ("California", 32.4, 42.1, -124.5, -114.1),
        ("Colorado", 36.9, 41.1, -109.1, -102.0),
        ("Connecticut", 40.9, 42.1, -73.8, -71.7),
        ("Delaware", 38.4, 39.9, -75.8, -75.0),
        ("Florida", 24.4, 31.1, -87.7, -80.0),
        ("Georgia", 30.3, 35.1, -85.7, -80.7),
        ("Hawaii", 18.8, 22.3, -160.3, -154.7),
        ("Idaho", 41.9, 49.1, -117.3, -111.0),
        ("Illinois", 36.9, 42.6, -91.6, -87.0),
        ("Indiana", 37.7, 41.8, -88.2, -84.7),
        ("Iowa", 40.3, 43.6, -96.7, -90.1),
        ("Kansas", 36.9, 40.1, -102.1, -94.5),
        ("Kentucky", 36.4, 39.2, -89.6, -81.9),
        ("Louisiana", 28.8, 33.1, -94.1, -88.8),
        ("Maine", 42.9, 47.5, -71.2, -66.9),
        ("Maryland", 37.8, 39.8, -79.6, -75.0),
        ("Massachusetts", 41.2, 42.9, -73.6, -69.8),
        ("Michigan", 41.6, 48.4, -90.5, -82.1),
        ("Minnesota", 43.4, 49.4, -97.3, -89.5),
        ("Mississippi", 30.1, 35.1, -91.7, -88.0),
        ("Missouri", 35.9, 40.7, -95.8, -89.0),
        ("Montana", 44.3, 49.1, -116.1, -104.0),
        ("Nebraska", 39.9, 43.1, -104.1, -95.2),
        ("Nevada", 35.0, 42.1, -120.1, -114.0),
        ("New Hampshire", 42.6, 45.4, -72.6, -70.6),
        ("New Jersey", 38.8, 41.4, -75.6, -73.8),
        ("New Mexico", 31.2, 37.1, -109.1, -103.0),
        ("New York", 40.4, 45.1, -79.8, -71.8),
        ("North Carolina", 33.8, 36.7, -84.4, -75.3),
        ("North Dakota", 45.9, 49.1, -104.1, -96.5),
        ("Ohio", 38.3, 42.4, -84.9, -80.5),
        ("Oklahoma", 33.6, 37.1, -103.1, -94.4),
        ("Oregon", 41.9, 46.4, -124.7, -116.4),
        ("Pennsylvania", 39.6, 42.6, -80.6, -74.6),
        ("Rhode Island", 41.1, 42.1, -71.9, -71.0),
        ("South Carolina", 32.0, 35.3, -83.4, -78.5),
        ("South Dakota", 42.4, 45.9, -104.1, -96.4),
        ("Tennessee", 34.9, 36.7, -90.4, -81.6),
        ("Texas", 25.8, 36.6, -106.7, -93.5),
        ("Utah", 36.9, 42.1, -114.1, -109.0),
        ("Vermont", 42.6, 45.1, -73.5, -71.4),
        ("Virginia", 36.5, 39.5, -83.8, -75.2),
        ("Washington", 45.4, 49.1, -124.9, -116.9),
        ("West Virginia", 37.1, 40.7, -82.7, -77.7),
        ("Wisconsin", 42.4, 47.2, -92.9, -86.8),
        ("Wyoming", 40.9, 45.1, -111.1, -104.0)
    ];

    /// <summary>
    /// Sorted by box area in square degrees so the tightest matching state comes first.
    /// </summary>
    private static IEnumerable<string> InferUnitedStatesStates(double latitude, double longitude)
        => UnitedStatesStateBounds
            .Where(s => latitude >= s.MinLat && latitude <= s.MaxLat
                     && longitude >= s.MinLon && longitude <= s.MaxLon)
            .OrderBy(s => (s.MaxLat - s.MinLat) * (s.MaxLon - s.MinLon))
            .Select(s => s.Name);
}
