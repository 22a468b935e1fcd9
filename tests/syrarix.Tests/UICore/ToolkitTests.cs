/*
 * Holds the toolkit's shared test helpers and its rendering, input and resource tests.
 * UICoreCollection puts every UICore test class in one xUnit collection that runs without
 * parallelism. Offscreen lays a control out, draws it on a white SkiaSharp bitmap, measures
 * colours in the result, walks the control tree and sends the press, release and click a real
 * click gives. The job tests build small trees, render them, drive them through the root and read
 * back bindings, bounds or pixels. The resource tests load embedded icons, fonts and material
 * presets.
 */
using System.Drawing;
using SkiaSharp;
using syrarix.Data;
using syrarix.UI.Core;
using syrarix.UI.Core.Controls;

namespace syrarix.Tests.UICore;

/// <summary>
/// Input routing, focus and the wheel latch are process-wide, so the toolkit's tests share one
/// collection and never run side by side.
/// </summary>
[CollectionDefinition("UICore", DisableParallelization = true)]
public class UICoreCollection { }

internal static class Offscreen
{
    /// <summary>Lays the control out at the given size and draws it on a raster surface.</summary>
    public static SKBitmap Render(Control control, int width, int height)
    {
        // Measure and then Arrange at the origin give every control its bounds before Draw. The
        // caller owns the returned bitmap and disposes it.
        control.Measure(new SizeF(width, height));
        control.Arrange(new RectangleF(0, 0, width, height));
        var bitmap = new SKBitmap(width, height);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        control.Draw(canvas);
        return bitmap;
    }

    public static int CountPixels(SKBitmap bitmap, SKRectI area, Func<SKColor, bool> match)
    {
        int count = 0;
        // The area is clipped to the bitmap, and Right and Bottom are exclusive, so an area lying
        // wholly outside counts zero.
        for (int y = Math.Max(0, area.Top); y < Math.Min(bitmap.Height, area.Bottom); y++)
            for (int x = Math.Max(0, area.Left); x < Math.Min(bitmap.Width, area.Right); x++)
                if (match(bitmap.GetPixel(x, y))) count++;
        return count;
    }

    /// <summary>
    /// Compares red, green and blue, each within the tolerance, and ignores alpha.
    /// </summary>
    public static bool Near(SKColor a, SKColor b, int tolerance = 24) =>
        Math.Abs(a.Red - b.Red) <= tolerance && Math.Abs(a.Green - b.Green) <= tolerance && Math.Abs(a.Blue - b.Blue) <= tolerance;

    /// <summary>The control and every control below it.</summary>
    public static IEnumerable<Control> Tree(Control control) =>
        new[] { control }.Concat(control.Children.SelectMany(Tree));

    public static PointF Center(Control control)
    {
        var origin = control.GetVisualPosition();
        return new PointF(origin.X + control.Bounds.Width / 2, origin.Y + control.Bounds.Height / 2);
    }

    public static void Click(Control root, PointF at)
    {
        // Sends down, up and then click, the order a real click produces. Tests that need a press
        // without a click send down and up themselves.
        root.ProcessMouseDown(at, MouseButton.Left, false, false, false);
        root.ProcessMouseUp(at, MouseButton.Left, false, false, false);
        root.ProcessMouseClick(at, MouseButton.Left, false, false, false);
    }

    public static Panel Root(params Control[] children)
    {
        // With no shadow and zero padding, children placed in the root start at its origin, and
        // the coordinates the tests use need no offset.
        var root = new Panel { EnableDropShadow = false, Padding = new Padding(0) };
        foreach (var child in children) root.AddChild(child);
        return root;
    }
}

