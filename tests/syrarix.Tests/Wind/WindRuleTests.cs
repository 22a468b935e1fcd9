using Rhino.Geometry;
using syrarix.Tests.Analysis;

namespace syrarix.Tests.WindAnalysis;

/// <summary>The rules the wind manager keeps while its settings are edited.</summary>
[Collection("Analysis")]
public sealed class WindRuleTests
{
    private readonly AnalysisHost _host;

    public WindRuleTests(AnalysisHost host) => _host = host;

    [Fact]
    public void The_emitter_grid_is_kept_inside_the_domain_cylinder_with_a_three_metre_margin()
    {
        var wind = _host.Managers.WindManager;
        // A 20 m wide, 20 m high domain: a cylinder of radius 10.
        wind.OnBoundingBoxChanged(new BoundingBox(-10, -10, 0, 10, 10, 20), false);
        try
        {
            Assert.NotEmpty(wind.GetEmitterObjects());

            wind.SetEmitterGridAlong(100, false);
            Assert.True(wind.TryGetEmitterGridCoords(out double along, out _));
            Assert.Equal(7, along, 9);
            wind.SetEmitterGridAlong(-100, false);
            wind.TryGetEmitterGridCoords(out along, out _);
            Assert.Equal(-7, along, 9);

            // Sideways the limit is the chord at that distance, less the margin.
            wind.SetEmitterGridLateralMove(100, false);
            wind.TryGetEmitterGridCenter(out _, out double lateral, out _);
            Assert.Equal(Math.Sqrt(100 - 49) - 3, lateral, 9);

            // Up and down the whole grid (22.5 % of the height) stays inside the domain.
            wind.SetEmitterGridVerticalMove(100, false);
            wind.TryGetEmitterGridCenter(out _, out _, out double height);
            Assert.Equal(10 - 0.225 * 20 / 2, height, 9);
        }
        finally
        {
            wind.OnBoundingBoxChanged(BoundingBox.Empty, false);
        }
    }

    [Fact]
    public void A_comfort_period_day_past_the_end_of_its_month_is_pulled_back_into_it()
    {
        var wind = _host.Managers.WindManager;
        wind.StartMonth.CurrentValue = 2;
        wind.StartDay.CurrentValue = 31;
        Assert.Equal(28, wind.StartDay.CurrentValue);
        Assert.Equal(28, wind.StartDay.MaxValue);

        wind.EndMonth.CurrentValue = 4.4;
        wind.EndDay.CurrentValue = 31;
        Assert.Equal(4, wind.EndMonth.CurrentValue);
        Assert.Equal(30, wind.EndDay.CurrentValue);

        wind.EndMonth.CurrentValue = 12;
        wind.EndDay.CurrentValue = 31;
        wind.StartMonth.CurrentValue = 1;
        wind.StartDay.CurrentValue = 1;
    }
}
