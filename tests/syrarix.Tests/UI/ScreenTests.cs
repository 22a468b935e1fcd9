/*
 * Builds each analysis screen and licence overlay offscreen, lets it settle and checks that it
 * lays out and draws. Further tests cover single behaviours: Insights group switching and text,
 * the wind narrative, the legend bar, the daylight quality toggle, chart export and the calendar
 * series of hourly weather. Services come from StandIn.Create, and the settings live in a
 * temporary directory that Dispose deletes. Drawing is judged by InkPixels, a coarse count of
 * pixels that differ from the top-left corner.
 */
using System.Drawing;
using SkiaSharp;
using syrarix.Core.Weather;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.ExampleUI;
using syrarix.UI;
using syrarix.UI.Core;
using static syrarix.Tests.UICore.Offscreen;

namespace syrarix.Tests.UI;

/// <summary>
/// The screens share the animation manager and the style manager with the toolkit's tests, so
/// they run in the same serial collection.
/// </summary>
[Collection("UICore")]
public class ScreenTests : IDisposable
{
    private readonly string _work = Directory.CreateTempSubdirectory("syrarix-ui-tests").FullName;
    private readonly IGlobalSettings _settings;

    public ScreenTests() => _settings = Site.CreateSettings(_work);

    public void Dispose() => Directory.Delete(_work, true);

    private static bool IsShown(Control control)
    {
        for (var c = control; c != null; c = c.Parent)
            if (!c.Visible) return false;
        return true;
    }

    /// <summary>
    /// Samples every second pixel in each direction, so the count is about a quarter of the
    /// differing pixels: a 420 by 900 picture gives at most 210 × 450 = 94,500 samples.
    /// </summary>
    private static int InkPixels(SKBitmap bitmap)
    {
        var background = bitmap.GetPixel(0, 0);
        int count = 0;
        for (int y = 0; y < bitmap.Height; y += 2)
            for (int x = 0; x < bitmap.Width; x += 2)
                if (bitmap.GetPixel(x, y) != background) count++;
        return count;
    }

    public static TheoryData<string> Screens => new()
    {
        "Sunlight", "Daylight", "Wind", "Microclimate", "Stormwater", "Earthworks", "Views",
        "Biodiversity", "Eula", "Seat", "ClaimRequest", "Quota", "LicensePending"
    };

    private Control BuildScreen(string name)
    {
        var clipboard = StandIn.Create<IClipboardService>();
        var auth = StandIn.Create<IAuthService>();
        // Any name not matched above, LicensePending included, builds the licence pending overlay.
        return name switch
        {
            "Sunlight" => Sunlight.Build(_settings, StandIn.Create<ISunlightManager>(), StandIn.Create<IAIService>(), clipboard),
            "Daylight" => Daylight.Build(_settings, StandIn.Create<IDaylightManager>(), clipboard),
            "Wind" => Wind.Build(_settings, StandIn.Create<IWindManager>(), clipboard),
            "Microclimate" => Microclimate.Build(_settings, Midsummer(StandIn.Create<IMicroclimateManager>()), clipboard),
            "Stormwater" => Stormwater.Build(_settings, StandIn.Create<IStormwaterManager>()),
            "Earthworks" => Earthworks.Build(_settings, StandIn.Create<IEarthworksManager>(), clipboard),
            "Views" => Views.Build(_settings, StandIn.Create<IViewsManager>()),
            "Biodiversity" => Biodiversity.Build(),
            "Eula" => EulaOverlay.Build(auth),
            "Seat" => SeatOverlay.Build(StandIn.With(auth, nameof(IAuthService.Seat), new SeatState { Block = SeatBlock.Claimable, HolderDevice = "Studio PC", HolderOnline = true }), () => { }),
            "ClaimRequest" => ClaimRequestOverlay.Build(auth, new SeatClaimRequest { ClaimId = "1", RequesterDeviceName = "Laptop", SecondsRemaining = 30 }, () => { }),
            "Quota" => QuotaOverlay.Build(DateTime.Today.AddDays(1)),
            _ => LicensePendingOverlay.Build()
        };
    }

    /// <summary>
    /// Sets the microclimate date to 21 June at 12:00, so the screen builds for one definite hour.
    /// </summary>
    private static IMicroclimateManager Midsummer(IMicroclimateManager manager)
    {
        manager.UtciMonth.CurrentValue = 6;
        manager.UtciDay.CurrentValue = 21;
        manager.UtciHour.CurrentValue = 12;
        return manager;
    }

    [Theory]
    [MemberData(nameof(Screens))]
    public void ScreenBuildsLaysOutAndDraws(string name)
    {
        var panel = new StackPanel { EnableDropShadow = false };
        panel.AddChild(BuildScreen(name));
        var host = new OffscreenHost(panel, 420, 900);
        // After settling, a non-zero height and more than 500 ink samples count as laid out and
        // drawn.
        host.Settle(0.5f);

        using var bitmap = host.Render();
        Assert.True(panel.Children[0].Bounds.Height > 0);
        Assert.True(InkPixels(bitmap) > 500, $"{name} drew next to nothing");
    }

