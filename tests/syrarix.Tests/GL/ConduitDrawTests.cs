using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Runtime;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Geolocation;
using syrarix.SceneGeneration;

namespace syrarix.Tests.GL;

[CollectionDefinition(Name, DisableParallelization = true)]
public class GLCollection
{
    public const string Name = "GL";
}

/// <summary>
/// The plug-in's conduits drawing a frame on the stand-in pipeline, where no GL context exists:
/// each takes its own path without GL (what it adds to the view's bounds, switching on and off).
/// </summary>
[Collection(GLCollection.Name)]
public class ConduitDrawTests
{
    private static readonly Lazy<RhinoView> View = new(() =>
    {
        StandInHost.Start();
        // Loading the plug-in initializes the settings and registers the panel the tests open.
        StandInHost.LoadPlugIn(typeof(SyrarixPlugin).Assembly);
        // A new document, so terrains other tests left queued do not draw with the panel open.
        RhinoApp.RunScript("_New", false);
        return RhinoDoc.ActiveDoc.Views.ActiveView;
    });

    [Fact]
    public void Map_lays_five_by_five_tiles_around_the_origin_and_a_drag_moves_them_against_it()
    {
        var view = View.Value;
        // Zone 32 north (the settings' default) at 45°N, where a zoom-17 tile is about 216 m wide.
        SyrarixData.GlobalSettings.MapSettings.OriginPoint = new syrarix.Core.Geometry.Vector3d(500000, 4982950, 0);
        var map = new ViewportMapConduit { Enabled = true };
        try
        {
            BoundingBox tiles = DisplayConduit.DrawFrame(view);
            Assert.InRange(tiles.Max.X - tiles.Min.X, 1000, 1170);
            Assert.InRange(tiles.Max.Y - tiles.Min.Y, 1000, 1170);
            Assert.True(tiles.Contains(Point3d.Origin));

            map.PreviewOrigin = new Point3d(500100, 4982950, 0);
            BoundingBox dragged = DisplayConduit.DrawFrame(view);
            Assert.Equal(tiles.Min.X - 100, dragged.Min.X, 6);
            Assert.Equal(tiles.Min.Y, dragged.Min.Y, 6);
        }
        finally
        {
            map.Enabled = false;
        }
    }

    [Fact]
    public void Inspect_geometry_reveals_with_the_panel_and_its_dismiss_sweep_switches_the_conduit_off()
    {
        var view = View.Value;
        var inspect = SyrarixData.InspectConduit = new InspectConduit();
        StandInHost.RunCommand("syrarixTogglePanel");
        try
        {
            SyrarixData.GlobalSettings.InspectGeometry.Active = true;
            Assert.True(inspect.Enabled);
            Assert.True(inspect.IsAnimating);
            DisplayConduit.DrawFrame(view);

            SyrarixData.GlobalSettings.InspectGeometry.Active = false;
            Assert.True(inspect.Enabled);
            Thread.Sleep(700);
            DisplayConduit.DrawFrame(view);
            RhinoApp.Wait();
            Assert.False(inspect.IsAnimating);
            Assert.False(inspect.Enabled);
        }
        finally
        {
            SyrarixData.GlobalSettings.InspectGeometry.Active = false;
            StandInHost.RunCommand("syrarixTogglePanel");
            inspect.Enabled = false;
            SyrarixData.InspectConduit = null;
        }
    }

    [Fact]
    public void A_point_cloud_given_an_appearance_bounds_the_view_and_a_plain_rgb_one_goes_back_to_the_host()
    {
        var view = View.Value;
        var cloud = new PointCloud(new[] { new Point3d(0, 0, 0), new Point3d(40, 10, 3), new Point3d(20, 30, 8) });
        Guid id = RhinoDoc.ActiveDoc.Objects.AddPointCloud(cloud);
        var conduit = SyrarixData.PointCloudDisplayConduit = new PointCloudDisplayConduit();
        var adapter = new PointCloudAdapter();
        var noClasses = new Dictionary<int, System.Drawing.Color>();
        StandInHost.RunCommand("syrarixTogglePanel");
        try
        {
            adapter.SetActiveAppearance([id], PointCloudDisplayMode.Elevation, new GradientBinding(), noClasses, 0, 0.05);
            Assert.True(conduit.Enabled);
            BoundingBox bounds = DisplayConduit.DrawFrame(view);
            Assert.Equal(new Point3d(0, 0, 0), bounds.Min);
            Assert.Equal(new Point3d(40, 30, 8), bounds.Max);

            // Plain RGB at the default size is what the host draws itself.
            adapter.SetActiveAppearance([id], PointCloudDisplayMode.Rgb, new GradientBinding(), noClasses, 0, 0.5);
            Assert.False(conduit.Enabled);
        }
        finally
        {
            StandInHost.RunCommand("syrarixTogglePanel");
            conduit.Enabled = false;
            conduit.Dispose();
            SyrarixData.PointCloudDisplayConduit = null;
            RhinoDoc.ActiveDoc.Objects.Delete(id, true);
        }
    }

    [Fact]
    public void A_previewed_selector_switches_the_selector_conduit_on_and_bounds_the_view_with_a_margin()
    {
        var view = View.Value;
        var conduit = new SyrarixSelectorConduit();
        // A 10 x 4 box gives a cylinder 10 across, standing on the box's bottom centre.
        var selector = new SyrarixSelector(new BoundingBox(0, 0, 0, 10, 4, 6));
        StandInHost.RunCommand("syrarixTogglePanel");
        try
        {
            conduit.TrackPreview(selector);
            Assert.True(conduit.Enabled);
            BoundingBox bounds = DisplayConduit.DrawFrame(view);
            Assert.True(bounds.Contains(new BoundingBox(0, -3, 0, 10, 7, 6)));
            Assert.True(bounds.Min.X < 0 && bounds.Max.Z > 6);

            conduit.UntrackPreview(selector);
            Assert.False(conduit.Enabled);
        }
        finally
        {
            StandInHost.RunCommand("syrarixTogglePanel");
            conduit.Enabled = false;
        }
    }
}
