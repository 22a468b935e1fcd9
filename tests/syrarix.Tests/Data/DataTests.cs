/*
 * Checks several small rule sets in the data layer. These are the documentation catalog's lookups,
 * unit conversion and text parsing, and the default, notification and colour behaviour of
 * bindings. It also covers the design rainfall table's row layout, the land cover imprint order
 * and colours, and the nesting of geocoding request scopes. Each test builds its input inline.
 */
using System.ComponentModel;
using System.Drawing;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Data.LandCover;

namespace syrarix.Tests.Data;

public class DocumentationCatalogTests
{
    [Fact]
    public void EveryModuleResolvesItsEntriesCaseInsensitively()
    {
        foreach (string module in new[] { DocumentationModules.Start, DocumentationModules.Wind, DocumentationModules.Tutorial })
        {
            Assert.NotEmpty(DocumentationCatalog.GetEntries(module));
        }

        // Module and id are given in mixed case, yet the entry comes back with a lowercase id.
        Assert.True(DocumentationCatalog.TryGetEntry("MICROCLIMATE", "Microclimate.Toggle.Wind-Comfort", out DocumentationEntry entry));
        Assert.Equal("microclimate.toggle.wind-comfort", entry.Id);
        Assert.False(string.IsNullOrWhiteSpace(entry.Title));
        Assert.False(string.IsNullOrWhiteSpace(entry.Summary));
    }

    [Fact]
    public void UnknownIdIsFalseButUnknownModuleOrBlankKeyThrows()
    {
        Assert.False(DocumentationCatalog.TryGetEntry("wind", "wind.no-such-entry", out _));
        // An unknown module makes TryGetEntry return false, while GetEntries on the same module
        // throws; a whitespace module is rejected outright.
        Assert.False(DocumentationCatalog.TryGetEntry("no-module", "x", out _));
        Assert.Throws<KeyNotFoundException>(() => DocumentationCatalog.GetEntries("no-module"));
        Assert.Throws<ArgumentException>(() => DocumentationCatalog.TryGetEntry(" ", "x", out _));
    }

    [Fact]
    public void StringsResourceAnswersTheDesignerKeys()
    {
        Assert.Equal("Advanced settings", Strings.AdvancedSettings_Label);
        Assert.Equal("Afternoon", Strings.Afternoon_Label);
    }
}

public class UnitsTests
{
    [Fact]
    public void ConvertsWithinAFamilyAndRefusesAcrossFamilies()
    {
        // 2 miles at 1.609344 km each is 3.218688 km.
        Assert.True(Units.ConvertUnit(2, Unit.Mile, Unit.Kilometer, out double km));
        Assert.Equal(3.218688, km, 6);
        // Converting to Unit.None passes the value through unchanged and reports success.
        Assert.True(Units.ConvertUnit(1, Unit.MeterSq, Unit.None, out double passed));
        Assert.Equal(1, passed);
        // Length and area are different families, so the conversion is refused.
        Assert.False(Units.ConvertUnit(1, Unit.Meter, Unit.MeterSq, out _));
    }

    [Fact]
    public void ParsesValuesRatiosAndUnitSuffixes()
    {
        Assert.True(Units.GetValueFromTextString("5 m2", out Unit unit, out double value));
        Assert.Equal((Unit.MeterSq, 5.0), (unit, value));

        // "1 in 50" reads as the ratio 1 / 50 = 0.02.
        Assert.True(Units.GetValueFromTextString("1 in 50", out unit, out value));
        Assert.Equal((Unit.Ratio, 0.02), (unit, value));

        // A zero denominator and text without a number both fail.
        Assert.False(Units.GetValueFromTextString("1:0", out _, out _));
        Assert.False(Units.GetValueFromTextString("metres", out _, out _));

        // Square and cubic suffixes written with a digit.
        Assert.True(Units.GetValueFromTextString("5 in2", out unit, out value));
        Assert.Equal((Unit.InchSq, 5.0), (unit, value));
        Assert.True(Units.GetValueFromTextString("12 ft3", out unit, out value));
        Assert.Equal((Unit.FootCube, 12.0), (unit, value));
    }
}

