/*
 * Builds the wind chapter of a layout report by drawing each page into a Rhino document. Emit
 * captures the precomputed WindResults, the WindManager gradients and a yearly chart path into
 * local page callbacks and hands them to the ReportContext in a fixed sequence: two intro pages,
 * key statistics, suggested interventions, speedup and velocity analysis with their perspectives,
 * the comfort introduction and one page per comfort row, then two design relevance pages. The
 * static Draw* methods each lay out one page relative to a page origin, using ReportPageLayout
 * measurements and the shared ReportPageRenderer and ReportHelpers primitives. Nothing is drawn
 * when the chapter is not included.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Data.Statistics;
using syrarix.UI;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace syrarix.Exporters.Report.Chapters
{
    /// <summary>
    /// Report chapter that turns wind simulation results into layout pages; all page content comes
    /// from the constructor arguments and the global settings read when the key statistics page is
    /// drawn.
    /// </summary>
    internal sealed class WindChapter : IReportChapter
    {
        /// <summary>Intervention slots for this chapter (explicit order); default alignment for wind.</summary>
        internal IReadOnlyList<int> InterventionIds
        {
            // The returned list is passed straight to the suggested interventions page, so its
            // order is the order of the slots on that page.
            get => _interventionIds;
            // Only a list of exactly six ids is accepted; null or any other length silently
            // restores the default six, so the page always receives six slots.
            set => _interventionIds = value is { Count: 6 } ? value : DefaultInterventionIds;
        }

        /// <summary>
        /// Default slot ids in display order; the values are ids understood by the interventions
        /// page renderer, not indexes into this class.
        /// </summary>
        private static readonly int[] DefaultInterventionIds = { 12, 1, 11, 20, 15, 24 };

        /// <summary>
        /// Supplies the two colour gradients used by the analysis legends: SpeedupGradient for the
        /// speedup page and Gradient for the velocity page.
        /// </summary>
        private readonly WindManager _windManager;
        /// <summary>
        /// Path of the yearly wind chart bitmap shown on the key statistics page.
        /// </summary>
        private readonly string _windYearlyLinearPath;
        /// <summary>
        /// Precomputed cards, perspective renders and comfort rows; Emit only reads from it.
        /// </summary>
        private readonly WindResults _results;
        /// <summary>
        /// Starts at the shared default array and is replaced only through the InterventionIds
        /// setter.
        /// </summary>
        private IReadOnlyList<int> _interventionIds = DefaultInterventionIds;

        public WindChapter(
            bool included,
            WindManager windManager,
            string windYearlyLinearPath,
            WindResults results)
        {
            Included = included;
            _windManager = windManager;
            _windYearlyLinearPath = windYearlyLinearPath;
            _results = results;
        }

        public bool Included { get; }

        /// <summary>
        /// The wind analysis is requested only when the chapter is included; an excluded chapter
        /// requires nothing and Emit draws nothing.
        /// </summary>
        public IReadOnlyList<AnalysisKind> RequiredAnalyses =>
            Included ? new[] { AnalysisKind.Wind } : Array.Empty<AnalysisKind>();

        public void Emit(ReportContext ctx)
        {
            // An excluded chapter emits no pages at all, so the page numbering of later chapters
            // is unaffected.
            if (!Included)
                return;

            // Copies context and result members into locals so that the page callbacks below
            // capture plain values rather than reaching back into ctx and _results.
            var doc = ctx.Doc;
            var pageLayout = ctx.PageLayout;
            // The same black attributes are used as title, body and footer attributes on every
            // page of this chapter; only the line attributes differ.
            var blackAttributes = ctx.Black;
            var lineAttributes = ctx.Line;
            var speedupCards = _results.SpeedupCards;
            var velocityCards = _results.VelocityCards;
            var speedupPerspectiveNorth = _results.SpeedupPerspectiveNorth;
            var speedupPerspectiveSouth = _results.SpeedupPerspectiveSouth;
            var speedupPerspectiveDominant = _results.SpeedupPerspectiveDominant;
            var velocityPerspectiveNorth = _results.VelocityPerspectiveNorth;
            var velocityPerspectiveDominant = _results.VelocityPerspectiveDominant;
            var windSectionPerspective = _results.WindSectionPerspective;
            var comfortPages = _results.ComfortPages;
            var dominantDirectionCaption = _results.DominantDirectionCaption;
            var windManager = _windManager;
            var windYearlyLinearPath = _windYearlyLinearPath;

            // Each local page function matches the Action<Point3d, int> shape that ctx.EmitPage
            // takes: the page origin and the page slot supplied by the context.
            void pageA(Point3d pageOrign, int pageSlot)
            {
                DrawWindIntroPageA(doc, pageOrign, pageLayout, pageSlot, blackAttributes, blackAttributes, lineAttributes, blackAttributes);
            }
            void pageB(Point3d pageOrign, int pageSlot)
            {
                DrawWindIntroPageB(doc, pageOrign, pageLayout, pageSlot, blackAttributes, blackAttributes, lineAttributes, blackAttributes);
            }
            void keyStatistics(Point3d pageOrign, int pageSlot)
            {
                // BuildWindKeyStatisticsContent runs inside the callback, so the paragraph and
                // bullets reflect the global settings at the time the page is drawn.
                DrawWindKeyStatisticsPage(doc, pageOrign, pageLayout, pageSlot, windYearlyLinearPath, BuildWindKeyStatisticsContent(), blackAttributes, blackAttributes, lineAttributes, blackAttributes);
            }
            void suggested(Point3d pageOrign, int pageSlot)
            {
                // Passes the current _interventionIds, which the InterventionIds setter keeps at
                // six entries.
                ReportPageRenderer.DrawSuggestedInterventionsPage(doc, pageOrign, pageLayout, pageSlot, blackAttributes, blackAttributes, lineAttributes, blackAttributes, _interventionIds, 80);
            }

            // Groups every analysis page so compute can emit them as one step between the
            // suggested interventions page and the design relevance pages.
            void emitAnalyses()
            {
                // Both concept diagrams are extracted to temporary files once, before the page
                // callbacks are defined, and the resulting paths are captured by those callbacks.
                string windInfoSpeedupPath = ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.wind_info_speedup.png");
                string windInfoVelocityPath = ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.wind_info_velocity.png");
                void speedupAnalysis(Point3d pageOrign, int pageSlot)
                {
                    // The four statistics lists must stay in North, South, East, West order
                    // because DrawWindModeAnalysisPage pairs index i with its own fixed label list
                    // in that order.
                    var pageGridStats = new IReadOnlyList<AnalysisStatistic>[]
                    {
                        StatsForDirection(speedupCards, "North"),
                        StatsForDirection(speedupCards, "South"),
                        StatsForDirection(speedupCards, "East"),
                        StatsForDirection(speedupCards, "West")
                    };
                    // Tile order fixes grid position: index 0 top left, 1 top right, 2 bottom
                    // left, 3 bottom right, so North and South share the top row.
                    var pageGridTiles = new (string Label, string TileHeader, string BitmapPath)[]
                    {
                        new("Top View", "North", BitmapForDirection(speedupCards, "North")),
                        new("Top View", "South", BitmapForDirection(speedupCards, "South")),
                        new("Top View", "East", BitmapForDirection(speedupCards, "East")),
                        new("Top View", "West", BitmapForDirection(speedupCards, "West"))
                    };
                    DrawWindModeAnalysisPage(
                        doc,
                        pageOrign,
                        pageLayout,
                        pageSlot,
                        "Speedup Analysis",
                        "Speedup is a dimensionless ratio that indicates how much the wind velocity increases at a specific point compared to the undisturbed upstream wind velocity.",
                        windInfoSpeedupPath,
                        windManager.SpeedupGradient,
                        "Relative Ratio",
                        pageGridStats,
                        pageGridTiles,
                        blackAttributes,
                        blackAttributes,
                        lineAttributes,
                        blackAttributes);
                }
                ctx.EmitPage(speedupAnalysis);

                void speedupPerspective(Point3d pageOrign, int pageSlot)
                {
                    // Prefers the dominant direction render and falls back to the North render;
                    // the caption follows the same choice, so a North fallback is labelled
                    // "North". If both renders are missing, a null path is passed on.
                    DrawWindModePerspectivePage(doc, pageOrign, pageLayout, pageSlot, (speedupPerspectiveDominant ?? speedupPerspectiveNorth)?.BitmapPath, speedupPerspectiveDominant != null ? dominantDirectionCaption : "North", blackAttributes, blackAttributes, lineAttributes, blackAttributes);
                }
                ctx.EmitPage(speedupPerspective);

                void velocityAnalysis(Point3d pageOrign, int pageSlot)
                {
                    // Same North, South, East, West pairing as the speedup page, taken from the
                    // velocity cards instead.
                    var pageGridStatsVel = new IReadOnlyList<AnalysisStatistic>[]
                    {
                        StatsForDirection(velocityCards, "North"),
                        StatsForDirection(velocityCards, "South"),
                        StatsForDirection(velocityCards, "East"),
                        StatsForDirection(velocityCards, "West")
                    };
                    var pageGridTilesVel = new (string Label, string TileHeader, string BitmapPath)[]
                    {
                        new("Top View", "North", BitmapForDirection(velocityCards, "North")),
                        new("Top View", "South", BitmapForDirection(velocityCards, "South")),
                        new("Top View", "East", BitmapForDirection(velocityCards, "East")),
                        new("Top View", "West", BitmapForDirection(velocityCards, "West"))
                    };
                    DrawWindModeAnalysisPage(
                        doc,
                        pageOrign,
                        pageLayout,
                        pageSlot,
                        "Velocity Analysis",
                        "Velocity refers to the speed of the wind at various points in and around your design. This is crucial for understanding wind comfort and potential wind loads on structures.",
                        windInfoVelocityPath,
                        windManager.Gradient,
                        "Wind Direction, m/s",
                        pageGridStatsVel,
                        pageGridTilesVel,
                        blackAttributes,
                        blackAttributes,
                        lineAttributes,
                        blackAttributes);
                }
                ctx.EmitPage(velocityAnalysis);

                void velocityPerspective(Point3d pageOrign, int pageSlot)
                {
                    // Same dominant-then-North fallback and caption rule as the speedup
                    // perspective.
                    DrawWindModePerspectivePage(doc, pageOrign, pageLayout, pageSlot, (velocityPerspectiveDominant ?? velocityPerspectiveNorth)?.BitmapPath, velocityPerspectiveDominant != null ? dominantDirectionCaption : "North", blackAttributes, blackAttributes, lineAttributes, blackAttributes);
                }
                ctx.EmitPage(velocityPerspective);

                void comfortIntro(Point3d pageOrign, int pageSlot)
                {
                    // The three standard entries are numbered 1 to 3 by the intro page in the
                    // order listed here.
                    DrawComfortAnalysisIntroPage(
                        doc,
                        pageOrign,
                        pageLayout,
                        pageSlot,
                        "Comfort Analysis",
                        "Wind Comfort Standards",
                        "Wind conditions within urban environments are inherently complex, influenced by local geometry, surface roughness, and atmospheric boundary layer effects. While Computational Fluid Dynamics (CFD) simulations provide detailed predictions of wind flow and velocity fields, these outputs require interpretation to assess their impact on pedestrian-level conditions.",
                        new (string Heading, string Body)[]
                        {
                            ("Lawson", "Evaluates pedestrian wind comfort by linking wind speed and frequency to typical human activities such as sitting, standing, and walking."),
                            ("LDDC", "Assesses wind conditions in dense urban environments using stricter comfort thresholds to limit frequent or prolonged discomfort."),
                            ("NEN 8100", "Measures both wind comfort and safety by analyzing how often critical wind speeds occur, identifying areas that may pose risks to pedestrians.")
                        },
                        blackAttributes,
                        blackAttributes,
                        lineAttributes,
                        blackAttributes);
                }
                ctx.EmitPage(comfortIntro);

                // One comfort page is emitted per row in ComfortPages, in list order; an empty
                // list produces only the comfort intro page.
                for (int p = 0; p < comfortPages.Count; p++)
                {
                    // Declared inside the loop body, so each callback captures its own row even if
                    // the context runs the callbacks after the loop has finished.
                    var comfortPage = comfortPages[p];
                    void comfortAnalysis(Point3d pageOrign, int pageSlot)
                    {
                        DrawComfortAnalysisPage(doc, pageOrign, pageLayout, pageSlot, comfortPage.RowLabel, comfortPage.Cards, blackAttributes, blackAttributes, lineAttributes, blackAttributes);
                    }
                    ctx.EmitPage(comfortAnalysis);
                }
            }

            void designRelevanceA(Point3d pageOrign, int pageSlot)
            {
                // The velocity North and speedup South perspectives are passed in the parameter
                // order DrawWindDesignRelevancePageA expects; either may be null.
                DrawWindDesignRelevancePageA(doc, pageOrign, pageLayout, pageSlot, velocityPerspectiveNorth?.BitmapPath, speedupPerspectiveSouth?.BitmapPath, blackAttributes, blackAttributes, lineAttributes, blackAttributes);
            }
            void designRelevanceB(Point3d pageOrign, int pageSlot)
            {
                // Looks up the comfort row whose RowLabel is exactly "Spring" (ordinal,
                // case-sensitive comparison) and uses its cards for the two comfort tiles on page
                // B.
                var springComfortCards = comfortPages.FirstOrDefault(page => page.RowLabel == "Spring").Cards;
                // Returns the perspective bitmap of the card at the given index, or null when
                // there are no cards or too few; index 1 feeds the LDDC tile and index 2 the NEN
                // 8100 tile. For example, with only two cards, index 2 yields null.
                string springComfortBitmap(int index)
                {
                    if (springComfortCards == null || springComfortCards.Count <= index) return null;
                    return springComfortCards[index].PerspectiveBitmapPath;
                }
                // The section view caption uses the same dominant-or-"North" rule as the
                // perspective pages.
                DrawWindDesignRelevancePageB(doc, pageOrign, pageLayout, pageSlot, windSectionPerspective?.BitmapPath, velocityPerspectiveDominant != null ? dominantDirectionCaption : "North", springComfortBitmap(1), springComfortBitmap(2), blackAttributes, blackAttributes, lineAttributes, blackAttributes);
            }

            // Fixes the chapter's page order: both intros, key statistics, suggested
            // interventions, all analysis pages, then the design relevance pair.
            void compute(bool include, Action<Point3d, int> introA, Action<Point3d, int> introB, Action<Point3d, int> keyStatistics, Action<Point3d, int> suggestedInterventions, Action emitAnalyses, int designRelevancePages, Action<Point3d, int> designRelevanceA, Action<Point3d, int> designRelevanceB)
            {
                if (!include) return;

                ctx.EmitPage(introA);
                ctx.EmitPage(introB);
                ctx.EmitPage(keyStatistics);
                ctx.EmitPage(suggestedInterventions);
                emitAnalyses();

                // designRelevancePages is passed as 2 by the call below, so the pair is always
                // emitted; the AlignVerso call comes first so that both pages follow the context's
                // verso alignment.
                if (designRelevancePages > 0)
                {
                    ctx.AlignVerso();
                    ctx.EmitPage(designRelevanceA);
                    ctx.EmitPage(designRelevanceB);
                }
            }
            compute(Included, pageA, pageB, keyStatistics, suggested, emitAnalyses, 2, designRelevanceA, designRelevanceB);
        }

        private static SectionKeyStatisticsContent BuildWindKeyStatisticsContent()
        {
            // The wind text comes as a paragraph and a key block; only the key block is split into
            // paragraphs, which become the bullet list of the key statistics page.
            var (paragraph, key) = InsightsUI.GetWindReportText(SyrarixData.GlobalSettings);
            return new SectionKeyStatisticsContent(paragraph, ReportHelpers.ReportSplitInterventionParagraphs(key));
        }

        /// <summary>
        /// Finds the most frequent direction label among hours with finite wind speed of at least
        /// 0.5 and a finite direction. Ties on count are settled by
        /// ReportWeatherFormat.DirectionOrder, lowest first, and the result is "calm" when no hour
        /// qualifies. For example, with labels N, N, E, E and S, N and E tie at two and
        /// DirectionOrder picks between them.
        /// </summary>
        private static string DominantWindDirection(IEnumerable<HourlyWeatherData> hours) =>
            hours
                .Where(h => ReportWeatherFormat.IsFinite(h.WindSpeed) && h.WindSpeed >= 0.5 && ReportWeatherFormat.IsFinite(h.WindDirection))
                .Select(h => ReportWeatherFormat.DirectionLabel(h.WindDirection))
                .GroupBy(label => label)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => ReportWeatherFormat.DirectionOrder(group.Key))
                .Select(group => group.Key)
                .FirstOrDefault() ?? "calm";

        /// <summary>
        /// Returns the bitmap path of the first card whose DirectionLabel equals direction exactly
        /// (ordinal, case-sensitive).
        /// </summary>
        internal static string BitmapForDirection(List<AnalysisDirCard> pool, string direction) =>
            pool.FirstOrDefault(c => c.DirectionLabel == direction).BitmapPath;

        /// <summary>
        /// Same lookup as BitmapForDirection, returning that card's statistics list for the
        /// histogram bars.
        /// </summary>
        internal static IReadOnlyList<AnalysisStatistic> StatsForDirection(List<AnalysisDirCard> pool, string direction) =>
            pool.FirstOrDefault(c => c.DirectionLabel == direction).Statistics;

        /// <summary>
        /// Formats with one decimal in the current culture, so 3.456 becomes "3.5 m/s", and the
        /// decimal separator follows the user's locale.
        /// </summary>
        private static string FormatWindSpeedMetric(double value) =>
            value.ToString("F1", System.Globalization.CultureInfo.CurrentCulture) + " m/s";

        // ==================== Wind ====================

        internal static void DrawWindModeAnalysisPage(
            RhinoDoc doc,
            Point3d pageOrigin,
            ReportPageLayout L,
            int pageSlot,
            string title,
            string introText,
            string conceptDiagramPath,
            GradientBinding gradient,
            string gradientLegendLabel,
            IReadOnlyList<AnalysisStatistic>[] directionStats,
            (string Label, string TileHeader, string BitmapPath)[] gridTiles,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            // Lays the page out as three equal columns: intro text, concept diagram, direction
            // histograms and legend in the left column, and a two by two tile grid across the
            // other two.
            var o = pageOrigin;
            ReportPageRenderer.DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr, showNorthArrow: true);
            ReportHelpers.ReportAddTextEntity(doc, title, o + ReportPageRenderer.V(L.MarginLeft, L.TitleY), L.FontSizeTitle, titleAttr, TextJustification.BottomLeft, "Lato");

            var gutter = L.Scale(6);
            // The three equal columns are separated by two gutters. For example, with a content
            // width of 270 and Scale returning its argument unchanged, each column is (270 - 12) /
            // 3 = 86 wide.
            var leftColW = (L.ContentWidth - 2 * gutter) / 3.0;
            // The text column is drawn 6 scaled units narrower than its column to leave a margin
            // before the tiles.
            var leftTextW = leftColW - L.Scale(6);
            // Adds back the 6 units removed from the text width, so rightColX equals leftColX +
            // leftColW + gutter. In the 270 example, the tiles start at margin + 92 and the outer
            // tiles at margin + 184, ending exactly at margin + 270.
            var rightColGap = gutter + L.Scale(6);
            var leftColX = L.MarginLeft;
            var rightColX = leftColX + leftTextW + rightColGap;
            var rightColOuterX = rightColX + leftColW + gutter;
            var pageRightX = L.PageWidth - L.MarginRight;

            // The intro text is wrapped to the narrowed text column width.
            ReportHelpers.ReportAddTextEntity(doc, introText, o + ReportPageRenderer.V(leftColX, -L.Scale(35)), L.FontSizeBody, bodyAttr, TextJustification.TopLeft, "Lato Light", leftTextW, wrapHeightTwoLines: 0);

            // The concept diagram is optional: an empty path or a file missing on disk skips it
            // and leaves the rest of the page unchanged.
            if (!string.IsNullOrEmpty(conceptDiagramPath) && File.Exists(conceptDiagramPath))
            {
                var frameHeight = L.Scale(40);
                double conceptFrameWidth;
                // The bitmap is opened only to read its pixel size and is disposed right after, so
                // the file is not kept locked while the picture frame is created.
                using (var bmp = new Bitmap(conceptDiagramPath))
                    conceptFrameWidth = frameHeight * ((double)bmp.Width / bmp.Height);
                // Centres the frame horizontally in the text column; a frame wider than the column
                // gets a negative offset and overhangs both sides equally.
                var conceptX = leftColX + (leftTextW - conceptFrameWidth) / 2;
                ReportHelpers.ReportBitmapToLayoutPictureFrame(doc, conceptDiagramPath, o + ReportPageRenderer.V(conceptX, -L.Scale(56)), new Size((int)Math.Round(conceptFrameWidth), (int)Math.Round(frameHeight)));
            }

            var dirLabels = new[] { "North", "South", "East", "West" };
            // Four label rows 16 scaled units apart, each histogram drawn 2 units below its label.
            // A shorter directionStats array leaves the later labels without bars.
            for (int i = 0; i < 4; i++)
            {
                double labelY = -L.Scale(108 + i * 16);
                double histY = -L.Scale(110 + i * 16);
                ReportHelpers.ReportAddTextEntity(doc, dirLabels[i], o + ReportPageRenderer.V(leftColX, labelY), L.FontSizeSectionLabel, titleAttr, TextJustification.BottomLeft, "Lato Medium");
                if (i < directionStats.Length)
                    ReportPageRenderer.DrawWindHistogramBar(doc, o, L, leftColX, histY, leftTextW, L.Scale(3), directionStats[i], bodyAttr);
            }

            ReportPageRenderer.DrawNorthIconAt(doc, o, L, titleAttr, 20, 168);
            ReportPageRenderer.DrawWindGradientLegend(doc, o, L, leftColX, -L.Scale(179), leftTextW, gradient, gradientLegendLabel, bodyAttr);

            // The tile grid is drawn only when at least four tiles are supplied; with fewer, the
            // right side stays empty, and any tiles beyond four are ignored.
            if (gridTiles.Length >= 4)
            {
                var r1y = -L.Scale(20);
                var r2y = -L.Scale(107.5);
                // Top tiles are one unit taller than bottom tiles (78.5 vs 77.5). Captions on the
                // inner column are left-aligned at the tile's left edge, and those on the outer
                // column are right-aligned at the page's right margin.
                ReportPageRenderer.DrawWindTile(doc, o, L, rightColX, r1y, leftColW, L.Scale(78.5), gridTiles[0], captionX: rightColX, captionY: -L.Scale(103.5), captionJust: TextJustification.BottomLeft, bodyAttr);
                ReportPageRenderer.DrawWindTile(doc, o, L, rightColOuterX, r1y, leftColW, L.Scale(78.5), gridTiles[1], captionX: pageRightX, captionY: -L.Scale(103.5), captionJust: TextJustification.BottomRight, bodyAttr);
                ReportPageRenderer.DrawWindTile(doc, o, L, rightColX, r2y, leftColW, L.Scale(77.5), gridTiles[2], captionX: rightColX, captionY: -L.Scale(189.5), captionJust: TextJustification.BottomLeft, bodyAttr);
                ReportPageRenderer.DrawWindTile(doc, o, L, rightColOuterX, r2y, leftColW, L.Scale(77.5), gridTiles[3], captionX: pageRightX, captionY: -L.Scale(189.5), captionJust: TextJustification.BottomRight, bodyAttr);
            }
        }

        internal static void DrawWindModePerspectivePage(
            RhinoDoc doc,
            Point3d pageOrigin,
            ReportPageLayout L,
            int pageSlot,
            string perspectiveBitmapPath,
            string directionLabel,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            var o = pageOrigin;
            ReportPageRenderer.DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr, showNorthArrow: true);
            // A single render fills the full content width; the path is handed to DrawTileImage as
            // received, including null when no render exists.
            ReportPageRenderer.DrawTileImage(doc, o, L.MarginLeft, -L.Scale(20), L.ContentWidth, L.Scale(165), perspectiveBitmapPath);
            ReportPageRenderer.DrawTwoPartCaption(doc, o, L, "Perspective View", directionLabel, L.PageWidth - L.MarginRight, -L.Scale(189.5), TextJustification.BottomRight, bodyAttr);
        }

        /// <summary>
        /// Draws one comfort row: a title from the row label, then one column per card with its
        /// standard label, a square image and an optional histogram, followed by the legends for
        /// all cards.
        /// </summary>
        internal static void DrawComfortAnalysisPage(
            RhinoDoc doc,
            Point3d pageOrigin,
            ReportPageLayout L,
            int pageSlot,
            string eventLabel,
            IReadOnlyList<ComfortCard> cards,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            var o = pageOrigin;
            ReportPageRenderer.DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr, showNorthArrow: true);
            ReportHelpers.ReportAddTextEntity(doc, eventLabel, o + ReportPageRenderer.V(L.MarginLeft, L.TitleY), L.FontSizeTitle, titleAttr, TextJustification.BottomLeft, "Lato");

            ReportPageRenderer.DrawNorthIcon(doc, o, L, titleAttr);

            // The card count sets the number of columns; nothing here limits it to what fits on
            // the page.
            for (int c = 0; c < cards.Count; c++)
            {
                var card = cards[c];
                // Column c starts c column widths plus c gutters from the left margin; the third
                // card (c = 2) starts at MarginLeft + 2 * (ImageColWidth + ImageGutter).
                var xLeft = L.MarginLeft + c * (L.ImageColWidth + L.ImageGutter);
                ReportHelpers.ReportAddTextEntity(doc, card.StandardLabel, o + ReportPageRenderer.V(xLeft, L.HoursLabelY), L.FontSizeHours, bodyAttr, TextJustification.BottomLeft, "Lato Medium");
                // The image frame is square, using the column width for both sides, rounded to
                // whole units for Size.
                ReportHelpers.ReportBitmapToLayoutPictureFrame(doc, card.BitmapPath, o + ReportPageRenderer.V(xLeft, L.ImageGridTop), new Size((int)Math.Round(L.ImageColWidth), (int)Math.Round(L.ImageColWidth)));

                // Cards without statistics still get their label and image; only the histogram bar
                // is skipped.
                if (card.Statistics != null)
                    ReportPageRenderer.DrawHistogramBar(doc, o, L, xLeft, card.Statistics, bodyAttr);
            }

            ReportPageRenderer.DrawComfortAnalysisLegends(doc, o, L, cards, bodyAttr);
        }

        // ==================== Design Relevance page A (Wind) ====================

        internal static void DrawWindDesignRelevancePageA(
            RhinoDoc doc,
            Point3d pageOrigin,
            ReportPageLayout L,
            int pageSlot,
            string velocityNorthBitmapPath,
            string speedupSouthBitmapPath,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            // Uses the same three-column grid as the analysis page: two text columns on top, a
            // speedup South tile spanning the left two columns below them, and a tall velocity
            // North tile in the right column.
            var o = pageOrigin;
            ReportPageRenderer.DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr, showNorthArrow: true);
            ReportHelpers.ReportAddTextEntity(doc, "Design Relevance", o + ReportPageRenderer.V(L.MarginLeft, L.TitleY), L.FontSizeTitle, titleAttr, TextJustification.BottomLeft, "Lato");

            var gutter = L.Scale(6);
            var colGap = gutter;
            var leftColumnWidth = (L.ContentWidth - 2 * gutter) / 3.0;
            var leftColumnX = L.MarginLeft;
            // Column starts are one column plus one gutter apart, so the right column begins at
            // MarginLeft + 2 * (width + gutter).
            var middleColumnX = leftColumnX + leftColumnWidth + colGap;
            var rightColumnX = middleColumnX + leftColumnWidth + gutter;
            var pageRightX = L.PageWidth - L.MarginRight;
            // A spanning tile covers two columns and the gutter between them.
            var gridTileWidth = 2 * leftColumnWidth + gutter;
            // Both text blocks use "\r\n\r\n" for paragraph breaks and "**...**" around the
            // lead-in phrases; how these render is up to ReportAddTextEntity.
            ReportHelpers.ReportAddTextEntity(doc, "Wind analysis focuses on how air moves around your building, allowing you to optimize for both safety and usability.\r\n\r\n**Flow visualization:** You can see exactly how wind accelerates or slows down as it interacts with your building massing. This helps you identify high-velocity zones (which might be uncomfortable or dangerous) and stagnant areas (which might lead to poor air quality).", o + ReportPageRenderer.V(leftColumnX, -L.Scale(49)), L.FontSizeBody, bodyAttr, TextJustification.TopLeft, "Lato Light", leftColumnWidth, wrapHeightTwoLines: 0);
            ReportHelpers.ReportAddTextEntity(doc, "**Quantitative metrics:** The analysis provides specific statistics, such as average velocity and the percentage of surface area that exceeds or falls below defined comfort thresholds. This gives you hard data to support design decisions.\r\n\r\n**Comfort-focused results:** The tool translates airflow data into comfort scores. This helps you understand if a space is suitable for its intended use, such as a cafe terrace or a public plaza.", o + ReportPageRenderer.V(middleColumnX, -L.Scale(49)), L.FontSizeBody, bodyAttr, TextJustification.TopLeft, "Lato Light", leftColumnWidth, wrapHeightTwoLines: 0);

            // The spanning tile uses the lower-row position and height of the analysis grid, so it
            // lines up with that page's bottom tiles.
            ReportPageRenderer.DrawTileImage(doc, o, leftColumnX, -L.Scale(107.5), gridTileWidth, L.Scale(77.5), speedupSouthBitmapPath);
            ReportPageRenderer.DrawTwoPartCaption(doc, o, L, "Speedup", "South", leftColumnX, -L.Scale(189.5), TextJustification.BottomLeft, bodyAttr);

            // The velocity tile spans the full tile area height (165) in the right column, and its
            // caption is right-aligned at the page margin.
            ReportPageRenderer.DrawTileImage(doc, o, rightColumnX, -L.Scale(20), leftColumnWidth, L.Scale(165), velocityNorthBitmapPath);
            ReportPageRenderer.DrawTwoPartCaption(doc, o, L, "Velocity", "North", pageRightX, -L.Scale(189.5), TextJustification.BottomRight, bodyAttr);
        }

        // ==================== Design Relevance page B (Wind) ====================

        internal static void DrawWindDesignRelevancePageB(
            RhinoDoc doc,
            Point3d pageOrigin,
            ReportPageLayout L,
            int pageSlot,
            string sectionBitmapPath,
            string sectionDirectionLabel,
            string comfortLddcBitmapPath,
            string comfortNenBitmapPath,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            // Mirrors page A's grid: a section perspective spanning the left two columns at full
            // height, and two stacked comfort tiles in the right column.
            var o = pageOrigin;
            ReportPageRenderer.DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr, showNorthArrow: true);

            var gutter = L.Scale(6);
            var colGap = gutter;
            var leftColumnWidth = (L.ContentWidth - 2 * gutter) / 3.0;
            var leftColumnX = L.MarginLeft;
            // Same right-column position as page A, written as a single sum of two columns and two
            // gutters.
            var rightColumnX = leftColumnX + leftColumnWidth + colGap + leftColumnWidth + gutter;
            var pageRightX = L.PageWidth - L.MarginRight;
            var gridTileWidth = 2 * leftColumnWidth + gutter;

            var sectionY = -L.Scale(20);
            ReportPageRenderer.DrawTileImage(doc, o, leftColumnX, sectionY, gridTileWidth, L.Scale(165), sectionBitmapPath);
            ReportPageRenderer.DrawTwoPartCaption(doc, o, L, "Perspective View", sectionDirectionLabel, leftColumnX, -L.Scale(189.5), TextJustification.BottomLeft, bodyAttr);

            var comfortY1 = -L.Scale(20);
            var comfortY2 = -L.Scale(107.5);

            // The top and bottom comfort tiles reuse the analysis grid's row positions, heights
            // and caption lines (78.5/103.5 and 77.5/189.5); null paths are passed through to
            // DrawTileImage.
            ReportPageRenderer.DrawTileImage(doc, o, rightColumnX, comfortY1, leftColumnWidth, L.Scale(78.5), comfortLddcBitmapPath);
            ReportPageRenderer.DrawTwoPartCaption(doc, o, L, "Comfort Analysis", "LDDC", pageRightX, -L.Scale(103.5), TextJustification.BottomRight, bodyAttr);

            ReportPageRenderer.DrawTileImage(doc, o, rightColumnX, comfortY2, leftColumnWidth, L.Scale(77.5), comfortNenBitmapPath);
            ReportPageRenderer.DrawTwoPartCaption(doc, o, L, "Comfort Analysis", "NEN 8100", pageRightX, -L.Scale(189.5), TextJustification.BottomRight, bodyAttr);
        }

        // ==================== Wind intro / key statistics ====================

        internal static void DrawWindIntroPageA(
            RhinoDoc doc,
            Point3d pageOrigin,
            ReportPageLayout L,
            int pageSlot,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            var o = pageOrigin;
            // DrawSectionIntroBackground fills the page with this colour and returns the
            // attributes used for all text on the page; despite the variable name, the same
            // returned attributes serve every caption.
            var blue = ColorTranslator.FromHtml("#70acd6");
            var purpleAttributes = ReportPageRenderer.DrawSectionIntroBackground(doc, o, L, pageSlot, blue);

            // Only the section title uses the large title size; the extra numeric arguments are
            // passed through to ReportAddTextEntity unchanged.
            ReportHelpers.ReportAddTextEntity(doc, "Wind", o + ReportPageRenderer.V(L.MarginLeft, -L.Scale(45)), L.FontSizeLargeTitle, purpleAttributes, TextJustification.BottomLeft, "Lato", 0, 0, 10);

            // The bullet list names the chapter's sections in the same order Emit produces them.
            ReportPageRenderer.DrawSectionIntroBullets(doc, o, L, purpleAttributes, ReportPageRenderer.SectionIntroBulletGrid(new[]
            {
                "Statistics & Recommendations",
                "Speedup Analysis",
                "Velocity Analysis",
                "Comfort Analysis",
                "Design Relevance", }),
            12);

            // The scheme image is extracted from embedded resources to a temporary file on every
            // call, because the drawing helpers take a file path.
            var powerBikeA = ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.wind_scheme_a.png");
            ReportPageRenderer.DrawIntroSchemeImage(doc, o, L, powerBikeA, 33, 108, 242);

            // Each caption tuple holds a heading, a body and two layout numbers passed straight to
            // DrawIntroSchemeCaptions.
            ReportPageRenderer.DrawIntroSchemeCaptions(doc, o, L, purpleAttributes, new[]
            {
                ("Weather Patterns", "Regional wind defines the primary airflow direction and baseline velocity across the site.", 58.0, 158.0),
                ("Building Geometry", "Building form redirects, accelerates, or blocks airflow, creating zones of wind exposure and shelter.", 146.0, 158.0),
                ("Trees & Terrain", "Vegetation and topography filter, slow down, and deflect wind, modifying its speed and direction at ground level.", 241.0, 158.0)
            },
            62);
        }

        internal static void DrawWindIntroPageB(
            RhinoDoc doc,
            Point3d pageOrigin,
            ReportPageLayout L,
            int pageSlot,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            var o = pageOrigin;
            var blue = ColorTranslator.FromHtml("#70acd6");
            // Uses the same background colour and attribute handling as intro page A, so the two
            // intro pages match.
            var purpleAttributes = ReportPageRenderer.DrawSectionIntroBackground(doc, o, L, pageSlot, blue);

            var comfortScheme = ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.wind_scheme_b.png");

            ReportPageRenderer.DrawIntroSchemeImage(doc, o, L, comfortScheme, 78f, 93f, 134);

            // A single caption tuple in the same heading, body and two-number form as page A.
            ReportPageRenderer.DrawIntroSchemeCaptions(doc, o, L, purpleAttributes, new[]            {
                ("Wind Conditions", "The combined effect creates localized wind conditions, ranging from calm shelter to strong gusts.", 148.5, 158.0)
            },
            62);
        }

        internal static void DrawWindKeyStatisticsPage(
            RhinoDoc doc,
            Point3d pageOrigin,
            ReportPageLayout L,
            int pageSlot,
            string windYearlyLinearBitmapPath,
            SectionKeyStatisticsContent content,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            // Delegates to the shared key statistics layout, supplying the wind-specific chart
            // label and the yearly chart bitmap; the paragraph and bullets come from
            // BuildWindKeyStatisticsContent.
            ReportPageRenderer.DrawSectionKeyStatisticsPage(doc, pageOrigin, L, pageSlot, content.Paragraph, content.Bullets, "Wind Velocity (m/s)", windYearlyLinearBitmapPath, titleAttr, bodyAttr, lineAttr, footerAttr);
        }

        internal static void DrawComfortAnalysisIntroPage(
            RhinoDoc doc,
            Point3d pageOrigin,
            ReportPageLayout L,
            int pageSlot,
            string title,
            string subtitle,
            string leftBodyText,
            IReadOnlyList<(string Heading, string Body)> entries,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            var o = pageOrigin;
            ReportPageRenderer.DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr, showNorthArrow: true);
            // Title, subtitle and left body text are stacked at fixed offsets; the body is wrapped
            // to Scale(100).
            ReportHelpers.ReportAddTextEntity(doc, title, o + ReportPageRenderer.V(L.MarginLeft, L.TitleY), L.FontSizeTitle, titleAttr, TextJustification.BottomLeft, "Lato");
            ReportHelpers.ReportAddTextEntity(doc, subtitle, o + ReportPageRenderer.V(L.MarginLeft, -L.Scale(49)), L.Pt(12), bodyAttr, TextJustification.BottomLeft, "Lato");
            ReportHelpers.ReportAddTextEntity(doc, leftBodyText, o + ReportPageRenderer.V(L.MarginLeft, -L.Scale(56)), L.FontSizeBody, bodyAttr, TextJustification.TopLeft, "Lato Light", L.Scale(100), 0);

            double bulletX = L.MarginLeft;
            double headX = L.Scale(26);
            // Entry rows start at offset 85 and are spaced 23 units apart before scaling, so the
            // second entry (i = 1) sits at -Scale(108).
            double firstY1 = 85;
            double lineStep = 23;
            for (int i = 0; i < entries.Count; i++)
            {
                var h = -L.Scale(firstY1 + i * lineStep);
                var y0 = h - L.Scale(2);
                // Numbers are 1-based and formatted with the invariant culture, so they look the
                // same in every locale.
                ReportHelpers.ReportAddTextEntity(doc, (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), o + ReportPageRenderer.V(bulletX, y0), L.FontSizeBody, bodyAttr, TextJustification.TopLeft, "Lato");
                ReportHelpers.ReportAddTextEntity(doc, entries[i].Heading, o + ReportPageRenderer.V(headX, y0), L.FontSizeBody, bodyAttr, TextJustification.TopLeft, "Lato");
                ReportHelpers.ReportAddTextEntity(doc, entries[i].Body, o + ReportPageRenderer.V(headX, h - L.Scale(8)), L.FontSizeBody, bodyAttr, TextJustification.TopLeft, "Lato Light", L.Scale(92), 0);
            }

            // The standards diagram is drawn after the list and takes no entry data, so it does
            // not change with the number of entries.
            ReportPageRenderer.DrawComfortStandardsDiagram(doc, o, L, bodyAttr, lineAttr);
        }
    }
}
