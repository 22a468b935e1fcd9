using System.Linq;
using Rhino.Runtime;
using syrarix.Commands;

namespace syrarix.Tests.Analysis;

/// <summary>
/// A closed mesh as the analysis ground: each of its faces has its own place in the atlas, so the
/// faces the analysis keeps get sample points of their own.
/// </summary>
[Collection("Analysis")]
public sealed class ClosedGroundTests
{
    private readonly AnalysisHost _host;

    public ClosedGroundTests(AnalysisHost host) => _host = host;

    /// <summary>
    /// The box as sunlight's ground, feature set as a licence would set it: its top face, facing
    /// the midsummer sun, is sampled and counts sun hours.
    /// </summary>
    [Fact]
    public void Sunlight_counts_sun_hours_on_the_top_of_a_closed_box()
    {
        var sunlight = _host.Managers.SunlightManager;
        StandInHost.Start();
        sunlight.Feature.Active = true;
        try
        {
            Assert.Equal(Rhino.Commands.Result.Success, SyrarixAddAnalysisGeometry.AddObjects(sunlight, new[] { _host.Object(_host.Box) }, false, false));
            sunlight.Toggle.Active = true;
            sunlight.TriggerAnalysis(new ObjectManagementEventArgs { AnalysisMeshChanged = true, BaseMeshChanged = true });
            Assert.True(sunlight.WaitForAnalysisIdle(120_000));
            StandInHost.RunPending();

            var mesh = sunlight.GetAnalysisMesh(_host.Box);
            var hours = mesh.LatentMap.Where(float.IsFinite).ToArray();
            Assert.True(mesh.ValidPointCount > 0);
            Assert.All(mesh.CoreMesh.GetValidNormals().Where((_, i) => i % 3 == 2), nz => Assert.Equal(1f, nz, 3));
            Assert.Equal(mesh.ValidPointCount, hours.Length);
            Assert.All(hours, value => Assert.True(value > 0));
        }
        finally
        {
            sunlight.Toggle.Active = false;
            sunlight.ClearBaseMeshes(false);
            sunlight.ClearAnalysisMeshes(false);
            sunlight.Feature.Active = false;
        }
    }
}
