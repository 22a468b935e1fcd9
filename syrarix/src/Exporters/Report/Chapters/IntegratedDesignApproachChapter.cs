/*
 * Draws two full-page report pages. Each has a coloured background, page chrome, a Sankey picture
 * loaded from an embedded PNG that is first extracted to a temporary file, and text labels over
 * the picture. Emit does nothing when Included is false. Otherwise it hands the context two page
 * callbacks, and each one extracts its picture and calls the page-A or page-B drawer with the
 * origin and slot the context supplies. Page A also lists up to six chapter titles given to the
 * constructor, which ForwardChapterTitles can build from six flags. Positions are millimetre
 * values passed through the layout's Scale and given as negative Y offsets from the page origin.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace syrarix.Exporters.Report.Chapters;

/// <summary>
/// Two report pages presenting the integrated design approach. This type emits only its own pages.
/// </summary>
internal sealed class IntegratedDesignApproachChapter : IReportChapter
{
    /// <summary>
    /// Chapter titles listed as bullets on page A. This is never null after construction, because a
    /// null argument becomes an empty array.
    /// </summary>
    private readonly IReadOnlyList<string> _forwardChapters;

    private const string ApproachParagraph1 =
        "Our design process uses environmental analysis as a practical tool, not just a final check. By running simulations early and often, we ensure the project adapts to its specific location and climate conditions. We combine multiple types of analysis to build a complete picture of the site’s performance.";

    private const string ApproachParagraph2 =
        "This modular framework allows us to stack critical environmental studies – such as sunlight, wind, and microclimate – to drive comprehensive decision-making, while maintaining the flexibility to integrate broader ecological systems as the project evolves.";

    public bool Included { get; }

    /// <summary>
    /// Empty, so this chapter asks for no analysis results.
    /// </summary>
    public IReadOnlyList<AnalysisKind> RequiredAnalyses { get; } = Array.Empty<AnalysisKind>();

    public IntegratedDesignApproachChapter(bool included, IReadOnlyList<string>? forwardChapters = null)
    {
        Included = included;
        // Replacing null with an empty array lets DrawIdaBullets read Count directly, and in that
        // case it draws no bullets.
        _forwardChapters = forwardChapters ?? Array.Empty<string>();
    }

    internal static IReadOnlyList<string> ForwardChapterTitles(
        bool executiveSummary,
        bool futureClimateProjections,
        bool sunlight,
        bool wind,
        bool microclimate,
        bool stormwater)
    {
        // The order of the checks sets the order of the bullets. For example, sunlight and wind
        // alone give ["Sunlight and Shadows", "Wind"], which are laid out as the first two rows of
        // the left column.
        var list = new List<string>(6);
        if (executiveSummary)
            list.Add("Executive Summary");
        if (futureClimateProjections)
            list.Add("Future Climate Projections");
        if (sunlight)
            list.Add("Sunlight and Shadows");
        if (wind)
            list.Add("Wind");
        if (microclimate)
            list.Add("Microclimate");
        if (stormwater)
            list.Add("Stormwater");
        return list;
    }

    public void Emit(ReportContext ctx)
    {
        // An excluded chapter adds no pages at all.
        if (!Included)
            return;

        // The callback gets the page origin and slot from the context. The resource is extracted
        // inside the callback, just before drawing.
        ctx.EmitPage((o, s) =>
        {
            // The returned path is what page A opens with Image.FromFile, so it must name a
            // readable PNG.
            string pathA = ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.sankey_a.png");
            DrawIntegratedDesignApproachPageA(ctx.Doc, o, ctx.PageLayout, s, pathA, _forwardChapters, ctx.Black, ctx.Black, ctx.Line, ctx.Black);
        });
        ctx.EmitPage((o, s) =>
        {
            string pathB = ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.sankey_b.png");
            DrawIntegratedDesignApproachPageB(ctx.Doc, o, ctx.PageLayout, s, pathB, ctx.Line, ctx.Black);
        });
    }

    /// <summary>
    /// First Integrated Design Approach spread: left title and bullets, Sankey bitmap, paragraphs.
    /// <paramref name="sankeyBitmapPath"/> must point to an existing PNG (caller extracts or resolves resource path).
    /// </summary>
    internal static void DrawIntegratedDesignApproachPageA(
        RhinoDoc doc,
        Point3d pageOrigin,
        ReportPageLayout L,
        int pageSlot,
        string sankeyBitmapPath,
        IReadOnlyList<string> forwardChapters,
        ObjectAttributes titleAttr,
        ObjectAttributes bodyAttr,
        ObjectAttributes lineAttr,
        ObjectAttributes footerAttr)
    {
        Point3d o = pageOrigin;
        // The same colour is used as the page B background and as the label colour in the page A
        // overlay.
        Color integratedDesignApproachBackground = ColorTranslator.FromHtml("#bc625e");
        ObjectAttributes textAttr = ReportHelpers.ReportCreateAttributes(doc, Color.White);
        // The rectangle covers the full page width and height, measured from the page origin.
        ReportHelpers.ReportDrawFilledRectangle(doc, o, L.PageWidth, L.PageHeight, integratedDesignApproachBackground, -100);
        // White attributes are passed for both text roles, so the chrome reads against the
        // coloured background.
        ReportPageRenderer.DrawPageChrome(doc, o, L, pageSlot, textAttr, textAttr, 0, drawFooterRule: true);

        ReportHelpers.ReportAddTextEntity(doc, "Integrated Design Approach", o + ReportPageRenderer.V(L.MarginLeft, -L.Scale(45)), L.FontSizeLargeTitle, textAttr, TextJustification.BottomLeft, "Lato");

        double col1XMm = L.MarginLeft;
        // The second column starts 110 units right of the left margin without going through Scale.
        // For example, a margin of 20 puts it at 130.
        double col2XMm = L.MarginLeft + 100 + 10;
        DrawIdaBullets(doc, o, L, textAttr, forwardChapters, col1XMm, col2XMm);

        string p1 = ApproachParagraph1;
        string p2 = ApproachParagraph2;
        // Both paragraphs share the same scaled top at 90, so they sit side by side under the two
        // bullet columns.
        double p1YMm = -L.Scale(90);
        double p2YMm = -L.Scale(90);
        ReportHelpers.ReportAddTextEntity(doc, p1, o + ReportPageRenderer.V(col1XMm, p1YMm), L.FontSizeBody, textAttr, TextJustification.TopLeft, "Lato Light", 100);
        double col2ParaLeft = L.MarginLeft + 100 + 10;
        ReportHelpers.ReportAddTextEntity(doc, p2, o + ReportPageRenderer.V(col2ParaLeft, p2YMm), L.FontSizeBody, textAttr, TextJustification.TopLeft, "Lato Light", 100);

        using Image sankeyMeasure = Image.FromFile(sankeyBitmapPath);
        int iw = sankeyMeasure.Width;
        int ih = sankeyMeasure.Height;
        double imgWMm = L.Scale(277);
        // The height keeps the source aspect ratio. For example, with Scale(277) = 277 and a
        // 2000×1000 source, the height is 277 × 0.5 = 138.5.
        double imgHMm = imgWMm * ((double)ih / iw);
        // Adding the height to the scaled 190 position pins the bottom edge there, so a taller
        // source image grows upward rather than down the page.
        double imgYMm = -L.Scale(190) + imgHMm;
        double imgXMm = L.MarginLeft;
        // Width and height are rounded to whole numbers because System.Drawing.Size takes
        // integers.
        ReportHelpers.ReportBitmapToLayoutPictureFrame(
            doc,
            sankeyBitmapPath,
            o + ReportPageRenderer.V(imgXMm, imgYMm),
            new System.Drawing.Size((int)Math.Round(imgWMm), (int)Math.Round(imgHMm)),
            0,
            false,
            null);
        // The labels are added after the picture frame, at fixed millimetre positions.
        DrawSankeyPageAOverlay(doc, o, L, imgXMm, imgYMm, imgWMm, imgHMm, iw, ih);
    }

    private static void DrawIdaBullets(RhinoDoc doc, Point3d o, ReportPageLayout L, ObjectAttributes whiteAttr,
        IReadOnlyList<string> titles, double col1XMm, double col2XMm)
    {
        // L.Pt(12) gives the bullet text size, and half of it is also used to lift the plus sign.
        double fontSize = L.Pt(12);
        // At most six titles are drawn, and any beyond six are ignored. Indices 0–2 fill the left
        // column and 3–5 the right.
        for (int i = 0; i < titles.Count && i < 6; i++)
        {
            int col = i < 3 ? 0 : 1;
            int row = i % 3;
            double cx = col == 0 ? col1XMm : col2XMm;
            // Rows are 7.5 mm apart starting at 66. For example, i = 4 gives col 1, row 1, top
            // 73.5, which becomes a baseline at -Scale(73.5).
            double topMm = 66 + row * 7.5;
            double baselineYMm = -L.Scale(topMm);
            // Raising the mid point by half the font size centres the plus sign on the text line
            // instead of on its baseline.
            double midYMm = baselineYMm + fontSize / 2;
            // The sign is 4 scaled units wide, starting 2 right of the column edge. The text at +9
            // therefore leaves a gap after it.
            ReportPageRenderer.DrawPlusSign(doc, o, cx + L.Scale(2), midYMm, L.Scale(4), L.Scale(0.4), whiteAttr.ObjectColor);
            // Bottom-left justification puts the title's baseline at baselineYMm.
            ReportHelpers.ReportAddTextEntity(doc, titles[i], o + ReportPageRenderer.V(cx + L.Scale(9), baselineYMm), fontSize, whiteAttr, TextJustification.BottomLeft, "Lato Medium");
        }
    }

    /// <summary>Second Integrated Design Approach spread (full-width Sankey B).</summary>
    internal static void DrawIntegratedDesignApproachPageB(
        RhinoDoc doc,
        Point3d pageOrigin,
        ReportPageLayout L,
        int pageSlot,
        string sankeyBitmapPath,
        ObjectAttributes lineAttr,
        ObjectAttributes footerAttr)
    {
        Point3d o = pageOrigin;
        // The same background and white chrome as page A, so the two pages match.
        Color integratedDesignApproachBackground = ColorTranslator.FromHtml("#bc625e");
        ObjectAttributes textAttr = ReportHelpers.ReportCreateAttributes(doc, Color.White);
        ReportHelpers.ReportDrawFilledRectangle(doc, o, L.PageWidth, L.PageHeight, integratedDesignApproachBackground, -100);
        ReportPageRenderer.DrawPageChrome(doc, o, L, pageSlot, textAttr, textAttr, 0, drawFooterRule: true);

        using Image sankeyBMeasure = Image.FromFile(sankeyBitmapPath);
        int bw = sankeyBMeasure.Width;
        int bh = sankeyBMeasure.Height;
        // Page B uses a 227 scaled width at X = 0, so the picture starts flush with the page's
        // left edge.
        double imgWMm = L.Scale(227);
        double imgHMm = imgWMm * ((double)bh / bw);
        // The same bottom anchor as page A: the bottom sits at the scaled 190 and the image
        // extends upward by its height.
        double imgYMm = -L.Scale(190) + imgHMm;
        double imgXMm = 0;
        ReportHelpers.ReportBitmapToLayoutPictureFrame(
            doc,
            sankeyBitmapPath,
            o + ReportPageRenderer.V(imgXMm, imgYMm),
            new System.Drawing.Size((int)Math.Round(imgWMm), (int)Math.Round(imgHMm)),
            0,
            false,
            null);
        DrawSankeyPageBOverlay(doc, o, L, imgXMm, imgYMm, imgWMm, imgHMm, bw, bh);
    }

    /// <summary>
    /// Labels for the Sankey_A picture, placed at fixed page positions in millimetres.
    /// </summary>
    private static void DrawSankeyPageAOverlay(
        RhinoDoc doc,
        Point3d o,
        ReportPageLayout L,
        double imageX,
        double imageTop,
        double imageW,
        double imageH,
        int sourceW,
        int sourceH)
    {
        // The labels use the page background colour.
        ObjectAttributes orange = ReportHelpers.ReportCreateAttributes(doc, ColorTranslator.FromHtml("#bc625e"));

        // The numbers are X, baseline and height in millimetres, all passed through Scale by
        // DrawSankeyMmLabel. Headings use height 3.1 and their sublabels 1.6.
        DrawSankeyMmLabel(doc, o, L, "Sustainability", 32, 158, 5, orange, TextJustification.BottomLeft);
        DrawSankeyMmLabel(doc, o, L, "Comfort", 214, 134, 3.1, orange, TextJustification.BottomCenter);
        // This sublabel's baseline is 4.5 below its heading's, the same spacing used for
        // Resilience and Wellbeing.
        DrawSankeyMmLabel(doc, o, L, "Physical Experience", 214, 138.5, 1.6, orange, TextJustification.BottomCenter);

        double resilienceTextTopMm = 157;
        DrawSankeyMmLabel(doc, o, L, "Resilience", 214, resilienceTextTopMm, 3.1, orange, TextJustification.BottomCenter);
        DrawSankeyMmLabel(doc, o, L, "Adaptive Capacity", 214, resilienceTextTopMm + 4.5, 1.6, orange, TextJustification.BottomCenter);

        // Wellbeing sits 23 mm below Resilience, at baseline 180.
        double wellbeingTextTopMm = 157 + 23;
        DrawSankeyMmLabel(doc, o, L, "Wellbeing", 214, wellbeingTextTopMm, 3.1, orange, TextJustification.BottomCenter);
        DrawSankeyMmLabel(doc, o, L, "Psychological and Social", 214, wellbeingTextTopMm + 4.5, 1.6, orange, TextJustification.BottomCenter);

    }
    /// <summary>
    /// Labels for the full-width Sankey_B picture. All topic rows share the 237 mm column.
    /// </summary>
    private static void DrawSankeyPageBOverlay(
        RhinoDoc doc,
        Point3d o,
        ReportPageLayout L,
        double imageX,
        double imageTop,
        double imageW,
        double imageH,
        int sourceW,
        int sourceH)
    {
        // White text is used for every topic row on page B.
        ObjectAttributes white = ReportHelpers.ReportCreateAttributes(doc, Color.White);

        // Rows step 14.65 mm from 40 to 186.5: 40 + 10 × 14.65 = 186.5 for the eleventh row. To
        // keep the spacing when adding a row, continue that step.
        DrawSankeyTopicLabel(doc, o, L, "Materiality", "Thermal Mass | Circular Economy", 40, white, 237);
        DrawSankeyTopicLabel(doc, o, L, "Microclimate", "Outdoor Thermal | UHI Mitigation", 54.65, white, 237);
        DrawSankeyTopicLabel(doc, o, L, "Wind", "Natural Ventilation | Air Quality", 69.3, white, 237);
        DrawSankeyTopicLabel(doc, o, L, "Terrain", "Topography | Drainage | Shelter", 83.95, white, 237);
        DrawSankeyTopicLabel(doc, o, L, "Sunlight", "Daylighting | Solar Gain | Circadian", 98.6, white, 237);
        DrawSankeyTopicLabel(doc, o, L, "Stormwater", "Flood Mitigation | Water Cycling", 113.25, white, 237);
        DrawSankeyTopicLabel(doc, o, L, "Soundscape", "Acoustic Quality | Nature Sounds", 127.9, white, 237);
        DrawSankeyTopicLabel(doc, o, L, "Carbon Footprint", "Embodied | Operational Carbon", 142.55, white, 237);
        DrawSankeyTopicLabel(doc, o, L, "Biodiversity", "Ecosystem Services | Habitat", 157.2, white, 237);
        DrawSankeyTopicLabel(doc, o, L, "Visual Connection", "Prospect | Nature Views | Outlook", 171.85, white, 237);
        DrawSankeyTopicLabel(doc, o, L, "Vegetation", "Green Roofs | Planting | Biophilic", 186.5, white, 237);
    }

    private static void DrawSankeyTopicLabel(RhinoDoc doc, Point3d o, ReportPageLayout L, string title, string subtitle,
        double titleTopMm, ObjectAttributes attr, double labelX)
    {
        // The title has height 2.2 and the subtitle 1.3. The subtitle's top is 4.5 below the
        // title's top, and both are left-aligned at labelX.
        DrawSankeyTopMmLabel(doc, o, L, title, labelX, titleTopMm, 2.2, attr);
        DrawSankeyTopMmLabel(doc, o, L, subtitle, labelX, titleTopMm + 4.5, 1.3, attr);
    }

    private static void DrawSankeyReferenceLabel(RhinoDoc doc, Point3d o, ReportPageLayout L, string text,
        double pxX, double pxY, double heightMm, ObjectAttributes attr, double? pageXOverrideMm = null)
    {
        const double imageX = 20.0;
        const double imageW = 558.0;
        const double imageH = 157.6764705882353;
        const int refW = 6324;
        const int refH = 1787;

        double imageHScaled = L.Scale(imageH);
        double imageTopY = -L.Scale(198) + imageHScaled;
        double pageX = pageXOverrideMm.HasValue
            ? L.Scale(pageXOverrideMm.Value)
            : L.Scale(imageX) + L.Scale(imageW) * pxX / refW;
        double baselineY = imageTopY - imageHScaled * pxY / refH;
        ReportHelpers.ReportAddTextEntity(doc, text,
            o + ReportPageRenderer.V(pageX, baselineY),
            L.Scale(heightMm), attr, TextJustification.TopLeft, "Lato", 0, 0, 20);
    }

    private static void DrawSankeyMmLabel(RhinoDoc doc, Point3d o, ReportPageLayout L, string text, double xMm,
        double baselineMm, double heightMm, ObjectAttributes attr, TextJustification justification)
    {
        // Only the millimetre position and height are scaled here. The justification comes from
        // the caller, so baselineMm is the anchor for bottom-justified text.
        ReportHelpers.ReportAddTextEntity(doc, text,
            o + ReportPageRenderer.V(L.Scale(xMm), -L.Scale(baselineMm)),
            L.Scale(heightMm), attr, justification, "Lato", 0, 0, 20);
    }

    private static void DrawSankeyTopMmLabel(RhinoDoc doc, Point3d o, ReportPageLayout L, string text, double xMm,
        double topMm, double heightMm, ObjectAttributes attr)
    {
        // Justification is always TopLeft, so topMm places the top of the text rather than its
        // baseline.
        ReportHelpers.ReportAddTextEntity(doc, text,
            o + ReportPageRenderer.V(L.Scale(xMm), -L.Scale(topMm)),
            L.Scale(heightMm), attr, TextJustification.TopLeft, "Lato", 0, 0, 20);
    }
}
