/*
 * Checks that the terrain panel, given a terrain mesh and a modifier stack with one
 * CorridorModifier through ITerrainAdapter, shows a road card that counts the roads and their
 * crossings and names a named road. The adapter's answers are set before the panel is built, and
 * SwitchToMesh is the call that makes the panel read the stack and record its selection.
 */
using syrarix.Core.Geometry;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.Data.Interfaces;
using syrarix.ExampleUI;
using syrarix.UI;
using syrarix.UI.Core;
using Stack = syrarix.Core.ModifierStack.ModifierStack;
using static syrarix.Tests.UICore.Offscreen;

namespace syrarix.Tests.Scene;

/// <summary>The terrain panel builds its cards from the selected terrain's modifier stack.</summary>
[Collection("UICore")]
public class TerrainPanelTests : IDisposable
{
    private readonly string _work = Directory.CreateTempSubdirectory("syrarix-scene-tests").FullName;

    public void Dispose() => Directory.Delete(_work, true);

    [Fact]
    public void Road_card_lists_the_roads_and_the_crossing_of_the_terrain_stack()
    {
        var roads = new CorridorModifier();
        // Read as two x, y, z points each, this curve runs along y = 10 and the next along x = 10,
        // so the two meet once at (10, 10), which gives the expected 2 roads and 1 crossing.
        roads.SetCurve(Guid.NewGuid(), new double[] { 0, 10, 3, 20, 10, 3 }, false, new CorridorCurveData { Name = "High Street" });
        roads.SetCurve(Guid.NewGuid(), new double[] { 10, 0, 3, 10, 20, 3 }, false, null);
        var terrainId = Guid.NewGuid();
        // A flat 2 by 2 grid with four zero heights, whose corners span the 20 by 20 square that
        // both roads run across.
        var input = new MeshDataState(CoreMesh.CreateTerrainGrid(new float[4], 2, 2, new float[] { 0, 0, 20, 0, 0, 20, 20, 20 })!);
        var adapter = StandIn.Create<ITerrainAdapter>();
        StandIn.With(adapter, nameof(ITerrainAdapter.GetStackForMesh), ((object, object)?)(new Stack { roads }, input));
        StandIn.With(adapter, nameof(ITerrainAdapter.GetSelectionState), (0, Array.Empty<Guid>()));
        StandIn.With(adapter, nameof(ITerrainAdapter.GetMeshIds), new List<Guid> { terrainId });

        var panel = new TerrainPanel(adapter, StandIn.Create<IStackLogService>(), StandIn.Create<IStackUndoService>(), Site.CreateSettings(_work));
        panel.SwitchToMesh(terrainId);

        var texts = Tree(panel).OfType<Label>().Select(l => l.Text).ToList();
        Assert.Contains("2 roads · 1 crossings", texts);
        Assert.Contains("High Street", texts);
        // Switching also leaves the terrain as the adapter's selected mesh.
        Assert.Equal(terrainId, adapter.SelectedMeshId);
    }
}
