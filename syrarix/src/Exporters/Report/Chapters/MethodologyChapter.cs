/*
 * Builds the methodology chapter of a report as a run of layout pages drawn into a Rhino document.
 * Emit turns the five constructor flags into an ordered list of analysis pages. It then emits two
 * fixed intro pages, a data-sources page and one page for each included analysis, each through a
 * ctx.EmitPage callback that receives a page origin and a slot. The static helpers place text,
 * icons, plus-sign bullets, hatched circles and a ring relative to that origin, negating the
 * downward page offsets into y. All page wording comes from the static content fields at the end
 * of the class.
 */
using System.IO;
using System.Drawing;

namespace syrarix.Exporters.Report.Chapters;

/// <summary>
/// The chapter's switches are fixed at construction. Emit only reads them, so calling it again
/// builds the same page sequence.
/// </summary>
internal sealed class MethodologyChapter : IReportChapter
{
    /// <summary>
    /// When false, Emit returns before doing anything. No pages are drawn and AlignVerso is not
    /// called.
    /// </summary>
    public bool Included { get; }

    // Methodology is assembled entirely from project-derived flags; no analysis runs
    // are required of this chapter.
    public IReadOnlyList<AnalysisKind> RequiredAnalyses { get; } = [];

    /// <summary>
    /// Each true flag adds one analysis page and one label on the first intro page, in the fixed
    /// order sunlight, wind, microclimate, stormwater, earthworks, whatever order the constructor
    /// arguments suggest.
    /// </summary>
    private readonly bool _sun;
    private readonly bool _wind;
    private readonly bool _microclimate;
    private readonly bool _stormwater;
    private readonly bool _earthworks;

    /// <summary>
    /// These are vertical offsets from the page top, passed through L.Scale and negated where they
    /// are used. The intro paragraph starts at 34 and the section headers sit at 65.5, which leaves
    /// 31.5 units for the intro text before the columns begin.
    /// </summary>
    private const double MethodologyIntroTopMm = 34.0;
    private const double MethodologySectionsTopMm = 65.5;
    private const double MethodologyBulletTextOffsetMm = 5.0;
    /// <summary>
    /// The same bullet gap feeds both DrawMethodologyBullets and EstimateMethodologyBulletsHeight,
    /// so the estimate and the drawing advance by the same spacing between bullets.
    /// </summary>
    private const double MethodologyBulletGapMm = 3.0;

    public MethodologyChapter(
        bool included,
        bool includeSunlight,
        bool includeWind,
        bool includeMicroclimate,
        bool includeStormwaterMethodology,
        bool includeEarthworksMethodology)
    {
        this.Included = included;
        _sun = includeSunlight;
        _wind = includeWind;
        _microclimate = includeMicroclimate;
        _stormwater = includeStormwaterMethodology;
        _earthworks = includeEarthworksMethodology;
    }

