using System;
using System.Linq;
using Rhino.Geometry;
using syrarix.Commands;
using syrarix.Data;

namespace syrarix.Tests.Analysis;

/// <summary>
/// Each analysis runs through its manager on the ground-and-box scene, with its feature set as a
/// licence would set it, and ends with the ground's result buffers written.
/// </summary>
[Collection("Analysis")]
public sealed class AnalysisRunTests
{
    private readonly AnalysisHost _host;

    public AnalysisRunTests(AnalysisHost host) => _host = host;

    /// <summary>
    /// The ground (or another analysed mesh) as analysis surface and the box, when it is not the one
    /// analysed, as context, the module switched on, then the run awaited as the host waits for it.
    /// Geometry and toggle are cleared afterwards.
    /// </summary>
    private AnalysisMesh Run(AnalysisManager manager, BooleanBinding toggle, Action configure = null, Action whileOn = null, Guid? analysed = null)
    {
        Guid surface = analysed ?? _host.Ground;
        // The test's thread is the UI thread while it runs, as Rhino's is for a command.
        Rhino.Runtime.StandInHost.Start();
        manager.Feature.Active = true;
        try
        {
            configure?.Invoke();
            Assert.Equal(Rhino.Commands.Result.Success, SyrarixAddAnalysisGeometry.AddObjects(manager, new[] { _host.Object(surface) }, false, false));
            if (surface != _host.Box)
                SyrarixAddContextGeometry.AddObjects(manager, new[] { _host.Object(_host.Box) }, false);
            toggle.Active = true;
            manager.TriggerAnalysis(new ObjectManagementEventArgs { AnalysisMeshChanged = true, BaseMeshChanged = true });
            Assert.True(manager.WaitForAnalysisIdle(120_000));
            Rhino.Runtime.StandInHost.RunPending();
            whileOn?.Invoke();
            return manager.GetAnalysisMesh(surface);
        }
        finally
        {
            toggle.Active = false;
            manager.ClearBaseMeshes(false);
            manager.ClearAnalysisMeshes(false);
            manager.Feature.Active = false;
        }
    }

    private static float[] Finite(float[] latent) => latent?.Where(float.IsFinite).ToArray() ?? Array.Empty<float>();

    [Fact]
    public void Sunlight_counts_sun_hours_on_the_ground()
    {
        var sunlight = _host.Managers.SunlightManager;
        var mesh = Run(sunlight, sunlight.Toggle);

        Assert.NotNull(mesh);
        Assert.True(mesh.ValidPointCount > 0);
        var hours = Finite(mesh.LatentMap);
        Assert.NotEmpty(hours);
        Assert.All(hours, value => Assert.True(value > 0));
    }

    /// <summary>
    /// The closed box as the analysed mesh: each of its faces has its own place in the atlas, so its
    /// top face, facing the midsummer sun, is sampled and counts sun hours.
    /// </summary>
    [Fact]
    public void Sunlight_counts_sun_hours_on_the_top_of_a_closed_box()
    {
        var sunlight = _host.Managers.SunlightManager;
        var mesh = Run(sunlight, sunlight.Toggle, analysed: _host.Box);

        var hours = Finite(mesh.LatentMap);
        Assert.True(mesh.ValidPointCount > 0);
        Assert.All(mesh.CoreMesh.GetValidNormals().Where((_, i) => i % 3 == 2), nz => Assert.Equal(1f, nz, 3));
        Assert.Equal(mesh.ValidPointCount, hours.Length);
        Assert.All(hours, value => Assert.True(value > 0));
    }

    /// <summary>
    /// The spacing halved and set back, as the panel's resolution does: the ground's atlas keeps
    /// its size in model units, so the finer grid holds about four times the samples and the first
    /// count comes back; a single-shadow bake, which sets the spacing finer and back, leaves the
    /// live result with values.
    /// </summary>
    [Fact]
    public void Sunlight_samples_follow_the_spacing_and_outlast_a_single_shadow_bake()
    {
        var sunlight = _host.Managers.SunlightManager;
        float spacing = sunlight.SpacingMeters;
        int first = 0, fine = 0, again = 0;
        float[] afterBake = null;
        Guid[] baked = null;
        Run(sunlight, sunlight.Toggle, whileOn: () =>
        {
            var ground = sunlight.GetAnalysisMesh(_host.Ground);
            first = ground.ValidPointCount;
            sunlight.Spacing = spacing / 2;
            sunlight.WaitForAnalysisIdle();
            fine = ground.ValidPointCount;
            sunlight.Spacing = spacing;
            sunlight.WaitForAnalysisIdle();
            again = ground.ValidPointCount;
            var before = _host.Doc.Objects.Select(o => o.Id).ToHashSet();
            Rhino.Runtime.StandInHost.RunScript("syrarixBakeGeometry \"Analysis type=ShadowsSingle\" \"\"", false);
            sunlight.WaitForAnalysisIdle();
            afterBake = Finite(sunlight.GetAnalysisMesh(_host.Ground).LatentMap);
            // The baked mesh leaves the shared document again.
            baked = _host.Doc.Objects.Select(o => o.Id).Where(id => !before.Contains(id)).ToArray();
            foreach (var id in baked) _host.Doc.Objects.Delete(id, true);
        });

        Assert.True(first > 0);
        Assert.InRange(fine, 3 * first, 5 * first);
        Assert.Equal(first, again);
        Assert.NotEmpty(baked);
        Assert.NotEmpty(afterBake);
        Assert.All(afterBake, value => Assert.True(value > 0));
    }

