/*
 * Shared spacing and size values used across the UI; the Space values go 5, 10, 20, 30, and the
 * fields are writable statics, so a change affects every layout done after it.
 */
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Core;

namespace syrarix.UI;

public static class Settings
{
    internal static float PanelSpacing = 6f;
    public static float ContentSpacing = 2f;
    public static float SliderHeight = 22f;
    internal static float ToggleWidth = 32f;
    internal static float ToggleHeight = 16f;
    internal static float LabelWidth = 77;
    internal static float IconSize = 30f;
    internal static float HUDSpacing = 4f;
    internal static float FlyoutWidth = 300;
    internal static float SpaceHalf = 5f;
    public static float SpaceSingle = 10f;
    public static float SpaceDouble = 20f;
    internal static float SpaceTripple = 30f;
}
