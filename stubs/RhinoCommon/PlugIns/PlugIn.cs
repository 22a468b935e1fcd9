// Stand-in for Rhino's plug-in base class (RhinoCommon Rhino.PlugIns): the host (Rhino.Runtime.StandInHost)
// creates the plug-in, calls OnLoad, and calls its document read/write and shutdown hooks.
using Rhino.FileIO;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { ErrorShowDialog = 0, Success = 1, ErrorNoDialog = 2 }
    public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2, WhenNeededIgnoreDockingBars = 6, WhenNeededOrOptionsDialog = 10, WhenNeededOrTabbedDockBar = 18 }

    public abstract class PlugIn
    {
        private readonly List<Commands.Command> _commands = new List<Commands.Command>();
        private PersistentSettings _settings;

        public Guid Id => GetType().Assembly.GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), false)
            is [System.Runtime.InteropServices.GuidAttribute g, ..] ? new Guid(g.Value) : GetType().GUID;
        public string Name => GetType().Assembly.GetName().Name;
        public string Version => GetType().Assembly.GetName().Version?.ToString();
        public System.Reflection.Assembly Assembly => GetType().Assembly;
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        public PersistentSettings Settings => _settings ??= new PersistentSettings();
        public Commands.Command[] GetCommands() => _commands.ToArray();
        internal void AddCommand(Commands.Command command) { command.PlugIn = this; _commands.Add(command); }

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }
        protected virtual bool ShouldCallWriteDocument(FileWriteOptions options) => false;
        protected virtual void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) { }
        protected virtual void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) { }
        protected virtual void SaveSettings() { }

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
        internal void Shutdown() => OnShutdown();
        internal bool CallsWrite(FileWriteOptions o) => ShouldCallWriteDocument(o);
        internal void Write(RhinoDoc doc, BinaryArchiveWriter a, FileWriteOptions o) => WriteDocument(doc, a, o);
        internal void Read(RhinoDoc doc, BinaryArchiveReader a, FileReadOptions o) => ReadDocument(doc, a, o);

        public static PlugIn Find(Guid pluginId) => Runtime.StandInHost.PlugIns.FirstOrDefault(p => p.Id == pluginId);
        public static Guid IdFromName(string pluginName) => Runtime.StandInHost.PlugIns.FirstOrDefault(p => p.Name == pluginName)?.Id ?? Guid.Empty;
    }

    /// <summary>A plug-in's saved settings (kept for the session).</summary>
    public class PersistentSettings
    {
        /// <summary>
        /// Values live only in this in-memory dictionary and are lost when the session ends, unlike
        /// Rhino, which saves plug-in settings between sessions.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public void SetString(string key, string value) => _values[key] = value;
        public string GetString(string key, string defaultValue) => _values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public void SetBool(string key, bool value) => _values[key] = value;
        public bool GetBool(string key, bool defaultValue) => _values.TryGetValue(key, out var v) && v is bool b ? b : defaultValue;
        public void SetInteger(string key, int value) => _values[key] = value;
        public int GetInteger(string key, int defaultValue) => _values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public void SetDouble(string key, double value) => _values[key] = value;
        public double GetDouble(string key, double defaultValue) => _values.TryGetValue(key, out var v) && v is double d ? d : defaultValue;
        public bool TryGetString(string key, out string value) { value = GetString(key, null); return value != null; }
    }
}
