namespace syrarix.Core;

/// <summary>
/// Selects which clock defines the day boundary when solar positions are grouped into days; the
/// choice matters only where daylight saving applies.
/// </summary>
public enum SolarTimeMode
{
    CivilLocalTime,      // Day boundary at midnight local time (UI default)
    LocalStandardTime    // Day boundary at midnight local standard time (no DST, e.g., Singapore Time, China Standard Time)
}
