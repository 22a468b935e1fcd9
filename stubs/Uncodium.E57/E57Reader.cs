// Stand-in for the Uncodium.E57 package (not served by any registry): the reader members the
// point-cloud importer calls. Reads an ASTM E57 file: its paged physical layout (CRCs are skipped,
// not checked), the XML section's data3d scans and their point prototypes (Float, Integer and
// ScaledInteger fields: cartesian coordinates, colours, classification), and the compressed-vector
// data packets, with each scan's pose applied to its positions.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace Uncodium.E57;

public enum LogLevel { Info, Warning }

public sealed record LogEntry(LogLevel Level, string Message);

public sealed class Log
{
    private readonly Action<LogEntry> _onEntry;
    public Log(Action<LogEntry> onEntry) => _onEntry = onEntry;
    internal void Warn(string message) => _onEntry?.Invoke(new LogEntry(LogLevel.Warning, message));
}

/// <summary>chunkSize points a chunk; the flags are accepted and not used by this reader.</summary>
public sealed class E57ReaderConfig
{
    public E57ReaderConfig(int chunkSize, bool verifyChecksums, bool readPositions, bool readIntensities, bool readColors, bool readClassifications, bool readNormals)
        => ChunkSize = Math.Max(1, chunkSize);
    public int ChunkSize { get; }
}

public sealed class E57String { public string? Value { get; init; } }

public sealed class E57Root
{
    public E57Data3dList? Data3d { get; init; }
    public E57String? CoordinateMetadata { get; init; }
}

public sealed class E57Data3dList { public Data3d[] Children { get; init; } = Array.Empty<Data3d>(); }

public sealed class E57Points { public long RecordCount { get; init; } }

public sealed class E57Reader : IDisposable
{
    private readonly FileStream _stream;
    private readonly long _pageSize;

    private E57Reader(FileStream stream, long pageSize)
    {
        _stream = stream;
        _pageSize = pageSize;
    }

    public E57Root? Root { get; private set; }

    /// <summary>The file the scans' binary sections are read from.</summary>
    public E57Reader Origin => this;

    public static E57Reader Deserialize(string path, Log log)
    {
        var stream = File.OpenRead(path);
        var header = new byte[48];
        if (stream.Read(header, 0, 48) != 48 || Encoding.ASCII.GetString(header, 0, 8) != "ASTM-E57")
        {
            stream.Dispose();
            throw new InvalidDataException("Not an E57 file.");
        }
        long xmlOffset = (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(24));
        long xmlLength = (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(32));
        long pageSize = (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(40));
        var reader = new E57Reader(stream, pageSize > 4 ? pageSize : 1024);
        var xml = XDocument.Parse(Encoding.UTF8.GetString(reader.ReadLogical(xmlOffset, (int)xmlLength)));
        var root = xml.Root!;
        var scans = new List<Data3d>();
        foreach (var scan in Child(root, "data3d")?.Elements() ?? Enumerable.Empty<XElement>())
        {
            var points = Child(scan, "points");
            if (points == null) { log?.Warn("data3d without points skipped"); continue; }
            scans.Add(new Data3d(reader, points, Child(scan, "pose")));
        }
        reader.Root = new E57Root
        {
            Data3d = new E57Data3dList { Children = scans.ToArray() },
            CoordinateMetadata = Child(root, "coordinateMetadata") is { } cm ? new E57String { Value = cm.Value } : null,
        };
        return reader;
    }

    internal static XElement? Child(XElement e, string name) => e.Elements().FirstOrDefault(c => c.Name.LocalName == name);

    /// <summary>count logical bytes from a physical offset, the page checksums left out.</summary>
    internal byte[] ReadLogical(long physical, int count)
    {
        var result = new byte[count];
        long payload = _pageSize - 4;
        int done = 0;
        while (done < count)
        {
            long inPage = physical % _pageSize;
            if (inPage >= payload) { physical += _pageSize - inPage; continue; }
            int take = (int)Math.Min(count - done, payload - inPage);
            _stream.Position = physical;
            if (_stream.Read(result, done, take) != take) throw new EndOfStreamException("E57 section runs past the end of the file.");
            done += take;
            physical += take;
        }
        return result;
    }

