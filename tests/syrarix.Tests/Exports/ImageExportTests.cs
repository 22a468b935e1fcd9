using Rhino;
using Rhino.Commands;
using Rhino.Runtime;
using SkiaSharp;

namespace syrarix.Tests.Exports;

/// <summary>The scripted form of syrarixExportAnalysis typed on the host's command line.</summary>
[Collection(ExportFixture.Collection)]
public class ImageExportTests
{
    private static void LoadPlugIn()
    {
        StandInHost.Start();
        Assert.NotNull(StandInHost.LoadPlugIn(typeof(SyrarixPlugin).Assembly));
    }

    [Fact]
    public void Scripted_export_writes_the_active_view_to_a_png_of_the_asked_width()
    {
        LoadPlugIn();
        var folder = Directory.CreateTempSubdirectory("image").FullName;
        var path = Path.Combine(folder, "view");
        var output = new StringWriter();
        StandInHost.Output = output;
        try
        {
            Assert.True(RhinoApp.RunScript($"-syrarixExportAnalysis Legend=On Stats=On Transparent=On Resolution=800 Output \"{path}\" \"\"", false));
        }
        finally { StandInHost.Output = Console.Out; }

        // The extension is added; with no analysis shown the capture is written without overlays.
        Assert.Contains("Image exported: " + path + ".png", output.ToString());
        using var image = SKBitmap.Decode(path + ".png");
        var viewport = RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.Size;
        Assert.Equal(800, image.Width);
        Assert.Equal((int)Math.Round(viewport.Height * 800.0 / viewport.Width), image.Height);
    }

    [Fact]
    public void Scripted_export_refuses_a_folder_that_does_not_exist()
    {
        LoadPlugIn();
        var output = new StringWriter();
        StandInHost.Output = output;
        try
        {
            RhinoApp.RunScript($"-syrarixExportAnalysis Output \"{Path.Combine(Path.GetTempPath(), "no-such-folder", "x.png")}\" \"\"", false);
        }
        finally { StandInHost.Output = Console.Out; }
        Assert.Contains("Directory does not exist", output.ToString());
    }
}
