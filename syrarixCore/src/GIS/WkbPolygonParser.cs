/*
 * Reads a WKB or EWKB byte array holding a Polygon or MultiPolygon and returns the first polygon's
 * outer ring and inner rings as longitude/latitude lists, or null when the data is too short,
 * malformed or another geometry type. Parse wraps ReadPolygonOrMulti, which decodes the header and
 * either reads one polygon through ReadSinglePolygon or, for a multipolygon, recurses into its
 * first member. One offset passed by ref is advanced by every reader, so reads must happen in
 * stream order.
 */
using System;
using System.Collections.Generic;

namespace syrarix.Core.GIS;

/// <summary>
/// Parses WKB Polygon and MultiPolygon BLOBs into coordinate rings.
/// Returns (outer, inners) for the first polygon found.
/// </summary>
internal static class WkbPolygonParser
{
    private const int WkbPolygon = 3;
    private const int WkbMultiPolygon = 6;

    public static (List<(double Lon, double Lat)> Outer, List<List<(double Lon, double Lat)>> Inners)?
        Parse(byte[] wkb)
    {
        // Five bytes is the smallest header, one byte-order byte plus a four-byte type.
        if (wkb is null || wkb.Length < 5) return null;

        // Reads past the end of the array throw, and the catch turns any exception into null.
        try { int offset = 0; return ReadPolygonOrMulti(wkb, ref offset); }
        catch { return null; }
    }

    private static (List<(double Lon, double Lat)> Outer, List<List<(double Lon, double Lat)>> Inners)?
        ReadPolygonOrMulti(byte[] wkb, ref int offset)
    {
        // Only the value 1 selects little-endian; every other byte value is read as big-endian.
        bool le = wkb[offset] == 1;
        offset++;

        uint wkbType = ReadUInt32(wkb, ref offset, le);

        // EWKB flags sit in the top bits: 0x80000000 for Z, 0x40000000 for M, 0x20000000 for an
        // SRID whose four bytes are skipped; for example 0xA0000003 yields a Z polygon with the
        // SRID skipped.
        bool hasZ = (wkbType & 0x80000000) != 0;
        wkbType &= 0x7FFFFFFF;
        bool hasM = (wkbType & 0x40000000) != 0;
        if (hasM) wkbType &= 0xBFFFFFFF;
        if ((wkbType & 0x20000000) != 0) { wkbType &= 0xDFFFFFFF; offset += 4; }

        // ISO codes add 1000 for Z, 2000 for M and 3000 for ZM, so 3006 becomes a MultiPolygon
        // with coordSize 4.
        if (wkbType >= 1000 && wkbType < 2000) { hasZ = true; wkbType -= 1000; }
        else if (wkbType >= 2000 && wkbType < 3000) { hasM = true; wkbType -= 2000; }
        else if (wkbType >= 3000 && wkbType < 4000) { hasZ = true; hasM = true; wkbType -= 3000; }

        // Each coordinate takes 8 bytes per dimension: 16 bytes in 2D, 24 with Z or M, 32 with both.
        int coordSize = 2 + (hasZ ? 1 : 0) + (hasM ? 1 : 0);

        if (wkbType == WkbPolygon)
            return ReadSinglePolygon(wkb, ref offset, le, coordSize);

        if (wkbType == WkbMultiPolygon)
        {
            uint numPolygons = ReadUInt32(wkb, ref offset, le);
            if (numPolygons == 0) return null;
            // Only the first member is read; it carries its own byte-order and type header, so
            // recursion reuses the header logic, and later members are ignored.
            return ReadPolygonOrMulti(wkb, ref offset);
        }

        return null;
    }

    private static (List<(double Lon, double Lat)> Outer, List<List<(double Lon, double Lat)>> Inners)?
        ReadSinglePolygon(byte[] wkb, ref int offset, bool littleEndian, int coordSize)
    {
        uint numRings = ReadUInt32(wkb, ref offset, littleEndian);
        if (numRings == 0) return null;

        List<(double, double)>? outer = null;
        var inners = new List<List<(double, double)>>();

        for (uint r = 0; r < numRings; r++)
        {
            var ring = ReadRing(wkb, ref offset, littleEndian, coordSize);
            // If the first ring is rejected, outer stays null and the polygon returns null even
            // when later rings are valid.
            if (ring is null || ring.Count < 3) continue;
            if (r == 0) outer = ring;
            else inners.Add(ring);
        }

        return outer is null ? null : ((List<(double, double)> Outer, List<List<(double, double)>> Inners)?)(outer, inners);
    }

    private static List<(double, double)>? ReadRing(
        byte[] wkb, ref int offset, bool littleEndian, int coordSize)
    {
        uint numPoints = ReadUInt32(wkb, ref offset, littleEndian);
        if (numPoints < 3) return null;

        var pts = new List<(double, double)>((int)numPoints);
        for (uint i = 0; i < numPoints; i++)
        {
            double lon = ReadDouble(wkb, ref offset, littleEndian);
            double lat = ReadDouble(wkb, ref offset, littleEndian);
            // Z and M values are skipped so that only longitude and latitude are kept.
            for (int d = 2; d < coordSize; d++) offset += 8;
            pts.Add((lon, lat));
        }

        // Remove closing duplicate
        if (pts.Count > 1)
        {
            // A closed square written as five points loses its repeated last point, leaving four;
            // a closed three-point ring drops to two and is rejected.
            var (fx, fy) = pts[0];
            var (lx, ly) = pts[^1];
            if (Math.Abs(fx - lx) < 1e-10 && Math.Abs(fy - ly) < 1e-10)
                pts.RemoveAt(pts.Count - 1);
        }

        return pts.Count >= 3 ? pts : null;
    }

    private static uint ReadUInt32(byte[] buf, ref int offset, bool littleEndian)
    {
        uint v = littleEndian
            ? (uint)(buf[offset] | (buf[offset+1] << 8) | (buf[offset+2] << 16) | (buf[offset+3] << 24))
            : (uint)((buf[offset] << 24) | (buf[offset+1] << 16) | (buf[offset+2] << 8) | buf[offset+3]);
        offset += 4;
        return v;
    }

    private static double ReadDouble(byte[] buf, ref int offset, bool littleEndian)
    {
        // BitConverter uses the machine's byte order, so the eight bytes are reversed only when
        // the data's order differs.
        if (littleEndian == BitConverter.IsLittleEndian)
        {
            double d2 = BitConverter.ToDouble(buf, offset);
            offset += 8;
            return d2;
        }
        // Byte-swap if endianness mismatch
        var tmp = new byte[8];
        for (int i = 0; i < 8; i++) tmp[i] = buf[offset + 7 - i];
        offset += 8;
        return BitConverter.ToDouble(tmp, 0);
    }
}
