/*
 * Maps four emission scenarios between integer indices, identifier strings, display labels and
 * short descriptions, which are kept in parallel arrays. Index lookups clamp out-of-range values
 * to the nearest end. String lookups that match nothing fall back to the middle-of-the-road
 * default index, so none of the getters throws on unknown or null input. Identifiers are also
 * accepted in an underscore-free cache-token form.
 */
using System;

namespace syrarix.Data;

public static class ClimateProjectionScenarios
{
    public const int Ssp126 = 0;
    public const int Ssp245 = 1;
    public const int Ssp370 = 2;
    public const int Ssp585 = 3;
    public const int DefaultIndex = Ssp245;

    /// <summary>
    /// The arrays are parallel: position i in each one describes the same scenario, matching the
    /// index constants above.
    /// </summary>
    public static readonly string[] Ids = ["ssp1_2_6", "ssp2_4_5", "ssp3_7_0", "ssp5_8_5"];
    public static readonly string[] Labels = ["SSP1-2.6", "SSP2-4.5", "SSP3-7.0", "SSP5-8.5"];
    public static readonly string[] ShortDescriptions =
    [
        "Strong climate action. Warming stays close to 2 °C.",
        "Middle of the road. Moderate emissions and warming.",
        "Regional rivalry. High emissions and stronger warming.",
        "Fossil-fuelled growth. The highest warming pathway here."
    ];

    public const string DropdownTooltip =
        "SSP1-2.6: strong climate action, warming close to 2 °C.\n" +
        "SSP2-4.5: middle of the road, moderate emissions.\n" +
        "SSP3-7.0: high emissions and stronger warming.\n" +
        "SSP5-8.5: fossil-fuelled growth, the highest warming here.";

    public static string GetId(int index) => Ids[ClampIndex(index)];
    public static string GetLabel(int index) => Labels[ClampIndex(index)];
    public static string GetLabel(string id) => GetLabel(GetIndex(id));
    public static string GetShortDescription(int index) => ShortDescriptions[ClampIndex(index)];

    /// <summary>
    /// Display labels are tried first, so "SSP3-7.0" returns the third description. Any other text
    /// is resolved as an identifier or cache token through GetIndex, so unknown text yields the
    /// default scenario's description.
    /// </summary>
    public static string GetShortDescription(string labelOrId)
    {
        for (int i = 0; i < Labels.Length; i++)
        {
            if (string.Equals(Labels[i], labelOrId, StringComparison.OrdinalIgnoreCase))
                return ShortDescriptions[i];
        }
        return GetShortDescription(GetIndex(labelOrId));
    }

    /// <summary>
    /// Normalises any accepted form to the cache token. "ssp2_4_5" and "ssp245" both give "ssp245",
    /// and unknown input gives the default scenario's token.
    /// </summary>
    public static string GetCacheToken(string id) => ToCacheToken(GetId(GetIndex(id)));

    public static int GetIndex(string? id)
    {
        if (!string.IsNullOrWhiteSpace(id))
        {
            for (int i = 0; i < Ids.Length; i++)
            {
                // Matching ignores case and compares against both the identifier and its
                // underscore-free form, so "SSP585" resolves to index 3. Labels are not matched
                // here.
                if (string.Equals(Ids[i], id, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ToCacheToken(Ids[i]), id, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
        }
        return DefaultIndex;
    }

    /// <summary>
    /// For example, -2 gives 0 and 7 gives 3.
    /// </summary>
    public static int ClampIndex(int index)
    {
        if (index < 0)
            return 0;
        if (index >= Ids.Length)
            return Ids.Length - 1;
        return index;
    }

    private static string ToCacheToken(string id) => id.Replace("_", string.Empty);
}