    [Fact]
    public void InsightsLoadsItsDetailsFromTheWeatherAndSwitchesGroupsFromItsMenu()
    {
        // Index 0 opens on the START group; EnsureDetailsLoaded fills the detail cards before the
        // first settle.
        var screen = (InsightsContentPanel)InsightsUI.Build(_settings, StandIn.Create<IAIService>(), NullUsageLogger.Instance, initialGroupIndex: 0);
        var host = new OffscreenHost(screen, 1100, 1500);
        screen.EnsureDetailsLoaded();
        host.Settle();

        Label GroupTitle(string title) => Tree(screen).OfType<Label>().Single(l => l.Text == title);
        Assert.True(IsShown(GroupTitle("START")));
        Assert.False(IsShown(GroupTitle("WIND")));
        // The metrics read the year of weather: its mean temperature is about 9 °C.
        Assert.Contains(Tree(screen).OfType<syrarix.UI.Controls.TextBlock>(), t => t.Text.StartsWith("Avg: 9", StringComparison.Ordinal));

        // The third header button, zero-based index 2, switches to the WIND group.
        var windButton = screen.ChromeHeader!.Children.OfType<Button>().ElementAt(2);
        host.Click(OffscreenHost.CenterOf(windButton));
        host.Settle();

        Assert.True(IsShown(GroupTitle("WIND")));
        Assert.False(IsShown(GroupTitle("START")));
        using var bitmap = host.Render();
        // The 1100 by 1500 picture gives 550 × 750 = 412,500 samples, of which more than 20,000
        // must be ink.
        Assert.True(InkPixels(bitmap) > 20000);
    }

    [Fact]
    public void InsightsDesignRainfallOfAShortRecordShowsNoDepthForAReturnPeriodItLacks()
    {
        // Five years of record give the 2- and 5-year periods only; the card opens on 10 years.
        StandIn.With(_settings, nameof(IGlobalSettings.DesignRainfallBaseline), new DesignRainfallTable
        {
            SampleYears = 5,
            DurationsMinutes = DesignRainfallAnalyzer.DisplayDurationsMinutes,
            ReturnPeriodsYears = [2, 5],
            DepthsMm = Enumerable.Repeat(12.0, DesignRainfallAnalyzer.DisplayDurationsMinutes.Length * 2).ToArray()
        });
        // Depths are 12 mm for every duration and both periods; with no 10-year column, the title
        // must stay exactly "Design rainfall" with nothing appended.
        var screen = (InsightsContentPanel)InsightsUI.Build(_settings, StandIn.Create<IAIService>(), NullUsageLogger.Instance, initialGroupIndex: 0);
        screen.EnsureDetailsLoaded();

        var title = Tree(screen).OfType<Label>().Single(l => l.Text.StartsWith("Design rainfall", StringComparison.Ordinal));
        Assert.Equal("Design rainfall", title.Text);
    }

    [Fact]
    public void InsightsSummaryInImperialReadsAThousandsCommaInRainfall()
    {
        // In feet, "1,270 mm" must be read as one thousand two hundred seventy, not as 1 and 270:
        // 1270 / 25.4 = 50, so the sentence reads 50 in.
        _settings.UnitSystem.Unit = Unit.Foot;
        var ai = StandIn.With(StandIn.Create<IAIService>(), nameof(IAIService.SiteInsights),
            new SiteInsightsSnapshot("Annual rainfall is about 1,270 mm.", null!, null!, DateTime.UtcNow));
        var screen = (InsightsContentPanel)InsightsUI.Build(_settings, ai, NullUsageLogger.Instance, initialGroupIndex: 0);
        screen.EnsureDetailsLoaded();

        Assert.Contains(Tree(screen).OfType<syrarix.UI.Controls.TextBlock>(), t => t.Text == "Annual rainfall is about 50 in.");
    }

    [Fact]
    public void WindTextReadsDailyDirectionsEitherSideOfNorthAsNorth()
    {
        // With hourly data empty, the ten daily records carry the only directions, five at 350°
        // and five at 10°. A plain average gives 180°, due south, yet both lie 10° from north, and
        // the narrative must name N.
        StandIn.With(_settings, nameof(IGlobalSettings.HourlyWeatherData), Array.Empty<HourlyWeatherData>());
        StandIn.With(_settings, nameof(IGlobalSettings.WeatherData), Enumerable.Range(0, 10)
            .Select(i => new DailyWeather { AvgWindSpeed = 3, MaxWindSpeed = 6, PredominantWindDirection = i % 2 == 0 ? 350 : 10 })
            .ToArray());

        var (narrative, _) = InsightsUI.GetWindReportText(_settings);
        Assert.Contains("led by N winds", narrative);
    }

