// Compile-only stand-in for Eto's WPF platform assembly Eto.Wpf: the floating form handler the plug-in looks
// for on a WPF window, and the namespaces it imports. No WPF platform runs here.
namespace Eto.Wpf.Forms
{
    /// <summary>The WPF handler behind an Eto FloatingForm.</summary>
    public class FloatingFormHandler
    {
        public global::Eto.Widget Widget { get; set; }
    }
}

namespace Eto.Wpf.Forms.Menu { internal static class NamespaceMarker { } }
namespace Eto.Wpf.Forms.Controls { internal static class NamespaceMarker { } }
