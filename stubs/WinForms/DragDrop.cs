// Stand-in for the System.Windows.Forms drag-and-drop types that the plug-in's drop target names in its
// overrides (data object, window handle, key state, drop effect), so the target's type loads where the
// Windows desktop runtime is not installed. No drag ever happens here: the types have no members.

namespace System.Windows.Forms
{
    public class DataObject { }

    public interface IWin32Window { }

    public enum Keys { None = 0 }

    public enum DragDropEffects { None = 0 }
}
