using syrarix.Data;

namespace syrarix.Exporters.Report;

/// <summary>
/// The bands of a comfort legend: one per labelled stop of the standard's gradient, with its
/// threshold label and the comfort category it stands for.
/// </summary>
internal static class ReportComfortLegend
{
    /// <summary>Lawson's activity classes, mildest first, as the comfort icons name them.</summary>
    private static readonly string[] LawsonCategories = { "Sitting", "Standing", "Walking", "Walking Fast", "Uncomfortable", "Unsafe" };

    internal static List<(System.Drawing.Color Color, string Value, string Category)> CreateBands(
        IReadOnlyList<GradientStop> stops, string standardLabel)
    {
        // NEN 8100 grades the share of windy hours from A to E instead of naming activities.
        string[] categories = standardLabel == "NEN 8100" ? Enum.GetNames<ComfortCategory>() : LawsonCategories;
        return (stops ?? [])
            .Where(s => !string.IsNullOrEmpty(s.Label))
            .Select((s, i) => (s.Color, s.Label, i < categories.Length ? categories[i] : null))
            .ToList();
    }
}
