/*
 * Exercises the weather code on synthetic input. Hourly CSV files are written to a temporary
 * folder, reduced to a typical year, then written and read back as EPW. Separate checks cover the
 * UTCI formula, wind comfort classes, the wind rose and design rainfall statistics. Each
 * file-based test deletes its folder in a finally block, so a failed assertion still cleans up.
 */
using System.Globalization;
using syrarix.Core.Weather;
using syrarix.Data;

namespace syrarix.Tests.Core;

public class WeatherTests
{
    /// <summary>
    /// Builds an hourly record with only wind speed and direction set, the only fields the wind
    /// tests below need.
    /// </summary>
    private static HourlyWeatherData Hour(double speed, double direction) =>
        new() { WindSpeed = speed, WindDirection = direction };

    [Fact]
    public void TypicalYear_SkipsTheOutlierYear_AndWritesAReadableEpw()
    {
        string dir = Directory.CreateTempSubdirectory("syrarix-tmy").FullName;
        try
        {
            // Three years of hourly ERA5-style CSVs; 2002 is 20 K hotter than the other two.
            var t = new List<string> { "time,d2m,t2m" };
            var w = new List<string> { "time,u10,v10" };
            var r = new List<string> { "time,ssrd,strd" };
            var p = new List<string> { "time,sp,tp" };
            for (var time = new DateTime(2001, 1, 1); time.Year < 2004; time = time.AddHours(1))
            {
                // Air temperature in kelvin swings ±8 K about 283.15 K over the year: 2 to 18 °C
                // in normal years and 22 to 38 °C in the outlier year. Any outlier hour would
                // therefore break the −5 to 25 °C check on the EPW below.
                double temp = 283.15 + 8 * Math.Sin(2 * Math.PI * time.DayOfYear / 365.0) + (time.Year == 2002 ? 20 : 0);
                string stamp = time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                // The dew point is kept 5 K below the air temperature.
                t.Add(FormattableString.Invariant($"{stamp},{temp - 5},{temp}"));
                // A constant u = 3, v = 1 gives a speed of √10 ≈ 3.16 m/s, the value checked on
                // the first EPW hour.
                w.Add(FormattableString.Invariant($"{stamp},3,1"));
                // Short-wave radiation is present only from hour 9 to 15; long-wave stays
                // constant.
                r.Add(FormattableString.Invariant($"{stamp},{(time.Hour is > 8 and < 16 ? 1.5e6 : 0)},1e6"));
                p.Add(FormattableString.Invariant($"{stamp},101325,0"));
            }
            File.WriteAllLines(Path.Combine(dir, "temperature.csv"), t);
            File.WriteAllLines(Path.Combine(dir, "wind.csv"), w);
            File.WriteAllLines(Path.Combine(dir, "radiation.csv"), r);
            File.WriteAllLines(Path.Combine(dir, "pressure_precipitation.csv"), p);

            var processor = new TmyProcessor();
            var tmy = processor.LoadAndProcessTmy(dir, 48.0, 11.0, 0);
            // No record of the typical year may come from the hot year.
            Assert.DoesNotContain(tmy, rec => rec.Time.Year == 2002);

            string epw = Path.Combine(dir, "tmy.epw");
            processor.WriteEpwFile(tmy, epw, 48.0, 11.0, 1);
            var hours = EpwParser.Parse(epw);
            // The EPW round trip must keep exactly one hour per typical-year record.
            Assert.Equal(tmy.Count, hours.Count);
            Assert.All(hours, h => Assert.InRange(h.DryBulbTemperature, -5, 25));
            Assert.InRange(hours[0].WindSpeed, 3.1, 3.2);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void TypicalYear_AnEmptyTemperatureCellTakesANeighbouringHour()
    {
        string dir = Directory.CreateTempSubdirectory("syrarix-tmy").FullName;
        try
        {
            // One year at 10 °C whose temperature file leaves the air temperature of one hour a day empty.
            var t = new List<string> { "time,d2m,t2m" };
            for (var time = new DateTime(2001, 1, 1); time.Year < 2002; time = time.AddHours(1))
                t.Add(time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + (time.Hour == 12 ? ",278.15," : ",278.15,283.15"));
            File.WriteAllLines(Path.Combine(dir, "temperature.csv"), t);

            var tmy = new TmyProcessor().LoadAndProcessTmy(dir, 48.0, 11.0, 0);
            Assert.All(tmy, rec => Assert.Equal(10, rec.TempC, 6));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void EpwParser_MissingFileGivesNoHours()
    {
        // A missing file yields an empty list rather than an exception.
        Assert.Empty(EpwParser.Parse(Path.Combine(Path.GetTempPath(), "no-such-file.epw")));
    }

    [Fact]
    public void Utci_EqualsAirTemperatureAtReferenceConditions_AndRisesWithRadiantTemperature()
    {
        // With radiant temperature equal to the 20 °C air temperature and light wind, the result
        // must stay within 2 K of the air temperature.
        double reference = UtciCalculator.Calculate(20, 0.5, 20, 50);
        Assert.InRange(reference, 18, 22);
        Assert.True(UtciCalculator.Calculate(20, 0.5, 50, 50) > reference + 5);
        // At 0 °C, a 10 m/s wind must give a lower value than 0.5 m/s.
        Assert.True(UtciCalculator.Calculate(0, 10, 0, 50) < UtciCalculator.Calculate(0, 0.5, 0, 50));
    }

    [Fact]
    public void WindComfort_ClassifiesShelteredAndExposedProbes()
    {
        // Two probes, four sectors: probe 0 sees 20 % of the met speed, probe 1 twice it.
        var ratios = Enumerable.Range(0, 4).Select(_ => new[] { 0.2f, 2.0f }).ToArray();
        // There are 96 hours at 3 m/s and 4 hours at 6 m/s, all at direction 0. Probe 0 therefore
        // sees 0.6 and 1.2 m/s, and probe 1 sees 6 and 12 m/s.
        var hourly = Enumerable.Range(0, 100).Select(i => Hour(i < 96 ? 3 : 6, 0)).ToArray();

        var lawson = WindComfortAssessor.Assess(ratios, 4, hourly, ComfortStandard.Lawson2001);
        Assert.Equal(ComfortCategory.A, lawson.ProbeCategories[0]);
        Assert.Equal(ComfortCategory.B, lawson.ProbeCategories[1]);   // only 4 % of hours above 6 m/s

        var nen = WindComfortAssessor.Assess(ratios, 4, hourly, ComfortStandard.NEN8100);
        Assert.Equal(ComfortCategory.A, nen.ProbeCategories[0]);
        Assert.Equal(ComfortCategory.E, nen.ProbeCategories[1]);      // every hour above 5 m/s
        Assert.Equal(1f, WindComfortAssessor.CategoryToNormalized(ComfortCategory.Unsafe, ComfortStandard.NEN8100));
        // An empty hourly series is refused.
        Assert.Throws<ArgumentException>(() => WindComfortAssessor.Assess(ratios, 4, Array.Empty<HourlyWeatherData>(), ComfortStandard.NEN8100));
    }

    [Fact]
    public void WindRose_CountsCalmsAndSectors()
    {
        // Speeds 0, 4, 6 and 2 come at 2°-step directions 0°, 2°, 88° and 93°. The calm hour
        // counts 1/4. With four 90° sectors, 2° falls in sector 0, while 88° and 93° fall in
        // sector 1, whose mean speed is (6 + 2) / 2 = 4. Frequencies are shares of all four hours,
        // calms included.
        var hourly = new[] { Hour(0, 0), Hour(4, 2), Hour(6, 88), Hour(2, 93) };
        var rose = WindRoseAnalyzer.Analyze(hourly, 4);
        Assert.Equal(0.25f, rose.CalmFrequency);
        Assert.Equal(0.25f, rose.Sectors[0].Frequency);
        Assert.Equal(0.5f, rose.Sectors[1].Frequency);
        Assert.Equal(4f, rose.Sectors[1].MeanSpeed);
        // 350° is nearer 0° than 270°, so it wraps to sector 0.
        Assert.Equal(0, WindRoseAnalyzer.NearestSector(350, 4));
        Assert.Throws<ArgumentException>(() => WindRoseAnalyzer.Analyze(hourly, 0));
    }

    [Fact]
    public void DesignRainfall_DeepensWithReturnPeriod_AndNeedsAYear()
    {
        var hourly = new List<(DateTime, double)>();
        for (var time = new DateTime(2000, 1, 1); time.Year < 2010; time = time.AddHours(1))
        {
            // One storm a year in July, heavier each year: (year - 1995) mm/h for three hours.
            bool storm = time.Month == 7 && time.Day == 1 && time.Hour < 3;
            // Each year's peak one-hour depth is year − 1995 mm, 5 to 14 mm across the ten years,
            // and its three-hour depth is three times that.
            hourly.Add((time, storm ? time.Year - 1995 : 0));
        }

        var table = DesignRainfallAnalyzer.FromHourly(hourly);
        Assert.NotNull(table);
        Assert.True(table.TryGetDepthMm(60, 2, out double twoYear));
        Assert.True(table.TryGetDepthMm(60, 10, out double tenYear));
        Assert.True(table.TryGetDepthMm(180, 10, out double tenYearThreeHours));
        // The two-year depth can be neither below the smallest annual peak of 5 mm nor above the
        // ten-year depth.
        Assert.InRange(twoYear, 5, tenYear);
        Assert.True(tenYearThreeHours > tenYear);
        // A 20-year quantile must extrapolate past the largest of four samples.
        Assert.True(DesignRainfallAnalyzer.GumbelQuantile(new double[] { 10, 12, 14, 16 }, 20) > 16);

        // 1000 hours is less than a year, so no table is built.
        Assert.Null(DesignRainfallAnalyzer.FromHourly(hourly.Take(1000).ToList()));
    }
}