    /// <summary>
    /// Emit collects the included analyses first because the first intro page lists their titles
    /// before any analysis page is drawn. Pages then go out in a fixed order: intro A, intro B,
    /// data sources, one page per analysis, and finally the verso alignment.
    /// </summary>
    public void Emit(ReportContext ctx)
    {
        if (!this.Included)
        {
            return;
        }

        var doc = ctx.Doc;
        var layout = ctx.PageLayout;
        var black = ctx.Black;
        var line = ctx.Line;

        // Methodology analysis pages are data-driven from the included analyses.
        var analysisPages = new List<(string Title, string IconPath, MethodologyAnalysisContent? Content)>();
        // Each icon is extracted from the embedded resources to a temporary path here, once per
        // Emit call. The same path is reused later for the title icon of that analysis page.
        if (_sun)
        {
            analysisPages.Add(("Sunlight Analysis",
                ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.icon_method_sun.png"),
                SunlightMethodology));
        }

        if (_wind)
        {
            analysisPages.Add(("Wind Analysis",
                ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.icon_method_wind.png"),
                WindMethodology));
        }

        if (_microclimate)
        {
            analysisPages.Add(("Microclimate Analysis",
                ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.icon_method_microclimate.png"),
                MicroclimateMethodology));
        }

        if (_stormwater)
        {
            analysisPages.Add(("Stormwater Analysis",
                ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.icon_method_stormwater.png"),
                StormwaterMethodology));
        }

        if (_earthworks)
        {
            analysisPages.Add(("Earthworks Analysis",
                ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.icon_method_earthworks.png"),
                EarthworksMethodology));
        }

        // The data-sources label always comes first, matching the page order below. With all five
        // flags set the list has six entries, exactly the number of slots in the grid on intro
        // page A, so no label is dropped there.
        var methodologyBullets = new List<string> { "Data Sources & Inputs" };
        methodologyBullets.AddRange(analysisPages.Select(p => p.Title));

        // The same black attributes are passed for title, body and footer text. Only the rule
        // lines get ctx.Line.
        ctx.EmitPage((pageOrign, pageSlot) =>
            DrawMethodologyIntroPageA(doc, pageOrign, layout, pageSlot, methodologyBullets,
                black, black, line, black));

        // Intro page B takes no flags, so it shows all six topics whatever analyses are included.
        ctx.EmitPage((pageOrign, pageSlot) =>
            DrawMethodologyIntroPageB(doc, pageOrign, layout, pageSlot,
                black, black, line, black));

        // The data-sources page uses the generic two-column layout with the static climate and
        // geometry sections, and its icon is extracted inline for this single page.
        ctx.EmitPage((pageOrign, pageSlot) =>
            DrawMethodologyPage(doc, pageOrign, layout, pageSlot,
                "Data Sources & Inputs", useLargeTitle: false,
                methodologyTopDescription, methodologyLeftSection, methodologyRightSection,
                black, black, line, black,
                iconBitmapPath: ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.icon_data_src.png")));

        foreach (var analysisPage in analysisPages)
        {
            // The lambda captures this local copy of the tuple. Each emitted page therefore draws
            // its own title, icon and content.
            var ap = analysisPage;
            // A page with content uses the fitted two-column analysis layout. A page whose content
            // is null falls back to the generic layout built from the static analysis sections.
            if (ap.Content is not null)
            {
                ctx.EmitPage((pageOrign, pageSlot) =>
                    DrawMethodologyAnalysisPage(doc, pageOrign, layout, pageSlot,
                        ap.Title, ap.IconPath, ap.Content,
                        black, black, line, black));
            }
            else
            {
                ctx.EmitPage((pageOrign, pageSlot) =>
                    DrawMethodologyPage(doc, pageOrign, layout, pageSlot,
                        ap.Title, useLargeTitle: false,
                        analysisTopDescription, analysisLeftSection, analysisRightSection,
                        black, black, line, black,
                        iconBitmapPath: ap.IconPath));
            }
        }
        // This runs only after every page of the chapter has been emitted.
        ctx.AlignVerso();
    }

    // ------ chapter-specific helpers ------

    internal readonly record struct MethodologySection(
        string Header,
        string? IntroParagraph,
        IReadOnlyList<(string Title, string Body)> Bullets);

    /// <summary>
    /// Calculation fills the left column and Results the right column of an analysis page. A
    /// non-empty ValidationText is appended as one extra left-column bullet.
    /// </summary>
    internal sealed record MethodologyAnalysisContent(
        string Intro,
        (string Title, string Body)[] Calculation,
        (string Title, string Body)[] Results,
        string? ValidationText = null);

    /// <summary>
    /// This draws the generic page: chrome, the title with an optional icon, a wrapped top
    /// description, then two section columns that start at the same height. Unlike the analysis
    /// page, nothing here measures the columns or shrinks their text, so the fixed sizes in
    /// DrawMethodologySectionInternal decide where each column ends.
    /// </summary>
    internal static void DrawMethodologyPage(
        Rhino.RhinoDoc doc,
        Rhino.Geometry.Point3d pageOrigin,
        ReportPageLayout L,
        int pageSlot,
        string title,
        bool useLargeTitle,
        string topDescription,
        MethodologySection leftSection,
        MethodologySection rightSection,
        Rhino.DocObjects.ObjectAttributes titleAttr,
        Rhino.DocObjects.ObjectAttributes bodyAttr,
        Rhino.DocObjects.ObjectAttributes lineAttr,
        Rhino.DocObjects.ObjectAttributes footerAttr,
        string? iconBitmapPath = null)
    {
        var o = pageOrigin;
        // The chrome is drawn before any content, so the title and text entities are added after
        // it.
        ReportPageRenderer.DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr, 0, true, true, true);

        // The title and its icon are placed by DrawMethodologyTitle so that every methodology page
        // positions them the same way.
        DrawMethodologyTitle(doc, o, L, title, iconBitmapPath, useLargeTitle, titleAttr);

        ReportHelpers.ReportAddTextEntity(
            doc,
            topDescription,
            o + ReportPageRenderer.V(L.MarginLeft, -L.Scale(MethodologyIntroTopMm)),
            L.FontSizeBody,
            bodyAttr,
            Rhino.Geometry.TextJustification.TopLeft,
            "Lato Light",
            110,
            0,
            0);

        // Despite its name, this value is only passed as the font size of both section headers.
        double methodologyGapBulletTitleMm = L.Pt(12.0);
        // Both columns wrap at 110, while the right column starts half the content width from the
        // left margin.
        double methodologySectionTextWidthMm = 110.0;
        double leftColumnXmm = L.MarginLeft;
        double rightColumnXmm = L.MarginLeft + L.ContentWidth / 2.0;
        // The value is negated because positions further down the page are negative y offsets from
        // the page origin.
        double methodologySectionTopMm = -L.Scale(MethodologySectionsTopMm);

        // The left section is drawn first. The two calls share no running position, so each column
        // stacks independently from the same top.
        DrawMethodologySectionInternal(
            doc, o, L,
            colX: leftColumnXmm,
            colW: methodologySectionTextWidthMm,
            topY: methodologySectionTopMm,
            section: leftSection,
            sectionFont: methodologyGapBulletTitleMm,
            titleAttr: titleAttr,
            bodyAttr: bodyAttr);

        // The right section uses the same top y as the left, so the two headers sit on one line.
        DrawMethodologySectionInternal(
            doc, o, L,
            colX: rightColumnXmm,
            colW: methodologySectionTextWidthMm,
            topY: methodologySectionTopMm,
            section: rightSection,
            sectionFont: methodologyGapBulletTitleMm,
            titleAttr: titleAttr,
            bodyAttr: bodyAttr);
    }

    /// <summary>
    /// The analysis page shows the record's intro, then two headed bullet columns: calculation on
    /// the left and results on the right. The columns share one body font size, which is reduced
    /// when the taller column's estimated height would run past the footer area.
    /// </summary>
    internal static void DrawMethodologyAnalysisPage(
        Rhino.RhinoDoc doc,
        Rhino.Geometry.Point3d pageOrigin,
        ReportPageLayout L,
        int pageSlot,
        string title,
        string iconBitmapPath,
        MethodologyAnalysisContent content,
        Rhino.DocObjects.ObjectAttributes titleAttr,
        Rhino.DocObjects.ObjectAttributes bodyAttr,
        Rhino.DocObjects.ObjectAttributes lineAttr,
        Rhino.DocObjects.ObjectAttributes footerAttr)
    {
        var o = pageOrigin;
        ReportPageRenderer.DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr, 0, true, true, true);
        // Analysis pages always use the normal title size and an icon path, so the title is
        // shifted right to make room for the icon.
        DrawMethodologyTitle(doc, o, L, title, iconBitmapPath, useLargeTitle: false, titleAttr);

        // Each column is half the content width, but text wraps at the fixed 110 passed below.
        double columnWidth = L.ContentWidth / 2.0;
        double leftX = L.MarginLeft;
        double rightX = L.MarginLeft + columnWidth;
        ReportHelpers.ReportAddTextEntity(doc, content.Intro, o + ReportPageRenderer.V(leftX, -L.Scale(MethodologyIntroTopMm)),
            L.FontSizeBody, bodyAttr, Rhino.Geometry.TextJustification.TopLeft, "Lato Light", 110, 0, 0);

        // Building a new list lets the validation entry be appended without touching the record's
        // fixed-length array, which is a static instance shared by every report.
        var calcBullets = new List<(string Title, string Body)>();
        foreach (var item in content.Calculation)
        {
            calcBullets.Add(item);
        }

        // Among the content fields below, only Sunlight and Wind set ValidationText, so only their
        // pages gain this extra bullet.
        if (!string.IsNullOrEmpty(content.ValidationText))
        {
            calcBullets.Add(("Validation & further reading", content.ValidationText!));
        }

        var resultBullets = content.Results;
        double sectionFont = L.Pt(12);
        double topY = -L.Scale(MethodologySectionsTopMm);
        // Both headers are bottom-justified at topY, so they sit above the line from which the
        // bullets are measured.
        ReportHelpers.ReportAddTextEntity(doc, "How the analysis is calculated", o + ReportPageRenderer.V(leftX, topY), sectionFont, titleAttr, Rhino.Geometry.TextJustification.BottomLeft, "Lato");
        ReportHelpers.ReportAddTextEntity(doc, "Understanding the results", o + ReportPageRenderer.V(rightX, topY), sectionFont, titleAttr, Rhino.Geometry.TextJustification.BottomLeft, "Lato");

        // Bullets start 5 scaled units below the header baseline, the same spacing the generic
        // section layout uses under its header.
        double bulletTopY = topY - L.Scale(5.0);
        // This is the vertical span from the bullet top down to 5 scaled units above the footer
        // rule, worked out in the page's y, which runs negative downward.
        double availableBulletHeight = bulletTopY - (L.FooterRuleY + L.Scale(5.0));

        // Fit bullet body-text font to the box so paragraphs don't overflow the footer.
        double bulletFontSize = L.FontSizeBody;
        // Both columns are estimated at the starting size with the same 110 wrap width used for
        // drawing. The taller column sets the scale, so both columns share one font size.
        double calcEstHeight = EstimateMethodologyBulletsHeight(L, calcBullets, 110.0, bulletFontSize);
        double resultsEstHeight = EstimateMethodologyBulletsHeight(L, resultBullets, 110.0, bulletFontSize);
        double estMaxHeight = Math.Max(calcEstHeight, resultsEstHeight);
        // The estMaxHeight > 0 check keeps the ratio from dividing by zero when both columns are
        // empty. For example, with 120 available and 150 estimated, the factor is 0.8 and the body
        // size drops to 80%. The L.Pt(7.5) floor wins whenever the scaled size would fall below
        // it.
        if (estMaxHeight > availableBulletHeight && estMaxHeight > 0)
        {
            bulletFontSize = Math.Max(L.Pt(7.5), bulletFontSize * availableBulletHeight / estMaxHeight);
        }

        // Both columns start at the same bulletTopY, so their first bullets line up.
        DrawMethodologyBullets(doc, o, L, leftX, 110.0, bulletTopY, calcBullets, bulletFontSize, bodyAttr);
        DrawMethodologyBullets(doc, o, L, rightX, 110.0, bulletTopY, resultBullets, bulletFontSize, bodyAttr);
    }

