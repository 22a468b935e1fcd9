/*
 * Adds clickable links and ordered text to an exported report PDF, rewriting the file in place.
 * The PDF text is consolidated and then reordered using the per-page paragraph runs that
 * Paragraphs collects from tagged Rhino text. Web links are then added for the stored link areas
 * and for validation-link text lying on each page.
 */
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace syrarix.Exporters.Report;

/// <summary>
/// Page indexes the PDF pages. The rectangle is in millimetres from the page's top-left corner, and
/// AddPdfAnnotations flips it into PDF coordinates.
/// </summary>
readonly record struct ReportLinkArea(int Page, double Left, double Top, double Width,
    double Height, string Url);

static class ReportLinks
{
    // Text links are Rhino TextEntity objects whose Url attribute is one of these
    // validation-study links; all other text remains ordinary Rhino text.
    internal static readonly (string Phrase, string Url)[] Validation =
    [
        ("sunlight validation study", "https://validation.example/sunlight/"),
        ("wind validation study", "https://validation.example/wind/"),
    ];

    // The finished page-view PDF gets its text consolidated and ordered, and the
    // link areas are added to it as PdfSharp web links.
    internal static void AddPdfAnnotations(string path, RhinoDoc doc, ReportLayout report)
    {
        RhinoObject[] texts = [.. doc.Objects.FindByObjectType(ObjectType.Annotation)
            .Where(o => o.Geometry is TextEntity &&
                Validation.Any(v => v.Url == o.Attributes.Url))];
        // Reading the whole file into memory means it is not held open when it is overwritten at
        // the end.
        using var stream = new MemoryStream(File.ReadAllBytes(path));
        using PdfDocument pdf = PdfReader.Open(stream, PdfDocumentOpenMode.Modify);
        ReportPdfText.Consolidate(pdf);
        ReportPdfText.OrderParagraphs(pdf, Paragraphs(doc, report));

        foreach (ReportLinkArea area in report.Hyperlinks)
        {
            // PDF y grows upward from the bottom, so on a 297 mm page an area with Top 20 and
            // Height 10 spans 267 to 277 mm. Each value is then scaled by 72/25.4 to convert
            // millimetres to points.
            double top = report.PageSize.Height - area.Top - area.Height;
            pdf.Pages[area.Page].AddWebLink(new PdfRectangle(
                new XPoint(area.Left * 2.834645669291339, top * 2.834645669291339),
                new XPoint((area.Left + area.Width) * 2.834645669291339,
                    (top + area.Height) * 2.834645669291339)),
                area.Url);
        }
        // PageOrigins holds each page's top-left corner in model space. A text gets a link on page
        // i only if its whole bounding box lies inside that page.
        for (int i = 0; i < report.PageOrigins.Count; i++)
        {
            Point3d page = report.PageOrigins[i];
            foreach (RhinoObject text in texts)
            {
                BoundingBox box = text.Geometry.GetBoundingBox(true);
                if (box.Min.X >= page.X && box.Max.X <= page.X + report.PageSize.Width &&
                    box.Max.Y <= page.Y && box.Min.Y >= page.Y - report.PageSize.Height)
                {
                    double left = (box.Min.X - page.X) * 2.834645669291339;
                    double right = (box.Max.X - page.X) * 2.834645669291339;
                    // Values are measured up from the page bottom, so box.Min.Y gives the lower
                    // PDF edge; the rectangle is then widened by one point above and below.
                    double pdfTop = (box.Min.Y - page.Y + report.PageSize.Height) *
                        2.834645669291339;
                    double bottom = (box.Max.Y - page.Y + report.PageSize.Height) *
                        2.834645669291339;
                    pdf.Pages[i].AddWebLink(new PdfRectangle(
                        new XPoint(left, pdfTop - 1), new XPoint(right, bottom + 1)),
                        text.Attributes.Url);
                }
            }
        }

        using var output = new MemoryStream();
        pdf.Save(output, false);
        File.WriteAllBytes(path, output.ToArray());
    }


    /// <summary>
    /// Maps every page index to its runs, placed in points from the page's top-left corner; a page
    /// without runs gets an empty list. Only visible tagged text with an integer part is taken, and
    /// only from the page view's main viewport when the report has a view.
    /// </summary>
    internal static IReadOnlyDictionary<int, IReadOnlyList<ReportPdfText.ParagraphRun>>
        Paragraphs(RhinoDoc doc, ReportLayout report)
    {
        Dictionary<int, IReadOnlyList<ReportPdfText.ParagraphRun>> pages = [];
        RhinoObject[] objects = [.. doc.Objects.FindByObjectType(ObjectType.Annotation)
            .Where(o => o.Geometry is TextEntity && !o.IsHidden &&
                o.Attributes.GetUserString("syrarix:report:paragraph") != null &&
                (report.PageView is null || o.Attributes.ViewportId ==
                    report.PageView!.MainViewport.Id))];
        for (int pageIndex = 0; pageIndex < report.PageOrigins.Count; pageIndex++)
        {
            Point3d page = report.PageOrigins[pageIndex];
            List<ReportPdfText.ParagraphRun> paragraphs = [];
            foreach (RhinoObject source in objects)
            {
                var text = (TextEntity)source.Geometry;
                Point3d topLeft = text.Plane.Origin - text.Plane.YAxis * text.TextHeight;
                if (topLeft.X < page.X || topLeft.X >= page.X + report.PageSize.Width ||
                    topLeft.Y > page.Y || topLeft.Y <= page.Y - report.PageSize.Height)
                    continue;
                if (!int.TryParse(source.Attributes.GetUserString("syrarix:report:part"),
                    out int part)) continue;
                // Runs are grouped by paragraph tag plus the object's first group index, or -1
                // when it has no group.
                string key = (source.Attributes.GetUserString("syrarix:report:paragraph")!) +
                    ":" + (source.Attributes.GetGroupList()?.DefaultIfEmpty(-1).First() ?? -1);
                // The direction is passed with the x axis's y component negated, because run y is
                // measured downward from the page top.
                paragraphs.Add(new ReportPdfText.ParagraphRun(key, part,
                    (topLeft.X - page.X) * 2.834645669291339,
                    (page.Y - topLeft.Y) * 2.834645669291339, text.PlainText,
                    ReportText.NativeLineWidth(text) * 2.834645669291339,
                    text.Plane.XAxis.X, -text.Plane.XAxis.Y));
            }
            pages[pageIndex] = paragraphs;
        }
        return pages;
    }

    /// <summary>
    /// Links only the first Validation phrase found in the text, at its first case-insensitive
    /// occurrence, and skips empty pieces. "See the wind validation study." yields "See the ", the
    /// phrase with its URL, and ".". Text with no phrase comes back whole without a URL.
    /// </summary>
    internal static IEnumerable<(string Text, string? Url)> Runs(string text)
    {
        foreach ((string phrase, string url) in Validation)
        {
            int start = text.IndexOf(phrase, StringComparison.OrdinalIgnoreCase);
            if (start < 0) continue;
            if (start > 0) yield return (text[..start], null);
            yield return (text.Substring(start, phrase.Length), url);
            if (start + phrase.Length < text.Length)
                yield return (text[(start + phrase.Length)..], null);
            yield break;
        }
        yield return (text, null);
    }
}