public class BindingTests
{
    [Fact]
    public void NumericalBindingRestoresItsFirstSavedDefaultsAndNotifies()
    {
        var binding = new NumericalBinding { MinValue = 0, MaxValue = 10, CurrentValue = 4 };
        var changed = new List<string>();
        binding.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // The second save after the change to 7 does not overwrite the first, so restoring brings
        // back 4.
        binding.SaveDefaultValues();
        binding.CurrentValue = 7;
        binding.SaveDefaultValues();
        binding.RestoreDefaultValues();

        Assert.Equal(4, binding.CurrentValue);
        Assert.Contains(nameof(NumericalBinding.CurrentValue), changed);
    }

    [Fact]
    public void SuppressedBindingAppliesChangesWithoutEvents()
    {
        var binding = new NumericalBinding { MinValue = 0, MaxValue = 10 };
        int events = 0;
        binding.PropertyChanged += (_, _) => events++;

        binding.SuppressNotifications();
        binding.CurrentValue = 3;
        // Changes made while suppressed stay applied, and resuming raises no catch-up event.
        binding.ResumeNotifications();

        Assert.Equal(3, binding.CurrentValue);
        Assert.Equal(0, events);
    }

    [Fact]
    public void GradientPresetAppliedToABindingInterpolatesItsStops()
    {
        var preset = GradientPresets.GetByCategory(PresetCategory.Analytical)[0];
        var gradient = new GradientBinding(preset.Stops, preset.Name, preset.IsDiscrete);

        // Positions outside 0..1 clamp to the end stops: −1 gives the first colour and 2 the last.
        Assert.Equal(preset.Stops[0].Color.ToArgb(), gradient.GetColorAt(-1f).ToArgb());
        Assert.Equal(preset.Stops[^1].Color.ToArgb(), gradient.GetColorAt(2f).ToArgb());
        Assert.Empty(GradientPresets.GetByCategory(PresetCategory.Calm));

        var twoStops = new GradientBinding(new[] { new GradientStop(0, Color.Black), new GradientStop(1, Color.White) });
        Color middle = twoStops.GetColorAt(0.5f);
        // Halfway between black and white gives about 127 per channel; the range leaves room for
        // rounding.
        Assert.InRange(middle.R, 120, 135);
    }
}

public class DataRulesTests
{
    [Fact]
    public void DesignRainfallLooksUpRowMajorAndRejectsBadDepths()
    {
        // Six depths for 2 durations × 3 return periods are stored row by row, so the 120-minute
        // row is 15, 30, NaN.
        var table = new DesignRainfallTable
        {
            SampleYears = 30,
            DurationsMinutes = [60, 120],
            ReturnPeriodsYears = [2, 10, 100],
            DepthsMm = [10, 20, 30, 15, 30, double.NaN],
        };

        // A 30 mm depth over 120 minutes is 15 mm per hour.
        Assert.True(table.TryGetIntensityMmPerHour(120, 10, out double intensity));
        Assert.Equal(15, intensity);
        // The NaN cell and the unlisted 30-minute duration both give false.
        Assert.False(table.TryGetDepthMm(120, 100, out _));
        Assert.False(table.TryGetDepthMm(30, 2, out _));
    }

    [Fact]
    public void LandCoverImprintOrderLeavesOutNoneAndZoning()
    {
        IReadOnlyList<LandCoverClass> order = LandCoverTaxonomy.ImprintOrder;

        Assert.DoesNotContain(LandCoverClass.None, order);
        Assert.DoesNotContain(LandCoverClass.Zoning, order);
        Assert.Equal(LandCoverClass.Building, order[0]);
        Assert.Equal(0xFFFF00FFu, LandCoverTaxonomy.GetColorArgb(LandCoverClass.None));
    }

    [Fact]
    public void GeocodingOriginScopesNestAndSanitize()
    {
        // The origin is trimmed and its slash becomes an underscore.
        using (GeocodingRequestContext.PushOrigin(" map/search "))
        {
            Assert.Equal("map_search", GeocodingRequestContext.Origin);
            using (GeocodingRequestContext.SuppressUsageLogging())
            {
                Assert.True(GeocodingRequestContext.IsUsageLoggingSuppressed);
            }
            // Suppression ends with its own scope, and the origin falls back to "Unknown" once the
            // outer scope is disposed.
            Assert.False(GeocodingRequestContext.IsUsageLoggingSuppressed);
        }

        Assert.Equal("Unknown", GeocodingRequestContext.Origin);
    }
}
