/*
 * A value type holding one weather record: five integer timestamp parts followed by twenty-seven
 * double readings. Assignment and parameter passing copy the whole row, so edits to a copy taken
 * from a list do not reach the stored row.
 */
namespace syrarix.Data;

/// <summary>
/// Represents a single row of hourly weather data.
/// </summary>
public struct HourlyWeatherData
{
    /// <summary>
    /// The date fields default to zero, so an unset row has Month and Day 0, which no calendar date
    /// uses.
    /// </summary>
    public int Year;
    public int Month;
    public int Day;
    public int Hour;
    public int Minute;

    public double DryBulbTemperature;
    public double DewPointTemperature;
    public double RelativeHumidity;
    public double AtmosphericStationPressure;
    public double ExtraterrestrialHorizontalRadiation;
    public double ExtraterrestrialDirectNormalRadiation;
    public double HorizontalInfraredRadiationIntensity;
    public double GlobalHorizontalRadiation;
    public double DirectNormalRadiation;
    public double DiffuseHorizontalRadiation;
    public double GlobalHorizontalIlluminance;
    public double DirectNormalIlluminance;
    public double DiffuseHorizontalIlluminance;
    public double ZenithLuminance;
    public double WindDirection;
    public double WindSpeed;
    public double TotalSkyCover;
    public double OpaqueSkyCover;
    public double Visibility;
    public double CeilingHeight;
    public double PrecipitableWater;
    public double AerosolOpticalDepth;
    public double SnowDepth;
    public double DaysSinceLastSnowfall;
    public double Albedo;
    public double LiquidPrecipitationDepth;
    public double LiquidPrecipitationQuantity;
}
