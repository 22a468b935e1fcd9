/*
 * Fetches building meshes for every test location in parallel, repairs them, and lays the results
 * out in a grid in the active Rhino document. RunCommand starts the work on a background task and
 * returns at once. Each location resolves a building provider, streams meshes into a shared bag
 * and writes its outcome to its own slot in locationResults. Once all fetches finish, a single
 * UI-thread callback translates each location's meshes into place, labels them, prints a summary
 * and zooms to fit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using syrarix.Core.Geometry;
using syrarix.Core.Geolocation;
using syrarix.Core.GIS.Providers;
using syrarix.Core.GIS.Testing;
using syrarix.Telemetry;
using syrarix.UI;
using syrarix.Utils;

namespace syrarix.Commands
{
    [CommandStyle(Style.ScriptRunner)]
    public class TestBuildingsCommand : Command
    {
        public override string EnglishName => "syrarixTestBuildings";

        /// <summary>
        /// Used when a test location gives no positive radius.
        /// </summary>
        const double DefaultRadiusMeters = 300.0;
        const double GapMeters = 50.0;
        /// <summary>
        /// Locations per grid row; a new row begins at each index divisible by this, with empty
        /// locations counted too.
        /// </summary>
        const int Columns = 3;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Factor from meters to model units, e.g. 1000 in a millimeter document; it scales the
            // fetch, the gap and the label offset.
            double metersToDoc = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

            var locations = TestLocations.All.ToArray();

            RhinoApp.WriteLine($"Fetching buildings for {locations.Length} test locations...");

            Task.Run(async () =>
            {
                var registry = new GisProviderRegistry();
                DataSourceCatalog.RegisterAll(registry);

                // Fetch buildings for each location using its CountryCode
                var locationResults = new (string name, List<Mesh> meshes, BoundingBox bbox)[locations.Length];

                // Each lambda writes only locationResults[index], so the results keep the order of
                // locations without locking.
                await Task.WhenAll(locations.Select(async (loc, index) =>
                {
                    var provider = registry.ResolveBuildingProvider(loc.Lat, loc.Lon, loc.CountryCode);
                    if (provider == null)
                    {
                        RhinoApp.InvokeOnUiThread(() =>
                            RhinoApp.WriteLine($"  {loc.Name}: no provider found"));
                        // An empty list and BoundingBox.Empty mark the location, so layout skips
                        // it.
                        locationResults[index] = (loc.Name, new List<Mesh>(), BoundingBox.Empty);
                        return;
                    }

                    var utmTransform = new CoordinateTransformer();
                    // Standard 6-degree UTM zone from longitude. For example, lon 9.18 gives
                    // 189.18 / 6 = 31.53, truncated to 31, plus 1 = zone 32. Latitude at or above
                    // zero selects the northern hemisphere.
                    int utmZone = (int)((loc.Lon + 180.0) / 6.0) + 1;
                    utmTransform.UpdateUtmSettings(utmZone, loc.Lat >= 0.0);
                    var utmCenter = utmTransform.WorldToModel(new Core.Geometry.Vector3d(loc.Lon, loc.Lat, 0.0));
                    // The projected center becomes the transformer's origin point for this
                    // location's geometry.
                    utmTransform.OriginPoint = utmCenter;

                    // Each country code gets its own lower-cased cache folder under local
                    // application data, created if it is missing.
                    string cachePath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "syrarix", "TestDataCache", "Buildings", loc.CountryCode.ToLower());
                    Directory.CreateDirectory(cachePath);

                    var rhinoMeshes = new ConcurrentBag<Mesh>();
                    // Triangle counts before and after repair, summed across batches with
                    // Interlocked because they are updated inside the batch callback.
                    int repairTotal = 0;
                    int repairRemoved = 0;

                    double radius = loc.RadiusMeters > 0 ? loc.RadiusMeters : DefaultRadiusMeters;

                    var fetch = provider.StreamBuildingsAsync(
                        loc.Lat, loc.Lon, radius, utmTransform, metersToDoc, cachePath,
                        onBatchReady: batch =>
                        {
                            foreach (var mesh in batch)
                            {
                                // The core mesh is disposed after repair and conversion; only the
                                // converted Rhino mesh is kept.
                                using (mesh)
                                {
                                    int before = mesh.TriangleCount;
                                    BuildingRepairPipeline.Run(mesh, provider.RepairProfile);
                                    System.Threading.Interlocked.Add(ref repairTotal, before);
                                    // The removed count is the drop in triangles, e.g. 120 before
                                    // and 114 after adds 6.
                                    System.Threading.Interlocked.Add(ref repairRemoved, before - mesh.TriangleCount);

                                    var rhinoMesh = mesh.ToRhinoMesh();
                                    // Conversions that are null or invalid, or that have fewer
                                    // than 3 vertices or no faces, are dropped.
                                    if (rhinoMesh != null && rhinoMesh.IsValid && rhinoMesh.Vertices.Count >= 3 && rhinoMesh.Faces.Count > 0)
                                    {
                                        rhinoMesh.Compact();
                                        rhinoMeshes.Add(rhinoMesh);
                                    }
                                }
                            }
                        },
                        logger: msg => RhinoApp.InvokeOnUiThread(() =>
                            RhinoApp.WriteLine($"  [{loc.Name}] {msg}")));
                    try
                    {
                        await fetch;
                    }
                    catch (Exception ex)
                    {
                        // A failed location is reported and listed empty, so the others are still
                        // placed.
                        RhinoApp.InvokeOnUiThread(() =>
                            RhinoApp.WriteLine($"  {loc.Name}: fetch failed: {ex.Message}"));
                        locationResults[index] = (loc.Name, new List<Mesh>(), BoundingBox.Empty);
                        return;
                    }

                    // The location's box is the union of the boxes of all kept meshes, and it
                    // drives placement later.
                    var meshes = rhinoMeshes.ToList();
                    var combinedBox = BoundingBox.Empty;
                    foreach (var m in meshes)
                        combinedBox.Union(m.GetBoundingBox(false));
                    // The percentage removed is guarded against a zero total; e.g. 30 of 600
                    // prints 5.0%.
                    RhinoApp.InvokeOnUiThread(() =>
                        RhinoApp.WriteLine($"  [{loc.Name}] Repair: {repairRemoved}/{repairTotal} faces removed ({(repairTotal > 0 ? 100.0 * repairRemoved / repairTotal : 0):F1}%)"));
                    locationResults[index] = (loc.Name, meshes, combinedBox);
                }));

                // Layout grid and place building meshes into the Rhino document
                double gap = GapMeters * metersToDoc;
                // Grid cursor and deepest footprint of the current row; they are read and updated
                // only inside the UI-thread callback below.
                double cursorX = 0;
                double cursorY = 0;
                double rowMaxHeight = 0;

                // All document edits happen on the UI thread in one pass, after every fetch has
                // finished.
                RhinoApp.InvokeOnUiThread(() =>
                {
                    var attrs = new ObjectAttributes
                    {
                        ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject,
                        ObjectColor = System.Drawing.Color.LightGray
                    };

                    for (int i = 0; i < locationResults.Length; i++)
                    {
                        var (name, meshes, bbox) = locationResults[i];
                        if (meshes.Count == 0) continue;

                        // Starting a row resets X and moves Y down by the row's deepest footprint
                        // plus the gap; e.g. depths 200 and 350 with a gap of 50 drop cursorY by
                        // 400.
                        if (i > 0 && i % Columns == 0)
                        {
                            cursorX = 0;
                            cursorY -= rowMaxHeight + gap;
                            rowMaxHeight = 0;
                        }

                        // Shifts the box so its left edge sits at cursorX, its top edge at cursorY
                        // so that rows grow toward negative Y, and its lowest point at Z = 0.
                        double translateX = cursorX - bbox.Min.X;
                        double translateY = cursorY - bbox.Max.Y;
                        double translateZ = -bbox.Min.Z;

                        var transform = Transform.Translation(translateX, translateY, translateZ);

                        foreach (var mesh in meshes)
                        {
                            mesh.Transform(transform);
                            doc.Objects.AddMesh(mesh, attrs);
                        }

                        var transformedBBox = new BoundingBox(
                            new Point3d(bbox.Min.X + translateX, bbox.Min.Y + translateY, 0),
                            new Point3d(bbox.Max.X + translateX, bbox.Max.Y + translateY, bbox.Max.Z - bbox.Min.Z));

                        string label = $"{name}\n{meshes.Count} buildings";
                        // The text dot sits centered in X, 5 meters above the top edge of the box.
                        var labelPt = new Point3d(
                            (transformedBBox.Min.X + transformedBBox.Max.X) / 2.0,
                            transformedBBox.Max.Y + 5.0 * metersToDoc,
                            0);
                        doc.Objects.AddTextDot(label, labelPt);

                        double width = bbox.Max.X - bbox.Min.X;
                        double depth = bbox.Max.Y - bbox.Min.Y;
                        // The next column starts one box width plus the gap to the right.
                        cursorX += width + gap;
                        if (depth > rowMaxHeight)
                            rowMaxHeight = depth;
                    }

                    RhinoApp.WriteLine("── Test Buildings Results ──");
                    // The summary lists every location, including those with no buildings.
                    foreach (var (name, meshes, _) in locationResults)
                        RhinoApp.WriteLine($"  {name}: {meshes.Count} buildings");
                    RhinoApp.WriteLine("────────────────────────────");

                    var av = doc.Views.ActiveView;
                    av?.ActiveViewport.ZoomExtents();
                    doc.Views.Redraw();
                });
            });

            return Result.Success;
        }
    }
}
