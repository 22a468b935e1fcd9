using System.Drawing;
using System.IO.Compression;
using PdfSharp.Pdf.IO;
using Rhino.Display;
using Rhino.Geometry;
using syrarix.Exporters.Report;
using syrarix.Exporters.Report.Chapters;
using syrarix.Exporters.Report.Idml;

namespace syrarix.Tests.Exports;

/// <summary>
/// The report's writers on a computed sunlight analysis: the analysis captured, its chapter drawn onto the layout as the export lays pages out, the layout printed to
/// PDF, and the same drawing recorded into the editable IDML package.
/// </summary>
[Collection(ExportFixture.Collection)]
public class ReportWriterTests
{
    [Fact]
    public void A_charged_report_of_a_sunlight_analysis_prints_every_page_to_pdf_and_records_it_in_idml()
    {
        ExportFixture.WithComputedSunlight((doc, sunlight) =>
        {
            var top = doc.Views.Add("ReportTop", DefinedViewportProjection.Top, new Rectangle(0, 0, 800, 600), false);
            // The page result as the sunlight fetcher makes it (its wait pumps WPF's dispatcher,
            // which is not to be had here): the view captured, the analysis' statistics.
            var date = new DateTime(2000, (int)sunlight.StartMonth.CurrentValue, (int)sunlight.StartDay.CurrentValue,
                (int)sunlight.StartHour.CurrentValue, 0, 0);
            var result = new AnalysisPageResult(date, (int)(sunlight.EndHour.CurrentValue - sunlight.StartHour.CurrentValue),
                ReportHelpers.ReportCaptureViewportToFile(top, default, false), "Summer Solstice", sunlight.LatestStatistics?.Items);
            Assert.True(File.Exists(result.BitmapPath));
            Assert.NotEmpty(result.Statistics);
            var results = new List<AnalysisPageResult> { result };
            var chapter = new SunlightChapter(true, sunlight, null, [[date]], [date],
                new SunlightResults(results, results, results, [[result, result, result, result]],
                    null, null, null, null, null, null));

            var page = PaperSizeHelper.GetSizeMM(PaperSize.A4, Orientation.Landscape);
            var layout = PaperSizeHelper.GetLayoutSize(12, page, out var grid);
            var pageView = doc.Views.AddPageView("Report", layout.Width, layout.Height);
            var origins = new List<Point3d>();
            var black = ReportHelpers.ReportCreateAttributes(doc, Color.Black);
            var context = new ReportContext
            {
                Doc = doc,
                PageLayout = ReportPageLayout.Create(PaperSize.A4, Orientation.Landscape),
                Black = black, Line = black, Orange = black, Grey = black,
                EmitPage = body =>
                {
                    var o = new Point3d(origins.Count % grid.Cols * page.Width, layout.Height - origins.Count / grid.Cols * page.Height, 0);
                    origins.Add(o);
                    body(o, origins.Count - 1);
                },
                AlignVerso = () => { },
                EmitFixedSlot = (_, _) => { },
            };
            var idml = new IdmlEmitter(page, layout, grid.Cols);
            using (new IdmlScope(idml))
                chapter.Emit(context);

            var folder = Directory.CreateTempSubdirectory("report").FullName;
            var pdfPath = Path.Combine(folder, "Site.pdf");
            ReportHelpers.ReportPrint(new ReportLayout(pageView, origins, page), pdfPath, open: false);
            var idmlPath = Path.Combine(folder, "Site", "Site.idml");
            Directory.CreateDirectory(Path.GetDirectoryName(idmlPath)!);
            idml.Save(idmlPath);
            pageView.Close();
            top.Close();

            // Two intro pages, statistics, interventions, four analysis pages, the design-relevance pair.
            Assert.Equal(10, origins.Count);
            using (var pdf = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import))
                Assert.Equal(origins.Count, pdf.PageCount);
            using var package = ZipFile.OpenRead(idmlPath);
            Assert.Equal("application/vnd.adobe.indesign-idml-package",
                new StreamReader(package.GetEntry("mimetype")!.Open()).ReadToEnd());
            string Read(string prefix) => string.Concat(package.Entries.Where(e => e.FullName.StartsWith(prefix))
                .Select(e => new StreamReader(e.Open()).ReadToEnd()));
            Assert.Contains("Sunlight hours", Read("Stories/"));
            // The captured analysis is placed as a linked image.
            Assert.Contains(Path.GetFileName(result.BitmapPath), Read("Spreads/"));
        });
    }
}
