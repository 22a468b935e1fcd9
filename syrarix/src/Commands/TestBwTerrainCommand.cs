/*
 * Fetches terrain meshes from BadenWuerttembergTerrainProvider around one fixed point, adds them
 * to the document and reports vertex and face counts. The work runs on a background task, so
 * RunCommand returns Success before the fetch ends. All output and document changes are marshalled
 * to Rhino's UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using syrarix.Core.Geolocation;
using syrarix.Core.GIS.Providers;

namespace syrarix.Commands
{
    [CommandStyle(Style.ScriptRunner)]
    public class TestBwTerrainCommand : Command
    {
        public override string EnglishName => "syrarixTestBwTerrain";

        const double TestLat = 48.7758;
        const double TestLon = 9.1829;
        const double TestRadius = 300.0;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Converts meters to model units; this factor is passed to the fetch along with the
            // radius in meters.
            double metersToDoc = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

            RhinoApp.WriteLine($"Testing BW DGM025 terrain (Stuttgart, {TestRadius}m radius)...");

            Task.Run(async () =>
            {
                try
                {
                    var transformer = new CoordinateTransformer();
                    int utmZone = 32; // Stuttgart is in UTM zone 32N
                    transformer.UpdateUtmSettings(utmZone, true);
                    // The test point is projected and set as the transformer's origin point before
                    // the fetch.
                    var center = transformer.WorldToModel(new Core.Geometry.Vector3d(TestLon, TestLat, 0.0));
                    transformer.OriginPoint = center;

                    // Fetched data is cached under local application data in one fixed folder,
                    // shared by every run of this command.
                    string cachePath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "syrarix", "BWTerrainCache");

                    var provider = new BadenWuerttembergTerrainProvider();
                    var log = new Action<string>(msg => RhinoApp.InvokeOnUiThread(() => RhinoApp.WriteLine($"  {msg}")));

                    var meshes = await provider.FetchTerrainAsync(
                        TestLat, TestLon, TestRadius, transformer, metersToDoc,
                        cachePath, log);

                    // A null or empty result is reported and nothing is added.
                    if (meshes == null || meshes.Count == 0)
                    {
                        RhinoApp.InvokeOnUiThread(() =>
                            RhinoApp.WriteLine("[BW Test] No terrain meshes returned"));
                        return;
                    }

                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        // Conversion to Rhino meshes happens inside the UI callback, just before
                        // the meshes are added.
                        var rhinoMeshes = GIS.SiteContextAdapter.CoreMeshesToRhino(meshes);
                        foreach (var mesh in rhinoMeshes)
                        {
                            doc.Objects.AddMesh(mesh);
                        }
                        doc.Views.ActiveView?.ActiveViewport.ZoomExtents();
                        doc.Views.Redraw();

                        // Totals are summed over the converted meshes; e.g. two meshes of 10,000
                        // faces each print 20,000 faces.
                        int totalVerts = rhinoMeshes.Sum(m => m.Vertices.Count);
                        int totalFaces = rhinoMeshes.Sum(m => m.Faces.Count);
                        RhinoApp.WriteLine($"[BW Test] Done: {rhinoMeshes.Count} mesh(es), {totalVerts:N0} verts, {totalFaces:N0} faces");
                    });
                }
                catch (Exception ex)
                {
                    // Any exception from projection, fetch or conversion is printed in full,
                    // including its stack trace, from the UI thread.
                    RhinoApp.InvokeOnUiThread(() =>
                        RhinoApp.WriteLine($"[BW Test] Error: {ex}"));
                }
            });

            return Result.Success;
        }
    }
}
