/*
 * Immutable city record: name, country, population, coordinates and per-month temperature and
 * precipitation normals that the climate analog matcher compares.
 */
namespace syrarix.Core.Weather;

public sealed class CityClimateRecord
{
    public required string Name { get; init; }

    public required string Country { get; init; }

    public long Population { get; init; }

    public double Latitude { get; init; }

    public double Longitude { get; init; }

    public required float[] MonthlyTempC { get; init; }

    public required float[] MonthlyPrecipMm { get; init; }
}
