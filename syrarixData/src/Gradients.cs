/*
 * Holds a fixed palette of named colour ramps, each a List of GradientStop entries that pair a
 * position in the range 0 to 1 with a colour and, for some ramps, a text label passed as a third
 * argument. Every list starts at position 0, ends at position 1 and gives its stops in ascending
 * order. All colours come from the three-argument Color.FromArgb, so each one has alpha 255 and is
 * fully opaque. The class has no methods; callers read the public static fields directly.
 */
using System.Collections.Generic;
using System.Drawing;

namespace syrarix.Data
{
    /// <summary>
    /// Static field initialisers run in textual order the first time the class is touched, so each
    /// list is built once and then shared. The fields are ordinary mutable lists and not readonly,
    /// so reassigning a field or adding, removing or editing a stop changes the ramp that every
    /// later reader sees.
    /// </summary>
    public static class Gradients
    {
        /// <summary>
        /// Three stops with the middle colour at exactly 0.5, so the two halves of the range each
        /// span one colour pair.
        /// </summary>
        public static List<GradientStop> Rastafari = new List<GradientStop>() { new GradientStop(0, Color.FromArgb(30, 150, 0)), new GradientStop(0.5f, Color.FromArgb(255, 242, 0)), new GradientStop(1, Color.FromArgb(255, 0, 0)) };
        public static List<GradientStop> Sand = new List<GradientStop>() { new GradientStop(0, Color.FromArgb(138, 35, 135)), new GradientStop(0.5f, Color.FromArgb(233, 64, 87)), new GradientStop(1, Color.FromArgb(242, 113, 33)) };
        /// <summary>
        /// A two-stop ramp, so the whole 0 to 1 range lies between a single pair of colours.
        /// </summary>
        public static List<GradientStop> Sea = new List<GradientStop>() { new GradientStop(0, Color.FromArgb(33, 147, 176)), new GradientStop(1, Color.FromArgb(109, 213, 237)) };
        /// <summary>
        /// Two stops only, like Sea above. The endpoint colours differ in all three channels.
        /// </summary>
        public static List<GradientStop> Summer = new List<GradientStop>() { new GradientStop(0, Color.FromArgb(34, 193, 195)), new GradientStop(1, Color.FromArgb(253, 187, 45)) };
        /// <summary>
        /// Six stops spaced 0.2 apart, giving five equal bands. Each band covers a fifth of the
        /// range between neighbouring colours.
        /// </summary>
        public static List<GradientStop> CalmOcean = new List<GradientStop>() {
        new GradientStop(0, Color.FromArgb(109, 165, 208)),
        new GradientStop(0.2f, Color.FromArgb(202, 202, 139)),
        new GradientStop(0.4f, Color.FromArgb(197, 178, 140)),
        new GradientStop(0.6f, Color.FromArgb(143, 99, 94)),
        new GradientStop(0.8f, Color.FromArgb(127, 147, 146)),
        new GradientStop(1, Color.FromArgb(253, 253, 255)) };
        /// <summary>
        /// The inner stops sit at 0.33 and 0.66, close to thirds but not exact: the last band runs
        /// from 0.66 to 1 and is 0.34 wide.
        /// </summary>
        public static List<GradientStop> SpringFlowers = new List<GradientStop>() {
        new GradientStop(0, Color.FromArgb(117, 184, 150)),
        new GradientStop(0.33f, Color.FromArgb(109, 198, 211)),
        new GradientStop(0.66f, Color.FromArgb(251, 230, 145)),
        new GradientStop(1, Color.FromArgb(218, 156, 118)) };
        /// <summary>
        /// Five stops at quarter steps, giving four equal bands.
        /// </summary>
        public static List<GradientStop> Fresh = new List<GradientStop>() {
        new GradientStop(0, Color.FromArgb(10, 166, 78)),
        new GradientStop(0.25f, Color.FromArgb(127, 191, 70)),
        new GradientStop(0.5f, Color.FromArgb(203, 222, 112)),
        new GradientStop(0.75f, Color.FromArgb(170, 214, 159)),
        new GradientStop(1, Color.FromArgb(190, 225, 233)) };
        /// <summary>
        /// Also five stops at quarter steps. The second through fifth stops move from blue through
        /// green and yellow to red in channel order.
        /// </summary>
        public static List<GradientStop> WindVelocity = new List<GradientStop>() {
        new GradientStop(0, Color.FromArgb(56, 84, 165)),
        new GradientStop(0.25f, Color.FromArgb(78, 201, 237)),
        new GradientStop(0.5f, Color.FromArgb(105, 189, 69)),
        new GradientStop(0.75f, Color.FromArgb(246, 238, 37)),
        new GradientStop(1, Color.FromArgb(237, 28, 36)) };
        /// <summary>
        /// Plain black at 0 and plain white at 1. All three channels equal 0 at one end and 255 at
        /// the other, so every point between them has equal channels.
        /// </summary>
        public static List<GradientStop> BlackWhite = new List<GradientStop>() {
        new GradientStop(0, Color.FromArgb(0, 0, 0)),
        new GradientStop(1, Color.FromArgb(255, 255, 255)) };
        /// <summary>
        /// Six stops at fifths. The red channel rises at every stop except the last, where it drops
        /// from 253 to 252.
        /// </summary>
        public static List<GradientStop> Magma = new List<GradientStop>() {
        new GradientStop(0, Color.FromArgb(10, 10, 25)),
        new GradientStop(0.2f, Color.FromArgb(57, 15, 110)),
        new GradientStop(0.4f, Color.FromArgb(137, 40, 129)),
        new GradientStop(0.6f, Color.FromArgb(217, 70, 107)),
        new GradientStop(0.8f, Color.FromArgb(253, 152, 105)),
        new GradientStop(1, Color.FromArgb(252, 253, 191)) };
        /// <summary>
        /// Five stops at quarter steps, with the lightest colour (250, 250, 255) in the middle at
        /// 0.5.
        /// </summary>
        public static List<GradientStop> RedPoppy = new List<GradientStop>() {
        new GradientStop(0, Color.FromArgb(64, 64, 70)),
        new GradientStop(0.25f, Color.FromArgb(186, 186, 192)),
        new GradientStop(0.5f, Color.FromArgb(250, 250, 255)),
        new GradientStop(0.75f, Color.FromArgb(244, 165, 130)),
        new GradientStop(1, Color.FromArgb(202, 0, 32)) };
        /// <summary>
        /// Five stops at quarter steps with a near-white (245, 245, 245) at 0.5 between a brown end
        /// and a teal end.
        /// </summary>
        public static List<GradientStop> Autumn = new List<GradientStop>() {
        new GradientStop(0, Color.FromArgb(166, 97, 26)),
        new GradientStop(0.25f, Color.FromArgb(233, 194, 125)),
        new GradientStop(0.5f, Color.FromArgb(245, 245, 245)),
        new GradientStop(0.75f, Color.FromArgb(128, 205, 193)),
        new GradientStop(1, Color.FromArgb(1, 133, 113)) };
        /// <summary>
        /// Eight stops at sevenths, written as 1f/7f through 6f/7f so the float division gives the
        /// positions. For example, 3f/7f is about 0.4286, which leaves seven bands of equal width.
        /// </summary>
        public static List<GradientStop> Aspect = new List<GradientStop>() {
        new GradientStop(0,Color.FromArgb(133, 214, 0)),
        new GradientStop(1f/7f,Color.FromArgb(0, 171, 69)),
        new GradientStop(2f/7f,Color.FromArgb(0, 105, 191)),
        new GradientStop(3f/7f,Color.FromArgb(107, 0, 163)),
        new GradientStop(4f/7f,Color.FromArgb(201, 0, 156)),
        new GradientStop(5f/7f,Color.FromArgb(255, 84, 105)),
        new GradientStop(6f/7f,Color.FromArgb(255, 171, 71)),
        new GradientStop(1,Color.FromArgb(245, 250, 0))
        };
         /// <summary>
         /// Twelve stops at elevenths (1f/11f is about 0.0909), so the range splits into eleven
         /// equal bands. The red channel rises at every step, from 100 to 255.
         /// </summary>
         public static List<GradientStop> Tangerine= new List<GradientStop>() {
         new GradientStop(0,Color.FromArgb(100, 60, 40)),
         new GradientStop(1f/11f,Color.FromArgb(124, 72, 43)),
         new GradientStop(2f/11f,Color.FromArgb(148, 84, 46)),
         new GradientStop(3f/11f,Color.FromArgb(172, 96, 49)),
         new GradientStop(4f/11f,Color.FromArgb(180, 100, 50)),
         new GradientStop(5f/11f,Color.FromArgb(203, 125, 56)),
         new GradientStop(6f/11f,Color.FromArgb(226, 150, 63)),
         new GradientStop(7f/11f,Color.FromArgb(250, 175, 70)),
         new GradientStop(8f/11f,Color.FromArgb(251, 196, 108)),
         new GradientStop(9f/11f,Color.FromArgb(253, 217, 147)),
         new GradientStop(10f/11f,Color.FromArgb(254, 237, 185)),
         new GradientStop(1,Color.FromArgb(255, 245, 200))
         };
        /// <summary>
        /// Twelve stops at elevenths, like Tangerine. Green peaks at 5/11 with (225, 225, 173) and
        /// then falls toward the red end.
        /// </summary>
        public static List<GradientStop> StrawberryFields = new List<GradientStop>() {
        new GradientStop(0,Color.FromArgb(49, 179, 75)),
        new GradientStop(1f/11f,Color.FromArgb(83, 183, 87)),
        new GradientStop(2f/11f,Color.FromArgb(116, 189, 101)),
        new GradientStop(3f/11f,Color.FromArgb(145, 199, 122)),
        new GradientStop(4f/11f,Color.FromArgb(180, 211, 145)),
        new GradientStop(5f/11f,Color.FromArgb(225, 225, 173)),
        new GradientStop(6f/11f,Color.FromArgb(247, 211, 169)),
        new GradientStop(7f/11f,Color.FromArgb(245, 168, 134)),
        new GradientStop(8f/11f,Color.FromArgb(244, 127, 106)),
        new GradientStop(9f/11f,Color.FromArgb(244, 88, 81)),
        new GradientStop(10f/11f,Color.FromArgb(243, 56, 58)),
        new GradientStop(1,Color.FromArgb(242, 27, 36))
        };
        /// <summary>
        /// Twelve stops at elevenths. The palest yellows cluster at 4/11 and 5/11, between a blue
        /// start and a red end.
        /// </summary>
        public static List<GradientStop> SunnyAfternoon = new List<GradientStop>() {
        new GradientStop(0,Color.FromArgb(128, 196, 220)),
        new GradientStop(1f/11f,Color.FromArgb(142, 203, 224)),
        new GradientStop(2f/11f,Color.FromArgb(156, 210, 228)),
        new GradientStop(3f/11f,Color.FromArgb(194, 227, 225)),
        new GradientStop(4f/11f,Color.FromArgb(246, 251, 207)),
        new GradientStop(5f/11f,Color.FromArgb(252, 251, 192)),
        new GradientStop(6f/11f,Color.FromArgb(247, 244, 179)),
        new GradientStop(7f/11f,Color.FromArgb(246, 222, 164)),
        new GradientStop(8f/11f,Color.FromArgb(249, 169, 155)),
        new GradientStop(9f/11f,Color.FromArgb(255, 139, 133)),
        new GradientStop(10f/11f,Color.FromArgb(255, 120, 119)),
        new GradientStop(1,Color.FromArgb(255, 98, 98))
        };
        /// <summary>
        /// Twelve stops at elevenths. Every colour stays very light: no channel falls below 172.
        /// Neighbouring stops therefore differ by only a few units per channel.
        /// </summary>
        public static List<GradientStop> TuttiFrutti = new List<GradientStop>() {
        new GradientStop(0,Color.FromArgb(224, 255, 187)),
        new GradientStop(1f/11f,Color.FromArgb(235, 255, 186)),
        new GradientStop(2f/11f,Color.FromArgb(247, 255, 186)),
        new GradientStop(3f/11f,Color.FromArgb(255, 253, 185)),
        new GradientStop(4f/11f,Color.FromArgb(255, 245, 184)),
        new GradientStop(5f/11f,Color.FromArgb(255, 238, 183)),
        new GradientStop(6f/11f,Color.FromArgb(255, 231, 182)),
        new GradientStop(7f/11f,Color.FromArgb(255, 226, 181)),
        new GradientStop(8f/11f,Color.FromArgb(255, 221, 179)),
        new GradientStop(9f/11f,Color.FromArgb(254, 207, 180)),
        new GradientStop(10f/11f,Color.FromArgb(252, 189, 182)),
        new GradientStop(1,Color.FromArgb(250, 172, 183))
        };
        /// <summary>
        /// Twelve stops at elevenths. The ramp ends at pure white (255, 255, 255) at position 1.
        /// </summary>
        public static List<GradientStop> Sunlight = new List<GradientStop>() {
        new GradientStop(0,Color.FromArgb(95, 122, 146)),
        new GradientStop(1f/11f,Color.FromArgb(115, 144, 130)),
        new GradientStop(2f/11f,Color.FromArgb(132, 165, 115)),
        new GradientStop(3f/11f,Color.FromArgb(148, 187, 99)),
        new GradientStop(4f/11f,Color.FromArgb(165, 207, 84)),
        new GradientStop(5f/11f,Color.FromArgb(191, 211, 82)),
        new GradientStop(6f/11f,Color.FromArgb(217, 211, 87)),
        new GradientStop(7f/11f,Color.FromArgb(242, 211, 87)),
        new GradientStop(8f/11f,Color.FromArgb(254, 218, 111)),
        new GradientStop(9f/11f,Color.FromArgb(252, 235, 157)),
        new GradientStop(10f/11f,Color.FromArgb(253, 250, 206)),
        new GradientStop(1,Color.FromArgb(255, 255, 255))
        };
        /// <summary>
        /// The positions are uneven (0, 0.05, 0.15, 0.27, 0.40, 1). The first five stops carry a
        /// label equal to position times 100, for example "27" at 0.27. The final stop at 1 has no
        /// label, and its band takes up the last 60 percent of the range.
        /// </summary>
        public static List<GradientStop> DaylightVsc = new List<GradientStop>() { new GradientStop(0,Color.FromArgb(78, 58, 91),"0"), 
        new GradientStop(0.05f,Color.FromArgb(151, 91, 104),"5"),
        new GradientStop(0.15f,Color.FromArgb(215, 142, 101),"15"),
        new GradientStop(0.27f,Color.FromArgb(235, 204, 111),"27"),
        new GradientStop(0.40f,Color.FromArgb(126, 179, 135),"40"),
        new GradientStop(1, Color.FromArgb(126, 185, 210)) };
        /// <summary>
        /// Uses the same positions and labels as DaylightVsc, so the two ramps can be swapped
        /// without moving any stop. Only the colours change, to more saturated values.
        /// </summary>
        public static List<GradientStop> DaylightVscSaturated = new List<GradientStop>() { new GradientStop(0,Color.FromArgb(82, 22, 92),"0"),
        new GradientStop(0.05f,Color.FromArgb(191, 43, 71),"5"),
        new GradientStop(0.15f,Color.FromArgb(239, 111, 42),"15"),
        new GradientStop(0.27f,Color.FromArgb(255, 208, 45),"27"),
        new GradientStop(0.40f,Color.FromArgb(62, 185, 83),"40"),
        new GradientStop(1, Color.FromArgb(45, 180, 225)) };
        /// <summary>
        /// Each label equals the position times 10: "1" at 0.1, "2" at 0.2, "5" at 0.5 and "10" at
        /// 1. Half of the range lies in the single band between 0.5 and 1.
        /// </summary>
        public static List<GradientStop> DaylightFactor = new List<GradientStop>() { new GradientStop(0,Color.FromArgb(59, 54, 117),"0"),
        new GradientStop(0.1f,Color.FromArgb(54, 103, 164),"1"),
        new GradientStop(0.2f,Color.FromArgb(48, 151, 169),"2"),
        new GradientStop(0.5f,Color.FromArgb(114, 197, 126),"5"),
        new GradientStop(1,Color.FromArgb(249, 239, 119),"10") };
        /// <summary>
        /// Five stops at quarter steps, each labelled with its position times 100, from "0" to
        /// "100".
        /// </summary>
        public static List<GradientStop> SpatialDaylightAutonomy = new List<GradientStop>() { new GradientStop(0,Color.FromArgb(64, 62, 118), "0"),
        new GradientStop(0.25f,Color.FromArgb(52, 119, 169), "25"),
        new GradientStop(0.5f,Color.FromArgb(70, 178, 172), "50"),
        new GradientStop(0.75f,Color.FromArgb(156, 217, 139), "75"),
        new GradientStop(1, Color.FromArgb(249, 243, 149), "100") };
        /// <summary>
        /// The stops at 0.5 and 1 share the same colour, so the upper half of the range is one flat
        /// colour. Only the lower half blends from the "Fail" colour to the "Pass" colour. The end
        /// stop has no label.
        /// </summary>
        public static List<GradientStop> SpatialDaylightAutonomyPassFail = new List<GradientStop>() { new GradientStop(0, Color.FromArgb(166, 70, 92), "Fail"),
        new GradientStop(0.5f, Color.FromArgb(63, 189, 119), "Pass"),
        new GradientStop(1, Color.FromArgb(63, 189, 119)) };
        /// <summary>
        /// Uneven positions (0.17, 0.36, 0.53, 0.76) and no labels.
        /// </summary>
        public static List<GradientStop> Lawson1978 = new List<GradientStop>() { new GradientStop(0,Color.FromArgb(65, 112, 183)),
        new GradientStop(0.17f,Color.FromArgb(78, 201, 237)),
        new GradientStop(0.36f,Color.FromArgb(111, 200, 182)),
        new GradientStop(0.53f,Color.FromArgb(179, 211, 54)),
        new GradientStop(0.76f,Color.FromArgb(248, 153, 32)),
        new GradientStop(1, Color.FromArgb(213, 44, 41)) };
        /// <summary>
        /// Seven stops at sixths: 0.16666667 and 0.33333334 are 1/6 and 1/3 written out as float
        /// literals, and 2f/3f and 5f/6f are computed. The stops at 5/6 and 1 share one colour, so
        /// the top band is flat behind the "Unsafe" label. The end stop has no label.
        /// </summary>
        public static List<GradientStop> Lawson2001 = new List<GradientStop>() { new GradientStop(0,Color.FromArgb(65, 112, 183),"4"),
        new GradientStop(0.16666667f,Color.FromArgb(78, 201, 237),"6"),
        new GradientStop(0.33333334f,Color.FromArgb(111, 200, 182),"8"),
        new GradientStop(0.5f,Color.FromArgb(240, 234, 27),"10"),
        new GradientStop(2f/3f,Color.FromArgb(248, 153, 32),">10"),
        new GradientStop(5f/6f,Color.FromArgb(213, 44, 41),"Unsafe"),
        new GradientStop(1, Color.FromArgb(213, 44, 41)) };
        /// <summary>
        /// Same sixth positions as Lawson2001, with the same two flat top stops and unlabelled end
        /// stop, but different labels starting at "2.5" and different colours.
        /// </summary>
        public static List<GradientStop> LawsonLDDC = new List<GradientStop>() { new GradientStop(0,Color.FromArgb(44, 123, 182),"2.5"),
        new GradientStop(0.16666667f,Color.FromArgb(77, 175, 213),"4"),
        new GradientStop(0.33333334f,Color.FromArgb(128, 205, 193),"6"),
        new GradientStop(0.5f,Color.FromArgb(219, 218, 76),"8"),
        new GradientStop(2f/3f,Color.FromArgb(237, 139, 47),">8"),
        new GradientStop(5f/6f,Color.FromArgb(197, 36, 36),"Unsafe"),
        new GradientStop(1, Color.FromArgb(197, 36, 36)) };
        /// <summary>
        /// Same sixth positions as the two Lawson ramps. The labels are percentages, and the fifth
        /// label uses the "≥" character, so any code that renders or stores it must handle
        /// non-ASCII text. The stops at 5/6 and 1 share one colour.
        /// </summary>
        public static List<GradientStop> NEN8100 = new List<GradientStop>() { new GradientStop(0, Color.FromArgb(80, 158, 135), "2.5%"),
        new GradientStop(0.16666667f, Color.FromArgb(145, 192, 140), "5%"),
        new GradientStop(0.33333334f, Color.FromArgb(222, 212, 155), "10%"),
        new GradientStop(0.5f, Color.FromArgb(218, 165, 115), "20%"),
        new GradientStop(2f/3f, Color.FromArgb(188, 90, 80), "≥20%"),
        new GradientStop(5f/6f, Color.FromArgb(125, 42, 50), "Unsafe"),
        new GradientStop(1, Color.FromArgb(125, 42, 50))
        };
        /// <summary>
        /// Four stops at thirds, written as 0f, 1f/3f, 2f/3f and 1. The stops at 2/3 and 1 share
        /// one colour, so the "Dangerous" band is flat.
        /// </summary>
        public static List<GradientStop> NEN8100Safety = new List<GradientStop>() { new GradientStop(0f, Color.FromArgb(69, 153, 113), "No Risk"),
        new GradientStop(1f/3f, Color.FromArgb(232, 180, 70), "Limited Risk"),
        new GradientStop(2f/3f, Color.FromArgb(189, 55, 55), "Dangerous"),
        new GradientStop(1, Color.FromArgb(189, 55, 55))
        };
        /// <summary>
        /// Eleven stops at uneven positions: the gaps alternate between 0.12 and 0.08 after the
        /// first two steps of 0.12 (for example 0.24 to 0.32 is 0.08 and 0.32 to 0.44 is 0.12). The
        /// last two stops move from red into dark blues.
        /// </summary>
        public static List<GradientStop> SoundPressure = new List<GradientStop>() {
        new GradientStop(0,Color.FromArgb(16, 122, 61)),
        new GradientStop(0.12f,Color.FromArgb(96, 177, 70)),
        new GradientStop(0.24f,Color.FromArgb(151, 201, 63)),
        new GradientStop(0.32f,Color.FromArgb(240, 234, 27)),
        new GradientStop(0.44f,Color.FromArgb(243, 213, 14)),
        new GradientStop(0.52f,Color.FromArgb(239, 171, 29)),
        new GradientStop(0.64f,Color.FromArgb(228, 131, 38)),
        new GradientStop(0.72f,Color.FromArgb(213, 44, 41)),
        new GradientStop(0.84f,Color.FromArgb(151, 27, 35)),
        new GradientStop(0.92f,Color.FromArgb(45, 42, 109)),
        new GradientStop(1, Color.FromArgb(67, 65, 109))
        };
        /// <summary>
        /// Eleven stops at tenths. The colours run from magenta at 0 through greens near 0.5 to
        /// blue at 1.
        /// </summary>
        public static List<GradientStop> ViewStudy = new List<GradientStop>() {
        new GradientStop(0,Color.FromArgb(237, 28, 145)),
        new GradientStop(0.1f,Color.FromArgb(234, 64, 152)),
        new GradientStop(0.2f,Color.FromArgb(203, 117, 140)),
        new GradientStop(0.3f,Color.FromArgb(160, 197, 133)),
        new GradientStop(0.4f,Color.FromArgb(152, 205, 118)),
        new GradientStop(0.5f,Color.FromArgb(148, 204, 117)),
        new GradientStop(0.6f,Color.FromArgb(127, 200, 147)),
        new GradientStop(0.7f,Color.FromArgb(87, 196, 191)),
        new GradientStop(0.8f,Color.FromArgb(39, 195, 237)),
        new GradientStop(0.9f,Color.FromArgb(31, 188, 236)),
        new GradientStop(1, Color.FromArgb(46, 142, 178))
        };

