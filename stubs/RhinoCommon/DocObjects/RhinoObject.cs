// Stand-in for Rhino's document objects (RhinoCommon Rhino.DocObjects): RhinoObject and its custom-object
// hooks, object attributes, object references and the enums the plug-in names.
using System.Drawing;
using Rhino.Collections;
using Rhino.Display;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Light = 0x100,
        Annotation = 0x200, InstanceDefinition = 0x800, InstanceReference = 0x1000, TextDot = 0x2000, Grip = 0x4000,
        Detail = 0x8000, Hatch = 0x10000, MorphControl = 0x20000, SubD = 0x40000, BrepLoop = 0x80000,
        PolysrfFilter = 0x200000, EdgeFilter = 0x400000, PolyedgeFilter = 0x800000, MeshVertex = 0x01000000,
        MeshEdge = 0x02000000, MeshFace = 0x04000000, Cage = 0x08000000, Phantom = 0x10000000,
        ClipPlane = 0x20000000, Extrusion = 0x40000000, AnyObject = 0xFFFFFFFF,
        MeshType = Mesh,
    }
    public enum MeshType { Default = 0, Render = 1, Analysis = 2, Preview = 3, Any = 4 }
    public enum ActiveSpace { None = 0, ModelSpace = 1, PageSpace = 2 }
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
    public enum ObjectPlotColorSource { PlotColorFromLayer = 0, PlotColorFromObject = 1, PlotColorFromDisplay = 2, PlotColorFromParent = 3 }
    public enum ObjectPlotWeightSource { PlotWeightFromLayer = 0, PlotWeightFromObject = 1, PlotWeightFromParent = 3 }
    public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1, MaterialFromParent = 3 }
    public enum ObjectMode { Normal = 0, Hidden = 1, Locked = 2 }

    public class ObjectAttributes
    {
        private Dictionary<string, string> _userStrings = new Dictionary<string, string>();
        private UserDataList _userData;
        private ArchivableDictionary _userDictionary;

        public Guid ObjectId { get; internal set; }
        public string Name { get; set; } = "";
        public string Url { get; set; } = "";
        public int LayerIndex { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectColorSource ColorSource { get; set; }
        public Color PlotColor { get; set; } = Color.Black;
        public ObjectPlotColorSource PlotColorSource { get; set; }
        public double PlotWeight { get; set; }
        public ObjectPlotWeightSource PlotWeightSource { get; set; }
        public int MaterialIndex { get; set; } = -1;
        public ObjectMaterialSource MaterialSource { get; set; }
        public ActiveSpace Space { get; set; } = ActiveSpace.ModelSpace;
        public int DisplayOrder { get; set; }
        public bool Visible { get; set; } = true;
        public ObjectMode Mode { get; set; }
        public UserDataList UserData => _userData ??= new UserDataList();
        public ArchivableDictionary UserDictionary => _userDictionary ??= new ArchivableDictionary();
        public int UserStringCount => _userStrings.Count;
        public Guid ViewportId { get; set; }
        private List<int> _groups = new List<int>();
        private Display.DisplayModeDescription _displayModeOverride;
        public void AddToGroup(int groupIndex) { if (!_groups.Contains(groupIndex)) _groups.Add(groupIndex); }
        public void RemoveFromGroup(int groupIndex) => _groups.Remove(groupIndex);
        public int[] GetGroupList() => _groups.Count == 0 ? null : _groups.ToArray();
        public bool SetDisplayModeOverride(Display.DisplayModeDescription mode) { _displayModeOverride = mode; return mode != null; }
        public void RemoveDisplayModeOverride() => _displayModeOverride = null;
        /// <summary>The colour the object is drawn in: its own, or its layer's.</summary>
        public Color DrawColor(RhinoDoc document) => ColorSource == ObjectColorSource.ColorFromObject ? ObjectColor : document?.Layers[LayerIndex]?.Color ?? ObjectColor;

        public bool SetUserString(string key, string value)
        {
            if (value == null) _userStrings.Remove(key); else _userStrings[key] = value;
            return true;
        }
        public string GetUserString(string key) => _userStrings.TryGetValue(key, out var v) ? v : null;
        public bool DeleteUserString(string key) => _userStrings.Remove(key);
        public System.Collections.Specialized.NameValueCollection GetUserStrings()
        {
            var c = new System.Collections.Specialized.NameValueCollection();
            foreach (var kv in _userStrings) c.Add(kv.Key, kv.Value);
            return c;
        }
        public ObjectAttributes Duplicate()
        {
            var a = (ObjectAttributes)MemberwiseClone();
            a._userStrings = new Dictionary<string, string>(_userStrings);
            a._groups = new List<int>(_groups);
            a._userDictionary = _userDictionary?.Clone();
            if (_userData != null) { a._userData = new UserDataList(); foreach (var u in _userData) a._userData.Add(u); }
            return a;
        }
    }

    /// <summary>A document component with an id.</summary>
    public abstract class ModelComponent : Runtime.CommonObject
    {
        public virtual Guid Id { get; internal set; }
    }

    public class RhinoObject : ModelComponent
    {
        private static uint _nextSerial = 1;
        private ObjectAttributes _attributes = new ObjectAttributes();
        internal GeometryBase GeometryField;
        internal bool Selected { get => SelectedState != 0; set => SelectedState = value ? 2 : 0; }
        /// <summary>As IsSelected answers: 0 not selected, 1 picked inside a get (non-persistent), 2 selected persistently.</summary>
        internal int SelectedState;

        protected RhinoObject() { }
        internal RhinoObject(GeometryBase geometry) { GeometryField = geometry; }

        public uint RuntimeSerialNumber { get; } = _nextSerial++;
        public RhinoDoc Document { get; internal set; }
        public GeometryBase Geometry => GeometryField;
        public virtual ObjectType ObjectType => GeometryField?.ObjectType ?? ObjectType.None;
        public ObjectAttributes Attributes { get => _attributes; set => _attributes = value?.Duplicate() ?? new ObjectAttributes(); }
        public string Name => _attributes.Name;
        public bool IsDeleted { get; internal set; }
        public bool IsHidden => !_attributes.Visible || _attributes.Mode == ObjectMode.Hidden;
        public bool IsLocked => _attributes.Mode == ObjectMode.Locked;
        public bool Visible => !IsHidden && !IsDeleted;
        public bool GripsOn { get; set; }
        public Render.RenderMaterial RenderMaterial { get; set; }
        private readonly Dictionary<int, Render.TextureMapping> _mappings = new Dictionary<int, Render.TextureMapping>();
        public int SetTextureMapping(int channel, Render.TextureMapping tm) { _mappings[channel] = tm; return channel; }
        public Render.TextureMapping GetTextureMapping(int channel) => _mappings.TryGetValue(channel, out var m) ? m : null;
        /// <summary>
        /// Always false in this stub, and GetDynamicTransform always returns false with the
        /// identity transform. In Rhino, these report the transform while an object is being
        /// dynamically dragged.
        /// </summary>
        public bool HasDynamicTransform => false;
        public bool GetDynamicTransform(out Transform transform) { transform = Transform.Identity; return false; }
        public int IsSelected(bool checkSubObjects) => SelectedState;
        public int IsHighlighted(bool checkSubObjects) => Selected ? 1 : 0;
        public bool IsSelectable() => IsSelectable(true, false, false, false);
        /// <summary>
        /// In this stub, only the object's own deleted, hidden, locked and selected state is
        /// checked. The grips, layer-locking and layer-visibility flags are ignored, and layer
        /// state plays no part, unlike Rhino.
        /// </summary>
        public bool IsSelectable(bool ignoreSelectionState, bool ignoreGripsState, bool ignoreLayerLocking, bool ignoreLayerVisibility)
            => !IsDeleted && !IsHidden && !IsLocked && (ignoreSelectionState || !Selected);
        public bool Select(bool on) => Document?.Objects.Select(Id, on) ?? false;
        /// <summary>
        /// This stub records no highlight state, so IsHighlighted simply follows selection. In
        /// Rhino, Highlight changes the object's highlight state.
        /// </summary>
        public bool Highlight(bool enable) => true;
        /// <summary>
        /// Always null in this stub, even when GripsOn is true. Rhino returns the object's grips
        /// while they are on.
        /// </summary>
        public GripObject[] GetGrips() => null;

        /// <summary>Writes changed attributes back to the document.</summary>
        public bool CommitChanges() => Document != null && Document.Objects.ModifyAttributes(Id, _attributes, true);

        // Render meshes: a mesh object is its own render mesh; other objects have none here.
        public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters) => MeshCount(meshType, parameters);
        public int MeshCount(MeshType meshType, MeshingParameters parameters) => GetMeshes(meshType).Length;
        /// <summary>
        /// Meshes a Brep on every call and ignores meshType, unlike Rhino, which returns the meshes
        /// already cached on the object and returns none until they have been created.
        /// </summary>
        public virtual Mesh[] GetMeshes(MeshType meshType) => GeometryField switch
        {
            Mesh m => new[] { m },
            Brep b => Mesh.CreateFromBrep(b, MeshingParameters.Default),
            Extrusion e => new[] { e.ToMesh() },
            _ => Array.Empty<Mesh>(),
        };
        /// <summary>
        /// The okToCreate and returnAllObjects arguments are ignored here. Every object is meshed
        /// through GetMeshes.
        /// </summary>
        public static Mesh[] GetRenderMeshes(IEnumerable<RhinoObject> rhinoObjects, bool okToCreate, bool returnAllObjects)
            => rhinoObjects.SelectMany(o => o.GetMeshes(MeshType.Render)).ToArray();

        /// <summary>
        /// Gives the lower-cased enum name, for example "brep" or "breps". Rhino returns its own
        /// descriptive wording instead.
        /// </summary>
        public virtual string ShortDescription(bool plural) => ObjectType.ToString().ToLowerInvariant() + (plural ? "s" : "");

        // Custom-object hooks: the document calls these as it adds, deletes, draws, picks and transforms.
        protected virtual void OnAddToDocument(RhinoDoc doc) { }
        protected virtual void OnDeleteFromDocument(RhinoDoc doc) { }
        protected virtual void OnDuplicate(RhinoObject source) { }
        protected virtual void OnDraw(DrawEventArgs e) { }
        protected virtual IEnumerable<ObjRef> OnPick(Input.Custom.PickContext context) => Enumerable.Empty<ObjRef>();
        protected virtual void OnTransform(Transform transform) { }
        protected virtual void OnSelectionChanged() { }
        protected virtual BoundingBox GetBoundingBox(RhinoViewport viewport) => GeometryField?.GetBoundingBox(true) ?? BoundingBox.Empty;
        public virtual bool IsActiveInViewport(RhinoViewport viewport) => true;
        protected virtual bool GetTightBoundingBox(ref BoundingBox tightBox, bool growBox, Transform xform)
        {
            var b = GeometryField?.GetBoundingBox(xform) ?? BoundingBox.Empty;
            if (growBox) tightBox.Union(b); else tightBox = b;
            return tightBox.IsValid;
        }

        internal void RaiseAdd(RhinoDoc doc) => OnAddToDocument(doc);
        internal void RaiseDelete(RhinoDoc doc) => OnDeleteFromDocument(doc);
        internal void RaiseDuplicate(RhinoObject source) => OnDuplicate(source);
        internal void RaiseTransform(Transform xform) => OnTransform(xform);
        internal void RaiseSelectionChanged() => OnSelectionChanged();
        internal void RaiseDraw(DrawEventArgs e) => OnDraw(e);
        internal IEnumerable<ObjRef> RaisePick(Input.Custom.PickContext context) => OnPick(context);
        internal BoundingBox BoundingBoxFor(RhinoViewport viewport) => GetBoundingBox(viewport);

        /// <summary>A copy with the same id and geometry copy, made when an object is replaced or transformed.</summary>
        internal RhinoObject DuplicateFor(GeometryBase geometry)
        {
            var copy = (RhinoObject)MemberwiseClone();
            copy.GeometryField = geometry;
            copy._attributes = _attributes.Duplicate();
            copy.RaiseDuplicate(this);
            return copy;
        }
    }

    /// <summary>An editing grip of an object with grips on.</summary>
    public class GripObject : RhinoObject
    {
        public Point3d CurrentLocation { get; set; }
        public Point3d OriginalLocation { get; internal set; }
        public bool Moved => CurrentLocation != OriginalLocation;
        public int Index { get; internal set; }
        public Guid OwnerId { get; internal set; }
    }

    public class InstanceDefinition
    {
        public string Name { get; set; } = "";
        public int Index { get; internal set; }
        public Guid Id { get; } = Guid.NewGuid();
        /// <summary>
        /// Always empty in this stub. Rhino returns the objects the block definition contains.
        /// </summary>
        public RhinoObject[] GetObjects() => Array.Empty<RhinoObject>();
    }

    public class InstanceObject : RhinoObject
    {
        public InstanceDefinition InstanceDefinition { get; internal set; } = new InstanceDefinition();
        public Transform InstanceXform { get; internal set; } = Transform.Identity;
        public override ObjectType ObjectType => ObjectType.InstanceReference;
    }

    public class ClippingPlaneObject : RhinoObject
    {
        public ClippingPlaneSurface ClippingPlaneGeometry => Geometry as ClippingPlaneSurface;
        public override ObjectType ObjectType => ObjectType.ClipPlane;
    }

    /// <summary>A reference to a document object.</summary>
    public class ObjRef : IDisposable
    {
        private readonly RhinoObject _object;
        public ObjRef(RhinoObject rhinoObject) { _object = rhinoObject; ObjectId = rhinoObject?.Id ?? Guid.Empty; }
        public ObjRef(Guid id) { ObjectId = id; }
        public ObjRef(RhinoDoc doc, Guid id) { ObjectId = id; _object = doc?.Objects.FindId(id); }
        /// <summary>
        /// The pick context is discarded in this stub, so SelectionPoint stays Point3d.Unset. Rhino
        /// keeps the pick point for references that come from a pick.
        /// </summary>
        public ObjRef(RhinoObject rhinoObject, Input.Custom.PickContext pickContext) : this(rhinoObject) { }
        public Guid ObjectId { get; }
        public RhinoObject Object() => _object ?? RhinoDoc.ActiveDoc?.Objects.FindId(ObjectId);
        public GeometryBase Geometry() => Object()?.Geometry;
        public Curve Curve() => Geometry() as Curve;
        public Mesh Mesh() => Geometry() as Mesh;
        public Geometry.Point Point() => Geometry() as Geometry.Point;
        public Brep Brep() => Geometry() as Brep;
        public PointCloud PointCloud() => Geometry() as PointCloud;
        public Point3d SelectionPoint() => Point3d.Unset;
        public void Dispose() { }
    }

    public class ObjectEnumeratorSettings
    {
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool DeletedObjects { get; set; }
        public bool ReferenceObjects { get; set; } = true;
        public bool IdefObjects { get; set; }
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
        public bool IncludePhantoms { get; set; }
        public bool SelectedObjectsFilter { get; set; }
        public bool VisibleFilter { get; set; }
        public int LayerIndexFilter { get; set; } = -1;
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
        public Type ClassTypeFilter { get; set; }
        public string NameFilter { get; set; }
    }
}

