/*
 * Holds one analog lookup result: a city and its coordinates, or a no-analog flag.
 */
namespace syrarix.Data;

public class ClimateAnalogResult
{
    public bool NoAnalogExists { get; set; }
    public string CityName { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
}