[Collection("UICore")]
public class ToolkitJobTests
{
    [Fact]
    public void StackPanelLaysOutItsControlsAndDrawsTheirText()
    {
        var label = new Label("Site") { IsEditable = false, Padding = new Padding(0), HorizontalAlignment = HorizontalAlignment.Stretch };
        var button = new Button("Run") { FixedHeight = 30, HorizontalAlignment = HorizontalAlignment.Stretch };
        var stack = new StackPanel { Padding = new Padding(10), Spacing = 5, EnableDropShadow = false, BackgroundColor = SKColors.White };
        stack.AddChild(label);
        stack.AddChild(button);

        using var bitmap = Offscreen.Render(stack, 200, 120);

        // Padding of 10 on each side leaves 180 of the 200 width. The label starts at (10, 10),
        // and the button follows after the label's height plus 5 of spacing.
        Assert.Equal(new RectangleF(10, 10, 180, label.DesiredSize.Height), label.Bounds);
        Assert.Equal(new RectangleF(10, 15 + label.DesiredSize.Height, 180, 30), button.Bounds);
        // The embedded fonts load, so the label's text reaches the surface as dark pixels.
        var labelArea = SKRectI.Round(new SKRect(10, 10, 190, 10 + label.DesiredSize.Height));
        // More than ten pixels with red below 128 on the white background show that text was
        // drawn.
        Assert.True(Offscreen.CountPixels(bitmap, labelArea, c => c.Red < 128) > 10);
    }

    [Fact]
    public void ClickRoutedThroughTheTreeTogglesTheButtonAndItsBinding()
    {
        var binding = new BooleanBinding();
        var button = new Button("Toggle", binding) { FixedWidth = 80, FixedHeight = 30, HorizontalAlignment = HorizontalAlignment.Left };
        var other = new Button("Other") { FixedWidth = 80, FixedHeight = 30, HorizontalAlignment = HorizontalAlignment.Left };
        var stack = new StackPanel { EnableDropShadow = false, Spacing = 10 };
        stack.AddChild(button);
        stack.AddChild(other);
        var root = Offscreen.Root(stack);
        int clicks = 0;
        // Counts Clicked notifications next to the binding, so both effects of a click are
        // checked.
        using var subscription = button.Clicked.Subscribe(_ => clicks++);
        Offscreen.Render(root, 200, 100).Dispose();

        Offscreen.Click(root, Offscreen.Center(button));
        Assert.True(binding.Active);
        Assert.Equal(1, clicks);

        // A press on one button and release on another is no click on either.
        root.ProcessMouseDown(Offscreen.Center(button), MouseButton.Left, false, false, false);
        root.ProcessMouseClick(Offscreen.Center(other), MouseButton.Left, false, false, false);
        // A click at (190, 90), in empty space right of the 80-wide buttons, ends the pending
        // press without hitting either button.
        Offscreen.Click(root, new PointF(190, 90));
        Assert.True(binding.Active);
        Assert.Equal(1, clicks);
    }

    [Fact]
    public void DraggingTheSliderMovesItsBindingByTheRangePerWidth()
    {
        var binding = new NumericalBinding { MinValue = 0, MaxValue = 100, CurrentValue = 50, Increment = 1 };
        var slider = new Slider(binding) { FixedWidth = 200, FixedHeight = 24, HorizontalAlignment = HorizontalAlignment.Left };
        var root = Offscreen.Root(slider);
        Offscreen.Render(root, 240, 40).Dispose();
        var start = Offscreen.Center(slider);

        root.ProcessMouseDown(start, MouseButton.Left, false, false, false);
        // A range of 0 to 100 over 200 pixels is half a unit per pixel, so +20 pixels moves the
        // value from 50 to 60.
        root.ProcessMouseMove(new PointF(start.X + 20, start.Y), false, false, false);
        // The slider holds the capture, so a move beyond its bounds still drags it.
        root.ProcessMouseMove(new PointF(start.X + 40, start.Y + 60), false, false, false);
        root.ProcessMouseUp(new PointF(start.X + 40, start.Y + 60), MouseButton.Left, false, false, false);
        // After the release, a move to +80 changes nothing, so the value stays at 70 rather than
        // reaching 90.
        root.ProcessMouseMove(new PointF(start.X + 80, start.Y), false, false, false);

        // 100 units over 200 pixels: 40 pixels move the value by 20.
        Assert.Equal(70, binding.CurrentValue, 3);
    }