        /// <summary>
        /// Three stops with a grey (146, 146, 146) at 0, then greens at 0.5 and 1.
        /// </summary>
        public static List<GradientStop> DaylightAutonomy = new List<GradientStop>() { new GradientStop(0,Color.FromArgb(146, 146, 146)),
        new GradientStop(0.5f, Color.FromArgb(93, 187, 70)),
        new GradientStop(1, Color.FromArgb(63, 128, 48)) };

        /// <summary>
        /// Has the same shape as DaylightAutonomy, with the same grey at 0 and stops at 0.5 and 1,
        /// but uses oranges in place of greens.
        /// </summary>
        public static List<GradientStop> AnnualSunExposure = new List<GradientStop>() { new GradientStop(0,Color.FromArgb(146, 146, 146)),
        new GradientStop(0.5f, Color.FromArgb(239, 158, 49)),
        new GradientStop(1, Color.FromArgb(191, 126, 39)) };
        /// <summary>
        /// Six stops at fifths. The stops at 0.8 and 1 are both black (0, 0, 0), so the top fifth
        /// of the range is flat black.
        /// </summary>
        public static List<GradientStop> Glare = new List<GradientStop>() { new GradientStop(0,Color.FromArgb(156, 217, 255)),
        new GradientStop(0.2f, Color.FromArgb(255, 243, 77)),
        new GradientStop(0.4f, Color.FromArgb(255, 115, 0)),
        new GradientStop(0.6f, Color.FromArgb(255, 0, 0)),
        new GradientStop(0.8f, Color.FromArgb(0, 0, 0)),
        new GradientStop(1, Color.FromArgb(0, 0, 0)) };

