namespace syrarix.Core.GIS;

/// <summary>
/// The vertical make-up of one building from its OSM tags, in metres above its base: where the
/// walls start (MinHeight), where they meet the roof (WallTop) and the top of the roof (RoofTop).
/// </summary>
public sealed class BuildingMassing
{
    /// <summary>Pitch assumed for a sloped roof that has neither roof:height nor roof:levels.</summary>
    private const double DefaultPitchDegrees = 30.0;

    public float MinHeight { get; init; }
    public float WallTop { get; init; }
    public float RoofTop { get; init; }
    public string RoofShape { get; init; } = OsmTags.RoofFlat;

    /// <summary>
    /// height is the top of the roof. A sloped roof takes roof:height, else roof:levels at 3 m,
    /// else the default pitch over half the footprint width; it never takes more than the part
    /// above MinHeight.
    /// </summary>
    public static BuildingMassing Resolve(GeoJsonFeature feature, float footprintWidth)
    {
        float top = feature.GetHeight();
        float min = Math.Min(feature.GetMinHeight(), top);
        string shape = NormalizeShape(feature.GetRoofShape()) ?? OsmTags.RoofFlat;
        float roof = 0f;
        if (shape != OsmTags.RoofFlat)
        {
            roof = feature.GetRoofHeight(-1f);
            if (roof < 0 && feature.Properties != null && feature.Properties.TryGetValue("roof:levels", out var levels)
                && float.TryParse(levels?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lv) && lv > 0)
                roof = lv * GeoJsonFeature.DefaultLevelHeightMeters;
            if (roof < 0)
                roof = (float)(footprintWidth / 2.0 * Math.Tan(DefaultPitchDegrees * Math.PI / 180.0));
            roof = Math.Min(roof, top - min);
        }
        return new BuildingMassing { MinHeight = min, WallTop = top - roof, RoofTop = top, RoofShape = shape };
    }

    /// <summary>
    /// Lowercases a roof:shape value and folds its spelling variants into one name
    /// (gable to gabled, hip to hipped, lean_to to skillion); null for an empty or unknown value.
    /// </summary>
    public static string? NormalizeShape(string? shape)
    {
        if (string.IsNullOrWhiteSpace(shape)) return null;
        var s = shape.Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        return s switch
        {
            "flat" => OsmTags.RoofFlat,
            "gabled" or "gable" => OsmTags.RoofGabled,
            "hipped" or "hip" => OsmTags.RoofHipped,
            "half_hipped" or "half_hip" => "half-hipped",
            "side_hipped" => "side_hipped",
            "pyramidal" or "pyramid" => OsmTags.RoofPyramidal,
            "skillion" or "lean_to" or "shed" or "mono_pitched" => "skillion",
            "cone" or "conical" => OsmTags.RoofCone,
            "dome" => OsmTags.RoofDome,
            "onion" => OsmTags.RoofOnion,
            "mansard" => "mansard",
            "gambrel" => "gambrel",
            "saltbox" => "saltbox",
            _ => null,
        };
    }
}
