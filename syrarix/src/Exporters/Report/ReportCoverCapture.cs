using System.Drawing;
using System.IO;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace syrarix.Exporters.Report;

/// <summary>
/// Captures the cover sources of a report: the neutral scene and the analysis layers, seen
/// through the report's camera framed to the analysed area.
/// </summary>
internal sealed class ReportCoverCapture
{
    /// <summary>Cover captures are wide: the front panorama is 297 by 105 mm.</summary>
    private static readonly Size CoverCaptureSize = new(2970, 1050);

    private RhinoView? _camera;

    /// <summary>The captures go through views of the document; the page's screen location plays no part.</summary>
    internal ReportCoverCapture(RhinoDoc doc, System.Drawing.Point pageLocation)
    {
    }

    /// <summary>The view whose camera the cover captures use.</summary>
    internal void UseCamera(RhinoView view) => _camera = view;

    /// <summary>The scene without analysis colours, framed to the bounds; empty when nothing was captured.</summary>
    internal string CaptureNeutral(BoundingBox bounds, bool watermark) =>
        _camera == null ? string.Empty
            : Capture(_camera, bounds, () => ReportHelpers.ReportCaptureViewportToFile(_camera, CoverCaptureSize, watermark));

    /// <summary>
    /// Runs the capture with the view framed to the bounds, then puts the view's camera back.
    /// A parallel (Top) view keeps its own framing.
    /// </summary>
    internal string Capture(RhinoView view, BoundingBox bounds, Func<string> capture)
    {
        var viewport = view.ActiveViewport;
        if (!bounds.IsValid || viewport.IsParallelProjection)
            return capture();
        using var saved = new ViewportInfo(viewport);
        viewport.ZoomBoundingBox(bounds);
        view.Redraw();
        try
        {
            return capture();
        }
        finally
        {
            viewport.SetViewProjection(saved, true);
            view.Redraw();
        }
    }

    /// <summary>
    /// The three cover sources: the first analysis capture in chapter order for the perspective
    /// panorama, the next two for the closing squares; the neutral and Top captures stand in for
    /// any that are missing.
    /// </summary>
    internal static (string Perspective, string PlaneCamera, string PlaneObject) SelectSources(
        IReadOnlyDictionary<ReportCoverChapter, List<string>> captures, IReadOnlyList<string> fallbacks)
    {
        var sources = Enum.GetValues<ReportCoverChapter>()
            .SelectMany(chapter => captures.TryGetValue(chapter, out var paths) ? paths : [])
            .Concat(fallbacks)
            .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            .Distinct()
            .ToList();
        string Pick(int index) => sources.Count == 0 ? null : sources[Math.Min(index, sources.Count - 1)];
        return (Pick(0), Pick(1), Pick(2));
    }
}