        /// <summary>
        /// Twelve stops at elevenths with pure white (255, 255, 255) at 5/11, blues below it and
        /// reds above it. The last two reds are (103, 0, 31) at 10/11 and (128, 0, 29) at 1, so red
        /// rises again in the final band.
        /// </summary>
        public static List<GradientStop> ShadeBenefit = new List<GradientStop>() { new GradientStop(0,Color.FromArgb(5, 48, 97)),
        new GradientStop(1f/11f,Color.FromArgb(33, 102, 172)),
        new GradientStop(2f/11f,Color.FromArgb(67, 147, 195)),
        new GradientStop(3f/11f,Color.FromArgb(146, 197, 222)),
        new GradientStop(4f/11f,Color.FromArgb(209, 229, 240)),
        new GradientStop(5f/11f,Color.FromArgb(255, 255, 255)),
        new GradientStop(6f/11f,Color.FromArgb(253, 219, 199)),
        new GradientStop(7f/11f,Color.FromArgb(244, 165, 130)),
        new GradientStop(8f/11f,Color.FromArgb(214, 96, 77)),
        new GradientStop(9f/11f,Color.FromArgb(178, 24, 43)),
        new GradientStop(10f/11f,Color.FromArgb(103, 0, 31)),
        new GradientStop(1,Color.FromArgb(128, 0, 29))
        };

