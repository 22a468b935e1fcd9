using System.Reflection;
using Rhino.Geometry;
using Rhino.Runtime;
using syrarix.Commands;
using syrarix.SceneGeneration;
using syrarix.Tests.Analysis;

namespace syrarix.Tests.Scene;

/// <summary>Area vegetation on a plain Rhino mesh, on the stand-in host's command line.</summary>
[Collection("Analysis")]
public class VegetationAreaTests
{
    private readonly AnalysisHost _host;

    public VegetationAreaTests(AnalysisHost host)
    {
        _host = host;
        StandInHost.Input = new StringReader("");
        host.Doc.Objects.UnselectAll();
    }

    [Fact]
    public void Area_mode_on_a_plain_mesh_places_trees_inside_it_at_the_given_spacing()
    {
        // The command's Spacing option is sticky; it is put back at the end.
        var spacingField = typeof(SyrarixAddVegetation).GetField("_spacing", BindingFlags.NonPublic | BindingFlags.Static)!;
        var spacing = spacingField.GetValue(null);
        var box = _host.Doc.Objects.AddMesh(Mesh.CreateFromBox(new BoundingBox(0, 0, 0, 40, 40, 5), 1, 1, 1));
        var before = _host.Doc.Objects.OfType<VegetationElement>().Select(t => t.Id).ToHashSet();
        Assert.True(StandInHost.RunScript($"syrarixAddVegetation Mode=Area Spacing=10 {box}", false));

        var area = Assert.Single(_host.Doc.Objects.OfType<VegetationElement>(), t => !before.Contains(t.Id));
        Assert.Equal(VegetationPlacementMode.Area, area.Mode);
        Assert.True(VegetationElement.TryGetUserData(area, out var stored));
        Assert.Equal(10, stored.Spacing);
        Assert.Equal(16, stored.Placements.Length);
        Assert.All(stored.Placements, p =>
        {
            Assert.InRange(p.Orientation.Origin.X, 0, 40);
            Assert.InRange(p.Orientation.Origin.Y, 0, 40);
        });
        _host.Doc.Objects.Delete(area.Id, true);
        _host.Doc.Objects.Delete(box, true);
        spacingField.SetValue(null, spacing);
    }
}
