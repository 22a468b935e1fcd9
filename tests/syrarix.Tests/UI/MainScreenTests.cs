/*
 * Opens the main screen offscreen and drives it by clicks: switching tabs, the sign-in curtain
 * that follows the licence check, and the projection read from a picked elevation file. Each test
 * goes through Open, which installs the screen's own synchronization context on the test thread
 * before building, so work the screen posts runs when the host goes idle or settles. Dispose puts
 * the earlier context back and deletes the working directory. GeoTiffNaming supplies the bytes of
 * the elevation file.
 */
using System.Buffers.Binary;
using syrarix.Data.Interfaces;
using syrarix.ExampleUI;
using syrarix.UI;
using syrarix.UI.Core;
using static syrarix.Tests.UICore.Offscreen;

namespace syrarix.Tests.UI;

/// <summary>
/// The main screen as the plug-in builds it (MainUI.Build), hosted offscreen with the host's
/// services played by stand-ins. MainUI keeps the shell and the overlay state in static fields,
/// so these run in the toolkit's serial collection.
/// </summary>
[Collection("UICore")]
public class MainScreenTests : IDisposable
{
    private readonly string _work = Directory.CreateTempSubdirectory("syrarix-main-tests").FullName;
    /// <summary>
    /// Captured at construction so Dispose can restore the context the test started under after
    /// Open has replaced it.
    /// </summary>
    private readonly SynchronizationContext? _testContext = SynchronizationContext.Current;
    private readonly IGlobalSettings _settings;

    public MainScreenTests() => _settings = Site.CreateSettings(_work);

    public void Dispose()
    {
        SynchronizationContext.SetSynchronizationContext(_testContext);
        Directory.Delete(_work, true);
    }

    /// <summary>
    /// A control counts as shown only if it and every ancestor are visible; a hidden parent hides
    /// the child even when the child's own flag is set.
    /// </summary>
    private static bool IsShown(Control control)
    {
        for (var c = control; c != null; c = c.Parent)
            if (!c.Visible) return false;
        return true;
    }

    private static bool Shows(Control root, string text) =>
        Tree(root).OfType<Label>().Any(l => l.Text == text && IsShown(l));

    /// <summary>The shown label's text colour lies in its place in the picture: drawn, not blurred or faded.</summary>
    private static bool Draws(OffscreenHost host, string text)
    {
        var label = Tree(host.Panel).OfType<Label>().Single(l => l.Text == text && IsShown(l));
        var at = label.GetVisualPosition();
        using var bitmap = host.Render();
        // Scans only the label's own rectangle and stops at the first pixel that exactly equals
        // the label's style colour.
        for (int y = (int)at.Y; y < at.Y + label.Bounds.Height; y++)
            for (int x = (int)at.X; x < at.X + label.Bounds.Width; x++)
                if (bitmap.GetPixel(x, y) == StyleManager.GetColor(label.Color))
                    return true;
        return false;
    }

    private (MainScreen Main, OffscreenHost Host) Open(MainScreen main)
    {
        // The test thread plays the host's UI thread.
        SynchronizationContext.SetSynchronizationContext(main.Ui);
        // The idle callback runs the screen's queued UI work, so Settle and Tick also deliver what
        // was posted to main.Ui.
        var host = new OffscreenHost(main.Build(), 480, 1000, idle: main.Ui.Run);
        host.Settle();
        return (main, host);
    }

    private static Button Tab(string title) => MainScreen.MenuButtons().Single(b => b.Text == title);

    [Fact]
    public void OpensOnTheStartTabAndSwitchesTabsFromItsMenu()
    {
        var auth = StandIn.Create<IAuthService>();
        auth.IsLoggedIn.Active = true;
        var wind = StandIn.Create<IWindManager>();
        wind.Feature.Active = true;
        var (_, host) = Open(new MainScreen(_settings) { Auth = auth, Wind = wind });
        var screen = host.Panel;

        Assert.True(Shows(screen, "START"));
        Assert.Equal([true, false], new[] { Tab("Start").IsOn, Tab("Wind").IsOn });
        using (var bitmap = host.Render())
            Assert.NotEqual(bitmap.GetPixel(240, 60), bitmap.GetPixel(240, 990));

        // Sunlight is not licensed here: its tab shows the quota notice instead of its panel.
        host.Click(OffscreenHost.CenterOf(Tab("Sunlight")));
        host.Settle();
        Assert.True(Draws(host, "Daily Limit Reached"));
        Assert.False(Shows(screen, "START"));

        host.Click(OffscreenHost.CenterOf(Tab("Wind")));
        host.Settle();
        // Opening the Wind tab stores its name in the settings and switches the wind analysis on.
        Assert.Equal("Wind", _settings.ActiveTabName.Text);
        Assert.True(wind.Toggle.Active);
        Assert.False(Shows(screen, "Daily Limit Reached"));
        Assert.Equal([false, true], new[] { Tab("Start").IsOn, Tab("Wind").IsOn });

        // Going back to Start releases the wind analysis.
        host.Click(OffscreenHost.CenterOf(Tab("Start")));
        host.Settle();
        Assert.False(wind.Toggle.Active);
        Assert.True(Shows(screen, "START"));
    }