    [Fact]
    public void WindRoseChartDrawsItsFrequenciesInTheirSector()
    {
        // Only the north sector has a frequency, 0.6 in its last bin. The south sector is all
        // zeros, so the dark pixels should fall in the top band.
        var north = new WindRosePlotSector { DirectionCenter = 0, BinFrequencies = [0, 0, 0, 0, 0.6f] };
        var south = new WindRosePlotSector { DirectionCenter = 180, BinFrequencies = [0, 0, 0, 0, 0] };
        var chart = new WindRoseChart { ShowPlotTitles = false };
        chart.SetData([new WindRosePlot { Title = "Year", Sectors = [north, south], TotalHours = 100 }]);

        using var bitmap = Offscreen.Render(chart, 300, 300);

        var darkest = SKColor.Parse("#0D47A1");
        // Counts pixels near the parsed colour in the band above y 110 and in the band below y
        // 150, leaving the centre out.
        int upper = Offscreen.CountPixels(bitmap, new SKRectI(0, 0, 300, 110), c => Offscreen.Near(c, darkest));
        int lower = Offscreen.CountPixels(bitmap, new SKRectI(0, 150, 300, 300), c => Offscreen.Near(c, darkest));
        Assert.True(upper > 100, $"north sector pixels: {upper}");
        Assert.True(lower < upper / 10, $"south pixels: {lower}");
    }

    [Fact]
    public void GradientPresetDroppedOnAGradientControlReplacesItsStops()
    {
        var binding = new GradientBinding();
        binding.Stops.Add(new GradientStop(0f, Color.Black));
        binding.Stops.Add(new GradientStop(1f, Color.Black));
        var control = new GradientControl { Binding = binding, FixedWidth = 200, FixedHeight = 20 };
        var root = Offscreen.Root(control);
        using var _ = Offscreen.Render(root, 200, 40);

        var preset = new GradientBinding();
        preset.Stops.Add(new GradientStop(0f, Color.Red));
        preset.Stops.Add(new GradientStop(1f, Color.Blue));
        // (100, 10) lies inside the control, which covers 200 by 20 at the root's origin.
        var target = GradientPresetDrop.FindTarget(root, new PointF(100, 10));
        Assert.Same(control, target);
        Assert.True(target!.ApplyGradientPreset(preset));

        // The preset's colours land in the control's own binding object, which the test still
        // holds.
        Assert.Equal([Color.Red.ToArgb(), Color.Blue.ToArgb()], binding.Stops.Select(s => s.Color.ToArgb()));
        using var redrawn = Offscreen.Render(root, 200, 40);
        // Pixels 4 in from each end, with a tolerance of 60 per channel, show the red and blue
        // ends of the redrawn gradient.
        Assert.True(Offscreen.Near(redrawn.GetPixel(4, 10), SKColors.Red, 60));
        Assert.True(Offscreen.Near(redrawn.GetPixel(196, 10), SKColors.Blue, 60));

        // A preset with a single stop is refused and leaves the binding alone.
        var broken = new GradientBinding();
        broken.Stops.Add(new GradientStop(0.5f, Color.Green));
        Assert.False(control.ApplyGradientPreset(broken));
        Assert.Equal(2, binding.Stops.Count);
    }

    [Fact]
    public void ClickingAnEndStopOfAGradientBeingEditedKeepsIt()
    {
        var binding = new GradientBinding();
        binding.Stops.Add(new GradientStop(0f, Color.Black));
        binding.Stops.Add(new GradientStop(0.5f, Color.Gray));
        binding.Stops.Add(new GradientStop(1f, Color.White));
        var control = new GradientControl { Binding = binding, FixedWidth = 200, FixedHeight = 40, ShowValueLabels = false };
        var root = Offscreen.Root(control);
        Offscreen.Render(root, 200, 40).Dispose();
        // The edit view opens over the theme's animation time, measured on the wall clock.
        control.IsEditing = true;
        Thread.Sleep(400);
        control.UpdateAnimation(0.016f);
        // This render, after the update, lays out the edit view at its final size, so x 1 hits the
        // stop at position 0.
        Offscreen.Render(root, 200, 40).Dispose();

        // A press and release on the first stop, without moving, only selects it.
        root.ProcessMouseDown(new PointF(1, 20), MouseButton.Left, false, false, false);
        root.ProcessMouseUp(new PointF(1, 20), MouseButton.Left, false, false, false);
        // Clears focus to end the interaction before reading the stops; all three must remain at
        // their positions.
        Control.ClearFocus();

        Assert.Equal([0f, 0.5f, 1f], binding.Stops.Select(s => s.Position));
    }

