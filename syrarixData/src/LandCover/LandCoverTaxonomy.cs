/*
 * Maps each land-cover class to a display name and an ARGB colour. It also exposes an ImprintOrder
 * list derived from the enum.
 */
using System.Collections.Generic;

namespace syrarix.Data.LandCover;

public static class LandCoverTaxonomy
{
    /// <summary>
    /// Colours are packed as 0xAARRGGBB with full alpha.
    /// </summary>
    private static readonly Dictionary<LandCoverClass, (string Name, uint ColorArgb)> Entries = new()
    {
        // Areas (Flats) - Softer tones
        [LandCoverClass.Ground] = ("Ground", 0xFFB4AFA5),
        [LandCoverClass.Zoning] = ("Zoning", 0xFFC8C4BC),
        [LandCoverClass.Bare] = ("Bare", 0xFFD2BE96), // Sand
        [LandCoverClass.Forest] = ("Forest", 0xFF3C7846), // Dark Forest Green
        [LandCoverClass.Green] = ("Green", 0xFF78AA5A), // Standard Green
        [LandCoverClass.Sports] = ("Sports", 0xFFC87850),
        [LandCoverClass.Water] = ("Water", 0xFF4682B4), // Muted Blue
        
        // Lines
        [LandCoverClass.Parking] = ("Parking", 0xFF828287), // Darker Grey 1
        [LandCoverClass.Pedestrian] = ("Pedestrian", 0xFFC8C3B9), // Darker Grey 2
        [LandCoverClass.Cycleway] = ("Cycleway", 0xFF7882A0),
        [LandCoverClass.Rail] = ("Rail", 0xFF5A463C),
        [LandCoverClass.Road] = ("Road", 0xFF46464B), // Standard Grey
        
        // Points
        [LandCoverClass.Building] = ("Building", 0xFFA0968C)
    };

    /// <summary>
    /// A class missing from the table falls back to its enum name.
    /// </summary>
    public static string GetName(LandCoverClass cls) =>
        Entries.TryGetValue(cls, out var e) ? e.Name : cls.ToString();

    /// <summary>
    /// A missing class gets opaque magenta, so gaps in the table show up on screen.
    /// </summary>
    public static uint GetColorArgb(LandCoverClass cls) =>
        Entries.TryGetValue(cls, out var e) ? e.ColorArgb : 0xFFFF00FF; // Magenta for error

    /// <summary>
    /// Takes every enum value except None and Zoning and sorts them by descending underlying
    /// integer, so higher-numbered classes come first. Zoning has a table entry but is left out of
    /// this order.
    /// </summary>
    private static List<LandCoverClass> BuildImprintOrder()
    {
        var list = new List<LandCoverClass>();
        foreach (LandCoverClass v in System.Enum.GetValues(typeof(LandCoverClass)))
        {
            if (v != LandCoverClass.None && v != LandCoverClass.Zoning)
            {
                list.Add(v);
            }
        }
        list.Sort((a, b) => ((int)b).CompareTo((int)a));
        return list;
    }

    /// <summary>
    /// The list is built once, when the type initialises.
    /// </summary>
    public static IReadOnlyList<LandCoverClass> ImprintOrder { get; } = BuildImprintOrder();
}