        /// <summary>
        /// Six stops at fifths. The first colour (74, 108, 171) and the last colour (191, 34, 30)
        /// match those of SolarIrradiationHigh.
        /// </summary>
        public static List<GradientStop> SolarIrradiationLow = new List<GradientStop>() {
        new GradientStop(0,Color.FromArgb(74, 108, 171)),
        new GradientStop(0.2f,Color.FromArgb(176, 202, 233)),
        new GradientStop(0.4f,Color.FromArgb(245, 236, 89)),
        new GradientStop(0.6f,Color.FromArgb(235, 132, 35)),
        new GradientStop(0.8f,Color.FromArgb(235, 41, 36)),
        new GradientStop(1, Color.FromArgb(191, 34, 30)) };
        /// <summary>
        /// Eight stops at sevenths, so each band is about 0.1429 wide. It has the same endpoints as
        /// SolarIrradiationLow but more stops between them.
        /// </summary>
        public static List<GradientStop> SolarIrradiationHigh = new List<GradientStop>() {
        new GradientStop(0,Color.FromArgb(74, 108, 171)),
        new GradientStop(1f/7f,Color.FromArgb(145, 174, 219)),
        new GradientStop(2f/7f,Color.FromArgb(193, 214, 209)),
        new GradientStop(3f/7f,Color.FromArgb(245, 236, 89)),
        new GradientStop(4f/7f,Color.FromArgb(241, 158, 30)),
        new GradientStop(5f/7f,Color.FromArgb(234, 101, 36)),
        new GradientStop(6f/7f,Color.FromArgb(233, 41, 36)),
        new GradientStop(1, Color.FromArgb(191, 34, 30))};
        /// <summary>
        /// Eleven stops at tenths.
        /// </summary>
        public static List<GradientStop> Ladybug = new List<GradientStop>() {
        new GradientStop(0,Color.FromArgb(75, 107, 169)),
        new GradientStop(0.1f,Color.FromArgb(115, 147, 202)),
        new GradientStop(0.2f,Color.FromArgb(170, 200, 247)),
        new GradientStop(0.3f,Color.FromArgb(193, 213, 208)),
        new GradientStop(0.4f,Color.FromArgb(245, 239, 103)),
        new GradientStop(0.5f,Color.FromArgb(252, 230, 74)),
        new GradientStop(0.6f,Color.FromArgb(239, 156, 21)),
        new GradientStop(0.7f,Color.FromArgb(234, 123, 0)),
        new GradientStop(0.8f,Color.FromArgb(234, 74, 0)),
        new GradientStop(0.9f,Color.FromArgb(234, 38, 0)),
        new GradientStop(1, Color.FromArgb(191, 31, 0))
        };
        /// <summary>
        /// Also eleven stops at tenths, with more saturated colours. The last colour (128, 0, 29)
        /// is also used at the end of ShadeBenefit and LadybugNuanced.
        /// </summary>
        public static List<GradientStop> LadybugSaturated = new List<GradientStop>() {
        new GradientStop(0,Color.FromArgb(4, 25, 145)),
        new GradientStop(0.1f,Color.FromArgb(7, 48, 224)),
        new GradientStop(0.2f,Color.FromArgb(7, 88, 255)),
        new GradientStop(0.3f,Color.FromArgb(1, 232, 255)),
        new GradientStop(0.4f,Color.FromArgb(97, 246, 156)),
        new GradientStop(0.5f,Color.FromArgb(166, 249, 86)),
        new GradientStop(0.6f,Color.FromArgb(254, 244, 1)),
        new GradientStop(0.7f,Color.FromArgb(255, 121, 0)),
        new GradientStop(0.8f,Color.FromArgb(239, 39, 0)),
        new GradientStop(0.9f,Color.FromArgb(138, 17, 0)),
        new GradientStop(1, Color.FromArgb(128, 0, 29))
        };
        /// <summary>
        /// Twelve stops at elevenths. The positions are written 1f/11 and so on: the float
        /// numerator makes the integer 11 convert to float, so 1f/11 gives the same value as
        /// 1f/11f. The trailing comma after the last stop is legal in a C# collection initializer
        /// and adds no element.
        /// </summary>
        public static List<GradientStop> LadybugNuanced = new List<GradientStop>() {
        new GradientStop(0,Color.FromArgb(49, 54, 149)),
        new GradientStop(1f/11,Color.FromArgb(69, 117, 180)),
        new GradientStop(2f/11,Color.FromArgb(116, 173, 209)),
        new GradientStop(3f/11,Color.FromArgb(171, 217, 233)),
        new GradientStop(4f/11,Color.FromArgb(224, 243, 248)),
        new GradientStop(5f/11,Color.FromArgb(255, 255, 191)),
        new GradientStop(6f/11,Color.FromArgb(254, 224, 144)),
        new GradientStop(7f/11,Color.FromArgb(253, 174, 97)),
        new GradientStop(8f/11,Color.FromArgb(244, 109, 67)),
        new GradientStop(9f/11,Color.FromArgb(215, 48, 39)),
        new GradientStop(10f/11,Color.FromArgb(165, 0, 38)),
        new GradientStop(1, Color.FromArgb(128, 0, 29)),

        };
        /// <summary>
        /// Ten stops at uneven positions. Each inner position is a whole multiple of 1/95: for
        /// example 0.1368421 is 13/95, 0.28421053 is 27/95, 0.51578945 is 49/95 and 0.9052632 is
        /// 86/95. The float literals are those fractions written out.
        /// </summary>
        public static List<GradientStop> UTCI = new List<GradientStop>() {
        new GradientStop(0, Color.FromArgb(63, 110, 183)),
        new GradientStop(0.1368421f, Color.FromArgb(96, 170, 225)),
        new GradientStop(0.28421053f, Color.FromArgb(137, 196, 238)),
        new GradientStop(0.42105263f, Color.FromArgb(153, 206, 216)),
        new GradientStop(0.51578945f, Color.FromArgb(151, 197, 94)),
        new GradientStop(0.69473684f, Color.FromArgb(238, 210, 110)),
        new GradientStop(0.75789475f, Color.FromArgb(235, 186, 59)),
        new GradientStop(0.8210526f, Color.FromArgb(212, 114, 62)),
        new GradientStop(0.9052632f, Color.FromArgb(184, 75, 49)),
        new GradientStop(1, Color.FromArgb(140, 57, 37))};

