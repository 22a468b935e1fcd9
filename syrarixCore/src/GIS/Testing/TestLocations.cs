/*
 * Supplies a fixed catalog of 40 test points, each a latitude/longitude centre with a search
 * radius in metres, a two-letter country code and the provider id a test should expect there. The
 * points are static readonly fields, and the named group properties bundle them mostly by provider
 * id rather than strictly by country. All chains every group into one lazy sequence in declaration
 * order, so each point appears in it exactly once, and a new point must be added to some group to
 * show up there.
 */
using System.Collections.Generic;
using System.Linq;

namespace syrarix.Core.GIS.Testing;

/// <summary>
/// Known building locations for testing 3D model downloads per provider.
/// Each location has accurate coordinates for well-known buildings.
/// </summary>
public static class TestLocations
{
    /// <summary>
    /// Coordinates are decimal degrees with latitude before longitude, the reverse of the (Lon,
    /// Lat) tuples the WKB parser returns; as a positional record it has value equality, so two
    /// entries with identical fields compare equal.
    /// </summary>
    public record TestLocation(
        string Name,
        double Lat,
        double Lon,
        double RadiusMeters,
        string CountryCode,
        string ExpectedProviderId
    );

    /// <summary>All test locations grouped by country for targeted testing.</summary>

    public static IEnumerable<TestLocation> Swiss => [ZurichEth, BernAltstadt, BaselSBB];
    /// <summary>
    /// Each group is an expression-bodied property, so its collection expression builds a new
    /// collection on every access; this also lets these properties name fields declared further
    /// down, because static field initializers have all run before a property can be read, whereas
    /// a field initializer placed here would run first and capture nulls.
    /// </summary>
    public static IEnumerable<TestLocation> Dutch => [AmsterdamCentrum, RotterdamKvZ, DenHaagBinnenhof];
    public static IEnumerable<TestLocation> German => [BerlinBrandenburgGate, MunichMarienplatz, HamburgHafenCity];
    /// <summary>
    /// Stuttgart and Freiburg carry country code DE but a different provider id from the German
    /// group, so they form their own group and are not part of German.
    /// </summary>
    public static IEnumerable<TestLocation> BadenWuerttemberg => [StuttgartBW, FreiburgBW];
    public static IEnumerable<TestLocation> Singapore => [SingaporeMarinaBay, SingaporeOrchard, SingaporeRaffles];
    public static IEnumerable<TestLocation> Vienna => [ViennaStephansplatz, ViennaPrater];
    public static IEnumerable<TestLocation> Japan => [TokyoShinjuku, TokyoRoppongi, KyotoStation, OsakaUmeda, NagoyaSakae];
    /// <summary>
    /// RotterdamErasmus is also NL but expects nl-rotterdam-3d, which is why it sits apart from
    /// Dutch.
    /// </summary>
    public static IEnumerable<TestLocation> Rotterdam3D => [RotterdamErasmus];
    public static IEnumerable<TestLocation> Prague => [PragueOldTown];
    public static IEnumerable<TestLocation> Estonia => [TallinnOldTown];
    /// <summary>
    /// NewYork, WashingtonDC and Boston all carry country code US but three different provider ids,
    /// so each city is its own group.
    /// </summary>
    public static IEnumerable<TestLocation> NewYork => [ManhattanMidtown];
    public static IEnumerable<TestLocation> WashingtonDC => [DcCapitol];
    public static IEnumerable<TestLocation> Boston => [BostonFaneuilHall];
    public static IEnumerable<TestLocation> Lyon => [LyonBellecour];
    public static IEnumerable<TestLocation> Barcelona => [BarcelonaSagrada];
    public static IEnumerable<TestLocation> Madrid => [MadridPuertaDelSol];
    public static IEnumerable<TestLocation> Taiwan => [Taipei101, TaipeiXimending, Kaohsiung85SkyTower];
    public static IEnumerable<TestLocation> HongKong => [HongKongCentral, HongKongTsimShaTsui];
    public static IEnumerable<TestLocation> Poland => [WarsawPalaceOfCulture, KrakowRynek, KazimierzDolny];
    public static IEnumerable<TestLocation> Luxembourg => [LuxembourgKirchberg, ViandenCastle];

    /// <summary>All locations.</summary>
    public static IEnumerable<TestLocation> All =>
        Swiss.Concat(Dutch).Concat(German).Concat(BadenWuerttemberg)
             .Concat(Singapore).Concat(Vienna).Concat(Japan).Concat(Rotterdam3D)
             .Concat(Prague).Concat(Estonia).Concat(NewYork).Concat(WashingtonDC)
             .Concat(Boston).Concat(Lyon).Concat(Barcelona).Concat(Madrid)
             .Concat(Taiwan).Concat(HongKong).Concat(Poland).Concat(Luxembourg);

