/*
 * Converts, parses and formats measured values across the length, area, volume, speed, irradiance,
 * angle and slope members of Unit. Each linear family converts through a base unit using a pair of
 * factor tables, one into the base and one out of it. ConvertUnit tries these families in turn
 * before falling back to the angle and slope rules. GetValueFromTextString turns typed text into a
 * number plus a Unit, and GetUnitAbbreviation and GetStringWithUnitSymbol turn them back into
 * text. The area and volume helpers derive the squared or cubed unit that matches a length unit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace syrarix.Data;

public class Units
{
    /// <summary>
    /// Only the four imperial length units count; their squared and cubed forms return false.
    /// </summary>
    public static bool IsImperialLength(Unit unit)
    {
        switch (unit)
        {
            case Unit.Foot:
            case Unit.Inch:
            case Unit.Mile:
            case Unit.Yard:
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Maps a length unit to its squared counterpart; any other unit, including None, falls back to
    /// square metres.
    /// </summary>
    public static Unit ToAreaUnit(Unit lengthUnit)
    {
        switch (lengthUnit)
        {
            case Unit.Millimeter:
                return Unit.MillimeterSq;

            case Unit.Centimeter:
                return Unit.CentimeterSq;

            case Unit.Meter:
                return Unit.MeterSq;

            case Unit.Kilometer:
                return Unit.KilometerSq;

            case Unit.Inch:
                return Unit.InchSq;

            case Unit.Foot:
                return Unit.FootSq;

            case Unit.Yard:
                return Unit.YardSq;

            case Unit.Mile:
                return Unit.MileSq;

            default:
                return Unit.MeterSq;
        }
    }
    /// <summary>
    /// Trim drops the leading space that GetUnitAbbreviation puts before most symbols, so Foot
    /// yields "ft²".
    /// </summary>
    public static string GetAreaUnitLabel(Unit lengthUnit)
    {
        return GetUnitAbbreviation(ToAreaUnit(lengthUnit)).Trim();
    }

    /// <summary>
    /// Same mapping to cubed units, with cubic metres as the fallback for non-length units.
    /// </summary>
    public static Unit ToVolumeUnit(Unit lengthUnit)
    {
        switch (lengthUnit)
        {
            case Unit.Millimeter:
                return Unit.MillimeterCube;

            case Unit.Centimeter:
                return Unit.CentimeterCube;

            case Unit.Meter:
                return Unit.MeterCube;

            case Unit.Kilometer:
                return Unit.KilometerCube;

            case Unit.Inch:
                return Unit.InchCube;

            case Unit.Foot:
                return Unit.FootCube;

            case Unit.Yard:
                return Unit.YardCube;

            case Unit.Mile:
                return Unit.MileCube;

            default:
                return Unit.MeterCube;
        }
    }

    public static string GetVolumeUnitLabel(Unit lengthUnit)
    {
        return GetUnitAbbreviation(ToVolumeUnit(lengthUnit)).Trim();
    }

    /// <summary>
    /// Factors into metres. Each conversion multiplies the input by the source's factor from this
    /// table and the target's factor from LengthFromMeters, so 10 ft to m is 10 × 0.3048 × 1.0 =
    /// 3.048.
    /// </summary>
    private static readonly Dictionary<Unit, double> LengthToMeters = new()
    {
        [Unit.Millimeter] = 0.001,
        [Unit.Centimeter] = 0.01,
        [Unit.Meter] = 1.0,
        [Unit.Kilometer] = 1000.0,
        [Unit.Inch] = 0.0254,
        [Unit.Foot] = 0.3048,
        [Unit.Yard] = 0.9144,
        [Unit.Mile] = 1609.344
    };

    private static readonly Dictionary<Unit, double> LengthFromMeters = new()
    {
        [Unit.Millimeter] = 1000.0,
        [Unit.Centimeter] = 100.0,
        [Unit.Meter] = 1.0,
        [Unit.Kilometer] = 0.001,
        [Unit.Inch] = 39.37007874015748,
        [Unit.Foot] = 3.280839895013123,
        [Unit.Yard] = 1.0936132983377078,
        [Unit.Mile] = 0.0006213711922373339
    };

    /// <summary>
    /// Area factors are the length factors squared, for example 0.3048² = 0.09290304 for square
    /// feet.
    /// </summary>
    private static readonly Dictionary<Unit, double> AreaToSquareMeters = new()
    {
        [Unit.MillimeterSq] = 1e-6,
        [Unit.CentimeterSq] = 1e-4,
        [Unit.MeterSq] = 1.0,
        [Unit.KilometerSq] = 1e6,
        [Unit.InchSq] = 0.00064516,
        [Unit.FootSq] = 0.09290304,
        [Unit.YardSq] = 0.83612736,
        [Unit.MileSq] = 2589988.110336
    };

    private static readonly Dictionary<Unit, double> AreaFromSquareMeters = new()
    {
        [Unit.MillimeterSq] = 1e6,
        [Unit.CentimeterSq] = 1e4,
        [Unit.MeterSq] = 1.0,
        [Unit.KilometerSq] = 1e-6,
        [Unit.InchSq] = 1550.0031000062,
        [Unit.FootSq] = 10.7639104167097,
        [Unit.YardSq] = 1.1959900463,
        [Unit.MileSq] = 3.861021587e-7
    };

    /// <summary>
    /// Volume factors are the length factors cubed, for example 0.3048³ = 0.028316846592 for cubic
    /// feet.
    /// </summary>
    private static readonly Dictionary<Unit, double> VolumeToCubicMeters = new()
    {
        [Unit.MillimeterCube] = 1e-9,
        [Unit.CentimeterCube] = 1e-6,
        [Unit.MeterCube] = 1.0,
        [Unit.KilometerCube] = 1e9,
        [Unit.InchCube] = 1.6387064e-5,
        [Unit.FootCube] = 0.028316846592,
        [Unit.YardCube] = 0.764554857984,
        [Unit.MileCube] = 4168181825.4405794
    };

    private static readonly Dictionary<Unit, double> VolumeFromCubicMeters = new()
    {
        [Unit.MillimeterCube] = 1e9,
        [Unit.CentimeterCube] = 1e6,
        [Unit.MeterCube] = 1.0,
        [Unit.KilometerCube] = 1e-9,
        [Unit.InchCube] = 61023.74409473228,
        [Unit.FootCube] = 35.31466672148859,
        [Unit.YardCube] = 1.3079506193143922,
        [Unit.MileCube] = 2.399127586e-10
    };

    /// <summary>
    /// Only two speed units exist; 36 km/h becomes 36 × (1 / 3.6) = 10 m/s.
    /// </summary>
    private static readonly Dictionary<Unit, double> SpeedToMeterPerSecond = new()
    {
        [Unit.KilometerHr] = 1.0 / 3.6,
        [Unit.MeterPerSecond] = 1.0
    };

    private static readonly Dictionary<Unit, double> SpeedFromMeterPerSecond = new()
    {
        [Unit.KilometerHr] = 3.6,
        [Unit.MeterPerSecond] = 1.0
    };

    /// <summary>
    /// Kilowatt hours per square metre are scaled by a plain factor of 1000, so 2.5 kWh/m² converts
    /// to 2500 W/m².
    /// </summary>
    private static readonly Dictionary<Unit, double> IrradianceToWattPerMeterSq = new()
    {
        [Unit.WattPerMeterSq] = 1.0,
        [Unit.KilowattHourPerMeterSq] = 1000.0
    };

    private static readonly Dictionary<Unit, double> IrradianceFromWattPerMeterSq = new()
    {
        [Unit.WattPerMeterSq] = 1.0,
        [Unit.KilowattHourPerMeterSq] = 1.0 / 1000.0
    };

    /// <summary>
    /// Returns the factor that turns a length in from into one in to; Foot to Inch gives 0.3048 ×
    /// 39.3700787 ≈ 12. Equal units return 1 without a lookup. Any other pair involving a unit
    /// missing from the length tables throws KeyNotFoundException from the dictionary indexer.
    /// </summary>
    public static double GetLenghtUnitMultiplier(Unit from, Unit to)
    {
        if (from != to)
        {
            return LengthToMeters[from] * LengthFromMeters[to];
        }
        return 1.0;
    }

    /// <summary>
    /// When the units match or either one is None, the input comes back unchanged with true, so a
    /// value with no unit still passes through. Otherwise the first family in which from has an
    /// into-base factor and to has an out-of-base factor wins. A pair that mixes families fails
    /// every table here and falls through to TryConvertAngleOrSlope.
    /// </summary>
    public static bool ConvertUnit(double input, Unit from, Unit to, out double result)
    {
        result = 0;

        if (from == to || from == Unit.None || to == Unit.None)
        {
            result = input; // Direct conversion
            return true;
        }

        // Length / Height: metres, kilometres, inches, feet.
        if (LengthToMeters.TryGetValue(from, out double meters) && LengthFromMeters.TryGetValue(to, out double conversion))
        {
            result = input * meters * conversion;
            return true;
        }

        // Area: square metres, square kilometres, square inches, square feet.
        if (AreaToSquareMeters.TryGetValue(from, out double squareMeters) && AreaFromSquareMeters.TryGetValue(to, out double areaConversion))
        {
            result = input * squareMeters * areaConversion;
            return true;
        }

        // Volume: cubic metres, cubic kilometres, cubic inches, cubic feet.
        if (VolumeToCubicMeters.TryGetValue(from, out double cubicMeters) && VolumeFromCubicMeters.TryGetValue(to, out double volumeConversion))
        {
            result = input * cubicMeters * volumeConversion;
            return true;
        }

        // Speed: kilometres per hour and metres per second.
        if (SpeedToMeterPerSecond.TryGetValue(from, out double metersPerSecond) && SpeedFromMeterPerSecond.TryGetValue(to, out double speedConversion))
        {
            result = input * metersPerSecond * speedConversion;
            return true;
        }

        // Irradiance: watts per square metre and kilowatt hours per square metre.
        if (IrradianceToWattPerMeterSq.TryGetValue(from, out double wattPerMeterSquared) && IrradianceFromWattPerMeterSq.TryGetValue(to, out double irradianceConversion))
        {
            result = input * wattPerMeterSquared * irradianceConversion;
            return true;
        }

        // Angle, slope and their cross conversions are handled separately because they are not
        // simple scale factors.
        return TryConvertAngleOrSlope(input, from, to, out result);
    }

    /// <summary>
    /// Handles degree to radian, conversions among percent, permille and ratio, and conversions
    /// between the angle and slope groups through tan and atan. Any other pair returns false with
    /// result 0.
    /// </summary>
    private static bool TryConvertAngleOrSlope(double input, Unit from, Unit to, out double result)
    {
        result = 0;

        // Angle: degrees and radians.
        if (from == Unit.Degree && to == Unit.Radian)
        {
            result = input * (Math.PI / 180.0);
            return true;
        }

        if (from == Unit.Radian && to == Unit.Degree)
        {
            result = input * (180.0 / Math.PI);
            return true;
        }

        // A ratio here is rise over run as a plain number, so 0.05 equals 5% or 50‰.
        Unit[] slopeUnits = [Unit.Percent, Unit.Permille, Unit.Ratio];
        Unit[] angleUnits = [Unit.Degree, Unit.Radian];

        // Slope: percent, permille and ratio all describe rise over run.
        if (slopeUnits.Contains(from) && slopeUnits.Contains(to))
        {
            // The value is first reduced to a plain ratio: 25‰ gives 0.025, which becomes 2.5 when
            // the target is Percent.
            double ratio = from switch
            {
                Unit.Percent => input / 100.0,
                Unit.Permille => input / 1000.0,
                Unit.Ratio => input,
                _ => 0
            };

            result = to switch
            {
                Unit.Percent => ratio * 100.0,
                Unit.Permille => ratio * 1000.0,
                Unit.Ratio => ratio,
                _ => 0
            };
            return true;
        }

        // Gradient angle can be displayed as a slope ratio, with infinity near 90 degrees.
        if (angleUnits.Contains(from) && slopeUnits.Contains(to))
        {
            // Radian input is used as is and degrees are converted first; 45° gives a tangent of
            // 1, that is 100%.
            double tangent = Math.Tan(from == Unit.Degree ? input * (Math.PI / 180.0) : input);
            // A tangent beyond 1e12 in size is reported as positive infinity, whatever its sign,
            // so both 90° and −90° give +∞.
            if (Math.Abs(tangent) > 1e12)
            {
                result = double.PositiveInfinity;
                return true;
            }

            result = to switch
            {
                Unit.Percent => tangent * 100.0,
                Unit.Permille => tangent * 1000.0,
                Unit.Ratio => tangent,
                _ => 0
            };
            return true;
        }

        if (slopeUnits.Contains(from) && angleUnits.Contains(to))
        {
            double ratio = from switch
            {
                Unit.Percent => input / 100.0,
                Unit.Permille => input / 1000.0,
                Unit.Ratio => input,
                _ => 0
            };
            // Atan keeps the angle between −90° and 90°; 100%, a ratio of 1, gives 45°.
            double angle = Math.Atan(ratio);
            result = to == Unit.Degree ? angle * (180.0 / Math.PI) : angle;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Parses text such as "12.5 m2", "5%" or "1:20" into a value and a unit. Ratio forms are tried
    /// first; other text must be a number followed by an optional unit, and a bare number succeeds
    /// with unit None. Null input throws at the Trim call.
    /// </summary>
    public static bool GetValueFromTextString(string inputString, out Unit inputUnit, out double result)
    {
        inputUnit = Unit.None;
        result = 0;
        inputString = inputString.Trim();

        // The separators are ':', '/', 'in', 'over' and 'to'. The lookahead stops 'in' from acting
        // as a separator when a final 2 or 3 follows it, so "4 in2" is read as an area rather than
        // the ratio 4/2.
        const string ratioPattern = @"([-+]?[0-9]*[.,]?[0-9]+)\s*(:|/|in(?![23]$)|over|to)\s*([-+]?[0-9]*[.,]?[0-9]+)";
        Match ratioMatch = Regex.Match(inputString, ratioPattern, RegexOptions.IgnoreCase);
        if (ratioMatch.Success)
        {
            inputUnit = Unit.Ratio;
            // Numbers are parsed with the current culture, so which of '.' and ',' acts as the
            // decimal mark depends on the machine's settings, even though the pattern accepts
            // both.
            if (!double.TryParse(ratioMatch.Groups[1].Value, NumberStyles.Any, CultureInfo.CurrentCulture, out result) ||
                !double.TryParse(ratioMatch.Groups[3].Value, NumberStyles.Any, CultureInfo.CurrentCulture, out double ratioBase) ||
                ratioBase == 0)
            {
                return false;
            }

            // Returns the quotient, so "1:20" gives 0.05 and "3 in 4" gives 0.75; a zero second
            // number failed above.
            result /= ratioBase;
            return true;
        }

        // Define a dictionary for units and their enum values
        var unitMappings = new Dictionary<string, Unit>(StringComparer.OrdinalIgnoreCase)
        {
            { "cm", Unit.Centimeter }, { "cms", Unit.Centimeter }, { "centimeter", Unit.Centimeter }, { "centimeters", Unit.Centimeter },
            { "cm2", Unit.CentimeterSq }, { "cms2", Unit.CentimeterSq }, { "centimeter2", Unit.CentimeterSq }, { "centimeters2", Unit.CentimeterSq },
            { "cm 2", Unit.CentimeterSq }, { "cms 2", Unit.CentimeterSq }, { "centimeter 2", Unit.CentimeterSq }, { "centimeters 2", Unit.CentimeterSq },
            { "cm sq", Unit.CentimeterSq }, { "cms sq", Unit.CentimeterSq }, { "centimeter sq", Unit.CentimeterSq }, { "centimeters sq", Unit.CentimeterSq },
            { "cm3", Unit.CentimeterCube }, { "cms3", Unit.CentimeterCube }, { "centimeter3", Unit.CentimeterCube }, { "centimeters3", Unit.CentimeterCube },
            { "feet3", Unit.FootCube }, { "ft3", Unit.FootCube },
            { "yards3", Unit.YardCube }, { "yd3", Unit.YardCube },
            { "inches3", Unit.InchCube }, { "in3", Unit.InchCube },
            { "°", Unit.Degree }, { "deg", Unit.Degree }, { "degs", Unit.Degree }, { "degree", Unit.Degree }, { "degrees", Unit.Degree },
            { "feet", Unit.Foot }, { "ft", Unit.Foot }, { "'", Unit.Foot },
            { "feet2", Unit.FootSq }, { "ft2", Unit.FootSq }, { "'2", Unit.FootSq },
            { "feet 2", Unit.FootSq }, { "ft 2", Unit.FootSq }, { "' 2", Unit.FootSq },
            { "feet sq", Unit.FootSq }, { "ft sq", Unit.FootSq }, { "' sq", Unit.FootSq },
            { "yards", Unit.Yard }, { "yd", Unit.Yard },
            { "yards2", Unit.YardSq }, { "yd2", Unit.YardSq }, { "yards 2", Unit.YardSq }, { "yd 2", Unit.YardSq },
            { "yards sq", Unit.YardSq }, { "yd sq", Unit.YardSq },
            { "inches", Unit.Inch }, { "in", Unit.Inch }, { "\"", Unit.Inch },
            { "inches2", Unit.InchSq }, { "in2", Unit.InchSq }, { "\"2", Unit.InchSq },
            { "inches 2", Unit.InchSq }, { "in 2", Unit.InchSq }, { "\" 2", Unit.InchSq },
            { "inches sq", Unit.InchSq }, { "in sq", Unit.InchSq }, { "\" sq", Unit.InchSq },
            { "km", Unit.Kilometer }, { "kms", Unit.Kilometer }, { "kilometer", Unit.Kilometer }, { "kilometers", Unit.Kilometer },
            { "km2", Unit.KilometerSq }, { "kms2", Unit.KilometerSq }, { "kilometer2", Unit.KilometerSq }, { "kilometers2", Unit.KilometerSq },
            { "km 2", Unit.KilometerSq }, { "kms 2", Unit.KilometerSq }, { "kilometer 2", Unit.KilometerSq }, { "kilometers 2", Unit.KilometerSq },
            { "km sq", Unit.KilometerSq }, { "kms sq", Unit.KilometerSq }, { "kilometer sq", Unit.KilometerSq }, { "kilometers sq", Unit.KilometerSq },
            { "km/h", Unit.KilometerHr },
            { "kWh/m2", Unit.KilowattHourPerMeterSq }, { "kWh/m²", Unit.KilowattHourPerMeterSq },
            { "W/m2", Unit.WattPerMeterSq }, { "W/m²", Unit.WattPerMeterSq },
            { "m", Unit.Meter }, { "ms", Unit.Meter }, { "meter", Unit.Meter }, { "meters", Unit.Meter },
            { "m2", Unit.MeterSq }, { "ms2", Unit.MeterSq }, { "meter2", Unit.MeterSq }, { "meters2", Unit.MeterSq },
            { "m 2", Unit.MeterSq }, { "ms 2", Unit.MeterSq }, { "meter 2", Unit.MeterSq }, { "meters 2", Unit.MeterSq },
            { "m sq", Unit.MeterSq }, { "ms sq", Unit.MeterSq }, { "meter sq", Unit.MeterSq }, { "meters sq", Unit.MeterSq },
            { "m3", Unit.MeterCube }, { "ms3", Unit.MeterCube }, { "meter3", Unit.MeterCube }, { "meters3", Unit.MeterCube },
            { "m 3", Unit.MeterCube }, { "ms 3", Unit.MeterCube }, { "meter 3", Unit.MeterCube }, { "meters 3", Unit.MeterCube },
            { "cum", Unit.MeterCube }, { "cbm", Unit.MeterCube },
            { "miles", Unit.Mile }, { "mi", Unit.Mile },
            { "miles2", Unit.MileSq }, { "mi2", Unit.MileSq },
            { "miles 2", Unit.MileSq }, { "mi 2", Unit.MileSq },
            { "miles sq", Unit.MileSq }, { "mi sq", Unit.MileSq },
            { "mm", Unit.Millimeter }, { "mms", Unit.Millimeter }, { "millimeter", Unit.Millimeter }, { "millimeters", Unit.Millimeter },
            { "mm2", Unit.MillimeterSq }, { "mms2", Unit.MillimeterSq }, { "millimeter2", Unit.MillimeterSq }, { "millimeters2", Unit.MillimeterSq },
            { "mm 2", Unit.MillimeterSq }, { "mms 2", Unit.MillimeterSq }, { "millimeter 2", Unit.MillimeterSq }, { "millimeters 2", Unit.MillimeterSq },
            { "mm sq", Unit.MillimeterSq }, { "mms sq", Unit.MillimeterSq }, { "millimeter sq", Unit.MillimeterSq }, { "millimeters sq", Unit.MillimeterSq },
            { "%", Unit.Percent }, { "per cent", Unit.Percent }, { "percent", Unit.Percent },
            { "‰", Unit.Permille }, { "per mille", Unit.Permille }, { "permille", Unit.Permille }, { "pro mille", Unit.Permille }, { "promille", Unit.Permille },
            { "rad", Unit.Radian }, { "rads", Unit.Radian }, { "radian", Unit.Radian }, { "radians", Unit.Radian }
        };

        // Create a regex pattern to match any of the units from the dictionary
        string unitPattern = string.Join("|", unitMappings.Keys.Select(Regex.Escape));
        // Alternatives are tried in dictionary order, and the end anchor forces the unit to run to
        // the end of the text, so "5 m2" cannot stop at "m" and must match "m2". The start is not
        // anchored, so any text before the number is ignored.
        string combinedPattern = $@"([-+]?[0-9]*[.,]?[0-9]+)\s*({unitPattern})?$"; // The ? ensures the unit is optional

        // Match the input string to the regex pattern
        Match match = Regex.Match(inputString, combinedPattern, RegexOptions.IgnoreCase);

        if (match.Success)
        {
            // Parse the numeric value
            if (!double.TryParse(match.Groups[1].Value, NumberStyles.Any, CultureInfo.CurrentCulture, out result))
            {
                return false;
            }

            // If the unit exists, map it to the Unit enum
            if (match.Groups[2].Success && unitMappings.TryGetValue(match.Groups[2].Value.Trim(), out Unit parsedUnit))
            {
                inputUnit = parsedUnit;
            }

            return true; // Successful parsing
        }

        return false; // Invalid input
    }

    /// <summary>
    /// Most symbols carry a leading space so they can be appended directly to a number. Degree,
    /// percent, permille, ratio and multiplier sit flush against it. Unknown units map to an empty
    /// string.
    /// </summary>
    public static string GetUnitAbbreviation(Unit unit)
    {
        return unit switch
        {
            Unit.Centimeter => " cm",
            Unit.CentimeterCube => " cm³",
            Unit.CentimeterSq => " cm²",
            Unit.Degree => "°",
            Unit.Foot => " ft",
            Unit.FootCube => " ft³",
            Unit.FootSq => " ft²",
            Unit.Inch => " in",
            Unit.InchCube => " in³",
            Unit.InchSq => " in²",
            Unit.Kilometer => " km",
            Unit.KilometerCube => " km³",
            Unit.KilometerSq => " km²",
            Unit.KilometerHr => " km/h",
            Unit.KilowattHourPerMeterSq => " kWh/m²",
            Unit.Meter => " m",
            Unit.MeterPerSecond => " m/s",
            Unit.MeterSq => " m²",
            Unit.MeterCube => " m³",
            Unit.Mile => " mi",
            Unit.MileCube => " mi³",
            Unit.MileSq => " mi²",
            Unit.Hour => " h",
            Unit.Minute => " min",
            Unit.Millimeter => " mm",
            Unit.MillimeterCube => " mm³",
            Unit.MillimeterSq => " mm²",
            Unit.MillimeterPerHour => " mm/h",
            Unit.None => "",
            Unit.Percent => "%", // No leading space
            Unit.Permille => "‰", // No leading space
            Unit.Radian => " rad",
            Unit.Ratio => ":",
            Unit.WattPerMeterSq => " W/m²",
            Unit.Yard => " yd",
            Unit.YardCube => " yd³",
            Unit.YardSq => " yd²",
            Unit.Multiplier => "x",
            _ => "",
        };
    }
    /// <summary>
    /// Formats the value with exactly decimalPlaces digits after the point, using the current
    /// culture; 3.14159 with the default of 2 gives "3.14".
    /// </summary>
    public static string GetStringWithUnitSymbol(double value, Unit unit, int decimalPlaces = 2)
    {
        string formatter = "0." + new string('0', decimalPlaces);
        string valueAsString = value.ToString(formatter);
        string unitAbbreviation = GetUnitAbbreviation(unit);
        // A ratio is shown with its smaller side as 1: 0.05 becomes "1:20.00" and 2.5 becomes
        // "2.50:1".
        if(unit == Unit.Ratio)
        {
            if (value < 1.0)
            {
                return "1" + unitAbbreviation + (1 / value).ToString(formatter);
            }
            else
            {
                return valueAsString + unitAbbreviation + "1";
            }
        }
        // For None the abbreviation is skipped and the bare number is returned.
        if (unit == Unit.None)
        {
            return valueAsString; 
        }
        return valueAsString + unitAbbreviation;
    }
    /// <summary>
    /// Returns a step one order of magnitude below the value's leading digit, along with the
    /// decimals needed to show that step. A value of 345 gives 10^(2 − 1) = 10 and −1 decimal
    /// places. Negative values use their magnitude, and zero uses a step of 0.1.
    /// </summary>
    public static double CalculateRequiredIncrement( double value,out int decimalPlaces)
    {
        double basedivider = value == 0 ? 0.1 : Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(value))) -1);
        decimalPlaces = -1 * (int)Math.Floor(Math.Log10(basedivider));
        return basedivider;
    }
}
