using System.Buffers.Binary;
using System.Globalization;
using System.Reflection;
using System.Text;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using syrarix.Commands;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.Data;
using syrarix.Data.LandCover;
using syrarix.GIS;
using syrarix.SceneGeneration;

namespace syrarix.Tests.GIS;

/// <summary>
/// The site imports as the plug-in runs them in the stand-in Rhino: the import commands typed on
/// the command line, and the Start screen's import (local files) through its handler, each into
/// a new document, with the site-data server answering and the site in Nairobi.
/// </summary>
[Collection(SiteServerCollection.Name)]
public sealed class SiteImportTests : IDisposable
{
    private readonly StringWriter _output = new();
    private readonly (double Lat, double Lon) _location;
    private readonly TextWriter _hostOutput = StandInHost.Output;
    private readonly List<RhinoDoc> _documents = new();

    public SiteImportTests()
    {
        StandInHost.Output = _output;
        StandInHost.EchoAnswers = false;
        StandInHost.Start();
        StandInHost.LoadPlugIn(typeof(SyrarixPlugin).Assembly);
        var settings = SyrarixData.GlobalSettings;
        _location = (settings.Latitude, settings.Longitude);
        settings.LocTime.SetLocation(SiteServer.Lat, SiteServer.Lon, fetchClimateData: false);
    }

    /// <summary>The test's document closes, and the host's output and the site's location are put back.</summary>
    public void Dispose()
    {
        foreach (var doc in _documents) doc.Dispose();
        StandInHost.Output = _hostOutput;
        SyrarixData.GlobalSettings.LocTime.SetLocation(_location.Lat, _location.Lon, fetchClimateData: false);
    }

    private RhinoDoc NewDocument()
    {
        var doc = RhinoDoc.Create(null);
        _documents.Add(doc);
        return doc;
    }

