/*
 * Eight tree crown shapes; Blob is the default zero value.
 */
namespace syrarix.Core.GIS;

public enum CrownStyle
{
    Blob,
    Conical,
    Columnar,
    Umbrella,
    Palm,
    Bush,
    Weeping,
    FlameTouched
}
