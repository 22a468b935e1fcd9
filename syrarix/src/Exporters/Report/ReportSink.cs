/*
 * Picks the drawing target for report output at the moment it is asked. ReportSink.Current reads
 * the IDML and raster contexts that are active and wraps whichever are present in a MulticastSink.
 * Each drawing call is then replayed on each of them in turn.
 */
namespace syrarix.Exporters.Report;

using System.Drawing;
using Rhino.Geometry;
using SyrarixIdml = syrarix.Exporters.Report.Idml;

/// <summary>
/// Resolves the IReportSink in scope for the current export, forwarding to the IDML
/// and raster contexts that are open. Returns null when neither is open.
/// </summary>
internal static class ReportSink
{
    public static IReportSink? Current
    {
        get
        {
            // Both contexts are read on every get, so each access builds a new MulticastSink that
            // reflects what is open at that moment.
            var idml = SyrarixIdml.IdmlContext.Current;
            var raster = ReportRasterContext.Current;
            // With no context open, callers get null and have to check for it before drawing.
            if (idml == null && raster == null) return null;
            // The IDML context is passed first, so it receives each call before the raster
            // context; a null argument is dropped by the constructor.
            return new MulticastSink(idml, raster);
        }
    }
}

/// <summary>
/// Fan-out sink that forwards every IReportSink call to each non-null underlying sink.
/// </summary>
internal sealed class MulticastSink : IReportSink
{
    private readonly IReportSink[] _targets;
    public MulticastSink(params IReportSink?[] targets)
        => _targets = targets.Where(t => t != null).Cast<IReportSink>().ToArray();

    public void AddText(Point3d worldPt, string text, double textHeightMm, int rhinoJustification,
                        string fontName, double textWidthMm, Color color, double rotationDegrees = 0)
    { foreach (var t in _targets) t.AddText(worldPt, text, textHeightMm, rhinoJustification, fontName, textWidthMm, color, rotationDegrees); }
    public void AddImage(Point3d worldPt, string sourceBitmapPath, double widthMm, double heightMm)
    { foreach (var t in _targets) t.AddImage(worldPt, sourceBitmapPath, widthMm, heightMm); }
    public void AddFilledRectangle(Point3d worldPt, double widthMm, double heightMm, Color fill)
    { foreach (var t in _targets) t.AddFilledRectangle(worldPt, widthMm, heightMm, fill); }
    public void AddFilledRoundedRectangle(Point3d worldPt, double widthMm, double heightMm, double cornerRadiusMm,
                                          bool roundTL, bool roundTR, bool roundBR, bool roundBL, Color fill)
    { foreach (var t in _targets) t.AddFilledRoundedRectangle(worldPt, widthMm, heightMm, cornerRadiusMm, roundTL, roundTR, roundBR, roundBL, fill); }
    public void AddOutlinedRectangle(Point3d worldPt, double widthMm, double heightMm, Color stroke)
    { foreach (var t in _targets) t.AddOutlinedRectangle(worldPt, widthMm, heightMm, stroke); }
    public void AddLine(Point3d worldStart, Point3d worldEnd, Color color, double strokeWeightMm)
    { foreach (var t in _targets) t.AddLine(worldStart, worldEnd, color, strokeWeightMm); }
    public void AddCircle(Point3d worldPt, double radiusMm, Color color)
    { foreach (var t in _targets) t.AddCircle(worldPt, radiusMm, color); }
    public void AddFilledRing(Point3d worldPt, double outerRadiusMm, double innerRadiusMm, Color color)
    { foreach (var t in _targets) t.AddFilledRing(worldPt, outerRadiusMm, innerRadiusMm, color); }
    public void AddFilledQuarterRing(Point3d worldPt, double radiusMm, double thicknessMm,
                                     double startDeg, double endDeg, Color color)
    { foreach (var t in _targets) t.AddFilledQuarterRing(worldPt, radiusMm, thicknessMm, startDeg, endDeg, color); }
    public void AddNorthIcon(Point3d worldPt, double radiusMm, double angleDeg, Color color)
    { foreach (var t in _targets) t.AddNorthIcon(worldPt, radiusMm, angleDeg, color); }
    public void AddClockIcon(Point3d worldPt, double radiusMm, double hourAngleDeg, double minuteAngleDeg, Color color)
    { foreach (var t in _targets) t.AddClockIcon(worldPt, radiusMm, hourAngleDeg, minuteAngleDeg, color); }
}
