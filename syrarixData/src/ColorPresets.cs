/*
 * Holds fixed, named color swatches grouped by PresetCategory for the program's palettes. Most
 * palettes come from Get...Presets methods that return a pair: the categories that palette offers,
 * and a function that builds the (Name, Color) list for one category. A caller is expected to
 * enumerate Categories and pass each value to GetColors. GetByCategory and AllCategories form a
 * separate pair covering Analytical, Natural and Chromatic, and GetCategoryName turns a category
 * into a label. Nothing is cached or shared: every call builds fresh lists, so a caller may change
 * a returned list without affecting later calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace syrarix.Data;

public static class ColorPresets
{
    /// <summary>
    /// Offers Core and Accent. The returned lambda handles Core on its own and sends every other
    /// category, not only Accent, to its default branch. So unlike the other palette functions
    /// here, it never returns an empty list.
    /// </summary>
    public static (IEnumerable<PresetCategory> Categories, Func<PresetCategory, List<(string Name, Color Color)>> GetColors) GetContourPresets()
    {
        return (new[]
        {
            PresetCategory.Core, PresetCategory.Accent
        },
        (PresetCategory category) =>
        {
            switch (category)
            {
                case PresetCategory.Core:
                    // Six neutrals ordered from darkest to lightest. The three FromArgb grays have
                    // equal channels, so they are pure grays between black and white.
                    return new List<(string, Color)>
        {
            ("Black", Color.Black),
            ("Charcoal", Color.FromArgb(35, 35, 35)),
            ("Graphite", Color.FromArgb(65, 65, 65)),
            ("Slate", Color.FromArgb(90, 90, 90)),
            ("Grey", Color.FromArgb(130, 130, 130)),
            ("White", Color.White)
        };
                // Reached by Accent and also by any category outside the Categories pair, such as
                // Natural. A caller passing an unrelated category still gets these four dark
                // accents.
                default:
                    return new List<(string, Color)>
        {
            ("Navy", Color.FromArgb(20, 35, 65)),
            ("Forest", Color.FromArgb(25, 60, 40)),
            ("Brown", Color.FromArgb(75, 45, 25)),
            ("Burgundy", Color.FromArgb(80, 20, 35))
        };
            }
        });
    }

    /// <summary>
    /// Only Analytical, Natural and Chromatic have lists here, the same three that AllCategories
    /// yields; any other value gives an empty list rather than an exception. Natural and Chromatic
    /// map to the general palettes below, which differ from the lists GetPlantingPresets returns
    /// for the same enum values. What a category holds therefore depends on which method is asked.
    /// </summary>
    public static List<(string Name, Color Color)> GetByCategory(PresetCategory category)
        => category switch
        {
            PresetCategory.Analytical => GetAnalyticalColors(),
            PresetCategory.Natural => GetNaturalColors(),
            PresetCategory.Chromatic => GetChromaticColors(),
            _ => new List<(string, Color)>()
        };

    /// <summary>
    /// Returns a label for each of the seven categories used in this class. Any other value,
    /// including an integer cast to the enum, gives an empty string, so callers should not rely on
    /// a non-empty result.
    /// </summary>
    public static string GetCategoryName(PresetCategory category)
        => category switch
        {
            PresetCategory.Analytical => "Analytical",
            PresetCategory.Natural => "Natural",
            PresetCategory.Chromatic => "Chromatic",
            PresetCategory.Dynamic => "Dynamic",
            PresetCategory.Calm => "Calm",
            PresetCategory.Core => "Core",
            PresetCategory.Accent => "Accent",
            _ => ""
        };

    /// <summary>
    /// Iterator: nothing runs until enumeration, and each enumeration yields the same three values
    /// in this order. A category added here without a matching arm in GetByCategory would show up
    /// as an empty swatch list.
    /// </summary>
    public static IEnumerable<PresetCategory> AllCategories()
    {
        yield return PresetCategory.Analytical;
        yield return PresetCategory.Natural;
        yield return PresetCategory.Chromatic;
    }

    /// <summary>
    /// Twelve swatches: six neutrals from near white to near black, then six land-use colors. Named
    /// values such as Color.Gray are System.Drawing known colors, and Color.Equals also compares
    /// the known-color identity. So Color.Gray does not equal Color.FromArgb(128, 128, 128) even
    /// though their ToArgb values match; compare by ToArgb when matching swatches.
    /// </summary>
    private static List<(string Name, Color Color)> GetAnalyticalColors()
        =>
        [
            ("Off White", Color.FromArgb(245, 245, 245)),
            ("Exposed Concrete", Color.FromArgb(220, 220, 220)),
            ("Light Gray", Color.LightGray),
            ("Gray", Color.Gray),
            ("Dark Gray", Color.DarkGray),
            ("Traffic Black", Color.FromArgb(30, 30, 30)),
            ("Residential", Color.FromArgb(255, 240, 100)),
            ("Commercial", Color.FromArgb(255, 100, 100)),
            ("Office", Color.FromArgb(100, 180, 255)),
            ("Industrial", Color.FromArgb(200, 150, 255)),
            ("Green Space", Color.FromArgb(150, 220, 150)),
            ("Institutional", Color.FromArgb(50, 100, 200))
        ];

    /// <summary>
    /// Fifteen swatches running from greens through earth tones to water and sky. The three water
    /// shades get lighter in order, from Deep Water (0, 50, 100) to Shallow Water (150, 220, 230).
    /// </summary>
    private static List<(string Name, Color Color)> GetNaturalColors()
        =>
        [
            ("Grass", Color.FromArgb(120, 180, 100)),
            ("Moss", Color.FromArgb(130, 140, 60)),
            ("Olive", Color.FromArgb(128, 128, 0)),
            ("Foliage", Color.FromArgb(80, 140, 60)),
            ("Forest", Color.DarkGreen),
            ("Sand", Color.FromArgb(240, 220, 180)),
            ("Ochre", Color.FromArgb(204, 119, 34)),
            ("Terracotta", Color.FromArgb(204, 78, 92)),
            ("Earth", Color.FromArgb(160, 120, 80)),
            ("Sun", Color.FromArgb(255, 220, 150)),
            ("Deep Water", Color.FromArgb(0, 50, 100)),
            ("Water", Color.FromArgb(50, 150, 220)),
            ("Shallow Water", Color.FromArgb(150, 220, 230)),
            ("Sky", Color.LightSkyBlue),
            ("Cloud", Color.WhiteSmoke)
        ];

    /// <summary>
    /// Fifteen named known colors ordered around the hue circle, from orange through yellow, green,
    /// cyan, blue and purple back to red, so adjacent entries are neighboring hues.
    /// </summary>
    private static List<(string Name, Color Color)> GetChromaticColors()
        =>
        [
            ("Orange", Color.Orange),
            ("Gold", Color.Gold),
            ("Yellow", Color.Yellow),
            ("Lime", Color.LimeGreen),
            ("Green", Color.Green),
            ("Teal", Color.Teal),
            ("Cyan", Color.Cyan),
            ("Sky Blue", Color.DeepSkyBlue),
            ("Blue", Color.Blue),
            ("Indigo", Color.Indigo),
            ("Purple", Color.Purple),
            ("Magenta", Color.Magenta),
            ("Pink", Color.HotPink),
            ("Crimson", Color.Crimson),
            ("Red", Color.Red)
        ];

    /// <summary>
    /// Offers a single category, default(PresetCategory), which is the enum's zero value. The
    /// function discards its argument, so every category a caller passes gets the same grays.
    /// </summary>
    public static (IEnumerable<PresetCategory> Categories, Func<PresetCategory, List<(string Name, Color Color)>> GetColors) GetNeutralPresets()
    {
        return (new[]
        {
            default(PresetCategory)
        },
        (_) =>
        {
            // Eleven grays with equal channels, stepping down by 10 per swatch: White at 255, Snow
            // at 245, and so on, reaching Stone at 155 after ten steps.
            return new List<(string, Color)>
            {
                ("White", Color.FromArgb(255, 255, 255)),
                ("Snow", Color.FromArgb(245, 245, 245)),
                ("Alabaster", Color.FromArgb(235, 235, 235)),
                ("Pearl", Color.FromArgb(225, 225, 225)),
                ("Linen", Color.FromArgb(215, 215, 215)),
                ("Silver Birch", Color.FromArgb(205, 205, 205)),
                ("Ash", Color.FromArgb(195, 195, 195)),
                ("Pewter", Color.FromArgb(185, 185, 185)),
                ("Zinc", Color.FromArgb(175, 175, 175)),
                ("Slate", Color.FromArgb(165, 165, 165)),
                ("Stone", Color.FromArgb(155, 155, 155))
            };
        });
    }

    // Modern, legible palette for shade overlays (Dynamic = punchier accents, Calm = muted tones).
    // Shade layers draw as semitransparent fills, so the alpha is baked into each color (~0.7).
    public static (IEnumerable<PresetCategory> Categories, Func<PresetCategory, List<(string Name, Color Color)>> GetColors) GetShadowPresets()
        => (new[] { PresetCategory.Dynamic, PresetCategory.Calm }, GetShadowByCategory);

    // Earth-toned palette for surface planting (Natural = earth/greens, Chromatic = brighter accents).
    public static (IEnumerable<PresetCategory> Categories, Func<PresetCategory, List<(string Name, Color Color)>> GetColors) GetPlantingPresets()
    {
        // Offers Natural and Chromatic; any other category falls through to an empty list.
        return (new[]
        {
            PresetCategory.Natural, PresetCategory.Chromatic
        },
        (category) =>
        {
            switch (category)
            {
                case PresetCategory.Natural:
                    // Thirteen swatches moving from warm yellows and oranges through greens to
                    // blue-grays. All use the three-argument FromArgb, so alpha is 255.
                    return new List<(string, Color)>
                    {
                        ("Sun Gold", Color.FromArgb(240, 197, 80)),
                        ("Straw",    Color.FromArgb(230, 214, 144)),
                        ("Honey",    Color.FromArgb(214, 158, 66)),
                        ("Terracotta",Color.FromArgb(214, 138, 100)),
                        ("Spring Meadow", Color.FromArgb(168, 198, 108)),
                        ("Sage",     Color.FromArgb(148, 170, 120)),
                        ("Fern",     Color.FromArgb(96, 148, 86)),
                        ("Moss",     Color.FromArgb(106, 128, 74)),
                        ("Pine Shadow", Color.FromArgb(56, 96, 74)),
                        ("Forest",   Color.FromArgb(44, 82, 60)),
                        ("Slate Blue", Color.FromArgb(118, 142, 162)),
                        ("Steel",    Color.FromArgb(96, 114, 132)),
                        ("Dove",     Color.FromArgb(168, 176, 184))
                    };
                case PresetCategory.Chromatic:
                    // Eight more saturated swatches, again running from warm yellow through greens
                    // and teal to blue.
                    return new List<(string, Color)>
                    {
                        ("Sunflower", Color.FromArgb(250, 190, 40)),
                        ("Amber", Color.FromArgb(235, 155, 35)),
                        ("Lime", Color.FromArgb(158, 200, 60)),
                        ("Emerald", Color.FromArgb(40, 150, 90)),
                        ("Jade", Color.FromArgb(0, 128, 105)),
                        ("Teal", Color.FromArgb(30, 130, 145)),
                        ("Cornflower", Color.FromArgb(90, 130, 200)),
                        ("Indigo", Color.FromArgb(80, 90, 160))
                    };
                // Returns an empty list rather than null, so a caller can enumerate the result
                // without a null check.
                default:
                    return new List<(string Name, Color Color)>();
            }
        });
    }

    // Sun-path presets: Chromatic holds the per-date/time hue swatches.
    public static (IEnumerable<PresetCategory> Categories, Func<PresetCategory, List<(string Name, Color Color)>> GetColors) GetSunPathPresets()
    {
        // Lists only Chromatic, but the lambda ignores its argument and returns the same eight
        // swatches for any category. Each uses the four-argument FromArgb, whose first value is
        // alpha. For Solar Amber that gives A = 235, R = 255, G = 166, B = 79, so every swatch is
        // about 235/255 ≈ 92% opaque.
        return (new[] { PresetCategory.Chromatic },
        (_) => new List<(string, Color)>
        {
            ("Solar Amber", Color.FromArgb(235, 255, 166, 79)),
            ("Golden Hour", Color.FromArgb(235, 238, 184, 82)),
            ("Terracotta",  Color.FromArgb(235, 207, 102, 79)),
            ("Sage Canopy", Color.FromArgb(235, 113, 161, 121)),
            ("Aegean Teal", Color.FromArgb(235, 76, 168, 190)),
            ("Civic Cobalt",Color.FromArgb(235, 74, 137, 197)),
            ("Dusty Plum",  Color.FromArgb(235, 151, 113, 178)),
            ("Graphite",    Color.FromArgb(235, 82, 88, 96))
        });
    }

    // Sun-path chart presets: Core holds theme colors (backgrounds, text); Accent holds analemma hues.
    public static (IEnumerable<PresetCategory> Categories, Func<PresetCategory, List<(string Name, Color Color)>> GetColors) GetSunPathChartPresets()
    {
        // Offers Core and Accent; any other category gives an empty list.
        return (new[]
        {
            PresetCategory.Core, PresetCategory.Accent
        },
        (category) =>
        {
            switch (category)
            {
                case PresetCategory.Core:
                    // Seven fully opaque swatches: a near-white, two dark grays, then four dark
                    // blues and greens.
                    return new List<(string, Color)>
                    {
                        ("White",    Color.FromArgb(245, 245, 245)),
                        ("Carbon",   Color.FromArgb(42, 47, 52)),
                        ("Graphite", Color.FromArgb(72, 78, 86)),
                        ("Prussian", Color.FromArgb(38, 78, 120)),
                        ("Cobalt",   Color.FromArgb(50, 94, 156)),
                        ("Petrol",   Color.FromArgb(32, 112, 128)),
                        ("Pine",     Color.FromArgb(56, 118, 88))
                    };
                case PresetCategory.Accent:
                    // Seven fully opaque mid-tone accents, mixing warm and cool hues.
                    return new List<(string, Color)>
                    {
                        ("Ochre",    Color.FromArgb(156, 111, 28)),
                        ("Amber",    Color.FromArgb(204, 148, 42)),
                        ("Brick",    Color.FromArgb(150, 58, 48)),
                        ("Crimson",  Color.FromArgb(172, 48, 64)),
                        ("Lemon",    Color.FromArgb(238, 214, 82)),
                        ("Sky",      Color.FromArgb(98, 178, 220)),
                        ("Coral",    Color.FromArgb(236, 112, 92))
                    };
                default:
                    return new List<(string Name, Color Color)>();
            }
        });
    }

    // Views presets: Nordic palette derived from the perceptual viewshed colors (teal/blue/violet/rose),
    // extended with bluish greens so forest contexts blend in. Dynamic = punchier; Calm = muted dusty tones.
    public static (IEnumerable<PresetCategory> Categories, Func<PresetCategory, List<(string Name, Color Color)>> GetColors) GetViewsPresets()
        => (new[] { PresetCategory.Dynamic, PresetCategory.Calm }, GetViewsByCategory);

    /// <summary>
    /// Bound as a method group in GetViewsPresets, so it serves as that palette's GetColors
    /// function. Both lists hold ten fully opaque swatches ordered by hue. Dynamic runs from red
    /// through green, teal and blue to red-violet, while Calm runs from warm stone to dusty pink at
    /// much lower saturation. Any other category gives an empty list.
    /// </summary>
    private static List<(string Name, Color Color)> GetViewsByCategory(PresetCategory category)
        => category switch
        {
            PresetCategory.Dynamic => new List<(string, Color)>
            {
                ("Falu Red",     Color.FromArgb(170, 60, 48)),     // deep red
                ("Cloudberry",   Color.FromArgb(230, 145, 56)),    // orange
                ("Ochre",        Color.FromArgb(214, 168, 48)),    // gold
                ("Birch",        Color.FromArgb(141, 179, 82)),    // yellow-green
                ("Pine",         Color.FromArgb(58, 130, 92)),     // forest green (close to teal)
                ("Baltic",       Color.FromArgb(52, 148, 156)),    // teal
                ("Fjord",        Color.FromArgb(66, 126, 184)),    // blue
                ("Twilight",     Color.FromArgb(106, 102, 178)),   // blue-violet
                ("Heather",      Color.FromArgb(150, 100, 170)),   // violet
                ("Lingonberry",  Color.FromArgb(196, 78, 116))     // red-violet
            },
            PresetCategory.Calm => new List<(string, Color)>
            {
                ("Clay",     Color.FromArgb(192, 148, 130)),       // warm stone
                ("Sand",     Color.FromArgb(212, 190, 156)),       // pale quartz
                ("Straw",    Color.FromArgb(204, 192, 148)),       // soft ochre-gold
                ("Sage",     Color.FromArgb(162, 176, 150)),       // desaturated green
                ("Seafoam",  Color.FromArgb(146, 176, 164)),       // green-teal
                ("Mist",     Color.FromArgb(150, 174, 188)),       // muted blue
                ("Slate",    Color.FromArgb(132, 148, 170)),       // cool blue-grey
                ("Lavender", Color.FromArgb(160, 158, 182)),       // pale periwinkle
                ("Mauve",    Color.FromArgb(176, 154, 170)),       // dusty violet
                ("Rose",     Color.FromArgb(194, 160, 166))        // dusty pink
            },
            _ => new List<(string Name, Color Color)>()
        };

    /// <summary>
    /// Bound as a method group in GetShadowPresets. Every swatch passes alpha 180 as the first
    /// FromArgb argument, and 180/255 ≈ 0.71. A new entry needs the four-argument form to match,
    /// since the three-argument form is fully opaque.
    /// </summary>
    private static List<(string Name, Color Color)> GetShadowByCategory(PresetCategory category)
    {
        switch (category)
        {
            // Fifteen swatches: three dark grays rising from (50, 50, 55) to (80, 85, 90), then
            // twelve brighter hues. The hues run from coral and orange through yellow, green, teal
            // and blue to violet and pink.
            case PresetCategory.Dynamic:
                return new List<(string, Color)>
                {
                    ("Back in Black", Color.FromArgb(180, 50, 50, 55)),
                    ("Iron Man",      Color.FromArgb(180, 65, 65, 70)),
                    ("Metallica",     Color.FromArgb(180, 80, 85, 90)),
                    ("Sunset Rubdown",Color.FromArgb(180, 230, 137, 131)),
                    ("Hot Stuff",     Color.FromArgb(180, 250, 150, 150)),
                    ("Tangerine Dream",Color.FromArgb(180, 255, 180, 120)),
                    ("Yellow Submarine",Color.FromArgb(180, 250, 210, 100)),
                    ("Green Day",     Color.FromArgb(180, 180, 220, 130)),
                    ("Teal Zeppelin", Color.FromArgb(180, 100, 180, 170)),
                    ("Neon Bible",    Color.FromArgb(180, 120, 200, 210)),
                    ("Electric Avenue",Color.FromArgb(180, 100, 160, 230)),
                    ("Purple Rain",   Color.FromArgb(180, 121, 106, 177)),
                    ("Smoke on the Water",Color.FromArgb(180, 180, 130, 220)),
                    ("Kiss",          Color.FromArgb(180, 220, 100, 180)),
                    ("The Cure",      Color.FromArgb(180, 240, 130, 160))
                };
            // Ten light, low-saturation tones whose color channels all lie between 140 and 215, so
            // none strays far from gray.
            case PresetCategory.Calm:
                return new List<(string, Color)>
                {
                    ("Peaches",      Color.FromArgb(180, 215, 185, 175)),
                    ("Olive Garden", Color.FromArgb(180, 155, 160, 140)),
                    ("Sage Francis", Color.FromArgb(180, 170, 185, 165)),
                    ("Mr. Blue Sky", Color.FromArgb(180, 150, 165, 185)),
                    ("Lavender Haze",Color.FromArgb(180, 170, 170, 195)),
                    ("Mazzy Star",   Color.FromArgb(180, 180, 160, 180)),
                    ("Dusty Springfield",Color.FromArgb(180, 200, 170, 175)),
                    ("Warm Leatherette",Color.FromArgb(180, 180, 175, 170)),
                    ("Fade to Grey", Color.FromArgb(180, 165, 170, 180)),
                    ("Concrete Blonde",Color.FromArgb(180, 190, 190, 185))
                };
            // Empty list for any other category, as in the views, planting and sun-path chart
            // palettes.
            default:
                return new List<(string, Color)>();
        }
    }
}