    #region Individual Locations

    // Switzerland — SwissBUILDINGS3D 3.0 (swisstopo)
    public static readonly TestLocation ZurichEth = new(
        "Zurich_ETH", 47.3769, 8.5417, 300, "CH", "ch-swisstopo");

    public static readonly TestLocation BernAltstadt = new(
        "Bern_Altstadt", 46.9480, 7.4474, 300, "CH", "ch-swisstopo");

    public static readonly TestLocation BaselSBB = new(
        "Basel_SBB", 47.5476, 7.5897, 300, "CH", "ch-swisstopo");

    // Netherlands — 3DBAG (TU Delft)
    public static readonly TestLocation AmsterdamCentrum = new(
        "Amsterdam_Centrum", 52.3676, 4.9041, 300, "NL", "nl-3dbag");

    /// <summary>
    /// This centre lies about 0.53 km from RotterdamErasmus (0.0047° of latitude is about 520 m,
    /// 0.0016° of longitude at 52° N about 110 m), so with 300 m radii the two search areas overlap
    /// while expecting different provider ids.
    /// </summary>
    public static readonly TestLocation RotterdamKvZ = new(
        "Rotterdam_KvZ", 51.9050, 4.4850, 300, "NL", "nl-3dbag");

    public static readonly TestLocation DenHaagBinnenhof = new(
        "DenHaag_Binnenhof", 52.0795, 4.3135, 300, "NL", "nl-3dbag");

    // Germany — AdV CityGML LoD2
    public static readonly TestLocation BerlinBrandenburgGate = new(
        "Berlin_BrandenburgGate", 52.5145, 13.3777, 500, "DE", "de-basemap");

    /// <summary>
    /// Munich and Hamburg use the 300 m radius, while the Berlin entry above uses 500 m.
    /// </summary>
    public static readonly TestLocation MunichMarienplatz = new(
        "Munich_Marienplatz", 48.1374, 11.5755, 300, "DE", "de-basemap");

    public static readonly TestLocation HamburgHafenCity = new(
        "Hamburg_HafenCity", 53.5411, 9.9937, 300, "DE", "de-basemap");

    // Germany — Baden-Württemberg (LGL)
    public static readonly TestLocation StuttgartBW = new(
        "Stuttgart_BW", 48.7758, 9.1829, 100, "DE", "de-bw-lgl-buildings");

    /// <summary>
    /// Both Baden-Württemberg points use a 100 m radius, covering about π×0.1² ≈ 0.031 km² against
    /// 0.283 km² for 300 m, a ninth of the area.
    /// </summary>
    public static readonly TestLocation FreiburgBW = new(
        "Freiburg_BW", 47.9959, 7.8522, 100, "DE", "de-bw-lgl-buildings");

    // Singapore — OneMap / CSDI
    public static readonly TestLocation SingaporeMarinaBay = new(
        "Singapore_MarinaBay", 1.2814, 103.8585, 300, "SG", "sg-onemap");

    public static readonly TestLocation SingaporeOrchard = new(
        "Singapore_Orchard", 1.3048, 103.8318, 300, "SG", "sg-onemap");

    /// <summary>
    /// Near the equator a 300 m radius spans about 0.0027° of longitude (300 / 111 320 m per
    /// degree), while at Tallinn's 59.4° N the same radius spans about 0.0053°, so turning
    /// RadiusMeters into degrees of longitude depends on latitude.
    /// </summary>
    public static readonly TestLocation SingaporeRaffles = new(
        "Singapore_Raffles", 1.2840, 103.8513, 300, "SG", "sg-onemap");

    // Vienna — Stadt Wien WFS
    public static readonly TestLocation ViennaStephansplatz = new(
        "Vienna_Stephansplatz", 48.2082, 16.3738, 300, "AT", "at-wien");

    public static readonly TestLocation ViennaPrater = new(
        "Vienna_Prater", 48.2166, 16.3964, 300, "AT", "at-wien");

    // Japan — Project PLATEAU (国土交通省)
    public static readonly TestLocation TokyoShinjuku = new(
        "Tokyo_Shinjuku", 35.6938, 139.6921, 300, "JP", "jp-plateau");

    public static readonly TestLocation TokyoRoppongi = new(
        "Tokyo_Roppongi", 35.6590, 139.7344, 300, "JP", "jp-plateau");

    public static readonly TestLocation KyotoStation = new(
        "Kyoto_Station", 34.9858, 135.7588, 300, "JP", "jp-plateau");

    public static readonly TestLocation OsakaUmeda = new(
        "Osaka_Umeda", 34.7025, 135.4959, 300, "JP", "jp-plateau");