    /// <summary>
    /// This stacks bullets downward from topY and returns the y below the last bullet's trailing
    /// gap. Each bullet advances by the body gap, the measured body height and
    /// MethodologyBulletGapMm. Unlike DrawMethodologySectionInternal there is no minimum height,
    /// and the font size comes from the caller so the analysis page can shrink it.
    /// </summary>
    private static double DrawMethodologyBullets(
        Rhino.RhinoDoc doc,
        Rhino.Geometry.Point3d o,
        ReportPageLayout L,
        double colX,
        double colW,
        double topY,
        IReadOnlyList<(string Title, string Body)> bullets,
        double fontSize,
        Rhino.DocObjects.ObjectAttributes bodyAttr)
    {
        // Bullet column: plus sign, medium-weight title, light body text below.
        double bulletTextX = colX + L.Scale(9.0);
        // The text is indented 9 scaled units, so its wrap width is the column width less that
        // indent.
        double bulletTextWidth = colW - L.Scale(9.0);
        // The plus sign sits 2 scaled units in, inside the 9-unit indent and to the left of the
        // text.
        double bulletPlusX = colX + L.Scale(2.0);
        double running = topY;
        foreach (var bullet in bullets)
        {
            // The sign is centred 2 below the bullet top, and the title is middle-justified at the
            // same y, so the two sit level.
            double plusCenterY = running - L.Scale(2.0);
            ReportPageRenderer.DrawPlusSign(doc, o, bulletPlusX, plusCenterY,
                sizeMm: 2 * L.Scale(4.0), thicknessMm: L.Scale(0.4), bodyAttr.ObjectColor);

            // Title and body start at the same bulletTextX.
            ReportHelpers.ReportAddTextEntity(doc, bullet.Title, o + ReportPageRenderer.V(bulletTextX, plusCenterY),
                fontSize, bodyAttr, Rhino.Geometry.TextJustification.MiddleLeft, "Lato Medium");

            double bodyGap = L.Scale(5.0);
            // The height comes back from the entity just added. The next bullet therefore starts
            // below the actual wrapped body rather than an estimate of it.
            double bodyTextH = ReportHelpers.ReportAddTextEntityGetHeight(doc,
                bullet.Body, o + ReportPageRenderer.V(bulletTextX, running - bodyGap),
                fontSize, bodyAttr,
                Rhino.Geometry.TextJustification.TopLeft, "Lato Light", bulletTextWidth, 0);

            // For example, a body measuring 12 advances running by L.Scale(5) + 12 + L.Scale(3).
            // Running moves down because it is a negative y.
            running -= bodyGap + bodyTextH + L.Scale(MethodologyBulletGapMm);
        }
        return running;
    }

    /// <summary>
    /// The estimate mirrors the advance in DrawMethodologyBullets but uses a wrapped-line count in
    /// place of measured text. The title is not counted separately because it lies inside the body
    /// gap above the body.
    /// </summary>
    private static double EstimateMethodologyBulletsHeight(ReportPageLayout L, IReadOnlyList<(string Title, string Body)> bullets, double colW, double fontSize)
    {
        // Per bullet: the gap above the body plus its wrapped body lines.
        double bulletTextWidth = colW - L.Scale(9.0);
        double total = 0;
        foreach (var b in bullets)
        {
            int bodyLines = ReportPageRenderer.EstimateWrappedLineCount(b.Body, bulletTextWidth, fontSize, "Lato Light");
            // Each wrapped line is taken as 1.76 times the font size. For example, two bullets of
            // 3 and 4 lines at font size 3 give 2·L.Scale(5) + 7·3·1.76 = 2·L.Scale(5) + 36.96,
            // and the return adds one L.Scale(3) gap.
            total += L.Scale(5.0) + bodyLines * fontSize * 1.76;
        }
        // One gap between consecutive bullets; none after the last.
        return total + Math.Max(0, bullets.Count - 1) * L.Scale(MethodologyBulletGapMm);
    }

    /// <summary>
    /// The icon is placed at a fixed point, 20 across and L.Scale(20) down, and the title is
    /// bottom-justified on the title line.
    /// </summary>
    private static void DrawMethodologyTitle(Rhino.RhinoDoc doc, Rhino.Geometry.Point3d o, ReportPageLayout L, string title, string? iconBitmapPath, bool useLargeTitle, Rhino.DocObjects.ObjectAttributes titleAttr)
    {
        // With an icon, the title shifts right so that title and icon share one line.
        double titleX = iconBitmapPath is null ? L.MarginLeft : 33.0;
        // If the path is given but the file does not exist, the picture frame is skipped while the
        // title keeps its shifted x.
        if (iconBitmapPath is not null && File.Exists(iconBitmapPath))
        {
            // The cast truncates, so a scaled size of 8.9 becomes 8.
            var iconSize = new Size((int)L.Scale(8.0), (int)L.Scale(8.0));
            ReportHelpers.ReportBitmapToLayoutPictureFrame(
                doc,
                iconBitmapPath,
                o + ReportPageRenderer.V(20.0, -L.Scale(20.0)),
                iconSize,
                0,
                true);
        }

        // A large title changes both the text height and the baseline y, taking them from the
        // layout's large-title values.
        double titleHeightMm = useLargeTitle ? L.FontSizeLargeTitle : L.FontSizeTitle;
        double titleY = useLargeTitle ? L.LargeTitleY : L.TitleY;
        ReportHelpers.ReportAddTextEntity(
            doc,
            title,
            o + ReportPageRenderer.V(titleX, titleY),
            titleHeightMm,
            titleAttr,
            Rhino.Geometry.TextJustification.BottomLeft,
            "Lato");
    }

