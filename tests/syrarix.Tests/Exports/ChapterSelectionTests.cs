/*
 * Checks which pages report chapters emit, depending on the boolean flags they are built with,
 * using a ReportContext over a headless document. The first test only counts pages through its
 * EmitPage and EmitFixedSlot callbacks and never draws. The second runs each page's draw callback
 * at the origin, so the page's text entities land in the document and can be read back. The
 * forward chapter list is checked for the titles its flags keep, in report order.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;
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
        var doc = RhinoDoc.CreateHeadless(null);
        // One attribute set fills all four colour slots, since only page counts and text are
        // checked.
        var black = ReportHelpers.ReportCreateAttributes(doc, System.Drawing.Color.Black);
        // Both callbacks below add to this count, but neither calls its draw delegate.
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

        // With the first flag false, neither chapter emits a page, even with every other flag set.
        new GlossaryChapter(false, true, true, true, true).Emit(context);
        new MethodologyChapter(false, true, true, true, true, true).Emit(context);
        Assert.Equal(0, pages);
        // Setting only the first flag, with most of the rest off, is enough for pages to appear.
        new GlossaryChapter(true, true, false, false, false).Emit(context);
        Assert.True(pages > 0);

        // Titles for the false flags drop out, and the rest keep a fixed order.
        Assert.Equal(new[] { "Executive Summary", "Sunlight and Shadows", "Stormwater" },
            IntegratedDesignApproachChapter.ForwardChapterTitles(true, false, true, false, false, true));
    }

    [Fact]
    public void Stormwater_and_earthworks_methodology_pages_do_not_print_the_sunlight_method()
    {
        // the host, which reads the pages' icons through System.Drawing
        StandInHost.Start();
        var doc = RhinoDoc.CreateHeadless(null);
        var black = ReportHelpers.ReportCreateAttributes(doc, System.Drawing.Color.Black);
        var context = new ReportContext
        {
            Doc = doc,
            PageLayout = ReportPageLayout.Create(PaperSize.A4, Orientation.Landscape),
            Black = black, Line = black, Orange = black, Grey = black,
            EmitPage = draw => draw(Point3d.Origin, 0),
            AlignVerso = () => { },
            EmitFixedSlot = (_, draw) => draw(Point3d.Origin, 0),
        };

        // Per the test's name, this mix selects stormwater and earthworks pages without sunlight.
        new MethodologyChapter(true, false, false, false, true, true).Emit(context);

        // Joins the plain text of every text entity the draw callbacks added.
        string text = string.Join(" ", doc.Objects.Select(o => o.Geometry).OfType<TextEntity>().Select(t => t.PlainText));
        Assert.Contains("Earthworks Analysis", text);
        Assert.DoesNotContain("Sun Hours", text);
    }
}
