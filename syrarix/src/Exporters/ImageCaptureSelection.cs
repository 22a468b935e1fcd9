using System.Drawing;
using Rhino.Display;

namespace syrarix.Exporters;

/// <summary>
/// The view chosen for an export together with its viewport size at selection time.
/// </summary>
internal sealed class ImageCaptureSelection
{
    /// <summary>
    /// The viewport size is read once here, so later resolution and overlay-scale math uses the
    /// size at selection time even if the view is resized before export.
    /// </summary>
    internal ImageCaptureSelection(RhinoView view)
    {
        View = view;
        ViewportSize = view.ActiveViewport.Size;
    }

    internal RhinoView View { get; }

    internal Size ViewportSize { get; }
}
