/*
 * Writes a small Parquet file in the building schema the fetcher reads, then serves it from a
 * LoopbackServer that acts as a blob store. The server answers two listing queries (top-level
 * prefixes, then the files under the release) and byte-range reads of the file.
 * OvertureParquetBuildingClient.BaseAddress is static, so the test points it at the server and
 * resets it in finally. The single test checks box filtering, tag mapping and ring output.
 */
using System.Net.Http.Headers;
using Encoding = System.Text.Encoding;
using Newtonsoft.Json.Linq;
using ParquetSharp;
using ParquetSharp.Schema;
using syrarix.Core.GIS;

namespace syrarix.Tests.Core;

public class OvertureTests
{
    private const string Release = "2025-01-22.0";
    private const string Blob = Release + "/theme=buildings/type=building/part-00000.parquet";

    /// <summary>Little-endian WKB polygon with one ring.</summary>
    private static byte[] Wkb(params (double Lon, double Lat)[] ring)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write((byte)1);
        writer.Write(3u);
        writer.Write(1u);
        writer.Write((uint)ring.Length);
        foreach (var (lon, lat) in ring) { writer.Write(lon); writer.Write(lat); }
        return stream.ToArray();
    }

    /// <summary>
    /// A square of side d degrees, closed by repeating the first corner: five points.
    /// </summary>
    private static byte[] Square(double lon, double lat, double d) =>
        Wkb((lon, lat), (lon + d, lat), (lon + d, lat + d), (lon, lat + d), (lon, lat));

    /// <summary>Two buildings in the Overture schema: one at the site, one 2 km east of it.</summary>
    private static byte[] BuildingsParquet(string path)
    {
        // Builds an optional double column, used for the bbox leaves and height.
        var optionalDouble = (string name) => new PrimitiveNode(name, Repetition.Optional, LogicalType.None(), PhysicalType.Double);
        using (var schema = new GroupNode("schema", Repetition.Required, new Node[]
        {
            new PrimitiveNode("id", Repetition.Optional, LogicalType.String(), PhysicalType.ByteArray),
            new PrimitiveNode("geometry", Repetition.Optional, LogicalType.None(), PhysicalType.ByteArray),
            new GroupNode("bbox", Repetition.Optional, new Node[] { optionalDouble("xmin"), optionalDouble("xmax"), optionalDouble("ymin"), optionalDouble("ymax") }),
            optionalDouble("height"),
            new PrimitiveNode("num_floors", Repetition.Optional, LogicalType.None(), PhysicalType.Int32),
            new PrimitiveNode("roof_shape", Repetition.Optional, LogicalType.String(), PhysicalType.ByteArray),
        }))
        using (var properties = new WriterPropertiesBuilder().Build())
        using (var file = new ParquetFileWriter(path, schema, properties))
        {
            using var group = file.AppendRowGroup();
            // Columns are written in schema order: id, geometry, the four bbox leaves, height,
            // num_floors, roof_shape.
            using (var w = group.NextColumn().LogicalWriter<string>()) w.WriteBatch(new[] { "near", "far" });
            using (var w = group.NextColumn().LogicalWriter<byte[]>()) w.WriteBatch(new[] { Square(13.4000, 52.5200, 0.0002), Square(13.4300, 52.5200, 0.0002) });
            // One array per bbox leaf, in xmin, xmax, ymin, ymax order. Values are wrapped in
            // Nested because they sit under the bbox group.
            foreach (var values in new[] { new double?[] { 13.4000, 13.4300 }, new double?[] { 13.4002, 13.4302 }, new double?[] { 52.5200, 52.5200 }, new double?[] { 52.5202, 52.5202 } })
                using (var w = group.NextColumn().LogicalWriter<Nested<double?>?>()) w.WriteBatch(values.Select(v => (Nested<double?>?)new Nested<double?>(v)).ToArray());
            // The far building has no height and no roof shape.
            using (var w = group.NextColumn().LogicalWriter<double?>()) w.WriteBatch(new double?[] { 21.5, null });
            using (var w = group.NextColumn().LogicalWriter<int?>()) w.WriteBatch(new int?[] { 7, 2 });
            using (var w = group.NextColumn().LogicalWriter<string>()) w.WriteBatch(new[] { "gabled", null });
            file.Close();
        }
        return File.ReadAllBytes(path);
    }

    private static string Listing(string body) =>
        $"<?xml version=\"1.0\" encoding=\"utf-8\"?><EnumerationResults ContainerName=\"release\">{body}<NextMarker /></EnumerationResults>";

    [Fact]
    public async Task Buildings_AreReadFromTheReleaseParquetByRangeRequests()
    {
        string dir = Directory.CreateTempSubdirectory("syrarix-overture").FullName;
        byte[] parquet = BuildingsParquet(Path.Combine(dir, "buildings.parquet"));
        using var server = new LoopbackServer((request, _) =>
        {
            string query = request.Url!.Query;
            // A delimiter query asks for top-level prefixes. The answer holds the release folder
            // and an unrelated prefix next to it.
            if (query.Contains("delimiter=", StringComparison.Ordinal))
                return (200, "application/xml", Encoding.UTF8.GetBytes(Listing($"<Blobs><BlobPrefix><Name>{Release}/</Name></BlobPrefix><BlobPrefix><Name>notes/</Name></BlobPrefix></Blobs>")));
            // A file listing gives the blob's name and Content-Length, so the client knows the
            // file size before reading ranges.
            if (query.Contains("comp=list", StringComparison.Ordinal))
                return (200, "application/xml", Encoding.UTF8.GetBytes(Listing($"<Blobs><Blob><Name>{Blob}</Name><Properties><Content-Length>{parquet.Length}</Content-Length></Properties></Blob></Blobs>")));
            // Every other request is a byte-range read. HTTP ranges include their end, hence To +
            // 1.
            var range = RangeHeaderValue.Parse(request.Headers["Range"]!).Ranges.Single();
            return (206, "application/octet-stream", parquet[(int)range.From!.Value..((int)range.To!.Value + 1)]);
        });
        OvertureParquetBuildingClient.BaseAddress = server.Address + "/release";
        try
        {
            var features = new List<GeoJsonFeature>();
            // 300 m around a point beside the first building. The second lies 0.03° east.
            bool ok = await OvertureBuildingFetcher.TryFetchBuildingFeaturesAsync(52.5201, 13.4001, 300, dir, null, CancellationToken.None, features.AddRange);

            Assert.True(ok);
            var building = Assert.Single(features);   // the building 2 km away lies outside the box
            // height, num_floors and roof_shape become "height", "building:levels" and
            // "roof:shape", with values as strings.
            Assert.Equal(("near", "21.5", "7", "gabled"), (building.Properties!["id"], building.Properties["height"], building.Properties["building:levels"], building.Properties["roof:shape"]));
            // There is no roof direction in the data, so the key is left out rather than set
            // empty.
            Assert.False(building.Properties.ContainsKey("roof:direction"));
            var ring = (JArray)building.Geometry!.CoordinatesAsArray![0]!;
            Assert.Equal(new[] { 13.4000, 52.5200 }, ring[0]!.Select(v => (double)v));   // GeoJSON order: lon, lat
            Assert.Equal(5, ring.Count);                                                  // four corners, closed again
            Assert.True(JToken.DeepEquals(ring[0], ring[4]));
            // The file was read by its path under the base address.
            Assert.Contains(server.Requests, r => r.PathAndQuery == "/release/" + Blob);
        }
        finally
        {
            OvertureParquetBuildingClient.BaseAddress = "https://overturemapswestus2.blob.core.windows.net/release";
            Directory.Delete(dir, true);
        }
    }
}
