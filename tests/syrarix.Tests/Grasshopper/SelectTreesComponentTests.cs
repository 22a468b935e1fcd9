/*
 * Checks that the Select Trees Grasshopper component, given tree ids the way a saved definition
 * holds them, outputs the origins, heights and an "Auto" string for those vegetation objects in
 * the shared analysis document. It places two trees from the command line, reads a hand-built
 * chunk into a component and adds it to a fresh GH_Document. It then deletes one tree, pumps the
 * host so the scheduled solution runs, and round-trips the component through Write and Read. At
 * the end it removes its component and the remaining tree, so later tests in the "Analysis"
 * collection find the document as before.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Runtime;
using syrarix.GH;
using syrarix.SceneGeneration;
using syrarix.Tests.Analysis;

namespace syrarix.Tests.Grasshopper;

/// <summary>
/// The Select Trees component in a Grasshopper document of the stand-in, reading trees the
/// plug-in placed in the document the analysis tests load.
/// </summary>
[Collection("Analysis")]
public class SelectTreesComponentTests
{
    private readonly AnalysisHost _host;

    public SelectTreesComponentTests(AnalysisHost host)
    {
        _host = host;
        // Every test starts with an empty input reader and nothing selected, so a scripted command
        // sees no leftover input or selection from an earlier test on the shared document.
        StandInHost.Input = new StringReader("");
        host.Doc.Objects.UnselectAll();
    }

    [Fact]
    public void Component_outputs_the_placed_trees_drops_a_deleted_one_and_keeps_its_tree_ids()
    {
        // The shared document may already hold trees, so their ids are recorded first and only
        // newly added objects are taken as this test's trees.
        var before = _host.Doc.Objects.OfType<VegetationElement>().Select(t => t.Id).ToHashSet();
        // Two points are typed into one command, and the next assertion expects one new object per
        // point.
        Assert.True(StandInHost.RunScript("syrarixAddVegetation 6,-6,0 9,-6,0 \"\"", false));
        var trees = _host.Doc.Objects.OfType<VegetationElement>().Where(t => !before.Contains(t.Id)).ToList();
        Assert.Equal(2, trees.Count);

        // The ids as a saved definition holds them.
        var saved = new GH_LooseChunk("SelectTrees");
        // The count goes first, and then each id is stored under one key with an index; Read looks
        // these entries up.
        saved.SetInt32("SyrarixTreeCount", 2);
        for (int i = 0; i < 2; i++) saved.SetGuid("SyrarixTreeId", i, trees[i].Id);
        var component = new SyrarixSelectTreesComponent();
        Assert.True(component.Read(saved));
        var definition = new GH_Document();
        // The outputs are checked straight after the component joins the document, with no
        // explicit solve call in the test.
        definition.AddObject(component, true);

        // Output order follows the order of the ids in the chunk, which is also the order of
        // trees; AllData(true) skips null items.
        Assert.Equal(trees.Select(t => t.Origin), component.Params.Output[0].VolatileData.AllData(true).Cast<Point3d>());
        Assert.Equal(trees.Select(t => t.Parameters.Height), component.Params.Output[1].VolatileData.AllData(true).Cast<double>());
        Assert.Equal(new[] { "Auto", "Auto" }, component.Params.Output[10].VolatileData.AllData(true).Cast<string>());

        // Deleting a tree schedules a new solution, which leaves it out and warns.
        _host.Doc.Objects.Delete(trees[0].Id, true);
        // The deletion only schedules a solution, so the host is pumped for 300 ms to let it run
        // before the outputs are read again.
        StandInHost.Pump(TimeSpan.FromMilliseconds(300));
        Assert.Equal(new[] { trees[1].Origin }, component.Params.Output[0].VolatileData.AllData(true).Cast<Point3d>());
        // Exactly one warning is raised, for the single id that no longer resolves.
        Assert.Single(component.RuntimeMessages(GH_RuntimeMessageLevel.Warning));

        // Write still stores a count of 2 below, so the deleted tree's id stays in the component's
        // saved state rather than being dropped.
        var written = new GH_LooseChunk("SelectTrees");
        Assert.True(component.Write(written));
        var reread = new SyrarixSelectTreesComponent();
        Assert.True(reread.Read(written));
        var again = new GH_LooseChunk("SelectTrees");
        reread.Write(again);
        Assert.Equal(2, again.GetInt32("SyrarixTreeCount"));
        var first = Guid.Empty;
        var second = Guid.Empty;
        Assert.True(again.TryGetGuid("SyrarixTreeId", 0, ref first) && again.TryGetGuid("SyrarixTreeId", 1, ref second));
        Assert.Equal(trees.Select(t => t.Id), new[] { first, second });

        // The component is removed first and the remaining tree is deleted after it.
        definition.RemoveObject(component, false);
        _host.Doc.Objects.Delete(trees[1].Id, true);
    }
}
