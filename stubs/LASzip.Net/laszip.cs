// Stand-in for the LASzip.Net package (not served by any registry): the reader members the
// point-cloud importer calls, reading LAS point records (formats 0-10) with their header's scale
// and offset. LASzip-compressed point data is not decoded: open_reader reports it as an error.
using System.Buffers.Binary;
using System.Text;

namespace LASzip.Net;

public class laszip_header
{
    public byte version_major;
    public byte version_minor;
    public uint offset_to_point_data;
    public byte point_data_format;
    public ushort point_data_record_length;
    public uint number_of_point_records;
    public ulong extended_number_of_point_records;
    public double x_scale_factor, y_scale_factor, z_scale_factor;
    public double x_offset, y_offset, z_offset;
}

public class laszip_point
{
    public int X, Y, Z;
    public ushort intensity;
    public byte classification;
    public byte extended_classification;
    /// <summary>Red, green, blue and NIR.</summary>
    public ushort[] rgb = new ushort[4];
}

public class laszip
{
    private FileStream? _stream;
    private byte[] _record = Array.Empty<byte>();
    private ulong _read;

    public string error { get; private set; } = string.Empty;
    public laszip_header header_pointer { get; } = new();
    public laszip_point point_pointer { get; } = new();

    /// <summary>0 on success; otherwise error tells why.</summary>
    public int open_reader(string file_name, out bool is_compressed)
    {
        is_compressed = false;
        try
        {
            _stream = File.OpenRead(file_name);
            var h = new byte[375];
            int n = _stream.Read(h, 0, h.Length);
            if (n < 227 || Encoding.ASCII.GetString(h, 0, 4) != "LASF")
                return Fail("not a LAS file");
            var hp = header_pointer;
            hp.version_major = h[24];
            hp.version_minor = h[25];
            hp.offset_to_point_data = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(96));
            hp.point_data_format = h[104];
            hp.point_data_record_length = BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(105));
            hp.number_of_point_records = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(107));
            hp.x_scale_factor = BinaryPrimitives.ReadDoubleLittleEndian(h.AsSpan(131));
            hp.y_scale_factor = BinaryPrimitives.ReadDoubleLittleEndian(h.AsSpan(139));
            hp.z_scale_factor = BinaryPrimitives.ReadDoubleLittleEndian(h.AsSpan(147));
            hp.x_offset = BinaryPrimitives.ReadDoubleLittleEndian(h.AsSpan(155));
            hp.y_offset = BinaryPrimitives.ReadDoubleLittleEndian(h.AsSpan(163));
            hp.z_offset = BinaryPrimitives.ReadDoubleLittleEndian(h.AsSpan(171));
            if (hp.version_minor >= 4 && n >= 255)
                hp.extended_number_of_point_records = BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(247));
            is_compressed = (hp.point_data_format & 0xC0) != 0;
            if (is_compressed)
                return Fail("LASzip-compressed point data cannot be decoded by this reader");
            if (hp.point_data_record_length < 20)
                return Fail("LAS point record length is too small");
            _record = new byte[hp.point_data_record_length];
            _stream.Position = hp.offset_to_point_data;
            _read = 0;
            return 0;
        }
        catch (IOException ex)
        {
            return Fail(ex.Message);
        }
    }

    /// <summary>Reads the next record into point_pointer.</summary>
    public int read_point()
    {
        if (_stream == null || _stream.Read(_record, 0, _record.Length) != _record.Length)
            return Fail("no more points");
        var r = _record;
        var p = point_pointer;
        int format = header_pointer.point_data_format & 0x3F;
        p.X = BinaryPrimitives.ReadInt32LittleEndian(r);
        p.Y = BinaryPrimitives.ReadInt32LittleEndian(r.AsSpan(4));
        p.Z = BinaryPrimitives.ReadInt32LittleEndian(r.AsSpan(8));
        p.intensity = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(12));
        int rgbAt;
        if (format <= 5)
        {
            p.classification = (byte)(r[15] & 0x1F);
            p.extended_classification = 0;
            rgbAt = format switch { 2 => 20, 3 or 5 => 28, _ => -1 };
        }
        else
        {
            p.extended_classification = r[16];
            p.classification = (byte)Math.Min((int)r[16], 31);
            rgbAt = format is 7 or 8 or 10 ? 30 : -1;
        }
        // Only red, green and blue are read; rgb[3] is never set, so formats 8 and 10 give no NIR
        // value here, unlike LASzip, which fills rgb[3] with the NIR channel for those formats.
        if (rgbAt >= 0 && rgbAt + 6 <= r.Length)
            for (int i = 0; i < 3; i++)
                p.rgb[i] = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(rgbAt + 2 * i));
        _read++;
        return 0;
    }

    /// <summary>The current point's coordinates, scaled and offset.</summary>
    public int get_coordinates(double[] coordinates)
    {
        var h = header_pointer;
        var p = point_pointer;
        coordinates[0] = p.X * h.x_scale_factor + h.x_offset;
        coordinates[1] = p.Y * h.y_scale_factor + h.y_offset;
        coordinates[2] = p.Z * h.z_scale_factor + h.z_offset;
        return 0;
    }

    public int close_reader()
    {
        _stream?.Dispose();
        _stream = null;
        return 0;
    }

    private int Fail(string message)
    {
        error = message;
        return 1;
    }
}
