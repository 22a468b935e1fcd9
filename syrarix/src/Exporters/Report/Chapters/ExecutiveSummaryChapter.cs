/*
 * Builds the report's Executive Summary as two layout pages. The first has two prose columns and a
 * ruled three-column table of example problem, response and benefit rows. The second has one
 * column per intervention tile, each with its chapter title and an icon. BuildInterventionTiles
 * picks the tiles that the constructor receives, and Emit hands both page-drawing callbacks to
 * ctx.EmitPage. The tiles callback stores its page origin, which DrawTilePointers needs later,
 * once chapter start pages are known, to put an Explore pointer under each tile. Both
 * TileLayout.For calls use the same tile count, so the pointers line up with the drawn columns.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Collections.Generic;
using System.Linq;

namespace syrarix.Exporters.Report.Chapters
{
    // Executive Summary: the studies in the report, the interventions for those found with problems
    // (the Explore pointers are wired up in the app via DrawTilePointers).
    internal sealed class ExecutiveSummaryChapter : IReportChapter
    {
        /// <summary>
        /// InterventionId selects the tile's icon through ReportResources.InterventionIcon, and
        /// AnalysisName is the key looked up in the start-page map for the pointer.
        /// </summary>
        internal readonly record struct InterventionTile(string ChapterTitle, string AnalysisName, int InterventionId);

        /// <summary>
        /// List index i is also the column index i for both the icon and the pointer.
        /// </summary>
        private readonly IReadOnlyList<InterventionTile> _interventionTiles;

        public bool Included { get; }
        public IReadOnlyList<AnalysisKind> RequiredAnalyses => System.Array.Empty<AnalysisKind>();

        /// <summary>
        /// Null until the tiles-page callback runs; while it is null, DrawTilePointers draws
        /// nothing.
        /// </summary>
        private Point3d? _tilesPageOrigin;

        private const string IntroLeftText =
            "Focus design effort where it can bring the greatest benefit. " +
            "The studies in this report help you understand how your project performs, identify opportunities and decide what to improve. Depending on the studies selected, sunlight and daylight analysis can reveal opportunities for better light, wind studies can guide shelter, and stormwater or biodiversity can inform how water and planting support the site.";

        private const string IntroRightText =
            "Each finding opens up a design question: what does it mean for the project, how could the design respond, and what benefit could that bring? The examples below illustrate this connection. " +
            "Design develops through testing and refinement. A change that improves one outcome may affect another. Consider the findings together to explore these relationships and find a balance that supports your project’s priorities.";


        public ExecutiveSummaryChapter(bool included, IReadOnlyList<InterventionTile> interventionTiles)
        {
            Included = included;
            _interventionTiles = interventionTiles;
        }

        // One intervention per included chapter that has any, in chapter order, preferring one
        // not already used by an earlier chapter.
        internal static IReadOnlyList<InterventionTile> BuildInterventionTiles(IEnumerable<(bool Included, string ChapterTitle, string AnalysisName, IReadOnlyList<int> InterventionIds)> chapters)
        {
            var tiles = new List<InterventionTile>();
            var used = new HashSet<int>();
            // Chapter order is kept, so an earlier chapter gets the first pick of unused ids.
            foreach (var (included, chapterTitle, analysisName, interventionIds) in chapters)
            {
                if (!included || interventionIds.Count == 0) continue;
                // If every id in this chapter is already used, it falls back to the chapter's
                // first id, so duplicates can occur. With chapters [3,5], [3] and [3,7], the picks
                // are 3, then 3 as a fallback, then 7.
                var chosen = interventionIds.FirstOrDefault(i => !used.Contains(i), interventionIds[0]);
                // Adding an id that is already in the set, as after a fallback, changes nothing.
                used.Add(chosen);
                tiles.Add(new InterventionTile(chapterTitle, analysisName, chosen));
            }
            return tiles;
        }

        public void Emit(ReportContext ctx)
        {
            // An excluded chapter adds no pages and leaves _tilesPageOrigin null, so a later
            // DrawTilePointers call is a no-op.
            if (!Included) return;

            // ctx.Black serves as the title, body and footer attributes, and ctx.Line is used only
            // for rules.
            ctx.EmitPage((pageOrign, pageSlot) =>
                DrawIntroSummaryPage(ctx.Doc, pageOrign, ctx.PageLayout, pageSlot, ctx.Black, ctx.Black, ctx.Line, ctx.Black));

            ctx.EmitPage((pageOrign, pageSlot) =>
            {
                // The origin is recorded so the pointers can be added to this same page after
                // later chapters have been paginated.
                _tilesPageOrigin = pageOrign;
                DrawInterventionTilesPage(ctx.Doc, pageOrign, ctx.PageLayout, pageSlot, _interventionTiles, ctx.Black, ctx.Line, ctx.Black);
            });
        }


        // Point each intervention tile at the deep dive of the issue area the intervention belongs
        // to.
        internal void DrawTilePointers(ReportContext ctx, IReadOnlyDictionary<string, int> startPageByAnalysis)
        {
            if (_tilesPageOrigin is not { } pageOrigin || _interventionTiles.Count == 0) return;

            var L = ctx.PageLayout;
            // Rebuilt with the same count as in DrawInterventionTilesPage, so the column centres
            // and the pointer row match the drawn tiles.
            var tlm = TileLayout.For(L, _interventionTiles.Count);

            for (int i = 0; i < _interventionTiles.Count; i++)
            {
                var tile = _interventionTiles[i];
                // A tile whose analysis has no start page gets no pointer, and the other tiles
                // keep their positions.
                if (!startPageByAnalysis.TryGetValue(tile.AnalysisName, out var page)) continue;
                // Centred on the column and hanging from PointerTopY, with the wrap width reduced
                // by HeaderPad on each side of the column.
                ReportHelpers.ReportAddTextEntity(ctx.Doc, $"Explore the {tile.AnalysisName} analysis → p. {page}", pageOrigin + ReportPageRenderer.V(tlm.ColumnCenterX(i), tlm.PointerTopY), L.FontSizeBody, ctx.Black,
                    TextJustification.Center | TextJustification.Top, "Lato Medium", tlm.ColumnWidth - 2 * tlm.HeaderPad);
            }
        }

        internal static void DrawInterventionTilesPage(RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, int pageSlot, IReadOnlyList<InterventionTile> tiles, ObjectAttributes titleAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            var pageLocation = pageOrigin;
            // Same chrome arguments as the intro page, so both pages share the frame and footer.
            ReportPageRenderer.DrawPageChrome(doc, pageLocation, L, pageSlot, lineAttr, footerAttr, 0, true, true, true);

            ReportHelpers.ReportAddTextEntity(doc, "Suggested Interventions", pageLocation + ReportPageRenderer.V(L.MarginLeft, L.TitleY), L.FontSizeTitle, titleAttr, TextJustification.Left | TextJustification.Bottom, "Lato");

            // With no tiles the page still carries its chrome and title.
            if (tiles.Count == 0) return;

            var tlm = TileLayout.For(L, tiles.Count);

            for (int i = 0; i < tiles.Count; i++)
            {
                ReportHelpers.ReportAddTextEntity(doc, tiles[i].ChapterTitle, pageLocation + ReportPageRenderer.V(tlm.ColumnCenterX(i), tlm.HeaderBaselineY), L.Pt(11f), titleAttr,
                    TextJustification.Center | TextJustification.Bottom, "Lato");

                // The icon resource is written to a temporary file before being placed, because
                // the picture-frame helper takes a path.
                var tempIconPath = ReportResources.ExtractToTemp(ReportResources.InterventionIcon(tiles[i].InterventionId));
                // The left edge is the column centre minus half of ArtSize, and the frame is a
                // square of ArtSize rounded to whole units.
                ReportHelpers.ReportBitmapToLayoutPictureFrame(doc, tempIconPath, pageLocation + ReportPageRenderer.V(tlm.ColumnCenterX(i) - tlm.ArtSize / 2, tlm.ArtTopY), new System.Drawing.Size((int)System.Math.Round(tlm.ArtSize), (int)System.Math.Round(tlm.ArtSize)), -10);
            }
        }

        internal static void DrawIntroSummaryPage(RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, int pageSlot, ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            var pageLocation = pageOrigin;
            ReportPageRenderer.DrawPageChrome(doc, pageLocation, L, pageSlot, lineAttr, footerAttr, 0, true, true, true);

            ReportHelpers.ReportAddTextEntity(doc, "Executive Summary", pageLocation + ReportPageRenderer.V(L.MarginLeft, L.LargeTitleY), L.FontSizeLargeTitle, titleAttr, TextJustification.Left | TextJustification.Bottom, "Lato");

            // Y offsets are negative, measured down from the page origin, and are shared by both
            // prose columns so their tops align.
            var proseBaselineY = -L.Scale(45);

            ReportHelpers.ReportAddTextEntity(doc, IntroLeftText, pageLocation + ReportPageRenderer.V(L.MarginLeft, proseBaselineY), L.FontSizeBody, bodyAttr, TextJustification.Left | TextJustification.Top, "Lato Light", L.TwoColWidth);
            ReportHelpers.ReportAddTextEntity(doc, IntroRightText, pageLocation + ReportPageRenderer.V(L.TwoColRightX, proseBaselineY), L.FontSizeBody, bodyAttr, TextJustification.Left | TextJustification.Top, "Lato Light", L.TwoColWidth);

            ReportHelpers.ReportAddTextEntity(doc, "Illustrative examples of how findings can guide design", pageLocation + ReportPageRenderer.V(L.MarginLeft, -L.Scale(97)), L.Pt(12f), titleAttr, TextJustification.Left | TextJustification.Bottom, "Lato");

            var xL = L.MarginLeft;
            var xR = L.PageWidth - L.MarginRight;
            // The heading row is treated as 1.76 body-font heights tall, because headings are not
            // measured the way body cells are.
            var rowPadding = L.FontSizeBody * 1.7600000000000002;
            var lineClearance = L.Scale(2.5f);
            var bodyClearance = L.Scale(3);
            var rowY = -L.Scale(104);

            string[] examplesHeadings = ["Problem", "Design response", "Benefit"];
            for (var c = 0; c < examplesHeadings.Length; c++)
                ReportHelpers.ReportAddTextEntity(doc, examplesHeadings[c], pageLocation + ReportPageRenderer.V(L.ThreeColX(c), rowY), L.FontSizeBody, bodyAttr, TextJustification.Left | TextJustification.Top, "Lato Medium");

            // The rule sits below the heading row plus a small clearance, and the first body row
            // starts a further bodyClearance below it.
            rowY -= rowPadding + lineClearance;
            ReportHelpers.ReportAddLine(doc, pageLocation + ReportPageRenderer.V(xL, rowY), pageLocation + ReportPageRenderer.V(xR, rowY), lineAttr);
            rowY -= bodyClearance;

            var lastRow = ExampleRows.Length - 1;
            for (var r = 0; r < ExampleRows.Length; r++)
            {
                var (problem, response, benefit) = ExampleRows[r];
                // The row height is the tallest of its three wrapped cells, measured as each one
                // is drawn, so the next rule clears the longest text.
                var rowCellHeight = 0d;
                string[] cells = [problem, response, benefit];
                for (var c = 0; c < cells.Length; c++)
                    rowCellHeight = System.Math.Max(rowCellHeight, ReportHelpers.ReportAddTextEntityGetHeight(doc, cells[c], pageLocation + ReportPageRenderer.V(L.ThreeColX(c), rowY), L.FontSizeBody, bodyAttr, TextJustification.Left | TextJustification.Top, "Lato Light", L.ThreeColWidth));

                // The loop stops after the last row, so no rule is drawn beneath the table.
                if (r == lastRow) break;
                // For example, cells measuring 8, 12 and 10 units give a row height of 12, so the
                // next rule is 12 plus lineClearance lower.
                rowY -= rowCellHeight + lineClearance;
                ReportHelpers.ReportAddLine(doc, pageLocation + ReportPageRenderer.V(xL, rowY), pageLocation + ReportPageRenderer.V(xR, rowY), lineAttr);
                rowY -= bodyClearance;
            }
        }

        // Representative examples not tied to any single model — illustrative, not drawn from this
        // project's results.
        private static readonly (string Problem, string Response, string Benefit)[] ExampleRows =
        [
            ("An outdoor seating area overheats.",                              "Add trees or seasonal shading.",                       "More comfortable places to spend time."),
            ("Strong winds leave entrances exposed.",                           "Introduce screens or planting around entrances.",      "More welcoming places to arrive and wait."),
            ("Indoor spaces receive too little daylight.",                      "Adjust window placement or interior layout.",          "Brighter spaces with less reliance on artificial lighting."),
            ("Rainwater collects on paths.",                                    "Guide water towards permeable surfaces.",              "Drier paths and water for planting."),
            ("The proposed layout requires extensive excavation.",                "Adapt building and path levels to the existing terrain.", "Less earth to move and lower construction impact."),
            ("Planting areas are small and disconnected.",                      "Link green spaces with varied planting.",              "More connected habitats for wildlife.")
        ];

        // The intervention-tile block: column width, icon size, caption row, and a gap to the Explore-pointer row.
        private readonly record struct TileLayout(double GroupX, double ColumnWidth, double ArtSize, double HeaderPad, double HeaderBaselineY, double ArtTopY, double PointerTopY)
        {
            /// <summary>
            /// The art counts as 0.955 of ArtSize, both in the block height and in the pointer
            /// offset below the art.
            /// </summary>
            private const double CaptionBottomRatio = 0.955;
            private const double HeaderToArtMm = 3;
            private const double PointerGapMm = 5;

            internal double ColumnX(int i) => GroupX + i * ColumnWidth;
            internal double ColumnCenterX(int i) => ColumnX(i) + ColumnWidth / 2;

            internal static TileLayout For(ReportPageLayout L, int count)
            {
                // column pitch: a third of the content width, narrower when there are more than three tiles
                var pitch = L.ContentWidth / System.Math.Max(3, count);
                // This centres the group. When count is 3 or more, groupX equals MarginLeft.
                var groupX = L.MarginLeft + (L.ContentWidth - pitch * count) / 2;
                // The icon is capped at 80 scaled units and never exceeds the column pitch.
                var artSize = System.Math.Min(L.Scale(80), pitch);

                // the caption + art + pointer block is vertically centred between the title's bottom edge and the footer line, top→bottom: caption, Δ, art, Δ, pointer
                var blockH = L.Pt(11) + L.Scale(HeaderToArtMm) + artSize * CaptionBottomRatio + L.Scale(PointerGapMm) + L.FontSizeBody;
                // The block's midpoint is placed halfway between TitleY and FooterRuleY, so its
                // top is that midpoint plus half of blockH. The caption baseline then sits one
                // caption height below that top.
                var headerBaselineY = (L.TitleY + L.FooterRuleY) / 2 + blockH / 2 - L.Pt(11);
                var artTopY = headerBaselineY - L.Scale(HeaderToArtMm);
                // The pointer row starts below the art's effective height plus the pointer gap.
                var pointerTopY = artTopY - artSize * CaptionBottomRatio - L.Scale(PointerGapMm);

                // HeaderPad is used only to narrow the pointer text width.
                return new TileLayout(groupX, pitch, artSize, L.Scale(6f), headerBaselineY, artTopY, pointerTopY);
            }
        }
    }
}
