// Stand-in for Rhino's object table (RhinoCommon Rhino.DocObjects.Tables.ObjectTable): the document's objects
// in memory; adding, replacing, deleting, selecting and modifying raise the document events.
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();
        private readonly List<RhinoObject> _deleted = new List<RhinoObject>();
        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        public RhinoDoc Document => _doc;
        public int Count => _objects.Count;
        public BoundingBox BoundingBox
        {
            get { var b = BoundingBox.Empty; foreach (var o in _objects.Where(o => o.Visible)) b.Union(o.BoundingBoxFor(null)); return b; }
        }

        /// <summary>As in Rhino, deleted objects cannot be found by id.</summary>
        public RhinoObject FindId(Guid id) => id == Guid.Empty ? null : _objects.FirstOrDefault(o => o.Id == id);
        private RhinoObject FindAny(Guid id) => FindId(id) ?? _deleted.FirstOrDefault(o => o.Id == id);
        public RhinoObject Find(Guid id) => FindId(id);
        public RhinoObject Find(uint runtimeSerialNumber) => _objects.FirstOrDefault(o => o.RuntimeSerialNumber == runtimeSerialNumber);
        public RhinoObject[] FindByUserString(string key, string value, bool caseSensitive)
        {
            var cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            return _objects.Where(o =>
            {
                var v = o.Attributes.GetUserString(key);
                return v != null && (value == "*" || string.Equals(v, value, cmp));
            }).ToArray();
        }
        public RhinoObject[] FindByObjectType(ObjectType filter) => _objects.Where(o => (o.ObjectType & filter) != 0).ToArray();
        public RhinoObject[] FindByLayer(Layer layer) => layer == null ? Array.Empty<RhinoObject>() : _objects.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();
        /// <summary>
        /// The viewport is ignored here, so every clipping plane object in the table is returned;
        /// in Rhino only the clipping planes that clip the given viewport are returned.
        /// </summary>
        public ClippingPlaneObject[] FindClippingPlanesForViewport(RhinoViewport viewport) => _objects.OfType<ClippingPlaneObject>().ToArray();

        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) => _objects.Where(o => (o.ObjectType & typeFilter) != 0).ToList();
        public IEnumerable<RhinoObject> GetObjectList(Type typeFilter) => _objects.Where(typeFilter.IsInstanceOfType).ToList();
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings s)
        {
            IEnumerable<RhinoObject> list = s.DeletedObjects ? _objects.Concat(_deleted) : _objects;
            return list.Where(o =>
                (s.HiddenObjects || !o.IsHidden)
                && (s.LockedObjects || !o.IsLocked)
                && (s.NormalObjects || o.IsHidden || o.IsLocked)
                && (s.LayerIndexFilter < 0 || o.Attributes.LayerIndex == s.LayerIndexFilter)
                && (!s.VisibleFilter || (o.Visible && (_doc.Layers[o.Attributes.LayerIndex]?.IsVisible ?? true)))
                && (!s.SelectedObjectsFilter || o.Selected)
                && (o.ObjectType & s.ObjectTypeFilter) != 0
                && (s.ClassTypeFilter == null || s.ClassTypeFilter.IsInstanceOfType(o))
                && (s.NameFilter == null || o.Name == s.NameFilter)).ToList();
        }
        /// <summary>
        /// Both flags are ignored in this stub, which returns every selected object in the table;
        /// in Rhino they decide whether selected lights and selected grips are included.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => _objects.Where(o => o.Selected).ToList();
        public ObjRef[] PickObjects(Input.Custom.PickContext pickContext)
            => _objects.Where(o => o.Visible).SelectMany(o => o.RaisePick(pickContext) ?? Enumerable.Empty<ObjRef>()).ToArray();

        // Adding.
        private Guid AddObject(RhinoObject o, ObjectAttributes attributes)
        {
            o.Attributes = attributes ?? _doc.CreateDefaultAttributes();
            o.Id = o.Attributes.ObjectId != Guid.Empty && FindAny(o.Attributes.ObjectId) == null ? o.Attributes.ObjectId : Guid.NewGuid();
            o.Attributes.ObjectId = o.Id;
            o.Document = _doc;
            _objects.Add(o);
            _doc.Modified = true;
            o.RaiseAdd(_doc);
            _doc.RaiseAdd(o);
            return o.Id;
        }
        internal static RhinoObject Wrap(GeometryBase g) => g is ClippingPlaneSurface ? new ClippingPlaneObject { GeometryField = g } : new RhinoObject(g);

        public Guid Add(GeometryBase geometry) => Add(geometry, null);
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes) => geometry == null ? Guid.Empty : AddObject(Wrap(geometry), attributes);
        public Guid AddMesh(Mesh mesh) => Add(mesh, null);
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(mesh?.DuplicateMesh(), attributes);
        public Guid AddCurve(Curve curve) => Add(curve?.DuplicateCurve(), null);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve?.DuplicateCurve(), attributes);
        public Guid AddLine(Point3d from, Point3d to) => AddLine(new Line(from, to), null);
        public Guid AddLine(Point3d from, Point3d to, ObjectAttributes attributes) => AddLine(new Line(from, to), attributes);
        public Guid AddLine(Line line) => AddLine(line, null);
        public Guid AddLine(Line line, ObjectAttributes attributes) => Add(new LineCurve(line), attributes);
        public Guid AddPolyline(IEnumerable<Point3d> points) => AddPolyline(points, null);
        public Guid AddPolyline(IEnumerable<Point3d> points, ObjectAttributes attributes) => Add(new PolylineCurve(points), attributes);
        public Guid AddRectangle(Rectangle3d rectangle) => AddPolyline(rectangle.ToPolyline());
        public Guid AddRectangle(Rectangle3d rectangle, ObjectAttributes attributes) => AddPolyline(rectangle.ToPolyline(), attributes);
        public Guid AddPoint(Point3d point) => Add(new Geometry.Point(point), null);
        public Guid AddPointCloud(PointCloud cloud) => Add(cloud?.Duplicate(), null);
        public Guid AddPointCloud(PointCloud cloud, ObjectAttributes attributes) => Add(cloud?.Duplicate(), attributes);
        public Guid AddText(TextEntity text) => Add(text?.Duplicate(), null);
        public Guid AddText(TextEntity text, ObjectAttributes attributes) => Add(text?.Duplicate(), attributes);
        public Guid AddTextDot(string text, Point3d location) => Add(new TextDot(text, location), null);
        public Guid AddTextDot(TextDot dot, ObjectAttributes attributes) => Add(dot?.Duplicate(), attributes);
        public Guid AddHatch(Hatch hatch) => Add(hatch?.Duplicate(), null);
        public Guid AddHatch(Hatch hatch, ObjectAttributes attributes) => Add(hatch?.Duplicate(), attributes);
        public Guid AddBrep(Brep brep) => Add(brep?.Duplicate(), null);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep?.Duplicate(), attributes);
        /// <summary>A rectangle mesh with the picture as its texture; the file is only named here.</summary>
        public Guid AddPictureFrame(Plane plane, string texturePath, bool asMesh, double width, double height, bool selfIllumination, bool embedBitmap)
        {
            var m = Mesh.CreateFromClosedPolyline(new Rectangle3d(plane, width, height).ToPolyline());
            if (m == null) return Guid.Empty;
            foreach (var v in m.V) { plane.ClosestParameter(v, out double u, out double w); m.UV.Add(new Point2f(u / width, w / height)); }
            var a = _doc.CreateDefaultAttributes();
            a.SetUserString("PictureFrame", texturePath);
            return Add(m, a);
        }
        /// <summary>Adds a plug-in's custom object (its OnAddToDocument runs, then AddRhinoObject is raised).</summary>
        public bool AddRhinoObject(CustomMeshObject meshObject) => AddRhinoObject(meshObject, meshObject?.MeshGeometry);
        public bool AddRhinoObject(CustomMeshObject meshObject, Mesh mesh)
        {
            if (meshObject == null || (meshObject.Document != null && !meshObject.IsDeleted)) return false;
            if (mesh != null) meshObject.SetMesh(mesh);
            AddObject(meshObject, meshObject.Attributes);
            return true;
        }

        // Replacing: the old object leaves, a copy holding the new geometry takes its id.
        private bool ReplaceGeometry(Guid id, GeometryBase geometry)
        {
            var old = _objects.FirstOrDefault(o => o.Id == id);
            if (old == null || geometry == null) return false;
            var replacement = old is CustomMeshObject && geometry is Mesh ? old.DuplicateFor(geometry) : (old.GetType() == typeof(RhinoObject) ? Wrap(geometry) : old.DuplicateFor(geometry));
            replacement.Id = id;
            replacement.Attributes = old.Attributes;
            replacement.Document = _doc;
            replacement.Selected = old.Selected;
            _objects[_objects.IndexOf(old)] = replacement;
            old.IsDeleted = true;
            _doc.Modified = true;
            _doc.RaiseReplace(old, replacement);
            return true;
        }
        public bool Replace(Guid objectId, GeometryBase geometry) => ReplaceGeometry(objectId, geometry?.Duplicate());
        public bool Replace(Guid objectId, Mesh mesh) => ReplaceGeometry(objectId, mesh?.DuplicateMesh());
        public bool Replace(Guid objectId, Curve curve) => ReplaceGeometry(objectId, curve?.DuplicateCurve());
        public bool Replace(Guid objectId, Polyline polyline) => ReplaceGeometry(objectId, new PolylineCurve(polyline));
        public bool Replace(Guid objectId, Rectangle3d rectangle) => ReplaceGeometry(objectId, new PolylineCurve(rectangle.ToPolyline()));
        public bool Replace(ObjRef objref, Mesh mesh) => Replace(objref.ObjectId, mesh);
        public bool Replace(ObjRef objref, Curve curve) => Replace(objref.ObjectId, curve);
        public bool Replace(ObjRef objref, GeometryBase geometry) => Replace(objref.ObjectId, geometry);
        /// <summary>Puts a new custom object in the place (and under the id) of the referenced one.</summary>
        public bool Replace(ObjRef objref, RhinoObject newObject)
        {
            var old = _objects.FirstOrDefault(o => o.Id == objref?.ObjectId);
            if (old == null || newObject == null || newObject == old) return false;
            newObject.Id = old.Id;
            newObject.Attributes = old.Attributes;
            newObject.Document = _doc;
            _objects[_objects.IndexOf(old)] = newObject;
            old.IsDeleted = true;
            _doc.Modified = true;
            newObject.RaiseAdd(_doc);
            _doc.RaiseReplace(old, newObject);
            return true;
        }

        /// <summary>Transforms an object in place (or a copy when deleteOriginal is false); returns the id of the result.</summary>
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            var o = _objects.FirstOrDefault(x => x.Id == objectId);
            return o == null ? Guid.Empty : Transform(o, xform, deleteOriginal);
        }
        public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal)
        {
            if (obj?.Geometry == null) return Guid.Empty;
            _doc.RaiseBeforeTransform(new[] { obj }, xform, !deleteOriginal);
            var g = obj.Geometry.Duplicate();
            g.Transform(xform);
            if (!deleteOriginal) return Add(g, obj.Attributes.Duplicate());
            if (!ReplaceGeometry(obj.Id, g)) return Guid.Empty;
            FindId(obj.Id)?.RaiseTransform(xform);
            return obj.Id;
        }
        public Guid Transform(ObjRef objref, Transform xform, bool deleteOriginal) => Transform(objref.ObjectId, xform, deleteOriginal);

        // Deleting.
        public bool Delete(Guid objectId, bool quiet)
        {
            var o = _objects.FirstOrDefault(x => x.Id == objectId);
            if (o == null) return false;
            _objects.Remove(o);
            _deleted.Add(o);
            o.IsDeleted = true;
            o.Selected = false;
            _doc.Modified = true;
            o.RaiseDelete(_doc);
            _doc.RaiseDelete(o);
            return true;
        }
        public bool Delete(RhinoObject obj, bool quiet) => obj != null && Delete(obj.Id, quiet);
        public bool Delete(ObjRef objref, bool quiet) => objref != null && Delete(objref.ObjectId, quiet);
        public int Delete(IEnumerable<Guid> objectIds, bool quiet) => objectIds.Count(id => Delete(id, quiet));
        public bool Undelete(RhinoObject obj)
        {
            if (obj == null || !_deleted.Remove(obj)) return false;
            obj.IsDeleted = false;
            _objects.Add(obj);
            obj.RaiseAdd(_doc);
            _doc.RaiseUndelete(obj);
            return true;
        }
        /// <summary>Removes an object for good, with no delete event.</summary>
        public bool Purge(RhinoObject rhinoObject) => rhinoObject != null && (_objects.Remove(rhinoObject) | _deleted.Remove(rhinoObject));
        public bool Purge(Guid objectId) => Purge(FindAny(objectId));

        // Attributes, visibility, locking.
        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
        {
            var o = _objects.FirstOrDefault(x => x.Id == objectId);
            if (o == null || newAttributes == null) return false;
            var old = o.Attributes.Duplicate();
            o.Attributes = newAttributes;
            o.Attributes.ObjectId = o.Id;
            _doc.Modified = true;
            _doc.RaiseModify(o, old, o.Attributes);
            return true;
        }
        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet) => obj != null && ModifyAttributes(obj.Id, newAttributes, quiet);
        public bool ModifyAttributes(ObjRef objref, ObjectAttributes newAttributes, bool quiet) => objref != null && ModifyAttributes(objref.ObjectId, newAttributes, quiet);
        private bool SetMode(Guid id, Action<ObjectAttributes> change)
        {
            var o = _objects.FirstOrDefault(x => x.Id == id);
            if (o == null) return false;
            var a = o.Attributes.Duplicate(); change(a);
            return ModifyAttributes(id, a, true);
        }
        public bool Hide(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, a => a.Mode = ObjectMode.Hidden);
        public bool Show(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, a => { a.Mode = ObjectMode.Normal; a.Visible = true; });
        public bool Lock(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, a => a.Mode = ObjectMode.Locked);
        public bool Unlock(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, a => a.Mode = ObjectMode.Normal);

        // Selection.
        public bool Select(Guid objectId) => Select(objectId, true);
        public bool Select(Guid objectId, bool select) => Select(objectId, select, true);
        public bool Select(Guid objectId, bool select, bool syncHighlight) => Select(objectId, select, syncHighlight, true);
        /// <summary>
        /// syncHighlight and persistentSelect are ignored in this stub, so no selection is marked
        /// persistent and UnselectAll treats every selection alike; in Rhino persistentSelect
        /// decides whether the selection is kept when UnselectAll is called with
        /// ignorePersistentSelections set to false.
        /// </summary>
        public bool Select(Guid objectId, bool select, bool syncHighlight, bool persistentSelect)
        {
            var o = _objects.FirstOrDefault(x => x.Id == objectId);
            if (o == null || (select && (o.IsHidden || o.IsLocked))) return false;
            if (o.Selected == select) return true;
            o.Selected = select;
            o.RaiseSelectionChanged();
            _doc.RaiseSelect(new[] { o }, select);
            return true;
        }
        public int Select(IEnumerable<Guid> objectIds) => objectIds.Count(id => Select(id, true));
        public int Select(IEnumerable<Guid> objectIds, bool select) => objectIds.Count(id => Select(id, select));
        public bool Select(ObjRef objref) => objref != null && Select(objref.ObjectId, true);
        public int UnselectAll() => UnselectAll(false);
        public int UnselectAll(bool ignorePersistentSelections)
        {
            var selected = _objects.Where(o => o.Selected).ToList();
            foreach (var o in selected) { o.Selected = false; o.RaiseSelectionChanged(); }
            if (selected.Count > 0) _doc.RaiseDeselectAll(selected.Count);
            return selected.Count;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public Guid AddCircle(Circle circle, ObjectAttributes attributes) => Add(new ArcCurve(circle), attributes);
    }
}