    /// <summary>The physical offset logicalBytes further on than physical.</summary>
    internal long Advance(long physical, long logicalBytes)
    {
        long payload = _pageSize - 4;
        long logical = physical / _pageSize * payload + physical % _pageSize + logicalBytes;
        return logical / payload * _pageSize + logical % payload;
    }

    public void Dispose() => _stream.Dispose();
}

public sealed class Data3d
{
    private sealed record Field(string Name, string Type, int Bits, double Minimum, double Scale, double Offset);

    private readonly E57Reader _file;
    private readonly long _sectionOffset;
    private readonly List<Field> _fields = new();
    private readonly double[] _rotation = { 1, 0, 0, 0 };
    private readonly double[] _translation = { 0, 0, 0 };

    internal Data3d(E57Reader file, XElement points, XElement? pose)
    {
        _file = file;
        _sectionOffset = long.Parse((string?)points.Attribute("fileOffset") ?? "0", CultureInfo.InvariantCulture);
        Points = new E57Points { RecordCount = long.Parse((string?)points.Attribute("recordCount") ?? "0", CultureInfo.InvariantCulture) };
        foreach (var f in E57Reader.Child(points, "prototype")?.Elements() ?? Enumerable.Empty<XElement>())
        {
            string type = (string?)f.Attribute("type") ?? "Float";
            double Num(string name, double fallback) => double.TryParse((string?)f.Attribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
            double min = Num("minimum", 0), max = Num("maximum", 0);
            int bits = type == "Float" ? ((string?)f.Attribute("precision") == "single" ? 32 : 64)
                : max > min ? (int)Math.Ceiling(Math.Log2(max - min + 1)) : 0;
            _fields.Add(new Field(f.Name.LocalName, type, bits, min, Num("scale", 1), Num("offset", 0)));
        }
        if (pose != null)
        {
            double Read(string parent, string name, double fallback) =>
                double.TryParse(E57Reader.Child(pose, parent) is { } p ? E57Reader.Child(p, name)?.Value : null, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
            _rotation = new[] { Read("rotation", "w", 1), Read("rotation", "x", 0), Read("rotation", "y", 0), Read("rotation", "z", 0) };
            _translation = new[] { Read("translation", "x", 0), Read("translation", "y", 0), Read("translation", "z", 0) };
        }
    }

    public E57Points Points { get; }

    public IEnumerable<Data3dChunk> EnumerateData(E57Reader origin, E57ReaderConfig config)
    {
        long total = Points.RecordCount;
        if (total <= 0 || _fields.Count == 0) yield break;
        // section header: id, 7 reserved, logical length, data offset, index offset
        var header = origin.ReadLogical(_sectionOffset, 32);
        long packet = (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(16));
        var streams = _fields.Select(_ => new List<byte>()).ToArray();
        long sectionEnd = origin.Advance(_sectionOffset, (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(8)));
        while (packet < sectionEnd && streams.Select((s, i) => s.Count * 8L / Math.Max(1, _fields[i].Bits)).Min() < total)
        {
            var ph = origin.ReadLogical(packet, 6);
            int length = BinaryPrimitives.ReadUInt16LittleEndian(ph.AsSpan(2)) + 1;
            if (ph[0] == 1)
            {
                var body = origin.ReadLogical(packet, length);
                int count = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(4));
                int at = 6 + 2 * count;
                for (int i = 0; i < count && i < streams.Length; i++)
                {
                    int n = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(6 + 2 * i));
                    streams[i].AddRange(body.AsSpan(at, n).ToArray());
                    at += n;
                }
            }
            packet = origin.Advance(packet, length);
        }
        var values = _fields.Select((f, i) => Decode(f, streams[i].ToArray(), total)).ToArray();
        for (long start = 0; start < total; start += config.ChunkSize)
        {
            int n = (int)Math.Min(config.ChunkSize, total - start);
            int from = (int)start;
            yield return new Data3dChunk(this, n, name => _fields.FindIndex(f => f.Name == name) is var k and >= 0
                ? new ArraySegment<double>(values[k], from, n) : (ArraySegment<double>?)null);
        }
    }

