using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;
using syrarix.Commands;
using syrarix.Data;
using syrarix.Tests.Analysis;

namespace syrarix.Tests.Exports;

/// <summary>
/// The export tests drive the one host document and command line, so they run alone, after the
/// tests that run side by side.
/// </summary>
[CollectionDefinition(ExportFixture.Collection, DisableParallelization = true)]
public class ExportHostCollection
{
}

/// <summary>What the host provides for the export jobs on this system.</summary>
internal static class ExportFixture
{
    internal const string Collection = "Exports on the host";

    /// <summary>
    /// The plug-in loaded in the host, a site in Zurich, a 4 x 4 x 6 m box on a 20 x 20 m ground,
    /// and the sunlight analysis of the ground computed against the box on midsummer's day. The
    /// analysis is licensed (its feature on) only while <paramref name="use"/> runs.
    /// </summary>
    internal static void WithComputedSunlight(Action<RhinoDoc, SunlightManager> use)
    {
        var doc = StandInHost.Start();
        Assert.NotNull(StandInHost.LoadPlugIn(typeof(SyrarixPlugin).Assembly));
        SyrarixData.GlobalSettings.LocTime.SetLocation(47.37, 8.54, fetchClimateData: false);
        SyrarixData.GlobalSettings.LocTime.Date = new DateTime(2025, 6, 21, 12, 0, 0);
        var ground = doc.Objects.AddMesh(AnalysisHost.Grid(20, 8));
        var box = doc.Objects.AddMesh(Mesh.CreateFromBox(new BoundingBox(-2, -2, 0, 2, 2, 6), 2, 2, 3));
        var sunlight = SyrarixData.AnalysisManagerCollection.SunlightManager;
        // Analyses run while the panel shows: it is opened as a user opens it.
        bool panelShown = SyrarixData.IsSyrarixPanelVisible;
        if (!panelShown)
            StandInHost.RunCommand("syrarixTogglePanel");
        sunlight.Feature.Active = true;
        try
        {
            Assert.Equal(Rhino.Commands.Result.Success,
                SyrarixAddAnalysisGeometry.AddObjects(sunlight, new[] { doc.Objects.FindId(ground) }, false, false));
            SyrarixAddContextGeometry.AddObjects(sunlight, new[] { doc.Objects.FindId(box) }, false);
            sunlight.Toggle.Active = true;
            sunlight.TriggerAnalysis(new ObjectManagementEventArgs { AnalysisMeshChanged = true, BaseMeshChanged = true });
            Assert.True(sunlight.WaitForAnalysisIdle(120_000));
            // The statistics follow the run on a background task.
            for (var until = DateTime.UtcNow.AddSeconds(30); sunlight.LatestStatistics == null && DateTime.UtcNow < until;)
                Thread.Sleep(20);
            StandInHost.RunPending();
            use(doc, sunlight);
        }
        finally
        {
            sunlight.Toggle.Active = false;
            sunlight.ClearBaseMeshes(false);
            sunlight.ClearAnalysisMeshes(false);
            sunlight.Feature.Active = false;
            if (!panelShown)
                StandInHost.RunCommand("syrarixTogglePanel");
            doc.Objects.Delete(ground, true);
            doc.Objects.Delete(box, true);
        }
    }
}
