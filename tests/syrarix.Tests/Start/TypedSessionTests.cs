using System.Text;
using Rhino;
using Rhino.Runtime;
using syrarix.Data;
using syrarix.SceneGeneration;

namespace syrarix.Tests.Start;

/// <summary>Sessions typed on the host's command line as a new user types them.</summary>
[Collection(RhinoHostCollection.Name)]
public class TypedSessionTests : IDisposable
{
    /// <summary>Runs typed command lines on a new document; a session printing without end fails.</summary>
    private static RhinoDoc Session(params string[] lines)
    {
        StandInHost.Start();
        if (StandInHost.FindCommand("syrarixAddSelector") == null)
            StandInHost.LoadPlugIn(typeof(SyrarixPlugin).Assembly);
        RhinoApp.RunScript("_New", false);
        var (input, output) = (StandInHost.Input, StandInHost.Output);
        StandInHost.Input = new StringReader(string.Join("\n", lines) + "\n");
        StandInHost.Output = new CommandLine();
        try { StandInHost.Run(); }
        finally { (StandInHost.Input, StandInHost.Output) = (input, output); }
        return RhinoDoc.ActiveDoc;
    }

    private sealed class CommandLine : TextWriter
    {
        private int _left = 1_000_000;
        public override Encoding Encoding => Encoding.UTF8;
        public override void Write(char value) { if (--_left < 0) throw new IOException("The command line prints without end."); }
    }

    public void Dispose() => RhinoApp.RunScript("_New", false);

    [Fact]
    public void An_open_curve_at_the_plot_outline_prompt_asks_again_and_the_closed_curve_is_taken()
    {
        var doc = Session(
            "Polyline 0,0,0 10,0,0", "",
            "Polyline 0,0,0 20,0,0 20,20,0 0,20,0 Close",
            "syrarixPickSitePlotOutline 0", "1");

        Assert.Equal(doc.Objects.ElementAt(1).Id, SyrarixData.SiteBoundaryId);
    }

    [Fact]
    public void A_command_runs_after_Save_and_after_Open()
    {
        string path = Path.Combine(Path.GetTempPath(), $"syrarix-{Guid.NewGuid():N}.3dm");
        try
        {
            Assert.Single(Session("Save " + path, "syrarixAddSelector").Objects.OfType<SyrarixSelector>());
            Assert.Single(Session("Open " + path, "syrarixAddSelector").Objects.OfType<SyrarixSelector>());
        }
        finally { File.Delete(path); }
    }
}
