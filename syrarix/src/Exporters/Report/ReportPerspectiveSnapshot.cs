/*
 * Captures a viewport's camera as JSON plus a display-mode id, and later lends that camera to a
 * live view. FromView and FromCamera build a snapshot and return null when there is no valid
 * camera. ApplyTo parses the JSON back through ToCamera and hands back a scope whose disposal
 * restores the view's previous camera and display mode.
 */
namespace syrarix.Exporters.Report;

using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;

/// <summary>
/// Serializable description of one report camera and its display mode.
/// </summary>
internal sealed record ReportPerspectiveSnapshot(string CameraJson, Guid DisplayModeId)
{
    internal static ReportPerspectiveSnapshot? FromView(RhinoView? view)
    {
        var viewport = view?.ActiveViewport;
        // A view without an active viewport gives no snapshot. A viewport with no display mode
        // stores the empty Guid as its mode id.
        return viewport is null ? null
            : FromCamera(new ViewportInfo(viewport), viewport.DisplayMode?.Id ?? Guid.Empty);
    }

    internal static ReportPerspectiveSnapshot? FromCamera(ViewportInfo? camera, Guid displayModeId)
    {
        if (camera is null || !camera.IsValidCamera) return null;
        var json = camera.ToJSON(new SerializationOptions());
        return string.IsNullOrEmpty(json) ? null : new(json, displayModeId);
    }

    internal ViewportInfo? ToCamera()
    {
        try
        {
            // A parse exception, or JSON that becomes something other than a valid ViewportInfo,
            // gives null instead of throwing.
            return Rhino.Runtime.CommonObject.FromJSON(CameraJson) is ViewportInfo camera && camera.IsValidCamera
                ? camera : null;
        }
        catch { return null; }
    }

    internal IDisposable ApplyTo(RhinoView? host)
    {
        var viewport = host?.ActiveViewport;
        var camera = ToCamera();
        // Callers always get something disposable, so a using block works even when there is
        // nothing to apply.
        if (viewport is null || camera is null) return NoScope.Instance;

        // An id that matches no registered mode falls back to Shaded; if that lookup is null too,
        // the viewport keeps its current mode.
        var mode = DisplayModeDescription.GetDisplayMode(DisplayModeId)
            ?? DisplayModeDescription.GetDisplayMode(DisplayModeDescription.ShadedId);
        return new BorrowedViewport(host!, viewport, camera, mode);
    }

    /// <summary>
    /// Applies a camera and display mode to a view's active viewport, then restores
    /// the original camera and display mode and redraws on disposal.
    /// </summary>
    private sealed class BorrowedViewport : IDisposable
    {
        private readonly RhinoView _host;
        private readonly RhinoViewport _viewport;
        private readonly DisplayModeDescription? _originalMode;
        private readonly ViewportInfo _originalCamera;
        private bool _disposed;

        internal BorrowedViewport(RhinoView host, RhinoViewport viewport,
                                  ViewportInfo camera, DisplayModeDescription? mode)
        {
            _host = host;
            _viewport = viewport;
            // The current mode and camera are copied before anything changes, so Dispose has the
            // state to put back.
            _originalMode = viewport.DisplayMode;
            _originalCamera = new(viewport);
            viewport.SetViewProjection(camera, true);
            if (mode is not null) viewport.DisplayMode = mode;
            host.Redraw();
        }

        public void Dispose()
        {
            // A second Dispose does nothing. Each restore step has its own try, so one failing
            // step does not stop the rest.
            if (_disposed) return;
            _disposed = true;
            try { if (_originalMode is not null) _viewport.DisplayMode = _originalMode; } catch { }
            try { _viewport.SetViewProjection(_originalCamera, true); } catch { }
            try { _host.Redraw(); } catch { }
        }
    }

    private sealed class NoScope : IDisposable
    {
        internal static readonly NoScope Instance = new();
        public void Dispose() { }
    }
}
