/*
 * Builds the stormwater chapter of a report inside a Rhino document. Each page is drawn by a
 * static method that places text, images, tables and legends at offsets from a page origin through
 * ReportPageRenderer and ReportHelpers. Emit is the entry point. It returns at once when the
 * chapter is excluded. Otherwise it reads bitmap paths and statistics from the StormwaterResults
 * and gradients from the StormwaterManager given to the constructor, then passes one drawing
 * delegate per page to the ReportContext in a fixed order. Vertical offsets are negative, so
 * positions run down the page from its origin, and most are written unscaled and passed through
 * L.Scale.
 */
using syrarix.Data;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace syrarix.Exporters.Report.Chapters;

/// <summary>
/// All fields are set once by the constructor; InterventionIds is the only member that can change
/// afterwards.
/// </summary>
internal sealed class StormwaterChapter : IReportChapter
{
    public bool Included { get; }

    /// <summary>
    /// Only an included chapter asks for the Stormwater analysis. A new one-element array is built
    /// on each read, and an excluded chapter gets an empty array.
    /// </summary>
    public IReadOnlyList<AnalysisKind> RequiredAnalyses
        => Included ? new[] { AnalysisKind.Stormwater } : Array.Empty<AnalysisKind>();

    private readonly StormwaterManager _stormManager;
    private readonly string _precipitationLinearPath;
    private readonly StormwaterResults _results;

        /// <summary>
        /// Both intro pages parse this same hex string with ColorTranslator.FromHtml, so their
        /// backgrounds always get the same colour.
        /// </summary>
        private const string IntroBlueHex = "#4370B7";

