using System.Collections.Generic;

namespace syrarix.Exporters.Report.Chapters;

/// <summary>
/// One analysis's presentation slice of the report. A chapter knows its own title, metadata rows
/// and gallery; the shared cover page, table of contents and PDF plumbing live in
/// <see cref="ReportContext"/> and the PDF exporters. Included chapters are emitted in a fixed
/// order by <see cref="syrarix.Exporters.Report.ReportGenerationCoordinator"/>.
/// </summary>
internal interface IReportChapter
{
    /// <summary>True when the report's include UI has the chapter enabled.</summary>
    bool Included { get; }

    /// <summary>Analyses whose live results this chapter's current controls require.</summary>
    IReadOnlyList<AnalysisKind> RequiredAnalyses { get; }

    /// <summary>
    /// Append the chapter to the document: separator page, table of contents and pages.
    /// Errors propagate; the coordinator catches them per chapter.
    /// </summary>
    void Emit(ReportContext ctx);
}
