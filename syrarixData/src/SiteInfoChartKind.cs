namespace syrarix.Data;

/// <summary>
/// Charts on the site insights panel.
/// </summary>
public enum SiteInfoChartKind
{
    TemperaturePrecipitation,
    ClimateAnalogMap,
    RelativeHumidityHeatmap,
    SunHoursHeatmap,
    WindRoseYear,
    WindRoseSeasons,
    WindRoseTimeOfDay,
    WindVelocityHeatmap,
    WindDirectionHeatmap,
    /// <summary>
    /// The UTCI charts cover every sun/shade and wind/sheltered pairing, once for temperature and
    /// once for stress.
    /// </summary>
    UtciTemperatureSunWind,
    UtciStressSunWind,
    UtciTemperatureShadeWind,
    UtciStressShadeWind,
    UtciTemperatureSunSheltered,
    UtciStressSunSheltered,
    UtciTemperatureShadeSheltered,
    UtciStressShadeSheltered,
    HeatingCoolingDegreeDays,
    PrecipitationHeatmap,
    PrecipitationRadial,
    /// <summary>
    /// The custom wind rose comes last, after the fixed year, season and time-of-day roses.
    /// </summary>
    WindRoseCustom,
    /// <summary>
    /// The report's own charts, asked for by the report export; the site insights export draws
    /// none of them.
    /// </summary>
    MonthlyAverageTemperature,
    SolarRadiation,
    MinimumMaximumTemperatureRange,
    TemperatureDistribution,
    FutureClimateProjections,
    Rainfall,
    WindTemperatureRoses,
    TemperatureProfile,
    DiurnalCycles,
    TmyTemperaturePercentiles,
    WindSpeedDistribution,
    WindDirectionDistribution
}
