namespace syrarix.UI.Core.Controls;

/// <summary>
/// Controls how each hour in the yearly dot radial diagram is visualized.
/// One of the class-connected enums in syrarix.UI.Core (see Documentation/Enums.md).
/// Radius is always the same bin renormalization, just over different quantities,
/// so adding a mode is one case here + one summarize method + one arm in the shared
/// draw function's ringValue selection — no new SkiaSharp code.
/// </summary>
public enum YearlyDotRadialMode
{
    /// <summary>Solar radiation (accumulated Clear-sky GHI Wh/m² since 12am in the Annual timeline); the ring is the hour's overall percentile rank across all ~8,760 hours of the year — hours out of full sun rank lowest, the sun's arc reads as a band swinging around the clock, and the last ring value is the annual total Wh/m²/year (Documentation/Data/YearlyDotRadialSolar.md).</summary>
    Solar,
    /// <summary>Wind speed (mph, stored in m/s); the ring is the hour's wind-speed percentile — shared with the weather radial's Wind mode (FactorSpeeds + ClassifyWindPercentile).</summary>
    Wind,
    /// <summary>UTCI °F; the ring is the hour's UTCI temperature percentile.</summary>
    UTCI,
    Precipitation,
    // Other names callers use for the modes above.
    WindRose = Wind,
    UTCIHeatmap = UTCI,
}
