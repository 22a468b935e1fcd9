using System.Globalization;
using syrarix.Core.Weather;
using syrarix.Data;
using syrarix.Data.Interfaces;

namespace syrarix.ExampleUI;

/// <summary>
/// A site at Munich with a year of weather: an EPW file written here and read back through the
/// project's EPW parser and daily aggregation, as a loaded climate file would be.
/// </summary>
public static class Site
{
    public static IGlobalSettings CreateSettings(string workDirectory)
    {
        string epw = Path.Combine(workDirectory, "site.epw");
        WriteYear(epw);
        // The file has to be written before Parse reads it.
        var hourly = EpwParser.Parse(epw);
        var daily = EpwParser.AggregateDaily(hourly);

        var settings = StandIn.Create<IGlobalSettings>();
        // These coordinates match the LOCATION line that WriteYear writes.
        StandIn.With(settings, nameof(IGlobalSettings.Latitude), 48.14);
        StandIn.With(settings, nameof(IGlobalSettings.Longitude), 11.58);
        StandIn.With(settings, nameof(IGlobalSettings.HourlyWeatherData), hourly.ToArray());
        StandIn.With(settings, nameof(IGlobalSettings.WeatherData), daily.ToArray());
        StandIn.With(settings, nameof(IGlobalSettings.WeatherDataPath), epw);
        settings.LocationPlaceName.Text = "Munich";
        settings.UnitSystem.Unit = Unit.Meter;
        settings.ProjectionYear.MinValue = 2025;
        settings.ProjectionYear.MaxValue = 2075;
        settings.ProjectionYear.CurrentValue = 2025;
        settings.ProjectionScenario.CurrentValue = 1;
        settings.ClimateDataRequested.Active = true;
        settings.ProjectSetupComplete = new BooleanBinding { Active = true };
        return settings;
    }

    /// <summary>
    /// A temperate year: a seasonal and daily temperature swing, sun by day, westerly wind and a
    /// wet afternoon every fourth day.
    /// </summary>
    private static void WriteYear(string path)
    {
        var lines = new List<string> { "LOCATION,Munich,BY,DEU,Example,000000,48.14,11.58,1.0,520" };
        // Seven comment lines bring the header to eight lines, so the hourly records start on the
        // ninth line, as in an EPW file.
        lines.AddRange(Enumerable.Repeat("COMMENTS,written by the UI example", 7));
        var start = new DateTime(2001, 1, 1);
        // 8760 hours exactly fill 2001, which is not a leap year: 1 January 00:00 to 31 December
        // 23:00.
        for (int i = 0; i < 8760; i++)
        {
            var time = start.AddHours(i);
            // At day 201, 15:00, season and day are both about 1, giving 24 °C and 800 of sun. At
            // day 19, 03:00, both are -1, giving -6 °C and no sun.
            double season = Math.Sin(2 * Math.PI * (time.DayOfYear - 110) / 365.0);
            double day = Math.Sin(2 * Math.PI * (time.Hour - 9) / 24.0);
            double sun = Math.Max(0, day) * (450 + 350 * season);
            double temperature = 9 + 10 * season + 5 * day;
            double rain = time.DayOfYear % 4 == 0 && time.Hour is >= 14 and <= 17 ? 1.5 : 0;
            // Direction swings between 190 and 310 degrees, and speed between 1 and 5.
            double windDirection = (250 + 60 * Math.Sin(i / 37.0) + 360) % 360;
            double windSpeed = 3 + 2 * Math.Sin(i / 11.0);
            var fields = new object[35];
            Array.Fill(fields, 0);
            // EPW hours run from 1 to 24, hence Hour + 1. Fields left unset stay 0.
            fields[0] = time.Year; fields[1] = time.Month; fields[2] = time.Day; fields[3] = time.Hour + 1; fields[4] = 60; fields[5] = "?";
            fields[6] = temperature; fields[7] = temperature - 4; fields[8] = 70 - 15 * day; fields[9] = 95000;
            fields[13] = sun; fields[14] = sun * 1.2; fields[15] = sun * 0.3;
            fields[20] = windDirection; fields[21] = windSpeed; fields[22] = 5; fields[23] = 3; fields[24] = 20; fields[25] = 2000;
            fields[33] = rain;
            // The invariant culture writes decimal points, so a comma decimal separator can't
            // split a field.
            lines.Add(string.Join(",", fields.Select(f => Convert.ToString(f, CultureInfo.InvariantCulture))));
        }
        File.WriteAllLines(path, lines);
    }
}
