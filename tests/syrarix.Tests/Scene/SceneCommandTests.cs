/*
 * Runs the plug-in's scene commands on the StandInHost command line against the shared analysis
 * document, and checks the vegetation objects and scene data they produce. It covers placing trees
 * at points, along selected curves and inside meshes, scaling a tree, building one on a downward
 * plane, undoing a distribution edit, terrain commands cancelling while their feature flag is off,
 * and a SceneElementManager written to a binary archive and read back. Each test records the
 * existing tree ids before acting, so it examines only what it added, and then deletes what it
 * created. The constructor clears input and selection before every test.
 */
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.Data;
using syrarix.SceneGeneration;
using syrarix.Tests.Analysis;

namespace syrarix.Tests.Scene;

/// <summary>
/// The scene commands run in the plug-in the analysis tests load, on the stand-in host's command
/// line; each test removes what it added.
/// </summary>
[Collection("Analysis")]
public class SceneCommandTests
{
    private readonly AnalysisHost _host;

    public SceneCommandTests(AnalysisHost host)
    {
        _host = host;
        StandInHost.Input = new StringReader("");
        host.Doc.Objects.UnselectAll();
    }

    /// <summary>
    /// Every VegetationElement currently in the document, including those from other tests.
    /// </summary>
    private List<VegetationElement> Trees() => _host.Doc.Objects.OfType<VegetationElement>().ToList();

    private void Remove(IEnumerable<Guid> ids)
    {
        // Each id is deleted on its own; the true flag is passed to every Delete.
        foreach (var id in ids) _host.Doc.Objects.Delete(id, true);
    }

    [Theory]
    [InlineData("syrarixAddVegetation")]
    [InlineData("syrarixAddTree")]
    public void Command_places_a_tree_at_the_picked_point_with_its_parameters_on_the_object(string command)
    {
        var before = Trees().Select(t => t.Id).ToHashSet();
        // The command is followed by a typed point.
        Assert.True(StandInHost.RunScript($"{command} 14,-14,0 \"\"", false));

        // Assert.Single with a filter fails if the command added no tree or more than one.
        var tree = Assert.Single(Trees(), t => !before.Contains(t.Id));
        // A typed point reaches the preview as the whole cursor pixel under it, on a ground seen at
        // an angle, so it lands within a few pixels.
        _host.Doc.Views.ActiveView.ActiveViewport.GetWorldToScreenScale(tree.Origin, out double pixelsPerUnit);
        // The tolerance is five pixels converted to model units; at 10 pixels per unit that is 0.5
        // units.
        Assert.True(tree.Origin.DistanceTo(new Point3d(14, -14, 0)) < 5 / pixelsPerUnit, $"{tree.Origin} {pixelsPerUnit}");
        Assert.Equal(VegetationPlacementMode.Point, tree.Mode);
        // The parameters are also stored as user data on the object, and the stored height must
        // match the live one.
        Assert.True(VegetationElement.TryGetUserData(tree, out var stored));
        Assert.True(stored.Params.Height > 0);
        Assert.Equal(tree.Parameters.Height, stored.Params.Height);
        Remove(new[] { tree.Id });
    }

    [Fact]
    public void A_tree_scaled_about_another_point_is_rebuilt_where_the_scale_puts_its_base()
    {
        var before = Trees().Select(t => t.Id).ToHashSet();
        Assert.True(StandInHost.RunScript("syrarixAddTree 14,-14,0 \"\"", false));
        var tree = Assert.Single(Trees(), t => !before.Contains(t.Id));
        var origin = tree.Origin;
        double height = tree.Parameters.Height;

        // Twice the size about the world origin: the base moves twice as far out.
        Assert.Equal(tree.Id, _host.Doc.Objects.Transform(tree.Id, Transform.Scale(Point3d.Origin, 2), true));

        // The object is fetched again by its id because tree still holds the values from before
        // the scale, which are used in the comparisons.
        var scaled = (VegetationElement)_host.Doc.Objects.FindId(tree.Id);
        // A uniform scale of 2 doubles the height as well as the distance from the origin.
        Assert.Equal(2 * height, scaled.Parameters.Height, 6);
        Assert.True(scaled.Origin.DistanceTo(2 * origin) < 1e-6, $"{scaled.Origin} {origin}");
        // The mesh centre must stay within one unit in x of the new base, so the geometry is
        // rebuilt around it.
        Assert.InRange(scaled.MeshGeometry.GetBoundingBox(true).Center.X, 2 * origin.X - 1, 2 * origin.X + 1);
        Remove(new[] { tree.Id });
    }

