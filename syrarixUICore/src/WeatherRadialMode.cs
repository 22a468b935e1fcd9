namespace syrarix.UI.Core;

/// <summary>
/// Controls how each hour in the weather radial diagram is visualized and what units the tooltip displays.
/// Shared across all platform renderers (WPF, Xamlium, future) — one place to add new modes.
/// Consumers filter by <see cref="syrarix.Data.WeatherDataGridMetadata.IsForecast"/> since Past data is always hourly.
/// </summary>
public enum WeatherRadialMode
{
    /// <summary>Temperature as shading (white→red ramp); radius show percentile. Tooltip shows °F.</summary>
    Temperature,
    /// <summary>Wind speed as shading (green→blue→purple ramp); factors (0.1–0.5) show percentile (0.1–1.0); 0x = blank. Tooltip shows mph.</summary>
    Wind,
    /// <summary>Precipitation probability as a ring of selected radius at each hour; anomaly is shaded (rain = blue ramp, snow = yellow ramp; gray = neutral).</summary>
    PrecipitationRing,
    // Other names callers use for the modes above.
    WindRose = Wind,
    AmountOnly = PrecipitationRing,
}