    [Fact]
    public void TypingAfterTheBoundTextShrankEditsAtItsEnd()
    {
        var binding = new StringBinding("Riverside");
        var label = new Label(binding) { FixedWidth = 150, FixedHeight = 24, HorizontalAlignment = HorizontalAlignment.Left };
        var root = Offscreen.Root(label);
        Offscreen.Render(root, 200, 40).Dispose();
        label.StartEditing();
        // End puts the caret after "Riverside", 9 characters, which is past the end of the shorter
        // text set next.
        root.ProcessKeyDown(ControlKey.End, false, false, false);

        // The value changes under the open editor, then the user types on.
        binding.Text = "Park";
        root.ProcessTextInput("s");
        Assert.Equal("Parks", label.Text);
        // This second change replaces the text being edited with "Pond". Backspace removes its d
        // and the y follows, and EndEditing writes "Pony" back to the binding.
        binding.Text = "Pond";
        root.ProcessKeyDown(ControlKey.Backspace, false, false, false);
        root.ProcessTextInput("y");
        label.EndEditing();

        Assert.Equal("Pony", binding.Text);
    }

    [Fact]
    public void APageThatSlidOutOfTheTabFrameKeepsNoSnapshotThere()
    {
        var outgoing = new Label("Quota") { IsEditable = false };
        var frame = new TabContentFrame { EnableDropShadow = false };
        frame.SetContent(outgoing);
        Offscreen.Render(frame, 200, 100).Dispose();
        // The first render drew the outgoing page; replacing the content and rendering again
        // starts the slide between the two pages.
        frame.SetContent(new Label("Wind") { IsEditable = false });
        Offscreen.Render(frame, 200, 100).Dispose();
        // The switch slides over the theme's animation time, measured on the wall clock.
        Thread.Sleep(400);
        frame.UpdateAnimation(0.016f);

        // Reads the private _contentCaches map by reflection; after the slide, the outgoing label
        // must not be one of its keys.
        var caches = (Dictionary<Control, ControlBitmapCache>)typeof(TabContentFrame)
            .GetField("_contentCaches", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(frame)!;
        Assert.DoesNotContain(outgoing, caches.Keys);
        frame.Dispose();
    }
}

[Collection("UICore")]
public class ToolkitResourceTests
{
    [Fact]
    public void EveryNamedIconAndBothFontWeightsLoadFromTheAssembly()
    {
        // Every field of IconResources is read as a constant string naming an embedded icon, and
        // each one must load.
        foreach (var field in typeof(IconResources).GetFields())
            Assert.NotNull(syrarix.UI.Core.Icon.FromEmbeddedResource((string)field.GetRawConstantValue()!));

        using var regular = new SKFont(StyleManager.GetTypeface(StyleManager.Regular), 12);
        using var bold = new SKFont(StyleManager.GetTypeface(StyleManager.Bold), 12);
        // The same text measures wider in bold than in regular at size 12, which shows that the
        // two weights load as different typefaces.
        Assert.True(bold.MeasureText("Site analysis") > regular.MeasureText("Site analysis"));
    }

    [Fact]
    public void MaterialPresetsRestoreToTheBundledValues()
    {
        var grass = AssetPresetCache.FindMaterial("Grass")!;
        // Keeps the bundled reflectivity to compare against after the restore.
        double bundled = grass.Reflectivity;
        var custom = AssetPresetCache.AddCustomMaterial("Test paint");
        try
        {
            // A new custom material starts from the bundled "Default" material.
            Assert.Equal(AssetPresetCache.FindMaterial("Default")!.Albedo, custom.Albedo);

            // An out-of-range snapshot value falls back to the bundled one, and custom materials go.
            AssetPresetCache.RestoreDaylightProperties(new Dictionary<string, double[]> { ["Grass"] = [1.5, 0.0] });
            Assert.Equal(bundled, grass.Reflectivity);
            Assert.Null(AssetPresetCache.FindMaterial(custom.Name));
            Assert.Equal("Oak", AssetPresetCache.FindMaterial("Wood")!.Name);
        }
        finally
        {
            // AssetPresetCache is static and shared across the process, so this restore runs even
            // when an assertion above fails.
            AssetPresetCache.RestoreMaterialProperties(null);
        }
    }
}
