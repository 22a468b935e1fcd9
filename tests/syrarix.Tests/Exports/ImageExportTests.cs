using Rhino;
using Rhino.Runtime;
using SkiaSharp;

namespace syrarix.Tests.Exports;

/// <summary>The scripted form of syrarixExportAnalysis typed on the host's command line.</summary>
[Collection(ExportFixture.Collection)]
public class ImageExportTests
{
    /// <summary>Runs a script on the host's command line and returns what it printed.</summary>
    private static string RunScript(string script)
    {
        StandInHost.Start();
        Assert.NotNull(StandInHost.LoadPlugIn(typeof(SyrarixPlugin).Assembly));
        var saved = StandInHost.Output;
        var output = new StringWriter();
        StandInHost.Output = output;
        try { RhinoApp.RunScript(script, false); }
        finally { StandInHost.Output = saved; }
        return output.ToString();
    }

    [Fact]
    public void Scripted_export_writes_the_view_with_the_analysis_legend_to_a_png_of_the_asked_width()
    {
        ExportFixture.WithComputedSunlight((doc, _) =>
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory("image").FullName, "view");
            var output = RunScript($"-syrarixExportAnalysis Legend=On Stats=On Transparent=On Resolution=800 Output \"{path}\" \"\"");

            // The extension is added. The shown analysis' legend stands below the capture (800
            // pixels wide), its statistics to the right, on a transparent background.
            Assert.Contains("Image exported: " + path + ".png", output);
            using var image = SKBitmap.Decode(path + ".png");
            var viewport = doc.Views.ActiveView.ActiveViewport.Size;
            int captureHeight = (int)Math.Round(viewport.Height * 800.0 / viewport.Width);
            Assert.True(image.Width > 800 && image.Height > captureHeight);
            bool Drawn(int x0, int x1, int y0, int y1) => Enumerable.Range(x0, x1 - x0)
                .Any(x => Enumerable.Range(y0, y1 - y0).Any(y => image.GetPixel(x, y).Alpha == 255));
            Assert.True(Drawn(0, 800, captureHeight, image.Height));
            Assert.True(Drawn(800, image.Width, 0, captureHeight));
            Assert.Equal(0, image.GetPixel(image.Width - 1, image.Height - 1).Alpha);
        });
    }

    [Fact]
    public void Scripted_export_refuses_a_folder_that_does_not_exist()
    {
        Assert.Contains("Directory does not exist",
            RunScript($"-syrarixExportAnalysis Output \"{Path.Combine(Path.GetTempPath(), "no-such-folder", "x.png")}\" \"\""));
    }
}