    [Fact]
    public void LegendBarOpensItsSwatchFromTheSunButtonsTriangle()
    {
        var panel = new StackPanel { EnableDropShadow = false };
        panel.AddChild(LegendBar.Build(24, 4));
        var host = new OffscreenHost(panel, 420, 60);
        host.Settle(0.5f);
        var split = Tree(panel).OfType<SplitButton>().Single();
        // Closed, the split button is only as wide as the sun button, 24.
        Assert.Equal(24, split.Bounds.Width);

        // The expand triangle sits in the sun button's lower left corner.
        var origin = split.Header.GetVisualPosition();
        host.Click(new PointF(origin.X + 3, origin.Y + split.Header.Bounds.Height - 3));
        // Waits up to 100 ticks, 10 ms apart (about one second), for the expand animation to reach
        // 228.
        for (int i = 0; i < 100 && split.Bounds.Width < 228; i++)
        {
            Thread.Sleep(10);
            host.Tick();
        }

        using var bitmap = host.Render();
        // The open width must be 228 within half a pixel, and more than 150 × 20 = 3,000 magenta
        // pixels show the swatch drawn.
        Assert.Equal(228, split.Bounds.Width, 0.5f);
        Assert.True(bitmap.Pixels.Count(p => p == SKColors.Magenta) > 150 * 20);
    }

    [Fact]
    public void DaylightQualityToggleWritesTheSampleCountOfItsManager()
    {
        var manager = StandIn.Create<IDaylightManager>();
        manager.Scope.CurrentValue = 1;
        manager.InteriorSamples.CurrentValue = 256;
        _settings.ExpertMode.Active = true;
        var panel = new StackPanel { EnableDropShadow = false };
        panel.AddChild(Daylight.Build(_settings, manager, StandIn.Create<IClipboardService>()));
        var host = new OffscreenHost(panel, 420, 1400);
        host.Settle();

        var toggle = Tree(panel).OfType<SegmentedToggle>().Single(t => t.DocumentationId == "daylight.slider.interior-samples" && IsShown(t));
        var origin = toggle.GetVisualPosition();
        // Three quarters across the toggle picks the choice that writes 16,384 samples to the
        // manager.
        host.Click(new PointF(origin.X + toggle.Bounds.Width * 0.75f, origin.Y + toggle.Bounds.Height / 2));
        Assert.Equal(16384, manager.InteriorSamples.CurrentValue);

        // A custom count set elsewhere shows as Final and is not snapped back.
        manager.InteriorSamples.CurrentValue = 4096;
        // After 4,096 is set on the manager, the toggle's binding still reports Active and the
        // value stays 4,096 instead of being moved to a preset.
        Assert.True(toggle.Binding!.Active);
        Assert.Equal(4096, manager.InteriorSamples.CurrentValue);
    }

    [Fact]
    public void InsightsExportWritesTheSelectedReportCharts()
    {
        // Three chart kinds are requested and written under the working directory; the result maps
        // each kind to its file path.
        var charts = InsightsUI.ExportSiteInfoChartsForReport(_settings, null, _work,
            [SiteInfoChartKind.WindRoseYear, SiteInfoChartKind.SunHoursHeatmap, SiteInfoChartKind.HeatingCoolingDegreeDays]);

        Assert.Equal(3, charts.Count);
        using var rose = SKBitmap.Decode(charts[SiteInfoChartKind.WindRoseYear]);
        Assert.Equal((1440, 1180), (rose.Width, rose.Height));
        Assert.True(InkPixels(rose) > 5000);
        Assert.Equal("sun-hours-heatmap.png", Path.GetFileName(charts[SiteInfoChartKind.SunHoursHeatmap]));
    }

    [Fact]
    public void AnnualSeriesPlacesEachHourOnTheCalendarGrid()
    {
        HourlyWeatherData Hour(int month, int day, int hour, double value) =>
            new() { Month = month, Day = day, Hour = hour, DryBulbTemperature = value };

        // Hours 1–24 fill slots 0–23 of their day in a 365-day year. 28 February is day index 58,
        // so hour 24 lands at 58 × 24 + 23 = 1415, and 1 March hour 1 at 59 × 24 = 1416.
        var values = AnnualWeatherSeries.CreateValues(
            [Hour(1, 1, 1, 5), Hour(2, 28, 24, 7), Hour(2, 29, 1, 99), Hour(3, 1, 1, 8), Hour(12, 31, 24, double.NaN), Hour(13, 1, 1, 1)],
            h => h.DryBulbTemperature)!;

        // 8760 = 365 × 24. Neither 29 February nor month 13 finds a slot, and 31 December hour 24
        // puts NaN in the last slot, 8759.
        Assert.Equal(8760, values.Length);
        Assert.Equal(5f, values[0]);
        Assert.Equal(7f, values[58 * 24 + 23]);
        // 29 February has no slot; 1 March follows 28 February directly.
        Assert.Equal(8f, values[59 * 24]);
        Assert.True(float.IsNaN(values[8759]));
        // Every slot that no valid hour fills stays non-finite, so only 5, 7 and 8 count.
        Assert.Equal(3, values.Count(float.IsFinite));
        // When no hour fits the calendar, CreateValues returns null instead of an array.
        Assert.Null(AnnualWeatherSeries.CreateValues([Hour(0, 0, 0, 1)], h => h.DryBulbTemperature));
    }
}