        /// <summary>
        /// Five stops at quarter steps with pure white at 0.5. The colours on either side mirror
        /// each other in position: a blue at 0.25 and a red at 0.75.
        /// </summary>
        public static List<GradientStop> WindSpeedup = new List<GradientStop>() {
        new GradientStop(0,Color.FromArgb(49, 54, 149)),
        new GradientStop(0.25f,Color.FromArgb(116, 173, 209)),
        new GradientStop(0.5f,Color.FromArgb(255, 255, 255)),
        new GradientStop(0.75f,Color.FromArgb(244, 109, 67)),
        new GradientStop(1,Color.FromArgb(165, 0, 38))
        };

        /// <summary>
        /// Five stops at quarter steps. Every channel falls at each step, from light blue (180,
        /// 220, 255) at 0 to dark blue (10, 25, 110) at 1.
        /// </summary>
        public static List<GradientStop> StormwaterDepth = new List<GradientStop>() {
        new GradientStop(0,Color.FromArgb(180, 220, 255)),
        new GradientStop(0.25f,Color.FromArgb(110, 175, 235)),
        new GradientStop(0.5f,Color.FromArgb(50, 120, 200)),
        new GradientStop(0.75f,Color.FromArgb(25, 65, 160)),
        new GradientStop(1, Color.FromArgb(10, 25, 110))
        };

