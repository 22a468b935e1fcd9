namespace syrarix.UI.Core.Controls;

/// <summary>
/// Which quantity the yearly heatmap shades by, per (day, hour) cell (Documentation/Data/YearlyHeatmap.md).
/// SolarRadiation (Wh/m² in the hour), WindVelocity (mph), precipitation probability, and UtciTemperature (°F);
/// WindDirection is hue (8 named directions), UtciStress uses the ISO 15743 category colors, and
/// PrecipitationChange colors the hour relative to the fetched last year's value for the same timestamp
/// (divergent bins). Colors are per-mode and tunable in the renderers.
/// </summary>
public enum YearlyHeatmapMode
{
    /// <summary>
    /// Values follow declaration order, so inserting a mode renumbers every later one.
    /// SolarRadiation is the zero value and the default mode.
    /// </summary>
    SolarRadiation,
    WindVelocity,
    WindDirection,
    UtciTemperature,
    UtciStress,
    Precipitation,
    PrecipitationChange,
    RelativeHumidity,
    // Other names callers use for the modes above.
    Sun = SolarRadiation,
    Sunlight = SolarRadiation,
    Wind = WindVelocity,
    Humidity = RelativeHumidity,
    Rainfall = Precipitation,
    RainfallChange = PrecipitationChange,
    ThermogeoTemperature = UtciTemperature,
    ThermogeoStress = UtciStress,
    UtciThermalStress = UtciStress,
}