    /// <summary>
    /// This draws one generic column: a header bottom-justified at topY, an optional intro
    /// paragraph, then plus-sign bullets that each take at least minBulletHeight. It always uses
    /// the layout's body font size, with no fitting to the space left above the footer.
    /// </summary>
    private static void DrawMethodologySectionInternal(Rhino.RhinoDoc doc, Rhino.Geometry.Point3d o, ReportPageLayout L,
        double colX, double colW, double topY, MethodologySection section, double sectionFont,
        Rhino.DocObjects.ObjectAttributes titleAttr, Rhino.DocObjects.ObjectAttributes bodyAttr)
    {
        ReportHelpers.ReportAddTextEntity(
            doc, section.Header, o + ReportPageRenderer.V(colX, topY),
            sectionFont, titleAttr, Rhino.Geometry.TextJustification.BottomLeft, "Lato");

        // The column grows downwards from just below the header; the running y is its top edge.
        double running = topY - L.Scale(5.0);

        // A null or empty intro paragraph is skipped entirely, so the first bullet starts right
        // under the header.
        if (!string.IsNullOrEmpty(section.IntroParagraph))
        {
            ReportHelpers.ReportAddTextEntity(
                doc, section.IntroParagraph!, o + ReportPageRenderer.V(colX, running),
                L.FontSizeBody, bodyAttr, Rhino.Geometry.TextJustification.TopLeft, "Lato Light",
                colW, 0);
            // The drop is a fixed L.Scale(15), whatever number of lines the paragraph wraps to,
            // because its height is not measured here.
            running -= L.Scale(15.0);
        }

        double bulletTextX = colX + L.Scale(9.0);
        double bulletTextWidth = colW - L.Scale(9.0);
        // For example, if L.Scale returned 5, 6 and 22 unchanged, a body of height 8 would give 5
        // + 8 + 6 = 19 and the bullet would still advance 22. A body of height 20 would advance
        // 31.
        double minBulletHeight = L.Scale(22.0);
        double bulletPlusX = colX + L.Scale(2.0);

        // Bullets are drawn in list order. An empty list leaves just the header and the optional
        // intro.
        foreach (var bullet in section.Bullets)
        {
            double plusCenterY = running - L.Scale(2.0);
            ReportPageRenderer.DrawPlusSign(doc, o, bulletPlusX, plusCenterY,
                sizeMm: 2 * L.Scale(4.0), thicknessMm: L.Scale(0.4), bodyAttr.ObjectColor);

            // Title and body start at the same bulletTextX.
            ReportHelpers.ReportAddTextEntity(doc, bullet.Title, o + ReportPageRenderer.V(bulletTextX, plusCenterY),
                L.FontSizeBody, bodyAttr, Rhino.Geometry.TextJustification.MiddleLeft, "Lato Medium");

            double bodyGap = L.Scale(5.0);
            // The measured body height drives the advance below. Bullet titles here use
            // L.FontSizeBody and are never scaled down.
            double bodyHeight = ReportHelpers.ReportAddTextEntityGetHeight(doc, bullet.Body,
                o + ReportPageRenderer.V(bulletTextX, running - bodyGap),
                L.FontSizeBody, bodyAttr,
                Rhino.Geometry.TextJustification.TopLeft, "Lato Light", bulletTextWidth);

            // Each bullet takes at least a fixed minimum height.
            running -= System.Math.Max(minBulletHeight, bodyGap + bodyHeight + L.Scale(6.0));
        }
    }

    /// <summary>
    /// This draws the chapter's cover page. The background comes from DrawSectionIntroBackground,
    /// the large chapter title follows, then the labels passed in are placed in a three-column,
    /// two-row grid with two fixed paragraphs underneath.
    /// </summary>
    internal static void DrawMethodologyIntroPageA(
        Rhino.RhinoDoc doc,
        Rhino.Geometry.Point3d pageOrigin,
        ReportPageLayout L,
        int pageSlot,
        IReadOnlyList<string> analysisBullets,
        Rhino.DocObjects.ObjectAttributes titleAttr,
        Rhino.DocObjects.ObjectAttributes bodyAttr,
        Rhino.DocObjects.ObjectAttributes lineAttr,
        Rhino.DocObjects.ObjectAttributes footerAttr)
    {
        var o = pageOrigin;
        var bg = ColorTranslator.FromHtml("#9d897c");
        // The attributes returned by the background call style all text on this page, in place of
        // the attribute parameters passed in.
        var introTitleAttr = ReportPageRenderer.DrawSectionIntroBackground(doc, o, L, pageSlot, bg);

        ReportHelpers.ReportAddTextEntity(
            doc, "Methodology",
            o + ReportPageRenderer.V(L.MarginLeft, -L.Scale(45.0)),
            L.Pt(33), introTitleAttr, Rhino.Geometry.TextJustification.BottomLeft, "Lato",
            displayOrder: 10);

        (double X, double Y)[] bulletGrid =
        [
            (20.0, 66.5),
            (20.0, 73.5),

            (99.0, 66.5),
            (99.0, 73.5),

            (176.0, 66.5),
            (176.0, 73.5)
        ];
        (string Label, double X, double Y)[] bullets = [.. analysisBullets
            .Take(bulletGrid.Length)
            .Select((label, i) => (label, bulletGrid[i].X, bulletGrid[i].Y))];
        // Labels were paired with grid slots by index above, filling the left column top then
        // bottom, then the middle column, then the right. Take discards any label past the sixth,
        // and fewer labels leave the later slots empty.
        ReportPageRenderer.DrawSectionIntroBullets(doc, o, L, introTitleAttr, bullets, 14.0);

        const string introPara1 =
            "Models and simulations help us explore design possibilities and shape better places. While no simulation can fully capture the complexity of weather and human experience, these analyses reveal patterns, clarify relationships and identify opportunities for improvement.";
        const string introPara2 =
            "This chapter makes the process transparent, sharing the data sources, assumptions and calculations behind the findings. It provides a clear foundation for interpreting the results, comparing options and taking the design forward.";

        // The two paragraphs sit side by side, 99 scaled units wide, starting 20 and 131 across
        // and 137 down. They use the same display order as the other intro-page text.
        ReportHelpers.ReportAddTextEntity(doc, introPara1,
            o + ReportPageRenderer.V(L.Scale(20.0), -L.Scale(137.0)),
            L.Pt(9), introTitleAttr, Rhino.Geometry.TextJustification.TopLeft, "Lato Light",
            L.Scale(99.0), 0, 10);
        ReportHelpers.ReportAddTextEntity(doc, introPara2,
            o + ReportPageRenderer.V(L.Scale(131.0), -L.Scale(137.0)),
            L.Pt(9), introTitleAttr, Rhino.Geometry.TextJustification.TopLeft, "Lato Light",
            L.Scale(99.0), 0, 10);
    }