        /// <summary>
        /// Five stops at quarter steps from green through yellow at 0.5 to red at 1.
        /// </summary>
        public static List<GradientStop> StormwaterVelocity = new List<GradientStop>() {
        new GradientStop(0,Color.FromArgb(50, 180, 80)),
        new GradientStop(0.25f,Color.FromArgb(180, 210, 50)),
        new GradientStop(0.5f,Color.FromArgb(250, 210, 40)),
        new GradientStop(0.75f,Color.FromArgb(240, 130, 30)),
        new GradientStop(1, Color.FromArgb(220, 40, 30))
        };

        /// <summary>
        /// Seven stops at uneven positions. The inner positions are multiples of 1/56: 0.17857143
        /// is 10/56, 0.3392857 is 19/56, 0.64285713 is 36/56, 0.75 is 42/56 and 0.85714287 is
        /// 48/56. Its colours are a run of colours from the UTCI ramp, without UTCI's first two and
        /// last colours.
        /// </summary>
        public static List<GradientStop> UTCIMicroclimate = new List<GradientStop>() {
        new GradientStop(0, Color.FromArgb(137, 196, 238)),
        new GradientStop(0.17857143f, Color.FromArgb(153, 206, 216)),
        new GradientStop(0.3392857f, Color.FromArgb(151, 197, 94)),
        new GradientStop(0.64285713f, Color.FromArgb(238, 210, 110)),
        new GradientStop(0.75f, Color.FromArgb(235, 186, 59)),
        new GradientStop(0.85714287f, Color.FromArgb(212, 114, 62)),
        new GradientStop(1, Color.FromArgb(184, 75, 49))};

        /// <summary>
        /// Seven stops with a light grey (247, 247, 247) at 0.5. Reds lie below the middle and
        /// blues above it. The outer stops sit at 0.2 and 0.8 steps from the ends, and the stops
        /// next to the middle are at 0.4 and 0.6, so the central bands are half as wide as the
        /// outer ones.
        /// </summary>
        public static List<GradientStop> CutFill = new List<GradientStop>() {
        new GradientStop(0, Color.FromArgb(178, 24, 43)),
        new GradientStop(0.2f, Color.FromArgb(214, 96, 77)),
        new GradientStop(0.4f,Color.FromArgb(244, 165, 130)),
        new GradientStop(0.5f,Color.FromArgb(247, 247, 247)),
        new GradientStop(0.6f,Color.FromArgb(146, 197, 222)),
        new GradientStop(0.8f,Color.FromArgb(67, 147, 195)),
        new GradientStop(1, Color.FromArgb(33, 102, 172))
        };
        
    }

}
