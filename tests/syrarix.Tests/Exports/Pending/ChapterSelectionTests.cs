using syrarix.Exporters.Report.Chapters;

namespace syrarix.Tests.Exports;

/// <summary>Which chapters a report carries, from the export's chapter choice.</summary>
public class ChapterSelectionTests
{
    [Fact]
    public void Forward_chapter_titles_follow_the_chosen_chapters_in_report_order()
    {
        Assert.Equal(new[] { "Executive Summary", "Sunlight and Shadows", "Stormwater" },
            IntegratedDesignApproachChapter.ForwardChapterTitles(true, false, true, false, false, true));
        Assert.Empty(IntegratedDesignApproachChapter.ForwardChapterTitles(false, false, false, false, false, false));
    }
}
