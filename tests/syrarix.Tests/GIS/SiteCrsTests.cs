/*
 * Writes a small GeoTIFF elevation raster on the site's UTM grid and checks what the local DEM
 * importer makes of it. The importer must read the raster's coordinate system and place one vertex
 * per sample around the site origin. The GeoTiff helper writes the file in one pass: the header,
 * the samples as one strip, the directory, then the entry values too long to sit inside a
 * directory entry.
 */
using System.Runtime.InteropServices;
using syrarix.Core.Geolocation;
using syrarix.Core.GIS;

namespace syrarix.Tests.GIS;

public class SiteCrsTests
{
    /// <summary>A little-endian GeoTIFF of float samples in one strip, tied at its north-west corner, in the given EPSG system.</summary>
    private static byte[] GeoTiff(float[,] z, double west, double north, double pixel, int epsg)
    {
        int h = z.GetLength(0), w = z.GetLength(1);
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        var entries = new List<(ushort Tag, ushort Type, int Count, byte[] Data)>();
        byte[] Shorts(params int[] v) => v.SelectMany(x => BitConverter.GetBytes((ushort)x)).ToArray();
        byte[] Longs(params int[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();
        byte[] Doubles(params double[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();
        // Samples start straight after the 8-byte header and the directory follows them, so the
        // directory's offset is known before anything is written.
        int dataAt = 8;
        entries.Add((256, 3, 1, Shorts(w))); entries.Add((257, 3, 1, Shorts(h))); entries.Add((258, 3, 1, Shorts(32)));
        entries.Add((259, 3, 1, Shorts(1))); entries.Add((273, 4, 1, Longs(dataAt))); entries.Add((277, 3, 1, Shorts(1)));
        entries.Add((278, 3, 1, Shorts(h))); entries.Add((279, 4, 1, Longs(4 * w * h))); entries.Add((339, 3, 1, Shorts(3)));
        entries.Add((33550, 12, 3, Doubles(pixel, pixel, 0)));
        entries.Add((33922, 12, 6, Doubles(0, 0, 0, west, north, 0)));
        entries.Add((34735, 3, 8, Shorts(1, 1, 0, 1, 3072, 0, 1, epsg)));
        bw.Write((byte)'I'); bw.Write((byte)'I'); bw.Write((ushort)42);
        int ifdAt = dataAt + 4 * w * h;
        bw.Write(ifdAt);
        for (int r = 0; r < h; r++) for (int c = 0; c < w; c++) bw.Write(z[r, c]);
        // Long values go after the directory, which takes 2 bytes for its count, 12 per entry and
        // 4 for the next-directory offset. For the 11 x 11 raster with twelve entries, the
        // directory sits at 8 + 484 = 492 and this block at 492 + 2 + 144 + 4 = 642.
        int extraAt = ifdAt + 2 + 12 * entries.Count + 4;
        var extra = new MemoryStream();
        bw.Write((ushort)entries.Count);
        foreach (var e in entries)
        {
            bw.Write(e.Tag); bw.Write(e.Type); bw.Write(e.Count);
            // Values of four bytes or fewer sit in the entry itself, padded with zeros to four
            // bytes; longer ones get an offset into the extra block, which grows in entry order.
            if (e.Data.Length <= 4) { bw.Write(e.Data); bw.Write(new byte[4 - e.Data.Length]); }
            else { bw.Write(extraAt + (int)extra.Length); extra.Write(e.Data); }
        }
        // A zero next-directory offset ends the file after this single directory.
        bw.Write(0);
        bw.Write(extra.ToArray());
        return ms.ToArray();
    }

    [Fact]
    public void DemInTheSitesUtmZone_IsPlacedAroundTheSiteOrigin()
    {
        var site = SiteServer.SiteTransformer();
        var centre = site.OriginPoint;   // the site in UTM 37S metres
        var z = new float[11, 11];
        // Each row stands one metre higher than the row above it, so row 0, at 1650, can be picked
        // out in the mesh.
        for (int r = 0; r < 11; r++) for (int c = 0; c < 11; c++) z[r, c] = 1650 + r;
        string path = Path.Combine(SiteServer.CacheDir(), "dem.tif");
        // Tied 55 m west and north of the site at 10 m per pixel, so the 11 samples span 110 m
        // centred on the origin.
        File.WriteAllBytes(path, GeoTiff(z, centre.X - 55, centre.Y + 55, 10, 32737));

        Assert.True(LocalDemImporter.TryGetProjectedCoordinateReferenceSystem(path, out var crs));
        Assert.Equal(32737, crs.EpsgCode);
        var mesh = Assert.Single(LocalDemImporter.ReadAsCoreMeshes(new[] { path }, site, 1.0, null));

        var v = new float[mesh.VertexCount * 3];
        Marshal.Copy(mesh.VertexPointer, v, 0, v.Length);
        Assert.Equal(121, mesh.VertexCount);
        var xs = v.Where((_, i) => i % 3 == 0).ToArray();
        var ys = v.Where((_, i) => i % 3 == 1).ToArray();
        Assert.InRange(xs.Min(), -56, -54);
        Assert.InRange(xs.Max(), 54, 56);
        Assert.InRange(ys.Min(), -56, -54);
        Assert.InRange(ys.Max(), 54, 56);
        // the raster's first row lies north
        int top = Array.IndexOf(ys, ys.Max());
        Assert.Equal(1650f, v[3 * top + 2]);
    }
}
