// Stand-in for Rhino's render content (RhinoCommon Rhino.Render): the sun, render materials and their
// textures, and texture mappings, held as plain data.
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Render
{
    public class RenderPropertyChangedEvent : EventArgs
    {
        internal RenderPropertyChangedEvent(RhinoDoc doc, int context) { Document = doc; Context = context; }
        public RhinoDoc Document { get; }
        public int Context { get; }
    }

    /// <summary>The document's sun: position on earth, north, and date.</summary>
    public class Sun
    {
        private double _latitude, _longitude, _north = 90, _timeZone;
        private bool _enabled;
        private DateTime _local = new DateTime(DateTime.Now.Year, 6, 21, 12, 0, 0, DateTimeKind.Local);
        public bool Enabled { get => _enabled; set { _enabled = value; Changed?.Invoke(this, new RenderPropertyChangedEvent(RhinoDoc.ActiveDoc, 0)); } }
        public double Latitude { get => _latitude; set { _latitude = value; Raise(); } }
        public double Longitude { get => _longitude; set { _longitude = value; Raise(); } }
        public double North { get => _north; set { _north = value; Raise(); } }
        public double TimeZone { get => _timeZone; set { _timeZone = value; Raise(); } }
        public bool DaylightSaving { get; set; }
        /// <summary>
        /// Only the time zone is applied when converting to UTC, for example local 12:00 with
        /// TimeZone 2 gives 10:00 UTC; DaylightSaving is stored but never used, unlike Rhino's sun,
        /// which takes daylight saving into account.
        /// </summary>
        public DateTime GetDateTime(DateTimeKind kind) => kind == DateTimeKind.Utc ? DateTime.SpecifyKind(_local.AddHours(-_timeZone), DateTimeKind.Utc) : _local;
        public void SetDateTime(DateTime time, DateTimeKind kind)
        {
            _local = kind == DateTimeKind.Utc ? DateTime.SpecifyKind(time.AddHours(_timeZone), DateTimeKind.Local) : DateTime.SpecifyKind(time, DateTimeKind.Local);
            Raise();
        }
        private void Raise() => Changed?.Invoke(this, new RenderPropertyChangedEvent(RhinoDoc.ActiveDoc, 0));
        public static event EventHandler<RenderPropertyChangedEvent> Changed;
    }

    public abstract class RenderContent
    {
        public enum ChangeContexts { UI = 0, Drop = 1, Program = 2, Ignore = 3, Tree = 4, Undo = 5, Serialize = 6, RealTimeUI = 7 }
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; } = "";
        public RhinoDoc Document { get; internal set; }
    }

    public class RenderTexture : RenderContent
    {
        public string Filename { get; set; }
        public Vector3d Repeat { get; private set; } = new Vector3d(1, 1, 1);
        public Vector3d Offset { get; private set; }
        /// <summary>
        /// The change context is ignored by both setters, which only store the value; in Rhino the
        /// context governs how the change is signalled.
        /// </summary>
        public void SetRepeat(Vector3d value, ChangeContexts changeContext) => Repeat = value;
        public void SetOffset(Vector3d value, ChangeContexts changeContext) => Offset = value;
        private readonly Dictionary<string, object> _parameters = new Dictionary<string, object>();
        public bool SetParameter(string parameterName, object value) { _parameters[parameterName] = value; return true; }
        public object GetParameter(string parameterName) => _parameters.TryGetValue(parameterName, out var v) ? v : null;
    }

    public class RenderMaterial : RenderContent
    {
        public static class StandardChildSlots
        {
            public const string Diffuse = "diffuse";
            public const string Bump = "bump";
            public const string Transparency = "transparency";
            public const string Environment = "environment";
            public const string PbrBaseColor = "pbr-base-color";
        }
        private readonly Dictionary<string, RenderTexture> _textures = new Dictionary<string, RenderTexture>();
        public Material SimulatedMaterial { get; private set; }
        /// <summary>A render material that wraps a document material; its bitmap texture fills the diffuse and base colour slots.</summary>
        public static RenderMaterial CreateBasicMaterial(Material material, RhinoDoc doc)
        {
            var rm = new RenderMaterial { SimulatedMaterial = material, Name = material?.Name ?? "", Document = doc };
            var bitmap = material?.GetBitmapTexture();
            if (bitmap != null)
            {
                var t = new RenderTexture { Filename = bitmap.FileName, Document = doc };
                rm._textures[StandardChildSlots.Diffuse] = t;
                rm._textures[StandardChildSlots.PbrBaseColor] = t;
            }
            return rm;
        }
        public static RenderMaterial CreateBasicMaterial(Material material) => CreateBasicMaterial(material, null);
        public RenderTexture GetTextureFromUsage(string childSlotName) => _textures.TryGetValue(childSlotName, out var t) ? t : null;
    }

    public class RenderMaterialTable : IEnumerable<RenderMaterial>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RenderMaterial> _items = new List<RenderMaterial>();
        internal RenderMaterialTable(RhinoDoc doc) { _doc = doc; }
        public int Count => _items.Count;
        public bool Add(RenderMaterial c) { if (c == null || _items.Contains(c)) return false; c.Document = _doc; _items.Add(c); return true; }
        public bool Remove(RenderMaterial c) => _items.Remove(c);
        public IEnumerator<RenderMaterial> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>How texture coordinates are made for an object: here a planar projection.</summary>
    public class TextureMapping
    {
        public Plane Plane { get; private set; }
        public Interval DX { get; private set; }
        public Interval DY { get; private set; }
        public Interval DZ { get; private set; }
        public bool Capped { get; private set; }
        public static TextureMapping CreatePlaneMapping(Plane plane, Interval dx, Interval dy, Interval dz)
            => new TextureMapping { Plane = plane, DX = dx, DY = dy, DZ = dz };
        public static TextureMapping CreatePlaneMapping(Plane plane, Interval dx, Interval dy, Interval dz, bool capped)
            => new TextureMapping { Plane = plane, DX = dx, DY = dy, DZ = dz, Capped = capped };
    }
}
