using Rhino.Geometry;
using syrarix.Commands;
using syrarix.Core.Geometry;
using syrarix.Tests.Analysis;

namespace syrarix.Tests.PanelArea;

/// <summary>
/// The value label's pick into an analysis manager's scene: the ground is analysed, the box on it
/// is context, and the pick looks straight down through the box.
/// </summary>
[Collection("Analysis")]
public sealed class ValueLabelPickTests
{
    private readonly AnalysisHost _host;

    public ValueLabelPickTests(AnalysisHost host) => _host = host;

    [Fact]
    public void Context_hides_the_analysed_ground_in_shaded_views_but_not_in_wireframe()
    {
        var manager = _host.Managers.SunlightManager;
        Assert.Equal(Rhino.Commands.Result.Success, SyrarixAddAnalysisGeometry.AddObjects(manager, new[] { _host.Object(_host.Ground) }, false, false));
        SyrarixAddContextGeometry.AddObjects(manager, new[] { _host.Object(_host.Box) }, false);
        try
        {
            // A pick line runs from the far plane up to the eye.
            var pick = new Line(new Point3d(0, 0, -50), new Point3d(0, 0, 50));

            RayHit shaded = AnalysisViewportHitTester.IntersectVisibleHit(manager, pick, false, null);
            Assert.True(shaded.hit);
            Assert.Equal(6, AnalysisViewportHitTester.GetHitPoint(pick, shaded).Z, 3);
            Assert.False(AnalysisViewportHitTester.TryGetFrontAnalysisHit(manager, pick, false, null, out _, out _, out _));

            Assert.True(AnalysisViewportHitTester.TryGetFrontAnalysisHit(manager, pick, true, null, out var mesh, out _, out var point));
            Assert.Equal(_host.Ground, mesh.Id);
            Assert.Equal(0, point.Z, 3);
        }
        finally
        {
            manager.ClearBaseMeshes(false);
            manager.ClearAnalysisMeshes(false);
        }
    }
}