    private static double[] Decode(Field f, byte[] data, long count)
    {
        var result = new double[count];
        if (f.Type == "Float")
        {
            int size = f.Bits / 8;
            for (long i = 0; i < count && (i + 1) * size <= data.Length; i++)
                result[i] = size == 8 ? BinaryPrimitives.ReadDoubleLittleEndian(data.AsSpan((int)(i * size))) : BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan((int)(i * size)));
            return result;
        }
        long bit = 0;
        for (long i = 0; i < count; i++, bit += f.Bits)
        {
            ulong raw = 0;
            for (int b = 0; b < f.Bits; b++)
            {
                long at = bit + b;
                if (at / 8 < data.Length && (data[at / 8] >> (int)(at % 8) & 1) != 0) raw |= 1UL << b;
            }
            double v = raw + f.Minimum;
            result[i] = f.Type == "ScaledInteger" ? v * f.Scale + f.Offset : v;
        }
        return result;
    }

    internal void Transform(double[] positions)
    {
        double w = _rotation[0], x = _rotation[1], y = _rotation[2], z = _rotation[3];
        for (int i = 0; i + 2 < positions.Length; i += 3)
        {
            double px = positions[i], py = positions[i + 1], pz = positions[i + 2];
            // v + 2w(q × v) + 2 q × (q × v)
            double cx = y * pz - z * py, cy = z * px - x * pz, cz = x * py - y * px;
            double dx = y * cz - z * cy, dy = z * cx - x * cz, dz = x * cy - y * cx;
            positions[i] = px + 2 * (w * cx + dx) + _translation[0];
            positions[i + 1] = py + 2 * (w * cy + dy) + _translation[1];
            positions[i + 2] = pz + 2 * (w * cz + dz) + _translation[2];
        }
    }
}

public sealed class Data3dChunk
{
    private readonly Data3d _scan;
    private readonly Func<string, ArraySegment<double>?> _field;

    internal Data3dChunk(Data3d scan, int count, Func<string, ArraySegment<double>?> field)
    {
        _scan = scan;
        ElementCount = count;
        _field = field;
    }

    public int ElementCount { get; }
    public bool HasColors => _field("colorRed") != null && _field("colorGreen") != null && _field("colorBlue") != null;
    public bool HasClassifications => _field("classification") != null;

    /// <summary>x, y, z a point; cartesian fields, or spherical ones turned cartesian, with the pose applied when asked.</summary>
    public double[] ComputePositions(bool applyPose, bool sphericalToCartesian)
    {
        var result = new double[ElementCount * 3];
        var x = _field("cartesianX");
        var y = _field("cartesianY");
        var z = _field("cartesianZ");
        var r = _field("sphericalRange");
        var az = _field("sphericalAzimuth");
        var el = _field("sphericalElevation");
        for (int i = 0; i < ElementCount; i++)
        {
            if (x != null && y != null && z != null)
            {
                result[3 * i] = x.Value[i]; result[3 * i + 1] = y.Value[i]; result[3 * i + 2] = z.Value[i];
            }
            else if (sphericalToCartesian && r != null && az != null && el != null)
            {
                double range = r.Value[i], a = az.Value[i], e = el.Value[i];
                result[3 * i] = range * Math.Cos(e) * Math.Cos(a);
                result[3 * i + 1] = range * Math.Cos(e) * Math.Sin(a);
                result[3 * i + 2] = range * Math.Sin(e);
            }
            else
            {
                result[3 * i] = result[3 * i + 1] = result[3 * i + 2] = double.NaN;
            }
        }
        if (applyPose) _scan.Transform(result);
        return result;
    }

    /// <summary>r, g, b bytes a point.</summary>
    public byte[] ComputeColors()
    {
        var result = new byte[ElementCount * 3];
        string[] names = { "colorRed", "colorGreen", "colorBlue" };
        for (int c = 0; c < 3; c++)
        {
            var v = _field(names[c]);
            if (v == null) continue;
            for (int i = 0; i < ElementCount; i++) result[3 * i + c] = (byte)Math.Clamp(v.Value[i], 0, 255);
        }
        return result;
    }

    public void ExtractClassifications(byte[] target)
    {
        var v = _field("classification");
        if (v == null) return;
        for (int i = 0; i < ElementCount && i < target.Length; i++) target[i] = (byte)Math.Clamp(v.Value[i], 0, 255);
    }
}
