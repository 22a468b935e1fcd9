/*
 * Builds the sunlight-and-shadows chapter of a report as drawing objects in a Rhino document. Emit
 * checks the Included flag and then emits pages in a fixed order through the report context: two
 * intro pages, a key-statistics page, a suggested-interventions page, four runs of dated analysis
 * pages and two design-relevance pages. Each page is a callback that takes a page origin and slot
 * and is handed to ctx.EmitPage. The static Draw methods place text, bitmaps, icons and legends
 * relative to that origin using the shared page layout. The analysis runs look up every grouped
 * date in the precomputed results, so the results must hold an entry for each of those dates.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using syrarix.Data;
using syrarix.Data.Statistics;
using System.Linq;
using syrarix.Data.Interfaces;
using syrarix.UI;
using Point3d = Rhino.Geometry.Point3d;
using Size = System.Drawing.Size;
using static syrarix.Exporters.Report.ReportHelpers;
using static syrarix.Exporters.Report.ReportPageRenderer;
using static syrarix.Exporters.Report.ReportText;
using static syrarix.UI.InsightsUI;

namespace syrarix.Exporters.Report.Chapters;

/// <summary>
/// All state is set in the constructor except the intervention ids, which can be replaced
/// afterwards through InterventionIds.
/// </summary>
internal sealed class SunlightChapter : IReportChapter
{
    /// <summary>
    /// Supplies the gradients for the access and energy pages and the morning and afternoon shadow
    /// colors.
    /// </summary>
    private readonly SunlightManager _sunManager;
    /// <summary>
    /// Bitmap path handed to the key-statistics page next to the solar radiation label.
    /// </summary>
    private readonly string _solarLinearPath;
    /// <summary>
    /// Each inner list is one page's dates. Every analysis kind gets one page per group, and each
    /// date in a group becomes one image column, in group order.
    /// </summary>
    private readonly List<List<DateTime>> _dateGroups;
    /// <summary>
    /// The order of this list must match ShadowAnalysisRows, because a shadow-analysis row is found
    /// by the date's position in this list.
    /// </summary>
    private readonly List<DateTime> _allDates;
    private readonly SunlightResults _results;

    public bool Included { get; }

    /// <summary>
    /// Declares the sunlight analysis as required only when the chapter is included; an excluded
    /// chapter asks for nothing.
    /// </summary>
    public IReadOnlyList<AnalysisKind> RequiredAnalyses =>
        Included ? [AnalysisKind.Sunlight] : [];

    /// <summary>
    /// Fallback list of six recommendation row ids. It is used until a valid list is assigned, and
    /// again whenever an invalid one is assigned.
    /// </summary>
    private static readonly int[] DefaultInterventionIds = [7, 10, 6, 28, 25, 33];
    private IReadOnlyList<int> _interventionIds = DefaultInterventionIds;

    public SunlightChapter(
        bool included,
        SunlightManager sunManager,
        string solarLinearPath,
        List<List<DateTime>> dateGroups,
        List<DateTime> allDates,
        SunlightResults results)
    {
        Included = included;
        _sunManager = sunManager;
        _solarLinearPath = solarLinearPath;
        _dateGroups = dateGroups;
        _allDates = allDates;
        _results = results;
    }

    /// <summary>Recommendation row IDs for the suggested-interventions appendix page.</summary>
    internal IReadOnlyList<int> InterventionIds
    {
        get => _interventionIds;
        // Only a non-null list with exactly six entries is kept. Null or any other count, such as
        // five ids, silently restores the defaults.
        set => _interventionIds = value is { Count: 6 } ? value : DefaultInterventionIds;
    }

    public void Emit(ReportContext ctx)
    {
        // An excluded chapter emits no pages and reads none of the results.
        if (!Included)
        {
            return;
        }

        RhinoDoc doc = ctx.Doc;
        ReportPageLayout pageLayout = ctx.PageLayout;
        ObjectAttributes blackAttributes = ctx.Black;
        ObjectAttributes lineAttributes = ctx.Line;

        // The results are copied into locals once, so the local functions and page lambdas below
        // capture these references.
        List<AnalysisPageResult> analysisResults = _results.Access;
        List<AnalysisPageResult> energyResults = _results.Energy;
        List<AnalysisPageResult> shadowResults = _results.Shadows;
        List<List<AnalysisPageResult>> shadowAnalysisRows = _results.ShadowAnalysisRows;

        AnalysisPageResult? drEnergySummer = _results.DrEnergySummer;
        AnalysisPageResult? drEnergyEquinox = _results.DrEnergyEquinox;
        AnalysisPageResult? drShadowsEquinox = _results.DrShadowsEquinox;
        AnalysisPageResult? drShadowsSummer = _results.DrShadowsSummer;
        AnalysisPageResult? drSunlightWinter = _results.DrSunlightWinter;
        AnalysisPageResult? drSunlightSummer = _results.DrSunlightSummer;

        SunlightManager sunManager = _sunManager;
        string solarLinearPath = _solarLinearPath;
        List<List<DateTime>> dateGroups = _dateGroups;
        List<DateTime> allDates = _allDates;

        // Each of the four analysis runs emits one page per date group, so three groups give
        // twelve analysis pages.
        int pageCount = dateGroups.Count;

        // The shadow colors are read once here and captured for every shadow-pattern page in this
        // emission.
        var shadowMorningColor = sunManager.MorningColor.Color;
        var shadowAfternoonColor = sunManager.AfternoonColor.Color;

        // Thin wrapper over the context, so the section code below can pass callbacks without
        // repeating ctx.
        void EmitPage(Action<Point3d, int> draw) =>
            ctx.EmitPage(draw);

        void AlignVerso() => ctx.AlignVerso();

        // Fixes the chapter's page order: intro A, intro B, key statistics and suggested
        // interventions, then the analysis runs. When designRelevancePages is above zero,
        // AlignVerso follows, then design pages A and B. designRelevancePages acts only as an
        // on/off switch: any positive value emits exactly the two pages.
        void EmitSunlightSection(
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
            // Repeats the Included check, so a false flag emits nothing.
            if (!include)
            {
                return;
            }

            EmitPage(introA);
            EmitPage(introB);
            EmitPage(keyStatistics);
            EmitPage(suggestedInterventions);
            emitAnalyses();
            if (designRelevancePages > 0)
            {
                // This is the only place in the chapter that calls AlignVerso, immediately before
                // the design-relevance pair.
                AlignVerso();
                EmitPage(designRelevanceA);
                EmitPage(designRelevanceB);
            }
        }

        // The intro pages take no data from the results; they need only the document, the layout
        // and the slot.
        void EmitSunlightAndShadowsIntroPageA(Point3d pageOrign, int pageSlot)
        {
            DrawSunlightAndShadowsIntroPageA(
                doc, pageOrign, pageLayout, pageSlot, blackAttributes, blackAttributes,
                lineAttributes, blackAttributes);
        }

        void EmitSunlightAndShadowsIntroPageB(Point3d pageOrign, int pageSlot)
        {
            DrawSunlightAndShadowsIntroPageB(
                doc, pageOrign, pageLayout, pageSlot, blackAttributes, blackAttributes,
                lineAttributes, blackAttributes);
        }

        // The key-statistics content is built from the global settings inside the callback, not
        // taken from this chapter's fields.
        void EmitSunlightAndShadowsKeyStatisticsPage(Point3d pageOrign, int pageSlot)
        {
            DrawSunlightAndShadowsKeyStatisticsPage(
                doc,
                pageOrign,
                pageLayout,
                pageSlot,
                solarLinearPath,
                BuildSunlightKeyStatisticsContent(),
                blackAttributes,
                blackAttributes,
                lineAttributes,
                blackAttributes);
        }

        // Uses the current intervention ids, so an assignment to InterventionIds must happen
        // before this page is drawn for it to take effect.
        void EmitSunlightAndShadowsSuggestedInterventionsPage(Point3d pageOrign, int pageSlot)
        {
            DrawSuggestedInterventionsPage(
                doc,
                pageOrign,
                pageLayout,
                pageSlot,
                blackAttributes,
                blackAttributes,
                lineAttributes,
                blackAttributes,
                _interventionIds,
                80);
        }

        void EmitSunlightAndShadowsAnalysisPages()
        {
            // Four column headers. Their count sets the column count of every shadow-analysis
            // page, and each row result is matched to a header by position.
            string[] shadowAnalysisHeaders = ["9 AM", "12 PM", "3 PM", "6 PM"];

            // First run: one sunlight-access page per date group.
            for (int p = 0; p < pageCount; p++)
            {
                List<DateTime> group = dateGroups[p];
                // Each date must have a matching entry in the access results: First throws
                // InvalidOperationException if none matches, and with duplicate dates it takes the
                // earliest entry. The list is built outside the lambda, so each page keeps its own
                // group's results.
                List<AnalysisPageResult> groupResults = group.Select(d => analysisResults.First(r => r.Date == d)).ToList();
                // DrawAnalysisPage lays out one image column per entry in groupResults, and the
                // access gradient feeds the legend.
                EmitPage((pageOrign, pageSlot) => DrawAnalysisPage(
                    doc,
                    pageOrign,
                    pageLayout,
                    pageSlot,
                    "Sunlight Access",
                    "Amount of direct sun received by the site.",
                    sunManager.Gradient,
                    "Sunlight hours",
                    ["Limited sun\nexposure", "Low sun\nexposure", "High sun\nexposure", "Very high\nsun exposure"],
                    groupResults,
                    blackAttributes,
                    blackAttributes,
                    lineAttributes,
                    blackAttributes));
            }

            // Second run: energy pages, using the same lookup rule against the energy results.
            for (int p = 0; p < pageCount; p++)
            {
                List<DateTime> group = dateGroups[p];
                List<AnalysisPageResult> groupResults = group.Select(d => energyResults.First(r => r.Date == d)).ToList();
                EmitPage((pageOrign, pageSlot) => DrawAnalysisPage(
                    doc,
                    pageOrign,
                    pageLayout,
                    pageSlot,
                    "Energy Patterns",
                    "Amount of sun's energy received by the site.",
                    sunManager.EnergyGradient,
                    "Solar radiation, kWh/m²",
                    ["Limited solar\nradiation", "Low solar\nradiation", "High solar\nradiation", "Very high\nsolar radiation"],
                    groupResults,
                    blackAttributes,
                    blackAttributes,
                    lineAttributes,
                    blackAttributes));
            }

            // Third run: shadow-pattern pages, using the morning and afternoon colors read at the
            // top of Emit.
            for (int p = 0; p < pageCount; p++)
            {
                List<DateTime> group = dateGroups[p];
                List<AnalysisPageResult> groupResults = group.Select(d => shadowResults.First(r => r.Date == d)).ToList();
                EmitPage((pageOrign, pageSlot) => DrawShadowPatternsPage(
                    doc,
                    pageOrign,
                    pageLayout,
                    pageSlot,
                    shadowMorningColor,
                    shadowAfternoonColor,
                    groupResults,
                    blackAttributes,
                    blackAttributes,
                    lineAttributes,
                    blackAttributes));
            }

            // Fourth run: shadow-analysis grids, with one row per date in the group.
            for (int p = 0; p < pageCount; p++)
            {
                List<DateTime> group = dateGroups[p];
                List<List<AnalysisPageResult>> groupRows =
                    group.Select(d => shadowAnalysisRows[allDates.IndexOf(d)].ToList()).ToList();
                EmitPage((pageOrign, pageSlot) => DrawShadowAnalysisPage(
                    doc,
                    pageOrign,
                    pageLayout,
                    pageSlot,
                    shadowAnalysisHeaders,
                    groupRows,
                    blackAttributes,
                    blackAttributes,
                    lineAttributes,
                    blackAttributes));
            }
        }

        // The null-conditional access turns a missing design-relevance result into a null bitmap
        // path instead of an exception.
        void EmitSunlightAndShadowsDesignRelevanceA(Point3d pageOrign, int pageSlot)
        {
            DrawDesignRelevancePageA(
                doc, pageOrign, pageLayout, pageSlot,
                drEnergySummer?.BitmapPath, drEnergyEquinox?.BitmapPath,
                blackAttributes, blackAttributes, lineAttributes, blackAttributes);
        }

        void EmitSunlightAndShadowsDesignRelevanceB(Point3d pageOrign, int pageSlot)
        {
            DrawDesignRelevancePageB(
                doc, pageOrign, pageLayout, pageSlot,
                drShadowsEquinox?.BitmapPath, drShadowsSummer?.BitmapPath,
                drSunlightWinter?.BitmapPath, drSunlightSummer?.BitmapPath,
                blackAttributes, blackAttributes, lineAttributes, blackAttributes);
        }

        // Included is passed again as the include flag, and designRelevancePages is fixed at 2.
        // Design pages A and B therefore follow the analysis runs whenever the chapter is
        // included.
        EmitSunlightSection(
            Included,
            EmitSunlightAndShadowsIntroPageA,
            EmitSunlightAndShadowsIntroPageB,
            EmitSunlightAndShadowsKeyStatisticsPage,
            EmitSunlightAndShadowsSuggestedInterventionsPage,
            EmitSunlightAndShadowsAnalysisPages,
            designRelevancePages: 2,
            EmitSunlightAndShadowsDesignRelevanceA,
            EmitSunlightAndShadowsDesignRelevanceB);
    }

    /// <summary>
    /// Fetches the narrative and the intervention text for the sunlight section from the global
    /// settings. The intervention text is then split into paragraphs, which become the bullet list.
    /// </summary>
    private static SectionKeyStatisticsContent BuildSunlightKeyStatisticsContent()
    {
        (string narrative, string interventions) = GetSunlightReportText(SyrarixData.GlobalSettings);
        var bullets = ReportSplitInterventionParagraphs(interventions);
        return new SectionKeyStatisticsContent(narrative, bullets);
    }

    /// <summary>
    /// Returns one hour's radiation, never negative. A value that fails IsFinite counts as 0 and a
    /// negative value is clamped, so -3 becomes 0 and 450 stays 450.
    /// </summary>
    private static double SolarRadiationValue(HourlyWeatherData weather) =>
        ReportWeatherFormat.IsFinite(weather.GlobalHorizontalRadiation)
            ? Math.Max(0, weather.GlobalHorizontalRadiation)
            : 0;

    /// <summary>
    /// Returns the invariant-culture month name of the month with the largest summed radiation.
    /// </summary>
    private static string PeakSolarMonth(IEnumerable<HourlyWeatherData> hours)
    {
        // Hours with a month outside 1–12 are counted under January. On a tie, the month whose
        // group appeared first wins, because GroupBy keeps first-seen order and OrderByDescending
        // is stable. Empty input leaves FirstOrDefault null and falls back to month 1, so the
        // result is January. Example: totals of 900 for June and 1200 for July give July.
        int month = hours
            .GroupBy(h => h.Month is >= 1 and <= 12 ? h.Month : 1)
            .Select(g => new { Month = g.Key, Total = g.Sum(SolarRadiationValue) })
            .OrderByDescending(g => g.Total)
            .FirstOrDefault()?.Month ?? 1;

        return CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(month);
    }

    /// <summary>
    /// Sums the clamped radiation over hours whose Month is in the given list. Unlike
    /// PeakSolarMonth, invalid months are not remapped and simply match nothing. A month listed
    /// twice counts once because the months go into a set, and an empty list gives 0.
    /// </summary>
    private static double SumSolarMonths(IEnumerable<HourlyWeatherData> hours, params int[] months)
    {
        var monthSet = months.ToHashSet();
        return hours
            .Where(h => monthSet.Contains(h.Month))
            .Sum(SolarRadiationValue);
    }

    /// <summary>
    /// Draws the first section intro page: a colored background, the section title, a grid of the
    /// section's topics, a scheme image and three captions.
    /// </summary>
    internal static void DrawSunlightAndShadowsIntroPageA(
        RhinoDoc doc,
        Point3d pageOrigin,
        ReportPageLayout L,
        int pageSlot,
        ObjectAttributes titleAttr,
        ObjectAttributes bodyAttr,
        ObjectAttributes lineAttr,
        ObjectAttributes footerAttr)
    {
        Point3d o = pageOrigin;
        // Text on this page is drawn with the attributes returned by DrawSectionIntroBackground.
        ObjectAttributes background = DrawSectionIntroBackground(doc, o, L, pageSlot, ColorTranslator.FromHtml("#e1a36d"));

        ReportAddTextEntity(doc, "Sunlight and Shadows", o + V(L.MarginLeft, -L.Scale(45)), L.FontSizeLargeTitle, background, TextJustification.BottomLeft, "Lato", 0, 0, 10);

        DrawSectionIntroBullets(
            doc,
            o,
            L,
            background,
            SectionIntroBulletGrid(
                "Statistics & Recommendations",
                "Sunlight Analysis",
                "Energy Analysis",
                "Shadows Analysis",
                "Single Shadows Analysis"));

        // ExtractToTemp turns the embedded resource into a file path, which is what
        // DrawIntroSchemeImage takes.
        string schemeImg = ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.sun_scheme_a.png");
        DrawIntroSchemeImage(doc, o, L, schemeImg, 40, 105, 235);

        // Each caption tuple holds a heading, body text and two position numbers. All three
        // captions share one call and the same trailing argument.
        DrawIntroSchemeCaptions(doc, o, L, background,
            [
                ("Sun Path",
                    "The sun's position in the sky changes throughout the day and year, defining the direction and angle of incoming light.",
                    54, 158),
                ("Building Geometry",
                    "The shape, height, and orientation of buildings determine how light is blocked, reflected, or allowed through.",
                    146, 158),
                ("Trees & Terrain",
                    "The specific hour and season influence sun position, resulting in constantly shifting light and shadow conditions.",
                    241, 158)
            ],
            65);
    }

    /// <summary>
    /// Draws the second intro page: the same background color as page A, a second scheme image and
    /// a single caption.
    /// </summary>
    internal static void DrawSunlightAndShadowsIntroPageB(
        RhinoDoc doc,
        Point3d pageOrigin,
        ReportPageLayout L,
        int pageSlot,
        ObjectAttributes titleAttr,
        ObjectAttributes bodyAttr,
        ObjectAttributes lineAttr,
        ObjectAttributes footerAttr)
    {
        Point3d o = pageOrigin;
        ObjectAttributes background = DrawSectionIntroBackground(doc, o, L, pageSlot, ColorTranslator.FromHtml("#e1a36d"));

        string schemeB = ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.sun_scheme_b.png");
        DrawIntroSchemeImage(doc, o, L, schemeB, 80, 64, 140);

        // The non-breaking spaces between "day", "and" and "year" keep those words on one line
        // when the caption wraps.
        DrawIntroSchemeCaptions(doc, o, L, background,
            [
                ("Sunlight and Shadows",
                    "The resulting distribution of light across the site shapes comfort and spatial experience throughout the\u00A0day\u00A0and\u00A0year.",
                    148.5,
                    158)
            ],
            65);
    }

    /// <summary>
    /// Thin adapter: unpacks the prebuilt content into paragraph and bullets, then adds the
    /// radiation label and the linear bitmap path for the shared key-statistics page.
    /// </summary>
    internal static void DrawSunlightAndShadowsKeyStatisticsPage(
        RhinoDoc doc,
        Point3d pageOrigin,
        ReportPageLayout L,
        int pageSlot,
        string solarLinearBitmapPath,
        SectionKeyStatisticsContent content,
        ObjectAttributes titleAttr,
        ObjectAttributes bodyAttr,
        ObjectAttributes lineAttr,
        ObjectAttributes footerAttr)
    {
        DrawSectionKeyStatisticsPage(
            doc,
            pageOrigin,
            L,
            pageSlot,
            content.Paragraph,
            content.Bullets,
            "Solar Radiation (Wh/m²)",
            solarLinearBitmapPath,
            titleAttr,
            bodyAttr,
            lineAttr,
            footerAttr);
    }

    /// <summary>
    /// Draws one shadow-pattern page: a header and north icon, then one column per result. Each
    /// column has a date caption, a clock icon, an hours label, a square image and a line under the
    /// image with the morning-only and afternoon-only percentages. A legend closes the page.
    /// </summary>
    internal static void DrawShadowPatternsPage(
        RhinoDoc doc,
        Point3d pageOrigin,
        ReportPageLayout L,
        int pageSlot,
        Color morningColor,
        Color afternoonColor,
        List<AnalysisPageResult> results,
        ObjectAttributes titleAttr,
        ObjectAttributes bodyAttr,
        ObjectAttributes lineAttr,
        ObjectAttributes footerAttr)
    {
        Point3d o = pageOrigin;

        DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr);

        ReportAddTextEntity(doc, "Shadow Patterns", o + V(L.MarginLeft, L.TitleY), L.FontSizeTitle, titleAttr);
        ReportAddTextEntity(doc, "Distribution of shadows between morning and afternoon.", o + V(L.MarginLeft, L.SubtitleY), L.FontSizeSectionLabel, bodyAttr, TextJustification.BottomLeft, "Lato Light");

        DrawNorthIcon(doc, o, L, titleAttr);

        for (int i = 0; i < results.Count; i++)
        {
            AnalysisPageResult result = results[i];
            // Left edge of the column. With MarginLeft 10, ImageColWidth 80 and ImageGutter 5,
            // result 2 starts at 10 + 2 × 85 = 180.
            double x = L.MarginLeft + i * (L.ImageColWidth + L.ImageGutter);

            ReportAddTextEntity(
                doc,
                DateCaption(result.GetDateLabel(), result.GetEventSuffix()),
                o + V(x, L.DateLabelY),
                L.FontSizeDateLabel,
                bodyAttr,
                TextJustification.BottomLeft,
                "Lato Light");

            // The clock icon sits one icon width in from the column edge. The hours label starts
            // at x + 6 (2 × 2 + 2), so it clears the icon.
            double clockIconSize = 2.0;
            double clockLeft = x + clockIconSize;
            ReportDrawClockIcon(
                doc,
                o + V(clockLeft, L.HoursLabelY),
                iconSize: clockIconSize,
                arcSweepDeg: 120.0,
                rotationAngleDeg: 0,
                objectAttributes: bodyAttr);

            ReportAddTextEntity(
                doc,
                result.GetHoursLabel(),
                o + V(x + clockIconSize * 2 + 2, L.HoursLabelY),
                L.FontSizeHours,
                bodyAttr,
                TextJustification.MiddleLeft);

            // The image is square, with both sides set to ImageColWidth rounded to whole units.
            ReportBitmapToLayoutPictureFrame(
                doc,
                result.BitmapPath,
                o + V(x, L.ImageGridTop),
                new Size((int)Math.Round(L.ImageColWidth), (int)Math.Round(L.ImageColWidth)));

            // NoSun takes precedence over statistics: a sunless date shows "No sunrise"
            // right-aligned to the image edge. A result with neither NoSun nor statistics gets no
            // text.
            if (result.NoSun)
            {
                ReportAddTextEntity(
                    doc,
                    "No sunrise",
                    o + V(x + L.ImageColWidth, -L.Scale(146)),
                    L.Pt(12),
                    bodyAttr,
                    TextJustification.BottomRight,
                    "Lato Light");
            }
            else if (result.Statistics is { } stats)
            {
                // A missing "AM only" or "PM only" entry reads as 0%, and the labels must match
                // these strings exactly.
                double amPct = stats.FirstOrDefault(s => s.Label == "AM only")?.Percentage ?? 0.0;
                double pmPct = stats.FirstOrDefault(s => s.Label == "PM only")?.Percentage ?? 0.0;

                double shadowLineY = -L.Scale(146);
                double imageLeft = x;
                double imageRight = x + L.ImageColWidth;
                double fontSize = L.Pt(12);

                // Left half: the number is drawn first, and its measured width places " AM only"
                // right after it. The pair then reads as one phrase starting at the image's left
                // edge.
                string amNumber = $"{ImageOverlayRenderer.FormatPercentage(amPct)}%";
                double amNumberWidth = ReportAddTextEntityGetWidth(
                    doc,
                    amNumber,
                    o + V(imageLeft, shadowLineY),
                    fontSize,
                    bodyAttr,
                    TextJustification.BottomLeft,
                    "Lato Medium");
                ReportAddTextEntity(
                    doc,
                    " AM only",
                    o + V(imageLeft + amNumberWidth, shadowLineY),
                    fontSize,
                    bodyAttr,
                    TextJustification.BottomLeft,
                    "Lato Light");

                // The right half is built backwards. The label is right-aligned at the image's
                // right edge and measured, then the number is right-aligned at imageRight minus
                // that width. A label 12 wide therefore puts the number's right edge at imageRight
                // − 12.
                double pmLabelWidth = ReportAddTextEntityGetWidth(
                    doc,
                    " PM only",
                    o + V(imageRight, shadowLineY),
                    fontSize,
                    bodyAttr,
                    TextJustification.BottomRight,
                    "Lato Light");

                string pmNumber = $"{ImageOverlayRenderer.FormatPercentage(pmPct)}%";
                ReportAddTextEntity(
                    doc,
                    pmNumber,
                    o + V((imageRight - pmLabelWidth), shadowLineY),
                    fontSize,
                    bodyAttr,
                    TextJustification.BottomRight,
                    "Lato Medium");
            }
        }

        // The legend is drawn once per page, after all columns.
        DrawShadowLegend(
            doc,
            o,
            L,
            morningColor,
            afternoonColor,
            bodyAttr);
    }

    /// <summary>
    /// Draws a two-part stepped bar in the third image column: six steps from pale to full morning
    /// color, then six from pale to full afternoon color, with a label at each end.
    /// </summary>
    private static void DrawShadowLegend(
        RhinoDoc doc,
        Point3d o,
        ReportPageLayout L,
        Color morningColor,
        Color afternoonColor,
        ObjectAttributes bodyAttr)
    {
        // The legend starts at column index 2, so it lines up with the third image column and is
        // exactly one column wide.
        double legendLeft = L.MarginLeft + 2 * (L.ImageColWidth + L.ImageGutter);
        double legendWidth = L.ImageColWidth;
        double legendRight = legendLeft + legendWidth;
        double legendBarH = L.Scale(4.86);
        // The labels are offset +5 scaled units from the footer rule. The bar is offset a further
        // 4 units plus its own height beyond the labels.
        double legendLabelY = L.FooterRuleY + L.Scale(5);
        double legendBarY = legendLabelY + L.Scale(4) + legendBarH;

        double halfW = legendWidth / 2.0;
        // The corner radius is a quarter of the bar height, and each step is a sixth of half the
        // bar. A 60-wide legend gives 30-wide halves and 5-wide steps.
        double stepH = legendBarH / 4.0;
        double stepW = halfW / 6.0;

        for (int i = 1; i <= 6; i++)
        {
            // t runs from 1/6 to 1, so the palest step is already one sixth of the way toward the
            // color and no step is pure white.
            double t = i / 6.0;
            Color c = LerpColor(Color.White, morningColor, t);
            double x0 = legendLeft + (i - 1) * stepW;
            // The two ends of the bar are the only steps drawn with DrawFilledRoundedRect, using
            // mirrored corner flags. All other steps are plain rectangles.
            if (i == 1)
            {
                DrawFilledRoundedRect(doc, o + V(x0, legendBarY), stepW, legendBarH, stepH, true, false, false, true, c);
            }
            else
            {
                ReportDrawFilledRectangle(doc, o + V(x0, legendBarY), stepW, legendBarH, c);
            }
        }

        for (int i = 1; i <= 6; i++)
        {
            double t = i / 6.0;
            Color c = LerpColor(Color.White, afternoonColor, t);
            // The afternoon half restarts at its palest step in the bar's middle, so the color
            // jumps from full morning to pale afternoon at the center.
            double x0 = legendLeft + halfW + (i - 1) * stepW;
            if (i == 6)
            {
                DrawFilledRoundedRect(doc, o + V(x0, legendBarY), stepW, legendBarH, stepH, false, true, true, false, c);
            }
            else
            {
                ReportDrawFilledRectangle(doc, o + V(x0, legendBarY), stepW, legendBarH, c);
            }
        }

        ReportAddTextEntity(
            doc,
            "Morning\nShadows",
            o + V(legendLeft, legendLabelY),
            L.FontSizeLegendSub,
            bodyAttr,
            TextJustification.BottomLeft,
            "Lato Light");
        ReportAddTextEntity(
            doc,
            "Afternoon\nShadows",
            o + V(legendRight, legendLabelY),
            L.FontSizeLegendSub,
            bodyAttr,
            TextJustification.BottomRight,
            "Lato Light");
    }

    /// <summary>
    /// Draws a grid of shadow images with one column per header and up to three date rows. Each row
    /// gets a sideways date caption, and each cell gets a shaded-percentage or "Night" badge.
    /// </summary>
    internal static void DrawShadowAnalysisPage(
        RhinoDoc doc,
        Point3d pageOrigin,
        ReportPageLayout L,
        int pageSlot,
        string[] columnHeaders,
        List<List<AnalysisPageResult>> dateRows,
        ObjectAttributes titleAttr,
        ObjectAttributes bodyAttr,
        ObjectAttributes lineAttr,
        ObjectAttributes footerAttr)
    {
        Point3d o = pageOrigin;

        DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr);

        ReportAddTextEntity(doc, "Shadow Analysis", o + V(L.MarginLeft, L.TitleY), L.FontSizeTitle, titleAttr);
        ReportAddTextEntity(doc, "Percentage of the site area in direct shade.", o + V(L.MarginLeft, L.SubtitleY), L.FontSizeSectionLabel, bodyAttr, TextJustification.BottomLeft, "Lato Light");

        DrawNorthIcon(doc, o, L, titleAttr);

        int columnCount = columnHeaders.Length;
        double colGap = L.Scale(4.0);
        double rowGap = L.Scale(4.0);
        double gridLeft = L.MarginLeft;
        // The columns share the width between the left margin and the right margin after the gaps.
        // Page width 297, margins of 15, gap 4 and four columns give (267 − 12) / 4 = 63.75.
        double colW = (L.PageWidth - L.MarginRight - gridLeft - (columnCount - 1) * colGap) / columnCount;
        double imageH = L.Scale(44);
        double headerY = -L.Scale(42.0);
        double firstRowImageTop = -L.Scale(44.0);
        // At most three rows are drawn, and any further rows in dateRows are ignored. An empty
        // list draws only the headers.
        int rowCount = Math.Min(3, dateRows.Count);

        for (int col = 0; col < columnCount; col++)
        {
            // Each header is centered over its column's midpoint.
            double colX = gridLeft + col * (colW + colGap) + colW / 2.0;
            ReportAddTextEntity(
                doc,
                columnHeaders[col],
                o + V(colX, headerY),
                L.FontSizeSectionLabel,
                bodyAttr,
                TextJustification.BottomCenter,
                "Lato Medium");
        }

        for (int row = 0; row < rowCount; row++)
        {
            List<AnalysisPageResult> rowResults = dateRows[row];
            // Each row steps down by the image height plus the gap. captionY is the image's lower
            // edge, which anchors both the date caption and the badge.
            double rowTop = firstRowImageTop - row * (imageH + rowGap);
            double captionY = rowTop - imageH;
            // The rotated date caption comes from the row's first result, so an empty row gets no
            // caption and no images.
            AnalysisPageResult firstInRow = rowResults.FirstOrDefault();
            if (firstInRow != null)
            {
                // The caption is rotated 90° and placed 4 scaled units left of the grid, so it
                // runs along the row's left side.
                double captionX = L.MarginLeft - L.Scale(4.0);
                ReportAddTextEntity(
                    doc,
                    DateCaption(firstInRow.GetDateLabel(), firstInRow.GetShortEventSuffix()),
                    o + V(captionX, captionY),
                    L.FontSizeDateLabel,
                    bodyAttr,
                    TextJustification.BottomLeft,
                    "Lato Light",
                    angleDeg: 90);
            }

            // A row shorter than the header list leaves its trailing columns empty, and results
            // beyond the header count are skipped.
            for (int col = 0; col < columnCount && col < rowResults.Count; col++)
            {
                AnalysisPageResult result = rowResults[col];
                double x = gridLeft + col * (colW + colGap);
                double imageY = rowTop;

                // The cell size is truncated to whole units, not rounded as on the other pages, so
                // a 63.75-wide column becomes 63.
                ReportBitmapToLayoutPictureFrame(
                    doc,
                    result.BitmapPath,
                    o + V(x, imageY),
                    new Size((int)colW, (int)imageH));

                // A NoSun result shows "Night". Otherwise the label comes from the result, and a
                // null label leaves the cell without a badge.
                string? shadowLabel = result.NoSun ? "Night" : result.GetShadowedPercentLabel();
                if (shadowLabel is not null)
                {
                    double bgW = L.Scale(10);

                    double bgH = L.Scale(5);
                    double bgPad = L.Scale(1.5);
                    // The badge sits in the cell's lower-right corner, inset by bgPad from the
                    // right edge and raised by bgPad above captionY. The text is right-aligned a
                    // further scaled unit inside it.
                    Point3d bgCorner = o + V(x + colW - bgW - bgPad, captionY + bgH + bgPad);
                    ReportDrawFilledRectangle(doc, bgCorner, bgW, bgH, Color.White, 10);
                    ReportDrawRectangle(doc, bgCorner, bgW, bgH, lineAttr, 11);
                    ReportAddTextEntity(
                        doc,
                        shadowLabel,
                        o + V(x + colW - bgPad - L.Scale(1), captionY + bgPad + L.Scale(1)),
                        L.FontSizeSectionLabel,
                        titleAttr,
                        TextJustification.BottomRight,
                        "Lato Medium",
                        0,
                        0,
                        12);
                }
            }
        }
    }

    /// <summary>
    /// Draws design-relevance page A: a title, two explanatory paragraphs in the first two of three
    /// columns, and two energy images with two-part captions.
    /// </summary>
    internal static void DrawDesignRelevancePageA(
        RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, int pageSlot,
        string? energySummerBitmapPath, string? energyEquinoxBitmapPath,
        ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
    {
        Point3d o = pageOrigin;
        DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr);

        ReportAddTextEntity(doc, "Design Relevance", o + V(L.MarginLeft, L.TitleY), L.FontSizeTitle, titleAttr);

        double midGap = L.Scale(6.0);
        // Three equal columns with two gaps; wideW spans two columns plus the gap between them.
        // ContentWidth 267 and a gap of 6 give narrowW 85 and wideW 176, with columns starting at
        // left, left + 91 and left + 182.
        double narrowW = (L.ContentWidth - 2.0 * midGap) / 3.0;
        double leftX = L.MarginLeft;
        double midX = leftX + narrowW + midGap;
        double rightX = midX + narrowW + midGap;
        double rightEdge = L.PageWidth - L.MarginRight;
        double wideW = 2.0 * narrowW + midGap;

        double descriptionY = -L.Scale(49);

        // Both paragraphs wrap at one column width and hang from descriptionY with top-left
        // justification.
        ReportAddTextEntity(doc,
            $"Sunlight and shadow analysis helps you evaluate the solar performance and amenity of your design.\r\n\r\n" +
            $"**Sun hours:** This mode calculates the total duration of direct sunlight a surface receives over a specified period. This is essential for verifying amenity standards, such as ensuring that public parks, terraces, or living areas receive enough sun throughout the day or year.",
            o + V(leftX, descriptionY),
            L.FontSizeBody,
            bodyAttr,
            TextJustification.TopLeft,
            "Lato Light",
            wrapWidth: narrowW);
        ReportAddTextEntity(doc,
            $"**Shadow studies:** This mode shows you exactly where shadows fall at a specific date and time. This is useful for regulatory compliance (like winter-noon shadow checks), resolving overshadowing disputes with neighbors, or understanding the impact of your building on surrounding spaces at critical times of the day.",
            o + V(midX, descriptionY),
            L.FontSizeBody,
            bodyAttr,
            TextJustification.TopLeft,
            "Lato Light",
            wrapWidth: narrowW);

        // The wide summer tile spans the first two columns from −107.5 down 77.5 to −185. The tall
        // equinox tile in the third column runs from −20 down 165 to the same −185, so both images
        // end on one line and share the caption line at −189.5 (scaled).
        double tileTopA = -L.Scale(107.5);
        double tileLabelA = -L.Scale(189.5);
        double tileHA = L.Scale(77.5);

        DrawTileImage(doc, o, leftX, tileTopA, wideW, tileHA, energySummerBitmapPath);
        DrawTwoPartCaption(doc, o, L, "Energy Analysis", "Summer", leftX, tileLabelA, TextJustification.BottomLeft, bodyAttr);

        double tileTopEquinoxA = -L.Scale(20);
        DrawTileImage(doc, o, rightX, tileTopEquinoxA, narrowW, L.Scale(165), energyEquinoxBitmapPath);
        // The right caption is right-justified to the right margin edge, not to rightX.
        DrawTwoPartCaption(doc, o, L, "Energy Analysis", "Equinox", rightEdge, tileLabelA, TextJustification.BottomRight, bodyAttr);
    }

    /// <summary>
    /// Draws design-relevance page B, which has no title. The top band has a wide equinox shadow
    /// tile and a narrow summer one. The bottom band flips the arrangement, with a narrow winter
    /// sunlight tile and a wide summer one.
    /// </summary>
    internal static void DrawDesignRelevancePageB(
        RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, int pageSlot,
        string? shadowsEquinoxBitmapPath, string? shadowsSummerBitmapPath,
        string? sunlightWinterBitmapPath, string? sunlightSummerBitmapPath,
        ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
    {
        Point3d o = pageOrigin;
        DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr);

        double midGap = L.Scale(6.0);
        double narrowW = (L.ContentWidth - 2.0 * midGap) / 3.0;
        double leftX = L.MarginLeft;
        double midX = leftX + narrowW + midGap;
        double rightX = midX + narrowW + midGap;
        double rightEdge = L.PageWidth - L.MarginRight;
        double wideW = 2.0 * narrowW + midGap;

        // The top band runs from −20 down 78.5 to −98.5, with its captions 5 units lower at
        // −103.5.
        double tileTopA = -L.Scale(20);
        double tileHA = L.Scale(78.5);

        DrawTileImage(doc, o, leftX, tileTopA, wideW, tileHA, shadowsEquinoxBitmapPath);
        DrawTileImage(doc, o, rightX, tileTopA, narrowW, tileHA, shadowsSummerBitmapPath);
        DrawTwoPartCaption(doc, o, L, "Shadows Analysis", "Equinox", leftX, -L.Scale(103.5), TextJustification.BottomLeft, bodyAttr);
        DrawTwoPartCaption(doc, o, L, "Shadows Analysis", "Summer", rightEdge, -L.Scale(103.5), TextJustification.BottomRight, bodyAttr);

        // The bottom band uses the same top, height and caption line as page A's lower band,
        // ending at −185 with captions at −189.5.
        double tileTopB = -L.Scale(107.5);
        double tileLabelB = -L.Scale(189.5);
        double tileHB = L.Scale(77.5);

        DrawTileImage(doc, o, leftX, tileTopB, narrowW, tileHB, sunlightWinterBitmapPath);
        // The wide summer tile starts at midX, so it covers the second and third columns.
        DrawTileImage(doc, o, midX, tileTopB, wideW, tileHB, sunlightSummerBitmapPath);
        DrawTwoPartCaption(doc, o, L, "Sunlight Analysis", "Winter", leftX, tileLabelB, TextJustification.BottomLeft, bodyAttr);
        DrawTwoPartCaption(doc, o, L, "Sunlight Analysis", "Summer", rightEdge, tileLabelB, TextJustification.BottomRight, bodyAttr);
    }

    /// <summary>
    /// Draws one access or energy page: a header, a subtitle when one is given, the north icon,
    /// then one column per result. Each column has a date, a clock, an hours label, a square image
    /// and a histogram bar. A legend built from the gradient closes the page.
    /// </summary>
    internal static void DrawAnalysisPage(
        RhinoDoc doc,
        Point3d pageOrigin,
        ReportPageLayout L,
        int pageSlot,
        string sectionTitle,
        string subtitle,
        GradientBinding gradient,
        string legendTitle,
        string[] legendSubLabels,
        List<AnalysisPageResult> results,
        ObjectAttributes titleAttr,
        ObjectAttributes bodyAttr,
        ObjectAttributes lineAttr,
        ObjectAttributes footerAttr)
    {
        Point3d o = pageOrigin;

        DrawPageChrome(doc, o, L, pageSlot, lineAttr, footerAttr);

        // The bin count is the gradient's current maximum truncated to an int, so 6.8 gives 6. The
        // same count sizes the color array handed to the legend.
        int binCount = (int)gradient.MaxValue.CurrentValue;
        Color[] binColors = gradient.ToArray(binCount);

        ReportAddTextEntity(doc, sectionTitle, o + V(L.MarginLeft, L.TitleY), L.FontSizeTitle, titleAttr);
        // A null or empty subtitle skips the subtitle line entirely.
        if (!string.IsNullOrEmpty(subtitle))
        {
            ReportAddTextEntity(doc, subtitle, o + V(L.MarginLeft, L.SubtitleY), L.FontSizeSectionLabel, bodyAttr, TextJustification.BottomLeft, "Lato Light");
        }

        DrawNorthIcon(doc, o, L, titleAttr);

        for (int i = 0; i < results.Count; i++)
        {
            AnalysisPageResult result = results[i];

            // Uses the same column formula as the shadow-pattern page, so images line up across
            // all analysis pages.
            double x = L.MarginLeft + i * (L.ImageColWidth + L.ImageGutter);

            ReportAddTextEntity(
                doc,
                DateCaption(result.GetDateLabel(), result.GetEventSuffix()),
                o + V(x, L.DateLabelY),
                L.FontSizeDateLabel,
                bodyAttr,
                TextJustification.BottomLeft,
                "Lato Light");

            double clockIconSize = 2.0;
            double clockLeft = x + clockIconSize;
            ReportDrawClockIcon(
                doc,
                o + V(clockLeft, L.HoursLabelY),
                iconSize: clockIconSize,
                arcSweepDeg: 120.0,
                rotationAngleDeg: 0,
                objectAttributes: bodyAttr);

            ReportAddTextEntity(
                doc,
                result.GetHoursLabel(),
                o + V(x + clockIconSize * 2 + 2, L.HoursLabelY),
                L.FontSizeHours,
                bodyAttr,
                TextJustification.MiddleLeft);

            ReportBitmapToLayoutPictureFrame(
                doc,
                result.BitmapPath,
                o + V(x, L.ImageGridTop),
                new Size((int)Math.Round(L.ImageColWidth), (int)Math.Round(L.ImageColWidth)));

            // Results without statistics still get their image but no histogram bar.
            if (result.Statistics is { } stats)
            {
                DrawHistogramBar(
                    doc,
                    o,
                    L,
                    x,
                    stats,
                    bodyAttr,
                    0.0);
            }
        }

        // The legend combines the caller's title and sub-labels with the gradient's bin colors.
        DrawAnalysisLegend(doc, o, L, binColors, legendTitle, legendSubLabels, lineAttr, bodyAttr);
    }
}
