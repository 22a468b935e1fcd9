/*
 * Lays out the report's pages as Rhino layout geometry. Each page method takes a page origin and a
 * ReportPageLayout, draws the shared chrome through DrawPageChrome, then places titles, renders,
 * legends and statistic bars. Positions are offsets from the page's top-left corner, built with
 * V(x, y) using negative y, and are mostly converted from millimetres with L.Scale or from points
 * with L.Pt. Low-level drawers such as DrawSizedImage, DrawFilledRoundedRect, DrawCoverRule and
 * DrawQuarterRing add Rhino objects only when ReportRasterContext.Current is null, and record the
 * same shape on ReportSink.Current when one is set. Gradient strips, bars and progress bars are
 * first built as bitmaps through ReportHelpers and then placed as sized images.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.Linq;
using syrarix.Data;
using syrarix.Data.Statistics;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace syrarix.Exporters.Report
{
    /// <summary>
    /// Renders the microclimate analysis report into Rhino page layouts.
    ///
    /// Positions are page units with Y pointing up, so offsets measured from the
    /// page top are negated and scaled through <see cref="ReportPageLayout"/>.
    /// Text, lines, filled shapes and images are added to the document and, when
    /// a raster pass is active, recorded on the report sink as well.
    /// </summary>
    static class ReportPageRenderer
    {
        /// <summary>Leading slots that carry no page number.</summary>
        public const int FrontMatterSlots = 4;

        /// <summary>The contents page's 1-based slot.</summary>
        public const int TocSlot = 2;

        /// <summary>Display order for full-bleed artwork and its overlays.</summary>
        internal const int FullBleedZ = 10;

        /// <summary>Title baseline of the coloured intro pages, in mm from the page top.</summary>
        internal const double ColoredIntroTitleBaselineMm = 45d;

        /// <summary>
        /// Gap between the analysis legend's sub-labels and the gradient strip above them.
        /// </summary>
        internal const double AnalysisLegendBaselineOffsetMm = 4d;

        /// <summary>Whether the intervention step captions are baked into the scheme image.</summary>
        private const bool InterventionCaptionsBakedIn = true;

        /// <summary>North icon radius in mm.</summary>
        private const double NorthIconRadiusMm = 3.5d;


        /// <summary>
        /// Physical report-page number for a 1-based print-slot index.
        /// </summary>
        internal static int PageNumberOfSlot(int pageSlot) => pageSlot - 1;

        /// <summary>Draws the front cover.</summary>
        internal static void DrawCoverPage(RhinoDoc doc, Point3d pageOrigin,
            ReportPageLayout L,
            string reportTitle, string subtitle, string site,
            string projectName, string companyName, string logoBitmapPath,
            ObjectAttributes titleAttr,
            ObjectAttributes bodyAttr, ObjectAttributes lineAttr,
            ReportCoverArtwork artwork)
        {
            // Shrinks a font height in proportion so the measured text fits the given room. For
            // example, text 120 wide at height 10 with 90 of room gets height 10 × 90 / 120 = 7.5.
            // Text that already fits keeps its height, so the result never grows. This assumes the
            // measured width scales linearly with height.
            double Fit(string text, double height, double room, string fontName)
                => ReportText.Width(text, height, fontName) > room
                    ? height * (room / ReportText.Width(text, height, fontName)) : height;

            var o = pageOrigin;
            // The front panorama spans the full page width across the cover band. DrawSizedImage
            // treats the given point as the image's top-left corner and stretches the image to
            // exactly this size.
            DrawSizedImage(doc, artwork.FrontPanorama, o + V(0, L.CoverBandY), L.PageWidth, L.CoverBandHeight);
            // The title's left edge is kept in a variable because the company name's available
            // room is later measured from the end of the title that starts here.
            double titleLeftX = L.CoverX(14.65556);
            ReportHelpers.ReportAddTextEntity(doc, reportTitle,
                o + V(titleLeftX, L.CoverTitleY), L.FontSizeCoverTitle,
                titleAttr, TextJustification.BottomLeft, "Lato Light");
            double left = L.CoverX(13.95);
            // Room for the site and project text runs from this left edge to 4 short of the logo
            // box's left side, which is the logo's right edge minus its width.
            double descriptionLimit = L.CoverLogoRightX - L.CoverLogoWidth - L.CoverX(4) - left;
            // Without a project name, the site alone sits on the location line at the standard
            // location size and shrinks only if it is too wide. With a project name, the project
            // and site texts both fit within the logo box's vertical band.
            if (string.IsNullOrWhiteSpace(projectName))
                ReportHelpers.ReportAddTextEntity(doc, site, o + V(left, L.CoverLocationY),
                    Fit(site, L.FontSizeCoverLocation, descriptionLimit, "Lato"), titleAttr, TextJustification.BottomLeft, "Lato");
            else
            {
                // siteY is the bottom of the logo box. The project name hangs from the logo's top
                // (TopLeft) and the site stands on the logo's bottom (BottomLeft), so both stay
                // within the logo's height.
                double siteY = L.CoverLogoTopY - L.CoverLogoHeight;
                // The project name starts from an 8 mm height and the site from 4 mm, and each is
                // shrunk to the shared description width.
                double projectHeight = Fit(projectName, L.Scale(8), descriptionLimit, "Lato");
                ReportHelpers.ReportAddTextEntity(doc, projectName, o + V(left, L.CoverLogoTopY),
                    projectHeight, titleAttr, TextJustification.TopLeft, "Lato");
                ReportHelpers.ReportAddTextEntity(doc, site, o + V(left, siteY),
                    Fit(site, L.Scale(4), descriptionLimit, "Lato"), titleAttr, TextJustification.BottomLeft, "Lato");
            }
            // A user logo is used only when a path is given and the file exists. Otherwise the
            // embedded default logo resource is extracted to a temporary file and drawn in its
            // place.
            var logoPath = !string.IsNullOrWhiteSpace(logoBitmapPath) && System.IO.File.Exists(logoBitmapPath)
                ? logoBitmapPath
                : ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.syrarix_logo.svg");
            // DrawCoverLogo reads the chosen file's aspect ratio, so the file must be loadable as
            // a System.Drawing bitmap.
            DrawCoverLogo(doc, logoPath, o, L);
            // The company name goes on the title baseline, right-aligned to the logo's right edge,
            // and is skipped when blank. Its room is the space between the end of the title and 10
            // before that edge, so a long name shrinks instead of running into the title.
            if (!string.IsNullOrWhiteSpace(companyName))
            {
                // The title is measured at its own font and size to find where it ends, starting
                // from titleLeftX.
                double titleWidth = ReportText.Width(reportTitle, L.FontSizeCoverTitle, "Lato Light");
                double companyLeft = titleLeftX + titleWidth;
                double companyLimit = L.CoverLogoRightX - L.CoverX(10) - companyLeft;
                ReportHelpers.ReportAddTextEntity(doc, companyName,
                    o + V(L.CoverLogoRightX, L.CoverTitleY),
                    Fit(companyName, L.FontSizeCoverTitle, companyLimit, "Lato Light"), titleAttr, TextJustification.BottomRight, "Lato Light");
            }
            // The cover's footer rule starts 14.95 in on the cover's horizontal scale and runs to
            // 282 (see DrawCoverRule).
            DrawCoverRule(doc, o, L, 14.95, lineAttr);
        }

        /// <summary>Draws the closing cover.</summary>
        internal static void DrawClosingCoverPage(RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L,
            string qrBitmapPath, ObjectAttributes bodyAttr, ObjectAttributes lineAttr,
            ReportCoverArtwork artwork)
        {
            var o = pageOrigin;
            // Two 105 mm squares and a 66 mm right-hand image across the cover band.
            const double closingMargin = 15d;
            // The left edges are 15, 123.05 and 231, which leaves gaps of 3.05 and 2.95 between
            // tiles on the cover's horizontal scale. The last tile ends at 231 + 66 = 297.
            DrawSizedImage(doc, artwork.FirstSquare, o + V(L.CoverX(closingMargin), L.CoverBandY), L.CoverX(105), L.CoverBandHeight);
            DrawSizedImage(doc, artwork.SecondSquare, o + V(L.CoverX(123.05), L.CoverBandY), L.CoverX(105), L.CoverBandHeight);
            DrawSizedImage(doc, artwork.BackPanorama, o + V(L.CoverX(231), L.CoverBandY), L.CoverX(66), L.CoverBandHeight);

            // Crop the QR to its ink bounds, not the surrounding white, and fit
            // those bounds into a 24.14 mm box.
            using (var qr = new System.Drawing.Bitmap(qrBitmapPath))
            {
                // QrInkBounds gives the ink rectangle in the bitmap's pixel coordinates; its Left,
                // Top, Width and Height are used below. The whole bitmap is still placed, but it
                // is scaled and shifted so that only this rectangle lands in the target box.
                var ink = ReportCoverArtwork.QrInkBounds(qr);
                // Scale x and y independently so the ink box fills the target exactly.
                double qrX = L.CoverX(24.14) / ink.Width, qrY = L.Scale(24.14) / ink.Height;
                // The full bitmap is drawn shifted left by ink.Left and up by ink.Top in scaled
                // units, so the ink's top-left corner lands on the margin, 157.66 below the page
                // top. For example, with ink.Left = 20 px and qrX = 0.1, the image starts 2 units
                // left of the margin and the white border falls outside the box.
                DrawSizedImage(doc, qrBitmapPath,
                    o + V(L.CoverX(closingMargin) - ink.Left * qrX,
                          -L.Scale(157.66) + ink.Top * qrY),
                    qr.Width * qrX, qr.Height * qrY);
            }
            // The website line sits on the same left margin as the artwork and QR, on a fixed
            // baseline below the QR.
            ReportHelpers.ReportAddTextEntity(doc, "www.syrarix.com",
                o + V(L.CoverX(closingMargin), -L.Scale(187.6941114)), L.Pt(10.5), bodyAttr, TextJustification.BottomLeft, "Lato Light");
            // The closing cover's rule starts at the same 15 margin as the artwork above it.
            DrawCoverRule(doc, o, L, closingMargin, lineAttr);
        }

        /// <summary>Cover footer rule at a half-point plot weight.</summary>
        private static void DrawCoverRule(RhinoDoc doc, Point3d o, ReportPageLayout L,
            double left, ObjectAttributes lineAttr)
        {
            // The attributes are duplicated, so overriding colour and plot weight here does not
            // change the shared line attributes passed in by the caller.
            var ruleAttr = lineAttr.Duplicate();
            ruleAttr.ObjectColor = System.Drawing.Color.Black;
            // Both sources are switched to the object itself. Otherwise Rhino would keep taking
            // colour and plot weight from the layer and ignore the values set on this object.
            ruleAttr.ColorSource = ObjectColorSource.ColorFromObject;
            ruleAttr.PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject;
            ruleAttr.PlotWeight = L.Scale(0.17638888888888887);
            // The rule runs from the given left position to 282 on the cover's horizontal scale,
            // at the layout's cover rule height.
            var a = o + V(L.CoverX(left), L.CoverRuleY);
            var b = o + V(L.CoverX(282), L.CoverRuleY);
            // A real line is added only in the Rhino layout pass. When a sink is set, it receives
            // the same endpoints, colour and weight in either pass.
            if (ReportRasterContext.Current == null)
                doc.Objects.AddLine(a, b, ruleAttr);
            ReportSink.Current?.AddLine(a, b, System.Drawing.Color.Black, ruleAttr.PlotWeight);
        }

        /// <summary>
        /// Places an image stretched to exactly width × height, with its top-left corner at the
        /// given point; the image's aspect ratio is not kept. In the Rhino pass it becomes a
        /// picture frame with alpha transparency enabled. Callers that want the natural shape, such
        /// as DrawCoverLogo and DrawIntroSchemeImage, compute a matching height first.
        /// </summary>
        internal static void DrawSizedImage(RhinoDoc doc, string path, Point3d topLeft, double width, double height)
        {
            // A picture-frame origin is the bottom-left corner, so lower it by the drawn height.
            var plane = new Plane(topLeft - Vector3d.YAxis * height,
                Vector3d.XAxis, Vector3d.YAxis);
            if (ReportRasterContext.Current == null)
            {
                // The new object's id is passed on so its alpha transparency can be enabled right
                // after it is added.
                var id = doc.Objects.AddPictureFrame(plane, path, false, width, height, false, true);
                ReportHelpers.EnablePictureFrameAlphaTransparency(doc, id);
            }
            // Record the same source image and rectangle for the raster pass.
            ReportSink.Current?.AddImage(topLeft, path, width, height);
        }

        /// <summary>Page chrome with an optional title.</summary>
        internal static void DrawSimplePage(RhinoDoc doc, Point3d pageOrigin,
            ReportPageLayout L, int pageSlot, string title,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr,
            ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            var o = pageOrigin;
            // The chrome is drawn first, so the optional title is added after the border, footer
            // rule and page number.
            DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr);

            // A null or empty title leaves a bare chrome page, the same as DrawBlankPage produces.
            if (!string.IsNullOrEmpty(title))
            {
                ReportHelpers.ReportAddTextEntity(doc, title,
                    o + V(L.MarginLeft, L.TitleY), L.FontSizeTitle,
                    titleAttr, TextJustification.BottomLeft, "Lato");
            }
        }

        /// <summary>
        /// Draws page chrome only, with the default options: a border, a footer rule and, for slots
        /// past the front matter, a page number.
        /// </summary>
        internal static void DrawBlankPage(RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, int pageSlot,
            ObjectAttributes lineAttr, ObjectAttributes footerAttr)
            => DrawPageChrome(doc, pageOrigin, L, pageSlot, lineAttr, footerAttr);

        /// <summary>
        /// Draws the common page furniture in a fixed order: the optional North icon, the border,
        /// the footer rule, then the page number. displayOrder is passed on to the rule and the
        /// number, so coloured intro pages can lift them above a full-page fill.
        /// </summary>
        internal static void DrawPageChrome(RhinoDoc doc, Point3d o, ReportPageLayout L, int pageSlot,
            ObjectAttributes lineAttr, ObjectAttributes footerAttr, int displayOrder = 0,
            bool drawBorder = true, bool drawFooterRule = true, bool drawPageNumber = true, bool showNorthArrow = false)
        {
            if (showNorthArrow)
                DrawNorthIcon(doc, o, L, footerAttr);

            // The border is drawn only at display order 0. A caller that passes a non-zero order,
            // such as DrawSectionIntroBackground with FullBleedZ, gets no border even with
            // drawBorder set.
            if (drawBorder && displayOrder == 0)
                ReportHelpers.ReportDrawRectangle(doc, o, L.PageWidth, L.PageHeight, lineAttr);

            if (drawFooterRule)
                ReportHelpers.ReportAddLine(doc,
                    o + V(L.MarginLeft, L.FooterRuleY),
                    o + V(L.PageWidth - L.MarginRight, L.FooterRuleY), lineAttr, displayOrder);

            // Slots 1 to 4 never get a number. Slot 5 is the first numbered page and shows 4,
            // because PageNumberOfSlot subtracts one.
            if (!drawPageNumber || pageSlot <= FrontMatterSlots)
                return; // front matter and pages that opt out carry no number

            int num = PageNumberOfSlot(pageSlot);
            // The page number's baseline sits FooterTextOffsetY below the footer rule, in the
            // footer margin.
            double tExtent = L.FooterRuleY - L.FooterTextOffsetY;
            string numStr = num.ToString();
            // Even slots number on the right, odd slots on the left.
            if (pageSlot % 2 == 0)
            {
                // For example, slot 6 (page 5) is right-aligned to the right margin, while slot 5
                // (page 4) skips this branch and is left-aligned at the margin below.
                ReportHelpers.ReportAddTextEntity(doc, numStr, o + V(L.PageWidth - L.MarginRight, tExtent), L.FontSizeFooter,
                    footerAttr, TextJustification.BottomRight, "Lato Light", 0, 0, displayOrder);
                return;
            }
            ReportHelpers.ReportAddTextEntity(doc, numStr, o + V(L.MarginLeft, tExtent), L.FontSizeFooter,
                footerAttr, TextJustification.BottomLeft, "Lato Light", 0, 0, displayOrder);
        }

        /// <summary>Directional analysis page: one card per direction, North icon and legend.</summary>
        internal static void DrawAnalysisDirPage(RhinoDoc doc, Point3d pageOrigin,
            ReportPageLayout L, int pageSlot,
            string sectionTitle, string subtitle,
            GradientBinding gradient, string legendTitle,
            string[] legendSubLabels,
            IReadOnlyList<AnalysisDirCard> cards,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr,
            ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            var o = pageOrigin;
            DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr);

            // The gradient's current maximum, truncated to an integer, is the count passed to
            // ToArray. The resulting colours go to the legend, which draws the smooth strip here
            // because a gradient is always supplied.
            int maxValue = (int)gradient.MaxValue.CurrentValue;
            var colors = gradient.ToArray(maxValue);

            ReportHelpers.ReportAddTextEntity(doc, sectionTitle,
                o + V(L.MarginLeft, L.TitleY), L.FontSizeTitle,
                titleAttr, TextJustification.BottomLeft, "Lato");
            if (!string.IsNullOrEmpty(subtitle))
            {
                ReportHelpers.ReportAddTextEntity(doc, subtitle,
                    o + V(L.MarginLeft, L.SubtitleY), L.FontSizeSectionLabel,
                    bodyAttr, TextJustification.BottomLeft, "Lato Light");
            }

            // The North icon is placed in the top-right corner with the title attributes, beside
            // the section title.
            DrawNorthIcon(doc, o, L, titleAttr);

            // Cards fill columns from the left. Each column is ImageColWidth wide with ImageGutter
            // between columns, so column 2 starts at MarginLeft + 2 × (width + gutter), the same x
            // the legend uses.
            for (int col = 0; col < cards.Count; col++)
            {
                var card = cards[col];
                double colX = L.MarginLeft + col * (L.ImageColWidth + L.ImageGutter);

                ReportHelpers.ReportAddTextEntity(doc, card.DirectionLabel,
                    o + V(colX, L.DateLabelY), L.FontSizeDateLabel,
                    bodyAttr, TextJustification.BottomLeft, "Lato Medium");

                // Each render is placed as a square with ImageColWidth on both sides, rounded to
                // whole units for the Size.
                ReportHelpers.ReportBitmapToLayoutPictureFrame(doc, card.BitmapPath,
                    o + V(colX, L.ImageGridTop),
                    new System.Drawing.Size((int)Math.Round(L.ImageColWidth), (int)Math.Round(L.ImageColWidth)));

                // A card without statistics gets no distribution bar under its image.
                if (card.Statistics is not null)
                    DrawHistogramBar(doc, o, L, colX, card.Statistics, bodyAttr);
            }
            // The legend is drawn last, in smooth mode with the page's gradient, so its stop
            // captions come from the gradient rather than from the colour array.
            DrawAnalysisLegend(doc, o, L, colors, legendTitle, legendSubLabels, lineAttr, bodyAttr, true, gradient);
        }

        /// <summary>
        /// Velocity-flowlines analysis page: explanatory text and the gradient legend
        /// on the left, the East and West renders in the first row, and the North and
        /// South renders in the second row, each with its caption below.
        /// </summary>
        internal static void DrawVelocityFlowlinesAnalysisPage(RhinoDoc doc, Point3d pageOrigin,
            ReportPageLayout L, int pageSlot,
            string introText, GradientBinding gradient, string gradientLegendLabel,
            string row1LeftBitmapPath, string row1RightBitmapPath,
            string topNorthBitmapPath, string topSouthBitmapPath,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr,
            ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            var o = pageOrigin;
            DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr);

            ReportHelpers.ReportAddTextEntity(doc, "Velocity Flowlines Analysis",
                o + V(L.MarginLeft, L.TitleY), L.FontSizeTitle,
                titleAttr, TextJustification.BottomLeft, "Lato");

            // cw3 is one third of the content width after two 6-unit gutters. The text column is 6
            // narrower than cw3 and the legend gap is 6 wider than a gutter, so rightX = margin +
            // leftW + legendW lands where a plain three-column grid starts its second column, and
            // farX starts the third.
            double gut = L.Scale(6);
            double cw3 = (L.ContentWidth - 2 * gut) / 3;

            double leftW = cw3 - L.Scale(6);
            double legendW = gut + L.Scale(6);
            double margin = L.MarginLeft;
            double rightX = margin + leftW + legendW;
            double farX = rightX + cw3 + gut;
            double pageRight = L.PageWidth - L.MarginRight;

            // explanatory text in the left column
            ReportHelpers.ReportAddTextEntity(doc, introText,
                o + V(margin, -L.Scale(35)), L.FontSizeBody,
                bodyAttr, TextJustification.TopLeft, "Lato Light", leftW);
            // The wind gradient legend sits in the same left column as the intro text, with its
            // nominal top 92 below the page top.
            DrawWindGradientLegend(doc, o, L, margin, -L.Scale(92), leftW,
                gradient, gradientLegendLabel, bodyAttr);

            // First row: the East and West tiles are 78.5 tall and start 20 below the top. The
            // left caption is aligned to its tile's left edge and the right caption to the page's
            // right margin, both on a baseline 103.5 down.
            DrawWindTile(doc, o, L, rightX, -L.Scale(20), cw3, L.Scale(78.5),
                ("Top View", "East", row1LeftBitmapPath),
                rightX, -L.Scale(103.5), TextJustification.BottomLeft, bodyAttr);

            DrawWindTile(doc, o, L, farX, -L.Scale(20), cw3, L.Scale(78.5),
                ("Top View", "West", row1RightBitmapPath),
                pageRight, -L.Scale(103.5), TextJustification.BottomRight, bodyAttr);

            // The North tile runs from the margin across the text column, the legend gap and the
            // second column. Its width is leftW + legendW + cw3, which equals two columns plus one
            // gutter.
            double westEdgeX = leftW + legendW + cw3;
            DrawWindTile(doc, o, L, margin, -L.Scale(107.5), westEdgeX, L.Scale(77.5),
                ("Top View", "North", topNorthBitmapPath),
                margin, -L.Scale(189.5), TextJustification.BottomLeft, bodyAttr);

            // The South tile reuses the third column under the West tile, and its caption is
            // right-aligned to the page margin.
            DrawWindTile(doc, o, L, farX, -L.Scale(107.5), cw3, L.Scale(77.5),
                ("Top View", "South", topSouthBitmapPath),
                pageRight, -L.Scale(189.5), TextJustification.BottomRight, bodyAttr);
        }

        /// <summary>
        /// Draws a segmented percentage bar at any given position and size, with percentage
        /// captions in a row below it. It works like DrawHistogramBar but takes its own x, y, width
        /// and height and never draws segment names.
        /// </summary>
        internal static void DrawWindHistogramBar(RhinoDoc doc, Point3d o, ReportPageLayout L, double x, double y, double w, double h,
            IReadOnlyList<AnalysisStatistic> statistics, ObjectAttributes bodyAttr)
        {
            // A null statistics list draws nothing.
            if (statistics == null)
                return;

            // Total rows and rows with zero or negative percentages are dropped, so neither the
            // bar nor the captions show empty segments. If no rows remain, nothing is drawn.
            var rows = statistics.Where(s => !s.IsTotalRow && s.Percentage > 0).ToList();
            if (rows.Count == 0) return;

            double barRight = x + w;
            // Percentage captions sit in a row below the bar.
            double labelY = y - h - L.Scale(3);

            // Each segment's fraction is its percentage divided by 100, and the corner radius is a
            // quarter of the bar height.
            DrawSegmentedRoundedBar(doc, o + V(x, y), w, h, h / 4, rows.Select(it =>
                (it.Percentage / 100.0, System.Drawing.Color.FromArgb(it.ColorArgb))).ToList());

            double cursor = x;
            var lastRow = rows[^1];
            foreach (var s in rows)
            {
                bool isFirst = ReferenceEquals(s, rows[0]);
                bool isLast = ReferenceEquals(s, lastRow);
                // For caption placement, the last segment is taken to end at the bar's right edge,
                // so totals that are not exactly 100 leave no gap or overshoot. For example, 40
                // and 59.5 on a bar 100 wide give caption spans 0–40 and 40–100.
                double segEnd = isLast ? barRight : cursor + s.Percentage / 100.0 * w;
                double segW = segEnd - cursor;

                string pctStr = ImageOverlayRenderer.FormatPercentage(s.Percentage);
                // A value that formats as "0" gets no caption, though its segment still takes up
                // width in the bar.
                if (pctStr != "0")
                {
                    // The first value sits on the left, the last on the right,
                    // the others centred under their segment.
                    Point3d pctAt;
                    TextJustification pctJust;
                    if (isFirst) { pctAt = o + V(cursor, labelY); pctJust = TextJustification.BottomLeft; }
                    else if (isLast) { pctAt = o + V(barRight, labelY); pctJust = TextJustification.BottomRight; }
                    else { pctAt = o + V(cursor + segW / 2, labelY); pctJust = TextJustification.BottomCenter; }
                    ReportHelpers.ReportAddTextEntity(doc, pctStr, pctAt, L.FontSizeLegendSub, bodyAttr, pctJust, "Lato");
                }

                // The cursor moves to this segment's end, where the next segment's caption span
                // starts.
                cursor = segEnd;
            }

            // the explicit % unit follows the final value
            ReportHelpers.ReportAddTextEntity(doc, "%", o + V(barRight, labelY), L.FontSizeLegendSub, bodyAttr,
                TextJustification.BottomLeft, "Lato");
        }

        /// <summary>
        /// Continuous wind gradient strip with value captions centred on its inner
        /// stops and the unit caption beneath it.
        /// </summary>
        internal static void DrawWindGradientLegend(RhinoDoc doc, Point3d o, ReportPageLayout L,
            double x, double topY, double w, GradientBinding gradient, string label, ObjectAttributes bodyAttr)
        {
            // Moving topY down by 6 minus the strip height puts the strip's bottom where a 6-tall
            // strip starting at the given top would end. For example, a top of −92 ends the strip
            // at −98 in scaled units.
            double stripHeight = L.Scale(4.86);
            topY -= L.Scale(6) - stripHeight;
            const int stripSteps = 32;
            // The strip bitmap is 32 px tall and as wide as the strip's aspect ratio requires. For
            // example, w = 60 and height 4.86 give round(32 × 60 / 4.86) = 395 px. The Max guards
            // keep the divisor non-zero and the width at least 1 px.
            int stripWidthPx = Math.Max(1, (int)Math.Round(stripSteps * w / Math.Max(stripHeight, 0.0001)));
            var stripPng = ReportHelpers.GenerateGradientStripBitmap(
                gradient.Stops, gradient.Stepped,
                stripWidthPx, stripSteps, 0.25);
            DrawSizedImage(doc, stripPng, o + V(x, topY), w, stripHeight);

            // When GradientLabel returns null for a stop, its caption is min + (max − min) ×
            // position with the gradient's decimals. For example, 0 to 10 at position 0.25 with 1
            // decimal gives 2.5.
            double min = gradient.MinValue.CurrentValue, max = gradient.MaxValue.CurrentValue;
            int decimals = (int)gradient.Decimal.CurrentValue;
            var orderedStops = gradient.Stops.OrderBy(s => s.Position).ToList();
            // This holds the right edge of the last caption drawn. Starting at double.MinValue
            // means the first inner stop always passes the overlap test.
            double nextCaptionLeft = double.MinValue;

            // Center captions on each inner stop. Skip any caption that would
            // collide with the preceding one, which can happen when adjacent
            // stops are close or use long labels.
            for (int s = 1; s < orderedStops.Count - 1; s++)
            {
                // Stops are taken in position order, and only those between the first and last get
                // captions, so the strip's ends stay unlabelled. With two or fewer stops, no
                // caption is drawn.
                var stop = orderedStops[s];
                string capText = ReportNumberFormat.GradientLabel(stop.Label) ?? (min + (max - min) * stop.Position).ToString("F" + decimals);
                double centerXmm = x + stop.Position * w;
                // Each half-width is estimated as 0.3 × font size per character, about 0.6 of the
                // size per character in total. This is a rough estimate, not a measured width.
                double approxHalfWidthMm = capText.Length * L.FontSizeLegendSub * 0.30d;
                // A caption whose estimated left edge would cross the last drawn caption's right
                // edge is skipped. The next stop is then compared with that same earlier caption.
                if (centerXmm - approxHalfWidthMm < nextCaptionLeft) continue;
                nextCaptionLeft = centerXmm + approxHalfWidthMm;
                // The text colour follows the stop's weighted brightness, 0.299 R + 0.587 G +
                // 0.114 B. Below 140 of 255 it is white, otherwise black; for example, pure blue
                // scores 29 and gets white, while pure yellow scores 226 and gets black.
                var stopTextColor = 0.299 * stop.Color.R + 0.587 * stop.Color.G + 0.114 * stop.Color.B < 140 ? System.Drawing.Color.White : System.Drawing.Color.Black;
                // Each caption gets its own attribute set carrying that contrast colour.
                var stopAttr = ReportHelpers.ReportCreateAttributes(doc, stopTextColor);
                ReportHelpers.ReportAddTextEntity(doc, capText,
                    o + V(centerXmm, topY - stripHeight / 2),
                    L.FontSizeLegendSub, stopAttr, TextJustification.MiddleCenter, "Lato Light");
            }

            // the unit caption sits below the strip's left end
            ReportHelpers.ReportAddTextEntity(doc, label,
                o + V(x, topY - stripHeight - L.Scale(3)), L.FontSizeSectionLabel,
                bodyAttr, TextJustification.TopLeft, "Lato Medium");
        }

        /// <summary>Tile image with a two-part caption at the given anchor.</summary>
        internal static void DrawWindTile(RhinoDoc doc, Point3d o, ReportPageLayout L,
            double x, double y, double w, double h,
            (string, string, string) tile, double captionX, double captionY, TextJustification captionJust, ObjectAttributes bodyAttr)
        {
            // The image is drawn before the caption. The tuple's first two items are the caption's
            // two parts and the third is the bitmap path, which falls back to a grey block if the
            // file is missing.
            DrawTileImage(doc, o, x, y, w, h, tile.Item3);
            DrawTwoPartCaption(doc, o, L, tile.Item1, tile.Item2, captionX, captionY, captionJust, bodyAttr);
        }
        /// <summary>
        /// Places one comfort standard legend under each card column, using the same column grid as
        /// DrawAnalysisDirPage.
        /// </summary>
        internal static void DrawComfortAnalysisLegends(RhinoDoc doc, Point3d o, ReportPageLayout L, IReadOnlyList<ComfortCard> cards, ObjectAttributes bodyAttr)
        {
            // The strip's nominal top is 17.5 above the footer rule. Lowering it by 5.8 minus the
            // strip height puts the strip's bottom 5.8 below that top. Category captions hang 3
            // below the strip.
            double top = L.FooterRuleY + L.Scale(17.5);
            double thresholdHeight = L.Scale(4.698);
            top -= L.Scale(5.8) - thresholdHeight;
            double valueSize = L.FontSizeLegendSub, categorySize = L.Pt(5.2), categoryY = top - thresholdHeight - L.Scale(3);
            for (int col = 0; col < cards.Count; col++)
            {
                var card = cards[col]; double x = L.MarginLeft + col * (L.ImageColWidth + L.ImageGutter);
                DrawComfortStandardLegend(doc, o, L, x, top, L.ImageColWidth, thresholdHeight, card,
                    valueSize, categorySize, categoryY, bodyAttr);
            }
        }

        /// <summary>Draws one standard as a segmented strip with its category labels.</summary>
        private static void DrawComfortStandardLegend(RhinoDoc doc, Point3d o, ReportPageLayout L,
            double x, double topY, double width, double height, ComfortCard card,
            double valueFont, double categoryFont, double categoryY, ObjectAttributes bodyAttr)
        {
            // CreateBands turns the card's stops and standard into bands. If it returns none,
            // nothing is drawn.
            var bands = ReportComfortLegend.CreateBands(card.Stops, card.StandardLabel);
            if (bands.Count == 0) return;
            // Every band gets an equal share of the width, whatever its value range. For example,
            // a column 60 wide with 5 bands gives cells 12 wide, with a corner radius of a quarter
            // of the height.
            int count = bands.Count; double segmentWidth = width / count, r = height / 4;
            for (int i = 0; i < count; i++)
            {
                bool first = i == 0, last = i == count - 1;
                var cell = o + V(x + i * segmentWidth, topY);
                // Only the end cells are rounded, following DrawFilledRoundedRect's corner order
                // TL, TR, BR, BL. The first cell rounds its top-left and bottom-left corners and
                // the last its top-right and bottom-right. A single band is both first and last,
                // so all four of its corners are rounded.
                if (first || last) DrawFilledRoundedRect(doc, cell, segmentWidth, height, r,
                    first, last, last, first, bands[i].Color);
                else ReportHelpers.ReportDrawFilledRectangle(doc, cell, segmentWidth, height, bands[i].Color);
            }
            double valueY = topY - height / 2d;
            for (int i = 0; i < count; i++)
            {
                // Values are centred in their cells in black or white, whichever has better
                // contrast. A band whose formatted value is null or empty gets no value text.
                string value = ReportNumberFormat.GradientLabel(bands[i].Value);
                if (!string.IsNullOrEmpty(value))
                    ReportHelpers.ReportAddTextEntity(doc, value, o + V(x + (i + .5) * segmentWidth, valueY), valueFont,
                        ReportHelpers.ReportCreateAttributes(doc, ContrastingTextColor(new[] { bands[i].Color })),
                        TextJustification.MiddleCenter, "Lato");
            }
            // Category names are centred on their cells and hang from categoryY plus one font
            // height. A band with no category gets no text.
            for (int i = 0; i < count; i++)
                if (!string.IsNullOrEmpty(bands[i].Category))
                    ReportHelpers.ReportAddTextEntity(doc, bands[i].Category,
                        o + V(x + (i + .5) * segmentWidth, categoryY + categoryFont), categoryFont, bodyAttr,
                        TextJustification.TopCenter, "Lato");
        }

        /// <summary>White or black, whichever keeps the higher worst-case WCAG contrast over the backgrounds.</summary>
        private static System.Drawing.Color ContrastingTextColor(IEnumerable<System.Drawing.Color> backgrounds)
        {
            // Converts an sRGB channel from 0–255 to linear light using the sRGB transfer curve: a
            // straight segment near black, and a 2.4 power above it.
            static double Linear(int channel)
            {
                double c = channel / 255.0;
                return c <= 0.04045 ? c / 12.92 : Math.Pow((c + .055) / 1.055, 2.4);
            }
            // Both ratios start at double.MaxValue and keep the minimum across all backgrounds, so
            // each ends up as the worst contrast that text colour would have. With no backgrounds
            // both stay at MaxValue, and a tie returns black.
            double whiteRatio = double.MaxValue, blackRatio = double.MaxValue;
            foreach (var bg in backgrounds)
            {
                // Relative luminance uses the Rec. 709 weights. Contrast is (L + 0.05) / 0.05
                // against black and 1.05 / (L + 0.05) against white. For example, grey 128 has L ≈
                // 0.216, giving 5.32 for black and 3.95 for white, so black wins.
                double luminance = .2126 * Linear(bg.R) + .7152 * Linear(bg.G) + .0722 * Linear(bg.B);
                blackRatio = Math.Min(blackRatio, (luminance + .05) / .05);
                whiteRatio = Math.Min(whiteRatio, 1.05 / (luminance + .05));
            }
            return whiteRatio > blackRatio ? System.Drawing.Color.White : System.Drawing.Color.Black;
        }

        /// <summary>
        /// Extracts an embedded resource to a temporary file and places it as a square of sizeMm on
        /// each side, at the full-bleed display order. x and topY are already in layout units; only
        /// the size is scaled here.
        /// </summary>
        private static void DrawComfortIcon(RhinoDoc doc, Point3d o, ReportPageLayout L, string resource, double x, double topY, double sizeMm)
        {
            var icon = ReportResources.ExtractToTemp(resource);
            ReportHelpers.ReportBitmapToLayoutPictureFrame(doc, icon, o + V(x, topY),
                new System.Drawing.Size((int)Math.Round(L.Scale(sizeMm)), (int)Math.Round(L.Scale(sizeMm))), FullBleedZ, true);
        }

        /// <summary>Statistics rail for ThermalComfortCard pivots.</summary>
        internal static void DrawThermalStatsRail(RhinoDoc doc, Point3d o, ReportPageLayout L,
            ThermalComfortCard card, ObjectAttributes titleAttr, ObjectAttributes bodyAttr)
        {
            // Four label and value rows start 49.5 below the top and step down 5.1 each, so the
            // last row is at 49.5 + 3 × 5.1 = 64.8. Values are aligned at x 59.5.
            double labelX = L.MarginLeft, valueX = L.Scale(59.5);
            double baseRowY = -L.Scale(49.5), rowGap = L.Scale(5.1);
            DrawThermalStatRow(doc, o, L, labelX, valueX, baseRowY, "Air Temperature",     card.AirTemperature,          titleAttr, bodyAttr);
            DrawThermalStatRow(doc, o, L, labelX, valueX, baseRowY - rowGap, "Perceived Temperature", card.PerceivedTemperatureRange,  titleAttr, bodyAttr);
            DrawThermalStatRow(doc, o, L, labelX, valueX, baseRowY - rowGap * 2, "Humidity",         card.RelativeHumidity,        titleAttr, bodyAttr);
            DrawThermalStatRow(doc, o, L, labelX, valueX, baseRowY - rowGap * 3, "Dominant Wind",    card.DominantWind,            titleAttr, bodyAttr);

            // The Statistics caption's baseline at 80 also anchors the table. Its header sits at
            // 87 and its first row at 93 below the top (see DrawDistributionStatsTable).
            const double statisticsBaselineMm = 80d;
            ReportHelpers.ReportAddTextEntity(doc, "Statistics", o + V(labelX, -L.Scale(statisticsBaselineMm)),
                L.FontSizeSectionLabel, titleAttr, TextJustification.BottomLeft, "Lato Medium");
            // The table's values here are temperatures, so the caller passes °C as the value unit
            // header.
            DrawDistributionStatsTable(doc, o, L, card.Statistics, bodyAttr,
                statisticsBaselineMm, "°C");
        }

        private static void DrawThermalStatRow(RhinoDoc doc, Point3d o, ReportPageLayout L,
            double labelX, double valueX, double y,
            string label, string value, ObjectAttributes titleAttr, ObjectAttributes bodyAttr)
        {
            // Labels use the title attributes in Lato Medium and values use the body attributes in
            // Lato Light, both on the same baseline at the section-label size.
            var attr = titleAttr;
            var valAttr = bodyAttr;
            ReportHelpers.ReportAddTextEntity(doc, label, o + V(labelX, y),
                L.FontSizeSectionLabel, attr, TextJustification.BottomLeft, "Lato Medium");
            ReportHelpers.ReportAddTextEntity(doc, value, o + V(valueX, y),
                L.FontSizeSectionLabel, valAttr, TextJustification.BottomLeft, "Lato Light");
        }

        /// <summary>Distribution table: value band, area, percentage bar and percentage per row.</summary>
        internal static void DrawDistributionStatsTable(RhinoDoc doc, Point3d o, ReportPageLayout L,
            IReadOnlyList<AnalysisStatistic> statistics, ObjectAttributes bodyAttr, double captionBaselineMm, string valueUnitLabel)
        {
            // A null or empty list draws nothing, not even the header row.
            if (statistics is null || statistics.Count == 0) return;

            var rows = statistics.ToList();
            if (rows.Count == 0) return;

            // The progress-bar bitmaps are 64 px tall and as wide as the bar's aspect ratio
            // requires. Scale cancels in the ratio, so each is round(64 × 47 / 3.7) = 813 px wide.
            const int segmentHeightPx = 64;
            // Column positions: the value label starts at the margin, the area at 33, the bar runs
            // from 42 to 89, and percentages are right-aligned at 99.
            double valueLabelX = L.MarginLeft;
            double areaLabelX  = L.Scale(33);
            double barX        = L.Scale(42);
            double barWidth    = L.Scale(47);
            double pctRight    = L.Scale(99);
            // The header sits 7 below the caption baseline, and the first data row sits 13 below
            // it.
            double headerTopY  = -L.Scale(captionBaselineMm + 7);
            double headerRuleY = -L.Scale(captionBaselineMm + 13);
            double rowH        = L.Scale(6.2);
            double barH        = L.Scale(3.7);

            // The caller supplies the value unit; area uses the project's unit system.
            ReportHelpers.ReportAddTextEntity(doc, valueUnitLabel, o + V(valueLabelX, headerTopY),
                L.FontSizeLegendSub, bodyAttr, TextJustification.BottomLeft, "Lato Light");
            // The area header is the area unit label for the project's global unit system.
            ReportHelpers.ReportAddTextEntity(doc, Data.Units.GetAreaUnitLabel(SyrarixData.GlobalSettings.UnitSystem.Unit),
                o + V(areaLabelX, headerTopY), L.FontSizeLegendSub, bodyAttr, TextJustification.BottomLeft, "Lato Light");
            ReportHelpers.ReportAddTextEntity(doc, "%", o + V(pctRight, headerTopY),
                L.FontSizeLegendSub, bodyAttr, TextJustification.BottomRight, "Lato Light");

            // Rows step down 6.2 each. Once a baseline would fall below 168 from the top, the
            // remaining rows are dropped. With the thermal caption at 80, rows start at 93, so
            // (168 − 93) / 6.2 ≈ 12.1 and 13 rows fit.
            double rowY = headerRuleY;
            foreach (var row in rows)
            {
                if (rowY < -L.Scale(168)) break;
                // A total row gets a rule across the full table width, 3 above its baseline, and
                // no progress bar.
                if (row.IsTotalRow)
                    ReportHelpers.ReportAddLine(doc, o + V(valueLabelX, rowY + L.Scale(3)),
                        o + V(pctRight, rowY + L.Scale(3)), bodyAttr);

                // StatisticLabel formats the row label. Area uses FormatArea's compact form.
                ReportHelpers.ReportAddTextEntity(doc, ReportNumberFormat.StatisticLabel(row.Label),
                    o + V(valueLabelX, rowY), L.FontSizeLegendSub, bodyAttr, TextJustification.BottomLeft, "Lato Light");
                ReportHelpers.ReportAddTextEntity(doc, FormatArea(row.AreaSqM),
                    o + V(areaLabelX, rowY), L.FontSizeLegendSub, bodyAttr, TextJustification.BottomLeft, "Lato Light");

                if (!row.IsTotalRow)
                {
                    // The bar's top is 2.4 above the row baseline, so its 3.7 height runs from 2.4
                    // above to 1.3 below the text baseline.
                    double barTopY = rowY + L.Scale(2.4);
                    int barWidthPx = (int)Math.Round(segmentHeightPx * barWidth / barH);
                    // Each bitmap shows BarFraction of its width filled in the row's own colour.
                    var barPng = ReportHelpers.GenerateProgressBarBitmap(
                        row.BarFraction, System.Drawing.Color.FromArgb(row.ColorArgb),
                        barWidthPx, segmentHeightPx);
                    DrawSizedImage(doc, barPng, o + V(barX, barTopY), barWidth, barH);
                }

                // Every percentage, including the total row's, is right-aligned under the %
                // header.
                ReportHelpers.ReportAddTextEntity(doc, ImageOverlayRenderer.FormatPercentage(row.Percentage),
                    o + V(pctRight, rowY), L.FontSizeLegendSub, bodyAttr, TextJustification.BottomRight, "Lato Light");

                rowY -= rowH;
            }
        }

        /// <summary>
        /// Formats an area compactly. Values of 10000 and above are shown in thousands with a k
        /// suffix (12345.6 becomes 12k), values from 100 as whole numbers (456.7 becomes 457), and
        /// smaller values with one decimal in the current culture.
        /// </summary>
        private static string FormatArea(double sqm)
        {
            if (sqm >= 10000) return ((int)Math.Round(sqm / 1000)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "k";
            if (sqm >= 100) return ((int)Math.Round(sqm)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return sqm.ToString("0.0");
        }

        /// <summary>Segmented thermal rail and lower legend title.</summary>
        internal static void DrawThermalRailLegend(RhinoDoc doc, Point3d o, ReportPageLayout L,
            GradientBinding gradient, string legendTitle, ObjectAttributes bodyAttr)
        {
            // The rail is 78.9 wide at the margin. Its nominal top at 179.6 is lowered so the
            // strip's bottom lands 5.8 below it, at 185.4.
            double legendX = L.MarginLeft, legendW = L.Scale(78.9);
            double legendTopY = -L.Scale(179.6);
            double legendH = L.Scale(4.698);
            legendTopY -= L.Scale(5.8) - legendH;
            // The corner radius is a quarter of the strip height.
            double legendCell = legendH / 4;

            // Stops are sorted by position. Each adjacent pair forms one segment filled with the
            // lower stop's colour, so n stops give n − 1 segments and the last stop's colour is
            // never filled.
            var stops = gradient.Stops.OrderBy(s => s.Position).ToList();
            double minT = gradient.MinValue.CurrentValue, maxT = gradient.MaxValue.CurrentValue;
            int legendDecimals = (int)gradient.Decimal.CurrentValue;

            // One coloured rect per stop segment, with rounded outer ends.
            for (int i = 0; i < stops.Count - 1; i++)
            {
                // firstSeg and lastSeg choose which segments get rounded outer corners. A gradient
                // with exactly two stops has one segment, rounded at both ends.
                bool firstSeg = i == 0, lastSeg = i == stops.Count - 2;
                double sx = legendX + stops[i].Position * legendW,
                       sw = legendX + stops[i + 1].Position * legendW - sx;
                // Two stops at the same position make a zero-width segment, which is skipped along
                // with its caption.
                if (sw <= 0) continue; // skip zero-width segments
                var segColor = stops[i].Color;
                var segOrigin = o + V(sx, legendTopY);
                if (firstSeg || lastSeg)
                    DrawFilledRoundedRect(doc, segOrigin, sw, legendH, legendCell, firstSeg, lastSeg, lastSeg, firstSeg, segColor);
                else
                    ReportHelpers.ReportDrawFilledRectangle(doc, segOrigin, sw, legendH, segColor);
                // Each segment is labelled with its lower stop's value in the current culture,
                // unless GradientLabel supplies text. The last segment also gets the °C unit.
                string capText = ReportNumberFormat.GradientLabel(stops[i].Label) ?? (minT + (maxT - minT) * stops[i].Position).ToString("F" + legendDecimals, System.Globalization.CultureInfo.CurrentCulture);
                if (lastSeg) capText += " °C";
                // Pick the label colour from the fill luminance so it stays legible.
                var segLuminance = 0.299 * segColor.R + 0.587 * segColor.G + 0.114 * segColor.B;
                var labelTextColor = segLuminance < 140
                    ? System.Drawing.Color.White  // dark stop → white text
                    : System.Drawing.Color.Black; // light stop → black text
                var capAttr = ReportHelpers.ReportCreateAttributes(doc, labelTextColor);
                ReportHelpers.ReportAddTextEntity(doc, capText,
                    o + V(sx + sw / 2, legendTopY - legendH / 2),
                    L.FontSizeLegendSub, capAttr, TextJustification.MiddleCenter, "Lato Light");
            }

            // The legend title sits on a baseline 190 below the page top, under the rail.
            ReportHelpers.ReportAddTextEntity(doc, legendTitle,
                o + V(legendX, -L.Scale(190)),
                L.FontSizeSectionLabel, bodyAttr, TextJustification.BottomLeft, "Lato Light");
        }

        /// <summary>Up to three equal renders side by side, each with a date caption above the footer rule.</summary>
        internal static void DrawHeroTripleSpreadPage(RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L,
            int pageSlot, IReadOnlyList<AnalysisPageResult> results,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr,
            ObjectAttributes footerAttr)
        {
            var o = pageOrigin;
            DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr);

            // At most three results are drawn; with none, only the chrome remains. Column width is
            // always a third of the content, so one or two results leave the right-hand columns
            // empty.
            int n = Math.Min(3, results.Count);
            if (n == 0) return;
            double gap = L.Scale(6);
            double imgW = (L.ContentWidth - gap * 2) / 3;
            // Images are 165 tall, hanging from the top margin. The Size casts truncate toward
            // zero.
            double imgH = L.Scale(165);
            double imgTop = -L.MarginTop;

            double captionH = L.Pt(9);
            // Date captions sit at 9 pt, 5.5 above the footer rule, left-aligned under each image.
            double captionBaseline = L.FooterRuleY + L.Scale(5.5);

            for (int i = 0; i < n; i++)
            {
                double colX = L.MarginLeft + i * (imgW + gap);

                ReportHelpers.ReportBitmapToLayoutPictureFrame(doc, results[i].BitmapPath,
                    o + V(colX, imgTop), new System.Drawing.Size((int)imgW, (int)imgH));

                ReportHelpers.ReportAddTextEntity(doc,
                    ReportText.DateCaption(results[i].GetDateLabel(), results[i].GetEventSuffix()),
                    o + V(colX, captionBaseline),
                    captionH, footerAttr, TextJustification.BottomLeft, "Lato Light");
            }
        }

        /// <summary>Tile image, optionally filled to the tile's shape; a grey block stands in for a missing file.</summary>
        internal static void DrawTileImage(RhinoDoc doc, Point3d o, double x, double y, double w, double h,
            string bitmapPath, bool fillTransparentEdges = false)
        {
            // A null, empty or missing path draws a light grey rectangle (220, 220, 220) of the
            // tile's size instead, so the layout still shows where the tile belongs.
            if (!string.IsNullOrEmpty(bitmapPath) && System.IO.File.Exists(bitmapPath))
            {
                if (fillTransparentEdges)
                {
                    // ReportImageCrop.Fill returns the path of an image prepared for w × h, which
                    // is then stretched to exactly that rectangle with DrawSizedImage.
                    var path = ReportImageCrop.Fill(bitmapPath, w, h);
                    DrawSizedImage(doc, path, o + V(x, y), w, h);
                    return;
                }
                // Without filling, the picture frame size is w × h truncated to integers.
                ReportHelpers.ReportBitmapToLayoutPictureFrame(doc, bitmapPath,
                    o + V(x, y), new System.Drawing.Size((int)w, (int)h));
                return;
            }
            ReportHelpers.ReportDrawFilledRectangle(doc, o + V(x, y), w, h,
                System.Drawing.Color.FromArgb(220, 220, 220));
        }

        /// <summary>Two-part tile caption anchored in Rhino layout space.</summary>
        /// <summary>Caption whose right edge and top sit at the anchors.</summary>
        internal static void DrawTwoPartCaption(RhinoDoc doc, Point3d o, ReportPageLayout L,
            string partA, string partB, double anchorRight, double anchorTopY, ObjectAttributes attr)
            => DrawTwoPartCaption(doc, o, L, partA, partB, anchorRight, anchorTopY, TextJustification.TopRight, attr);

        internal static void DrawTwoPartCaption(RhinoDoc doc, Point3d o, ReportPageLayout L,
            string lightPart, string mediumPart, double x, double y, TextJustification just, ObjectAttributes attr)
        {
            // DateCaption joins the two parts into one string. The whole caption is drawn as a
            // single text entity in Lato Light at the section-label size.
            string text = ReportText.DateCaption(lightPart, mediumPart);
            ReportHelpers.ReportAddTextEntity(doc, text, o + V(x, y),
                L.FontSizeSectionLabel, attr, just, "Lato Light");
        }

        // Scenario rows for the four comparative microclimate tiles.
        internal static (string Scenario, string Detail, string IconResource)[] GetComparativeMicroclimateScenarioRows() => new[]
        {
            ("Baseline", "The baseline uses weather-file wind and estimated open-sky radiant heat, without accounting for project geometry or materials.", "syrarix.Exporters.Report.Resources.icon_cma_baseline.png"),
            ("No Sun", "The no-sun scenario represents shade by setting radiant temperature equal to air temperature while retaining weather-file wind.", "syrarix.Exporters.Report.Resources.icon_cma_no_sun.png"),
            ("No Wind", "The no-wind scenario represents shelter by reducing wind speed to 0.5 m/s while retaining estimated open-sky radiant heat.", "syrarix.Exporters.Report.Resources.icon_cma_no_wind.png"),
            ("Full Protection", "The full-protection scenario combines shade and reduced wind to explore their effect on comfort across the year.", "syrarix.Exporters.Report.Resources.icon_cma_full_protection.png"),
        };

        /// <summary>
        /// Ten equal UTCI stress bands drawn as a rounded bar with each band's name below it.
        /// </summary>
        internal static void DrawUtciStressSharedLegend(RhinoDoc doc, Point3d topLeft, double width, double height,
            ReportPageLayout L, ObjectAttributes bodyAttr)
        {
            // Ten bands in cold-to-heat order, each 10% of the width. The fractions sum to 1, so
            // the bar fills the given width exactly.
            var bands = new (string Name, double Pct, System.Drawing.Color Color)[]
            {
                ("extreme cold", 0.10, System.Drawing.ColorTranslator.FromHtml("#330066")),
                ("very strong cold", 0.10, System.Drawing.ColorTranslator.FromHtml("#3300cc")),
                ("strong cold", 0.10, System.Drawing.ColorTranslator.FromHtml("#0000ff")),
                ("moderate cold", 0.10, System.Drawing.ColorTranslator.FromHtml("#3399ff")),
                ("slight cold", 0.10, System.Drawing.ColorTranslator.FromHtml("#00cccc")),
                ("no stress", 0.10, System.Drawing.ColorTranslator.FromHtml("#009900")),
                ("moderate heat", 0.10, System.Drawing.ColorTranslator.FromHtml("#ffaa00")),
                ("strong heat", 0.10, System.Drawing.ColorTranslator.FromHtml("#ff5500")),
                ("very strong heat", 0.10, System.Drawing.ColorTranslator.FromHtml("#d10000")),
                ("extreme heat", 0.10, System.Drawing.ColorTranslator.FromHtml("#5c0000")),
            };
            height *= 0.9; // legend bar drawn 10% smaller
            // The corner radius is half the reduced height. DrawSegmentedRoundedBar caps the
            // corner fraction at 0.5, so the bar's ends are fully round.
            DrawSegmentedRoundedBar(doc, topLeft, width, height, height / 2,
                bands.Select(s => (s.Pct, s.Color)).ToArray());

            // The band names sit just below the bar.
            double captionYmm = topLeft.Y - height - L.Scale(2.2);
            // topLeft is already an absolute point, so the captions use its coordinates directly
            // instead of adding a page origin.
            double xCursor = topLeft.X;
            foreach (var band in bands)
            {
                // Each name is centred on its band. For example, with width 200 the first name is
                // at X + 10 and the last at X + 190.
                double w = width * band.Pct;
                ReportHelpers.ReportAddTextEntity(doc, band.Name,
                    new Point3d(xCursor + w / 2, captionYmm, 0), L.FontSizeLegendSub, bodyAttr,
                    TextJustification.BottomCenter, "Lato");
                xCursor += w;
            }
        }

        /// <summary>Fills a section intro page and draws its border; returns white text attributes.</summary>
        internal static ObjectAttributes DrawSectionIntroBackground(RhinoDoc doc, Point3d o, ReportPageLayout L,
            int pageSlot, System.Drawing.Color fill)
        {
            // The white attributes serve as the chrome's line and footer attributes and are also
            // returned for the caller's text on the coloured page.
            var whiteAttr = ReportHelpers.ReportCreateAttributes(doc, System.Drawing.Color.White);
            // The full-page fill goes to display order −100, so it sits behind everything drawn at
            // the default or full-bleed order.
            ReportHelpers.ReportDrawFilledRectangle(doc, o, L.PageWidth, L.PageHeight, fill, -100);
            // The chrome is drawn at FullBleedZ with the footer rule and page number turned off.
            // DrawPageChrome draws a border only at display order 0, so this call adds no border.
            DrawPageChrome(doc, o, L, pageSlot, whiteAttr, whiteAttr, FullBleedZ, true, false, false);
            return whiteAttr;
        }

        /// <summary>Two-row bullet grid: columns 77 mm apart from 20 mm, rows at 66 and 73.5 mm.</summary>
        internal static IReadOnlyList<(string Text, double XMm, double TopMm)> SectionIntroBulletGrid(params string[] labels)
            => labels.Select((text, i) => (text, 20d + 77d * (i / 2), 66d + 7.5 * (i % 2))).ToArray();

        internal static void DrawSectionIntroBullets(RhinoDoc doc, Point3d o, ReportPageLayout L, ObjectAttributes attr,
            IReadOnlyList<(string Text, double XMm, double TopMm)> bullets, double fontSizePt = 12d)
        {
            // The font size arrives in points and is converted with L.Pt. Bullet positions arrive
            // in mm from the top and are converted with L.Scale.
            double fontSize = L.Pt(fontSizePt);
            double plusSize = L.Scale(4);
            double plusThickness = L.Scale(0.4);
            // Text starts 8 mm right of the bullet's x for fonts of 14 pt or more, and 9 mm right
            // otherwise.
            double textIndentMm = fontSizePt >= 14 ? 8 : 9;
            foreach (var (text, xMm, topMm) in bullets)
            {
                // Each plus sign is centred 2 mm right of xMm and half a font height above the
                // text's baseline.
                double baselineY = -L.Scale(topMm);
                double plusX = L.Scale(xMm + 2);
                double plusY = baselineY + fontSize / 2;
                // The plus sign and the text both use FullBleedZ, so they draw above the −100
                // background fill of a section intro page.
                DrawPlusSign(doc, o, plusX, plusY, plusSize, plusThickness, attr.ObjectColor, FullBleedZ);
                ReportHelpers.ReportAddTextEntity(doc, text, o + V(L.Scale(xMm + textIndentMm), baselineY), fontSize,
                    attr, TextJustification.BottomLeft, "Lato Medium", 0, 0, FullBleedZ);
            }
        }

        /// <summary>Places an intro scheme image at its natural aspect ratio.</summary>
        internal static void DrawIntroSchemeImage(RhinoDoc doc, Point3d o, ReportPageLayout L, string bitmapPath,
            double xMm, double topMm, double widthMm)
        {
            // The height follows the file's own aspect ratio; for example, a 2000 × 1000 px image
            // at 120 mm wide becomes 60 mm tall. The image is opened only to read its size and is
            // disposed before it is placed.
            double width = L.Scale(widthMm);
            double height;
            using (var image = System.Drawing.Image.FromFile(bitmapPath))
            {
                height = width * ((double)image.Height / image.Width);
            }
            ReportHelpers.ReportBitmapToLayoutPictureFrame(doc, bitmapPath, o + V(L.Scale(xMm), -L.Scale(topMm)),
                new System.Drawing.Size((int)Math.Round(width), (int)Math.Round(height)), FullBleedZ, true);
        }

        /// <summary>Live-text captions for the intro scheme: a title and a wrapped description below it.</summary>
        internal static void DrawIntroSchemeCaptions(RhinoDoc doc, Point3d o, ReportPageLayout L, ObjectAttributes attr,
            IReadOnlyList<(string Title, string Description, double CenterXMm, double TopMm)> captions,
            double descriptionWidthMm = 62d)
        {
            foreach (var caption in captions)
            {
                // Titles sit on a baseline at TopMm, centred on CenterXMm at 13 pt. Each
                // description hangs 7 mm lower at 10 pt, centred and wrapped to
                // descriptionWidthMm.
                ReportHelpers.ReportAddTextEntity(doc, caption.Title,
                    o + V(L.Scale(caption.CenterXMm), -L.Scale(caption.TopMm)), L.Pt(13), attr,
                    TextJustification.BottomCenter, "Lato Medium", 0, 0, FullBleedZ);
                ReportHelpers.ReportAddTextEntity(doc, caption.Description,
                    o + V(L.Scale(caption.CenterXMm), -L.Scale(caption.TopMm + 7)), L.Pt(10), attr,
                    TextJustification.TopCenter, "Lato", L.Scale(descriptionWidthMm), 0, FullBleedZ);
            }
        }

        /// <summary>Key statistics page: paragraphs on the left, bullets on the right and a chart below.</summary>
        internal static void DrawSectionKeyStatisticsPage(RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L,
            int pageSlot, string paragraph, IReadOnlyList<string> bullets, string chartTitle, string chartBitmapPath,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            var o = pageOrigin;
            DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr);

            double titleSize = L.Pt(18);
            // The page is split at the content midline. A vertical divider runs there from 43 to
            // 70 below the top, between the paragraphs and the bullets.
            double dividerX = L.MarginLeft + L.ContentWidth / 2;
            double titleY = -L.Scale(23);
            double paragraphTopY = -L.Scale(43);
            ReportHelpers.ReportAddLine(doc, o + V(dividerX, -L.Scale(43)), o + V(dividerX, -L.Scale(70)), lineAttr);
            // The paragraph width is capped at 110, and also at 4 short of the divider.
            double paragraphW = Math.Min(L.Scale(110), dividerX - L.MarginLeft - L.Scale(4));
            ReportHelpers.ReportAddTextEntity(doc, "Key Statistics", o + V(L.MarginLeft, titleY), titleSize,
                titleAttr, TextJustification.BottomLeft, "Lato");

            // Paragraphs are stacked: each starts below the previous one's measured height plus a
            // gap of 3. The spacing therefore depends on ReportAddTextEntityGetHeight returning
            // the laid-out height.
            double paragraphOffset = 0;
            foreach (var paragraphText in ReportHelpers.ReportSplitInterventionParagraphs(paragraph))
            {
                double paragraphHeight = ReportHelpers.ReportAddTextEntityGetHeight(doc, paragraphText,
                    o + V(L.MarginLeft, paragraphTopY - paragraphOffset), L.FontSizeBody, bodyAttr,
                    TextJustification.TopLeft, "Lato Light", paragraphW, 0);
                paragraphOffset += paragraphHeight + L.Scale(3);
            }

            // Bullets fill the right half; their font shrinks when they would overflow.
            const double bulletX = 172d, plusX = 165d;
            // Bullet text starts at a fixed x of 172, with the plus sign at 165. These are raw
            // layout units and are not passed through L.Scale.
            double bulletW = L.PageWidth - L.MarginRight - bulletX;
            double bulletFontSize = L.FontSizeBody;
            // The estimated line height is 1.6 × 1.1 = 1.76 times the font size.
            double bulletLineH = bulletFontSize * (1.6 * 1.1);
            double bulletGap = L.Scale(2);
            // needed adds up the estimated lines × line height plus the gaps between bullets. When
            // it exceeds the 37-unit budget, the font is scaled by available / needed but not
            // below 7.25 pt; for example, needed 50 gives a factor of 0.74.
            int[] lineCounts = bullets.Select(b => EstimateWrappedLineCount(b, bulletW, bulletFontSize, "Lato Light")).ToArray();
            double available = L.Scale(37);
            double needed = lineCounts.Sum(lines => lines * bulletLineH) + Math.Max(0, bullets.Count - 1) * bulletGap;
            if (needed > available && needed > 0)
                bulletFontSize = Math.Max(L.Pt(7.25), bulletFontSize * (available / needed));

            double bulletOffset = 0;
            for (int i = 0; i < bullets.Count; i++)
            {
                // Bullets stack down from 43 below the top by their measured height plus a gap of
                // 2. Each plus sign is centred 1.5 below its bullet's top.
                double bulletY = -L.Scale(43) - bulletOffset;
                DrawPlusSign(doc, o, plusX, bulletY - L.Scale(1.5), L.Scale(3), L.Scale(0.4), bodyAttr.ObjectColor);
                double bulletHeight = ReportHelpers.ReportAddTextEntityGetHeight(doc, bullets[i], o + V(bulletX, bulletY),
                    bulletFontSize, bodyAttr, TextJustification.TopLeft, "Lato Light", bulletW, 0);
                bulletOffset += bulletHeight + bulletGap;
            }

            // A blank chart title is skipped. The chart image itself is drawn only when its file
            // exists.
            if (!string.IsNullOrWhiteSpace(chartTitle))
                ReportHelpers.ReportAddTextEntity(doc, chartTitle, o + V(L.MarginLeft, -L.Scale(82)),
                    L.FontSizeSectionLabel, titleAttr, TextJustification.BottomLeft, "Lato Medium");

            if (!string.IsNullOrEmpty(chartBitmapPath) && System.IO.File.Exists(chartBitmapPath))
            {
                // The chart is 6 wider than the content and starts 5 left of the margin. Its
                // height comes from the bitmap's own aspect ratio.
                double chartW = L.ContentWidth + L.Scale(6);
                double chartH;
                using (var chart = new System.Drawing.Bitmap(chartBitmapPath))
                {
                    chartH = chartW * ((double)chart.Height / chart.Width);
                }
                double chartX = L.MarginLeft - L.Scale(5);
                double chartY = -L.Scale(85);
                ReportHelpers.ReportBitmapToLayoutPictureFrame(doc, chartBitmapPath, o + V(chartX, chartY),
                    new System.Drawing.Size((int)chartW, (int)chartH));
            }
        }

        /// <summary>
        /// Returns the number of wrapped lines from ReportTypography.Lines, never fewer than 1. A
        /// non-positive font size also counts as one line, so empty text still reserves a line.
        /// </summary>
        internal static int EstimateWrappedLineCount(string text, double textWidth, double fontSize, string fontName)
        {
            if (fontSize <= 0) return 1;
            return Math.Max(1, ReportTypography.Lines(text, fontSize, fontName, textWidth).Count);
        }

        /// <summary>Suggested interventions page: up to six icons in a three-by-two grid.</summary>
        internal static void DrawSuggestedInterventionsPage(RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L,
            int pageSlot, ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr,
            ObjectAttributes footerAttr, IReadOnlyList<int> interventionIconIds = null, double interventionIconSizeMm = 80d)
        {
            var o = pageOrigin;
            DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr);
            ReportHelpers.ReportAddTextEntity(doc, "Suggested Interventions", o + V(L.MarginLeft, L.TitleY),
                L.FontSizeTitle, titleAttr, TextJustification.BottomLeft, "Lato");

            // Icon centres in mm: three columns and two rows. The index row × 3 + col fills the
            // top row first, so ids 0–2 run left to right on top and ids 3–5 below.
            double[] iconCenterXMm = { 61.38, 148.5, 235.58 };
            double[] iconCenterYMm = { 67.18, 149.93 };
            double iconSize = L.Scale(interventionIconSizeMm);
            // Each icon's top-left is its centre minus half its size; for example, 61.38 − 40 =
            // 21.38 with the default 80 mm.
            double halfIconMm = interventionIconSizeMm / 2;
            for (int col = 0; col < 3; col++)
            {
                for (int row = 0; row < 2; row++)
                {
                    int index = row * 3 + col;
                    // With null ids or fewer than six, the remaining cells stay empty. Ids beyond
                    // the sixth are ignored.
                    if (interventionIconIds != null && index < interventionIconIds.Count)
                    {
                        var icon = ReportResources.ExtractToTemp(ReportResources.InterventionIcon(interventionIconIds[index]));
                        // Each id maps to an embedded resource that is extracted to a temporary
                        // file. Icons are placed at display order −10.
                        ReportHelpers.ReportBitmapToLayoutPictureFrame(doc, icon,
                            o + V(L.Scale(iconCenterXMm[col] - halfIconMm), -L.Scale(iconCenterYMm[row] - halfIconMm)),
                            new System.Drawing.Size((int)Math.Round(iconSize), (int)Math.Round(iconSize)), -10, true);
                    }
                }
            }
        }

        /// <summary>Two renders side by side with their titles and an optional date caption.</summary>
        internal static void DrawHeroSpreadPage(RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, int pageSlot,
            string leftTitle, string leftBitmapPath, string rightTitle, string rightBitmapPath,
            AnalysisPageResult dateSource,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            var o = pageOrigin;
            DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr);

            double gap = L.Scale(6);
            // Two image columns split the content width around a single 6-unit gap.
            double imgW = (L.ContentWidth - gap) / 2;
            double imgH = L.Scale(165);
            double imgTop = -L.MarginTop;
            double leftX = L.MarginLeft;
            double rightX = L.MarginLeft + imgW + gap;
            ReportHelpers.ReportBitmapToLayoutPictureFrame(doc, leftBitmapPath, o + V(leftX, imgTop),
                new System.Drawing.Size((int)imgW, (int)imgH));
            ReportHelpers.ReportBitmapToLayoutPictureFrame(doc, rightBitmapPath, o + V(rightX, imgTop),
                new System.Drawing.Size((int)imgW, (int)imgH));

            double captionH = L.Pt(9);
            double captionBaseline = L.FooterRuleY + L.Scale(5.5);
            // Each render's title is right-aligned to its image's right edge on the caption
            // baseline. This leaves the left end of the left column free for the optional date
            // caption.
            ReportHelpers.ReportAddTextEntity(doc, leftTitle, o + V(leftX + imgW, captionBaseline),
                captionH, footerAttr, TextJustification.BottomRight, "Lato Light");
            ReportHelpers.ReportAddTextEntity(doc, rightTitle, o + V(rightX + imgW, captionBaseline),
                captionH, footerAttr, TextJustification.BottomRight, "Lato Light");
            // The date caption appears only when a date source is given, left-aligned at the
            // margin.
            if (dateSource != null)
                ReportHelpers.ReportAddTextEntity(doc,
                    ReportText.DateCaption(dateSource.GetDateLabel(), dateSource.GetEventSuffix()),
                    o + V(L.MarginLeft, captionBaseline), captionH, footerAttr, TextJustification.BottomLeft, "Lato Light");
        }

        /// <summary>Comfort standards diagram: activity icons, a colour strip and three threshold scales.</summary>
        internal static void DrawComfortStandardsDiagram(RhinoDoc doc, Point3d o, ReportPageLayout L,
            ObjectAttributes bodyAttr, ObjectAttributes lineAttr)
        {
            string[] icons =
            {
                "syrarix.Exporters.Report.Resources.icon_comfort_sitting.png",
                "syrarix.Exporters.Report.Resources.icon_comfort_standing.png",
                "syrarix.Exporters.Report.Resources.icon_comfort_walking.png",
                "syrarix.Exporters.Report.Resources.icon_comfort_walking_fast.png",
                "syrarix.Exporters.Report.Resources.icon_comfort_uncomfortable.png",
                "syrarix.Exporters.Report.Resources.icon_comfort_unsafe.png",
            };
            string[] labels = { "Sitting", "Standing", "Walking", "Walking Fast", "Uncomfortable", "Unsafe" };
            // Six icons spread over 125 mm starting at x 142, 25 mm apart (142, 167, … 267). Each
            // label is centred 5 mm right of its icon's left edge, the centre of a 10 mm icon.
            double stepMm = 125d / (icons.Length - 1);
            for (int i = 0; i < icons.Length; i++)
            {
                double iconX = L.Scale(142 + i * stepMm);
                double labelX = iconX + L.Scale(5);
                DrawComfortIcon(doc, o, L, icons[i], iconX, -L.Scale(50), 10);
                ReportHelpers.ReportAddTextEntity(doc, labels[i], o + V(labelX, -L.Scale(67)), L.Pt(7), bodyAttr,
                    TextJustification.TopCenter, "Lato Medium");
            }

            double stripX = L.Scale(142);
            double stripY = -L.Scale(74);
            double stripW = L.Scale(135);
            double stripH = L.Scale(6.5);
            // The colour strip spans 142 to 277, the same span as the threshold rows below it.
            DrawComfortRainbowStrip(doc, o + V(stripX, stripY), stripW, stripH);

            // Each row gets the number top, rule and title top in mm from the page top, 22 mm
            // apart from row to row.
            DrawComfortThresholdRow(doc, o, L, bodyAttr, lineAttr, 94, 98, 101, "Lawson Comfort, m/s", new[] { "4", "6", "8", "10", ">10" });
            DrawComfortThresholdRow(doc, o, L, bodyAttr, lineAttr, 116, 120, 123, "LDDC Comfort, m/s", new[] { "2.5", "4", "6", "8", ">8" });
            DrawComfortThresholdRow(doc, o, L, bodyAttr, lineAttr, 138, 142, 145, "NEN 8100 Comfort", new[] { "2.5%", "5%", "10%", "20%", "≥20%" });
        }

        private static void DrawComfortThresholdRow(RhinoDoc doc, Point3d o, ReportPageLayout L,
            ObjectAttributes bodyAttr, ObjectAttributes lineAttr,
            double numberTopMm, double lineMm, double titleTopMm, string title, string[] values)
        {
            double left = L.Scale(142);
            double right = L.Scale(277);
            for (int i = 0; i < values.Length; i++)
            {
                // Values spread evenly across 142–277. With five values, t = 0, 0.25, 0.5, 0.75
                // and 1 places them at 142, 175.75, 209.5, 243.25 and 277 before scaling. A single
                // value sits at the left edge.
                double t = values.Length <= 1 ? 0 : (double)i / (values.Length - 1);
                double x = left + (right - left) * t;
                // The end values are aligned inward, left and right, so they stay within the span;
                // the others are centred on their positions.
                var just = i == 0 ? TextJustification.TopLeft
                    : i == values.Length - 1 ? TextJustification.TopRight
                    : TextJustification.TopCenter;
                ReportHelpers.ReportAddTextEntity(doc, ReportNumberFormat.GradientLabel(values[i]),
                    o + V(x, -L.Scale(numberTopMm)), L.Pt(7), bodyAttr, just, "Lato");
            }
            // The row's rule is a light grey line across the full span, with the title centred
            // below it.
            var ruleAttr = ReportHelpers.ReportCreateAttributes(doc, System.Drawing.Color.FromArgb(185, 185, 185));
            ReportHelpers.ReportAddLine(doc, o + V(left, -L.Scale(lineMm)), o + V(right, -L.Scale(lineMm)), ruleAttr);
            ReportHelpers.ReportAddTextEntity(doc, title, o + V((left + right) / 2, -L.Scale(titleTopMm)), L.Pt(7), bodyAttr,
                TextJustification.TopCenter, "Lato");
        }

        private static void DrawComfortRainbowStrip(RhinoDoc doc, Point3d topLeft, double width, double height)
        {
            // Six fixed stops with null labels form a smooth strip. The bitmap is 48 px tall and
            // proportionally wide; for example, 135 × 6.5 gives round(48 × 135 / 6.5) = 997 px.
            var stops = new List<GradientStop>
            {
                new GradientStop(0f, System.Drawing.ColorTranslator.FromHtml("#2d6eb8"), null),
                new GradientStop(0.22f, System.Drawing.ColorTranslator.FromHtml("#42c7e6"), null),
                new GradientStop(0.46f, System.Drawing.ColorTranslator.FromHtml("#78cc83"), null),
                new GradientStop(0.66f, System.Drawing.ColorTranslator.FromHtml("#f3f232"), null),
                new GradientStop(0.84f, System.Drawing.ColorTranslator.FromHtml("#ffa11f"), null),
                new GradientStop(1f, System.Drawing.ColorTranslator.FromHtml("#ff6d1f"), null),
            };
            const int stripHeightPx = 48;
            int stripWidthPx = Math.Max(1, (int)Math.Round(stripHeightPx * width / Math.Max(height, 0.0001)));
            var stripPng = ReportHelpers.GenerateGradientStripBitmap(stops, false, stripWidthPx, stripHeightPx, 0.25);
            ReportHelpers.ReportBitmapToLayoutPictureFrame(doc, stripPng, topLeft,
                new System.Drawing.Size((int)Math.Round(width), (int)Math.Round(height)));
        }

        /// <summary>Contents page: up to fourteen numbered entries in one or two columns.</summary>
        internal static void DrawContentsPage(RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, int pageSlot,
            IReadOnlyList<(string Title, string Page)> sections,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            var o = pageOrigin;
            DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr);
            ReportHelpers.ReportAddTextEntity(doc, "Contents", o + V(L.MarginLeft, L.LargeTitleY), L.FontSizeLargeTitle,
                titleAttr, TextJustification.BottomLeft, "Lato");
            // With no sections, only the chrome and the Contents heading are drawn.
            if (sections == null || sections.Count == 0) return;

            double numberSize = L.Pt(10);
            double titleSize = L.Pt(12);
            double pageSize = L.Pt(10);
            // Entries beyond fourteen are dropped. Up to five entries stay in one column; more are
            // split, with the left column taking the extra one, so 7 entries give 4 and 3 and 14
            // give 7 and 7.
            int count = Math.Min(sections.Count, 14);
            int perColumn = count <= 5 ? count : (count + 1) / 2;
            for (int i = 0; i < count; i++)
            {
                var (title, page) = sections[i];
                bool rightColumn = i >= perColumn;
                int row = rightColumn ? i - perColumn : i;
                double colX = rightColumn ? L.TwoColRightX : L.TwoColLeftX;
                double colRight = colX + L.TwoColWidth;
                // Rows are 19 mm apart starting at 43 mm. The number's baseline is 6.5 below the
                // row top, the title and page number share a baseline at 15.5, and the rule at 19
                // marks the next row's top.
                double rowTopMm = 43d + row * 19d;
                double numberY = -L.Scale(rowTopMm + 6.5);
                double titleY = -L.Scale(rowTopMm + 15.5);
                double ruleY = -L.Scale(rowTopMm + 19);
                // Numbers are 1-based, zero-padded to two digits and continue across columns, for
                // example "[ 07 ]".
                ReportHelpers.ReportAddTextEntity(doc, $"[ {i + 1:D2} ]", o + V(colX, numberY), numberSize, bodyAttr,
                    TextJustification.BottomLeft, "Lato Light");
                ReportHelpers.ReportAddTextEntity(doc, title, o + V(colX, titleY), titleSize, titleAttr,
                    TextJustification.BottomLeft, "Lato Medium");
                ReportHelpers.ReportAddTextEntity(doc, page, o + V(colRight, titleY), pageSize, bodyAttr,
                    TextJustification.BottomRight, "Lato Light");
                ReportHelpers.ReportAddLine(doc, o + V(colX, ruleY), o + V(colRight, ruleY), lineAttr);
            }
        }

        /// <summary>
        /// Analysis legend in the third image column: a stepped, smooth or indexed colour
        /// strip with its title above and four sub-labels below.
        /// </summary>
        internal static void DrawAnalysisLegend(RhinoDoc doc, Point3d o, ReportPageLayout L,
            System.Drawing.Color[] colors, string legendTitle, string[] subLabels,
            ObjectAttributes lineAttr, ObjectAttributes bodyAttr,
            bool smooth = false, GradientBinding gradientForSmooth = null, bool stepped = false)
        {
            // The legend occupies the third image column, matching the card columns of
            // DrawAnalysisDirPage.
            double legendX = L.MarginLeft + 2 * (L.ImageColWidth + L.ImageGutter);
            double legendW = L.ImageColWidth;
            double legendRight = legendX + legendW;
            // cellW is used only by the indexed strip, where colors needs at least one entry.
            double cellW = legendW / colors.Length;
            double stripH = L.Scale(4.86);
            // Working up from the footer rule: the sub-labels sit 5 above it, then a gap of 4,
            // then the strip, whose top is stripTopY. The title sits 1.5 scaled plus 1 unscaled
            // unit above the strip.
            double subLabelY = L.FooterRuleY + L.Scale(5);
            double stripTopY = subLabelY + L.Scale(AnalysisLegendBaselineOffsetMm) + stripH;

            ReportHelpers.ReportAddTextEntity(doc, legendTitle, o + V(legendRight, stripTopY + L.Scale(1.5) + 1),
                L.FontSizeCaption, bodyAttr, TextJustification.BottomRight, "Lato");

            // There are three modes. Stepped and smooth both need a gradient, and stepped wins
            // when both flags are set; otherwise the colours are drawn as equal indexed cells.
            if (stepped && gradientForSmooth is not null)
            {
                double corner = stripH / 4;
                // Stepped mode works like the thermal rail: n sorted stops give n − 1 segments,
                // each filled with its lower stop's colour and labelled with that stop's value.
                // Zero-width segments are skipped.
                var stops = gradientForSmooth.Stops.OrderBy(s => s.Position).ToList();
                double min = gradientForSmooth.MinValue.CurrentValue, max = gradientForSmooth.MaxValue.CurrentValue;
                int decimals = (int)gradientForSmooth.Decimal.CurrentValue;
                for (int i = 0; i < stops.Count - 1; i++)
                {
                    bool firstSeg = i == 0, lastSeg = i == stops.Count - 2;
                    double sx = legendX + stops[i].Position * legendW,
                           sw = legendX + stops[i + 1].Position * legendW - sx;
                    if (sw <= 0) continue;
                    var segColor = stops[i].Color;
                    var segOrigin = o + V(sx, stripTopY);
                    if (firstSeg || lastSeg)
                        DrawFilledRoundedRect(doc, segOrigin, sw, stripH, corner, firstSeg, lastSeg, lastSeg, firstSeg, segColor);
                    else
                        ReportHelpers.ReportDrawFilledRectangle(doc, segOrigin, sw, stripH, segColor);
                    string capText = ReportNumberFormat.GradientLabel(stops[i].Label) ?? (min + (max - min) * stops[i].Position).ToString("F" + decimals);
                    var textColor = 0.299 * segColor.R + 0.587 * segColor.G + 0.114 * segColor.B < 140 ? System.Drawing.Color.White : System.Drawing.Color.Black;
                    var capAttr = ReportHelpers.ReportCreateAttributes(doc, textColor);
                    ReportHelpers.ReportAddTextEntity(doc, capText, o + V(sx + sw / 2, stripTopY - stripH / 2),
                        L.FontSizeLegendSub, capAttr, TextJustification.MiddleCenter, "Lato Light");
                }
            }
            else if (smooth && gradientForSmooth is not null)
            {
                const int stripSteps = 32;
                // Smooth mode builds a 32 px tall strip bitmap at the legend's aspect ratio. Its
                // inner stop captions use the same overlap skipping as DrawWindGradientLegend.
                int stripWidthPx = Math.Max(1, (int)Math.Round(stripSteps * legendW / Math.Max(stripH, 0.0001)));
                var stripPng = ReportHelpers.GenerateGradientStripBitmap(
                    gradientForSmooth.Stops, gradientForSmooth.Stepped, stripWidthPx, stripSteps, 0.25);
                DrawSizedImage(doc, stripPng, o + V(legendX, stripTopY), legendW, stripH);

                double min = gradientForSmooth.MinValue.CurrentValue, max = gradientForSmooth.MaxValue.CurrentValue;
                int decimals = (int)gradientForSmooth.Decimal.CurrentValue;
                var orderedStops = gradientForSmooth.Stops.OrderBy(s => s.Position).ToList();
                double nextCaptionLeft = double.MinValue;
                // Inner stop captions, skipping any that would overlap the previous one.
                for (int s = 1; s < orderedStops.Count - 1; s++)
                {
                    var stop = orderedStops[s];
                    string capText = ReportNumberFormat.GradientLabel(stop.Label) ?? (min + (max - min) * stop.Position).ToString("F" + decimals);
                    double centerX = legendX + stop.Position * legendW;
                    double approxHalfWidth = capText.Length * L.FontSizeLegendSub * 0.30d;
                    if (centerX - approxHalfWidth < nextCaptionLeft) continue;
                    nextCaptionLeft = centerX + approxHalfWidth;
                    var textColor = 0.299 * stop.Color.R + 0.587 * stop.Color.G + 0.114 * stop.Color.B < 140 ? System.Drawing.Color.White : System.Drawing.Color.Black;
                    var capAttr = ReportHelpers.ReportCreateAttributes(doc, textColor);
                    ReportHelpers.ReportAddTextEntity(doc, capText, o + V(centerX, stripTopY - stripH / 2),
                        L.FontSizeLegendSub, capAttr, TextJustification.MiddleCenter, "Lato Light");
                }
            }
            else
            {
                double corner = stripH / 4;
                // Indexed mode labels cell i with its index, 0 to colors.Length − 1, in black or
                // white by the 140 brightness test.
                for (int i = 0; i < colors.Length; i++)
                {
                    bool first = i == 0, last = i == colors.Length - 1;
                    var cell = o + V(legendX + i * cellW, stripTopY);
                    if (first || last)
                        DrawFilledRoundedRect(doc, cell, cellW, stripH, corner, first, last, last, first, colors[i]);
                    else
                        ReportHelpers.ReportDrawFilledRectangle(doc, cell, cellW, stripH, colors[i]);
                    var textColor = 0.299 * colors[i].R + 0.587 * colors[i].G + 0.114 * colors[i].B < 140 ? System.Drawing.Color.White : System.Drawing.Color.Black;
                    var capAttr = ReportHelpers.ReportCreateAttributes(doc, textColor);
                    ReportHelpers.ReportAddTextEntity(doc, i.ToString(), o + V(legendX + i * cellW + cellW / 2, stripTopY - stripH / 2),
                        L.FontSizeLegendSub, capAttr, TextJustification.MiddleCenter, "Lato Light");
                }
            }

            // subLabels needs at least four entries, or indexing throws IndexOutOfRangeException.
            // They are placed at the strip's left edge, one third, two thirds and right edge.
            ReportHelpers.ReportAddTextEntity(doc, subLabels[0], o + V(legendX, subLabelY),
                L.FontSizeLegendSub, bodyAttr, TextJustification.BottomLeft, "Lato Light");
            ReportHelpers.ReportAddTextEntity(doc, subLabels[1], o + V(legendX + legendW * (1d / 3), subLabelY),
                L.FontSizeLegendSub, bodyAttr, TextJustification.BottomCenter, "Lato Light");
            ReportHelpers.ReportAddTextEntity(doc, subLabels[2], o + V(legendX + legendW * (2d / 3), subLabelY),
                L.FontSizeLegendSub, bodyAttr, TextJustification.BottomCenter, "Lato Light");
            ReportHelpers.ReportAddTextEntity(doc, subLabels[3], o + V(legendRight, subLabelY),
                L.FontSizeLegendSub, bodyAttr, TextJustification.BottomRight, "Lato Light");
        }

        /// <summary>Segmented distribution bar under an image column, with percentages below it.</summary>
        internal static void DrawHistogramBar(RhinoDoc doc, Point3d o, ReportPageLayout L, double colX,
            IReadOnlyList<AnalysisStatistic> statistics, ObjectAttributes bodyAttr,
            double yOffsetMm = 0, bool showSegmentLabels = false)
        {
            // statistics must not be null here, since Where throws on null. Total rows and
            // non-positive percentages are dropped, and nothing is drawn if none remain.
            var rows = statistics.Where(s => !s.IsTotalRow && s.Percentage > 0).ToList();
            if (rows.Count == 0) return;

            double barW = L.ImageColWidth;
            double barH = L.Scale(3.6);
            // The bar's top is 3 + yOffsetMm below the bottom of the square image above it, which
            // is ImageGridTop minus the column width.
            double barTopY = L.ImageGridTop - L.ImageColWidth - L.Scale(3 + yOffsetMm);
            // Segment names sit on a baseline 1.6 above the bar's top, and percentages 3 below its
            // bottom.
            double segmentLabelY = barTopY + L.Scale(1.6);
            double pctY = barTopY - barH - L.Scale(3);
            double labelSize = L.FontSizeLegendSub;

            DrawSegmentedRoundedBar(doc, o + V(colX, barTopY), barW, barH, barH / 4, rows.Select(it =>
                (it.Percentage / 100.0, System.Drawing.Color.FromArgb(it.ColorArgb))).ToList());

            double cursor = colX;
            double barRight = colX + barW;
            var lastRow = rows[^1];
            foreach (var s in rows)
            {
                bool isFirst = ReferenceEquals(s, rows[0]);
                bool isLast = ReferenceEquals(s, lastRow);
                // For caption placement, the last segment ends at the bar's right edge, as in
                // DrawWindHistogramBar.
                double segEnd = isLast ? barRight : cursor + s.Percentage / 100.0 * barW;
                double segW = segEnd - cursor;

                if (showSegmentLabels)
                {
                    string segText = FormatHistogramSegmentLabel(s.Label);
                    // A segment name is shown only if the segment is at least its estimated width,
                    // 0.48 × font size per character, plus 1.5 wide. For example, "Walking" at
                    // size 2 needs 6.72 + 1.5.
                    double approxWidth = segText.Length * labelSize * 0.48;
                    if (segW >= approxWidth + L.Scale(1.5))
                    {
                        Point3d segAt;
                        TextJustification segJust;
                        if (isFirst) { segAt = o + V(cursor, segmentLabelY); segJust = TextJustification.BottomLeft; }
                        else if (isLast) { segAt = o + V(barRight, segmentLabelY); segJust = TextJustification.BottomRight; }
                        else { segAt = o + V(cursor + segW / 2, segmentLabelY); segJust = TextJustification.BottomCenter; }
                        ReportHelpers.ReportAddTextEntity(doc, segText, segAt, labelSize, bodyAttr, segJust, "Lato");
                    }
                }

                // A percentage that formats as "0" gets no caption. The % unit is always added
                // after the bar's right edge.
                string pctStr = ImageOverlayRenderer.FormatPercentage(s.Percentage);
                if (pctStr != "0")
                {
                    Point3d pctAt;
                    TextJustification pctJust;
                    if (isFirst) { pctAt = o + V(cursor, pctY); pctJust = TextJustification.BottomLeft; }
                    else if (isLast) { pctAt = o + V(barRight, pctY); pctJust = TextJustification.BottomRight; }
                    else { pctAt = o + V(cursor + segW / 2, pctY); pctJust = TextJustification.BottomCenter; }
                    ReportHelpers.ReportAddTextEntity(doc, pctStr, pctAt, L.FontSizeLegendSub, bodyAttr, pctJust, "Lato");
                }

                cursor = segEnd;
            }

            ReportHelpers.ReportAddTextEntity(doc, "%", o + V(barRight, pctY), L.FontSizeLegendSub, bodyAttr,
                TextJustification.BottomLeft, "Lato");
        }

        /// <summary>Category part of a "range – category" label, with long names shortened.</summary>
        private static string FormatHistogramSegmentLabel(string label)
        {
            // Splits at the first en dash, or at the first hyphen if there is none, and keeps the
            // trimmed text after it. For example, "Calm – Frequent Sitting" becomes "Freq.
            // Sitting". A label with no dash, or with a dash as its last character, is kept whole.
            int dash = label.IndexOf('–');
            if (dash < 0)
                dash = label.IndexOf('-');
            string name = dash >= 0 && dash + 1 < label.Length ? label.Substring(dash + 1).Trim() : label;
            return name switch
            {
                "Frequent Sitting" => "Freq. Sitting",
                "Occasional Sitting" => "Occ. Sitting",
                _ => name,
            };
        }

        private static void DrawSegmentedRoundedBar(RhinoDoc doc, Point3d topLeft, double width, double height, double r,
            IReadOnlyList<(double, System.Drawing.Color)> segments)
        {
            // Nothing is drawn for null or empty segments, or for a non-positive width or height.
            if (segments == null || segments.Count == 0 || width <= 0 || height <= 0) return;

            // The radius becomes a fraction of the height, capped at 0.5 for fully round ends; for
            // example, r = h / 4 gives 0.25.
            double cornerFraction = Math.Clamp(r / Math.Max(height, 0.0001), 0, 0.5);
            const int stripHeightPx = 48;
            // The bitmap is 48 px tall, and its width follows the bar's aspect ratio with a
            // minimum of 16 px.
            int stripWidthPx = Math.Max(16, (int)Math.Round(stripHeightPx * width / Math.Max(height, 0.0001)));
            var stripPng = ReportHelpers.GenerateSegmentedRoundedStripBitmap(segments, stripWidthPx, stripHeightPx, cornerFraction);
            DrawSizedImage(doc, stripPng, topLeft, width, height);
        }

        /// <summary>
        /// Builds a clockwise outline starting from the top edge. Each side is shortened by r at
        /// every corner flagged round, and quarter arcs join them. r is used as given here, unlike
        /// CreateRoundedRectCurve, which caps it.
        /// </summary>
        internal static void DrawFilledRoundedRect(RhinoDoc doc, Point3d topLeft, double width, double height, double r,
            bool roundTL, bool roundTR, bool roundBR, bool roundBL, System.Drawing.Color color, int displayOrder = 0)
        {
            double x = topLeft.X, y = topLeft.Y;
            var topA = new Point3d(x + (roundTL ? r : 0), y, 0);
            var topB = new Point3d(x + width - (roundTR ? r : 0), y, 0);
            var rightA = new Point3d(x + width, y - (roundTR ? r : 0), 0);
            var rightB = new Point3d(x + width, y - height + (roundBR ? r : 0), 0);
            var bottomA = new Point3d(x + width - (roundBR ? r : 0), y - height, 0);
            var bottomB = new Point3d(x + (roundBL ? r : 0), y - height, 0);
            var leftA = new Point3d(x, y - height + (roundBL ? r : 0), 0);
            var leftB = new Point3d(x, y - (roundTL ? r : 0), 0);

            var pieces = new List<Curve>();
            // Edges shorter than 1e-10 are skipped, for example the top edge of a cell whose two
            // rounded top corners meet.
            if (topA.DistanceTo(topB) > 1e-10) pieces.Add(new LineCurve(topA, topB));
            // Each arc is given by its start point, start tangent and end point. The top-right arc
            // starts at topB heading +X and ends at rightA, turning down into the right side.
            if (roundTR) pieces.Add(new ArcCurve(new Arc(topB, new Vector3d(1, 0, 0), rightA)));
            if (rightA.DistanceTo(rightB) > 1e-10) pieces.Add(new LineCurve(rightA, rightB));
            if (roundBR) pieces.Add(new ArcCurve(new Arc(rightB, new Vector3d(0, -1, 0), bottomA)));
            if (bottomA.DistanceTo(bottomB) > 1e-10) pieces.Add(new LineCurve(bottomA, bottomB));
            if (roundBL) pieces.Add(new ArcCurve(new Arc(bottomB, new Vector3d(-1, 0, 0), leftA)));
            if (leftA.DistanceTo(leftB) > 1e-10) pieces.Add(new LineCurve(leftA, leftB));
            if (roundTL) pieces.Add(new ArcCurve(new Arc(leftB, new Vector3d(0, 1, 0), topA)));

            // JoinCurves may return several curves, and all of them go to Hatch.Create. A null or
            // empty result returns early, so neither Rhino nor the sink gets anything.
            var outline = Curve.JoinCurves(pieces.ToArray());
            if (outline == null || outline.Length == 0) return;

            var attr = ReportHelpers.ReportCreateAttributes(doc, color);
            // The display order is set only when it is non-zero; otherwise the attribute's default
            // is kept.
            if (displayOrder != 0)
                attr.DisplayOrder = displayOrder;
            if (ReportRasterContext.Current == null)
            {
                // Uses the document's Solid hatch pattern, falling back to index 0 if it is not
                // found. Hatch.Create may produce several hatches, and every one is added.
                int solid = doc.HatchPatterns.Find("Solid", true);
                if (solid < 0) solid = 0;
                foreach (var hatch in Hatch.Create(outline, solid, 0, 1, 0.001))
                    doc.Objects.AddHatch(hatch, attr);
            }
            // The sink receives the rectangle's parameters and corner flags, not the joined
            // outline.
            ReportSink.Current?.AddFilledRoundedRectangle(topLeft, width, height, r, roundTL, roundTR, roundBR, roundBL, color);
        }

        /// <summary>
        /// Builds the same outline as DrawFilledRoundedRect but adds it as curves. The sink records
        /// a plain outlined rectangle, without the corner flags.
        /// </summary>
        private static void DrawOutlinedRoundedRect(RhinoDoc doc, Point3d topLeft, double width, double height, double r,
            System.Drawing.Color color, bool roundTL, bool roundTR, bool roundBR, bool roundBL, int displayOrder = 0)
        {
            double x = topLeft.X, y = topLeft.Y;
            var topA = new Point3d(x + (roundTL ? r : 0), y, 0);
            var topB = new Point3d(x + width - (roundTR ? r : 0), y, 0);
            var rightA = new Point3d(x + width, y - (roundTR ? r : 0), 0);
            var rightB = new Point3d(x + width, y - height + (roundBR ? r : 0), 0);
            var bottomA = new Point3d(x + width - (roundBR ? r : 0), y - height, 0);
            var bottomB = new Point3d(x + (roundBL ? r : 0), y - height, 0);
            var leftA = new Point3d(x, y - height + (roundBL ? r : 0), 0);
            var leftB = new Point3d(x, y - (roundTL ? r : 0), 0);

            var pieces = new List<Curve>();
            if (topA.DistanceTo(topB) > 1e-10) pieces.Add(new LineCurve(topA, topB));
            if (roundTR) pieces.Add(new ArcCurve(new Arc(topB, new Vector3d(1, 0, 0), rightA)));
            if (rightA.DistanceTo(rightB) > 1e-10) pieces.Add(new LineCurve(rightA, rightB));
            if (roundBR) pieces.Add(new ArcCurve(new Arc(rightB, new Vector3d(0, -1, 0), bottomA)));
            if (bottomA.DistanceTo(bottomB) > 1e-10) pieces.Add(new LineCurve(bottomA, bottomB));
            if (roundBL) pieces.Add(new ArcCurve(new Arc(bottomB, new Vector3d(-1, 0, 0), leftA)));
            if (leftA.DistanceTo(leftB) > 1e-10) pieces.Add(new LineCurve(leftA, leftB));
            if (roundTL) pieces.Add(new ArcCurve(new Arc(leftB, new Vector3d(0, 1, 0), topA)));

            var outline = Curve.JoinCurves(pieces.ToArray());
            if (outline == null || outline.Length == 0) return;

            var attr = ReportHelpers.ReportCreateAttributes(doc, color);
            if (displayOrder != 0)
                attr.DisplayOrder = displayOrder;
            if (ReportRasterContext.Current == null)
            {
                foreach (var curve in outline)
                    doc.Objects.AddCurve(curve, attr);
            }
            ReportSink.Current?.AddOutlinedRectangle(topLeft, width, height, color);
        }

        private static void DrawHatchedRoundedRectBorder(RhinoDoc doc, Point3d topLeft, double width, double height, double r,
            double thickness, System.Drawing.Color color, bool roundTL, bool roundTR, bool roundBR, bool roundBL, int displayOrder = 0)
        {
            // A non-positive size or thickness draws nothing. The thickness is capped at half the
            // smaller side.
            if (width <= 0 || height <= 0 || thickness <= 0) return;

            thickness = Math.Min(thickness, Math.Min(width, height) / 2);
            // The band is the area between an outer rounded rectangle and one inset by thickness
            // on every side, whose radius is reduced by thickness but not below zero.
            var outer = CreateRoundedRectCurve(topLeft, width, height, r, roundTL, roundTR, roundBR, roundBL);
            var inner = CreateRoundedRectCurve(new Point3d(topLeft.X + thickness, topLeft.Y - thickness, topLeft.Z),
                width - thickness * 2, height - thickness * 2, Math.Max(0, r - thickness), roundTL, roundTR, roundBR, roundBL);
            // The inner curve's direction is reversed before both curves go to Hatch.Create as the
            // outer boundary and the hole.
            inner.Reverse();

            var attr = ReportHelpers.ReportCreateAttributes(doc, color);
            if (displayOrder != 0)
                attr.DisplayOrder = displayOrder;
            if (ReportRasterContext.Current == null)
            {
                int solid = doc.HatchPatterns.Find("Solid", true);
                if (solid < 0) solid = 0;
                foreach (var hatch in Hatch.Create(new[] { outer, inner }, solid, 0, 1, 0.001))
                    doc.Objects.AddHatch(hatch, attr);
            }
            ReportRasterContext.Current?.AddOutlinedRectangle(topLeft, width, height, color);
        }

        /// <summary>Selection border drawn from filled bars and quarter rings, with optional rounded ends.</summary>
        internal static void DrawSplitRoundedSelectionBorder(RhinoDoc doc, Point3d topLeft, double width, double height,
            double r, double thickness, System.Drawing.Color color, bool drawLeftEnd, bool drawRightEnd, int displayOrder = 0)
        {
            if (width <= 0 || height <= 0 || thickness <= 0) return;

            // Thickness and radius are each capped at half the smaller side.
            thickness = Math.Min(thickness, Math.Min(width, height) / 2);
            r = Math.Min(r, Math.Min(width, height) / 2);
            double x = topLeft.X, y = topLeft.Y;
            // The top and bottom bars run between the rounded ends, or to the edge on a side
            // without one. For example, width 40 with r 5 and both ends drawn gives bars from x +
            // 5 to x + 35.
            double spanLeft = x + (drawLeftEnd ? r : 0);
            double spanRight = x + width - (drawRightEnd ? r : 0);
            double spanW = Math.Max(0, spanRight - spanLeft);

            ReportHelpers.ReportDrawFilledRectangle(doc, new Point3d(spanLeft, y, topLeft.Z), spanW, thickness, color, displayOrder);
            ReportHelpers.ReportDrawFilledRectangle(doc, new Point3d(spanLeft, y - height + thickness, topLeft.Z), spanW, thickness, color, displayOrder);

            // A drawn end adds a vertical bar between the two corner centres and two quarter
            // rings. The left end uses 90–180° and 180–270°, the right end 0–90° and 270–360°,
            // with angles measured counter-clockwise from +X.
            if (drawLeftEnd)
            {
                ReportHelpers.ReportDrawFilledRectangle(doc, new Point3d(x, y - r, topLeft.Z), thickness,
                    Math.Max(0, height - r * 2), color, displayOrder);
                DrawQuarterRing(doc, new Point3d(x + r, y - r, topLeft.Z), r, thickness, 90, 180, color, displayOrder);
                DrawQuarterRing(doc, new Point3d(x + r, y - height + r, topLeft.Z), r, thickness, 180, 270, color, displayOrder);
            }
            if (drawRightEnd)
            {
                ReportHelpers.ReportDrawFilledRectangle(doc, new Point3d(x + width - thickness, y - r, topLeft.Z), thickness,
                    Math.Max(0, height - r * 2), color, displayOrder);
                DrawQuarterRing(doc, new Point3d(x + width - r, y - r, topLeft.Z), r, thickness, 0, 90, color, displayOrder);
                DrawQuarterRing(doc, new Point3d(x + width - r, y - height + r, topLeft.Z), r, thickness, 270, 360, color, displayOrder);
            }
        }

        private static void DrawQuarterRing(RhinoDoc doc, Point3d center, double radius, double thickness,
            double startDeg, double endDeg, System.Drawing.Color color, int displayOrder)
        {
            // Approximates the ring as a closed polygon: 11 points along the outer arc from the
            // start angle to the end angle, 11 back along the inner arc, then the first point
            // again, 23 in all.
            const int steps = 10;
            // The inner radius is clamped at zero, so a thickness larger than the radius gives a
            // filled pie slice.
            double innerRadius = Math.Max(0, radius - thickness);
            var points = new List<Point3d>(2 * (steps + 1) + 1);
            for (int i = 0; i <= steps; i++)
            {
                // Degrees are converted to radians. For example, from 90 to 180 in 10 steps, the
                // points are 9° apart.
                double angle = (startDeg + (endDeg - startDeg) * i / steps) * Math.PI / 180;
                points.Add(new Point3d(center.X + Math.Cos(angle) * radius, center.Y + Math.Sin(angle) * radius, center.Z));
            }
            for (int i = steps; i >= 0; i--)
            {
                double angle = (startDeg + (endDeg - startDeg) * i / steps) * Math.PI / 180;
                points.Add(new Point3d(center.X + Math.Cos(angle) * innerRadius, center.Y + Math.Sin(angle) * innerRadius, center.Z));
            }
            // Repeating the first point closes the polyline, so Hatch.Create gets a closed
            // boundary.
            points.Add(points[0]);
            var ring = new Polyline(points).ToNurbsCurve();

            var attr = ReportHelpers.ReportCreateAttributes(doc, color);
            if (displayOrder != 0)
                attr.DisplayOrder = displayOrder;
            if (ReportRasterContext.Current == null)
            {
                int solid = doc.HatchPatterns.Find("Solid", true);
                if (solid < 0) solid = 0;
                foreach (var hatch in Hatch.Create(new Curve[] { ring }, solid, 0, 1, 0.001))
                    doc.Objects.AddHatch(hatch, attr);
            }
            // The sink receives the exact centre, radius, thickness and angles, not the polygon.
            ReportSink.Current?.AddFilledQuarterRing(center, radius, thickness, startDeg, endDeg, color);
        }

        private static Curve CreateRoundedRectCurve(Point3d topLeft, double width, double height, double r,
            bool roundTL, bool roundTR, bool roundBR, bool roundBL)
        {
            double x = topLeft.X, y = topLeft.Y;
            // The radius is capped at half the smaller side, so rounded corners on the same side
            // can meet but not overlap.
            r = Math.Min(r, Math.Min(width, height) / 2);
            var topA = new Point3d(x + (roundTL ? r : 0), y, 0);
            var topB = new Point3d(x + width - (roundTR ? r : 0), y, 0);
            var rightA = new Point3d(x + width, y - (roundTR ? r : 0), 0);
            var rightB = new Point3d(x + width, y - height + (roundBR ? r : 0), 0);
            var bottomA = new Point3d(x + width - (roundBR ? r : 0), y - height, 0);
            var bottomB = new Point3d(x + (roundBL ? r : 0), y - height, 0);
            var leftA = new Point3d(x, y - height + (roundBL ? r : 0), 0);
            var leftB = new Point3d(x, y - (roundTL ? r : 0), 0);

            var pieces = new List<Curve>();
            if (topA.DistanceTo(topB) > 1e-10) pieces.Add(new LineCurve(topA, topB));
            if (roundTR) pieces.Add(new ArcCurve(new Arc(topB, new Vector3d(1, 0, 0), rightA)));
            if (rightA.DistanceTo(rightB) > 1e-10) pieces.Add(new LineCurve(rightA, rightB));
            if (roundBR) pieces.Add(new ArcCurve(new Arc(rightB, new Vector3d(0, -1, 0), bottomA)));
            if (bottomA.DistanceTo(bottomB) > 1e-10) pieces.Add(new LineCurve(bottomA, bottomB));
            if (roundBL) pieces.Add(new ArcCurve(new Arc(bottomB, new Vector3d(-1, 0, 0), leftA)));
            if (leftA.DistanceTo(leftB) > 1e-10) pieces.Add(new LineCurve(leftA, leftB));
            if (roundTL) pieces.Add(new ArcCurve(new Arc(leftB, new Vector3d(0, 1, 0), topA)));

            // Returns the first joined curve. If joining yields nothing, a plain rectangle of the
            // same size, hanging below topLeft, is returned instead.
            var joined = Curve.JoinCurves(pieces.ToArray());
            if (joined == null || joined.Length == 0)
                return new Rectangle3d(new Plane(topLeft, Vector3d.XAxis, Vector3d.YAxis),
                    new Interval(0, width), new Interval(-height, 0)).ToNurbsCurve();
            return joined[0];
        }

        /// <summary>
        /// Builds a point from page-relative x and y with z = 0. Callers add it to a page origin
        /// using Point3d addition.
        /// </summary>
        internal static Point3d V(double x, double y) => new Point3d(x, y, 0);

        /// <summary>
        /// Places the icon's top-left corner 7 left of the right margin and 20 mm below the top.
        /// The x value is in layout units, while the 20 is millimetres that DrawNorthIconAt scales.
        /// </summary>
        internal static void DrawNorthIcon(RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, ObjectAttributes attr, double angleDeg = 0d)
            => DrawNorthIconAt(doc, pageOrigin, L, attr, L.PageWidth - L.MarginRight - 7, 20, angleDeg);

        internal static void DrawNorthIconAt(RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, ObjectAttributes attr,
            double cornerTopLeftX, double cornerTopLeftY, double angleDeg = 0d)
        {
            // The icon's radius is 3.5 mm scaled. Its centre is one radius right of and one radius
            // below the given top-left corner.
            double radius = L.Scale(NorthIconRadiusMm);
            var center = pageOrigin + V(cornerTopLeftX + radius, -L.Scale(cornerTopLeftY) - radius);
            ReportHelpers.ReportDrawNorthIcon(doc, center, radius, angleDeg, attr);
        }

        internal static void DrawPlusSign(RhinoDoc doc, Point3d origin, double centerX, double centerY,
            double sizeMm, double thicknessMm, System.Drawing.Color color, int displayOrder = 0)
        {
            // Two filled rectangles centred on (centerX, centerY): a horizontal bar sizeMm wide
            // and thicknessMm tall, and a vertical bar with the sizes swapped. Each rectangle's
            // point is its top-left corner.
            double half = sizeMm / 2;
            double halfThickness = thicknessMm / 2;
            ReportHelpers.ReportDrawFilledRectangle(doc, origin + V(centerX - half, centerY + halfThickness), sizeMm, thicknessMm, color, displayOrder);
            ReportHelpers.ReportDrawFilledRectangle(doc, origin + V(centerX - halfThickness, centerY + half), thicknessMm, sizeMm, color, displayOrder);
        }

        /// <summary>
        /// Blends each channel linearly, including alpha, and truncates the result to an int; t = 0
        /// gives a and t = 1 gives b. For example, red 0 to 200 at t = 0.25 gives 50. A t outside
        /// 0–1 can push a channel outside 0–255, which Color.FromArgb rejects with an
        /// ArgumentException.
        /// </summary>
        internal static System.Drawing.Color LerpColor(System.Drawing.Color a, System.Drawing.Color b, double t)
            => System.Drawing.Color.FromArgb(
                (int)(a.A + (b.A - a.A) * t),
                (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t),
                (int)(a.B + (b.B - a.B) * t));

        /// <summary>
        /// Fits an aspect ratio into a maximum box. Images wider than the box fill its width, and
        /// the others fill its height; for example, aspect 3 in a 60 × 30 box gives 60 × 20.
        /// </summary>
        private static System.Drawing.Size FitLogoInFrame(string bitmapPath, double maxWidthMm, double maxHeightMm, ReportPageLayout L)
        {
            double aspect = ReadBitmapAspect(bitmapPath);
            double frameAspect = maxWidthMm / maxHeightMm;
            double widthMm, heightMm;
            if (aspect > frameAspect)
            {
                widthMm = maxWidthMm;
                heightMm = maxWidthMm / aspect;
            }
            else
            {
                heightMm = maxHeightMm;
                widthMm = maxHeightMm * aspect;
            }
            // The result is in layout units, rounded to integers for the Size.
            return new System.Drawing.Size((int)Math.Round(L.Scale(widthMm)), (int)Math.Round(L.Scale(heightMm)));
        }

        /// <summary>Right-aligns the logo in the cover logo box, bottom-aligned within it.</summary>
        private static void DrawCoverLogo(RhinoDoc doc, string bitmapPath, Point3d pageOrigin, ReportPageLayout L)
        {
            // The width is the logo box's width or whatever the box height allows at the logo's
            // aspect, whichever is smaller, so the logo fits both ways. For example, aspect 4 in a
            // 40 × 8 box gives 32 × 8.
            double aspect = ReadBitmapAspect(bitmapPath);
            double width = Math.Min(L.CoverLogoWidth, L.CoverLogoHeight * aspect);
            double height = width / aspect;
            // The top-left is chosen so the logo's right edge meets CoverLogoRightX and its bottom
            // meets the box bottom, CoverLogoTopY − CoverLogoHeight.
            var topLeft = pageOrigin + V(L.CoverLogoRightX - width, L.CoverLogoTopY - L.CoverLogoHeight + height);
            DrawSizedImage(doc, bitmapPath, topLeft, width, height);
        }

        private static double ReadBitmapAspect(string path)
        {
            // Opens the file as a bitmap only to read width ÷ height, and disposes it on return. A
            // file that cannot be loaded as an image makes the Bitmap constructor throw.
            using (var bitmap = new System.Drawing.Bitmap(path))
            {
                return (double)bitmap.Width / bitmap.Height;
            }
        }
    }
}