    [Fact]
    public void SignedOutUserGetsTheSignInOverlayUntilSignedIn()
    {
        var auth = StandIn.With(StandIn.Create<IAuthService>(), nameof(IAuthService.Seat), new SeatState());
        var (_, host) = Open(new MainScreen(_settings) { Auth = auth });
        // The curtain is the second child of the root panel and stays hidden until the licence
        // check reports.
        var curtain = (Panel)host.Panel.Children[1];
        Assert.False(curtain.Visible);

        // The licence check reporting back makes the screen look at the sign-in state.
        auth.IsLicenseInvalid.Active = true;
        host.Settle();
        Assert.True(curtain.Visible);
        Assert.True(Shows(curtain, "Welcome"));

        var continueButton = Tree(curtain).OfType<Button>().Single(b => b.Text == "Continue");
        host.Click(OffscreenHost.CenterOf(continueButton));
        // Continue with an empty email must show the validation message instead of signing in.
        host.Settle(0.3f);
        Assert.Contains(Tree(curtain).OfType<syrarix.UI.Controls.TextBlock>(), t => t.Text == "Email is required." && IsShown(t));

        auth.IsLoggedIn.Active = true;
        // Waits at most 50 ticks, 20 ms apart (about one second), for the curtain to hide after
        // sign-in; if it is still up, the assert fails.
        for (int i = 0; i < 50 && curtain.Visible; i++)
        {
            Thread.Sleep(20);
            host.Tick();
        }
        Assert.False(curtain.Visible);
    }

    [Fact]
    public void PickedElevationFileSetsTheProjectionOfTheStartPage()
    {
        string dem = Path.Combine(_work, "site.tif");
        // The picked list also holds a text file; the button must end up naming site.tif alone.
        File.WriteAllBytes(dem, GeoTiffNaming(25832));
        var start = StandIn.With(StandIn.Create<IStartHandler>(), nameof(IStartHandler.SelectTerrainFiles),
            new[] { Path.Combine(_work, "notes.txt"), dem });
        _settings.ExpertMode.Active = true;
        var auth = StandIn.Create<IAuthService>();
        auth.IsLoggedIn.Active = true;
        var (_, host) = Open(new MainScreen(_settings) { Auth = auth, StartHandler = start });
        var screen = host.Panel;

        var terrainSource = Tree(screen).OfType<SegmentedToggle>().Single(t => t.DocumentationId == "start.import.terrain" && IsShown(t));
        var origin = terrainSource.GetVisualPosition();
        // Clicks five sixths across the terrain source toggle, at mid-height, to pick its
        // right-hand choice, which reveals the DEM button.
        host.Click(new System.Drawing.PointF(origin.X + terrainSource.Bounds.Width * 5 / 6, origin.Y + terrainSource.Bounds.Height / 2));
        host.Settle();
        var demButton = Tree(screen).OfType<Button>().Single(b => b.Text == "Select DEM files");
        Assert.True(IsShown(demButton));

        host.Click(OffscreenHost.CenterOf(demButton));
        host.Settle();
        Assert.Equal("site.tif", demButton.Text);
        var picker = Tree(screen).OfType<SearchDropDown>().Single();
        // The picker's first label must name the EPSG code written into the file.
        Assert.StartsWith("EPSG:25832 | ETRS89 / UTM zone 32N", Tree(picker).OfType<Label>().First().Text);
    }

    /// <summary>
    /// The directory of a little-endian GeoTIFF holding only a GeoKeyDirectory whose
    /// ProjectedCSTypeGeoKey names the given EPSG code.
    /// </summary>
    private static byte[] GeoTiffNaming(ushort epsg)
    {
        // 26 bytes hold the 8-byte header, the entry count, one 12-byte entry and a zero
        // next-directory offset; 16 more hold the eight key values.
        var tiff = new byte[26 + 16];
        "II"u8.CopyTo(tiff);
        // Per TIFF: "II" marks little-endian, 42 is the magic number, and the first directory sits
        // at offset 8 with one entry.
        BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(2), 42);
        BinaryPrimitives.WriteUInt32LittleEndian(tiff.AsSpan(4), 8);
        BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(8), 1);
        // Tag 34735 is the GeoKeyDirectory and type 3 is SHORT; its eight values start at offset
        // 26, just past the directory.
        ushort[] entry = [34735, 3];
        BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(10), entry[0]);
        BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(12), entry[1]);
        BinaryPrimitives.WriteUInt32LittleEndian(tiff.AsSpan(14), 8);
        BinaryPrimitives.WriteUInt32LittleEndian(tiff.AsSpan(18), 26);
        // The key directory header gives version 1, revision 1.0 and one key; that key is stored
        // in place with count 1 and the EPSG code as its value.
        ushort[] keys = [1, 1, 0, 1, 3072, 0, 1, epsg];
        for (int i = 0; i < keys.Length; i++)
            BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(26 + 2 * i), keys[i]);
        return tiff;
    }
}