    [Fact]
    public void A_tree_on_a_plane_facing_down_grows_down_from_its_base()
    {
        // With x along X and y along -Y, the plane's normal X × -Y is -Z, so it faces down.
        var down = new Plane(new Point3d(5, 5, 20), Vector3d.XAxis, -Vector3d.YAxis);
        var tree = VegetationMeshFactory.Build(syrarix.Core.GIS.TreeParameters.Default, down);
        Assert.NotNull(tree);
        var box = tree.Combined.GetBoundingBox(true);
        // The base is at z = 20, so the whole tree must sit at or below 20 and reach below 10.
        Assert.True(box.Max.Z <= 20 + 1e-6 && box.Min.Z < 10, $"{box.Min} {box.Max}");
    }

    [Fact]
    public void AddVegetation_on_a_selected_curve_plants_a_tree_line_along_it()
    {
        // A horizontal line at y = 30 from x = -30 to 30; it is selected, so the command below is
        // run with no arguments.
        var curve = _host.Doc.Objects.AddCurve(new LineCurve(new Point3d(-30, 30, 0), new Point3d(30, 30, 0)));
        _host.Doc.Objects.Select(curve);
        var before = Trees().Select(t => t.Id).ToHashSet();
        Assert.True(StandInHost.RunScript("syrarixAddVegetation", false));

        var line = Assert.Single(Trees(), t => !before.Contains(t.Id));
        Assert.Equal(VegetationPlacementMode.Line, line.Mode);
        Assert.True(VegetationElement.TryGetUserData(line, out var stored));
        Assert.True(stored.Placements.Length > 1);
        // Every placement lies on the curve at y = 30, within 0.01.
        Assert.All(stored.Placements, p => Assert.InRange(p.Orientation.Origin.Y, 29.99, 30.01));
        // The tree line keeps the id of the curve it was planted along.
        Assert.Equal(new[] { curve }, stored.SourceObjectIds);
        Remove(new[] { line.Id, curve });
    }

    [Fact]
    public void AddVegetation_in_Area_mode_on_a_plain_mesh_places_trees_inside_it_at_the_given_spacing()
    {
        // The command's Spacing option is sticky; it is put back at the end.
        var spacingField = typeof(syrarix.Commands.SyrarixAddVegetation).GetField("_spacing", BindingFlags.NonPublic | BindingFlags.Static)!;
        var spacing = spacingField.GetValue(null);
        // A 40 x 40 x 5 box mesh whose id is typed as the object to fill.
        var box = _host.Doc.Objects.AddMesh(Mesh.CreateFromBox(new BoundingBox(0, 0, 0, 40, 40, 5), 1, 1, 1));
        var before = Trees().Select(t => t.Id).ToHashSet();
        Assert.True(StandInHost.RunScript($"syrarixAddVegetation Mode=Area Spacing=10 {box}", false));

        var area = Assert.Single(Trees(), t => !before.Contains(t.Id));
        Assert.Equal(VegetationPlacementMode.Area, area.Mode);
        Assert.True(VegetationElement.TryGetUserData(area, out var stored));
        Assert.Equal(10, stored.Spacing);
        // At spacing 10 across 40 units there are four trees per side, 4 x 4 = 16.
        Assert.Equal(16, stored.Placements.Length);
        Assert.All(stored.Placements, p =>
        {
            Assert.InRange(p.Orientation.Origin.X, 0, 40);
            Assert.InRange(p.Orientation.Origin.Y, 0, 40);
        });
        Remove(new[] { area.Id, box });
        spacingField.SetValue(null, spacing);
    }

