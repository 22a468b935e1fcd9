// Compile-only stand-in for Rhino's Windows host assembly RhinoWindows: the drop target the plug-in derives
// from, and the namespaces it imports. Nothing here is ever driven: there are no Windows drag events.
using System.Drawing;
using System.Windows.Forms;
using Rhino.Display;

namespace RhinoWindows.Forms
{
    /// <summary>Receives drag and drop over Rhino's views.</summary>
    public abstract class RhinoDropTarget
    {
        public bool Enable { get; set; }
        public bool AllowDropOnRhinoView { get; set; }
        public bool DeselectAllOnDrag { get; set; }

        protected virtual bool SupportDataObject(DataObject data) => false;
        protected virtual DragDropEffects OnDragEnter(IWin32Window window, DataObject dataObject, Keys keyState, Point point) => DragDropEffects.None;
        protected virtual DragDropEffects OnDragOver(IWin32Window window, DataObject dataObject, Keys keyState, Point point) => DragDropEffects.None;
        protected virtual void OnDragLeave(IWin32Window pWnd) { }
        protected virtual bool OnDropOnRhinoView(RhinoView rhinoView, DataObject dataObject, DragDropEffects dropEffect, Point point) => false;

        /// <summary>The view under a screen point (none here: there are no windows).</summary>
        protected RhinoView RhinoViewFromDragPoint(IWin32Window window, Point screenPoint, ref Point viewPoint) => null;
    }
}

namespace RhinoWindows.Forms.Controls { internal static class NamespaceMarker { } }
namespace RhinoWindows.Controls { internal static class NamespaceMarker { } }