    /// <summary>
    /// Draws the first intro page: the coloured background, the large "Stormwater" title, four
    /// bullet labels, scheme image A and three captions. The title, body, line and footer
    /// attributes are accepted but not used here; text takes the attributes returned by the
    /// background call instead.
    /// </summary>
    internal static void DrawStormwaterIntroPageA(
        RhinoDoc doc,
        Point3d pageOrigin,
        ReportPageLayout L,
        int pageSlot,
        ObjectAttributes titleAttr,
        ObjectAttributes bodyAttr,
        ObjectAttributes lineAttr,
        ObjectAttributes footerAttr)
    {
        var pageO = pageOrigin;
        // The attributes returned here (full) are used for every text entity on the page,
        // including the title, bullets and captions.
        var full = ReportPageRenderer.DrawSectionIntroBackground(doc, pageO, L, pageSlot, System.Drawing.ColorTranslator.FromHtml(IntroBlueHex));
        ReportHelpers.ReportAddTextEntity(doc, "Stormwater", pageO + ReportPageRenderer.V(L.MarginLeft, -L.Scale(45)), L.FontSizeLargeTitle, full, TextJustification.BottomLeft, "Lato", 0d, 0d, 10);
        // Each tuple pairs a label with two unscaled coordinates. The labels form two columns at x
        // 20 and 97, with rows at 66 and 73.5.
        ReportPageRenderer.DrawSectionIntroBullets(
            doc, pageO, L, full,
            new[]
            {
                ("Statistics & Recommendations", 20d, 66d),
                ("Depth Analysis", 20d, 73.5d),
                ("Velocity Analysis", 97d, 66d),
                ("Design Relevance", 97d, 73.5d),
            },
            12d);
        ReportPageRenderer.DrawIntroSchemeImage(doc, pageO, L, ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.stormwater_scheme_a.png"), 33d, 108d, 242d);
        // The caption x values are written as sums: 30 + 28 = 58 and 30 + 28 + 88 = 146, so the
        // first two captions sit 88 units apart. The third is placed at 241 directly.
        ReportPageRenderer.DrawIntroSchemeCaptions(
            doc, pageO, L, full,
            new[]
            {
                ("Precipitation", "Regional rainfall sets the volume and intensity of water arriving across the site.", 30d + 28d, 158d),
                ("Terrain", "Ground slope and form steer how water collects, channels, and pools on the surface.", 30d + 28d + 88d, 158d),
                ("Surface Properties", "Permeable and sealed surfaces decide how much water soaks in versus runs off.", 241d, 158d),
            },
            62d);
    }

    /// <summary>
    /// Draws the second intro page on the same blue background, with scheme image B and a single
    /// "Surface Runoff" caption at x 148.5.
    /// </summary>
    internal static void DrawStormwaterIntroPageB(
        RhinoDoc doc,
        Point3d pageOrigin,
        ReportPageLayout L,
        int pageSlot,
        ObjectAttributes titleAttr,
        ObjectAttributes bodyAttr,
        ObjectAttributes lineAttr,
        ObjectAttributes footerAttr)
    {
        var pageO = pageOrigin;
        var full = ReportPageRenderer.DrawSectionIntroBackground(doc, pageO, L, pageSlot, System.Drawing.ColorTranslator.FromHtml(IntroBlueHex));
        ReportPageRenderer.DrawIntroSchemeImage(doc, pageO, L, ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.stormwater_scheme_b.png"), 88.5, 50.0, 120);
        ReportPageRenderer.DrawIntroSchemeCaptions(
            doc, pageO, L, full,
            new[]
            {
                ("Surface Runoff", "The combined effect drives where water gathers, drains, or floods across the site.", 148.5d, 158d),
            },
            62d);
    }
    /// <summary>
    /// Passes the paragraph and bullets from content, the "Precipitation (mm)" legend label and the
    /// precipitation bitmap path to the shared key-statistics layout; it adds nothing of its own.
    /// </summary>
    internal static void DrawStormwaterKeyStatisticsPage(
        RhinoDoc doc,
        Point3d pageOrigin,
        ReportPageLayout L,
        int pageSlot,
        string? precipitationLinearBitmapPath,
        SectionKeyStatisticsContent content,
        ObjectAttributes titleAttr,
        ObjectAttributes bodyAttr,
        ObjectAttributes lineAttr,
        ObjectAttributes footerAttr)
    {
        ReportPageRenderer.DrawSectionKeyStatisticsPage(
            doc,
            pageOrigin,
            L,
            pageSlot,
            content.Paragraph,
            content.Bullets,
            "Precipitation (mm)",
            precipitationLinearBitmapPath,
            titleAttr, bodyAttr, lineAttr, footerAttr);
    }

    /// <summary>
    /// Shared by the depth and velocity analysis pages, which differ only in the title, text,
    /// gradient, unit labels, top bitmap and statistics passed in from Emit. The left column holds
    /// the intro text, statistics table and gradient legend; the right side holds the top-view
    /// image.
    /// </summary>
    internal static void DrawStormwaterAnalysisPage(
        RhinoDoc doc,
        Point3d pageOrigin,
        ReportPageLayout L,
        int pageSlot,
        string title,
        string introText,
        GradientBinding gradient,
        string gradientLegendLabel,
        string statsUnitLabel,
        string? topBitmapPath,
        IReadOnlyList<Data.Statistics.AnalysisStatistic> statistics,
        ObjectAttributes titleAttr,
        ObjectAttributes bodyAttr,
        ObjectAttributes lineAttr,
        ObjectAttributes footerAttr)
    {
        var pageO = pageOrigin;
        ReportPageRenderer.DrawPageChrome(doc, pageO, L, pageSlot, lineAttr, footerAttr, 0, true, true, true);
        ReportHelpers.ReportAddTextEntity(doc, title, pageO + ReportPageRenderer.V(L.MarginLeft, L.TitleY), L.FontSizeTitle, titleAttr, TextJustification.BottomLeft, "Lato");
        ReportHelpers.ReportAddTextEntity(doc, introText,
            pageO + ReportPageRenderer.V(L.MarginLeft, -L.Scale(35)),
            L.FontSizeBody, bodyAttr, TextJustification.TopLeft, "Lato Light", L.Scale(89));
        // Statistics block: label, table, and gradient legend
        ReportHelpers.ReportAddTextEntity(doc, "Statistics", pageO + ReportPageRenderer.V(L.MarginLeft, -L.Scale(35 + 27)),
            L.FontSizeSectionLabel, bodyAttr, TextJustification.BottomLeft, "Lato Medium");
        // The 62 passed here equals the 35 + 27 offset used for the "Statistics" label just above.
        ReportPageRenderer.DrawDistributionStatsTable(doc, pageO, L, statistics, bodyAttr,
            62d, statsUnitLabel);
        // The legend is given the same Scale(89) width as the intro text, so both left-column
        // blocks line up.
        ReportPageRenderer.DrawWindGradientLegend(doc, pageO, L,
            L.MarginLeft, -L.Scale(179d),
            L.Scale(89),
            gradient,
            gradientLegendLabel,
            bodyAttr);

        ReportPageRenderer.DrawNorthIconAt(doc, pageO, L, titleAttr, 20d, 168d, 0d);

        // The unscaled top-view box spans y -20 to -185.3. Its caption below goes at -20 - 165.3 -
        // 4 = -189.3, right-aligned to the right margin.
        double topX = L.Scale(112d);
        double topY = -L.Scale(20d);
        double topW = L.Scale(164.8);
        double topH = L.Scale(165.3);
        ReportPageRenderer.DrawTileImage(doc, pageO, topX, topY, topW, topH, topBitmapPath);
        ReportHelpers.ReportAddTextEntity(doc, "Top View", pageO + ReportPageRenderer.V(L.PageWidth - L.MarginRight, topY - topH - L.Scale(4d)),
            L.FontSizeSectionLabel, bodyAttr, TextJustification.BottomRight, "Lato Medium");
    }

    /// <summary>
    /// Draws one full-width perspective image from y -20 down 165 units, with its caption at
    /// -189.5, 4.5 units below the image's bottom edge at -185.
    /// </summary>
    internal static void DrawStormwaterPerspectivePage(
        RhinoDoc doc,
        Point3d pageOrigin,
        ReportPageLayout L,
        int pageSlot,
        string? perspectiveBitmapPath,
        ObjectAttributes lineAttr,
        ObjectAttributes bodyAttr,
        ObjectAttributes footerAttr)
    {
        var pageO = pageOrigin;
        ReportPageRenderer.DrawPageChrome(doc, pageO, L, pageSlot, lineAttr, footerAttr, 0, true, true, true);
        ReportPageRenderer.DrawTileImage(doc, pageO,
            L.MarginLeft,
            -L.Scale(20d),
            L.ContentWidth,
            L.Scale(165d),
            perspectiveBitmapPath);
        ReportHelpers.ReportAddTextEntity(doc, "Perspective View",
            pageO + ReportPageRenderer.V(L.PageWidth - L.MarginRight, -L.Scale(189.5)),
            L.FontSizeSectionLabel, bodyAttr, TextJustification.BottomRight, "Lato Medium");
    }
    /// <summary>
    /// Draws a three-column page. Columns 0 and 1 hold two text blocks and, below them, the depth
    /// top image spanning both columns. Column 2 holds a full-height velocity perspective image.
    /// </summary>
    internal static void DrawStormwaterDesignRelevancePageA(
            RhinoDoc doc,
            Point3d pageOrigin,
            ReportPageLayout L,
            int pageSlot,
            string? depthTopBitmapPath,
            string? velocityPerspectiveBitmapPath,
            ObjectAttributes titleAttr,
            ObjectAttributes bodyAttr,
            ObjectAttributes lineAttr,
            ObjectAttributes footerAttr)
    {
            var pageO = pageOrigin;
            ReportPageRenderer.DrawPageChrome(doc, pageO, L, pageSlot, lineAttr, footerAttr, 0, true, true, true);
            ReportHelpers.ReportAddTextEntity(doc, "Design Relevance", pageO + ReportPageRenderer.V(L.MarginLeft, L.TitleY), L.FontSizeTitle, titleAttr, TextJustification.BottomLeft, "Lato");
             double innerGap = L.Scale(6d);
        // Three columns separated by two gaps fill ContentWidth. For example, with ContentWidth
        // 300 and a gap of 6, columnWidth is (300 - 12) / 3 = 96, qx1 is MarginLeft + 102 and qx2
        // is MarginLeft + 204.
        double columnWidth = (L.ContentWidth - innerGap * 2d) / 3d;
        double qx0 = L.MarginLeft;
        double qx1 = L.MarginLeft + columnWidth + innerGap;
        double qx2 = L.MarginLeft + columnWidth * 2d + innerGap * 2d;
        double rightEdgeX = L.PageWidth - L.MarginRight;
            ReportHelpers.ReportAddTextEntity(
                doc,
                "Stormwater analysis in syrarix shows where rain accumulates, how it drains, and which surfaces shed or absorb it — so you can design for both heavy events and dry-season resilience.\r\n\r\nDepth mapping: You can see exactly where water ponds and how deep it gets across the site, revealing flood-prone low points and the routes runoff naturally follows.",
                pageO + ReportPageRenderer.V(qx0, -L.Scale(35 + 14)),
                L.FontSizeBody, bodyAttr, TextJustification.TopLeft, "Lato Light", columnWidth);
            ReportHelpers.ReportAddTextEntity(
                doc,
                "Velocity and flow: The analysis traces how fast water moves and where it concentrates, highlighting erosion risk and the corridors that carry the most runoff.\r\n\r\n**Quantitative metrics:** Depth and velocity are broken into area distributions, giving you hard numbers to size retention, conveyance, and treatment against the rainfall the site actually receives.",
                pageO + ReportPageRenderer.V(qx1, -L.Scale(35 + 14)),
                L.FontSizeBody, bodyAttr, TextJustification.TopLeft, "Lato Light", columnWidth);
        // The width columnWidth * 2 + innerGap covers columns 0 and 1 exactly, ending one gap
        // before qx2 (198 in the example above). Its bottom at -107.5 - 77.5 = -185 matches the
        // bottom of the tile in column 2.
        ReportPageRenderer.DrawTileImage(doc, pageO,
            x: L.MarginLeft,
            y: -L.Scale(107.5),
            w: columnWidth*2+innerGap,
            h: L.Scale(77.5),
            bitmapPath: depthTopBitmapPath);
        ReportPageRenderer.DrawTwoPartCaption(doc, pageOrigin, L, "Depth Analysis", "Terrain & Buildings Roof Area",
            qx0, -L.Scale(189.5), TextJustification.BottomLeft, bodyAttr);
        // The captions for this tile and the depth tile share the -189.5 baseline. The depth
        // caption is left-aligned at qx0 and this one is right-aligned at the right margin.
        ReportPageRenderer.DrawTileImage(doc, pageO,
            x: qx2,
            y: -L.Scale(20d),
            w: columnWidth,
            h: L.Scale(165d),
            bitmapPath: velocityPerspectiveBitmapPath);
        ReportPageRenderer.DrawTwoPartCaption(doc, pageOrigin, L, "Velocity Analysis", "Terrain & Buildings Roof Area",
            rightEdgeX, -L.Scale(189.5), TextJustification.BottomRight, bodyAttr);
    }
        /// <summary>
        /// Draws a 2×2 grid with mirrored widths. The top row has a double-width velocity image
        /// followed by a single roof-flowlines image. The bottom row has a single depth image
        /// followed by a double-width terrain-flowlines image, so both rows end at the right
        /// margin.
        /// </summary>
        internal static void DrawStormwaterDesignRelevancePageB(
        RhinoDoc doc,
        Point3d pageOrigin,
        ReportPageLayout L,
        int pageSlot,
        string? velocityPerspectiveBitmapPath,
        string? flowlinesRoofBitmapPath,
        string? depthPerspectiveBitmapPath,
        string? flowlinesTerrainBitmapPath,
        ObjectAttributes titleAttr,
        ObjectAttributes bodyAttr,
        ObjectAttributes lineAttr,
        ObjectAttributes footerAttr)
    {
            var pageO = pageOrigin;
            ReportPageRenderer.DrawPageChrome(doc, pageO, L, pageSlot, lineAttr, footerAttr, 0, true, true, true);
            double innerGap = L.Scale(6d);
        double columnWidth = (L.ContentWidth - innerGap * 2d) / 3d;
        double qx0 = L.MarginLeft;
        double qx1 = L.MarginLeft + columnWidth + innerGap;
        double qx2 = L.MarginLeft + columnWidth * 2d + innerGap * 2d;
        double rightEdgeX = L.PageWidth - L.MarginRight;
        // doubleWidth covers two columns plus the gap between them. Placed at qx1 it ends at
        // MarginLeft + 102 + 198 = MarginLeft + 300 in the example of the page above, which is the
        // right content edge.
        var doubleWidth = 2d*columnWidth+innerGap;
        // The top row ends at -20 - 78.5 = -98.5, so the bottom row starting here at -107.5 leaves
        // a 9-unit gap. The top captions sit at -103.5, inside that gap.
        var imageY = -L.Scale(107.5);
        ReportPageRenderer.DrawTileImage(doc, pageO,
            x: L.MarginLeft,
            y: -L.Scale(20d),
            w: doubleWidth,
            h: L.Scale(78.5),
            bitmapPath: velocityPerspectiveBitmapPath);
        ReportPageRenderer.DrawTwoPartCaption(doc, pageOrigin, L, "Velocity Analysis", "Terrain",
            qx0, -L.Scale(103.5), TextJustification.BottomLeft, bodyAttr);
        ReportPageRenderer.DrawTileImage(doc, pageO,
            x: qx2,
            y: -L.Scale(20d),
            w: columnWidth,
            h: L.Scale(78.5),
            bitmapPath: flowlinesRoofBitmapPath);
        ReportPageRenderer.DrawTwoPartCaption(doc, pageOrigin, L, "Flowlines Analysis", "Terrain & Buildings Roof Area",
            rightEdgeX, -L.Scale(103.5), TextJustification.BottomRight, bodyAttr);

       ReportPageRenderer.DrawTileImage(doc, pageO,
            x: L.MarginLeft,
            y: imageY,
            w: columnWidth,
            h: L.Scale(77.5),
            bitmapPath: depthPerspectiveBitmapPath);
        ReportPageRenderer.DrawTwoPartCaption(doc, pageOrigin, L, "Depth Analysis", "Terrain",
            qx0, -L.Scale(189.5), TextJustification.BottomLeft, bodyAttr);
        ReportPageRenderer.DrawTileImage(doc, pageO,
            x: qx1,
            y: imageY,
            w: doubleWidth,
            h: L.Scale(77.5),
            bitmapPath: flowlinesTerrainBitmapPath);
        ReportPageRenderer.DrawTwoPartCaption(doc, pageOrigin, L, "Flowlines Analysis", "Terrain",
            rightEdgeX, -L.Scale(189.5), TextJustification.BottomRight, bodyAttr);
    }
    /// <summary>
    /// Stores its arguments without checking them. When included is false, Emit draws nothing and
    /// RequiredAnalyses is empty.
    /// </summary>
    public StormwaterChapter(bool included, StormwaterManager stormManager, string precipitationLinearPath, StormwaterResults results)
    {
        Included = included;
        _stormManager = stormManager;
        _precipitationLinearPath = precipitationLinearPath;
        _results = results;
    }

    // Optional intervention ids for the "Suggested Interventions" page.
    private static readonly int[] DefaultInterventionIds = { 30, 31, 23, 22, 26, 24 };
    internal IReadOnlyList<int> InterventionIds
    {
        get => _interventionIds;
        // Only a list of exactly six ids is kept. Null or any other count, such as five ids, falls
        // back to the shared default array.
        set => _interventionIds = value is { Count: 6 } ? value : DefaultInterventionIds;
    }
    private IReadOnlyList<int> _interventionIds = DefaultInterventionIds;
    /// <summary>
    /// Copies everything the page delegates need into locals, which the lambdas below capture. A
    /// missing result turns into null bitmap paths and statistics through ?., and those nulls are
    /// passed to the draw methods as they are.
    /// </summary>
    public void Emit(ReportContext ctx)
    {
        // This early return is the only check on Included that can stop Emit; the Included passed
        // to EmitChapter below is always true by then.
        if (!Included) return;
        var doc = ctx.Doc;
        var pageLayout = ctx.PageLayout;
        var blackAttributes = ctx.Black;
        var lineAttributes = ctx.Line;
        var depthTop = _results.DepthTop;
        var depthPerspective = _results.DepthPerspective;
        var velocityTop = _results.VelocityTop;
        var velocityPerspective = _results.VelocityPerspective;
        var flowlinesRoofPerspective = _results.FlowlinesRoofPerspective;
        var flowlinesTerrainPerspective = _results.FlowlinesTerrainPerspective;
        var depthGradient = _stormManager.Gradient;
        var velocityGradient = _stormManager.VelocityGradient;
        var precipitationLinearPath = _precipitationLinearPath;

        void EmitPage(Action<Point3d, int> draw) => ctx.EmitPage(draw);
        void AlignVerso() => ctx.AlignVerso();
        // Emits pages in a fixed order: the four single pages, then whatever emitAnalyses emits,
        // then both design-relevance pages. A designRelevancePages value of zero or less skips the
        // last two pages; any positive value emits both, not that many.
        void EmitChapter(
            bool include,
            Action<Point3d, int> introA,
            Action<Point3d, int> introB,
            Action<Point3d, int> keyStatistics,
            Action<Point3d, int> suggestedInterventions,
            Action emitAnalyses,
            int designRelevancePages,
            Action<Point3d, int> designRelevanceA,
            Action<Point3d, int> designRelevanceB)
        {
            if (!include) return;
            EmitPage(introA);
            EmitPage(introB);
            EmitPage(keyStatistics);
            EmitPage(suggestedInterventions);
            emitAnalyses();
            if (designRelevancePages > 0)
            {
                // AlignVerso is called before the design-relevance pair, so they start from
                // whatever page position it sets.
                AlignVerso();
                EmitPage(designRelevanceA);
                EmitPage(designRelevanceB);
            }
        }

        // Each delegate receives the page origin and slot from ctx.EmitPage. The key-statistics
        // text is built inside its delegate, not ahead of time.
        EmitChapter(
            Included,
            (pageOrign, pageSlot) => DrawStormwaterIntroPageA(doc, pageOrign, pageLayout, pageSlot, blackAttributes, blackAttributes, lineAttributes, blackAttributes),
            (pageOrign, pageSlot) => DrawStormwaterIntroPageB(doc, pageOrign, pageLayout, pageSlot, blackAttributes, blackAttributes, lineAttributes, blackAttributes),
            (pageOrign, pageSlot) => DrawStormwaterKeyStatisticsPage(doc, pageOrign, pageLayout, pageSlot, precipitationLinearPath, BuildStormwaterKeyStatisticsContent(), blackAttributes, blackAttributes, lineAttributes, blackAttributes),
            (pageOrign, pageSlot) => ReportPageRenderer.DrawSuggestedInterventionsPage(doc, pageOrign, pageLayout, pageSlot, blackAttributes, blackAttributes, lineAttributes, blackAttributes, _interventionIds, 80d),
            () =>
            {
                // The four analysis pages go depth analysis, depth perspective, velocity analysis,
                // velocity perspective. Each pair uses the matching gradient and unit (mm for
                // depth, m/s for velocity).
                EmitPage((pageOrign, pageSlot) => DrawStormwaterAnalysisPage(doc, pageOrign, pageLayout, pageSlot, "Depth Analysis",
                    "Depth maps how much water stands on each surface at the peak of the modelled rainfall event, revealing the low points where runoff ponds and the routes it naturally follows across the site.",
                    depthGradient, "Water Depth, mm", "mm", depthTop?.BitmapPath, depthTop?.Statistics,
                    blackAttributes, blackAttributes, lineAttributes, blackAttributes));
                EmitPage((pageOrign, pageSlot) => DrawStormwaterPerspectivePage(doc, pageOrign, pageLayout, pageSlot, depthPerspective?.BitmapPath,
                    lineAttributes, blackAttributes, blackAttributes));
                EmitPage((pageOrign, pageSlot) => DrawStormwaterAnalysisPage(doc, pageOrign, pageLayout, pageSlot, "Velocity Analysis",
                    "Velocity traces how fast water moves and where flow concentrates as it drains, highlighting erosion-prone corridors and the channels that carry the most runoff during the event.",
                    velocityGradient, "Flow Velocity, m/s", "m/s", velocityTop?.BitmapPath, velocityTop?.Statistics,
                    blackAttributes, blackAttributes, lineAttributes, blackAttributes));
                EmitPage((pageOrign, pageSlot) => DrawStormwaterPerspectivePage(doc, pageOrign, pageLayout, pageSlot, velocityPerspective?.BitmapPath,
                    lineAttributes, blackAttributes, blackAttributes));
            },
            designRelevancePages: 2,
            (pageOrign, pageSlot) => DrawStormwaterDesignRelevancePageA(doc, pageOrign, pageLayout, pageSlot, depthTop?.BitmapPath, velocityPerspective?.BitmapPath,
                blackAttributes, blackAttributes, lineAttributes, blackAttributes),
            (pageOrign, pageSlot) => DrawStormwaterDesignRelevancePageB(doc, pageOrign, pageLayout, pageSlot, velocityPerspective?.BitmapPath,
                flowlinesRoofPerspective?.BitmapPath, depthPerspective?.BitmapPath, flowlinesTerrainPerspective?.BitmapPath,
                blackAttributes, blackAttributes, lineAttributes, blackAttributes));
    }

    /// <summary>Key-stat copy for the Key Statistics page.</summary>
    private static SectionKeyStatisticsContent BuildStormwaterKeyStatisticsContent()
    {
        // The precipitation text comes from the global settings and has two parts. The first is
        // used as the paragraph; the second is split into separate intervention bullets.
        var (strongPart, rawInterventionParagraph) = UI.InsightsUI.GetPrecipitationReportText(Data.SyrarixData.GlobalSettings);
        return new SectionKeyStatisticsContent(strongPart, ReportHelpers.ReportSplitInterventionParagraphs(rawInterventionParagraph));
    }
}
