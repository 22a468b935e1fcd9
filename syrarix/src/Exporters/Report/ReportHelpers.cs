using System.Drawing;
using System.IO;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using SkiaSharp;
using syrarix.Data;

namespace syrarix.Exporters.Report;

/// <summary>
/// The report members the chapters and the export call besides the layout primitives of
/// Reports/ReportHelpers.cs: measured text, icons, generated strips and viewport clones.
/// </summary>
internal static partial class ReportHelpers
{
    /// <summary>Start hour and length in hours of the analysed window on each key event.</summary>
    public static (int, int) VernalEquinoxHours => (8, 8);
    public static (int, int) SummerSolsticeHours => (6, 12);
    public static (int, int) WinterSolsticeHours => (9, 6);

    /// <summary>Captures are watermarked while nobody is signed in.</summary>
    public static bool ShouldWatermarkExport() => !SyrarixData.AuthService.IsLoggedIn.Active;

    /// <summary>Adds the text and returns the height of its wrapped block: every line but the last
    /// at full leading, the last at its cap height.</summary>
    public static double ReportAddTextEntityGetHeight(RhinoDoc doc, string text, Point3d position, double textHeight,
        ObjectAttributes attributes, TextJustification textJust = TextJustification.TopLeft, string fontFace = "Arial",
        double wrapWidth = 0, double wrapHeightTwoLines = 0)
    {
        ReportAddTextEntity(doc, text, position, textHeight, attributes, textJust, fontFace, wrapWidth, wrapHeightTwoLines);
        int lines = ReportText.LineCount(text, textHeight, fontFace, wrapWidth);
        return (lines - 1) * textHeight * ReportTypography.LeadingFactor + textHeight;
    }

    /// <summary>Adds the text and returns the width of its widest line.</summary>
    public static double ReportAddTextEntityGetWidth(RhinoDoc doc, string text, Point3d position, double textHeight,
        ObjectAttributes attributes, TextJustification textJust = TextJustification.TopLeft, string fontFace = "Arial")
    {
        ReportAddTextEntity(doc, text, position, textHeight, attributes, textJust, fontFace);
        return ReportTypography.Lines(text, textHeight, fontFace, 0).Max(line => ReportText.Width(line, textHeight, fontFace));
    }

    /// <summary>A filled rectangle growing down and right from its top-left corner.</summary>
    public static void ReportDrawFilledRectangle(RhinoDoc doc, Point3d targetPosition, double width, double height, Color color, int displayOrder = 0)
    {
        ReportSink.Current?.AddFilledRectangle(targetPosition, width, height, color);
        if (ReportRasterContext.Current != null)
            return;
        var corners = new[]
        {
            targetPosition, targetPosition + new Vector3d(width, 0, 0),
            targetPosition + new Vector3d(width, -height, 0), targetPosition + new Vector3d(0, -height, 0),
            targetPosition
        };
        var hatches = Hatch.Create(new PolylineCurve(corners), doc.HatchPatterns.Find("Solid", true), 0, 1, doc.ModelAbsoluteTolerance);
        var attributes = WithDisplayOrder(ReportCreateAttributes(doc, color), displayOrder);
        foreach (var hatch in hatches ?? [])
            doc.Objects.AddHatch(hatch, attributes);
    }

    /// <summary>A clock of radius <paramref name="iconSize"/> whose left edge sits at the position,
    /// the minute hand at the rotation and the hour hand a sweep further round.</summary>
    public static void ReportDrawClockIcon(RhinoDoc doc, Point3d position, double iconSize, double arcSweepDeg,
        double rotationAngleDeg, ObjectAttributes objectAttributes)
    {
        var center = position + new Vector3d(iconSize, 0, 0);
        double minute = rotationAngleDeg, hour = rotationAngleDeg + arcSweepDeg;
        ReportSink.Current?.AddClockIcon(center, iconSize, hour, minute, objectAttributes.ObjectColor);
        if (ReportRasterContext.Current != null)
            return;
        doc.Objects.AddCircle(new Circle(center, iconSize), objectAttributes);
        doc.Objects.AddLine(center, center + Hand(hour, iconSize * 0.5), objectAttributes);
        doc.Objects.AddLine(center, center + Hand(minute, iconSize * 0.65), objectAttributes);
    }

    /// <summary>A north ring with one hand, turned clockwise by the angle.</summary>
    public static void ReportDrawNorthIcon(RhinoDoc doc, Point3d center, double radius, double angleDeg, ObjectAttributes attributes)
    {
        ReportSink.Current?.AddNorthIcon(center, radius, angleDeg, attributes.ObjectColor);
        if (ReportRasterContext.Current != null)
            return;
        doc.Objects.AddCircle(new Circle(center, radius), attributes);
        doc.Objects.AddLine(center, center + Hand(angleDeg, radius * 1.1), attributes);
    }

    /// <summary>Zero degrees points up the page and angles grow clockwise.</summary>
    private static Vector3d Hand(double angleDeg, double length)
    {
        double a = angleDeg * Math.PI / 180.0;
        return new Vector3d(Math.Sin(a) * length, Math.Cos(a) * length, 0);
    }

    /// <summary>Paragraphs are separated by blank lines.</summary>
    public static string[] ReportSplitInterventionParagraphs(string text) =>
        (text ?? "").Replace("\r", "").Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Lets the picture's own alpha show what lies beneath the frame.</summary>
    public static void EnablePictureFrameAlphaTransparency(RhinoDoc doc, Guid id)
    {
        var picture = doc.Objects.FindId(id);
        if (picture == null || picture.Attributes.MaterialIndex < 0)
            return;
        var material = doc.Materials[picture.Attributes.MaterialIndex];
        var bitmap = material?.GetBitmapTexture();
        if (bitmap != null)
            material.SetTransparencyTexture(bitmap.FileName);
    }