    /// <summary>Runs a command in a new document with these lines typed, and the UI work its import posts until the import has ended.</summary>
    private RhinoDoc RunCommand(string command, string typed, Action<RhinoDoc>? before = null)
    {
        var doc = NewDocument();
        before?.Invoke(doc);
        StandInHost.Input = new StringReader(typed);
        StandInHost.RunCommand(command);
        var gate = (SemaphoreSlim)typeof(ImportSiteContextCommand).GetField("ImportGate", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var until = DateTime.UtcNow.AddMinutes(2);
        do StandInHost.Pump(TimeSpan.FromMilliseconds(50));
        while (gate.CurrentCount == 0 && DateTime.UtcNow < until);
        return doc;
    }

    /// <summary>The Start screen's import of the site with these options, in a new document.</summary>
    private RhinoDoc ImportFromStart(SiteContextImportOptions options, Action<RhinoDoc>? before = null, double lon = SiteServer.Lon)
    {
        var doc = NewDocument();
        before?.Invoke(doc);
        options.ClimateData = options.Terrain = options.Buildings = options.Trees = false;
        var import = new StartSiteHandler().ImportSiteContextAsync(SiteServer.Lat, lon, 150, options);
        var until = DateTime.UtcNow.AddMinutes(2);
        while (!import.IsCompleted && DateTime.UtcNow < until)
            StandInHost.Pump(TimeSpan.FromMilliseconds(50));
        Assert.True(import.Result);
        return doc;
    }

    private static RhinoObject[] OnLayer(RhinoDoc doc, string path)
    {
        int index = doc.Layers.FindByFullPath(path, -1);
        return index < 0 ? Array.Empty<RhinoObject>() : doc.Objects.FindByLayer(doc.Layers[index]);
    }

    private static BoundingBox Bounds(IEnumerable<RhinoObject> objects)
    {
        var box = BoundingBox.Empty;
        foreach (var o in objects) box.Union(o.Geometry.GetBoundingBox(true));
        return box;
    }

    [Fact]
    public void ImportSiteContext_AtATypedPlace_AddsTheSitesTerrainAndBuildings()
    {
        var doc = RunCommand("syrarixImportSiteContext", "\nLatitude=-1.2864\nLongitude=36.8172\nRadius=150\nClimateData=No\n\n");

        // the raster's two elevation tiles, around the site and at its height
        var terrain = OnLayer(doc, "syrarix::Site::Context::Terrain");
        Assert.Equal(2, terrain.Length);
        var ground = Bounds(terrain);
        Assert.True(ground.Min.X < -150 && ground.Max.X > 150 && ground.Min.Y < -150 && ground.Max.Y > 150);
        Assert.InRange(ground.Min.Z, 1640, 1700);
        // the nine mapped buildings of the site, standing on the ground to their tagged heights (8 to 40 m)
        var buildings = OnLayer(doc, "syrarix::Site::Context::Buildings");
        Assert.Equal(9, buildings.Length);
        Assert.All(buildings, b => Assert.InRange(b.Geometry.GetBoundingBox(true).Max.Z - b.Geometry.GetBoundingBox(true).Min.Z, 8, 45));
        Assert.Contains("Buildings imported from provider: osm-global", _output.ToString());
    }

    [Fact]
    public void ImportSiteContext_WithTrees_PlantsTheCrownsOfTheCanopyHeightMap()
    {
        var doc = RunCommand("syrarixImportSiteContext", "\nLatitude=-1.2864\nLongitude=36.8172\nRadius=150\nClimateData=No\nTrees=Yes\n\n");

        // no mapped trees (Overture is not served): the five crowns of the served canopy heights, each as tall as its top
        var trees = OnLayer(doc, "syrarix::Site::Context::Trees").Cast<VegetationElement>().ToList();
        Assert.Equal(new[] { 8.0, 11, 14, 17, 20 }, trees.Select(t => t.Parameters.Height).OrderBy(h => h));
        Assert.All(trees, t => Assert.InRange(t.Parameters.CrownWidth, 8, 16));
        Assert.Contains("Canopy segmentation: 5 trees", _output.ToString());
    }

    [Fact]
    public void ImportedTerrainTiles_AreTextured_AndTheSwapCommandSwapsTheirTexture()
    {
        // no map composed before: the import composes it from the site-data server's tiles
        Directory.Delete(Constants.TempMapTilesCache, true);
        var doc = RunCommand("syrarixImportSiteContext", "\nLatitude=-1.2864\nLongitude=36.8172\nRadius=150\nClimateData=No\n\n");
        var terrain = OnLayer(doc, "syrarix::Site::Context::Terrain");
        Assert.Equal(2, terrain.Length);
        string Texture(RhinoObject o) => doc.Materials[o.Attributes.MaterialIndex].GetBitmapTexture().FileName;
        // the default land-use map, the server's tile (not the white of a missing one)
        Assert.All(terrain, t => Assert.Equal(t.Attributes.UserDictionary.GetString("TexturePath_LandUse"), Texture(t)));
        using (var map = new System.Drawing.Bitmap(Texture(terrain[0])))
            Assert.NotEqual(System.Drawing.Color.White.ToArgb(), map.GetPixel(0, 0).ToArgb());

        StandInHost.RunCommand("syrarixSwapSiteContextTexture");

        Assert.Contains("Swapped textures on 2 objects.", _output.ToString());
        Assert.All(terrain, t => Assert.Equal("Satellite", t.Attributes.UserDictionary.GetString("TextureType")));
        Assert.All(terrain, t => Assert.Equal(t.Attributes.UserDictionary.GetString("TexturePath_Satellite"), Texture(t)));
    }

    [Fact]
    public void BuildingsInsideThePickedPlotOutline_AreThePlots_AndTheRestContext()
    {
        // the outline, the document's first object, is picked at the command's first prompt
        var doc = RunCommand("syrarixImportSiteContext", "0\nLatitude=-1.2864\nLongitude=36.8172\nRadius=150\nClimateData=No\nTrees=No\n\n",
            d => d.Objects.AddPolyline(new[] { new Point3d(-30, -30, 0), new Point3d(30, -30, 0), new Point3d(30, 30, 0), new Point3d(-30, 30, 0), new Point3d(-30, -30, 0) }));

        // the one building on the plot (32 x 16 m at the site's centre) is the plot's; the eight around it are context
        var plot = Assert.Single(OnLayer(doc, "syrarix::Site::Plot::Buildings"));
        var box = plot.Geometry.GetBoundingBox(true);
        Assert.True(box.Min.X > -30 && box.Max.X < 30 && box.Min.Y > -30 && box.Max.Y < 30);
        Assert.Equal(8, OnLayer(doc, "syrarix::Site::Context::Buildings").Length);
    }

    [Fact]
    public void A_registry_building_inside_the_clip_boundary_is_released_once_baked()
    {
        // a provider's mesh lying wholly inside the boundary, which the clipper hands back as it is
        var doc = NewDocument();
        var building = syrarix.Utils.ExtensionMethods.ToCoreMesh(Mesh.CreateFromBox(new BoundingBox(-5, -5, 0, 5, 5, 10), 1, 1, 1), 0.01f);
        var batches = new System.Collections.Concurrent.ConcurrentQueue<List<syrarix.Core.Geometry.CoreMesh>>();
        batches.Enqueue(new List<syrarix.Core.Geometry.CoreMesh> { building });
        var progress = Activator.CreateInstance(typeof(ImportSiteContextCommand).GetNestedType("ThrottledProgress", BindingFlags.NonPublic)!, new object?[] { null });
        typeof(ImportSiteContextCommand).GetMethod("ProcessBufferedRegistryBuildings", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object?[] { doc, batches, null, null, new List<float[]> { new float[] { -50, -50, 50, -50, 50, 50, -50, 50 } },
                null, progress, null, 1.0, CancellationToken.None, 0d, null });

        Assert.Single(OnLayer(doc, "syrarix::Site::Context::Buildings"));
        Assert.Equal(IntPtr.Zero, building.NativePtr);
    }

    [Fact]
    public void ImportLandCover_MakesTheSiteTerrainAStackOfOneLayerPerClass()
    {
        var doc = RunCommand("syrarixImportLandCover", "150\n");

        // the mapped areas as curves on one layer per class: the road surfaces (four rings from the three mapped roads), the parking, the park
        Assert.Equal(4, OnLayer(doc, "syrarix::Site::Land cover::Road").Length);
        Assert.Single(OnLayer(doc, "syrarix::Site::Land cover::Parking"));
        Assert.Single(OnLayer(doc, "syrarix::Site::Land cover::Green"));
        // the ground tile became a terrain element whose stack classes its triangles
        var terrain = OnLayer(doc, "syrarix::Site::Context::Terrain");
        var ground = terrain.OrderByDescending(t => ((Mesh)t.Geometry).Faces.Count).First();
        var element = SyrarixData.SceneElementManager.GetElement<TerrainElement>(ground.Id);
        Assert.NotNull(element);
        Assert.Equal(new[] { "Road", "Parking", "Green" }, element.Stack.OfType<LandCoverLayerModifier>().Select(m => m.Name));
        var state = Assert.IsType<LandCoverMeshState>(element.LastResult);
        Assert.Contains(LandCoverClass.Road, state.Classes);
        Assert.Contains(LandCoverClass.Green, state.Classes);
        // around the site, as the command's location names it
        var box = Bounds(terrain);
        Assert.True(box.Min.X < 0 && box.Max.X > 0 && box.Min.Y < 0 && box.Max.Y > 0);
    }

    [Fact]
    public void LocalTreePoints_ArePlantedWhereTheirCoordinatesLie()
    {
        string path = Path.Combine(SiteServer.CacheDir(), "trees.csv");
        double dLon = 50 / (111320 * Math.Cos(SiteServer.Lat * Math.PI / 180));
        File.WriteAllLines(path, new[]
        {
            "lon,lat",
            string.Format(CultureInfo.InvariantCulture, "{0},{1}", SiteServer.Lon + dLon, SiteServer.Lat),
            string.Format(CultureInfo.InvariantCulture, "{0},{1}", SiteServer.Lon - dLon, SiteServer.Lat),
        });

        var doc = ImportFromStart(new SiteContextImportOptions { LocalTreeFilePaths = { path } });

        var trees = OnLayer(doc, "syrarix::Site::Context::Trees").Select(t => t.Geometry.GetBoundingBox(true).Center).OrderBy(c => c.X).ToList();
        Assert.Equal(2, trees.Count);
        Assert.Equal(-50, trees[0].X, 0);
        Assert.Equal(50, trees[1].X, 0);
        Assert.All(trees, c => Assert.Equal(0, c.Y, 0));
    }

    [Fact]
    public void StartImport_AwayFromTheProjectLocation_BringsTheCameraToTheRequestedSite()
    {
        var doc = ImportFromStart(new SiteContextImportOptions(),
            d => d.Views.ActiveView.ActiveViewport.SetCameraTarget(new Point3d(40, -25, 3), true), SiteServer.Lon + 0.01);

        // the requested place is the model origin of the import, so the camera's target moves there
        var target = doc.Views.ActiveView.ActiveViewport.CameraTarget;
        Assert.Equal(0, target.X, 3);
        Assert.Equal(0, target.Y, 3);
        Assert.Equal(3, target.Z, 3);
    }

    [Theory]
    [InlineData("las")]
    [InlineData("xyz")]
    [InlineData("ply")]
    [InlineData("e57")]
    [InlineData("csv")]
    public void LocalPointCloud_IsAddedAsOneCloudOfItsPoints(string format)
    {
        var points = new[] { (10.0, 20.0, 3.0), (12.0, 22.0, 4.0), (14.0, 24.0, 5.0) };
        string path = Path.Combine(SiteServer.CacheDir(), "scan." + format);
        File.WriteAllBytes(path, format switch
        {
            "las" => Las(points),
            "xyz" => Encoding.ASCII.GetBytes(string.Join("\n", points.Select(p => FormattableString.Invariant($"{p.Item1} {p.Item2} {p.Item3} 200 100 50")))),
            "ply" => Encoding.ASCII.GetBytes("ply\nformat ascii 1.0\nelement vertex 3\nproperty float x\nproperty float y\nproperty float z\nend_header\n"
                + string.Join("\n", points.Select(p => FormattableString.Invariant($"{p.Item1} {p.Item2} {p.Item3}"))) + "\n"),
            // semicolons between the fields and decimal commas, as a European spreadsheet writes them
            "csv" => Encoding.ASCII.GetBytes(string.Join("\n", points.Select(p => FormattableString.Invariant($"{p.Item1:0.0};{p.Item2:0.0};{p.Item3:0.0}").Replace('.', ',')))),
            _ => E57(points),
        });

        var doc = ImportFromStart(new SiteContextImportOptions { PointClouds = true, PointCloudFilePaths = { path } });

        var cloud = Assert.IsType<PointCloud>(Assert.Single(OnLayer(doc, "syrarix::Site::Context::Point Clouds")).Geometry);
        Assert.Equal(3, cloud.Count);
        var box = cloud.GetBoundingBox(true);
        // the LAS file is in the site's UTM zone, placed around the site origin; the others carry no system and keep their coordinates
        Assert.Equal(10, box.Min.X, 1);
        Assert.Equal(24, box.Max.Y, 1);
        Assert.Equal(format == "las" ? 1653 : 3, box.Min.Z, 1);
    }

    /// <summary>LAS 1.2, point format 2, in UTM 37S (its GeoKey directory says so), the points given relative to the site.</summary>
    private static byte[] Las((double X, double Y, double Z)[] points)
    {
        var origin = SiteServer.SiteTransformer().OriginPoint;
        const int headerSize = 227, vlrSize = 54 + 16, recordSize = 26;
        var bytes = new byte[headerSize + vlrSize + recordSize * points.Length];
        var span = bytes.AsSpan();
        Encoding.ASCII.GetBytes("LASF").CopyTo(span);
        bytes[24] = 1; bytes[25] = 2;
        BinaryPrimitives.WriteUInt16LittleEndian(span[94..], headerSize);
        BinaryPrimitives.WriteUInt32LittleEndian(span[96..], headerSize + vlrSize);
        BinaryPrimitives.WriteUInt32LittleEndian(span[100..], 1);
        bytes[104] = 2;
        BinaryPrimitives.WriteUInt16LittleEndian(span[105..], recordSize);
        BinaryPrimitives.WriteUInt32LittleEndian(span[107..], (uint)points.Length);
        double[] scaleAndOffset = { 0.01, 0.01, 0.01, Math.Round(origin.X), Math.Round(origin.Y), 1650 };
        for (int i = 0; i < 6; i++) BinaryPrimitives.WriteDoubleLittleEndian(span[(131 + 8 * i)..], scaleAndOffset[i]);
        var vlr = span[headerSize..];
        Encoding.ASCII.GetBytes("LASF_Projection").CopyTo(vlr[2..]);
        BinaryPrimitives.WriteUInt16LittleEndian(vlr[18..], 34735);
        BinaryPrimitives.WriteUInt16LittleEndian(vlr[20..], 16);
        ushort[] geoKeys = { 1, 1, 0, 1, 3072, 0, 1, 32737 };
        for (int i = 0; i < geoKeys.Length; i++) BinaryPrimitives.WriteUInt16LittleEndian(vlr[(54 + 2 * i)..], geoKeys[i]);
        for (int p = 0; p < points.Length; p++)
        {
            var record = span[(headerSize + vlrSize + recordSize * p)..];
            double x = origin.X + points[p].X - Math.Round(origin.X), y = origin.Y + points[p].Y - Math.Round(origin.Y);
            BinaryPrimitives.WriteInt32LittleEndian(record, (int)Math.Round(x / 0.01));
            BinaryPrimitives.WriteInt32LittleEndian(record[4..], (int)Math.Round(y / 0.01));
            BinaryPrimitives.WriteInt32LittleEndian(record[8..], (int)Math.Round(points[p].Z / 0.01));
        }
        return bytes;
    }

    /// <summary>An E57 file of one page: the header, one scan's compressed-vector section (a data packet of double x, y, z) and the XML.</summary>
    private static byte[] E57((double X, double Y, double Z)[] points)
    {
        const int sectionAt = 48, packetAt = sectionAt + 32;
        int streamLength = 8 * points.Length, packetLength = 6 + 6 + 3 * streamLength;
        int xmlAt = packetAt + packetLength;
        byte[] xml = Encoding.UTF8.GetBytes(
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><e57Root type=\"Structure\" xmlns=\"http://www.astm.org/COMMIT/E57/2010-e57-v1.0\">"
            + "<data3d type=\"Vector\"><vectorChild type=\"Structure\">"
            + $"<points type=\"CompressedVector\" fileOffset=\"{sectionAt}\" recordCount=\"{points.Length}\"><prototype type=\"Structure\">"
            + "<cartesianX type=\"Float\"/><cartesianY type=\"Float\"/><cartesianZ type=\"Float\"/>"
            + "</prototype></points></vectorChild></data3d></e57Root>");
        var page = new byte[1024];
        var span = page.AsSpan();
        Encoding.ASCII.GetBytes("ASTM-E57").CopyTo(span);
        BinaryPrimitives.WriteUInt32LittleEndian(span[8..], 1);
        BinaryPrimitives.WriteUInt64LittleEndian(span[16..], 1024);
        BinaryPrimitives.WriteUInt64LittleEndian(span[24..], (ulong)xmlAt);
        BinaryPrimitives.WriteUInt64LittleEndian(span[32..], (ulong)xml.Length);
        BinaryPrimitives.WriteUInt64LittleEndian(span[40..], 1024);
        page[sectionAt] = 1;
        BinaryPrimitives.WriteUInt64LittleEndian(span[(sectionAt + 8)..], (ulong)(32 + packetLength));
        BinaryPrimitives.WriteUInt64LittleEndian(span[(sectionAt + 16)..], packetAt);
        page[packetAt] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(span[(packetAt + 2)..], (ushort)(packetLength - 1));
        BinaryPrimitives.WriteUInt16LittleEndian(span[(packetAt + 4)..], 3);
        for (int c = 0; c < 3; c++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(span[(packetAt + 6 + 2 * c)..], (ushort)streamLength);
            for (int p = 0; p < points.Length; p++)
            {
                double v = c == 0 ? points[p].X : c == 1 ? points[p].Y : points[p].Z;
                BinaryPrimitives.WriteDoubleLittleEndian(span[(packetAt + 12 + c * streamLength + 8 * p)..], v);
            }
        }
        xml.CopyTo(span[xmlAt..]);
        return page;
    }
}
