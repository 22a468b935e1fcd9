using syrarix.Core.Weather;
using syrarix.Data;

namespace syrarix.Tests.WindAnalysis;

/// <summary>The comfort rules the wind manager applies to a finished study's speed ratios.</summary>
public class WindComfortRuleTests
{
    private static HourlyWeatherData Hour(double speed) => new() { WindSpeed = speed, WindDirection = 0 };

    [Fact]
    public void Nen8100_safety_classes_follow_the_share_of_hours_above_15_metres_a_second()
    {
        // One probe seeing twice the met speed over 10000 hours; 3, 10 or 40 of those hours blow
        // at 10 m/s (20 m/s at the probe), the rest at 5 m/s.
        WindSafetyCategory Safety(int stormHours)
        {
            var hourly = Enumerable.Range(0, 10000).Select(i => Hour(i < stormHours ? 10 : 5)).ToArray();
            return WindComfortAssessor.Assess([[2.0f]], 1, hourly, ComfortStandard.NEN8100).SafetyCategories[0];
        }

        Assert.Equal(WindSafetyCategory.NoRisk, Safety(3));        // 0.03 % of hours
        Assert.Equal(WindSafetyCategory.LimitedRisk, Safety(10));  // 0.1 %
        Assert.Equal(WindSafetyCategory.Dangerous, Safety(40));    // 0.4 %
        Assert.Equal([0f, 0.5f, 1f], new[] { WindSafetyCategory.NoRisk, WindSafetyCategory.LimitedRisk, WindSafetyCategory.Dangerous }
            .Select(WindComfortAssessor.SafetyCategoryToNormalized));

        // The Lawson ladders carry no safety classes.
        Assert.Null(WindComfortAssessor.Assess([[2.0f]], 1, [Hour(5)], ComfortStandard.Lawson2001).SafetyCategories);
    }

    [Fact]
    public void A_recorded_nen_frame_keeps_comfort_and_safety_in_one_value_and_outside_probes_stay_unset()
    {
        float[] comfort = [0f, 0.2f, 0.4f, 0.6f, 0.8f, 1f];
        float[] safety = [1f, 0.5f, 0f, 0.5f, 1f, 0f];
        for (int i = 0; i < comfort.Length; i++)
        {
            float packed = NenComfortSafetyEncoding.Pack(comfort[i], safety[i]);
            Assert.Equal(comfort[i], NenComfortSafetyEncoding.Unpack(packed, safety: false), 5);
            Assert.Equal(safety[i], NenComfortSafetyEncoding.Unpack(packed, safety: true), 5);
        }

        Assert.True(float.IsNaN(NenComfortSafetyEncoding.Pack(float.NaN, 0.5f)));
        Assert.True(float.IsNaN(NenComfortSafetyEncoding.Unpack(float.NaN, safety: true)));
    }
}