    public static readonly TestLocation NagoyaSakae = new(
        "Nagoya_Sakae", 35.1709, 136.8815, 300, "JP", "jp-plateau");

    // Rotterdam — Gemeente Rotterdam 3D Showcase
    public static readonly TestLocation RotterdamErasmus = new(
        "Rotterdam_Erasmus", 51.9097, 4.4866, 300, "NL", "nl-rotterdam-3d");

    // Prague — Geoportál Praha
    public static readonly TestLocation PragueOldTown = new(
        "Prague_OldTown", 50.0875, 14.4214, 300, "CZ", "cz-praha");

    // Tallinn — Maa-amet Estonia
    public static readonly TestLocation TallinnOldTown = new(
        "Tallinn_OldTown", 59.4370, 24.7453, 300, "EE", "ee-maaamet");

    // New York City — NYC DoITT
    public static readonly TestLocation ManhattanMidtown = new(
        "Manhattan_Midtown", 40.7549, -73.9840, 300, "US", "us-nyc-doitt");

    // Washington DC — DC OCTO / OZ
    public static readonly TestLocation DcCapitol = new(
        "DC_Capitol", 38.8899, -77.0091, 300, "US", "us-dc-dcoz");

    // Boston — Boston Planning & Development Agency
    public static readonly TestLocation BostonFaneuilHall = new(
        "Boston_FaneuilHall", 42.3601, -71.0549, 300, "US", "us-boston-bpda");

    // Lyon — Métropole de Lyon
    public static readonly TestLocation LyonBellecour = new(
        "Lyon_Bellecour", 45.7578, 4.8320, 300, "FR", "fr-lyon");

    // Barcelona — Ajuntament de Barcelona
    public static readonly TestLocation BarcelonaSagrada = new(
        "Barcelona_SagradaFamilia", 41.4036, 2.1744, 300, "ES", "es-barcelona");

    // Madrid — Ayuntamiento de Madrid CartoMadrid OGC API
    public static readonly TestLocation MadridPuertaDelSol = new(
        "Madrid_PuertaDelSol", 40.4168, -3.7038, 300, "ES", "es-madrid");

    // Taiwan — NLSC 國土測繪中心 (CityGML LoD2)
    public static readonly TestLocation Taipei101 = new(
        "Taipei_101", 25.0339, 121.5645, 300, "TW", "tw-nlsc");

    public static readonly TestLocation TaipeiXimending = new(
        "Taipei_Ximending", 25.0422, 121.5072, 300, "TW", "tw-nlsc");

    /// <summary>
    /// Kaohsiung lies about 2.4° of latitude south of the two Taipei points, so the tw-nlsc group
    /// spans two separate cities.
    /// </summary>
    public static readonly TestLocation Kaohsiung85SkyTower = new(
        "Kaohsiung_85SkyTower", 22.6117, 120.3003, 300, "TW", "tw-nlsc");

    // Hong Kong — LandsD 地政總署 (CityGML)
    public static readonly TestLocation HongKongCentral = new(
        "HongKong_Central", 22.2810, 114.1595, 300, "HK", "hk-landsd");

    /// <summary>
    /// The two Hong Kong centres differ by 0.0165° of latitude and 0.0127° of longitude, roughly
    /// 2.2 km, so their 300 m areas do not overlap.
    /// </summary>
    public static readonly TestLocation HongKongTsimShaTsui = new(
        "HongKong_TsimShaTsui", 22.2975, 114.1722, 300, "HK", "hk-landsd");

    // Poland — GUGiK Krajowa Infrastruktura Danych Przestrzennych
    public static readonly TestLocation WarsawPalaceOfCulture = new(
        "Warsaw_PalaceOfCulture", 52.2319, 21.0067, 300, "PL", "pl-gugik");

    public static readonly TestLocation KrakowRynek = new(
        "Krakow_Rynek", 50.0614, 19.9372, 300, "PL", "pl-gugik");

    public static readonly TestLocation KazimierzDolny = new(
        "Kazimierz_Dolny", 51.3222, 21.9475, 300, "PL", "pl-gugik");

    // Luxembourg — ACT
    public static readonly TestLocation LuxembourgKirchberg = new(
        "Luxembourg_Kirchberg", 49.6275, 6.1450, 300, "LU", "lu-act");

    /// <summary>
    /// Vianden closes the Luxembourg group, which All concatenates last, so it is the final element
    /// when All is enumerated.
    /// </summary>
    public static readonly TestLocation ViandenCastle = new(
        "Vianden_Castle", 49.9350, 6.2075, 300, "LU", "lu-act");

    #endregion
}
