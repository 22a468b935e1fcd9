/*
 * Places report content on a Rhino layout page. Each drawing call writes a native page-space
 * object into the document unless a raster pass is active (ReportRasterContext.Current set), and
 * also mirrors the item into ReportSink.Current when one exists. The same class captures viewports
 * to PNG files and imports SVG files at a target position. It also prints a ReportLayout to PDF by
 * adding one 300 dpi window capture per page, then adds annotations and optionally opens the file.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Threading;
using syrarix.Data;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Render.ChangeQueue;
using Rhino.UI.Controls;

namespace syrarix.Exporters.Report;

internal static partial class ReportHelpers
{
    /// <summary>
    /// These dates only supply day and month. The invariant "d MMMM" format prints them as "20
    /// March", "21 June" and "21 December" whatever the user's locale.
    /// </summary>
    public static readonly DateTime VernalEquinox = new(year: 2000, 3, 20);
    public static readonly DateTime SummerSolstice = new(year: 2000, 6, 21);
    public static readonly DateTime WinterSolstice = new(year: 2000, 12, 21);

    public static string ReportGetDateString(DateTime date) => date.ToString("d MMMM", CultureInfo.InvariantCulture);

    public static string ReportVernalEquinoxDateString => ReportGetDateString(VernalEquinox);
    public static string ReportSummerSolsticeDateString => ReportGetDateString(SummerSolstice);
    public static string ReportWinterSolsticeDateString => ReportGetDateString(WinterSolstice);

    /// <summary>
    /// A new array is built on every read, in the order vernal equinox, summer solstice, winter
    /// solstice.
    /// </summary>
    public static string[] ReportAstronomicalKeyEventsDateStrings => [
        ReportVernalEquinoxDateString,
        ReportSummerSolsticeDateString,
        ReportWinterSolsticeDateString
    ];

    /// <summary>
    /// The attributes put objects in page space on the current layer, and ColorFromObject makes
    /// ObjectColor the drawn colour instead of the layer colour.
    /// </summary>
    public static ObjectAttributes ReportCreateAttributes(RhinoDoc doc, Color color)
    {
        return new()
        {
            LayerIndex = doc.Layers.CurrentLayerIndex,
            Space = ActiveSpace.PageSpace,
            ColorSource = ObjectColorSource.ColorFromObject,
            ObjectColor = color
        };
    }

    public static void ReportAddLine(RhinoDoc doc, Point3d start, Point3d end, ObjectAttributes attributes, int displayOrder = 0)
    {
        var line = new Line(start, end);
        // The native line is skipped during a raster pass, but the sink still receives the line
        // with its colour and plot weight.
        if (ReportRasterContext.Current == null)
            doc.Objects.AddLine(line, WithDisplayOrder(attributes, displayOrder));
        ReportSink.Current?.AddLine(start, end, attributes.ObjectColor, attributes.PlotWeight);
    }

    public static void ReportDrawRectangle(RhinoDoc doc, Point3d targetPosition, double width, double height, ObjectAttributes attributes, int displayOrder = 0)
    {
        // The sink call comes before the raster check, so the sink is fed on both paths.
        ReportSink.Current?.AddOutlinedRectangle(targetPosition, width, height, attributes.ObjectColor);
        if (ReportRasterContext.Current != null)
            return;
        var xy_plane = new Plane(targetPosition, Vector3d.XAxis, Vector3d.YAxis);
        // targetPosition is the top-left corner: the rectangle spans X from 0 to width and Y from
        // -height to 0, so it grows downward.
        var rect = new Rectangle3d(xy_plane, new Interval(0, width), new Interval(-height, 0));
        doc.Objects.AddRectangle(rect, WithDisplayOrder(attributes, displayOrder));
    }

    public static void ReportAddTextEntity(RhinoDoc doc, string text, Point3d position, double textHeight, ObjectAttributes attributes, TextJustification textJust = TextJustification.TopLeft, string fontFace = "Arial",
        double wrapWidth = 0, double wrapHeightTwoLines = 0, int displayOrder = 0, double angleDeg = 0)
    {
        // Native text goes into the layout unless a raster pass draws the page; the sink gets the
        // same text either way.
        if (ReportRasterContext.Current == null)
            ReportText.AddParagraph(doc, text ?? "", position, textHeight, textJust, fontFace, wrapWidth, angleDeg,
                WithDisplayOrder(attributes, displayOrder));
        ReportSink.Current?.AddText(position, text ?? "", textHeight, (int)textJust, fontFace, wrapWidth, attributes.ObjectColor, angleDeg);
    }

    public static void ReportImportAndPositionSvg(RhinoDoc doc, string path, Point3d targetPosition)
    {
        // A missing file returns at once, with nothing imported and nothing moved.
        if (!System.IO.Path.Exists(path))
            return;

        // Read options to preserve filled/hatch behavior
        var fileSVGReadOptions = new FileSvgReadOptions()
        {
            ImportFilledObjectAs = FileSvgReadOptions.ImportFillMode.JoinedCurves
        };

        // Track existing object IDs
        var existingIds = new System.Collections.Generic.HashSet<Guid>();
        // New objects are found by comparing object IDs before and after FileSvg.Read, so only
        // objects added by this read are recoloured and moved.
        foreach (var obj in doc.Objects)
            existingIds.Add(obj.Id);

        // Import SVG file directly into the document
        FileSvg.Read(path, doc, fileSVGReadOptions);

        // Collect the newly imported objects
        var newObjects = new System.Collections.Generic.List<RhinoObject>();
        foreach (var obj in doc.Objects)
        {
            if (!existingIds.Contains(obj.Id))
                newObjects.Add(obj);
        }

        // Set all hatch objects to dark gray (85, 85, 85)
        foreach (var obj in newObjects)
        {
            if (obj.ObjectType == ObjectType.Hatch)
            {
                var attrs = obj.Attributes;
                attrs.ObjectColor = Color.FromArgb(85, 85, 85);
                attrs.ColorSource = ObjectColorSource.ColorFromObject;
                doc.Objects.ModifyAttributes(obj.Id, attrs, true);
            }
        }

        // Move imported objects to target position
        var xform = Transform.Translation(new Vector3d(targetPosition.X, targetPosition.Y, targetPosition.Z));
        // The translation vector is the target point itself, so the SVG's own origin lands on
        // targetPosition.
        foreach (var obj in newObjects)
            doc.Objects.Transform(obj, xform, true);

        doc.Views.Redraw();
    }

    public static void ReportBitmapToLayoutPictureFrame(RhinoDoc doc, string bitmapPath, Point3d targetPosition, Size pictureFrameSize = new(),
        int displayOrder = 0, bool preserveAspect = true, string layerName = null)
    {
        // An empty Size means no frame was given, and the frame falls back to 96 by 96 units.
        if (pictureFrameSize == new Size())
            pictureFrameSize = new Size(96, 96);
        double width = pictureFrameSize.Width, height = pictureFrameSize.Height;
        // Keeping the aspect fits the picture inside the frame size, anchored at its top-left.
        if (preserveAspect && ImagePixelSize(bitmapPath) is { Width: > 0, Height: > 0 } pixels)
        {
            // Example: a 100 by 50 frame and a 400 by 400 image give scale min(0.25, 0.125) =
            // 0.125, so the picture is 50 by 50. Without a positive image size, the full frame
            // size is kept.
            double scale = Math.Min(width / pixels.Width, height / pixels.Height);
            width = pixels.Width * scale;
            height = pixels.Height * scale;
        }
        // The sink gets the fitted size even when bitmapPath is empty or a raster pass is active;
        // only the native picture frame is skipped in those cases.
        ReportSink.Current?.AddImage(targetPosition, bitmapPath, width, height);
        if (ReportRasterContext.Current != null || string.IsNullOrEmpty(bitmapPath))
            return;
        // top left corner is placed at target position
        // calculating rectangle at descending Y coordinate
        targetPosition.Y -= height;
        // Point3d is a struct, so lowering Y changes only this method's copy, and the plane origin
        // becomes the frame's bottom-left corner.
        var xy_plane = new Plane(targetPosition, Vector3d.XAxis, Vector3d.YAxis);
        var id = doc.Objects.AddPictureFrame(xy_plane, bitmapPath,
            false, width, height,
            false, true);
        // When no object is found for the returned ID, the method stops before display order,
        // layer or transparency are applied.
        var picture = doc.Objects.FindId(id);
        if (picture == null)
            return;
        var attributes = WithDisplayOrder(picture.Attributes, displayOrder);
        if (!string.IsNullOrEmpty(layerName))
        {
            var layer = doc.Layers.FindName(layerName);
            // An unknown layer name creates a new layer and uses the index that Add returns.
            attributes.LayerIndex = layer?.Index ?? doc.Layers.Add(new Layer { Name = layerName });
        }
        doc.Objects.ModifyAttributes(id, attributes, true);
        EnablePictureFrameAlphaTransparency(doc, id);
    }

    public static string ReportCaptureViewportToFile(RhinoView view, Size captureResolution = new(), bool watermark = false)
    {
        // The default capture is 2048 by 2048 pixels, with a transparent background and no grid or
        // axes.
        if (captureResolution == new Size())
            captureResolution = new Size(2048, 2048);
        var path = string.Empty;
        var viewCapture = new ViewCapture()
        {
            Width = captureResolution.Width,
            Height = captureResolution.Height,
            ScaleScreenItems = false,
            DrawAxes = false,
            DrawGrid = false,
            TransparentBackground = true,
        };
        var captureImage = viewCapture.CaptureToBitmap(view);
        // When CaptureToBitmap yields null, nothing is saved and the empty path is returned.
        if (captureImage != null)
        {
            if (watermark)
                captureImage.AddWatermarkCenter("Made with syrarix");
            // The file name is "viewcap_" plus the local time in yyMMdd_HHmmssff form, down to
            // hundredths of a second.
            var fileInfo = DateTime.Now.ToString("yyMMdd_HHmmssff");
            var fileName = "viewcap_" + fileInfo;
            path = System.IO.Path.Combine(ReportCaptureContext.OutputOrTempRoot, fileName + ".png");
            captureImage.Save(path, ImageFormat.Png);
        }

        return path;
    }

    private static void AddWatermarkCenter(this Bitmap bitmap, string watermarkText)
    {
        using (var graphics = Graphics.FromImage(bitmap))
        {
            var font = new System.Drawing.Font("Arial", 68, FontStyle.Bold);
            // Alpha 128 of 255 makes the magenta text about half transparent. Centring subtracts
            // the measured text size from the bitmap size and halves the result.
            var brush = new SolidBrush(Color.FromArgb(128, 255, 0, 255));

            var textSize = graphics.MeasureString(watermarkText, font);

            var x = (bitmap.Width - textSize.Width) / 2;
            var y = (bitmap.Height - textSize.Height) / 2;

            graphics.DrawString(watermarkText, font, brush, x, y);
        }
    }

    public static void ReportPrint(ReportLayout report, string pdfPath, bool open = true)
    {
        // A null report, or one without a page view, logs a message and returns before any PDF
        // object is created.
        if (report == null || report?.PageView == null)
        {
            RhinoApp.WriteLine("No layout to print!");
            return;
        }
        if (string.IsNullOrEmpty(pdfPath))
        {
            RhinoApp.WriteLine($"Filename cannot be empty.");
            return;
        }

        var dpi = 300;
        var pageCount = report.PageOrigins.Count;
        var pageView = report.PageView;
        var pdf = FilePdf.Create();

        // EXPORT PAGES ---------------------------------------------------
        for (var i = 0; i < pageCount; i++)
        {
            var pageOrigin = report.PageOrigins[i];
            // Each page window runs from the page origin to a point one page width right and one
            // page height down. With the page size in millimetres, 300 dpi makes an A4 portrait
            // page 2480 by 3508 pixels.
            var bottomLeft = pageOrigin with { };
            var topRight = new Point3d(pageOrigin.X + report.PageSize.Width,
                                       pageOrigin.Y - report.PageSize.Height, 0);

            var pxSize = PaperSizeHelper.GetDpiSizePixels(report.PageSize, dpi);
            var settings = new ViewCaptureSettings(pageView, pxSize, dpi)
            {
                ViewArea = ViewCaptureSettings.ViewAreaMapping.Window,
                OutputColor = ViewCaptureSettings.ColorMode.DisplayColor
            };
            settings.SetWindowRect(bottomLeft, topRight);
            // Pages are added in PageOrigins order, so list order is page order in the PDF.
            pdf.AddPage(settings);
        }

        // WRITE FILE -----------------------------------------------------
        try
        {
            // Annotations are applied to the file on disk, so they must follow Write. A failure in
            // either step is logged and not rethrown.
            pdf.Write(pdfPath);
            // Text order and link areas are written into the finished file.
            ReportLinks.AddPdfAnnotations(pdfPath, pageView.Document ?? RhinoDoc.ActiveDoc, report);
            RhinoApp.WriteLine($"Succesfuly exported PDF to {pdfPath}");
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"Error occurred while exporting PDF: {ex.Message}");
        }

        // OPEN PDF -------------------------------------------------------
        if (open)
        {
            // Opening runs whenever open is true, whatever the write step did, and hands the path
            // to the shell's default handler.
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = pdfPath,
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Error occurred while opening PDF: {ex.Message}");
            }
        }
    }
}
