// Stand-in for Rhino's archive reader and writer (RhinoCommon Rhino.FileIO) over a binary stream, and the
// stand-in's own document file: the document strings, layers and objects, and each plug-in's document data.
using System.Drawing;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    public class SerializationOptions
    {
        public int RhinoVersion { get; set; } = 8;
        public bool WriteUserData { get; set; } = true;
        public bool WriteRenderMeshes { get; set; } = true;
        public bool WriteAnalysisMeshes { get; set; } = true;
    }
    public class FileWriteOptions
    {
        public bool WriteSelectedObjectsOnly { get; set; }
        public bool IncludeRenderMeshes { get; set; } = true;
        public bool WriteUserData { get; set; } = true;
        public int FileVersion { get; set; } = 8;
        public bool SuppressAllInput { get; set; }
    }
    public class FileReadOptions
    {
        public bool ImportMode { get; set; }
        public bool OpenMode { get; set; } = true;
        public bool NewMode { get; set; }
        public bool InsertMode { get; set; }
        public bool ImportReferenceMode { get; set; }
        public bool BatchMode { get; set; }
    }

    public class BinaryArchiveWriter
    {
        private readonly BinaryWriter _w;
        internal BinaryArchiveWriter(Stream stream) { _w = new BinaryWriter(stream, System.Text.Encoding.UTF8, true); }
        public bool WriteErrorOccured { get; private set; }
        /// <summary>
        /// Fixed at 8 in this stub, whereas Rhino reports the 3dm version of the file that is
        /// actually being written.
        /// </summary>
        public int Archive3dmVersion => 8;
        private void Do(Action a) { try { a(); } catch (IOException) { WriteErrorOccured = true; } }
        /// <summary>
        /// The stub writes these as two full .NET BinaryWriter ints in its own layout, not as
        /// Rhino's packed openNURBS chunk version, so archives written here and Rhino's archives
        /// can't be read by each other.
        /// </summary>
        public void Write3dmChunkVersion(int major, int minor) => Do(() => { _w.Write(major); _w.Write(minor); });
        public void WriteBool(bool value) => Do(() => _w.Write(value));
        public void WriteByte(byte value) => Do(() => _w.Write(value));
        public void WriteInt(int value) => Do(() => _w.Write(value));
        public void WriteUInt(uint value) => Do(() => _w.Write(value));
        public void WriteInt64(long value) => Do(() => _w.Write(value));
        public void WriteSingle(float value) => Do(() => _w.Write(value));
        public void WriteDouble(double value) => Do(() => _w.Write(value));
        public void WriteString(string value) => Do(() => { _w.Write(value != null); if (value != null) _w.Write(value); });
        public void WriteGuid(Guid value) => Do(() => _w.Write(value.ToByteArray()));
        public void WriteGuidArray(IEnumerable<Guid> value) { var a = value?.ToArray() ?? Array.Empty<Guid>(); WriteInt(a.Length); foreach (var g in a) WriteGuid(g); }
        public void WriteDoubleArray(IEnumerable<double> value) { var a = value?.ToArray() ?? Array.Empty<double>(); WriteInt(a.Length); foreach (var d in a) WriteDouble(d); }
        public void WriteIntArray(IEnumerable<int> value) { var a = value?.ToArray() ?? Array.Empty<int>(); WriteInt(a.Length); foreach (var d in a) WriteInt(d); }
        public void WriteByteArray(IEnumerable<byte> value) { var a = value?.ToArray() ?? Array.Empty<byte>(); WriteInt(a.Length); Do(() => _w.Write(a)); }
        public void WriteStringArray(IEnumerable<string> value) { var a = value?.ToArray() ?? Array.Empty<string>(); WriteInt(a.Length); foreach (var s in a) WriteString(s); }
        public void WritePoint3d(Point3d value) { WriteDouble(value.X); WriteDouble(value.Y); WriteDouble(value.Z); }
        public void WriteVector3d(Vector3d value) { WriteDouble(value.X); WriteDouble(value.Y); WriteDouble(value.Z); }
        public void WriteBoundingBox(BoundingBox value) { WritePoint3d(value.Min); WritePoint3d(value.Max); }
        public void WritePlane(Plane value) { WritePoint3d(value.Origin); WriteVector3d(value.XAxis); WriteVector3d(value.YAxis); }
        public void WriteTransform(Transform value) { foreach (var d in value.ToDoubleArray(true)) WriteDouble(d); }
        public void WriteColor(Color value) => WriteInt(value.ToArgb());
        public void WriteSize(Size value) { WriteInt(value.Width); WriteInt(value.Height); }
        public void WriteInterval(Interval value) { WriteDouble(value.T0); WriteDouble(value.T1); }

        /// <summary>Keys with their value kind, nested dictionaries included.</summary>
        public void WriteDictionary(ArchivableDictionary dictionary)
        {
            var items = dictionary?.ToList() ?? new List<KeyValuePair<string, object>>();
            WriteInt(items.Count);
            foreach (var (key, value) in items)
            {
                WriteString(key);
                switch (value)
                {
                    case string s: WriteInt(1); WriteString(s); break;
                    case bool b: WriteInt(2); WriteBool(b); break;
                    case int i: WriteInt(3); WriteInt(i); break;
                    case double d: WriteInt(4); WriteDouble(d); break;
                    case float f: WriteInt(5); WriteSingle(f); break;
                    case Guid g: WriteInt(6); WriteGuid(g); break;
                    case Point3d p: WriteInt(7); WritePoint3d(p); break;
                    case Vector3d v: WriteInt(8); WriteVector3d(v); break;
                    case ArchivableDictionary sub: WriteInt(9); WriteDictionary(sub); break;
                    case Guid[] ga: WriteInt(10); WriteGuidArray(ga); break;
                    case double[] da: WriteInt(11); WriteDoubleArray(da); break;
                    case int[] ia: WriteInt(12); WriteIntArray(ia); break;
                    case string[] sa: WriteInt(13); WriteStringArray(sa); break;
                    default: WriteInt(0); break;
                }
            }
        }
        internal void Flush() => _w.Flush();
    }

    public class BinaryArchiveReader
    {
        private readonly BinaryReader _r;
        internal BinaryArchiveReader(Stream stream) { _r = new BinaryReader(stream, System.Text.Encoding.UTF8, true); }
        public bool ReadErrorOccured { get; private set; }
        /// <summary>
        /// Fixed at 8 in this stub, whereas Rhino reports the version of the file that is being
        /// read.
        /// </summary>
        public int Archive3dmVersion => 8;
        private T Do<T>(Func<T> f) { try { return f(); } catch (Exception e) when (e is IOException or EndOfStreamException or FormatException) { ReadErrorOccured = true; return default; } }
        public void Read3dmChunkVersion(out int major, out int minor) { major = ReadInt(); minor = ReadInt(); }
        public bool ReadBool() => Do(_r.ReadBoolean);
        public byte ReadByte() => Do(_r.ReadByte);
        public int ReadInt() => Do(_r.ReadInt32);
        public uint ReadUInt() => Do(_r.ReadUInt32);
        public long ReadInt64() => Do(_r.ReadInt64);
        public float ReadSingle() => Do(_r.ReadSingle);
        public double ReadDouble() => Do(_r.ReadDouble);
        public string ReadString() => Do(() => _r.ReadBoolean() ? _r.ReadString() : null);
        public Guid ReadGuid() => Do(() => new Guid(_r.ReadBytes(16)));
        private T[] ReadArray<T>(Func<T> item) { int n = ReadInt(); if (n < 0 || ReadErrorOccured) { ReadErrorOccured = true; return Array.Empty<T>(); } var a = new T[n]; for (int i = 0; i < n; i++) a[i] = item(); return a; }
        public Guid[] ReadGuidArray() => ReadArray(ReadGuid);
        public double[] ReadDoubleArray() => ReadArray(ReadDouble);
        public int[] ReadIntArray() => ReadArray(ReadInt);
        public byte[] ReadByteArray() { int n = ReadInt(); return n < 0 ? Array.Empty<byte>() : Do(() => _r.ReadBytes(n)); }
        public string[] ReadStringArray() => ReadArray(ReadString);
        public Point3d ReadPoint3d() => new Point3d(ReadDouble(), ReadDouble(), ReadDouble());
        public Vector3d ReadVector3d() => new Vector3d(ReadDouble(), ReadDouble(), ReadDouble());
        public BoundingBox ReadBoundingBox() => new BoundingBox(ReadPoint3d(), ReadPoint3d());
        public Plane ReadPlane() => new Plane(ReadPoint3d(), ReadVector3d(), ReadVector3d());
        public Transform ReadTransform() { var t = new Transform(); for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) t[r, c] = ReadDouble(); return t; }
        public Color ReadColor() => Color.FromArgb(ReadInt());
        public Size ReadSize() => new Size(ReadInt(), ReadInt());
        public Interval ReadInterval() => new Interval(ReadDouble(), ReadDouble());
        public ArchivableDictionary ReadDictionary()
        {
            var d = new ArchivableDictionary();
            int n = ReadInt();
            for (int i = 0; i < n && !ReadErrorOccured; i++)
            {
                string key = ReadString();
                object value = ReadInt() switch
                {
                    1 => ReadString(), 2 => ReadBool(), 3 => ReadInt(), 4 => ReadDouble(), 5 => ReadSingle(), 6 => ReadGuid(),
                    7 => ReadPoint3d(), 8 => ReadVector3d(), 9 => ReadDictionary(), 10 => ReadGuidArray(), 11 => ReadDoubleArray(),
                    12 => ReadIntArray(), 13 => ReadStringArray(), _ => null,
                };
                if (key != null && value != null) d[key] = value;
            }
            return d;
        }
    }

    /// <summary>
    /// The stand-in's document file: a header, the document strings, the layers, the objects (each under its id with its
    /// class, attributes, mesh or curve, and the user data of its attributes and geometry), then each plug-in's data as a
    /// sized block. Reading re-creates the objects before the plug-ins' data is read.
    /// </summary>
    public static class File3dm
    {
        private const string Magic = "RhinoStandIn3dm";

        internal static void Write(RhinoDoc doc, string path)
        {
            using var fs = File.Create(path);
            var w = new BinaryArchiveWriter(fs);
            w.WriteString(Magic);
            var strings = doc.Strings.All.ToList();
            w.WriteInt(strings.Count);
            foreach (var (k, v) in strings) { w.WriteString(k); w.WriteString(v); }
            var layers = doc.Layers.Where(l => !l.IsDeleted).ToList();
            w.WriteInt(layers.Count);
            foreach (var l in layers) { w.WriteString(l.Name); w.WriteGuid(l.Id); w.WriteGuid(l.ParentLayerId); w.WriteColor(l.Color); w.WriteBool(l.IsVisible); w.WriteBool(l.IsLocked); }
            // Only mesh and curve objects are saved, so any other geometry is lost when a document
            // is saved and reopened here; Rhino's 3dm files keep every object type.
            var objects = doc.Objects.Where(o => o.Geometry is Mesh or Curve).ToList();
            w.WriteInt(objects.Count);
            foreach (var o in objects)
            {
                // A plug-in's custom object is written under its class id, a plain object under none.
                w.WriteGuid(o.GetType().Assembly == typeof(RhinoObject).Assembly ? Guid.Empty : o.GetType().GUID);
                w.WriteGuid(o.Id);
                w.WriteGuid(doc.Layers[o.Attributes.LayerIndex]?.Id ?? Guid.Empty);
                w.WriteString(o.Attributes.Name);
                var userStrings = o.Attributes.GetUserStrings();
                w.WriteStringArray(userStrings.AllKeys);
                w.WriteStringArray(userStrings.AllKeys.Select(k => userStrings[k]));
                WriteUserData(w, o.Attributes.UserData, o.Attributes.UserDictionary);
                if (o.Geometry is Mesh m) { w.WriteString(nameof(Mesh)); w.WriteString(m.ToJSON(null)); }
                else { w.WriteString(o.Geometry.GetType().Name); w.WriteDoubleArray(((Curve)o.Geometry).Pts.SelectMany(p => new[] { p.X, p.Y, p.Z })); }
                WriteUserData(w, o.Geometry.UserData, o.Geometry.UserDictionary);
            }
            // Plug-ins always get fresh default options here: version 8 and not selected-only,
            // whatever the save asked for. Rhino passes the options of the actual write.
            var options = new FileWriteOptions();
            var plugins = Runtime.StandInHost.PlugIns.Where(p => p.CallsWrite(options)).ToList();
            w.WriteInt(plugins.Count);
            foreach (var p in plugins)
            {
                w.WriteGuid(p.Id);
                w.WriteByteArray(Block(bw => { p.Write(doc, bw, options); return true; }));
            }
            w.Flush();
        }

        /// <summary>What the write puts in an archive of its own; null when it refuses.</summary>
        private static byte[] Block(Func<BinaryArchiveWriter, bool> write)
        {
            using var block = new MemoryStream();
            var bw = new BinaryArchiveWriter(block);
            if (!write(bw)) return null;
            bw.Flush();
            return block.ToArray();
        }

        /// <summary>User data that asks to be written, each as a block under its class id, then the user dictionary.</summary>
        private static void WriteUserData(BinaryArchiveWriter w, UserDataList list, ArchivableDictionary dictionary)
        {
            var blocks = list.Where(u => u.ShouldWrite).Select(u => (u.GetType().GUID, Data: Block(u.WriteTo))).Where(b => b.Data != null).ToList();
            w.WriteInt(blocks.Count);
            foreach (var (id, data) in blocks) { w.WriteGuid(id); w.WriteByteArray(data); }
            w.WriteDictionary(dictionary);
        }

        /// <summary>Re-creates each user data by its class and keeps those whose own Read accepts their block.</summary>
        private static void ReadUserData(BinaryArchiveReader r, UserDataList list, ArchivableDictionary dictionary)
        {
            int n = r.ReadInt();
            for (int i = 0; i < n && !r.ReadErrorOccured; i++)
            {
                var type = Runtime.StandInHost.FindClass(r.ReadGuid());
                var data = r.ReadByteArray();
                if (type != null && Activator.CreateInstance(type, nonPublic: true) is UserData u && u.ReadFrom(new BinaryArchiveReader(new MemoryStream(data)))) list.Add(u);
            }
            dictionary.ReplaceContentsWith(r.ReadDictionary());
        }

        internal static void Read(RhinoDoc doc, string path)
        {
            using var fs = File.OpenRead(path);
            var r = new BinaryArchiveReader(fs);
            // Rhino's File3dm reads real .3dm files. This stub throws InvalidDataException for any
            // file that doesn't start with its own header string.
            if (r.ReadString() != Magic) throw new InvalidDataException(path + " is not a document written by this host.");
            int n = r.ReadInt();
            for (int i = 0; i < n; i++) doc.Strings.SetString(r.ReadString(), r.ReadString());
            int layers = r.ReadInt();
            for (int i = 0; i < layers && !r.ReadErrorOccured; i++)
                doc.Layers.Add(new Layer { Name = r.ReadString(), Id = r.ReadGuid(), ParentLayerId = r.ReadGuid(), Color = r.ReadColor(), IsVisible = r.ReadBool(), IsLocked = r.ReadBool() });
            int objects = r.ReadInt();
            for (int i = 0; i < objects && !r.ReadErrorOccured; i++)
            {
                var type = Runtime.StandInHost.FindClass(r.ReadGuid());
                var attributes = new ObjectAttributes { ObjectId = r.ReadGuid(), LayerIndex = doc.Layers.FindId(r.ReadGuid())?.Index ?? 0, Name = r.ReadString() };
                var keys = r.ReadStringArray();
                var values = r.ReadStringArray();
                for (int k = 0; k < keys.Length && k < values.Length; k++) attributes.SetUserString(keys[k], values[k]);
                ReadUserData(r, attributes.UserData, attributes.UserDictionary);
                string kind = r.ReadString();
                GeometryBase geometry;
                if (kind == nameof(Mesh)) geometry = Runtime.CommonObject.FromJSON(r.ReadString()) as Mesh ?? new Mesh();
                else
                {
                    var pts = r.ReadDoubleArray().Chunk(3).Select(p => new Point3d(p[0], p[1], p[2])).ToList();
                    geometry = kind switch { nameof(LineCurve) => new LineCurve(pts[0], pts[^1]), nameof(NurbsCurve) => new NurbsCurve(pts), _ => new PolylineCurve(pts) };
                }
                ReadUserData(r, geometry.UserData, geometry.UserDictionary);
                // A plug-in's custom object comes back through its class's own constructor, holding the mesh read.
                if (type != null && Activator.CreateInstance(type, nonPublic: true) is CustomMeshObject custom && geometry is Mesh mesh)
                {
                    custom.Attributes = attributes;
                    doc.Objects.AddRhinoObject(custom, mesh);
                }
                else doc.Objects.Add(geometry, attributes);
            }
            int plugins = r.ReadInt();
            for (int i = 0; i < plugins && !r.ReadErrorOccured; i++)
            {
                var id = r.ReadGuid();
                var data = r.ReadByteArray();
                var p = PlugIns.PlugIn.Find(id);
                // Each plug-in always receives default read options here (OpenMode true, every
                // other mode false), whereas Rhino passes the mode of the actual read.
                if (p != null) p.Read(doc, new BinaryArchiveReader(new MemoryStream(data)), new FileReadOptions());
            }
        }

        /// <summary>No model file reader is registered here, so importing reads nothing.</summary>
        internal static bool ImportInto(RhinoDoc doc, string path)
        {
            RhinoApp.WriteLine($"Import: no reader for {Path.GetExtension(path)} files.");
            return false;
        }
    }
}
