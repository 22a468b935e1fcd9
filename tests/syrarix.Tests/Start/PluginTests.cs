/*
 * Tests load the syrarix plug-in into StandInHost once and drive its commands by feeding typed
 * lines to StandInHost.Input and capturing StandInHost.Output. Session starts a new document,
 * swaps in its own reader and writer, runs the host, and restores the old streams. Dispose opens a
 * new document after each test, and the collection keeps these classes from running in parallel
 * because they share the host's streams and active document. The tests check command registration,
 * selector and site-boundary commands, and how plug-in data survives Save and Open.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Runtime;
using syrarix.Core.GIS;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.Data;
using syrarix.SceneGeneration;

namespace syrarix.Tests.Start;

/// <summary>
/// All classes in this collection run one after another, since the host's streams and active
/// document are shared state.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class RhinoHostCollection
{
    public const string Name = "RhinoHost";
}

/// <summary>The plug-in as Rhino loads it (the stand-in host), and the commands of the start area typed on its command line.</summary>
[Collection(RhinoHostCollection.Name)]
public class PluginTests : IDisposable
{
    /// <summary>
    /// Lazy runs the host start and the plug-in load once, on first use, whichever test comes
    /// first.
    /// </summary>
    private static readonly Lazy<Rhino.PlugIns.PlugIn> PlugIn = new(() =>
    {
        StandInHost.Start();
        // Another test class may have loaded it already; Rhino loads a plug-in once.
        return StandInHost.PlugIns.OfType<SyrarixPlugin>().FirstOrDefault()
            ?? StandInHost.LoadPlugIn(typeof(SyrarixPlugin).Assembly)!;
    });

    /// <summary>
    /// Runs typed command lines on a new document and returns what the command line printed; a
    /// session printing without end fails.
    /// </summary>
    private static (RhinoDoc Doc, string Output) Session(params string[] lines)
    {
        _ = PlugIn.Value;
        // Each session starts on an empty document, so objects from earlier sessions never count
        // in its assertions.
        RhinoApp.RunScript("_New", false);
        var (input, previousOutput) = (StandInHost.Input, StandInHost.Output);
        var output = new CommandLine();
        // The trailing newline submits the last line too. An empty entry in lines becomes a bare
        // Enter, which ends a prompt.
        StandInHost.Input = new StringReader(string.Join("\n", lines) + "\n");
        StandInHost.Output = output;
        // The finally block restores the caller's streams even when Run throws, for example the
        // IOException from CommandLine.
        try { StandInHost.Run(); }
        finally { (StandInHost.Input, StandInHost.Output) = (input, previousOutput); }
        // ActiveDoc is read after the run, so it is the document an "Open" line loaded, not the
        // one "_New" made.
        return (RhinoDoc.ActiveDoc, output.ToString());
    }

    private sealed class CommandLine : StringWriter
    {
        public override void Write(string value)
        {
            // The length is checked before appending. Once the buffer holds more than 1,000,000
            // characters, the next write throws and ends the run.
            if (GetStringBuilder().Length > 1_000_000) throw new IOException("The command line prints without end.");
            base.Write(value);
        }
    }

    /// <summary>A new document resets the plug-in's document data, so no test leaves selectors or terrains behind.</summary>
    public void Dispose() => RhinoApp.RunScript("_New", false);

    [Fact]
    public void Loading_registers_every_command_of_the_plug_in()
    {
        Assert.NotNull(PlugIn.Value);
        var names = StandInHost.Commands.Select(c => c.EnglishName).ToList();
        Assert.Contains("syrarixAddSelector", names);
        Assert.Contains("syrarixPickSitePlotOutline", names);
        Assert.Contains("syrarixTogglePanel", names);
        // Equal counts before and after Distinct mean no two commands share an English name.
        Assert.Equal(names.Count, names.Distinct().Count());
        Assert.All(StandInHost.Commands, c => Assert.Same(PlugIn.Value, c.PlugIn));
    }

    [Fact]
    public void Add_selector_puts_one_selector_at_the_origin()
    {
        var (doc, _) = Session("syrarixAddSelector");

        var selector = Assert.Single(doc.Objects.OfType<SyrarixSelector>());
        Assert.Equal(Point3d.Origin, selector.Center);
    }

    [Fact]
    public void Picking_a_closed_curve_makes_it_the_site_boundary()
    {
        var (doc, _) = Session(
            "Polyline 0,0,0 20,0,0 20,20,0 0,20,0 Close",
            "syrarixPickSitePlotOutline 0");

        Assert.Equal(doc.Objects.Single().Id, SyrarixData.SiteBoundaryId);
    }

    [Fact]
    public void An_open_curve_at_the_plot_outline_prompt_asks_again_and_the_closed_curve_is_taken()
    {
        // The empty line ends the open polyline. At the prompt, "0" names the open curve and is
        // refused; "1" then names the closed curve, which is the second object.
        var (doc, _) = Session(
            "Polyline 0,0,0 10,0,0", "",
            "Polyline 0,0,0 20,0,0 20,20,0 0,20,0 Close",
            "syrarixPickSitePlotOutline 0", "1");

        Assert.Equal(doc.Objects.ElementAt(1).Id, SyrarixData.SiteBoundaryId);
    }

    [Fact]
    public void Drawing_the_plot_outline_closes_it_and_skipping_keeps_the_last_boundary()
    {
        // "Draw" takes three points and the empty line ends it. The test expects the curve to come
        // out closed although no Close was typed.
        var (doc, _) = Session("syrarixPickSitePlotOutline Draw 0,0,0 30,0,0 30,10,0", "");
        var drawn = Assert.Single(doc.Objects);
        Assert.True(((Curve)drawn.Geometry).IsClosed);
        Assert.Equal(drawn.Id, SyrarixData.SiteBoundaryId);

        var input = StandInHost.Input;
        // A lone Enter at the prompt makes the command fail, and the boundary set above must stay.
        StandInHost.Input = new StringReader("\n");
        try { Assert.Equal(Result.Failure, StandInHost.RunCommand("syrarixPickSitePlotOutline")); }
        finally { StandInHost.Input = input; }
        Assert.Equal(drawn.Id, SyrarixData.SiteBoundaryId);
    }

    [Fact]
    public void Saving_and_opening_brings_back_the_terrains_with_their_stacks_and_tracked_curves()
    {
        // Session with no lines only loads the plug-in and gives a fresh document.
        Session();
        var manager = SyrarixData.SceneElementManager;
        Guid terrainId = Guid.NewGuid(), curveId = Guid.NewGuid();
        var cut = new CutHoleModifier();
        manager.RegisterElement<TerrainElement>(terrainId).Stack.Add(cut);
        manager.TrackCurve(curveId, cut, terrainId);

        string path = Path.Combine(Path.GetTempPath(), $"syrarix-{Guid.NewGuid():N}.3dm");
        try
        {
            Assert.True(RhinoDoc.ActiveDoc.SaveAs(path));
            RhinoDoc.Open3dm(path);
        }
        finally { File.Delete(path); }

        var reopened = SyrarixData.SceneElementManager;
        // Opening a file replaces the manager, so the checks below read the restored copy.
        Assert.NotSame(manager, reopened);
        var terrain = reopened.GetElement<TerrainElement>(terrainId);
        Assert.NotNull(terrain);
        var tracked = Assert.IsType<CutHoleModifier>(reopened.GetTrackedModifier(curveId));
        // The tracked curve must point at the same modifier object that sits in the restored
        // terrain's stack, not an equal copy.
        Assert.Same(terrain.Stack.Single(), tracked);
    }

    [Fact]
    public void Saving_and_opening_brings_back_the_tree_and_the_sunlight_ground_on_their_layers()
    {
        string path = Path.Combine(Path.GetTempPath(), $"syrarix-{Guid.NewGuid():N}.3dm");
        try
        {
            var (saved, _) = Session("MeshBox -20,-20,-1 20,20,-1 1", "syrarixAddTree Height=8 CrownWidth=4 Season=Winter 5,5,0",
                "Height=12 CrownWidth=7.2 Season=Auto Esc", // the command's options as they were, for the tests after
                "syrarixAddAnalysisGeometry \"Analysis type=Sunlight\" 0", "", "Save " + path);
            // Layer paths are recorded by object id, so the test can check that every object
            // returns on the same layer after Open.
            var layers = saved.Objects.ToDictionary(o => o.Id, o => saved.Layers[o.Attributes.LayerIndex].FullPath);
            var (doc, output) = Session("Open " + path);

            Assert.DoesNotContain("not found", output);
            Assert.Equal(layers, doc.Objects.ToDictionary(o => o.Id, o => doc.Layers[o.Attributes.LayerIndex].FullPath));
            var tree = Assert.Single(doc.Objects.OfType<VegetationElement>());
            Assert.Equal((8.0, TreeSeason.Winter), (tree.Parameters.Height, VegetationElement.GetSeasonOverride(tree)));
            var ground = Assert.Single(doc.Objects, o => o is not VegetationElement);
            // The only non-tree object is the ground, and it must be the sole mesh the sunlight
            // manager tracks.
            Assert.Equal(ground.Id, Assert.Single(SyrarixData.AnalysisManagerCollection.SunlightManager.AnalysisMeshes).Id);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void A_command_runs_after_Save_and_after_Open()
    {
        string path = Path.Combine(Path.GetTempPath(), $"syrarix-{Guid.NewGuid():N}.3dm");
        try
        {
            // Each Session starts with "_New", so the second call reaches the selector only
            // through the saved file.
            Assert.Single(Session("Save " + path, "syrarixAddSelector").Doc.Objects.OfType<SyrarixSelector>());
            Assert.Single(Session("Open " + path, "syrarixAddSelector").Doc.Objects.OfType<SyrarixSelector>());
        }
        finally { File.Delete(path); }
    }
}