    /// <summary>
    /// This draws a hexagonal diagram page. It has a thin ring with six dots, a centred three-line
    /// heading inside it, and six topic icons with titles and short descriptions placed around it.
    /// </summary>
    internal static void DrawMethodologyIntroPageB(
        Rhino.RhinoDoc doc,
        Rhino.Geometry.Point3d pageOrigin,
        ReportPageLayout L,
        int pageSlot,
        Rhino.DocObjects.ObjectAttributes titleAttr,
        Rhino.DocObjects.ObjectAttributes bodyAttr,
        Rhino.DocObjects.ObjectAttributes lineAttr,
        Rhino.DocObjects.ObjectAttributes footerAttr)
    {
        var o = pageOrigin;
        var bg = ColorTranslator.FromHtml("#9d897c");
        var introTitleAttr = ReportPageRenderer.DrawSectionIntroBackground(doc, o, L, pageSlot, bg);

        // The ring is drawn in the colour of the returned text attributes, so ring and text match.
        DrawMethodologyIntroDiagramRing(doc, o, L, introTitleAttr.ObjectColor);

        // The heading is centred at x 146.33, the ring centre, and its top sits at 89, above the
        // ring centre at 104.4. The line breaks stack it as three lines inside the ring.
        ReportHelpers.ReportAddTextEntity(
            doc,
            "Integrated\nSustainability\nAnalysis",
            o + ReportPageRenderer.V(L.Scale(146.33),
                -L.Scale(89.0)),
            L.Pt(25), introTitleAttr,
            Rhino.Geometry.TextJustification.TopCenter, "Lato", L.Scale(88.7),
            displayOrder: 10);

        // Coordinates are raw values that DrawMethodologyIntroTopic scales. Icons sit in three
        // rows at y 31.5, 104.4 and 163.4, and the middle pair shares the ring centre's y. The
        // biodiversity topic has no matching constructor flag or analysis page.
        DrawMethodologyIntroTopic(
            doc, o, L, introTitleAttr,
            ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.icon_method_earthworks_white.png"),
            iconCenterX: 86.8, iconCenterY: 31.5,
            title: "Earthworks", titleTopMm: 37.45,
            description: "topography, cut & fill,\nterrain", descTopMm: 45.15, textCenterX: 86.8, descWidthMm: 46);
        DrawMethodologyIntroTopic(
            doc, o, L, introTitleAttr,
            ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.icon_method_microclimate_white.png"),
            iconCenterX: 210.6, iconCenterY: 31.5,
            title: "Microclimate", titleTopMm: 37.45,
            description: "UTCI, thermal comfort,\nheat mitigation", descTopMm: 45.15, textCenterX: 210.6, descWidthMm: 55);
        DrawMethodologyIntroTopic(
            doc, o, L, introTitleAttr,
            ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.icon_method_sun_white.png"),
            iconCenterX: 60.6, iconCenterY: 104.4,
            title: "Sunlight", titleTopMm: 110.3,
            description: "daylight, shadows,\nsolar exposure", descTopMm: 118, textCenterX: 60.6, descWidthMm: 56);
        DrawMethodologyIntroTopic(
            doc, o, L, introTitleAttr,
            ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.icon_method_stormwater_white.png"),
            iconCenterX: 232.1, iconCenterY: 104.4,
            title: "Stormwater", titleTopMm: 110.3,
            description: "runoff, retention,\nflooding", descTopMm: 118, textCenterX: 232.1, descWidthMm: 45);
        DrawMethodologyIntroTopic(
            doc, o, L, introTitleAttr,
            ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.icon_method_wind_white.png"),
            iconCenterX: 98.0, iconCenterY: 163.4,
            title: "Wind", titleTopMm: 171.3,
            description: "airflow, ventilation,\ncomfort", descTopMm: 178.75, textCenterX: 98.0, descWidthMm: 50);
        DrawMethodologyIntroTopic(
            doc, o, L, introTitleAttr,
            ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.icon_method_biodiversity_white.png"),
            iconCenterX: 193.0, iconCenterY: 163.4,
            title: "Biodiversity", titleTopMm: 171.3,
            description: "habitat, vegetation,\necology", descTopMm: 178.75, textCenterX: 193.0, descWidthMm: 50);
    }

    private static void DrawMethodologyIntroDiagramRing(
        Rhino.RhinoDoc doc,
        Rhino.Geometry.Point3d o,
        ReportPageLayout L,
        Color color)
    {
        // The diagram centre matches the heading centre x used on intro page B.
        const double diagramCenterXmm = 146.33;
        const double diagramCenterYmm = 104.4;
        const double clusterRadiusMm = 63.8;

        // An outer radius of 64 and an inner radius of 63.6 give a band 0.4 wide. The dot radius
        // of 63.8 is the band's centre line, so each dot sits centred on it.
        DrawFilledRingMm(doc, o, L,
            diagramCenterXmm,
            diagramCenterYmm,
            64.0,
            63.6,
            color,
            displayOrder: 10);

        // Because cos 60° = 0.5 and sin 60° = √3/2, the six dots fall 60° apart. With a radius of
        // 63.8 the offsets are 31.9 across and about 55.25 up or down.
        double clusterHorizontalOffsetMm = 0.5 * clusterRadiusMm;
        double clusterVerticalOffsetMm = 0.5 * clusterRadiusMm * Math.Sqrt(3.0);
        (double X, double Y)[] clusterCenters =
        [
            (diagramCenterXmm - clusterHorizontalOffsetMm,
                diagramCenterYmm - clusterVerticalOffsetMm),
            (diagramCenterXmm + clusterHorizontalOffsetMm,
                diagramCenterYmm - clusterVerticalOffsetMm),
            (diagramCenterXmm - clusterRadiusMm,
                diagramCenterYmm),
            (diagramCenterXmm + clusterRadiusMm,
                diagramCenterYmm),
            (diagramCenterXmm - clusterHorizontalOffsetMm,
                diagramCenterYmm + clusterVerticalOffsetMm),
            (diagramCenterXmm + clusterHorizontalOffsetMm,
                diagramCenterYmm + clusterVerticalOffsetMm)
        ];

        // Since y is measured down the page, the list runs top-left, top-right, left, right,
        // bottom-left, bottom-right.
        foreach (var centre in clusterCenters)
        {
            // Each dot has radius 2 before scaling, drawn in the ring's colour and display order.
            DrawFilledCircleMm(doc, o, L, centre.X, centre.Y,
                2.0, color,
                displayOrder: 10);
        }
    }

