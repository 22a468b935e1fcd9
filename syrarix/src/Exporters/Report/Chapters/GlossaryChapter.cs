/*
 * Builds the glossary and chart-explanation pages of the report by adding text, lines and picture
 * frames to a Rhino document. Emit gives the report context four drawing callbacks in a fixed
 * order: two glossary pages, a year-chart page, and a three-column page for simulation view, rose
 * charts and interventions. The constructor flags choose which glossary sections appear, and the
 * chart pages ignore them. Glossary text comes from static term tables. Every vertical position is
 * a millimetre depth passed through the layout's Scale and applied as a negative offset below the
 * page origin.
 */
using System.IO;
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace syrarix.Exporters.Report.Chapters
{
    /// <summary>
    /// Glossary + Year Chart + Sim View + Rose + Interventions body pages — four emits,
    /// one <c>pageSlot</c> each in document order.
    /// </summary>
    internal sealed class GlossaryChapter : IReportChapter
    {
        /// <summary>
        /// When false, Emit adds nothing, so none of the four pages are requested.
        /// </summary>
        public bool Included { get; }

        // Static copy only — no analysis data.
        public IReadOnlyList<AnalysisKind> RequiredAnalyses => Array.Empty<AnalysisKind>();

        /// <summary>
        /// Section switches copied from the constructor. Sun and wind feed glossary page A;
        /// microclimate and stormwater feed page B.
        /// </summary>
        private readonly bool _sun;
        private readonly bool _wind;
        private readonly bool _microclimate;
        private readonly bool _stormwater;

        /// <summary>
        /// Only stores the flags; nothing is drawn until Emit runs.
        /// </summary>
        public GlossaryChapter(bool included, bool includeSunlight, bool includeWind,
            bool includeMicroclimate, bool includeStormwater)
        {
            Included = included;
            _sun = includeSunlight;
            _wind = includeWind;
            _microclimate = includeMicroclimate;
            _stormwater = includeStormwater;
        }

        // ---- Glossary copy ---------------------------------------------------------------------

        private static readonly GlossaryEntry[] SunGlossary =
        {
            new GlossaryEntry("Sunlight hours",
                "The total time a surface can receive direct sunlight during the assessment period, based on the sun’s position and modelled obstructions."),
            new GlossaryEntry("Direct sunlight",
                "Sunlight reaching a surface directly from the sun. Buildings, terrain and vegetation can block it and create shade."),
            new GlossaryEntry("Diffuse skylight",
                "Sunlight scattered by the atmosphere and clouds, reaching surfaces from across the sky. It contributes solar energy even where direct sunlight is blocked."),
            new GlossaryEntry("Solar radiation",
                "Energy from the sun reaching a surface. W/m² describes its intensity; kWh/m² describes the total energy received per square metre over the assessment period."),
            new GlossaryEntry("Equinox",
                "One of two dates each year when day and night are approximately equal in length, used as reference points for spring and autumn conditions."),
            new GlossaryEntry("Solstice",
                "The summer and winter dates associated with the longest and shortest days, used to compare seasonal extremes of sun and shade."),
        };

        /// <summary>
        /// Seven entries, one more than the sunlight table, so when Wind is selected it sets page
        /// A's row count. The interpolated 0.5 is formatted with the current culture, so its
        /// decimal separator follows the machine's settings.
        /// </summary>
        private static readonly GlossaryEntry[] WindGlossary =
        {
            new GlossaryEntry("Wind rose",
                "A chart showing the directions wind comes from, how often each occurs and the wind speeds recorded during the selected period."),
            new GlossaryEntry("Speedup ratio",
                $"Local wind speed divided by the reference incoming speed. A value of 2 means twice the speed; {0.5:0.#} means half."),
            new GlossaryEntry("Wind comfort criteria",
                "Assessment methods, including Lawson, LDDC and NEN 8100, that relate wind speeds and their frequency to activities such as sitting, standing and walking."),
            new GlossaryEntry("Comfort category",
                "A classification indicating which outdoor activities suit a location’s wind conditions, according to the assessment criteria used."),
            new GlossaryEntry("Exceedance frequency",
                "The percentage of assessed time when wind speed exceeds a stated threshold. For example, 5% means one hour in twenty on average."),
            new GlossaryEntry("Downwash",
                "Wind redirected down the face of a tall building towards ground level, which can increase exposure around entrances and nearby outdoor spaces."),
            new GlossaryEntry("Channelling",
                "Wind guided through gaps between buildings or along streets, where it can accelerate and increase exposure."),
        };

        /// <summary>
        /// The embedded line break in the mean radiant temperature term puts that term on two lines
        /// within its row.
        /// </summary>
        private static readonly GlossaryEntry[] MicroclimateGlossary =
        {
            new GlossaryEntry("UTCI",
                "Universal Thermal Climate Index. An equivalent temperature combining air temperature, humidity, wind and radiant heat to indicate outdoor heat or cold stress."),
            new GlossaryEntry("Thermal stress",
                "The strain placed on the body by hot or cold conditions. UTCI classifies conditions from no thermal stress to extreme heat or cold stress."),
            new GlossaryEntry("Comfortable days",
                "Days when every hourly sample from 09:00 to 17:00 falls within the UTCI no-thermal-stress band: above 9°C and at or below 26°C."),
            new GlossaryEntry("Mean radiant\ntemperature",
                "A temperature representing the combined radiant effect of the sun, sky and surrounding surfaces on a person."),
            new GlossaryEntry("Wind shelter",
                "Reduced wind exposure created by buildings, screens or planting. It can improve comfort in cold conditions while limiting the cooling benefit of summer breezes."),
            new GlossaryEntry("Relative humidity",
                "The amount of water vapour in the air compared with its saturation level at the same temperature, expressed as a percentage."),
        };

        /// <summary>
        /// Six entries. At the default 20.5 mm gap they take exactly 123 mm, the span from 67 mm
        /// down to 190 mm.
        /// </summary>
        private static readonly GlossaryEntry[] StormwaterGlossary =
        {
            new GlossaryEntry("Precipitation",
                "The total rainfall reaching the site, setting the volume and intensity of water that becomes runoff."),
            new GlossaryEntry("Water Depth",
                "The height of water standing or flowing on a surface at the peak of the modelled rainfall event."),
            new GlossaryEntry("Flow Velocity",
                "The speed at which surface water moves, indicating erosion risk and where runoff concentrates."),
            new GlossaryEntry("Flowlines",
                "Traced paths showing the direction water follows as it drains across the terrain and built surfaces."),
            new GlossaryEntry("First Flush",
                "The initial, most-polluted runoff from a storm, typically prioritised for capture and treatment."),
            new GlossaryEntry("Dry Spell",
                "The longest run of consecutive days with negligible rainfall, sizing storage and drought-resilient planting."),
        };

        /// <summary>
        /// Each EmitPage call passes a callback that receives the page origin and slot and draws
        /// one page, and the call order sets the page order. The glossary pages are requested even
        /// when both of their section flags are false. In that case they carry only the chrome,
        /// plus the title on page A. Bitmaps are extracted from embedded resources to temporary
        /// files inside the callbacks, so extraction happens when the context invokes them. All
        /// four pages use ctx.Black for title, body and footer, and ctx.Line for lines.
        /// </summary>
        public void Emit(ReportContext ctx)
        {
            // Skips all four pages together; there is no per-page inclusion.
            if (!Included) return;

            // Glossary page A — the Sunlight & Shadows and Wind sections (whichever are selected).
            ctx.EmitPage((pageOrign, pageSlot) => DrawGlossaryPageA(
                ctx.Doc, pageOrign, ctx.PageLayout, pageSlot, _sun, _wind,
                ctx.Black, ctx.Black, ctx.Line, ctx.Black));

            // Glossary page B — the Microclimate and Stormwater sections, whichever are selected.
            ctx.EmitPage((pageOrign, pageSlot) => DrawGlossaryPageB(
                ctx.Doc, pageOrign, ctx.PageLayout, pageSlot, _microclimate, _stormwater,
                ctx.Black, ctx.Black, ctx.Line, ctx.Black));

            // Year Chart body page.
            ctx.EmitPage((pageOrign, pageSlot) => DrawYearChartPage(
                ctx.Doc, pageOrign, ctx.PageLayout, pageSlot,
                ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.bw_year_chart.png"),
                ctx.Black, ctx.Black, ctx.Line, ctx.Black));

            // Sim View / Rose / Interventions body page.
            ctx.EmitPage((pageOrign, pageSlot) => DrawEndChartsPage(
                ctx.Doc, pageOrign, ctx.PageLayout, pageSlot,
                ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.bw_sim_view.png"),
                ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.bw_rose_chart.png"),
                ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.bw_interventions.png"),
                ctx.Black, ctx.Black, ctx.Line, ctx.Black));
        }

        // ---- Chart page copy -------------------------------------------------------------------

        private const string YearChartIntro =
            "This chart brings a whole year into one picture, helping you spot daily and seasonal "
            + "patterns. Each small coloured block represents one hour of one day. Months run from "
            + "left to right, while the hours of the day run from bottom to top.";

        /// <summary>
        /// The \r\n\r\n pair starts a second paragraph inside the same text entity.
        /// </summary>
        private const string YearChartReading =
            "To read a result, choose a date along the bottom and a time on the left. Find where "
            + "they meet, then match the block’s colour to the legend below to understand what it "
            + "means.\r\n\r\nFollow a day upwards to see how conditions change from morning to evening. "
            + "Follow the same hour across the year to see how the seasons affect that time of day.";

        private const string SimViewIntro =
            "The colours show how conditions vary across the site. Match them to the legend to "
            + "understand the result at each location.";
        private const string SimViewBody =
            "The percentages show how much of the analysed area falls within each colour band. "
            + "For example, 54% means just over half.";

        private const string RoseChartsIntro =
            "Read this chart like a compass. Each segment represents a direction. In a wind rose, "
            + "longer segments show where wind comes from more often.";
        private const string RoseChartsBody =
            "Each colour represents a value or range. Match a colour in the chart to the legend "
            + "to see the corresponding analysis result.";

        private const string InterventionsIntro =
            "These diagrams show design changes that could improve conditions, such as adding shade "
            + "or creating shelter from wind.";
        private const string InterventionsBody =
            "Each suggestion connects a finding from the analysis with a possible design response "
            + "and its intended benefit.";

        /// <summary>
        /// Glossary body rows (mm): first row top, default row gap and the limit the rows must fit above.
        /// </summary>
        private const double GlossaryRowStartMm = 67.0;
        /// <summary>
        /// Page B uses this value unchanged; page A may shrink it through GlossaryRowStepMm.
        /// </summary>
        private const double GlossaryRowStepDefaultMm = 20.5;
        /// <summary>
        /// Also the bottom end of the column dividers on the end-charts page.
        /// </summary>
        private const double GlossaryRowsEndMm = 190.0;

        // ----------------------------------------------------------------------------------------
        // Chart body pages (bitmaps + copy columns).
        // ----------------------------------------------------------------------------------------

        internal static void DrawYearChartPage(
            RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, int pageSlot,
            string yearChartBitmapPath,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            var o = pageOrigin;
            // Draws the shared page frame and footer for this slot before any page content.
            ReportPageRenderer.DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr);

            // Bottom justification at L.TitleY makes that value the title's baseline.
            ReportHelpers.ReportAddTextEntity(doc, "Year Chart", o + ReportPageRenderer.V(L.MarginLeft, L.TitleY),
                L.FontSizeTitle, titleAttr,
                TextJustification.Left | TextJustification.Bottom, "Lato",
                0d, 0d, 0);

            // Intro and reading text are both top-aligned 37 mm down, in the left and right halves
            // of a two-column grid, and both wrap at L.TwoColWidth.
            ReportHelpers.ReportAddTextEntity(doc, YearChartIntro, o + ReportPageRenderer.V(L.MarginLeft, -L.Scale(37d)),
                L.FontSizeBody, bodyAttr,
                TextJustification.Left | TextJustification.Top, "Lato Light", L.TwoColWidth, 0d, 0);

            ReportHelpers.ReportAddTextEntity(doc, YearChartReading, o + ReportPageRenderer.V(L.TwoColRightX, -L.Scale(37d)),
                L.FontSizeBody, bodyAttr,
                TextJustification.Left | TextJustification.Top, "Lato Light", L.TwoColWidth, 0d, 0);

            // An empty or missing path skips the picture but keeps the text, so the page still
            // renders without the resource.
            if (!string.IsNullOrEmpty(yearChartBitmapPath) && File.Exists(yearChartBitmapPath))
            {
                // The frame starts 65 mm down. Its width is L.ContentWidth truncated to an int by
                // the cast, and its height is a fixed 124.
                ReportHelpers.ReportBitmapToLayoutPictureFrame(doc, yearChartBitmapPath,
                    o + ReportPageRenderer.V(L.MarginLeft, -L.Scale(65d)), new Size((int)L.ContentWidth, 124), 0);
            }
        }

        /// <summary>
        /// Lays out three equal columns on one page. Each has a centred title and intro, an
        /// optional picture, a label and a wrapped body, with vertical divider lines between
        /// neighbouring columns.
        /// </summary>
        internal static void DrawEndChartsPage(
            RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, int pageSlot,
            string simViewBitmapPath, string roseChartBitmapPath, string interventionsBitmapPath,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            var o = pageOrigin;
            ReportPageRenderer.DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr);

            // Tuple order is title, intro, bitmap path, label, body. Array order sets
            // left-to-right column order, so index 0 is Simulation View.
            var columns = new[]
            {
                ("Simulation View", SimViewIntro, simViewBitmapPath, "Statistics", SimViewBody),
                ("Rose Charts", RoseChartsIntro, roseChartBitmapPath, "Legend", RoseChartsBody),
                ("Interventions", InterventionsIntro, interventionsBitmapPath, "Suggestions", InterventionsBody),
            };

            var colWidth = L.ThreeColWidth;
            for (var c = 0; c < columns.Length; c++)
            {
                var (title, intro, bitmapPath, stats, body) = columns[c];
                // Left edge of column c, taken from the layout's three-column grid.
                var columnX = L.ThreeColX(c);
                // Column centre used by the centred title and intro; for example, a column
                // starting at 20 with width 80 is centred at 60.
                var columnCx = columnX + colWidth / 2.0;

                ReportHelpers.ReportAddTextEntity(doc, title, o + ReportPageRenderer.V(columnCx, L.TitleY),
                    L.FontSizeTitle, titleAttr,
                    TextJustification.Center | TextJustification.Bottom, "Lato Medium",
                    0d, 0d, 0);

                // The intro wraps at the column width and is centred on columnCx, so it spans the
                // whole column.
                ReportHelpers.ReportAddTextEntity(doc, intro, o + ReportPageRenderer.V(columnCx, -L.Scale(37d)),
                    L.FontSizeBody, bodyAttr,
                    TextJustification.Center | TextJustification.Top, "Lato Light", colWidth, 0d, 0);

                // As on the year-chart page, an absent file leaves this column's picture area
                // empty. The picture is left-aligned at columnX, 60 mm down, with width colWidth
                // truncated to an int and a fixed height of 95.
                if (!string.IsNullOrEmpty(bitmapPath) && File.Exists(bitmapPath))
                {
                    ReportHelpers.ReportBitmapToLayoutPictureFrame(doc, bitmapPath,
                        o + ReportPageRenderer.V(columnX, -L.Scale(60d)), new Size((int)colWidth, 95), 0);
                }

                // The label sits at 164 mm and the body 3 mm lower at 167 mm, both left-aligned at
                // the column edge. Only the body is given the column width.
                ReportHelpers.ReportAddTextEntity(doc, stats, o + ReportPageRenderer.V(columnX, -L.Scale(164d)),
                    L.FontSizeBody, bodyAttr,
                    TextJustification.Left | TextJustification.Top, "Lato Medium", 0d, 0d, 0);

                ReportHelpers.ReportAddTextEntity(doc, body, o + ReportPageRenderer.V(columnX, -L.Scale(167d)),
                    L.FontSizeBody, bodyAttr,
                    TextJustification.Left | TextJustification.Top, "Lato Light", colWidth, 0d, 0);

                // Dividers go only between columns: c = 0 and c = 1 draw one each and c = 2 draws
                // none, giving two lines.
                if (c < columns.Length - 1)
                {
                    // Halfway across the gutter after this column, so the line falls between the
                    // two columns' content.
                    var dividerX = columnX + colWidth + L.ThreeColGutter / 2.0;
                    // The line runs from 42 mm down to the glossary rows' end depth of 190 mm.
                    ReportHelpers.ReportAddLine(doc,
                        o + ReportPageRenderer.V(dividerX, -L.Scale(42d)),
                        o + ReportPageRenderer.V(dividerX, -L.Scale(GlossaryRowsEndMm)),
                        lineAttr);
                }
            }
        }

        // ----------------------------------------------------------------------------------------
        // Glossary text pages
        // ----------------------------------------------------------------------------------------

        internal static void DrawGlossaryPageA(RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, int pageSlot,
            bool includeSunlight, bool includeWind,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            var o = pageOrigin;
            ReportPageRenderer.DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr);

            // Only page A carries the large "Glossary" title; page B has none.
            ReportHelpers.ReportAddTextEntity(doc, "Glossary", o + ReportPageRenderer.V(L.MarginLeft, L.LargeTitleY),
                L.FontSizeLargeTitle, titleAttr,
                TextJustification.Left | TextJustification.Bottom, "Lato", 0d, 0d, 0);

            // The row count is the longer of the selected sections, so both columns share one gap
            // and their rows line up. With both selected it is max(6, 7) = 7; with neither it is
            // 0.
            var rows = Math.Max(includeSunlight ? SunGlossary.Length : 0, includeWind ? WindGlossary.Length : 0);
            // For 7 rows, (190 − 67) / 7 ≈ 17.57 mm, which is below the 20.5 mm default, so the
            // rows tighten. For sunlight alone, 123 / 6 = 20.5, so the default stays.
            var rowStepMm = GlossaryRowStepMm(rows);

            // The left column is at 20 mm and 115 mm wide. Each column has a fixed place, so
            // deselecting one leaves its area blank rather than shifting the other.
            if (includeSunlight)
                DrawGlossarySection(doc, o, L, "Sunlight & Shadows", SunGlossary, 20d, 44d, 115d,
                    GlossaryRowStartMm, titleAttr, bodyAttr, rowStepMm);
            // The right column is at 158 mm and 119 mm wide, with the same heading depth and
            // first-row depth as the left.
            if (includeWind)
                DrawGlossarySection(doc, o, L, "Wind", WindGlossary, 158d, 44d, 119d,
                    GlossaryRowStartMm, titleAttr, bodyAttr, rowStepMm);
        }

        /// <summary>
        /// Mirrors page A for the microclimate and stormwater tables but draws no page title. It
        /// passes no row gap, so the 20.5 mm default applies, and both six-entry tables fill the
        /// 123 mm span exactly at that gap.
        /// </summary>
        internal static void DrawGlossaryPageB(RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, int pageSlot,
            bool includeMicroclimate, bool includeStormwater,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
        {
            var o = pageOrigin;
            ReportPageRenderer.DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr);

            if (includeMicroclimate)
                DrawGlossarySection(doc, o, L, "Microclimate", MicroclimateGlossary, 20d, 44d, 118d,
                    GlossaryRowStartMm, titleAttr, bodyAttr);
            // Uses the same x and width as the wind column on page A, so the right columns line up
            // across the two pages.
            if (includeStormwater)
                DrawGlossarySection(doc, o, L, "Stormwater", StormwaterGlossary, 158d, 44d, 119d,
                    GlossaryRowStartMm, titleAttr, bodyAttr);
        }

        /// <summary>Tightens a section's row gap so its longest column fits (never widens past the default).</summary>
        private static double GlossaryRowStepMm(int rows)
            => rows > 0 ? Math.Min(GlossaryRowStepDefaultMm, (GlossaryRowsEndMm - GlossaryRowStartMm) / rows) : GlossaryRowStepDefaultMm;

        /// <summary>
        /// Draws one heading and a list of term and definition rows for a section. Definitions
        /// start 38 mm right of the term and wrap at the rest of the section width. For the
        /// sunlight section at 20 mm and 115 mm wide, that gives x = 58 mm and a 77 mm wrap width.
        /// Row positions depend only on the index and the step, not on how many lines a definition
        /// wraps to.
        /// </summary>
        private static void DrawGlossarySection(RhinoDoc doc, Point3d o, ReportPageLayout L,
            string heading, IReadOnlyList<GlossaryEntry> entries,
            double xMm, double headingBaselineMm, double sectionWidthMm, double rowStartMm,
            ObjectAttributes titleAttr, ObjectAttributes bodyAttr, double rowStepMm = GlossaryRowStepDefaultMm)
        {
            // The heading is bottom-justified at headingBaselineMm (44 mm), so it sits above the
            // first row at rowStartMm (67 mm).
            ReportHelpers.ReportAddTextEntity(doc, heading,
                o + ReportPageRenderer.V(L.Scale(xMm), -L.Scale(headingBaselineMm)),
                L.FontSizeTitle, titleAttr,
                TextJustification.Left | TextJustification.Bottom, "Lato", 0d, 0d, 0);

            var termX = L.Scale(xMm);
            var definitionX = L.Scale(xMm + 38d);
            var definitionWidth = L.Scale(sectionWidthMm - 38d);
            // Negative because depths are measured downward from the page origin.
            var rowTop = -L.Scale(rowStartMm);
            var rowStep = L.Scale(rowStepMm);
            // Term and definition use the same body size; only the font face differs.
            var termFontMm = L.FontSizeBody;
            var defFontMm = L.FontSizeBody;

            for (var i = 0; i < entries.Count; i++)
            {
                var item = entries[i];
                // Row i starts i steps below the first row. With the 17.57 mm step, row 6 starts
                // at about 67 + 6 × 17.57 ≈ 172.4 mm down.
                var textTop = rowTop - rowStep * i;
                ReportHelpers.ReportAddTextEntity(doc, item.Term, o + ReportPageRenderer.V(termX, textTop),
                    termFontMm, bodyAttr,
                    TextJustification.Left | TextJustification.Top, "Lato Medium", 0d, 0d, 0);
                ReportHelpers.ReportAddTextEntity(doc, item.Definition, o + ReportPageRenderer.V(definitionX, textTop),
                    defFontMm, bodyAttr,
                    TextJustification.Left | TextJustification.Top, "Lato Light", definitionWidth, 0d, 0);
            }
        }

    }

    /// <summary>One term and its plain-language definition on the glossary pages.</summary>
    internal readonly record struct GlossaryEntry(string Term, string Definition);
}