namespace Rhino.DocObjects.Custom
{
    /// <summary>A document object whose geometry is a mesh and whose behaviour the plug-in supplies.</summary>
    public abstract class CustomMeshObject : RhinoObject
    {
        protected CustomMeshObject() : base(new Mesh()) { }
        protected CustomMeshObject(Mesh mesh) : base(mesh ?? new Mesh()) { }
        public Mesh MeshGeometry => (Mesh)Geometry;
        public void SetMesh(Mesh mesh) { GeometryField = mesh; }
    }

    /// <summary>Plug-in data attached to geometry or attributes and written with the document.</summary>
    public abstract class UserData
    {
        public virtual string Description => GetType().Name;
        public virtual bool ShouldWrite => false;
        public Transform Transform { get; set; } = Transform.Identity;
        protected virtual void OnDuplicate(UserData source) { }
        protected virtual bool Read(FileIO.BinaryArchiveReader archive) => true;
        protected virtual bool Write(FileIO.BinaryArchiveWriter archive) => true;
        internal void RaiseDuplicate(UserData source) => OnDuplicate(source);
        internal bool ReadFrom(FileIO.BinaryArchiveReader a) => Read(a);
        internal bool WriteTo(FileIO.BinaryArchiveWriter a) => Write(a);
    }

    public class UserDataList : IEnumerable<UserData>
    {
        private readonly List<UserData> _items = new List<UserData>();
        public int Count => _items.Count;
        public bool Add(UserData userdata) { if (userdata == null || _items.Contains(userdata)) return false; _items.Add(userdata); return true; }
        public bool Remove(UserData userdata) => _items.Remove(userdata);
        public void Purge() => _items.Clear();
        public UserData Find(Type userdataType) => _items.FirstOrDefault(userdataType.IsInstanceOfType);
        public IEnumerator<UserData> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