    [Fact]
    public void Undo_restores_the_tree_line_a_distribution_edit_replaced()
    {
        var curve = _host.Doc.Objects.AddCurve(new LineCurve(new Point3d(-30, -30, 0), new Point3d(30, -30, 0)));
        _host.Doc.Objects.Select(curve);
        var before = Trees().Select(t => t.Id).ToHashSet();
        StandInHost.RunScript("syrarixAddVegetation", false);
        var line = Assert.Single(Trees(), t => !before.Contains(t.Id));
        VegetationElement.TryGetUserData(line, out var placed);
        int count = placed.Count;

        // Tripling the spacing keeps jitter and scale and must leave fewer trees along the same
        // curve.
        new VegetationAdapter().ApplyDistribution(line.Id, placed.Spacing * 3, placed.Jitter, placed.ScaleMin, placed.ScaleMax);
        VegetationElement.TryGetUserData((VegetationElement)_host.Doc.Objects.FindId(line.Id), out var edited);
        Assert.True(edited.Count < count);

        // Undo must bring back the placement count from before the edit, under the same object id.
        Assert.True(StandInHost.RunScript("Undo", false));
        VegetationElement.TryGetUserData((VegetationElement)_host.Doc.Objects.FindId(line.Id), out var undone);
        Assert.Equal(count, undone.Count);
        Remove(new[] { line.Id, curve });
    }

    [Theory]
    [InlineData("syrarixAddTerrain")]
    [InlineData("syrarixBakeTerrain")]
    [InlineData("syrarixPickCutCurve")]
    [InlineData("syrarixPickSlopeCutCurve")]
    [InlineData("syrarixPickRoadCurves")]
    [InlineData("syrarixPickLandCoverCurves")]
    [InlineData("syrarixPickTerrainStructure")]
    public void Terrain_commands_end_without_prompting_while_the_terrain_feature_is_off(string command)
    {
        Assert.False(FeatureFlags.TerrainEnabled);
        var registered = SyrarixData.SceneElementManager.RegisteredElementIds.ToList();
        // The command returns Cancel and registers no scene element.
        Assert.Equal(Result.Cancel, StandInHost.RunCommand(command));
        Assert.Equal(registered, SyrarixData.SceneElementManager.RegisteredElementIds);
    }

    [Fact]
    public void Scene_written_with_the_document_reads_back_its_terrain_stack_and_tracked_curve()
    {
        var curve = _host.Doc.Objects.AddCurve(new PolylineCurve(new[]
        {
            new Point3d(-2, -2, 0), new Point3d(2, -2, 0), new Point3d(2, 2, 0), new Point3d(-2, 2, 0), new Point3d(-2, -2, 0)
        }));
        var written = new SceneElementManager();
        // The terrain element is registered on the host's ground object and given a name, a
        // cut-hole modifier linked to curve, and a sculpt modifier.
        var terrain = written.RegisterElement<TerrainElement>(_host.Ground);
        terrain.Definition.Name = "Site";
        var cut = new CutHoleModifier();
        cut.SetPolyline(new float[] { -2, -2, 2, -2, 2, 2, -2, 2 }, curve);
        terrain.Stack.Add(cut);
        terrain.Stack.Add(new SculptModifier());
        written.TrackCurve(curve, cut, terrain.ElementId);

        using var stream = new MemoryStream();
        // Both archive classes are built through non-public constructors that take a stream; the
        // test depends on those constructors.
        var writer = (BinaryArchiveWriter)Activator.CreateInstance(typeof(BinaryArchiveWriter), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { stream }, null)!;
        written.Write(writer);
        // The stream is rewound so that reading starts at what was written.
        stream.Position = 0;
        var reader = (BinaryArchiveReader)Activator.CreateInstance(typeof(BinaryArchiveReader), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { stream }, null)!;
        var read = new SceneElementManager();
        read.Read(reader, 8);

        var back = read.GetElement<TerrainElement>(_host.Ground);
        Assert.NotNull(back);
        Assert.Equal("Site", back.Definition.Name);
        Assert.Equal(new[] { typeof(CutHoleModifier), typeof(SculptModifier) }, back.Stack.Select(m => m.GetType()));
        // After reading, the tracked curve resolves to the same modifier instance that sits first
        // in the restored stack.
        Assert.Same(back.Stack[0], back.GetTrackedModifier(curve));
        Assert.Equal(curve, ((CutHoleModifier)back.Stack[0]).CurveObjectId);
        Assert.NotNull(back.LastInput);
        Remove(new[] { curve });
    }
}
