/*
 * Builds a flat list of gradient gallery entries from preset providers once, on first access to
 * BuiltIn. Each entry has a path ID made of group, family, category and name. Groups lists the
 * group names found in that list plus a trailing Custom group. NormalizeGroup and Custom place
 * user-made presets into one of those groups, with Custom as the fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using syrarix.Data;

namespace syrarix.UI.Core;

/// <summary>Central gallery of installed gradient assets.</summary>
public static class GradientAssetCatalog
{
    public const string CustomGroup = "Custom";
    /// <summary>
    /// Lazy runs Build at most once, even when called from more than one thread, and caches the
    /// list.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<AssetCatalogEntry>> Presets = new(Build);

    public static IReadOnlyList<AssetCatalogEntry> BuiltIn => Presets.Value;

    /// <summary>Gallery group names in their configured order.</summary>
    public static IEnumerable<string> Groups =>
        BuiltIn.Select(entry => entry.Subcategory).Distinct().Append(CustomGroup);

    /// <summary>
    /// A preset whose category is not a known group is filed under Custom, and its ID is kept apart
    /// under the gradient/custom/ prefix.
    /// </summary>
    public static AssetCatalogEntry Custom(CustomGradientPreset preset) => new(
        preset.Name,
        AssetKind.Gradient,
        NormalizeGroup(preset.Category),
        "gradient/custom/" + preset.Id.ToString("N"),
        new GradientBinding(preset.Stops, preset.Name, preset.Stepped));

    /// <summary>
    /// Ordinal, case-sensitive matching: "wind" falls back to Custom because the group is "Wind",
    /// and null also gives Custom. "Custom" itself passes, since Groups includes it.
    /// </summary>
    public static string NormalizeGroup(string? category) =>
        category is not null && Groups.Contains(category, System.StringComparer.Ordinal)
            ? category
            : CustomGroup;

    private static IReadOnlyList<AssetCatalogEntry> Build()
    {
        var entries = new List<AssetCatalogEntry>();
        Add("Sunlight", "Sunlight", GradientPresets.GetSunlightPresets());
        Add("Sunlight", "Solar energy", GradientPresets.GetEnergyPresets());
        // Shadow presets come as a list of dates plus a function that yields the named colors for
        // each date. Each color becomes a flat gradient with the same color at 0 and 1.
        var (shadowDates, shadowNames) = ColorPresets.GetShadowPresets();
        foreach (var date in shadowDates)
            foreach (var (name, color) in shadowNames(date))
                entries.Add(new AssetCatalogEntry(
                    name, AssetKind.Gradient, "Shadows", $"gradient/Shadows/{date}/{name}",
                    new GradientBinding([new GradientStop(0, color), new GradientStop(1, color)], name)));
        Add("Daylight", "Daylight", GradientPresets.GetDaylightPresets());
        Add("Daylight", "Daylight factor", GradientPresets.GetDaylightFactorPresets());
        Add("Daylight", "Autonomy", GradientPresets.GetSpatialDaylightAutonomyPresets());
        Add("Daylight", "Threshold", GradientPresets.GetSpatialDaylightAutonomyThresholdPresets());
        Add("Wind", "Wind", GradientPresets.GetWindPresets());
        Add("Wind", "Speedup", GradientPresets.GetSpeedupPresets());
        // Each standard string maps to a CurrentValue of 0, 1 or 2 for GetComfortPresets and is
        // used as the family in the ID.
        foreach (var standard in new[] { "Lawson 2001", "Lawson LDDC", "NEN 8100" })
            Add("Wind", standard, GradientPresets.GetComfortPresets(new NumericalBinding
            {
                CurrentValue = standard == "Lawson 2001" ? 0 : standard == "Lawson LDDC" ? 1 : 2
            }));
        // The third standard, value 2, again, now with an active boolean binding, listed as its
        // own family.
        Add("Wind", "NEN 8100 Safety", GradientPresets.GetComfortPresets(
            new NumericalBinding { CurrentValue = 2 }, new BooleanBinding { Active = true }));
        Add("Microclimate", "Microclimate", GradientPresets.GetMicroclimatePresets());
        Add("Earthworks", "Earthworks", GradientPresets.GetCutFillPresets());
        Add("Views", "Views", GradientPresets.GetViewsPresets());
        Add("Views", "Line of sight", GradientPresets.GetViewsLineOfSightPresets());
        Add("Stormwater", "Stormwater", GradientPresets.GetStormwaterPresets());
        Add("Stormwater", "Velocity", GradientPresets.GetStormwaterVelocityPresets());
        Add("Point clouds", "Elevation", GradientPresets.GetPointCloudElevationPresets());
        // General takes every category from AllCategories and looks up presets by category.
        Add("General", "General", (GradientPresets.AllCategories(), GradientPresets.GetByCategory));
        return entries;

        // Closes over entries. Each preset tuple holds name, stops, stepped flag, min and max,
        // which become the binding's value range.
        void Add(string group, string family, (IEnumerable<PresetCategory> categories,
            Func<PresetCategory, List<(string, List<GradientStop>, bool, float, float)>> presets) provider)
        {
            foreach (var category in provider.categories)
                foreach (var preset in provider.presets(category))
                {
                    // Each stop is copied into a new GradientStop with its position, color and
                    // label.
                    var gradient = new GradientBinding(preset.Item2.Select(stop =>
                        new GradientStop(stop.Position, stop.Color, stop.Label)), preset.Item1, preset.Item3);
                    gradient.MinValue.CurrentValue = preset.Item4;
                    gradient.MaxValue.CurrentValue = preset.Item5;
                    // Example ID: group Wind, family Speedup, category C and preset P give
                    // gradient/Wind/Speedup/C/P.
                    entries.Add(new AssetCatalogEntry(preset.Item1, AssetKind.Gradient, group,
                        $"gradient/{group}/{family}/{category}/{preset.Item1}", gradient));
                }
        }
    }
}