    /// <summary>
    /// An object added as context and deleted again while a run is in progress leaves only a
    /// queued removal of an id the manager never registered. The queue is applied once the run
    /// ends, and the rerun asked for meanwhile still runs, so the manager comes back to idle.
    /// </summary>
    [Fact]
    public void Sunlight_reruns_after_an_object_is_added_and_deleted_during_a_run()
    {
        var sunlight = _host.Managers.SunlightManager;
        Guid added = _host.Doc.Objects.AddMesh(AnalysisHost.Grid(2, 1));
        bool idle = false;
        try
        {
            Run(sunlight, sunlight.Toggle, whileOn: () =>
            {
                sunlight.TriggerAnalysis(new ObjectManagementEventArgs { BaseMeshChanged = true });
                SyrarixAddContextGeometry.AddObjects(sunlight, new[] { _host.Object(added) }, true);
                sunlight.Remove(added, false);
                sunlight.TriggerAnalysis(new ObjectManagementEventArgs { BaseMeshChanged = true });
                idle = sunlight.WaitForAnalysisIdle(30_000);
            });
        }
        finally
        {
            _host.Doc.Objects.Delete(added, true);
        }

        Assert.True(idle);
        Assert.False(sunlight.ContainsKey(added));
    }

    [Fact]
    public void Daylight_writes_the_vertical_sky_component_of_the_ground()
    {
        var daylight = _host.Managers.DaylightManager;
        var mesh = Run(daylight, daylight.Toggle);

        Assert.NotNull(mesh);
        Assert.True(mesh.ValidPointCount > 0);
        Assert.NotEmpty(Finite(mesh.LatentMap));
        Assert.Null(daylight.LastDaylightError);
    }

    /// <summary>
    /// The interior daylight factor traces paths from every sensor through the scene: the open
    /// ground sees nearly the whole overcast sky, sensors under the box see none of it.
    /// </summary>
    [Fact]
    public void Daylight_factor_is_near_full_in_the_open_and_nil_under_the_box()
    {
        var daylight = _host.Managers.DaylightManager;
        try
        {
            var mesh = Run(daylight, daylight.Toggle, () =>
            {
                daylight.InteriorSamples.CurrentValue = 256;
                daylight.Bounces.CurrentValue = 2;
                daylight.Scope.CurrentValue = 1;
                daylight.InteriorMetric.CurrentValue = 0;
            });

            var factors = Finite(mesh.LatentMap);
            Assert.Equal(mesh.ValidPointCount, factors.Length);
            Assert.InRange(factors.Max(), 95f, 100f);
            Assert.Equal(0f, factors.Min());
            Assert.Equal(256, daylight.LastDaylightProgressive.Samples);
        }
        finally
        {
            daylight.Scope.CurrentValue = 0;
        }
    }

    [Fact]
    public void Earthworks_measures_cut_and_fill_against_the_box()
    {
        var earthworks = _host.Managers.EarthworksManager;
        var mesh = Run(earthworks, earthworks.Toggle);

        Assert.NotNull(mesh);
        Assert.NotEmpty(Finite(mesh.LatentMap));
    }

    [Fact]
    public void Views_scores_how_much_of_the_box_the_ground_sees()
    {
        var views = _host.Managers.ViewsManager;
        var mesh = Run(views, views.Toggle, () =>
        {
            views.MultipleMode.Active = true;
            views.UpdateFocusSelection(new System.Collections.Generic.HashSet<Guid> { _host.Box });
        });

        Assert.NotNull(mesh);
        Assert.NotEmpty(Finite(mesh.LatentMap));
        views.MultipleMode.Active = false;
    }

    [Fact]
    public void Stormwater_samples_the_ground_and_steps_its_solver()
    {
        var stormwater = _host.Managers.StormwaterManager;
        int iterations = 0;
        var mesh = Run(stormwater, stormwater.Toggle, configure: null, whileOn: () =>
        {
            var until = DateTime.UtcNow.AddSeconds(30);
            while (stormwater.CurrentIteration == 0 && DateTime.UtcNow < until)
            {
                Rhino.Runtime.StandInHost.RunPending();
                System.Threading.Thread.Sleep(20);
            }
            iterations = stormwater.CurrentIteration;
        });

        Assert.NotNull(mesh);
        Assert.True(iterations > 0);
    }
}