    /// <summary>
    /// One topic is an icon fitted in a 10-unit box at its centre, a title top-centred at
    /// titleTopMm, and a description top-centred at descTopMm that wraps at descWidthMm. All these
    /// values are raw and are scaled here.
    /// </summary>
    private static void DrawMethodologyIntroTopic(
        Rhino.RhinoDoc doc,
        Rhino.Geometry.Point3d o,
        ReportPageLayout L,
        Rhino.DocObjects.ObjectAttributes textAttr,
        string iconBitmapPath,
        double iconCenterX,
        double iconCenterY,
        string title,
        double titleTopMm,
        string description,
        double descTopMm,
        double textCenterX,
        double descWidthMm)
    {
        DrawCenteredIcon(doc, o, L, iconBitmapPath, iconCenterX, iconCenterY,
            10.0, displayOrder: 10);
        ReportHelpers.ReportAddTextEntity(doc, title,
            o + ReportPageRenderer.V(L.Scale(textCenterX), -L.Scale(titleTopMm)),
            L.Pt(14), textAttr,
            Rhino.Geometry.TextJustification.TopCenter, "Lato Medium",
            displayOrder: 10);
        ReportHelpers.ReportAddTextEntity(doc, description,
            o + ReportPageRenderer.V(L.Scale(textCenterX), -L.Scale(descTopMm)),
            L.Pt(9), textAttr,
            Rhino.Geometry.TextJustification.TopCenter, "Lato Light",
            L.Scale(descWidthMm),
            displayOrder: 10);
    }

    /// <summary>
    /// The bitmap is fitted into a square box with its aspect ratio kept, then its centre is turned
    /// into the frame position passed to the picture-frame helper.
    /// </summary>
    private static void DrawCenteredIcon(
        Rhino.RhinoDoc doc,
        Rhino.Geometry.Point3d o,
        ReportPageLayout L,
        string bitmapPath,
        double centerXmm,
        double centerYmm,
        double boxMm,
        int displayOrder)
    {
        double boxPageMm = L.Scale(boxMm);
        // Image.FromFile throws if the file is missing or is not a readable image. The using
        // declaration disposes the image once the method returns.
        using var image = Image.FromFile(bitmapPath);
        double aspectRatio = (double)image.Width / image.Height;
        double widthMm;
        double heightMm;
        // The longer side fills the box. For example, a 300×150 image has aspect 2, so it gets
        // width L.Scale(10) and half that height. A 100×200 image gets full height and half width.
        if (aspectRatio >= 1.0)
        {
            widthMm = boxPageMm;
            heightMm = boxPageMm / aspectRatio;
        }
        else
        {
            heightMm = boxPageMm;
            widthMm = boxPageMm * aspectRatio;
        }

        // Half the width is subtracted from the scaled centre x. The y is the negated centre moved
        // up by half the height, putting the frame's corner above and left of the centre.
        double xMm = L.Scale(centerXmm) - widthMm / 2.0;
        double yMm = -L.Scale(centerYmm) + heightMm / 2.0;
        // The size is rounded to whole units. Aspect preservation is off because the width and
        // height were already made proportional above.
        ReportHelpers.ReportBitmapToLayoutPictureFrame(
            doc,
            bitmapPath,
            o + ReportPageRenderer.V(xMm, yMm),
            new Size((int)Math.Round(widthMm), (int)Math.Round(heightMm)),
            displayOrder,
            preserveAspect: false);
    }

    /// <summary>
    /// This draws one solid disc. It becomes a Rhino hatch in the document when no raster context
    /// is active, and is also recorded in ReportSink when one is current.
    /// </summary>
    private static void DrawFilledCircleMm(
        Rhino.RhinoDoc doc,
        Rhino.Geometry.Point3d o,
        ReportPageLayout L,
        double centerX,
        double centerY,
        double radiusMm,
        Color color,
        int displayOrder)
    {
        var attr = ReportHelpers.ReportCreateAttributes(doc, color);
        // The display order is set on the attributes, so the hatch layers with the other
        // intro-page items that use the same order.
        attr.DisplayOrder = displayOrder;

        var center = o + ReportPageRenderer.V(L.Scale(centerX), -L.Scale(centerY));
        double radiusPageMm = L.Scale(radiusMm);
        var circle = new Rhino.Geometry.Circle(
            new Rhino.Geometry.Plane(center, Rhino.Geometry.Vector3d.ZAxis),
            radiusPageMm);
        var circleCurve = circle.ToNurbsCurve();

        if (ReportRasterContext.Current is null)
        {
            // The solid pattern is looked up by name, and index 0 is used if it is not found.
            int solidHatchIdx = doc.HatchPatterns.FindName("Solid")?.Index ?? 0;
            // Hatch.Create returns an array, and every hatch in it is added with the same
            // attributes.
            var hatches = Rhino.Geometry.Hatch.Create(
                new Rhino.Geometry.Curve[] { circleCurve },
                solidHatchIdx, rotationRadians: 0.0, scale: 1.0, tolerance: 0.001);
            foreach (var hatch in hatches)
                doc.Objects.AddHatch(hatch, attr);
        }
        // The sink call runs whether or not a hatch was added, so raster output still receives the
        // circle.
        ReportSink.Current?.AddCircle(center, radiusPageMm, color);
    }

    /// <summary>
    /// This draws an annulus in the same two ways as DrawFilledCircleMm: as a document hatch when
    /// no raster context is active, and as a sink ring whenever a sink is current.
    /// </summary>
    private static void DrawFilledRingMm(
        Rhino.RhinoDoc doc,
        Rhino.Geometry.Point3d o,
        ReportPageLayout L,
        double centerX,
        double centerY,
        double outerRadius,
        double innerRadius,
        Color color,
        int displayOrder)
    {
        var attr = ReportHelpers.ReportCreateAttributes(doc, color);
        attr.DisplayOrder = displayOrder;

        var center = o + ReportPageRenderer.V(L.Scale(centerX), -L.Scale(centerY));
        var plane = new Rhino.Geometry.Plane(center, Rhino.Geometry.Vector3d.ZAxis);
        if (ReportRasterContext.Current is null)
        {
            var outer = new Rhino.Geometry.Circle(plane, L.Scale(outerRadius)).ToNurbsCurve();
            var inner = new Rhino.Geometry.Circle(plane, L.Scale(innerRadius)).ToNurbsCurve();
            // The inner circle is reversed and passed together with the outer one, so the hatch
            // fills only the band between the two radii.
            inner.Reverse();
            int solidHatchIdx = doc.HatchPatterns.FindName("Solid")?.Index ?? 0;
            var hatches = Rhino.Geometry.Hatch.Create(
                [outer, inner],
                solidHatchIdx, rotationRadians: 0.0, scale: 1.0, tolerance: 0.001);
            foreach (var hatch in hatches)
                doc.Objects.AddHatch(hatch, attr);
        }
        // Both radii are scaled the same way as for the hatch, so the sink ring matches the
        // document geometry.
        ReportSink.Current?.AddFilledRing(
            center, L.Scale(outerRadius), L.Scale(innerRadius), color);
    }

    #region Methodology content

