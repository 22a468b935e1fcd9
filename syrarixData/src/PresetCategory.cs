/*
 * Seven preset categories; Analytical, value zero, is the default.
 */
namespace syrarix.Data;

public enum PresetCategory
{
    Analytical,
    Natural,
    Chromatic,
    Dynamic,
    Calm,
    Core,
    Accent,
}
