using System.Drawing;
using System.IO.Compression;
using PdfSharp.Pdf.IO;
using Rhino;
using Rhino.Geometry;
using syrarix.Exporters.Report;
using syrarix.Exporters.Report.Chapters;
using syrarix.Exporters.Report.Idml;

namespace syrarix.Tests.Exports;

/// <summary>
/// The report's writers: chapters drawn onto the layout as the export lays pages out, the layout
/// printed to PDF, and the same drawing recorded into the editable IDML package.
/// </summary>
[Collection(ExportFixture.Collection)]
public class ReportWriterTests
{
    [Fact]
    public void A_charged_report_prints_every_page_to_pdf_and_records_its_text_in_idml()
    {
        ExportFixture.InstallReportFonts();
        var doc = RhinoDoc.CreateHeadless(null);
        var page = PaperSizeHelper.GetSizeMM(PaperSize.A4, Orientation.Landscape);
        var layout = PaperSizeHelper.GetLayoutSize(8, page, out var grid);
        var pageView = doc.Views.AddPageView("Report", layout.Width, layout.Height);
        var origins = new List<Point3d>();
        Point3d Origin(int i) => new(i % grid.Cols * page.Width, layout.Height - i / grid.Cols * page.Height, 0);
        var black = ReportHelpers.ReportCreateAttributes(doc, Color.Black);
        var context = new ReportContext
        {
            Doc = doc,
            PageLayout = ReportPageLayout.Create(PaperSize.A4, Orientation.Landscape),
            Black = black, Line = black, Orange = black, Grey = black,
            EmitPage = body => { var o = Origin(origins.Count); origins.Add(o); body(o, origins.Count - 1); },
            AlignVerso = () => { },
            EmitFixedSlot = (slot, body) =>
            {
                while (origins.Count <= slot) origins.Add(Origin(origins.Count));
                body(origins[slot], slot);
            },
        };
        var idml = new IdmlEmitter(page, layout, grid.Cols);
        using (new IdmlScope(idml))
        {
            new HowToReadChapter().Emit(context);
            new GlossaryChapter(true, true, true, false, false).Emit(context);
            new GlossaryChapter(false, true, true, true, true).Emit(context);
        }

        var folder = Directory.CreateTempSubdirectory("report").FullName;
        var pdfPath = Path.Combine(folder, "Site.pdf");
        ReportHelpers.ReportPrint(new ReportLayout(pageView, origins, page), pdfPath, open: false);
        var idmlPath = Path.Combine(folder, "Site", "Site.idml");
        Directory.CreateDirectory(Path.GetDirectoryName(idmlPath)!);
        idml.Save(idmlPath);

        // The excluded glossary adds no pages: the fixed how-to-read slots and one glossary run.
        Assert.True(origins.Count > 5);
        using (var pdf = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import))
            Assert.Equal(origins.Count, pdf.PageCount);
        using var package = ZipFile.OpenRead(idmlPath);
        Assert.Equal("application/vnd.adobe.indesign-idml-package",
            new StreamReader(package.GetEntry("mimetype")!.Open()).ReadToEnd());
        var stories = string.Concat(package.Entries.Where(e => e.FullName.StartsWith("Stories/"))
            .Select(e => new StreamReader(e.Open()).ReadToEnd()));
        Assert.Contains("Sunlight hours", stories);
        Assert.DoesNotContain("Stormwater", stories);
    }
}
