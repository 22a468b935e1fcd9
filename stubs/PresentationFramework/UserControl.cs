// Runtime stand-in for WPF's PresentationFramework on a system without WPF (Linux), loaded only by the
// programs that host the plug-in here (example/, the tests). The plug-in's panel derives from
// UserControl; with this base class present the panel's static members that commands and the scene
// code call (context switch, edit panel refresh) run, while nothing of WPF is ever created or drawn.
// The file dialog the report manager's command handler names is here too; shown, it answers as cancelled.
[assembly: System.Reflection.AssemblyVersion("10.0.0.0")]

namespace System.Windows.Controls
{
    public class UserControl
    {
    }
}

namespace Microsoft.Win32
{
    public abstract class CommonDialog
    {
        public bool? ShowDialog() => false;
    }
    public abstract class CommonItemDialog : CommonDialog
    {
        public string Title { get; set; }
    }
    public abstract class FileDialog : CommonItemDialog
    {
        public string Filter { get; set; }
        public string FileName { get; set; }
    }
    public sealed class SaveFileDialog : FileDialog
    {
    }
}
