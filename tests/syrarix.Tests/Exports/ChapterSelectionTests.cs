using Rhino;
using Rhino.Geometry;
using syrarix.Exporters.Report;
using syrarix.Exporters.Report.Chapters;

namespace syrarix.Tests.Exports;

/// <summary>Which chapters a report carries, from the export's chapter choice.</summary>
[Collection(ExportFixture.Collection)]
public class ChapterSelectionTests
{
    [Fact]
    public void Only_chosen_chapters_emit_pages_and_the_forward_list_keeps_report_order()
    {
        // The callbacks only count pages, so a headless document is enough and nothing is laid
        // out.
        var doc = RhinoDoc.CreateHeadless(null);
        var black = ReportHelpers.ReportCreateAttributes(doc, System.Drawing.Color.Black);
        int pages = 0;
        var context = new ReportContext
        {
            Doc = doc,
            PageLayout = ReportPageLayout.Create(PaperSize.A4, Orientation.Landscape),
            Black = black, Line = black, Orange = black, Grey = black,
            EmitPage = _ => pages++,
            AlignVerso = () => { },
            EmitFixedSlot = (_, _) => pages++,
        };

        // With the first flag off, neither chapter emits a page even though every other option is
        // on, so the counter stays zero.
        new GlossaryChapter(false, true, true, true, true).Emit(context);
        new MethodologyChapter(false, true, true, true, true, true).Emit(context);
        Assert.Equal(0, pages);
        new GlossaryChapter(true, true, false, false, false).Emit(context);
        Assert.True(pages > 0);

        // Only the true flags (first, third, sixth) give titles, and they come in report order
        // whatever the flags are.
        Assert.Equal(new[] { "Executive Summary", "Sunlight and Shadows", "Stormwater" },
            IntegratedDesignApproachChapter.ForwardChapterTitles(true, false, true, false, false, true));
    }
}