    /// <summary>
    /// Text for the data-sources page, drawn through DrawMethodologyPage with the two sections
    /// below.
    /// </summary>
    private static readonly string methodologyTopDescription =
        "Weather data and site geometry provide a consistent basis for comparing design options. Together, they describe the climate conditions and physical surroundings that influence the analysis.";
    /// <summary>
    /// The "\r\n\r\n" sequences inside bodies give paragraph breaks within a single bullet's text
    /// entity.
    /// </summary>
    private static readonly MethodologySection methodologyLeftSection = new(
        Header: "Climate & weather data",
        IntroParagraph: null,
        Bullets:
        [
            ("Historical weather",
                "A representative weather year provides a picture of typical seasonal conditions. The standard baseline is assembled from ERA5-Land records for 2000–2024, combining selected months from different years. It includes temperature, humidity, wind, rainfall and solar radiation."),
            ("Climate projections",
                "Exploring different climate futures helps assess how design choices may perform over time. CMIP6 climate projections provide adjustments to the baseline for assessment years between 2025 and 2075. Four emissions pathways are available: SSP1-2.6, SSP2-4.5, SSP3-7.0 and SSP5-8.5, covering different levels of future emissions.\r\n\r\nThese scenarios apply projected monthly changes in temperature and precipitation while retaining the baseline patterns of wind and solar radiation. They support comparison under possible future conditions."),
            ("Project-specific weather",
                "A supplied weather file may be used instead of the standard dataset. Its source, period and assumptions determine the conditions represented in the analysis.")
        ]);
    private static readonly MethodologySection methodologyRightSection = new(
        Header: "Buildings, terrain & vegetation",
        IntroParagraph: null,
        Bullets:
        [
            ("Buildings and surrounding context",
                "Building geometry represents the forms that cast shadows, redirect wind and shape the spaces between buildings. Available local, regional and national datasets are prioritised, with OpenStreetMap and Overture Maps providing fallback coverage. Detail varies by source; some buildings include roof geometry, while others use footprints and estimated heights."),
            ("Terrain",
                "Ground elevations establish the slopes and landforms that influence exposure, airflow and surface-water movement. Regional and national terrain datasets are used where available, with ESRI Terrain 3D providing fallback coverage. The level of detail depends on the underlying survey or elevation data."),
            ("Vegetation",
                "Tree locations and canopy dimensions help represent the influence of planting on site conditions. Available inputs combine mapped tree points with Meta/WRI canopy-height data. Where measured attributes are unavailable, tree dimensions and characteristics are estimated.\r\n\r\nProject drawings, surveys and supplied models can supplement or replace these sources. The analysis reflects the geometry included in the project, so the extent and detail of the surrounding context influence the results.")
        ]);
    /// <summary>
    /// This description and the two sections below are used only by the generic-layout branch in
    /// Emit, for an analysis page whose content is null.
    /// </summary>
    private static readonly string analysisTopDescription = "To assess solar potential and shadowing effects, we conduct a Sun Hours analysis using a GPU-accelerated ray-tracing engine. This method calculates the cumulative duration of direct sunlight exposure for every point on the site by tracing light paths from the grid points back to the solar source.";
    /// <summary>
    /// The spatial-resolution bullet is an interpolated string formatted with the culture that is
    /// current when the class's statics are initialised, so its decimal separator follows that
    /// culture.
    /// </summary>
    private static readonly MethodologySection analysisLeftSection = new(
        Header: "Simulation Parameters",
        IntroParagraph: "The analysis relies on a discretized model of time and space to ensure high-precision results. The following specific parameters were applied:",
        Bullets:
        [
            ("Computation Method", "Backward raytracing is utilized to detect obstructions and shadows cast by on-site geometry, vegetation, and the surrounding terrain."),
            ("Temporal Resolution", "Solar positions are sampled every 6 minutes (10 times per hour) to ensure accurate shadow accumulation."),
            ("Spatial Resolution", $"Analysis points are placed on a {1.0:F1} m grid across terrain and facades, with each point representing its cell’s sun exposure."),
            ("Timeframe & Location", "Solar data is based on the year 2024, adjusted for local time zone and daylight savings.")
        ]);
    private static readonly MethodologySection analysisRightSection = new(
        Header: "Assumptions & Limitations",
        IntroParagraph: null,
        Bullets:
        [
            ("Weather Conditions", "The analysis assumes clear sky conditions (maximum theoretical sunlight). It does not account for cloud cover or local weather patterns."),
            ("Context", "Shadows cast by the surrounding environment are included only for geometry explicitly modeled or captured within the site boundary (e.g., neighboring buildings and terrain).")
        ]);
    /// <summary>
    /// Sunlight has four calculation bullets plus its validation bullet against four results,
    /// making its left column the one most likely to set the shared font size.
    /// </summary>
    private static readonly MethodologyAnalysisContent SunlightMethodology = new(
        Intro: "Sunlight analysis shows where spaces receive sun or shade and how this changes throughout the day and across seasons. It supports decisions about building form, outdoor activities and seasonal shading. The calculations use GPU-accelerated ray tracing to evaluate how sunlight and skylight reach modelled surfaces, covering direct exposure, shadows and solar energy.",
        Calculation:
        [
            ("Sun position", "The sun’s position is calculated from the site’s location, orientation and selected dates and times. This establishes the direction of sunlight and how shadows move across the model."),
            ("Direct sunlight exposure", "At each analysis point, the model checks whether buildings, terrain or vegetation obstruct the path towards the sun. Repeating this check at regular intervals estimates the total duration of direct sunlight received during the assessment period."),
            ("Solar energy", "Where solar energy is assessed, the calculation combines direct sunlight with diffuse light from the sky. Radiation values come from the selected weather dataset or an assumed sky condition. Surface orientation and surrounding obstructions influence the energy received."),
            ("Spatial and time sampling", "Results are calculated at points distributed across the selected surfaces and at regular time intervals. Both settings are adjustable. Closer spacing captures smaller spatial differences, while shorter intervals capture changes in shadow position in greater detail.")
        ],
        Results:
        [
            ("Sunlight hours and solar energy", "Sunlight hours describe the duration of potential direct exposure, without reducing it for cloud cover. Solar energy describes the amount of radiation received under the selected conditions. Two spaces can receive similar hours of sunlight but different amounts of energy because of surface orientation, sun angle and sky conditions."),
            ("Seasonal comparison", "Comparing dates reveals how the same design can provide useful winter sun and summer shade. Results should be interpreted alongside the intended activities and times of use: morning sunlight at an entrance serves a different purpose from afternoon shade over a seating area."),
            ("Surrounding context", "The calculation includes obstructions represented in the analysis model, including surrounding buildings, terrain and vegetation beyond the site boundary. Their extent and level of detail influence the results. Trees contribute through their modelled canopy geometry; seasonal foliage changes are represented only where included in the model."),
            ("Consistent comparisons", "Using the same assessment periods, sampling settings and sky assumptions across design options makes differences easier to interpret. This provides a clear basis for understanding how changes to form, orientation or shading affect the spaces being designed.")
        ],
        ValidationText: "The sunlight validation study documents the calculation method, sampling assumptions and comparisons with other software.");
    /// <summary>
    /// Wind also carries ValidationText, so its left column ends with the extra validation bullet.
    /// </summary>
    private static readonly MethodologyAnalysisContent WindMethodology = new(
        Intro: "Wind analysis identifies exposed and sheltered spaces, helping shape comfortable outdoor areas. The calculations use GPU-accelerated computational fluid dynamics (CFD), based on the lattice Boltzmann method, to simulate how air moves around the modelled design.",
        Calculation:
        [
            ("Incoming wind", "Airflow is simulated for selected wind directions and incoming speeds. These conditions establish how wind approaches the site, allowing the analysis to identify where the design redirects, accelerates or slows the flow."),
            ("Airflow around the design", "The model represents buildings, terrain and other included features within a three-dimensional grid. Air moves through the spaces between these features, revealing patterns such as shelter behind buildings, acceleration around corners and wind channelled through gaps."),
            ("Wind comfort", "Comfort assessments combine simulations from several directions with the frequency and speed of winds in the selected weather dataset. They estimate how often local conditions exceed thresholds associated with different activities. Results can be assessed using Lawson, LDDC or NEN 8100 criteria."),
            ("Resolution and averaging", "Grid spacing determines the level of detail represented in the simulation. Smaller cells capture narrower gaps and more local variation. For comfort studies, the flow is allowed to develop before wind speeds are averaged over a defined period. Grid spacing, direction count and averaging settings are configurable.")
        ],
        Results:
        [
            ("Wind speed and wind comfort", "Wind-speed maps describe airflow under the selected incoming conditions. Comfort maps also account for how frequently different winds occur. A location exposed to strong but infrequent winds may therefore receive a different classification from one experiencing persistent exposure."),
            ("Activities and seasonal use", "Comfort depends on what people are doing and how long they stay. A seating area requires more shelter than a walking route. Seasonal comparisons help balance protection from cold winds with access to summer breezes, supporting spaces that remain useful throughout the year."),
            ("Surrounding context and assessment height", "Results depend on the geometry included in the simulation and the height at which wind is assessed. Neighbouring buildings, terrain and represented vegetation can influence local airflow. Conditions at pedestrian level may differ substantially from those on balconies, terraces or rooftops."),
            ("Consistent comparisons", "Using the same weather dataset, assessment height, simulation extent and calculation settings across design options makes changes easier to interpret. Comfort categories should be read alongside the intended use of each space and the criteria selected for the assessment.")
        ],
        ValidationText: "The wind validation study documents comparisons with published wind-tunnel measurements, the test settings and the influence of grid resolution on results.");
    /// <summary>
    /// Microclimate has no ValidationText, so each column has four bullets.
    /// </summary>
    private static readonly MethodologyAnalysisContent MicroclimateMethodology = new(
        Intro: "Microclimate analysis explores how sun, shade, wind and surrounding surfaces influence outdoor comfort. It helps identify opportunities to reduce heat or cold stress and extend the use of outdoor spaces. The calculations combine GPU-accelerated ray tracing and airflow simulation with the Universal Thermal Climate Index (UTCI), which expresses their combined effect as an equivalent temperature.",
        Calculation:
        [
            ("Weather conditions", "Each page describes a typical month, assessed at noon on its representative day (Klein's average day). Air temperature, humidity and solar radiation are that month's median noon values from the weather dataset."),
            ("Sun and surrounding surfaces", "Ray tracing evaluates exposure to direct sunlight, the sky and nearby surfaces. Together with surface properties and estimated surface temperatures, this determines the radiant heat experienced at each analysis point – the combined influence of sunlight and heat exchanged with the surroundings."),
            ("Local airflow", "The incoming wind is the month's typical daytime wind: its dominant direction, weighted by speed, and the median speed of winds from it, without calm hours. The simulation estimates local speeds from it, which shape how readily the body loses heat."),
            ("Thermal-comfort calculation", "Air temperature, humidity, local wind and radiant heat are combined into UTCI values. Results are expressed in degrees Celsius and grouped into categories ranging from cold stress to heat stress, with a central band representing no thermal stress.")
        ],
        Results:
        [
            ("An indicator of human experience", "UTCI provides a consistent reference for comparing conditions. It represents a standardised human response; individual experiences also depend on activity, clothing, age and personal sensitivity. The reported value is an equivalent temperature, not the local air temperature."),
            ("What design can influence", "Design changes affect shade, airflow and exposure to surrounding surfaces. Air temperature and humidity remain shared inputs across the site. Surface temperatures are estimated for each assessed moment, without tracking heat stored and released through the day. Planting and material effects are represented through simplified model properties."),
            ("Reading the site maps", "Site maps assess typical monthly conditions within the modelled design. The perceived-temperature range leaves out the coldest and warmest 1% of the site area to prevent isolated areas of extreme heat or cold from skewing the results. Read this range alongside the maps to understand where warmer, cooler and comfortable conditions occur."),
            ("Consistent comparisons", "Using the same weather conditions, assessment times, incoming wind and calculation settings across design options makes their effects easier to interpret. Comparing both warm and cold periods helps balance summer cooling with winter shelter and access to sun.")
        ]);
    /// <summary>
    /// Stormwater has two bullets per column and no validation entry, so its estimated heights are
    /// small.
    /// </summary>
    private static readonly MethodologyAnalysisContent StormwaterMethodology = new(
        Intro: "Stormwater analysis shows where rain accumulates, how it drains and which surfaces shed it. The calculations use a GPU-accelerated shallow-water simulation to move rainfall across the modelled terrain and buildings.",
        Calculation:
        [
            ("Rainfall", "Rain falls on the model at the selected intensity, in millimetres per hour, and becomes surface runoff."),
            ("Surface flow", "The terrain and buildings are sampled onto a grid whose cell size is set by the resolution. The simulation steps the flow from cell to cell, so water follows slopes, gathers in low points and runs off roofs.")
        ],
        Results:
        [
            ("Water depth", "Depth maps how much water stands on each surface at the peak of the modelled rainfall event, revealing the low points where runoff ponds."),
            ("Flow velocity and flowlines", "Velocity shows how fast water moves and where flow concentrates; flowlines trace the direction water follows as it drains. Both point to erosion-prone corridors and the channels that carry the most runoff.")
        ]);
    /// <summary>
    /// Earthworks likewise has two bullets per column and no validation entry.
    /// </summary>
    private static readonly MethodologyAnalysisContent EarthworksMethodology = new(
        Intro: "Earthworks analysis compares the proposed ground with the existing ground to show where material must be cut away or filled in.",
        Calculation:
        [
            ("Cut and fill depth", "At each analysis point on the proposed surface, a vertical ray measures the height difference to the existing surface below or above it, on a grid set by the resolution."),
            ("Depth range", "Differences are read up to the selected maximum depth; the colour scale runs symmetrically from that depth of cut to the same depth of fill.")
        ],
        Results:
        [
            ("Reading the map", "Positive values are fill and negative values are cut. Large areas of either point to where the proposed levels depart most from the site."),
            ("Statistics", "The statistics give the areas and volumes of cut and fill, and group the depths into bins of the selected size, each with its share of the area.")
        ]);

    #endregion

}
