/*
 * Measurement and display units with implicit values counting up from None at zero, so inserting a
 * member shifts every later value. The cube units other than MeterCube follow Multiplier, and
 * Seconds, plural unlike Minute and Hour, comes last.
 */
namespace syrarix.Data;

/// <summary>
/// Units for measurement and display.
/// </summary>
public enum Unit
{
    None,
    Hour,

    Centimeter,
    CentimeterSq,

    Degree,

    Foot,
    FootSq,

    Inch,
    InchSq,

    Kilometer,
    KilometerSq,
    KilometerHr,

    KilowattHourPerMeterSq,

    Meter,
    MeterSq,
    MeterCube,
    MeterPerSecond,

    Mile,
    MileSq,

    Minute,

    Millimeter,
    MillimeterSq,
    MillimeterPerHour,

    Percent,
    Permille,
    Radian,
    Ratio,
    WattPerMeterSq,

    Yard,
    YardSq,

    Multiplier,

    CentimeterCube,
    FootCube,
    InchCube,
    KilometerCube,
    MileCube,
    MillimeterCube,

    YardCube,

    Seconds
}
