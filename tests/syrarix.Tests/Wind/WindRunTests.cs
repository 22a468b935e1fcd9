using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Runtime;
using syrarix.Commands;
using syrarix.Data;
using syrarix.Tests.Analysis;

namespace syrarix.Tests.WindAnalysis;

/// <summary>
/// A wind study on the ground-and-box scene: a domain around the box, a wind direction, the
/// module switched on with its feature set as a licence would set it.
/// </summary>
[Collection("Analysis")]
public sealed class WindRunTests
{
    private readonly AnalysisHost _host;

    public WindRunTests(AnalysisHost host) => _host = host;

    private static bool WaitFor(Func<bool> condition, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < until)
        {
            StandInHost.RunPending();
            Thread.Sleep(20);
        }
        return condition();
    }

    /// <summary>
    /// A domain around the box at a 45 degree wind, the module switched on, then the wait for the
    /// running flag (set on the UI thread) and the first published statistics; the module is
    /// switched off and the domain cleared afterwards.
    /// </summary>
    private void Run(WindManager wind, Action whileOn, Action configure = null)
    {
        wind.Feature.Active = true;
        try
        {
            configure?.Invoke();
            wind.AnalysisMeshRotation.CurrentValue = 45;
            Assert.Equal(Result.Success, SyrarixAddSimulationDomain.SetDomain(_host.Doc, wind, new BoundingBox(-9, -9, 0, 9, 9, 12)));
            wind.Toggle.Active = true;
            Assert.True(wind.WaitForAnalysisIdle(120_000));
            Assert.True(WaitFor(() => wind.IsSimulationRunning.Active && wind.LatestStatistics != null));
            whileOn();
        }
        finally
        {
            wind.Toggle.Active = false;
            Assert.True(WaitFor(() => wind.SimulationStopCompletion.IsCompleted));
            Assert.True(wind.SimulationStopCompletion.Result);
            wind.ClearDomain();
            wind.Feature.Active = false;
            StandInHost.RunPending();
        }

        Assert.False(wind.IsSimulationRunning.Active);
        Assert.Null(wind.LatestStatistics);
    }

    [Fact]
    public void A_wind_study_started_by_command_reports_its_feature_locked()
    {
        var wind = _host.Managers.WindManager;
        _host.TakeOutput();
        try
        {
            StandInHost.RunScript("syrarixApiSetAnalysis Wind", false);
            StandInHost.RunScript("syrarixApiSetDomain Wind 0,0,0 9 12", false);
            Assert.True(wind.WaitForAnalysisIdle(60_000));
            Assert.Contains("Analysis feature locked!", _host.TakeOutput());
        }
        finally
        {
            StandInHost.RunScript("syrarixApiSetAnalysis None", false);
            wind.ClearDomain();
        }
    }

    [Fact]
    public void A_wind_study_runs_on_the_stand_in_solver_and_fills_the_pedestrian_level_statistics()
    {
        var wind = _host.Managers.WindManager;
        Run(wind, () =>
        {
            Assert.True(wind.IsSimulationRunning.Active);
            Assert.True(wind.CurrentIteration > 0);
            var statistics = wind.LatestStatistics;
            Assert.True(statistics.ValidPixelCount > 0);
            Assert.Equal("wind:velocity", statistics.VariantKey);
            // No air moves on the stand-in: every probe sits in the lowest velocity band.
            Assert.Equal(statistics.ValidPixelCount, statistics.Histogram[0]);
        });
    }

    [Fact]
    public void A_comfort_study_completes_is_assessed_against_the_weather_and_shows_each_standard()
    {
        var wind = _host.Managers.WindManager;
        Run(wind, configure: () =>
        {
            string epw = WriteEpw();
            SyrarixData.GlobalSettings.LocTime.LoadWeatherDataFromEpw(epw);
            File.Delete(epw);
            wind.WindComfortMode.Active = true;
        }, whileOn: () =>
        {
            Assert.True(WaitFor(() => wind.IsWindComfortStudyComplete && wind.IsPaused.Active));
            Assert.True(WaitFor(() => wind.LatestStatistics?.VariantKey == "wind:comfort"));
            // Still air is comfortable everywhere: class A under Lawson's six classes.
            Assert.Equal(6, wind.LatestStatistics.BucketCount);
            Assert.Equal(wind.LatestStatistics.ValidPixelCount, wind.LatestStatistics.Histogram[0]);

            // NEN 8100 in safety display: three safety classes, all without risk.
            wind.ComfortStandardToggle.CurrentValue = 2;
            wind.NenSafetyMode.Active = true;
            Assert.True(WaitFor(() => wind.LatestStatistics?.VariantKey == "wind:nen-safety"));
            Assert.Equal(3, wind.LatestStatistics.BucketCount);
            Assert.Equal(wind.LatestStatistics.ValidPixelCount, wind.LatestStatistics.Histogram[0]);
            wind.NenSafetyMode.Active = false;
            wind.ComfortStandardToggle.CurrentValue = 0;
            wind.WindComfortMode.Active = false;
        });
    }

    /// <summary>Two days of hourly weather at 4 m/s from the west, as an EPW file.</summary>
    private static string WriteEpw()
    {
        var lines = Enumerable.Repeat("header", 8).ToList();
        for (int day = 1; day <= 2; day++)
            for (int hour = 1; hour <= 24; hour++)
            {
                var fields = Enumerable.Repeat("0", 35).ToArray();
                (fields[0], fields[1], fields[2], fields[3], fields[4]) = ("2001", "6", day.ToString(), hour.ToString(), "0");
                (fields[6], fields[7], fields[8], fields[9]) = ("20", "10", "50", "101325");
                (fields[20], fields[21]) = ("270", "4");
                lines.Add(string.Join(",", fields));
            }
        string path = Path.Combine(Path.GetTempPath(), $"syrarix-wind-{Guid.NewGuid():N}.epw");
        File.WriteAllLines(path, lines);
        return path;
    }
}
