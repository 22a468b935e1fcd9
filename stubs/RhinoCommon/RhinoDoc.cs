// Stand-in for Rhino's RhinoDoc (RhinoCommon Rhino): an in-memory document with its tables, undo records
// and the static document and object events, raised as Rhino raises them.
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
        public uint DocumentSerialNumber => Document?.RuntimeSerialNumber ?? 0;
    }
    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc doc, string fileName, bool merge, bool reference) : base(doc) { FileName = fileName; Merge = merge; Reference = reference; }
        public string FileName { get; }
        public bool Merge { get; }
        public bool Reference { get; }
    }
    public class DocumentSaveEventArgs : DocumentEventArgs
    {
        internal DocumentSaveEventArgs(RhinoDoc doc, string fileName, bool exportSelected) : base(doc) { FileName = fileName; ExportSelected = exportSelected; }
        public string FileName { get; }
        public bool ExportSelected { get; }
    }

    public class RhinoDoc
    {
        private static readonly List<RhinoDoc> Open = new List<RhinoDoc>();
        private static uint _nextSerial = 1;
        private uint _undoSerial;
        private readonly List<(string Description, EventHandler<CustomUndoEventArgs> Handler, object Tag)> _undo = new();

        private RhinoDoc(bool defaultLayer = true)
        {
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Views = new ViewTable(this);
            NamedViews = new NamedViewTable(this);
            Materials = new MaterialTable(this);
            Strings = new StringTable(this);
            Groups = new GroupTable(this);
            Lights = new LightTable(this);
            HatchPatterns = new HatchPatternTable(this);
            RenderMaterials = new Render.RenderMaterialTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            if (defaultLayer) Layers.Add(new Layer { Name = "Default" });
        }

        public static RhinoDoc ActiveDoc { get; set; }
        public static RhinoDoc[] OpenDocuments() => Open.ToArray();
        public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber) => Open.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);

        /// <summary>A new empty document, which becomes the active one (NewDocument is raised).</summary>
        public static RhinoDoc Create(string modelTemplateFileName)
        {
            // The template file name is ignored here and the document starts with only the
            // "Default" layer, while Rhino builds the new document from the given template.
            var doc = new RhinoDoc();
            Open.Add(doc);
            ActiveDoc = doc;
            NewDocument?.Invoke(null, new DocumentEventArgs(doc));
            return doc;
        }
        public static RhinoDoc CreateHeadless(string modelTemplateFileName)
        {
            var doc = new RhinoDoc();
            Open.Add(doc);
            return doc;
        }

        public uint RuntimeSerialNumber { get; } = _nextSerial++;
        public string Path { get; internal set; }
        public string Name => Path == null ? null : System.IO.Path.GetFileName(Path);
        public bool Modified { get; set; }
        public bool IsClosing { get; private set; }
        public bool IsOpening { get; internal set; }
        /// <summary>
        /// Both are fixed at false in this stub, while Rhino reports true while a document is being
        /// created or initialised.
        /// </summary>
        public bool IsCreating => false;
        public bool IsInitializing => false;
        /// <summary>
        /// Headless-ness is worked out each time from the open list and the active document, so a
        /// document made by Create reports itself headless once another document becomes active; in
        /// Rhino a document is headless or not from its creation.
        /// </summary>
        public bool IsHeadless => !Open.Contains(this) || ActiveDoc != this;
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Meters;
        public UnitSystem PageUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = RhinoMath.DefaultAngleTolerance;
        public double ModelAngleToleranceDegrees => RhinoMath.ToDegrees(ModelAngleToleranceRadians);

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public ViewTable Views { get; }
        public NamedViewTable NamedViews { get; }
        public MaterialTable Materials { get; }
        public StringTable Strings { get; }
        public GroupTable Groups { get; }
        public LightTable Lights { get; }
        public HatchPatternTable HatchPatterns { get; }
        public Render.RenderMaterialTable RenderMaterials { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }

        public ObjectAttributes CreateDefaultAttributes() => new ObjectAttributes { LayerIndex = Layers.CurrentLayerIndex };

        // Undo: records group the custom undo events added while they are open; Undo() runs the last record's.
        public uint BeginUndoRecord(string description) => ++_undoSerial;
        /// <summary>
        /// This stub returns true for any serial and keeps no grouping, so Undo pops only the last
        /// custom event, whereas in Rhino an undo record bundles every change made between
        /// BeginUndoRecord and EndUndoRecord and is undone as a whole.
        /// </summary>
        public bool EndUndoRecord(uint undoRecordSerialNumber) => true;
        public bool UndoRecordingEnabled { get; set; } = true;
        public bool AddCustomUndoEvent(string description, EventHandler<CustomUndoEventArgs> undoHandler) => AddCustomUndoEvent(description, undoHandler, null);
        public bool AddCustomUndoEvent(string description, EventHandler<CustomUndoEventArgs> undoHandler, object tag)
        {
            if (undoHandler == null) return false;
            _undo.Add((description, undoHandler, tag));
            return true;
        }
        /// <summary>Runs the handler of the last custom undo event.</summary>
        public bool Undo()
        {
            if (_undo.Count == 0) return false;
            var (description, handler, tag) = _undo[^1];
            _undo.RemoveAt(_undo.Count - 1);
            handler(this, new CustomUndoEventArgs(this, description, tag, Command.ActiveCommandId));
            return true;
        }

        /// <summary>Reads a model file into the document; only formats with a registered reader are known here.</summary>
        public bool Import(string filePath) => FileIO.File3dm.ImportInto(this, filePath);

        /// <summary>Closes the document: CloseDocument is raised, its objects go, and it is no longer active.</summary>
        public void Dispose()
        {
            IsClosing = true;
            CloseDocument?.Invoke(null, new DocumentEventArgs(this));
            Open.Remove(this);
            if (ActiveDoc == this) ActiveDoc = Open.LastOrDefault();
        }

        // Document events.
        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<DocumentOpenEventArgs> BeginOpenDocument;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<DocumentSaveEventArgs> BeginSaveDocument;
        public static event EventHandler<DocumentSaveEventArgs> EndSaveDocument;
        public static event EventHandler<DocumentEventArgs> CloseDocument;
        public static event EventHandler<DocumentEventArgs> ActiveDocumentChanged;
        // Object events.
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<RhinoTransformObjectsEventArgs> BeforeTransformObjects;
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;

        internal void RaiseAdd(RhinoObject o) => AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
        internal void RaiseDelete(RhinoObject o) => DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
        internal void RaiseUndelete(RhinoObject o) => UndeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
        internal void RaiseReplace(RhinoObject oldObject, RhinoObject newObject) => ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(this, oldObject, newObject));
        internal void RaiseSelect(RhinoObject[] objects, bool selected)
        {
            var e = new RhinoObjectSelectionEventArgs(this, objects, selected);
            (selected ? SelectObjects : DeselectObjects)?.Invoke(this, e);
        }
        internal void RaiseDeselectAll(int count) => DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs(this, count));
        internal void RaiseModify(RhinoObject o, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
            => ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs(this, o, oldAttributes, newAttributes));
        internal void RaiseBeforeTransform(RhinoObject[] objects, Transform xform, bool copies)
            => BeforeTransformObjects?.Invoke(this, new RhinoTransformObjectsEventArgs(objects, xform, copies));
        internal void RaiseLayer(LayerTableEventType type, int index, Layer oldState, Layer newState)
            => LayerTableEvent?.Invoke(this, new LayerTableEventArgs(this, type, index, oldState, newState));

        /// <summary>Opens a file written by <see cref="SaveAs"/> into a new active document (its layers are the file's), as Rhino's Open does.</summary>
        public static RhinoDoc Open3dm(string path)
        {
            var doc = new RhinoDoc(defaultLayer: false) { Path = path };
            Open.Add(doc);
            ActiveDoc = doc;
            ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs(doc));
            var e = new DocumentOpenEventArgs(doc, path, false, false);
            doc.IsOpening = true;
            BeginOpenDocument?.Invoke(null, e);
            FileIO.File3dm.Read(doc, path);
            doc.IsOpening = false;
            EndOpenDocument?.Invoke(null, e);
            return doc;
        }

        /// <summary>Writes the document and every loaded plug-in's document data, raising the save events.</summary>
        public bool SaveAs(string path)
        {
            var e = new DocumentSaveEventArgs(this, path, false);
            BeginSaveDocument?.Invoke(null, e);
            FileIO.File3dm.Write(this, path);
            Path = path;
            Modified = false;
            EndSaveDocument?.Invoke(null, e);
            // Always returns true in this stub: if File3dm.Write throws, the exception reaches the
            // caller and EndSaveDocument is not raised, whereas Rhino's SaveAs reports a failed
            // save by returning false.
            return true;
        }
    }
}
