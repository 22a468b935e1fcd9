/*
 * Builds every colour-gradient preset the result views can offer, each as a (name, stops, discrete
 * flag, value min, value max) tuple in a list. GetByCategory serves the three general categories.
 * Each result type has its own Get…Presets method that returns the Dynamic and Calm categories
 * together with a resolver delegate; callers walk the categories and call the resolver once per
 * category, and each call builds a new list. Most stop lists come from small private builders that
 * place caller-given RGB triples at fixed positions in [0,1], sometimes labelled with the position
 * rescaled to the preset's value range, and a few resample or interpolate through
 * GetInterpolatedColor. The comfort resolver reads its standard and safety bindings on every call,
 * so its list follows their current values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace syrarix.Data
{
    /// <summary>
    /// Central repository for all gradient preset collections in the Analysis Suite.
    /// Each preset method returns a list of preset categories and their corresponding gradients.
    /// This centralizes all gradient colors, making them easier to view and edit in one place.
    /// </summary>
    public static class GradientPresets
    {
        /// <summary>
        /// Returns the presets for a single category directly. Unknown categories → empty list.
        /// </summary>
        public static List<(string Name, List<GradientStop> Stops, bool IsDiscrete, float ValueMin, float ValueMax)> GetByCategory(PresetCategory category) => category switch
        {
            PresetCategory.Analytical => GetAnalyticalGradients(),
            PresetCategory.Natural => GetNaturalGradients(),
            PresetCategory.Chromatic => GetChromaticGradients(),
            _ => new List<(string, List<GradientStop>, bool, float, float)>(),
        };

        /// <summary>Display name for a preset category.</summary>
        public static string GetCategoryName(PresetCategory category) => category switch
        {
            PresetCategory.Analytical => "Analytical",
            PresetCategory.Natural    => "Natural",
            PresetCategory.Chromatic  => "Chromatic",
            PresetCategory.Dynamic    => "Dynamic",
            PresetCategory.Calm       => "Calm",
            _ => "",
        };

        /// <summary>The general preset categories, in order.</summary>
        public static IEnumerable<PresetCategory> AllCategories()
        {
            // Only the three general categories are yielded, and callers receive them in this
            // order. Dynamic and Calm have names in GetCategoryName but are served only by the
            // dedicated Get…Presets methods; GetByCategory would hand back an empty list for them.
            yield return PresetCategory.Analytical;
            yield return PresetCategory.Natural;
            yield return PresetCategory.Chromatic;
        }

        // ===========================
        // ANALYTICAL PRESETS (Scientific Standards)
        // ===========================

        private static List<(string, List<GradientStop>, bool, float, float)> GetAnalyticalGradients()
        {
            // Every analytical entry is discrete and places a Gradients member in the tuple as it
            // is. Each range pair sets how stop positions turn into values. For example, Sound
            // Pressure maps position 0 to 40 and position 1 to 90, so a stop at 0.5 stands for 65,
            // while the Lawson and NEN entries keep the unit range, so position equals value.
            return new List<(string, List<GradientStop>, bool, float, float)>
            {
                // Each analytical preset carries (name, stops, isDiscrete, valueMin, valueMax).
                // Discrete presets (isDiscrete=true) hard-step at every stop they declare.
                // The value range is the live display range the gradient's stop positions map
                // onto, so the colour bar can place threshold labels at their real values.
                ("Sunlight",               Gradients.Sunlight,              true,   0f,   11f),
                ("Daylight Factor",        Gradients.DaylightFactor,        true,   0f,   10f),
                ("Lawson 1978",            Gradients.Lawson1978,            true,   0f,    1f),
                ("Lawson 2001",            Gradients.Lawson2001,            true,   0f,    1f),
                ("NEN 8100",               Gradients.NEN8100,               true,   0f,    1f),
                ("Sound Pressure",         Gradients.SoundPressure,         true,  40f,   90f),
                ("View Study",             Gradients.ViewStudy,             true,   0f,  100f),
                ("Shade Benefit",          Gradients.ShadeBenefit,          true,   0f,  100f),
                ("Solar Irradiation Low",  Gradients.SolarIrradiationLow,   true,   0f, 1000f),
                ("Solar Irradiation High", Gradients.SolarIrradiationHigh,  true,   0f, 1000f),
                ("Ladybug",                Gradients.LadybugSaturated,      true,   0f,    1f),
                ("UTCI",                   Gradients.UTCI,                  true, -40f,   55f),
                ("Daylight Autonomy",      Gradients.DaylightAutonomy,      true,   0f,  100f),
                ("Annual Sun Exposure",    Gradients.AnnualSunExposure,     true,   0f,  100f),
            };
        }

        // ===========================
        // NATURAL PRESETS (Environmental References)
        // ===========================

        private static List<(string, List<GradientStop>, bool, float, float)> GetNaturalGradients()
        {
            // Natural entries are continuous (isDiscrete false) and all use the unit range 0 to 1,
            // so each stop position and the value it stands for coincide.
            return new List<(string, List<GradientStop>, bool, float, float)>
            {
                ("Spring Flowers", Gradients.SpringFlowers, false, 0f, 1f),
                ("Summer",         Gradients.Summer,        false, 0f, 1f),
                ("Fresh",          Gradients.Fresh,         false, 0f, 1f),
                ("Sea",            Gradients.Sea,           false, 0f, 1f),
                ("Calm Ocean",     Gradients.CalmOcean,     false, 0f, 1f),
                ("Autumn",         Gradients.Autumn,        false, 0f, 1f),
                ("Sand",           Gradients.Sand,          false, 0f, 1f),
                ("Magma",          Gradients.Magma,         false, 0f, 1f),
            };
        }

        // ===========================
        // CHROMATIC PRESETS (Color Profiles)
        // ===========================

        private static List<(string, List<GradientStop>, bool, float, float)> GetChromaticGradients()
        {
            // Chromatic entries are continuous. Two of them carry real ranges: Wind Velocity spans
            // 0 to 15 and Aspect spans 0 to 360, so an Aspect stop at 0.25 stands for 90. The rest
            // keep 0 to 1. The same Gradients.WindVelocity member is reused as Thunderstruck in
            // the wind list and as Terrain Spectrum in the point-cloud list.
            return new List<(string, List<GradientStop>, bool, float, float)>
            {
                ("Wind Velocity", Gradients.WindVelocity, false, 0f, 15f),
                ("Rastafari",     Gradients.Rastafari,    false, 0f, 1f),
                ("Aspect",        Gradients.Aspect,       false,   0f, 360f),
                ("Red Poppy",     Gradients.RedPoppy,     false, 0f, 1f),
                ("Black & White", Gradients.BlackWhite,   false, 0f, 1f),
            };
        }

        // ===========================
        // DEDICATED PRESETS (specific result types)
        // ===========================

        /// <summary>Dynamic + Calm sunlight presets.</summary>
        public static (IEnumerable<PresetCategory> categories, Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool IsDiscrete, float ValueMin, float ValueMax)>> resolver) GetSunlightPresets()
        {
            // A new two-element array is built on every call. Passing any category other than
            // these two to the resolver gives an empty list rather than an error.
            IEnumerable<PresetCategory> categories = new[] { PresetCategory.Dynamic, PresetCategory.Calm };
            // The method group converts to the Func delegate even though GetSunlightByCategory
            // returns unnamed tuples, because tuple element names are not part of a tuple's type.
            // The names Name, Stops, IsDiscrete, ValueMin and ValueMax exist only in the public
            // signature.
            return (categories, GetSunlightByCategory);
        }

        /// <summary>
        /// Turns Dynamic or Calm into a new sunlight list whose entries are all discrete over 0 to
        /// 11. Entries not taken from Gradients are built by CreateComplexSunlightGradient from
        /// four RGB anchors, so each call recomputes those twelve-stop ramps, and two calls return
        /// distinct list objects.
        /// </summary>
        private static List<(string, List<GradientStop>, bool, float, float)> GetSunlightByCategory(PresetCategory category)
        {
            // Any category except Dynamic and Calm, including the three general ones, falls to the
            // discard arm and gets an empty list.
            return category switch
            {
                PresetCategory.Dynamic => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Electric Light", Gradients.Sunlight, true,  0f, 11f),
                    ("Storm Front", CreateComplexSunlightGradient(
                        (30, 40, 60), (70, 90, 120), (160, 170, 180), (255, 180, 100)
                    ), true,  0f, 11f),
                    ("Blue Monday", CreateComplexSunlightGradient(
                        (40, 50, 120), (50, 120, 140), (140, 200, 120), (245, 250, 220)
                    ), true,  0f, 11f),
                    ("River Delta", CreateComplexSunlightGradient(
                        (30, 70, 80), (50, 120, 130), (130, 190, 140), (200, 240, 180)
                    ), true,  0f, 11f),
                    ("Coral Dunes", CreateComplexSunlightGradient(
                        (50, 100, 120), (100, 160, 170), (200, 170, 170), (250, 200, 190)
                    ), true,  0f, 11f),
                    ("Sunny Afternoon", Gradients.SunnyAfternoon, true,  0f, 11f),
                    ("Evergreen", CreateComplexSunlightGradient(
                        (30, 70, 50), (60, 140, 80), (150, 210, 90), (240, 250, 200)
                    ), true,  0f, 11f),
                    ("Jade Stone", CreateComplexSunlightGradient(
                        (50, 90, 70), (100, 150, 110), (170, 200, 160), (240, 235, 210)
                    ), true,  0f, 11f),
                    ("Strawberry Fields", Gradients.StrawberryFields, true,  0f, 11f),
                    ("Royal Gold", CreateComplexSunlightGradient(
                        (80, 50, 120), (140, 100, 160), (220, 180, 100), (255, 240, 150)
                    ), true,  0f, 11f),
                    ("Purple Rain", CreateComplexSunlightGradient(
                        (90, 40, 130), (170, 80, 140), (230, 140, 120), (255, 220, 200)
                    ), true,  0f, 11f),
                    ("Tangerine", Gradients.Tangerine, true,  0f, 11f),
                },
                PresetCategory.Calm => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Fade to Grey", CreateComplexSunlightGradient(
                        (75, 80, 85), (125, 130, 135), (180, 185, 190), (248, 250, 252)
                    ), true,  0f, 11f),
                    ("Misty Morning", CreateComplexSunlightGradient(
                        (80, 90, 110), (120, 140, 165), (180, 200, 220), (245, 250, 255)
                    ), true,  0f, 11f),
                    ("Mr. Blue Sky", CreateComplexSunlightGradient(
                        (100, 115, 145), (135, 170, 195), (175, 210, 200), (245, 252, 252)
                    ), true,  0f, 11f),
                    ("Ocean Mist", CreateComplexSunlightGradient(
                        (80, 120, 130), (120, 165, 170), (175, 210, 200), (240, 250, 245)
                    ), true,  0f, 11f),
                    ("Pale Rider", CreateComplexSunlightGradient(
                        (100, 125, 105), (140, 170, 145), (185, 210, 185), (245, 252, 240)
                    ), true,  0f, 11f),
                    // Calm counterpart to Evergreen: the same fresh green design at a
                    // pale pastel register.
                    ("Soft Jade", CreateComplexSunlightGradient(
                        (120, 145, 125), (155, 180, 155), (195, 215, 190), (245, 250, 240)
                    ), true,  0f, 11f),
                    ("Tutti Frutti", Gradients.TuttiFrutti, true,  0f, 11f),
                    // Calm counterpart to Royal Gold: the same ramp shape at a pale
                    // pastel register.
                    ("Lavender", CreateComplexSunlightGradient(
                        (125, 105, 145), (165, 140, 170), (205, 180, 195), (248, 235, 245)
                    ), true,  0f, 11f),
                    // Calm counterpart to Purple Rain: the same deep-twilight story at
                    // a gentler register.
                    ("Dusk", CreateComplexSunlightGradient(
                        (130, 110, 140), (175, 145, 160), (215, 190, 175), (250, 245, 235)
                    ), true,  0f, 11f),
                    // Pastel pink bloom.
                    ("Pink Floyd", CreateComplexSunlightGradient(
                        (155, 110, 130), (195, 155, 170), (228, 200, 210), (252, 245, 248)
                    ), true,  0f, 11f),
                    // Soft rose blush, a sibling of Pink Floyd.
                    ("Rose Quartz", CreateComplexSunlightGradient(
                        (165, 130, 140), (200, 165, 170), (230, 205, 205), (252, 245, 245)
                    ), true,  0f, 11f),
                    // Orange/peach pastel.
                    ("Peaches", CreateComplexSunlightGradient(
                        (165, 120, 110), (205, 160, 145), (238, 205, 185), (255, 248, 240)
                    ), true,  0f, 11f),
                    // Yellow pastel.
                    ("Mellow Yellow", CreateComplexSunlightGradient(
                        (130, 125, 90), (170, 165, 115), (215, 205, 155), (252, 250, 225)
                    ), true,  0f, 11f),
                },
                _ => new List<(string, List<GradientStop>, bool, float, float)>()
            };
        }

        /// <summary>
        /// Builds 12 evenly spaced stops across [0,1], interpolating through three zones
        /// (start → mid1 → mid2 → bright).
        /// </summary>
        private static List<GradientStop> CreateComplexSunlightGradient(
            (int R, int G, int B) start, (int R, int G, int B) mid1,
            (int R, int G, int B) mid2, (int R, int G, int B) bright)
        {
            // The list always ends with twelve stops at positions i/11 from 0 to 1, in ascending
            // order.
            var stops = new List<GradientStop>();
            
            // Create 12 evenly spaced stops
            for (int i = 0; i < 12; i++)
            {
                // Positions run 0, 0.0909, 0.1818, … 1.0. Against the 0.33 and 0.66 zone edges,
                // stops 0–3 fall in zone 1, stops 4–7 in zone 2 and stops 8–11 in zone 3, so each
                // zone gets four stops.
                float position = i / 11f;
                // The channels are declared outside the branches because exactly one branch
                // assigns all three before the colour is built.
                int r, g, b;
                
                // Multi-zone gradient
                if (position < 0.33f)
                {
                    // Zone 1: start → mid1
                    float t = position / 0.33f;
                    // t runs from 0 at position 0 toward 1 at the 0.33 edge. The last zone-1 stop
                    // (0.2727) only reaches t ≈ 0.826, so mid1 itself is never emitted as a stop.
                    // Example with Storm Front, from start (30,40,60) to mid1 (70,90,120): at i =
                    // 1, t = 0.0909/0.33 ≈ 0.2755, giving r ≈ 41.0 → 41, g ≈ 53.8 → 53 and b ≈
                    // 76.5 → 76, because the int cast truncates.
                    r = (int)(start.R + (mid1.R - start.R) * t);
                    g = (int)(start.G + (mid1.G - start.G) * t);
                    b = (int)(start.B + (mid1.B - start.B) * t);
                }
                else if (position < 0.66f)
                {
                    // Zone 2: mid1 → mid2
                    float t = (position - 0.33f) / 0.33f;
                    // t is measured from the 0.33 edge. The first zone-2 stop (0.3636) starts at t
                    // ≈ 0.10 and the last (0.6364) reaches t ≈ 0.93, so mid2 is approached but not
                    // hit exactly either.
                    r = (int)(mid1.R + (mid2.R - mid1.R) * t);
                    g = (int)(mid1.G + (mid2.G - mid1.G) * t);
                    b = (int)(mid1.B + (mid2.B - mid1.B) * t);
                }
                else
                {
                    // Zone 3: mid2 → bright
                    float t = (position - 0.66f) / 0.34f;
                    // This zone divides by 0.34 rather than 0.33 so that position 1.0 gives t of
                    // about 1, and the final stop reaches bright apart from integer truncation.
                    // The first zone-3 stop (0.7273) starts at t ≈ 0.20.
                    r = (int)(mid2.R + (bright.R - mid2.R) * t);
                    g = (int)(mid2.G + (bright.G - mid2.G) * t);
                    b = (int)(mid2.B + (bright.B - mid2.B) * t);
                }
                
                // In every zone t stays within [0,1], so each channel stays between its two
                // anchors and FromArgb receives values within the anchors' own 0–255 span. The
                // third argument, which other builders fill with value text such as "5", is null
                // here.
                stops.Add(new GradientStop(position, Color.FromArgb(r, g, b), null));
            }
            
            return stops;
        }

        /// <summary>Dynamic + Calm daylight presets.</summary>
        public static (IEnumerable<PresetCategory> categories, Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool IsDiscrete, float ValueMin, float ValueMax)>> resolver) GetDaylightPresets()
        {
            IEnumerable<PresetCategory> categories = new[] { PresetCategory.Dynamic, PresetCategory.Calm };
            // The resolver is GetDaylightByCategory. Like the sunlight pair, each call rebuilds
            // its lists, including every CreateDaylightVscGradient ramp, so two calls never return
            // the same list object.
            return (categories, GetDaylightByCategory);
        }

        /// <summary>
        /// Every daylight entry is discrete over 0 to 100. All entries except the two from
        /// Gradients (VSC Saturated and VSC) go through CreateDaylightVscGradient, so they share
        /// its breakpoints at values 0, 5, 15, 27, 40 and 100. Changing those positions in the
        /// builder moves every derived preset at once.
        /// </summary>
        private static List<(string, List<GradientStop>, bool, float, float)> GetDaylightByCategory(PresetCategory category)
        {
            // An unknown category falls to the discard arm and gets an empty list.
            return category switch
            {
                PresetCategory.Dynamic => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    // Shared VSC: all Daylight presets use the same breakpoint positions.
                    ("VSC Saturated", Gradients.DaylightVscSaturated, true, 0f, 100f),
                    ("Prismatic", CreateDaylightVscGradient(
                        c0: (42, 18, 95),
                        c5: (124, 40, 145),
                        c15: (218, 72, 89),
                        c27: (255, 163, 45),
                        c40: (238, 228, 63),
                        c100: (65, 190, 118)
                    ), true, 0f, 100f),
                    ("Blue Hour", CreateDaylightVscGradient(
                        c0: (18, 38, 92),
                        c5: (31, 83, 158),
                        c15: (42, 145, 188),
                        c27: (79, 204, 180),
                        c40: (189, 234, 111),
                        c100: (252, 238, 87)
                    ), true, 0f, 100f),
                    ("Green Flash", CreateDaylightVscGradient(
                        c0: (40, 50, 56),
                        c5: (40, 104, 72),
                        c15: (70, 174, 92),
                        c27: (164, 215, 72),
                        c40: (248, 218, 55),
                        c100: (250, 137, 42)
                    ), true, 0f, 100f),
                    ("Sky Fire", CreateDaylightVscGradient(
                        c0: (50, 43, 112),
                        c5: (88, 80, 176),
                        c15: (206, 65, 140),
                        c27: (241, 103, 75),
                        c40: (255, 189, 63),
                        c100: (252, 242, 137)
                    ), true, 0f, 100f),
                    ("Civic", CreateDaylightVscGradient(
                        c0: (68, 45, 82),
                        c5: (107, 75, 128),
                        c15: (166, 112, 138),
                        c27: (213, 156, 100),
                        c40: (224, 204, 87),
                        c100: (94, 177, 159)
                    ), true, 0f, 100f),
                    ("Signal", CreateDaylightVscGradient(
                        c0: (120, 34, 65),
                        c5: (196, 43, 54),
                        c15: (235, 109, 44),
                        c27: (246, 186, 44),
                        c40: (125, 200, 72),
                        c100: (36, 169, 210)
                    ), true, 0f, 100f),
                    // Saturated marine family: deep blue through teal and mint to a
                    // near-white tip.
                    ("Aqua", CreateDaylightVscGradient(
                        c0: (49, 78, 158),
                        c5: (58, 155, 186),
                        c15: (86, 190, 205),
                        c27: (126, 221, 220),
                        c40: (180, 240, 212),
                        c100: (238, 253, 245)
                    ), true, 0f, 100f),
                    // Saturated ocean-blue family: deep cobalt lifting to a pale sky tip.
                    ("Cobalt", CreateDaylightVscGradient(
                        c0: (24, 53, 135),
                        c5: (42, 85, 177),
                        c15: (63, 121, 203),
                        c27: (93, 164, 223),
                        c40: (148, 205, 237),
                        c100: (229, 246, 253)
                    ), true, 0f, 100f),
                    // Deep teal through vibrant teal and seafoam to a bright tip.
                    ("Teal", CreateDaylightVscGradient(
                        c0: (15, 88, 98),
                        c5: (23, 134, 145),
                        c15: (47, 176, 176),
                        c27: (90, 207, 196),
                        c40: (154, 231, 210),
                        c100: (232, 252, 242)
                    ), true, 0f, 100f),
                    // Deep green through emerald and spring-leaf to a pale mint tip.
                    ("Emerald", CreateDaylightVscGradient(
                        c0: (24, 97, 65),
                        c5: (39, 145, 86),
                        c15: (69, 185, 111),
                        c27: (120, 216, 148),
                        c40: (185, 238, 180),
                        c100: (238, 252, 234)
                    ), true, 0f, 100f),
                    // Deep indigo through rich purple to a pale lavender tip.
                    ("Violet", CreateDaylightVscGradient(
                        c0: (65, 44, 144),
                        c5: (96, 70, 184),
                        c15: (128, 105, 211),
                        c27: (166, 146, 229),
                        c40: (207, 193, 243),
                        c100: (246, 241, 253)
                    ), true, 0f, 100f),
                    // Intense rose through blush and salmon to a pale cream tip.
                    ("Coral", CreateDaylightVscGradient(
                        c0: (146, 48, 74),
                        c5: (192, 69, 92),
                        c15: (225, 103, 114),
                        c27: (240, 145, 139),
                        c40: (250, 194, 178),
                        c100: (255, 244, 235)
                    ), true, 0f, 100f),
                },
                PresetCategory.Calm => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("VSC", Gradients.DaylightVsc, true, 0f, 100f),
                    ("Porcelain Sky", CreateDaylightVscGradient(
                        c0: (92, 86, 112),
                        c5: (135, 118, 139),
                        c15: (185, 150, 137),
                        c27: (224, 191, 139),
                        c40: (226, 220, 164),
                        c100: (166, 204, 211)
                    ), true, 0f, 100f),
                    ("Soft Facade", CreateDaylightVscGradient(
                        c0: (82, 92, 104),
                        c5: (117, 128, 139),
                        c15: (159, 158, 143),
                        c27: (205, 189, 143),
                        c40: (220, 214, 176),
                        c100: (176, 207, 198)
                    ), true, 0f, 100f),
                    ("Morning Haze", CreateDaylightVscGradient(
                        c0: (93, 88, 121),
                        c5: (132, 120, 151),
                        c15: (181, 150, 160),
                        c27: (219, 182, 154),
                        c40: (238, 218, 169),
                        c100: (205, 225, 220)
                    ), true, 0f, 100f),
                    ("Sage Court", CreateDaylightVscGradient(
                        c0: (83, 98, 91),
                        c5: (112, 133, 113),
                        c15: (151, 167, 128),
                        c27: (199, 194, 144),
                        c40: (224, 214, 166),
                        c100: (191, 218, 190)
                    ), true, 0f, 100f),
                    ("Blue Veil", CreateDaylightVscGradient(
                        c0: (73, 86, 126),
                        c5: (105, 124, 164),
                        c15: (140, 164, 185),
                        c27: (181, 198, 190),
                        c40: (219, 218, 175),
                        c100: (222, 230, 212)
                    ), true, 0f, 100f),
                    ("Warm Stone", CreateDaylightVscGradient(
                        c0: (101, 85, 88),
                        c5: (139, 112, 105),
                        c15: (181, 145, 122),
                        c27: (213, 178, 137),
                        c40: (229, 211, 165),
                        c100: (202, 219, 198)
                    ), true, 0f, 100f),
                    // Pale counterpart to Dynamic Aqua: whisper-level blue through
                    // seafoam and pale aqua, lifting to a near-white tip.
                    ("Pale Aqua", CreateDaylightVscGradient(
                        c0: (95, 130, 164),
                        c5: (119, 170, 188),
                        c15: (148, 202, 207),
                        c27: (182, 226, 218),
                        c40: (218, 244, 229),
                        c100: (246, 254, 249)
                    ), true, 0f, 100f),
                    // Pale counterpart to Dynamic Cobalt (vivid ocean blue): whisper-level
                    // blue through misty mid-blue and sky blue, lifting to a near-white tip.
                    ("Mist Blue", CreateDaylightVscGradient(
                        c0: (88, 106, 153),
                        c5: (113, 137, 177),
                        c15: (142, 169, 199),
                        c27: (178, 202, 219),
                        c40: (213, 230, 237),
                        c100: (245, 251, 253)
                    ), true, 0f, 100f),
                    // Pale counterpart to Dynamic Emerald: whisper-level green through
                    // misty sage and mint to a near-white tip.
                    ("Mint", CreateDaylightVscGradient(
                        c0: (89, 133, 116),
                        c5: (116, 165, 139),
                        c15: (148, 195, 166),
                        c27: (183, 221, 193),
                        c40: (219, 241, 221),
                        c100: (247, 254, 248)
                    ), true, 0f, 100f),
                    // Pale counterpart to Dynamic Violet: whisper-level purple-blue
                    // at night, airy lilac through the day, lifting to a near-white tip.
                    ("Lilac", CreateDaylightVscGradient(
                        c0: (117, 101, 154),
                        c5: (145, 128, 177),
                        c15: (174, 159, 201),
                        c27: (204, 193, 224),
                        c40: (232, 224, 242),
                        c100: (251, 247, 254)
                    ), true, 0f, 100f),
                    // Pale honey family: warm ochre to a near-white cream tip.
                    ("Honey", CreateDaylightVscGradient(
                        c0: (150, 119, 75),
                        c5: (179, 146, 95),
                        c15: (207, 177, 123),
                        c27: (231, 207, 160),
                        c40: (246, 232, 200),
                        c100: (255, 250, 239)
                    ), true, 0f, 100f),
                    // Pale counterpart to Dynamic Coral: a rosewood night tipping to a
                    // pale peach day.
                    ("Rose", CreateDaylightVscGradient(
                        c0: (148, 95, 111),
                        c5: (179, 121, 134),
                        c15: (207, 152, 160),
                        c27: (231, 188, 190),
                        c40: (248, 225, 222),
                        c100: (255, 250, 247)
                    ), true, 0f, 100f),
                },
                _ => new List<(string, List<GradientStop>, bool, float, float)>()
            };
        }

        /// <summary>
        /// Lays six caller colours at positions 0, 0.05, 0.15, 0.27, 0.40 and 1.0. On the 0–100
        /// range the daylight presets use, those positions stand for 0, 5, 15, 27, 40 and 100,
        /// which is why the first five stops carry those numbers as labels. The parameter names
        /// c0…c100 give the value each colour sits at, and the last stop's label is null.
        /// </summary>
        private static List<GradientStop> CreateDaylightVscGradient(
            (int R, int G, int B) c0,
            (int R, int G, int B) c5,
            (int R, int G, int B) c15,
            (int R, int G, int B) c27,
            (int R, int G, int B) c40,
            (int R, int G, int B) c100)
        {
            // More than half the range, from 40 to 100, lies between the last two stops, while the
            // first span covers only 0 to 5. The low end of the scale therefore changes colour
            // much more often than the high end.
            return new List<GradientStop>
            {
                new GradientStop(0.00f, Color.FromArgb(c0.R, c0.G, c0.B), "0"),
                new GradientStop(0.05f, Color.FromArgb(c5.R, c5.G, c5.B), "5"),
                new GradientStop(0.15f, Color.FromArgb(c15.R, c15.G, c15.B), "15"),
                new GradientStop(0.27f, Color.FromArgb(c27.R, c27.G, c27.B), "27"),
                new GradientStop(0.40f, Color.FromArgb(c40.R, c40.G, c40.B), "40"),
                new GradientStop(1.00f, Color.FromArgb(c100.R, c100.G, c100.B), null)
            };
        }
        
        // ===========================
        // DYNAMIC & CALM AREA/CONTINUOUS PRESETS
        // ===========================

        /// <summary>Dynamic + Calm daylight-factor presets.</summary>
        public static (IEnumerable<PresetCategory> categories, Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool IsDiscrete, float ValueMin, float ValueMax)>> resolver) GetDaylightFactorPresets()
        {
            IEnumerable<PresetCategory> categories = new[] { PresetCategory.Dynamic, PresetCategory.Calm };
            // The resolver is GetDaylightFactorByCategory, again paired with a new Dynamic and
            // Calm array.
            return (categories, GetDaylightFactorByCategory);
        }

        /// <summary>
        /// Daylight factor entries are discrete over 0 to 10. Apart from the DF entry from
        /// Gradients, each goes through CreateDaylightFactorGradient, which fixes stops at factor
        /// values 0, 1, 2, 5 and 10. Some calls pass colours by position and Lime passes them by
        /// name; both bind to the same five parameters, in the same order.
        /// </summary>
        private static List<(string, List<GradientStop>, bool, float, float)> GetDaylightFactorByCategory(PresetCategory category)
        {
            // Unknown categories get an empty list from the discard arm.
            return category switch
            {
                PresetCategory.Dynamic => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    // Shared DF: keep Daylight Factor presets on the same fixed breakpoints.
                    ("DF", Gradients.DaylightFactor, true,  0f, 10f),
                    // Cool navy → cyan → aqua → spring-green → pale-yellow ramp.
                    ("Cyan", CreateDaylightFactorGradient(
                        (44, 63, 140), (45, 122, 178), (58, 178, 195), (133, 219, 183), (244, 245, 138)
                    ), true,  0f, 10f),
                    ("Amber", CreateDaylightFactorGradient(
                        (84, 48, 101), (158, 70, 105), (218, 117, 82), (244, 184, 77), (252, 235, 132)
                    ), true,  0f, 10f),
                    // Green counterpart to Cyan: teal → spring green → lime → pale-yellow tip.
                    ("Lime", CreateDaylightFactorGradient(
                        c0: (36, 82, 91),
                        c1: (46, 135, 116),
                        c2: (76, 181, 112),
                        c5: (166, 218, 105),
                        c10: (249, 240, 126)
                    ), true, 0f, 10f),
                },
                PresetCategory.Calm => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    // Quiet version of the Daylight Factor ramp: same fixed breakpoints,
                    // re-tuned with softened hues so the result tinting recedes quietly.
                    ("Soft DF", CreateDaylightFactorGradient(
                        (91, 94, 129), (111, 141, 166), (143, 184, 187), (195, 221, 190), (247, 240, 174)
                    ), true,  0f, 10f),
                    ("Pale Blue", CreateDaylightFactorGradient(
                        (88, 105, 145), (116, 145, 176), (150, 184, 203), (197, 222, 220), (247, 248, 224)
                    ), true,  0f, 10f),
                    ("Mint", CreateDaylightFactorGradient(
                        (88, 120, 116), (113, 159, 143), (151, 197, 165), (204, 230, 196), (249, 249, 229)
                    ), true,  0f, 10f),
                },
                _ => new List<(string, List<GradientStop>, bool, float, float)>()
            };
        }

        /// <summary>
        /// Builds five stops at 0, 0.1, 0.2, 0.5 and 1.0. Scaled by the 0–10 range, these are
        /// factors 0, 1, 2, 5 and 10, matching the label strings. Unlike the daylight builder, the
        /// final stop is labelled too, with "10".
        /// </summary>
        private static List<GradientStop> CreateDaylightFactorGradient(
            (int R, int G, int B) c0,
            (int R, int G, int B) c1,
            (int R, int G, int B) c2,
            (int R, int G, int B) c5,
            (int R, int G, int B) c10)
        {
            // Half the range (5 to 10) lies between the last two stops, while 0 to 2 is split into
            // two spans one unit wide. A factor of 7.5 therefore sits halfway between the c5 and
            // c10 stops, at position 0.75.
            return new List<GradientStop>
            {
                new GradientStop(0.00f, Color.FromArgb(c0.R, c0.G, c0.B), "0"),
                new GradientStop(0.10f, Color.FromArgb(c1.R, c1.G, c1.B), "1"),
                new GradientStop(0.20f, Color.FromArgb(c2.R, c2.G, c2.B), "2"),
                new GradientStop(0.50f, Color.FromArgb(c5.R, c5.G, c5.B), "5"),
                new GradientStop(1.00f, Color.FromArgb(c10.R, c10.G, c10.B), "10")
            };
        }
        
        /// <summary>Dynamic + Calm cumulative spatial-daylight-autonomy presets.</summary>
        public static (IEnumerable<PresetCategory> categories, Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool IsDiscrete, float ValueMin, float ValueMax)>> resolver) GetSpatialDaylightAutonomyPresets()
        {
            IEnumerable<PresetCategory> categories = new[] { PresetCategory.Dynamic, PresetCategory.Calm };
            // The resolver is GetSpatialDaylightAutonomyByCategory.
            return (categories, GetSpatialDaylightAutonomyByCategory);
        }

        /// <summary>
        /// Spatial daylight autonomy entries are discrete over 0 to 100. All entries except the sDA
        /// entry from Gradients use the quarter-spaced stops of
        /// CreateSpatialDaylightAutonomyGradient. Positional and named arguments (c0, c25, c50,
        /// c75, c100) are mixed across entries but bind to the same parameters.
        /// </summary>
        private static List<(string, List<GradientStop>, bool, float, float)> GetSpatialDaylightAutonomyByCategory(PresetCategory category)
        {
            // Any category other than Dynamic or Calm gets an empty list.
            return category switch
            {
                PresetCategory.Dynamic => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    // Deep teal through green to a pale-yellow tip.
                    ("Verdant", CreateSpatialDaylightAutonomyGradient(
                        (34, 82, 99), (42, 135, 134), (72, 185, 132), (164, 224, 111), (249, 243, 141)
                    ), true,  0f, 100f),
                    // The ember/ice register applied to sDA — ice navy, deep azure blue,
                    // electric cyan, gold, then a molten red tip.
                    ("Ember Ice", CreateSpatialDaylightAutonomyGradient(
                        (42, 43, 88), (52, 97, 180), (72, 194, 218), (247, 205, 84), (239, 91, 87)
                    ), true,  0f, 100f),
                    // Jewel-tone violet → blue → cyan → lime → yellow signal gradient.
                    ("Electric", CreateSpatialDaylightAutonomyGradient(
                        c0: (36, 28, 111),
                        c25: (113, 51, 177),
                        c50: (15, 176, 213),
                        c75: (129, 228, 83),
                        c100: (252, 246, 119)
                    ), true,  0f, 100f),
                    // Cool counterpart to the warm Solar family: deep indigo at 0,
                    // blooming through cobalt and teal to a pale-green tip.
                    ("Aurora", CreateSpatialDaylightAutonomyGradient(
                        (46, 32, 94), (40, 98, 176), (29, 170, 170), (118, 215, 104), (223, 251, 198)
                    ), true,  0f, 100f),
                    // Shared sDA: every cumulative autonomy preset reuses the same named breakpoints.
                    ("sDA", Gradients.SpatialDaylightAutonomy, true,  0f, 100f),
                    ("Solar", CreateSpatialDaylightAutonomyGradient(
                        (91, 50, 111), (184, 70, 104), (231, 128, 72), (247, 196, 77), (252, 246, 160)
                    ), true,  0f, 100f),
                },
                PresetCategory.Calm => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    // Deep moss through sage and mint to a pale cream tip.
                    ("Sage", CreateSpatialDaylightAutonomyGradient(
                        c0: (88, 119, 112),
                        c25: (115, 159, 137),
                        c50: (153, 198, 163),
                        c75: (207, 231, 194),
                        c100: (250, 250, 226)
                    ), true,  0f, 100f),
                    // Slate blue through grey-blue to a pale cream tip.
                    ("Nordic", CreateSpatialDaylightAutonomyGradient(
                        (87, 104, 128), (116, 146, 169), (157, 190, 197), (204, 224, 205), (248, 246, 229)
                    ), true,  0f, 100f),
                    // Navy through soft steel into a misty pale seafoam tip.
                    ("Pale Cyan", CreateSpatialDaylightAutonomyGradient(
                        (86, 112, 152), (112, 155, 181), (149, 199, 206), (197, 230, 222), (248, 251, 231)
                    ), true,  0f, 100f),
                    // Quiet version of the sDA ramp.
                    ("Soft sDA", CreateSpatialDaylightAutonomyGradient(
                        (92, 96, 134), (113, 143, 169), (149, 187, 190), (199, 225, 193), (249, 245, 191)
                    ), true,  0f, 100f),
                    // Calm counterpart to Solar: a muted dusty warm family (dusty mauve
                    // through soft clay to a pale cream tip).
                    ("Clay Light", CreateSpatialDaylightAutonomyGradient(
                        c0: (111, 91, 118),
                        c25: (154, 116, 132),
                        c50: (198, 151, 130),
                        c75: (229, 204, 158),
                        c100: (250, 244, 218)
                    ), true,  0f, 100f),
                },
                _ => new List<(string, List<GradientStop>, bool, float, float)>()
            };
        }

        /// <summary>
        /// Builds five evenly spaced stops at the quarters, each labelled with its percentage on
        /// the 0–100 range. Position 0.25 carries "25", 0.75 carries "75", and the end stop is
        /// labelled "100".
        /// </summary>
        private static List<GradientStop> CreateSpatialDaylightAutonomyGradient(
            (int R, int G, int B) c0,
            (int R, int G, int B) c25,
            (int R, int G, int B) c50,
            (int R, int G, int B) c75,
            (int R, int G, int B) c100)
        {
            // Because the spacing is even, a value v on the 0–100 range sits at position v/100.
            // For example, 60 falls 40% of the way from the c50 stop to the c75 stop.
            return new List<GradientStop>
            {
                new GradientStop(0.00f, Color.FromArgb(c0.R, c0.G, c0.B), "0"),
                new GradientStop(0.25f, Color.FromArgb(c25.R, c25.G, c25.B), "25"),
                new GradientStop(0.50f, Color.FromArgb(c50.R, c50.G, c50.B), "50"),
                new GradientStop(0.75f, Color.FromArgb(c75.R, c75.G, c75.B), "75"),
                new GradientStop(1.00f, Color.FromArgb(c100.R, c100.G, c100.B), "100")
            };
        }
        
        /// <summary>Dynamic + Calm single-hour threshold presets.</summary>
        public static (IEnumerable<PresetCategory> categories, Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool IsDiscrete, float ValueMin, float ValueMax)>> resolver) GetSpatialDaylightAutonomyThresholdPresets()
        {
            IEnumerable<PresetCategory> categories = new[] { PresetCategory.Dynamic, PresetCategory.Calm };
            // The resolver is GetSpatialDaylightAutonomyThresholdByCategory.
            return (categories, GetSpatialDaylightAutonomyThresholdByCategory);
        }

        /// <summary>
        /// Threshold presets are two-colour pass/fail ramps, discrete over 0 to 100. Every entry
        /// here, Dynamic and Calm alike, reappears under the same name and with the same colour
        /// pair in the line-of-sight lists below. This list keeps its written order, while the
        /// line-of-sight one is re-sorted by hue.
        /// </summary>
        private static List<(string, List<GradientStop>, bool, float, float)> GetSpatialDaylightAutonomyThresholdByCategory(PresetCategory category)
        {
            // Unknown categories get an empty list.
            return category switch
            {
                PresetCategory.Dynamic => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Ember Teal", CreateSpatialDaylightAutonomyThresholdGradient(
                        (197, 83, 49), (35, 166, 143)
                    ), true,  0f, 100f),
                    ("Amber Cyan", CreateSpatialDaylightAutonomyThresholdGradient(
                        (190, 112, 49), (54, 177, 203)
                    ), true,  0f, 100f),
                    // Saturated violet fail against vivid spring green pass, for a
                    // high-contrast binary reading.
                    ("Violet Lime", CreateSpatialDaylightAutonomyThresholdGradient(
                        (116, 69, 159), (150, 211, 70)
                    ), true,  0f, 100f),
                    // A warm plum/amber binary pair — plum fail against saturated amber.
                    ("Plum Gold", CreateSpatialDaylightAutonomyThresholdGradient(
                        (106, 58, 116), (231, 197, 67)
                    ), true,  0f, 100f),
                    // A rose/green binary pair — washed rose for fail, green for pass.
                    ("Rose Mint", CreateSpatialDaylightAutonomyThresholdGradient(
                        (166, 70, 92), (63, 189, 119)
                    ), true,  0f, 100f),
                    // A direct opposition pairing — signal red fail against sky-blue pass.
                    ("Crimson Sky", CreateSpatialDaylightAutonomyThresholdGradient(
                        (189, 54, 73), (62, 151, 224)
                    ), true,  0f, 100f),
                },
                PresetCategory.Calm => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    // Calm counterpart to Ember Teal: clay fail against pale sage pass.
                    ("Clay Mint", CreateSpatialDaylightAutonomyThresholdGradient(
                        (157, 116, 91), (128, 190, 164)
                    ), true,  0f, 100f),
                    // Muted taupe fail against mellow green pass.
                    ("Taupe Laurel", CreateSpatialDaylightAutonomyThresholdGradient(
                        (132, 115, 102), (150, 178, 118)
                    ), true,  0f, 100f),
                    ("Smoke Meadow", CreateSpatialDaylightAutonomyThresholdGradient(
                        (113, 120, 132), (146, 188, 145)
                    ), true,  0f, 100f),
                    ("Mauve Sky", CreateSpatialDaylightAutonomyThresholdGradient(
                        (140, 111, 145), (129, 174, 204)
                    ), true,  0f, 100f),
                    // Calm-only family: the quiet counterpart to the Dynamic rose/green
                    // binary pair — dusty berry fail against a soft pale pass.
                    ("Berry Mist", CreateSpatialDaylightAutonomyThresholdGradient(
                        (143, 96, 126), (157, 197, 185)
                    ), true,  0f, 100f),
                    // Calm-only family: a quiet rose fail against a mellower green pass.
                    ("Rose Sage", CreateSpatialDaylightAutonomyThresholdGradient(
                        (153, 102, 113), (122, 178, 132)
                    ), true,  0f, 100f),
                },
                _ => new List<(string, List<GradientStop>, bool, float, float)>()
            };
        }

        /// <summary>
        /// Builds three stops: the fail colour at 0 labelled "Fail", and the pass colour at 0.5
        /// labelled "Pass" and again at 1.0 unlabelled. On the 0–100 range the switch point is
        /// therefore 50. Repeating the pass colour at the end keeps the upper half one colour even
        /// under smooth interpolation, while the lower half would blend from fail toward pass if
        /// read continuously.
        /// </summary>
        private static List<GradientStop> CreateSpatialDaylightAutonomyThresholdGradient(
            (int R, int G, int B) fail,
            (int R, int G, int B) pass)
        {
            // Each colour is built once and reused, so the two pass stops hold equal colour
            // values.
            var failColor = Color.FromArgb(fail.R, fail.G, fail.B);
            var passColor = Color.FromArgb(pass.R, pass.G, pass.B);

            return new List<GradientStop>
            {
                new GradientStop(0.00f, failColor, "Fail"),
                new GradientStop(0.50f, passColor, "Pass"),
                new GradientStop(1.00f, passColor, null)
            };
        }
        
        /// <summary>Dynamic + Calm continuous-view presets (hue-family sorted).</summary>
        public static (IEnumerable<PresetCategory> categories, Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool IsDiscrete, float ValueMin, float ValueMax)>> resolver) GetViewsPresets()
        {
            IEnumerable<PresetCategory> categories = new[] { PresetCategory.Dynamic, PresetCategory.Calm };
            // The resolver is GetViewsByCategory, which sorts its result before returning it.
            return (categories, GetViewsByCategory);
        }

        /// <summary>
        /// View presets are continuous (isDiscrete false) over 0 to 100. Each ramp puts its palest
        /// colour at position 0 and darkens toward position 1. The Dynamic and Calm lists hold
        /// eight entries each, and their final order comes from the hue sort below, not from the
        /// order written here.
        /// </summary>
        private static List<(string, List<GradientStop>, bool, float, float)> GetViewsByCategory(PresetCategory category)
        {
            // The switch result is kept in a variable rather than returned directly because the
            // list is sorted in place first. The discard arm's empty list passes through the sort
            // unchanged.
            var list = category switch
            {
                PresetCategory.Dynamic => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    // Saturated red family: pale blush → coral → vermilion → deep
                    // volcanic red for the lowest visibility.
                    ("Ember", CreateViewGradient(
                        (253, 230, 224), (245, 192, 180), (236, 142, 118), (214, 88, 62), (162, 50, 34), (104, 26, 18)
                    ), false,  0f, 100f),
                    // Saturated family: a vivid warm gold run — rich gold → deep saturated
                    // amber, with even deeper browns for the lowest visibility.
                    ("Amber", CreateViewGradient(
                        (253, 240, 216), (247, 214, 166), (238, 180, 104), (214, 142, 44), (160, 102, 26), (102, 64, 14)
                    ), false,  0f, 100f),
                    // Saturated family: a vivid yellow-green run deepening to dark olive
                    // for the lowest visibility.
                    ("Chartreuse", CreateViewGradient(
                        (242, 249, 214), (219, 232, 166), (186, 212, 102), (146, 180, 48), (102, 130, 28), (62, 80, 16)
                    ), false,  0f, 100f),
                    // Saturated family: a spring-green leaf ramp — fresh green → vivid
                    // leaf, deepening more for the lowest visibility.
                    ("Meadow", CreateViewGradient(
                        (228, 245, 226), (186, 224, 183), (128, 199, 124), (74, 168, 80), (36, 120, 58), (18, 72, 38)
                    ), false,  0f, 100f),
                    // Saturated family: pale aqua → teal → deep teal for the lowest
                    // visibility.
                    ("Lagoon", CreateViewGradient(
                        (222, 244, 247), (176, 222, 229), (110, 193, 205), (52, 155, 175), (26, 108, 130), (14, 66, 84)
                    ), false,  0f, 100f),
                    // Saturated family: pale blue → vivid azure → robust cobalt → deep
                    // indigo for the lowest visibility.
                    ("Cobalt", CreateViewGradient(
                        (223, 235, 252), (180, 206, 240), (120, 166, 222), (62, 118, 194), (32, 74, 150), (18, 44, 102)
                    ), false,  0f, 100f),
                    // Saturated family: soft lavender → vivid orchid → rich violet →
                    // deep purple for the lowest visibility.
                    ("Amethyst", CreateViewGradient(
                        (235, 229, 252), (203, 192, 238), (163, 142, 220), (120, 92, 192), (82, 56, 146), (50, 30, 98)
                    ), false,  0f, 100f),
                    // Saturated family: pink blush → vivid fuchsia → rich magenta →
                    // deep plum-berry for the lowest visibility.
                    ("Fuchsia", CreateViewGradient(
                        (252, 228, 242), (238, 190, 222), (222, 140, 192), (196, 84, 148), (150, 46, 106), (98, 24, 68)
                    ), false,  0f, 100f),
                },
                PresetCategory.Calm => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Clay", CreateViewGradient(
                        (249, 237, 232), (232, 210, 202), (212, 178, 164), (188, 144, 126), (150, 110, 94), (108, 76, 62)
                    ), false,  0f, 100f),
                    ("Sand", CreateViewGradient(
                        (249, 243, 230), (232, 220, 196), (212, 194, 158), (188, 166, 120), (150, 130, 88), (108, 92, 58)
                    ), false,  0f, 100f),
                    ("Khaki", CreateViewGradient(
                        (243, 245, 229), (222, 224, 194), (196, 200, 158), (168, 174, 122), (132, 138, 90), (94, 100, 58)
                    ), false,  0f, 100f),
                    ("Fern", CreateViewGradient(
                        (232, 242, 230), (206, 222, 203), (170, 196, 168), (134, 166, 133), (100, 130, 100), (68, 92, 70)
                    ), false,  0f, 100f),
                    ("Seafoam", CreateViewGradient(
                        (228, 242, 241), (202, 226, 224), (166, 203, 201), (128, 174, 173), (94, 136, 138), (62, 96, 100)
                    ), false,  0f, 100f),
                    ("Slate", CreateViewGradient(
                        (232, 238, 247), (206, 216, 232), (172, 188, 212), (136, 157, 188), (100, 120, 152), (68, 84, 112)
                    ), false,  0f, 100f),
                    ("Lavender", CreateViewGradient(
                        (239, 235, 248), (218, 211, 234), (191, 181, 218), (161, 148, 196), (124, 110, 158), (88, 76, 114)
                    ), false,  0f, 100f),
                    ("Mauve", CreateViewGradient(
                        (248, 236, 243), (230, 209, 220), (210, 178, 194), (185, 144, 164), (146, 108, 126), (104, 74, 88)
                    ), false,  0f, 100f),
                },
                _ => new List<(string, List<GradientStop>, bool, float, float)>()
            };
            // Orders entries by the hue (0–360 degrees from Color.GetHue) of their first stop,
            // which is the pale colour at position 0. For example, Ember's first colour
            // (253,230,224) has a hue of about 12° and Cobalt's (223,235,252) about 215°, so Ember
            // comes first. List.Sort is not stable, so entries with equal hues may change places,
            // and a grey first colour reports hue 0 and moves to the front.
            list.Sort((a, b) => a.Item2[0].Color.GetHue().CompareTo(b.Item2[0].Color.GetHue()));
            return list;
        }

        /// <summary>
        /// Builds six stops at 0, 0.10, 0.25, 0.45, 0.70 and 1.0, each labelled with its value on
        /// the 0–100 range. The gaps widen 10, 15, 20, 25 and 30 units toward the top, so the low
        /// end of the scale gets finer colour steps than the high end.
        /// </summary>
        private static List<GradientStop> CreateViewGradient(
            (int R, int G, int B) c0,
            (int R, int G, int B) c10,
            (int R, int G, int B) c25,
            (int R, int G, int B) c45,
            (int R, int G, int B) c70,
            (int R, int G, int B) c100)
        {
            return new List<GradientStop>
            {
                new GradientStop(0.00f, Color.FromArgb(c0.R, c0.G, c0.B), "0"),
                new GradientStop(0.10f, Color.FromArgb(c10.R, c10.G, c10.B), "10"),
                new GradientStop(0.25f, Color.FromArgb(c25.R, c25.G, c25.B), "25"),
                new GradientStop(0.45f, Color.FromArgb(c45.R, c45.G, c45.B), "45"),
                new GradientStop(0.70f, Color.FromArgb(c70.R, c70.G, c70.B), "70"),
                new GradientStop(1.00f, Color.FromArgb(c100.R, c100.G, c100.B), "100")
            };
        }

        /// <summary>Dynamic + Calm zone line-of-sight presets.</summary>
        public static (IEnumerable<PresetCategory> categories, Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool IsDiscrete, float ValueMin, float ValueMax)>> resolver) GetViewsLineOfSightPresets()
        {
            IEnumerable<PresetCategory> categories = new[] { PresetCategory.Dynamic, PresetCategory.Calm };
            // The resolver is GetViewsLineOfSightByCategory.
            return (categories, GetViewsLineOfSightByCategory);
        }

        /// <summary>
        /// Line-of-sight presets reuse the pass/fail layout with "None" and "Visible" labels, and
        /// are discrete over 0 to 100. Their colour pairs match the threshold presets entry for
        /// entry, but this list is sorted by hue before returning.
        /// </summary>
        private static List<(string, List<GradientStop>, bool, float, float)> GetViewsLineOfSightByCategory(PresetCategory category)
        {
            // The result goes into a variable so that the sort below can reorder it in place.
            var list = category switch
            {
                PresetCategory.Dynamic => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    // Saturated red for no sight line against teal for a visible one.
                    ("Ember Teal", CreateViewsLineOfSightGradient(
                        noSightLine: (197, 83, 49), sightLine: (35, 166, 143)
                    ), true,  0f, 100f),
                    // Saturated amber vs electric cyan.
                    ("Amber Cyan", CreateViewsLineOfSightGradient(
                        noSightLine: (190, 112, 49), sightLine: (54, 177, 203)
                    ), true,  0f, 100f),
                    // Saturated violet vs vivid spring green, with both halves strongly
                    // chromatic.
                    ("Violet Lime", CreateViewsLineOfSightGradient(
                        noSightLine: (116, 69, 159), sightLine: (150, 211, 70)
                    ), true,  0f, 100f),
                    // Plum against vivid amber.
                    ("Plum Gold", CreateViewsLineOfSightGradient(
                        noSightLine: (106, 58, 116), sightLine: (231, 197, 67)
                    ), true,  0f, 100f),
                    // Washed rose against spring green.
                    ("Rose Mint", CreateViewsLineOfSightGradient(
                        noSightLine: (166, 70, 92), sightLine: (63, 189, 119)
                    ), true,  0f, 100f),
                    // A vivid crimson vs sky blue binary.
                    ("Crimson Sky", CreateViewsLineOfSightGradient(
                        noSightLine: (189, 54, 73), sightLine: (62, 151, 224)
                    ), true,  0f, 100f),
                },
                PresetCategory.Calm => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    // Clay against pale sage — calmer than, though a sibling of, Ember Teal.
                    ("Clay Mint", CreateViewsLineOfSightGradient(
                        noSightLine: (157, 116, 91), sightLine: (128, 190, 164)
                    ), true,  0f, 100f),
                    // Muted taupe vs mellow greenery.
                    ("Taupe Laurel", CreateViewsLineOfSightGradient(
                        noSightLine: (132, 115, 102), sightLine: (150, 178, 118)
                    ), true,  0f, 100f),
                    // A cool grey/green pairing, quieter than Amber Cyan's contrast.
                    ("Smoke Meadow", CreateViewsLineOfSightGradient(
                        noSightLine: (113, 120, 132), sightLine: (146, 188, 145)
                    ), true,  0f, 100f),
                    // Calm counterpart to Violet Lime: washed mauve-violet against a
                    // soft sky blue.
                    ("Mauve Sky", CreateViewsLineOfSightGradient(
                        noSightLine: (140, 111, 145), sightLine: (129, 174, 204)
                    ), true,  0f, 100f),
                    // A softer counterpart to Rose Mint — dusty berry against a pale
                    // seafoam green.
                    ("Berry Mist", CreateViewsLineOfSightGradient(
                        noSightLine: (143, 96, 126), sightLine: (157, 197, 185)
                    ), true,  0f, 100f),
                    // A dusty mauve-rose against a quiet sage green.
                    ("Rose Sage", CreateViewsLineOfSightGradient(
                        noSightLine: (153, 102, 113), sightLine: (122, 178, 132)
                    ), true,  0f, 100f),
                },
                _ => new List<(string, List<GradientStop>, bool, float, float)>()
            };
            // The sort reads the first stop, which here is the no-sight colour, so the order
            // depends only on that colour. For example, Ember Teal's (197,83,49) has a hue of
            // about 14°, which puts it ahead of Crimson Sky's (189,54,73) at about 352°.
            list.Sort((a, b) => a.Item2[0].Color.GetHue().CompareTo(b.Item2[0].Color.GetHue()));
            return list;
        }

        /// <summary>
        /// Builds three stops: the no-sight colour at 0 labelled "None", and the sight colour at
        /// 0.5 labelled "Visible" and again at 1.0 without a label. On the 0–100 range the colour
        /// switch sits at 50, and the top half stays a single colour.
        /// </summary>
        private static List<GradientStop> CreateViewsLineOfSightGradient(
            (int R, int G, int B) noSightLine,
            (int R, int G, int B) sightLine)
        {
            var noSightColor = Color.FromArgb(noSightLine.R, noSightLine.G, noSightLine.B);
            var sightColor = Color.FromArgb(sightLine.R, sightLine.G, sightLine.B);

            return new List<GradientStop>
            {
                new GradientStop(0.00f, noSightColor, "None"),
                new GradientStop(0.50f, sightColor, "Visible"),
                new GradientStop(1.00f, sightColor, null)
            };
        }
        
        /// <summary>Dynamic + Calm outdoor-comfort presets (wind, microclimate, UTCI).</summary>
        public static (IEnumerable<PresetCategory> categories, Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool IsDiscrete, float ValueMin, float ValueMax)>> resolver) GetMicroclimatePresets()
        {
            IEnumerable<PresetCategory> categories = new[] { PresetCategory.Dynamic, PresetCategory.Calm };
            // The resolver is GetMicroclimateByCategory, paired with the usual Dynamic and Calm
            // array.
            return (categories, GetMicroclimateByCategory);
        }

        /// <summary>
        /// Holds two kinds of entry. The stepped, discrete ones come from
        /// CreateSteppedThermalGradient; their ValueMin and ValueMax match the min and max passed
        /// to it, and their threshold arrays start and end on those bounds, so the first and last
        /// thresholds land exactly on positions 0 and 1. The rest are continuous five-colour
        /// CreateWindGradient ramps over -10 to 46. The two UTCI entries take Gradients members
        /// with their own ranges.
        /// </summary>
        private static List<(string, List<GradientStop>, bool, float, float)> GetMicroclimateByCategory(PresetCategory category)
        {
            // Unknown categories get an empty list.
            return category switch
            {
                PresetCategory.Dynamic => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("UTCI", Gradients.UTCIMicroclimate, true, -10f, 46f),
                    ("UTCI Full Range", Gradients.UTCI, true, -40f, 55f),
                    // Storm Front: steel storm clouds → grey shelf → cool mist → warm amber
                    // sun break → ember red.
                    ("Storm Front", CreateSteppedThermalGradient(-40f, 55f, UtciFullRangeThresholds, new[]
                    {
                        (30, 40, 60), (70, 90, 120), (160, 170, 180), (255, 180, 100), (185, 70, 45)
                    }), true, -40f, 55f),
                    // Frostbite: icy shadows → glacier blue → ice blue → pale frost → white frost,
                    // exaggerates the cold comfort end for winter orientation.
                    ("Frostbite", CreateSteppedThermalGradient(-30f, 10f, UtciColdFocusThresholds, new[]
                    {
                        (15, 45, 95), (35, 85, 165), (95, 170, 215), (185, 225, 235), (255, 246, 210)
                    }), true, -30f, 10f),
                    // River Delta: deep teal → cool sapphire → mint green → warm green → orange,
                    // shows the flow principle of moving from comfort to stress zones.
                    ("River Delta", CreateSteppedThermalGradient(-10f, 46f, UtciMicroclimateThresholds, new[]
                    {
                        (30, 70, 80), (50, 120, 130), (130, 190, 140), (200, 240, 180), (240, 150, 90)
                    }), true, -10f, 46f),
                    // Red Alert: pale warm neutral → peach → amber → vermillion → deep crimson,
                    // emphasises hazard progression for heat avoidance.
                    ("Red Alert", CreateSteppedThermalGradient(20f, 55f, UtciHotFocusThresholds, new[]
                    {
                        (225, 200, 150), (240, 160, 80), (235, 95, 50), (195, 35, 35), (120, 15, 20)
                    }), true, 20f, 55f),
                    // Royal Gold: rich purple storm → violet → satisfying gold success, emphasises
                    // achieving comfort with celebratory gold but still respects cold end.
                    ("Royal Gold", CreateSteppedThermalGradient(-40f, 55f, UtciFullRangeThresholds, new[]
                    {
                        (80, 50, 120), (140, 100, 160), (220, 180, 100), (255, 240, 150), (175, 85, 40)
                    }), true, -40f, 55f),
                    ("Desert Sun", CreateWindGradient(
                        c0: (60, 80, 130),    // Dust Shadow
                        c1: (140, 150, 140),  // Salt Air
                        c2: (220, 200, 120),  // Mirage Gold
                        c3: (200, 120, 60),   // Clay Heat
                        c4: (140, 60, 40)     // Dry Earth
                    ), false, -10f, 46f),
                    ("Heatwave", CreateWindGradient(
                        c0: (40, 80, 180),    // Midnight Steam
                        c1: (50, 160, 210),   // Mist Neon
                        c2: (100, 200, 100),  // Vapor Aqua
                        c3: (240, 200, 50),   // Gold Rush
                        c4: (220, 50, 40)     // Flare
                    ), false, -10f, 46f),
                    ("Arctic Fire", CreateWindGradient(
                        c0: (30, 60, 140),    // Storm Shadow
                        c1: (60, 140, 160),   // Slush Blue
                        c2: (220, 220, 210),  // Polar White
                        c3: (230, 130, 50),   // Copper Dawn
                        c4: (160, 30, 30)     // Ash Red
                    ), false, -10f, 46f),
                    ("Fire & Ice", CreateWindGradient(
                        c0: (20, 40, 140),    // Arctic Night
                        c1: (50, 150, 200),   // Glacial Blue
                        c2: (240, 240, 240),  // Snowbound
                        c3: (240, 140, 40),   // Amber Blaze
                        c4: (180, 30, 30)     // Crimson Geyser
                    ), false, -10f, 46f),
                    ("Thermal Vision", CreateWindGradient(
                        c0: (10, 10, 80),     // Ice Cave
                        c1: (30, 50, 180),    // Night Frost
                        c2: (50, 180, 50),    // Gecko Glow
                        c3: (240, 220, 40),   // Infra Yellow
                        c4: (220, 30, 30)     // Hot Zone
                    ), false, -10f, 46f),
                    ("Deep Purple", CreateWindGradient(
                        c0: (40, 20, 100),    // Midnight Gloom
                        c1: (80, 40, 160),    // Storm Violet
                        c2: (170, 60, 150),   // Plum Blaze
                        c3: (230, 110, 100),  // Sunset Rose
                        c4: (250, 190, 170)   // Blush Heat
                    ), false, -10f, 46f),
                    ("Magma Core", CreateWindGradient(
                        c0: (15, 10, 30),     // Obsidian Flow
                        c1: (80, 20, 100),    // Molten Berry
                        c2: (190, 40, 40),    // Lava Crimson
                        c3: (240, 150, 40),   // Volcanic Gold
                        c4: (255, 240, 140)   // Incandescent Glow
                    ), false, -10f, 46f),
                    ("Inferno", CreateWindGradient(
                        c0: (40, 10, 80),     // Dark Plasma
                        c1: (160, 40, 120),   // Violet Flame
                        c2: (230, 100, 40),   // Blazing Orange
                        c3: (250, 210, 60),   // Gold Heat
                        c4: (255, 250, 220)   // White Blaze
                    ), false, -10f, 46f),
                },
                PresetCategory.Calm => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    // Misty Morning: blue fog → soft lavender → pale periwinkle → cream → warm peach,
                    // gentle morning fog dissolving into pleasant warmth.
                    ("Misty Morning", CreateSteppedThermalGradient(-40f, 55f, UtciFullRangeThresholds, new[]
                    {
                        (80, 90, 110), (120, 140, 165), (180, 200, 220), (245, 240, 220), (225, 185, 145)
                    }), true, -40f, 55f),
                    // Winter Hush: muted slate → powdery blue → pale ice → cream, quiet winter
                    // with a calm path toward neutral comfort.
                    ("Winter Hush", CreateSteppedThermalGradient(-30f, 10f, UtciColdFocusThresholds, new[]
                    {
                        (115, 135, 160), (145, 170, 195), (190, 215, 225), (225, 235, 230), (245, 240, 225)
                    }), true, -30f, 10f),
                    // Ocean Mist: ocean blue → pale seafoam → cream → peach → calm warm comfort,
                    // gentle conversion to peaceful heat signal.
                    ("Ocean Mist", CreateSteppedThermalGradient(-10f, 46f, UtciMicroclimateThresholds, new[]
                    {
                        (80, 120, 130), (120, 165, 170), (175, 210, 200), (240, 250, 245), (225, 185, 165)
                    }), true, -10f, 46f),
                    // Summer Haze: haze shadow → soft peach → warm cream → pale coral → dusty rose,
                    // gentle progression through calm heat thresholds.
                    ("Summer Haze", CreateSteppedThermalGradient(20f, 55f, UtciHotFocusThresholds, new[]
                    {
                        (195, 185, 170), (220, 205, 180), (235, 195, 160), (220, 160, 130), (180, 120, 105)
                    }), true, 20f, 55f),
                    // Peaches: soft cool tones → peach midrange → cream success, gentle warming
                    // path toward achievement with a warmer path toward heat.
                    ("Peaches", CreateSteppedThermalGradient(-40f, 55f, UtciFullRangeThresholds, new[]
                    {
                        (155, 120, 130), (200, 165, 170), (238, 205, 185), (255, 235, 210), (210, 150, 120)
                    }), true, -40f, 55f),
                    // Twilight: deep indigo shadow → soft violet → mauve → lavender → warm cream,
                    // fades gently from cool twilight shifting to warm comfort.
                    ("Twilight", CreateWindGradient(
                        c0: (40, 50, 100),    // Twilight Indigo
                        c1: (90, 70, 130),    // Dusk Violet
                        c2: (170, 130, 150),  // Mauve Glow
                        c3: (220, 180, 165),  // Lavender Blush
                        c4: (245, 235, 220)   // Cream Rest
                    ), false, -10f, 46f),
                    // Sunset Walk: navy evening → soft navy-purple → rosy grey → warm peach → cream glow,
                    // gentle evening walk fading into pleasant warmth signal.
                    ("Sunset Walk", CreateWindGradient(
                        c0: (80, 90, 120),    // Evening Navy
                        c1: (120, 140, 170),  // Soft Navy-Purple
                        c2: (180, 150, 165),  // Rosy Grey
                        c3: (215, 160, 140),  // Warm Peach
                        c4: (240, 200, 180)   // Cream Glow
                    ), false, -10f, 46f),
                    // Rose Quartz: plum shadow → mulberry → blossom → warm rose → pearl white,
                    // gentle progression from twilight through affectionate warmth signal.
                    ("Rose Quartz", CreateWindGradient(
                        c0: (140, 145, 160),  // Plum Shadow
                        c1: (170, 160, 185),  // Mulberry
                        c2: (210, 180, 190),  // Blossom
                        c3: (230, 195, 195),  // Warm Rose
                        c4: (248, 240, 235)   // Pearl White
                    ), false, -10f, 46f),
                    // Gentle Warmth: soft azure shadow → pale teal → muted yellow → warm peach → cream,
                    // transitions from calm cool toward gentle comfortable warmth.
                    ("Gentle Warmth", CreateWindGradient(
                        c0: (120, 150, 200),  // Soft Azure
                        c1: (140, 180, 150),  // Pale Teal
                        c2: (220, 215, 160),  // Muted Yellow
                        c3: (230, 185, 140),  // Warm Peach
                        c4: (210, 150, 150)   // Cream Rose
                    ), false, -10f, 46f),
                    // Morning Frost: periwinkle shadow → soft mint → icy lavender → pale peach → cream,
                    // quiet morning with icy calm transitioning to gentle comfort.
                    ("Morning Frost", CreateWindGradient(
                        c0: (140, 170, 220),  // Periwinkle
                        c1: (150, 200, 190),  // Soft Mint
                        c2: (230, 230, 210),  // Icy Lavender
                        c3: (240, 200, 180),  // Pale Peach
                        c4: (220, 160, 160)   // Cream Blush
                    ), false, -10f, 46f),
                    // Ocean Breeze: teal depth → seafoam → white foam → peach → rose,
                    // gentle ocean palette from calm to comfortable.
                    ("Ocean Breeze", CreateWindGradient(
                        c0: (50, 110, 130),   // Teal Depth
                        c1: (80, 160, 165),   // Seafoam
                        c2: (150, 210, 210),  // White Foam
                        c3: (220, 225, 215),  // Mint Cream
                        c4: (230, 185, 170)   // Coral Kiss
                    ), false, -10f, 46f),
                    // Peach Dusk: navy shadow → dusty teal → pale sage → soft apricot → mauve,
                    // gentle dusk scene fading toward warm comfort.
                    ("Peach Dusk", CreateWindGradient(
                        c0: (80, 120, 125),   // Dusk Navy
                        c1: (130, 160, 140),  // Dusty Teal
                        c2: (200, 200, 155),  // Pale Sage
                        c3: (235, 195, 160),  // Soft Apricot
                        c4: (230, 170, 155)   // Mauve Rose
                    ), false, -10f, 46f),
                    // Jade Garden: forest shadow → moss → jade → pale yellow green → golden peach,
                    // calm garden scheme shifting toward gentle warmth at top.
                    ("Jade Garden", CreateWindGradient(
                        c0: (40, 90, 80),     // Forest Shadow
                        c1: (70, 140, 100),   // Jade Moss
                        c2: (150, 180, 140),  // Sage Jade
                        c3: (200, 195, 155),  // Pale Yellow Green
                        c4: (195, 150, 120)   // Golden Peach
                    ), false, -10f, 46f),
                    // Mellow Sand: dune shadow → warm sand → cream peach → soft blush → powder lavender,
                    // desert-inspired calm progression from muted to comforted.
                    ("Mellow Sand", CreateWindGradient(
                        c0: (100, 110, 90),   // Dune Shadow
                        c1: (145, 145, 110),  // Warm Sand
                        c2: (190, 180, 140),  // Cream Peach
                        c3: (220, 210, 180),  // Soft Blush
                        c4: (245, 240, 225)   // Powder Lavender
                    ), false, -10f, 46f),
                    // Soft Thermal: charcoal shadow → lavender → steel blue → sage green → peach blush,
                    // calm thermal palette with subtle but meaningful temperature progression.
                    ("Soft Thermal", CreateWindGradient(
                        c0: (160, 150, 200),  // Charcoal Shadow
                        c1: (140, 180, 220),  // Lavender
                        c2: (170, 210, 170),  // Steel Blue
                        c3: (230, 220, 180),  // Sage Green
                        c4: (210, 170, 170)   // Peach Blush
                    ), false, -10f, 46f),
                },
                _ => new List<(string, List<GradientStop>, bool, float, float)>()
            };
        }
        
        /// <summary>Dynamic + Calm wind-velocity presets.</summary>
        public static (IEnumerable<PresetCategory> categories, Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool IsDiscrete, float ValueMin, float ValueMax)>> resolver) GetWindPresets()
        {
            IEnumerable<PresetCategory> categories = new[] { PresetCategory.Dynamic, PresetCategory.Calm };
            // The resolver is GetWindByCategory.
            return (categories, GetWindByCategory);
        }

        /// <summary>
        /// Wind presets are continuous over 0 to 15, the same range the chromatic list gives
        /// Gradients.WindVelocity. Every entry except Thunderstruck is a quarter-spaced
        /// CreateWindGradient ramp, so its five colours sit at values 0, 3.75, 7.5, 11.25 and 15.
        /// </summary>
        private static List<(string, List<GradientStop>, bool, float, float)> GetWindByCategory(PresetCategory category)
        {
            // Anything except Dynamic or Calm yields an empty list.
            return category switch
            {
                PresetCategory.Dynamic => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Thunderstruck", Gradients.WindVelocity, false, 0f, 15f),
                    ("Midnight Flow", CreateWindGradient(
                        c0: (10, 20, 35),      // Deep Abyss
                        c1: (25, 45, 70),      // Nightfall
                        c2: (40, 80, 110),     // Twilight Mist
                        c3: (70, 130, 160),    // Dawnstream
                        c4: (150, 200, 220)    // Ice Breeze
                    ), false, 0f, 15f),
                    ("Digital Rain", CreateWindGradient(
                        c0: (30, 45, 65),      // Rain Shadow
                        c1: (60, 80, 100),     // Slate Rain
                        c2: (100, 120, 140),   // Neon Storm
                        c3: (160, 175, 190),   // Aurora Mist
                        c4: (230, 240, 250)    // Lightning Flash
                    ), false, 0f, 15f),
                    ("Molten Steel", CreateWindGradient(
                        c0: (40, 50, 90),      // Cold Steel
                        c1: (80, 100, 140),    // Cooling Steel
                        c2: (120, 90, 140),    // Hot Metal
                        c3: (200, 130, 80),    // Molten Core
                        c4: (255, 150, 50)     // Flash Heat
                    ), false, 0f, 15f),
                    ("Cult of Blue", CreateWindGradient(
                        c0: (25, 50, 120),     // Deep Iris
                        c1: (40, 90, 170),     // Fairyfloss Dusk
                        c2: (50, 140, 180),    // Twin Fin
                        c3: (100, 190, 210),   // Suburbia Sky
                        c4: (220, 245, 255)    // Citadel White
                    ), false, 0f, 15f),
                    ("Glitch Sunset", CreateWindGradient(
                        c0: (40, 70, 90),      // Glitch Teal
                        c1: (60, 130, 140),    // Hyper Surf
                        c2: (180, 130, 140),   // Void Sunset
                        c3: (220, 150, 120),   // Pixel Dusk
                        c4: (250, 180, 130)    // Mirage Glow
                    ), false, 0f, 15f),
                    ("Coral Tide", CreateWindGradient(
                        c0: (50, 100, 120),    // Deep Tide
                        c1: (80, 160, 180),    // Ocean Flow
                        c2: (200, 150, 160),   // Mist Rose
                        c3: (230, 160, 150),   // Twilight Peach
                        c4: (250, 180, 170)    // Shell Blush
                    ), false, 0f, 15f),
                    ("Firewater", CreateWindGradient(
                        c0: (40, 70, 150),     // Blue Nightfall
                        c1: (60, 150, 180),    // Surge Cyan
                        c2: (130, 200, 120),   // Fog Citrus
                        c3: (230, 210, 70),    // Lemon Heat
                        c4: (255, 140, 50)     // Fire Core
                    ), false, 0f, 15f),
                    ("Red Hot", CreateWindGradient(
                        c0: (40, 120, 120),    // Teal Spark
                        c1: (80, 170, 100),    // Ember Breeze
                        c2: (200, 180, 60),    // Amber Wave
                        c3: (240, 130, 50),    // Burnished Flame
                        c4: (220, 50, 50)      // Red Wind
                    ), false, 0f, 15f),
                    ("Deep Purple", CreateWindGradient(
                        c0: (80, 40, 140),     // Violet Night
                        c1: (120, 60, 170),    // Nebula Plum
                        c2: (170, 80, 170),    // Orchid Current
                        c3: (210, 120, 160),   // Rose Flare
                        c4: (245, 180, 200)    // Blushstorm
                    ), false, 0f, 15f)
                },
                PresetCategory.Calm => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Dust Devil", CreateWindGradient(
                        c0: (60, 50, 45),      // Desert Shadow
                        c1: (110, 90, 75),     // Sandy Dust
                        c2: (160, 145, 130),   // Soft Ash
                        c3: (200, 195, 190),   // Pale Chalk
                        c4: (245, 248, 250)    // White Wind
                    ), false, 0f, 15f),
                    ("Electric Dreams", CreateWindGradient(
                        c0: (20, 40, 60),      // Deep Night
                        c1: (30, 80, 110),     // Aqua Depth
                        c2: (50, 140, 170),    // Sea Haze
                        c3: (100, 200, 220),   // Wave Mist
                        c4: (200, 245, 255)    // Breeze White
                    ), false, 0f, 15f),
                    ("Ink Mountain", CreateWindGradient(
                        c0: (40, 60, 110),     // Deep Ink
                        c1: (70, 100, 150),    // Mist Slate
                        c2: (110, 140, 175),   // Serene Peaks
                        c3: (170, 185, 200),   // Peak Glow
                        c4: (240, 245, 250)    // Mist Heart
                    ), false, 0f, 15f),
                    ("Glacier", CreateWindGradient(
                        c0: (30, 70, 140),     // Ice Shadow
                        c1: (40, 150, 190),    // Glacial Blue
                        c2: (80, 200, 210),    // Sea Breeze
                        c3: (160, 230, 240),   // Frost Bloom
                        c4: (240, 252, 255)    // White Air
                    ), false, 0f, 15f),
                    ("Ocean Flow", CreateWindGradient(
                        c0: (30, 100, 120),    // Deep Tide
                        c1: (50, 150, 160),    // Surface Flow
                        c2: (80, 180, 180),    // Aqua Breeze
                        c3: (140, 210, 210),   // Foam Mist
                        c4: (220, 245, 245)    // Air White
                    ), false, 0f, 15f),
                    ("Jade Flow", CreateWindGradient(
                        c0: (50, 110, 80),     // Jade Depth
                        c1: (90, 150, 120),    // Mossy Jade
                        c2: (140, 190, 160),   // Sage Jade
                        c3: (200, 230, 210),   // Light Mint
                        c4: (240, 250, 245)    // Breeze White
                    ), false, 0f, 15f),
                    ("Coral Reef", CreateWindGradient(
                        c0: (140, 200, 210),   // Aqua Shadow
                        c1: (170, 210, 200),   // Sea Breeze
                        c2: (230, 220, 195),   // Sand Mist
                        c3: (240, 190, 170),   // Peach Glow
                        c4: (250, 180, 160)    // Coral Flow
                    ), false, 0f, 15f),
                    ("Aurora", CreateWindGradient(
                        c0: (100, 80, 160),    // Deep Nebula
                        c1: (140, 100, 180),   // Evening Mist
                        c2: (180, 130, 180),   // Soft Rose
                        c3: (210, 160, 190),   // Pink Blush
                        c4: (240, 200, 215)    // White Glow
                    ), false, 0f, 15f),
                    ("Sunset Boulevard", CreateWindGradient(
                        c0: (120, 80, 160),    // Twilight Purple
                        c1: (180, 100, 140),   // Mauve
                        c2: (230, 140, 120),   // Golden Hour
                        c3: (250, 180, 100),   // Lemon Glow
                        c4: (255, 220, 140)    // Soft Cream
                    ), false, 0f, 15f),
                    ("Desert Storm", CreateWindGradient(
                        c0: (220, 180, 190),   // Sand Powder
                        c1: (180, 100, 130),   // Rose Dust
                        c2: (200, 130, 100),   // Terracotta Dune
                        c3: (240, 200, 140),   // Golden Wind
                        c4: (250, 245, 235)    // White Coral
                    ), false, 0f, 15f),
                    ("Ethereal", CreateWindGradient(
                        c0: (200, 180, 220),   // Ether Purple
                        c1: (230, 180, 200),   // Lavender Mist
                        c2: (200, 190, 220),   // Pastel Haze
                        c3: (180, 210, 235),   // Sky Shimmer
                        c4: (245, 248, 255)    // White Dream
                    ), false, 0f, 15f),
                    ("Morning Mist", CreateWindGradient(
                        c0: (190, 190, 210),   // Mist Shadow
                        c1: (200, 205, 215),   // Cool Morning
                        c2: (220, 220, 220),   // Silver Fade
                        c3: (240, 238, 230),   // Soft Sun
                        c4: (250, 245, 225)    // Warm Mist
                    ), false, 0f, 15f)
                },
                _ => new List<(string, List<GradientStop>, bool, float, float)>()
            };
        }
        
        /// <summary>Dynamic + Calm wind-speedup presets.</summary>
        public static (IEnumerable<PresetCategory> categories, Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool IsDiscrete, float ValueMin, float ValueMax)>> resolver) GetSpeedupPresets()
        {
            IEnumerable<PresetCategory> categories = new[] { PresetCategory.Dynamic, PresetCategory.Calm };
            // The resolver is GetSpeedupByCategory.
            return (categories, GetSpeedupByCategory);
        }

        /// <summary>
        /// Speedup presets are continuous over 0 to 2. Every CreateWindGradient entry here puts a
        /// near-white third colour at position 0.5, a value of 1, and runs from it toward a
        /// different colour at each end. Speedup Spectrum instead spreads ten colours evenly, one
        /// every 2/9 ≈ 0.222 units of value.
        /// </summary>
        private static List<(string, List<GradientStop>, bool, float, float)> GetSpeedupByCategory(PresetCategory category)
        {
            // Other categories get an empty list.
            return category switch
            {
                PresetCategory.Dynamic => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Classic Diverging", Gradients.WindSpeedup, false, 0f, 2f),
                    // Multicolored speedup: 10 colours evenly spaced —
                    // blue → cyan → green → yellow → orange-red.
                    ("Speedup Spectrum", CreateEvenlySpacedGradient(
                        (39, 72, 161), (25, 117, 223), (32, 157, 239), (49, 223, 219),
                        (86, 240, 200), (131, 255, 178), (179, 236, 149), (208, 221, 130),
                        (252, 158, 85), (255, 110, 58)),
                        false, 0f, 2f),
                    ("Ocean Heat", CreateWindGradient(
                        c0: (49, 54, 149), c1: (116, 173, 209), c2: (245, 245, 245), c3: (253, 174, 97), c4: (215, 48, 39)
                    ), false, 0f, 2f),
                    ("Teal Magenta", CreateWindGradient(
                        c0: (0, 104, 120), c1: (80, 180, 190), c2: (250, 250, 250), c3: (200, 100, 160), c4: (160, 0, 100)
                    ), false, 0f, 2f),
                    ("Forest Violet", CreateWindGradient(
                        c0: (0, 104, 55), c1: (90, 180, 120), c2: (245, 245, 220), c3: (170, 100, 180), c4: (118, 42, 131)
                    ), false, 0f, 2f),
                    ("Earth Inversion", CreateWindGradient(
                        c0: (140, 81, 10), c1: (216, 179, 101), c2: (255, 255, 255), c3: (90, 180, 172), c4: (1, 102, 94)
                    ), false, 0f, 2f),
                },
                PresetCategory.Calm => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Soft Breeze", CreateWindGradient(
                        c0: (120, 150, 200), c1: (170, 195, 225), c2: (248, 248, 245), c3: (230, 185, 170), c4: (200, 130, 130)
                    ), false, 0f, 2f),
                    ("Lavender Peach", CreateWindGradient(
                        c0: (140, 130, 190), c1: (185, 175, 215), c2: (250, 250, 250), c3: (230, 195, 175), c4: (210, 155, 135)
                    ), false, 0f, 2f),
                    ("Neutral", CreateWindGradient(
                        c0: (100, 110, 130), c1: (155, 165, 180), c2: (240, 240, 240), c3: (195, 180, 170), c4: (160, 140, 130)
                    ), false, 0f, 2f),
                    ("Mint Rose", CreateWindGradient(
                        c0: (100, 170, 150), c1: (160, 210, 195), c2: (250, 250, 250), c3: (220, 185, 195), c4: (190, 130, 145)
                    ), false, 0f, 2f),
                },
                _ => new List<(string, List<GradientStop>, bool, float, float)>()
            };
        }
        
        /// <summary>Dynamic + Calm stormwater-depth presets.</summary>
        public static (IEnumerable<PresetCategory> categories, Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool IsDiscrete, float ValueMin, float ValueMax)>> resolver) GetStormwaterPresets()
        {
            IEnumerable<PresetCategory> categories = new[] { PresetCategory.Dynamic, PresetCategory.Calm };
            // The resolver is GetStormwaterByCategory.
            return (categories, GetStormwaterByCategory);
        }

        /// <summary>
        /// Stormwater depth presets are continuous over 0 to 500, so each five-colour ramp puts a
        /// stop every 125 units (0, 125, 250, 375, 500). Most Dynamic ramps start pale at 0 and
        /// darken with depth. That comes only from the colour order passed in, since
        /// CreateWindGradient itself has no notion of direction.
        /// </summary>
        private static List<(string, List<GradientStop>, bool, float, float)> GetStormwaterByCategory(PresetCategory category)
        {
            // Other categories get an empty list.
            return category switch
            {
                PresetCategory.Dynamic => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Deep Water", Gradients.StormwaterDepth, false, 0f, 500f),
                    ("Tsunami", CreateWindGradient(
                        c0: (200, 230, 255),   // Foam White
                        c1: (120, 180, 240),   // Sky Blue
                        c2: (50, 120, 200),    // Azure Flow
                        c3: (20, 60, 160),     // Deep Blue
                        c4: (10, 20, 100)      // Midnight Zone
                    ), false, 0f, 500f),
                    ("Abyss", CreateWindGradient(
                        c0: (170, 240, 250),   // Surface Sparkle
                        c1: (80, 180, 220),    // Bright Turquoise
                        c2: (30, 100, 180),    // Ocean Blue
                        c3: (20, 50, 140),     // Deep Indigo
                        c4: (40, 20, 100)      // Pressure Zone
                    ), false, 0f, 500f),
                    ("Black Lagoon", CreateWindGradient(
                        c0: (150, 230, 230),   // Glow Surface
                        c1: (80, 180, 190),    // Shallow Green
                        c2: (30, 120, 140),    // Edge Teal
                        c3: (10, 60, 80),      // Deep Teal
                        c4: (5, 20, 35)        // Dark Pressure
                    ), false, 0f, 500f),
                    ("Coral Reef", CreateWindGradient(
                        c0: (130, 230, 220),   // Reef Shine
                        c1: (60, 180, 210),    // Clear Shallow
                        c2: (40, 120, 190),    // Mid Caribbean
                        c3: (30, 70, 160),     // Reef Deep
                        c4: (20, 30, 120)      // Sleeping Deep
                    ), false, 0f, 500f),
                    ("Mangrove", CreateWindGradient(
                        c0: (160, 220, 180),   // Sun Glow
                        c1: (80, 190, 170),    // Shallow Mint
                        c2: (40, 140, 160),    // Green Shelf
                        c3: (20, 80, 130),     // Deep Shadow
                        c4: (10, 30, 80)       // Calm Depth
                    ), false, 0f, 500f),
                    ("Bathymetry", CreateWindGradient(
                        c0: (240, 240, 180),   // Light Foam
                        c1: (140, 210, 200),   // Shallow Blue
                        c2: (60, 150, 200),    // Coastal Blue
                        c3: (30, 80, 160),     // Deep Royal
                        c4: (15, 30, 100)      // Deep Abyss
                    ), false, 0f, 500f),
                    ("Flood Risk", CreateWindGradient(
                        c0: (200, 220, 255),   // Shallow Mist
                        c1: (100, 160, 230),   // Sky Blue
                        c2: (50, 80, 180),     // Deep Volume
                        c3: (160, 50, 60),     // Volume Crisis
                        c4: (200, 20, 20)      // Flood Warning
                    ), false, 0f, 500f),
                    ("Monsoon", CreateWindGradient(
                        c0: (150, 220, 250),   // Cloud Breeze
                        c1: (70, 140, 210),    // Deep Day
                        c2: (60, 80, 170),     // Night Flow
                        c3: (100, 50, 150),    // Storm Archive
                        c4: (140, 30, 120)     // Monsoon Core
                    ), false, 0f, 500f),
                    ("Flash Flood", CreateWindGradient(
                        c0: (180, 240, 250),   // Clear Sky
                        c1: (80, 200, 190),    // Conduit Flow
                        c2: (60, 150, 100),    // Green Channel
                        c3: (120, 100, 50),    // Bronze Line
                        c4: (80, 50, 20)       // Flood Peak
                    ), false, 0f, 500f),
                },
                PresetCategory.Calm => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Morning Dew", CreateWindGradient(
                        c0: (220, 240, 255),   // Pearl White
                        c1: (185, 215, 245),   // Soft Sky
                        c2: (150, 190, 230),   // Calm Water
                        c3: (120, 165, 210),   // Deep Drift
                        c4: (95, 140, 190)     // Still Depths
                    ), false, 0f, 500f),
                    ("Spring Rain", CreateWindGradient(
                        c0: (210, 240, 245),   // Clear Blues
                        c1: (185, 215, 235),   // Soft Sky
                        c2: (165, 190, 220),   // Summer Haze
                        c3: (155, 170, 210),   // Slate Stream
                        c4: (145, 150, 200)    // Deep Pearl
                    ), false, 0f, 500f),
                    ("Silver Stream", CreateWindGradient(
                        c0: (230, 235, 245),   // Cloud Haze
                        c1: (200, 210, 225),   // Soft Shade
                        c2: (170, 185, 205),   // Drizzle Mist
                        c3: (140, 160, 185),   // Translucent Teal
                        c4: (115, 135, 165)    // Deep Ink
                    ), false, 0f, 500f),
                    ("Quiet Pond", CreateWindGradient(
                        c0: (210, 235, 225),   // Misty Morning
                        c1: (180, 215, 210),   // Soft Sea Haze
                        c2: (150, 195, 195),   // Light Current
                        c3: (120, 170, 180),   // Lagoon Glow
                        c4: (95, 145, 160)     // Deep Current
                    ), false, 0f, 500f),
                    ("Gentle Flow", CreateWindGradient(
                        c0: (240, 240, 235),   // Fresh Ivory
                        c1: (215, 225, 235),   // Morning Tint
                        c2: (185, 205, 225),   // Track Glow
                        c3: (155, 180, 210),   // Soft Thread
                        c4: (130, 155, 195)    // Deep Stream
                    ), false, 0f, 500f),
                    ("Soft Drizzle", CreateWindGradient(
                        c0: (230, 225, 245),   // Light Mint
                        c1: (210, 205, 235),   // Cloud Wisp
                        c2: (185, 185, 220),   // Period Soft
                        c3: (160, 165, 200),   // Sage Shade
                        c4: (135, 145, 180)    // Deep Calm
                    ), false, 0f, 500f),
                    ("Misty Brook", CreateWindGradient(
                        c0: (215, 240, 235),   // Misty Water
                        c1: (190, 220, 215),   // Fresh Mint
                        c2: (165, 200, 200),   // Mint Flow
                        c3: (140, 175, 180),   // Rose Mist
                        c4: (115, 150, 160)    // Deep Soft
                    ), false, 0f, 500f),
                    ("Puddle", CreateWindGradient(
                        c0: (225, 225, 225),   // Clear Water
                        c1: (200, 205, 215),   // Light Bright
                        c2: (175, 185, 205),   // Cool Sky
                        c3: (150, 165, 195),   // Deep Nook
                        c4: (125, 145, 180)    // Deep Calm
                    ), false, 0f, 500f),
                },
                _ => new List<(string, List<GradientStop>, bool, float, float)>()
            };
        }
        
        /// <summary>Dynamic + Calm stormwater-velocity presets.</summary>
        public static (IEnumerable<PresetCategory> categories, Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool IsDiscrete, float ValueMin, float ValueMax)>> resolver) GetStormwaterVelocityPresets()
        {
            IEnumerable<PresetCategory> categories = new[] { PresetCategory.Dynamic, PresetCategory.Calm };
            // The resolver is GetStormwaterVelocityByCategory.
            return (categories, GetStormwaterVelocityByCategory);
        }

        /// <summary>
        /// Stormwater velocity presets are continuous over 0 to 2, the same range as the speedup
        /// presets, so each five-colour ramp places a stop every 0.5 units.
        /// </summary>
        private static List<(string, List<GradientStop>, bool, float, float)> GetStormwaterVelocityByCategory(PresetCategory category)
        {
            // Unknown categories get an empty list.
            return category switch
            {
                PresetCategory.Dynamic => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Flow Speed", Gradients.StormwaterVelocity, false, 0f, 2f),
                    ("Rapid Current", CreateWindGradient(
                        c0: (50, 160, 60),     // Flow Green
                        c1: (120, 200, 50),    // Bright Green
                        c2: (240, 220, 40),    // Yellow Spark
                        c3: (240, 120, 30),    // Orange Burn
                        c4: (200, 30, 30)      // Velocity Red
                    ), false, 0f, 2f),
                    ("River Rush", CreateWindGradient(
                        c0: (60, 180, 200),    // Cool Current
                        c1: (80, 200, 120),    // Green Current
                        c2: (200, 210, 60),    // Warm Surge
                        c3: (240, 140, 40),    // Rush Orange
                        c4: (220, 40, 40)      // Power Red
                    ), false, 0f, 2f),
                    ("Thermal Flow", CreateWindGradient(
                        c0: (40, 80, 180),     // Thermal Blue
                        c1: (60, 160, 210),    // Water Cyan
                        c2: (180, 210, 80),    // Green Heat
                        c3: (240, 180, 40),    // Yellow Thermal
                        c4: (220, 50, 40)      // Heat Red
                    ), false, 0f, 2f),
                    ("Torrent", CreateWindGradient(
                        c0: (80, 30, 140),     // Deep Purple
                        c1: (160, 50, 130),    // Violet
                        c2: (230, 90, 60),     // Fire Orange
                        c3: (250, 170, 40),    // Gold Fire
                        c4: (255, 240, 100)    // White Hot
                    ), false, 0f, 2f),
                    ("Cascade", CreateWindGradient(
                        c0: (20, 80, 100),     // Cool Slate
                        c1: (50, 160, 180),    // Clear Deep
                        c2: (180, 220, 80),    // Cool Green
                        c3: (240, 160, 40),    // Warning Orange
                        c4: (210, 40, 30)      // Hot Red
                    ), false, 0f, 2f),
                    ("Flood Velocity", CreateWindGradient(
                        c0: (30, 150, 60),     // Flood Green
                        c1: (150, 200, 50),    // Bright Green
                        c2: (240, 200, 40),    // Yellow Warning
                        c3: (220, 80, 30),     // Red Alert
                        c4: (150, 20, 20)      // Deep Red
                    ), false, 0f, 2f),
                    ("Speed Meter", CreateWindGradient(
                        c0: (230, 240, 240),   // Clear Sky
                        c1: (240, 230, 100),   // Slow Flow
                        c2: (240, 170, 50),    // Rising Speed
                        c3: (220, 60, 40),     // High Speed
                        c4: (120, 20, 20)      // Red Zone
                    ), false, 0f, 2f)
                },
                PresetCategory.Calm => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Gentle Stream", CreateWindGradient(
                        c0: (180, 230, 190),   // Mint Breeze
                        c1: (200, 225, 170),   // Fresh Calm
                        c2: (230, 220, 160),   // Soft Light
                        c3: (230, 195, 155),   // Warm Stream
                        c4: (220, 170, 150)    // Peach Glow
                    ), false, 0f, 2f),
                    ("Spring Creek", CreateWindGradient(
                        c0: (190, 235, 200),   // Spring Mint
                        c1: (200, 225, 180),   // Green Song
                        c2: (220, 220, 160),   // Sun Drift
                        c3: (230, 205, 145),   // Flower Stream
                        c4: (225, 185, 140)    // Pollen Gold
                    ), false, 0f, 2f),
                    ("Brook", CreateWindGradient(
                        c0: (185, 230, 210),   // Quiet Leaf
                        c1: (200, 225, 195),   // Mossy Glow
                        c2: (225, 225, 200),   // Deep Calm
                        c3: (235, 210, 185),   // Tender Peach
                        c4: (230, 190, 170)    // Rose Haze
                    ), false, 0f, 2f),
                    ("Still Waters", CreateWindGradient(
                        c0: (170, 200, 175),   // Morning Sage
                        c1: (190, 200, 170),   // Mint Stone
                        c2: (210, 205, 175),   // Deep Wisteria
                        c3: (220, 200, 175),   // Clay Take
                        c4: (215, 185, 165)    // Red Tide
                    ), false, 0f, 2f),
                    ("Drift", CreateWindGradient(
                        c0: (190, 225, 230),   // Drift Breeze
                        c1: (205, 220, 210),   // Calm Ripple
                        c2: (225, 220, 195),   // Cloud Drift
                        c3: (230, 205, 180),   // Soft Thread
                        c4: (225, 185, 170)    // Peach Deep
                    ), false, 0f, 2f),
                    ("Trickle", CreateWindGradient(
                        c0: (210, 215, 220),   // Clear Mist
                        c1: (215, 215, 205),   // Dove Flow
                        c2: (225, 220, 200),   // Ivory Drift
                        c3: (230, 215, 190),   // Beige Sage
                        c4: (225, 200, 180)    // Dusty Rose
                    ), false, 0f, 2f),
                },
                _ => new List<(string, List<GradientStop>, bool, float, float)>()
            };
        }
        
        /// <summary>Dynamic + Calm LIDAR/point-cloud elevation presets.</summary>
        public static (IEnumerable<PresetCategory> categories, Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool IsDiscrete, float ValueMin, float ValueMax)>> resolver) GetPointCloudElevationPresets()
        {
            IEnumerable<PresetCategory> categories = new[] { PresetCategory.Dynamic, PresetCategory.Calm };
            // The resolver is GetPointCloudElevationByCategory.
            return (categories, GetPointCloudElevationByCategory);
        }

        /// <summary>
        /// Point-cloud elevation presets are continuous over 0 to 1, so stop positions equal the
        /// values. Five entries reuse Gradients members that also appear in other lists
        /// (WindVelocity, Magma, BlackWhite, Fresh, Sea), and the rest are quarter-spaced
        /// CreateWindGradient ramps.
        /// </summary>
        private static List<(string, List<GradientStop>, bool, float, float)> GetPointCloudElevationByCategory(PresetCategory category)
        {
            // Unknown categories get an empty list.
            return category switch
            {
                PresetCategory.Dynamic => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Terrain Spectrum", Gradients.WindVelocity, false, 0f, 1f),
                    (
                        "Survey Heat",
                        CreateWindGradient(
                            c0: (42, 66, 150),   // Low blue
                            c1: (42, 165, 210),  // Cyan relief
                            c2: (90, 190, 96),   // Green rise
                            c3: (248, 216, 70),  // Raised point cloud surface
                            c4: (224, 72, 54)    // Hot peak preview
                        ),
                        false,
                        0f,
                        1f
                    ),
                    (
                        "Topographic",
                        CreateWindGradient(
                            c0: (30, 80, 125),   // Deep relief
                            c1: (60, 150, 138),  // Ground relief
                            c2: (135, 185, 98),  // Mid relief
                            c3: (230, 210, 100), // Upper relief
                            c4: (176, 95, 65)    // Top terrain band
                        ),
                        false,
                        0f,
                        1f
                    ),
                    ("Magma", Gradients.Magma, false, 0f, 1f),
                    (
                        "Black & White",
                        Gradients.BlackWhite,
                        false, 0f, 1f
                    )
                },
                PresetCategory.Calm => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    (
                        "Contour Mist",
                        CreateWindGradient(
                            c0: (74, 105, 140),  // Low blue-gray
                            c1: (110, 154, 174), // Soft slate
                            c2: (166, 196, 182), // Sage rise
                            c3: (218, 218, 174), // Calm raised surface
                            c4: (244, 235, 205)  // Soft peak preview
                        ),
                        false,
                        0f,
                        1f
                    ),
                    (
                        "Coastal Rise",
                        CreateWindGradient(
                            c0: (69, 121, 155),  // Muted water
                            c1: (107, 169, 178), // Pale turquoise
                            c2: (167, 202, 169), // Green mist
                            c3: (220, 218, 159), // Dune ridge
                            c4: (235, 198, 142)  // Warm sand peak
                        ),
                        false,
                        0f,
                        1f
                    ),
                    (
                        "Stone Field",
                        CreateWindGradient(
                            c0: (82, 88, 96),    // Low charcoal
                            c1: (126, 137, 143), // Muted rock
                            c2: (172, 181, 176), // Silver sage
                            c3: (214, 210, 190), // Raised pale surface
                            c4: (244, 235, 216)  // Bright preview peak
                        ),
                        false,
                        0f,
                        1f
                    ),
                    ("Fresh", Gradients.Fresh, false, 0f, 1f),
                    ("Sea", Gradients.Sea, false, 0f, 1f)
                },
                _ => new List<(string, List<GradientStop>, bool, float, float)>()
            };
        }
        
        /// <summary>Dynamic + Calm solar-energy (kWh) presets.</summary>
        public static (IEnumerable<PresetCategory> categories, Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool IsDiscrete, float ValueMin, float ValueMax)>> resolver) GetEnergyPresets()
        {
            IEnumerable<PresetCategory> categories = new[] { PresetCategory.Dynamic, PresetCategory.Calm };
            // The resolver is GetEnergyByCategory.
            return (categories, GetEnergyByCategory);
        }

        /// <summary>
        /// Energy presets are discrete over 0 to 10, and every entry carries eleven stops. Solar
        /// Irradiation asks ResampleGradient for 11 stops, and every other entry comes from
        /// CreateEnergyGradient, which also emits 11. Wherever those eleven stops are evenly
        /// spaced, the 0–10 range puts them on the whole numbers 0, 1, … 10.
        /// </summary>
        private static List<(string, List<GradientStop>, bool, float, float)> GetEnergyByCategory(PresetCategory category)
        {
            // An unknown category gets an empty list.
            return category switch
            {
                PresetCategory.Dynamic => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Solar Irradiation", ResampleGradient(Gradients.SolarIrradiationHigh, 11), true, 0f, 10f),
                    ("Furnace", CreateEnergyGradient(
                        (30, 10, 10), (120, 20, 20), (200, 60, 30), (240, 160, 40), (255, 245, 200)
                    ), true, 0f, 10f),
                    ("Thermal", CreateEnergyGradient(
                        (15, 5, 30), (100, 20, 100), (200, 40, 40), (245, 190, 40), (255, 250, 220)
                    ), true, 0f, 10f),
                    ("Plasma", CreateEnergyGradient(
                        (15, 5, 80), (100, 20, 140), (200, 60, 80), (245, 175, 40), (250, 245, 140)
                    ), true, 0f, 10f),
                    ("Inferno", CreateEnergyGradient(
                        (10, 5, 15), (130, 30, 50), (220, 90, 30), (250, 200, 50), (255, 255, 220)
                    ), true, 0f, 10f),
                    ("Radiation", CreateEnergyGradient(
                        (20, 30, 120), (40, 140, 180), (80, 190, 80), (230, 210, 50), (210, 40, 30)
                    ), true, 0f, 10f),
                    ("Blue to Red", CreateEnergyGradient(
                        (50, 70, 160), (120, 160, 210), (230, 230, 220), (240, 160, 70), (200, 40, 30)
                    ), true, 0f, 10f)
                },
                PresetCategory.Calm => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Soft Solar", CreateEnergyGradient(
                        (120, 150, 200), (170, 195, 215), (230, 225, 200), (235, 195, 150), (225, 160, 120)
                    ), true, 0f, 10f),
                    ("Warm Sand", CreateEnergyGradient(
                        (140, 145, 155), (175, 175, 160), (210, 200, 160), (230, 210, 150), (240, 200, 130)
                    ), true, 0f, 10f),
                    ("Sunrise", CreateEnergyGradient(
                        (160, 150, 190), (195, 170, 185), (225, 195, 170), (240, 215, 155), (245, 235, 170)
                    ), true, 0f, 10f),
                    ("Desert", CreateEnergyGradient(
                        (140, 175, 180), (175, 190, 170), (210, 200, 160), (225, 185, 145), (215, 160, 125)
                    ), true, 0f, 10f),
                    ("Ember", CreateEnergyGradient(
                        (180, 185, 195), (200, 185, 185), (215, 180, 170), (225, 170, 150), (230, 155, 130)
                    ), true, 0f, 10f),
                    ("Honey", CreateEnergyGradient(
                        (160, 185, 155), (190, 200, 155), (220, 215, 155), (235, 210, 135), (240, 195, 110)
                    ), true, 0f, 10f)
                },
                _ => new List<(string, List<GradientStop>, bool, float, float)>()
            };
        }

        /// <summary>
        /// Samples a five-colour piecewise-linear ramp, with colours at 0, 0.25, 0.5, 0.75 and 1,
        /// at eleven positions i/10, giving eleven unlabelled stops. Because 0.25 and 0.75 are not
        /// multiples of 0.1, c1 and c3 are never emitted exactly; only c0, c2 (at i = 5) and c4 (at
        /// i = 10) are.
        /// </summary>
        private static List<GradientStop> CreateEnergyGradient(
            (int R, int G, int B) c0,
            (int R, int G, int B) c1,
            (int R, int G, int B) c2,
            (int R, int G, int B) c3,
            (int R, int G, int B) c4)
        {
            // Gathers the anchors in an array so the segment index can pick each start and end
            // pair.
            var source = new[] { c0, c1, c2, c3, c4 };
            var result = new List<GradientStop>();
            // i runs from 0 to 10 inclusive, giving eleven samples.
            for (int i = 0; i <= 10; i++)
            {
                // t serves both as the output stop's position and as the sampling point, stepping
                // by 0.1.
                float t = i / 10f;
                // scaled spans 0 to 4, one unit per segment between neighbouring anchors.
                float scaled = t * 4f;
                // Math.Min caps the segment at 3, so t = 1 (scaled = 4) uses the last segment with
                // local = 1 rather than reading source[5]. The int cast truncates, so scaled = 1.2
                // selects segment 1.
                int segment = (int)Math.Min(scaled, 3);
                // local is the fraction within the chosen segment. It is 0 at the segment's start
                // anchor and reaches 1 only at t = 1, through the cap above.
                float local = scaled - segment;

                var start = source[segment];
                var end = source[segment + 1];
                // Example: i = 3 gives t = 0.3, scaled = 1.2, segment 1 and local ≈ 0.2. For
                // Furnace the colour is then 20% of the way from (120,20,20) to (200,60,30), which
                // is (136, 28, 22) after truncation.
                int r = (int)(start.R + (end.R - start.R) * local);
                int g = (int)(start.G + (end.G - start.G) * local);
                int b = (int)(start.B + (end.B - start.B) * local);
                // Each stop keeps t as its position and gets a null label.
                result.Add(new GradientStop(t, Color.FromArgb(r, g, b), null));
            }
            return result;
        }
        
        // ===========================
        // Helper Methods
        // ===========================

        private static List<GradientStop> CreateWindGradient(
            (int R, int G, int B) c0, (int R, int G, int B) c1, (int R, int G, int B) c2,
            (int R, int G, int B) c3, (int R, int G, int B) c4)
        {
            // Places five colours at the quarter positions with null labels. Despite its name,
            // this builder serves the microclimate, speedup, stormwater, point-cloud and wind
            // presets alike, and each preset's range decides what a quarter step means: 3.75 on
            // 0–15, 125 on 0–500, 0.5 on 0–2.
            return new List<GradientStop>
            {
                new GradientStop(0.00f, Color.FromArgb(c0.R, c0.G, c0.B), null),
                new GradientStop(0.25f, Color.FromArgb(c1.R, c1.G, c1.B), null),
                new GradientStop(0.50f, Color.FromArgb(c2.R, c2.G, c2.B), null),
                new GradientStop(0.75f, Color.FromArgb(c3.R, c3.G, c3.B), null),
                new GradientStop(1.00f, Color.FromArgb(c4.R, c4.G, c4.B), null)
            };
        }

        /// <summary>
        /// Spreads any number of colours evenly over [0,1] with null labels. Zero colours give an
        /// empty list, one colour sits alone at 0, and n colours sit at i/(n-1), so ten colours
        /// step by 1/9 ≈ 0.111.
        /// </summary>
        private static List<GradientStop> CreateEvenlySpacedGradient(params (int R, int G, int B)[] colors)
        {
            var stops = new List<GradientStop>();
            // Returning here on empty input keeps lastIndex from becoming -1 below.
            if (colors.Length == 0) return stops;

            int lastIndex = colors.Length - 1;
            for (int i = 0; i < colors.Length; i++)
            {
                // The lastIndex == 0 test stops a single colour from dividing 0 by 0 and places it
                // at 0. The float cast makes the division fractional rather than integer.
                float position = lastIndex == 0 ? 0f : (float)i / lastIndex;
                // The three-argument FromArgb produces an opaque colour, with alpha 255.
                stops.Add(new GradientStop(
                    position,
                    Color.FromArgb(colors[i].R, colors[i].G, colors[i].B),
                    null));
            }

            return stops;
        }

        /// <summary>
        /// Full-range UTCI breakpoints in degrees. The first and last equal the -40 and 55 bounds
        /// passed with them, so they normalise to 0 and 1. As static readonly fields they are
        /// initialised before any method here reads them, even though they are declared after the
        /// code that uses them.
        /// </summary>
        private static readonly float[] UtciFullRangeThresholds = new[]
        {
            -40f, -27f, -13f, 0f, 9f, 26f, 32f, 38f, 46f, 55f
        };

        /// <summary>
        /// Microclimate breakpoints from -10 to 46, the same bounds used by the UTCI entry and the
        /// five-colour ramps in that list. Seven values give seven stops.
        /// </summary>
        private static readonly float[] UtciMicroclimateThresholds = new[]
        {
            -10f, 0f, 9f, 26f, 32f, 38f, 46f
        };

        /// <summary>
        /// Cold-focus breakpoints every 5 degrees from -30 to 10, giving nine stops.
        /// </summary>
        private static readonly float[] UtciColdFocusThresholds = new[]
        {
            -30f, -25f, -20f, -15f, -10f, -5f, 0f, 5f, 10f
        };

        /// <summary>
        /// Hot-focus breakpoints from 20 to 55: 4 degrees apart up to 40, then 5 apart, giving nine
        /// stops.
        /// </summary>
        private static readonly float[] UtciHotFocusThresholds = new[]
        {
            20f, 24f, 28f, 32f, 36f, 40f, 45f, 50f, 55f
        };

        /// <summary>
        /// Builds a stepped ramp whose stops sit at the given threshold values rather than at
        /// evenly spaced positions. The waypoint colours are first laid evenly over [0,1] as a
        /// helper ramp. Each threshold is then normalised into [0,1] against min and max, and its
        /// colour is read off the helper ramp through GetInterpolatedColor. The result has one
        /// unlabelled stop per threshold, and a waypoint colour appears exactly only where a
        /// threshold lands on its position.
        /// </summary>
        private static List<GradientStop> CreateSteppedThermalGradient(
            float min,
            float max,
            IEnumerable<float> thresholds,
            params (int R, int G, int B)[] waypoints)
        {
            // Guards the division by max - min below: equal or reversed bounds throw
            // ArgumentException naming max.
            if (max <= min)
                throw new ArgumentException("Gradient max must be greater than min.", nameof(max));
            // Fewer than two waypoints also throw, so the helper ramp always has distinct first
            // and last stops.
            if (waypoints.Length < 2)
                throw new ArgumentException("At least two waypoints are required.", nameof(waypoints));

            // The helper ramp is used only for sampling and is never returned.
            var smooth = new List<GradientStop>();
            // lastIndex is the divisor that places the last waypoint at position 1.
            int lastIndex = waypoints.Length - 1;
            for (int i = 0; i < waypoints.Length; i++)
            {
                // With five waypoints the helper stops sit at 0, 0.25, 0.5, 0.75 and 1, in
                // ascending order, which is what GetInterpolatedColor needs.
                float position = lastIndex == 0 ? 0f : (float)i / lastIndex;
                // Only the positions and colours of these helper stops are read later, so their
                // labels stay null.
                smooth.Add(new GradientStop(
                    position,
                    Color.FromArgb(waypoints[i].R, waypoints[i].G, waypoints[i].B),
                    null));
            }

            // stops collects the output, one entry per threshold value.
            var stops = new List<GradientStop>();
            // The output follows the thresholds' order without sorting, so the stops ascend only
            // if the thresholds do. All four threshold arrays in this class are ascending.
            foreach (float value in thresholds)
            {
                // Example: Storm Front uses min -40 and max 55, so threshold -13 normalises to
                // 27/95 ≈ 0.2842. That lies between helper stops 0.25 and 0.5 at t ≈ 0.137, and
                // blending from (70,90,120) toward (160,170,180) gives (82, 100, 128) after
                // truncation.
                float normalized = (value - min) / (max - min);
                // Clamping pins thresholds outside [min, max] to the ends, where they would take
                // the first or last colour and pile up at position 0 or 1. The pairs used in this
                // class start and end on their bounds, so nothing gets clamped.
                normalized = Math.Max(0f, Math.Min(1f, normalized));
                // Each output stop gets the colour sampled at its own position and a null label.
                stops.Add(new GradientStop(normalized, GetInterpolatedColor(smooth, normalized), null));
            }

            return stops;
        }
        
        // Resamples a source gradient to a new stop count by evenly spacing targetStopCount across [0,1] and interpolating colours from the source.
        private static List<GradientStop> ResampleGradient(List<GradientStop> source, int targetStopCount)
        {
            // When the count already matches, the source list itself is returned, not a copy, so
            // the preset then holds the same list object the source member supplied.
            if (source.Count == targetStopCount)
                return source;
            
            // Create evenly-spaced stops
            var sortedSource = source.OrderBy(s => s.Position).ToList();
            // Before this, a position-sorted copy was made with OrderBy and ToList. That gives
            // GetInterpolatedColor the ascending order it relies on, without reordering the
            // caller's list.
            var result = new List<GradientStop>();
            
            for (int i = 0; i < targetStopCount; i++)
            {
                // Positions are i/(targetStopCount - 1), so 11 stops fall at 0, 0.1, … 1.0. Source
                // labels are not carried over; every new stop gets null.
                float position = (float)i / (targetStopCount - 1);
                // Each output stop blends the two sorted source stops around its position.
                // Positions beyond the source's ends take its first or last colour.
                var color = GetInterpolatedColor(sortedSource, position);
                result.Add(new GradientStop(position, color, null));
            }
            
            return result;
        }
        
        // Gets color at a specific position by interpolating between source gradient stops.
        private static Color GetInterpolatedColor(List<GradientStop> stops, float position)
        {
            // Expects stops in ascending position order. An empty list gives black rather than an
            // error.
            if (stops.Count == 0)
                return Color.Black;
            
            // Find surrounding stops
            if (position <= stops[0].Position)
                return stops[0].Color;
            // Together with the check above, positions at or before the first stop, or at or after
            // the last, return that end colour unchanged, so sampling never extrapolates.
            if (position >= stops[stops.Count - 1].Position)
                return stops[stops.Count - 1].Color;
            
            // Find the two stops to interpolate between
            for (int i = 0; i < stops.Count - 1; i++)
            {
                // A linear scan takes the first pair that brackets the position. A position equal
                // to an inner stop's position matches the pair that ends at that stop, so t = 1
                // and that stop's colour comes back.
                if (position >= stops[i].Position && position <= stops[i + 1].Position)
                {
                    // t is the fraction of the way across the bracketing pair. With stops at 0.25
                    // and 0.5, position 0.2842 gives t ≈ 0.137.
                    float t = (position - stops[i].Position) / (stops[i + 1].Position - stops[i].Position);
                    var c1 = stops[i].Color;
                    var c2 = stops[i + 1].Color;
                    
                    // All four channels, alpha included, are interpolated and then truncated by
                    // the int cast. With opaque inputs, alpha stays 255.
                    return Color.FromArgb(
                        (int)(c1.A + (c2.A - c1.A) * t),
                        (int)(c1.R + (c2.R - c1.R) * t),
                        (int)(c1.G + (c2.G - c1.G) * t),
                        (int)(c1.B + (c2.B - c1.B) * t)
                    );
                }
            }
            
            // Reached only when no adjacent pair brackets the position, for example when the list
            // is not in ascending order. The last colour is returned in that case.
            return stops[stops.Count - 1].Color;
        }

        /// <summary>Dynamic + Calm outdoor-comfort presets, standard-specific (Lawson / LDDC / NEN threshold bands).</summary>
        public static (IEnumerable<PresetCategory> categories, Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool IsDiscrete, float ValueMin, float ValueMax)>> resolver) GetComfortPresets(NumericalBinding comfortStandard, BooleanBinding nenSafetyMode = null)
        {
            IEnumerable<PresetCategory> categories = new[] { PresetCategory.Dynamic, PresetCategory.Calm };
            // The resolver lambda captures the two bindings rather than their current values. Each
            // call therefore reads the standard and safety mode as they stand at that moment, and
            // the same category can yield different lists over time.
            return (categories, cat => {
                // The numeric value is truncated to an int and used as the standard index. Indexes
                // 1 and 2 get their own labels and default stops in GetComfortByCategory, and any
                // other value, 0 included, uses the fallback arm.
                int standardIndex = (int)comfortStandard.CurrentValue;
                // Safety presets are chosen only when the optional toggle exists, is active and
                // the index is 2. A null toggle makes ?. yield null, which is not == true, so the
                // ordinary comfort presets are used.
                bool nenSafety = nenSafetyMode?.Active == true && standardIndex == 2;
                return nenSafety ? GetNenSafetyPresets(cat) : GetComfortByCategory(cat, standardIndex);
            });
        }

        /// <summary>
        /// Builds three equal bands: safe from 0, limited from 1/3 ≈ 0.333 and dangerous from 2/3 ≈
        /// 0.667. The dangerous colour is repeated unlabelled at 1, so the top third stays one
        /// colour.
        /// </summary>
        private static List<GradientStop> SafetyRiskBands(Color safe, Color limited, Color dangerous) =>
            new() { new(0f, safe, "No Risk"), new(1f/3, limited, "Limited Risk"), new(2f/3, dangerous, "Dangerous"), new(1f, dangerous, null) };

        /// <summary>
        /// Safety lists are discrete over 0 to 1. Apart from the Gradients entry, each is a
        /// SafetyRiskBands ramp built from three Color values. Target-typed new() takes its list
        /// type from the method's return type.
        /// </summary>
        private static List<(string, List<GradientStop>, bool, float, float)> GetNenSafetyPresets(PresetCategory category)
        {
            // Any category other than Dynamic or Calm gets an empty list from new().
            return category switch
            {
                PresetCategory.Dynamic => new()
                {
                    ("NEN Safety", Gradients.NEN8100Safety, true, 0f, 1f),
                    ("Blue Amber Red", SafetyRiskBands(Color.FromArgb(55, 119, 177), Color.FromArgb(238, 176, 57), Color.FromArgb(185, 45, 62)), true, 0f, 1f),
                    ("Teal Gold Plum", SafetyRiskBands(Color.FromArgb(44, 143, 135), Color.FromArgb(228, 184, 71), Color.FromArgb(133, 49, 91)), true, 0f, 1f)
                },
                PresetCategory.Calm => new()
                {
                    ("Sage Ochre Clay", SafetyRiskBands(Color.FromArgb(119, 161, 133), Color.FromArgb(205, 172, 102), Color.FromArgb(169, 91, 79)), true, 0f, 1f),
                    ("Slate Sand Rose", SafetyRiskBands(Color.FromArgb(114, 151, 169), Color.FromArgb(208, 184, 133), Color.FromArgb(162, 91, 110)), true, 0f, 1f)
                },
                _ => new()
            };
        }

        /// <summary>
        /// Picks band labels and a default stop list from the standard index, then builds the
        /// Dynamic list through GetComfortDynamicPresets or the Calm list inline. The five Calm
        /// colour sets are the same for every standard; only the labels passed to
        /// CreateComfortGradient change.
        /// </summary>
        private static List<(string, List<GradientStop>, bool, float, float)> GetComfortByCategory(PresetCategory category, int standardIndex)
        {
            // Each label array holds exactly five strings, one per labelled stop in
            // CreateComfortGradient. Index 1 gives the 2.5 to >8 set, index 2 gives percentages,
            // and every other index gives the 4 to >10 set.
            var labels = standardIndex switch
            {
                1 => new[] { "2.5", "4", "6", "8", ">8" },
                2 => new[] { "2.5%", "5%", "10%", "20%", "≥20%" },
                _ => new[] { "4", "6", "8", "10", ">10" }
            };
            // Uses the same index mapping as the labels: 1 selects Gradients.LawsonLDDC, 2 selects
            // Gradients.NEN8100, and anything else selects Gradients.Lawson2001. This list only
            // becomes the first Dynamic entry; the Calm list never uses it.
            var defaultStops = standardIndex switch
            {
                1 => Gradients.LawsonLDDC,
                2 => Gradients.NEN8100,
                _ => Gradients.Lawson2001
            };

            // Calm is built inline from the chosen labels, and unknown categories get an empty
            // list.
            return category switch
            {
                PresetCategory.Dynamic => GetComfortDynamicPresets(labels, defaultStops, standardIndex),
                PresetCategory.Calm => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Lavender", CreateComfortGradient(labels, (148, 138, 172), (172, 158, 175), (195, 188, 182), (202, 175, 168), (185, 142, 142), (148, 98, 105)), true, 0f, 1f),
                    ("Morning Fog", CreateComfortGradient(labels, (138, 158, 178), (162, 178, 188), (192, 192, 188), (208, 198, 178), (192, 168, 158), (158, 125, 128)), true, 0f, 1f),
                    ("Chalk", CreateComfortGradient(labels, (168, 185, 198), (182, 198, 195), (210, 210, 202), (215, 202, 188), (198, 178, 172), (172, 148, 148)), true, 0f, 1f),
                    ("Sandstone", CreateComfortGradient(labels, (155, 148, 118), (178, 168, 135), (205, 198, 168), (212, 185, 155), (192, 152, 125), (155, 105, 82)), true, 0f, 1f),
                    ("Stone Garden", CreateComfortGradient(labels, (122, 142, 132), (152, 168, 148), (188, 192, 172), (198, 182, 162), (178, 148, 135), (142, 108, 98)), true, 0f, 1f)
                },
                _ => new List<(string, List<GradientStop>, bool, float, float)>()
            };
        }

        /// <summary>
        /// Builds the Dynamic comfort list from three parts: a standard entry, an optional spectrum
        /// entry, then nine colour sets shared by every standard. Index 1, and any index other than
        /// 2, ends up with eleven entries, while index 2 ends up with ten.
        /// </summary>
        private static List<(string, List<GradientStop>, bool, float, float)> GetComfortDynamicPresets(string[] labels, List<GradientStop> defaultStops, int standardIndex)
        {
            // The first entry's name follows the same index mapping as its stops; for example,
            // index 2 gives "NEN Standard" together with Gradients.NEN8100.
            var presets = new List<(string, List<GradientStop>, bool, float, float)>
            {
                (standardIndex switch { 1 => "LDDC Standard", 2 => "NEN Standard", _ => "Lawson Standard" }, defaultStops, true, 0f, 1f)
            };

            // Only index 1 gets the LDDC Spectrum entry, labelled with the 2.5 to >8 set.
            if (standardIndex == 1)
            {
                presets.Add(("LDDC Spectrum", CreateComfortGradient(labels,
                    (178, 248, 218), (94, 223, 167), (196, 215, 83), (254, 197, 27), (247, 154, 1), (177, 25, 15)), true, 0f, 1f));
            }
            else if (standardIndex != 2)
            {
                // Lawson Spectrum is added for every index except 1 and 2, the fallback included.
                // Index 2 gets no spectrum entry at all.
                presets.Add(("Lawson Spectrum", CreateComfortGradient(labels,
                    (178, 248, 218), (85, 220, 162), (254, 213, 42), (254, 168, 0), (177, 25, 15), (110, 15, 10)), true, 0f, 1f));
            }

            // AddRange appends the nine shared presets after the standard-specific entries, so
            // their positions in the list shift by one between NEN and the other standards.
            presets.AddRange(new[]
            {
                ("Violet Dusk", CreateComfortGradient(labels, (82, 68, 148), (132, 115, 168), (182, 172, 165), (202, 162, 132), (185, 105, 92), (118, 45, 58)), true, 0f, 1f),
                ("Indigo Flame", CreateComfortGradient(labels, (52, 48, 142), (92, 102, 172), (138, 168, 138), (212, 198, 92), (218, 115, 52), (152, 40, 35)), true, 0f, 1f),
                ("Ocean Depth", CreateComfortGradient(labels, (40, 90, 140), (65, 145, 165), (120, 190, 180), (200, 190, 145), (200, 125, 90), (140, 50, 50)), true, 0f, 1f),
                ("Lagoon", CreateComfortGradient(labels, (35, 78, 148), (28, 138, 162), (48, 172, 108), (165, 202, 68), (225, 175, 45), (195, 105, 30)), true, 0f, 1f),
                ("Nordic Frost", CreateComfortGradient(labels, (85, 138, 170), (132, 175, 180), (188, 198, 185), (205, 172, 142), (178, 112, 98), (118, 52, 58)), true, 0f, 1f),
                ("Warm Contrast", CreateComfortGradient(labels, (55, 130, 120), (95, 175, 140), (190, 210, 150), (230, 185, 110), (210, 115, 75), (150, 42, 42)), true, 0f, 1f),
                ("Reef", CreateComfortGradient(labels, (38, 118, 95), (45, 178, 175), (105, 185, 210), (215, 185, 145), (205, 122, 82), (145, 52, 42)), true, 0f, 1f),
                ("Earth Studio", CreateComfortGradient(labels, (65, 118, 105), (115, 158, 120), (182, 188, 148), (210, 172, 128), (182, 112, 88), (128, 52, 48)), true, 0f, 1f),
                ("Meadow", CreateComfortGradient(labels, (72, 108, 52), (108, 158, 68), (172, 198, 82), (218, 192, 65), (198, 135, 48), (148, 68, 32)), true, 0f, 1f)
            });

            return presets;
        }

        /// <summary>
        /// Builds seven stops at sixths of the 0–1 range. The five labels go on the stops from 0 to
        /// 4/6, the sixth colour sits at 5/6 with the fixed label "Unsafe", and the same colour
        /// closes the ramp at 1 unlabelled. The labels array needs at least five strings, and every
        /// array built in GetComfortByCategory has exactly five. The result is six spans of 1/6
        /// each, the last running from 5/6 to 1.
        /// </summary>
        private static List<GradientStop> CreateComfortGradient(string[] labels,
            (int R, int G, int B) c0, (int R, int G, int B) c1, (int R, int G, int B) c2,
            (int R, int G, int B) c3, (int R, int G, int B) c4, (int R, int G, int B) c5)
        {
            // 0.50f stands in the place of 3/6, so all seven positions are evenly spaced by 1/6 ≈
            // 0.1667.
            return new List<GradientStop>
            {
                new(0.00f, Color.FromArgb(c0.R, c0.G, c0.B), labels[0]),
                new(1f/6, Color.FromArgb(c1.R, c1.G, c1.B), labels[1]),
                new(2f/6, Color.FromArgb(c2.R, c2.G, c2.B), labels[2]),
                new(0.50f, Color.FromArgb(c3.R, c3.G, c3.B), labels[3]),
                new(4f/6, Color.FromArgb(c4.R, c4.G, c4.B), labels[4]),
                new(5f/6, Color.FromArgb(c5.R, c5.G, c5.B), "Unsafe"),
                new(1.00f, Color.FromArgb(c5.R, c5.G, c5.B), null)
            };
        }

        /// <summary>Dynamic + Calm cut-and-fill presets.</summary>
        public static (IEnumerable<PresetCategory> categories, Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool IsDiscrete, float ValueMin, float ValueMax)>> resolver) GetCutFillPresets()
        {
            IEnumerable<PresetCategory> categories = new[] { PresetCategory.Dynamic, PresetCategory.Calm };
            // The resolver is GetCutFillByCategory.
            return (categories, GetCutFillByCategory);
        }

        /// <summary>
        /// Cut-and-fill presets are continuous over -2 to 2. Apart from the Gradients entry, each
        /// is a seven-colour CreateCutFillGradient ramp whose middle colour c3 falls on the value
        /// 0.
        /// </summary>
        private static List<(string, List<GradientStop>, bool, float, float)> GetCutFillByCategory(PresetCategory category)
        {
            // Unknown categories get an empty list.
            return category switch
            {
                PresetCategory.Dynamic => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Cut & Fill", Gradients.CutFill, false, -2f, 2f),
                    ("Coral Reef", CreateCutFillGradient(
                        c0: (235, 50, 35), c1: (245, 120, 90), c2: (252, 195, 180),
                        c3: (255, 255, 255), c4: (170, 200, 250), c5: (70, 130, 240), c6: (25, 60, 210)
                    ), false, -2f, 2f),
                    ("Royal Gold", CreateCutFillGradient(
                        c0: (210, 150, 0), c1: (235, 190, 60), c2: (250, 228, 160),
                        c3: (255, 255, 255), c4: (190, 180, 235), c5: (120, 90, 200), c6: (65, 40, 160)
                    ), false, -2f, 2f),
                    ("Acid Pop", CreateCutFillGradient(
                        c0: (100, 200, 0), c1: (150, 220, 60), c2: (210, 240, 170),
                        c3: (255, 255, 255), c4: (245, 185, 230), c5: (220, 80, 180), c6: (170, 20, 140)
                    ), false, -2f, 2f),
                    ("Earthwork", CreateCutFillGradient(
                        c0: (139, 69, 19), c1: (195, 133, 80), c2: (235, 215, 185),
                        c3: (255, 255, 255), c4: (185, 225, 215), c5: (70, 170, 155), c6: (20, 120, 110)
                    ), false, -2f, 2f),
                    ("Signal", CreateCutFillGradient(
                        c0: (180, 20, 30), c1: (215, 80, 70), c2: (240, 170, 165),
                        c3: (252, 252, 252), c4: (165, 220, 175), c5: (60, 170, 85), c6: (20, 120, 50)
                    ), false, -2f, 2f),
                    ("Regal", CreateCutFillGradient(
                        c0: (200, 160, 30), c1: (185, 160, 75), c2: (165, 155, 120),
                        c3: (145, 145, 145), c4: (130, 120, 160), c5: (105, 75, 175), c6: (75, 30, 185)
                    ), false, -2f, 2f),
                    ("Foundry", CreateCutFillGradient(
                        c0: (230, 110, 30), c1: (200, 130, 70), c2: (175, 150, 125),
                        c3: (148, 148, 148), c4: (120, 140, 165), c5: (70, 115, 180), c6: (30, 80, 165)
                    ), false, -2f, 2f),
                    ("Kiln", CreateCutFillGradient(
                        c0: (195, 60, 25), c1: (195, 110, 70), c2: (185, 150, 130),
                        c3: (160, 160, 160), c4: (125, 155, 180), c5: (70, 135, 195), c6: (30, 100, 195)
                    ), false, -2f, 2f),
                    ("Lagoon", CreateCutFillGradient(
                        c0: (230, 100, 80), c1: (225, 150, 130), c2: (210, 190, 185),
                        c3: (195, 195, 195), c4: (165, 195, 200), c5: (90, 165, 175), c6: (30, 130, 145)
                    ), false, -2f, 2f)
                },
                PresetCategory.Calm => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Soft", CreateCutFillGradient(
                        c0: (185, 115, 125), c1: (205, 160, 165), c2: (232, 218, 218),
                        c3: (248, 248, 248), c4: (218, 222, 238), c5: (160, 178, 215), c6: (118, 140, 195)
                    ), false, -2f, 2f),
                    ("Dune", CreateCutFillGradient(
                        c0: (190, 150, 100), c1: (215, 185, 145), c2: (240, 225, 205),
                        c3: (250, 250, 250), c4: (210, 230, 215), c5: (160, 200, 175), c6: (110, 165, 140)
                    ), false, -2f, 2f),
                    ("Clay", CreateCutFillGradient(
                        c0: (175, 95, 70), c1: (200, 145, 120), c2: (230, 205, 195),
                        c3: (248, 248, 248), c4: (195, 215, 235), c5: (140, 180, 215), c6: (95, 145, 195)
                    ), false, -2f, 2f),
                    ("Stone", CreateCutFillGradient(
                        c0: (170, 135, 110), c1: (190, 165, 145), c2: (210, 200, 190),
                        c3: (185, 185, 185), c4: (175, 185, 195), c5: (145, 160, 182), c6: (115, 135, 162)
                    ), false, -2f, 2f),
                    ("Quarry", CreateCutFillGradient(
                        c0: (165, 125, 55), c1: (160, 145, 105), c2: (160, 155, 140),
                        c3: (155, 155, 155), c4: (140, 150, 160), c5: (110, 130, 155), c6: (75, 105, 145)
                    ), false, -2f, 2f),
                    ("Patina", CreateCutFillGradient(
                        c0: (175, 120, 90), c1: (195, 160, 135), c2: (225, 215, 200),
                        c3: (245, 245, 242), c4: (205, 222, 220), c5: (145, 190, 185), c6: (95, 155, 150)
                    ), false, -2f, 2f),
                    ("Dusk", CreateCutFillGradient(
                        c0: (165, 105, 110), c1: (175, 140, 140), c2: (190, 175, 172),
                        c3: (178, 178, 178), c4: (168, 180, 172), c5: (130, 165, 140), c6: (95, 145, 110)
                    ), false, -2f, 2f)
                },
                _ => new List<(string, List<GradientStop>, bool, float, float)>()
            };
        }

        /// <summary>
        /// Builds seven unlabelled stops at 0, 0.2, 0.4, 0.5, 0.6, 0.8 and 1.0, symmetric about
        /// 0.5. On the -2 to 2 range they mark -2, -1.2, -0.4, 0, 0.4, 1.2 and 2, so the spans next
        /// to zero are 0.4 wide and the outer ones 0.8.
        /// </summary>
        private static List<GradientStop> CreateCutFillGradient(
            (int R, int G, int B) c0, (int R, int G, int B) c1, (int R, int G, int B) c2,
            (int R, int G, int B) c3, (int R, int G, int B) c4, (int R, int G, int B) c5,
            (int R, int G, int B) c6)
        {
            return new List<GradientStop>
            {
                new GradientStop(0.00f, Color.FromArgb(c0.R, c0.G, c0.B), null),
                new GradientStop(0.20f, Color.FromArgb(c1.R, c1.G, c1.B), null),
                new GradientStop(0.40f, Color.FromArgb(c2.R, c2.G, c2.B), null),
                new GradientStop(0.50f, Color.FromArgb(c3.R, c3.G, c3.B), null),
                new GradientStop(0.60f, Color.FromArgb(c4.R, c4.G, c4.B), null),
                new GradientStop(0.80f, Color.FromArgb(c5.R, c5.G, c5.B), null),
                new GradientStop(1.00f, Color.FromArgb(c6.R, c6.G, c6.B), null)
            };
        }

        /// <summary>
        /// Because this is an expression-bodied property, every read calls ElevationRamp again and
        /// returns a new list of new stops. Six colours give positions 0, 0.2, 0.4, 0.6, 0.8 and 1.
        /// </summary>
        public static List<GradientStop> TerrainElevationStops => ElevationRamp(
            0x164E63, 0x389778, 0xA4BA72, 0xDCCB95, 0x9C785B, 0xF4F2E9);

        /// <summary>
        /// This property is also rebuilt on every read. GentleSlopeBands rewrites the positions of
        /// the list it gets from here, and since each read creates new stops, the Slope classes
        /// entry, built from a separate read, keeps its own positions. Six colours become seven
        /// stops through SlopeBands.
        /// </summary>
        public static List<GradientStop> TerrainSlopeStops => SlopeBands(
            0x30A35F, 0x99CB5E, 0xF6DE56, 0xF59C41, 0xDA493A, 0x8B3666);

        public static (IEnumerable<PresetCategory> categories, Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool IsDiscrete, float ValueMin, float ValueMax)>> resolver) GetTerrainElevationPresets()
        {
            IEnumerable<PresetCategory> categories = new[] { PresetCategory.Dynamic, PresetCategory.Calm };
            // Pairs the Dynamic and Calm categories with the elevation resolver.
            return (categories, GetTerrainElevationByCategory);
        }

        public static (IEnumerable<PresetCategory> categories, Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool IsDiscrete, float ValueMin, float ValueMax)>> resolver) GetTerrainSlopePresets()
        {
            IEnumerable<PresetCategory> categories = new[] { PresetCategory.Dynamic, PresetCategory.Calm };
            // Pairs the same two categories with the slope resolver.
            return (categories, GetTerrainSlopeByCategory);
        }

        /// <summary>
        /// Elevation entries are continuous over 0 to 1. Terrain uses the six-colour
        /// TerrainElevationStops, and the other entries pass five colours, which land at the
        /// quarters.
        /// </summary>
        private static List<(string, List<GradientStop>, bool, float, float)> GetTerrainElevationByCategory(PresetCategory category)
        {
            // Unknown categories get an empty list.
            return category switch
            {
                PresetCategory.Dynamic => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Terrain", TerrainElevationStops, false, 0f, 1f),
                    ("Alpine", ElevationRamp(0x143D59, 0x247B78, 0x8DB580, 0xD8D5A5, 0xFFFFFF), false, 0f, 1f),
                    ("Highlands", ElevationRamp(0x174F35, 0x58A65C, 0xD8C863, 0xA46A3F, 0xF7E9CF), false, 0f, 1f),
                    ("Canyon", ElevationRamp(0x48234D, 0xA34354, 0xE48254, 0xF2C078, 0xFFF1CA), false, 0f, 1f),
                    ("Coastal", ElevationRamp(0x123E73, 0x258C9D, 0x70C4A1, 0xD9DF87, 0xFFF1B2), false, 0f, 1f),
                    ("Volcanic", ElevationRamp(0x231B43, 0x702D70, 0xC84C54, 0xF39158, 0xFFE6A6), false, 0f, 1f)
                },
                PresetCategory.Calm => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Soft relief", ElevationRamp(0x667C69, 0xA1B19A, 0xCEC6A8, 0xE1D6C1, 0xFAF5E9), false, 0f, 1f),
                    ("Limestone", ElevationRamp(0x65696B, 0xA09E91, 0xC8BFA6, 0xE6DDC7, 0xFAF6E8), false, 0f, 1f),
                    ("Misty peaks", ElevationRamp(0x576F84, 0x8DA8B5, 0xB5C9CC, 0xDDE4DD, 0xF5F6EF), false, 0f, 1f),
                    ("Heather", ElevationRamp(0x6C627A, 0xA08FAD, 0xC3B5C0, 0xDED2CE, 0xF5EEE5), false, 0f, 1f),
                    ("Sand dunes", ElevationRamp(0x8C735A, 0xB49A78, 0xD3BB94, 0xEAD9BA, 0xFCF3DD), false, 0f, 1f),
                    ("Relief grayscale", ElevationRamp(0x45494C, 0x777D80, 0xA8AFB1, 0xD3D8D8, 0xF6F7F5), false, 0f, 1f)
                },
                _ => new List<(string, List<GradientStop>, bool, float, float)>()
            };
        }

        /// <summary>
        /// Slope entries are discrete over 0 to 90 degrees, with colour bands starting at 0, 5, 15,
        /// 30, 45 and 60 from SlopeBands. Gentle slopes alone uses the 0 to 15 range with its own
        /// breakpoints.
        /// </summary>
        private static List<(string, List<GradientStop>, bool, float, float)> GetTerrainSlopeByCategory(PresetCategory category)
        {
            // Unknown categories get an empty list.
            return category switch
            {
                PresetCategory.Dynamic => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Slope classes", TerrainSlopeStops, true, 0f, 90f),
                    ("Amber slopes", SlopeBands(0xFEF0B0, 0xF6CE67, 0xEF9F36, 0xDE672F, 0xAF3B30, 0x682A3C), true, 0f, 90f),
                    ("Steep terrain", SlopeBands(0x261C48, 0x642767, 0xA9366B, 0xDE5A57, 0xF69C63, 0xFCE4AA), true, 0f, 90f),
                    ("Ocean slopes", SlopeBands(0xD7F4D5, 0x91D4BB, 0x48B4AA, 0x21858E, 0x225C7E, 0x25365A), true, 0f, 90f),
                    ("Violet slopes", SlopeBands(0xF2DFF3, 0xCEABD8, 0xA275C3, 0x8150AA, 0x653581, 0x402354), true, 0f, 90f),
                    ("Gentle slopes", GentleSlopeBands(), true, 0f, 15f)
                },
                PresetCategory.Calm => new List<(string, List<GradientStop>, bool, float, float)>
                {
                    ("Sage slopes", SlopeBands(0xE8EDDB, 0xCEDBC1, 0xADCAA8, 0x8DAC8D, 0x6D8D73, 0x4B6D59), true, 0f, 90f),
                    ("Sandstone slopes", SlopeBands(0xF3EBDD, 0xE0CFB8, 0xCBB292, 0xB29578, 0x927760, 0x6F594D), true, 0f, 90f),
                    ("Slate slopes", SlopeBands(0xE5EBEF, 0xC8D5DF, 0xA7BDCD, 0x8B9FB5, 0x6C819C, 0x4C647E), true, 0f, 90f),
                    ("Mist slopes", SlopeBands(0xEBF2EE, 0xCEDFDA, 0xAAC9C4, 0x8CB0AE, 0x739594, 0x567577), true, 0f, 90f),
                    ("Lavender slopes", SlopeBands(0xF1EAF0, 0xDACEDC, 0xC2B1C7, 0xA590AE, 0x8B7597, 0x705C7F), true, 0f, 90f),
                    ("Slope grayscale", SlopeBands(0xEEEEEC, 0xD2D5D3, 0xB2B8B6, 0x919A98, 0x6D7977, 0x475351), true, 0f, 90f)
                },
                _ => new List<(string, List<GradientStop>, bool, float, float)>()
            };
        }

        /// <summary>
        /// Spreads packed RGB integers evenly at i/(n-1), with null labels. OR-ing in 0xFF000000
        /// sets full alpha, and unchecked lets that unsigned constant be cast to int for
        /// Color.FromArgb(int), which reads the value as ARGB.
        /// </summary>
        private static List<GradientStop> ElevationRamp(params int[] colors) =>
            colors.Select((rgb, i) => new GradientStop((float)i / (colors.Length - 1), Color.FromArgb(unchecked((int)0xFF000000 | rgb)), null)).ToList();

        /// <summary>
        /// Turns packed colours into banded slope stops: colour i goes to positions[i], and the
        /// last colour is repeated at 1 so the final band reaches the end unchanged.
        /// </summary>
        private static List<GradientStop> SlopeBands(params int[] colors)
        {
            // The breakpoints are slope angles divided by the 90-degree maximum; for example,
            // 30/90 ≈ 0.333. There are six positions, so at most six colours can be placed, and
            // every caller here passes exactly six.
            var positions = new[] { 0f, 5f / 90f, 15f / 90f, 30f / 90f, 45f / 90f, 60f / 90f };
            // The same OR with 0xFF000000 as in ElevationRamp makes each colour opaque.
            var stops = colors.Select((rgb, i) => new GradientStop(positions[i], Color.FromArgb(unchecked((int)0xFF000000 | rgb)), null)).ToList();
            // stops[^1] is the last colour stop, so the closing stop at 1 copies its colour, and
            // with six colours the band from 60 to 90 degrees is one colour.
            stops.Add(new GradientStop(1f, stops[^1].Color, null));
            return stops;
        }

        /// <summary>
        /// Reuses the Slope classes colours with positions remapped for a 0 to 15 degree range.
        /// </summary>
        private static List<GradientStop> GentleSlopeBands()
        {
            // Reads TerrainSlopeStops, which builds a fresh seven-stop list, so the position
            // changes below affect only this preset's stops.
            var stops = TerrainSlopeStops;
            // Seven breakpoints in degrees for seven stops. Divided by 15 they give positions 0,
            // 0.067, 0.2, 0.333, 0.533, 0.8 and 1, so on the 0 to 15 range the bands start at 0,
            // 1, 3, 5, 8 and 12 degrees.
            float[] positions = { 0f, 1f, 3f, 5f, 8f, 12f, 15f };
            // Changes the stops in place. positions[i] lines up with stop i because SlopeBands
            // with six colours yields exactly seven stops.
            for (int i = 0; i < stops.Count; i++) stops[i].Position = positions[i] / 15f;
            // The returned list keeps the Slope classes colours, and its last stop, at 1, repeats
            // the sixth colour.
            return stops;
        }
    }
}
