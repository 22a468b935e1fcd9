/*
 * Draws the two "How to read this report?" guide pages into the Rhino document at fixed report
 * slots 3 and 4. Each page gets the shared chrome, then a full-page guide picture, then wrapped
 * text blocks placed from static tables of millimetre positions. Page A then adds its large title.
 * The chapter is always included and needs no analysis results, so its content depends only on the
 * layout and resources passed in.
 */
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace syrarix.Exporters.Report.Chapters
{
    /// <summary>
    /// "How to read this report?" A + B — two two-column guide spreads (PNG art full-bleed,
    /// left/right explanation slots), each on its fixed <c>pageSlot</c>.
    /// </summary>
    internal sealed class HowToReadChapter : IReportChapter
    {
        /// <summary>
        /// Always true, so the guide pages cannot be switched off.
        /// </summary>
        public bool Included => true;

        // Static guide text / artwork only — no analysis data.
        public IReadOnlyList<AnalysisKind> RequiredAnalyses => Array.Empty<AnalysisKind>();

        // ---- Guide page A/B copy ---------------------------------------------------------------

        private readonly record struct GuideText(string Text, double XMm, double TopMm, double WidthMm, bool Centered = false);

        /// <summary>
        /// XMm and TopMm are millimetres from the page's left and top edges and pass through
        /// L.Scale. With Centered set, XMm is the block's centre: the third entry at 210.3 mm and
        /// 117.7 mm wide spans about 151.5 to 269.2 mm.
        /// </summary>
        private static readonly GuideText[] GuideAText =
        {
            new GuideText(
                "Understand your site’s climate so design decisions respond to local conditions from the start.",
                XMm: 27.8, TopMm: 66.2, WidthMm: 78d),
            new GuideText(
                "Start with local temperatures, rainfall and wind to understand what your project needs to prepare for.",
                XMm: 35.9, TopMm: 144d, WidthMm: 71d),
            new GuideText(
                "Seasonal changes can become design opportunities. If winter and summer winds arrive from different directions, "
                + "buildings and planting can block cold winds while letting cooling summer breezes flow through.",
                XMm: 210.3, TopMm: 112.2, WidthMm: 117.7, Centered: true),
            new GuideText(
                "Make spaces work across the seasons by adapting the design to changing sunlight, temperatures and wind.",
                XMm: 142.9, TopMm: 151.9, WidthMm: 83.6),
        };

        /// <summary>
        /// The last three entries share x and width, forming a narrow right-hand column at 232.8 mm
        /// whose rows are set apart only by their TopMm values.
        /// </summary>
        private static readonly GuideText[] GuideBText =
        {
            new GuideText(
                "Comfort and sustainability depend on several factors working together. Explore multiple analysis types side by side, "
                + "using each discovery to refine the design.",
                XMm: 27.2, TopMm: 42.8, WidthMm: 83.6),
            new GuideText(
                "A change that improves one condition may affect another. Read the maps together to explore these relationships "
                + "and find a balance that suits the space.",
                XMm: 27.4, TopMm: 121.9, WidthMm: 139.5),
            new GuideText(
                "Use the percentages to compare results, track improvements and guide the next design decision.",
                XMm: 27.4, TopMm: 155d, WidthMm: 139.5),
            new GuideText(
                "Position buildings and outdoor spaces to make the most of sunlight, shade and shelter.",
                XMm: 232.8, TopMm: 75.4, WidthMm: 38.8),
            new GuideText(
                "Adjust building height and shape to bring sunlight where it’s needed and reduce wind exposure.",
                XMm: 232.8, TopMm: 112.7, WidthMm: 38.8),
            new GuideText(
                "Use trees and planting to create shade, soften winds and make outdoor spaces more welcoming.",
                XMm: 232.8, TopMm: 148.4, WidthMm: 38.8),
        };

        /// <summary>
        /// Asks for slots 3 and 4 explicitly instead of sequential pages. Page B takes no title
        /// attributes, so it receives only body, line and footer attributes.
        /// </summary>
        public void Emit(ReportContext ctx)
        {
            ctx.EmitFixedSlot(3, (o, slot) => DrawHowToReadPageA(
                ctx.Doc, o, ctx.PageLayout, slot,
                ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.guide_a.png"),
                ctx.Black, ctx.Black, ctx.Line, ctx.Black));

            ctx.EmitFixedSlot(4, (o, slot) => DrawHowToReadPageB(
                ctx.Doc, o, ctx.PageLayout, slot,
                ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.guide_b.png"),
                ctx.Black, ctx.Line, ctx.Black));
        }

        /// <summary>
        /// Each block is top-justified at its own depth and wraps at its scaled width. Centered
        /// changes only the horizontal justification, from left to centre.
        /// </summary>
        private static void DrawGuideText(RhinoDoc doc, Point3d o, ReportPageLayout L,
            IEnumerable<GuideText> slots, ObjectAttributes bodyAttr)
        {
            foreach (var g in slots)
            {
                ReportHelpers.ReportAddTextEntity(doc, g.Text,
                    o + ReportPageRenderer.V(L.Scale(g.XMm), -L.Scale(g.TopMm)),
                    L.FontSizeBody, bodyAttr,
                    (g.Centered ? TextJustification.Center : TextJustification.Left) | TextJustification.Top,
                    "Lato Light",
                    L.Scale(g.WidthMm), 0d, 0);
            }
        }

        internal static void DrawHowToReadPageA(RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, int pageSlot,
            string guideHalfBitmapPath,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            var o = pageOrigin;
            ReportPageRenderer.DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr);

            // Guide bitmap from page top; the title is drawn over it last.
            DrawGuideHalfFullBleed(doc, o, L, guideHalfBitmapPath);

            // Text is added after the picture, and page A's title is added after this.
            DrawGuideText(doc, o, L, GuideAText, bodyAttr);

            ReportHelpers.ReportAddTextEntity(doc, "How to read this report?",
                o + ReportPageRenderer.V(L.MarginLeft + L.Scale(6d), L.LargeTitleY),
                L.FontSizeLargeTitle, titleAttr,
                TextJustification.Left | TextJustification.Bottom, "Lato", 0d, 0d, 0);
        }

        internal static void DrawHowToReadPageB(RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, int pageSlot,
            string guideHalfBitmapPath,
            ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            var o = pageOrigin;
            ReportPageRenderer.DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr);

            // Same order as page A (chrome, picture, text), but with no title.
            DrawGuideHalfFullBleed(doc, o, L, guideHalfBitmapPath);

            DrawGuideText(doc, o, L, GuideBText, bodyAttr);
        }

        /// <summary>
        /// The frame is anchored at the page origin and sized to the page width and height, each
        /// rounded to a whole number.
        /// </summary>
        private static void DrawGuideHalfFullBleed(RhinoDoc doc, Point3d o, ReportPageLayout L, string bitmapPath)
        {
            ReportHelpers.ReportBitmapToLayoutPictureFrame(doc, bitmapPath,
                o + ReportPageRenderer.V(0d, 0d),
                new Size((int)Math.Round(L.PageWidth), (int)Math.Round(L.PageHeight)), 0, false);
        }
    }
}
