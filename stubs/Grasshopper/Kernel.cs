// Stand-in for Grasshopper's component kernel (Grasshopper.Kernel): components with their input and output
// parameters, runtime messages, context menu helpers and the document that holds and solves them. There is
// no canvas: a component is solved by its document (NewSolution, ScheduleSolution) or by ComputeData.
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using GH_IO.Serialization;
using Rhino;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item = 0, list = 1, tree = 2 }
    public enum GH_RuntimeMessageLevel { Blank = 0, Remark = 1, Warning = 2, Error = 3 }
    public enum GH_DocumentContext { None = 0, Loaded = 1, Unloaded = 2, Open = 3, Close = 4, Lock = 5, Unlock = 6, Unfocus = 7 }
    public enum GH_SolutionPhase { Blank = 0, Collecting = 1, Collected = 2, Computing = 3, Computed = 4, Failed = 5 }
    public enum GH_Exposure { hidden = -1, primary = 2, secondary = 4, tertiary = 8 }

    /// <summary>A component's data for one solution.</summary>
    public interface IGH_DataAccess
    {
        /// <summary>
        /// This stub has no GetData members, so SolveInstance can't read inputs. Iteration is fixed
        /// at 0 because SolveInstance runs once per solution, whereas Grasshopper calls it once per
        /// iteration over the input data.
        /// </summary>
        int Iteration { get; }
        bool SetDataList(int paramIndex, IEnumerable data);
        bool SetData(int paramIndex, object data);
    }

    /// <summary>The data a parameter holds after a solution.</summary>
    public class GH_VolatileData
    {
        /// <summary>
        /// A flat list with no branches or paths, unlike Grasshopper's data tree.
        /// </summary>
        internal readonly List<object> Items = new List<object>();
        public int DataCount => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public IEnumerable<object> AllData(bool skipNulls) => skipNulls ? Items.Where(i => i != null) : Items;
    }

    public class GH_Param
    {
        internal GH_Param(string name, string nickName, string description, GH_ParamAccess access, Type dataType)
        { Name = name; NickName = nickName; Description = description; Access = access; DataType = dataType; }
        public string Name { get; }
        public string NickName { get; }
        public string Description { get; }
        public GH_ParamAccess Access { get; }
        public Type DataType { get; }
        public bool Optional { get; set; }
        /// <summary>
        /// Only output parameters get data, through DataAccess. Inputs have no sources here and
        /// stay empty.
        /// </summary>
        public GH_VolatileData VolatileData { get; } = new GH_VolatileData();
    }

    public abstract class GH_ParamManager
    {
        internal readonly List<GH_Param> Items = new List<GH_Param>();
        internal int Add(string name, string nickName, string description, GH_ParamAccess access, Type type)
        {
            Items.Add(new GH_Param(name, nickName, description, access, type));
            return Items.Count - 1;
        }
        public int ParamCount => Items.Count;
        public GH_Param this[int index] => Items[index];
        public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, typeof(Rhino.Geometry.Point3d));
        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, typeof(double));
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, typeof(int));
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, typeof(string));
        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, typeof(bool));
        public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, typeof(object));
    }
    public class GH_InputParamManager : GH_ParamManager { }
    public class GH_OutputParamManager : GH_ParamManager { }

    /// <summary>A component's parameters.</summary>
    public class GH_ComponentParamServer
    {
        internal readonly GH_InputParamManager InputManager = new GH_InputParamManager();
        internal readonly GH_OutputParamManager OutputManager = new GH_OutputParamManager();
        public IList<GH_Param> Input => InputManager.Items;
        public IList<GH_Param> Output => OutputManager.Items;
    }

    public abstract class GH_DocumentObject
    {
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        { Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory; }
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public Guid InstanceGuid { get; internal set; } = Guid.NewGuid();
        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;
        internal GH_Document Document;

        public GH_Document OnPingDocument() => Document;
        public virtual void AddedToDocument(GH_Document document) { }
        public virtual void RemovedFromDocument(GH_Document document) { }
        public virtual void DocumentContextChanged(GH_Document document, GH_DocumentContext context) { }
        public virtual bool Write(GH_IWriter writer) { writer.SetGuid("InstanceGuid", InstanceGuid); writer.SetString("Name", Name); writer.SetString("NickName", NickName); return true; }
        public virtual bool Read(GH_IReader reader)
        {
            var id = Guid.Empty;
            if (reader.TryGetGuid("InstanceGuid", ref id)) InstanceGuid = id;
            string nick = null;
            if (reader.TryGetString("NickName", ref nick)) NickName = nick;
            return true;
        }
        /// <summary>Records an undo step with this object's current state (kept by the document).</summary>
        public void RecordUndoEvent(string undoName) => Document?.RecordUndo(undoName, this);

        // Context menu helpers.
        protected virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }
        public static ToolStripSeparator Menu_AppendSeparator(ToolStrip menu)
        {
            var s = new ToolStripSeparator();
            menu.Items.Add(s);
            return s;
        }
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text) => Menu_AppendItem(menu, text, null, true);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click) => Menu_AppendItem(menu, text, click, true);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled };
            if (click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject
    {
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new List<(GH_RuntimeMessageLevel, string)>();
        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }
        public GH_SolutionPhase Phase { get; protected set; } = GH_SolutionPhase.Blank;
        public bool Locked { get; set; }
        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => _messages.Add((level, text));
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) => _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();
        public GH_RuntimeMessageLevel RuntimeMessageLevel => _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.Level);
        public void ClearRuntimeMessages() => _messages.Clear();

        /// <summary>Marks the object for a new solution; with recompute its document solves at once.</summary>
        public virtual void ExpireSolution(bool recompute)
        {
            // Only this object is expired. There are no wires, so no downstream objects are
            // expired as Grasshopper would do.
            Phase = GH_SolutionPhase.Blank;
            if (recompute) Document?.NewSolution(false);
        }
        public abstract void ComputeData();
    }

    public abstract class GH_Component : GH_ActiveObject
    {
        private bool _registered;
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public GH_ComponentParamServer Params
        {
            get
            {
                // Parameters are registered on the first read of Params, not when the component is
                // constructed as in Grasshopper, so the Register methods run on first use.
                if (!_registered)
                {
                    _registered = true;
                    RegisterInputParams(_params.InputManager);
                    RegisterOutputParams(_params.OutputManager);
                }
                return _params;
            }
        }
        private readonly GH_ComponentParamServer _params = new GH_ComponentParamServer();

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }
        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }
        protected override void AppendAdditionalMenuItems(ToolStripDropDown menu) => AppendAdditionalComponentMenuItems(menu);

        /// <summary>The component's context menu, as the canvas would show it on a right click.</summary>
        public ToolStripDropDown BuildContextMenu()
        {
            // The menu holds only the component's own items. Grasshopper's menu also has its
            // standard items ahead of these.
            var menu = new ToolStripDropDownMenu();
            AppendAdditionalMenuItems(menu);
            return menu;
        }

        /// <summary>Solves the component once: messages and output data are cleared, then SolveInstance runs.</summary>
        public override void ComputeData()
        {
            var server = Params;
            ClearRuntimeMessages();
            foreach (var p in server.Output) p.VolatileData.Items.Clear();
            Phase = GH_SolutionPhase.Computing;
            try
            {
                BeforeSolveInstance();
                SolveInstance(new DataAccess(server));
                AfterSolveInstance();
                Phase = GH_SolutionPhase.Computed;
            }
            catch (Exception e)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception: " + e.Message);
                Phase = GH_SolutionPhase.Failed;
            }
        }

        private sealed class DataAccess : IGH_DataAccess
        {
            private readonly GH_ComponentParamServer _server;
            public DataAccess(GH_ComponentParamServer server) { _server = server; }
            public int Iteration => 0;
            public bool SetDataList(int paramIndex, IEnumerable data)
            {
                if (paramIndex < 0 || paramIndex >= _server.Output.Count) return false;
                var items = _server.Output[paramIndex].VolatileData.Items;
                items.Clear();
                if (data != null) foreach (var d in data) items.Add(d);
                return true;
            }
            public bool SetData(int paramIndex, object data) => SetDataList(paramIndex, new[] { data });
        }
    }

    /// <summary>A Grasshopper definition: its objects, solved together.</summary>
    public class GH_Document
    {
        private readonly List<GH_DocumentObject> _objects = new List<GH_DocumentObject>();
        private readonly List<(string Name, GH_DocumentObject Object)> _undo = new List<(string, GH_DocumentObject)>();
        public delegate void GH_ScheduleDelegate(GH_Document doc);

        public IList<GH_DocumentObject> Objects => _objects.AsReadOnly();
        public bool Enabled { get; set; } = true;
        public int SolutionCount { get; private set; }
        public IReadOnlyList<string> UndoNames => _undo.Select(u => u.Name).ToList();

        public bool AddObject(GH_DocumentObject docObject, bool update)
        {
            if (docObject == null || _objects.Contains(docObject)) return false;
            _objects.Add(docObject);
            docObject.Document = this;
            docObject.AddedToDocument(this);
            if (update) NewSolution(false);
            return true;
        }
        public bool RemoveObject(GH_DocumentObject docObject, bool update)
        {
            // The update argument is ignored, so removing an object never starts a new solution.
            if (!_objects.Remove(docObject)) return false;
            docObject.RemovedFromDocument(this);
            docObject.Document = null;
            return true;
        }
        /// <summary>Tells every object the document's context changed (loaded, opened, closed, ...).</summary>
        public void SetContext(GH_DocumentContext context)
        {
            foreach (var o in _objects.ToList()) o.DocumentContextChanged(this, context);
        }

        /// <summary>Solves the expired objects (all of them when expireAllObjects).</summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (!Enabled) return;
            SolutionCount++;
            // Objects are solved in the order they were added. Nothing upstream is solved first,
            // because nothing is wired.
            foreach (var o in _objects.OfType<GH_ActiveObject>().ToList())
                if ((expireAllObjects || o.Phase == GH_SolutionPhase.Blank) && !o.Locked) o.ComputeData();
        }

        /// <summary>Runs the callback on Rhino's UI thread after the delay, then solves the document.</summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            System.Threading.Timer timer = null;
            timer = new System.Threading.Timer(_ =>
            {
                timer.Dispose();
                RhinoApp.InvokeOnUiThread(() => { callback?.Invoke(this); NewSolution(false); });
            }, null, Math.Max(0, delay), Timeout.Infinite);
        }

        /// <summary>
        /// Only the name and the object are kept, with no snapshot of its state, so unlike
        /// Grasshopper's undo server nothing here can be undone.
        /// </summary>
        internal void RecordUndo(string name, GH_DocumentObject obj) => _undo.Add((name, obj));
    }

    /// <summary>What a Grasshopper assembly says about itself.</summary>
    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => GetType().Assembly.GetName().Name;
        public virtual Bitmap Icon => null;
        public virtual string Description => "";
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => "";
        public virtual string AuthorContact => "";
        public virtual string Version => GetType().Assembly.GetName().Version?.ToString();
    }
}