    /// <summary>A horizontal strip through the stops (hard bands when stepped), with rounded ends,
    /// saved as a PNG for the layout.</summary>
    public static string GenerateGradientStripBitmap(IEnumerable<GradientStop> stops, bool stepped, int widthPx, int heightPx, double cornerFraction)
    {
        var ordered = stops.OrderBy(s => s.Position).ToArray();
        var colors = ordered.Select(s => new SKColor(s.Color.R, s.Color.G, s.Color.B, s.Color.A)).ToArray();
        var positions = ordered.Select(s => s.Position).ToArray();
        if (stepped && ordered.Length > 1)
        {
            // Each stop holds its colour from its own position up to the next stop's.
            var bands = ordered.Select((s, i) => (Start: i == 0 ? 0f : s.Position,
                End: i + 1 < ordered.Length ? ordered[i + 1].Position : 1f, Color: colors[i])).ToArray();
            colors = bands.SelectMany(b => new[] { b.Color, b.Color }).ToArray();
            positions = bands.SelectMany(b => new[] { b.Start, b.End }).ToArray();
        }
        return SaveStrip(widthPx, heightPx, cornerFraction, (canvas, rect) =>
        {
            using var shader = SKShader.CreateLinearGradient(new SKPoint(rect.Left, 0), new SKPoint(rect.Right, 0), colors, positions, SKShaderTileMode.Clamp);
            using var paint = new SKPaint { Shader = shader, IsAntialias = true };
            canvas.DrawRect(rect, paint);
        });
    }

    /// <summary>A rounded bar filled to the fraction over a lighter track of its colour.</summary>
    public static string GenerateProgressBarBitmap(double fraction, Color color, int widthPx, int heightPx)
    {
        var fill = new SKColor(color.R, color.G, color.B, color.A);
        return SaveStrip(widthPx, heightPx, 0, (canvas, rect) =>
            ReportProgressBar.Draw(canvas, rect, rect.Height / 2f, fraction, fill, fill.WithAlpha(48)));
    }

    /// <summary>Segments laid end to end, each as wide as its share of the total, with rounded outer ends.</summary>
    public static string GenerateSegmentedRoundedStripBitmap(IReadOnlyList<(double, Color)> segments, int widthPx, int heightPx, double cornerFraction)
    {
        double total = segments.Sum(s => Math.Max(0, s.Item1));
        return SaveStrip(widthPx, heightPx, cornerFraction, (canvas, rect) =>
        {
            float x = rect.Left;
            foreach (var (share, color) in segments)
            {
                float w = total > 0 ? (float)(Math.Max(0, share) / total * rect.Width) : 0;
                using var paint = new SKPaint { Color = new SKColor(color.R, color.G, color.B, color.A), IsAntialias = true };
                canvas.DrawRect(new SKRect(x, rect.Top, x + w, rect.Bottom), paint);
                x += w;
            }
        });
    }

    private static string SaveStrip(int widthPx, int heightPx, double cornerFraction, Action<SKCanvas, SKRect> draw)
    {
        using var bitmap = new SKBitmap(Math.Max(1, widthPx), Math.Max(1, heightPx), SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            var rect = new SKRect(0, 0, bitmap.Width, bitmap.Height);
            float radius = (float)(cornerFraction * bitmap.Height);
            if (radius > 0)
                canvas.ClipRoundRect(new SKRoundRect(rect, radius, radius), SKClipOperation.Intersect, true);
            draw(canvas, rect);
        }
        var path = Path.Combine(ReportCaptureContext.OutputOrTempRoot, $"strip_{Guid.NewGuid():N}.png");
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        using (var file = File.Create(path))
            data.SaveTo(file);
        return path;
    }

    /// <summary>A capture of the view whose long edge is <paramref name="longEdge"/> pixels.</summary>
    public static SKBitmap ReportCloneViewportToBitmap(RhinoView view, int longEdge, bool transparentBackground)
    {
        if (view?.ActiveViewport == null) return null;
        var size = view.ActiveViewport.Size;
        double scale = longEdge / (double)Math.Max(1, Math.Max(size.Width, size.Height));
        return ReportCloneViewportToBitmap(view,
            new Size(Math.Max(1, (int)Math.Round(size.Width * scale)), Math.Max(1, (int)Math.Round(size.Height * scale))),
            transparentBackground);
    }

    /// <summary>
    /// Captures the view at the given pixel size without touching the view itself, and hands the
    /// image back as a Skia bitmap; null when the capture yields nothing.
    /// </summary>
    public static SKBitmap ReportCloneViewportToBitmap(RhinoView view, Size pixelSize, bool transparentBackground)
    {
        if (view == null) return null;
        var viewCapture = new ViewCapture
        {
            Width = pixelSize.Width,
            Height = pixelSize.Height,
            ScaleScreenItems = false,
            DrawAxes = false,
            DrawGrid = false,
            TransparentBackground = transparentBackground,
        };
        using var captured = viewCapture.CaptureToBitmap(view);
        if (captured == null) return null;
        using var stream = new MemoryStream();
        captured.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        stream.Position = 0;
        return SKBitmap.Decode(stream);
    }

    /// <summary>The attributes as given, or a copy carrying the display order when one is set.</summary>
    private static ObjectAttributes WithDisplayOrder(ObjectAttributes attributes, int displayOrder)
    {
        if (displayOrder == 0) return attributes;
        var ordered = attributes.Duplicate();
        ordered.DisplayOrder = displayOrder;
        return ordered;
    }

    private static (int Width, int Height)? ImagePixelSize(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        using var codec = SKCodec.Create(path);
        return codec == null ? null : (codec.Info.Width, codec.Info.Height);
    }
}
