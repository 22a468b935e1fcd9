/*
 * Drives the tree and vegetation panels against a DispatchProxy adapter of type Trees and checks
 * what each panel writes back through ApplyBatch. Panel seeds the adapter's selection, builds and
 * renders the panel offscreen, and returns the proxy cast to Trees so a test can read Applied.
 * Each batch the panel applies also becomes the selection the adapter reports, so a later edit
 * starts from what the previous one wrote.
 */
using System.Reflection;
using syrarix.Core.GIS;
using syrarix.Data.Interfaces;
using syrarix.ExampleUI;
using syrarix.Tests.UICore;
using syrarix.UI;
using syrarix.UI.Core;
using static syrarix.Tests.UICore.Offscreen;

namespace syrarix.Tests.UI;

/// <summary>The tree panels write the panel's values to the selected trees and keep the rest.</summary>
[Collection("UICore")]
public class TreePanelTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary directory for
    /// Site.CreateSettings, which Dispose removes recursively.
    /// </summary>
    private readonly string _work = Directory.CreateTempSubdirectory("syrarix-tree-tests").FullName;

    public void Dispose() => Directory.Delete(_work, true);

    /// <summary>A stand-in adapter whose trees are the ones its last ApplyBatch wrote.</summary>
    public class Trees : StandIn
    {
        /// <summary>
        /// Starts empty and is replaced, not appended to, on each ApplyBatch, so it holds only the
        /// most recent batch.
        /// </summary>
        public IReadOnlyList<(Guid Id, TreeParameters Params)> Applied = [];

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Matching by name lets the same proxy serve the IVegetationAdapter in the last test,
            // whose ApplyBatch also receives a list of id and TreeParameters pairs. The batch is
            // stored in Applied and registered under GetSelectedTrees the same way Panel sets up
            // the first selection.
            if (method!.Name == nameof(ITreeAdapter.ApplyBatch))
                With<object>(this, nameof(ITreeAdapter.GetSelectedTrees), Applied = (IReadOnlyList<(Guid, TreeParameters)>)args![0]!);
            return base.Invoke(method, args);
        }
    }

    private static (TreePanel, Trees) Panel(IGlobalSettings settings, params TreeParameters[] trees)
    {
        var adapter = DispatchProxy.Create<ITreeAdapter, Trees>();
        StandIn.With(adapter, nameof(ITreeAdapter.GetSelectedTrees), trees.Select(p => (Guid.NewGuid(), p)).ToList());
        var panel = new TreePanel(adapter, settings);
        panel.RefreshUI();
        Offscreen.Render(panel, 320, 1200);
        // DispatchProxy.Create returns an object derived from Trees, so this cast reaches its
        // Applied list.
        return (panel, (Trees)(object)adapter);
    }

    private static void Click(Control root, string text) =>
        Offscreen.Click(root, Offscreen.Center(Tree(root).OfType<Button>().Single(b => b.Text == text)));

    [Fact]
    public void Height_edit_after_a_season_override_keeps_each_trees_season()
    {
        var settings = Site.CreateSettings(_work);
        settings.ExpertMode.Active = true;
        var winter = TreeParameters.Default;
        winter.Season = TreeSeason.Winter;
        var (panel, trees) = Panel(settings, TreeParameters.Default, winter);

        // The season drop-down is the one offering "Winter". Its list comes from
        // DropDownContentFactory and is rendered by itself, so the click goes to that list rather
        // than through the panel.
        var season = Tree(panel).OfType<TextDropDown>().Single(d => d.ItemsProvider().Contains("Winter"));
        var list = season.DropDownContentFactory!();
        Offscreen.Render(list, 200, 200);
        Offscreen.Click(list, Offscreen.Center(Tree(list).OfType<Label>().Single(l => l.Text == "Winter")));
        // Setting the first slider's binding stands for a height edit; the next test shows that
        // this slider writes Height.
        Tree(panel).OfType<Slider>().First().Binding.CurrentValue = 20;

        Assert.Equal(new[] { TreeParameters.Default.Season, TreeSeason.Winter }, trees.Applied.Select(t => t.Params.Season));
    }

    [Fact]
    public void Height_edit_after_randomizing_several_trees_keeps_their_new_seeds()
    {
        var (panel, trees) = Panel(Site.CreateSettings(_work), TreeParameters.Default, TreeParameters.Default);

        Click(panel, "Randomize");
        // The seeds come from the Randomize batch, which the adapter then reports as the selection
        // the height edit starts from.
        var seeds = trees.Applied.Select(t => t.Params.Seed).ToList();
        Tree(panel).OfType<Slider>().First().Binding.CurrentValue = 20;

        Assert.All(trees.Applied, t => Assert.Equal(20, t.Params.Height));
        Assert.Equal(seeds, trees.Applied.Select(t => t.Params.Seed));
    }

    [Fact]
    public void Randomize_on_one_tree_after_several_with_differing_seeds_gives_it_a_new_seed()
    {
        var adapter = DispatchProxy.Create<IVegetationAdapter<TreeParameters, TreeSeason>, Trees>();
        var first = new VegetationSelectionInfo<TreeParameters>(Guid.NewGuid(), TreeParameters.Default);
        var other = TreeParameters.Default;
        other.Seed = 7;
        StandIn.With(adapter, "GetSelectedVegetation", new[] { first, new VegetationSelectionInfo<TreeParameters>(Guid.NewGuid(), other) });
        var panel = new VegetationPanel(adapter, Site.CreateSettings(_work));
        panel.RefreshUI();
        // The first refresh sees two trees with seeds that differ, and the second sees only the
        // first tree, so Randomize then acts on a single tree after a selection of several.
        StandIn.With(adapter, "GetSelectedVegetation", new[] { first });
        panel.RefreshUI();
        Offscreen.Render(panel, 320, 1200);

        Click(panel, "Randomize");

        Assert.NotEqual(0, ((Trees)(object)adapter).Applied.Single().Params.Seed);
    }
}
